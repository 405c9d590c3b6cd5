namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// Format of a model's data folder, stored by name in the identification file.
    /// </summary>
    public enum DataFormatVersion
    {
        DataFormatVersionFor2011,
        PreWIP,
        dfvUseProjectLocation,
        DAT_148,
        dfvDifferentialSynchronization
    }
}
