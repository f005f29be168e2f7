/*
 * Share request body that holds the users and the shared paths as name-and-guid records.
 */
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// my kodo share request
    public class MyKodoShareRequest
    {
        /// default constructor
        public MyKodoShareRequest()
        {
            // Both lists start empty, so callers can add records directly without a null check.
            users = new List<NameAndGuidListRecord>();
            sharedPaths = new List<NameAndGuidListRecord>();
        }
        /// users
        public List<NameAndGuidListRecord> users { get; set; }

        /// shared paths
        public List<NameAndGuidListRecord> sharedPaths { get; set; }
    }
}
