/*
 * Lets a property grid edit a marker's source through a modal WinForms dialog and show it as text.
 * The editor finds the WaveformModel behind the edited property and picks that model's mapping
 * setting for the marker named by MarkerIndex. It offers that setting's valid mappings as radio
 * buttons, plus a text box for a user bit pattern. On OK it writes the chosen mapping straight
 * into the setting, and it returns the bits as the new property value only for the User mapping.
 * The converter reads the same mapping setting to decide whether to show the mapping's description
 * or the bits.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace SignalStudio.MultiBandPATest.Models
{
    /// <summary>
    /// Edits the source of a marker of a band's waveform: one of the mappings the marker offers,
    /// or a user bit pattern.
    /// </summary>
    public class MarkerSourceUIEditor : UITypeEditor
    {
        public MarkerRouting MarkerIndex { get; set; }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            WaveformModel model = context.Model<WaveformModel>();
            // A non-string value, or no waveform model in the context, leaves the value untouched
            // and opens no dialog.
            if (model == null || (value != null && !(value is string)))
                return value;

            var service = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            if (service == null)
                return value;

            var mapping = MappingSetting(model, MarkerIndex);
            using (var dialog = new MarkerSourceDialog(mapping.Value, (string)value, mapping.CommonValidValues.Cast<MarkerMappingEnum>()))
            {
                // Cancel returns before the mapping is written, so neither the setting nor the
                // value changes.
                if (service.ShowDialog(dialog) != DialogResult.OK)
                    return value;

                mapping.Value = dialog.Mapping;
                // For any mapping other than User, the incoming value is returned, so the property
                // keeps its old bit string.
                return dialog.Mapping == MarkerMappingEnum.User ? dialog.Bits : value;
            }
        }

        /// <summary>
        /// Gets the mapping setting of a marker of the waveform model.
        /// </summary>
        internal static EnumSetting<MarkerMappingEnum> MappingSetting(WaveformModel model, MarkerRouting marker)
        {
            // Marker4, and any other MarkerRouting value, falls to the default branch and gets the
            // fourth marker's setting.
            switch (marker)
            {
                case MarkerRouting.Marker1: return model.Marker1MappingSetting;
                case MarkerRouting.Marker2: return model.Marker2MappingSetting;
                case MarkerRouting.Marker3: return model.Marker3MappingSetting;
                default: return model.Marker4MappingSetting;
            }
        }

        /// <summary>
        /// The dialog that chooses the source of a marker.
        /// </summary>
        private class MarkerSourceDialog : Form
        {
            private readonly TextBox bitsTextBox = new TextBox { Width = 260 };

            public MarkerSourceDialog(MarkerMappingEnum current, string bits, System.Collections.Generic.IEnumerable<MarkerMappingEnum> options)
            {
                Text = "Marker Source";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterParent;
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                MinimizeBox = MaximizeBox = false;
                // Mapping starts as the current value, so OK without touching a radio button keeps
                // it. If the current mapping is not among the options, no button starts checked.
                Mapping = current;

                var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
                foreach (var option in options.Distinct())
                {
                    // Each handler captures its own copy of the option.
                    var value = option;
                    var radio = new RadioButton { Text = EnumSettingConverter.GetEnumDescription(value), AutoSize = true, Checked = value == current };
                    radio.CheckedChanged += (sender, e) =>
                    {
                        // CheckedChanged fires both for the button being unchecked and for the one
                        // being checked. Only the checked one updates Mapping and the text box.
                        if (radio.Checked)
                        {
                            Mapping = value;
                            bitsTextBox.Enabled = value == MarkerMappingEnum.User;
                        }
                    };
                    panel.Controls.Add(radio);
                }

                bitsTextBox.Text = bits ?? string.Empty;
                // The bits can be typed only while User is selected.
                bitsTextBox.Enabled = current == MarkerMappingEnum.User;
                panel.Controls.Add(bitsTextBox);

                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var buttons = new FlowLayoutPanel { AutoSize = true };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                panel.Controls.Add(buttons);
                Controls.Add(panel);
                AcceptButton = ok;
                CancelButton = cancel;
            }

            public MarkerMappingEnum Mapping { get; private set; }

            /// <summary>
            /// Gets the user bit pattern (0s and 1s).
            /// </summary>
            public string Bits
            {
                // Any character other than 0 or 1 is dropped, so "10 2a1" gives "101".
                get { return new string(bitsTextBox.Text.Where(c => c == '0' || c == '1').ToArray()); }
            }
        }
    }

    /// <summary>
    /// Shows the source of a marker: the description of its mapping, or the start of the user bit pattern.
    /// </summary>
    public class MarkerMappingConverter : TypeConverter
    {
        public MarkerRouting MarkerIndex { get; set; }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            WaveformModel model = context.Model<WaveformModel>();
            if (model == null)
                return string.Empty;

            // The shown text depends on the model's mapping setting, not on the value alone.
            var mapping = MarkerSourceUIEditor.MappingSetting(model, MarkerIndex).Value;
            if (mapping != MarkerMappingEnum.User)
                return EnumSettingConverter.GetEnumDescription(mapping);

            string bits = value as string ?? string.Empty;
            // A 12-bit pattern "110010101011" shows as "1100101010..."; a pattern of ten bits or
            // fewer is shown whole.
            return bits.Length > 10 ? bits.Substring(0, 10) + "..." : bits;
        }
    }
}
