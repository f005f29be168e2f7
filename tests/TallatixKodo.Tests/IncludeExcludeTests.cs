using System;
using System.Collections.ObjectModel;
using System.IO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Mvvm.Configuration;
using Xunit;

namespace TallatixKodo.Tests
{
    public class IncludeExcludeTests
    {
        [Theory]
        [InlineData("/home/user/Documents", "/home/user/Documents", true)]
        [InlineData("/home/user/Documents/", "/home/user/Documents", true)]
        [InlineData("/home/user/Music", "/home/user/Documents", false)]
        public void RulePath_DecidesLinuxDirectory(string directory, string rulePath, bool matches)
        {
            Assert.Equal(matches, DirectoryHelper.IsSubdirectory(directory, rulePath));
        }

        [Fact]
        public void EntryExtensions_WithAnInvalidOneAfterAValidOne_AreReportedInvalid()
        {
            var entry = new IncludeExcludeViewModel();

            entry.Extensions = new ObservableCollection<FileExtension> { new FileExtension("docx"), new FileExtension("torrent") };

            Assert.NotNull(entry[nameof(IncludeExcludeViewModel.Extensions)]);
        }

        [Fact]
        public void FolderTree_FolderRemovedAfterItWasListed_ExpandsWithNoChildren()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tree-" + Guid.NewGuid().ToString("N")));
            var node = new FolderNode(directory);
            directory.Delete();

            node.Expand();

            Assert.True(node.IsLoaded);
            Assert.Empty(node.Children);
        }

        /// <summary>A folder node of the include/exclude tree, expanded as the view's first expand does.</summary>
        private class FolderNode : DirectoryItemViewModel
        {
            public FolderNode(DirectoryInfo directory) : base(false, directory, IncludeExcludeEntryType.Include, TreeViewItemType.Folder)
            {
            }

            public void Expand() => LoadChildren();
        }
    }
}
