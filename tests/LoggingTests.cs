/*
 * Tests for the rolling XML trace listener and for the storage exception types. The listener tests
 * trace into a folder and then inspect the file names and contents left on disk. The exception
 * tests check that building a DataStorageSystemException writes to the global Trace listeners, and
 * that OleCOMException composes its message from the wrapped COMException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.RS.Common.ClientServer.Helper;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions;
using Xunit;

namespace ClientServerHelperTests
{
    public class LoggingTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder from
        /// TestFiles.NewFolder.
        /// </summary>
        private readonly string mFolder = TestFiles.NewFolder();

        /// <summary>
        /// The 1 KB size cap lets a few dozen entries of about a hundred characters fill several
        /// files. maxFileCount is passed as a string because it goes into the listener's Attributes
        /// dictionary.
        /// </summary>
        private DataStorageMultipleXmlWritersTraceListener NewListener(string maxFileCount)
        {
            DataStorageMultipleXmlWritersTraceListener listener = new DataStorageMultipleXmlWritersTraceListener(Path.Combine(mFolder, "trace.svclog"));
            listener.Attributes["maxFileCount"] = maxFileCount;
            listener.Attributes["maxFileSizeInKB"] = "1";
            return listener;
        }

        private string[] LogFileNames()
        {
            // Sorting by length before name gives numeric order for names that share a prefix:
            // "trace.9.svclog" comes before "trace.10.svclog", which a plain text sort would
            // reverse. The tests rely on this to make Last() the newest file.
            return Directory.GetFiles(mFolder).Select(Path.GetFileName).OrderBy(name => name.Length).ThenBy(name => name).ToArray();
        }

        [Fact]
        public void WritesTraceOutputToNumberedSizeCappedFiles()
        {
            using (DataStorageMultipleXmlWritersTraceListener listener = NewListener("2"))
            {
                // Forty entries of more than 100 characters each come to well over 1 KB, so the
                // listener must roll over to new files several times.
                for (int i = 0; i < 40; i++)
                {
                    listener.TraceEvent(null, "test", TraceEventType.Information, i, "entry " + i + new string('x', 100));
                }
                // Flush runs before the using block disposes the listener, so the last entries are
                // on disk when the files are read.
                listener.Flush();
            }

            string[] names = LogFileNames();
            // With maxFileCount "2", the test expects only two or three files to be left after all
            // the rollovers.
            Assert.InRange(names.Length, 2, 3);
            Assert.All(names, name => Assert.Matches(@"^trace\.\d+\.svclog$", name));
            // The highest-numbered file must hold the final entry.
            Assert.Contains("entry 39", File.ReadAllText(Path.Combine(mFolder, names.Last())));
            Assert.DoesNotContain("trace.0.svclog", names);
        }

        [Fact]
        public void NumberingContinuesAfterTheFilesAlreadyThere()
        {
            // A file with the same naming pattern is already in the folder before the listener
            // starts.
            File.WriteAllText(Path.Combine(mFolder, "trace.5.svclog"), "old");

            using (DataStorageMultipleXmlWritersTraceListener listener = NewListener("4"))
            {
                listener.TraceEvent(null, "test", TraceEventType.Information, 0, "new entry");
                listener.Flush();
            }

            // The new output goes to the next number, trace.6, and the existing trace.5 file
            // stays, since the count of 4 is not reached.
            Assert.Equal(new[] { "trace.5.svclog", "trace.6.svclog" }, LogFileNames());
            Assert.Contains("new entry", File.ReadAllText(Path.Combine(mFolder, "trace.6.svclog")));
        }

        [Fact]
        public void AStorageErrorLogsItselfToTheTraceListeners()
        {
            StringWriter log = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            // Trace.Listeners is global, so the finally block removes the listener even if the
            // constructor throws and keeps other tests' output out of this StringWriter.
            Trace.Listeners.Add(listener);
            try
            {
                // Only the constructor runs; nothing is thrown. The test expects the message to be
                // logged as given, with "{0}" not filled in.
                new DataStorageSystemException("disk {0} is gone");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("disk {0} is gone", log.ToString());
        }

        [Fact]
        public void AnOleErrorNamesItselfAndKeepsTheWrappedErrorCode()
        {
            COMException comException = new COMException("Access denied", -2147024891);

            // Both constructors take the name "Foo". The three-argument form also takes a leading
            // message.
            OleCOMException named = new OleCOMException("Foo", comException);
            OleCOMException withMessage = new OleCOMException("Foo", "Opening", comException);

            // ErrorCode is taken from the wrapped COMException's error code.
            Assert.Equal(-2147024891, named.ErrorCode);
            // The expected format is "<inner message> ; Name : <name>; Error Code : <code>". The
            // three-argument form puts "<message> : " in front.
            Assert.Equal("Access denied ; Name : Foo; Error Code : -2147024891", named.Message);
            Assert.Equal("Opening : Access denied ; Name : Foo; Error Code : -2147024891", withMessage.Message);
        }
    }
}
