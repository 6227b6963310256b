/*
 * Tracks EDS count statistics for one tile layer, identified by that layer's Guid, along with a
 * detector dead time. The dead time is the only property that raises PropertyChanged. When no
 * layer is passed, the Guid is empty, and a fresh count container is always created.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Maps.Plugin.ChemiSem.Manager.Eds_parameters;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager.Eds_statistics
{

    public class EdsCountStatistics : IEdsCountStatistics, INotifyPropertyChanged
    {

        private double detectorDeadTime;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public EdsCountStatistics(ITileLayer tileLayer = null)
        {
            if (tileLayer != null) TileLayerGuid = tileLayer.Guid;
            else TileLayerGuid = Guid.Empty;

            EdsCounts = new EdsCounts();
            // This goes through the setter, but the field already holds 0.0, so no event is raised
            // during construction.
            DetectorDeadTime = 0.0;
        }

        public Guid TileLayerGuid { get; set; }

        public double DetectorDeadTime
        {
            get => detectorDeadTime;
            set
            {
                // Values that compare equal at the precision passed as 2 count as unchanged, so
                // they are not stored and raise no event.
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithPrecision(detectorDeadTime, value, 2))
                {
                    detectorDeadTime = value;
                    OnPropertyChanged();
                }
            }
        }

        public IEdsCounts EdsCounts { get; }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }

}
