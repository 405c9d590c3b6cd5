/*
 * Base class for the helper's storage exceptions. The constructors that take a message log the new
 * exception through LogUtils while it is being built. The parameterless and serialization
 * constructors do not log.
 */
using System;
using System.Runtime.Serialization;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions
{
    public abstract class DataStorageException : Exception
    {
      public DataStorageException(string errMsg) : this(errMsg, null)
      {
      }

      public DataStorageException(string errMsg, Exception innerException)
         : base(errMsg, innerException)
      {
         LogUtils.LogMessage(this);
      }

      public DataStorageException()
      {
      }

      protected DataStorageException(SerializationInfo info, StreamingContext context)
         : base(info, context)
       {
       }
    }
}
