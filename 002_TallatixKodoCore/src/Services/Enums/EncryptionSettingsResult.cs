/*
 * Outcome of changing encryption settings. OK is 0, so the default value reads as success.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum EncryptionSettingsResult
    {
        OK,
        IncorrectPassword,
        UnexpectedError,
        EncryptionPasswordRequired,
        EncryptionNotAllowed
    }
}
