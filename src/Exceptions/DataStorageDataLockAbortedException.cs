/*
 * A DataStorageException subtype with no members of its own. Each constructor hands its message
 * and inner exception straight to the base, so catching DataStorageException also catches it.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions
{
    public class DataStorageDataLockAbortedException : DataStorageException
    {
        public DataStorageDataLockAbortedException()
            : base()
        {
        }

        public DataStorageDataLockAbortedException(string message)
            : base(message)
        {
        }

        public DataStorageDataLockAbortedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DataStorageDataLockAbortedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
