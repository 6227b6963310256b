/*
 * Keeps the on-disk store of per-tile EDS data for a tile layer and builds every path into it. The
 * layout is a "ChemiSEM" folder under the layer's configured data folder, with one Tile_RRR_CCC
 * subfolder per tile. Each tile folder holds the raw stream, map subfolders, a processing token
 * and tile statistics, while tile-set statistics and size estimates sit at the layer level. The
 * public path methods all build on the private column/row overload at the end, so changing that
 * naming changes where everything is found. Writers and readers share the node-name constants, and
 * the readers turn a missing or unreadable file into a fresh default object instead of throwing.
 */
namespace Maps.Plugin.ChemiSem.Manager
{
  using Interfaces;
  using Maps.LoggingService;
  using Maps.Plugins.Interfaces;
  using Maps.Plugins.Interfaces.Services;
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using SystemWrapper.IO;
  using System.Linq;
  using System.Xml;
  using YamlDotNet.Serialization;
  using Maps.Plugin.ChemiSem.Manager.Eds_statistics;
  using Maps.Plugin.ChemiSem.Manager.Eds_statistics_implementations;
  using Maps.Plugin.ChemiSem.Manager.Eds_statistics_interfaces;

  public class EdsDataStorageService : Interfaces.IEdsDataStorageService
  {
    /// <summary>
    /// File and folder names inside the EDS store; renaming any of these orphans data already
    /// written under the old name.
    /// </summary>
    private const string edsDataFolderName = "ChemiSEM";
    private const string edsProcessingTokenFileName = "tileProcessed.xml";
    private const string edsTileStatisticsFileName = "EdsTileCountStatistics.xml";
    private const string edsTileSetStatisticsFileName = "EdsTileSetCountStatistics.xml";
    private const string edsTileSetSizeStatisticsFileName = "EdsTileSetSizeStatistics.xml";
    private const string rawEdsDataFileName = "stream.ced";

    /// <summary>
    /// XML element names shared by the token and statistics writers and their matching readers;
    /// each reader looks nodes up by these exact names, so writer and reader must change together.
    /// </summary>
    private const string ElementsNodeName = "Elements";
    private const string ProcessCountMapNodeName = "ProcessCountMap";
    private const string ProcessQuantMapNodeName = "ProcessQuantMap";
    private const string ProcessPhaseMapNodeName = "ProcessPhaseMap";
    private const string CountMapBinningNodeName = "CountMapBinning";
    private const string QuantMapsTypeNodeName = "QuantMapsType";
    private const string SegmentationTypeNodeName = "SegmentationType";
    private const string TileLayerGuidNodeName = "TileLayerGuid";
    private const string CountSumNodeName = "CountSum";
    private const string AverageCountsPerTileNodeName = "AverageCountsPerTile";
    private const string AcquiredCountsNodeName = "AcquiredCounts";
    private const string CountsPerFrameNodeName = "CountsPerFrame";
    private const string CountMapNodeName = "CountMap";
    private const string QuantMapNodeName = "QuantMap";
    private const string PhaseMapNodeName = "PhaseMap";
    private const string RawDataNodeName = "RawDataEstimate";
    private const string PyramidEstimateNodeName = "PyramidEstimate";
    private const string AcquiredDataSizeNodeName = "AcquiredDataSize";
    private const string CompleteSizeEstimateNodeName = "CompleteSizeEstimate";

    /// <summary>
    /// File-system access goes through these wrappers, except GetFileSize, which builds a
    /// FileInfoWrap directly from the path.
    /// </summary>
    private readonly IConfigurationProvider configurationProvider;
    private readonly SystemInterface.IO.IPath pathWrap;
    private readonly SystemInterface.IO.IDirectory directoryWrap;
    private readonly SystemInterface.IO.IFile fileWrap;
    private readonly IMixedLoggingService loggingService;
    private readonly ILayersManagerService layersManagerService;

    public EdsDataStorageService(IConfigurationProvider configurationProvider, SystemInterface.IO.IPath pathWrap, SystemInterface.IO.IDirectory directoryWrap, SystemInterface.IO.IFile fileWrap, IMixedLoggingService loggingService, ILayersManagerService layersManagerService)
    {
      this.configurationProvider = configurationProvider;
      this.pathWrap = pathWrap;
      this.directoryWrap = directoryWrap;
      this.fileWrap = fileWrap;
      this.loggingService = loggingService;
      this.layersManagerService = layersManagerService;
    }

    /// <summary>
    /// Returns null when the configuration has no data folder for the layer; the private column/row
    /// overload passes that null on to its callers.
    /// </summary>
    public string GetTileLayerEdsDataFolderPath(ITileLayer tileLayer)
    {
      var tileLayerDataFolder = configurationProvider.GetTileLayerDataFolder(tileLayer);

      if (tileLayerDataFolder == null)
      {
        return null;
      }

      return pathWrap.Combine(tileLayerDataFolder, edsDataFolderName);
    }

