/*
 * Identifies the views the UI switches between. UserProfileType is 0 and the default.
 */
namespace Tallatix.Kodo.Core.Mvvm.Enums
{
    public enum ViewType
    {
        UserProfileType = 0,
        OverviewViewType,
        RestoreViewType,
        SettingsViewType,
        UpgradeViewType,
        BackupPolicyViewType
    }
}
