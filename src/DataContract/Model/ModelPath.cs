namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// A model on a central server: the server's name and the model's path relative to its root.
    /// </summary>
    public class ModelPath
    {
        public string CentralServer { get; set; }

        public string RelativePath { get; set; }
    }
}