    public string GetTileEdsDataFolderPath(ITileLayer tileLayer, ITile tile)
    {
      // Casts the tile's Column and Row to uint and defers to the private overload, which applies
      // the one-based Tile_RRR_CCC naming.
      return GetTileEdsDataFolderPath(tileLayer, (uint)tile.Column, (uint)tile.Row);
    }

    public string GetOrCreateTileEdsDataFolderPath(ITileLayer tileLayer, ITile tile)
    {
      var path = GetTileEdsDataFolderPath(tileLayer, (uint)tile.Column, (uint)tile.Row);

      // Creates the tile folder only when it is absent; the other writers in this class do not
      // create folders themselves.
      if (!directoryWrap.Exists(path))
      {
        directoryWrap.CreateDirectory(path);
      }

      return path;
    }

    /// <summary>
    /// Maps the map type to its subfolder under the tile folder, e.g. Quant gives &lt;tile
    /// folder&gt;/QuantMaps; any other enum value throws.
    /// </summary>
    public string GetTileElementMapFolderPath(ITileLayer tileLayer, ITile tile, EdsMapType mapType)
    {
      string mapTypeSubfolder;

      switch (mapType)
      {
        case EdsMapType.Count:
          {
            mapTypeSubfolder = "CountMaps";
            break;
          }

        case EdsMapType.Quant:
          {
            mapTypeSubfolder = "QuantMaps";
            break;
          }

        case EdsMapType.Phase:
          {
            mapTypeSubfolder = "PhaseMaps";
            break;
          }

        default:
          {
            throw new Exception(string.Format("Unknown map type {0}", mapType));
          }
      }

      return pathWrap.Combine(GetTileEdsDataFolderPath(tileLayer, tile), mapTypeSubfolder);
    }

    public string GetOrCreateTileElementMapFolderPath(ITileLayer tileLayer, ITile tile, EdsMapType mapType)
    {
      var path = GetTileElementMapFolderPath(tileLayer, tile, mapType);

      if (!directoryWrap.Exists(path))
      {
        directoryWrap.CreateDirectory(path);
      }

      return path;
    }

    public string GetTileElementMapImagePath(ITileLayer tileLayer, ITile tile, int atomicNumber, EdsMapType mapType)
    {
      var tileFolder = GetTileElementMapFolderPath(tileLayer, tile, mapType);
      // The name joins the map type, the Element enum name for the atomic number and the number
      // itself; for Count and 26 it is Count_X_26.tiff, where X is the enum's name for 26, or 26
      // again if the enum defines none.
      return pathWrap.Combine(tileFolder, string.Format("{0}_{1}_{2}.tiff", mapType, (Element)atomicNumber, atomicNumber));
    }

    public void DeleteTileElementMapFolder(ITileLayer tileLayer, ITile tile, EdsMapType mapType)
    {
      var tileFolder = GetTileElementMapFolderPath(tileLayer, tile, mapType);

      // Deletes only the folder for the given map type, recursively, and leaves the other map
      // folders, the token and the raw stream in place.
      if (directoryWrap.Exists(tileFolder))
      {
        directoryWrap.Delete(tileFolder, true);
      }
    }

    /// <summary>
    /// Reports whether the tile's EDS folder exists; it does not check that any file inside it is
    /// present.
    /// </summary>
    public bool CheckEdsData(ITileLayer tileLayer, ITile tile)
    {
      var path = GetTileEdsDataFolderPath(tileLayer, (uint)tile.Column, (uint)tile.Row);
      return directoryWrap.Exists(path);
    }

    /// <summary>
    /// Moves a whole tile folder when the tile's column or row changes; the source path is given
    /// directly, and the destination is rebuilt from the new column and row with the same
    /// Tile_RRR_CCC naming.
    /// </summary>
    public void MoveEdsData(ITileLayer tileLayer, string oldEdsDataFolder, uint newColumn, uint newRow)
    {
      // Returns quietly when there is nothing to move.
      if (!directoryWrap.Exists(oldEdsDataFolder))
      {
        return;
      }

      var newEdsDataFolder = GetTileEdsDataFolderPath(tileLayer, newColumn, newRow);

      // A directory move needs the destination folder to be absent, so a tile already stored at
      // the new position makes this call throw.
      directoryWrap.Move(oldEdsDataFolder, newEdsDataFolder);
    }

