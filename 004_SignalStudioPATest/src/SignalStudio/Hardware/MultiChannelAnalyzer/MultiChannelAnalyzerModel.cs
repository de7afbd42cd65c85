/*
 * Defines the selectable settings for a multi-channel analyzer used in DC power measurement: scope
 * and baseband input channels, the probing connection, the analyzer type and the input impedance.
 * Each member carries its display text in a Description.
 */
using System;
using System.ComponentModel;

using SignalStudio.Hardware.MultiChannelAnalyzer;
using SignalStudio.Hardware;
using SignalStudio.PATest.Models;
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using SignalStudio.PATest.Measurement;

namespace SignalStudio.Hardware.MultiChannelAnalyzer
{
    #region using enum type
    /// <summary>
    /// Values are zero-based, so Channel1 is 0 and the channel number is the value plus one.
    /// </summary>
    public enum ScopeChannelEnum
    {
        [Description("Channel 1")]
        Channel1 = 0,
        [Description("Channel 2")]
        Channel2 = 1,
        [Description("Channel 3")]
        Channel3 = 2,
        [Description("Channel 4")]
        Channel4 = 3
    }
    public enum BBAChannelEnum
    {
        [Description("I")]
        ChannelI = 0,
        [Description("I_Bar")]
        ChannelI_Bar = 1,
        [Description("Q")]
        ChannelQ = 2,
        [Description("Q_Bar")]
        ChannelQ_Bar = 3
    }

    #endregion

    public enum CurrentProblingEnum
    {
        [Description("Single end Voltage Probing")]
        DirectV1V2Connection = 0,
        [Description("Differential Voltage Probing")]
        DifferentialConnection = 1
    }

    public enum DCPowerAnalyzerTypeEnum
    {
        [Description("Signal Analyzer")]
        SignalAnalyzer = 0,
        [Description("Scope")]
        Scope = 1
    }

    public enum InputImpedanceEnum
    {
        /// <summary>
        /// The leading underscore is needed because a C# identifier cannot start with a digit.
        /// </summary>
        [Description("50 Ohms")]
        _50_Ohms = 0,
        [Description("1 MOhms")]
        _1_MOhms = 1
    }
}
