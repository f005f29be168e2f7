/*
 * List entry for a share: its guid and shared paths, without the user list that MyKodoShareDetails
 * carries.
 */
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare
{
    public class MyKodoShareListRecord
    {
        public string guid { get; set; }

        public List<ProtectedObjectListRecordForShareList> sharedPaths { get; set; }
    }
}
