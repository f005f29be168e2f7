using System;
using System.Diagnostics;
using System.IO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Streams;
using Tallatix.Kodo.Core.Services.Extensions;
using Xunit;

namespace TallatixKodo.Tests
{
    public partial class RestClientTests
    {
        [Fact]
        public void UrlBuilder_EncodesPathWithSpacesAndDrive_KeepsExistingQueryFirst()
        {
            var url = new UrlBuilder("res/file/" + @"C:\My Docs\a b.txt".Replace("\\", "/").RawUrlEncode() + "?history=1700000000");
            url.AddParam(QueryStringKey.encryptedContent, "true");
            url.AddParam(QueryStringKey.myKodoUserGuid, "u1");

            Assert.Equal("res/file/C%3a/My%20Docs/a%20b.txt?history=1700000000&encryptedContent=true&myKodoUserGuid=u1", url.Build());
        }

        [Fact]
        public void UrlBuilder_RemovesParamOfTheAddress_AndRefusesAKeyTwice()
        {
            var url = new UrlBuilder("list/dir/D%3a/x?pointintime=5&includesubdirs=true");
            url.RemoveParam(QueryStringKey.pointintime);
            url.AddParam(QueryStringKey.type, "FILE");

            Assert.Equal("list/dir/D%3a/x?includesubdirs=true&type=FILE", url.Build());
            Assert.Throws<ArgumentException>(() => url.AddParam(QueryStringKey.type, "DIR"));
        }

        [Fact]
        public void ThrottledStream_HoldsReadsAndWritesToTheLimit()
        {
            const long limit = 200 * 1024;
            var buffer = new byte[16 * 1024];

            var watch = Stopwatch.StartNew();
            using (var read = new LimitedStream(new MemoryStream(new byte[limit]), limit))
            {
                while (read.Read(buffer, 0, buffer.Length) > 0) { }
            }
            var readRatio = limit / watch.Elapsed.TotalSeconds / limit;

            watch.Restart();
            using (var written = new LimitedStream(new MemoryStream(), limit))
            {
                for (var sent = 0L; sent < limit; sent += buffer.Length)
                    written.Write(buffer, 0, buffer.Length);
            }
            var writeRatio = limit / watch.Elapsed.TotalSeconds / limit;

            Assert.InRange(readRatio, 0.8, 1.05);
            Assert.InRange(writeRatio, 0.8, 1.05);
        }

        private class LimitedStream : ThrottledStream
        {
            private readonly long _limit;

            public LimitedStream(Stream inner, long limit) : base(inner)
            {
                _limit = limit;
            }

            protected override long GetMaximumBytesPerSecond() => _limit;
        }
    }
}
