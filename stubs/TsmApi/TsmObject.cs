// Stand-in for Tallatix.TsmApi.Net.TsmObject of the storage manager's client API: one backup object version.
using System;

namespace Tallatix.TsmApi.Net
{
    public class TsmObject
    {
        public string FileSpace { get; set; }

        /// <summary>
        /// The directory part of the object's name.
        /// </summary>
        public string Hl { get; set; }

        /// <summary>
        /// The object's own name within Hl.
        /// </summary>
        public string Ll { get; set; }

        public long Size { get; set; }

        public bool IsFile { get; set; }

        /// <summary>
        /// The client's own text kept with the object.
        /// </summary>
        public string ObjInfo { get; set; }

        /// <summary>
        /// Set by the server when the version is stored.
        /// </summary>
        public DateTime BackupDate { get; set; }

        public string MgmtClass { get; set; }
    }
}
