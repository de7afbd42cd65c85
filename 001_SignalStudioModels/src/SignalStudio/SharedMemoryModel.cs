/*
 * Keeps named arrays in process memory and moves them in blocks through a named memory-mapped
 * view, and runs calls whose arguments arrive as serialized bytes. A writer calls StartWrite, then
 * WriteBlock for each block, then EndWrite, which files the buffer under its name. A reader calls
 * StartRead, then ReadBlock until it returns 0, then EndRead. Both paths need Open to have created
 * the view first. Invoke swaps named buffers into the arguments before a call and stores by-ref
 * arrays, handles and the return value back into the same dictionary. A block sequence and the
 * dictionary are guarded by syncObject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace SignalStudio
{
    /// <summary>
    /// 共享内存模型
    /// </summary>
    public class SharedMemoryModel : ModelBase, IDisposable
    {

        #region property

        // 调用
        private Invocation m_invocation;

        // 内存映射文件
        private MemoryMappedFile memoryMappedFile;
        // 内存映射流
        private MemoryMappedViewStream stream;

        /// <summary>
        /// 内存映射文件容量
        /// </summary>
        public int Capacity
        {
            // Reads and writes go through CapacitySetting, whose initial value is 1 << 20 =
            // 1048576 bytes; Open uses it as the size of the map.
            get { return CapacitySetting.Value; }
            set { CapacitySetting.Value = value; }
        }
        /// <summary>
        /// 内存映射Map名称
        /// </summary>
        public string MapName
        {
            get { return MapNameSetting.Value; }
            set { MapNameSetting.Value = value; }
        }

        #endregion


        #region Write and read data

        // 缓存数据
        private Dictionary<string, MemoryBuffer> dict = new Dictionary<string, MemoryBuffer>();

        // 线程同步
        private object syncObject = new object();

        /// <summary>
        /// 写的缓冲
        /// </summary>
        private MemoryBuffer WriteBuffer { get; set; }
        /// <summary>
        /// 正在写操作
        /// </summary>
        public bool IsWriting
        {
            // At most one of WriteBuffer and ReadBuffer is set at a time, because StartWrite and
            // StartRead each refuse to begin while either is non-null.
            get { return (WriteBuffer != null);  }
        }


        /// <summary>
        /// 读的缓冲
        /// </summary>
        private MemoryBuffer ReadBuffer { get; set; }
        /// <summary>
        /// 正在读操作
        /// </summary>
        public bool IsReading
        {
            get { return (ReadBuffer != null);  }
        }



        #endregion

        #region device setting

        /// <summary>
        /// 容量设置
        /// </summary>
        public Int32Setting CapacitySetting = new Int32Setting("Capacity").Init(1 << 20).ReadOnly(true).Resettable(false);

        /// <summary>
        /// MapName设置
        /// </summary>
        public StringSetting MapNameSetting = new StringSetting("MapName").Resettable(false).ReadOnly(true);
        #endregion


        /// <summary>
        /// 构造函数
        /// </summary>
        public SharedMemoryModel()
        {
            // The default name carries the current process id, so process 1234 gets "pid1234_map";
            // a peer must use the same string to reach the same map.
            MapName = string.Format("pid{0}_map", Process.GetCurrentProcess().Id);
        }


        /// <summary>
        /// 打开
        /// </summary>
        /// <returns></returns>
        public bool Open()
        {
            // A check without the lock, so calls after the map already exists return false without
            // waiting on syncObject.
            if (memoryMappedFile != null)
            {
                return false;
            }

            lock (syncObject)
            {
                // Checked again under the lock, so two threads calling Open at once cannot both
                // create a map; the second one gets false.
                if (memoryMappedFile != null)
                {
                    return false;
                }

                // 创建内存映射文件
                memoryMappedFile = MemoryMappedFile.CreateOrOpen(MapName, Capacity); 
                // 创建内存数据流
                stream = memoryMappedFile.CreateViewStream();

                // CreateOrOpen attaches to an existing map of the same name or creates one of
                // Capacity bytes; the view stream opened on it is what WriteBlock and ReadBlock
                // copy through, and both do nothing while it is null.
                return true;
            }
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public override void Close()
        {
            lock (syncObject)
            {
                if (stream != null)
                {
                    // The view is released before the map that backs it; both fields are set to
                    // null so a later Open can create them again and block calls stop.
                    stream.Dispose();
                    stream = null;
                }
                if (memoryMappedFile != null)
                {
                    memoryMappedFile.Dispose();
                    memoryMappedFile = null;
                }
            }
        }


        #region Implement IDisposable

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Close only runs on an explicit Dispose; from the finalizer disposing is false
                // and the managed view and map are not touched.
                Close();
            }

            // Called on both paths, so it also runs from the finalizer.
            Waveform.ClearTempWaveformPath();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Once disposed by hand, the finalizer is not needed and would only repeat
            // ClearTempWaveformPath.
            GC.SuppressFinalize(this);
        }

        #endregion


        /// <summary>
        /// 析构函数
        /// </summary>
        ~SharedMemoryModel()
        {
            // Finalizer path: passes false, so only ClearTempWaveformPath runs.
            Dispose(false);
        }


        /// <summary>
        /// 进程间调用
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public byte[] Invoke(byte[] array)
        {
            // 检查所属应用管理器
            ApplicationManager applicationManager = Owner as ApplicationManager;
            // Without an ApplicationManager owner there is nothing to invoke against, and the
            // caller gets null rather than a serialized reply.
            if (applicationManager == null)
            {
                return null;
            }

            // Built once, on the first call that has an owner, and reused by every later Invoke.
            if (m_invocation == null)
            {
                m_invocation = new Invocation(applicationManager);
            }

            // Bytes that do not deserialize give null, the same reply as a missing owner.
            MarshaledData marshaledData = MarshaledData.Deserialize(array);
            if (marshaledData == null)
            {
                return null;
            }

            // The argument list is copied first so that array names can be replaced with real data
            // while ArgumentList still holds the original wrappers for the by-ref checks made
            // after the call.
            object[] invokeArgs = ProcessArgsBeforeInvoke(marshaledData);
            // Calls the target given by Path with the prepared arguments; ref arguments come back
            // in invokeArgs and are handled by the next step.
            var actualResult = m_invocation.DoInvoke(marshaledData.Path, invokeArgs);
            // Must run after the call and before serializing, because it rewrites ArgumentList
            // entries and stores the arrays under "0", "1", and so on, by argument index.
            ProcessArgsAfterInvoke(marshaledData, invokeArgs);
            ProcessReturnData(marshaledData, actualResult);

            // The same MarshaledData object is returned, now holding the updated arguments and the
            // return value, so the reply has the same shape as the request.
            return marshaledData.Serialize();

        }

        private object[] ProcessArgsBeforeInvoke(MarshaledData marshaledData)
        {
            // One slot per argument; entries that are neither a DataHandle nor an ArrayWrapper are
            // passed through unchanged.
            object[] invokeArgs = new object[marshaledData.ArgumentList.Count];

            for (int i = 0; i < invokeArgs.Length; i++)
            {
                // The default is the marshaled object itself; the checks below may replace it.
                invokeArgs[i] = marshaledData.ArgumentList[i];

                // 处理数据引用
                DataHandle dataHandle = marshaledData.ArgumentList[i] as DataHandle;
                // A DataHandle stays in the argument list as it is, but its InternalData is filled
                // from the buffer stored under its Name, so a block write made earlier reaches the
                // callee; an unknown name leaves InternalData as it came.
                if (dataHandle != null && dict.TryGetValue(dataHandle.Name, out MemoryBuffer temp))
                {                    
                    dataHandle.InternalData = temp.Data;
                }

                // 处理数组引用
                ArrayWrapper arrayWrapper = marshaledData.ArgumentList[i] as ArrayWrapper;
                // An ArrayWrapper carries only a name across the process boundary; the callee gets
                // the real array in its place.
                if (arrayWrapper != null)
                {
                    // 更新成内部真实数据
                    if (dict.TryGetValue(arrayWrapper.Name, out MemoryBuffer temp1))
                    {
                        // The array handed over is the buffer's own Data, not a copy, so changes
                        // the callee makes show in the stored buffer.
                        invokeArgs[i] = temp1.Data;
                    }
                    else
                    {
                        // No buffer has that name, so the callee receives null for this argument.
                        invokeArgs[i] = null;
                    }
                }
            }

            return invokeArgs;
        }

        private void ProcessArgsAfterInvoke(MarshaledData marshaledData, object[] args)
        {
            // Walks the post-call arguments in the same order and index as ArgumentList, so slot i
            // in args matches ArgumentList[i].
            for (int i = 0; i < args.Length; i++)
            {
                // 处理数组引用
                Array array = args[i] as Array;
                ArrayWrapper arrayWrapper, arrayWrapper1;
                if (array != null)
                {
                    // 创建新的
                    arrayWrapper = new ArrayWrapper(array);

                    // 检查是否ref标识
                    arrayWrapper1 = marshaledData.ArgumentList[i] as ArrayWrapper;
                    // Sent back only if the argument had been marked by-ref, or if it was not an
                    // ArrayWrapper in the request at all; an array that was not sent by reference
                    // stays where it is.
                    arrayWrapper.IsByRef = (arrayWrapper1 == null || arrayWrapper1.IsByRef);

                    // 按需返回
                    if (arrayWrapper.IsByRef)
                    {
                        // 更新返回值
                        marshaledData.ArgumentList[i] = arrayWrapper;

                        // 保存引用
                        string anme = i.ToString();
                        // Stored under the argument's index as a string, so after a call argument
                        // 2 can be read with StartRead("2"); this replaces any earlier buffer of
                        // that name, and an element type Create does not handle stores null.
                        dict[anme] = MemoryBuffer.Create(anme, arrayWrapper.InternalData);
                    }
                }

                // 处理数据引用
                DataHandle dataHandle = args[i] as DataHandle;
                if (dataHandle != null)
                {
                    // 检查ref标识
                    DataHandle dataHandle1 = marshaledData.ArgumentList[i] as DataHandle;
                    // The same by-ref rule as for arrays: a handle sent as not by-ref is neither
                    // returned nor stored.
                    dataHandle.IsByRef = (dataHandle1 == null || dataHandle1.IsByRef);

                    // 按需返回
                    if (dataHandle.IsByRef)
                    {
                        // 更新返回值
                        marshaledData.ArgumentList[i] = dataHandle;

                        // 保存引用
                        if (dataHandle.InternalData != null)
                        {
                            // A handle with no InternalData is still returned in ArgumentList but
                            // no buffer is stored for it, so any earlier entry under this index is
                            // kept.
                            string name = i.ToString();
                            dict[name] = MemoryBuffer.Create(name, dataHandle.InternalData);
                        }
                        
                    }

                }
            }

        }

        private void ProcessReturnData(MarshaledData marshaledData, object actualResult)
        {
            // Set first so that results that are neither an array nor a DataHandle go back as they
            // are.
            marshaledData.ReturnValue = actualResult;

            // 处理返回的数组
            Array array = actualResult as Array;
            ArrayWrapper arrayWrapper;
            // An array result is not serialized inline: it is stored under the fixed name
            // "ReturnData" and only a wrapper goes back, so the caller pulls the data with
            // StartRead("ReturnData") and ReadBlock.
            if (array != null)
            {
                // 保存引用
                arrayWrapper = new ArrayWrapper(array);
                // The fixed name means each call with an array or handle result replaces the
                // result of the call before it.
                arrayWrapper.Name = "ReturnData";
                dict[arrayWrapper.Name] = MemoryBuffer.Create(arrayWrapper.Name, arrayWrapper.InternalData);

                // 更新返回值
                marshaledData.ReturnValue = arrayWrapper;
            }

            // 处理返回的数据引用
            DataHandle dataHandle = actualResult as DataHandle;
            // A handle without InternalData falls through and is returned as it came from the
            // call, with no buffer stored and no rename.
            if (dataHandle != null && dataHandle.InternalData != null)
            {
                // 保存引用
                dataHandle.Name = "ReturnData";
                dict[dataHandle.Name] = MemoryBuffer.Create(dataHandle.Name, dataHandle.InternalData);

                // 更新返回值
                marshaledData.ReturnValue = dataHandle;
            }

        }


        /// <summary>
        /// 开始写数据
        /// </summary>
        /// <param name="typeName"></param>
        /// <param name="name"></param>
        /// <param name="totalSize"></param>
        public void StartWrite(string typeName, string name, int totalSize)
        {
            lock (syncObject)
            {
                // A second StartWrite, or one made during a read, is dropped without an error, and
                // any later WriteBlock calls go to the buffer that is already open.
                if (IsWriting || IsReading)
                {
                    return;
                }
                // totalSize counts elements, not bytes; the element type is chosen from typeName,
                // so "System.Double" with 1000 gives an 8000-byte buffer.
                WriteBuffer = MemoryBuffer.Create(typeName, name, totalSize);
            }
        }

        /// <summary>
        /// 分块写入
        /// </summary>
        /// <param name="blockSize"></param>
        public void WriteBlock(int blockSize)
        {
            // Zero or negative sizes do nothing, leaving Index where it was.
            if (blockSize <= 0)
            {
                return;
            }

            lock (syncObject)
            {
                // Nothing is copied before Open or after Close, or outside a StartWrite and
                // EndWrite pair.
                if (stream == null || WriteBuffer == null)
                {
                    return;
                }
                // Each block is taken from the start of the view, not from an offset that moves
                // along, so the peer must put every block at offset 0 and wait for this call
                // before writing the next one.
                WriteBuffer.Write(stream, blockSize);
            }

        }

        /// <summary>
        /// 结束写
        /// </summary>
        public void EndWrite()
        {
            lock (syncObject)
            {
                if (WriteBuffer == null)
                {
                    return;
                }

                // 保存数据
                dict[WriteBuffer.Name] = WriteBuffer;

                // The buffer is filed under its name, replacing any entry of the same name, even
                // if fewer blocks were written than its length; clearing WriteBuffer lets
                // StartWrite and StartRead run again.
                WriteBuffer = null;
            }

        }


        /// <summary>
        /// 开始读取
        /// </summary>
        /// <param name="arrayName"></param>
        /// <returns></returns>
        public int StartRead(string arrayName)
        {
            lock (syncObject)
            {
                if (IsWriting || IsReading)
                {
                    return -1;
                }

                // 获取数据
                if (!dict.TryGetValue(arrayName, out MemoryBuffer memoryBuffer) || memoryBuffer == null)
                {
                    // -1 means either an operation is already running or nothing usable is stored
                    // under that name, including a null entry left by an unsupported type.
                    return -1;
                }

                // 切换
                ReadBuffer = memoryBuffer;
                // Every read starts from the first element, so a stored buffer can be read any
                // number of times.
                ReadBuffer.Index = 0;

                // Returns the element count, not the byte count; a buffer of 1000 doubles gives
                // 1000.
                return memoryBuffer.Data.Length;
            }
        }

        /// <summary>
        /// 分块读
        /// </summary>
        /// <param name="blockSize"></param>
        public int ReadBlock(int blockSize)
        {
            // A non-positive request returns 0, the same value that marks the end of the data.
            if (blockSize <= 0)
            {
                return 0;
            }

            lock (syncObject)
            {
                // Also returns 0 for an empty buffer, so the reader's loop ends at once.
                if (stream == null || ReadBuffer == null || ReadBuffer.ByteLength <= 0)
                {
                    return 0;
                }

                // Returns the count copied, or 0 if the block would pass the end; with 1000
                // doubles and blocks of 300 the calls give 300, 300, 300 and then 0, so the last
                // 100 must be asked for with their exact size.
                return ReadBuffer.Read(stream, blockSize);
            }
        }

        /// <summary>
        /// 结束读取缓冲
        /// </summary>
        public void EndRead()
        {
            lock (syncObject)
            {
                if (ReadBuffer == null)
                {
                    return;
                }

                // Only the read cursor is dropped; the buffer stays in the dictionary for later
                // reads.
                ReadBuffer = null;
            }
        }



        /// <summary>
        /// 获取数组长度
        /// </summary>
        /// <param name="arrayName"></param>
        /// <returns></returns>
        public int GetLength(string arrayName)
        {
            if (dict.TryGetValue(arrayName, out MemoryBuffer memoryBuffer) && memoryBuffer != null)
            {
                // Byte length divided by element size gives the element count; this and the
                // getters below read the dictionary without taking syncObject.
                return memoryBuffer.ByteLength / memoryBuffer.ElementSize;
            }
            return -1;
        }

        /// <summary>
        /// 获取字节数量
        /// </summary>
        /// <param name="arrayName"></param>
        /// <returns></returns>
        public int GetByteLength(string arrayName)
        {
            if (dict.TryGetValue(arrayName, out MemoryBuffer memoryBuffer) && memoryBuffer != null)
            {
                return memoryBuffer.ByteLength;
            }
            return -1;
        }

        /// <summary>
        /// 获取元素类型
        /// </summary>
        /// <param name="arrayName"></param>
        /// <returns></returns>
        public string GetElementTypeName(string arrayName)
        {
            if (dict.TryGetValue(arrayName, out MemoryBuffer memoryBuffer) && memoryBuffer != null)
            {
                return memoryBuffer.ElementType.FullName;
            }
            return string.Empty;
        }

        /// <summary>
        /// 获取元素大小
        /// </summary>
        /// <param name="arrayName"></param>
        /// <returns></returns>
        public int GetElementSize(string arrayName)
        {
            if (dict.TryGetValue(arrayName, out MemoryBuffer memoryBuffer) && memoryBuffer != null)
            {
                return memoryBuffer.ElementSize;
            }
            // A missing name reports size 1, the size of the byte buffer that unknown type names
            // fall back to.
            return 1;
        }

        /// <summary>
        /// 移除
        /// </summary>
        /// <param name="arrayName"></param>
        public void Remove(string arrayName)
        {
            lock (syncObject)
            {
                // Removing a name that is not present is a no-op.
                if (dict.ContainsKey(arrayName))
                {
                    dict.Remove(arrayName);
                }
            }
        }

        /// <summary>
        /// 清空所有
        /// </summary>
        public void Clear()
        {
            lock (syncObject)
            {
                // Removes the stored entries only; a write or read already in progress keeps its
                // buffer, and EndWrite will still store it.
                dict.Clear();
            }
        }


        #region MemoryBuffer

        /// <summary>
        /// 内存缓冲区基类
        /// </summary>
        internal abstract class MemoryBuffer
        {
            /// <summary>
            /// 数据
            /// </summary>
            public Array Data { get; private set; }
            /// <summary>
            /// 名称
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// 访问下标
            /// </summary>
            public int Index { get; set; }
            /// <summary>
            /// 字节长度
            /// </summary>
            public int ByteLength { get; private set; }
            /// <summary>
            /// 元素大小
            /// </summary>
            public int ElementSize { get; private set; }
            /// <summary>
            /// 元素类型
            /// </summary>
            public Type ElementType { get; private set; }

            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="name"></param>
            /// <param name="data"></param>
            public MemoryBuffer(string name, Array data)
            {
                Name = name;
                Data = data;
                // The element type comes from the array's runtime type, so a double[] gives
                // typeof(double).
                ElementType = Data.GetType().GetElementType();
                // The unmanaged size of one element: 1 for byte, 4 for int and float, 8 for
                // double. Index and the block counts are in these units.
                ElementSize = Marshal.SizeOf(ElementType);
                // Fixed when the buffer is made: a double[1000] gives 1000 * 8 = 8000 bytes.
                ByteLength = Data.Length * ElementSize;
            }

            /// <summary>
            /// 创建
            /// </summary>
            /// <param name="elementTypeName"></param>
            /// <param name="name"></param>
            /// <param name="length"></param>
            /// <returns></returns>
            public static MemoryBuffer Create(string elementTypeName, string name, int length)
            {
                // A null or empty type name falls back to bytes, like any name not matched below.
                if (string.IsNullOrEmpty(elementTypeName) || elementTypeName == "System.Byte")
                {
                    return new ByteMemoryBuffer(name, new byte[length]);
                }
                else if (elementTypeName.EndsWith("Complex", StringComparison.Ordinal))
                {
                    // Matches any name ending in "Complex"; a name ending in "ComplexF" does not
                    // end with "Complex", so it goes to the next branch.
                    return new ComplexMemoryBuffer(name, new Complex[length]);
                }
                else if (elementTypeName.EndsWith("ComplexF", StringComparison.Ordinal))
                {
                    return new ComplexFMemoryBuffer(name, new ComplexF[length]);
                }
                else if (elementTypeName == "System.Double")
                {
                    return new DoubleMemoryBuffer(name, new double[length]);
                }
                else if (elementTypeName == "System.Single")
                {
                    return new SingleMemoryBuffer(name, new float[length]);
                }
                else if (elementTypeName == "System.Int32")
                {
                    return new Int32MemoryBuffer(name, new Int32[length]);
                }
                else
                {
                    // Any other type name gets a byte buffer, so length then counts bytes.
                    return new ByteMemoryBuffer(name, new byte[length]);
                }
            }

            /// <summary>
            /// 创建
            /// </summary>
            /// <param name="name"></param>
            /// <param name="internalData"></param>
            /// <returns></returns>
            public static MemoryBuffer Create(string name, Array internalData)
            {
                // Matches only on the exact runtime array type; an array of any other element type
                // makes this method return null, and callers store that null as it is.
                byte[] byteData = internalData as byte[];
                if (byteData != null)
                {
                    return new ByteMemoryBuffer(name, byteData);
                }

                double[] doubleData = internalData as double[];
                if (doubleData != null)
                {
                    return new DoubleMemoryBuffer(name, doubleData);
                }

                Complex[] complexData = internalData as Complex[];
                if (complexData != null)
                {
                    return new ComplexMemoryBuffer(name, complexData);
                }

                ComplexF[] complexFData = internalData as ComplexF[];
                if (complexFData != null)
                {
                    return new ComplexFMemoryBuffer(name, complexFData);
                }

                float[] floatData = internalData as float[];
                if (floatData != null)
                {
                    return new SingleMemoryBuffer(name, floatData);
                }

                int[] int32Data = internalData as int[];
                if (int32Data != null)
                {
                    return new Int32MemoryBuffer(name, int32Data);
                }

                // default
                return null;    
            }

            /// <summary>
            /// 读取
            /// </summary>
            /// <param name="stream"></param>
            /// <param name="count"></param>
            public virtual unsafe int Read(MemoryMappedViewStream stream, int count)
            {
                // Done in long so that a large count cannot overflow int: 300,000,000 doubles
                // would be 2.4 billion bytes, which FitsBlock then rejects.
                long byteCount = (long)count * ElementSize;
                // A block that fails any bound returns 0 and leaves Index unchanged, so the caller
                // can retry with a smaller count.
                if (FitsBlock(stream, byteCount))
                {
                    byte* dst = null;
                    // Gets a pointer to the start of the view; it is released straight after the
                    // copy.
                    stream.SafeMemoryMappedViewHandle.AcquirePointer(ref dst);
                    // The cast is in range because FitsBlock limited byteCount to ByteLength,
                    // which is an int.
                    DoUnsafeRead((byte*)dst, (int)byteCount);
                    stream.SafeMemoryMappedViewHandle.ReleasePointer();
                    // Index advances in elements, not bytes.
                    Index += count;

                    return count;
                }

                return 0;
            }

            /// <summary>
            /// 写入
            /// </summary>
            /// <param name="stream"></param>
            /// <param name="count"></param>
            public virtual unsafe void Write(MemoryMappedViewStream stream, int count)
            {
                // Same bounds as Read; a block that does not fit is dropped and Index stays where
                // it was.
                long byteCount = (long)count * ElementSize;
                if (FitsBlock(stream, byteCount))
                {
                    byte* dst = null;
                    stream.SafeMemoryMappedViewHandle.AcquirePointer(ref dst);
                    DoUnsafeWrite((byte*)dst, (int)byteCount);
                    stream.SafeMemoryMappedViewHandle.ReleasePointer();
                    // Advances by elements, so the next block lands directly after this one in the
                    // array.
                    Index += count;
                }
            }

            private bool FitsBlock(MemoryMappedViewStream stream, long byteCount)
            {
                // A block must fit in what is left of the array from Index and also in the mapped
                // view; with the default 1 MiB view a single block holds at most 131072 doubles.
                return byteCount >= 0 && Index >= 0
                    && (long)Index * ElementSize + byteCount <= ByteLength
                    && byteCount <= stream.Capacity
                    && (ulong)byteCount <= stream.SafeMemoryMappedViewHandle.ByteLength;
            }

            /// <summary>
            /// 执行读操作
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected virtual unsafe void DoUnsafeRead(byte* ptr, int byteCount) { }
            /// <summary>
            /// 执行写操作
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected virtual unsafe void DoUnsafeWrite(byte* ptr, int byteCount) { }

        }

        /// <summary>
        /// Byte缓冲区
        /// </summary>
        internal class ByteMemoryBuffer : MemoryBuffer
        {
            /// <summary>
            /// 数据
            /// </summary>
            public byte[] ByteData { get; set; }

            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="name"></param>
            /// <param name="data"></param>
            public ByteMemoryBuffer(string name, byte[] data) : base(name, data)
            {
                // ByteData and Data are the same array, so the byte overrides below and the base
                // length fields describe the same memory.
                ByteData = data;
            }

            /// <summary>
            /// 写入
            /// </summary>
            /// <param name="stream"></param>
            /// <param name="count"></param>
            public override void Write(MemoryMappedViewStream stream, int count)
            {
                // For bytes the element count and the byte count are equal.
                int byteCount = count;
                // Only the array bound is checked here; the view's size is left to the stream
                // call.
                if (Index + byteCount <= ByteData.Length)
                {
                    // Each block starts at view offset 0, the same rule the pointer-based buffers
                    // follow.
                    stream.Position = 0;
                    // A write into this buffer moves bytes out of the view into ByteData at Index.
                    stream.Read(ByteData, Index, byteCount);
                    Index += byteCount;
                }
            }

            /// <summary>
            /// 读取
            /// </summary>
            /// <param name="stream"></param>
            /// <param name="count"></param>
            public override int Read(MemoryMappedViewStream stream, int count)
            {
                // A read from this buffer moves bytes from ByteData into the view for the peer to
                // collect.
                int byteCount = count;
                if (Index + byteCount <= ByteData.Length)
                {
                    stream.Position = 0;
                    // Overwrites the view from offset 0 on each call, so the peer must take each
                    // block before the next ReadBlock.
                    stream.Write(ByteData, Index, byteCount);
                    Index += byteCount;
                    return byteCount;
                }

                return 0;
            }
        }

        /// <summary>
        /// Complex缓冲区
        /// </summary>
        internal class ComplexMemoryBuffer : MemoryBuffer
        {
            /// <summary>
            /// 数据
            /// </summary>
            public Complex[] RawData { get; set; }

            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="name"></param>
            /// <param name="data"></param>
            public ComplexMemoryBuffer(string name, Complex[] data) : base(name, data)
            {
                RawData = data;
            }

            /// <summary>
            /// 执行不安全读
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected override unsafe void DoUnsafeRead(byte* ptr, int byteCount)
            {
                // 直接操作内存
                fixed (Complex* dataPtr = RawData)
                {
                    // Pins the array; adding Index to a typed pointer moves by whole elements
                    // before the cast to bytes.
                    byte* srcPtr = (byte*)(dataPtr + Index);
                    // The pinned array slot is passed first and the view pointer second; the write
                    // path passes them in the other order.
                    Function.InternalMemCopy(srcPtr, ptr, byteCount);
                }
            }

            /// <summary>
            /// 执行不安全写
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected override unsafe void DoUnsafeWrite(byte* ptr, int byteCount)
            {
                // 直接操作内存
                fixed (Complex* dataPtr = RawData)
                {
                    // The same element offset as the read path, so block i lands right after block
                    // i - 1.
                    byte* srcPtr = (byte*)(dataPtr + Index);
                    // View pointer first, array slot second: the opposite order to DoUnsafeRead.
                    Function.InternalMemCopy(ptr, srcPtr, byteCount);
                }
            }

        }

        /// <summary>
        /// ComplexF缓冲区
        /// </summary>
        internal class ComplexFMemoryBuffer : MemoryBuffer
        {
            /// <summary>
            /// 数据
            /// </summary>
            public ComplexF[] RawData { get; set; }

            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="name"></param>
            /// <param name="data"></param>
            public ComplexFMemoryBuffer(string name, ComplexF[] data) : base(name, data)
            {
                RawData = data;
            }

            /// <summary>
            /// 执行不安全读
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected override unsafe void DoUnsafeRead(byte* ptr, int byteCount)
            {
                // 直接操作内存
                fixed (ComplexF* dataPtr = RawData)
                {
                    // The pointer moves by whole ComplexF elements, each Marshal.SizeOf(ComplexF)
                    // bytes.
                    byte* srcPtr = (byte*)(dataPtr + Index);
                    Function.InternalMemCopy(srcPtr, ptr, byteCount);
                }
            }

            /// <summary>
            /// 执行不安全写
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected override unsafe void DoUnsafeWrite(byte* ptr, int byteCount)
            {
                // 直接操作内存
                fixed (ComplexF* dataPtr = RawData)
                {
                    // The write path uses the same offset and passes the pointers in the opposite
                    // order.
                    byte* srcPtr = (byte*)(dataPtr + Index);
                    Function.InternalMemCopy(ptr, srcPtr, byteCount);
                }
            }
        }

        /// <summary>
        /// Double缓冲区
        /// </summary>
        internal class DoubleMemoryBuffer : MemoryBuffer
        {
            /// <summary>
            /// 数据
            /// </summary>
            public double[] RawData { get; set; }

            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="name"></param>
            /// <param name="data"></param>
            public DoubleMemoryBuffer(string name, double[] data) : base(name, data)
            {
                RawData = data;
            }

            /// <summary>
            /// 执行不安全读
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected override unsafe void DoUnsafeRead(byte* ptr, int byteCount)
            {
                // 直接操作内存
                fixed (double* dataPtr = RawData)
                {
                    // For doubles Index 300 gives an offset of 2400 bytes.
                    byte* srcPtr = (byte*)(dataPtr + Index);
                    Function.InternalMemCopy(srcPtr, ptr, byteCount);
                }
            }

            /// <summary>
            /// 执行不安全写
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected override unsafe void DoUnsafeWrite(byte* ptr, int byteCount)
            {
                // 直接操作内存
                fixed (double* dataPtr = RawData)
                {
                    // Same offset rule on the write side: 8 bytes per element.
                    byte* srcPtr = (byte*)(dataPtr + Index);
                    Function.InternalMemCopy(ptr, srcPtr, byteCount);
                }
            }
        }

        /// <summary>
        /// Single缓冲区
        /// </summary>
        internal class SingleMemoryBuffer : MemoryBuffer
        {
            /// <summary>
            /// 数据
            /// </summary>
            public float[] RawData { get; set; }

            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="name"></param>
            /// <param name="data"></param>
            public SingleMemoryBuffer(string name, float[] data) : base(name, data)
            {
                RawData = data;
            }

            /// <summary>
            /// 执行不安全读
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected override unsafe void DoUnsafeRead(byte* ptr, int byteCount)
            {
                // 直接操作内存
                fixed (float* dataPtr = RawData)
                {
                    // Each float is 4 bytes, so Index 300 gives an offset of 1200 bytes.
                    byte* srcPtr = (byte*)(dataPtr + Index);
                    Function.InternalMemCopy(srcPtr, ptr, byteCount);
                }
            }

            /// <summary>
            /// 执行不安全写
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected override unsafe void DoUnsafeWrite(byte* ptr, int byteCount)
            {
                // 直接操作内存
                fixed (float* dataPtr = RawData)
                {
                    // Same 4-byte step on the write side.
                    byte* srcPtr = (byte*)(dataPtr + Index);
                    Function.InternalMemCopy(ptr, srcPtr, byteCount);
                }
            }
        }

        /// <summary>
        /// Int32缓冲区
        /// </summary>
        internal class Int32MemoryBuffer : MemoryBuffer
        {
            /// <summary>
            /// 数据
            /// </summary>
            public int[] RawData { get; set; }

            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="name"></param>
            /// <param name="data"></param>
            public Int32MemoryBuffer(string name, int[] data) : base(name, data)
            {
                RawData = data;
            }

            /// <summary>
            /// 执行不安全读
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected override unsafe void DoUnsafeRead(byte* ptr, int byteCount)
            {
                // 直接操作内存
                fixed (int* dataPtr = RawData)
                {
                    // Each int is 4 bytes, the same step as for floats.
                    byte* srcPtr = (byte*)(dataPtr + Index);
                    Function.InternalMemCopy(srcPtr, ptr, byteCount);
                }
            }

            /// <summary>
            /// 执行不安全写
            /// </summary>
            /// <param name="ptr"></param>
            /// <param name="byteCount"></param>
            protected override unsafe void DoUnsafeWrite(byte* ptr, int byteCount)
            {
                // 直接操作内存
                fixed (int* dataPtr = RawData)
                {
                    // The write side uses the same offset, with the pointers passed in the
                    // opposite order.
                    byte* srcPtr = (byte*)(dataPtr + Index);
                    Function.InternalMemCopy(ptr, srcPtr, byteCount);
                }
            }
        }

        #endregion
    }
}
