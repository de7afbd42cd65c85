// Stand-in for the Signal Studio shell's tool bars: the tool bars a workspace adds, and the tool bar item
// model (text, icon, tool tip, state and the job the item runs when pressed).
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using SignalStudio.Framework.Results;
using SignalStudio.Framework.ToolBars.Models;

namespace SignalStudio.Framework.ToolBars
{
    /// <summary>
    /// The shell's tool bars.
    /// </summary>
    public interface IToolBars
    {
        BindableCollection<ToolBarModel> Items { get; }
    }

    [Export(typeof(IToolBars))]
    public class ToolBarsModel : IToolBars
    {
        public ToolBarsModel()
        {
            this.Items = new BindableCollection<ToolBarModel>();
        }

        public BindableCollection<ToolBarModel> Items { get; private set; }
    }
}

namespace SignalStudio.Framework.ToolBars.Models
{
    /// <summary>
    /// A tool bar: its items.
    /// </summary>
    public class ToolBarModel : BindableCollection<StandardToolBarItem>
    {
    }

    /// <summary>
    /// An item of a tool bar.
    /// </summary>
    public class StandardToolBarItem : PropertyChangedBase
    {
        private bool isEnabled = true;
        private bool visible = true;
        private bool isActive = true;
        private Brush background;
        private Visibility visibility = Visibility.Visible;

        protected StandardToolBarItem(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }

        public string Icon { get; protected set; }

        public string ToolTip { get; protected set; }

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

        protected Func<IEnumerable<IResult>> ExecuteFunction { get; set; }

        /// <summary>
        /// The results that pressing the item runs, one after another.
        /// </summary>
        public IEnumerable<IResult> Execute()
        {
            return this.ExecuteFunction != null ? this.ExecuteFunction() : Enumerable.Empty<IResult>();
        }
    }

    /// <summary>
    /// A tool bar item built from its text and job.
    /// </summary>
    public class ToolBarItem : StandardToolBarItem
    {
        public ToolBarItem(string name)
            : base(name)
        {
        }

        public ToolBarItem(string name, Func<IEnumerable<IResult>> execute)
            : base(name)
        {
            this.ExecuteFunction = execute;
        }

        public ToolBarItem WithIcon(string path)
        {
            this.Icon = path;
            return this;
        }

        public ToolBarItem WithToolTip(string toolTip)
        {
            this.ToolTip = toolTip;
            return this;
        }

        /// <summary>
        /// Makes the item run the action when pressed.
        /// </summary>
        public ToolBarItem WithSync(System.Action action)
        {
            this.ExecuteFunction = () => new IResult[] { new ActionResult(action) };
            return this;
        }
    }
}
