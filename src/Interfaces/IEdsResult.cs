/*
 * Wraps the list of IEdsMap objects that IEdsAnalysisService.Quantify returns.
 */
using System.Collections.Generic;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsResult
    {
        IList<IEdsMap> EdsMaps { get; }
    }
}
