/*
 * Runs an EDS tile analysis over a data file and converts its quant and gross count maps into an
 * EdsResult. Quantify builds analysis parameters from the caller's flags. When no segmentation
 * image is given, it supplies a blank one sized from the scan resolution. It then loads the data
 * through the analysis service this instance owns, runs the analysis on a thread pool task and
 * waits for it, and hands each returned map to AddEdsMapToResult for conversion. Dispose releases
 * that service, so Quantify should not be called afterwards.
 */
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.LoggingService;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using ElementDefinition = ChemiSemSal.EdsAnalysis.Interface.ElementDefinition;
using ElementNumber = System.Int32;
using IAnalysisService = ChemiSemSal.EdsAnalysis.Interface.AnalysisService;
using IElementDefinition = Maps.Plugin.ChemiSem.Manager.Interfaces.IElementDefinition;

namespace Maps.Plugin.ChemiSem.Manager
{
    #region EdsAnalysisService Class

    /// <summary>
    /// EdsAnalysisService incapsulates 'analyze as you acquire' service
    /// </summary>
    public sealed class OnlineEdsAnalysisService : IEdsAnalysisService
    {
        #region Private fields

        /// <summary>
        /// Created by the constructor for each instance and released in Dispose.
        /// </summary>
        private readonly IAnalysisService analysisService;
        private readonly IMixedLoggingService loggingService;

        #endregion


        #region Constructors

        public OnlineEdsAnalysisService(IMixedLoggingService loggingService)
        {
            analysisService = new IAnalysisService  ();
            this.loggingService = loggingService;
        }

        #endregion


        #region IEdsAnalysisService Members

        /// <summary>
        /// Processes all loaded EDS maps
        /// </summary>
        /// <param name="edsDataPath">Path to eds data - *.sqlite file</param>
        /// <param name="resolution">Not reqirted for offline EDS analyzers. Required for online EDS analyzers because it explicitly sets the analysis resolution.</param>
        /// <returns>Processed EDS maps</returns>
        public IEdsResult Quantify(string edsDataPath, Fei.Applications.Perseus.Base.Types.ScanResolution resolution, IList<IElementDefinition> elementDefinitions,
            ChemiSemSal.EdsAnalysis.Interface.Image imageForSegmentation, bool processCountMap, bool processQuantMap, bool processPhaseMap,
            ElementNumber countMapBinning, QuantMapsType quantMapsType)
        {
            var edsResult = new EdsResult();

            // Each parameter object stays null when its flag is false, and the analysis is given
            // that null for the map kind.
            ChemiSemSal.EdsAnalysis.Interface.QuantAnalysisParameters quantMapParameters = null;
            ChemiSemSal.EdsAnalysis.Interface.GrossCountAnalysisParameters countMapParameters = null;

            if (processQuantMap)
            {
                quantMapParameters = new ChemiSemSal.EdsAnalysis.Interface.QuantAnalysisParameters(quantMapsType.ToChemiSemSalType());
            }

            if (processCountMap)
            {
                countMapParameters = new ChemiSemSal.EdsAnalysis.Interface.GrossCountAnalysisParameters(countMapBinning);
            }

            // This check runs before any data is loaded, so asking for phase maps throws even when
            // count or quant maps are also requested.
            if (processPhaseMap)
            {
                throw new NotImplementedException("Phase map processing is not supported yet.");
            }

            // Only the atomic number comes from the input; every element gets the same fixed white
            // color. The Select is deferred, so it runs only when the sequence is enumerated.
            var elementDefinitionsList = elementDefinitions.Select(e => new ChemiSemSal.EdsAnalysis.Interface.ElementDefinition(e.AtomicNumber, new ChemiSemSal.EdsAnalysis.Interface.Color(255, 255, 255)));

            ChemiSemSal.EdsAnalysis.Interface.AnalysisParameters parameters =
                new ChemiSemSal.EdsAnalysis.Interface.AnalysisParameters(elementDefinitionsList, quantMapParameters, countMapParameters);


            // The fallback image holds one zero byte per pixel in the default pixel format. For
            // example, a 1024 by 768 resolution gives a 786,432-byte buffer.
            var imageForSegmentationToUse = imageForSegmentation ?? new ChemiSemSal.EdsAnalysis.Interface.Image(
                    default(ChemiSemSal.EdsAnalysis.Interface.PixelFormat), //to be compatible with EDAX
                    new ChemiSemSal.EdsAnalysis.Interface.Resolution(resolution.Width, resolution.Height), //explicit resolution is needed for EDAX
                    new byte[resolution.Width * resolution.Height]);

            // The using block disposes the loaded analysis after the maps are converted, and also
            // when conversion throws.
            using (ChemiSemSal.EdsAnalysis.Interface.ITileAnalysis analysis = this.analysisService.Load(edsDataPath, imageForSegmentationToUse))
            {
                // GetResult blocks the calling thread until Analyze finishes and rethrows its
                // exception directly rather than wrapped in an AggregateException.
                var asyncAnalysisTask = Task.Run(() => analysis.Analyze(parameters));
                ChemiSemSal.EdsAnalysis.Interface.IAnalysisResult result = asyncAnalysisTask.GetAwaiter().GetResult();

                // Quant maps are added before gross count maps, so the result lists all quant maps
                // first.
                if (result.Quant != null)
                {
                    foreach (ChemiSemSal.EdsAnalysis.Interface.IQuantMap quantMap in result.Quant.Maps)
                    {
                        this.AddEdsMapToResult(edsResult, quantMap.AtomicNumber, quantMap.Image, quantMap.Intensity, quantMap.NormalizationFactor, EdsMapType.Quant);
                    }
                }

                if (result.GrossCount != null)
                {
                    foreach (ChemiSemSal.EdsAnalysis.Interface.IGrossCountMap grossCountMap in result.GrossCount.Maps)
                    {
                        this.AddEdsMapToResult(edsResult, grossCountMap.AtomicNumber, grossCountMap.Image, grossCountMap.Intensity, grossCountMap.NormalizationFactor, EdsMapType.Count);
                    }
                }
            }

            return edsResult;
        }


