namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks
{
    /// <summary>
    /// Fault detail of a FaultException raised when a permission lock was aborted.
    /// </summary>
    public class PermissionLockAbortedFault
    {
    }
}