    /// <summary>
    /// Removes the layer's entire ChemiSEM folder, including every tile folder and the layer-level
    /// statistics and size files.
    /// </summary>
    public void DeleteEdsData(ITileLayer tileLayer)
    {
      loggingService.LogTrace(typeof(EdsDataStorageService), $"Deleting EDS data for {tileLayer.IdentifyTileLayerAndTile(null)}");
      var path = GetTileLayerEdsDataFolderPath(tileLayer);
      loggingService.LogTrace(typeof(EdsDataStorageService), $"EDS data path {path}");

      if (directoryWrap.Exists(path))
      {
        directoryWrap.Delete(path, true);
        loggingService.LogTrace(typeof(EdsDataStorageService), $"EDS data for {tileLayer.IdentifyTileLayerAndTile(null)} deleted");
      }
      else
      {
        loggingService.LogTrace(typeof(EdsDataStorageService), $"EDS data for not found");
      }
    }

    /// <summary>
    /// Deletes only the raw stream file of the tile; its maps, token and statistics stay, so
    /// CheckEdsData still returns true afterwards.
    /// </summary>
    public void DeleteTileEdsData(ITileLayer tileLayer, ITile tile)
    {
      loggingService.LogTrace(typeof(EdsDataStorageService), $"Deleting EDS data for {tileLayer.IdentifyTileLayerAndTile(tile)}");
      var tilePath = GetTileEdsDataFolderPath(tileLayer, tile);

      if (directoryWrap.Exists(tilePath))
      {
        fileWrap.Delete(pathWrap.Combine(tilePath, rawEdsDataFileName));
      }
      loggingService.LogTrace(typeof(EdsDataStorageService), $"EDS data for {tileLayer.IdentifyTileLayerAndTile(tile)} deleted");
    }

    /// <summary>
    /// Reports which maps already on disk still match the given parameters, so only stale maps have
    /// to be reprocessed. A missing token, an unreadable token or a different element list sets all
    /// three flags to false. Otherwise each flag starts from its stored value and the count and
    /// quant flags are then checked against the current settings.
    /// </summary>
    public void CheckEdsProcessingToken(ITileLayer tileLayer, ITile tile, IEdsAnalysisParameters edsAnalysisParameters,
      out bool countMapProcessed, out bool quantMapProcessed, out bool phaseMapProcessed)
    {
      var tokenPath = GetTokenPath(tileLayer, tile);

      if (fileWrap.Exists(tokenPath))
      {
        try
        {
          var xmlDoc = new XmlDocument();

          using (var tokenFile = fileWrap.OpenRead(tokenPath))
          {
            xmlDoc.Load(tokenFile.StreamInstance);
          }

          var elementsNode = xmlDoc.DocumentElement.SelectSingleNode(ElementsNodeName);
          // Stored elements are ';'-separated atomic numbers, with empty entries dropped;
          // SequenceEqual compares in order, so a token with "26;14" against parameters [14, 26]
          // counts as a mismatch and clears all three flags.
          var tokenElements = elementsNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => int.Parse(e)).ToArray();

          if (!tokenElements.SequenceEqual(edsAnalysisParameters.Elements))
          {
            countMapProcessed = quantMapProcessed = phaseMapProcessed = false;
            return;
          }

          // A missing node makes SelectSingleNode return null, and the InnerText access below then
          // throws into the catch, which clears all flags.
          var processCountMapNode = xmlDoc.DocumentElement.SelectSingleNode(ProcessCountMapNodeName);
          var processQuantMapNode = xmlDoc.DocumentElement.SelectSingleNode(ProcessQuantMapNodeName);
          var processPhaseMapNode = xmlDoc.DocumentElement.SelectSingleNode(ProcessPhaseMapNodeName);
          var countMapBinningNode = xmlDoc.DocumentElement.SelectSingleNode(CountMapBinningNodeName);
          var quantMapsTypeNode = xmlDoc.DocumentElement.SelectSingleNode(QuantMapsTypeNodeName);
          var segmentationTypeNode = xmlDoc.DocumentElement.SelectSingleNode(SegmentationTypeNodeName);

          // A value that fails to parse leaves the flag false; bool.TryParse ignores case, so the
          // "True"/"False" text written by CreateEdsProcessingToken reads back correctly.
          bool.TryParse(processCountMapNode.InnerText, out countMapProcessed);
          bool.TryParse(processQuantMapNode.InnerText, out quantMapProcessed);
          bool.TryParse(processPhaseMapNode.InnerText, out phaseMapProcessed);
          int.TryParse(countMapBinningNode.InnerText, out var countMapBinning);

          // The count map counts as processed only when it was also made with the current binning;
          // for example stored binning 2 against a requested 4 clears the flag.
          countMapProcessed &= countMapBinning == edsAnalysisParameters.CountMapBinning;
          // A name that fails to parse leaves the enum at its default value, which then takes part
          // in the comparison below.
          Enum.TryParse(quantMapsTypeNode.InnerText, out QuantMapsType quantMapType);
          Enum.TryParse(segmentationTypeNode.InnerText, out SegmentationType segmentation);

          // The quant flag needs both the quant map type and the segmentation type to match; the
          // phase flag is taken from the token as stored.
          quantMapProcessed &= quantMapType == edsAnalysisParameters.QuantMapsType &&
                segmentation == edsAnalysisParameters.SegmentationType;
        }
        catch (Exception e)
        {
          loggingService.LogError(typeof(EdsDataStorageService), "Error reading EDS processing token", e);
          countMapProcessed = quantMapProcessed = phaseMapProcessed = false;
        }
      }
      else
      {
        countMapProcessed = quantMapProcessed = phaseMapProcessed = false;
      }
    }

