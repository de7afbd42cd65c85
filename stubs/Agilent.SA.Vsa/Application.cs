// Stand-in for Agilent.SA.Vsa.Application of the Keysight 89600 VSA .NET API: one running VSA with its measurements,
// its display (traces) and its hardware configurations. It starts as the VSA does: one vector measurement on the
// simulated hardware, shown in two traces (Spectrum1, Main Time1). It has no window here; IsVisible is kept.
using System;

namespace Agilent.SA.Vsa
{
    public class Application : IDisposable
    {
        internal Application()
        {
            Hardware = new Hardware();
            Measurements = new MeasurementCollection(this);
            Display = new Display(this);
            IsVisible = true;
        }

        public MeasurementCollection Measurements { get; private set; }

        public Display Display { get; private set; }

        public Hardware Hardware { get; private set; }

        public bool IsVisible { get; set; }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Closes the VSA: its hardware connections are closed and it is no longer among the running instances.
        /// </summary>
        public void Quit()
        {
            if (IsDisposed)
            {
                return;
            }

            foreach (var configuration in Hardware.Configurations)
            {
                configuration.Disconnect();
            }

            IsDisposed = true;
            ApplicationFactory.Remove(this);
        }

        public void Dispose()
        {
            Quit();
        }
    }
}
