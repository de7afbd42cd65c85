namespace SignalStudio.PATest.Models
{
	/// <summary>
	/// Time entry of the numeric controls.
	/// </summary>
	public static class TimeNumericControl
	{
		/// <summary>
		/// Decimal places of a time in seconds.
		/// </summary>
		public enum StandardTimeEditPrecisions
		{
			/// <summary>
			/// Six decimal places of a second resolve one microsecond.
			/// </summary>
			MICROSECONDS = 6
		}
	}
}
