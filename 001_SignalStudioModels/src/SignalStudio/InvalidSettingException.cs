/*
 * Exception for invalid software settings. It defaults to "Software has invalid settings." and
 * offers the standard message, inner-exception and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace SignalStudio
{
	[Serializable]
	public class InvalidSettingException : Exception
	{
		public InvalidSettingException() : base("Software has invalid settings.")
		{
		}

		public InvalidSettingException(string message) : base(message)
		{
		}

		public InvalidSettingException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected InvalidSettingException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
