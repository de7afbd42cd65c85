using Agilent.BasebateStudio.Engine.Dpd;
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using SignalStudio;
using SignalStudio.Dynamic;
using SignalStudio.Models;
using SignalStudio.PATest.Builder;
using SignalStudio.PATest.Models;
using System;

namespace SignalStudio.PATest.Engine
{
    public class UserDefinedPredistorter : Predistorter
    {
        public UserDefinedPredistorter(IServiceProvider provider, string exeFileName,
            string inputFileName, string outputFileName)
            : base(provider)
        {
        }
    }
}
