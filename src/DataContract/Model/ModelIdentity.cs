using System;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// Identity of a central model. The empty GUID names no model.
    /// </summary>
    public class ModelIdentity
    {
        public ModelIdentity(GUIDValue identityGUID)
        {
            IdentityGUID = identityGUID;
        }

        public GUIDValue IdentityGUID { get; private set; }

        public bool isValid()
        {
            return IdentityGUID.GUID != Guid.Empty;
        }

        public static ModelIdentity InvalidModelIdentity
        {
            get { return new ModelIdentity(new GUIDValue(Guid.Empty)); }
        }

        /// <summary>
        /// A new GUID on each call.
        /// </summary>
        public static ModelIdentity NewModelIdentity
        {
            get { return new ModelIdentity(new GUIDValue(Guid.NewGuid())); }
        }

        /// <summary>
        /// Identification files before 2.0 hold no model identity, so those models share the empty
        /// GUID.
        /// </summary>
        public static ModelIdentity IdentityForModelsPre2013
        {
            get { return InvalidModelIdentity; }
        }
    }
}
