// Stand-in for the host application's tile-layer data cache (Maps.Plugins.Services.Layers.DataCache): one
// parameters object per tile layer, kept in memory; changes of the cached objects are forwarded.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Services.Layers.DataCache
{
    public interface ITileLayerDataCache<T> where T : class
    {
        // Raised with the cached object as sender when one of its properties changes.
        event PropertyChangedEventHandler ParametersChanged;
        T GetParameters(ILayer layer);
        T GetOrCreateParameters(ITileLayer tileLayer);
        void SetParameters(ITileLayer tileLayer, T parameters);
    }

    public class TileLayerDataCache<T> : ITileLayerDataCache<T> where T : class, new()
    {
        private readonly Dictionary<Guid, T> parameters = new();

        public event PropertyChangedEventHandler ParametersChanged;

        // Null for a null layer, a layer that is no tile layer or a tile layer without parameters.
        public T GetParameters(ILayer layer)
        {
            lock (parameters)
            {
                return layer is ITileLayer && parameters.TryGetValue(layer.Guid, out var value) ? value : null;
            }
        }

        public T GetOrCreateParameters(ITileLayer tileLayer)
        {
            if (tileLayer == null)
            {
                return null;
            }

            var value = GetParameters(tileLayer);
            if (value == null)
            {
                value = new T();
                SetParameters(tileLayer, value);
            }

            return value;
        }

        public void SetParameters(ITileLayer tileLayer, T value)
        {
            lock (parameters)
            {
                if (parameters.TryGetValue(tileLayer.Guid, out var old) && old is INotifyPropertyChanged oldNotifier)
                {
                    oldNotifier.PropertyChanged -= OnParametersChanged;
                }

                parameters[tileLayer.Guid] = value;
                if (value is INotifyPropertyChanged notifier)
                {
                    notifier.PropertyChanged += OnParametersChanged;
                }
            }
        }

        private void OnParametersChanged(object sender, PropertyChangedEventArgs e) => ParametersChanged?.Invoke(sender, e);
    }
}
