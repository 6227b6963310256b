/*
 * Declares the file store for a tile layer's EDS data: folder and image paths per layer, tile and
 * map type, moving and deleting data, and processing tokens per tile. It also saves and reads
 * count and size statistics and measures data sizes. Most calls take the layer first and then the
 * tile.
 */
using Maps.Plugin.ChemiSem.Manager.Eds_statistics_interfaces;
using Maps.Plugins.Interfaces;
using System;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsDataStorageService
    {
        string GetTileLayerEdsDataFolderPath(ITileLayer tileLayer);
        string GetTileEdsDataFolderPath(ITileLayer tileLayer, ITile tile);
        string GetTileElementMapFolderPath(ITileLayer tileLayer, ITile tile, EdsMapType mapType);
        string GetOrCreateTileElementMapFolderPath(ITileLayer tileLayer, ITile tile, EdsMapType mapType);

        string GetTileElementMapImagePath(ITileLayer tileLayer, ITile tile, int atomicNumber, EdsMapType mapType);
        void DeleteTileElementMapFolder(ITileLayer tileLayer, ITile tile, EdsMapType mapType);

        string GetOrCreateTileEdsDataFolderPath(ITileLayer tileLayer, ITile tile);
        
        bool CheckEdsData(ITileLayer tileLayer, ITile tile);
        /// <summary>
        /// Takes the old folder as a string and the new position as unsigned column and row, so the
        /// target tile is given by grid position, not by an ITile.
        /// </summary>
        void MoveEdsData(ITileLayer tileLayer, string oldEdsDataFolder, uint newColumn, uint newRow);

        void DeleteEdsData(ITileLayer tileLayer);
        void DeleteTileEdsData(ITileLayer tileLayer, ITile tile);

        /// <summary>
        /// Returns three results through out bools, one per map kind, for the given analysis
        /// parameters; CreateEdsProcessingToken takes the same layer, tile and parameters.
        /// </summary>
        void CheckEdsProcessingToken(ITileLayer tileLayer, ITile tile, IEdsAnalysisParameters edsAnalysisParameters, out bool countMapProcessed, out bool quantMapProcessed, out bool phaseMapProcessed);
        void CreateEdsProcessingToken(ITileLayer tileLayer, ITile tile, IEdsAnalysisParameters edsAnalysisParameters);
        void RemoveEdsMapToken(ITileLayer tileLayer, ITile tile);

        /// <summary>
        /// Argument order here is tile before tileLayer, the reverse of the other methods in this
        /// interface.
        /// </summary>
        void SaveAllStatistics(ITile tile, ITileLayer tileLayer, IEdsCountStatistics edsStatistics);
        void SaveSizeEstimates(ITileLayer tileLayer, IEdsSizeStatistics edsSizeEstimate);

        void SaveTileSetStatistics(ITileLayer tileLayer, IEdsCountStatistics edsStatistics);


        /// <summary>
        /// The read methods return the same interfaces the save methods accept, so saved statistics
        /// come back as IEdsCountStatistics or IEdsSizeStatistics.
        /// </summary>
        IEdsCountStatistics ReadAllStatistics(ITileLayer tileLayer, ITile tile);
        IEdsSizeStatistics ReadEdsSizeEstimate(ITileLayer tileLayer);

        long GetRawEdsDataSizeForTile(ITileLayer tileLayer, ITile tile);

        /// <summary>
        /// Takes an explicit path string instead of a tile, unlike GetRawEdsDataSizeForTile.
        /// </summary>
        long GetLayersDataSizeForTile(ITileLayer tileLayer, String path);
    }
}
