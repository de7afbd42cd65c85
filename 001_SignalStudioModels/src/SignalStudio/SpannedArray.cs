using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;

namespace SignalStudio
{
    /// <summary>
    /// A spanned array is intended to be used when you need a massive array that grows larger than
    /// the maximum memory block that is addressable by the CLR. To acheive this we basically create an array
    /// of arrays, but per Microsoft's own experts, do not use this class as a replacement to the standard
    /// "real" single dimensional array unless you really need it. 
    /// 
    //   Why? Because the real array has many performance optimizations as baked into the CLR
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SpannedArray<T> : IList<T>
    {
        /// <summary>
        /// Jagged storage. Every node but the last holds exactly _maxElementsInNode elements, and
        /// the last holds the remainder.
        /// </summary>
        T[][] _sa;
        int _length;
        /// <summary>
        /// Internal so Common can compute node and offset positions for copies.
        /// </summary>
        internal int _maxElementsInNode;
        /// <summary>
        /// Always equals _sa.Length.
        /// </summary>
        int _numNodes;
        /// <summary>
        /// Exposed as SyncRoot. Resize, CopyFrom and CopyTo on a destination SpannedArray all lock
        /// this object.
        /// </summary>
        object _lock = new object();

        public int Length { get { return _length; } }


        /// <summary>
        /// Any index below _maxElementsInNode maps to node 0. Negative or past-the-end indices
        /// surface as IndexOutOfRangeException from the inner array.
        /// </summary>
        public T this[int index]
        {
            get
            {
                int node = 0;
                int indexInNode = index;

                // Shortcut only: for smaller indices, division would also give node 0 and the same
                // offset.
                if (index >= _maxElementsInNode)
                {
                    node = index / _maxElementsInNode;
                    indexInNode = index % _maxElementsInNode;
                }

                return _sa[node][indexInNode];
            }
            set
            {
                int node = 0;
                int indexInNode = index;

                if (index >= _maxElementsInNode)
                {
                    node = index / _maxElementsInNode;
                    indexInNode = index % _maxElementsInNode;
                }

                _sa[node][indexInNode] = value;
            }
        }

        /// <summary>
        /// The number of dimensions. For now, this will always return 1.
        /// This property will be available in future releases that allow for SpannedArrays with multiple dimensions.
        /// </summary>
        public int Rank { get { return 1; } }

        /// <summary>
        /// Returns an object that can be used to synchronize access to the SpannedArray.
        ///  To ensure safe multithreaded access, you can use this SyncRoot to lock other
        /// classes similar to an Array.
        /// </summary>
        public object SyncRoot { get { return _lock; } }


        /// <summary>
        /// Instantiates a SpannedArray of the desired type of fixed size.
        /// </summary>
        /// <param name="size">The maximum number of elements that can be stored within the SpannedArray.</param>
        public SpannedArray(int size)
        {
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException("size( " + size + ") must be >= 0");
            }

            // 85K - same as .Net LOH threshold
            int bytes;
            // double nodes hold 7999 / 8 = 999 elements. Other types use 84987 bytes, for example
            // int gives 84987 / 4 = 21246 elements.
            if (typeof(T) == typeof(double))
            {
                bytes = 7999;
            }
            else
            {
                bytes = 84987;
            }

            // Uses the unmanaged size from Marshal.SizeOf, so T must be a type it can size.
            _maxElementsInNode = bytes / Marshal.SizeOf(typeof(T));
            // Example: 2500 doubles need ceil(2500 / 999) = 3 nodes. A size of 0 gives zero nodes.
            _numNodes = (int)Math.Ceiling((double)size / (double)_maxElementsInNode);
            _sa = new T[_numNodes][];
            _length = size;

            // instantiate all nodes but the last ones
            if (_length == 0)
                return;

            // Without the early return above, this would be -1 for an empty array.
            int lastNode = _numNodes - 1;

            for (int i = 0; i < lastNode; i++)
            {
                _sa[i] = new T[_maxElementsInNode];
            }

            // Example: 2500 - 2 * 999 = 502. An exact multiple such as 1998 gives a full last node
            // of 999.
            int lastLength = _length - (_numNodes - 1) * _maxElementsInNode;
            _sa[lastNode] = new T[lastLength];
        }

