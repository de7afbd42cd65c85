/*
 * Actions bound to settings. Each node is invoked with the setting that triggered it and finds the
 * model of the requested type by walking that setting's owners. It does nothing, without error,
 * when the setting, its type or the ancestor does not match. TryCatchActionNode wraps another node
 * so that its exceptions are logged to the application.
 */
using System;

namespace SignalStudio
{
    public abstract class ActionNode
    {
        public abstract void Invoke(Setting currentSetting);
    }

    public class TryCatchActionNode : ActionNode
    {
        private ActionNode node;

        public TryCatchActionNode(ActionNode node)
        {
            this.node = node;
        }

        public override void Invoke(Setting currentSetting)
        {
            if (currentSetting == null)
            {
                return;
            }

            // Without an application ancestor, the wrapped node is not invoked at all.
            var app = currentSetting.Ancestor<ApplicationBase>();
            if (app == null)
            {
                return;
            }

            try
            {
                node.Invoke(currentSetting);
            }
            catch (Exception e)
            {
                app.Log.Error(e);
            }
        }
    }

    public class ActionNode<TModel> : ActionNode where TModel : class, IModel
    {
        private Action<TModel> action;

        public ActionNode(Action<TModel> action)
        {
            this.action = action;
        }

        public override void Invoke(Setting currentSetting)
        {
            if (currentSetting == null)
            {
                return;
            }

            // Uses the nearest owner of type TModel, walking upward from the setting's direct
            // owner.
            var model = currentSetting.Ancestor<TModel>();
            if (model != null)
            {
                action(model);
            }
        }
    }

    public class ActionNode<TModel, TSetting> : ActionNode where TModel : class, IModel
        where TSetting : Setting
    {
        private Action<TModel, TSetting> action;

        public ActionNode(Action<TModel, TSetting> action)
        {
            this.action = action;
        }

        public override void Invoke(Setting currentSetting)
        {
            if (currentSetting == null)
            {
                return;
            }

            // Settings of another type are skipped before any ancestor lookup.
            var setting = currentSetting as TSetting;
            if (setting == null)
            {
                return;
            }

            var model = currentSetting.Ancestor<TModel>();
            if (model != null)
            {
                action(model, setting);
            }
        }
    }
}
