// Part of the stand-in for the storage manager's client API: the storage server's side, kept in a folder.
// Layout: <root>/<server>_<port>/<NODE>/<filespace>/<directory>/.../<name>/<ticks>.data|.info|.inactive, where <root>
// is the TSMAPI_STORAGE variable or <temp>/TsmApi, <ticks> the backup date of the version, .info its attributes and
// .inactive (holding the ticks of the date it stopped being active) marks a version replaced or deleted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Tallatix.TsmApi.Net
{
    internal class TsmStore
    {
        public const string StorageVariable = "TSMAPI_STORAGE";

        private const string DefaultMgmtClass = "STANDARD";

        private static readonly object Locker = new object();

        private readonly string _serverFolder;

        private readonly string _nodeFolder;

        private TsmStore(string serverFolder, string nodeFolder)
        {
            _serverFolder = serverFolder;
            _nodeFolder = nodeFolder;
        }

        public static string StorageRoot
        {
            get
            {
                var root = Environment.GetEnvironmentVariable(StorageVariable);
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "TsmApi") : root;
            }
        }

        /// <summary>
        /// A node's first sign-on registers it with its password; later ones must give the same password.
        /// </summary>
        public static TsmStore SignOn(string server, int port, string node, string password)
        {
            if (string.IsNullOrEmpty(server))
                throw new TsmException("No server address given");
            if (string.IsNullOrEmpty(node) || string.IsNullOrEmpty(password))
                throw new TsmException("Authentication failure: node name and password are required");

            var serverFolder = Path.Combine(StorageRoot, TsmPath.Escape(server.ToLowerInvariant() + "_" + port));
            var nodeFolder = Path.Combine(serverFolder, TsmPath.Escape(node.ToUpperInvariant()));
            var passwordFile = Path.Combine(nodeFolder, ".password");
            string hash;
            using (var sha = SHA256.Create())
                hash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
            lock (Locker)
            {
                if (!File.Exists(passwordFile))
                {
                    Directory.CreateDirectory(nodeFolder);
                    File.WriteAllText(passwordFile, hash);
                }
                else if (File.ReadAllText(passwordFile).Trim() != hash)
                {
                    throw new TsmException("Authentication failure for node " + node);
                }
            }
            return new TsmStore(serverFolder, nodeFolder);
        }

        public List<string> FileSpaces()
        {
            return Directory.GetDirectories(_nodeFolder)
                .Select(d => TsmPath.Unescape(Path.GetFileName(d)))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The server's management classes: the lines of mgmtclasses.txt in the server folder, else STANDARD alone.
        /// The first is the default.
        /// </summary>
        public List<string> MgmtClasses()
        {
            var file = Path.Combine(_serverFolder, "mgmtclasses.txt");
            var classes = File.Exists(file)
                ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList()
                : new List<string>();
            return classes.Count > 0 ? classes : new List<string> { DefaultMgmtClass };
        }

        public string ObjectFolder(string fileSpace, string hl, string ll)
        {
            var parts = new[] { _nodeFolder, TsmPath.Escape(fileSpace) }
                .Concat(TsmPath.Segments(hl).Select(TsmPath.Escape))
                .Concat(new[] { TsmPath.Escape(ll ?? string.Empty) });
            return Path.Combine(parts.ToArray());
        }

        /// <summary>
        /// Every version kept in the filespace, active and inactive.
        /// </summary>
        public List<TsmVersion> Versions(string fileSpace)
        {
            var folder = Path.Combine(_nodeFolder, TsmPath.Escape(fileSpace));
            if (!Directory.Exists(folder))
                return new List<TsmVersion>();
            return Directory.GetFiles(folder, "*.info", SearchOption.AllDirectories)
                .Select(f => TsmVersion.Read(fileSpace, f))
                .ToList();
        }

        /// <summary>
        /// A backup date not yet used by a version of the object.
        /// </summary>
        public DateTime NewBackupDate(string objectFolder)
        {
            lock (Locker)
            {
                var date = DateTime.Now;
                while (File.Exists(Path.Combine(objectFolder, TsmPath.Stamp(date) + ".part"))
                       || File.Exists(Path.Combine(objectFolder, TsmPath.Stamp(date) + ".info")))
                    date = date.AddTicks(1);
                Directory.CreateDirectory(objectFolder);
                File.WriteAllBytes(Path.Combine(objectFolder, TsmPath.Stamp(date) + ".part"), new byte[0]);
                return date;
            }
        }

        /// <summary>
        /// Stores the received data as the object's active version; the version active before becomes inactive.
        /// </summary>
        public void Commit(string objectFolder, TsmVersion version)
        {
            var stamp = TsmPath.Stamp(version.BackupDate);
            lock (Locker)
            {
                File.Move(Path.Combine(objectFolder, stamp + ".part"), Path.Combine(objectFolder, stamp + ".data"));
                version.Write(Path.Combine(objectFolder, stamp + ".info"));
                Deactivate(objectFolder, version.BackupDate);
            }
        }

        /// <summary>
        /// Marks the active versions older than the date as inactive from that date on.
        /// </summary>
        public void Deactivate(string objectFolder, DateTime date)
        {
            if (!Directory.Exists(objectFolder))
                return;
            lock (Locker)
            {
                foreach (var info in Directory.GetFiles(objectFolder, "*.info"))
                {
                    var inactive = Path.ChangeExtension(info, ".inactive");
                    if (!File.Exists(inactive) && TsmPath.DateFromStamp(Path.GetFileNameWithoutExtension(info)) < date)
                        File.WriteAllText(inactive, TsmPath.Stamp(date));
                }
            }
        }

        public string DataPath(string objectFolder, DateTime backupDate)
        {
            return Path.Combine(objectFolder, TsmPath.Stamp(backupDate) + ".data");
        }
    }
}
