/*
 * Gives colors for elements under given analysis parameters, one at a time or as a dictionary
 * keyed by int.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IElementColorProvider
    {
        Color GetElementColor(Element element, IEdsAnalysisParameters edsAnalysisParameters);
        IDictionary<int, Color> GetElementColors(IList<int> elements, IEdsAnalysisParameters edsAnalysisParameters);
        /// <summary>
        /// Overload that also takes the current assignments, so existing colors can be passed in
        /// with the element list.
        /// </summary>
        IDictionary<int, Color> GetElementColors(IList<int> elements, IEdsAnalysisParameters edsAnalysisParameters, IDictionary<int, Color> currentColorAssignments);
    }
}
