/*
 * Protection status. Protected has no explicit value and is 0, so default(ProtectionState) means
 * Protected.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum ProtectionState
    {
        Protected,
        UnProtected,
        ProtectedDisable,
        BackupInProgres
    }
}
