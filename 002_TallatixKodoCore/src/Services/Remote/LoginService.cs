/*
 * Logs in to the server's session/login endpoint with either a client id and secret or a username
 * and password, and reports outcomes through static events. Login maps error codes to those
 * events. OK and the licence-related codes raise LicenseValidChange, and a removed device raises
 * DeviceRemoved. A rejected client id and secret pair is cleared and raises PasswordChanged, and a
 * code the enum does not name is rewritten to Other. Once RegistryAuthorizedFailure has been
 * called, AuthenticationFailure handles the inherited AuthorizedFailure event. It re-logs in once
 * for all threads that fail at the same time, then signals the handle each waiting thread passed
 * in.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Infrastructure.Streams;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Reguests;
using Tallatix.Kodo.Core.Services.Remote.Requests;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class LoginService : RestService
    {
        /// <summary>
        /// The events are static, so subscribers hear from every LoginService and subclass
        /// instance, not from one instance only.
        /// </summary>
        public static event Action DeviceRemoved;

        public static event Action<bool, KodoErrorCodes> LicenseValidChange;

        public static event Action PasswordChanged;

        /// <summary>
        /// Every Login call sends this request object. Login also changes it in place when a client
        /// secret is rejected, so later logins send an empty id and secret, and
        /// AuthenticationFailure then no longer re-logs in.
        /// </summary>
        protected LoginRequest LoginRequest { get; private set; }

        public LoginService(string server, string clientId, string clientSecret) : base(server)
        {
            LoginRequest = new LoginRequest
            {
                ClientId = clientId,
                ClientSecret = clientSecret
            };
        }

        public LoginService(string server, string username, string password, bool requestClientSecret) : base(server)
        {
            LoginRequest = new LoginRequest
            {
                Username = username,
                Password = password,
                RequestClientSecret = requestClientSecret
            };
        }

        /// <summary>
        /// Returns the server response, or null when Post gives null. Only the first matching
        /// branch runs. For example, a TrialExpired code raises LicenseValidChange(false,
        /// TrialExpired) and returns the response unchanged, while an unnamed numeric code is
        /// changed to Other inside the returned object and raises no event.
        /// </summary>
        public RestResponseObject<LoginResponse> Login()
        {
            RestResponseObject<LoginResponse> response = Post<LoginRequest, LoginResponse>("session/login", LoginRequest);
            if (response != null)
            {
                if (response.ErrorCode == KodoErrorCodes.OK)
                {
                    SetValidLicense(true, response.ErrorCode);
                    return response;
                }
                else if (!Enum.IsDefined(typeof(KodoErrorCodes), response.ErrorCode))
                {
                    response.ErrorCode = KodoErrorCodes.Other;
                }
                else if (response.ErrorCode == KodoErrorCodes.DeviceHasBeenRemoved)
                {
                    DeviceRemoved?.Invoke();
                }
                else if (response.ErrorCode == KodoErrorCodes.TrialExpired)
                {
                    SetValidLicense(false, KodoErrorCodes.TrialExpired);
                }
                else if (response.ErrorCode == KodoErrorCodes.OrganizationIsCurrentlyNotActive)
                {
                    SetValidLicense(false, KodoErrorCodes.OrganizationIsCurrentlyNotActive);
                }
                else if (response.ErrorCode == KodoErrorCodes.DeviceHasBeenLocked)
                {
                    SetValidLicense(false, KodoErrorCodes.DeviceHasBeenLocked);
                }
                else if (response.ErrorCode == KodoErrorCodes.UserHasBeenLocked)
                {
                    SetValidLicense(false, KodoErrorCodes.UserHasBeenLocked);
                }
                else if (
                    (response.ErrorCode == KodoErrorCodes.IncorrectLoginOrPassword)
                    && (!string.IsNullOrEmpty(LoginRequest.ClientId) && !string.IsNullOrEmpty(LoginRequest.ClientSecret)))
                {
                    //The provided clientId or clientSecret are no longer valid. Clear them.
                    LoginRequest.ClientId = string.Empty;
                    LoginRequest.ClientSecret = string.Empty;
                    PasswordChanged?.Invoke();
                }
            }
            return response;
        }

        /// <summary>
        /// Takes effect on the next Login, because the same request object is reused for every
        /// call.
        /// </summary>
        public void SetRequestClientSecret(bool RequestClientSecret)
        {
            LoginRequest.RequestClientSecret = RequestClientSecret;
        }


        #region Authorization failure event

        /// <summary>
        /// Each call adds one more subscription. Calling it twice makes the handler run twice for
        /// each failure until it has been unregistered the same number of times.
        /// </summary>
        public void RegistryAuthorizedFailure()
        {
            AuthorizedFailure += AuthenticationFailure;
        }

        public void UnregistryAuthorizedFailure()
        {
            AuthorizedFailure -= AuthenticationFailure;
        }

        /// <summary>
        /// NeedAuthorization is tested inside the lock, so the first waiting thread re-logs in and
        /// clears the flag, and threads that arrive later find it false and skip. The flag is
        /// cleared whatever Login returns. It stays true when both client id and secret are empty,
        /// because no login is tried then.
        /// </summary>
        protected void AuthenticationFailure(AutoResetEvent waitHandle)
        {
            try
            {
                lock (_lockerAuthorizedFailure) //lock to synchronize waiting threads do not to do the same but only once.
                {
                    if (NeedAuthorization)
                    {
                        if (!string.IsNullOrEmpty(LoginRequest.ClientId) || !string.IsNullOrEmpty(LoginRequest.ClientSecret))
                        {
                            Login();
                            NeedAuthorization = false;
                        }
                    }
                }
            }
            finally
            {
                // Set in finally so the thread waiting on this handle is released even when Login
                // throws.
                waitHandle.Set();
            }
        }

        #endregion Authorization failure event

        /// <summary>
        /// Only raises LicenseValidChange and keeps no state of its own.
        /// </summary>
        private void SetValidLicense(bool isValid, KodoErrorCodes errorCode)
        {
            LicenseValidChange?.Invoke(isValid, errorCode);
        }
    }
}
