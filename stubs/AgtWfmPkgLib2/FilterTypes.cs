// Stand-in for the instrument setting codes of the Baseband Studio waveform package library
// (Agilent.BasebandStudio.AgtWfmPkgLib2: ModulationFilterType, OutputFilterType, ModulationAttenuationType) that
// ExportService writes into the ESG/PSG header fields. The numeric codes are this stand-in's own.
namespace Agilent.BasebandStudio.AgtWfmPkgLib2
{
    /// <summary>I/Q modulation filter of an ESG/PSG, written to <see cref="IWaveformHeader.EsgPsg_IqModFilter"/>.</summary>
    public enum ModulationFilterType
    {
        /// <summary>Left to the user's instrument setting.</summary>
        User = 0,
        /// <summary>Standard filter.</summary>
        Standard = 1,
        /// <summary>Wide filter.</summary>
        Wide = 2,
        /// <summary>Enhanced filter.</summary>
        Enhanced = 3
    }

    /// <summary>I/Q output filter of an ESG/PSG, written to <see cref="IWaveformHeader.EsgPsg_IqOutputFilter"/>.</summary>
    public enum OutputFilterType
    {
        /// <summary>Left to the user's instrument setting.</summary>
        User = 0,
        /// <summary>Standard filter.</summary>
        Standard = 1,
        /// <summary>Wide filter.</summary>
        Wide = 2
    }

    /// <summary>
    /// Modulation attenuation written to the Esg/Psg/Galleon_ModAttenuation header fields when no value in dB is given.
    /// </summary>
    public enum ModulationAttenuationType
    {
        /// <summary>Left to the user's instrument setting (a code below any attenuation in dB).</summary>
        User = -1
    }
}
