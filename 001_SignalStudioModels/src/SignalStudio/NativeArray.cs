/*
 * Wraps unmanaged memory as fixed-size IList<T> collections of doubles, floats, bytes, Complex and
 * ComplexF values. An array either allocates its own block with Marshal.AllocHGlobal, which
 * Dispose or the finalizer frees, or wraps a pointer it does not own. CreateOnStack wraps a
 * caller's pointer and marks the array as on-stack, which adds its byte size to a per-thread tally
 * kept in NativeArray. Disposing such an array subtracts the same amount. Each typed subclass
 * keeps a typed pointer for direct indexing, while the base class routes interface indexing
 * through GetValue and SetValue.
 */
namespace SignalStudio
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Static bookkeeping of how many bytes of on-stack arrays each managed thread currently holds.
    /// </summary>
    public class NativeArray
    {
        /// <summary>
        /// Maps ManagedThreadId to the total bytes of live on-stack arrays created on that thread.
        /// A thread with none has no entry rather than a zero.
        /// </summary>
        internal static ConcurrentDictionary<int, int> s_dict = new ConcurrentDictionary<int, int>();

        /// <summary>
        /// The pointer is not owned: MemoryAllocated stays false, so Dispose never frees it and
        /// only lowers the tally. The caller must keep the memory valid for as long as the wrapper
        /// is used.
        /// </summary>
        public static unsafe ByteArray CreateOnStack(byte* pointer, int length)
        {
            var array = new ByteArray(pointer, length);
            array.OnStack();

            return array;
        }

        /// <summary>
        /// Same as the byte overload. The tally grows by length × the marshaled size of double, for
        /// example 8 × length.
        /// </summary>
        public static unsafe DoubleArray CreateOnStack(double* pointer, int length)
        {
            var array = new DoubleArray(pointer, length);
            array.OnStack();

            return array;
        }

        /// <summary>
        /// Float overload; the tally grows by length × the marshaled size of float.
        /// </summary>
        public static unsafe SingleArray CreateOnStack(float* pointer, int length)
        {
            var array = new SingleArray(pointer, length);
            array.OnStack();

            return array;
        }

        /// <summary>
        /// Complex overload; the tally grows by length × Marshal.SizeOf of Complex.
        /// </summary>
        public static unsafe ComplexArray CreateOnStack(Complex* pointer, int length)
        {
            var array = new ComplexArray(pointer, length);
            array.OnStack();

            return array;
        }

        /// <summary>
        /// ComplexF overload; the tally grows by length × Marshal.SizeOf of ComplexF.
        /// </summary>
        public static unsafe ComplexFArray CreateOnStack(ComplexF* pointer, int length)
        {
            var array = new ComplexFArray(pointer, length);
            array.OnStack();

            return array;
        }

        /// <summary>
        /// Adds to the calling thread's entry, creating it on first use. The read and the write are
        /// two separate steps. The key is the calling thread's id, so calls from other threads
        /// touch other entries.
        /// </summary>
        internal static void IncreaseStackArrayByteCount(int byteCount)
        {
            int size = byteCount;
            int id = System.Threading.Thread.CurrentThread.ManagedThreadId;

            int oldSize;
            if (s_dict.TryGetValue(id, out oldSize))
            {
                size += oldSize;
            }

            s_dict[id] = size;
        }

        /// <summary>
        /// Subtracts from the calling thread's entry and removes the entry once it drops to zero or
        /// below, after which GetStackArrayByteCount reports 0. Example: with 64 bytes recorded,
        /// releasing 64 removes the entry. If this thread has no entry, nothing changes.
        /// </summary>
        internal static void DecreaseStackArrayByteCount(int byteCount)
        {
            int id = System.Threading.Thread.CurrentThread.ManagedThreadId;

            int size = 0;
            if (s_dict.TryGetValue(id, out size))
            {
                size -= byteCount;

                if (size > 0)
                {
                    s_dict[id] = size;
                }
                else
                {
                    s_dict.TryRemove(id, out size);

                    if (size < 0)
                    {
                        throw new InvalidOperationException("Stack array Size information is incorrect");
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 for a thread that never created on-stack arrays or has released all of them.
        /// </summary>
        public static int GetStackArrayByteCount()
        {
            int size;
            if (s_dict.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out size))
            {
                return size;
            }
            else
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Base for fixed-size native arrays. Size and memory are set once in the constructor, and the
    /// IList&lt;T&gt; members that would change the size throw.
    /// </summary>
    public abstract class NativeArray<T> : IList<T>, IDisposable
        where T : struct
    {
        private int length;
        private int elementSize;
        /// <summary>
        /// Start of the element block. Each subclass constructor casts it to that subclass's typed
        /// pointer.
        /// </summary>
        protected IntPtr handle;

        public abstract IEnumerator<T> GetEnumerator();
        public abstract int IndexOf(T item);
        protected abstract T GetValue(int index);
        protected abstract void SetValue(int index, T value);
        public abstract bool Contains(T item);
        public abstract void CopyTo(T[] array, int arrayIndex);

        public int Length
        {
            get { return length; }
        }

        public int ElementSize
        {
            get { return elementSize; }
        }

        /// <summary>
        /// True only while this instance owns an AllocHGlobal block that has not yet been freed.
        /// </summary>
        public bool MemoryAllocated
        {
            get;
            private set;
        }

        public bool IsOnStack
        {
            get;
            private set;
        }

        /// <summary>
        /// Allocates length × marshaled element size bytes, for example 100 doubles need 800 bytes.
        /// AllocHGlobal does not clear the block, so elements start with whatever the memory held.
        /// </summary>
        public NativeArray(int length)
        {
            this.length = length;
            elementSize = Marshal.SizeOf(typeof(T));

            this.handle = Marshal.AllocHGlobal(length * elementSize);
            this.MemoryAllocated = true;
        }


        /// <summary>
        /// Wraps existing memory without taking ownership, so Dispose will not free it.
        /// </summary>
        public NativeArray(IntPtr pointerHandle, int length)
        {
            this.length = length;
            elementSize = Marshal.SizeOf(typeof(T));

            this.handle = pointerHandle;
            this.MemoryAllocated = false;
        }

        /// <summary>
        /// Records this array in the calling thread's tally. CreateOnStack calls it right after the
        /// pointer constructor, so the size added equals the Length × ElementSize that Dispose
        /// later subtracts.
        /// </summary>
        internal void OnStack()
        {
            this.IsOnStack = true;
            int size = Length * ElementSize;
            NativeArray.IncreaseStackArrayByteCount(size);
        }

        #region IList<T> Members
        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Length is fixed at construction, so every size-changing member throws
        /// NotSupportedException.
        /// </summary>
        public void Insert(int index, T item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The explicit interface indexer goes through the virtual GetValue and SetValue. The typed
        /// public indexers in the subclasses read and write the pointer directly instead.
        /// </summary>
        T IList<T>.this[int index]
        {
            get { return this.GetValue(index); }
            set { this.SetValue(index, value); }
        }

        #endregion

        #region ICollection<T> Members

        public void Add(T item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public int Count
        {
            get { return this.length; }
        }

        /// <summary>
        /// Reports false because elements can still be overwritten through the indexers, even
        /// though the size cannot change.
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(T item)
        {
            throw new NotSupportedException();
        }

        #endregion


        #region IDisposable Members

        /// <summary>
        /// Owned memory is freed and the flag cleared, so a later call does not free it again.
        /// Wrapped memory is never freed; if it was marked on-stack, the tally is lowered instead.
        /// The disposing flag does not change either path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.MemoryAllocated)
            {
                Marshal.FreeHGlobal(this.handle);
                this.MemoryAllocated = false;
            }
            else
            {
                if (this.IsOnStack)
                {
                    NativeArray.DecreaseStackArrayByteCount(this.length * this.ElementSize);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do, so it is suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees owned memory if Dispose was never called. It runs on the finalizer thread, so a
        /// tally decrease from here looks up that thread's entry.
        /// </summary>
        ~NativeArray()
        {
            Dispose(false);
        }

        #endregion
    }

    /// <summary>
    /// Native array of doubles. The subclasses below follow the same pattern with their own element
    /// type.
    /// </summary>
    public class DoubleArray : NativeArray<double>
    {
        public unsafe double* Pointer
        {
            get { return this.pointer; }
        }

        /// <summary>
        /// Typed view of handle, set once in each constructor.
        /// </summary>
        private unsafe double* pointer;

        public unsafe DoubleArray(int length)
            : base(length)
        {
            this.pointer = (double*)this.handle.ToPointer();
        }

        public unsafe DoubleArray(double* pointer,
                               int length)
            : base(new IntPtr(pointer), length)
        {
            this.pointer = pointer;
        }

        /// <summary>
        /// Reads and writes raw memory with no index check, so callers must keep index within
        /// 0..Length-1.
        /// </summary>
        public unsafe double this[int index]
        {
            get { return this.pointer[index]; }
            set { this.pointer[index] = value; }
        }

        protected unsafe override double GetValue(int index)
        {
            return this.pointer[index];
        }

        protected unsafe override void SetValue(int index, double value)
        {
            this.pointer[index] = value;
        }


        #region IList<T> Members

        /// <summary>
        /// Lazy iterator: each step reads the current memory, so writes made during enumeration are
        /// seen.
        /// </summary>
        public override IEnumerator<double> GetEnumerator()
        {
            for (int i = 0; i < this.Length; i++)
            {
                yield return this[i];
            }
        }

        /// <summary>
        /// Compares with ==, so a NaN item is never found.
        /// </summary>
        public unsafe override bool Contains(double item)
        {
            for (int i = 0; i < this.Length; i++)
            {
                if (item == this.pointer[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies as many elements as fit after arrayIndex instead of throwing. For example, Length
        /// 5 copied into an array of 4 at index 2 copies elements 0 and 1. arrayIndex must lie
        /// inside the array, so an empty destination always throws.
        /// </summary>
        public unsafe override void CopyTo(double[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (arrayIndex < 0 || arrayIndex >= array.Length)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }

            int cnt = Math.Min(this.Length, array.Length - arrayIndex);
            for (int i = 0; i < cnt; i++)
            {
                array[arrayIndex + i] = this.pointer[i];
            }
        }

        /// <summary>
        /// Linear scan that returns the first matching index, or -1 if none matches.
        /// </summary>
        public unsafe override int IndexOf(double item)
        {
            for (int i = 0; i < this.Length; i++)
            {
                if (item == this.pointer[i])
                {
                    return i;
                }
            }

            return -1;
        }

        #endregion
    }

    /// <summary>
    /// Float counterpart of DoubleArray with the same behaviour.
    /// </summary>
    public class SingleArray : NativeArray<float>
    {
        public unsafe float* Pointer
        {
            get { return this.pointer; }
        }

        private unsafe float* pointer;

        public unsafe SingleArray(int length)
            : base(length)
        {
            this.pointer = (float*)this.handle.ToPointer();
        }
        public unsafe SingleArray(float* pointer,
                               int length)
            : base(new IntPtr(pointer), length)
        {
            this.pointer = pointer;
        }

        /// <summary>
        /// No index check, as in DoubleArray.
        /// </summary>
        public unsafe float this[int index]
        {
            get { return this.pointer[index]; }
            set { this.pointer[index] = value; }
        }

        protected unsafe override float GetValue(int index)
        {
            return this.pointer[index];
        }

        protected unsafe override void SetValue(int index, float value)
        {
            this.pointer[index] = value;
        }

        #region IList<T> Members

        public override IEnumerator<float> GetEnumerator()
        {
            for (int i = 0; i < this.Length; i++)
            {
                yield return this[i];
            }
        }

        /// <summary>
        /// As with double, a NaN item never compares equal.
        /// </summary>
        public unsafe override bool Contains(float item)
        {
            for (int i = 0; i < this.Length; i++)
            {
                if (item == this.pointer[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies min(Length, array.Length - arrayIndex) elements.
        /// </summary>
        public unsafe override void CopyTo(float[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (arrayIndex < 0 || arrayIndex >= array.Length)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }

            int cnt = Math.Min(this.Length, array.Length - arrayIndex);
            for (int i = 0; i < cnt; i++)
            {
                array[arrayIndex + i] = this.pointer[i];
            }
        }

        public unsafe override int IndexOf(float item)
        {
            for (int i = 0; i < this.Length; i++)
            {
                if (item == this.pointer[i])
                {
                    return i;
                }
            }

            return -1;
        }

        #endregion
    }

    /// <summary>
    /// Byte counterpart. The element size is 1, so the on-stack tally grows by exactly length.
    /// </summary>
    public class ByteArray : NativeArray<byte>
    {
        public unsafe byte* Pointer
        {
            get { return this.pointer; }
        }

        private unsafe byte* pointer;

        public unsafe ByteArray(int length)
            : base(length)
        {
            this.pointer = (byte*)this.handle.ToPointer();
        }
        public unsafe ByteArray(byte* pointer,
                               int length)
            : base(new IntPtr(pointer), length)
        {
            this.pointer = pointer;
        }

        public unsafe byte this[int index]
        {
            get { return this.pointer[index]; }
            set { this.pointer[index] = value; }
        }

        protected unsafe override byte GetValue(int index)
        {
            return this.pointer[index];
        }

        protected unsafe override void SetValue(int index, byte value)
        {
            this.pointer[index] = value;
        }

        #region IList<T> Members

        public override IEnumerator<byte> GetEnumerator()
        {
            for (int i = 0; i < this.Length; i++)
            {
                yield return this[i];
            }
        }

        public unsafe override bool Contains(byte item)
        {
            for (int i = 0; i < this.Length; i++)
            {
                if (item == this.pointer[i])
                {
                    return true;
                }
            }

            return false;
        }

        public unsafe override void CopyTo(byte[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (arrayIndex < 0 || arrayIndex >= array.Length)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }

            int cnt = Math.Min(this.Length, array.Length - arrayIndex);
            for (int i = 0; i < cnt; i++)
            {
                array[arrayIndex + i] = this.pointer[i];
            }
        }

        /// <summary>
        /// Returns the first index holding the byte, or -1.
        /// </summary>
        public unsafe override int IndexOf(byte item)
        {
            for (int i = 0; i < this.Length; i++)
            {
                if (item == this.pointer[i])
                {
                    return i;
                }
            }

            return -1;
        }

        #endregion
    }

    /// <summary>
    /// Complex counterpart. Its element size comes from Marshal.SizeOf of Complex.
    /// </summary>
    public class ComplexArray : NativeArray<Complex>
    {
        public unsafe Complex* Pointer
        {
            get { return this.pointer; }
        }

        private unsafe Complex* pointer;

        public unsafe ComplexArray(int length)
            : base(length)
        {
            this.pointer = (Complex*)this.handle.ToPointer();
        }

        public unsafe ComplexArray(Complex* pointer,
                               int length)
            : base(new IntPtr(pointer), length)
        {
            this.pointer = pointer;
        }

        public unsafe Complex this[int index]
        {
            get { return this.pointer[index]; }
            set { this.pointer[index] = value; }
        }

        protected unsafe override Complex GetValue(int index)
        {
            return this.pointer[index];
        }

        protected unsafe override void SetValue(int index, Complex value)
        {
            this.pointer[index] = value;
        }


        #region IList<T> Members

        public override IEnumerator<Complex> GetEnumerator()
        {
            for (int i = 0; i < this.Length; i++)
            {
                yield return this[i];
            }
        }

        /// <summary>
        /// Matching uses Complex's == operator.
        /// </summary>
        public unsafe override bool Contains(Complex item)
        {
            for (int i = 0; i < this.Length; i++)
            {
                if (item == this.pointer[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same truncating copy as DoubleArray.CopyTo.
        /// </summary>
        public unsafe override void CopyTo(Complex[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (arrayIndex < 0 || arrayIndex >= array.Length)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }

            int cnt = Math.Min(this.Length, array.Length - arrayIndex);
            for (int i = 0; i < cnt; i++)
            {
                array[arrayIndex + i] = this.pointer[i];
            }
        }

        public unsafe override int IndexOf(Complex item)
        {
            for (int i = 0; i < this.Length; i++)
            {
                if (item == this.pointer[i])
                {
                    return i;
                }
            }

            return -1;
        }

        #endregion
    }

    /// <summary>
    /// ComplexF counterpart with the same pointer-based layout.
    /// </summary>
    public class ComplexFArray : NativeArray<ComplexF>
    {
        public unsafe ComplexF* Pointer
        {
            get { return this.pointer; }
        }

        private unsafe ComplexF* pointer;

        public unsafe ComplexFArray(int length)
            : base(length)
        {
            this.pointer = (ComplexF*)this.handle.ToPointer();
        }

        public unsafe ComplexFArray(ComplexF* pointer,
                               int length)
            : base(new IntPtr(pointer), length)
        {
            this.pointer = pointer;
        }

        public unsafe ComplexF this[int index]
        {
            get { return this.pointer[index]; }
            set { this.pointer[index] = value; }
        }

        protected unsafe override ComplexF GetValue(int index)
        {
            return this.pointer[index];
        }

        protected unsafe override void SetValue(int index, ComplexF value)
        {
            this.pointer[index] = value;
        }


        #region IList<T> Members

        public override IEnumerator<ComplexF> GetEnumerator()
        {
            for (int i = 0; i < this.Length; i++)
            {
                yield return this[i];
            }
        }

        /// <summary>
        /// Matching uses ComplexF's == operator.
        /// </summary>
        public unsafe override bool Contains(ComplexF item)
        {
            for (int i = 0; i < this.Length; i++)
            {
                if (item == this.pointer[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same truncating copy rule: copies only what fits after arrayIndex.
        /// </summary>
        public unsafe override void CopyTo(ComplexF[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (arrayIndex < 0 || arrayIndex >= array.Length)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }

            int cnt = Math.Min(this.Length, array.Length - arrayIndex);
            for (int i = 0; i < cnt; i++)
            {
                array[arrayIndex + i] = this.pointer[i];
            }
        }

        /// <summary>
        /// Linear scan for the first match, or -1.
        /// </summary>
        public unsafe override int IndexOf(ComplexF item)
        {
            for (int i = 0; i < this.Length; i++)
            {
                if (item == this.pointer[i])
                {
                    return i;
                }
            }

            return -1;
        }

        #endregion
    }
}
