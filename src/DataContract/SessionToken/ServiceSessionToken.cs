namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken
{
    /// <summary>
    /// A user's session with the service. Its content string is the plainest one: the user name
    /// itself, so a token of "jdoe" has the content string "jdoe" and an empty one names no user.
    /// </summary>
    public class ServiceSessionToken
    {
        public string UserName { get; set; }

        /// <summary>
        /// The user name that a content string holds; null or empty when it holds none.
        /// </summary>
        public static string UserNameFromContentString(string contentString)
        {
            return contentString;
        }
    }
}
