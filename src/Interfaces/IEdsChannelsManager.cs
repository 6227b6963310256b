/*
 * Manages channel groups and element channels on an IMultiChannelVisibleLayer per EdsMapType:
 * getting or removing a group, looking up element channels, preparing channels, resetting them,
 * and recoloring them from analysis parameters.
 */
using Maps.Plugins.Interfaces;
using System.Collections.Generic;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsChannelsManager
    {
        IChannelGroup GetChannelGroup(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters, EdsMapType edsMapType);
        void RemoveChannelGroup(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters, EdsMapType edsMapType);
        /// <summary>
        /// Returns channels keyed by int for one map type; unlike the other lookups, it needs no
        /// analysis parameters.
        /// </summary>
        Dictionary<int, IChannelDefinition> GetElementChannelsForMap(IMultiChannelVisibleLayer layer, EdsMapType edsMapType);
        IChannelDefinition GetElementChannel(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters, Element element, EdsMapType edsMapType);
        void PrepareTileLayerChannelsIfNeeded(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters);
        void ResetChannels(IMultiChannelVisibleLayer layer);
        void RecolorChannels(IMultiChannelVisibleLayer tileLayer, IEdsAnalysisParameters edsAnalysisParameters);
    }
}
