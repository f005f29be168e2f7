/*
 * Kind of file system change. Changed is 0 and the default, followed by Created, Renamed and
 * Deleted.
 */
namespace Tallatix.Kodo.Core.Model.Storage
{
    public enum ChangeType
    {
        Changed = 0,
        Created,
        Renamed,
        Deleted
    }
}
