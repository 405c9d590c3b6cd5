namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// Names a model data stream. DataName is the stream type without its "mdst" prefix, in lower
    /// case, and begins the name of each of that stream's files ("globaldata.3.dat").
    /// </summary>
    public class ModelDataStreamIdentifier
    {
        public ModelDataStreamIdentifier(ModelDataStreamType streamType)
        {
            DataName = streamType.ToString().Substring("mdst".Length).ToLowerInvariant();
        }

        public string DataName { get; private set; }
    }
}
