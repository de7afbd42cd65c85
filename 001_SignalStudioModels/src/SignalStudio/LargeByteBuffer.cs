using System;
using System.IO;
using System.Linq;

namespace SignalStudio
{
    /// <summary>
    /// 以文件为后备存储、带缓存的字节缓冲区。
    /// </summary>
    public class LargeByteBuffer : ByteBuffer
    {
        /// <summary>
        /// Writes through the indexer go to the cache first and reach the file only on FlushCache.
        /// The cache is a single window of up to 512 KiB, starting at cacheIndex.
        /// </summary>
        private string fileName;
        private FileStream stream;
        private byte[] cache;
        private long cacheIndex;
        private bool cacheChanged;

        private long length;
        private bool changed;

        public override long Length
        {
            get
            {
                return length;
            }
        }

        public override byte this[long index]
        {
            get
            {
                // The cache covers [cacheIndex, cacheIndex + cache.Length). A miss writes back
                // changed bytes, then reloads the window starting at index.
                long cacheHi = cacheIndex + cache.Length;
                if ((index < cacheIndex) || (index >= cacheHi))
                {
                    // cache miss
                    FlushCache();
                    stream.Position = index;
                    cacheIndex = index;
                    // Near the end of the file fewer bytes come back. FlushCache writes only up to
                    // length, so the leftover bytes past it are never stored.
                    stream.Read(cache, 0, cache.Length);
                }
                return cache[index - cacheIndex];
            }
            set
            {
                // Changed stays true for the life of the buffer once any byte is set.
                changed = true;

                long cacheHi = cacheIndex + cache.Length;
                if ((index < cacheIndex) || (index >= cacheHi))
                {
                    // cache miss, always place data where it needs to be
                    // save the current cache first, if it holds written data
                    FlushCache();
                    stream.Position = index;
                    cacheIndex = index;
                    stream.Read(cache, 0, cache.Length);
                }
                cache[index - cacheIndex] = value;
                // Marks the window dirty so the next miss or Write saves it.
                cacheChanged = true;
            }
        }

