using System;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks
{
    /// <summary>
    /// Model lock options, each its own bit, so that options combine with |.
    /// </summary>
    public class ModelLockOption
    {
        public const Int32 mloNone = 0;
        public const Int32 mloRead = 1;
        public const Int32 mloWrite = 2;
        public const Int32 mloNonExclusive = 4;
    }
}
