/*
 * Exposes a compression rate and computes a 64-bit pyramid size for a tile layer asynchronously.
 */
using Maps.Plugins.Interfaces;
using System;
using System.Threading.Tasks;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsPyramidEstimator
    {
        double CompressionRate { get; }
        Task<Int64> CalculatePyramidEstimate(ITileLayer tileLayer);
    }
}
