/*
 * Exchanges a Kerberos token for client credentials. It posts the token, this device's ID and a
 * fixed WINDOWS OS label to the auth/kerberos-login endpoint through the inherited RestService.
 */
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Requests;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class KerberosRestService : RestService
    {
        public KerberosRestService(string server) : base(server)
        {
        }

        public ClientCredentials ValidateKerberosToken(string kerberosToken)
        {
            ClientCredentials credentials = null;
            try
            {
                var kerberosLoginRequest = new KerberosLoginRequest();
                kerberosLoginRequest.Token = kerberosToken;

                kerberosLoginRequest.DeviceId = ManufactureHelper.GetDeviceUuid();
                kerberosLoginRequest.DeviceOs = "WINDOWS";

                // Headers are cleared first so that values set by earlier calls on this service do
                // not reach this request. After that, only the JSON UTF-8 content type is set.
                Headers.Clear();
                SetHeadersKey(HttpHeaderKey.CONTENT_TYPE, HttpContentType.CONTENT_TYPE_JSON_UTF8);
                
                credentials = PostBasic<KerberosLoginRequest, ClientCredentials>("auth/kerberos-login", kerberosLoginRequest);
              
            }
            catch (System.Exception ex)
            {
                // Any failure is logged, and the method returns null instead of throwing.
                Serilog.Log.Error(ex, @"{methodName} exception:", nameof(ValidateKerberosToken));
            }
            return credentials;
        }

    }
}
