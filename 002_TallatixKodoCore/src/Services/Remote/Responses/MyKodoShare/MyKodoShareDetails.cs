/*
 * Holds a share's guid, a list of users as name and guid pairs, and a list of shared paths; the
 * lower-case property names serve as JSON keys.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Enums;
using System;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare
{
    public class MyKodoShareDetails
    {
        public List<NameAndGuidListRecord> users { get; set; }

        public List<ProtectedObjectListRecordForShareList> sharedPaths { get; set; }

        public String guid { get; set; }
    }
}
