/*
 * Represents a folder shared with the user through MyKodo, built either from a server share record
 * or by updating it from another instance. The share is mapped to a local folder below a main
 * share path, with one level for the sharing user and one for the share name. CombineWithinBase
 * checks each of those steps so that the result stays inside its base folder. ToElement turns the
 * share into a directory element for listings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Model;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;

namespace Tallatix.Kodo.Core.Model.Storage
{
    public class MyKodoShare : DomainEntity
    {
        private String _mainShareGuid;

        public MyKodoShare()
        {
            MyKodoShareFiles = new List<MyKodoShareFile>();
        }

        public MyKodoShare(ProtectedObjectListRecordForShareList share,String mainShareGuid)
        {
            // Fields are copied from the server record; share.TallatixUser must not be null, or
            // this throws.
            ShareGuid = share.Guid;
            MainShareGuid = mainShareGuid;
            userGuid = share.TallatixUser.guid;
            userName = share.TallatixUser.name;
            directory = share.Directory;
            name = share.DisplayName;
 
            MyKodoShareFiles = new List<MyKodoShareFile>();
        }

        //Guid share z serwera 
        [Key]
        public String ShareGuid { get; set; }
        public String directory { get; set; }

        /// <summary>
        /// GUID udostepnienia można bezpośrednio detekować który udostepniacz wysłał udostepnienie
        /// </summary>
        public String MainShareGuid { get;set; }

        public virtual ICollection<MyKodoShareFile> MyKodoShareFiles { get; set; }
        public String name { get; set; }
        public String userGuid { get; set; }
        public String userName { get; set; }

        /// <summary>
        /// Turns "Last, First" into "Last First"; throws when userName is null.
        /// </summary>
        public String FormatedUserName =>userName.Replace(", "," ");


        public  String SharesUserDir(String mainSharePath)
        {
            // Combines mainSharePath with the formatted user name, so "D:\Shares" and "Last,
            // First" give "D:\Shares\Last First".
            return CombineWithinBase(mainSharePath, FormatedUserName);
        }

        public String DiskPath(String mainSharePath)
        {
            // Adds the share name below the user folder and checks both steps, so a name such as
            // "..\..\x" throws instead of leaving the base folder.
            return CombineWithinBase(SharesUserDir(mainSharePath),name);
        }

        private static String CombineWithinBase(String basePath, String child)
        {
            var combined = Path.Combine(basePath, child);
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Both paths are made absolute and end with exactly one separator, so "D:\S\A2\" does
            // not pass as lying under the root "D:\S\A\"; an empty path resolves against the
            // current directory.
            var root = Path.GetFullPath(String.IsNullOrEmpty(basePath) ? "." : basePath).TrimEnd(separators) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(String.IsNullOrEmpty(combined) ? "." : combined).TrimEnd(separators) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("The share path lies outside of its base folder.");
            // Returns the combined path in its original, possibly relative form, not the resolved
            // one.
            return combined;
        }

        public Element ToElement()
        {
            // A share becomes a directory element with zero size and the current time as both
            // timestamps, and ShareGuid also serves as FileId.
            return new Element()
            {

                Rel = ElementType.DIRECTORY,
                CreationTime = DateTimeHelper.DateTimeToUnixTimeStamp(DateTime.Now),
                Directory = directory,
                DisplayName = name,
                ElementSize = 0,
                HashCode = ProtectedObjectDetailsSearchResponse.DirectoryHashCode,
                LastWriteTime = DateTimeHelper.DateTimeToUnixTimeStamp(DateTime.Now),
                MyKodoGuid = userGuid,
                MyKodoShareGuid = ShareGuid,
                Name = name,
                FileId = ShareGuid
            };
        }

        /// <summary>
        /// Aktualizuje wszystkie dane z podanego udostepnienia
        /// </summary>
        /// <param name="share"></param>
        public void Update(MyKodoShare share)
        {
            // Copies every scalar field, ShareGuid included, and leaves MyKodoShareFiles
            // untouched.
            ShareGuid = share.ShareGuid;
            MainShareGuid = share.MainShareGuid;
            userName = share.userName;
            userGuid = share.userGuid;
            directory = share.directory;
            name = share.name;
   
        }

        public String UserDisplayName()
        {
            String displayName = "";
            if (!String.IsNullOrEmpty(name))
            {
                // When name is set, the comma-separated parts of userName are joined in reverse
                // order: "Last, First" gives " First" then "Last", which join to " First Last "
                // and trim to "First Last"; with no name the result is empty.
                foreach (String part in userName.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Reverse().ToArray())
                {
                    displayName = displayName + part + " ";
                }
            }
            displayName = displayName.Trim();
            return displayName;
        }
         
    }
}
