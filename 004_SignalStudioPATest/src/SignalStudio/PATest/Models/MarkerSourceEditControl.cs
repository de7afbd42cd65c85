/*
 * A fixed-size dialog showing one radio button for each marker option whose Enable flag is set,
 * plus a text box for the bits of a generated pattern. The caller sets CurrentValue,
 * UserDataString and the Enable flags, then calls m_MakeList before showing the form, because the
 * constructor builds no options. Checking a button updates CurrentValue at once and enables the
 * text box only for USER. On OK, UserDataString takes the text box contents for USER, or otherwise
 * the ToString of the chosen value; Cancel leaves it unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// The dialog of <see cref="MarkerSourceUIEditor"/>: picks what a marker carries, one of the options the
    /// marker's setting allows, and for a user pattern the pattern's bits.
    /// </summary>
    public class MarkerSourceEditControl : Form
    {
        private readonly FlowLayoutPanel optionPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
        private readonly TextBox bitsTextBox = new TextBox { Dock = DockStyle.Bottom };

        public MarkerSourceEditControl()
        {
            this.Text = "Marker Source";
            this.Size = new Size(320, 280);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            ok.Click += (sender, e) => this.UserDataString = this.CurrentValue == MarkerMappingEnum.USER ? this.bitsTextBox.Text : this.CurrentValue.ToString();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            // Docking lays out the last-added controls first, so the buttons take the bottom edge,
            // the text box sits above them, and the option panel fills the rest.
            this.Controls.Add(this.optionPanel);
            this.Controls.Add(this.bitsTextBox);
            this.Controls.Add(buttons);
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }

        public MarkerMappingEnum CurrentValue { get; set; }

        public string UserDataString { get; set; }

        public bool EnableNone { get; set; }
        public bool EnableFromWaveformFile { get; set; }
        public bool EnablePaEnableMask { get; set; }
        public bool EnableRfAlcControl { get; set; }
        public bool EnableRfBlankingControl { get; set; }
        public bool EnableUSER { get; set; }
        public bool EnableWaveformStart { get; set; }

        /// <summary>
        /// Builds the list of the enabled options, with the current value checked.
        /// </summary>
        public void m_MakeList()
        {
            // Clearing first lets m_MakeList run again after the flags change without duplicating
            // buttons.
            this.optionPanel.Controls.Clear();
            AddOption(this.EnableNone, MarkerMappingEnum.None, "None");
            AddOption(this.EnableWaveformStart, MarkerMappingEnum.WaveformStart, "Waveform Start");
            AddOption(this.EnableFromWaveformFile, MarkerMappingEnum.FromWaveformFile, "From the input WFM file");
            AddOption(this.EnablePaEnableMask, MarkerMappingEnum.PaEnableMask, "10 ms frame pulse");
            AddOption(this.EnableRfAlcControl, MarkerMappingEnum.RFALC, "RF ALC Control");
            AddOption(this.EnableRfBlankingControl, MarkerMappingEnum.RFBLANKING, "RF Blanking Control");
            AddOption(this.EnableUSER, MarkerMappingEnum.USER, "Generated Pattern");
            // The text box starts empty for any value other than USER, so switching to USER and
            // pressing OK returns only what was typed.
            this.bitsTextBox.Text = this.CurrentValue == MarkerMappingEnum.USER ? this.UserDataString : string.Empty;
            this.bitsTextBox.Enabled = this.CurrentValue == MarkerMappingEnum.USER;
        }

        private void AddOption(bool enabled, MarkerMappingEnum value, string text)
        {
            // A disabled value gets no button, so if CurrentValue is such a value, nothing is
            // checked and it stays unchanged until the user picks an option.
            if (!enabled)
            {
                return;
            }

            var option = new RadioButton { Text = text, AutoSize = true, Checked = this.CurrentValue == value };
            option.CheckedChanged += (sender, e) =>
            {
                // CheckedChanged fires both for the button being unchecked and for the one being
                // checked, so only the newly checked one writes CurrentValue.
                if (option.Checked)
                {
                    this.CurrentValue = value;
                    this.bitsTextBox.Enabled = value == MarkerMappingEnum.USER;
                }
            };
            this.optionPanel.Controls.Add(option);
        }
    }
}
