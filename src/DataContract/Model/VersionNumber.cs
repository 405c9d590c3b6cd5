namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// A major.minor version. Version orders one version against another: the major first, then
    /// the minor.
    /// </summary>
    public class VersionNumber
    {
        public VersionNumber(int major)
        {
            Major = major;
            Minor = 0;
        }

        public int Major { get; private set; }

        public int Minor { get; private set; }

        public long Version
        {
            get { return ((long)Major << 32) + Minor; }
        }

        public bool isValid()
        {
            return Major >= 0 && Minor >= 0;
        }
    }
}
