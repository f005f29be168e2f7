/*
 * Carries one value, the Kerberos service principal name, read from JSON key spn.
 */
namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    public class KerberosDetails
    {
        [Newtonsoft.Json.JsonProperty("spn")]
        public string Spn { get; set; }
    }
}
