/*
 * Lets MEF build a manager for capture hardware: the importing constructor receives every exported
 * CaptureModel and passes the whole set to the HardwareManager base.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Collections;
using System.Reflection;

namespace SignalStudio.Hardware.Capture
{
    [Obfuscation(Exclude = true)]
    [Export(typeof(CaptureManager))]
    public class CaptureManager : HardwareManager<CaptureModel>
    {
        public CaptureManager()
        {
        }

        [ImportingConstructor]
        public CaptureManager([ImportMany] IEnumerable<CaptureModel> models)
            : base(models)
        {
        }
    }
}
