using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace Tallatix.Kodo.Core.Infrastructure.Configuration
{
    /// <summary>
    /// Folders, files and versions of the installed program. Folders come from the program's
    /// App.config appSettings and default to CommonApplicationData\Tallatix\Kodo.
    /// </summary>
    public static class ApplicationConfigurationManager
    {
        private const string DatabaseFileName = "Kodo.sdf";

        /// <summary>
        /// Shared data and log folder of the service and the desktop client; also holds the database.
        /// </summary>
        public static string AppData
        {
            get
            {
                return ConfigurationManager.AppSettings["AppData"]
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tallatix", "Kodo");
            }
        }

        public static string DatabasePath
        {
            get { return Path.Combine(AppData, DatabaseFileName); }
        }

        public static string ConnectionString
        {
            get { return "Data Source=" + DatabasePath; }
        }

        /// <summary>
        /// The folder of the running program, where this library is installed beside it.
        /// </summary>
        public static string InstallDir
        {
            get { return Path.GetDirectoryName(typeof(ApplicationConfigurationManager).Assembly.Location); }
        }

        /// <summary>
        /// Key-store folder of the storage-manager API.
        /// </summary>
        public static string DsmCertDir
        {
            get { return ConfigurationManager.AppSettings["DsmCertDir"] ?? Path.Combine(InstallDir, "baclient"); }
        }

        /// <summary>
        /// File keeping the restores to retry.
        /// </summary>
        public static string TsmRestoreDump
        {
            get { return ConfigurationManager.AppSettings["TsmRestoreDump"] ?? Path.Combine(AppData, "TsmRestoreDump.xml"); }
        }

        public static string ProductVersion
        {
            get { return FileVersionInfo.GetVersionInfo(typeof(ApplicationConfigurationManager).Assembly.Location).FileVersion; }
        }

        /// <summary>
        /// Major.minor.build of the product version.
        /// </summary>
        public static string ProductShortVersion
        {
            get { return new Version(ProductVersion).ToString(3); }
        }
    }
}
