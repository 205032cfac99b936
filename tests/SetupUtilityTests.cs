/*
 * Pins down the behaviour of the setup utility's DirectoryUtil and FileUtil helpers against real
 * files inside a TempFolder, covering the success, repeated-call and missing-input cases. Each
 * test builds its own tree with TempFolder.Write, calls one helper, and checks both the returned
 * flag and the files left on disk. The using block removes the tree again afterwards.
 */
using System;
using System.IO;
using Evritra.Vantage.SetupUtility.Utilities;
using Xunit;

namespace Tests
{
    public class DirectoryUtilTests
    {
        /// <summary>
        /// DeleteFolder returns true after removing a whole tree, and also when the folder is
        /// already gone or the path is null, so true means nothing is left to delete.
        /// </summary>
        [Fact]
        public void DeleteFolderRemovesTreeAndCountsMissingPathAsDone()
        {
            using (var temp = new TempFolder())
            {
                temp.Write("a/b/c.txt", "x");
                var folder = Path.Combine(temp.Path, "a");
                Assert.True(DirectoryUtil.DeleteFolder(folder));
                Assert.False(Directory.Exists(folder));
                Assert.True(DirectoryUtil.DeleteFolder(folder));
                Assert.True(DirectoryUtil.DeleteFolder(null));
            }
        }

        /// <summary>
        /// CopyFolder merges rather than mirrors: files with the same name are overwritten,
        /// subfolders are copied recursively and files found only in the target remain. A missing
        /// source gives false.
        /// </summary>
        [Fact]
        public void CopyFolderOverwritesAndKeepsExtraTargetFiles()
        {
            using (var temp = new TempFolder())
            {
                temp.Write("src/top.txt", "new");
                temp.Write("src/sub/deep.txt", "deep");
                temp.Write("dst/top.txt", "old");
                temp.Write("dst/extra.txt", "extra");
                Assert.True(DirectoryUtil.CopyFolder(Path.Combine(temp.Path, "src"), Path.Combine(temp.Path, "dst")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(temp.Path, "dst/top.txt")));
                Assert.Equal("deep", File.ReadAllText(Path.Combine(temp.Path, "dst/sub/deep.txt")));
                Assert.True(File.Exists(Path.Combine(temp.Path, "dst/extra.txt")));
                Assert.False(DirectoryUtil.CopyFolder(Path.Combine(temp.Path, "missing"), Path.Combine(temp.Path, "dst")));
            }
        }

        /// <summary>
        /// Excluding a folder spares that folder and the directory holding it, while everything
        /// else under root goes, including the parent's other files. Called without an exclusion,
        /// it removes root itself.
        /// </summary>
        [Fact]
        public void TryDeleteDirectoryKeepsExcludedFolderAndItsParent()
        {
            using (var temp = new TempFolder())
            {
                var root = Path.Combine(temp.Path, "root");
                temp.Write("root/file.txt", "x");
                temp.Write("root/gone/file.txt", "x");
                temp.Write("root/parent/keep/file.txt", "x");
                temp.Write("root/parent/other.txt", "x");
                var keep = Path.Combine(root, "parent", "keep");

                DirectoryUtil.TryDeleteDirectory(root, keep);

                Assert.True(File.Exists(Path.Combine(keep, "file.txt")));
                Assert.False(File.Exists(Path.Combine(root, "parent", "other.txt")));
                Assert.False(Directory.Exists(Path.Combine(root, "gone")));
                Assert.False(File.Exists(Path.Combine(root, "file.txt")));

                DirectoryUtil.TryDeleteDirectory(root);
                Assert.False(Directory.Exists(root));
            }
        }

