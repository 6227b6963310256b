/*
 * Holds acquisition settings with change notification: acquire and combine flags, optional scan
 * resolution, dwell time in seconds, frame count, two analysis parameter sets, and processing
 * progress.
 */
using Fei.Applications.Perseus.Base.Types;
using System.ComponentModel;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsParameters : INotifyPropertyChanged
    {
        bool PerformEdsAcquisition { get; set; }        
        bool CombineWithBseAcquisition { get; set; }
        ScanResolution? ScanResolution { get; set; }
        double DwellTimeInSeconds { get; set; }
        /// <summary>
        /// uint, so the frame count cannot be negative.
        /// </summary>
        uint NumberOfFrames { get; set; }
        IEdsAnalysisParameters EdsAnalysisParameters { get; set; }
        /// <summary>
        /// A second IEdsAnalysisParameters beside EdsAnalysisParameters, so the two sets can hold
        /// different values.
        /// </summary>
        IEdsAnalysisParameters EdsAnalysisParametersProcessed { get; set; }

        bool EdsProcessingCompleted { get; set; }

        int ProcessedTiles { get; set; }

        void CopyFrom(IEdsParameters otherEdsParameters);
        string GetParametersLog();
    }
}
