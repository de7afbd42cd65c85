using System;
using System.Runtime.Serialization;

namespace SignalStudio
{
	/// <summary>
	/// Thrown when the licenses installed on an instrument do not enable a feature.
	/// </summary>
	[Serializable]
	public class InvalidLicenseException : Exception
	{
		public InvalidLicenseException(string message) : base(message)
		{
		}

		/// <summary>
		/// Serialization constructor, so the exception can be rebuilt on the far side of a remoting
		/// boundary.
		/// </summary>
		protected InvalidLicenseException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
