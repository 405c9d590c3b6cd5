namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// The streams of a model's data. The non-element streams stand consecutive from
    /// mdstGlobalData, in the order the data formats added them.
    /// </summary>
    public enum ModelDataStreamType
    {
        mdstElementStream,
        mdstGlobalData,
        mdstBasicFileInfo,
        mdstTransmissionData,
        mdstProjectInformation
    }
}
