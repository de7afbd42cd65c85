/*
 * Extension helpers that push per-channel AxieAwgChannelModel settings to an AxieAwg driver.
 * Register attaches an action to a setting. When the action runs, it clones the driver of the
 * connected AxieAwgModel ancestor and hands that clone to the action at the array position equal
 * to the channel index. Assign copies one model property to the driver and reads it back. If the
 * driver holds a different value, that value is written back into the model and a warning is
 * logged.
 */
using System;
using System.Diagnostics;
using System.Drawing.Design;
using System.Linq.Expressions;

namespace SignalStudio
{
    internal static class AxieAwgChannelModelSettingExtensions
    {
        public static T Register<T>(this T target, params Action<AxieAwgChannelModel, AxieAwg>[] channelActions)
            where T : Setting
        {
            // Nothing runs unless actions were given and a connected AxieAwgModel ancestor exists;
            // the cloned driver is disposed after the action.
            return target.Register<T, AxieAwgChannelModel>(model =>
            {
                var parent = model.Ancestor<AxieAwgModel>();
                if (channelActions != null && parent != null && parent.IsConnected)
                {
                    using (var driver = parent.Driver.Clone() as AxieAwg)
                    {
                        // A negative channel index, or an index past the end of the action array,
                        // runs no action.
                        if (model.ChannelIndex >= 0 && model.ChannelIndex < channelActions.Length)
                        {
                            var action = channelActions[model.ChannelIndex];
                            action.Invoke(model, driver);
                        }
                    }
                }
            });
        }

        public static void Assign<TProperty>(this AxieAwgChannelModel model, Expression<Func<AxieAwgChannelModel, TProperty>> sourceExpression, AxieAwg axieAwg, Expression<Func<AxieAwg, TProperty>> targetExpression)
        {
            var sourcePropertyName = StaticMethods.GetPropertyName<AxieAwgChannelModel, TProperty>(sourceExpression);
            var targetPropertyName = StaticMethods.GetPropertyName<AxieAwg, TProperty>(targetExpression);
            var sourceValue = TypeCache.GetPropertyValue(model, sourcePropertyName);
            // A null model value skips the whole copy, so the driver is never set to null here.
            if (sourceValue != null)
            {
                TypeCache.SetPropertyValue(axieAwg, targetPropertyName, sourceValue);
                var targetValue = TypeCache.GetPropertyValue(axieAwg, targetPropertyName);
                // For example, setting 5 and reading back 4 sets the model to 4 and logs "Set X to
                // 4 but not 5".
                if (targetValue == null || !targetValue.Equals(sourceValue))
                {
                    TypeCache.SetPropertyValue(model, sourcePropertyName, targetValue);
                    model.Get<Log>().WriteLine(TraceLevel.Warning, String.Format("Data out of range. Set {0} to {1} but not {2}.", sourcePropertyName, targetValue, sourceValue));
                }
            }
        }
    }
}
