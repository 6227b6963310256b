/*
 * Lets SEM tile-set templates carry ChemiSEM EDS parameters. On save, the parameters object stored
 * under the ChemiSEM Guid is serialized with DataContractSerializer and kept as Base64 text. On
 * load, that text is decoded back into an EdsParameters object and stored on the template.
 * Applying a template copies its parameters into the tile layer's cached parameters, while
 * capturing a template from a tile layer does the reverse. The class also adds a factory template
 * derived from a base electron-mode template.
 */
using Fei.SharedProjects.Contracts.ChemiSem.General;
using Maps.Common.Utils;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Maps.Plugin.ChemiSem.Manager.Templates
{
    public class ChemiSemExternalTemplateManager : IExternalTileSetTemplateManager
    {
        private readonly IMixedLoggingService loggingService;
        private readonly ITileSetTemplatesService tileSetTemplatesService;
        private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
        /// <summary>
        /// Identifies the base factory template whose plugin parameters the ChemiSEM factory
        /// template takes over.
        /// </summary>
        private readonly Guid SEMBaseFactoryTemplateId = Guid.Parse("{98E79E37-6EF0-443F-B110-14B3606C87BA}");

        public ChemiSemExternalTemplateManager(IMixedLoggingService loggingService,
            ITileSetTemplatesService tileSetTemplateService,
            ITileLayerDataCache<EdsParameters> tileLayerDataCache)
        {
            this.loggingService = loggingService;
            tileSetTemplatesService = tileSetTemplateService;
            this.tileLayerDataCache = tileLayerDataCache;
        }

        public bool CanServe(ITileSetTemplate template)
        {
            // A template qualifies when its tile layer belongs to the SEM plugin, not to ChemiSEM
            // itself.
            return template.TileLayer.PluginGuid == ParentPluginGuid; 
        }

        public bool CanServe(Guid guid)
        {
            return guid == ParentPluginGuid;
        }

        public void OnLoadTemplate(ITileSetTemplate template)
        {
            // A null dictionary and a missing key both skip loading, which leaves the template
            // without EDS parameters.
            if (template.SerializedExternalPluginParameters?.TryGetValue(ChemiSemGuid, out string serializedParameters) ?? false)
            {
                // The stored text is the Base64 form of the serialized bytes written by
                // OnSaveTemplate.
                using (MemoryStream serializedStream = new MemoryStream(Convert.FromBase64String(serializedParameters)))
                {
                    // EdsParameters is supplied as the known type, which matches the list used
                    // when saving.
                    EdsParameters edsParameters = DataContractSerializer.Deserialize<EdsParameters>(serializedStream, new List<Type>() { typeof(EdsParameters) });
                    template.AddOrUpdateExternallParameters(ChemiSemGuid, edsParameters);
                }
            }
        }

        public void OnSaveTemplate(ITileSetTemplate template)
        {
            EdsParameters edsParameters = null;
            // PluginGuidsHolder.Guid is the same value that ChemiSemGuid returns, so save and load
            // use one key.
            if (template.ExternalPluginParameters.TryGetValue(PluginGuidsHolder.Guid, out object parameters))
            {
                edsParameters = (EdsParameters)parameters;
            }

            // Without parameters nothing is written, so any earlier serialized entry stays as it
            // was.
            if (edsParameters != null)
            { 
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    DataContractSerializer.Serialize(memoryStream, edsParameters, false, new List<Type>() { edsParameters.GetType() });
                    template.SerializedExternalPluginParameters[ChemiSemGuid] = Convert.ToBase64String(memoryStream.ToArray());
                }
            }
        }

        public void ApplyTemplateToTileSet(ITileLayer tileLayer, object externallParameters)
        {
            // The active template is used here only for its display name in the log message.
            var templ = tileSetTemplatesService.ActivateTemplate;
            // Using GetOrCreate ensures the layer has a parameters object to copy into.
            var edsParameters = tileLayerDataCache.GetOrCreateParameters(tileLayer);
            if (edsParameters != null)
            {
                // The values are copied into the existing cached object instead of replacing it in
                // the cache.
                edsParameters.CopyFrom((EdsParameters)externallParameters);
                loggingService.LogInfo(typeof(ChemiSemExternalTemplateManager), "Template: " + templ.DisplayName + " applied to tile set: " + tileLayer.DisplayName);
            }
        }

        public void OnApplyTileLayer(ITileSetTemplate template, ITileLayer tileLayer)
        {
            // The old entry is removed first. The template always ends up with a parameters
            // object, which is a default one when the layer has no parameters or has acquisition
            // turned off.
            template.RemoveExternallParameters(ChemiSemGuid);
            var edsParameters = new EdsParameters();
            EdsParameters edsParametersToAdd = tileLayerDataCache.GetParameters(tileLayer);

            if (edsParametersToAdd != null && edsParametersToAdd.PerformEdsAcquisition)
            {
                edsParameters.CopyFrom(edsParametersToAdd);
            }

            template.AddOrUpdateExternallParameters(ChemiSemGuid, edsParameters);
            loggingService.LogInfo(typeof(ChemiSemExternalTemplateManager), "Parameters from tile set: " + tileLayer?.DisplayName + " applied to template: " + template?.DisplayName);
        }

        public void CreateFactoryTemplateForExternalPlugin(List<ITileSetTemplate> factoryTemplatesForMode, Func<Guid, ITileSetTemplate> factoryTemplateCreation)
        {
            // Only the base template with this fixed Guid in Electron mode is used; if it is
            // absent, no ChemiSEM factory template is added.
            var baseTemplate = factoryTemplatesForMode.FirstOrDefault(t => t.Guid == SEMBaseFactoryTemplateId && t.Mode == "Electron");
            if (baseTemplate is not null)
            {
                ITileSetTemplate result = null;
                Guid atlasTemplateId = Guid.Parse("{9CA2DB8B-8A11-463E-AD13-99CECED9CB28}");
                // The creation callback receives a fixed Guid for the new factory template.
                result = factoryTemplateCreation(atlasTemplateId);
                // The new template takes over the base template's plugin parameters object.
                result.PluginParametersObject = baseTemplate.PluginParametersObject;
                result.DisplayName = "Factory ChemiSEM Template";
                result.IsDefault = false;
                // EDS acquisition is enabled by default, with a dwell time of 3e-6 seconds, which
                // is 3 microseconds.
                result.AddOrUpdateExternallParameters(ChemiSemGuid,
                    new EdsParameters { PerformEdsAcquisition = true, DwellTimeInSeconds = 3e-6 });

                //Insert the new factory template in the first position of the factory templates
                factoryTemplatesForMode.Insert(0, result);
            }
        }

        private Guid ParentPluginGuid => PluginGuidsHolder.SemPluginGuid;

        private Guid ChemiSemGuid => PluginGuidsHolder.Guid;
    }
}
