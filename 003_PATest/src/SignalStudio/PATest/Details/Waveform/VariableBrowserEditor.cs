/*
 * Lets a property grid edit a waveform's IQ variable name through a modal variable browser built
 * on the application's MATLAB model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using Caliburn.Micro;
using SignalStudio.Controls;
using SignalStudio.Framework.Results;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Details.Waveform
{
    public class VariableBrowserEditor : UITypeEditor
    {
        public VariableBrowserEditor() { }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // The waveform model and its application ancestor come from the grid context. The
            // dialog starts from the model's current IQVariableName rather than from the incoming
            // value.
            WaveformModel waveformModel = context.Model<WaveformModel>();
            var appBase = waveformModel.Ancestor<ApplicationBase>();

            var viewModel = new VariableBrowserViewModel(appBase.MatlabModel);
            viewModel.VariableName = waveformModel.IQVariableName;

            var dialogResult = Loader.ShowDialog(viewModel);
            // GetValueOrDefault is true only for a true result, so a cancel, false or null result
            // leaves the original value unchanged.
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue)
            {
                return viewModel.VariableName;
            }
            return value;
        }
    }
}