        /// <summary>
        /// Returns the underlying two dimensional array
        /// </summary>
        /// <returns>T[][]</returns>
        public T[][] ToArray()
        {
            // Returns the backing array itself, not a copy, and Common relies on this for in-place
            // copies.
            return _sa;
        }

        #region Resizing implementation

        /// <summary>
        /// Resizes the SpannedArray to the number specified by count
        /// </summary>
        /// <param name="count">The total number of elements that this SpannedArray should hold</param>
        public void Resize(int count)
        {
            // An unchanged length returns before the negative check and without locking.
            if (count == _length)
                return;

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count(" + count + ") must be >= 0");
            }

            lock (_lock)
            {
                int startNode = _numNodes;
                // A partial last node must be rebuilt, so it is not reused by reference.
                if (_numNodes > 0 && _sa[_numNodes - 1].Length < _maxElementsInNode)
                {
                    // the last node isn't full. We don't need to copy anything in it to a new node - so we can skip copying it
                    startNode--;
                }

                // get the number of nodes the new number of elements will fit into
                int minNodes = (int)Math.Floor((double)count / (double)_maxElementsInNode);
                // Only nodes that stay completely full can be reused as they are. Example:
                // shrinking doubles from 2500 to 1500 gives startNode 1.
                startNode = Math.Min(startNode, minNodes);

                // now get the number of nodes we'll need in the resized array
                int newNumNodes = (int)Math.Ceiling((double)count / (double)_maxElementsInNode);

                // new array of new nodes
                T[][] sa = new T[newNumNodes][];

                // copy the old nodes to the new array
                for (int i = 0; i < startNode; i++)
                {
                    // Shared by reference, not copied.
                    sa[i] = _sa[i];
                }

                // create any new nodes
                if (newNumNodes > startNode)
                {
                    int newLastNode = newNumNodes - 1;
                    for (int i = startNode; i < newLastNode; i++)
                    {
                        // instantiate the array 
                        sa[i] = new T[_maxElementsInNode];
                        // Old nodes at or past startNode are copied into the new nodes. Beyond the
                        // old count, new nodes stay default-filled.
                        if (i < _sa.Length)
                        {
                            // we can optimize the copy and simply copy the length of the old node
                            Array.Copy(_sa[i], sa[i], Math.Min(_sa[i].Length, sa[i].Length));
                        }
                    }

                    // we might need to instantiate a smaller resized node for the last one since we're resizing the array to fit exactly
                    int size = count - (newNumNodes - 1) * _maxElementsInNode;
                    // Continuing the example: 1500 - 999 gives a last node of 501, and 501 values
                    // are copied from the old node 1.
                    sa[newLastNode] = new T[size];
                    if (newLastNode < _sa.Length)
                    {
                        // copy the old node, we can optimize the copy and simply copy the length of the old node
                        Array.Copy(_sa[newLastNode], sa[newLastNode], Math.Min(_sa[newLastNode].Length, sa[newLastNode].Length));
                    }
                }

                // clear out old array
                for (int i = startNode; i < _sa.Length; i++)
                {
                    // Anyone still holding an earlier ToArray() result will see null in these
                    // slots.
                    _sa[i] = null;
                }

                _sa = sa;
                _numNodes = newNumNodes;
                _length = count;
            }
        }

        #endregion

        #region CopyTo methods

        /// <summary>
        /// Copies the entire contents of this SpannedArray to a specified destination array of the same type.
        /// </summary>
        /// <param name="destinationArray">The destination array where the elements will be copied to.</param>
        public void CopyTo(T[] destinationArray)
        {
            CopyTo(destinationArray, 0, 0, _length);
        }

        /// <summary>
        /// Copies the entire contents of this SpannedArray to a specified destination array of the same type at the specified index of the destination array.
        /// </summary>
        /// <param name="array">The destination array where the elements will be copied to.</param>
        /// <param name="arrayIndex">An integer that represents the index in the array at which storing begins.</param>
        public void CopyTo(T[] array, int arrayIndex)
        {
            // Always copies the whole array, starting at source index 0.
            CopyTo(array, 0, arrayIndex, _length);
        }

        /// <summary>
        /// Copies zero or more elements from a source index to a destination array, starting at a specified index of the destination array.
        /// </summary>
        /// <param name="destinationArray">The destination array where the elements will be copied to.</param>
        /// <param name="sourceIndex">An integer that represents the index in this SpannedArray at which copying begins.</param>
        /// <param name="destinationIndex">An integer that represents the index in the desitnationArray at which storing begins.</param>
        /// <param name="length">An integer that represents the maximum number of elements that will be copied.</param>
        public void CopyTo(T[] destinationArray, int sourceIndex, int destinationIndex, int length)
        {
            // The cast selects the Array overload instead of recursing into this one.
            CopyTo((Array)destinationArray, sourceIndex, destinationIndex, length);
        }

        /// <summary>
        /// Copies the entire contents of this SpannedArray to a specified destination one-dimensional Array.
        /// </summary>
        /// <param name="destinationArray">The destination Array where the elements will be copied to</param>
        public void CopyTo(Array destinationArray)
        {
            CopyTo(destinationArray, 0, 0, _length);
        }

        /// <summary>
        /// Copies the entire contents of this SpannedArray to a specified destination one-dimensional Array at
        /// the specified index of the destination array.
        /// </summary>
        /// <param name="destinationArray">The destination Array where the elements will be copied to</param>
        /// <param name="destinationIndex">An integer that represents the index in the array at which storing begins.</param>
        public void CopyTo(Array destinationArray, int destinationIndex)
        {
            CopyTo(destinationArray, 0, destinationIndex, _length);
        }

        /// <summary>
        /// Copies zero or more elements from a source index to a destination array, starting at a specified index of the destination array.
        /// </summary>
        /// <param name="destinationArray">The destination Array where the elements will be copied to</param>
        /// <param name="sourceIndex">An integer that represents the index in this SpannedArray at which copying begins.</param>
        /// <param name="destinationIndex">An integer that represents the index in the array at which storing begins.</param>
        /// <param name="length">An integer that represents the maximum number of elements that will be copied.</param>
        public void CopyTo(Array destinationArray, int sourceIndex, int destinationIndex, int length)
        {
            Common.SanityCheckSourceArray(this, _length, sourceIndex, length);
            Common.SanityCheckDestinationArray(destinationArray, destinationArray.Length, destinationIndex, length);

            // Only the destination's SyncRoot is locked here.
            lock (destinationArray.SyncRoot)
            {
                // this is a SpannedArray and the destination a plain Array, so the spanned-source
                // overload runs.
                Common.CopyInnerArray(this, sourceIndex, destinationArray, destinationIndex, length);
            }
        }

        /// <summary>
        /// Copies the entire contents of this SpannedArray to a specified destination spanned array.
        /// </summary>
        /// <typeparam name="TDest">The type of the destination SpannedArray.</typeparam>
        /// <param name="destinationArray">The destination array where the elements will be copied to.</param>
        public void CopyTo<TDest>(SpannedArray<TDest> destinationArray)
        {
            // Resizes the destination to exactly _length, which may shrink it.
            CopyTo<TDest>(destinationArray, 0, 0, _length, true);
        }

        /// <summary>
        /// Copies the entire contents of this SpannedArray to a specified destination SpannedArray at the specified index of the destination array.
        /// </summary>
        /// <typeparam name="TDest">The type of the destination SpannedArray.</typeparam>
        /// <param name="destinationArray">The SpannedArray where the elements will be copied to.</param>
        /// <param name="destinationIndex">An integer that represents the index in the destinationArray at which storing begins.</param>
        public void CopyTo<TDest>(SpannedArray<TDest> destinationArray, int destinationIndex)
        {
            CopyTo<TDest>(destinationArray, 0, destinationIndex, _length,false);
        }

        /// <summary>
        /// Copies zero or more elements from a source index to a destination SpannedArray, starting at a specified index of the destination SpannedArray.
        /// </summary>
        /// <typeparam name="TDest">The type of the destination SpannedArray.</typeparam>
        /// <param name="destinationArray">The SpannedArray where the elements will be copied to.</param>
        /// <param name="sourceIndex">An integer that represents the index in this SpannedArray at which copying begins.</param>
        /// <param name="destinationIndex">An integer that represents the index in the destinationArray at which storing begins.</param>
        /// <param name="length">An integer that represents the maximum number of elements that will be copied.</param>
        public void CopyTo<TDest>(SpannedArray<TDest> destinationArray, int sourceIndex, int destinationIndex, int length)
        {
            CopyTo<TDest>(destinationArray, sourceIndex, destinationIndex, length, false);
        }

        /// <summary>
        /// Copies zero or more elements from a source index to a destination SpannedArray, starting at a specified index of the destination SpannedArray
        /// and will reszie the destination SpannedArray is specified
        /// </summary>
        /// <typeparam name="TDest">The type of the destination SpannedArray.</typeparam>
        /// <param name="destinationArray">The SpannedArray where the elements will be copied to.</param>
        /// <param name="sourceIndex">An integer that represents the index in this SpannedArray at which copying begins.</param>
        /// <param name="destinationIndex">An integer that represents the index in the destinationArray at which storing begins.</param>
        /// <param name="length">An integer that represents the maximum number of elements that will be copied.</param>
        public void CopyTo<TDest>(SpannedArray<TDest> destinationArray, int sourceIndex, int destinationIndex, int length, bool doResize)
        {
            Common.SanityCheckSourceArray(this, _length, sourceIndex, length);
            // With resize on, the destination's current length is not checked.
            Common.SanityCheckDestinationArray(destinationArray, doResize ? Int32.MaxValue : destinationArray.Length , destinationIndex, length);

            lock (destinationArray.SyncRoot)
            {
                // The destination ends exactly at destinationIndex + length, so any elements past
                // the copied range are dropped.
                if (doResize && destinationArray.Length != (destinationIndex + length))
                    destinationArray.Resize(destinationIndex + length);

                // Resolves to the SpannedArray-to-SpannedArray overload.
                Common.CopyInnerArray(this, sourceIndex, destinationArray, destinationIndex, length);
            }
        }
        #endregion

        #region CopyFrom methods

        /// <summary>
        /// Copies the entire contents of a specified source one dimensional Array to this SpannedArray and will resize
        /// to accomodate the source array.
        /// </summary>
        /// <param name="sourceArray">The source Array where the elements will be copied from.</param>
        public void CopyFrom(Array sourceArray)
        {
            // Resizes this array to exactly sourceArray.Length.
            CopyFrom(sourceArray, 0, 0, sourceArray.Length, true);
        }

        /// <summary>
        /// Copies the entire contents of the specified source array to this SpannedArray at the specified source 
        /// index to the destination array and will resize to accomodate the source array.
        /// </summary>
        /// <param name="sourceArray">The source Array where the elements will be copied from</param>
        /// <param name="destinationIndex">An integer that represents the index in the the SpannedArray at which storing begins.</param>
        public void CopyFrom(Array sourceArray, int destinationIndex)
        {
            // Passes false, so no resize happens and the whole source must fit from
            // destinationIndex.
            CopyFrom(sourceArray, 0, destinationIndex, sourceArray.Length, false);
        }

        /// <summary>
        /// Copies zero or more elements from a specified source index in a source Array to the destination index in this SpannedArray
        /// and will resize to accomodate the elements being copied from the specified source array
        /// </summary>
        /// <param name="sourceArray">The source Array where the elements will be copied to</param>
        /// <param name="sourceIndex">An integer that represents the index in the source array at which copying begins.</param>
        /// <param name="destinationIndex">An integer that represents the index in this SpannedArray at which storing begins.</param>
        /// <param name="length">An integer that represents the maximum number of elements that will be copied.</param>
        public void CopyFrom(Array sourceArray, int sourceIndex, int destinationIndex, int length)
        {
            // No resize here either, so the range must fit within the current length.
            CopyFrom(sourceArray, sourceIndex, destinationIndex, length, false);
        }

        /// <summary>
        /// Copies zero or more elements from a specified source index in a source Array to the destination index in this SpannedArray
        /// and will re-size to accomodate any elements copied from the specified source array.
        /// </summary>
        /// <param name="sourceArray">The source Array where the elements will be copied to</param>
        /// <param name="sourceIndex">An integer that represents the index in the source array at which copying begins.</param>
        /// <param name="destinationIndex">An integer that represents the index in this SpannedArray at which storing begins.</param>
        /// <param name="length">An integer that represents the maximum number of elements that will be copied.</param>
        /// <param name="doResize">Set to True if you want the SpannedArray to resize to accomodate the elements being copied, false otherwise</param>
        public void CopyFrom(Array sourceArray, int sourceIndex, int destinationIndex, int length, bool doResize)
        {
            Common.SanityCheckSourceArray(sourceArray, sourceArray.Length, sourceIndex, length);
            Common.SanityCheckDestinationArray(this, doResize ? Int32.MaxValue : _length, destinationIndex, length);

            // Resize takes the same lock again, which Monitor allows.
            lock (_lock)
            {
                if (doResize && _length != (destinationIndex + length))
                    Resize(destinationIndex + length);

                // Resolves to the Array-to-SpannedArray overload.
                Common.CopyInnerArray(sourceArray, sourceIndex, this, destinationIndex, length);
            }
        }
        #endregion

        #region Enumerator

        /// <summary>
        /// Enumerator for iterating the contents of the spanned array in a zero-indexed fashion.
        /// </summary>
        /// <returns>Returns the enumerator</returns>
        public IEnumerator<T> GetEnumerator()
        {
            // An empty array yields nothing and never touches _sa.
            if (_numNodes == 0)
                yield break;

            int lastNode = _numNodes - 1;
            for (int nodeIndex=0; nodeIndex < lastNode; nodeIndex++) {
                // Every node but the last is full, so it is iterated to _maxElementsInNode.
                for (int indexInNode=0; indexInNode < _maxElementsInNode; indexInNode++) {
                    yield return _sa[nodeIndex][indexInNode];
                }
            }

            // iterate the last node
            for(int indexInNode=0; indexInNode < _sa[lastNode].Length; indexInNode++) {
                    yield return _sa[lastNode][indexInNode];
            }
        }
        #endregion

        #region ISpannedArray<T> Members
        int IList<T>.IndexOf(T item)
	{
            int index = -1;
            return index;
	}
        void IList<T>.Insert(int index, T item) { throw new NotSupportedException("SpannedArray<T> does not support Insert."); }
        void IList<T>.RemoveAt(int index) { throw new NotSupportedException("SpannedArray<T> does not support RemoveAt."); }
        void ICollection<T>.Add(T item) { throw new NotSupportedException("SpannedArray<T> does not support Add."); }
        /// <summary>
        /// Count equals Length.
        /// </summary>
        int ICollection<T>.Count { get { return _length; } }
        bool ICollection<T>.Remove(T item) { throw new NotSupportedException("SpannedArray<T> does not support Remove."); }
        /// <summary>
        /// Elements are writable, but size-changing members throw NotSupportedException.
        /// </summary>
        bool ICollection<T>.IsReadOnly { get { return false; } }

        /// <summary>
        /// Sets all the elements of this SpannedArray to the default value.
        /// </summary>
        public void Clear()
        {
            // Resets values to default(T) but leaves the length and node layout unchanged.
            for (int indexNode = 0; indexNode < _numNodes; indexNode++)
            {
                Array.Clear(_sa[indexNode], 0, _sa[indexNode].Length);
            }
        }
        public bool Contains(T item) { return false; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	#endregion

	}
}
