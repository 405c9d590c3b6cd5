using System;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// A GUID as the data contracts carry it.
    /// </summary>
    public class GUIDValue
    {
        public GUIDValue(Guid guid)
        {
            GUID = guid;
        }

        public Guid GUID { get; private set; }
    }
}
