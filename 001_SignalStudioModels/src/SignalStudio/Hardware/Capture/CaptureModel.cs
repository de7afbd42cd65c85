/*
 * Describes capture hardware in abstract terms. It holds the acquisition parameters and keeps
 * selection exclusive within its CaptureManager. It also runs an IQ capture: it builds a
 * connection, connects if needed, runs the Ranger engine, then runs a WaveformCapture that a
 * subclass creates and returns that capture's complex samples. Subclasses supply the capture
 * object and may override any parameter property.
 */
using System.Numerics;
using SignalStudio;
using SignalStudio.Models;
using SignalStudio.Visa;

namespace SignalStudio.Hardware.Capture
{
    public abstract class CaptureModel : HardwareModel
    {
        public virtual double Frequency { get; set; }

        public virtual long CaptureLength { get; set; }

        public virtual double SampleRate { get; set; }

        public virtual SATriggerSource TriggerSource { get; set; }

        public virtual double TriggerDelay { get; set; }

        public virtual int RefPower { get; set; }

        public virtual AutoManual RefPowerMode { get; set; }

        public virtual string Address { get; set; }

        public virtual bool MirrorSpectrumEnabled { get; set; }

        public override void Couple(Setting currentSetting)
        {
            CaptureManager captureManager = this.Ancestor<CaptureManager>();
            // Acts only when the changed setting is this model's own Selected flag and that flag
            // is now true; every sibling in the manager is then cleared, so selecting one capture
            // model deselects the rest.
            if (captureManager != null && currentSetting == SelectedSetting && Selected)
            {
                foreach (CaptureModel item in captureManager.Items)
                {
                    if (item != this)
                    {
                        item.Selected = false;
                    }
                }
            }
        }

        public virtual Complex[] Capture()
        {
            using (Connection connection = Build())
            {
                if (!IsConnected)
                {
                    Connect(connection);
                }

                // Ranging runs first on the same connection, before the capture object exists, so
                // the capture below reads the instrument after ranging has finished.
                this.GetEngine<Ranger>().Run(connection);
                WaveformCapture capture = CreateIQCapture();
                // RefPower can be defined by the user.
                capture.RangeWithRefPower = false;
                capture.Run(connection);
                Complex[] result = capture.Output;
                
                return result;
            }
        }

        public abstract WaveformCapture CreateIQCapture();

        public virtual void RunAcp(Acp acp)
        {
            return;
        }
    }
}