    /// <summary>
    /// Writes the token that CheckEdsProcessingToken reads back, as one child per setting under a
    /// Parameters root; the Elements list keeps the parameters' order. Create replaces an existing
    /// token, and the tile folder must already exist because this method does not create it.
    /// </summary>
    public void CreateEdsProcessingToken(ITileLayer tileLayer, ITile tile, IEdsAnalysisParameters edsAnalysisParameters)
    {
      var tokenPath = GetTokenPath(tileLayer, tile);
      var xmlDoc = new XmlDocument();
      var root = xmlDoc.AppendChild(xmlDoc.CreateNode(XmlNodeType.Element, "Parameters", null));

      var elementsNode = root.AppendChild(xmlDoc.CreateElement(ElementsNodeName));
      elementsNode.InnerText = string.Join(";", edsAnalysisParameters.Elements);

      var processCountMapNode = root.AppendChild(xmlDoc.CreateElement(ProcessCountMapNodeName));
      processCountMapNode.InnerText = edsAnalysisParameters.ProcessCountMap.ToString();

      var processQuantMapNode = root.AppendChild(xmlDoc.CreateElement(ProcessQuantMapNodeName));
      processQuantMapNode.InnerText = edsAnalysisParameters.ProcessQuantMap.ToString();

      var processPhaseMapNode = root.AppendChild(xmlDoc.CreateElement(ProcessPhaseMapNodeName));
      processPhaseMapNode.InnerText = edsAnalysisParameters.ProcessPhaseMap.ToString();

      var countMapBinningNode = root.AppendChild(xmlDoc.CreateElement(CountMapBinningNodeName));
      countMapBinningNode.InnerText = edsAnalysisParameters.CountMapBinning.ToString();

      var quantMapsTypeNode = root.AppendChild(xmlDoc.CreateElement(QuantMapsTypeNodeName));
      quantMapsTypeNode.InnerText = edsAnalysisParameters.QuantMapsType.ToString();

      var segmentationTypeNode = root.AppendChild(xmlDoc.CreateElement(SegmentationTypeNodeName));
      segmentationTypeNode.InnerText = edsAnalysisParameters.SegmentationType.ToString();

      using (var tokenFile = fileWrap.Create(tokenPath))
      {
        xmlDoc.Save(tokenFile.StreamInstance);
      }
    }

    /// <summary>
    /// Deleting the token makes the next CheckEdsProcessingToken report every map as unprocessed.
    /// </summary>
    public void RemoveEdsMapToken(ITileLayer tileLayer, ITile tile)
    {
      var tokenPath = GetTokenPath(tileLayer, tile);

      if (fileWrap.Exists(tokenPath))
      {
        fileWrap.Delete(tokenPath);
      }
    }


    /// <summary>
    /// Writes the tile-level file first and then overwrites the layer-level tile-set file, so each
    /// call replaces the shared tile-set figures with the ones carried by this statistics object.
    /// </summary>
    public void SaveAllStatistics(ITile tile, ITileLayer tileLayer, IEdsCountStatistics edsStatistics)
    {
      SaveTileStatistics(tile, tileLayer, edsStatistics);
      SaveTileSetStatistics(tileLayer, edsStatistics);
    }

    /// <summary>
    /// Writes the tile's AcquiredCounts and CountsPerFrame into EdsTileCountStatistics.xml in the
    /// tile folder, replacing any earlier file.
    /// </summary>
    private void SaveTileStatistics(ITile tile, ITileLayer tileLayer, IEdsCountStatistics edsStatistics)
    {
      var path = GetTileStatsPath(tileLayer, tile);

      var xmlDoc = new XmlDocument();
      var root = xmlDoc.AppendChild(xmlDoc.CreateNode(XmlNodeType.Element, "Tile_Statistics", null));

      var countAveNode = root.AppendChild(xmlDoc.CreateElement(AcquiredCountsNodeName));
      countAveNode.InnerText = edsStatistics.EdsCounts.Tile.AcquiredCounts.ToString();

      var countSumNode = root.AppendChild(xmlDoc.CreateElement(CountsPerFrameNodeName));
      countSumNode.InnerText = edsStatistics.EdsCounts.Tile.CountsPerFrame.ToString();


      using (var outputFile = fileWrap.Create(path))
      {
        xmlDoc.Save(outputFile.StreamInstance);
      }

    }

