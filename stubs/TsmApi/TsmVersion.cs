// Part of the stand-in for the storage manager's client API: one object version as the stand-in keeps it on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tallatix.TsmApi.Net
{
    internal class TsmVersion
    {
        public string FileSpace { get; set; }

        public string Hl { get; set; }

        public string Ll { get; set; }

        public bool IsFile { get; set; }

        public long Size { get; set; }

        public string ObjInfo { get; set; }

        public string MgmtClass { get; set; }

        public DateTime BackupDate { get; set; }

        /// <summary>
        /// When the version stopped being the active one (a newer backup or a delete); null while active.
        /// </summary>
        public DateTime? InactiveDate { get; set; }

        public bool IsActive
        {
            get { return InactiveDate == null; }
        }

        /// <summary>
        /// The version was the one in force at that time.
        /// </summary>
        public bool IsAliveAt(DateTime pointInTime)
        {
            return BackupDate <= pointInTime && (InactiveDate == null || InactiveDate > pointInTime);
        }

        /// <summary>
        /// The directory names of Hl, and the object's own name too when it is a directory.
        /// </summary>
        public List<string> DirectorySegments()
        {
            var segments = TsmPath.Segments(Hl);
            if (!IsFile)
                segments.Add(Ll);
            return segments;
        }

        public TsmObject ToTsmObject()
        {
            return new TsmObject
            {
                FileSpace = FileSpace,
                Hl = Hl,
                Ll = Ll,
                IsFile = IsFile,
                Size = Size,
                ObjInfo = ObjInfo,
                MgmtClass = MgmtClass,
                BackupDate = BackupDate
            };
        }

        public void Write(string infoPath)
        {
            var lines = new[]
            {
                "Hl=" + Uri.EscapeDataString(Hl ?? string.Empty),
                "Ll=" + Uri.EscapeDataString(Ll ?? string.Empty),
                "IsFile=" + IsFile,
                "Size=" + Size,
                "MgmtClass=" + Uri.EscapeDataString(MgmtClass ?? string.Empty),
                "ObjInfo=" + Uri.EscapeDataString(ObjInfo ?? string.Empty)
            };
            var temp = infoPath + ".tmp";
            File.WriteAllLines(temp, lines);
            File.Move(temp, infoPath);
        }

        public static TsmVersion Read(string fileSpace, string infoPath)
        {
            var values = File.ReadAllLines(infoPath)
                .Select(l => l.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            var version = new TsmVersion
            {
                FileSpace = fileSpace,
                Hl = values["Hl"],
                Ll = values["Ll"],
                IsFile = bool.Parse(values["IsFile"]),
                Size = long.Parse(values["Size"]),
                MgmtClass = values["MgmtClass"],
                ObjInfo = values["ObjInfo"],
                BackupDate = TsmPath.DateFromStamp(Path.GetFileNameWithoutExtension(infoPath))
            };
            var inactivePath = Path.ChangeExtension(infoPath, ".inactive");
            if (File.Exists(inactivePath))
                version.InactiveDate = TsmPath.DateFromStamp(File.ReadAllText(inactivePath).Trim());
            return version;
        }
    }
}
