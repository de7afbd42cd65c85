/*
 * Root model that collects every exported ApplicationBase, passes setting changes on to them and
 * raises value-changed events. It also saves and recalls all applications as one JSON settings
 * file. Saving serializes the whole manager, lets each application edit its own entry through
 * OnSave and writes the text. Recalling reads the file, lets each application edit its entry
 * through OnRecall, deserializes into a separate manager and copies each entry into the live
 * application of the same type. It also holds the IsBusy and IsGuiBusy flags that applications and
 * editors set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SignalStudio
{
    /// <summary>
    /// Exported for MEF composition; the importing constructor receives all ApplicationBase
    /// exports.
    /// </summary>
    [Export(typeof(ApplicationManager))]
    public class ApplicationManager : ModelBase
    {
        public event EventHandler<ValueChangedEventArgs> ValueChanged;
        /// <summary>
        /// Unlike ValueChanged, handlers of this event are queued through BeginInvoke on the Invoke
        /// service rather than run inside Couple.
        /// </summary>
        public event EventHandler<ValueChangedEventArgs> ValueChangedGuiAsync;
   
        public ModelCollection<ApplicationBase> Applications
        {
            get { return this.ApplicationsSetting.Value; }
            set { this.ApplicationsSetting.Value = value; }
        }

        [JsonIgnore]
        public ApplicationBase SelectedApplication
        {
            // First application whose Selected is true, or null when none is.
            get { var app = this.Applications.FirstOrDefault(x => x.Selected); return app; }
        }

        [JsonIgnore]
        public SharedMemoryModel SharedMemoryModel
        {
            get { return this.SharedMemoryModelSetting.Value; }
            set { this.SharedMemoryModelSetting.Value = value; }
        }

        public Setting<ModelCollection<ApplicationBase>> ApplicationsSetting =
            new Setting<ModelCollection<ApplicationBase>>("Applications").Init(new ModelCollection<ApplicationBase>() { CopyExistItemsEnabled = true });
        private Setting<SharedMemoryModel> SharedMemoryModelSetting = new Setting<SharedMemoryModel>("SharedMemoryModel").Init(new SharedMemoryModel());
        private bool isGuiBusy;

        public ApplicationManager()
        {
        }

        [ImportingConstructor]
        public ApplicationManager([ImportMany] IEnumerable<ApplicationBase> applications)
        {
            // The interceptor is rooted at this manager and is handed to ActivateSettings below.
            var interceptor = new Interceptor{ RootModel = this};

            foreach (var app in applications)
            {
                this.Applications.Add(app);
            }

            // Settings are activated only after all imported applications are in the collection.
            this.ActivateSettings(interceptor, null);

            // These are the manager's own services; each application's own Log is found first by
            // that application's GetService.
            this.AddService(typeof(Storage), new Storage());
            this.AddService(typeof(Log), new Log());

            this.SharedMemoryModel.Open(); // do initial checking
        }

        public T Child<T>() where T : ApplicationBase
        {
            // First loaded application of type T, or null when none is.
            var app = this.Applications.OfType<T>().FirstOrDefault();
            return app;
        }

        public override void Couple(Setting currentSetting)
        {
            // select this app by default

            if (this.Applications.Count == 1)
            {
                // This check runs on every setting change, so a lone application is selected again
                // whenever any setting changes. With two or more applications nothing is chosen
                // here.
                this.Applications[0].Selected = true;
            }

            // Only settings marked for coupling are passed on to the application collection.
            if (currentSetting.Coupling)
            {
                this.Applications.Couple(currentSetting);
            }

            // execute ActionList

            if (currentSetting.ActionList != null)
            {
                // Each action receives the changed setting, in list order, before the change
                // events are raised.
                foreach (var action in currentSetting.ActionList)
                {
                    action.Invoke(currentSetting);
                }
            }

            this.OnValueChanged(currentSetting);
        }

        private void OnValueChanged(Setting setting)
        {
            // ValueChanged handlers run synchronously, inside Couple.
            if (this.ValueChanged != null)
            {
                this.ValueChanged(this, new ValueChangedEventArgs(setting));
            }

            if (this.ValueChangedGuiAsync != null)
            {
                Action action = () =>
                {
                    // The lambda captures the setting, so the queued handler gets the same Setting
                    // object that changed.
                    this.ValueChangedGuiAsync(this, new ValueChangedEventArgs(setting));
                };

                this.Get<Invoke>().BeginInvoke(action);
            }
        }

        [JsonIgnore]
        public bool IsGuiBusy
        {
            get { return this.isGuiBusy; }
            set
            {
                // PropertyChanged is raised only on a real change; writing the same value again
                // raises nothing.
                if (value == this.isGuiBusy)
                    return;

                this.isGuiBusy = value;
                this.OnPropertyChanged("IsGuiBusy");
            }
        }

        private bool isBusy;
        [JsonIgnore]
        public bool IsBusy
        {
            get { return this.isBusy; }
            set
            {
                // Same rule as IsGuiBusy: only a real change is announced.
                if (this.isBusy == value)
                    return;

                this.isBusy = value;
                this.OnPropertyChanged("IsBusy");
            }
        }

        public string Serialize()
        {
            var text = this.JsonSerialize();
            return text;
        }

        public void Deserialize(string text)
        {
            // Text of 100 characters or fewer is ignored. So is text whose first 100 characters do
            // not contain "ApplicationManager" at a position above 0, which also rejects text that
            // starts with that word.
            if (text.Length > 100 && text.Substring(0, 100).IndexOf("ApplicationManager") > 0)
            {
                // Deserializes into a separate manager object rather than into this one.
                var appMgr = this.JsonDeserialize(text, false);
                if (appMgr != null)
                {
                    // All copies run inside one recall transaction, which ends when the using
                    // block disposes it.
                    using (var transaction = this.BeginRecall())
                    {
                        foreach (var app in this.Applications)
                        {
                            // Pairs entries by exact runtime type. File entries with no live
                            // counterpart are dropped, and live applications with no entry keep
                            // their current values.
                            var orgApp = appMgr.Applications.FirstOrDefault(x => x != null && x.GetType() == app.GetType());
                            if (orgApp != null)
                            {
                                app.CopyFrom(orgApp);
                            }
                        }
                    }
                }
            }
        }

        public void Save(string fileName)
        {
            try
            {
                // save
                var text = this.Serialize();

                // Parsed into a JObject so entries can be edited before the text is written.
                var json = JObject.Parse(text);

                // The array of serialized application entries under Applications.
                var everTonePowerAmp = json.SelectToken("Applications.$values");
                JToken earThreasholdItem = null;
                foreach (var amp in everTonePowerAmp)
                {
                    var typeName = amp["$type"].ToString();

                    // handle ApplicationBase specific processing
                    // call IModel.OnSave

                    var app = this.Applications.FirstOrDefault(x => typeName.StartsWith(x.GetType().FullName, StringComparison.Ordinal));
                    // An entry matches when its $type text begins with the application's full type
                    // name; "SignalStudio.X.YApplication, Asm" matches type
                    // SignalStudio.X.YApplication.
                    if (app != null)
                    {
                        app.OnSave(amp);
                    }

                    // If several entries match this name, only the last one is remembered.
                    if (typeName.StartsWith("SignalStudio.MultiBandPATest.Models.MultiBandPATestApplication", StringComparison.Ordinal))
                    {
                        earThreasholdItem = amp;
                    }
                }

                // That entry is left out of the file only when the selected application's type is
                // named PATestApplication.
                if (this.SelectedApplication != null && this.SelectedApplication.GetType().Name == "PATestApplication" && earThreasholdItem != null)
                {
                    earThreasholdItem.Remove();
                }

                // The edited JSON is written, not the serializer's original output.
                text = json.ToString();

                Tools.WriteAllText(fileName, text);
            }
            catch (Exception ex)
            {
                // Any failure in serializing, editing or writing surfaces as InvalidFileException,
                // with the original as the inner exception.
                throw new InvalidFileException("Failed to save the settings file.", ex);
            }
        }

        public void Recall(string fileName)
        {
            try
            {
                var text = Tools.ReadAllText(fileName);
                var json = JsonConvert.DeserializeObject<JObject>(text);

                // process legacy file

                var ampSettings = json.SelectToken("Applications.$values");
                // A file without Applications.$values makes this loop fail, and the failure is
                // reported as an invalid settings file.
                foreach (var amp in ampSettings)
                {
                    var typeName = amp["$type"].ToString();

                    // handle ApplicationBase specific processing
                    // call IModel.OnRecall

                    var app = this.Applications.FirstOrDefault(x => typeName.StartsWith(x.GetType().FullName, StringComparison.Ordinal));
                    if (app != null)
                    {
                        // Runs before deserialization, so edits an application makes to its entry
                        // are what the copy step applies.
                        app.OnRecall(amp);
                    }
                }

                // deserialize

                text = json.ToString();

                // Goes through Deserialize, so text that fails its length and "ApplicationManager"
                // check is quietly not applied.
                this.Deserialize(text);
            }
            catch (Exception ex)
            {
                // The wrapped error goes to the selected application's log, if one is selected,
                // and is then thrown to the caller.
                var message = new InvalidFileException("Invalid settings file.", ex);

                if (this.SelectedApplication != null)
                {
                    this.SelectedApplication.Log.Error(message);
                }

                throw message;
            }
        }

        private static string Q(string s)
        {
            // Wraps s in double quotes: abc becomes "abc".
            return string.Format("\"{0}\"", s);
        }

        public override void Close()
        {
            // Closes each application in collection order; the manager does no other cleanup here.
            foreach (var app in this.Applications)
            {
                app.Close();
            }
        }
    }
}
