/*
 * Deployment status result for data contract serialization. Only the two DataMember properties
 * take part.
 */
using System;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// deployment status confirmation response
    [DataContract]
    public class DeploymentResponse
    {
        /// default constructor
        public DeploymentResponse()
        {
            // The defaults describe a failed deployment with empty details, so a response that is
            // never updated reports failure.
            IsDeploymentSucceeded = false;
            Details = "";
        }

        /// deployment status
        [DataMember]
        public bool IsDeploymentSucceeded { get; set; }
        /// exception details
        [DataMember]
        public String Details { get; set; }
    }
}
