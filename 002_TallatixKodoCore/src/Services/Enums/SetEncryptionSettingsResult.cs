/*
 * Pairs an EncryptionSettingsResult with detail text. The parameterless constructor leaves the
 * enum at its default value and ResultDetail null.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public class SetEncryptionSettingsResult
    {
        public SetEncryptionSettingsResult()
        {
        }

        public SetEncryptionSettingsResult(EncryptionSettingsResult encryptionSettingsResult, string errorDetail)
        {
            ResultTyp = encryptionSettingsResult;
            ResultDetail = errorDetail;
        }

        public EncryptionSettingsResult ResultTyp { get; set; }
        public string ResultDetail { get; set; }
    }
}
