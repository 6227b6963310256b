/*
 * Extension helpers that derive EDS acquisition figures from IEdsParameters, map the plugin's
 * quant map type onto the ChemiSemSal enum, and compare two sets of EDS analysis parameters.
 * Resolutions fall back to the tile's pixel size when the parameters leave them null, and the
 * acquisition time and EDS pixel size are built on these resolutions. CompareTo fills an
 * EdsAnalysisDifResult, whose Equal and AnyReprocessRequested summarise which differences need
 * work.
 */
using ChemiSemSal.EdsAnalysis.Interface;
using Fei.Applications.Perseus.Base.Types;
using Maps.Plugin.ChemiSem.Manager.Elements;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using System;
using System.Linq;

namespace Maps.Plugin.ChemiSem.Manager
{
    public static class EdsParametersExtensions
    {
        /// <summary>
        /// Uses the analysis map resolution when it is set, otherwise the tile's pixel dimensions.
        /// </summary>
        public static ScanResolution GetEdsResolution(this IEdsParameters edsParameters, int tilePixelWidth, int tilePixelHeight)
        {
            return edsParameters.EdsAnalysisParameters.MapResolution ?? new ScanResolution(tilePixelWidth, tilePixelHeight);
        }

        /// <summary>
        /// When combined with BSE acquisition, the scan always runs at the tile resolution.
        /// Otherwise the configured scan resolution is used, falling back to the tile size when it
        /// is null.
        /// </summary>
        public static ScanResolution GetScanResolution(this IEdsParameters edsParameters, int tilePixelWidth, int tilePixelHeight)
        {
            return edsParameters.CombineWithBseAcquisition ? new ScanResolution(tilePixelWidth, tilePixelHeight) : edsParameters.ScanResolution ?? new ScanResolution(tilePixelWidth, tilePixelHeight);
        }

        /// <summary>
        /// Multiplies dwell time per pixel by frames and by pixel count. For example, 10e-6 s × 2
        /// frames × 512 × 512 gives about 5.24 s.
        /// </summary>
        public static double CalculateTileAcquisitionTimeInSeconds(this IEdsParameters edsParameters, int tilePixelWidth, int tilePixelHeight)
        {
            var scanResolution = GetScanResolution(edsParameters, tilePixelWidth, tilePixelHeight);
            return edsParameters.DwellTimeInSeconds * edsParameters.NumberOfFrames * scanResolution.Width * scanResolution.Height;
        }

        /// <summary>
        /// Divides the horizontal field width by the EDS map width. For example, 0.001 m over 256
        /// columns gives about 3.9e-6 m per EDS pixel.
        /// </summary>
        public static double CalculateEdsPixelSizeInMeters(this IEdsParameters edsParameters, double tileHfw, int tilePixelWidth, int tilePixelHeight)
        {
            var edsResolution = GetEdsResolution(edsParameters, tilePixelWidth, tilePixelHeight);
            return tileHfw / edsResolution.Width;
        }

        /// <summary>
        /// Any value other than the two handled members throws ArgumentOutOfRangeException.
        /// </summary>
        public static ChemiSemSal.EdsAnalysis.Interface.QuantMapsType ToChemiSemSalType(this Interfaces.QuantMapsType quantMapsType)
        {
            switch (quantMapsType)
            {
                case Interfaces.QuantMapsType.AtomicPercentage:
                    return ChemiSemSal.EdsAnalysis.Interface.QuantMapsType.AtomicPercentage;
                case Interfaces.QuantMapsType.WeightPercentage:
                    return ChemiSemSal.EdsAnalysis.Interface.QuantMapsType.WeightPercentage;
                default:
                    throw new ArgumentOutOfRangeException(nameof(quantMapsType), quantMapsType, null);
            }
        }

        /// <summary>
        /// Prefers the processed analysis parameters when present, otherwise the raw ones.
        /// </summary>
        public static IEdsAnalysisParameters GetAcquisitionEdsAnalysisParameters(this IEdsParameters edsParameters)
        {
            return edsParameters.EdsAnalysisParametersProcessed ?? edsParameters.EdsAnalysisParameters;
        }

