// Stand-in for the host application's services (Maps.Plugins.Interfaces.Services): projects, layers manager,
// configuration provider, tile image data and selection, kept in memory and in files under a project folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IProject
    {
        Guid Guid { get; }
    }

    public interface IApplicationService
    {
        IProject CurrentProject { get; }
        event EventHandler CurrentProjectChanging;
        event EventHandler CurrentProjectChanged;
    }

    public interface ISelectionService
    {
        ILayer CurrentLayer { get; }
        event EventHandler CurrentLayerChanged;
    }

    public interface IConfigurationProvider
    {
        string GetTileLayerDataFolder(ITileLayer tileLayer);
        T GetProjectData<T>(Guid pluginGuid) where T : class;
        void StoreProjectData<T>(Guid pluginGuid, T data) where T : class;
    }

    public interface IImageDataService
    {
        void TileAcquired(string temporaryFilePath, Guid layerGuid, int row, int column, int plane, int channel);
        string GetTileFilename(int row, int column, int plane, int channel);
        string GetTileFilePath(Guid layerGuid, int row, int column, int channel);
    }

    public interface ILayersManagerService
    {
        ILayer FindLayer(Guid layerGuid);
        void DeleteChannel(Guid layerGuid, Guid channelGuid);
        string GetTilesLocation(ITileLayer tileLayer);
        event EventHandler<TileLayerEventArgs> TileLayerReset;
        event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
        event EventHandler<ChannelGroupChangeEventArgs> ChannelGroupPropertyChanged;
    }

    public class TileLayerEventArgs : EventArgs
    {
        public TileLayerEventArgs(ITileLayer tileLayer) => TileLayer = tileLayer;

        public ITileLayer TileLayer { get; }
    }

    public class TileLayerResizedEventArgs : TileLayerEventArgs
    {
        public TileLayerResizedEventArgs(ITileLayer tileLayer, uint oldColumns, uint oldRows, bool left, bool up) : base(tileLayer)
        {
            OldColumns = oldColumns;
            OldRows = oldRows;
            Left = left;
            Up = up;
        }

        public uint OldColumns { get; }
        public uint OldRows { get; }
        public bool Left { get; }
        public bool Up { get; }
    }

    public class ChannelGroupChangeEventArgs : EventArgs
    {
        public ChannelGroupChangeEventArgs(IMultiChannelVisibleLayer layer, IChannelGroup channelGroup, string propertyName)
        {
            Layer = layer;
            ChannelGroup = channelGroup;
            PropertyName = propertyName;
        }

        public IMultiChannelVisibleLayer Layer { get; }
        public IChannelGroup ChannelGroup { get; }
        public string PropertyName { get; }
    }

    // A project is a folder; its Guid is kept in the folder, so the project reopened has the same Guid.
    public class Project : IProject
    {
        public Project(string folder)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            var idFile = Path.Combine(Folder, "project.id");
            if (!File.Exists(idFile))
            {
                File.WriteAllText(idFile, Guid.NewGuid().ToString());
            }

            Guid = Guid.Parse(File.ReadAllText(idFile).Trim());
        }

        public Guid Guid { get; }
        internal string Folder { get; }
    }

    public class ApplicationService : IApplicationService
    {
        public IProject CurrentProject { get; private set; }
        public event EventHandler CurrentProjectChanging;
        public event EventHandler CurrentProjectChanged;

        // Opens (or creates) the project in the folder; null closes the current project.
        public IProject OpenProject(string folder)
        {
            CurrentProjectChanging?.Invoke(this, EventArgs.Empty);
            CurrentProject = folder == null ? null : new Project(folder);
            CurrentProjectChanged?.Invoke(this, EventArgs.Empty);
            return CurrentProject;
        }
    }

    public class SelectionService : ISelectionService
    {
        private ILayer currentLayer;

        public event EventHandler CurrentLayerChanged;

        public ILayer CurrentLayer
        {
            get => currentLayer;
            set
            {
                if (currentLayer != value)
                {
                    currentLayer = value;
                    CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    // Layer data lives in <project>/Layers/<layer Guid>/Data, project data in <project>/PluginData/<Guid>.xml.
    public class ConfigurationProvider : IConfigurationProvider
    {
        private readonly IApplicationService applicationService;

        public ConfigurationProvider(IApplicationService applicationService) => this.applicationService = applicationService;

        public string GetTileLayerDataFolder(ITileLayer tileLayer) => GetLayerFolder(applicationService, tileLayer, "Data");

        public T GetProjectData<T>(Guid pluginGuid) where T : class
        {
            var path = GetProjectDataPath(pluginGuid);
            if (path == null || !File.Exists(path))
            {
                return null;
            }

            using var reader = XmlReader.Create(path);
            return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T)).ReadObject(reader);
        }

        public void StoreProjectData<T>(Guid pluginGuid, T data) where T : class
        {
            var path = GetProjectDataPath(pluginGuid);
            if (path == null)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true });
            new System.Runtime.Serialization.DataContractSerializer(typeof(T)).WriteObject(writer, data);
        }

        internal static string GetLayerFolder(IApplicationService applicationService, ILayer layer, string name)
        {
            var project = applicationService.CurrentProject;
            return project == null || layer == null ? null : Path.Combine(((Project)project).Folder, "Layers", layer.Guid.ToString(), name);
        }

        private string GetProjectDataPath(Guid pluginGuid)
        {
            var project = applicationService.CurrentProject;
            return project == null ? null : Path.Combine(((Project)project).Folder, "PluginData", pluginGuid + ".xml");
        }
    }

    // Holds the layers of the open project; tile images live in <project>/Layers/<layer Guid>/Tiles.
    public class LayersManagerService : ILayersManagerService
    {
        private readonly IApplicationService applicationService;
        private readonly List<ILayer> layers = new();

        public LayersManagerService(IApplicationService applicationService) => this.applicationService = applicationService;

        public event EventHandler<TileLayerEventArgs> TileLayerReset;
        public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
        public event EventHandler<ChannelGroupChangeEventArgs> ChannelGroupPropertyChanged;

        internal T AddLayer<T>(T layer) where T : MultiChannelLayer
        {
            layers.Add(layer);
            layer.ChannelGroupPropertyChanged += (group, propertyName) =>
                ChannelGroupPropertyChanged?.Invoke(this, new ChannelGroupChangeEventArgs(layer, group, propertyName));
            return layer;
        }

        // Removes the layer from the project; a tile layer is marked destroyed.
        public void RemoveLayer(ILayer layer)
        {
            layers.Remove(layer);
            if (layer is TileLayer tileLayer)
            {
                tileLayer.IsDestroyed = true;
            }
        }

        public ILayer FindLayer(Guid layerGuid) => layers.FirstOrDefault(l => l.Guid == layerGuid);

        public string GetTilesLocation(ITileLayer tileLayer) => ConfigurationProvider.GetLayerFolder(applicationService, tileLayer, "Tiles");

        // Removes the channel and its tile images; the images of the later channels move down one index.
        public void DeleteChannel(Guid layerGuid, Guid channelGuid)
        {
            var layer = FindLayer(layerGuid) as MultiChannelLayer;
            var index = layer?.RemoveChannel(channelGuid) ?? -1;
            var tilesFolder = layer is ITileLayer tileLayer ? GetTilesLocation(tileLayer) : null;
            if (index < 0 || tilesFolder == null || !Directory.Exists(tilesFolder))
            {
                return;
            }

            var files = Directory.GetFiles(tilesFolder)
                .Select(f => (file: f, match: Regex.Match(f, @"_c(\d+)\.tiff$")))
                .Where(f => f.match.Success)
                .Select(f => (f.file, channel: int.Parse(f.match.Groups[1].Value)))
                .Where(f => f.channel >= index)
                .OrderBy(f => f.channel);
            foreach (var (file, channel) in files)
            {
                if (channel == index)
                {
                    File.Delete(file);
                }
                else
                {
                    File.Move(file, file.Substring(0, file.Length - $"{channel}.tiff".Length) + $"{channel - 1}.tiff");
                }
            }
        }

        // The user resets the tile layer: tile states are cleared and TileLayerReset is raised.
        public void ResetTileLayer(TileLayer tileLayer)
        {
            tileLayer.ClearTileStates();
            TileLayerReset?.Invoke(this, new TileLayerEventArgs(tileLayer));
        }

        // The user resizes the tile layer (see TileLayer.Resize); TileLayerResized is raised.
        public void ResizeTileLayer(TileLayer tileLayer, uint columns, uint rows, bool left, bool up)
        {
            uint oldColumns = tileLayer.Columns, oldRows = tileLayer.Rows;
            tileLayer.Resize(columns, rows, left, up);
            TileLayerResized?.Invoke(this, new TileLayerResizedEventArgs(tileLayer, oldColumns, oldRows, left, up));
        }
    }

    public class ImageDataService : IImageDataService
    {
        private readonly ILayersManagerService layersManagerService;

        public ImageDataService(ILayersManagerService layersManagerService) => this.layersManagerService = layersManagerService;

        // Moves the temporary image file to the tile's channel image under the layer's tiles location.
        public void TileAcquired(string temporaryFilePath, Guid layerGuid, int row, int column, int plane, int channel)
        {
            var path = GetTilePath(layerGuid, row, column, plane, channel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(temporaryFilePath, path, true);
            File.Delete(temporaryFilePath);
        }

        public string GetTileFilename(int row, int column, int plane, int channel) =>
            $"Tile_{row + 1:D3}_{column + 1:D3}_p{plane}_c{channel}.tiff";

        public string GetTileFilePath(Guid layerGuid, int row, int column, int channel) => GetTilePath(layerGuid, row, column, 0, channel);

        private string GetTilePath(Guid layerGuid, int row, int column, int plane, int channel) =>
            Path.Combine(layersManagerService.GetTilesLocation((ITileLayer)layersManagerService.FindLayer(layerGuid)),
                GetTileFilename(row, column, plane, channel));
    }
}
