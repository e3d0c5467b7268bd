/*
 * Each test runs one file operation against real files on disk. It makes a fresh folder through
 * TestSupport, opens a FileStorage in a using block so it is disposed before the checks, and then
 * reads the result straight from the file system. Paths are repository-relative and joined with
 * forward slashes. The read-only cases check that Create, Delete and Copy still overwrite or
 * remove files and folders marked read-only.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace BrariVan.Core.FileStorage.Tests
{
    /// <summary>
    /// The operations through FileStorageFactory, FileStorageLocal, the interceptor, FileStorageSecure
    /// and FileStorageImpl down to the repository folder.
    /// </summary>
    public class InProcessJobTests
    {
        private const string Repo = TestSupport.Repository;

        /// <summary>
        /// Wraps the UTF-8 bytes of the text, so the test can compare it with what File.ReadAllText
        /// returns.
        /// </summary>
        private static FileContent Content(string text)
        {
            return new FileContent(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void GetReturnsTheFileBytes()
        {
            string path = TestSupport.NewFolder() + "/a.txt";
            TestSupport.Write(path, "hello");
            using (FileStorage fileStorage = TestSupport.Open())
            {
                Assert.Equal("hello", Encoding.UTF8.GetString(fileStorage.Get(Repo, path).RawBytes));
            }
        }

        [Fact]
        public void CreateMakesItsFoldersAndReplacesAReadOnlyFile()
        {
            // Neither x nor y exists yet, so the first Create has to make both folders before it
            // writes the file.
            string path = TestSupport.NewFolder() + "/x/y/a.txt";
            using (FileStorage fileStorage = TestSupport.Open())
            {
                // The first content is longer than the second, so the final assertion also shows
                // the file was replaced and not only overwritten at the start.
                fileStorage.Create(Content("the first, longer content"), Repo, path);
                Assert.Equal("the first, longer content", File.ReadAllText(TestSupport.Full(path)));

                File.SetAttributes(TestSupport.Full(path), FileAttributes.ReadOnly);
                fileStorage.Create(Content("second"), Repo, path);
            }
            Assert.Equal("second", File.ReadAllText(TestSupport.Full(path)));
        }

        [Fact]
        public void DeleteRemovesFilesAndReadOnlyTreesAndPassesOverMissingPaths()
        {
            string folder = TestSupport.NewFolder();
            TestSupport.Write(folder + "/tree/sub/a.txt", "a");
            TestSupport.Write(folder + "/b.txt", "b");
            TestSupport.Write(folder + "/c.txt", "c");
            // Both the nested file and its folder are marked read-only, so deleting tree has to
            // get past attributes at two levels.
            File.SetAttributes(TestSupport.Full(folder + "/tree/sub/a.txt"), FileAttributes.ReadOnly);
            new DirectoryInfo(TestSupport.Full(folder + "/tree/sub")).Attributes |= FileAttributes.ReadOnly;

            using (FileStorage fileStorage = TestSupport.Open())
            {
                fileStorage.Delete(Repo, folder + "/c.txt");
                // A missing path must not throw, whether it is passed alone or inside the list.
                fileStorage.Delete(Repo, folder + "/missing.txt");
                fileStorage.Delete(Repo, new List<string> { folder + "/tree", folder + "/missing", folder + "/b.txt" });
            }
            Assert.Empty(Directory.GetFileSystemEntries(TestSupport.Full(folder)));
        }

        [Fact]
        public void CopyPutsTheFileUnderItsNameIntoEachFolder()
        {
            string folder = TestSupport.NewFolder();
            TestSupport.Write(folder + "/src/a.txt", "new");
            TestSupport.Write(folder + "/d1/a.txt", "old content");
            File.SetAttributes(TestSupport.Full(folder + "/d1/a.txt"), FileAttributes.ReadOnly);

            using (FileStorage fileStorage = TestSupport.Open())
            {
                // The destination is a folder, and the file keeps its name a.txt there; d1 already
                // holds a longer, read-only a.txt that must end up replaced.
                fileStorage.Copy(Repo, folder + "/src/a.txt", folder + "/d1");
                // Neither d2 nor d3/deep exists; the loop below expects both to be created.
                fileStorage.Copy(Repo, folder + "/src/a.txt", new List<string> { folder + "/d2", folder + "/d3/deep" });
            }
            // src/a.txt is in the list to show that the source is left in place.
            foreach (string destination in new[] { "/d1/a.txt", "/d2/a.txt", "/d3/deep/a.txt", "/src/a.txt" })
            {
                Assert.Equal("new", File.ReadAllText(TestSupport.Full(folder + destination)));
            }
        }

        [Fact]
        public void RenameRenamesTheFileInItsFolder()
        {
            string folder = TestSupport.NewFolder();
            TestSupport.Write(folder + "/sub/a.txt", "a");
            using (FileStorage fileStorage = TestSupport.Open())
            {
                // The new name is a bare file name, and the file stays in sub.
                fileStorage.Rename(Repo, folder + "/sub/a.txt", "b.txt");
            }
            Assert.Equal(new[] { TestSupport.Full(folder + "/sub/b.txt") }, Directory.GetFiles(TestSupport.Full(folder + "/sub")));
        }
    }
}