    /// <summary>
    /// The tile-set file sits at the layer level, so all tiles share one copy and the last save
    /// wins.
    /// </summary>
    public void SaveTileSetStatistics(ITileLayer tileLayer, IEdsCountStatistics edsStatistics)
    {
      var path = GetTileSetStatsPath(tileLayer, edsTileSetStatisticsFileName);

      var xmlDoc = new XmlDocument();
      var root = xmlDoc.AppendChild(xmlDoc.CreateNode(XmlNodeType.Element, "TileSet_Statistics", null));

      var tileLayerGuidNode = root.AppendChild(xmlDoc.CreateElement(TileLayerGuidNodeName));
      tileLayerGuidNode.InnerText = edsStatistics.TileLayerGuid.ToString();

      var countSumNode = root.AppendChild(xmlDoc.CreateElement(CountSumNodeName));
      countSumNode.InnerText = edsStatistics.EdsCounts.TileSet.CountSum.ToString();

      var averageNode = root.AppendChild(xmlDoc.CreateElement(AverageCountsPerTileNodeName));
      averageNode.InnerText = edsStatistics.EdsCounts.TileSet.AverageCountsPerTile.ToString();


      using (var outputFile = fileWrap.Create(path))
      {
        xmlDoc.Save(outputFile.StreamInstance);
      }
    }

    /// <summary>
    /// Writes one element per value, named "&lt;map&gt;.&lt;field&gt;" (for example
    /// CountMap.AcquiredDataSize); dots are legal in XML names, and ReadEdsSizeEstimate looks them
    /// up by the same composite names. The estimate needs entries for the Count, Quant and Phase
    /// map types.
    /// </summary>
    public void SaveSizeEstimates(ITileLayer tileLayer, IEdsSizeStatistics edsSizeEstimate)
    {
      var path = GetTileSetStatsPath(tileLayer, edsTileSetSizeStatisticsFileName);

      var xmlDoc = new XmlDocument();
      var root = xmlDoc.AppendChild(xmlDoc.CreateNode(XmlNodeType.Element, "TileSet_Size_Estimates", null));

      var pyramidNode = root.AppendChild(xmlDoc.CreateElement(PyramidEstimateNodeName));
      pyramidNode.InnerText = edsSizeEstimate.PyramidEstimate.ToString();

      var countMapNodeAcquired = root.AppendChild(xmlDoc.CreateElement($"{CountMapNodeName}.{AcquiredDataSizeNodeName}"));
      countMapNodeAcquired.InnerText = edsSizeEstimate.MapsEstimates[EdsMapType.Count].AcquiredDataSize.ToString();
      var countMapNodeComplete = root.AppendChild(xmlDoc.CreateElement($"{CountMapNodeName}.{CompleteSizeEstimateNodeName}"));
      countMapNodeComplete.InnerText = edsSizeEstimate.MapsEstimates[EdsMapType.Count].CompleteSizeEstimate.ToString();

      var quantMapNodeAcquired = root.AppendChild(xmlDoc.CreateElement($"{QuantMapNodeName}.{AcquiredDataSizeNodeName}"));
      quantMapNodeAcquired.InnerText = edsSizeEstimate.MapsEstimates[EdsMapType.Quant].AcquiredDataSize.ToString();
      var quantMapNodeComplete = root.AppendChild(xmlDoc.CreateElement($"{QuantMapNodeName}.{CompleteSizeEstimateNodeName}"));
      quantMapNodeComplete.InnerText = edsSizeEstimate.MapsEstimates[EdsMapType.Quant].CompleteSizeEstimate.ToString();

      var phaseMapNodeAcquired = root.AppendChild(xmlDoc.CreateElement($"{PhaseMapNodeName}.{AcquiredDataSizeNodeName}"));
      phaseMapNodeAcquired.InnerText = edsSizeEstimate.MapsEstimates[EdsMapType.Phase].AcquiredDataSize.ToString();
      var phaseMapNodeComplete = root.AppendChild(xmlDoc.CreateElement($"{PhaseMapNodeName}.{CompleteSizeEstimateNodeName}"));
      phaseMapNodeComplete.InnerText = edsSizeEstimate.MapsEstimates[EdsMapType.Phase].CompleteSizeEstimate.ToString();

      var rawEstimateNodeAcquired = root.AppendChild(xmlDoc.CreateElement($"{RawDataNodeName}.{AcquiredDataSizeNodeName}"));
      rawEstimateNodeAcquired.InnerText = edsSizeEstimate.RawDataEstimate.AcquiredDataSize.ToString();
      var rawEstimateNodeComplete = root.AppendChild(xmlDoc.CreateElement($"{RawDataNodeName}.{CompleteSizeEstimateNodeName}"));
      rawEstimateNodeComplete.InnerText = edsSizeEstimate.RawDataEstimate.CompleteSizeEstimate.ToString();

      using (var outputFile = fileWrap.Create(path))
      {
        xmlDoc.Save(outputFile.StreamInstance);
      }
    }

