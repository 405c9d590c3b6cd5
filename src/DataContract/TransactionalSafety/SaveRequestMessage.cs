using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.TransactionalSafety
{
    /// <summary>
    /// A request to save a model. A create-new-central save comes in two passes, and the first one
    /// says so.
    /// </summary>
    public class SaveRequestMessage : ModelSessionTokenRequestMessage
    {
        public bool FirstPassForCreateNewCentral { get; set; }
    }
}
