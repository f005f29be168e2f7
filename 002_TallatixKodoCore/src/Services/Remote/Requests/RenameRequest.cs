using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;
using System;
namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// create rename request
    public class RenameRequest
    {
        /// default constructor
        /// <param name="newName">new name for element</param>
        /// <param name="parentGuid">parent guid</param>
        /// <param name="parentName">parent name</param>
        public RenameRequest(string newName, String parentGuid, String parentName)
        {
            // The new name goes in "name". The parent is sent as a nested name and guid record.
            Name = newName;
            // The parent record is always created here, so "parent" is never null even when both
            // arguments are null.
            Parent = new NameAndGuidListRecord();
            Parent.name = parentName;
            Parent.guid= parentGuid;
        }
        /// element name
        [JsonProperty("name")]
        public string Name { get; set; }
        /// parent's element medatada
        [JsonProperty("parent")]
        public NameAndGuidListRecord Parent { get; set; }
    }
}
