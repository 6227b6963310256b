/*
 * Per-project settings object for this plugin, serialized as a data contract with object
 * references preserved; its PropertyChanged event lets the settings holder store each change and
 * report it.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Maps.Plugin.ChemiSem.Manager
{
    [DataContract(IsReference = true)]
    public class ChemiSemProjectSettings : INotifyPropertyChanged
    {
        public ChemiSemProjectSettings()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
