using System;


namespace SignalStudio
{
    /// <summary>
    /// Static helpers that copy between plain arrays and SpannedArray nodes, converting element
    /// types where needed. The private constructor keeps it from being instantiated.
    /// </summary>
    internal sealed class Common
    {
        #region constructor
        private Common()
        {
        }
        #endregion

        #region Array Copy implementations
        /// <summary>
        /// Does an array to array copy
        /// </summary>
        /// <param name="src">Source array</param>
        /// <param name="srcIndex">Source index inside source array to begin copy</param>
        /// <param name="dst">Destination array</param>
        /// <param name="dstIndex">Destination index inside the destination array to begin copy</param>
        /// <param name="length">Number of elements to copy from source array to destination array</param>
        /// <remarks>Does NOT do any sanity checking on parameters</remarks>
        internal static void CopyInnerArray(Array src, int srcIndex, Array dst, int dstIndex, int length)
        {
            // Compares exact runtime array types, so float[] to double[] is not the same type and
            // takes the converting path below.
            Type srcType = src.GetType();
            Type dstType = dst.GetType();
            // Identical types go through Array.Copy; every other pair must match one of the
            // conversions below or it throws.
            if (srcType == dstType)
            {
                // same type so we can do a quick array copy
                Array.Copy(src, srcIndex, dst, dstIndex, length);
            }
            else
            {
                // now we need to do the long conversion copy
                int finalSrcIndex = srcIndex + length;

                #region Do the copy using the specific array type conversion implementations

                #region float[] --> double[]
                // Each branch casts to the concrete array types so the loop assigns elements
                // without boxing.
                if (srcType == typeof(float[]) && dstType == typeof(double[]))
                {
                    float[] srcFloats = (float[])(object)src;
                    double[] dstDoubles = (double[])(object)dst;

                    // copy
                    int index = srcIndex;
                    int destIndex = dstIndex;
                    while (index < finalSrcIndex)
                    {
                        float f = (float)(srcFloats[index++]);
                        // float to double is a widening conversion, so every value, including NaN
                        // and infinities, is kept exactly.
                        dstDoubles[destIndex++] = f;
                    }
                }
                #endregion

                #region int[] --> float[]
                else if (srcType == typeof(int[]) && dstType == typeof(float[]))
                {
                    // cast
                    int[] srcInts = (int[])(object)src;
                    float[] dstFloats = (float[])(object)dst;

                    // copy
                    int index = srcIndex;
                    int dstIndexInLoop = dstIndex;
                    while (index < finalSrcIndex)
                    {
                        int valInt = (int)(srcInts[index++]);
                        // int to float is implicit but can round once values exceed 2^24, for
                        // example 16777217 becomes 16777216.
                        dstFloats[dstIndexInLoop++] = valInt;
                    }
                }
                #endregion

                #region int[] --> double[]
                else if (srcType == typeof(int[]) && dstType == typeof(double[]))
                {
                    // cast
                    int[] srcInts = (int[])(object)src;
                    double[] dstDoubles = (double[])(object)dst;

                    // copy
                    int index = srcIndex;
                    int indexInLoop = dstIndex;
                    while (index < finalSrcIndex)
                    {
                        // int to double is exact for every int value.
                        double val = Convert.ToDouble(srcInts[index++]);
                        dstDoubles[indexInLoop++] = val;
                    }
                }
                #endregion

                #region byte[] --> int[]
                else if (srcType == typeof(byte[]) && dstType == typeof(int[]))
                {
                    byte[] srcBytes = (byte[])(object)src;
                    int[] dstInts = (int[])(object)dst;
                    int index = srcIndex;
                    int indexInLoop = dstIndex;
                    while (index < finalSrcIndex)
                    {
                        byte byteVal = (byte)(srcBytes[index++]);
                        // byte values 0 to 255 widen exactly into int, float and double in the
                        // three byte branches.
                        dstInts[indexInLoop++] = byteVal;
                    }
                }
                #endregion
                #region byte[] --> float[]
                else if (srcType == typeof(byte[]) && dstType == typeof(float[]))
                {
                    byte[] srcBytes = (byte[])(object)src;
                    float[] dstFloats = (float[])(object)dst;
                    int index = srcIndex;
                    int indexInLoop = dstIndex;
                    while (index < finalSrcIndex)
                    {
                        byte byteVal = (byte)(srcBytes[index++]);
                        dstFloats[indexInLoop++] = byteVal;
                    }
                }
                #endregion
                #region byte[] --> double[]
                else if (srcType == typeof(byte[]) && dstType == typeof(double[]))
                {
                    byte[] srcBytes = (byte[])(object)src;
                    double[] dstDoubles = (double[])(object)dst;
                    int index = srcIndex;
                    int indexInLoop = dstIndex;
                    while (index < finalSrcIndex)
                    {
                        byte byteVal = (byte)(srcBytes[index++]);
                        dstDoubles[indexInLoop++] = byteVal;
                    }
                }
                #endregion

                #region double[] --> float[]
                else if (srcType == typeof(double[]) && dstType == typeof(float[]))
                {
                    // cast
                    double[] srcDoubles = (double[])(object)src;
                    float[] dstFloats = (float[])(object)dst;

                    // copy
                    int index = srcIndex;
                    int indexInLoop = dstIndex;
                    while (index < finalSrcIndex)
                    {
                        double val = (double)(srcDoubles[index++]);
                        // Narrowing to float rounds to the nearest float, and doubles beyond
                        // float's range become infinity.
                        dstFloats[indexInLoop++] = (float)val;
                    }
                }
                #endregion
                #region double[] --> int[]
                else if (srcType == typeof(double[]) && dstType == typeof(int[]))
                {
                    // cast
                    double[] srcDoubles = (double[])(object)src;
                    int[] dstInts = (int[])(object)dst;

                    // copy
                    int index = srcIndex;
                    int indexInLoop = dstIndex;
                    while (index < finalSrcIndex)
                    {
                        double val = (double)(srcDoubles[index++]);
                        // The cast truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2. In
                        // an unchecked context, NaN and out-of-range values give an unspecified
                        // int.
                        dstInts[indexInLoop++] = (int)val;
                    }
                }
                #endregion

                #region float[] --> int[]
                else if (srcType == typeof(float[]) && dstType == typeof(int[]))
                {
                    // cast
                    float[] srcFloats = (float[])(object)src;
                    int[] dstInts = (int[])(object)dst;

                    // copy
                    int index = srcIndex;
                    int indexInLoop = dstIndex;
                    while (index < finalSrcIndex)
                    {
                        float fVal = (float)(srcFloats[index++]);
                        // Same truncation toward zero as the double to int branch.
                        dstInts[indexInLoop++] = (int)fVal;
                    }
                }
                #endregion

                else
                {
                    // Any pair not listed above, for example float[] to byte[], is rejected here.
                    throw new ArrayTypeMismatchException("CopyInnerArray(): Conversion from " + srcType.ToString() + " to " + dstType.ToString() + "is not supported");
                }

                #endregion
            }
        }
        #endregion

