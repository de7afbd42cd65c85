using System.Collections.Generic;

namespace SignalStudio
{
    /// <summary>
    /// A node of the model tree: a model or a collection of models, coupled through its <see cref="Interceptor"/>.
    /// </summary>
    public interface IModel
    {
        IModel Owner { get; }
        Interceptor Interceptor { get; }
        int TypeIndex { get; }
        List<Setting> SettingList { get; }

        IEnumerable<Setting> SortedSettings();
        void ActivateSettings(Interceptor interceptor, IModel owner);
        void DeactivateSettings();
        /// <summary>
        /// Interceptor.Couple calls this on the root model after a setting changes, so each change
        /// is coupled from the root down.
        /// </summary>
        void Couple(Setting currentSetting);
        void Reset();
        void CopyFrom(IModel source);
        IModel Duplicate();
    }
}