    /// <summary>
    /// Combines three sources: tile-set totals from the layer-level file, counts from the tile's
    /// own file, which replace the Tile part of the result, and the dead-time percentage from the
    /// tile's metadata. Each reader falls back to defaults on its own, so one missing file does not
    /// stop the others from being read.
    /// </summary>
    public IEdsCountStatistics ReadAllStatistics(ITileLayer tileLayer, ITile tile)
    {
      var stats = ReadTileSetStatistics(tileLayer);
      stats.EdsCounts.Tile = ReadTileStatistics(tileLayer, tile);
      stats.DetectorDeadTime = ReadDetectorDeadTimePercentage(tileLayer, tile);

      return stats;
    }

    /// <summary>
    /// On a missing file or any read error this returns a new EdsCountStatistics for the layer,
    /// never a partly filled one; a node that exists but fails to parse leaves that field at its
    /// parse default.
    /// </summary>
    private IEdsCountStatistics ReadTileSetStatistics(ITileLayer tileLayer)
    {
      var statsPath = GetTileSetStatsPath(tileLayer, edsTileSetStatisticsFileName);
      var stats = new EdsCountStatistics(tileLayer);
      if (fileWrap.Exists(statsPath))
      {
        try
        {
          var xmlDoc = new XmlDocument();

          using (var outputFile = fileWrap.OpenRead(statsPath))
          {
            xmlDoc.Load(outputFile.StreamInstance);
          }

          var tileLayerNode = xmlDoc.DocumentElement.SelectSingleNode(TileLayerGuidNodeName);
          Guid.TryParse(tileLayerNode.InnerText, out var tileLayerGuid);

          var countSumNode = xmlDoc.DocumentElement.SelectSingleNode(CountSumNodeName);
          long.TryParse(countSumNode.InnerText, out var countSum);

          var aveNode = xmlDoc.DocumentElement.SelectSingleNode(AverageCountsPerTileNodeName);
          long.TryParse(aveNode.InnerText, out var averageCounts);

          stats.TileLayerGuid = tileLayerGuid;
          stats.EdsCounts.TileSet.CountSum = countSum;
          stats.EdsCounts.TileSet.AverageCountsPerTile = averageCounts;
          return stats;
        }
        catch (Exception e)
        {
          loggingService.LogError(typeof(EdsStatisticsService), "Error reading EDS tile set statistics file", e);
          return new EdsCountStatistics(tileLayer);
        }
      }
      else
      {
        return new EdsCountStatistics(tileLayer);
      }
    }

