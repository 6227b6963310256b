/*
 * Holds one tile layer's EDS analysis settings: the elements, their colours, which map types to
 * produce, binning, quantification and segmentation choices, and whether to store raw data and
 * normalize maps. Every value is read and written through the base class's Get and Set. CopyFrom
 * duplicates another instance without sharing its collections, and GetParametersLog passes on the
 * base class's parameter log.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Media;
using Fei.Applications.Perseus.Base.Types;
using Maps.Plugin.ChemiSem.Manager.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// Analysis settings of a tile layer: which elements and map types are processed and how. Every
    /// value lives in the base dictionary, so the known types list what that dictionary may hold.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(ScanResolution))]
    [KnownType(typeof(List<int>))]
    [KnownType(typeof(Dictionary<int, Color>))]
    [KnownType(typeof(Color))]
    [KnownType(typeof(QuantMapsType))]
    [KnownType(typeof(SegmentationType))]
    public class EdsAnalysisParameters : SerializablePropertiesBase, IEdsAnalysisParameters
    {
        /// <summary>
        /// A new instance starts with an empty element list, an empty colour map and a count-map
        /// binning of 1.
        /// </summary>
        public EdsAnalysisParameters()
        {
            Elements = new List<int>();
            ElementColors = new Dictionary<int, Color>();
            CountMapBinning = 1;
        }

        /// <summary>
        /// Each getter casts what the base returns to the property's type; the nullable resolution
        /// stays null until it is set.
        /// </summary>
        public ScanResolution? MapResolution { get => (ScanResolution?)Get<ScanResolution?>(); set => Set(value); }
        public IList<int> Elements { get => (IList<int>)Get<IList<int>>(); set => Set(value); }
        public IDictionary<int, Color> ElementColors { get => (IDictionary<int, Color>)Get<IDictionary<int, Color>>(); set => Set(value); }
        public bool ProcessCountMap { get => (bool)Get<bool>(); set => Set(value); }
        public bool ProcessQuantMap { get => (bool)Get<bool>(); set => Set(value); }
        public bool ProcessPhaseMap { get => (bool)Get<bool>(); set => Set(value); }
        public int CountMapBinning { get => (int)Get<int>(); set => Set(value); }
        public QuantMapsType QuantMapsType { get => (QuantMapsType)Get<QuantMapsType>(); set => Set(value); }
        public SegmentationType SegmentationType { get => (SegmentationType)Get<SegmentationType>(); set => Set(value); }
        public bool StoreEdsData { get => (bool)Get<bool>(); set => Set(value); }
        public bool NormalizeMaps { get => (bool)Get<bool>(); set => Set(value); }

        /// <summary>
        /// Copies every value; the element list and colours become new collections.
        /// </summary>
        public void CopyFrom(IEdsAnalysisParameters otherEdsParameters)
        {
            MapResolution = otherEdsParameters.MapResolution;
            // New collections keep the two instances independent, so adding an element here leaves
            // the source list unchanged. Because the element numbers are ints and the colours are
            // Color structs, every entry is a value copy.
            Elements = new List<int>(otherEdsParameters.Elements);
            ElementColors = new Dictionary<int, Color>(otherEdsParameters.ElementColors);
            ProcessCountMap = otherEdsParameters.ProcessCountMap;
            ProcessQuantMap = otherEdsParameters.ProcessQuantMap;
            ProcessPhaseMap = otherEdsParameters.ProcessPhaseMap;
            CountMapBinning = otherEdsParameters.CountMapBinning;
            QuantMapsType = otherEdsParameters.QuantMapsType;
            SegmentationType = otherEdsParameters.SegmentationType;
            StoreEdsData = otherEdsParameters.StoreEdsData;
            NormalizeMaps = otherEdsParameters.NormalizeMaps;
        }

        public string GetParametersLog() => FlushParametersLog();
    }
}
