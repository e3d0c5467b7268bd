/*
 * Checks the repository's path rules on an in-process FileStorage from TestSupport.Open. Paths
 * that resolve outside the repository folder must be refused with
 * RepositoryUnauthorizedAccessException and leave the disk unchanged. A missing file must give
 * FileContentNotFoundException, and an unconfigured repository name must give
 * FileStorageConfigurationException. Each test works in its own fresh folder inside the
 * repository.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BrariVan.Core.FileStorage.Tests
{
    public class RepositoryRuleTests
    {
        private const string Repo = TestSupport.Repository;

        [Fact]
        public void EveryOperationRefusesAPathOutsideTheRootAndLeavesTheDiskAlone()
        {
            string folder = TestSupport.NewFolder();
            TestSupport.Write(folder + "/a.txt", "a");
            string outside = Path.Combine(TestSupport.TempFolder, "outside-" + folder);
            File.WriteAllText(outside + ".txt", "keep");
            // With the root at <temp>/repo this resolves to <temp>/repo2/t….txt, a path whose text
            // starts with the root's but which lies outside it.
            string sibling = "../" + Path.GetFileName(TestSupport.RepositoryFolder) + "2/" + folder + ".txt";

            using (FileStorage fileStorage = TestSupport.Open())
            {
                // Three escapes are tried: one level up, an absolute path, and the sibling folder
                // above.
                foreach (string path in new[] { "../" + folder + ".txt", outside + "-absolute.txt", sibling })
                {
                    Assert.Throws<RepositoryUnauthorizedAccessException>(() => fileStorage.Create(new FileContent(new byte[] { 1 }), Repo, path));
                    // Path.Combine returns an absolute second argument unchanged, so for the
                    // absolute case this checks that target itself.
                    Assert.False(File.Exists(Path.Combine(TestSupport.RepositoryFolder, path)), path);
                }
                Assert.Throws<RepositoryUnauthorizedAccessException>(() => fileStorage.Get(Repo, outside + ".txt"));
                Assert.Throws<RepositoryUnauthorizedAccessException>(() => fileStorage.Delete(Repo, outside + ".txt"));
                Assert.Throws<RepositoryUnauthorizedAccessException>(() => fileStorage.Delete(Repo, new List<string> { outside + ".txt" }));
                Assert.Throws<RepositoryUnauthorizedAccessException>(() => fileStorage.Copy(Repo, folder + "/a.txt", "../" + folder));
                Assert.Throws<RepositoryUnauthorizedAccessException>(() => fileStorage.Copy(Repo, outside + ".txt", folder));
                Assert.Throws<RepositoryUnauthorizedAccessException>(() => fileStorage.Rename(Repo, folder + "/a.txt", "../../" + folder + ".txt"));
            }
            // Once the FileStorage is disposed the disk is checked: the outside file still holds
            // its text, the folder holds only a.txt, and neither the sibling folder nor a copy
            // target one level above the repository exists.
            Assert.Equal("keep", File.ReadAllText(outside + ".txt"));
            Assert.Equal(new[] { TestSupport.Full(folder + "/a.txt") }, Directory.GetFileSystemEntries(TestSupport.Full(folder)));
            Assert.False(Directory.Exists(TestSupport.RepositoryFolder + "2"));
            Assert.False(Directory.Exists(Path.Combine(TestSupport.TempFolder, folder)));
        }

        [Fact]
        public void AMissingFileGivesFileContentNotFound()
        {
            string folder = TestSupport.NewFolder();
            TestSupport.Write(folder + "/a.txt", "a");
            using (FileStorage fileStorage = TestSupport.Open())
            {
                // The folder exists and holds a.txt, so only the file itself is missing.
                Assert.Throws<FileContentNotFoundException>(() => fileStorage.Get(Repo, folder + "/missing.txt"));
                Assert.Throws<FileContentNotFoundException>(() => fileStorage.Copy(Repo, folder + "/missing.txt", folder + "/to"));
                Assert.Throws<FileContentNotFoundException>(() => fileStorage.Rename(Repo, folder + "/missing.txt", "b.txt"));
            }
        }

        [Fact]
        public void ARepositoryWithoutAFolderGivesFileStorageConfigurationException()
        {
            using (FileStorage fileStorage = TestSupport.Open())
            {
                // Only the name repo is configured, and the message is expected to name the
                // unknown repository.
                FileStorageConfigurationException e = Assert.Throws<FileStorageConfigurationException>(() => fileStorage.Get("unknown", "a.txt"));
                Assert.Contains("unknown", e.Message);
            }
        }
    }
}
