/*
 * Exercises SharedUtils path, file, folder, host-name, mutex and storage helpers against real
 * files. xUnit makes a new instance for each test, so every test gets its own temporary folder
 * from TestFiles.NewFolder. Most tests build a small source tree in that folder and then check
 * both the return values and what is left on disk.
 */
using System;
using System.IO;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Xunit;

namespace ClientServerHelperTests
{
    public class SharedUtilsTests
    {
        private readonly string mFolder = TestFiles.NewFolder();

        /// <summary>
        /// The folder name is fixed, so this can run only once per test instance. Creating the
        /// nested sub folder also creates source itself.
        /// </summary>
        private string NewSourceFolder()
        {
            string source = Path.Combine(mFolder, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
            return source;
        }

        [Fact]
        public void ComparesPathsBySegment()
        {
            // Trailing separators, letter case and slash style are all ignored when matching. The
            // remainder comes back joined with the platform separator.
            Assert.Equal(Path.Combine("Model", "Data"), SharedUtils.getRelativePath(@"D:\Root\", "d:/root/Model/Data"));
            Assert.Equal(string.Empty, SharedUtils.getRelativePath(@"D:\Root", @"D:\Root\"));
            // A path outside the base gives null, not a path that climbs out with "..".
            Assert.Null(SharedUtils.getRelativePath(@"D:\Root\Model", @"D:\Root\Other\Data"));
            Assert.True(SharedUtils.IsChildOf(@"D:\Root\Model\", @"D:\Root\Model\Data"));
            // Only a direct child counts. A grandchild gives false.
            Assert.False(SharedUtils.IsChildOf(@"D:\Root\Model", @"D:\Root\Model\Data\x"));
            // With an empty parent, a single-segment name counts as a child.
            Assert.True(SharedUtils.IsChildOf(string.Empty, "Data"));
            // Both slash kinds are treated as separators when taking the model name.
            Assert.Equal("Model.rvt", SharedUtils.GetModelNameFromModelPath("Project/Sub\\Model.rvt"));
        }

        [Fact]
        public void CopiesAFolderWithItsSubfolders()
        {
            string destination = Path.Combine(mFolder, "destination");
            SharedUtils.copyFolder(NewSourceFolder(), destination, false);

            Assert.Equal("b", File.ReadAllText(Path.Combine(destination, "sub", "b.txt")));
            Assert.ThrowsAny<IOException>(() => SharedUtils.copyFolder(Path.Combine(mFolder, "source"), destination, false));
            Assert.Equal("a", File.ReadAllText(Path.Combine(destination, "a.txt")));
        }

        [Fact]
        public void MovesAFolderAtomically()
        {
            string source = NewSourceFolder();
            string destination = Path.Combine(mFolder, "destination");
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(destination, "old.txt"), "old");

            // The destination already exists with other content. After the call it holds only the
            // source's files, and the source folder is gone.
            SharedUtils.atomicMoveOrCopyFolder(source, destination, true, true, null);

            Assert.False(Directory.Exists(source));
            Assert.Equal("a", File.ReadAllText(Path.Combine(destination, "a.txt")));
            Assert.False(File.Exists(Path.Combine(destination, "old.txt")));
        }

        [Fact]
        public void AFailedMoveRestoresTheSourceAndTheDestination()
        {
            string source = NewSourceFolder();
            string destination = Path.Combine(mFolder, "destination");
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(destination, "old.txt"), "old");

            // The delegate passed last is run during the operation. When it throws, the exception
            // reaches the caller unchanged, and both folders are put back as they were.
            Assert.Throws<InvalidOperationException>(() =>
                SharedUtils.atomicMoveOrCopyFolder(source, destination, true, true, () => { throw new InvalidOperationException(); }));

            Assert.Equal("old", File.ReadAllText(Path.Combine(destination, "old.txt")));
            Assert.False(File.Exists(Path.Combine(destination, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(source, "sub", "b.txt")));
        }

        [Fact]
        public void OpensHashesAndDeletesFiles()
        {
            string filePath = Path.Combine(mFolder, "abc.txt");
            // With the flag true, a missing file gives FileNotFoundException instead of being
            // created.
            Assert.Throws<FileNotFoundException>(() => SharedUtils.openFileWithRetry(filePath, true));
            using (FileStream created = SharedUtils.openOrCreateFileWithRetry(filePath, false))
            {
                created.Write(new byte[] { (byte)'a', (byte)'b', (byte)'c' }, 0, 3);
            }

            // The expected value is the uppercase hex MD5 of the three bytes written above.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", SharedUtils.calculateMD5ChecksumForFile(filePath));
            // A missing file gives an empty string, not an exception.
            Assert.Equal(string.Empty, SharedUtils.calculateMD5ChecksumForFile(Path.Combine(mFolder, "missing.txt")));
            SharedUtils.deleteFileWithRetry(filePath, 2, 10);
            Assert.False(File.Exists(filePath));
            // Deleting a file that is already gone, with zero retries, must not throw.
            SharedUtils.deleteFileWithRetry(filePath, 0, 10);
        }

        [Fact]
        public void CreatesAndDumpsFolders()
        {
            string folder = Path.Combine(mFolder, "made", "deeper");
            // Both missing levels are created in one call.
            Assert.True(SharedUtils.createFolder(folder));
            File.WriteAllText(Path.Combine(folder, "x.txt"), "x");

            Assert.True(SharedUtils.dumpFolder(folder, true));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            Assert.True(SharedUtils.dumpFolder(folder, false));
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void ReadsServerNamesAndHosts()
        {
            // Surrounding spaces are accepted, an inner space is not, and an IPv6 literal counts
            // as well formed.
            Assert.True(SharedUtils.isWellFormedServerName(" server01 "));
            Assert.False(SharedUtils.isWellFormedServerName("bad name"));
            Assert.True(SharedUtils.isWellFormedServerName("fe80::1"));
            // The IPv6 host is wrapped in brackets so that its colons are not read as a port.
            Assert.Equal("net.tcp://[fe80::1]", SharedUtils.uriString("net.tcp://", "fe80::1"));
            Assert.False(SharedUtils.isPrimaryIPv6Address("127.0.0.1"));
            Assert.True(SharedUtils.areSameHost("Server01", "SERVER01"));
            // Host names compare without regard to case, and an empty name matches nothing.
            Assert.False(SharedUtils.areSameHost("Server01", string.Empty));
        }

        [Fact]
        public void OpensOneNamedMutexAcrossCalls()
        {
            string name = Guid.NewGuid().ToString();
            Mutex created = SharedUtils.getMutexWithGivenName(name);
            // The second call must return a handle to the same named mutex as the first.
            Mutex opened = SharedUtils.getMutexWithGivenName(name);

            // Starts true so the test cannot pass if the thread never sets it.
            bool takenElsewhere = true;
            // The probe runs on another thread because a mutex already owned by a thread can be
            // taken again by that same thread.
            Thread other = new Thread(() => takenElsewhere = opened.WaitOne(0));

            Assert.True(created.WaitOne(0));
            other.Start();
            other.Join();
            // The release comes after Join, so the other thread's attempt always meets a held
            // mutex.
            created.ReleaseMutex();
            Assert.False(takenElsewhere);
        }

        [Fact]
        public void FindsTheStorageAndCacheOfAModel()
        {
            string modelStoragePath;
            Assert.Equal("Archive", SharedUtils.GetStorageNameUsingModelName("ARCHIVED.rvt"));
            Assert.Equal(string.Empty, SharedUtils.GetStorageNameUsingModelName("Other.rvt"));
            // The model from TestFiles is made in the configured storage with an identification
            // file and a data folder, so it counts as cached.
            Assert.True(SharedUtils.CachedModelExists(TestFiles.NewModelInStorage(new Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage.BasicFileInfo()), out modelStoragePath));
            Assert.False(SharedUtils.CachedModelExists("Project\\Missing.rvt", out modelStoragePath));
        }
    }
}
