namespace Autodesk.Revit.RS.Common.ClientServer.Helper
{
   /// <summary>
   /// Kinds of upload tracker records: a pending file, or the failure an upload ended with.
   /// </summary>
   public enum RecordTypes
   {
      File,
      DataLockAbortedException,
      PermissionLockAbortedException,
      CommonException
   }
}
