/*
 * A named spectrum serialized as a data contract with reference tracking. The name comes from the
 * constructor and is read-only outside the class.
 */
using System.Runtime.Serialization;
using ChemiSemSal.Services;

namespace Maps.Plugin.ChemiSem.Manager
{
    [DataContract(IsReference = true)]
    public class ChemiSemSpectrum
    {
        [DataMember]
        private string name;

        public ChemiSemSpectrum(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get
            {
                return name;
            }
            private set
            {
                name = value;
            }
        }
    }
}
