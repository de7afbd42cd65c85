// Stand-in for the Signal Studio shell's MATLAB variable browser: a dialog that lists the variables of the MATLAB
// workspace for the user to pick one (VariableName); PlayText is the text of its accept button.
using System.Collections.Generic;
using Caliburn.Micro;

namespace SignalStudio.Controls
{
    /// <summary>
    /// A dialog to choose a MATLAB variable.
    /// </summary>
    public class VariableBrowserViewModel : Screen
    {
        private string variableName;
        private string playText;
        private IEnumerable<string> variableNames;

        public VariableBrowserViewModel(MatlabModel matlabModel)
        {
            this.MatlabModel = matlabModel;
            this.DisplayName = "Variable Browser";
        }

        public MatlabModel MatlabModel { get; private set; }

        /// <summary>
        /// The variables of the MATLAB workspace, read when the dialog opens.
        /// </summary>
        public IEnumerable<string> VariableNames
        {
            get { return this.variableNames; }
            private set { this.variableNames = value; this.NotifyOfPropertyChange(() => this.VariableNames); }
        }

        /// <summary>
        /// Gets or sets the chosen variable.
        /// </summary>
        public string VariableName
        {
            get { return this.variableName; }
            set { this.variableName = value; this.NotifyOfPropertyChange(() => this.VariableName); }
        }

        public string PlayText
        {
            get { return this.playText; }
            set { this.playText = value; this.NotifyOfPropertyChange(() => this.PlayText); }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            this.VariableNames = this.MatlabModel.GetVariableNames();
        }
    }
}