        public override bool Changed
        {
            get
            {
                return changed;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="numberOfBytes"></param>
        public LargeByteBuffer(string fileName, long numberOfBytes)
        {
            // internally, cache is always filled when the cache changes; therefore, to
            // simplify the code, we require the length of the original signal sample data
            // to be at least that size so that is plays out well
            if (numberOfBytes < 60)
            {
                throw new ArgumentOutOfRangeException("numberOfBytes");
            }

            this.fileName = fileName;
            // FileMode.Create truncates an existing file, and SetLength then fixes its size.
            this.stream = File.Open(fileName, FileMode.Create, FileAccess.ReadWrite);
            stream.SetLength(numberOfBytes);
            this.length = numberOfBytes;
            // The cache holds at most 524288 bytes (512 KiB), or the whole buffer when that is
            // smaller. For example, 100 bytes gives a 100-byte cache.
            cache = new byte[(int)Math.Min(numberOfBytes, 524288)];
            // A negative start marks the cache empty: no index at or above 0 falls inside the
            // window, and FlushCache skips a negative cacheIndex.
            cacheIndex = -cache.Length;
        }

        public override void Read(long index, byte[] data)
        {
            // There are three cases: the request starts inside the window, after it, or before it.
            if (cacheIndex <= index)
            {
                long cacheHi = cacheIndex + cache.Length;
                // Counts the bytes from index to the end of the window. For example, cacheIndex
                // 1000, a 512-byte cache and index 1400 give 112.
                int inCache = (int)(cacheHi - index); // number of items still in cache
                if (inCache <= 0)
                {
                    ReadNoHit(index, data);
                    return;
                }

                // if new request fits entirely in cache
                if ((index + data.Length) <= cacheHi)
                {
                    // The offset cache.Length - inCache equals index - cacheIndex.
                    Buffer.BlockCopy(cache, cache.Length - inCache, data, 0, data.Length);
                    return;
                }

                // new request does not fit entirely in the cache
                // read new items from file and copy needed items to the cache
                FlushCache();
                // Reading resumes right after the window, because the tail from index on is kept.
                stream.Position = cacheHi;

                // invalidate cache so exception will not cause inconsistency
                cacheIndex = index;

                // request not bigger than cache
                if (data.Length < cache.Length)
                {
                    // shift data
                    Buffer.BlockCopy(cache, cache.Length - inCache, cache, 0, inCache);
                    // fill up the remaining
                    stream.Read(cache, inCache, cache.Length - inCache);
                    // copy to request
                    Buffer.BlockCopy(cache, 0, data, 0, data.Length);
                    return;
                }

                // request is bigger than cache
                Buffer.BlockCopy(cache, cache.Length - inCache, data, 0, inCache);
                // read new data (directly to request, then save in cache)
                stream.Read(data, inCache, data.Length - inCache);
                // save data to cache
                Buffer.BlockCopy(data, 0, cache, 0, cache.Length);
                // The cache now holds the first cache.Length bytes of the request, which matches
                // cacheIndex = index.
                return;
            }

            // request starts before the cache index
            long hi = index + cache.Length;
            // Gives the overlap of the window with [index, index + cache.Length). For example,
            // cacheIndex 1000, a 512-byte cache and index 800 leave 312 valid bytes, which move to
            // cache offset 200.
            int toCopy = (int)(hi - cacheIndex);
            if (toCopy <= 0)
            {
                // definite cache miss
                ReadNoHit(index, data);
                return;
            }

            // new data starts even before the cache index,
            // scroll data instead of copying it (which would overlap)
            FlushCache();
            // The new window starts at index and keeps the overlapping bytes at its end.
            stream.Position = index;
            // invalidate cache so exception will not cause inconsistency
            cacheIndex = index;

            // request smaller than cache
            if (data.Length < cache.Length)
            {
                // shift data toward the end of the cache, overlapping copy
                Buffer.BlockCopy(cache, 0, cache, cache.Length - toCopy, toCopy);
                // fill up
                stream.Read(cache, 0, cache.Length - toCopy);
                // copy to request
                Buffer.BlockCopy(cache, 0, data, 0, data.Length);
                return;
            }

            // request is as big as (or bigger than) the cache
            // transfer new data to the request
            stream.Read(data, 0, data.Length);
            // then to cache
            Buffer.BlockCopy(data, 0, cache, 0, cache.Length);
        }

        /// <summary>
        /// Read that can not utilize the cache, but should still change the cache
        /// because it probably leads to at least somewhat better caching
        /// </summary>
        /// <param name="index"></param>
        /// <param name="data"></param>
        private void ReadNoHit(long index, byte[] data)
        {
            // Changed bytes must reach the file before the window moves, or they are lost.
            FlushCache();
            stream.Position = index;
            // invalidate cache so exception will not cause inconsistency
            cacheIndex = index;
            // request smaller than cache
            if (data.Length < cache.Length)
            {
                // Even a small read loads a full window at index, so later reads nearby hit the
                // cache.
                stream.Read(cache, 0, cache.Length);
                Buffer.BlockCopy(cache, 0, data, 0, data.Length);
                return;
            }
            // request is bigger than cache
            stream.Read(data, 0, data.Length);
            // save to cache
            Buffer.BlockCopy(data, 0, cache, 0, cache.Length);
        }

        private void FlushCache()
        {
            // Only a window that was written to and sits at a real position, not the empty marker,
            // is written back.
            if (cacheChanged && cacheIndex >= 0)
            {
                stream.Position = cacheIndex;
                // The last window may reach past length. Only the bytes up to length are written,
                // so the file never grows.
                int n = (int)Math.Min(length - cacheIndex, cache.Length);
                stream.Write(cache, 0, n);
            }
            cacheChanged = false;
        }

        /// <summary>
        /// Writes go straight to the file. Changed cache bytes are flushed first so they cannot
        /// later overwrite this newer data.
        /// </summary>
        public override void Write(long index, byte[] data)
        {
            changed = true;
            FlushCache();
            stream.Position = index;

            // length is the largest index
            int n = (int)Math.Min(length - index, data.Length);
            // Bytes past length are dropped. For example, length 100, index 90 and 20 bytes write
            // 10.
            stream.Write(data, 0, n);
            // A write at least as big as the cache refills the window from it. Otherwise the cache
            // is dropped, because it may hold old bytes of the range just written.
            if (cache.Length <= data.Length)
            {
                cacheIndex = index;
                Buffer.BlockCopy(data, 0, cache, 0, cache.Length);
                return;
            }

            // invalidate cache
            cacheIndex = -cache.Length;
        }

        public override void Read(long index, SpannedArray<byte> data)
        {
            // Each chunk is read at the running offset, so the chunks come back to back.
            var bytess = data.ToArray();
            for (var i = 0; i < bytess.Length; i++)
            {
                Read(index, bytess[i]);
                index += bytess[i].Length;
            }
        }

        public override void Write(long index, SpannedArray<byte> data)
        {
            // Each chunk is written at the running offset, so the chunks are stored back to back.
            var bytess = data.ToArray();
            for (var i = 0; i < bytess.Length; i++)
            {
                Write(index, bytess[i]);
                index += bytess[i].Length;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (stream != null)
            {
                // The stream must be closed before the file can be deleted.
                stream.Close();

                // delete temporary file here

                // since the first folder is created for the temporary file, make sure
                // it is cleared out...
                try
                {
                    // The file sits in its own folder, which is removed too. Directory.Delete
                    // throws if the folder is not empty, and that IOException is ignored.
                    File.Delete(fileName);

                    string directory = Path.GetDirectoryName(fileName);
                    Directory.Delete(directory);
                }
                catch (IOException)
                {
                }

                stream = null;
            }
        }

        /// <summary>
        /// The finalizer still closes and deletes the file when Dispose was never called.
        /// </summary>
        ~LargeByteBuffer()
        {
            Dispose(false);
        }
    }
}
