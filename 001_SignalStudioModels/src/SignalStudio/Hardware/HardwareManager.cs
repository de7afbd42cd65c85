/*
 * Holds a collection of hardware models and keeps one of them selected. When settings are
 * activated, it links each instrument detail setting to the connected driver. The generic manager
 * fills its Items setting from the injected models. Couple and Select keep the selection flag
 * consistent. ActivateSettings registers one callback per leaf instrument setting, and
 * DeactivateSettings clears those callbacks again. Each callback writes the new value to a clone
 * of the driver, reads it back, and corrects the setting if the instrument did not accept it. All
 * callbacks share one lock, so these writes run one at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace SignalStudio.Hardware
{
    [ObfuscationAttribute(Exclude = true)]
    public abstract class HardwareManager : ModelBase
    {
        public abstract void Select(string name);

        public abstract IEnumerable<HardwareModel> GetItems();
    }

    public class HardwareManager<T> : HardwareManager where T : HardwareModel
    {
        public Setting<ModelCollection<T>> ItemsSetting;
        /// <summary>
        /// Shared by every callback that RegisterInstrumentActions registers, so at most one driver
        /// write from this manager runs at a time.
        /// </summary>
        private object syncObject;
        public ModelCollection<T> Items { get => ItemsSetting.Value; set => ItemsSetting.Value = value; }
        public HardwareManager()
        {
            ItemsSetting = CreateModelSetting<HardwareManager<T>, ModelCollection<T>>(x => x.Items).Init(new ModelCollection<T>());
            syncObject = new object();
        }

        /// <summary>
        /// Models are taken in ascending Sequence order and only the first of each runtime type is
        /// kept. For example, A(Sequence 2), B(Sequence 1) and A2(Sequence 3, same type as A) give
        /// Items = [B, A], and B becomes selected.
        /// </summary>
        public HardwareManager(IEnumerable<T> hardwareModels)
        {
            ItemsSetting = CreateModelSetting<HardwareManager<T>, ModelCollection<T>>(x => x.Items).Init(new ModelCollection<T>());
            syncObject = new object();
            foreach (var item in hardwareModels.OrderBy(x => x.Sequence))
            {
                if (Items.All(x => x.GetType() != item.GetType()))
                {
                    Items.Add(item);
                }
            }

            if (Items.Count > 0)
            {
                var item = Items[0];
                item.Selected = true;
            }
        }

        public override IEnumerable<HardwareModel> GetItems()
        {
            return Items;
        }

        [JsonIgnore]
        public T CurrentModel
        {
            get
            {
                // Falls back to the first item when none is selected, and returns null when Items
                // is empty.
                return Items.FirstOrDefault(x => x.Selected) ?? Items.FirstOrDefault();
            }
        }

        public override void Couple(Setting currentSetting)
        {
            if (Items.Count == 0)
            {
                return;
            }

            // Makes sure at least one item is selected before coupling. A single item is always
            // forced to selected, even if its flag was false.
            if (Items.Count == 1 || Items.All(x => !x.Selected))
            {
                var item = Items[0];
                item.Selected = true;
            }

            Items.Couple(currentSetting);
        }

        public override void Select(string name)
        {
            // Runs inside the BeginEdit scope, which receives this method and the requested name
            // and is disposed when the block ends.
            using (BeginEdit(MethodBase.GetCurrentMethod(), new[] { name }))
            {
                // The name may match the runtime type name, Name or DisplayName, and the first
                // matching item wins. An unknown name changes nothing.
                var model = Items.FirstOrDefault(x =>
                    x.GetType().Name == name ||
                    x.Name == name ||
                    x.DisplayName == name);

                // Choosing the item that is already selected is a no-op. Otherwise every other
                // item is cleared before the match is set, so exactly one stays selected.
                if (model != null && !model.Selected)
                {
                    foreach (var item in Items)
                    {
                        if (item != model)
                        {
                            item.Selected = false;
                        }
                    }

                    model.Selected = true;
                }
            }
        }

        public override void ActivateSettings(Interceptor interceptor, IModel owner = null)
        {
            base.ActivateSettings(interceptor, owner);
            RegisterInstrumentActions();
        }

        public override void DeactivateSettings()
        {
            // Clears the ActionList of the same settings that RegisterInstrumentActions filled, so
            // the driver callbacks stop once the settings are deactivated.
            base.DeactivateSettings();
            foreach (var item in InstrumentSettings())
            {
                item.ActionList.Clear();
            }
        }

        private IEnumerable<Setting> InstrumentSettings()
        {
            // These connection and identity settings are skipped, so changing them never triggers
            // a write to the instrument.
            var excludeSettingNames = new[] { "Address", "IsConnected", "ModelNumber", "SerialNumber", "Context" };
            return Items.SelectMany(x => x.DetailSettings()).Where(x => x.IsLeaf && Array.IndexOf(excludeSettingNames, x.Name) < 0);
        }

        private void RegisterInstrumentActions()
        {
            foreach (var instrumentSetting in InstrumentSettings())
            {
                // The callback runs for an InstrumentModel. It does nothing unless the model sits
                // under both an ApplicationManager and an ApplicationBase, the application is not
                // busy, and the model is connected.
                instrumentSetting.Register<InstrumentModel>((model, currentSetting) =>
                {
                    var app = model.Ancestor<ApplicationManager>();
                    var application = model.Ancestor<ApplicationBase>();
                    if (app == null || application == null)
                    {
                        return;
                    }
                    if (app.IsBusy || !model.IsConnected)
                    {
                        return;
                    }

                    // Waits up to 10000 ms for the shared lock. If that times out, the value is
                    // not sent and only the warning in the else branch is logged.
                    var lockAcquired = Monitor.TryEnter(syncObject, 1000 * 10);
                    if (lockAcquired)
                    {
                        try
                        {
                            // Checked again after getting the lock, because the busy or connected
                            // state may have changed while this callback was waiting.
                            if (app.IsBusy || !model.IsConnected)
                            {
                                return;
                            }

                            // The driver property is found by the setting's Name, so a setting has
                            // an effect only if the driver has a writable property with exactly
                            // that name.
                            var property = TypeCache.GetItem(model.Driver.GetType())
                                .GetPropertyItem(currentSetting.Name);
                            if (property == null || !property.Property.CanWrite)
                            {
                                return;
                            }

                            // The value is applied only when its runtime type is exactly the
                            // property type. A null value, or for example an int setting for a
                            // double property, falls through to the debugger-only message.
                            if (currentSetting.CommonValue != null && currentSetting.CommonValue.GetType() == property.Property.PropertyType)
                            {
                                // The value is written through a clone that has a 6000 ms timeout
                                // and the application log. The clone is disposed when the block
                                // ends.
                                using (var cloned = model.Driver.Clone() as Instrument)
                                {
                                    cloned.TimeoutInMS = 1000 * 6;
                                    cloned.Log = application.Log;

                                    SignalAnalyzerModel signalAnalyzer = currentSetting.Owner as SignalAnalyzerModel; 
                                    property.SetValue(cloned, currentSetting.CommonValue);
                                    // Reading the property back shows what the instrument actually
                                    // accepted.
                                    var setValue = property.GetValue(cloned);

                                    if (!setValue.Equals(currentSetting.CommonValue)) 
                                    {
                                        // 应该通知用户参数设置错误，并修改为合理值，不然设置一个超过最大值的数后就无法解决。
                                        currentSetting.CommonValue = setValue;
                                        application.Log.Warning("Data out of range or failed to send {0} to the instrument.", currentSetting.DisplayName);
                                        // Only a mismatch on the owning signal analyzer's
                                        // TriggerSourceSetting adds the extra trigger-source
                                        // advice.
                                        if (signalAnalyzer != null && currentSetting == signalAnalyzer.TriggerSourceSetting)
                                        {
                                            application.Log.Warning("Changing value of {0} failed because wanted option not supported in current signal analyzer state ", currentSetting.DisplayName);
                                            application.Log.Warning("In above scenerio, firstly disconnect signal analyzer, then change trigger source");
                                        }
                                    }                                    
                                }
                            }
                            else if (Debugger.IsAttached)
                            {
                                application.Log.Info("{0} is not applied to the instrument.", currentSetting.Name);
                            }
                        }
                        catch (InstrumentConnectionException ex)
                        {
                            model.IsConnected = false;
                            throw ex;
                        }
                        catch (Exception ex)
                        {
                            model.IsConnected = false;
                            throw ex;
                        }
                        finally
                        {
                            // Releases the lock on every path, including the early return and the
                            // rethrown exceptions.
                            Monitor.Exit(syncObject);
                        }
                    }
                    else
                    {
                        application.Log.Warning("{0} is not applied to the instrument.", currentSetting.Name);
                    }

                });
            }
        }
    }
}
