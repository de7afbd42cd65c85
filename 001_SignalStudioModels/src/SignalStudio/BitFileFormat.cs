namespace SignalStudio
{
	/// <summary>
	/// Format of a bit file that is downloaded to the signal generator (:MEM:DATA:BIT).
	/// </summary>
	public enum BitFileFormat
	{
		/// <summary>Text file of '0' and '1' characters, one bit per character.</summary>
		TxtBit,
		/// <summary>Binary file of packed bits, eight bits per byte.</summary>
		RawBit,
		/// <summary>Instrument .BIT file: a 10 byte header ('X', a byte, the bit count as 8 big-endian bytes) and the packed bits.</summary>
		InstrumentBit
	}
}
