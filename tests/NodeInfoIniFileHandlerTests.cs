/*
 * Tests for NodeInfoIniFileHandler, which reads node names from RSN.ini in a given folder. Blank
 * lines and malformed names are skipped, names are trimmed, duplicates are dropped, and a missing
 * file gives an empty list.
 */
using System.IO;
using Autodesk.Revit.RS.Common.ClientServer.Helper;
using Xunit;

namespace ClientServerHelperTests
{
    public class NodeInfoIniFileHandlerTests
    {
        private readonly string mFolder = TestFiles.NewFolder();

        [Fact]
        public void ListsTheWellFormedNodesOnceInFileOrder()
        {
            // The lines cover blanks, surrounding spaces, an exact duplicate, a name containing a
            // space, a duplicate that differs only in case, and an IPv6 address.
            File.WriteAllLines(Path.Combine(mFolder, "RSN.ini"), new[] { "beta", "", "  alpha  ", "beta", "bad name", "Beta", "::1" });

            using (NodeInfoIniFileHandler handler = new NodeInfoIniFileHandler(mFolder))
            {
                // Surrounding spaces are trimmed. Duplicates are matched case-sensitively, so
                // "Beta" stays as a separate node. Order follows first appearance in the file.
                Assert.Equal(new object[] { "beta", "alpha", "Beta", "::1" }, handler.Nodes().ToArray());
            }
        }

        [Fact]
        public void AMissingFileGivesAnEmptyList()
        {
            using (NodeInfoIniFileHandler handler = new NodeInfoIniFileHandler(mFolder))
            {
                Assert.Empty(handler.Nodes());
            }
        }
    }
}
