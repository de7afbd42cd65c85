/*
 * A Predistorter subclass built from a service provider plus executable, input and output file
 * names; only the provider reaches the base constructor.
 */
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using SignalStudio;
using SignalStudio.Models;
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