        public void Dispose()
        {
            // The null-conditional call skips Dispose if the field is null.
            this.analysisService?.Dispose();
        }

        #endregion


        #region Private methods

        /// <summary>
        /// Converts the EDS map from ChemiSemSal format to Maps format and adds it to the EDS result
        /// </summary>
        /// <param name="edsResult">EDS result</param>
        /// <param name="atomicNumber">Atomic number</param>
        /// <param name="analysisImage">Image</param>
        /// <param name="maxIntenstity">Maximum intensity</param>
        /// <param name="normalizationFactor">Normalization factor</param>
        /// <param name="edsMapType">EDS map type</param>
        private void AddEdsMapToResult(EdsResult edsResult, ElementNumber atomicNumber, ChemiSemSal.EdsAnalysis.Interface.Image analysisImage, double maxIntenstity, double normalizationFactor, EdsMapType edsMapType)
        {
            // Only Gray images are accepted. Any other format throws, and because the exception
            // leaves Quantify, the caller receives no partial result.
            if (analysisImage.PixelFormat != ChemiSemSal.EdsAnalysis.Interface.PixelFormat.Gray)
            {
                throw new EdsProcessingException(string.Format("Unsupported pixel format {0}.", analysisImage.PixelFormat));
            }

            // Width and height come from the returned image's own resolution, not from the
            // resolution passed to Quantify.
            edsResult.AddEdsMap(new EdsMap(analysisImage.Data, analysisImage.Resolution.Width, analysisImage.Resolution.Height,
                maxIntenstity, normalizationFactor, atomicNumber, edsMapType));
        }

        #endregion
    }

    #endregion
}
