// Stand-in for the SEM plug-in's extension API (Maps.Plugin.SEM.API.Injectables, Maps.Plugin.SEM.API.Services.Interfaces,
// Fei.SharedProjects.Contracts.ChemiSem.General): the interfaces another plug-in implements to take part in SEM tile-set
// acquisition and templates, and the SEM tile-layer limits.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Fei.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.SEM.API.Injectables
{
    public enum SemAcquisitionResult
    {
        AllAcquired,
        Incomplete,
        Cancelled
    }

    // Actions run by the SEM plug-in around a tile set's acquisition and around each tile's scan.
    public interface IExternalAcquisitionActions
    {
        bool ForTileSet(Guid tileLayerGuid);
        void PerformTileSetPreAcquisitionAction(Guid tileLayerGuid, CancellationToken cancellationToken);
        void PerformTileSetPostAcquisitionAction(Guid tileLayerGuid, SemAcquisitionResult semAcquisitionResult, CancellationToken cancellationToken);
        void PerformTilePreAcquisitionAction(Guid tileLayerGuid, int column, int row, CancellationToken cancellationToken);
        void PerformTilePostAcquisitionAction(Guid tileLayerGuid, int column, int row, SemAcquisitionResult semAcquisitionResult, CancellationToken cancellationToken);
    }

    public interface IExternalTileSetCopyHandler
    {
        void Copy(ITileLayer originalTileSet, ITileLayer newTileSet);
    }

    public interface IExternalTileTimeEstimation
    {
        event EventHandler<Guid> TimeEstimationChanged;
        TimeSpan GetEstimatedTimeForTile(Guid tileSetId);
    }

    public interface IExternalTileSetValidation
    {
        event EventHandler<Guid> ValidationRequested;
        bool CanAcquire(Guid tileSetId, out string reasonCannotAcquire);
        List<Size> FilterScanResolutionsIfNeeded(Guid tileSetId, List<Size> existingResolutions);
    }

    public interface IExternalAcquisitionInfo
    {
        event EventHandler ExternalAcquisitionInfoChanged;
        int NumberOfImagesToAcquire(ITileLayer tileLayer);
    }

    public interface IExternalDiskSpaceEstimation
    {
        event EventHandler DiskSpaceEstimationChanged;
        DataSize GetSpaceEstimation(ITileLayer tileLayer);
    }
}

namespace Fei.SharedProjects.Contracts.ChemiSem.General
{
    // Lets the ChemiSEM plug-in keep its parameters in the SEM plug-in's tile-set templates.
    public interface IExternalTileSetTemplateManager
    {
        bool CanServe(ITileSetTemplate template);
        void OnLoadTemplate(ITileSetTemplate template);
        void OnSaveTemplate(ITileSetTemplate template);
        void ApplyTemplateToTileSet(ITileLayer tileLayer, object externallParameters);
        void OnApplyTileLayer(ITileSetTemplate template, ITileLayer tileLayer);
        void CreateFactoryTemplateForExternalPlugin(List<ITileSetTemplate> factoryTemplatesForMode, Func<Guid, ITileSetTemplate> factoryTemplateCreation);
    }
}

namespace Maps.Plugin.SEM.API.Services.Interfaces
{
    public interface ISemTileLayerLimits
    {
        Limits<double> TileHfwLimits { get; }
        Limits<uint> NumberOfFramesLimits { get; }
        Limits<double> DwellTimeSecondsLimits { get; }
    }

    // The stand-in microscope's limits: horizontal field width in metres, frames, dwell in seconds.
    public class SemTileLayerLimits : ISemTileLayerLimits
    {
        public Limits<double> TileHfwLimits { get; } = new Limits<double>(1e-7, 5e-3);
        public Limits<uint> NumberOfFramesLimits { get; } = new Limits<uint>(1, 1024);
        public Limits<double> DwellTimeSecondsLimits { get; } = new Limits<double>(25e-9, 1e-3);
    }
}
