using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tallatix.Kodo.Core.Infrastructure.Streams
{
    /// <summary>
    /// Passes reads and writes on to the inner stream and sleeps whenever the bytes moved since the
    /// last second run ahead of the limit. A limit of 0 or less moves the bytes at once. The limit is
    /// read again on every call, so a new bandwidth setting applies to a transfer already running.
    /// </summary>
    public abstract class ThrottledStream : Stream
    {
        private readonly Stream _innerStream;

        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        private long _bytesSinceStart;

        protected ThrottledStream(Stream innerStream)
        {
            _innerStream = innerStream;
        }

        public override bool CanRead => _innerStream.CanRead;

        public override bool CanSeek => _innerStream.CanSeek;

        public override bool CanWrite => _innerStream.CanWrite;

        public override long Length => _innerStream.Length;

        public override long Position
        {
            get => _innerStream.Position;
            set => _innerStream.Position = value;
        }

        protected abstract long GetMaximumBytesPerSecond();

        public override void Flush()
        {
            _innerStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = _innerStream.Read(buffer, offset, count);
            Throttle(read);
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _innerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _innerStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _innerStream.Write(buffer, offset, count);
            Throttle(count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _innerStream.Dispose();
            }

            base.Dispose(disposing);
        }

        private void Throttle(int count)
        {
            var maximumBytesPerSecond = GetMaximumBytesPerSecond();
            if (maximumBytesPerSecond <= 0 || count <= 0)
            {
                return;
            }

            _bytesSinceStart += count;
            var elapsed = _stopwatch.ElapsedMilliseconds;
            var due = _bytesSinceStart * 1000 / maximumBytesPerSecond;
            if (due > elapsed)
            {
                Thread.Sleep((int)(due - elapsed));
            }

            // A fresh window each second keeps an idle pause from being spent as a later burst.
            if (_stopwatch.ElapsedMilliseconds >= 1000)
            {
                _bytesSinceStart = 0;
                _stopwatch.Restart();
            }
        }
    }
}
