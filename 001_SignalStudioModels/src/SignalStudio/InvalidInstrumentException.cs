/*
 * Exception for an instrument judged invalid. It defaults to "Invalid instrument." and offers the
 * standard message, inner-exception and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace SignalStudio
{
	[Serializable]
	public class InvalidInstrumentException : Exception
	{
		public InvalidInstrumentException() : base("Invalid instrument.")
		{
		}

		public InvalidInstrumentException(string message) : base(message)
		{
		}

		public InvalidInstrumentException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected InvalidInstrumentException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