        #region Source is SpannedArray, Destination is normal System.Array
        /// <summary>
        /// Does an array to array copy
        /// </summary>
        /// <typeparam name="SRC">Source Array Type</typeparam>
        /// <param name="src">Source array</param>
        /// <param name="srcIndex">Source index inside source array to begin copy</param>
        /// <param name="dst">Destination array</param>
        /// <param name="dstIndex">Destination index inside the destination array to begin copy</param>
        /// <param name="length">Number of elements to copy from source array to destination array</param>
        /// <remarks>Does NOT do any sanity checking on parameters</remarks>
        internal static void CopyInnerArray<SRC>(SpannedArray<SRC> src,
                                            int srcIndex,
                                            Array dst,
                                            int dstIndex,
                                            int length)
        {
            // We need to do some copies between multiple inner arrays.
            // Calculate the initial node indices so we can start copying up to the number of inner array elements
            int originalNode = srcIndex / src._maxElementsInNode;
            // Splits the flat index into node and offset. With 21246 ints per node, srcIndex 50000
            // gives node 2, offset 7508.
            int originalIndexInNode = srcIndex % src._maxElementsInNode;
            
            int remaining = length;
            // Each pass copies from the current offset to the end of one source node. A zero
            // length copies nothing, and the caller must already have checked the bounds.
            while (remaining > 0)
            {
                // get the inner array element from our spanned array
                Array innerSrcArray = src.ToArray()[originalNode];

                // determine how much we need to copy to destination
                int numToCopy = Math.Min(remaining, innerSrcArray.Length - originalIndexInNode);

                // call copy to actually copy from source to destination
                CopyInnerArray(innerSrcArray, originalIndexInNode, dst, dstIndex, numToCopy);

                // decrement the remaining number we need to copy
                remaining -= numToCopy;

                // bump indices
                dstIndex += numToCopy;

                // update indices to subsequent copy, note that we can always reset originalIndexInNode = 0 BUT
                // only after the first Array copy as it could be a non-zero value for the first copy and then remain zero afterwards
                originalNode++;
                originalIndexInNode = 0;
            }
        }

        #endregion

