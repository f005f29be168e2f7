/*
 * Tests UrlBuilder and the throttled streams. UrlBuilder keeps the parameters already in the
 * address first, removes or overwrites them by key, and appends new keys at the end. The stream
 * test sets the global bandwidth limits through a GlobalService subclass and puts zero limits back
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Streams;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Extensions;
using Xunit;

namespace TallatixKodo.Tests
{
    public partial class RestClientTests
    {
        [Fact]
        public void UrlBuilder_EncodesPathWithSpacesAndDrive_KeepsExistingQueryFirst()
        {
            // Backslashes become slashes before RawUrlEncode. The encoding keeps the slashes and
            // writes the colon and spaces in lowercase hex, for example %3a and %20.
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
            // A key added with AddParam cannot be added twice. A key that came with the address is
            // overwritten instead, as the next test shows.
            Assert.Throws<ArgumentException>(() => url.AddParam(QueryStringKey.type, "DIR"));
        }

        [Fact]
        public void UrlBuilder_ParamOfTheAddressAddedAgain_TakesTheNewValue()
        {
            var url = new UrlBuilder("res/file/a.txt?history=1700000000&encryptedContent=false");
            url.AddParam(QueryStringKey.encryptedContent, "true");

            Assert.Equal("res/file/a.txt?history=1700000000&encryptedContent=true", url.Build());
        }

        [Fact]
        public void ThrottledStreams_HoldReadsAndWritesToTheBandwidthLimits()
        {
            // 200 KiB at a limit of 200 KiB per second should take about one second in each
            // direction.
            const long limit = 200 * 1024;
            var buffer = new byte[16 * 1024];
            Bandwidth.Set(limit, limit);
            try
            {
                var watch = Stopwatch.StartNew();
                using (var upload = new ThrottledUploadStream(new MemoryStream(new byte[limit])))
                {
                    while (upload.Read(buffer, 0, buffer.Length) > 0) { }
                }
                // The limit cancels out, so the ratio is 1 divided by the elapsed seconds; 1.1 s
                // gives about 0.91.
                var uploadRatio = limit / watch.Elapsed.TotalSeconds / limit;

                watch.Restart();
                using (var download = new ThrottledDownloadStream(new MemoryStream()))
                {
                    for (var written = 0L; written < limit; written += buffer.Length)
                        download.Write(buffer, 0, buffer.Length);
                }
                var downloadRatio = limit / watch.Elapsed.TotalSeconds / limit;

                // Slower than the limit is allowed down to 80%; more than 5% faster than the limit
                // fails.
                Assert.InRange(uploadRatio, 0.8, 1.05);
                Assert.InRange(downloadRatio, 0.8, 1.05);
            }
            finally
            {
                // ClientSettings is static, so zero limits are set again even when an assert
                // fails.
                Bandwidth.Set(0, 0);
            }
        }

        /// <summary>
        /// Subclasses GlobalService so that a static method can assign its static ClientSettings.
        /// </summary>
        private class Bandwidth : GlobalService
        {
            public static void Set(long upload, long download)
            {
                ClientSettings = new ClientSettings { MaximumUploadBytesPerSecond = upload, MaximumDownloadBytesPerSecond = download };
            }
        }
    }
}
