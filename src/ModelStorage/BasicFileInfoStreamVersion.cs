namespace Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage
{
    /// <summary>
    /// Versions of the basic file information stream, ascending: each added the field it names.
    /// </summary>
    public enum BasicFileInfoStreamVersion
    {
        BFISV_LastPathSave,
        BFISV_OpenWorksetDefault,
        BFISV_RevitLT,
        BFISV_SaveCentralModelId,
        BFISV_LocaleWhenSaved
    }
}
