/*
 * Exception raised when an instrument connection times out or fails. The parameterless constructor
 * supplies that default message, and the protected constructor rebuilds instances during
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace SignalStudio
{
	[Serializable]
	public class InstrumentConnectionException : Exception
	{
		public InstrumentConnectionException()
			: base("Timeout or failed to connect the instrument.")
		{
		}

		public InstrumentConnectionException(string message)
			: base(message)
		{
		}

		public InstrumentConnectionException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected InstrumentConnectionException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
