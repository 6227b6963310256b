/*
 * Declares a disposable acquisition service that reports availability, acquired counts, count rate
 * and whether acquisition is running, with per-tile start and finish calls and a cancel.
 */
using Maps.Plugins.Interfaces;
using System;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsAcquisitionService : IDisposable
    {
        bool EdsAvailable { get; }
        /// <summary>
        /// Declared as long, the same 64-bit type ITileCounts uses for its counts.
        /// </summary>
        long AcquiredCounts { get; }
        double CountRate { get; }        
        bool AcquisitionInProgress { get; }
        event EventHandler<bool> AcquisitionInProgressChnged;

        void StartEdsAcquisition(ITileLayer tileLayer, ITile tile);
        void FinishEdsAcquisition(ITileLayer tileLayer, ITile tile);

        void CancelAcquisition();
    }
}
