/*
 * Checks that ZipUtils.DecompressEntry returns a readable stream for an archive entry chosen by
 * its zero-based position.
 */
using System.IO;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Xunit;

namespace ClientServerHelperTests
{
    public class ZipUtilsTests
    {
        [Fact]
        public void ReadsOneEntryByIndexAndNothingPastTheLast()
        {
            string archivePath = Path.Combine(TestFiles.NewFolder(), "two.dat");
            TestFiles.WriteArchive(archivePath, "first", "second");

            using (StreamReader reader = new StreamReader(ZipUtils.DecompressEntry(archivePath, 1)))
            {
                Assert.Equal("second", reader.ReadToEnd());
            }
            // An index past the last entry gives null rather than throwing.
            Assert.Null(ZipUtils.DecompressEntry(archivePath, 2));
        }
    }
}
