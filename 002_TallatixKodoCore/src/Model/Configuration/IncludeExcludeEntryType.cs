/*
 * Marks an entry as included or excluded. No member has value 0, so
 * default(IncludeExcludeEntryType) matches neither.
 */
namespace Tallatix.Kodo.Core.Model.Configuration
{
    public enum IncludeExcludeEntryType
    {
        Include = 1,
        Exclude = 2
    }
}
