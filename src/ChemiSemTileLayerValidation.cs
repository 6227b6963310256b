/*
 * Answers tile-set validation questions for EDS acquisition and raises ValidationRequested when
 * the EDS parameters of the watched tile layer change. Acquisition checks and parameter lookups
 * are delegated to the injected manager. Watching a layer fetches its EDS parameters and
 * subscribes to their PropertyChanged. Swapping the layer or unwatching unsubscribes the previous
 * parameters first, so at most one parameter object is subscribed at a time.
 */
using System.Drawing;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Maps.Plugin.ChemiSem.Manager
{
    public sealed class ChemiSemTileLayerValidation : IChemiSemTileLayerValidation, IExternalTileSetValidation
    {
        private readonly IChemiSemTileLayerManager chemiSemTileLayerManager;
        private ITileLayer currentTileLayer;
        private IEdsParameters edsParameters;

        public ChemiSemTileLayerValidation(IChemiSemTileLayerManager chemiSemTileLayerManager)
        {
            this.chemiSemTileLayerManager = chemiSemTileLayerManager;
        }

        public event EventHandler<Guid> ValidationRequested;

        public bool CanAcquire(Guid tileSetId, out string reasonCannotAcquire)
        {
            return chemiSemTileLayerManager.CanbeAcquired(tileSetId, out reasonCannotAcquire);
        }

        public List<Size> FilterScanResolutionsIfNeeded(Guid tileSetId, List<Size> existingResolutions)
        {
            // The null-conditional makes a tile set without EDS parameters yield null, which
            // leaves the list untouched.
            var performEdsAcquisition = chemiSemTileLayerManager.GetEdsParameters(tileSetId)?.PerformEdsAcquisition;

            if (performEdsAcquisition.HasValue && performEdsAcquisition.GetValueOrDefault())
            {
                // Removes every square resolution from the caller's list in place and returns that
                // same list. For example, 1024x1024 is removed but 1536x1024 stays.
                existingResolutions.RemoveAll(resolution => resolution.Width == resolution.Height);
            }

            return existingResolutions;
        }

        public bool Is16BitAcquisitionForced(Guid tileSetId, out string reason)
        {
            // This validation never forces 16-bit acquisition, so no reason is given.
            reason = null;
            return false;
        }

        public bool IsAutoContrastDisabled(Guid tileSetId, out string reason, out Action<Guid> revertChangeAction)
        {
            reason = null;
            revertChangeAction = null;
            return false;
        }

        public void WatchOverTileLayer(ITileLayer tileLayer)
        {
            CurrentTileLayer = tileLayer;
        }

        public void UnWatchCurrentTileLayer()
        {
            // Clearing the layer alone would store whatever the manager returns for a null layer,
            // so the parameters are also cleared explicitly to drop the subscription.
            CurrentTileLayer = null;
            EdsParameters = null;
        }

        /// <summary>
        /// Assigning a different layer reloads its EDS parameters, which moves the PropertyChanged
        /// subscription. Assigning the same reference does nothing.
        /// </summary>
        private ITileLayer CurrentTileLayer
        {
            get => currentTileLayer;
            set
            {
                if (!ReferenceEquals(currentTileLayer, value))
                {
                    currentTileLayer = value;
                    EdsParameters = chemiSemTileLayerManager.GetEdsParameters(currentTileLayer);
                }
            }
        }

        private IEdsParameters EdsParameters
        {
            get => edsParameters;
            set
            {
                // The old parameters are unhooked before the new ones are stored, so a replaced
                // object can no longer raise ValidationRequested.
                if (!ReferenceEquals(edsParameters, value))
                {
                    if (edsParameters != null)
                    {
                        edsParameters.PropertyChanged -= EdsParameters_PropertyChanged;
                    }

                    edsParameters = value;

                    if (edsParameters != null)
                    {
                        edsParameters.PropertyChanged += EdsParameters_PropertyChanged;
                    }
                }
            }
        }

        private void EdsParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change on the subscribed parameters requests validation of the
            // currently watched layer, identified by its Guid.
            ValidationRequested?.Invoke(this, currentTileLayer.Guid);
        }
    }
}
