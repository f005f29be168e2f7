/*
 * Summary share source: its FileSource type plus the device and user as name and guid pairs.
 */
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare
{
    public class ShareSourceListRecord
    {
        public FileSource sourceType { get; set; }

        public NameAndGuidListRecord device { get; set; }

        public NameAndGuidListRecord tallatixUser { get; set; }
    }
}
