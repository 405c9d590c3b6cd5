using System;
using System.Runtime.Serialization;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions
{
    /// <summary>
    /// Raised when a model's stored files, such as its identification file, cannot be read as
    /// expected; a DataStorageException so callers can handle it with other storage errors.
    /// </summary>
    public class DataStorageModelCorruptedException : DataStorageException
    {
        public DataStorageModelCorruptedException()
            : base()
        {
        }

        public DataStorageModelCorruptedException(string message)
            : base(message)
        {
        }

        public DataStorageModelCorruptedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Required for deserialization when the exception crosses a serialization boundary.
        /// </summary>
        protected DataStorageModelCorruptedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
