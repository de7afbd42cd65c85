namespace SignalStudio
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Information about the current state of physical and virtual memory, filled by kernel32 GlobalMemoryStatus.
    /// The fields keep the native layout (DWORD, DWORD, then SIZE_T counts of bytes of a 64-bit process).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MEMORYSTATUS
    {
        /// <summary>
        /// The size of the structure, in bytes.
        /// </summary>
        public uint dwLength;

        /// <summary>
        /// The approximate percentage of physical memory that is in use.
        /// </summary>
        public uint dwMemoryLoad;

        /// <summary>
        /// The amount of actual physical memory, in bytes.
        /// </summary>
        public ulong dwTotalPhys;

        /// <summary>
        /// The amount of physical memory currently available, in bytes.
        /// </summary>
        public ulong dwAvailPhys;

        /// <summary>
        /// The current size of the committed memory limit, in bytes.
        /// </summary>
        public ulong dwTotalPageFile;

        /// <summary>
        /// The maximum amount of memory the current process can commit, in bytes.
        /// </summary>
        public ulong dwAvailPageFile;

        /// <summary>
        /// The size of the user-mode portion of the virtual address space of the calling process, in bytes.
        /// </summary>
        public ulong dwTotalVirtual;

        /// <summary>
        /// The amount of unreserved and uncommitted memory in the user-mode portion of the virtual address space of the calling process, in bytes.
        /// </summary>
        public ulong dwAvailVirtual;
    }
}
