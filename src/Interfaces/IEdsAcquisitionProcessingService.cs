/*
 * Declares per-layer tile processing: prepare, process one tile or an array of tiles, finish, and
 * stop, each call taking the layer.
 */
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsAcquisitionProcessingService
    {
        void ProcessTile(ITileLayer tileLayer, ITile tile, IEdsParameters edsParameters);
        /// <summary>
        /// Array form of ProcessTile; all tiles in one call share the same layer and parameter set.
        /// </summary>
        void ProcessTiles(ITileLayer tileLayer, ITile[] tiles, IEdsParameters edsParameters);
        void StopProcessing(ITileLayer tileLayer);
        void PrepareTileLayerProcessing(ITileLayer tileLayer, IEdsParameters edsParameters);
        void FinishTileLayerProcessing(ITileLayer tileLayer, IEdsParameters edsParameters);
    }
}
