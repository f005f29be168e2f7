/*
 * Categories of files chosen for backup, numbered upward from Office at 0 to Bmr at 6.
 */
namespace Tallatix.Kodo.Core.Model.Configuration
{
    public enum IncludeExtensionsType
    {
        Office = 0,
        Photo,
        Video,
        Music,
        Desktop,
        MyDocuments,
        Bmr
    }
}
