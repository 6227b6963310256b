/*
 * Adapts the plugin's tile layer manager to the external tile-set copy handler interface: each
 * Copy call is passed unchanged to the injected manager, and Id returns a fixed identifier from
 * the plugin's GUID holder.
 */
using System;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager
{
    public class ChemiSemTileLayerCopyHandler : IExternalTileSetCopyHandler
    {
        private readonly ChemiSemTileLayerManager chemiSemTileLayerManager;
        public ChemiSemTileLayerCopyHandler(ChemiSemTileLayerManager chemiSemTileLayerManager)
        {
            this.chemiSemTileLayerManager = chemiSemTileLayerManager;
        }

        public Guid Id => PluginGuidsHolder.ChemiSemTileLayerCopyHandlerGuid;

        public void Copy(ITileLayer originalTileSet, ITileLayer newTileSet)
        {
            chemiSemTileLayerManager.Copy(originalTileSet, newTileSet);
        }
    }
}
