namespace SignalStudio
{
    using System;

    /// <summary>
    /// Represents the base class from which all implementations of buffers containing arrays of byte values should derive.
    /// </summary>
    public abstract class ByteBuffer : IDisposable
    {
        /// <summary>
        /// When overridden in a derived class, gets the length of a <see cref="ByteBuffer"/>.
        /// </summary>
        public abstract long Length { get; }

        /// <summary>
        /// When overridden in a derived class, gets or sets the value of the current byte buffer at the given index.
        /// </summary>
        /// <param name="index">A 64-bit integer that represents the position to read from or write to.</param>
        public abstract byte this[long index] { get; set; }

        /// <summary>
        /// When overridden in a derived class, gets a value that determines whether the data in the buffer has changed.
        /// </summary>
        public abstract bool Changed { get; }

        /// <summary>
        /// When overridden in a derived class, copies data from a <see cref="ByteBuffer"/> object to an array.
        /// </summary>
        /// <param name="index">The index of a <see cref="ByteBuffer"/> that should be copied from.</param>
        /// <param name="data">An array that receives the data.</param>
        public abstract void Read(long index, byte[] data);

        /// <summary>
        /// When overridden in a derived class, copies data from an array to a <see cref="ByteBuffer"/> object.
        /// </summary>
        /// <param name="index">The index of the <see cref="ByteBuffer"/> that should be paste to.</param>
        /// <param name="data">An array containing the data.</param>
        public abstract void Write(long index, byte[] data);

        /// <summary>
        /// When overridden in a derived class, copies data from a <see cref="ByteBuffer"/> object to an array.
        /// </summary>
        /// <param name="index">The index of a <see cref="ByteBuffer"/> that should be copied from.</param>
        /// <param name="data">An array that receives the data.</param>
        public abstract void Read(long index, SpannedArray<byte> data);

        /// <summary>
        /// When overridden in a derived class, copies data from an array to a <see cref="ByteBuffer"/> object.
        /// </summary>
        /// <param name="index">The index of the <see cref="ByteBuffer"/> that should be paste to.</param>
        /// <param name="data">An array containing the data.</param>
        public abstract void Write(long index, SpannedArray<byte> data);

        /// <summary>
        /// Converts to an array representing the byte buffer if the byte buffer contains an entire array.
        /// </summary>
        /// <returns>An array if the byte buffer contains an entire array; otherwise, null.</returns>
        public virtual byte[] ToArray()
        {
            // The base class holds no whole array, so callers must expect null and use Read
            // instead.
            return null;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            // Standard dispose pattern: derived classes release their data in Dispose(bool), and
            // SuppressFinalize keeps a derived finalizer from running again after an explicit
            // Dispose.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
