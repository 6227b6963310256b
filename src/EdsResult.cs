/*
 * Gathers EDS maps in a list that starts empty; AddEdsMap appends in call order and keeps
 * duplicates as given.
 */
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.LoggingService;
using System.Collections.Generic;

namespace Maps.Plugin.ChemiSem.Manager
{
    public sealed class EdsResult : IEdsResult
    {
        public IList<IEdsMap> EdsMaps { get; private set; }

		public EdsResult()
		{
			this.EdsMaps = new List<IEdsMap>();
		}

        public void AddEdsMap(IEdsMap edsMap)
		{
			this.EdsMaps.Add(edsMap);
		}
	}
}
