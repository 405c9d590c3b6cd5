namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken
{
    /// <summary>
    /// A request on a model, made within a user's session.
    /// </summary>
    public class ModelSessionTokenRequestMessage
    {
        public ServiceSessionToken SessionToken { get; set; }
    }
}
