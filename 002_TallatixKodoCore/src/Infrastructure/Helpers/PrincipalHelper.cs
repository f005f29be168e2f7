/*
 * Answers two questions about the running account through WMI and the Win32 token API.
 * IsCurrentUserInAdministratorRole asks WindowsPrincipal first. On Windows NT 6 or later it then
 * reads the token's elevation type into unmanaged memory that the finally block frees.
 * GetCurrentUserName queries Win32_Service and returns a line built from the first service found.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public static class PrincipalHelper
    {

        /// <summary>
        /// P/Invoke for advapi32 GetTokenInformation. SetLastError lets
        /// Marshal.GetHRForLastWin32Error pick up the failure code after a false return.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(
            IntPtr tokenHandle,
            TokenInformationClass tokenInformationClass,
            IntPtr tokenInformation,
            int tokenInformationLength,
            out int returnLength);


        /// <summary>
        /// Returns "Name: ... , Logon : ..." built from the Name and startname of the first
        /// Win32_Service instance and writes that line to the console. It returns an empty string
        /// when the query yields nothing.
        /// </summary>
        public static string GetCurrentUserName()
        {
            string logonuser = string.Empty;

            using (var searcher = new ManagementObjectSearcher(new SelectQuery(string.Format("select name, startname from Win32_Service", new object[] { })))) {
                foreach (var o in searcher.Get())
                {
                    var service = (ManagementObject)o;
                    logonuser = string.Format("Name: {0} ,  Logon : {1} ", service["Name"].ToString(), service["startname"]).ToString();

                    Console.WriteLine(logonuser);

                    return logonuser;
                }
            }
            return logonuser;
        }

        public static bool IsCurrentUserInAdministratorRole()
        {
            var user = WindowsIdentity.GetCurrent();
            if (user == null)
                throw new InvalidOperationException("Couldn't get the current user identity");

            // Check if the current user is in Administrator role already (when the UAC is disabled or the program is running as administrator)
            WindowsPrincipal principal = new WindowsPrincipal(user);
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                return true;


            // Non-NT platforms and major versions below 6 return false here, without the token
            // query.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version.Major < 6)
                return false;

            // Check the token information
            int tokenInfoLength = Marshal.SizeOf(typeof(int));
            IntPtr tokenInformation = Marshal.AllocHGlobal(tokenInfoLength);
            try
            {
                if (!GetTokenInformation(
                    user.Token,
                    TokenInformationClass.TokenElevationType,
                    tokenInformation,
                    tokenInfoLength,
                    out tokenInfoLength))
                {
                    // A false return becomes an InvalidOperationException wrapping the exception
                    // built from the last Win32 error, so callers see an exception rather than a
                    // false answer.
                    Exception exceptionForHR = Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
                    throw new InvalidOperationException("Couldn't get token information", exceptionForHR);
                }

                // Reads the 32-bit value the call wrote and maps it through TokenElevationType; a
                // value outside the enum falls to default and returns false.
                switch ((TokenElevationType)Marshal.ReadInt32(tokenInformation))
                {
                    case TokenElevationType.TokenElevationTypeDefault:
                        return false;
                    case TokenElevationType.TokenElevationTypeFull:
                        return true;
                    case TokenElevationType.TokenElevationTypeLimited:
                        return true;
                    default:
                        return false;
                }
            }
            finally
            {
                if (tokenInformation != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tokenInformation);
                }
            }
        }

        /// <summary>
        /// Values as GetTokenInformation writes them for the TokenElevationType class.
        /// </summary>
        private enum TokenElevationType {
            TokenElevationTypeDefault = 1,
            TokenElevationTypeFull = 2,
            TokenElevationTypeLimited = 3,
        }

        /// <summary>
        /// Mirrors the Win32 token information class numbering; only TokenElevationType is passed
        /// in this class.
        /// </summary>
        private enum TokenInformationClass
        {
            TokenUser = 1,
            TokenGroups = 2,
            TokenPrivileges = 3,
            TokenOwner = 4,
            TokenPrimaryGroup = 5,
            TokenDefaultDacl = 6,
            TokenSource = 7,
            TokenType = 8,
            TokenImpersonationLevel = 9,
            TokenStatistics = 10,
            TokenRestrictedSids = 11,
            TokenSessionId = 12,
            TokenGroupsAndPrivileges = 13,
            TokenSessionReference = 14,
            TokenSandBoxInert = 15,
            TokenAuditPolicy = 16,
            TokenOrigin = 17,
            TokenElevationType = 18,
            TokenLinkedToken = 19,
            TokenElevation = 20,
            TokenHasRestrictions = 21,
            TokenAccessInformation = 22,
            TokenVirtualizationAllowed = 23,
            TokenVirtualizationEnabled = 24,
            TokenIntegrityLevel = 25,
            TokenUiAccess = 26,
            TokenMandatoryPolicy = 27,
            TokenLogonSid = 28,
            MaxTokenInfoClass = 29
        }

    }
}
