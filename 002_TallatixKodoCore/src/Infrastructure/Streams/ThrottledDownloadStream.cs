using System.IO;
using Tallatix.Kodo.Core.Services;

namespace Tallatix.Kodo.Core.Infrastructure.Streams
{
    /// <summary>
    /// Holds the bytes written from a download to the download limit of the client settings.
    /// </summary>
    public class ThrottledDownloadStream : ThrottledStream
    {
        public ThrottledDownloadStream(Stream innerStream) : base(innerStream)
        {
        }

        protected override long GetMaximumBytesPerSecond()
        {
            return GlobalService.GetMaximumDownloadBytesPerSecond();
        }
    }
}
