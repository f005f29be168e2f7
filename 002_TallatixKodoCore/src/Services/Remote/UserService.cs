/*
 * Reads user data from the server and sends password changes. The data read is the user list, one
 * profile, a photo, the password policy and the server version. Most calls go through the
 * inherited GetPlain or SendRequest after clearing the instance Headers; the user queries also set
 * a UTF-8 JSON content type. GetUserPhoto instead opens the URL directly. It treats a 404 as no
 * photo, and on a 401 it runs the authorization-failure path and retries once. Where exceptions
 * are caught, a default comes back: an empty string for the version or a new empty profile object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Services.Remote.Requests;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class UserService : RestService
    {
        public UserService(string server) : base(server)
        {
        }

        /// <summary>
        /// Get all users for device.
        /// </summary>
        public List<TallatixUserListRecordForDevice> GetAllUser()
        {
            // Asks for the list sorted by firstName through the sortBy query parameter.
            Headers.Clear();
            SetHeadersKey(HttpHeaderKey.CONTENT_TYPE, HttpContentType.CONTENT_TYPE_JSON_UTF8);
            var urlBuilder = new UrlBuilder("users");
            urlBuilder.AddParam(QueryStringKey.sortBy, "firstName");
            return GetPlain<List<TallatixUserListRecordForDevice>>(urlBuilder.Build());
        }

        /// <summary>
        /// Headers are used as the previous call on this instance left them. userName is sent as
        /// userEmail only when it is non-empty.
        /// </summary>
        public RestResponseObject<PasswordPolicyResult> GetPasswordPolicy(string userName)
        {
            var urlBuilder = new UrlBuilder("session/passwordpolicy");
            if (!string.IsNullOrEmpty(userName))
            {
                urlBuilder.AddParam(QueryStringKey.userEmail, userName);
            }
            var url = urlBuilder.Build();
            return GetPlain<RestResponseObject<PasswordPolicyResult>>(url);
        }

        /// <summary>
        /// Returns the server's version string, or an empty string when the response or its Value
        /// is null or an exception is logged.
        /// </summary>
        public string GetServerVersion()
        {
            try
            {
                const string url = "version";
                Headers.Clear();
                var response = GetPlain<StringResponse>(url);
                if (response != null)
                {
                    if (response.Value != null)
                    {
                        return response.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"GetServerVersion exception:");
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the photo bytes, or null when no stream was obtained, as after a 404. Exceptions
        /// that are not WebException, and any error from the retry after a 401, reach the caller.
        /// </summary>
        public byte[] GetUserPhoto(string userGuid)
        {
            byte[] result = null;
            string url = "res/userphoto/" + userGuid;
            Stream stream = null;

            Func<Stream> download = () =>
            {
                SetLanguage();
                string fullUrl = $"https://{Server}/api/{url}";
                return OpenRead(fullUrl);
            };

            try
            {
                stream = download();
            }
            catch (WebException e) when (e.Response is HttpWebResponse response &&
                                         response.StatusCode == HttpStatusCode.NotFound)
            {
                // 404 => photo not set
            }
            catch (WebException e) when (e.Response is HttpWebResponse response &&
                                         response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Runs the authorization-failure handling, then retries once. An exception thrown
                // by the retry is not caught here.
                SetAuthorizedFailure();
                stream = download();
            }
            catch (WebException e)
            {
                // Other web errors go to WebExceptionHandling. If it returns, stream stays null
                // and the method returns null.
                WebExceptionHandling(e, "GET", url);
            }

            // A using statement on a null stream is allowed and disposes nothing.
            using (stream)
            using (MemoryStream ms = new MemoryStream())
            {
                if (stream != null)
                {
                    stream.CopyTo(ms);

                    // ms.Length sizes the array exactly. After rewinding, one Read fills it,
                    // because a MemoryStream returns all remaining bytes up to the requested
                    // count.
                    result = new byte[ms.Length];
                    ms.Seek(0, SeekOrigin.Begin);
                    ms.Read(result, 0, (int) ms.Length);
                }
            }

            return result;
        }

        /// <summary>
        /// The returned stream is left at its end after the copy, so a caller must seek to 0 before
        /// reading. It is empty when GetStream returns null.
        /// </summary>
        public MemoryStream GetUserPhotoMemoryStream(string userGuid)
        {
            Stream stream = GetStream("res/userphoto/" + userGuid);
            MemoryStream ms = new MemoryStream();
            if (stream != null)
            {
                using (stream)
                    stream.CopyTo(ms);
            }

            return ms;
        }

        /// <summary>
        /// Get user details.
        /// </summary>
        public TallatixUserDetailsForUser GetUserProfile(string guid)
        {
            TallatixUserDetailsForUser result = new TallatixUserDetailsForUser();

            try
            {
                if (!string.IsNullOrEmpty(guid))
                {
                    string url = string.Format("users/{0}", guid);
                    Headers.Clear();
                    SetHeadersKey(HttpHeaderKey.CONTENT_TYPE, HttpContentType.CONTENT_TYPE_JSON_UTF8);
                    var urlBuilder = new UrlBuilder(url);
                    result = GetPlain<TallatixUserDetailsForUser>(urlBuilder.Build());
                }
                else
                {
                    Log.Error("GetUserProfile: Empty guid was provided.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"GetUserProfile:");
            }

            return result;
        }
        

        /// <summary>
        /// Posts the request to session/setpassword and returns the wrapped ErrorResponse. Headers
        /// are not cleared first.
        /// </summary>
        public RestResponseObject<ErrorResponse> SetPassword(NewPasswordRequest newPasswordRequest)
        {
            var url = "session/setpassword";
            return SendRequest<NewPasswordRequest, ErrorResponse>(url, newPasswordRequest, "POST", null);
        }

    }
}
