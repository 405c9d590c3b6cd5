using System;
using System.Runtime.Serialization;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions
{
    /// <summary>
    /// Raised when acquiring or holding a permission lock is aborted; a DataStorageException so callers
    /// can handle it with other storage errors.
    /// </summary>
    public class DataStoragePermissionLockAbortedException : DataStorageException
    {
        public DataStoragePermissionLockAbortedException()
            : base()
        {
        }

        public DataStoragePermissionLockAbortedException(string message)
            : base(message)
        {
        }

        public DataStoragePermissionLockAbortedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Required for deserialization when the exception crosses a serialization boundary.
        /// </summary>
        protected DataStoragePermissionLockAbortedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
