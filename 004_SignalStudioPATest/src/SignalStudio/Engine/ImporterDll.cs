/*
 * Wraps a native importer object from Importer.dll in a managed class: the constructor creates the
 * native object, each Call* method passes its handle to the matching export, and Dispose or the
 * finalizer releases it once. Callers use the native calls in a fixed order: open a file, check
 * the header length, read header, data and marker bytes, then close. Each buffer read allocates
 * unmanaged memory of the requested size, lets the native side fill it, copies it into the
 * caller's byte array and frees it again.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using System.Reflection;

namespace SignalStudio.Engine
{
  [Obfuscation(Exclude=false)] 
    internal class ImporterDll : IDisposable
    {

        #region imported dll methods
        /// <summary>
        /// Every import below binds to this library by name, and ExactSpelling means the entry
        /// points must match these names exactly, with no A/W suffix lookup.
        /// </summary>
        const string dllname = "Importer.dll";

        [DllImport(dllname, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern System.IntPtr CreateBlockImporter();

        [DllImport(dllname, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern void DisposeImporter(System.IntPtr obj);

        [DllImport(dllname, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern int GetKey(System.IntPtr obj);

        [DllImport(dllname, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern void Close(System.IntPtr obj);

        /// <summary>
        /// Both Open overloads marshal the file name as UTF-16 while the other imports use ANSI;
        /// this form also takes a pointer to key bytes.
        /// </summary>
        [DllImport(dllname, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern bool Open(System.IntPtr obj, string filename, System.IntPtr key);

        [DllImport(dllname, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern bool Open(System.IntPtr obj, string filename);

        /// <summary>
        /// EntryPoint maps the managed name GetHeaderLength to the native export GetHeaderLen.
        /// </summary>
        [DllImport(dllname, EntryPoint = "GetHeaderLen", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern int GetHeaderLength(System.IntPtr obj);

        [DllImport(dllname, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern bool SupportsTCA(System.IntPtr obj);

        [DllImport(dllname, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern int GetHeader(System.IntPtr obj, System.IntPtr hdr, int len);

        [DllImport(dllname, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern Int64 GetDataLen(System.IntPtr obj);

        [DllImport(dllname, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern int GetData(System.IntPtr obj, System.IntPtr data, int len);

        [DllImport(dllname, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern int GetMarkers(System.IntPtr obj, System.IntPtr mkr, int len);
        #endregion

        /// <summary>
        /// Handle to the native importer; it is set to IntPtr.Zero after release, which is what
        /// lets Dispose free it only once.
        /// </summary>
        System.IntPtr m_pNativeObject;//native object

        #region Constructor and Destructor
        public ImporterDll()
        {
            m_pNativeObject = CreateBlockImporter();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases the native object at most once: zeroing the handle makes a later call, whether
        /// from Dispose or from the finalizer, skip DisposeImporter. bDisposing is true only on the
        /// explicit Dispose path.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            // Free C++ object.
            if (m_pNativeObject != IntPtr.Zero)
            {
                DisposeImporter(m_pNativeObject);
                m_pNativeObject = IntPtr.Zero;
            }

            if (bDisposing)
            {
                // Suppress finalization.
                GC.SuppressFinalize(this);
            }
        }

        ~ImporterDll()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
        #endregion
        
        public void CallClose()
        {
            Close(m_pNativeObject);
        }
        
        /// <summary>
        /// Copies the key bytes into a temporary unmanaged block, passes it to native Open and
        /// frees it right after, so the pointer is valid only while that call runs. k must not be
        /// null, and its whole length is copied.
        /// </summary>
        public bool CallOpen(string filename, ref byte[] k)
        {
            IntPtr buffer = Marshal.AllocHGlobal(k.Length);
            Marshal.Copy(k, 0, buffer, k.Length);
            bool result = Open(m_pNativeObject, filename, buffer);
            Marshal.FreeHGlobal(buffer);
            return result;
        }

        /// <summary>
        /// Builds the key from the native importer itself: GetKey's int becomes four bytes via
        /// BitConverter in the machine's byte order, GenKey stretches them to 16, and those go to
        /// the keyed Open.
        /// </summary>
        public bool CallOpen(string filename)
        {
            byte[] k = GenKey(BitConverter.GetBytes(CallGetKey()));
            bool result = CallOpen(filename, ref k);
            return result;
        }

        /// <summary>
        /// Produces 16 bytes by XORing each entry of encw with p[j], where j cycles 0..3 within
        /// each group of four; for index 4*i+j, for example i=2 and j=1, k[9] = encw[9] ^ p[1]. p
        /// must hold at least four bytes.
        /// </summary>
        private byte[] GenKey(byte[] p)
        {
             byte[] k = new byte[16];
             int index = 0;
             byte[] encw = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            for (int i=0; i<4;i++)
                for(int j=0; j<4;j++)
                {
                    index = 4*i+j;
                    k[index] = (byte) (encw[index] ^ p[j]);
                }
            return k;
        }
        private int CallGetKey()
        {
            return GetKey(m_pNativeObject);
        }

        public int CallGetHeaderLen()
        {
            return GetHeaderLength(m_pNativeObject);
        }

        public bool CallSupportsTCA()
        {
            return SupportsTCA(m_pNativeObject);
        }

        /// <summary>
        /// The cast narrows the 64-bit native length to int; the waveform loader treats the result
        /// as a count of 4-byte samples.
        /// </summary>
        public int CallGetDataLen()
        {
            return (int)GetDataLen(m_pNativeObject);
        }

        /// <summary>
        /// The caller's array must hold at least len bytes, because len bytes are copied back
        /// whatever count the native call reports; that reported count is the return value.
        /// CallGetData and CallGetMarkers follow the same pattern.
        /// </summary>
        public int CallGetHeader(ref byte[] header, int len)
        {
            IntPtr hdr = Marshal.AllocHGlobal(len);
            int numBytesCopied = GetHeader(m_pNativeObject, hdr, len);
            Marshal.Copy(hdr, header, 0, len);
            Marshal.FreeHGlobal(hdr);
            return numBytesCopied;
        }

        public int CallGetData(ref byte[] data, int len)
        {
            IntPtr buffer = Marshal.AllocHGlobal(len);
            int numBytesCopied = GetData(m_pNativeObject, buffer, len);
            Marshal.Copy(buffer, data, 0, len);           
            Marshal.FreeHGlobal(buffer);
            return numBytesCopied;
        }

        public int CallGetMarkers(ref byte[] marker, int len)
        {
            IntPtr mrk = Marshal.AllocHGlobal(len);
            int numBytesCopied = GetMarkers(m_pNativeObject, mrk, len);
            Marshal.Copy(mrk, marker, 0, len);
            Marshal.FreeHGlobal(mrk);
            return numBytesCopied;
        }

        /// <summary>
        /// A header length of zero or below counts as an unrecognised file; the loader checks this
        /// after every open, before reading anything else.
        /// </summary>
        public bool CallIsHeaderValid()
        {
            int hdrlen = CallGetHeaderLen();
            return (hdrlen > 0);
        }

    }
}
