// Stand-in for the Signal Studio shell's main menu: its top-level items, to which a workspace adds its own
// items, and the menu item model (text, icon, state and the job the item runs when chosen).
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using SignalStudio.Framework.MainMenu.Models;
using SignalStudio.Framework.Results;

namespace SignalStudio.Framework.MainMenu
{
    /// <summary>
    /// The shell's main menu.
    /// </summary>
    public interface IMenu
    {
        /// <summary>
        /// The top-level items.
        /// </summary>
        BindableCollection<MenuItem> All { get; }
    }

    [Export(typeof(IMenu))]
    public class MenuModel : IMenu
    {
        public MenuModel()
        {
            this.All = new BindableCollection<MenuItem> { new MenuItem("Control"), new MenuItem("Tools") };
        }

        public BindableCollection<MenuItem> All { get; private set; }
    }
}

namespace SignalStudio.Framework.MainMenu.Models
{
    /// <summary>
    /// An item of the main menu, with its sub-items.
    /// </summary>
    public class MenuItem : PropertyChangedBase
    {
        private Func<IEnumerable<IResult>> execute;
        private bool isEnabled = true;
        private bool visible = true;
        private bool isActive = true;
        private Brush background;
        private Visibility visibility = Visibility.Visible;

        public MenuItem(string name)
        {
            this.Name = name;
            this.Items = new BindableCollection<MenuItem>();
        }

        public MenuItem(string name, Func<IEnumerable<IResult>> execute)
            : this(name)
        {
            this.execute = execute;
        }

        public string Name { get; private set; }

        public string Icon { get; private set; }

        public BindableCollection<MenuItem> Items { get; private set; }

        public bool IsEnabled
        {
            get { return this.isEnabled; }
            set { this.isEnabled = value; this.NotifyOfPropertyChange(() => this.IsEnabled); }
        }

        public bool Visible
        {
            get { return this.visible; }
            set { this.visible = value; this.NotifyOfPropertyChange(() => this.Visible); }
        }

        /// <summary>
        /// Gets or sets whether the workspace that owns the item is the active one.
        /// </summary>
        public bool IsActive
        {
            get { return this.isActive; }
            set { this.isActive = value; this.NotifyOfPropertyChange(() => this.IsActive); }
        }

        public Brush Background
        {
            get { return this.background; }
            set { this.background = value; this.NotifyOfPropertyChange(() => this.Background); }
        }

        public Visibility Visibility
        {
            get { return this.visibility; }
            set { this.visibility = value; this.NotifyOfPropertyChange(() => this.Visibility); }
        }

        public void Add(params MenuItem[] items)
        {
            this.Items.AddRange(items);
        }

        public MenuItem WithIcon(string path)
        {
            this.Icon = path;
            return this;
        }

        /// <summary>
        /// Makes the item run the action when chosen.
        /// </summary>
        public MenuItem WithSync(System.Action action)
        {
            this.execute = () => new IResult[] { new ActionResult(action) };
            return this;
        }

        /// <summary>
        /// The results that choosing the item runs, one after another.
        /// </summary>
        public IEnumerable<IResult> Execute()
        {
            return this.execute != null ? this.execute() : Enumerable.Empty<IResult>();
        }
    }
}