    /// <summary>
    /// Reads AcquiredCounts and CountsPerFrame from the tile's statistics file; a missing file or
    /// any error gives an empty TileCounts, and a value that fails to parse stays 0.
    /// </summary>
    private ITileCounts ReadTileStatistics(ITileLayer tileLayer, ITile tile)
    {
      var statsPath = GetTileStatsPath(tileLayer, tile);
      var stats = new TileCounts();
      if (fileWrap.Exists(statsPath))
      {
        try
        {
          var xmlDoc = new XmlDocument();

          using (var outputFile = fileWrap.OpenRead(statsPath))
          {
            xmlDoc.Load(outputFile.StreamInstance);
          }

          var tileStatsNode = xmlDoc.DocumentElement.SelectSingleNode(AcquiredCountsNodeName);
          long.TryParse(tileStatsNode.InnerText, out var countSum);

          var countAveNode = xmlDoc.DocumentElement.SelectSingleNode(CountsPerFrameNodeName);
          long.TryParse(countAveNode.InnerText, out var averageCounts);

          stats.CountsPerFrame = averageCounts;
          stats.AcquiredCounts = countSum;

          return stats;
        }
        catch (Exception e)
        {
          loggingService.LogError(typeof(EdsStatisticsService), $"Error reading EDS tile statistics file for tile {tile.Row},{tile.Column}", e);
          return new TileCounts();
        }
      }
      else
      {
        return new TileCounts();
      }

    }
    /// <summary>
    /// Reads spectrum.dead_time and spectrum.real_time from the tile's metadata.yml and returns
    /// dead time as a percentage of real time. A missing file or a missing "spectrum" key returns 0
    /// without logging; a spectrum without both values, or with a value that fails to parse,
    /// returns 0 after logging.
    /// </summary>
    private double ReadDetectorDeadTimePercentage(ITileLayer tileLayer, ITile tile)
    {
      var tilePath = GetTileEdsDataFolderPath(tileLayer, tile);
      var metadataPath = pathWrap.Combine(tilePath, "metadata.yml");
      if (fileWrap.Exists(metadataPath))
      {
        try
        {
          string yamlRaw = fileWrap.ReadAllText(metadataPath);

          var deserializer = new DeserializerBuilder()
            .Build();

          // YamlDotNet turns the top level into string keys, but nested mappings come back as
          // Dictionary<object, object> and scalars as strings, hence the casts and the
          // invariant-culture parsing below.
          var o = deserializer.Deserialize<Dictionary<string, object>>(yamlRaw);
          if (o.TryGetValue("spectrum", out var yamlSpectrum))
          {
            var yamlSpectrumDictionry = yamlSpectrum as Dictionary<object, object>;
            if (yamlSpectrumDictionry != null &&
                yamlSpectrumDictionry.TryGetValue("dead_time", out var yamlDeadTime) &&
                yamlSpectrumDictionry.TryGetValue("real_time", out var yamlRealTime) &&
                double.TryParse(yamlDeadTime as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var deadTime) &&
                double.TryParse(yamlRealTime as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var realTime))
            {
              // The ratio is rounded to four places before being scaled, which keeps two decimals
              // of percent: dead 0.05 over real 2.0 gives 0.025, so 2.5; a ratio of 0.123456
              // becomes 0.1235, so 12.35.
              return Math.Round(deadTime / realTime, 4) * 100;
            }
            else
            {
              loggingService.LogError(typeof(EdsStatisticsService), "Could not parse detector dead time or real time");
              return 0;
            }
          }
        }
        catch (Exception e)
        {
          loggingService.LogError(typeof(EdsStatisticsService), "Could not access detector dead time. Parameter doesnt exist, or isnt available", e);
          return 0;
        }

      }
      return 0;
    }

    /// <summary>
    /// Rebuilds the size estimate from the composite element names written by SaveSizeEstimates.
    /// Every value is parsed before any is stored, so a missing node throws before the object is
    /// touched, and the catch returns a new default estimate.
    /// </summary>
    public IEdsSizeStatistics ReadEdsSizeEstimate(ITileLayer tileLayer)
    {
      var sizePath = GetTileSetStatsPath(tileLayer, edsTileSetSizeStatisticsFileName);
      var estimate = new EdsSizeStatistics();
      if (fileWrap.Exists(sizePath))
      {
        try
        {
          var xmlDoc = new XmlDocument();

          using (var outputFile = fileWrap.OpenRead(sizePath))
          {
            xmlDoc.Load(outputFile.StreamInstance);
          }

          // A value that fails to parse leaves 0 for that field and does not throw.
          long.TryParse(xmlDoc.DocumentElement.SelectSingleNode(PyramidEstimateNodeName).InnerText, out var pyramidEstimate);

          long.TryParse(xmlDoc.DocumentElement.SelectSingleNode($"{CountMapNodeName}.{AcquiredDataSizeNodeName}").InnerText, out var countMapAcquiredSize);
          long.TryParse(xmlDoc.DocumentElement.SelectSingleNode($"{CountMapNodeName}.{CompleteSizeEstimateNodeName}").InnerText, out var countMapCompleteSize);

          long.TryParse(xmlDoc.DocumentElement.SelectSingleNode($"{QuantMapNodeName}.{AcquiredDataSizeNodeName}").InnerText, out var quantMapAcquiredSize);
          long.TryParse(xmlDoc.DocumentElement.SelectSingleNode($"{QuantMapNodeName}.{CompleteSizeEstimateNodeName}").InnerText, out var quantMapCompleteSize);

          long.TryParse(xmlDoc.DocumentElement.SelectSingleNode($"{PhaseMapNodeName}.{AcquiredDataSizeNodeName}").InnerText, out var phaseMapAcquiredSize);
          long.TryParse(xmlDoc.DocumentElement.SelectSingleNode($"{PhaseMapNodeName}.{CompleteSizeEstimateNodeName}").InnerText, out var phaseMapCompleteSize);

          long.TryParse(xmlDoc.DocumentElement.SelectSingleNode($"{RawDataNodeName}.{AcquiredDataSizeNodeName}").InnerText, out var rawEstimateAcquired);
          long.TryParse(xmlDoc.DocumentElement.SelectSingleNode($"{RawDataNodeName}.{CompleteSizeEstimateNodeName}").InnerText, out var rawEstimateComplete);

          estimate.RawDataEstimate.AcquiredDataSize = rawEstimateAcquired;
          estimate.RawDataEstimate.CompleteSizeEstimate = rawEstimateComplete;

          estimate.PyramidEstimate = pyramidEstimate;
          estimate.MapsEstimates[EdsMapType.Count].AcquiredDataSize = countMapAcquiredSize;
          estimate.MapsEstimates[EdsMapType.Count].CompleteSizeEstimate = countMapCompleteSize;
          estimate.MapsEstimates[EdsMapType.Quant].AcquiredDataSize = quantMapAcquiredSize;
          estimate.MapsEstimates[EdsMapType.Quant].CompleteSizeEstimate = quantMapCompleteSize;
          estimate.MapsEstimates[EdsMapType.Phase].AcquiredDataSize = phaseMapAcquiredSize;
          estimate.MapsEstimates[EdsMapType.Phase].CompleteSizeEstimate = phaseMapCompleteSize;

          return estimate;
        }
        catch (Exception e)
        {
          loggingService.LogError(typeof(EdsStatisticsService), "Error reading EDS tile set statistics file", e);
          return new EdsSizeStatistics();
        }
      }
      else
      {
        return new EdsSizeStatistics();
      }

    }

