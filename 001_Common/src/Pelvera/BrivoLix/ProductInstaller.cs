using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Pelvera.BrivoLix
{
    /// <summary>
    /// Inherits from Installer.  This is the installer class for the product.
    /// It records the install locations supplied by Setup and grants modify access
    /// on the program data folder once the installation is committed.
    /// </summary>
    [RunInstaller(true)]
    public class ProductInstaller : Installer
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Constructor for the Installer. 
        /// </summary>
        public ProductInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Stores the target and application data paths that were provided by Setup
        /// in the savedState collection.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            try
            {
                // Setup passes these as custom action parameters; a missing key yields null rather
                // than an exception, so null paths can be recorded.
                string installPath = Context.Parameters["target"];
                string appData = Context.Parameters["appdata"];

                // IDictionary.Add throws if the key already exists, which surfaces as an
                // InstallException with only the message kept.
                stateSaver.Add("ProgramFiles", installPath);
                stateSaver.Add("ProgramData", appData);

            }
            catch (Exception e)
            {
                // Wrapping in InstallException lets the installer framework roll back; the
                // original stack trace is not carried over.
                throw new InstallException(e.Message);
            }
            finally
            {
                // don't forget this call to the base or nothing will happen
                base.Install(stateSaver);
            }
        }

        /// <summary>
        /// This method is called after the Install method of each installer in the collection has been executed.
        /// It grants everyone modify access on the program data folder recorded during the install.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            try
            {
                // Fallback used when Install recorded nothing, such as a savedState from an
                // earlier install.
                string programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvera\Brivolix365\2x");

                if (savedState.Contains("ProgramData"))
                {
                    // The recorded value replaces the fallback even when it is null, in which case
                    // Directory.Exists returns false and no access is granted.
                    programData = (string)savedState["ProgramData"];
                }

                // A missing folder is skipped without error, so Commit succeeds without changing
                // permissions.
                if (Directory.Exists(programData))
                {
                    AddDirectorySecurity(programData);
                }
            }
            catch (Exception e)
            {
                throw new InstallException(e.Message);
            }
            finally
            {
                // don't forget this call to the base or nothing will happen
                base.Commit(savedState);
            }
        }

        /// <summary>
        /// The Rollback method restores a system to its pre-installation state, 
        /// if the installation fails or is canceled.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        /// <summary>
        /// Uninstall removes an existing installed version.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Adds an allow rule for the Everyone group giving modify rights on the folder's contents.
        /// </summary>
        public void AddDirectorySecurity(string folderPath)
        {
            DirectoryInfo dInfo = new DirectoryInfo(folderPath);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            // With InheritOnly the rule applies to child files and subfolders only, not to the
            // folder itself.
            dSecurity.AddAccessRule(new FileSystemAccessRule(
                                                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                    FileSystemRights.Modify,
                                                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                                    PropagationFlags.InheritOnly,
                                                    AccessControlType.Allow));
            // Writes the updated access list back; without this call the added rule has no effect.
            dInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// Dispose the components.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

        }
    }

}
