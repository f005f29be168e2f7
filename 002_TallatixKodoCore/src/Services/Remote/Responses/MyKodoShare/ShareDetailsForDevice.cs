/*
 * Device view of a share: its guid and name plus detailed share sources, each carrying an access
 * path and a namespace.
 */
using Tallatix.Kodo.Core.Services.Enums;
using System;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare
{
    public class ShareDetailsForDevice
    {
        public String guid { get; set; }

        public String name { get; set; }

        public List<ShareSourceDetailsForDevice> shareSources { get; set; }
    }
}
