/*
 * Declares a disposable service whose single Quantify call takes a data path, resolution, element
 * definitions and an image, plus flags for count, quant and phase maps, binning and quant type,
 * and returns an IEdsResult.
 */
using ChemiSemSal.EdsAnalysis.Interface;
using Fei.Applications.Perseus.Base.Types;
using System;
using System.Collections.Generic;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsAnalysisService : IDisposable
    {
        IEdsResult Quantify(string edsDataPath, ScanResolution resolution, IList<IElementDefinition> elementDefinitions, Image imageForSegmentation, bool processCountMap, bool processQuantMap, bool processPhaseMap, int countMapBinning, QuantMapsType quantMapsType);
    }
}
