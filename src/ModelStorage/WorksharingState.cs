namespace Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage
{
    /// <summary>
    /// The worksharing state a model file was saved in.
    /// </summary>
    public enum WorksharingState
    {
        WS_Local,
        WS_Central,
        WS_InProgress,
        WS_CreatedLocal
    }
}
