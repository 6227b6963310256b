/*
 * Base class that keeps property values in one serialized dictionary keyed by property name and
 * raises change notifications. Derived properties call Get and Set, which use the caller's member
 * name as the key; a key never set reads as the default of T. Data-contract deserialization skips
 * field initializers, so after it Initialize recreates the dictionary if it came back null, and
 * derived classes can override Initialize. FlushParametersLog renders the dictionary as indented
 * text, recursing into nested instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using Maps.Plugins.Data.Job;

namespace Maps.Plugin.ChemiSem.Manager
{
	[DataContract(IsReference =true)]
    public abstract class SerializablePropertiesBase : INotifyPropertyChanged
    {
        [DataMember]
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// Returns object, not T: a stored value comes back as it is, and a missing value-type key
        /// yields a boxed default such as 0 or false.
        /// </summary>
        protected object Get<T>([CallerMemberName] string propertyName = null)
        {
            if (properties.TryGetValue(propertyName, out object value))
            {
                return value;
            }

            Type type = typeof(T);

            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }

            return null;
        }

        protected bool Set<T>(T newValue, [CallerMemberName] string propertyName = null)
        {
            // The dynamic cast turns the boxed result back into T at runtime. Only a differing
            // value is stored and announced, so setting an unset key to its default returns false
            // and stores nothing.
            if (!EqualityComparer<T>.Default.Equals(newValue, (T)(dynamic)Get<T>(propertyName)))
            {
                properties[propertyName] = newValue;
                OnPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            this.Initialize();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each entry is one line, leading plus a tab plus the key. For example, a value 3 gives
        /// "\tCount: 3", a list of 1 and 2 gives "\tItems: 1; 2;", and null gives " -". A nested
        /// instance prints its entries on the following lines with one more tab.
        /// </summary>
        protected string FlushParametersLog(string leading = "")
        {
            StringBuilder sb = new StringBuilder();

            foreach (KeyValuePair<string, object> kvp in this.properties)
            {
                sb.Append(leading + "\t" + kvp.Key + ":");

                switch (kvp.Value)
                {
                    case SerializablePropertiesBase innerSerializablePropertiesBase:
                    {
                        sb.AppendLine();
                        sb.Append(innerSerializablePropertiesBase.FlushParametersLog(leading + "\t"));
                        break;
                    }

                    // Strings also implement IEnumerable; they print whole, as the default does.
                    case IEnumerable enumerable when !(kvp.Value is string):
                    {
                        foreach (object item in enumerable)
                        {
                            sb.Append(string.Format(" {0};", item));
                        }

                        break;
                    }

                    default:
                    {
                        sb.Append(string.Format(" {0}", kvp.Value ?? "-"));
                        break;
                    }
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Overrides should call this base version so the dictionary is never null.
        /// </summary>
        protected virtual void Initialize()
        {
            if (this.properties == null)
            {
                this.properties = new Dictionary<string, object>();
            }
        }
    }
}
