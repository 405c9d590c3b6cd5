/*
 * A DataStorageException subtype whose constructors only forward to the base; handlers of the base
 * type also receive it.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions
{
    public class DataStorageSystemException : DataStorageException
    {
        public DataStorageSystemException(string errMsg, Exception innerException)
            :base(errMsg, innerException)
        {
        }

        /// <summary>
        /// Chains to the two-argument constructor with a null inner exception.
        /// </summary>
        public DataStorageSystemException(string errMsg)
            :this(errMsg, null)
        {
        }

        public DataStorageSystemException()
            :base()
        {
        }

        protected DataStorageSystemException(SerializationInfo info, StreamingContext context)
            :base(info, context)
        {
        }
    }
}
