// Stand-in for the Signal Studio shell's property grid view models: they hold the settings that the shell's
// property grid shows and edits.
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;

namespace SignalStudio.Controls
{
    /// <summary>
    /// A property grid of settings.
    /// </summary>
    public class PropertyGridViewModel : Screen
    {
        private bool collapsedAll;

        public PropertyGridViewModel(IEnumerable<Setting> settings)
        {
            this.Settings = settings.ToList();
        }

        /// <summary>
        /// The settings shown, in order.
        /// </summary>
        public IList<Setting> Settings { get; private set; }

        /// <summary>
        /// Gets or sets whether the categories of the grid are collapsed.
        /// </summary>
        public bool CollapsedAll
        {
            get { return this.collapsedAll; }
            set { this.collapsedAll = value; this.NotifyOfPropertyChange(() => this.CollapsedAll); }
        }
    }

    /// <summary>
    /// A property grid of settings shown under its display name.
    /// </summary>
    public class TitledPropertyGridViewModel : PropertyGridViewModel
    {
        public TitledPropertyGridViewModel(IEnumerable<Setting> settings)
            : base(settings)
        {
        }
    }
}
