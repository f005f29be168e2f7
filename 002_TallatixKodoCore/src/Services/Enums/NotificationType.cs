/*
 * Notification kinds. Values up to LoggedOut are powers of two, such as BackupStarted 4 and
 * BackupCompleted 8. Later values count up from LoggedOut, which is 32768. The type has no Flags
 * attribute, and OR-ing values is ambiguous: LoggedOut | QuotaExceeded gives 32769, the same as
 * SendLogout.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum NotificationType
    {
        None = 0,
        QuotaExceeded = 1,
        ThresholdExceeded = 2,
        BackupStarted = 4,
        BackupCompleted = 8,
        Error = 16,
        RestoreFolder = 32,
        UpgradeRequried = 64,
        TrialExpired = 128,
        PassowrdChanged = 256,
        OrganizationIsCurrentlyNotActive = 512,
        DeviceRemoved = 2048,
        ProtectionStateChenged = 4096 ,
        TSMConnectionError = 8192,
        DeviceHasBeenLocked = 16384,
        LoggedOut = 32768  ,

        //Wylogowanie z GUI
        SendLogout = LoggedOut + 1 ,

        /// <summary>
        /// This is 32770, and the sequence ends at UserHasBeenLocked, 32781.
        /// </summary>
        EncryptionPasswordRequired = LoggedOut + 2,

        EncryptionPoliceConflict = LoggedOut + 3,
        
        ShowWindow = LoggedOut + 4,

        KodoMessage = LoggedOut + 5,

        KODOServerIsNotResponding = LoggedOut + 6,

        KODOServerIsResponding = LoggedOut + 7,

        TSMReconnect = LoggedOut + 8,

        RefreshOverview = LoggedOut + 9,

        ClientUpdateSuccesfull = LoggedOut + 10,

        BackupApiHasBeenChange = LoggedOut + 11,

        MissingTSMLibrary = LoggedOut + 12,

        UserHasBeenLocked = LoggedOut + 13

    }
}
