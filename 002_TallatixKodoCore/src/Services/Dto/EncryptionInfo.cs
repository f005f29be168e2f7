/*
 * Four boolean flags about encryption state. The constructor sets IsValid to false, and the other
 * flags are false by default.
 */
namespace Tallatix.Kodo.Core.Services.Dto
{
    public class EncryptionInfo
    {
        public EncryptionInfo()
        {
            IsValid = false;
        }

        public bool EmptyEncryptionPassword { get; set; }
        public bool EncryptionAllowed { get; set; }
        public bool IsValid { get; set; }
        public bool UseEncryption { get; set; }
    }
}
