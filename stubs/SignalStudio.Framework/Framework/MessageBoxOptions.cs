// Stand-in for the Signal Studio shell's message box options: the buttons a message box offers, and the one chosen.
using System;

namespace SignalStudio.Framework
{
    [Flags]
    public enum MessageBoxOptions
    {
        Ok = 1,
        Yes = 2,
        No = 4,
        YesNo = Yes | No,
    }
}
