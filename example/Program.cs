// The host's part: makes the stand-in host on a project folder, creates the plug-in, makes a SEM tile layer,
// turns EDS on, runs the SEM stand-in's tile-set acquisition and the queued jobs, and prints what was produced.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.SEM.API;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Services;

internal static class Program
{
    /// <summary>
    /// Five positional values are the minimum: the folder, columns, rows, tile pixels and at least
    /// one atomic number. Switches may appear anywhere among them.
    /// </summary>
    private const string Usage =
        "usage: ChemiSemExample <project-folder> <columns> <rows> <tile-pixels> <atomic-number>... " +
        "[--count] [--quant] [--phase] [--combined] [--online] [--normalize] [--store-raw]\n" +
        "  map types default to --count --quant; example: ChemiSemExample /tmp/project 2 2 64 26 29 --quant";

    private static int Main(string[] args)
    {
        // Values keep their relative order. For example, "/tmp/project 2 2 64 26 29 --quant"
        // yields six values and one switch.
        var values = args.Where(a => !a.StartsWith("--")).ToArray();
        var switches = args.Where(a => a.StartsWith("--")).ToList();
        // With fewer than five values no element is given, so the program prints usage and exits
        // with code 1.
        if (values.Length < 5)
        {
            Console.WriteLine(Usage);
            return 1;
        }

        // Under Mono, OpenCV must load its own TIFF library before System.Drawing loads the system one.
        OpenCvSharp.Cv2.GetVersionString();
        var host = new HostStandIn(Path.GetFullPath(values[0]));
        var sem = new SemPluginStandIn(host.ImageData);
        using var plugin = new ChemiSemManagerPlugin(host.Logging, host.Application, host.Layers, host.Configuration,
            host.ImageData, host.Selection, host.Templates, host.GetDataCache<EdsParameters>(), host.Jobs, sem,
            switches.Contains("--online"), diagnosticLogging: false);

        // The same pixel size is used for tile width and height, while columns and rows are parsed
        // as uint. A non-numeric value makes Parse throw.
        int tilePixels = int.Parse(values[3]);
        var layer = host.CreateTileLayer("Tile set", PluginGuidsHolder.SemPluginGuid, uint.Parse(values[1]), uint.Parse(values[2]), tilePixels, tilePixels);
        host.Selection.CurrentLayer = layer;

        plugin.TileLayerManager.UpdateTileLayerForEds(layer);
        var edsParameters = plugin.TileLayerManager.GetEdsParameters(layer);
        edsParameters.PerformEdsAcquisition = true;
        edsParameters.CombineWithBseAcquisition = switches.Contains("--combined");
        // The dwell time is 50 microseconds per pixel.
        edsParameters.DwellTimeInSeconds = 50e-6;
        var analysis = edsParameters.EdsAnalysisParameters;
        // Every value from the fifth on is an atomic number, so "26 29" gives the element list
        // [26, 29].
        analysis.Elements = values.Skip(4).Select(int.Parse).ToList();
        // With none of --count, --quant or --phase given, count and quant maps are on and phase is
        // off. Naming any of them turns on only those named; for example, --phase alone yields
        // just phase maps.
        bool anyMapType = switches.Any(s => s is "--count" or "--quant" or "--phase");
        analysis.ProcessCountMap = !anyMapType || switches.Contains("--count");
        analysis.ProcessQuantMap = !anyMapType || switches.Contains("--quant");
        analysis.ProcessPhaseMap = switches.Contains("--phase");
        analysis.NormalizeMaps = switches.Contains("--normalize");
        analysis.StoreEdsData = switches.Contains("--store-raw");

        SemAcquisitionResult result;
        try
        {
            result = sem.AcquireTileSet(layer, CancellationToken.None);
        }
        catch (EdsAcquisitionException ex)
        {
            Console.WriteLine($"Acquisition failed: {ex.Message}");
            return 1;
        }

        // Jobs queued during acquisition run only now; the returned number of jobs run is printed.
        int jobs = host.Jobs.RunQueuedJobs();
        Console.WriteLine($"Acquisition: {result}; reprocessing jobs run: {jobs}; EDS processing completed: {edsParameters.EdsProcessingCompleted}");

        var dataFolder = host.Configuration.GetTileLayerDataFolder(layer);
        foreach (var tile in layer.Tiles)
        {
            // Folder names are 1-based with three digits, so row 0, column 1 becomes
            // "Tile_001_002". The first match anywhere under the data folder is used, or null if
            // there is none.
            var tileFolder = Directory.GetDirectories(dataFolder, $"Tile_{tile.Row + 1:D3}_{tile.Column + 1:D3}", SearchOption.AllDirectories).FirstOrDefault();
            Console.WriteLine($"Tile ({tile.Row + 1}, {tile.Column + 1}): {tileFolder}");
            if (tileFolder != null)
            {
                foreach (var file in Directory.GetFiles(tileFolder, "*", SearchOption.AllDirectories))
                {
                    // Each file path is printed relative to the tile folder by cutting off the
                    // folder path and its separator.
                    Console.WriteLine($"  {file.Substring(tileFolder.Length + 1)} ({new FileInfo(file).Length} bytes)");
                }
            }
        }

        // A channel with no display name is listed as "(tile image)".
        Console.WriteLine("Channels: " + string.Join(", ", layer.ChannelDefinitions.Select(c => c.DisplayName ?? "(tile image)")));
        // The statistics service reads the stored statistics through the layer's first tile and
        // clears the per-tile part, so only tile-set counts are printed.
        var counts = plugin.StatisticsService.GetCountStatisticsForTileLayer(layer);
        Console.WriteLine($"Counts: tile set sum {counts.EdsCounts.TileSet.CountSum}, average per tile {counts.EdsCounts.TileSet.AverageCountsPerTile}");
        // Single throws unless exactly one injectable of the requested type is registered.
        Console.WriteLine($"Estimated time per tile: {sem.GetInjectables<IExternalTileTimeEstimation>().Single().GetEstimatedTimeForTile(layer.Guid).TotalSeconds:0.###} s");
        // Both space estimations are waited on synchronously before the disk-space injectable is
        // queried.
        plugin.TileLayerManager.GetTotalSpaceEstimationForEdsMaps(layer, edsParameters, false).Wait();
        plugin.TileLayerManager.GetRawEdsDataSpaceEstimation(layer, edsParameters).Wait();
        var space = sem.GetInjectables<IExternalDiskSpaceEstimation>().Single().GetSpaceEstimation(layer);
        Console.WriteLine($"Estimated disk space: {space.Total} bytes");
        Console.WriteLine($"Images to acquire: {sem.GetInjectables<IExternalAcquisitionInfo>().Single().NumberOfImagesToAcquire(layer)}");
        return 0;
    }
}
