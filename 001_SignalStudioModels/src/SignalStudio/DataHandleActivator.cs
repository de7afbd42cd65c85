/*
 * Builds DataHandle instances either around an in-memory array or as a protected reference to a
 * waveform file, giving each one a time-based id.
 */
using System;

namespace SignalStudio
{
    public class DataHandleActivator
    {
        /// <summary>
        /// Only for type float[], double[], complex[], complexf[]
        /// </summary>
        public static IDataHandle CreateFromArray(Array array)
        {
            var dataHandle = new DataHandle();

            // The handle's own hash code is mixed in, so handles created in the same clock tick
            // can still get different ids.
            dataHandle.Id = GenerateId(dataHandle.GetHashCode());
            dataHandle.InternalData = array;

            return dataHandle;
        }

        /// <summary>
        /// Only for binary file (wfm, binx, csvx)
        /// </summary>
        public static IDataHandle CreateFromWaveformFile(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            var path = System.IO.Path.GetFullPath(fileName);

            // The id mixes in the hash of the name as given, not of the resolved path. The array
            // stays null, so the save methods copy the file instead of writing data.
            var dataHandle = new DataHandle()
            {
                Id = GenerateId(fileName.GetHashCode()),
                FileName = path,
                IsProtected = true
            };

            return dataHandle;
        }

        public static int GenerateId(int code = 0)
        {
            var ticks = DateTime.Now.Ticks;

            // Drops the two lowest tick bits, keeps the low 32 bits and XORs in the code. For
            // example, ticks 40 gives 10, and with code 3 the id is 9. The result can be negative
            // and is not guaranteed to be unique.
            return (int)((ticks >> 2) & 0xFFFFFFFF) ^ code;
        }
    }
}
