using System;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// Identity of a model's permissions.
    /// </summary>
    public class PermissionsIdentity
    {
        public PermissionsIdentity(GUIDValue identityGUID)
        {
            IdentityGUID = identityGUID;
        }

        public GUIDValue IdentityGUID { get; private set; }

        /// <summary>
        /// A new GUID on each call.
        /// </summary>
        public static PermissionsIdentity NewPermissionsIdentity
        {
            get { return new PermissionsIdentity(new GUIDValue(Guid.NewGuid())); }
        }

        /// <summary>
        /// Empty (0.0) identification files hold no permissions identity, so those models share the
        /// empty GUID.
        /// </summary>
        public static PermissionsIdentity PermissionsIdentityFor2011
        {
            get { return new PermissionsIdentity(new GUIDValue(Guid.Empty)); }
        }
    }
}