    /// <summary>
    /// Per-tile statistics live inside the tile folder, next to the raw stream and the token.
    /// </summary>
    private string GetTileStatsPath(ITileLayer tileLayer, ITile tile)
    {
      var tileFolder = GetTileEdsDataFolderPath(tileLayer, tile);
      return pathWrap.Combine(tileFolder, edsTileStatisticsFileName);
    }
    /// <summary>
    /// Layer-level files such as the tile-set statistics and size estimates live directly in the
    /// layer's ChemiSEM folder.
    /// </summary>
    private string GetTileSetStatsPath(ITileLayer tileLayer, string fileName)
    {
      var rootFolder = GetTileLayerEdsDataFolderPath(tileLayer);
      return pathWrap.Combine(rootFolder, fileName);
    }

    private string GetRawEdsDataPath(ITileLayer tileLayer, ITile tile)
    {
      var tileFolder = GetTileEdsDataFolderPath(tileLayer, tile);
      return pathWrap.Combine(tileFolder, rawEdsDataFileName);
    }

    /// <summary>
    /// Returns the byte length of the tile's stream.ced, or 0 if it is missing or cannot be read.
    /// </summary>
    public long GetRawEdsDataSizeForTile(ITileLayer tileLayer, ITile tile)
    {
      var filepath = GetRawEdsDataPath(tileLayer, tile);
      return GetFileSize(filepath);

    }

    /// <summary>
    /// The given path is joined to the layer's tile location from the layers manager, so a relative
    /// path such as a tile image file name is resolved against that folder.
    /// </summary>
    public long GetLayersDataSizeForTile(ITileLayer tileLayer, string path)
    {
      path = pathWrap.Combine(layersManagerService.GetTilesLocation(tileLayer), path);
      return GetFileSize(path);
    }

    /// <summary>
    /// Returns 0 both for a missing file and for a failed size query, so a 0 result cannot be told
    /// apart from an empty file.
    /// </summary>
    private long GetFileSize(string path)
    {
      if (fileWrap.Exists(path))
      {
        try
        {
          var fi = new FileInfoWrap(path);
          return fi.Length;
        }
        catch (Exception e)
        {
          loggingService.LogError(typeof(EdsDataStorageService), "Could not get the size for raw EDS data", e);
          return 0;
        }
      }
      else
      {
        return 0;
      }

    }

    /// <summary>
    /// The processing token sits in the tile folder; CheckEdsProcessingToken,
    /// CreateEdsProcessingToken and RemoveEdsMapToken all find it through this method.
    /// </summary>
    private string GetTokenPath(ITileLayer tileLayer, ITile tile)
    {
      var tileFolder = GetTileEdsDataFolderPath(tileLayer, tile);
      return pathWrap.Combine(tileFolder, edsProcessingTokenFileName);
    }

    /// <summary>
    /// Builds every tile folder path in this class. Returns null when the layer has no EDS folder.
    /// </summary>
    private string GetTileEdsDataFolderPath(ITileLayer tileLayer, uint column, uint row)
    {
      var tileLayerEdsDataFolder = GetTileLayerEdsDataFolderPath(tileLayer);

      if (tileLayerEdsDataFolder == null)
      {
        return null;
      }

      // Row comes first and both indexes become one-based, each padded to at least three digits:
      // row 0 and column 4 give Tile_001_005, and row 1234 gives 1235, since wider values are not
      // cut.
      return pathWrap.Combine(tileLayerEdsDataFolder, string.Format("Tile_{0:D3}_{1:D3}", row + 1, column + 1));
    }
  }
}
