using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Fei.Applications.Perseus.Base.Types;
using Fei.SharedProjects.Contracts.ChemiSem.General;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Xunit;

namespace Maps.Plugin.ChemiSem.Manager.Tests
{
    public class TemplateTests
    {
        [Fact]
        public void Template_SaveLoadRoundTripKeepsEveryValue()
        {
            using var test = new TestHost();
            // Injectable requires exactly one registration of the interface.
            var manager = test.Injectable<IExternalTileSetTemplateManager>();
            var saved = new TileSetTemplate(Guid.NewGuid());
            var parameters = Full();
            saved.AddOrUpdateExternallParameters(PluginGuidsHolder.Guid, parameters);
            // Saving fills the template's serialized external-plugin entries.
            manager.OnSaveTemplate(saved);

            // A new template with the same Guid that only receives the serialized entries, as when
            // a template is read back.
            var loaded = new TileSetTemplate(saved.Guid);
            foreach (var entry in saved.SerializedExternalPluginParameters)
            {
                loaded.SerializedExternalPluginParameters.Add(entry);
            }

            manager.OnLoadTemplate(loaded);
            var back = (EdsParameters)loaded.ExternalPluginParameters[PluginGuidsHolder.Guid];
            // Loading must build a new object with equal values, not hand back the saved one.
            Assert.NotSame(parameters, back);
            Assert.Equal(Values(parameters), Values(back));

            // analysis changes are raised again on the loaded parameters
            var names = new List<string>();
            back.PropertyChanged += (_, e) => names.Add(e.PropertyName);
            // A change on the nested analysis raises its own name, then EdsAnalysisParameters on
            // the outer object, showing forwarding is wired up again on the loaded copy.
            back.EdsAnalysisParameters.NormalizeMaps = false;
            Assert.Equal(new[] { nameof(IEdsAnalysisParameters.NormalizeMaps), nameof(EdsParameters.EdsAnalysisParameters) }, names);
        }

        [Fact]
        public void Template_AppliedToTileSet()
        {
            using var test = new TestHost();
            var manager = test.Injectable<IExternalTileSetTemplateManager>();
            test.Host.Templates.ActivateTemplate = new TileSetTemplate(Guid.NewGuid()) { DisplayName = "Active" };
            var layer = test.CreateEdsLayer(1, 1, 14);
            var cached = test.Parameters(layer);
            var parameters = Full();

            manager.ApplyTemplateToTileSet(layer, parameters);

            // Applying copies into the layer's cached parameters in place rather than replacing
            // the object.
            Assert.Same(cached, test.Parameters(layer));
            Assert.Equal(Values(parameters), Values(cached));
            // The analysis is copied too, so the layer does not share the template's analysis
            // object.
            Assert.NotSame(parameters.EdsAnalysisParameters, cached.EdsAnalysisParameters);
            // A layer created without CreateEdsLayer's EDS set-up also takes on the template's
            // values.
            var bare = test.Host.CreateTileLayer("Bare", PluginGuidsHolder.SemPluginGuid, 1, 1, 16, 16);
            manager.ApplyTemplateToTileSet(bare, parameters);
            Assert.Equal(Values(parameters), Values(test.Parameters(bare)));
        }

        [Fact]
        public void Template_TakenFromTileLayer()
        {
            using var test = new TestHost();
            var manager = test.Injectable<IExternalTileSetTemplateManager>();
            var layer = test.CreateEdsLayer(1, 1, 26, 29);
            var parameters = test.Parameters(layer);
            var template = new TileSetTemplate(Guid.NewGuid(), tileLayer: layer);
            // The template was created from this layer, and the manager accepts it.
            Assert.True(manager.CanServe(template));

            manager.OnApplyTileLayer(template, layer);
            var taken = (IEdsParameters)template.ExternalPluginParameters[PluginGuidsHolder.Guid];
            // The template gets a copy with equal values, not the layer's own object.
            Assert.NotSame(parameters, taken);
            Assert.Equal(Values(parameters), Values(taken));

            // with EDS off the template gets default parameters
            parameters.PerformEdsAcquisition = false;
            // With EDS acquisition off, taking from the layer gives default EdsParameters.
            manager.OnApplyTileLayer(template, layer);
            Assert.Equal(Values(new EdsParameters()), Values((IEdsParameters)template.ExternalPluginParameters[PluginGuidsHolder.Guid]));
        }

