/*
 * Numeric result codes. OK is 0 and every failure is negative, grouped by range. Small values
 * cover general and access errors, -1001 onward covers login and device errors, and -3003 onward
 * covers deployment tokens and trial. Single codes follow for files and organizations, then -15001
 * onward for encryption.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum KodoErrorCodes
    {
        /// <summary>
        /// Casting an unlisted number to this enum gives an unnamed value, not Other. Mapping
        /// unknown codes to Other has to be done explicitly.
        /// </summary>
        OK = 0,
		Unauthorized = -1,
		UnexpectedErrorHasOccurred = -2,
        DatabaseError = -6,
        InvalidRequest = -7,
        ServerIsNotReadyContactYourAdministrator = -10,
        UnexpectedErrorInTSMHasOccured = -11,
        UnexpectedErrorWithEncryptionHasOccured = -17,
        TSMSettingsHasNotBeenSet = -203,
        CannotFindRequestedResource = -304,
        YouAreNotAllowedToUseThisMethodContactYourAdministrator = -405,
        YouAreNotAllowedToAccessRequestedResource = -406,
        MigrationToThisDeviceIsNotAllowed = -407,

		IncorrectLoginOrPassword = -1001,
        DeviceRegisteredForOtherUser = -1002,
        YourPasswordHasBeenReset = -1003,
        UserHasBeenLocked = -1004,
		DeviceHasBeenLocked = -1005,
        DeviceWithProvidedNameAlreadyExists = -1006,
        CannotFindRequestedDevice = -1009,
        DeviceHasBeenRemoved = -1010,

        InvalidDeploymentTokenProvided = -3003,
        DeploymentTokenAlreadyConfirmed = -3004,
        DeploymentTokenExpired = -3005,

        TrialExpired = -3006,

        FileNotFound = -11001,

        OrganizationIsCurrentlyNotActive = -13002,

        /// <summary>
        /// Encryption codes run from -15001 to -15007. Two of them refuse encryption changes while
        /// the device has backed-up files or shares.
        /// </summary>
        IncorrectEncryptionPasswordHasBeenProvided = -15001,
        ApplicationDidntInitializeEncryptionProcessProperly = -15002,
        EncryptionPasswordHasNotBeenSent = -15003, 
        YouCannotChangeEncryptionParameterWhileYouHaveBackedUpFilesForThisDevice = -15004,
        EncryptionIsNotAllowedByPolicy = -15005,
        ShareFromEncryptedDeviceIsNotAllowed = -15006,
        YouCannotChangeEncryptionParameterWhileYouAreSharingFilesFromThisDevice = -15007,

        /// <summary>
        /// Any not recognized exception
        /// </summary>
        Other = -99999,
    }
}
