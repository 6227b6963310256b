/*
 * Groups size estimates: one IDataSizeEstimate per EdsMapType, one for raw data, a settable
 * pyramid total and a settable processed-map index.
 */
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using System;
using System.Collections.Generic;

namespace Maps.Plugin.ChemiSem.Manager.Eds_statistics_interfaces
{
    public interface IEdsSizeStatistics
    {
        /// <summary>
        /// Only a getter is declared, but the Dictionary it returns is mutable, so callers can add
        /// or replace entries per map type.
        /// </summary>
        Dictionary<EdsMapType, IDataSizeEstimate> MapsEstimates { get; }
        IDataSizeEstimate RawDataEstimate { get; }
        Int64 PyramidEstimate { get; set; }
        int ProcessedMapIndex { get; set; }
    }
}
