using System.Runtime.CompilerServices;

// The MultiBand PA Test application (002) builds on PA Test's waveform loader and numeric display control.
[assembly: InternalsVisibleTo("SignalStudio.MultiBandPATest")]
