/*
 * A DataStorageException subtype that adds nothing: its constructors forward to the base, so
 * handlers catching DataStorageException also catch it.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions
{
    public class AsynchronousFileUploadException : DataStorageException
    {
        public AsynchronousFileUploadException()
            : base()
        {
        }

        public AsynchronousFileUploadException(string errMsg)
            : base(errMsg)
        {
        }

        public AsynchronousFileUploadException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that lets the runtime rebuild the exception from
        /// SerializationInfo.
        /// </summary>
        protected AsynchronousFileUploadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
