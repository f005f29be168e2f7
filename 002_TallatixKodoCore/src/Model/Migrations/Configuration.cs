/*
 * Lets the schema follow the model automatically. Seed inserts each row only when its key is
 * missing, so it can run after every migration without duplicating rows, and ids added to these
 * lists later are inserted on the next run.
 */
using System.Collections.Generic;
using System.Data.Entity.Migrations;
using System.Linq;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;

namespace Tallatix.Kodo.Model.Migrations
{
    /// <summary>
    /// The schema follows the model through automatic migrations. Seed adds the rows the code
    /// expects to find: the mail client types and the file extension categories.
    /// </summary>
    public sealed class Configuration : DbMigrationsConfiguration<KodoDataContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = true;
        }

        protected override void Seed(KodoDataContext context)
        {
            var extensions = new List<FileExtension> { new FileExtension("*") };
            extensions.AddRange(Category("OFFICE", "doc", "docx", "docm", "dot", "dotx", "xls", "xlsx", "xlsm", "xlt", "ppt", "pptx", "pps", "ppsx", "odt", "ods", "odp", "rtf", "txt", "pdf", "csv", "vsd", "vsdx", "mpp", "one", "pub", "accdb", "mdb"));
            extensions.AddRange(Category("PHOTO", "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "raw", "cr2", "nef", "dng", "heic", "psd", "svg", "ico"));
            extensions.AddRange(Category("MUSIC", "mp3", "wav", "wma", "flac", "aac", "m4a", "ogg", "aiff", "mid", "midi"));
            extensions.AddRange(Category("VIDEO", "avi", "mp4", "mkv", "mov", "wmv", "mpg", "mpeg", "m4v", "flv", "3gp", "webm"));
            extensions.AddRange(Category("EMAIL", "pst", "nsf"));

            // Existing ids are read once, and only extensions whose id is missing are added.
            var known = context.FileExtensions.Select(e => e.Id).ToList();
            context.FileExtensions.AddRange(extensions.Where(e => !known.Contains(e.Id)));
            // Saved before the client types are added, because AddClientType queries
            // FileExtensions in the database, where unsaved extensions would not be found.
            context.SaveChanges();

            // Ids as BackupEmailSetting sets them: 0 no mail client, 1 Outlook, 2 Notes.
            AddClientType(context, new EmailClientType(0, "None"));
            // The "pst" extension is linked through the EmailClientTypeFileExtensions join table.
            AddClientType(context, new EmailClientType(1, "Microsoft Outlook"), "pst");
            AddClientType(context, new EmailClientType(2, "IBM Notes"), "nsf");
            // A single save writes the new client types together with their extension links.
            context.SaveChanges();
        }

        private static IEnumerable<FileExtension> Category(string type, params string[] ids)
        {
            // Each id becomes an extension tagged with the category name. The sequence is deferred
            // and is enumerated once by AddRange.
            return ids.Select(id => new FileExtension(id, type));
        }

        private static void AddClientType(KodoDataContext context, EmailClientType clientType, params string[] extensionIds)
        {
            // A client type that already exists is left untouched, so its extension links are
            // never updated on later runs.
            if (context.EmailClientTypes.Any(c => c.Id == clientType.Id))
            {
                return;
            }

            // Ids that are not in the table are skipped without error.
            clientType.Extensions.AddRange(context.FileExtensions.Where(e => extensionIds.Contains(e.Id)));
            context.EmailClientTypes.Add(clientType);
        }
    }
}
