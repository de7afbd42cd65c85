using System;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
	/// <summary>
	/// Provides a LUT predistorter.
	/// </summary>
	public class LutPredistorter : Predistorter
	{
		/// <summary>
		/// Gets or sets a lookup table.
		/// </summary>
		public IQLookUpTableModel Table { get; set; }
		
		/// <summary>
		/// Gets or sets PA input power.
		/// </summary>
		public double PAInputPower { get; set; }
		
		/// <summary>
		/// Gets LUT type.
		/// </summary>
		public LutTypeEnum LutType { get; private set; }
		
		/// <summary>
		/// Gets LUT apply mode.
		/// </summary>
		public LutApplyModeEnum LutApplyMode { get; private set; }
		
		/// <summary>
		/// Initializes an instance of the LutPredistorter class using the specified parameters.
		/// </summary>
		/// <param name="provider">The service provider.</param>
		/// <param name="lutType">The LUT type.</param>
		/// <param name="lutApplyMode">The LUT apply mode.</param>
		/// <param name="table">The lookup table model to use.</param>
		/// <param name="paInputPower">The PA input power in dBm.</param>
		public LutPredistorter(IServiceProvider provider,
		                       LutTypeEnum lutType,
		                       LutApplyModeEnum lutApplyMode,
		                       IQLookUpTableModel table,
		                       double paInputPower) : base(provider)
		{
			// LutType and LutApplyMode have private setters, so they stay fixed after
			// construction; Table and PAInputPower are writable and can be swapped later.
			LutType = lutType;
			LutApplyMode = lutApplyMode;
			Table = table;
			// PAInputPower is taken in dBm, as the constructor parameter states.
			PAInputPower = paInputPower;
		}
	}
}
