using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Tallatix.Kodo.Core.Infrastructure.Configuration
{
    /// <summary>
    /// Protects passwords kept in the settings database and passed between the desktop client and
    /// the service. Machine scope lets either process on this computer read what the other wrote.
    /// </summary>
    public static class Encryption
    {
        private static readonly byte[] Entropy = Encoding.Unicode.GetBytes("Tallatix.Kodo.Core.Encryption");

        public static string EncryptString(SecureString input)
        {
            var plain = Encoding.Unicode.GetBytes(ToInsecureString(input));
            return Convert.ToBase64String(ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// Returns an empty secure string for empty input or text that cannot be decrypted.
        /// </summary>
        public static SecureString DecryptString(string encryptedData)
        {
            if (string.IsNullOrEmpty(encryptedData))
            {
                return new SecureString();
            }

            try
            {
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), Entropy, DataProtectionScope.LocalMachine);
                return ToSecureString(Encoding.Unicode.GetString(plain));
            }
            catch (Exception)
            {
                return new SecureString();
            }
        }

        public static SecureString ToSecureString(this string input)
        {
            var secure = new SecureString();
            foreach (char c in input ?? string.Empty)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(this SecureString input)
        {
            if (input == null)
            {
                return string.Empty;
            }

            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
        }
    }
}
