/*
 * Prepares PA tests that run on the instruments in real time. Initialize validates the
 * configuration and checks each signal generator in use: it must be connected, pass the IsMxgB
 * model check, and meet the licence, firmware and harness requirements in CanDeploy. Only then
 * does it hand over to the base engine. Deploy reuses CanDeploy in non-throwing mode to pick which
 * generators need the PATest application, transfers files to those, optionally restarts them and
 * waits for a reply, then disconnects the playback, envelope and capture models. CanDeploy stores
 * the installed application version in the resource's Data, which TransferApplicationFiles later
 * reads.
 */
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Models;
using SignalStudio.Visa;
using System;
using System.Linq;
using System.Threading;

namespace SignalStudio.PATest.Engine
{
    public class RealtimeEngine : PATestEngine
    {
        /// <summary>
        /// This licence expression is passed to CheckInstalledLicensesReadyorNot for both the RF
        /// and the envelope generator, since MainLicenseText returns this same value.
        /// </summary>
        public static string realTimeLicense = "N7614EMBC|N7614EMBC-TRL|(N7614B-3??&&N7614EMIC)|N7614B-TRL|(N7614B-3??&-G??)";
        public RealtimeEngine(PATestApplication app)
            : base(app)
        {
        }

        public override void Initialize()
        {
            // File mode is rejected first, so no instrument is queried in that case.
            if (this.App.ConfigurationModel.Mode == Mode.File)
            {
                throw new System.InvalidOperationException();
            }
            if (string.IsNullOrEmpty(this.App.SignalGeneratorModel.Address))
            {
                throw new System.InvalidOperationException("The instrument address is empty.");
            }
            if (this.App.WaveformModel.BurstShapeMask)
            {
                throw new System.InvalidOperationException("Burst shape mask is not supported in real-time mode.");
            }
            if (this.App.EnvelopeTrackingModel.Enabled)
            {
                if (!this.App.EnvelopePlaybackManager.CurrentModel.CanSupportRealtime())
                {
                    throw new System.InvalidOperationException("The instrument cannot support real-time envelope traking.");
                }
                if (!this.App.PlaybackManager.CurrentModel.CanSupportEnvelopeTracking())
                {
                    throw new System.InvalidOperationException("MXG-B should be used as the RF signal generator.");
                }
            }
            if (this.App.DigitalPredistortionModel.Enabled && this.App.DigitalPredistortionModel.DpdMode == DpdModeEnum.AmAmAmPmToDPD && this.App.DigitalPredistortionModel.PAModelType != DpdPAModelEnum.Lut)
            {
                throw new System.InvalidOperationException("Only LUT is supported in real-time mode.");
            }
            // The envelope generator is checked before the RF generator. base.Initialize runs only
            // after every check has passed without throwing.
            if (this.App.EnvelopeTrackingModel.Enabled)
            {
                this.CheckRealtimeApplication(this.App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Driver.HardwareResource, RealtimeEngine.realTimeLicense);
            }
            this.CheckRealtimeApplication(this.App.SignalGeneratorModel.Driver.HardwareResource, this.MainLicenseText());
            base.Initialize();
        }

        protected override WaveformGenerator CreateWaveformGenerator(PATestApplication app)
        {
            WaveformGenerator waveformGenerator;
            if (app.EnvelopeTrackingModel.Enabled)
            {
                waveformGenerator = new RealtimeETWaveformGenerator(app);
            }
            else
            {
                waveformGenerator = new RealtimeWaveformGenerator(app);
            }
            app.Get<Storage>()["Waveform Generator"] = waveformGenerator;
            return waveformGenerator;
        }

        /// <summary>
        /// Throws if the resource is disconnected or fails the model check, then runs CheckAll.
        /// Opens a SignalGenerator just for the CanDeploy call and disposes it afterwards. Because
        /// CanDeploy runs in throwing mode here, an application that needs deploying raises an
        /// exception. Initialize therefore proceeds only when the installed version already matches
        /// and deployment is not forced.
        /// </summary>
        private void CheckRealtimeApplication(HardwareResource resource, string licenseText)
        {
            if (!resource.Connected)
            {
                throw new InstrumentConnectionException();
            }
            if (!ModelNumberInfo.IsMxgB(resource.ModelNumber))
            {
                throw new InvalidInstrumentException("N5182B/N5172B should be used.");
            }
            resource.CheckAll("660", true);
            using (SignalGenerator signalGenerator = new SignalGenerator(resource))
            {
                this.CanDeploy(signalGenerator, licenseText, true);
            }
        }

