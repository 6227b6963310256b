// Stand-in for the host application's layer API (Maps.Plugins.Interfaces): in-memory tile and image layers
// with their tiles, channel definitions and channel groups, for the example and tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Maps.Plugins.Interfaces
{
    public interface ILayer : INotifyPropertyChanged
    {
        Guid Guid { get; }
        Guid PluginGuid { get; }
        string DisplayName { get; }
    }

    public interface IMultiChannelVisibleLayer : ILayer
    {
        IList<IChannelDefinition> ChannelDefinitions { get; }
        IList<IChannelGroup> ChannelGroups { get; }
        IChannelDefinition CreateChannel(ushort minValue, ushort maxValue);
        void AddChannel(IChannelDefinition channel);
        IChannelGroup CreateChannelGroup();
        void AddChannelGroup(IChannelGroup channelGroup);
        void RemoveChannelGroup(IChannelGroup channelGroup);
    }

    public interface IImageLayer : IMultiChannelVisibleLayer
    {
    }

    public interface ITileLayer : IMultiChannelVisibleLayer
    {
        uint Columns { get; }
        uint Rows { get; }
        ITileCollection Tiles { get; }
        int TilePixelWidth { get; }
        int TilePixelHeight { get; }
        PixelFormat PixelFormat { get; }
        uint Planes { get; }
        uint TimeFrames { get; }
        bool HasAcquiredTiles { get; }
        bool AllTilesAreAcquired { get; }
        bool IsDestroyed { get; }
    }

    public interface ITileCollection : IEnumerable<ITile>
    {
        ITile this[int column, int row] { get; }
    }

    public interface ITile
    {
        int Row { get; }
        int Column { get; }
        bool Acquired { get; set; }
        bool Queued { get; set; }
        bool InProgress { get; set; }
    }

    public interface IChannelDefinition
    {
        Guid Guid { get; }
        Guid? GroupGuid { get; set; }
        string DisplayName { get; set; }
        int DisplayOrder { get; set; }
        Color IntensityColor { get; set; }
        bool IsAdditive { get; set; }
        bool DisplayNameLocked { get; set; }
        IReadOnlyDictionary<string, string> Metadata { get; }
        void SetMetadata(string key, string value);
        void ApplyChanges();
    }

    public interface IChannelGroup
    {
        Guid Guid { get; }
        string DisplayName { get; set; }
        bool IsVisible { get; set; }
        IDictionary<string, string> MetaData { get; }
    }

    public class ChannelDefinition : IChannelDefinition
    {
        private readonly Dictionary<string, string> metadata = new();
        private readonly MultiChannelLayer layer;

        public ChannelDefinition(MultiChannelLayer layer, ushort maxValue)
        {
            this.layer = layer;
            MaxValue = maxValue;
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public Guid? GroupGuid { get; set; }
        public string DisplayName { get; set; }
        public int DisplayOrder { get; set; }
        public Color IntensityColor { get; set; } = Colors.White;
        public bool IsAdditive { get; set; }
        public bool DisplayNameLocked { get; set; }
        public ushort MaxValue { get; }
        public IReadOnlyDictionary<string, string> Metadata => metadata;

        public void SetMetadata(string key, string value) => metadata[key] = value;

        // The host redraws the layer with the channel's changes.
        public void ApplyChanges() => layer.OnPropertyChanged(nameof(IMultiChannelVisibleLayer.ChannelDefinitions));
    }

    public class ChannelGroup : IChannelGroup
    {
        private bool isVisible = true;

        public Guid Guid { get; } = Guid.NewGuid();
        public string DisplayName { get; set; }
        public IDictionary<string, string> MetaData { get; } = new Dictionary<string, string>();

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                if (isVisible != value)
                {
                    isVisible = value;
                    Layer?.OnChannelGroupPropertyChanged(this, nameof(IsVisible));
                }
            }
        }

        // The layer the group was added to.
        public MultiChannelLayer Layer { get; internal set; }
    }

    public abstract class MultiChannelLayer : IMultiChannelVisibleLayer
    {
        private readonly List<IChannelDefinition> channels = new();
        private readonly List<IChannelGroup> groups = new();
        private string displayName;

        // Every layer starts with its own image channel (index 0).
        protected MultiChannelLayer(string displayName, Guid pluginGuid, string firstChannelName)
        {
            this.displayName = displayName;
            PluginGuid = pluginGuid;
            AddChannel(new ChannelDefinition(this, byte.MaxValue) { DisplayName = firstChannelName });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        // Raised with the group and the property name when a channel group on this layer changes.
        public event Action<IChannelGroup, string> ChannelGroupPropertyChanged;

        public Guid Guid { get; } = Guid.NewGuid();
        public Guid PluginGuid { get; }

        public string DisplayName
        {
            get => displayName;
            set
            {
                displayName = value;
                OnPropertyChanged();
            }
        }

        public IList<IChannelDefinition> ChannelDefinitions => channels.AsReadOnly();
        public IList<IChannelGroup> ChannelGroups => groups.AsReadOnly();

        public IChannelDefinition CreateChannel(ushort minValue, ushort maxValue) => new ChannelDefinition(this, maxValue);

        // Channels are only appended, so a channel's index (its image files) stays until a channel is deleted.
        public void AddChannel(IChannelDefinition channel)
        {
            channels.Add(channel);
            OnPropertyChanged(nameof(ChannelDefinitions));
        }

        // Gives the removed channel's index, or -1 when the layer has no such channel.
        internal int RemoveChannel(Guid channelGuid)
        {
            var index = channels.FindIndex(c => c.Guid == channelGuid);
            if (index >= 0)
            {
                channels.RemoveAt(index);
                OnPropertyChanged(nameof(ChannelDefinitions));
            }

            return index;
        }

        public IChannelGroup CreateChannelGroup() => new ChannelGroup();

        public void AddChannelGroup(IChannelGroup channelGroup)
        {
            groups.Add(channelGroup);
            ((ChannelGroup)channelGroup).Layer = this;
            OnPropertyChanged(nameof(ChannelGroups));
        }

        public void RemoveChannelGroup(IChannelGroup channelGroup)
        {
            if (groups.Remove(channelGroup))
            {
                ((ChannelGroup)channelGroup).Layer = null;
                OnPropertyChanged(nameof(ChannelGroups));
            }
        }

        internal void OnChannelGroupPropertyChanged(IChannelGroup group, string propertyName) =>
            ChannelGroupPropertyChanged?.Invoke(group, propertyName);

        protected internal void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class ImageLayer : MultiChannelLayer, IImageLayer
    {
        public ImageLayer(string displayName) : base(displayName, default, "Image")
        {
        }
    }

    public class Tile : ITile
    {
        public Tile(int column, int row)
        {
            Column = column;
            Row = row;
        }

        public int Row { get; internal set; }
        public int Column { get; internal set; }
        public bool Acquired { get; set; }
        public bool Queued { get; set; }
        public bool InProgress { get; set; }
    }

    // The tile grid, indexed [column, row]; enumerates column by column.
    public class TileCollection : ITileCollection
    {
        private readonly Tile[,] tiles;

        public TileCollection(Tile[,] tiles) => this.tiles = tiles;

        public ITile this[int column, int row] => tiles[column, row];

        public IEnumerator<ITile> GetEnumerator() => tiles.Cast<ITile>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TileLayer : MultiChannelLayer, ITileLayer
    {
        private Tile[,] tiles;

        public TileLayer(string displayName, Guid pluginGuid, uint columns, uint rows, int tilePixelWidth, int tilePixelHeight,
            PixelFormat pixelFormat)
            : base(displayName, pluginGuid, "Electron")
        {
            TilePixelWidth = tilePixelWidth;
            TilePixelHeight = tilePixelHeight;
            PixelFormat = pixelFormat;
            Resize(columns, rows, false, false);
        }

        public uint Columns { get; private set; }
        public uint Rows { get; private set; }
        public ITileCollection Tiles => new TileCollection(tiles);
        public int TilePixelWidth { get; }
        public int TilePixelHeight { get; }
        public PixelFormat PixelFormat { get; }
        public uint Planes { get; set; } = 1;
        public uint TimeFrames { get; set; } = 1;
        public bool HasAcquiredTiles => Tiles.Any(t => t.Acquired);
        public bool AllTilesAreAcquired => Tiles.All(t => t.Acquired);
        public bool IsDestroyed { get; set; }

        // Marks every tile as not acquired, not queued and not in progress.
        internal void ClearTileStates()
        {
            foreach (var tile in tiles)
            {
                tile.Acquired = tile.Queued = tile.InProgress = false;
            }
        }

        // Changes the grid size; with left (up) columns (rows) are added or removed on the left (top) side,
        // so the kept tiles move by the size difference; otherwise on the right (bottom) side.
        public void Resize(uint columns, uint rows, bool left, bool up)
        {
            var newTiles = new Tile[columns, rows];
            int dx = left ? (int)columns - (int)Columns : 0;
            int dy = up ? (int)rows - (int)Rows : 0;
            if (tiles != null)
            {
                foreach (var tile in tiles)
                {
                    int column = tile.Column + dx, row = tile.Row + dy;
                    if (column >= 0 && row >= 0 && column < columns && row < rows)
                    {
                        tile.Column = column;
                        tile.Row = row;
                        newTiles[column, row] = tile;
                    }
                }
            }

            for (int column = 0; column < columns; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    newTiles[column, row] ??= new Tile(column, row);
                }
            }

            tiles = newTiles;
            Columns = columns;
            Rows = rows;
            OnPropertyChanged(nameof(Tiles));
        }
    }
}
