using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tallatix.Kodo.Core.Infrastructure.DataContext;
using Tallatix.Kodo.Core.Model.Storage;

namespace Tallatix.Kodo.Core.Repositories
{
    /// <summary>
    /// Records of backed-up files and of files waiting in temporary storage. Hl is the directory
    /// with its trailing separator, Ll the file name.
    /// </summary>
    public class BackupRepository : Repository
    {
        public BackupRepository(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        public BackupFile Get(string hl, string ll)
        {
            hl = WithSeparator(hl);
            return UnitOfWork.DataContext.BackupFiles.FirstOrDefault(f => f.Hl == hl && f.Ll == ll);
        }

        public IQueryable<BackupFile> GetAll()
        {
            return UnitOfWork.DataContext.BackupFiles;
        }

        /// <summary>
        /// The files of one directory, and with includeSubdirectories those of every directory
        /// below it.
        /// </summary>
        public IEnumerable<BackupFile> GetBackupFilesByDirectory(string directory, bool includeSubdirectories = false)
        {
            directory = WithSeparator(directory);
            if (includeSubdirectories)
            {
                return UnitOfWork.DataContext.BackupFiles.Where(f => f.Hl.StartsWith(directory));
            }

            return UnitOfWork.DataContext.BackupFiles.Where(f => f.Hl == directory);
        }

        /// <summary>
        /// Every file in the directory or below it.
        /// </summary>
        public List<BackupFile> GetFilesFromDir(string dir)
        {
            return GetBackupFilesByDirectory(dir, true).ToList();
        }

        public IQueryable<TemporaryBackupFile> GetAllTemporaryBackupFiles()
        {
            return UnitOfWork.DataContext.TemporaryBackupFiles;
        }

        public TemporaryBackupFile GetTemporaryBackupFile(string hl, string ll, DateTime backupDate)
        {
            hl = WithSeparator(hl);
            return UnitOfWork.DataContext.TemporaryBackupFiles.FirstOrDefault(f => f.Hl == hl && f.Ll == ll && f.BackupDate == backupDate);
        }

        public TemporaryBackupFile GetTemporaryBackupFileByLastModyfication(string hl, string ll, DateTime lastModification)
        {
            hl = WithSeparator(hl);
            return UnitOfWork.DataContext.TemporaryBackupFiles.FirstOrDefault(f => f.Hl == hl && f.Ll == ll && f.LastModyficationTime == lastModification);
        }

        /// <summary>
        /// Callers pass directories with or without the trailing separator.
        /// </summary>
        private static string WithSeparator(string directory)
        {
            if (string.IsNullOrEmpty(directory) || directory.EndsWith(@"\") || directory.EndsWith("/"))
            {
                return directory;
            }

            return directory + (directory.Contains(@"\") ? '\\' : Path.DirectorySeparatorChar);
        }
    }
}