        /// <summary>
        /// File.WriteAllText writes UTF-8 without a byte order mark, so each ASCII character is one
        /// byte. Recursively that gives 5 + 3 + 2 = 10; without recursion only a.txt's 5 bytes
        /// count; a null DirectoryInfo gives 0.
        /// </summary>
        [Fact]
        public void GetDirectorySizeSumsSubfoldersOnlyWhenRecursive()
        {
            using (var temp = new TempFolder())
            {
                temp.Write("a.txt", "12345");
                temp.Write("s1/b.txt", "123");
                temp.Write("s1/s2/c.txt", "12");
                var info = new DirectoryInfo(temp.Path);
                Assert.Equal(10L, DirectoryUtil.GetDirectorySize(info));
                Assert.Equal(5L, DirectoryUtil.GetDirectorySize(info, false));
                Assert.Equal(0L, DirectoryUtil.GetDirectorySize(null));
            }
        }

        /// <summary>
        /// Creating a folder that already exists still returns true; only a null path returns
        /// false.
        /// </summary>
        [Fact]
        public void CreateFolderIfNotExistedCreatesNestedFolders()
        {
            using (var temp = new TempFolder())
            {
                var folder = Path.Combine(temp.Path, "x", "y");
                Assert.True(DirectoryUtil.CreateFolderIfNotExisted(folder));
                Assert.True(Directory.Exists(folder));
                Assert.True(DirectoryUtil.CreateFolderIfNotExisted(folder));
                Assert.False(DirectoryUtil.CreateFolderIfNotExisted(null));
            }
        }
    }

    public class FileUtilTests
    {
        [Fact]
        public void GetFileVersionReadsVersionResourceAndIsNullForMissingFile()
        {
            // The assembly that defines FactAttribute carries a version resource with major
            // version 2, so this check depends on the referenced xunit package.
            var xunitCore = typeof(FactAttribute).Assembly.Location;
            Assert.Equal(2, FileUtil.GetFileVersion(xunitCore).Major);
            Assert.Null(FileUtil.GetFileVersion(xunitCore + ".missing"));
        }

        [Fact]
        public void CopyCreatesTargetFolderAndFailsForMissingSource()
        {
            using (var temp = new TempFolder())
            {
                var src = temp.Write("src.txt", "data");
                // The folder "new" does not exist yet, so Copy must create it before writing
                // dst.txt.
                var target = Path.Combine(temp.Path, "new", "dst.txt");
                Assert.True(FileUtil.Copy(src, target));
                Assert.Equal("data", File.ReadAllText(target));
                Assert.False(FileUtil.Copy(src + ".missing", target));
            }
        }

        [Fact]
        public void CopyIfNewerCopiesOnlyStrictlyNewerSource()
        {
            using (var temp = new TempFolder())
            {
                var src = temp.Write("src.txt", "new");
                var target = temp.Write("dst.txt", "old");
                // Both files get the same fixed timestamp so the order they were written in cannot
                // decide the comparison, and equal times must not copy.
                var time = new DateTime(2026, 1, 1, 10, 0, 5, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(src, time);
                File.SetLastWriteTimeUtc(target, time);
                Assert.False(FileUtil.CopyIfNewer(src, target));
                Assert.Equal("old", File.ReadAllText(target));

                // A source one second newer is enough to trigger the copy.
                File.SetLastWriteTimeUtc(src, time.AddSeconds(1));
                Assert.True(FileUtil.CopyIfNewer(src, target));
                Assert.Equal("new", File.ReadAllText(target));

                var absent = Path.Combine(temp.Path, "absent.txt");
                // A missing target counts as older than the source, while a missing source gives
                // false.
                Assert.True(FileUtil.CopyIfNewer(src, absent));
                Assert.False(FileUtil.CopyIfNewer(src + ".missing", absent));
            }
        }

        /// <summary>
        /// Delete, like DeleteFolder, returns true for a file that is already gone.
        /// </summary>
        [Fact]
        public void DeleteRemovesFileAndCountsMissingFileAsDone()
        {
            using (var temp = new TempFolder())
            {
                var file = temp.Write("f.txt", "x");
                Assert.True(FileUtil.Delete(file));
                Assert.False(File.Exists(file));
                Assert.True(FileUtil.Delete(file));
            }
        }
    }
}
