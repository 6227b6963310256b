/*
 * Holds analysis settings that observers can watch through INotifyPropertyChanged: an optional map
 * resolution, the element list with colors keyed by int, flags for the three map kinds, binning,
 * quant and segmentation modes, and storage and normalization switches.
 */
using Fei.Applications.Perseus.Base.Types;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsAnalysisParameters : INotifyPropertyChanged
    {
        /// <summary>
        /// Nullable, so a resolution may be unset; readers must check HasValue before using it.
        /// </summary>
        ScanResolution? MapResolution { get; set; }
        IList<int> Elements { get; set; }
        IDictionary<int, Color> ElementColors { get; set; }

        bool ProcessCountMap { get; set; }
        bool ProcessQuantMap { get; set; }
        bool ProcessPhaseMap { get; set; }
        int CountMapBinning { get; set; }
        QuantMapsType QuantMapsType { get; set; }
        SegmentationType SegmentationType { get; set; }

        bool StoreEdsData { get; set; }
        bool NormalizeMaps { get; set; }

        /// <summary>
        /// Copies another instance's settings into this one instead of returning a new object.
        /// </summary>
        void CopyFrom(IEdsAnalysisParameters otherEdsParameters);

        string GetParametersLog();
    }
}
