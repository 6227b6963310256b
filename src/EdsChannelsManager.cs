/*
 * Keeps EDS element channels on a multi-channel layer, organised as one channel group per map type
 * and one channel per element inside each group. Groups are tagged with a "MapType" metadata entry
 * holding the enum name, and channels with an "Element" entry holding the element's integer value.
 * Every lookup re-reads the layer's current ChannelGroups and ChannelDefinitions, so the injected
 * services are the class's only state. PrepareTileLayerChannelsIfNeeded brings a layer in line
 * with the analysis parameters by removing, then adding, then renumbering, then fixing visibility.
 * An event subscription keeps at most one map-type group visible when visibility is changed
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// Manages EDS element channels and their map type channel groups on multi-channel layers.
    /// </summary>
    public sealed class EdsChannelsManager : IEdsChannelsManager
    {
        /// <summary>
        /// Creates and initializes a new instance of <see cref="EdsChannelsManager"/> with a given color provider.
        /// </summary>
        public EdsChannelsManager(IElementColorProvider elementColorProvider, ILayersManagerService layersManagerService, IMixedLoggingService loggingService)
        {
            this.elementColorProvider = elementColorProvider;
            this.layersManagerService = layersManagerService;
            this.loggingService = loggingService;
            // The subscription enforces the single-visible-map rule for changes made outside this
            // class, for example when a group is toggled on a layer.
            layersManagerService.ChannelGroupPropertyChanged += LayersManagerService_ChannelGroupPropertyChanged;
        }

        /// <summary>
        /// The handler only reacts when IsVisible turns true, so the IsVisible = false assignments
        /// it makes do not cause it to act again.
        /// </summary>
        private void LayersManagerService_ChannelGroupPropertyChanged(object sender, ChannelGroupChangeEventArgs e)
        {
            // Only one of the map types can be visible because otherwise the colors would mix in wrong ways.
            if (e.Layer is IMultiChannelVisibleLayer
                && e.PropertyName == nameof(IChannelGroup.IsVisible) && e.ChannelGroup.IsVisible)
            {
                // Groups are compared by reference. Every tagged map-type group other than the one
                // just made visible is hidden, and untagged groups are left alone.
                foreach (var mapChannelGroup in GetMapChannelGroups(e.Layer))
                    if (mapChannelGroup.Value != e.ChannelGroup)
                        mapChannelGroup.Value.IsVisible = false;
            }
        }

        /// <summary>
        /// Gets the channel group for the given map type.
        /// </summary>
        public IChannelGroup GetChannelGroup(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters, EdsMapType edsMapType)
            => GetMapTypeChannelGroup(layer, edsMapType);

        /// <summary>
        /// Removes any channel group for the given map type.
        /// </summary>
        public void RemoveChannelGroup(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters, EdsMapType edsMapType)
        {
            // When the layer has no group for this map type, the call does nothing.
            var mapTypeChannelGroup = GetMapTypeChannelGroup(layer, edsMapType);
            if (mapTypeChannelGroup is not null)
                layer.RemoveChannelGroup(mapTypeChannelGroup);
        }

        /// <summary>
        /// Gets map of element numbers to channel definitions for the given map type channel group.
        /// </summary>
        public Dictionary<int, IChannelDefinition> GetElementChannelsForMap(IMultiChannelVisibleLayer layer, EdsMapType edsMapType)
        {
            // The lookup is by the group's Guid, so it only returns channels that belong to the
            // current group for this map type.
            var channelGroup = GetMapTypeChannelGroup(layer, edsMapType);
            return GetElementChannelsForGroup(layer, channelGroup);
        }

        /// <summary>
        /// A channel matches when it is in the map type's group and its Element metadata equals the
        /// element's integer as a decimal string, for example "26" for an element whose value is
        /// 26. The method returns null when nothing matches or when ChannelDefinitions is null.
        /// </summary>
        public IChannelDefinition GetElementChannel(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters, Element element, EdsMapType edsMapType)
        {
            var mapTypeGroup = GetMapTypeChannelGroup(layer, edsMapType);
            return layer.ChannelDefinitions
                ?.FirstOrDefault(c =>
                    c.GroupGuid == mapTypeGroup?.Guid
                    && (c.Metadata?.Any(kv => kv.Key == elementMetadataKey && kv.Value == $"{(int)element}") ?? false)
                );
        }

        /// <summary>
        /// The order of the passes matters. All removals run first, then additions, then
        /// display-order renumbering, then the visibility pass.
        /// </summary>
        public void PrepareTileLayerChannelsIfNeeded(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters)
        {
            // For a map type still being processed, only channels for elements no longer in
            // Elements are deleted, and the group is kept.
            if (edsAnalysisParameters.ProcessCountMap)
                RemoveUnneededElementChannels(layer, edsAnalysisParameters, EdsMapType.Count);
            else
            {
                // The channels are deleted before their group, so no element channel is left
                // pointing at the Guid of a removed group.
                RemoveAllElementChannels(layer, EdsMapType.Count);
                RemoveChannelGroup(layer, edsAnalysisParameters, EdsMapType.Count);
            }
            if (edsAnalysisParameters.ProcessQuantMap)
                RemoveUnneededElementChannels(layer, edsAnalysisParameters, EdsMapType.Quant);
            else
            {
                RemoveAllElementChannels(layer, EdsMapType.Quant);
                RemoveChannelGroup(layer, edsAnalysisParameters, EdsMapType.Quant);
            }
            if (edsAnalysisParameters.ProcessPhaseMap)
                RemoveUnneededElementChannels(layer, edsAnalysisParameters, EdsMapType.Phase);
            else
            {
                RemoveAllElementChannels(layer, EdsMapType.Phase);
                RemoveChannelGroup(layer, edsAnalysisParameters, EdsMapType.Phase);
            }
            // Additions run only after every removal pass. The color lookup inside
            // AddNewElementChannels therefore reads whatever channels are still on the layer at
            // that point.
            if (edsAnalysisParameters.ProcessCountMap)
                AddNewElementChannels(layer, edsAnalysisParameters, EdsMapType.Count);
            if (edsAnalysisParameters.ProcessQuantMap)
                AddNewElementChannels(layer, edsAnalysisParameters, EdsMapType.Quant);
            if (edsAnalysisParameters.ProcessPhaseMap)
                AddNewElementChannels(layer, edsAnalysisParameters, EdsMapType.Phase);

            // Re-order the element channels because the order may not be the same as the element order.
            var lastUsedOrder = 0;
            // The counter is passed by ref so numbering continues across groups. For example, 3
            // Count channels get 1 to 3, 2 Quant channels get 4 and 5, and Phase starts at 6.
            if (edsAnalysisParameters.ProcessCountMap)
                UpdateElementChannelsOrdering(layer, EdsMapType.Count, ref lastUsedOrder);
            if (edsAnalysisParameters.ProcessQuantMap)
                UpdateElementChannelsOrdering(layer, EdsMapType.Quant, ref lastUsedOrder);
            if (edsAnalysisParameters.ProcessPhaseMap)
                UpdateElementChannelsOrdering(layer, EdsMapType.Phase, ref lastUsedOrder);

            // Only the highest priority one of the map types should be visible because otherwise the colors would mix in wrong ways.
            // This code block relies on the prioritySortedMapTypes list being specified correctly.
            var allMapTypeChannelGroups = GetMapChannelGroups(layer);
            // The flag is set by the first visible group met in priority order. Every later
            // visible group is then hidden.
            var processedMapTypeGroup = false;
            // Example: if Phase and Count are both visible, Phase keeps its visibility and Count
            // is hidden. If only Count is visible, it stays visible.
            foreach (var mapType in prioritySortedMapTypes)
                if (allMapTypeChannelGroups.ContainsKey(mapType) && allMapTypeChannelGroups[mapType].IsVisible)
                {
                    if (processedMapTypeGroup)
                        allMapTypeChannelGroups[mapType].IsVisible = false;
                    else
                        processedMapTypeGroup = true;
                }
        }

        /// <summary>
        /// Removes all group and channels added by this class from the given layer.
        /// </summary>
        public void ResetChannels(IMultiChannelVisibleLayer layer)
        {
            // Channels are cleared for every EdsMapType value before their groups are removed.
            Enum.GetValues(typeof(EdsMapType)).Cast<EdsMapType>().ToList().ForEach(mt =>
            {
                RemoveAllElementChannels(layer, mt);
            });

            // Any group carrying the MapType key is removed, whatever its value. The ToList
            // snapshot keeps the loop from enumerating the collection it is changing.
            foreach (var channelGroup in layer.ChannelGroups.Where(c => c.MetaData?.Any(kv => kv.Key == mapTypeMetadataKey) ?? false).ToList())
                layer.RemoveChannelGroup(channelGroup);
        }

        /// <summary>
        /// Force existing channels colors to be recalculated.
        /// </summary>
        public void RecolorChannels(IMultiChannelVisibleLayer tileLayer, IEdsAnalysisParameters edsAnalysisParameters)
        {
            // Only the color is changed here. No channels are created or deleted.
            loggingService.LogTrace(typeof(EdsChannelsManager), "Recoloring channels");
            foreach (var eds_el in edsAnalysisParameters.Elements)
            {
                // Elements without an entry in ElementColors keep their current channel color.
                if (edsAnalysisParameters.ElementColors.ContainsKey(eds_el))
                {
                    foreach (EdsMapType mapType in Enum.GetValues(typeof(EdsMapType)))
                    {
                        // Each element is looked up in every map type, so one element's color is
                        // applied to its Count, Quant and Phase channels alike.
                        var channel = this.GetElementChannel(tileLayer, edsAnalysisParameters, (Element)eds_el, mapType);
                        if (channel is not null)
                        {
                            channel.IntensityColor = edsAnalysisParameters.ElementColors[eds_el];
                            // ApplyChanges is called after each color assignment so the new color
                            // takes effect on that channel.
                            channel.ApplyChanges();
                        }
                    }
                }
            }
        }

        #region Private methods
        /// <summary>
        /// The group's tag is matched against edsMapType.ToString(), which is the same string
        /// CreateAndAddMapTypeChannelGroup writes, such as "Quant". Null MetaData counts as no
        /// match, and if several groups match, the first one wins.
        /// </summary>
        private IChannelGroup GetMapTypeChannelGroup(IMultiChannelVisibleLayer layer, EdsMapType edsMapType)
            => layer.ChannelGroups.FirstOrDefault(c => c.MetaData?.Any(kv => kv.Key == mapTypeMetadataKey && kv.Value == edsMapType.ToString()) ?? false);

        /// <summary>
        /// The result holds keys only for map types that have a group on the layer, so it may be
        /// empty.
        /// </summary>
        private Dictionary<EdsMapType, IChannelGroup> GetMapChannelGroups(IMultiChannelVisibleLayer layer)
        {
            var mapChannelGroups = new Dictionary<EdsMapType, IChannelGroup>();
            foreach (EdsMapType t in Enum.GetValues(typeof(EdsMapType)))
            {
                var mapTypeChannelGroup = GetMapTypeChannelGroup(layer, t);
                if (mapTypeChannelGroup is not null)
                    mapChannelGroups.Add(t, mapTypeChannelGroup);
            }
            return mapChannelGroups;
        }

        /// <summary>
        /// The result is a fresh dictionary. Callers can delete channels from the layer while
        /// iterating it without disturbing the enumeration.
        /// </summary>
        private Dictionary<int, IChannelDefinition> GetElementChannelsForGroup(IMultiChannelVisibleLayer layer, IChannelGroup channelGroup)
        {
            var elementChannels = layer.ChannelDefinitions.Where(cd =>
                cd.GroupGuid == channelGroup?.Guid && (cd.Metadata?.Any(kv => kv.Key == elementMetadataKey) ?? false));
            var elementNumbersToChannels = new Dictionary<int, IChannelDefinition>();
            foreach (var ch in elementChannels)
            {
                // int.Parse throws if an Element value is not a whole number. Add throws if two
                // channels in the same group carry the same element number.
                var eds_el_id = int.Parse(ch.Metadata.First(m => m.Key == elementMetadataKey).Value);
                elementNumbersToChannels.Add(eds_el_id, ch);
            }
            return elementNumbersToChannels;
        }

        private bool CheckElementChannels(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters,
            EdsMapType edsMapType, bool mapShouldBePresent)
        {
            var channelGroup = GetMapTypeChannelGroup(layer, edsMapType);
            // Check if group matches existing state
            if (mapShouldBePresent == (channelGroup is null))
                return false;

            if (channelGroup is not null)
            {
                var elementChannels = GetElementChannelsForGroup(layer, channelGroup);
                // Check for channels we don't want
                foreach (var existingChannel in elementChannels)
                {
                    if (!edsAnalysisParameters.Elements.Contains(existingChannel.Key))
                        return false;
                }

                // Check for channels we want
                foreach (var eds_el in edsAnalysisParameters.Elements)
                {
                    if (!elementChannels.ContainsKey(eds_el))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The group is created on demand, so after this call the map type always has a group.
        /// </summary>
        private void AddNewElementChannels(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters,
            EdsMapType edsMapType)
        {
            var mapTypeChannelGroup = GetMapTypeChannelGroup(layer, edsMapType) ?? CreateAndAddMapTypeChannelGroup(layer, edsMapType);

            var mapTypeElementChannels = GetElementChannelsForGroup(layer, mapTypeChannelGroup);

            // First, check to see if there already are any element channels in the same map type, make sure to use the same
            // corresponding color for consistency and to save the color scheme in user's head.
            var assignedElementColors = GetElementColorAssignments(layer);

            // The provider receives the existing assignments along with the wanted elements. The
            // result is indexed by element number below.
            var elementColors = elementColorProvider.GetElementColors(edsAnalysisParameters.Elements, edsAnalysisParameters, assignedElementColors);

            foreach (var eds_el in edsAnalysisParameters.Elements)
            {
                var element = (Element)eds_el;
                // When TryGetValue finds nothing, channel stays null. Existing channels are never
                // recreated or recolored here; only missing elements get a new channel.
                mapTypeElementChannels.TryGetValue(eds_el, out var channel);
                if (channel is null)
                {
                    var color = elementColors[eds_el];
                    loggingService.LogTrace(typeof(EdsChannelsManager),
                        $"Creating channel for element {element} in {edsMapType} map");
                    CreateAndAddElementChannel(layer, element, mapTypeChannelGroup.Guid, color);
                }
            }
        }

        /// <summary>
        /// Map types are visited in the order Enum.GetValues returns, which is ascending by value.
        /// The first color found for an element is kept; for example, if Fe is red in the first
        /// group visited and blue in a later one, red wins.
        /// </summary>
        private IDictionary<int, Color> GetElementColorAssignments(IMultiChannelVisibleLayer layer)
        {
            // Now gather the ones added previously.
            var assignedElementColors = new Dictionary<int, Color>();
            foreach (EdsMapType t in Enum.GetValues(typeof(EdsMapType)))
            {
                var mapTypeChannelGroup = GetMapTypeChannelGroup(layer, t);
                if (mapTypeChannelGroup is not null)
                {
                    var elementChannels = GetElementChannelsForGroup(layer, mapTypeChannelGroup);
                    if (elementChannels is not null)
                        assignedElementColors = assignedElementColors.Concat(elementChannels
                            .Where(mc => !assignedElementColors.ContainsKey(mc.Key))
                            .ToDictionary(mc => mc.Key, mc => mc.Value.IntensityColor))
                            .ToDictionary(x => x.Key, x => x.Value);
                }
            }

            return assignedElementColors;
        }

        /// <summary>
        /// The method does nothing when the map type has no group. The group itself is always kept,
        /// even if it ends up empty.
        /// </summary>
        private void RemoveUnneededElementChannels(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters,
            EdsMapType edsMapType)
        {
            var mapTypeChannelGroup = GetMapTypeChannelGroup(layer, edsMapType);
            if (mapTypeChannelGroup is null)
                return;

            var elementChannels = GetElementChannelsForGroup(layer, mapTypeChannelGroup);
            foreach (var existingChannel in elementChannels)
            {
                if (!edsAnalysisParameters.Elements.Contains(existingChannel.Key))
                {
                    loggingService.LogTrace(typeof(EdsChannelsManager), $"Removing channel for element {existingChannel.Key} from {edsMapType} map");
                    // Deletion goes through the layers manager service using the layer and channel
                    // Guids, not through the layer object.
                    layersManagerService.DeleteChannel(layer.Guid, existingChannel.Value.Guid);
                }
            }
        }

        /// <summary>
        /// Every element channel in the group is deleted unconditionally. The group itself is left
        /// for the caller to remove.
        /// </summary>
        private void RemoveAllElementChannels(IMultiChannelVisibleLayer layer, EdsMapType edsMapType)
        {
            var mapTypeChannelGroup = GetMapTypeChannelGroup(layer, edsMapType);
            if (mapTypeChannelGroup is null)
                return;

            var elementChannels = GetElementChannelsForGroup(layer, mapTypeChannelGroup);
            foreach (var existingChannel in elementChannels)
            {
                loggingService.LogTrace(typeof(EdsChannelsManager), $"Removing channel for element {existingChannel.Key} from {edsMapType} map");
                layersManagerService.DeleteChannel(layer.Guid, existingChannel.Value.Guid);
            }
        }

        /// <summary>
        /// Order numbers are assigned in the enumeration order of the element-to-channel
        /// dictionary, and each channel advances the shared counter by one.
        /// </summary>
        private void UpdateElementChannelsOrdering(IMultiChannelVisibleLayer layer, EdsMapType edsMapType, ref int lastUsedOrder)
        {
            var mapTypeChannelGroup = GetMapTypeChannelGroup(layer, edsMapType);
            if (mapTypeChannelGroup is null)
                return;

            var mapTypeElementChannels = GetElementChannelsForGroup(layer, mapTypeChannelGroup);

            foreach (var ch in mapTypeElementChannels)
                ch.Value.DisplayOrder = ++lastUsedOrder;
        }

        /// <summary>
        /// Phase has the highest priority and Count the lowest. This list is read only by the
        /// visibility pass in PrepareTileLayerChannelsIfNeeded.
        /// </summary>
        private static List<EdsMapType> prioritySortedMapTypes = new List<EdsMapType>() { EdsMapType.Phase, EdsMapType.Quant, EdsMapType.Count };

        private IChannelGroup CreateAndAddMapTypeChannelGroup(IMultiChannelVisibleLayer tileLayer, EdsMapType edsMapType)
        {
            var mapTypeChannelGroup = tileLayer.CreateChannelGroup();
            // The display name is the enum name plus " Map", for example "Phase Map".
            mapTypeChannelGroup.DisplayName = $"{edsMapType} Map";
            // The tag is written before the group is added, so lookups can find the group as soon
            // as it is on the layer.
            mapTypeChannelGroup.MetaData[mapTypeMetadataKey] = edsMapType.ToString();

            tileLayer.AddChannelGroup(mapTypeChannelGroup);

            return mapTypeChannelGroup;
        }

        private IChannelDefinition CreateAndAddElementChannel(IMultiChannelVisibleLayer layer, Element element, Guid channelGroupGuid, Color elementColor)
        {
            // Layers that are not tile layers fall back to the Gray8 format for choosing the value
            // range.
            var pixelFormat = PixelFormats.Gray8;
            if (layer is ITileLayer)
                pixelFormat = ((ITileLayer)layer).PixelFormat;
            ushort min, max;
            // A 16-bit pixel format gets the range 0 to 65535. Every other format gets 0 to 255.
            if (pixelFormat.BitsPerPixel == 16)
            {
                min = ushort.MinValue;
                max = ushort.MaxValue;
            }
            else
            {
                min = byte.MinValue;
                max = byte.MaxValue;
            }
            
            var channel = layer.CreateChannel(min, max);

            channel.GroupGuid = channelGroupGuid;
            channel.DisplayName = element.ToString();
            // Order 0 is only provisional. PrepareTileLayerChannelsIfNeeded renumbers all element
            // channels after it adds them.
            channel.DisplayOrder = 0;
            channel.IntensityColor = elementColor;
            channel.IsAdditive = true;
            channel.DisplayNameLocked = true;
            // This tag is what GetElementChannelsForGroup parses with int.Parse and what
            // GetElementChannel matches against.
            channel.SetMetadata(elementMetadataKey, $"{(int)element}");

            layer.AddChannel(channel);

            return channel;
        }

        /// <summary>
        /// These two keys link the metadata writers to every lookup. Changing either one makes
        /// groups and channels already on layers undiscoverable.
        /// </summary>
        private const string mapTypeMetadataKey = "MapType";
        private const string elementMetadataKey = "Element";

        private readonly IElementColorProvider elementColorProvider;
        private readonly ILayersManagerService layersManagerService;
        private readonly IMixedLoggingService loggingService;
        #endregion
    }
}
