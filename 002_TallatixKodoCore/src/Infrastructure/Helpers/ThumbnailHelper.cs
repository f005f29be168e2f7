/*
 * Makes a small PNG preview of a picture file when its extension is supported and the file exists.
 */
using Serilog;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class ThumbnailHelper
    {
        /// <summary>
        /// Returns 40×40 PNG bytes, or null for an unsupported extension or missing file.
        /// GetThumbnailImage scales to exactly that size without keeping the aspect ratio.
        /// </summary>
        public static byte[] GetThumbnail(string path)
        {
            bool hasThumbnail = HasThumbnail(path);
            bool fileExists = File.Exists(path);

            if (hasThumbnail && fileExists)
            {
                Image.GetThumbnailImageAbort myCallback = new Image.GetThumbnailImageAbort(ThumbnailCallback);
                using (Bitmap myBitmap = new Bitmap(path))
                using (Image myThumbnail = myBitmap.GetThumbnailImage(40, 40, myCallback, IntPtr.Zero))
                using (MemoryStream stream = new MemoryStream())
                {
                    myThumbnail.Save(stream, ImageFormat.Png);

                    return stream.ToArray();
                }
            }
            else
            {
                return null;
            }
        }

        public static bool HasThumbnail(string path)
        {
            return SupportedPictureFileType.CheckIsValidType(path);
        }

        /// <summary>
        /// GDI+ requires this abort callback; returning false means generation is never cancelled.
        /// </summary>
        public static bool ThumbnailCallback()
        {
            return false;
        }
    }
}
