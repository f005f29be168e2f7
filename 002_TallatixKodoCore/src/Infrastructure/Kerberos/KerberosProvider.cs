/*
 * Produces a Base64 Kerberos request for a service principal using the current Windows user's
 * credentials. It also builds the principal name for a Kodo server from the server address and the
 * machine's domain. Both public methods log any failure and then return an empty string, so empty
 * means no token or no principal name.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;

namespace Tallatix.Kodo.Core.Infrastructure.Kerberos
{
    public class KerberosProvider
    {
        public static string GetKerberosToken(string servicePrincipalName)
        {
            string encodedToken = "";
            try
            {
                // Domain.GetCurrentDomain throws when the machine is not in a domain, and that
                // ends in the empty result.
                AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                String DomainName = Domain.GetCurrentDomain().ToString();
                using (PrincipalContext context = new PrincipalContext(ContextType.Domain, DomainName))
                {
                    //token is valid for one minute:
                    //https://stackoverflow.com/questions/42314831/c-sharp-kerberos-authentication-kerberossecuritytokenprovider
                    KerberosSecurityTokenProvider provider = new KerberosSecurityTokenProvider(servicePrincipalName, TokenImpersonationLevel.Impersonation, CredentialCache.DefaultNetworkCredentials);
                    // GetRequest returns the raw request bytes, which are Base64-encoded for
                    // transport. A token of another type gives null here, and the dereference that
                    // follows is caught, returning the empty result.
                    KerberosRequestorSecurityToken securityToken = provider.GetToken(TimeSpan.FromMinutes(1)) as KerberosRequestorSecurityToken;
                    encodedToken = Convert.ToBase64String(securityToken.GetRequest());
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error on {name}:", nameof(GetKerberosToken));
            }
            return encodedToken;
        }

        public static string GetKodoSPN(string serverName)
        {
            string kodoSPN = "";
            try
            {
                // Checks the machine's DNS domain name first. A machine outside a domain is then
                // logged and skipped instead of throwing from Domain.GetCurrentDomain.
                if(!string.IsNullOrEmpty(IPGlobalProperties.GetIPGlobalProperties().DomainName))
                {
                    String DomainName = Domain.GetCurrentDomain().ToString();

                    string serverNameNoPort = RemovePortFromAddress(serverName);
                    kodoSPN = $@"KODO/{serverNameNoPort.ToLower()}@{DomainName.ToUpper()}";
                }
                else
                {
                    Serilog.Log.Error("Domain not found");
                }
               
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error on {name}:", nameof(GetKodoSPN));
            }
            return kodoSPN;
        }

        /// <summary>
        /// Keeps the text before the first colon; empty pieces are dropped before the first one is
        /// picked. Null input is caught and gives an empty string. Example: host:443 gives host.
        /// </summary>
        static string RemovePortFromAddress(string serverName)
        {
            string serverNameNoPort = "";
            try
            {
                var split = serverName.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length > 0)
                {
                    serverNameNoPort = split[0];
                }
            }
            catch (Exception)
            {
            }
            return serverNameNoPort;
        }
    }
}
