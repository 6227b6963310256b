/*
 * Holds a single enabled flag, serialized as a data contract through its private field. It raises
 * PropertyChanged for Enabled only when the value actually changes.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Maps.Plugin.ChemiSem.Manager
{
    [DataContract]
    public class ChemiSemSettings : INotifyPropertyChanged
    {
        [DataMember]
        private bool enabled;

        #region Public Properties

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                // Assigning the same value is a no-op, so listeners see no spurious notifications.
                if (enabled != value)
                {
                    enabled = value;
                    OnPropertyChanged("Enabled");
                }
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        public ChemiSemSettings(bool enabledByDefault)
        {
            // This writes the field directly, so no change notification fires for the initial
            // value.
            enabled = enabledByDefault;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
