/*
 * Holds one process-wide user name and the profile folder found for it. SetUserName stores the
 * name, converts it to a SID through NTAccount.Translate, and reads ProfileImagePath from that
 * SID's key under ProfileList in HKLM. Errors are logged and followed by LogService.SendLogs
 * instead of being thrown. Writes are serialized by a lock, but the getters read the fields
 * without it.
 */
using Serilog;
using Tallatix.Kodo.Core.Services;
using System;
using System.Security.Principal;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class UserProfileHelper
    {
        /// <summary>
        /// Volatile keeps the double-checked test in Instance from seeing a reference before the
        /// constructor has finished.
        /// </summary>
        private static volatile UserProfileHelper instance;
        private static readonly object InstanceLock = new object();
        private static readonly object SettingLock = new object();

        private string CurrentUserName = "";
        private string CurrentUserProfilePath = "";

        private UserProfileHelper()
        {
            CurrentUserName = "";
            CurrentUserProfilePath = "";
        }

        public string GetCurrentUserName()
        {
            if (String.IsNullOrEmpty(this.CurrentUserName))
            {
                Log.Error("Empty User name");
            }

            return this.CurrentUserName;
        }

        public string GetCurrentUserProfilePath()
        {
            return this.CurrentUserProfilePath;
        }

        public void SetUserName(string userName)
        {
            try
            {
                lock (SettingLock)
                {
                    this.CurrentUserName = userName;
                    // The name is assigned before the lookup, so if the lookup throws, the new
                    // name is kept with the previous profile path.
                    this.CurrentUserProfilePath = this.SetCurrentUserProfilePath();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetCurrentUserName error: ");
                var logService = new LogService();
                logService.SendLogs();
            }
        }

        /// <summary>
        /// Returns an empty string for an empty name, or when the account cannot be translated;
        /// that failure is logged and the logs are sent.
        /// </summary>
        private string GetCurrentUserSID()
        {
            string currentUserSID = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(this.CurrentUserName))
                    return currentUserSID;

                if (!String.IsNullOrEmpty(this.CurrentUserName))
                {
                    currentUserSID = (new NTAccount(this.CurrentUserName).Translate(typeof(SecurityIdentifier))).ToString();

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetCurrentUserSID error: ");
                var logService = new LogService();
                logService.SendLogs();
            }

            return currentUserSID;

        }

        /// <summary>
        /// Returns the path and also writes it to CurrentUserProfilePath itself in the empty-name
        /// and found cases. Otherwise the empty result is stored by the caller.
        /// </summary>
        private string SetCurrentUserProfilePath()
        {
            string userProfilePath = string.Empty;

            if (string.IsNullOrEmpty(this.CurrentUserName))
            {
                this.CurrentUserProfilePath = userProfilePath;
                return this.CurrentUserProfilePath;
            }

            Microsoft.Win32.RegistryKey localMachine;

            // The registry view follows the OS bitness, not the process, so a 64-bit OS is always
            // read through the 64-bit view.
            if (Environment.Is64BitOperatingSystem)
            {
                localMachine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            }
            else
            {
                localMachine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            }
            Microsoft.Win32.RegistryKey userProfile;

            var currentUserSID = GetCurrentUserSID();

            if (!String.IsNullOrEmpty(currentUserSID))
            {
                String registryHivePath = String.Format(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{0}", currentUserSID);
                userProfile = localMachine.OpenSubKey(registryHivePath);

                if (userProfile != null)
                {
                    // GetValue expands environment variables in a REG_EXPAND_SZ value by default,
                    // and a missing value gives null.
                    userProfilePath = (String)userProfile.GetValue("ProfileImagePath");
                    this.CurrentUserProfilePath = userProfilePath;
                }
            }

            return userProfilePath;

        }

        public static UserProfileHelper Instance
        {
            get
            {
                // The lock is taken only while no instance exists. The second test stops two
                // threads that both saw null from creating two instances.
                if (instance == null)
                {
                    lock (InstanceLock)
                    {
                        if (instance == null)
                        {
                            instance = new UserProfileHelper();
                        }
                    }
                }
                return instance;
            }
        }
    }
}
