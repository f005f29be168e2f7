using System.ComponentModel.DataAnnotations.Schema;

namespace Tallatix.Kodo.Core.Model.Storage
{
    /// <summary>
    /// A file inside a share received from another user.
    /// </summary>
    [Table("MyKodoShareFiles")]
    public class MyKodoShareFile : BackupFileBase
    {
        public string ShareGuid { get; set; }

        [ForeignKey("ShareGuid")]
        public virtual MyKodoShare MyKodoShare { get; set; }
    }
}
