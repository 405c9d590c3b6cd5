using System;
using System.Runtime.Serialization;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions
{
    /// <summary>
    ///If a permission/config/details file is missing the appropriate role environment variable is probably missing as well.
    /// </summary>
    public class MissingRoleEnvironmentVariableException : DataStorageException
    {
        /// <summary>
        /// Carries the failure that led to the missing role variable being suspected.
        /// </summary>
        public MissingRoleEnvironmentVariableException(string errMsg, Exception innerException) : base(errMsg, innerException) { }
        public MissingRoleEnvironmentVariableException(string errMsg) : this(errMsg, null) { }
        public MissingRoleEnvironmentVariableException() { }
        protected MissingRoleEnvironmentVariableException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

}
