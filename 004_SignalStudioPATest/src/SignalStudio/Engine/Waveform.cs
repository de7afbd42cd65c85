using System;
using System.Linq;
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace SignalStudio.Engine
{
	#region Waveform Loader
  [Obfuscation(Exclude = false)] 
	internal static class WaveformLoader
	{
        /// <summary>
        /// Returns the raw header bytes wrapped in a WaveformHeader, or null when the file is
        /// missing or its header length is not positive.
        /// </summary>
        internal static IWaveformHeader GetWaveformHeader(string fileName)
        {
            if (System.IO.File.Exists(fileName) == false)
            {
                return null;
            }
            
            IWaveformHeader header = null;
            ImporterDll importer = new ImporterDll();

            try
            {
                importer.CallOpen(fileName);
                if (!importer.CallIsHeaderValid())//if this is not a bswv or a wav file
                {
                    importer.CallClose();
                    return null;
                }
                // The array is sized from the native header length and filled in one call.
                byte[] hdr = new byte [importer.CallGetHeaderLen()];
                importer.CallGetHeader(ref hdr, hdr.Length);
                header = new WaveformHeader();
                header.Header = hdr;
            }
            finally
            {
                importer.CallClose();
            }
            return header;
        }
        /// <summary>
        /// Returns the sample count the importer reports, or 0 for a missing file or an
        /// unrecognised header.
        /// </summary>
        internal static int GetWaveformLength(string fileName)
        {
            if (System.IO.File.Exists(fileName) == false)
            {
                return 0;
            }

            int dataLen = 0;
            ImporterDll importer = new ImporterDll();

            try
            {
                importer.CallOpen(fileName);
                if (!importer.CallIsHeaderValid())//if this is not a bswv or a wav file
                {
                    importer.CallClose();
                    return dataLen;
                }
                dataLen = importer.CallGetDataLen();
            }
            finally
            {
                importer.CallClose();
            }
            return dataLen;
        }

        /// <summary>
        /// Returns the sample bytes undecoded, read in chunks of up to 32768 bytes.
        /// </summary>
        internal static byte[] ReadByteWaveform(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("fileName");
            }
            byte[] waveform = null;
            ImporterDll importer = new ImporterDll();
            try
            {
                importer.CallOpen(fileName);
                if (!importer.CallIsHeaderValid())//if this is not a bswv or a wav file
                {
                    importer.CallClose();
                    return null;
                }
                byte[] hdr = new byte[importer.CallGetHeaderLen()];
                importer.CallGetHeader(ref hdr, hdr.Length);
                IWaveformHeader header = new WaveformHeader();
                header.Header = hdr;
                int dataLen = importer.CallGetDataLen();
                // dataLen counts 4-byte samples, so the byte array is four times longer.
                waveform = new byte[dataLen * 4];

                long len = waveform.LongLength;
                long byteLen = len;
                byte[] buffer = new byte[32768];
                int idx = 0;
                // Example: 10000 samples means 40000 bytes, read as 32768 and then 7232. If the
                // importer returns zero or less, the loop stops and the rest of the array stays
                // zero.
                while (byteLen > 0)
                {
                    int chunkSize = (int)Math.Min(buffer.Length, byteLen);
                    chunkSize = importer.CallGetData(ref buffer, chunkSize);
                    if (chunkSize <= 0)
                    {
                        break;
                    }
                    for (int i = 0, Count = chunkSize; i < Count; i++)
                    {
                        waveform[idx] = buffer[i];
                        idx++;
                    }
                    byteLen -= chunkSize;
                }
            }
            finally
            {
                importer.CallClose();
            }
            return waveform;
        }
        /// <summary>
        /// Decodes each 4-byte sample into single-precision I/Q values in roughly -1..1. A null
        /// name or missing file throws, and an unrecognised header gives null.
        /// </summary>
        internal static ComplexF[] ReadFloatWaveform(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("fileName");
            }
            ComplexF[] waveform = null;
            ImporterDll importer = new ImporterDll();
            try
            {
                importer.CallOpen(fileName);
                if (!importer.CallIsHeaderValid())//if this is not a bswv or a wav file
                {
                    importer.CallClose();
                    return null;
                }
                byte[] hdr = new byte[importer.CallGetHeaderLen()];
                importer.CallGetHeader(ref hdr, hdr.Length);
                IWaveformHeader header = new WaveformHeader();
                header.Header = hdr;
                int dataLen = importer.CallGetDataLen(); 
                waveform = new ComplexF[dataLen];

                long len = importer.CallGetDataLen() * 4;
                long byteLen = len;
                byte[] buffer = new byte[32768];
                int idx = 0;
                while (byteLen > 0)
                {
                    int chunkSize = (int)Math.Min(buffer.Length, byteLen);
                    chunkSize = importer.CallGetData(ref buffer, chunkSize);
                    if (chunkSize <= 0)
                    {
                        break;
                    }
                    int offset = 0;
                    // Only whole 4-byte samples in the chunk are decoded; a full 32768-byte chunk
                    // yields 8192 samples, and idx carries on across chunks.
                    for (int i = 0, Count = chunkSize / 4; i < Count; i++)
                    {
                        // Byte pair to short: bytes 0x7F,0xFF give (0x7F<<8)+0xFF = 32767, which
                        // scales to 1.0; bytes 0x80,0x00 give 32768, which the short cast wraps to
                        // -32768, scaling to about -1.00003.
                        short fi = buffer[offset++];
                        fi = (short)((fi << 8) + buffer[offset++]);

                        short fq = buffer[offset++];
                        fq = (short)((fq << 8) + buffer[offset++]);
                        waveform[idx].Real =  (float)fi / 32767;
                        waveform[idx].Imaginary =  (float)fq / 32767;
                        idx++;
                    }
                    byteLen -= chunkSize;
                }
            }
            finally
            {
                importer.CallClose();
            }
            return waveform;
        }
        /// <summary>
        /// Same decoding as ReadFloatWaveform, but into double-precision Complex values.
        /// </summary>
        internal static Complex[] ReadDoubleWaveform(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("fileName");
            }
            Complex[] waveform = null;
            ImporterDll importer = new ImporterDll();
            try
            {
                importer.CallOpen(fileName);
                if (!importer.CallIsHeaderValid())//if this is not a bswv or a wav file
                {
                    importer.CallClose();
                    return null;
                }
                byte[] hdr = new byte[importer.CallGetHeaderLen()];
                importer.CallGetHeader(ref hdr, hdr.Length);
                IWaveformHeader header = new WaveformHeader();
                header.Header = hdr;
                int dataLen = importer.CallGetDataLen(); 
                waveform = new Complex[dataLen];

                long len = importer.CallGetDataLen() * 4;
                long byteLen = len;
                byte[] buffer = new byte[32768];
                int idx = 0;
                while (byteLen > 0)
                {
                    int chunkSize = (int)Math.Min(buffer.Length, byteLen);
                    chunkSize = importer.CallGetData(ref buffer, chunkSize);
                    if (chunkSize <= 0)
                    {
                        break;
                    }
                    int offset = 0;
                    for (int i = 0, Count = chunkSize / 4; i < Count; i++)
                    {
                        short fi = buffer[offset++];
                        fi = (short)((fi << 8) + buffer[offset++]);

                        short fq = buffer[offset++];
                        fq = (short)((fq << 8) + buffer[offset++]);
                        waveform[idx].Real = (double)fi / 32767;
                        waveform[idx].Imaginary = (double)fq / 32767;
                        idx++;
                    }
                    byteLen -= chunkSize;
                }
            }
            finally
            {
                importer.CallClose();
            }
            return waveform;
        }
        /// <summary>
        /// Collects marker bytes into an array with one slot per sample. Each GetMarkers call reads
        /// up to 8192 bytes and each returned count is appended in order; the loop stops when the
        /// byte budget is spent or the importer returns zero or less.
        /// </summary>
        internal static byte[] ReadMarkers(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("fileName");
            }
            byte[] markers = null;
            ImporterDll importer = new ImporterDll();
            try
            {
                importer.CallOpen(fileName);
                if (!importer.CallIsHeaderValid())//if this is not a bswv or a wav file
                {
                    importer.CallClose();
                    return null;
                }
                byte[] hdr = new byte[importer.CallGetHeaderLen()];
                importer.CallGetHeader(ref hdr, hdr.Length);
                IWaveformHeader header = new WaveformHeader();
                header.Header = hdr;
                int dataLen = importer.CallGetDataLen(); 
                markers = new byte[dataLen];

                long len = importer.CallGetDataLen() * 4;//length in bytes
                long byteLen = len;
                byte[] mkrBuffer = new byte[8192];//8K
                int totalMkrs = 0;
                while (byteLen > 0)
                {
                    int chunkSize = (int)Math.Min(mkrBuffer.Length, byteLen);
                    chunkSize = importer.CallGetMarkers(ref mkrBuffer, chunkSize);
                    if (chunkSize <=0)
                    {
                        break;
                    }
                    for (int i = 0, Count = chunkSize; i < Count; i++)
                    {
                        markers[totalMkrs] = mkrBuffer[i];
                        totalMkrs++;
                    }
                    byteLen -= chunkSize;
                }
            }
            finally
            {
                importer.CallClose();
            }
            return markers;
        }
        /// <summary>
        /// Reads the header bytes, decoded samples and per-sample markers in a single pass. Returns
        /// false for an unrecognised header, a failed data read or any exception raised inside the
        /// try, and in that case the out arrays may be null or partly filled; a null or missing
        /// file name still throws.
        /// </summary>
        internal static bool ReadWaveform(string fileName, out Complex[] waveform,out byte[] markers, out byte[] header)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("fileName");
            }
            bool retVal = true;
            waveform = null;
            markers = null;
            header = null;
            ImporterDll importer = new ImporterDll();
            try
            {
                importer.CallOpen(fileName);
                if(!importer.CallIsHeaderValid())//if this is not a bswv or a wav file
                {
                    importer.CallClose();
                    return false;
                }
                header = new byte[importer.CallGetHeaderLen()];
                importer.CallGetHeader(ref header, header.Length);

                int dataLen = importer.CallGetDataLen(); 
                waveform = new Complex[dataLen];
                markers = new byte[dataLen];
                
                long len = importer.CallGetDataLen() * 4;
                long byteLen = len;
                // 32768 data bytes hold at most 8192 samples, so the 8192-byte marker buffer
                // always has room for one marker per sample of the chunk.
                byte[] buffer = new byte[32768];//32K
                byte[] mkrBuffer = new byte[8192];//8K
                int idx = 0;
                while (byteLen > 0)
                {
                    int chunkSize = (int)Math.Min(buffer.Length, byteLen);
                    chunkSize = importer.CallGetData(ref buffer, chunkSize);
                    if (chunkSize <= 0)
                    {
                        // A read that returns nothing before all bytes have arrived marks the
                        // whole read as failed, though the arrays keep what was already decoded.
                        retVal = false;
                        break;
                    }
                    // Requests exactly one marker byte per sample decoded from this chunk, so
                    // mkrBuffer[i] lines up with sample i of the chunk.
                    importer.CallGetMarkers(ref mkrBuffer, chunkSize/4);
                    int offset = 0;
                    for (int i = 0, Count = chunkSize / 4; i < Count; i++)
                    {
                        short fi = buffer[offset++];
                        fi = (short)((fi << 8) + buffer[offset++]);

                        short fq = buffer[offset++];
                        fq = (short)((fq << 8) + buffer[offset++]);
                        waveform[idx].Real = (double)fi / 32767;
                        waveform[idx].Imaginary = (double)fq / 32767;
                        markers[idx] = mkrBuffer[i];
                        idx++;
                    }
                    byteLen -= chunkSize;
                }
            }
            catch
            {
                retVal = false;
            }
            finally
            {
                importer.CallClose();
            }
            return retVal;
        }
        /// <summary>
        /// Same as the four-argument ReadWaveform, except that the header is only checked for
        /// validity and is not returned.
        /// </summary>
        internal static bool ReadWaveform(string fileName, out Complex[] waveform, out byte[] markers)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("fileName");
            }
            bool retVal = true;
            waveform = null;
            markers = null;
            ImporterDll importer = new ImporterDll();
            try
            {
                importer.CallOpen(fileName);
                if (!importer.CallIsHeaderValid())//if this is not a bswv or a wav file
                {
                    importer.CallClose();
                    return false;
                }
              
                int dataLen = importer.CallGetDataLen();
                waveform = new Complex[dataLen];
                markers = new byte[dataLen];

                long len = importer.CallGetDataLen() * 4;
                long byteLen = len;
                byte[] buffer = new byte[32768];//32K
                byte[] mkrBuffer = new byte[8192];//8K
                int idx = 0;
                while (byteLen > 0)
                {
                    int chunkSize = (int)Math.Min(buffer.Length, byteLen);
                    chunkSize = importer.CallGetData(ref buffer, chunkSize);
                    if (chunkSize <= 0)
                    {
                        retVal = false;
                        break;
                    }
                    importer.CallGetMarkers(ref mkrBuffer, chunkSize / 4);
                    int offset = 0;
                    for (int i = 0, Count = chunkSize / 4; i < Count; i++)
                    {
                        short fi = buffer[offset++];
                        fi = (short)((fi << 8) + buffer[offset++]);

                        short fq = buffer[offset++];
                        fq = (short)((fq << 8) + buffer[offset++]);
                        waveform[idx].Real = (double)fi / 32767;
                        waveform[idx].Imaginary = (double)fq / 32767;
                        markers[idx] = mkrBuffer[i];
                        idx++;
                    }
                    byteLen -= chunkSize;
                }
            }
            catch
            {
                retVal = false;
            }
            finally
            {
                importer.CallClose();
            }
            return retVal;
        }
        /// <summary>
        /// Returns the raw data bytes with the last delay bytes cut off, where delay is
        /// header.Platform_SampleRate cast to int. The data comes from one GetData call into a
        /// buffer of the full byte length. Example: 1000 samples and a delay of 100 give a
        /// 3900-byte result, and if the importer reports 4000 bytes the first 3900 are copied.
        /// </summary>
        internal static byte[] ReadByteNonWaveform(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("fileName");
            }
            byte[] waveform = null;
            ImporterDll importer = new ImporterDll();
            try
            {
                importer.CallOpen(fileName);
                if (!importer.CallIsHeaderValid())//if this is not a bswv or a wav file
                {
                    importer.CallClose();
                    return null;
                }
                byte[] hdr = new byte[importer.CallGetHeaderLen()];
                importer.CallGetHeader(ref hdr, hdr.Length);
                IWaveformHeader header = new WaveformHeader();
                header.Header = hdr;
                int dataLen = importer.CallGetDataLen();
                int delay = (int)header.Platform_SampleRate;

                waveform = new byte[dataLen * 4 - delay];

                long len = dataLen * 4;
                byte[] buffer = new byte[len];
                int reallen = importer.CallGetData(ref buffer, (int)len);   
                Array.Clear(waveform, 0, waveform.Length);
                Array.Copy(buffer, 0, waveform, 0, reallen - delay);
            }
            finally
            {
                importer.CallClose();
            }
            return waveform;
        }
    }
	#endregion
}
