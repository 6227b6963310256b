// Stand-in for the host application's job base class (Maps.Plugins.Data.Job): job state, progress and names,
// raising PropertyChanged; the state and progress are saved with the job (DataContract).
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Maps.Common.PerseusBase;

namespace Maps.Plugins.Data.Job
{
    [DataContract(IsReference = true)]
    public class JobBase : IJob
    {
        private string displayName;
        private JobState jobState;
        private double progress;
        private bool canBeStarted;

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember] public Guid PluginGuid { get; protected set; }

        [DataMember] public bool UsesMicroscope { get; protected set; }

        [DataMember] public bool IsScheduled { get; protected set; }

        public string DisplayName
        {
            get => displayName;
            protected set => Set(ref displayName, value);
        }

        [DataMember]
        public JobState JobState
        {
            get => jobState;
            protected internal set => Set(ref jobState, value);
        }

        [DataMember]
        public double Progress
        {
            get => progress;
            protected set => Set(ref progress, value);
        }

        public bool CanBeStarted
        {
            get => canBeStarted;
            protected set => Set(ref canBeStarted, value);
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
