/*
 * Holds the picture extensions the application accepts and checks paths or lists of extensions
 * against them. The static constructor fills SupportedFileTypes once; both checks and
 * ToCommaSeparatedString read that list, so changing it changes all three. Entries are lower case
 * with a leading dot.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class SupportedPictureFileType
    {
        public const string FILE_TYPE_BMP = ".bmp";
        public const string FILE_TYPE_DIB = ".dib";
        public const string FILE_TYPE_GIF = ".gif";
        public const string FILE_TYPE_HDP = ".hdp";
        public const string FILE_TYPE_JFIF = ".jfif";
        public const string FILE_TYPE_JPE = ".jpe";
        public const string FILE_TYPE_JPEG = ".jpeg";
        public const string FILE_TYPE_JPG = ".jpg";
        public const string FILE_TYPE_JXR = ".jxr";
        public const string FILE_TYPE_PNG = ".png";
        public const string FILE_TYPE_TIF = ".tif";
        public const string FILE_TYPE_TIFF = ".tiff";
        public const string FILE_TYPE_WDP = ".wdp";
        /// <summary>
        /// Public and mutable, so anything added or removed here affects every later check.
        /// </summary>
        public static List<string> SupportedFileTypes;

        static SupportedPictureFileType()
        {
            SupportedFileTypes = new List<string>();

            SupportedFileTypes.Add(FILE_TYPE_BMP);
            SupportedFileTypes.Add(FILE_TYPE_DIB);
            SupportedFileTypes.Add(FILE_TYPE_JPG);
            SupportedFileTypes.Add(FILE_TYPE_PNG);
            SupportedFileTypes.Add(FILE_TYPE_GIF);
            SupportedFileTypes.Add(FILE_TYPE_JPEG);
            SupportedFileTypes.Add(FILE_TYPE_JPE);
            SupportedFileTypes.Add(FILE_TYPE_JFIF);
            SupportedFileTypes.Add(FILE_TYPE_TIFF);
            SupportedFileTypes.Add(FILE_TYPE_TIF);
            SupportedFileTypes.Add(FILE_TYPE_WDP);
            SupportedFileTypes.Add(FILE_TYPE_JXR);
            SupportedFileTypes.Add(FILE_TYPE_HDP);
        }

        /// <summary>
        /// Compares the lower-cased extension with its dot, so "C:\Photos\A.JPG" gives ".jpg" and
        /// matches. A null or empty path, or one with no extension, returns false.
        /// </summary>
        public static bool CheckIsValidType(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            string extension = Path.GetExtension(path);
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            return SupportedFileTypes.Contains(extension.ToLower());
        }

        /// <summary>
        /// True if any entry equals a supported extension, ignoring case; entries need the dot, so
        /// "png" fails and ".PNG" matches. An empty list returns false.
        /// </summary>
        public static bool CheckIsValidType(List<string> extensions)
        {
            foreach(var supported in SupportedFileTypes)
            {
                if(extensions.Exists(e => string.Equals(e, supported, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Joins in list order, not declaration order:
        /// ".bmp,.dib,.jpg,.png,.gif,.jpeg,.jpe,.jfif,.tiff,.tif,.wdp,.jxr,.hdp".
        /// </summary>
        public static string ToCommaSeparatedString()
        {
            return String.Join(",", SupportedFileTypes);
        }
    }
}
