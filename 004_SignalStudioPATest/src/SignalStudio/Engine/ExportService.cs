using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Agilent.BasebandStudio.AgtWfmPkgLib2;

using PARTIALS_ENUMS = SignalStudio;

namespace SignalStudio.Engine
{
    [Obfuscation(Exclude = false)]
    internal class ExportService : SignalStudio.ExportServiceBase
    {
        /// <summary>
        /// Block size in bytes for both streaming loops. It is a multiple of four, so a full
        /// waveform block holds whole four-byte I/Q samples: 84984 / 4 = 21246 samples. Marker
        /// blocks use one byte per sample, so a full marker block covers 84984 samples.
        /// </summary>
        public const int SmallByteArrayLength = 84984;

        /// <summary>
        /// Exports this waveform using the given waveform package object.
        /// </summary>
        /// <param name="waveform">This waveform.</param>
        public override void Export(Waveform waveform)
        {
            // The header has to be filled before the download begins, so the package is created
            // and configured first.
            IWaveformPkg2 wfmPkg = CreateWaveformPackage(waveform);

            wfmPkg.FileName = waveform.OutputFileName;

            // The calls must come in this order: Begin, then every sample block, then every marker
            // block, then End. The marker flag given here has to agree with whether ExportMarkers
            // sends any blocks, and it does, because both read HasMarkers.
            wfmPkg.DownloadWaveformBegin(32767, waveform.Length, waveform.HasMarkers);

            ExportWaveform(waveform, wfmPkg);
            ExportMarkers(waveform, wfmPkg);

            wfmPkg.DownloadWaveformEnd();
        }

        /// <summary>
        /// Exports waveform marker data to the file in chunks to avoid
        /// excessive memory allocation.
        /// </summary>
        /// <param name="waveform">The waveform being exported.</param>
        /// <param name="wfmPkg">The waveform package being used.</param>
        private static void ExportMarkers(Waveform waveform, IWaveformPkg2 wfmPkg)
        {
            // With no markers no marker block is sent, which matches the false flag already passed
            // to DownloadWaveformBegin.
            if (!waveform.HasMarkers)
            {
                return;
            }

            int length = ExportService.SmallByteArrayLength;
            Int64 totalLength = waveform.Length;
            // Markers take one byte per sample, so the buffer holds min(Length, 84984) bytes. For
            // example, 100000 samples give an 84984-byte buffer.
            byte[] array = new byte[totalLength < length ? totalLength : length];

            Int64 offset = 0;

            // A do-while runs at least once, so a zero-length waveform still sends one empty
            // block.
            do
            {
                Int64 remainderLength = totalLength - offset;
                // The shared buffer is reused while a full block remains. The last, shorter block
                // gets an array of exactly the remaining size, so no bytes left over from the
                // previous block are sent. For example, 100000 marker bytes go out as 84984 and
                // then 15016.
                byte[] currArray = (array.Length <= remainderLength)
                                 ? array
                                 : new byte[remainderLength];

                waveform.MarkerBytes.Read(offset, currArray);
                offset += currArray.Length;

                wfmPkg.DownloadMarkerBlock(ref currArray);
            }
            while (offset < totalLength);
        }

        /// <summary>
        /// Exports waveform sample data to the file in chunks to avoid
        /// excessive memory allocation.
        /// </summary>
        /// <param name="waveform">The waveform being exported.</param>
        /// <param name="wfmPkg">The waveform package being used.</param>
        private static void ExportWaveform(Waveform waveform, IWaveformPkg2 wfmPkg)
        {
            int length = ExportService.SmallByteArrayLength;
            // The buffer is min(ByteLength, 84984) bytes. The loop below assumes ByteLength counts
            // four bytes per sample.
            byte[] array = new byte[waveform.ByteLength < length ? waveform.ByteLength : length];
            // Each component is divided by PeakValue, multiplied by ExtraScaling and then by
            // 32767. For example, Real 0.5 with PeakValue 1 and ExtraScaling 0.8 gives 13106.8,
            // which the Int16 cast truncates to 13106.
            double scale = waveform.ExtraScaling / waveform.PeakValue;
            Int64 offset = 0;
            // One Int16Sample is reused for every value to split it into its high and low bytes.
            Int16Sample sample = new Int16Sample();

            do
            {
                Int64 remainderLength = waveform.ByteLength - offset;
                byte[] currArray = (array.Length <= remainderLength)
                                 ? array
                                 : new byte[remainderLength];

                // Shifting byte offsets right by 2 turns them into sample indices. In the second
                // block of a 100000-byte waveform, offset 84984 starts at sample 21246, and end =
                // (84984 + 15016) >> 2 = 25000, so samples 21246 to 24999 fill the 15016 bytes.
                Int64 end = (offset + currArray.Length) >> 2;
                int index = 0;

                for (Int64 i = offset >> 2; i < end; ++i)
                {
                    // The cast to Int16 truncates the fraction toward zero.
                    sample.Value = (Int16)(waveform[i].Real * scale * 32767);
                    currArray[index++] = sample.HighByte;
                    currArray[index++] = sample.LowByte;
                    sample.Value = (Int16)(waveform[i].Imaginary * scale * 32767);
                    currArray[index++] = sample.HighByte;
                    currArray[index++] = sample.LowByte;
                }

                // The offset advances in bytes, and the loop stops once all ByteLength bytes have
                // been handed to the package.
                offset += currArray.Length;
                wfmPkg.DownloadWaveformBlock(ref currArray);
            }
            while (offset < waveform.ByteLength);
        }

