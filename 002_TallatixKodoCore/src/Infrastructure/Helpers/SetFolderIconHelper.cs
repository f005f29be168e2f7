/*
 * Sets a custom icon on a folder through the Windows shell, then tells the shell to refresh so the
 * change shows.
 */
using System.Runtime.InteropServices;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class SetFolderIconHelper
    {
        [DllImport("Shell32.dll", CharSet = CharSet.Auto)]
        private static extern uint SHGetSetFolderCustomSettings(ref LPSHFOLDERCUSTOMSETTINGS pfcs, string pszPath, uint dwReadWrite);

        [DllImport("Shell32.dll")]
        private static extern int SHChangeNotify(int eventId, int flags, System.IntPtr item1, System.IntPtr item2);

        /// <summary>
        /// iconIndex selects an icon inside iconPath. A result of 0 means success, so any other
        /// value returns false; the refresh notification is sent in both cases.
        /// </summary>
        public static bool SetFolderIcon(string iconPath, string targetFolder, int iconIndex = 0)
        {
            LPSHFOLDERCUSTOMSETTINGS FolderSettings = default(LPSHFOLDERCUSTOMSETTINGS);
            FolderSettings.dwMask = 0x00000010;
            FolderSettings.pszIconFile = iconPath;
            FolderSettings.iIconIndex = iconIndex;

            const uint FCS_READ = 0x00000001;
            const uint FCS_FORCEWRITE = 0x00000002;

            uint dwFlags;
            dwFlags = (FCS_READ | FCS_FORCEWRITE);

            string szFolder = targetFolder;
            uint res = SHGetSetFolderCustomSettings(ref FolderSettings, szFolder, dwFlags);
            SHChangeNotify(0x08000000, 0x1000, System.IntPtr.Zero, System.IntPtr.Zero);

            if (res != 0)
            {
                return false;
            }

            return true;
        }
    }
}
