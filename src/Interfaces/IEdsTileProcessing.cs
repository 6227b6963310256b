/*
 * Processes one tile, either with given analysis parameters and a deleteEdsData flag, or with
 * tile-set normalization data and a NormalizationAction, and declares a TileProcessingFinished
 * event.
 */
using Maps.Plugins.Interfaces;
using System;
using System.Threading;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsTileProcessing
    {
        void ProcessTile(ITileLayer tileLayer, ITile tile, IEdsParameters edsParameters, IEdsAnalysisParameters edsAnalysisParameters, bool deleteEdsData);
        /// <summary>
        /// Only this variant takes a CancellationToken, so only it can be cancelled by the caller.
        /// </summary>
        void NormalizeAndProcessTile(ITileLayer tileLayer, ITile tile, IEdsParameters edsParameters, ITileSetNormalizationData tileSetNormalizationData, NormalizationAction normalizationAction, CancellationToken cancellationToken);
        event EventHandler TileProcessingFinished;
    }
}
