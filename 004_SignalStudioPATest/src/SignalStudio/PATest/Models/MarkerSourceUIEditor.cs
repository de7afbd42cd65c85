/*
 * Lets a property grid edit the signal mapping and bit pattern of one of four markers on a
 * WaveformModel, and turns marker settings into display text. MarkerSourceUIEditor opens a modal
 * MarkerSourceEditControl. It loads the selected marker's current mapping and bits into it and
 * enables only the options that marker's setting lists as valid. On OK it writes the result back
 * to the model. MarkerMappingConverter reads the same model fields to build the short text shown
 * in the grid cell. MarkerSourceTypeConverter maps a source keyword string, or a raw bit string,
 * to a readable label.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.ComponentModel.Design;

namespace SignalStudio.PATest.Models
{
    public class MarkerSourceUIEditor : UITypeEditor
    {

        /// <summary>
        /// Selects which MarkerN mapping, bits and setting trio the editor reads and writes.
        /// Nothing in this class assigns it, so whoever creates the editor must set it before
        /// EditValue runs.
        /// </summary>
        public MarkerRouting MarkerIndex { get; set; }

        public MarkerSourceUIEditor()
        {
        }


        #region IUITypeEditor

        /// <summary>
        /// Indicates what type of UI DPG should show for a property
        /// </summary>
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            // Modal makes the property grid show an ellipsis button, and clicking it calls
            // EditValue.
            return UITypeEditorEditStyle.Modal;
        }

        ///<summary>
        ///Indicates if edit value edit as user clicks on PropertyGrid's property cell
        ///</summary>
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // The model comes from the grid context and not from value, because the dialog edits
            // two model properties at once (mapping and bits).
            WaveformModel proj = context.Model<WaveformModel>();
            if (proj == null)
                return value;  // can't find waveform model, nothing to edit

            // A null value still opens the dialog; only a non-string value skips it.
            if (value != null && value.GetType() != typeof(String))
                return value;  // if the property value is not string don't use the editor

            // Without the editor service no dialog can be shown, so the method falls through and
            // returns value unchanged.
            IWindowsFormsEditorService service = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

            if (service != null)
            {
                // A fresh control is built on every edit, so enable flags set by
                // GetAvailableEnumOptions never carry over from another marker.
                MarkerSourceEditControl m_DataUI = new MarkerSourceEditControl();
                DialogResult res = DialogResult.OK;

                // The four cases differ only in which MarkerN properties they use. A MarkerIndex
                // outside these cases shows no dialog and returns the new control's
                // UserDataString.
                switch (MarkerIndex)
                {
                    case MarkerRouting.Marker1:
                        {
                            m_DataUI.CurrentValue = proj.Marker1Mapping;
                            m_DataUI.UserDataString = proj.Marker1Bits;
                            GetAvailableEnumOptions(proj.Marker1MappingSetting, m_DataUI);
                            // ShowDialog blocks until the user closes the control.
                            res = service.ShowDialog(m_DataUI);
                            // The model is changed only on OK; cancelling leaves both mapping and
                            // bits as they were.
                            if (res == DialogResult.OK)
                            {
                                proj.Marker1Mapping = m_DataUI.CurrentValue;
                                proj.Marker1Bits = m_DataUI.UserDataString;
                            }
                        }
                        break;

                    case MarkerRouting.Marker2:
                        {
                            m_DataUI.CurrentValue = proj.Marker2Mapping;
                            m_DataUI.UserDataString = proj.Marker2Bits;
                            GetAvailableEnumOptions(proj.Marker2MappingSetting, m_DataUI);
                            res = service.ShowDialog(m_DataUI);
                            if (res == DialogResult.OK)
                            {
                                proj.Marker2Mapping = m_DataUI.CurrentValue;
                                proj.Marker2Bits = m_DataUI.UserDataString;
                            }
                        }
                        break;

                    case MarkerRouting.Marker3:
                        {
                            m_DataUI.CurrentValue = proj.Marker3Mapping;
                            m_DataUI.UserDataString = proj.Marker3Bits;
                            GetAvailableEnumOptions(proj.Marker3MappingSetting, m_DataUI);
                            res = service.ShowDialog(m_DataUI);
                            if (res == DialogResult.OK)
                            {
                                proj.Marker3Mapping = m_DataUI.CurrentValue;
                                proj.Marker3Bits = m_DataUI.UserDataString;
                            }
                        }
                        break;

                    case MarkerRouting.Marker4:
                        {
                            m_DataUI.CurrentValue = proj.Marker4Mapping;
                            m_DataUI.UserDataString = proj.Marker4Bits;
                            GetAvailableEnumOptions(proj.Marker4MappingSetting, m_DataUI);
                            res = service.ShowDialog(m_DataUI);
                            if (res == DialogResult.OK)
                            {
                                proj.Marker4Mapping = m_DataUI.CurrentValue;
                                proj.Marker4Bits = m_DataUI.UserDataString;
                            }
                        }
                        break;
                }
                // The control's string is returned whichever button closed the dialog, so the grid
                // receives the bits shown in the control even after a cancel.
                return m_DataUI.UserDataString;
            }

            return value;
        }

        /// <summary>
        /// Turns on one Enable flag in the control for each mapping listed in the setting's
        /// CommonValidValues, then builds the control's list. Flags are only ever set to true here.
        /// </summary>
        private static void
            GetAvailableEnumOptions(EnumSetting<MarkerMappingEnum> marker, MarkerSourceEditControl m_DataUI)
        {
            foreach (MarkerMappingEnum mark in marker.CommonValidValues)
            {
                if (mark.Equals(MarkerMappingEnum.None))
                { m_DataUI.EnableNone = true; }
                if (mark.Equals(MarkerMappingEnum.FromWaveformFile))
                { m_DataUI.EnableFromWaveformFile = true; }
                if (mark.Equals(MarkerMappingEnum.PaEnableMask))
                { m_DataUI.EnablePaEnableMask = true; }
                if (mark.Equals(MarkerMappingEnum.RFALC))
                { m_DataUI.EnableRfAlcControl  = true; }
                if (mark.Equals(MarkerMappingEnum.RFBLANKING))
                { m_DataUI.EnableRfBlankingControl = true; }
                if (mark.Equals(MarkerMappingEnum.USER))
                { m_DataUI.EnableUSER = true; }
                if (mark.Equals(MarkerMappingEnum.WaveformStart))
                { m_DataUI.EnableWaveformStart = true; }

            }
            // Must run after all flags are set, since the list is built from them; calling it
            // earlier would omit options.
            m_DataUI.m_MakeList();
        }
        #endregion IUITypeEditor
    }

    /// <summary>
    /// Produces the grid text for the marker chosen by MarkerIndex from the model's current fields,
    /// ignoring the value passed in.
    /// </summary>
    public class MarkerMappingConverter : TypeConverter
    {
        public MarkerRouting MarkerIndex { get; set; }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, System.Type destinationType)
        {
            // Without a model, or with an unmatched MarkerIndex, the cell text is empty.
            WaveformModel proj = context.Model<WaveformModel>();
            if (proj == null)
                return string.Empty;

            // For USER, the display is at most the first 10 characters of the bit string plus
            // "..."; "..." is added even when the string is shorter. For example, "1010" gives
            // "1010...", and the 12-character "110011001100" gives "1100110011...". Any other
            // mapping shows its enum description.
            if (MarkerIndex == MarkerRouting.Marker1)
            {
                if (proj.Marker1Mapping == MarkerMappingEnum.USER)
                    return proj.Marker1Bits.Substring(0, proj.Marker1Bits.Length < 10 ? proj.Marker1Bits.Length : 10) + "...";
                else
                    return EnumSettingConverter.GetEnumDescription(proj.Marker1Mapping);
            }
            if (MarkerIndex == MarkerRouting.Marker2)
            {
                if (proj.Marker2Mapping == MarkerMappingEnum.USER)
                    return proj.Marker2Bits.Substring(0, proj.Marker2Bits.Length < 10 ? proj.Marker2Bits.Length : 10) + "...";
                else
                    return EnumSettingConverter.GetEnumDescription(proj.Marker2Mapping);
            }
            if (MarkerIndex == MarkerRouting.Marker3)
            {
                if (proj.Marker3Mapping == MarkerMappingEnum.USER)
                    return proj.Marker3Bits.Substring(0, proj.Marker3Bits.Length < 10 ? proj.Marker3Bits.Length : 10) + "...";
                else
                    return EnumSettingConverter.GetEnumDescription(proj.Marker3Mapping);
            }
            if (MarkerIndex == MarkerRouting.Marker4)
            {
                if (proj.Marker4Mapping == MarkerMappingEnum.USER)
                    return proj.Marker4Bits.Substring(0, proj.Marker4Bits.Length < 10 ? proj.Marker4Bits.Length : 10) + "...";
                else
                    return EnumSettingConverter.GetEnumDescription(proj.Marker4Mapping);
            }
            return string.Empty;
        }

    }


/// <summary>
/// Converts a marker source keyword, compared case-insensitively, to a label. Any unknown string is
/// treated as raw binary bits.
/// </summary>
public class MarkerSourceTypeConverter : TypeConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            string bits = (string)value;

            string formatted = "";
            // Upper-casing makes "none", "None" and "NONE" all match; the empty string also maps
            // to "None".
            switch (bits.ToUpper())
            {
                case "":
                case "NONE":
                    formatted = "None";
                    break;
                case "WAVEFORMSTART":
                    formatted = "Waveform Start";
                    break;
                case "FROMWAVEFORMFILE":
                    formatted = "From the input WFM file";
                    break;
                case "PAENABLEMASK":
                    formatted = "10 ms frame pulse";
                    break;
				case "ALCHOLD":
					formatted = "RF ALC Control";
					break;
                case "RFBLANKING":
                    formatted = "RF Blanking Control";
                    break;
                case "USERDEFINED":
					formatted = "Generated Pattern";
					break;
                // Shows the total length and at most the first 8 characters. For example,
                // "101101011" (9 chars) gives "9 bits binary data [10110101...]", and "1011" gives
                // "4 bits binary data [1011]".
                default:
                    {
                        bool truncatedLabel = bits.Length > 8;
                        string firstPart = "";

                        if (bits.Length > 8)
                        { firstPart = bits.Substring(0, 8); }
                        else
                        { firstPart = bits; }

                        formatted = bits.Length.ToString() + " bits binary data [" + firstPart + (truncatedLabel ? "..." : "") + "]";
                    }
                    break;
            }

            return formatted;
        }
    }
}
