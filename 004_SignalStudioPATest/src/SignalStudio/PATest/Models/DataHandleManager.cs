/*
 * Converts between instrument data handles and in-memory Waveform objects for the PA test, caching
 * one handle per Waveform property. Callers name the target property with a lambda such as () =>
 * CfrInput. Its member name keys the dictionary and is used to read and write that property by
 * reflection through Function.GetProperty and SetProperty. DataHandleToWaveform reuses a cached
 * waveform when the handle id matches; otherwise it loads a protected file through GetWaveform or
 * reads an unprotected complex array. WaveformToDataHandle and SetWaveform go the other way and
 * refresh the cache, while raw byte payloads travel through NonWaveformToDataHandle and
 * DataHandleToNonWaveform packed into a protected waveform file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using Agilent.BasebandStudio.Licensing2;
using SignalStudio.Models;
using SignalStudio.PATest.Engine;
using SignalStudio.Engine;
using System.IO;

namespace SignalStudio.PATest.Models
{
    public class DataHandleManager
    {
        /// <summary>
        /// Maps a Waveform property name to the handle its current value came from. Entries are
        /// overwritten but never removed, so a property keeps its last handle until it is replaced.
        /// </summary>
        Dictionary<string, DataHandle> dict = new Dictionary<string, DataHandle>();

        public Waveform WaveformOutput { get; set; }
        public Waveform CfrInput { get; set; }
        public Waveform CfrOutput { get; set; }
        public Waveform DpdReference { get; set; }
        public Waveform DpdPAin { get; set; }
        public Waveform DpdPAout { get; set; }
        public Waveform Predistorted { get; set; }
        public Waveform AmAm_X { get; set; }
        public Waveform AmAm_Y { get; set; }
        public Waveform ETInput { get; set; }

        public Waveform DataHandleToWaveform(IDataHandle iHandle, Expression<Func<Waveform>> func)
        {
            if (iHandle as DataHandle == null)
                return null;
            Waveform waveform = null;
            var dataHandle = iHandle as DataHandle;
            // Only the lambda's member name is used. It must name one of the Waveform properties
            // above, since it is later used to get and set that property.
            var propertyName = func.GetMemberInfo().Name;
            DataHandle dataHandle2;
            if (dict.TryGetValue(propertyName, out dataHandle2))
            {
                // Same property and same handle id: the stored property value is returned as is. A
                // different id falls through to a rebuild, which replaces this entry below.
                if (dataHandle.Id == dataHandle2.Id)
                {
                    waveform = Function.GetProperty(this, propertyName) as Waveform;
                    return waveform;
                }
            }
            else
            {
                // With no entry for this property yet, a waveform cached under any other property
                // from the same handle id is reused. FirstOrDefault yields a default pair with a
                // null key when nothing matches.
                var kv = dict.FirstOrDefault(x => x.Value.Id == dataHandle.Id);
                if (kv.Key != null)// find a cached handle
                {
                    waveform = Function.GetProperty(this, kv.Key) as Waveform;
                    if (waveform != null) //find a cached waveform
                        return waveform;
                }
            }

            //create a new waveform if not find in cache
            Complex[] complexArray = null;
            byte[] markers = null;
            IWaveformHeader header = null;
            // Protected handles are read from their file together with markers and header.
            // Unprotected handles supply only samples, so markers and header stay null and the
            // header block below is skipped.
            if (dataHandle.IsProtected)
            {
                DataHandleManager.GetWaveform(dataHandle, out complexArray, out markers, out header);
            }
            else
            {
                complexArray = dataHandle.GetDataArray() as Complex[];
            }
            // This also fires for a protected handle whose file does not exist, because
            // GetWaveform then leaves complexArray null.
            if (complexArray == null)
                throw new ArgumentException("The data handle is invalid. The data handle should be created from a waveform or complex array.");
            waveform = new SmallWaveform64(complexArray);
            if (markers != null)
                waveform.WriteMarkers(0, markers);

            if (header != null)
            {
                waveform.Feature = header.License_Specification;

                waveform.BasebandFrequencyOffset = header.Platform_FrequencyOffset;
                waveform.Rms = header.Platform_RMS;
                waveform.Description = header.Platform_Description;
                waveform.RelativePower = header.MultiChannelGen_RelativePower;
                waveform.RuntimeScaling = header.Platform_RuntimeScaling;

                waveform.MarkerRoutingAlcHold = (MarkerRouting)header.Platform_AlcHoldRouting;
                waveform.MarkerRoutingPulse = (MarkerRouting)header.Platform_PulseRouting;
                waveform.MarkerRoutingAlternateAmplitude = (MarkerRouting)header.Platform_AltPowerRouting;

                // Each marker's polarity is one bit of Platform_MarkerPolarity, from bit 0 for
                // marker 1 up to bit 3 for marker 4. For example, 0x05 gives markers 1 and 3 the
                // value 1 and markers 2 and 4 the value 0.
                waveform.Marker1Polarity = (Polarity)(header.Platform_MarkerPolarity & 0x01);
                waveform.Marker2Polarity = (Polarity)((header.Platform_MarkerPolarity & 0x02) >> 1);
                waveform.Marker3Polarity = (Polarity)((header.Platform_MarkerPolarity & 0x04) >> 2);
                waveform.Marker4Polarity = (Polarity)((header.Platform_MarkerPolarity & 0x08) >> 3);

                // Attenuation is set to a fixed normalize mode of -2.0 instead of being taken from
                // the header.
                waveform.ModulationAttenuationMode = ModulationAttenuationMode.Normalize;
                waveform.ModulationAttenuation = -2.0;

                waveform.SampleRate = header.Platform_SampleRate;
            }
            // The handle and new waveform are cached under the requested property, so the next
            // call with the same handle id returns this waveform without reloading.
            dict[propertyName] = dataHandle;
            Function.SetProperty(this, propertyName, waveform);
            return waveform;
        }

        public void SetWaveform(IDataHandle iHandle, Expression<Func<Waveform>> func, Waveform waveform)
        {
            // Caches an already built waveform for a handle without loading anything. Input that
            // is not a DataHandle leaves the cache unchanged.
            var dataHandle = iHandle as DataHandle;
            if (dataHandle == null)
                return;
            var propertyName = func.GetMemberInfo().Name;
            dict[propertyName] = dataHandle;
            Function.SetProperty(this, propertyName, waveform);
        }

        /// <summary>
        /// Processes the waveform with its own Feature, then exports it to a temp file named after
        /// the target property and wraps that file in a new handle. The waveform's name is
        /// overwritten with the property name, and both the handle and the waveform are cached.
        /// </summary>
        public DataHandle WaveformToDataHandle(PATestApplication app, Expression<Func<Waveform>> func, Waveform waveform)
        {
            var propertyName = func.GetMemberInfo().Name;
            var player = new SignalStudio.PATest.Engine.WaveformPlayer(app, waveform);
            player.Process(waveform.Feature);
            waveform.WaveformName = propertyName;
            waveform.UpdateExportService(app.Get<ExportServiceBase>());
            waveform.ExportToTempFile(propertyName);
            var dataHandle = DataHandleActivator.CreateFromWaveformFile(waveform.OutputFileName) as DataHandle;
            dict[propertyName] = dataHandle; //cached
            Function.SetProperty(this, propertyName, waveform);
            return dataHandle;
        }

        public byte[] DataHandleToNonWaveform(IDataHandle iHandle)
        {
            if (iHandle as DataHandle == null)
                return null;
            var dataHandle = iHandle as DataHandle;
            byte[] byteNonWaveform = null;
            // Only protected handles yield non-waveform bytes. An unprotected handle, like input
            // that is not a DataHandle, yields null.
            if (dataHandle.IsProtected)
            {
                DataHandleManager.GetNonWaveform(dataHandle, out byteNonWaveform);
            }
            else
            {
                return null;
            }
            return byteNonWaveform;
        }

        public DataHandle NonWaveformToDataHandle(PATestApplication app, string fileName, byte[] dataSource, string feature)
        {
            // Null or empty payloads produce no file and a null handle.
            if (dataSource == null || dataSource.Length == 0)
                return null;

            IWaveformPkg2 connector = WaveformPkg2.CreateInstance();
            connector.DestinationType = DESTINATION_TYPE.FILEONLY;
            IWaveformHeader waveformHeader = connector.GetWaveformHeader();

            LicenseProvider2 licenseProvider = LicenseProvider2.CreateInstance();

            // The bytes are packed as 4-byte samples. reliableLen rounds the count up to whole
            // samples, and lengthDiff is the zero padding added at the end. For 10 bytes,
            // remainder is 2, lengthDiff is 2, reliableLen is 3 and newLength is 12.
            int dataSourceLength = dataSource.Length;
            int remainder = dataSource.Length % 4;
            int lengthDiff = remainder != 0 ? 4 - remainder : 0;
            int reliableLen = (dataSource.Length + 3) / 4;
            int newLength = reliableLen * 4;

            // The padding byte count, from 0 to 3, is written into the Platform_SampleRate header
            // field instead of a real sample rate.
            waveformHeader.Platform_SampleRate = lengthDiff;
            waveformHeader.License_Specification = feature;
            // ADS_RequiredOption for waveform protection
            waveformHeader.ADS_RequiredOption = "Non_Waveform";
            // The version info license_Specification_Version for waveform protection
            waveformHeader.License_Specification_Version = 1;

            var fileNameDownLoad = Waveform.GetTempWaveformFileName(fileName);
            connector.FileName = fileNameDownLoad;

            // The temp file's folder must exist before the package writes the file.
            StaticMethods.CreateDirectory(Path.GetDirectoryName(fileNameDownLoad));
            connector.DownloadWaveformBegin(32767, reliableLen, false);
            // Padding is needed only when the length is not a multiple of 4. Otherwise the whole
            // array is sent as a single block.
            if (lengthDiff != 0)
            {
                // Download in blocks
                const int BlockSize = 4096;
                byte[] reliableDataBlock = new byte[newLength < BlockSize ? newLength : BlockSize];
                int blockNum = newLength / BlockSize;
                int remainSamples = newLength % BlockSize;
                int left = dataSourceLength;
                // Full 4096-byte blocks are copied straight from the source. Only a block that
                // runs past the source end is zero-filled and receives BlockSize - lengthDiff real
                // bytes. For 8190 bytes, newLength is 8192, so two blocks run and the second
                // copies 4094 bytes plus 2 zeros.
                for (int i = 0; i < blockNum; i++)
                {
                    left -= BlockSize;
                    if (left >= 0)
                    {
                        Array.Copy(dataSource, i * BlockSize, reliableDataBlock, 0, BlockSize);
                    }
                    else
                    {
                        Array.Clear(reliableDataBlock, 0, BlockSize);
                        Array.Copy(dataSource, i * BlockSize, reliableDataBlock, 0, BlockSize - lengthDiff);
                    }

                    connector.DownloadWaveformBlock(ref reliableDataBlock);
                }

                // The tail shorter than BlockSize covers the last remainSamples bytes of the
                // padded length, and its final lengthDiff bytes stay zero. With 10 bytes, this
                // single 12-byte block carries the whole payload.
                if (remainSamples > 0)
                {
                    // Remaining sample points smaller than BlockSize
                    byte[] lastBlock = new byte[remainSamples];
                    Array.Clear(lastBlock, 0, remainSamples);
                    Array.Copy(dataSource, blockNum * BlockSize, lastBlock, 0, remainSamples - lengthDiff);
                    connector.DownloadWaveformBlock(ref lastBlock);
                }
            }
            else
            {
                connector.DownloadWaveformBlock(ref dataSource);
            }
            // The download is closed before the file is opened as a handle.
            connector.DownloadWaveformEnd();

            var result = DataHandleActivator.CreateFromWaveformFile(fileNameDownLoad) as DataHandle;
            return result;
        }

        public static void GetWaveform(IDataHandle handle, out Complex[] complexArray, out byte[] markers, out IWaveformHeader header)
        {
            // All outputs start null, so callers get nulls when the handle is not a DataHandle,
            // its file is missing or it is not protected.
            complexArray = null;
            markers = null;
            header = null;
            var dataHandle = handle as DataHandle;
            if (dataHandle == null || !File.Exists(dataHandle.FileName))
                return;

            if (dataHandle.IsProtected)
            {
                WaveformLoader.ReadWaveform(dataHandle.FileName, out complexArray, out markers);
                header = WaveformLoader.GetWaveformHeader(dataHandle.FileName);
                SignalStudioFileReader.KeepHeaderToSubscriptionDisabled(header);
            }
        }

        /// <summary>
        /// Get NonWaveform protected data from input WaveformFile.
        /// </summary>
        /// <param name="handle">A Data Handle.</param>
        /// <param name="byteArray">Byte[] of non-waveform data. </param>
        public static void GetNonWaveform(IDataHandle handle, out byte[] byteArray)
        {
            // Stays null for input that is not a DataHandle, a missing file or an unprotected
            // handle.
            byteArray = null;
            var dataHandle = handle as DataHandle;
            if (dataHandle == null || !File.Exists(dataHandle.FileName))
                return;

            //Retrieve a new waveform protected data from the input 
            if (dataHandle.IsProtected)
            {
                byteArray = WaveformLoader.ReadByteNonWaveform(dataHandle.FileName);
            }
        }
    }
}
