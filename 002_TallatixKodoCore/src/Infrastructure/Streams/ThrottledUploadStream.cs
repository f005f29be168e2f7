using System.IO;
using Tallatix.Kodo.Core.Services;

namespace Tallatix.Kodo.Core.Infrastructure.Streams
{
    /// <summary>
    /// Holds the bytes read for sending to the upload limit of the client settings.
    /// </summary>
    public class ThrottledUploadStream : ThrottledStream
    {
        public ThrottledUploadStream(Stream innerStream) : base(innerStream)
        {
        }

        protected override long GetMaximumBytesPerSecond()
        {
            return GlobalService.GetMaximumUploadBytesPerSecond();
        }
    }
}
