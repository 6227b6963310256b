/*
 * Exception for EDS processing errors; its message always starts with a fixed prefix, optionally
 * wrapping the cause.
 */
using System;

namespace Maps.Plugin.ChemiSem.Manager
{
	public class EdsProcessingException : Exception
    {
		private const string defaultMessage = "Error during EDS acquisition: ";

		public EdsProcessingException(string message)
            : base(defaultMessage + message)
        {
        }

        /// <summary>
        /// The inner exception must not be null, because its Message is read while the text is
        /// built.
        /// </summary>
        public EdsProcessingException(Exception innerException)
            : base(
                defaultMessage + innerException.Message,
                innerException)
        {
        }
    }
}
