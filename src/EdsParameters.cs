using System.ComponentModel;
using System.Runtime.Serialization;
using Fei.Applications.Perseus.Base.Types;
using Maps.Plugin.ChemiSem.Manager.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// EDS settings and processing state of one tile layer, kept in the tile-layer data cache and in
    /// templates. Changes of the analysis parameters are raised again under their own names and as a change of
    /// EdsAnalysisParameters.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(EdsAnalysisParameters))]
    [KnownType(typeof(ScanResolution))]
    public class EdsParameters : SerializablePropertiesBase, IEdsParameters
    {
        public EdsParameters()
        {
            // One frame is the lowest frame limit.
            NumberOfFrames = 1;
            EdsAnalysisParameters = new EdsAnalysisParameters();
        }

        public bool PerformEdsAcquisition { get => (bool)Get<bool>(); set => Set(value); }
        public bool CombineWithBseAcquisition { get => (bool)Get<bool>(); set => Set(value); }
        public ScanResolution? ScanResolution { get => (ScanResolution?)Get<ScanResolution?>(); set => Set(value); }
        public double DwellTimeInSeconds { get => (double)Get<double>(); set => Set(value); }
        public uint NumberOfFrames { get => (uint)Get<uint>(); set => Set(value); }

        public IEdsAnalysisParameters EdsAnalysisParameters
        {
            get => (IEdsAnalysisParameters)Get<IEdsAnalysisParameters>();
            set
            {
                // The subscription follows the property: the old object is released, the new one
                // watched, before the change is raised.
                if (EdsAnalysisParameters != null)
                {
                    EdsAnalysisParameters.PropertyChanged -= EdsAnalysisParameters_PropertyChanged;
                }

                if (value != null)
                {
                    value.PropertyChanged += EdsAnalysisParameters_PropertyChanged;
                }

                Set(value);
            }
        }

        public IEdsAnalysisParameters EdsAnalysisParametersProcessed { get => (IEdsAnalysisParameters)Get<IEdsAnalysisParameters>(); set => Set(value); }
        public bool EdsProcessingCompleted { get => (bool)Get<bool>(); set => Set(value); }
        public int ProcessedTiles { get => (int)Get<int>(); set => Set(value); }

        /// <summary>
        /// Copies the acquisition settings and a new copy of the analysis parameters. The processing
        /// state (processed parameters, completion, processed tiles) stays with this layer.
        /// </summary>
        public void CopyFrom(IEdsParameters otherEdsParameters)
        {
            PerformEdsAcquisition = otherEdsParameters.PerformEdsAcquisition;
            CombineWithBseAcquisition = otherEdsParameters.CombineWithBseAcquisition;
            ScanResolution = otherEdsParameters.ScanResolution;
            DwellTimeInSeconds = otherEdsParameters.DwellTimeInSeconds;
            NumberOfFrames = otherEdsParameters.NumberOfFrames;

            var edsAnalysisParameters = new EdsAnalysisParameters();
            edsAnalysisParameters.CopyFrom(otherEdsParameters.EdsAnalysisParameters);
            EdsAnalysisParameters = edsAnalysisParameters;
        }

        public string GetParametersLog() => FlushParametersLog();

        protected override void Initialize()
        {
            base.Initialize();

            // Event subscriptions are not serialized, so they are made again after loading.
            if (EdsAnalysisParameters != null)
            {
                EdsAnalysisParameters.PropertyChanged += EdsAnalysisParameters_PropertyChanged;
            }
        }

        private void EdsAnalysisParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
            OnPropertyChanged(nameof(EdsAnalysisParameters));
        }
    }
}
