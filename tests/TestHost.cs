using System;
using System.IO;
using System.Linq;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services;

namespace Maps.Plugin.ChemiSem.Manager.Tests
{
    // The stand-in host and SEM plug-in on a temporary project folder, with the plug-in created on them as the host does.
    internal sealed class TestHost : IDisposable
    {
        // Under Mono, OpenCV must load its own TIFF library before System.Drawing loads the system one.
        static TestHost() => OpenCvSharp.Cv2.GetVersionString();

        public TestHost(bool microscopeConnected = false, bool diagnosticLogging = false)
        {
            Folder = Path.Combine(Path.GetTempPath(), "chemisem-tests", Guid.NewGuid().ToString("N"));
            Host = new HostStandIn(Folder);
            Sem = new SemPluginStandIn(Host.ImageData);
            Plugin = new ChemiSemManagerPlugin(Host.Logging, Host.Application, Host.Layers, Host.Configuration, Host.ImageData,
                Host.Selection, Host.Templates, Host.GetDataCache<EdsParameters>(), Host.Jobs, Sem, microscopeConnected, diagnosticLogging);
        }

        public string Folder { get; }
        public HostStandIn Host { get; }
        public SemPluginStandIn Sem { get; }
        public ChemiSemManagerPlugin Plugin { get; }

        public T Injectable<T>() => Sem.GetInjectables<T>().Single();

        // A SEM tile layer with EDS turned on for the given elements (count maps unless other map types are set later).
        public TileLayer CreateEdsLayer(uint columns, uint rows, params int[] elements)
        {
            var layer = Host.CreateTileLayer("Tiles", PluginGuidsHolder.SemPluginGuid, columns, rows, 16, 16);
            Plugin.TileLayerManager.UpdateTileLayerForEds(layer);
            var parameters = Parameters(layer);
            parameters.PerformEdsAcquisition = true;
            parameters.DwellTimeInSeconds = 1e-6;
            parameters.EdsAnalysisParameters.Elements = elements.ToList();
            parameters.EdsAnalysisParameters.ProcessCountMap = true;
            return layer;
        }

        public IEdsParameters Parameters(ITileLayer layer) => Plugin.TileLayerManager.GetEdsParameters(layer);

        public void Dispose()
        {
            Plugin.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
