using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using SystemInterface.IO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// Implements a <see cref="ITileSetNormalizationDataService"/> based on per tile xml data.
    /// </summary>
    public class TileSetNormalizationDataService : ITileSetNormalizationDataService
    {
        /// <summary>
        /// the name of the eds normalization info file name.
        /// </summary>
        private const string tileNormaliaztionInfoFileName = "tileNormalization.xml";

        /// <summary>
        /// the name of the normalization xml node.
        /// </summary>
        private const string normalizationNode = "Normalization";

        /// <summary>
        /// the name of the data xml node.
        /// </summary>
        private const string dataNodeName = "Data";

        /// <summary>
        /// the name of the state xml node.
        /// </summary>
        private const string stateNodeName = "State";

        /// <summary>
        /// the naem of the element xml node.
        /// </summary>
        private const string elementNodeName = "Element";

        /// <summary>
        /// the name of the element's atomic number xml attribute.
        /// </summary>
        private const string atomicNumberAttribute = "Z";

        /// <summary>
        /// the name of the element's max intensity value attribute.
        /// </summary>
        private const string maxIntensityAttribute = "MaxIntensityValue";

        /// <summary>
        /// the name of the element's normalization factor attribute.
        /// </summary>
        private const string normalizationFactorAttribute = "NormalizationFactor";

        /// <summary>
        /// the name of the element's normalized attribute.
        /// </summary>
        private const string normalizedAttribute = "Normalized";

        /// <summary>
        /// the eds data storage service to use.
        /// </summary>
        private readonly IEdsDataStorageService edsDataStorageService;

        /// <summary>
        /// the file wrap to use.
        /// </summary>
        private readonly IFile fileWrap;

        /// <summary>
        /// the path wrap to use.
        /// </summary>
        private readonly IPath pathWrap;

        /// <summary>
        /// the channels manager to use.
        /// </summary>
        private readonly IEdsChannelsManager channelsManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="TileSetNormalizationDataService"/> class.
        /// </summary>
        /// <param name="edsDataStorageService">the eds data storage service to use.</param>
        /// <param name="fileWrap">the file wrap to use.</param>
        /// <param name="pathWrap">the path wrap to use.</param>
        /// <param name="channelsManager">the channels manager to use.</param>
        public TileSetNormalizationDataService(
            IEdsDataStorageService edsDataStorageService,
            IFile fileWrap,
            IPath pathWrap,
            IEdsChannelsManager channelsManager)
        {
            this.edsDataStorageService = edsDataStorageService;
            this.fileWrap = fileWrap;
            this.pathWrap = pathWrap;
            this.channelsManager = channelsManager;
        }

        /// <summary>
        /// Setup the normalization infrastructure within the tile-specific data storage.
        /// </summary>
        /// <param name="tileLayer">The tile layer that contain the tile to setup.</param>
        /// <param name="tile">The tile to setup normalization for.</param>
        /// <param name="resetCountMap">Should the count map normalization data be reset?</param>
        /// <param name="resetQuantMap">Should the quant map normalization data be reset?</param>
        /// <param name="resetPhaseMap">Should the phase map normalization data be reset?</param>
        public void SetupNormalizationData(ITileLayer tileLayer, ITile tile, bool resetCountMap, bool resetQuantMap, bool resetPhaseMap)
        {
            // The file is created only once per tile; later calls only clear the map sections
            // whose reset flag is set, so on a first call all three reset flags have no effect.
            var filePath = this.GetTileNormalizationInfoFilePath(tileLayer, tile);

            var xmlDocument = new XmlDocument();

            // Each map section holds a Data node for the stored values and a State node for the
            // per-element normalized flags; the read and write methods below rely on both nodes
            // being present.
            void _CreateMapContent(EdsMapType mapType)
            {
                var mapNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement(mapType.ToString()));
                mapNode.AppendChild(xmlDocument.CreateElement(dataNodeName));
                mapNode.AppendChild(xmlDocument.CreateElement(stateNodeName));
            }

            void _DeleteMapContent(EdsMapType mapType)
            {
                // RemoveAll keeps the Data and State nodes themselves and only drops their
                // children and attributes, so later lookups by path still find them.
                xmlDocument.DocumentElement.SelectSingleNode($"{mapType}/{dataNodeName}").RemoveAll();
                xmlDocument.DocumentElement.SelectSingleNode($"{mapType}/{stateNodeName}").RemoveAll();
            }

            // create normalization file if not already exist
            if (!this.fileWrap.Exists(filePath))
            {
                // CreateNew throws if the file appears between the existence check and this call,
                // so a concurrent setup of the same tile fails instead of overwriting.
                using (IFileStream stream = this.fileWrap.Open(filePath, FileMode.CreateNew))
                {
                    xmlDocument.AppendChild(xmlDocument.CreateNode(XmlNodeType.Element, normalizationNode, null));
                    _CreateMapContent(EdsMapType.Quant);
                    _CreateMapContent(EdsMapType.Count);
                    _CreateMapContent(EdsMapType.Phase);

                    xmlDocument.Save(stream.StreamInstance);
                }

                // A newly created file needs no reset, because every section is already empty.
                return;
            }

            // load existing file and update it according to passed update parameters
            using (IFileStream stream = this.fileWrap.Open(filePath, FileMode.Open))
            {
                xmlDocument.Load(stream.StreamInstance);

                if (resetCountMap)
                {
                    _DeleteMapContent(EdsMapType.Count);
                }

                if (resetQuantMap)
                {
                    _DeleteMapContent(EdsMapType.Quant);
                }

                if (resetPhaseMap)
                {
                    _DeleteMapContent(EdsMapType.Phase);
                }

                // rewrite existing content
                stream.SetLength(0);
                // The stream is truncated before saving because the rewritten document can be
                // shorter than the old content, which would otherwise leave trailing bytes and
                // make the XML unreadable.
                xmlDocument.Save(stream.StreamInstance);
            }
        }

        /// <summary>
        /// Resets the normalization state of the given tileLayer (not normalization values, but the driven state)
        /// </summary>
        /// <param name="tileLayer">The tileLayer to whose tiles normalization state should be reset</param>
        public void ResetNormalizationState(ITileLayer tileLayer)
        {
            // Only acquired tiles are touched, because tiles that were not acquired may have no
            // normalization file and opening one would throw.
            foreach (var tile in tileLayer.Tiles)
            {
                if (tile.Acquired)
                {
                    string filePath = this.GetTileNormalizationInfoFilePath(tileLayer, tile);

                    using (var stream = this.fileWrap.Open(filePath, FileMode.Open))
                    {
                        var xmlDocument = new XmlDocument();
                        xmlDocument.Load(stream.StreamInstance);
                        // This clears the State nodes of every map type at once, while the Data
                        // values stay, so stored factors survive a state reset.
                        foreach (XmlNode stateNode in xmlDocument.SelectNodes("//State"))
                        {
                            stateNode.RemoveAll();
                        }

                        stream.SetLength(0);
                        xmlDocument.Save(stream.StreamInstance);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the given normalization values.
        /// </summary>
        /// <param name="tileLayer">The tile layer that contain the tile to store normalization values for.</param>
        /// <param name="tile">The tile to store normalization values for.</param>
        /// <param name="atomicNumber">The atomic number of the element to store normalization values for.</param>
        /// <param name="mapType">The type of the map to whom the tile belongs.</param>        
        /// <param name="maxIntensity">The maximal intensity within the tile.</param>
        /// <param name="normalizationFactor">The normalization factor for the element within the tile.</param>
        public void StoreTileValues(
            ITileLayer tileLayer,
            ITile tile,
            int atomicNumber,
            EdsMapType mapType,
            double maxIntensity,
            double normalizationFactor)
        {
            var filePath = this.GetTileNormalizationInfoFilePath(tileLayer, tile);

            var currentCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // The invariant culture makes double.ToString write a '.' decimal separator, so
                // that the values parse back the same way on a machine with another locale; the
                // previous culture is restored in the finally block even if writing fails.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                using (var stream = this.fileWrap.Open(filePath, FileMode.Open))
                {
                    var xmlDocument = new XmlDocument();
                    xmlDocument.Load(stream.StreamInstance);

                    var valueNode = xmlDocument.DocumentElement.SelectSingleNode($"{mapType}/{dataNodeName}");
                    // A new Element node is always appended and existing entries for the same
                    // atomic number are not replaced, so storing twice without a reset leaves a
                    // duplicate that makes the Add call in ReadTileNormalizationData throw.
                    var node = valueNode.AppendChild(xmlDocument.CreateElement(elementNodeName));
                    node.Attributes.Append(xmlDocument.CreateAttribute(atomicNumberAttribute)).Value = atomicNumber.ToString();
                    node.Attributes.Append(xmlDocument.CreateAttribute(maxIntensityAttribute)).Value = maxIntensity.ToString();
                    node.Attributes.Append(xmlDocument.CreateAttribute(normalizationFactorAttribute)).Value =
                        normalizationFactor.ToString();

                    stream.SetLength(0);
                    xmlDocument.Save(stream.StreamInstance);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }

        /// <summary>
        /// Gets the TileSetNormalizationData which contains the normalization values of all tiles of the tileLayer
        /// </summary>
        /// <param name="tileLayer">The tileLayer tor which all normalization values should be returned.</param>
        /// <returns>the normalization values contained in a TileSetNormalizationData instance</returns>
        public ITileSetNormalizationData GetTilSetNormalizationData(ITileLayer tileLayer)
        {
            var set = new TileSetNormalizationData(tileLayer);

            var currentCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Parsing under the invariant culture matches the culture used by StoreTileValues,
                // so the stored decimals round-trip.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                // Every map type is read for every acquired tile, so each tile's file is opened
                // once per map type.
                foreach (EdsMapType map in Enum.GetValues(typeof(EdsMapType)))
                {
                    foreach (var tile in tileLayer.Tiles)
                    {
                        if (tile.Acquired)
                        {
                            ReadTileNormalizationData(tileLayer, tile, map, out var maxIntensityValues, out var normalizationFactors, out var normalizationStates);

                            set.AddTileNormalizationData(map, tile, maxIntensityValues, normalizationFactors, normalizationStates);
                        }
                    }
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }

            return set;
        }

        /// <summary>
        /// Gets the ITileNormalizationData which contains the normalization values of the given tile
        /// </summary>
        /// <param name="tileLayer">The tileLayer to which the tile belongs</param>
        /// <param name="tile">The tile, for which the normalization values are requested</param>
        /// <param name="mapType">The type of the map to select the normalization data from</param>
        /// <returns>the normalization values contained in a ITileNormalizationData instance</returns>
        public ITileNormalizationData GetTileNormalizationData(ITileLayer tileLayer, ITile tile, EdsMapType mapType)
        {
            var data = new TileNormalizationData(new Dictionary<int, double>(), new Dictionary<int, double>(), new Dictionary<int, bool>());

            var currentCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                // A null or not acquired tile yields empty data, which then reports 0 for every
                // value and false for every state.
                if (tile != null && tile.Acquired)
                {
                    ReadTileNormalizationData(tileLayer, tile, mapType, out var maxIntensityValues, out var normalizationFactors, out var normalizationState);
                    data = new TileNormalizationData(maxIntensityValues, normalizationFactors, normalizationState);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }

            return data;
        }

        /// <summary>
        /// Reads the Data and State children of one map section of a tile file. The caller must set
        /// the invariant culture first so double.Parse reads the stored '.' separator. A repeated
        /// atomic number in either node makes Dictionary.Add throw.
        /// </summary>
        private void ReadTileNormalizationData(
            ITileLayer tileLayer,
            ITile tile,
            EdsMapType map,
            out IDictionary<int, double> tileMaxIntensityValues,
            out IDictionary<int, double> tileNormalizationFactors,
            out IDictionary<int, bool> elementNormalizationStates)
        {
            tileMaxIntensityValues = new Dictionary<int, double>();
            tileNormalizationFactors = new Dictionary<int, double>();
            elementNormalizationStates = new Dictionary<int, bool>();

            string filePath = this.GetTileNormalizationInfoFilePath(tileLayer, tile);

            using (var stream = this.fileWrap.OpenRead(filePath))
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.Load(stream.StreamInstance);

                // read data
                var dataNode = xmlDocument.DocumentElement.SelectSingleNode($"{map}/{dataNodeName}");
                foreach (XmlNode elementNode in dataNode.ChildNodes)
                {
                    // The literal "Z" is the same name as atomicNumberAttribute.
                    var z = int.Parse(elementNode.Attributes["Z"].Value);
                    var maxIntensityValue = double.Parse(elementNode.Attributes[maxIntensityAttribute].Value);
                    var normalizationFactor = double.Parse(elementNode.Attributes[normalizationFactorAttribute].Value);
                    tileMaxIntensityValues.Add(z, maxIntensityValue);
                    tileNormalizationFactors.Add(z, normalizationFactor);
                }

                // read states
                var stateNode = xmlDocument.DocumentElement.SelectSingleNode($"{map}/{stateNodeName}");
                foreach (XmlNode elementState in stateNode.ChildNodes)
                {
                    var z = int.Parse(elementState.Attributes["Z"].Value);
                    var normalized = bool.Parse(elementState.Attributes[normalizedAttribute].Value);
                    elementNormalizationStates.Add(z, normalized);
                }
            }
        }

        /// <summary>
        /// Sets the normalized state of the given element to the given value
        /// </summary>
        /// <param name="tileLayer">The tileLayer that contains the tile.</param>
        /// <param name="tile">The tile to which the element belongs.</param>
        /// <param name="atomicNumber">The atomic number of the element which normalized state should be set.</param>
        /// <param name="mapType">The MapType of the map to which the layer belongs.</param>
        /// <param name="normalized">The normalization state to set for the element.</param>
        public void SetNormalized(
            ITileLayer tileLayer,
            ITile tile,
            int atomicNumber,
            EdsMapType mapType,
            bool normalized)
        {
            string filePath = this.GetTileNormalizationInfoFilePath(tileLayer, tile);

            using (var stream = this.fileWrap.Open(filePath, FileMode.Open))
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.Load(stream.StreamInstance);

                // read states
                var mapNode = xmlDocument.DocumentElement.SelectSingleNode($"{mapType}/{stateNodeName}");
                // The state entry is looked up by its Z attribute, so each element keeps at most
                // one State node and changing it updates that node in place.
                var node = mapNode.SelectSingleNode($"{elementNodeName}[@{atomicNumberAttribute}='{atomicNumber}']");
                if (node == null)
                {
                    node = mapNode.AppendChild(xmlDocument.CreateElement(elementNodeName));
                    node.Attributes.Append(xmlDocument.CreateAttribute(atomicNumberAttribute)).Value = atomicNumber.ToString();
                    // bool.ToString writes "True" or "False", and bool.Parse in
                    // ReadTileNormalizationData accepts these regardless of culture.
                    node.Attributes.Append(xmlDocument.CreateAttribute(normalizedAttribute)).Value = normalized.ToString();
                }
                else
                {
                    node.Attributes[normalizedAttribute].Value = normalized.ToString();
                }

                // rewrite file
                stream.SetLength(0);
                xmlDocument.Save(stream.StreamInstance);
            }

            // Also persist the normalized state into the appropriate channel definitions in the case of quant maps
            if (mapType == EdsMapType.Quant)
            {
                // For quant maps the same flag is also written to the channel of the given atomic
                // number.
                var channels = this.channelsManager.GetElementChannelsForMap(tileLayer, EdsMapType.Quant);
                foreach (var channelKV in channels.Where(c => c.Key == atomicNumber))
                {
                    channelKV.Value.SetMetadata(normalizedAttribute, normalized.ToString());
                    channelKV.Value.ApplyChanges();
                }
            }
        }

        /// <summary>
        /// Gets the file path of the normalization info file for the given tile in the given tile layer.
        /// </summary>
        /// <param name="tileLayer">The tile layer that contain the tile to store normalization values for.</param>
        /// <param name="tile">The tile to store normalization values for.</param>
        /// <returns>The path of the normalization file.</returns>
        private string GetTileNormalizationInfoFilePath(ITileLayer tileLayer, ITile tile)
        {
            var tileEdsFolderPath = this.edsDataStorageService.GetTileEdsDataFolderPath(tileLayer, tile);
            return this.pathWrap.Combine(tileEdsFolderPath, tileNormaliaztionInfoFileName);
        }

        /// <summary>
        /// Holds the normalization data of all tiles of a tile layer, per map type.
        /// </summary>
        private class TileSetNormalizationData : ITileSetNormalizationData
        {
            /// <summary>
            /// the tile layer the data belongs to.
            /// </summary>
            private readonly ITileLayer tileLayer;

            /// <summary>
            /// the normalization data per map type and tile.
            /// </summary>
            private readonly Dictionary<EdsMapType, Dictionary<ITile, TileNormalizationData>> normalizationData;

            /// <summary>
            /// Initializes a new instance of the <see cref="TileSetNormalizationData"/> class.
            /// </summary>
            /// <param name="tileLayer">the tile layer the data belongs to.</param>
            public TileSetNormalizationData(ITileLayer tileLayer)
            {
                this.normalizationData = new Dictionary<EdsMapType, Dictionary<ITile, TileNormalizationData>>();
                this.tileLayer = tileLayer;
            }

            /// <summary>
            /// Gets the maximal intensity value of the given element within the given tile.
            /// </summary>
            /// <param name="tile">The tile.</param>
            /// <param name="atomicNumber">The atomic number of the element.</param>
            /// <param name="mapType">The type of the map.</param>
            /// <returns>The maximal intensity value.</returns>
            public double GetTileMaxIntensityValue(ITile tile, int atomicNumber, EdsMapType mapType)
            {
                return this.normalizationData[mapType][tile].GetElementMaxIntensityValue(atomicNumber);
            }

            /// <summary>
            /// Gets the normalization factor of the given element within the given tile.
            /// </summary>
            /// <param name="tile">The tile.</param>
            /// <param name="atomicNumber">The atomic number of the element.</param>
            /// <param name="mapType">The type of the map.</param>
            /// <returns>The normalization factor.</returns>
            public double GetTileNormalizationFactor(ITile tile, int atomicNumber, EdsMapType mapType)
            {
                return this.normalizationData[mapType][tile].GetElementNormalizationFactor(atomicNumber);
            }

            /// <summary>
            /// Gets the maximal normalization factor of the given element over all acquired tiles.
            /// </summary>
            /// <param name="atomicNumber">The atomic number of the element.</param>
            /// <param name="mapType">The type of the map.</param>
            /// <returns>The maximal normalization factor.</returns>
            public double GetMaximalTileSetNormalizationFactor(int atomicNumber, EdsMapType mapType)
            {
                // Only acquired tiles are queried, since only they were added by
                // GetTilSetNormalizationData; a non-acquired tile would cause a
                // KeyNotFoundException. Max throws if no tile is acquired.
                return this.tileLayer.Tiles
                    .Where(tile => tile.Acquired)
                    .Select(tile => this.normalizationData[mapType][tile].GetElementNormalizationFactor(atomicNumber))
                    .Max();
            }

            /// <summary>
            /// Gets the maximal intensity value of the given element over all tiles.
            /// </summary>
            /// <param name="atomicNumber">The atomic number of the element.</param>
            /// <param name="mapType">The type of the map.</param>
            /// <returns>The maximal intensity value.</returns>
            public double GetTileSetMaxIntensityValue(int atomicNumber, EdsMapType mapType)
            {
                // This goes over the tiles stored for the map type; elements missing in a tile
                // count as 0, so the result is never below 0 while at least one tile exists.
                return this.normalizationData[mapType].Values.Max(tnd => tnd.GetElementMaxIntensityValue(atomicNumber));
            }

            /// <summary>
            /// Adds the normalization data of a tile.
            /// </summary>
            /// <param name="mapType">The type of the map.</param>
            /// <param name="tile">The tile.</param>
            /// <param name="tiletMaxIntensityValues">The maximal intensity values per element.</param>
            /// <param name="tileNormalizationFactors">The normalization factors per element.</param>
            /// <param name="elementNormalizationStates">The normalization states per element.</param>
            public void AddTileNormalizationData(
                EdsMapType mapType,
                ITile tile,
                IDictionary<int, double> tiletMaxIntensityValues,
                IDictionary<int, double> tileNormalizationFactors,
                IDictionary<int, bool> elementNormalizationStates)
            {
                if (!this.normalizationData.ContainsKey(mapType))
                {
                    this.normalizationData.Add(mapType, new Dictionary<ITile, TileNormalizationData>());
                }

                // Dictionary.Add throws if the same tile is added twice for one map type.
                this.normalizationData[mapType].Add(tile, new TileNormalizationData(tiletMaxIntensityValues, tileNormalizationFactors, elementNormalizationStates));
            }

            /// <summary>
            /// Gets whether the given element within the given tile is normalized.
            /// </summary>
            /// <param name="tile">The tile.</param>
            /// <param name="atomicNumber">The atomic number of the element.</param>
            /// <param name="mapType">The type of the map.</param>
            /// <returns>True if normalized.</returns>
            public bool IsNormalized(ITile tile, int atomicNumber, EdsMapType mapType)
            {
                return this.normalizationData[mapType][tile].IsElementNormalized(atomicNumber);
            }

            /// <summary>
            /// Gets whether any element of the given tile is normalized in any map.
            /// </summary>
            /// <param name="tile">The tile.</param>
            /// <returns>True if normalized.</returns>
            public bool IsNormalized(ITile tile)
            {
                // True as soon as one element in any map type is normalized; throws if the tile
                // was not added for some stored map type.
                return this.normalizationData.Any(kv => kv.Value[tile].IsNormalized());
            }
        }

        /// <summary>
        /// Holds the normalization data of a single tile.
        /// </summary>
        private class TileNormalizationData : ITileNormalizationData
        {
            /// <summary>
            /// the maximal intensity values per element.
            /// </summary>
            private readonly IDictionary<int, double> tileMaxValues;

            /// <summary>
            /// the normalization factors per element.
            /// </summary>
            private readonly IDictionary<int, double> tileNormalizationFactors;

            /// <summary>
            /// the normalization states per element.
            /// </summary>
            private readonly IDictionary<int, bool> elementNormalizationStates;

            /// <summary>
            /// Initializes a new instance of the <see cref="TileNormalizationData"/> class.
            /// </summary>
            /// <param name="tileMaxValues">the maximal intensity values per element.</param>
            /// <param name="tileNormalizationFactors">the normalization factors per element.</param>
            /// <param name="elementNormalizationStates">the normalization states per element.</param>
            public TileNormalizationData(
                IDictionary<int, double> tileMaxValues,
                IDictionary<int, double> tileNormalizationFactors,
                IDictionary<int, bool> elementNormalizationStates)
            {
                this.tileMaxValues = tileMaxValues;
                this.tileNormalizationFactors = tileNormalizationFactors;
                this.elementNormalizationStates = elementNormalizationStates;
            }

            /// <summary>
            /// Gets the maximal intensity value of the given element, or 0 if unknown.
            /// </summary>
            /// <param name="atomicNumber">The atomic number of the element.</param>
            /// <returns>The maximal intensity value.</returns>
            public double GetElementMaxIntensityValue(int atomicNumber)
            {
                if (this.tileMaxValues.TryGetValue(atomicNumber, out var value))
                {
                    return value;
                }

                return 0d;
            }

            /// <summary>
            /// Gets the normalization factor of the given element, or 0 if unknown.
            /// </summary>
            /// <param name="atomicNumber">The atomic number of the element.</param>
            /// <returns>The normalization factor.</returns>
            public double GetElementNormalizationFactor(int atomicNumber)
            {
                if (this.tileNormalizationFactors.TryGetValue(atomicNumber, out var value))
                {
                    return value;
                }

                return 0d;
            }

            /// <summary>
            /// Gets whether the given element is normalized.
            /// </summary>
            /// <param name="atomicNumber">The atomic number of the element.</param>
            /// <returns>True if normalized.</returns>
            public bool IsElementNormalized(int atomicNumber)
            {
                // A missing element leaves the default false, so unknown elements count as not
                // normalized.
                this.elementNormalizationStates.TryGetValue(atomicNumber, out var normalized);
                return normalized;
            }

            /// <summary>
            /// Gets whether any element of the tile is normalized.
            /// </summary>
            /// <returns>True if normalized.</returns>
            public bool IsNormalized()
            {
                return this.elementNormalizationStates.Any(kv => kv.Value);
            }
        }
    }
}
