/*
 * Exercises the upload tracker's file-backed records: adding and removing pending file names,
 * logging failures, and reporting which uploads are still in progress. It also covers deleting the
 * tracker file and turning each record into one line that reads back to the same type and name.
 * The tests also show how service faults map to storage exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.Helper;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions;
using Xunit;

namespace ClientServerHelperTests
{
    public class AsyncUploadTrackerTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own new folder. The
        /// tracker file's whole name is the tracker's suffix constant.
        /// </summary>
        private readonly string mTrackerFilePath = Path.Combine(TestFiles.NewFolder(), AsyncUploadTracker.sTrackerFileNameSuffix);

        [Fact]
        public void TracksPendingUploadsAndTheirFailures()
        {
            using (AsyncUploadTracker tracker = new AsyncUploadTracker(mTrackerFilePath))
            {
                tracker.AddFileInfo("a.dat");
                tracker.AddFileInfo("b.dat");
                tracker.RemoveFileInfo("a.dat");
                // The failure is logged for a name that was never added, and it still does not
                // appear among the uploads in progress checked below.
                tracker.LogException("c.dat", new FaultException<DataLockAbortedFault>(new DataLockAbortedFault()));

                string inProgressFiles;
                Assert.True(tracker.IsAnyUploadInProgress(out inProgressFiles));
                // Each in-progress name is followed by a comma, so the one pending file gives
                // "b.dat," with a trailing comma.
                Assert.Equal("b.dat,", inProgressFiles);
                Assert.False(tracker.IsUploadInProgress("a.dat"));
                Assert.True(tracker.IsUploadInProgress("b.dat"));
                // The test takes the last record to be the failure, since it was written last.
                AsyncUploadTrackerRecord failure = tracker.GetAllAsyncUploadStatusRecords().Last();
                Assert.Equal(RecordTypes.DataLockAbortedException, failure.RecordType);
                // A DataLockAbortedFault fault is kept as a DataStorageDataLockAbortedException.
                Assert.IsType<DataStorageDataLockAbortedException>(failure.Exception);

                tracker.Delete();
                Assert.False(File.Exists(mTrackerFilePath));
                // After Delete the record list comes back null, not empty.
                Assert.Null(tracker.GetAllAsyncUploadStatusRecords());
            }
        }

        [Fact]
        public void RemovingANameWithNoRecordLeavesTheFileAsItWas()
        {
            AsyncUploadTracker tracker = new AsyncUploadTracker(mTrackerFilePath);
            tracker.AddFileInfo("a.dat");
            // Comparing the file's raw bytes shows that removing an unknown name leaves the file
            // exactly as it was, not merely its records.
            byte[] before = File.ReadAllBytes(mTrackerFilePath);

            tracker.RemoveFileInfo("other.dat");

            Assert.Equal(before, File.ReadAllBytes(mTrackerFilePath));
        }

        [Fact]
        public void AnExceptionRecordIsNotAnUploadInProgress()
        {
            AsyncUploadTracker tracker = new AsyncUploadTracker(mTrackerFilePath);
            tracker.AddFileInfo("a.dat");
            tracker.RemoveFileInfo("a.dat");
            // After its file record is removed, a.dat has only an exception record, which does not
            // count as an upload in progress.
            tracker.LogException("a.dat", new IOException("lost"));

            string inProgressFiles;
            Assert.False(tracker.IsUploadInProgress("a.dat"));
            Assert.False(tracker.IsAnyUploadInProgress(out inProgressFiles));
            // With nothing pending, the out value is an empty string rather than null.
            Assert.Equal(string.Empty, inProgressFiles);
        }

        [Theory]
        [InlineData(RecordTypes.File)]
        [InlineData(RecordTypes.DataLockAbortedException)]
        [InlineData(RecordTypes.PermissionLockAbortedException)]
        [InlineData(RecordTypes.CommonException)]
        public void ARecordRoundTripsThroughItsLine(RecordTypes recordType)
        {
            // Only the record type and the file name are compared after the round trip.
            string line = AsyncUploadTrackerRecord.serializeRecord(new AsyncUploadTrackerRecord(recordType, "m.dat"));
            AsyncUploadTrackerRecord record = AsyncUploadTrackerRecord.deserializeRecord(line);

            Assert.Equal(recordType, record.RecordType);
            Assert.Equal("m.dat", record.FileName);
        }

        [Fact]
        public void FaultsBecomeTheirStorageExceptions()
        {
            Exception permissionFault = new FaultException<PermissionLockAbortedFault>(new PermissionLockAbortedFault());
            AsyncUploadTrackerRecord permissionRecord = new AsyncUploadTrackerRecord(permissionFault, "p.dat");
            AsyncUploadTrackerRecord commonRecord = new AsyncUploadTrackerRecord(new FaultException("other"), "c.dat");

            Assert.Equal(RecordTypes.PermissionLockAbortedException, permissionRecord.RecordType);
            // The storage exception wraps the original fault as its inner exception, the very same
            // object.
            Assert.Same(permissionFault, permissionRecord.Exception.InnerException);
            Assert.Equal(RecordTypes.CommonException, commonRecord.RecordType);
            // A fault with no lock-abort detail falls to CommonException and becomes an
            // AsynchronousFileUploadException.
            Assert.IsType<AsynchronousFileUploadException>(commonRecord.Exception);
        }
    }
}
