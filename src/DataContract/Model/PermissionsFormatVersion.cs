namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// Format of a model's permissions, stored by name in the identification file.
    /// </summary>
    public enum PermissionsFormatVersion
    {
        PermissionsFormatVersionFor2011
    }
}
