/*
 * Shorter device-side share entry: guid, name and summary share sources without access path or
 * namespace.
 */
using System;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare
{
    public class ShareListRecordForDevice
    {
        public String guid { get; set; }

        public String name { get; set; }

        public List<ShareSourceListRecord> shareSources { get; set; }
    }
}
