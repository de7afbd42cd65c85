namespace SignalStudio
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents a buffer containing an array of byte values.
    /// </summary>
    public class RawByteBuffer : ByteBuffer
    {
        private byte[] array;
        private bool changed;

        /// <summary>
        /// Gets the length of a <see cref="RawByteBuffer"/>.
        /// </summary>
        public override long Length
        {
            get
            {
                return this.array.Length;
            }
        }

        /// <summary>
        /// Gets or sets the value of the current byte buffer at the given index.
        /// </summary>
        /// <param name="index">A 64-bit integer that represents the position to read from or write to.</param>
        public override byte this[long index]
        {
            get
            {
                // The index is cast to int, so only positions inside one array can be reached;
                // out-of-range indices throw from the array.
                return this.array[(int)index];
            }
            set
            {
                // Any indexed write marks the buffer changed, even if the same value is written.
                this.changed = true;
                this.array[(int)index] = value;
            }
        }

        /// <summary>
        /// Gets a value that determines whether the data in the buffer has changed.
        /// </summary>
        public override bool Changed
        {
            get
            {
                return this.changed;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RawByteBuffer"/> class.
        /// </summary>
        /// <param name="numberOfBytes">The number of bytes in this instance.</param>
        public RawByteBuffer(int numberOfBytes)
        {
            this.array = new byte[numberOfBytes];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RawByteBuffer"/> class.
        /// </summary>
        /// <param name="array">The underlying byte array.</param>
        public RawByteBuffer(byte[] array)
        {
            // The caller's array is used as the store itself, and the buffer starts out marked
            // changed, unlike the size constructor.
            this.array = array;
            this.changed = true;
        }

        /// <summary>
        /// Converts to an array representing the byte buffer if the byte buffer contains an entire array.
        /// </summary>
        /// <returns>An array if the byte buffer contains an entire array; otherwise, null.</returns>
        public override byte[] ToArray()
        {
            // Returns the backing array itself, so writes made through it do not set Changed.
            return this.array;
        }

        /// <summary>
        /// Copies a block of bytes from a <see cref="RawByteBuffer"/> object to an array.
        /// </summary>
        /// <param name="index">The index of a <see cref="RawByteBuffer"/> that should be copied from.</param>
        /// <param name="data">An array that receives the data.</param>
        public override void Read(long index, byte[] data)
        {
            this.Check(index, data);
            // Check only tests that index < Length; Buffer.BlockCopy throws if index + data.Length
            // runs past the end or the index is negative.
            Buffer.BlockCopy(this.array, (int)index, data, 0, data.Length);
        }

        /// <summary>
        /// Copies a block of bytes to a <see cref="RawByteBuffer"/> object from an array.
        /// </summary>
        /// <param name="index">The index of the <see cref="RawByteBuffer"/> that should be paste to.</param>
        /// <param name="data">An array containing the data.</param>
        public override void Write(long index, byte[] data)
        {
            this.Check(index, data);
            this.changed = true;
            Buffer.BlockCopy(data, 0, this.array, (int)index, data.Length);
        }

        /// <summary>
        /// Copies a block of bytes from a <see cref="RawByteBuffer"/> object to an array.
        /// </summary>
        /// <param name="index">The index of a <see cref="RawByteBuffer"/> that should be copied from.</param>
        /// <param name="data">An array that receives the data.</param>
        public override void Read(long index, SpannedArray<byte> data)
        {
            this.Check(index, data);
            data.CopyFrom(this.array, (int)index, 0, data.Length);
        }

        /// <summary>
        /// Copies a block of bytes to a <see cref="RawByteBuffer"/> object from an array.
        /// </summary>
        /// <param name="index">The index of the <see cref="RawByteBuffer"/> that should be paste to.</param>
        /// <param name="data">An array containing the data.</param>
        public override void Write(long index, SpannedArray<byte> data)
        {
            this.Check(index, data);
            this.changed = true;
            // Unlike the byte[] overload, this overload truncates at the end of the array.
            // Example: length 10, index 8, 5 bytes → 2 bytes copied.
            data.CopyTo(this.array, 0, (int)index, Math.Min(this.array.Length - (int)index, data.Length));
        }

        private void Check(long index, IList<byte> data)
        {
            // The index is tested before data, so an out-of-range index is reported even when data
            // is null.
            if (index >= this.array.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // After disposal Length and every access throw NullReferenceException.
            this.array = null;
        }
    }
}
