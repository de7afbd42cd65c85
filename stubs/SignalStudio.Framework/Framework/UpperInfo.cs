// Stand-in for the Signal Studio shell's upper information area: it shows the item a workspace puts there.
using System.ComponentModel.Composition;
using Caliburn.Micro;

namespace SignalStudio.Framework.UpperInfo
{
    /// <summary>
    /// The shell's upper information area.
    /// </summary>
    public interface IUpperInfo
    {
        /// <summary>
        /// The view model shown in the area, or null.
        /// </summary>
        object Item { get; set; }
    }

    [Export(typeof(IUpperInfo))]
    public class UpperInfoModel : PropertyChangedBase, IUpperInfo
    {
        private object item;

        public object Item
        {
            get { return this.item; }
            set { this.item = value; this.NotifyOfPropertyChange(() => this.Item); }
        }
    }
}
