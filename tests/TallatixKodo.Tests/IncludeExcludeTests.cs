/*
 * Checks how include and exclude rules are matched and compared. It covers DirectoryHelper's
 * folder test on Linux-style paths, IncludeExclude equality and hashing, and extension letter case
 * in Settings.IsFileIncluded. It also covers the entry view model's extension validation and the
 * folder tree expanding a folder that has vanished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Mvvm.Configuration;
using Xunit;

namespace TallatixKodo.Tests
{
    public class IncludeExcludeTests
    {
        /// <summary>
        /// A trailing slash on the folder does not matter, and '+' in a name is taken literally.
        /// </summary>
        [Theory]
        [InlineData("/home/user/Documents", "/home/user/Documents", true)]
        [InlineData("/home/user/Documents/", "/home/user/Documents", true)]
        [InlineData("/home/user/Music", "/home/user/Documents", false)]
        [InlineData("/home/user/Notes+Drafts", "/home/user/Notes+Drafts", true)]
        public void RulePath_DecidesLinuxDirectory(string directory, string rulePath, bool matches)
        {
            Assert.Equal(matches, DirectoryHelper.IsSubdirectory(directory, rulePath));
        }

        [Fact]
        public void EqualEntries_AreOneInAHashedSet()
        {
            var txt = new FileExtension("txt");
            // Entries that differ only in Id, in the letter case of the path and in a repeated
            // extension are equal.
            var saved = new IncludeExclude(@"C:\Data", IncludeExcludeEntryType.Include, new List<FileExtension> { txt }) { Id = 5 };
            var unsaved = new IncludeExclude(@"C:\Data", IncludeExcludeEntryType.Include, new List<FileExtension> { txt });
            var otherCase = new IncludeExclude(@"c:\data", IncludeExcludeEntryType.Include, new List<FileExtension> { txt, txt });

            Assert.True(saved.Equals(unsaved) && unsaved.Equals(otherCase));
            // Distinct keeping one of three shows the hash codes agree with Equals.
            Assert.Single(new[] { saved, unsaved, otherCase }.Distinct());
        }

        [Fact]
        public void ExcludeRule_TakesTheExtensionInAnyLetterCase()
        {
            var dir = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The file's extension is upper case; the exclude rule's is lower case.
                File.WriteAllText(Path.Combine(dir, "notes.TXT"), "x");
                var settings = new Settings { TempDirectory = Path.Combine(dir, "temp") };
                settings.IncludesExcludes = new List<IncludeExclude>
                {
                    new IncludeExclude(dir, IncludeExcludeEntryType.Include, new List<FileExtension> { new FileExtension("*") }),
                    new IncludeExclude(dir, IncludeExcludeEntryType.Exclude, new List<FileExtension> { new FileExtension("txt") })
                };

                // The exclude wins over the include of every extension on the same folder.
                Assert.False(settings.IsFileIncluded(Path.Combine(dir, "notes.TXT")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void EntryExtensions_WithAnInvalidOneAfterAValidOne_AreReportedInvalid()
        {
            var entry = new IncludeExcludeViewModel();

            entry.Extensions = new ObservableCollection<FileExtension> { new FileExtension("docx"), new FileExtension("torrent") };

            // The indexer gives the error text for the named property; not null means the list is
            // reported invalid.
            Assert.NotNull(entry[nameof(IncludeExcludeViewModel.Extensions)]);
        }

        [Fact]
        public void FolderTree_FolderRemovedAfterItWasListed_ExpandsWithNoChildren()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tree-" + Guid.NewGuid().ToString("N")));
            var node = new FolderNode(directory);
            // The folder is deleted after the node was built for it and before it is expanded.
            directory.Delete();

            node.Expand();

            // Expanding must finish, mark the node loaded and give no children.
            Assert.True(node.IsLoaded);
            Assert.Empty(node.Children);
        }

        /// <summary>A folder node of the include/exclude tree, expanded as the view's first expand does.</summary>
        private class FolderNode : DirectoryItemViewModel
        {
            /// <summary>
            /// Builds a folder node for an include rule, passing false through as given.
            /// </summary>
            public FolderNode(DirectoryInfo directory) : base(false, directory, IncludeExcludeEntryType.Include, TreeViewItemType.Folder)
            {
            }

            /// <summary>
            /// Exposes LoadChildren to the test.
            /// </summary>
            public void Expand() => LoadChildren();
        }
    }
}
