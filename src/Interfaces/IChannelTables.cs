/*
 * Exposes lookups from map type to a channel-group Guid, and from an (int, map type) pair to an
 * element channel Guid.
 */
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IChannelTables
    {
        IDictionary<EdsMapType, Guid> ChannelGroupTable { get; }
        IDictionary<(int, EdsMapType), Guid> ElementChannelTable { get; }
    }
}
