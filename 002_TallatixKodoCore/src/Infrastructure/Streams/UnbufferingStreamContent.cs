using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Tallatix.Kodo.Core.Infrastructure.Streams
{
    /// <summary>
    /// Sends a stream that cannot seek as a body of known length, copying it chunk by chunk as it is
    /// read instead of buffering it first.
    /// </summary>
    public class UnbufferingStreamContent : HttpContent
    {
        private readonly Stream _content;

        private readonly int _bufferSize;

        private readonly long _length;

        public UnbufferingStreamContent(Stream content, int bufferSize, long length)
        {
            _content = content;
            _bufferSize = bufferSize;
            _length = length;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            var buffer = new byte[_bufferSize];
            int read;
            while ((read = await _content.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _content.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
