/*
 * Asynchronously builds a list of ElementConcentrationDefinition entries for one tile of an
 * ILayer, not an ITileLayer.
 */
using Maps.Plugin.ChemiSem.Manager.Elements;
using Maps.Plugins.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IElementConcentrationService
    {
        Task<List<ElementConcentrationDefinition>> ConstructElementListEntries(ILayer layer, ITile tile);
    }
}
