// Stand-in for the host application's tile-set templates (Maps.Plugins.Interfaces, .Services): a template holds
// its tile layer, the plug-in parameters objects and their serialized strings; the service has the active one.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces
{
    public interface ITileSetTemplate
    {
        Guid Guid { get; }
        string Mode { get; }
        string DisplayName { get; set; }
        bool IsDefault { get; set; }
        ITileLayer TileLayer { get; }
        object PluginParametersObject { get; set; }
        IReadOnlyDictionary<Guid, object> ExternalPluginParameters { get; }
        IDictionary<Guid, string> SerializedExternalPluginParameters { get; }
        void AddOrUpdateExternallParameters(Guid pluginGuid, object parameters);
        void RemoveExternallParameters(Guid pluginGuid);
    }

    public class TileSetTemplate : ITileSetTemplate
    {
        private readonly Dictionary<Guid, object> externalPluginParameters = new();

        public TileSetTemplate(Guid guid, string mode = "Electron", ITileLayer tileLayer = null)
        {
            Guid = guid;
            Mode = mode;
            TileLayer = tileLayer;
        }

        public Guid Guid { get; }
        public string Mode { get; }
        public string DisplayName { get; set; }
        public bool IsDefault { get; set; }
        public ITileLayer TileLayer { get; }
        public object PluginParametersObject { get; set; }
        public IReadOnlyDictionary<Guid, object> ExternalPluginParameters => externalPluginParameters;
        public IDictionary<Guid, string> SerializedExternalPluginParameters { get; } = new Dictionary<Guid, string>();

        public void AddOrUpdateExternallParameters(Guid pluginGuid, object parameters) => externalPluginParameters[pluginGuid] = parameters;

        public void RemoveExternallParameters(Guid pluginGuid) => externalPluginParameters.Remove(pluginGuid);
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface ITileSetTemplatesService
    {
        ITileSetTemplate ActivateTemplate { get; }
    }

    public class TileSetTemplatesService : ITileSetTemplatesService
    {
        // The template the user made active.
        public ITileSetTemplate ActivateTemplate { get; set; }
    }
}