        /// <summary>
        /// Creates the waveform package object based on this waveform's property values.
        /// </summary>
        /// <param name="waveform">This waveform.</param>
        /// <returns>IWaveformPkg2 object used to process this waveform.</returns>
        private IWaveformPkg2 CreateWaveformPackage(Waveform waveform)
        {
            // Each export gets a new package set to write to a file; Export assigns the file name
            // after this method returns.
            IWaveformPkg2 wfmPkg = WaveformPkg2.CreateInstance();

            // Set the destination to File.
            wfmPkg.DestinationType = DESTINATION_TYPE.DESTINATION_TYPE_FILE;

            // Base header
            IWaveformHeader header = wfmPkg.GetWaveformHeader();
            // A null description is written as an empty string.
            header.Platform_Description = waveform.Description ?? string.Empty;
            header.License_Specification = waveform.Feature;
            SignalStudioFileReader.KeepHeaderToSubscriptionDisabled(header);
            // Regex.IsMatch with this literal pattern works as a substring test. When the
            // specification does not yet contain "N7614EMBC", LicenseChecker.Combine merges that
            // token with the current value. When it already does, the value is left alone, so the
            // token is never added twice.
            if (!Regex.IsMatch(header.License_Specification, "N7614EMBC"))
            {
                header.License_Specification = LicenseChecker.Combine("N7614EMBC", header.License_Specification);
            }
            header.ADS_RequiredOption = waveform.ModelNumber;
            header.ADS_ClockRate = waveform.SampleRate;
            header.Platform_FrequencyOffset = waveform.BasebandFrequencyOffset;
            header.Platform_SampleRate = waveform.SampleRate;
            header.Platform_RuntimeScaling = (float)waveform.RuntimeScaling;
            header.MultiChannelGen_RelativePower = waveform.RelativePower;
            // A PeakPower of -999 or lower is treated as having no value, and RelativePower is
            // written instead. For example, PeakPower -999 with RelativePower -3 writes -3.
            header.Platform_PeakPower = (waveform.PeakPower <= -999)
                                      ? waveform.RelativePower
                                      : waveform.PeakPower;
            header.Platform_Event1Routing = (byte)PARTIALS_ENUMS.MarkerRouting.Marker1;
            header.Platform_Event2Routing = (byte)PARTIALS_ENUMS.MarkerRouting.Marker2;
            header.Platform_Event3Routing = (byte)PARTIALS_ENUMS.MarkerRouting.Marker3;
            header.Platform_Event4Routing = (byte)PARTIALS_ENUMS.MarkerRouting.Marker4;

            // License_Specification_Version
            // This is a required field as of this version so hardcode to 1.
            header.License_Specification_Version = (byte)1;
            // The release date field is written as zero.
            header.AUS_GeneratingSoftwareReleaseDate = (uint)0;

            // Each filter setting maps to the library's filter type, and Disabled maps to User. A
            // value not listed in one of these switches leaves that header field as the package
            // created it.
            switch (waveform.IQModFilter)
            {
                case PARTIALS_ENUMS.IQModFilter.Disabled: header.EsgPsg_IqModFilter = (float)ModulationFilterType.User; break;
                case PARTIALS_ENUMS.IQModFilter.Wide: header.EsgPsg_IqModFilter = (float)ModulationFilterType.Wide; break;
                case PARTIALS_ENUMS.IQModFilter.Standard: header.EsgPsg_IqModFilter = (float)ModulationFilterType.Standard; break;
                case PARTIALS_ENUMS.IQModFilter.Enhanced: header.EsgPsg_IqModFilter = (float)ModulationFilterType.Enhanced; break;
            }

            switch (waveform.IQOutputFilter)
            {
                case PARTIALS_ENUMS.IQOutputFilter.Disabled: header.EsgPsg_IqOutputFilter = (float)OutputFilterType.User; break;
                case PARTIALS_ENUMS.IQOutputFilter.Standard: header.EsgPsg_IqOutputFilter = (float)OutputFilterType.Standard; break;
                case PARTIALS_ENUMS.IQOutputFilter.Wide: header.EsgPsg_IqOutputFilter = (float)OutputFilterType.Wide; break;
            }

            // Disabled writes the User type to all three attenuation fields. Any other mode writes
            // the numeric ModulationAttenuation to all three.
            switch (waveform.ModulationAttenuationMode)
            {
                case PARTIALS_ENUMS.ModulationAttenuationMode.Disabled:
                    header.Esg_ModAttenuation = (float)ModulationAttenuationType.User;
                    header.Psg_ModAttenuation = (float)ModulationAttenuationType.User;
                    header.Galleon_ModAttenuation = (float)ModulationAttenuationType.User;
                    break;
                default:
                    header.Esg_ModAttenuation = (float)waveform.ModulationAttenuation;
                    header.Psg_ModAttenuation = (float)waveform.ModulationAttenuation;
                    header.Galleon_ModAttenuation = (float)waveform.ModulationAttenuation;
                    break;
            }

            // Esg
            header.Platform_AlcHoldRouting = (byte)(int)waveform.MarkerRoutingAlcHold;
            header.Platform_PulseRouting = (byte)(int)waveform.MarkerRoutingPulse;
            header.Platform_AltPowerRouting = (byte)(int)waveform.MarkerRoutingAlternateAmplitude;
            // The boolean is stored as 1 or 0.
            header.Esg_HighCrestMode = (byte)((waveform.HighCrestEnabled) ? 1 : 0);

            // Psg
            header.Psg_HwOptTableRow = waveform.PsgHardwareOptimization;

            // COnfig_Platform
            header.Platform_MarkerPolarity =
                (ushort)(
                    ((waveform.Marker1Polarity == PARTIALS_ENUMS.Polarity.Reverse) ? 1 : 0) +
                    ((waveform.Marker2Polarity == PARTIALS_ENUMS.Polarity.Reverse) ? 2 : 0) +
                    ((waveform.Marker3Polarity == PARTIALS_ENUMS.Polarity.Reverse) ? 4 : 0) +
                    ((waveform.Marker4Polarity == PARTIALS_ENUMS.Polarity.Reverse) ? 8 : 0)
                );

            // Write realtime AWGN noise dsp metadata into waveform.

            if (waveform.Rms > 0)
                header.Platform_RMS = waveform.Rms;

            header.Platform_NoiseCnRatio = (float)waveform.CarrierToNoiseRatio;
            header.Platform_CarrierBandwidth = (double)waveform.CarrierBandwidth;
            // NoiseBandwidth passes through float before becoming double, so it is rounded to
            // single precision, unlike CarrierBandwidth.
            header.Platform_NoiseBandwidth = (double)((float)waveform.NoiseBandwidth);
            header.Platform_RealtimeNoiseState = (byte)((waveform.RealtimeAwgnEnabled) ? 1 : 0);

            // Write user filter metadata into waveform.
            if (waveform.ModulationFilterEnabled)
            {
                // A filter type is written only when the modulation filter is enabled and is User
                // (2) or U2TxParametric (3); otherwise the field keeps its package value. The
                // factor below is written in every case.
                if (waveform.ModulationFilter == PARTIALS_ENUMS.ModulationFilter.User)
                    header.ModulationFilter_Type = 2;
                else if (waveform.ModulationFilter == PARTIALS_ENUMS.ModulationFilter.U2TxParametric)
                    header.ModulationFilter_Type = 3;
            }
            header.ModulationFilter_Factor = (float)waveform.ModulationFilterFactor;

            return wfmPkg;
        }
    }
}
