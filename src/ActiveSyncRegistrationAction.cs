/*
 * Copies files staged in a per-user temp folder into a Flashlight folder under the ActiveSync
 * install directory during setup, then starts the registered application manager with the path of
 * Flashlight.ini. After install the staged files are deleted, and before uninstall the app folder
 * is emptied and removed. The constructor wires all three handlers, which share the temp path and
 * the directory lookup.
 */
using System;
using System.IO;
using System.Configuration.Install;
using System.ComponentModel;
using Microsoft.Win32;

namespace FlashlightCA
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ActiveSyncRegistrationAction : Installer
    {
        // Constant strings for use
        private const string CEAPPMGR_PATH =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\CEAPPMGR.EXE";
        private const string ACTIVESYNC_INSTALL_PATH =
            @"SOFTWARE\Microsoft\Windows CE Services";
        private const string INSTALLED_DIR = "InstalledDir";
        private const string CEAPPMGR_EXE_FILE = "CEAPPMGR.EXE";
        private const string CEAPPMGR_INI_FILE = "Flashlight.ini";
        
        /// <summary>
        /// The leading backslash is needed because this is joined by plain concatenation:
        /// InstalledDir "C:\AS" gives "C:\AS\Flashlight".
        /// </summary>
        private const string APP_SUBDIR = @"\Flashlight";

        private IContainer components;

        /// <summary>
        /// The files must be staged here before BeforeInstall runs, or Directory.GetFiles throws.
        /// </summary>
        string TEMP_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                        @"TEMP\Flashlight\");
        
        public ActiveSyncRegistrationAction()
        {
            InitializeComponent();
            
            this.BeforeInstall += new InstallEventHandler(this.CustomInstaller_BeforeInstall);
            this.AfterInstall += new InstallEventHandler(this.CustomInstaller_AfterInstall);
            this.BeforeUninstall += new InstallEventHandler(this.CustomInstaller_BeforeUninstall);
        }
        
        /// <summary>
        /// Appends APP_SUBDIR to the InstalledDir value. If that value is absent, dir is null,
        /// which concatenates as empty and yields "\Flashlight".
        /// </summary>
        private string GetAppInstallDirectory()
        {
            // Get ActiveSync install directory first.
            RegistryKey activeSyncKey = Registry.LocalMachine.OpenSubKey(ACTIVESYNC_INSTALL_PATH);
            if (activeSyncKey == null)
                throw new Exception("ActiveSync is not installed.");

            string dir = (string)activeSyncKey.GetValue(INSTALLED_DIR);
            // Build app directory.
            string appDir = dir + APP_SUBDIR;

            activeSyncKey.Close();
            return appDir;
        }

        /// <summary>
        /// The folder must exist before copying. Copies overwrite existing files, and Process.Start
        /// returns without waiting for the manager to finish.
        /// </summary>
        private void CustomInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            // Get app directory.
            string appDir = GetAppInstallDirectory();
            
            // Make sure directory exists.
            Directory.CreateDirectory(appDir);

            // Copy all files from temp directory to app directory.
            foreach (string file in Directory.GetFiles(TEMP_PATH))
                File.Copy(file, Path.Combine(appDir, Path.GetFileName(file)), true);

            // Get CEAPPMGR.EXE
            RegistryKey appMgrKey = Registry.LocalMachine.OpenSubKey(CEAPPMGR_PATH);
            // A null name reads the key's default value, the manager's executable path. If the key
            // is absent, appMgrKey is null and this throws.
            string appMgr = (string)appMgrKey.GetValue(null);
            appMgrKey.Close();

            // Run
            System.Diagnostics.Process.Start(appMgr, "\"" + Path.Combine(appDir, CEAPPMGR_INI_FILE) + "\"");
        }

        /// <summary>
        /// Runs after BeforeInstall has copied the files, so the staged top-level files are no
        /// longer needed. Subfolders are left in place.
        /// </summary>
        private void CustomInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // Delete all temp files.
            foreach (string file in Directory.GetFiles(TEMP_PATH))
                File.Delete(file);
        }

        /// <summary>
        /// Only top-level files are deleted. Directory.Delete without the recursive flag throws if
        /// any subfolder remains.
        /// </summary>
        private void CustomInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            // Get app directory.
            string appDir = GetAppInstallDirectory();

            // Kill all installed files.
            foreach (string file in Directory.GetFiles(appDir))
                File.Delete(file);

            // Delete app directory.
            Directory.Delete(appDir);
        }
        
        #region Component Designer generated code
        
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
        }
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
