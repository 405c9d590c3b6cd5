using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;


namespace Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage
{
    /// <summary>
    /// Container for the basic file information.
    /// </summary>
    public class BasicFileInfo
    {
        /// <summary>
        /// The version of the basic file information, not the file version.
        /// </summary>
        public BasicFileInfoStreamVersion Version { get; set; }

        /// <summary>
        /// Whether or not the model is workshared.  Default is true since we application is concerned with working in workshared models.
        /// </summary>
        public Boolean IsWorkshared { get; set; }

        /// <summary>
        /// The workshared state.  Defaults to WS_Central, which we are primarily concerned with locking.
        /// </summary>
        public Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage.WorksharingState WorksharingState { get; set; }

        /// <summary>
        /// The user name of the user that saved the file.
        /// </summary>
        public String Username { get; set; }

        /// <summary>
        /// The central model path.  This should be the same for all users model path for the same model.
        /// </summary>
        public String CentralPath { get; set; }

        /// <summary>
        /// The build version (changelist) of the Revit that last saved the model.
        /// </summary>
        public String BuildVersion { get; set; }

        /// <summary>
        /// The directory path of the last saved local or central model, from an invocation of SaveAs or Save. 
        /// This is an empty string if the model was never saved after it was opened or created.
        /// </summary>
        public String SavedPath { get; set; }

        /// <summary>
        /// For workshared model only, this keeps the default user workset open configuration when save the model.
        /// value mapping:
        ///   0  All Worksets
        ///   1  Visible On Last Save 
        ///   2  Visible Plus List 
        ///   3  Last Viewed 
        /// </summary>
        public int OpenWorksetDefault { get; set; }

        /// <summary>
        /// Will be TRUE if the model is a Revit MEP Lite model.
        /// </summary>
        public Boolean IsLT { get; set; }

        /// <summary>
        /// The central model Identity when last saved with this version of RSFramework (5)
        /// </summary>
        public ModelIdentity CentralIdentity { get; set; }
        /// <summary>
        /// the LocaleWhenSaved string when started to be saved. this is a string like "enu"
        /// </summary>
        public String LocaleWhenSaved { get; set; }

        /// <summary>
        /// Version starts at BFISV_LocaleWhenSaved, the highest version tested in ToString, so a
        /// default instance prints every optional line. OpenWorksetDefault 3 is "Last Viewed" in
        /// the mapping above.
        /// </summary>
        public BasicFileInfo()
        {
            Version = BasicFileInfoStreamVersion.BFISV_LocaleWhenSaved;
            IsWorkshared = true;
            WorksharingState = Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage.WorksharingState.WS_Central;
            Username = String.Empty;
            CentralPath = String.Empty;
            BuildVersion = String.Empty;
            SavedPath = String.Empty;
            OpenWorksetDefault = 3;
            IsLT = false;
            CentralIdentity = ModelIdentity.InvalidModelIdentity;
            LocaleWhenSaved = "???";
        }

        /// <summary>
        /// Each optional line appears only once Version reaches the stream version that added its
        /// field, which relies on BasicFileInfoStreamVersion values growing with each addition. The
        /// workshared state is printed only when IsWorkshared is true; unlisted states print
        /// "Unknown".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Worksharing: ");
            if (!IsWorkshared)
            {
                sb.Append("Not enabled");
            }
            else
            {
                if (WorksharingState == Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage.WorksharingState.WS_Local)
                {
                    sb.Append("Local");
                }
                else if (WorksharingState == Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage.WorksharingState.WS_Central)
                {
                    sb.Append("Central");
                }
                else if (WorksharingState == Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage.WorksharingState.WS_InProgress)
                {
                    sb.Append("In progress");
                }
                else if (WorksharingState == Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage.WorksharingState.WS_CreatedLocal)
                {
                    sb.Append("Created Local");
                }
                else
                {
                    sb.Append("Unknown");
                }
            }
            // Ends the worksharing line; Username and later values follow on their own lines.
            sb.AppendLine();

            sb.Append("Username: ");
            sb.AppendLine(Username);

            sb.Append("Central Model Path: ");
            sb.AppendLine(CentralPath);

            sb.Append("Revit Build: ");
            sb.AppendLine(BuildVersion);

            if (Version >= BasicFileInfoStreamVersion.BFISV_LastPathSave)
            {
                // An empty SavedPath, meaning the model was never saved, prints the label with
                // nothing after it.
                sb.AppendLine(String.Format("Last Save Path: {0}", SavedPath));
            }

            if (Version >= BasicFileInfoStreamVersion.BFISV_OpenWorksetDefault)
            {
                sb.AppendLine(String.Format("Open Workset Default: {0}", OpenWorksetDefault));
            }

            if (Version >= BasicFileInfoStreamVersion.BFISV_RevitLT)
            {
                sb.AppendLine(String.Format("Revit LT File: {0}", IsLT));
            }
            if (Version >= BasicFileInfoStreamVersion.BFISV_SaveCentralModelId)
            {
                // Reads CentralIdentity.IdentityGUID.GUID, so CentralIdentity must not be null
                // once Version reaches BFISV_SaveCentralModelId.
                sb.AppendLine(String.Format("Central Model Identity: {0}", CentralIdentity.IdentityGUID.GUID.ToString()));
            }
            if (Version >= BasicFileInfoStreamVersion.BFISV_LocaleWhenSaved)
            {
                sb.AppendLine(String.Format("Locale When Saved: {0}", LocaleWhenSaved));
            }
            
            return sb.ToString();
        }
    }
}
