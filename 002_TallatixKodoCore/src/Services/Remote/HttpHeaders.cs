/*
 * Holds the header names and media-type strings the remote services put on their requests, so each
 * service uses one spelling of each. Both classes only hold values and have no behaviour. The
 * values are static readonly fields rather than constants, so callers read them at run time
 * instead of having them copied in when they are compiled.
 */
namespace Tallatix.Kodo.Core.Services.Remote
{
    /// <summary>
    /// Header names. HTTP matches header names without regard to case, so the mixed casing of these
    /// values does not change how a server matches them.
    /// </summary>
    public static class HttpHeaderKey
    {
        public static readonly string CONTENT_TYPE = "content-type";
        public static readonly string TALLATIX_CHECKSUM = "Tallatix-checksum";
        public static readonly string TALLATIX_DISPLAY_NAME = "Tallatix-display-name";
        public static readonly string TALLATIX_EHASHCODE = "tallatix-ehashcode";
        public static readonly string TALLATIX_HASHCODE = "tallatix-hashcode";
        public static readonly string TALLATIX_LANGUAGE = "Tallatix-language";
        public static readonly string TALLATIX_LENGTH = "Tallatix-length";
        public static readonly string TALLATIX_MODIFICATION_TIME = "Tallatix-modification-time";
        public static readonly string TALLATIX_OPERATION = "Tallatix-operation";
        public static readonly string TALLATIX_PATH = "Tallatix-path";
        public static readonly string TALLATIX_PHONE_NUMBER = "Tallatix-phone-number";
        public static readonly string TALLATIX_PROGRESS = "Tallatix-progress";
        public static readonly string TALLATIX_PROGRESS_SIZE = "Tallatix-progress-size";
        /// <summary>
        /// The listing calls in RestoreRestService fill this header with a local timestamp string
        /// in yyyyMMddHHmmssfff form.
        /// </summary>
        public static readonly string TALLATIX_SESSION = "Tallatix-session";
        public static readonly string TALLATIX_SOURCE_PATH = "Tallatix-source-path";
        public static readonly string TALLATIX_TOTAL_LENGTH = "Tallatix-total-length";
    }

    /// <summary>
    /// Values for the content-type header. UserService sets the UTF-8 JSON value before its user
    /// queries.
    /// </summary>
    public static class HttpContentType
    {
        public static readonly string CONTENT_TYPE_JSON = "application/json";
        public static readonly string CONTENT_TYPE_JSON_UTF8 = "application/json; charset=utf-8";
        public static readonly string CONTENT_TYPE_OCTET_STREAM = "application/octet-stream";
        public static readonly string CONTENT_TYPE_VDN_TALLATIX_KODO_V1_JSON = "application/vnd.tallatix.kodo.v1+json";
    }
}
