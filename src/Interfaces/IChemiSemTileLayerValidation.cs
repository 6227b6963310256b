/*
 * Adds to IExternalTileSetValidation calls that watch one tile layer and stop watching the current
 * one.
 */
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IChemiSemTileLayerValidation : IExternalTileSetValidation
    {
        void WatchOverTileLayer(ITileLayer tileLayer);
        void UnWatchCurrentTileLayer();
    }
}