        [Fact]
        public void Template_FactoryTemplateOnSemBaseTemplate()
        {
            using var test = new TestHost();
            var manager = test.Injectable<IExternalTileSetTemplateManager>();
            var baseGuid = new Guid("98E79E37-6EF0-443F-B110-14B3606C87BA");
            // A base template whose plugin-parameters object the factory template is expected to
            // share.
            var baseTemplate = new TileSetTemplate(baseGuid) { PluginParametersObject = new object() };
            var templates = new List<ITileSetTemplate> { baseTemplate };

            manager.CreateFactoryTemplateForExternalPlugin(templates, guid => new TileSetTemplate(guid));

            // The factory template is inserted at the front of the list, making two.
            Assert.Equal(2, templates.Count);
            var factory = templates[0];
            Assert.Equal("Factory ChemiSEM Template", factory.DisplayName);
            // The factory refers to the very same plugin-parameters object as the base template.
            Assert.Same(baseTemplate.PluginParametersObject, factory.PluginParametersObject);
            var parameters = (IEdsParameters)factory.ExternalPluginParameters[PluginGuidsHolder.Guid];
            Assert.True(parameters.PerformEdsAcquisition);
            Assert.Equal(3e-6, parameters.DwellTimeInSeconds);

            // A template with the same Guid and "Ion" as its second argument gets no factory
            // template added.
            var ionTemplates = new List<ITileSetTemplate> { new TileSetTemplate(baseGuid, "Ion") };
            manager.CreateFactoryTemplateForExternalPlugin(ionTemplates, guid => new TileSetTemplate(guid));
            Assert.Single(ionTemplates);
        }

        /// <summary>
        /// Every field is set, with three elements in unsorted order and colours for two of them.
        /// </summary>
        private static EdsParameters Full()
        {
            var parameters = new EdsParameters
            {
                PerformEdsAcquisition = true,
                CombineWithBseAcquisition = true,
                ScanResolution = new ScanResolution(768, 512),
                DwellTimeInSeconds = 5e-6,
                NumberOfFrames = 4
            };
            var analysis = parameters.EdsAnalysisParameters;
            analysis.MapResolution = new ScanResolution(384, 256);
            analysis.Elements = new List<int> { 29, 8, 26 };
            analysis.ElementColors = new Dictionary<int, Color> { [29] = Color.FromRgb(200, 100, 0), [8] = Color.FromArgb(128, 0, 0, 255) };
            analysis.ProcessCountMap = true;
            analysis.ProcessQuantMap = true;
            analysis.ProcessPhaseMap = true;
            analysis.CountMapBinning = 4;
            analysis.QuantMapsType = QuantMapsType.WeightPercentage;
            analysis.SegmentationType = SegmentationType.Regular;
            analysis.StoreEdsData = true;
            analysis.NormalizeMaps = true;
            return parameters;
        }

        private static string Values(IEdsParameters p)
        {
            var a = p.EdsAnalysisParameters;
            // ElementColors is ordered by key so dictionary order cannot change the string, while
            // element order is kept as it stands.
            return string.Join("|", p.PerformEdsAcquisition, p.CombineWithBseAcquisition, p.ScanResolution, p.DwellTimeInSeconds, p.NumberOfFrames,
                a.MapResolution, string.Join(",", a.Elements), string.Join(",", a.ElementColors.OrderBy(c => c.Key)), a.ProcessCountMap,
                a.ProcessQuantMap, a.ProcessPhaseMap, a.CountMapBinning, a.QuantMapsType, a.SegmentationType, a.StoreEdsData, a.NormalizeMaps);
        }
    }
}
