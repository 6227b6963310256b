/*
 * Carries a tile layer Guid and a DataSize from the space estimator to its subscribers, which use
 * the Guid as their lookup key.
 */
using Fei.Applications.Perseus.Base.Types;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using System;


namespace Maps.Plugin.ChemiSem.Manager.Utils
{
    public class SizeEstimationEventArgs : EventArgs
    {
        public SizeEstimationEventArgs(Guid layerGuid, DataSize dataSize)
        {
            this.layerGuid = layerGuid;
            this.dataSize = dataSize;
        }

        public Guid layerGuid { get; set; }
        public DataSize dataSize { get; set; }
    }
}