        private bool CanDeploy(SignalGenerator sg, string licenseText, bool canThrowException = true)
        {
            if (!ModelNumberInfo.IsMxgB(sg.HardwareResource.ModelNumber))
            {
                return false;
            }
            // This first firmware comparison throws even when canThrowException is false.
            if (StaticMethods.CompareVersion(sg.HardwareResource.FirmwareRevision, "B.1.66", true) < 0)
            {
                throw new System.InvalidOperationException(string.Concat(new string[]
                {
                    "FirmwareRevision of ",
                    sg.Address,
                    " is: ",
                    sg.HardwareResource.FirmwareRevision,
                    ",need to upgraded to B.1.66 or newer"
                }));
            }
            if (!string.IsNullOrEmpty(licenseText))
            {
                sg.CheckInstalledLicensesReadyorNot(licenseText);
            }
            if (!LoadHarness(sg))
            {
                if (canThrowException)
                {
                    throw new System.InvalidOperationException("Failed to load real-time application.");
                }
                return false;
            }
            // The application version is queried only when IsAppAvailable reports the application.
            // Otherwise the stored version is an empty string, which TransferApplicationFiles
            // treats as nothing to remove.
            bool flag = sg.IsAppAvailable("PATest");
            string text = sg.Query("RAD:HOST:VERSion?").Trim(new char[]
            {
                '"'
            });
            string text2 = flag ? sg.Query(string.Format("RAD:{0}:VERSion?", "PATest")).Trim(new char[]
            {
                '"'
            }) : string.Empty;
            sg.HardwareResource.Data["InstrumentApplicationVersion"] = text2;
            if (this.App.ConfigurationModel.AlwaysDeploy || !flag || !(text2 == "2.0.1.0"))
            {
                if (StaticMethods.CompareVersion(sg.HardwareResource.FirmwareRevision, "B.01.66", false) < 0)
                {
                    if (canThrowException)
                    {
                        throw new System.InvalidOperationException(string.Format("The instrument firmware revision should be {0} or above.", "B.01.66"));
                    }
                    return false;
                }
                else
                {
                    if (text != "1.7.0.0")
                    {
                        if (canThrowException)
                        {
                            throw new System.InvalidOperationException("The instrument firmware is incompatible with the PC software.");
                        }
                        return false;
                    }
                    else
                    {
                        if (canThrowException)
                        {
                            throw new InvalidVersionException("The real-time application need update.");
                        }
                        return true;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        private static bool LoadHarness(SignalGenerator sg)
        {
            // If the connect query does not return "1", sends the connect command, waits on *OPC?
            // with a 180000 timeout argument, and queries again. True means the harness reports
            // connected after at most one attempt.
            bool flag = sg.Query(":DIAGnostic:APPS:CONNect?") == "1";
            if (!flag)
            {
                sg.Send(":DIAGnostic:APPS:CONNect");
                sg.Query("*OPC?", 180000);
                flag = (sg.Query(":DIAGnostic:APPS:CONNect?") == "1");
            }
            return flag;
        }

        /// <summary>
        /// Does nothing when the RF generator is disconnected. A generator gets files only when
        /// CanDeploy returns true in non-throwing mode, and the envelope generator is considered
        /// only with envelope tracking enabled and its model connected. Both SignalGenerator
        /// objects are closed in the finally block. The three Disconnect calls run only when no
        /// exception escaped.
        /// </summary>
        public void Deploy(System.Func<bool> cancelFunc)
        {
            if (!this.App.SignalGeneratorModel.IsConnected)
            {
                return;
            }
            SignalGenerator signalGenerator = new SignalGenerator(this.App.SignalGeneratorModel.CurrentResource);
            SignalGenerator signalGenerator2 = null;
            try
            {
                bool flag = false;
                if (this.CanDeploy(signalGenerator, this.MainLicenseText(), false))
                {
                    this.App.Log.WriteLine(string.Format("Deploy files to the RF signal generator {0}.", signalGenerator.Address));
                    this.TransferApplicationFiles(signalGenerator);
                    flag = true;
                }
                bool flag2 = false;
                if (this.App.EnvelopeTrackingModel.Enabled && this.App.EnvelopePlaybackManager.CurrentModel.IsConnected)
                {
                    signalGenerator2 = new SignalGenerator(this.App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.CurrentResource);
                    if (this.CanDeploy(signalGenerator2, RealtimeEngine.realTimeLicense, false))
                    {
                        this.App.Log.WriteLine(string.Format("Deploy files to the envelope signal generator {0}.", signalGenerator2.Address));
                        this.TransferApplicationFiles(signalGenerator2);
                        flag2 = true;
                    }
                }
                if (this.App.ConfigurationModel.RestartAfterDeploymentEnabled)
                {
                    // After a 500 ms pause, only generators that received files are restarted. The
                    // loop then sleeps up to 25 seconds in one-second steps, stopping early when
                    // cancelFunc returns true. Each restarted generator is polled after that.
                    Thread.Sleep(500);
                    if (flag)
                    {
                        signalGenerator.Send(":SERV:RESTart");
                    }
                    if (flag2)
                    {
                        signalGenerator2.Send(":SERV:RESTart");
                    }
                    this.App.Log.WriteLine("Wait for instrument restart.");
                    int i = 0;
                    while (i < 25)
                    {
                        if (cancelFunc())
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                        i++;
                    }
                    if (flag)
                    {
                        RealtimeEngine.Wait(signalGenerator, cancelFunc);
                    }
                    if (flag2)
                    {
                        RealtimeEngine.Wait(signalGenerator2, cancelFunc);
                    }
                }
            }
            finally
            {
                signalGenerator.Close();
                if (signalGenerator2 != null)
                {
                    signalGenerator2.Close();
                }
            }
            this.App.PlaybackManager.CurrentModel.Disconnect(null);
            this.App.EnvelopePlaybackManager.CurrentModel.Disconnect(null);
            this.App.CaptureManager.CurrentModel.Disconnect(null);
        }

        /// <summary>
        /// Polls QueryOpc up to 30 times with arguments 5000 and -1, stopping on success or
        /// cancellation. Sleeps 2000 ms between tries only for LAN sessions. CanThrowException and
        /// AutoClose are changed only while polling and are restored in the finally block even if a
        /// query throws.
        /// </summary>
        private static void Wait(SignalGenerator sg, System.Func<bool> cancelFunc)
        {
            if (cancelFunc())
            {
                return;
            }
            try
            {
                sg.CanThrowException = false;
                sg.AutoClose = true;
                for (int i = 0; i < 30; i++)
                {
                    if (sg.QueryOpc(5000, -1) || cancelFunc())
                    {
                        break;
                    }
                    if (sg.CurrentSession() is LanIOSession)
                    {
                        Thread.Sleep(2000);
                    }
                }
            }
            finally
            {
                sg.AutoClose = false;
                sg.CanThrowException = true;
            }
        }

        private void TransferApplicationFiles(SignalGenerator sg)
        {
            // Reads the version CanDeploy stored for this resource, so CanDeploy must have run on
            // the same resource first. A null or empty value skips the removal message.
            string text = sg.HardwareResource.Data["InstrumentApplicationVersion"] as string;
            if (!string.IsNullOrEmpty(text))
            {
                this.App.Log.WriteLine(string.Format("Real-time PA Test application {0} will be removed.", text));
            }
            this.App.Log.WriteLine(string.Format("Update real-time PA Test application {0} to the instrument.", "2.0.1.0"));
            ApplicationDownloader applicationDownloader = new ApplicationDownloader();
            applicationDownloader.CanDownloadApplicationFiles(this.App, sg);
            applicationDownloader.DownloadApplicationFiles(this.App, sg);
        }

        private string MainLicenseText()
        {
            return RealtimeEngine.realTimeLicense;
        }
    }
}
