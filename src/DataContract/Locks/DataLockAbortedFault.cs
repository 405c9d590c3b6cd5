namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks
{
    /// <summary>
    /// Fault detail of a FaultException raised when a data lock was aborted.
    /// </summary>
    public class DataLockAbortedFault
    {
    }
}
