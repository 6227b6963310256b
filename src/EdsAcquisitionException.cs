using Maps.LoggingService;
using System;

namespace Maps.Plugin.ChemiSem.Manager
{
	/// <summary>
	/// Error raized during EDS acquisition
	/// </summary>                                   
	public class EdsAcquisitionException : Exception
	{
		/// <summary>
		/// Every message starts with this prefix, so callers see "Error during EDS acquisition: "
		/// followed by the given text.
		/// </summary>
		private const string defaultMessage = "Error during EDS acquisition: ";

		/// <summary>
		/// Initializes a new instance of the <see cref="EdsAcquisitionException"/> class;
		/// </summary>
		/// <param name="message">An error message</param>
		public EdsAcquisitionException(string message) : base(defaultMessage + message)
		{
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="EdsAcquisitionException"/> class;
		/// </summary>
		/// <param name="innerException"><see cref="Exception"/> raized during EDS acquisition </param>
		public EdsAcquisitionException(Exception innerException) : base(defaultMessage + innerException.Message, innerException)
		{
		}
	}
}
