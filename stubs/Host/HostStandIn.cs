// Stand-in for the host application itself: creates and holds the in-memory host services on a project folder,
// so the plug-in's start class, the example and the tests make a host in one line.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.JobEngine;
using Maps.Plugins.Services.Layers.DataCache;

namespace Maps.Plugins.Services
{
    public class HostStandIn
    {
        private readonly Dictionary<Type, object> dataCaches = new();

        // Opens (or creates) the project in projectFolder.
        public HostStandIn(string projectFolder)
        {
            Layers = new LayersManagerService(Application);
            Configuration = new ConfigurationProvider(Application);
            ImageData = new ImageDataService(Layers);
            Application.OpenProject(projectFolder);
        }

        public MemoryLoggingService Logging { get; } = new();
        public ApplicationService Application { get; } = new();
        public LayersManagerService Layers { get; }
        public ConfigurationProvider Configuration { get; }
        public ImageDataService ImageData { get; }
        public SelectionService Selection { get; } = new();
        public TileSetTemplatesService Templates { get; } = new();
        public JobDirector Jobs { get; } = new();

        // The host keeps one data cache per parameters type.
        public TileLayerDataCache<T> GetDataCache<T>() where T : class, new()
        {
            if (!dataCaches.TryGetValue(typeof(T), out var cache))
            {
                dataCaches[typeof(T)] = cache = new TileLayerDataCache<T>();
            }

            return (TileLayerDataCache<T>)cache;
        }

        // Adds a tile layer of the given plug-in to the project.
        public TileLayer CreateTileLayer(string displayName, Guid pluginGuid, uint columns, uint rows, int tilePixelWidth,
            int tilePixelHeight, bool sixteenBit = false) =>
            Layers.AddLayer(new TileLayer(displayName, pluginGuid, columns, rows, tilePixelWidth, tilePixelHeight,
                sixteenBit ? PixelFormats.Gray16 : PixelFormats.Gray8));

        public ImageLayer CreateImageLayer(string displayName) => Layers.AddLayer(new ImageLayer(displayName));
    }
}
