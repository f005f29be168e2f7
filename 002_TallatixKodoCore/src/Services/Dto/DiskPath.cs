/*
 * Holds two path parts, HL and LL. FullPath joins them with Path.Combine on every read, so a
 * change to either part shows at once.
 */
using System.IO;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class DiskPath
    {
        public DiskPath(string hl, string ll) { this.HL = hl; this.LL = ll; }

        public string FullPath
        {
            get
            {
                return Path.Combine(this.HL, this.LL);
            }
        }

        public string HL { get; set; }
        public string LL { get; set; }
    }
}
