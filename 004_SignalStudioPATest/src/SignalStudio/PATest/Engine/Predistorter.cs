using System;

namespace SignalStudio.PATest.Engine
{
	/// <summary>
	/// Provides a predistorter.
	/// </summary>
	public class Predistorter : EngineBase
	{
		/// <summary>
		/// Gets an empty predistorter that passes its input through unchanged.
		/// </summary>
		public static Predistorter Empty = new EmptyPredistorter();

		/// <summary>
		/// Backs the static Empty field, so one instance is shared by every caller and its Input
		/// and Output are shared too.
		/// </summary>
		private class EmptyPredistorter : Predistorter
		{
			/// <summary>
			/// A null provider is passed because Run here uses no service from it.
			/// </summary>
			public EmptyPredistorter()
				: base(null)
			{ }

			/// <summary>
			/// Runs the engine to generate predistorted waveform.
			/// </summary>
			/// <param name="connection">A pa connection.</param>
			public override void Run(Connection connection = null)
			{
				// No predistortion is applied; set Input before calling Run.
				Output = Input;
			}
		}

		/// <summary>
		/// Gets or sets the input of the engine.
		/// </summary>
		public SmallWaveform64 Input { get; set; }

		/// <summary>
		/// Gets or sets the output of the engine.
		/// </summary>
		public SmallWaveform64 Output { get; set; }

		/// <summary>
		/// Initializes an instance of the Predistorter class using the specified service provider.
		/// </summary>
		/// <param name="provider">The service provider.</param>
		public Predistorter(IServiceProvider provider) : base(provider) { }

		/// <summary>
		/// Runs the engine to generate predistorted waveform.
		/// </summary>
		/// <param name="connection">The PA connection.</param>
		public override void Run(Connection connection = null)
		{ }
	}
}
