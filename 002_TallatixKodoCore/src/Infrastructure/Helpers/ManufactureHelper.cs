/*
 * Queries Windows hardware and OS details through WMI, the registry and network interfaces.
 * GetDeviceUuid builds a device identifier through a chain of fallbacks: product UUID, the first
 * network interface's physical address, GetMotherBoardSerialNumber, then a hash of the machine
 * name. It keeps only ASCII letters and digits. The other methods return vendor, model and OS
 * version, or test for an old OS. Most failures inside a lookup are caught and end as empty
 * strings or null.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public static class ManufactureHelper
    {
        public static string GetDeviceUuid()
        {
            string info = string.Empty;

            try
            {

                // Only the first instance's UUID is read, with dashes removed. It gives way to the
                // next instance only when it equals the fixed value below, while an empty UUID
                // ends the loop and leaves the next fallback to act.
                ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct");
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    if (info == "")
                    {
                        info = mo["UUID"] == null ? string.Empty : mo["UUID"].ToString().Trim();
                        info = !string.IsNullOrEmpty(info) ? info.Replace("-", string.Empty) : info;
                        if (info != "03000200040005000006000700080009")
                        {
                            break;
                        }
                        info = string.Empty;

                    }
                }
            }
            catch { }
            if (string.IsNullOrEmpty(info))
            {

                //GET MAC ADDRESS     
                try
                {
                    // Only the first interface is used; if its address string is empty, the next
                    // fallback runs.
                    NetworkInterface network = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault();
                    if (network != null)
                    {
                        info = network.GetPhysicalAddress().ToString();
                    }
                }
                catch { }
            }

            if (string.IsNullOrEmpty(info))
            {
                info = GetMotherBoardSerialNumber();
            }

            if (string.IsNullOrEmpty(info))
            {
                // Uses string.GetHashCode of the machine name with white space and diacritics
                // removed. A negative hash such as -123 loses its minus sign in the final filter.
                info = EncodingHelper.RemoveDiacritics(Regex.Replace(Environment.MachineName, @"\s+", string.Empty)).GetHashCode().ToString();
            }

            info = Regex.Replace(info, @"([^0-9a-zA-Z]+)|(\s+)", "");


            return info;
        }

        public static string GetManufacturer()
        {
            // Returns the Vendor of the first product instance whose value converts. A null value
            // throws inside the try and moves on to the next instance, and no usable instance
            // gives an empty string.
            var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystemProduct ");
            foreach (var o in searcher.Get())
            {
                var product = (ManagementObject)o;
                try
                {
                    return product.GetPropertyValue("Vendor").ToString();
                }
                catch { }
            }

            return "";
        }

        public static string GetModel()
        {
            // Repeats the GetManufacturer scan, reading the Version property instead.
            var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystemProduct ");

            foreach (var o in searcher.Get())
            {
                var product = (ManagementObject)o;
                try
                {
                    return product.GetPropertyValue("Version").ToString();
                }
                catch { }
            }

            return "";
        }
        /// <summary>
        /// The main board's serial number does not work on some computers,
        /// such as desktop computers, so the NIC adapter's mac address is used instead.
        /// </summary>
        /// <returns></returns>
        public static string GetMotherBoardSerialNumber()
        {
            string info = string.Empty;
            try
            {

                // Concatenates the first board's Product and SerialNumber, each trimmed, with null
                // treated as empty. It then applies the same machine-name hash fallback and
                // character filter as GetDeviceUuid.
                ManagementClass mc = new ManagementClass("Win32_BaseBoard");
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    if (info == "")
                    {
                        string Product = mo["Product"] == null ? string.Empty : mo["Product"].ToString().Trim();
                        string SerialNumber = mo["SerialNumber"] == null ? string.Empty : mo["SerialNumber"].ToString().Trim();
                        info = Product + SerialNumber;
                        break;
                    }
                }
            } 
            catch { }
            if (string.IsNullOrEmpty(info))
            {
                info = EncodingHelper.RemoveDiacritics(Regex.Replace(Environment.MachineName, @"\s+", string.Empty)).GetHashCode().ToString();
            }

            info = Regex.Replace(info, @"([^0-9a-zA-Z]+)|(\s+)", "");
            return info;
        }

        public static Version GetOsVersion()
        {
            Version VersionOS = null;
            try
            {
                // Reads the OS version through WMI and parses it, e.g. "6.1.7601" becomes
                // 6.1.7601, and also writes the raw string to the console. A missing instance, a
                // null value or an unparsable string ends in the catch and returns null.
                ManagementObjectSearcher os = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem");
                string osVersion = (os.Get().OfType<ManagementObject>()).FirstOrDefault()["Version"].ToString();
                Console.WriteLine(osVersion);
                if (!string.IsNullOrEmpty(osVersion))
                {
                    VersionOS = new Version(osVersion);
                }

            }
            catch { }

            return VersionOS;
        }

        /// <summary>
        /// Get OS version from registry
        /// </summary>
        /// <returns></returns>
        public static string GetOSVersion()
        {
            // Reads ProductName under HKLM and appends " 64-bit" or " 32-bit" by the OS bitness,
            // not the process's. A missing key returns an empty string. A missing value makes
            // ToString throw inside the try, so that also returns an empty string.
            string productName = "";

            const string registryPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

            try
            {
                var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath);
                if (rk == null)
                {
                    return productName;
                }

                productName = rk.GetValue("ProductName").ToString();

                if (Environment.Is64BitOperatingSystem)
                {
                    productName += " " + "64-bit";
                }
                else
                {
                    productName += " " + "32-bit";
                }

            }
            catch { }

            return productName;
        }

        public static bool IsOldVersion(Version OsVersion)
        {
            // Version ordering treats the missing build of 6.2 as lower, so 6.1.7601 is old while
            // 6.2.9200 is not, and null is never old.
            var Windows2012Version = new Version(6, 2);
            if (OsVersion != null)
            {
                if (OsVersion < Windows2012Version)
                {
                    return true;
                }
                return false;
            }
            return false;
        }
    }
}
