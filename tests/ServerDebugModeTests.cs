/*
 * Checks how ServerDebugMode answers its switches, first with no ServerDebug.ini present and then
 * with one written beside the assembly that defines ServerDebugMode. The second test deletes that
 * file in a finally block. The first test's defaults depend on that file being absent.
 */
using System;
using System.IO;
using Autodesk.Revit.RS.Common.ClientServer.Helper;
using Xunit;

namespace ClientServerHelperTests
{
    public class ServerDebugModeTests
    {
        [Fact]
        public void TheSwitchesHaveTheirDefaultsWithoutADebugFile()
        {
            // Each expected value here is the answer returned when ServerDebug.ini is absent.
            Assert.True(ServerDebugMode.IsTransactionalSafetyEnabled());
            Assert.True(ServerDebugMode.IsAllowReadWhileWrite());
            Assert.True(ServerDebugMode.IsHighCompatibilityModelLockEnabled());
            Assert.True(ServerDebugMode.IsUploadAsyncToCentralEnabled());
            Assert.False(ServerDebugMode.IsUploadAsyncToCentralEnabledOnClient());
            Assert.True(ServerDebugMode.IsPurgeOldDataVersionsEnabled());
            Assert.False(ServerDebugMode.IsKeepLocalServerCacheOnCoHostedServersEnabled());
            Assert.True(ServerDebugMode.IsUploadDataInChunksEnabled());
            Assert.True(ServerDebugMode.IsEliminateElementStreamWithZeroElementEnabled());
        }

        [Fact]
        public void IsEnabledReadsTheDebugFileBesideTheLibrary()
        {
            // CodeBase is a URI, so it is turned into a local path before the directory is taken.
            // This is where the file is looked for.
            string debugFilePath = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ServerDebugMode).Assembly.CodeBase).LocalPath), "ServerDebug.ini");
            File.WriteAllLines(debugFilePath, new[] { "TestOn=2", "testoff=1", "TestOff=0", "TestBroken", "TestLater=1" });
            try
            {
                Assert.True(ServerDebugMode.IsEnabled("TestOn", false));
                // The expected false comes from the TestOff=0 line, even though a lowercase
                // testoff=1 line comes before it.
                Assert.False(ServerDebugMode.IsEnabled("TestOff", true));
                Assert.True(ServerDebugMode.IsEnabled("TestMissing", true));
                Assert.False(ServerDebugMode.IsEnabled("TestBroken", false));
                Assert.True(ServerDebugMode.IsEnabled("TestLater", true));

                // TestOn now comes out false where it was true a moment ago, so the rewritten file
                // is used. The leading line with an empty key keeps the later TestOn=1 from
                // counting.
                File.WriteAllLines(debugFilePath, new[] { "=1", "TestOn=1" });
                Assert.False(ServerDebugMode.IsEnabled("TestOn", false));
            }
            finally
            {
                File.Delete(debugFilePath);
            }
            // Once the file is gone, the supplied default is returned again.
            Assert.False(ServerDebugMode.IsEnabled("TestOn", false));
        }
    }
}
