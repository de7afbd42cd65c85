using System;
using System.Runtime.Serialization;

namespace SignalStudio.PATest.Engine
{
	/// <summary>
	/// Thrown when the application files deployed on an instrument are older than this application needs.
	/// </summary>
	[Serializable]
	public class InvalidVersionException : Exception
	{
		public InvalidVersionException(string message) : base(message)
		{
		}

		/// <summary>
		/// Lets the exception be rebuilt from serialized data, as a [Serializable] exception type
		/// requires.
		/// </summary>
		protected InvalidVersionException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
