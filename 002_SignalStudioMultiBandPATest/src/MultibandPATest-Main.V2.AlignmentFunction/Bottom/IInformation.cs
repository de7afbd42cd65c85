using System.CodeDom;
using Agilent.BasebandStudio.PowerControls;
using Agilent.BasebandStudio.PowerControls.Helpers;
using Agilent.BasebandStudio.PowerControls.Models;
using Caliburn.Micro;

namespace SignalStudio.MultiBandPATest.Bottom
{
    public interface IInformation : IScreen
    {
        int Sequence { get; set; }
    }
}
