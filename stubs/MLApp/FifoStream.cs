// Stands in for the MATLAB automation server (COM "Matlab.Application", Interop.MLApp): the reading end of the FIFO
// through which the shared server of a MATLAB session answers (MLApp.Attach).
namespace MLApp
{
    using System;
    using System.IO;

    /// <summary>
    /// Reads a FIFO a byte at a time. Mono's FileStream fills a read that goes past the data it holds from the file,
    /// which on a FIFO waits for the writer's next answer; a byte is always either held or the next to come.
    /// </summary>
    internal sealed class FifoStream : Stream
    {
        private readonly FileStream fifo;

        public FifoStream(string path)
        {
            this.fifo = new FileStream(path, FileMode.Open, FileAccess.Read);
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return count == 0 ? 0 : this.fifo.Read(buffer, offset, 1);
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.fifo.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
