namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// A user's name. An empty or null name names no one.
    /// </summary>
    public class UserName
    {
        private string mName;

        public UserName(string name)
        {
            mName = name;
        }

        public string asString()
        {
            return mName;
        }

        public bool isNoOne()
        {
            return string.IsNullOrEmpty(mName);
        }

        public static implicit operator string(UserName userName)
        {
            return userName.mName;
        }
    }
}
