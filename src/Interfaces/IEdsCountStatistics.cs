/*
 * Pairs a layer Guid and detector dead time with counts split into a per-tile part and a tile-set
 * part; only IEdsCountStatistics declares INotifyPropertyChanged, IEdsCounts does not.
 */
using System;
using System.ComponentModel;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsCountStatistics : INotifyPropertyChanged
    {
        Guid TileLayerGuid { get; set; }
        double DetectorDeadTime { get; set; }
        /// <summary>
        /// Getter only, but the Tile and TileSet members inside it are settable.
        /// </summary>
        IEdsCounts EdsCounts { get; }
    }
    public interface IEdsCounts
    {
        ITileCounts Tile { get; set; }
        ITileSetCounts TileSet { get; set; }
    }
}
