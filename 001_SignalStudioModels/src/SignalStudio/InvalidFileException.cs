/*
 * A serializable exception with a message and an optional inner exception; the protected
 * constructor restores it during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace SignalStudio
{
	[Serializable]
	public class InvalidFileException : Exception
	{
		public InvalidFileException(string message)
			: base(message)
		{
		}

		public InvalidFileException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected InvalidFileException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