        /// <summary>
        /// Treats this instance as the wanted state and the other as the existing one. A map flag
        /// that is on here but off there is an add, and the reverse is a delete. A null other sets
        /// only NotProcessed and leaves every other flag false.
        /// </summary>
        public static EdsAnalysisDifResult CompareTo(this IEdsAnalysisParameters edsAnalysisParameters, IEdsAnalysisParameters otherEdsAnalysisParameters)
        {
            var result = new EdsAnalysisDifResult();

            if (otherEdsAnalysisParameters == null)
            {
                result.NotProcessed = true;
            }
            else
            {
                // Element order counts for SequenceEqual. Colors are sorted by key first, so
                // dictionary enumeration order does not count.
                result.ElementsChanged = !edsAnalysisParameters.Elements.SequenceEqual(otherEdsAnalysisParameters.Elements);
                result.ColorsChanged = !edsAnalysisParameters.ElementColors.OrderBy(e => e.Key).SequenceEqual(otherEdsAnalysisParameters.ElementColors.OrderBy(e => e.Key));
                result.DeleteCountMapRequested = !edsAnalysisParameters.ProcessCountMap && otherEdsAnalysisParameters.ProcessCountMap;
                result.AddCountMapRequested = edsAnalysisParameters.ProcessCountMap && !otherEdsAnalysisParameters.ProcessCountMap;
                result.DeleteQuantMapRequested = !edsAnalysisParameters.ProcessQuantMap && otherEdsAnalysisParameters.ProcessQuantMap;
                result.AddQuantMapRequested = edsAnalysisParameters.ProcessQuantMap && !otherEdsAnalysisParameters.ProcessQuantMap;
                result.DeletePhaseMapRequested = !edsAnalysisParameters.ProcessPhaseMap && otherEdsAnalysisParameters.ProcessPhaseMap;
                result.AddPhaseMapRequested = edsAnalysisParameters.ProcessPhaseMap && !otherEdsAnalysisParameters.ProcessPhaseMap;
                result.NormalizeMapsChanged = edsAnalysisParameters.NormalizeMaps != otherEdsAnalysisParameters.NormalizeMaps;
                // Only turning StoreEdsData off is flagged; turning it on sets nothing.
                result.DeleteEdsDataRequested = !edsAnalysisParameters.StoreEdsData && otherEdsAnalysisParameters.StoreEdsData;
                result.CountMapParametersChanged = edsAnalysisParameters.CountMapBinning != otherEdsAnalysisParameters.CountMapBinning;
                result.QuantMapParametersChanged = edsAnalysisParameters.QuantMapsType != otherEdsAnalysisParameters.QuantMapsType ||
                                                   edsAnalysisParameters.SegmentationType != otherEdsAnalysisParameters.SegmentationType;
            }

            return result;
        }
    }

    /// <summary>
    /// Result of CompareTo. Every flag starts as false.
    /// </summary>
    public struct EdsAnalysisDifResult
    {
        /// <summary>
        /// True only when the parameters were processed and nothing needs reprocessing, deleting or
        /// recolouring. For example, a color change alone makes Equal false while
        /// AnyReprocessRequested stays false.
        /// </summary>
        public bool Equal => !NotProcessed && !AnyReprocessRequested && !DeleteEdsDataRequested && !ColorsChanged;

        public bool NotProcessed { get; set; }

        public bool ElementsChanged { get; set; }

        public bool ColorsChanged { get; set; }

        public bool AddQuantMapRequested { get; set; }

        public bool AddCountMapRequested { get; set; }

        public bool AddPhaseMapRequested { get; set; }

        public bool DeleteQuantMapRequested { get; set; }

        public bool DeleteCountMapRequested { get; set; }

        public bool DeletePhaseMapRequested { get; set; }

        public bool CountMapParametersChanged { get; set; }

        public bool QuantMapParametersChanged { get; set; }

        public bool PhaseMapParametersChanged { get; set; }

        public bool NormalizeMapsChanged { get; set; }

        public bool DeleteEdsDataRequested { get; set; }

        /// <summary>
        /// ColorsChanged and DeleteEdsDataRequested are left out, so on their own they do not count
        /// as reprocessing.
        /// </summary>
        public bool AnyReprocessRequested => AddQuantMapRequested || AddCountMapRequested || AddPhaseMapRequested || ElementsChanged || CountMapParametersChanged || QuantMapParametersChanged || PhaseMapParametersChanged || NormalizeMapsChanged || DeleteQuantMapRequested || DeleteCountMapRequested || DeletePhaseMapRequested;
    }
}