        #region Destination is SpannedArray, Source is normal Array.
        /// <summary>
        /// Does an array to array copy
        /// </summary>
        /// <typeparam name="DST">Destination Array Type</typeparam>
        /// <param name="src">Source array</param>
        /// <param name="srcIndex">Source index inside source array to begin copy</param>
        /// <param name="dst">Destination array</param>
        /// <param name="dstIndex">Destination index inside the destination array to begin copy</param>
        /// <param name="length">Number of elements to copy from source array to destination array</param>
        /// <remarks>Does NOT do sanity checking</remarks>
        internal static void CopyInnerArray<DST>(Array src,
                                            int srcIndex,
                                            SpannedArray<DST> dst,
                                            int dstIndex,
                                            int length)
        {
            // Mirror of the overload above: the destination is split into nodes while the source
            // advances linearly.
            int originalNode = dstIndex / dst._maxElementsInNode;
            int originalIndexInNode = dstIndex % dst._maxElementsInNode;

            int remaining = length;
            while (remaining > 0)
            {
                Array innerDestArray = dst.ToArray()[originalNode];
                int numToCopy = Math.Min(remaining, innerDestArray.Length - originalIndexInNode);
                // Only the first destination node may start mid-node. Every later node is filled
                // from offset 0.
                CopyInnerArray(src, srcIndex, innerDestArray, originalIndexInNode, numToCopy);
                remaining -= numToCopy;
                srcIndex += numToCopy;
                originalNode++;
                originalIndexInNode = 0;
            }
        }
        #endregion

        #region both source and destination are Spanned arrays
        /// <summary>
        /// Does an array to array copy
        /// </summary>
        /// <typeparam name="SRC">Source Array Type</typeparam>
        /// <typeparam name="DST">Destination Array Type</typeparam>
        /// <param name="src">Source array</param>
        /// <param name="srcIndex">Source index inside source array to begin copy</param>
        /// <param name="dst">Destination array</param>
        /// <param name="dstIndex">Destination index inside the destination array to begin copy</param>
        /// <param name="length">Number of elements to copy from source array to destination array</param>
        /// <remarks>Does NOT do sanity checking</remarks>
        internal static void CopyInnerArray<SRC, DST>(SpannedArray<SRC> src,
                                            int srcIndex,
                                            SpannedArray<DST> dst,
                                            int dstIndex,
                                            int length)
        {
            int originalSrcNode = srcIndex / src._maxElementsInNode;
            int originalSrcIndexInNode = srcIndex % src._maxElementsInNode;

            int remaining = length;
            while (remaining > 0)
            {
                // Source nodes are walked here, and CopyFrom handles how the destination range
                // straddles its own nodes.
                SRC[] innerSrcArray = src.ToArray()[originalSrcNode];
                int numToCopy = Math.Min(remaining, innerSrcArray.Length - originalSrcIndexInNode);
                // CopyFrom without resize re-checks the bounds and locks dst's SyncRoot. This is
                // fine inside CopyTo's lock on the same object, because Monitor locks are
                // re-entrant.
                dst.CopyFrom(innerSrcArray, originalSrcIndexInNode, dstIndex, numToCopy);
                remaining -= numToCopy;
                dstIndex += numToCopy;
                originalSrcNode++;
                originalSrcIndexInNode = 0;
            }
        }
        #endregion

        #region sanity checking functions

        /// <summary>
        /// Rejects a null source or negative arguments. An end index equal to the length is
        /// allowed, so an empty copy at the end passes.
        /// </summary>
        internal static void SanityCheckSourceArray(object sourceArray, int sourceArrayLength, int sourceIndex, int copyLength)
        {
            if (sourceArray == null)
                throw new ArgumentNullException("sourceArray");

            if (sourceIndex < 0 || copyLength < 0)
            {
                throw new ArgumentOutOfRangeException("sourceIndex(" + sourceIndex + ") < 0 or or copyLength(" + copyLength + ") < 0");
            }

            if ((sourceIndex + copyLength) > sourceArrayLength)
                throw new ArgumentOutOfRangeException("sourceIndex(" + sourceIndex + ") + copyLength(" + copyLength + ") > source array's length(" + sourceArrayLength + ")");
        }
        /// <summary>
        /// Callers that resize pass Int32.MaxValue as the max length, so then only null and
        /// negative checks apply.
        /// </summary>
        internal static void SanityCheckDestinationArray(object destinationArray, int destinationArrayMaxLength, int destinationIndex, int copyLength)
        {
            if (destinationArray == null)
                throw new ArgumentNullException("destinationArray");

            if (destinationIndex < 0 || copyLength < 0)
            {
                throw new ArgumentOutOfRangeException("destinationIndex(" + destinationIndex + ") < 0 or copyLength(" + copyLength + ") < 0");
            }

            if ((destinationIndex + copyLength) > destinationArrayMaxLength)
                throw new ArgumentOutOfRangeException("destinationIndex(" + destinationIndex + ") + copyLength(" + copyLength + ") > destination array's max length(" + destinationArrayMaxLength + ")");

        }
        #endregion
    }
}
