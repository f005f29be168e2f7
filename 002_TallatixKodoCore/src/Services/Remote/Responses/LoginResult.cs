/*
 * Reports the outcome of a login: a success flag, whether the user may change policy, an error
 * code and two text fields, each a DataMember.
 */
using Tallatix.Kodo.Core.Services.Enums;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    [DataContract]
    public class LoginResult
    {
        /// <summary>
        /// Starts in the failed state with empty strings, so an untouched result reads as a failed
        /// login; LoginErrorCodes keeps its enum default.
        /// </summary>
        public LoginResult()
        {
            IsLoginSucceeded = false;
            CanUserChangePolicy = false;
            Description = "";
            Details = "";
        }

        [DataMember]
        public bool IsLoginSucceeded { get; set; }

        [DataMember]
        public bool CanUserChangePolicy { get; set; }

        [DataMember]
        public KodoErrorCodes LoginErrorCodes { get; set; }

        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string Details { get; set; }
    }
}
