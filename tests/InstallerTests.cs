/*
 * Integration tests run Mono's installutil on FlashlightCA.dll in a child process and then check
 * the files on disk and the captured standard output. Stage writes an ini and a CAB into the
 * staging folder, and SetUpActiveSync runs a stub script that prepares the sync folder before the
 * install. xUnit builds a new instance for each test, so every test gets its own root, which
 * Dispose deletes recursively afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FlashlightCA.Tests
{
    // Each test runs Mono's installutil on the built FlashlightCA.dll, with its own registry,
    // application data and ActiveSync folder under a fresh temporary folder.
    public class InstallerTests : IDisposable
    {
        static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A field initializer with a random name gives each test instance a separate root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Staging lies under the folder passed to the child as XDG_CONFIG_HOME, so the installer
        /// finds it inside its application data.
        /// </summary>
        string Staging => Path.Combine(root, "appdata", "TEMP", "Flashlight");
        /// <summary>
        /// AppDir lies under the folder handed to the ActiveSync stub.
        /// </summary>
        string AppDir => Path.Combine(root, "sync", "Flashlight");

        public void Dispose() => Directory.Delete(root, true);

        string Run(string file, string args)
        {
            var start = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Base
            };
            // Mono's path mapping lets Windows-style paths resolve on this file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(root, "appdata");
            using (var process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a full pipe from stalling the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        string InstallUtil(string args) => Run("mono", "/usr/lib/mono/4.5/installutil.exe " + args);

        /// <summary>
        /// Quoting keeps a temp path with spaces as one argument.
        /// </summary>
        void SetUpActiveSync() => Run(Path.Combine(Base, "stubs", "activesync-setup"), "\"" + Path.Combine(root, "sync") + "\"");

        void Stage()
        {
            Directory.CreateDirectory(Staging);
            File.WriteAllText(Path.Combine(Staging, "Flashlight.ini"),
                "[CEAppManager]\r\nVersion = 1.0\r\nComponent = Flashlight\r\n\r\n[Flashlight]\r\nCabFiles = Flashlight.CAB\r\n");
            File.WriteAllText(Path.Combine(Staging, "Flashlight.CAB"), "new");
        }

        [Fact]
        public void InstallCopiesStagedFilesStartsAppManagerAndClearsStaging()
        {
            SetUpActiveSync();
            Stage();
            Directory.CreateDirectory(AppDir);
            // An old CAB placed here beforehand proves that the install overwrites it.
            File.WriteAllText(Path.Combine(AppDir, "Flashlight.CAB"), "old");

            string output = InstallUtil("FlashlightCA.dll");

            Assert.True(File.Exists(Path.Combine(AppDir, "Flashlight.ini")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(AppDir, "Flashlight.CAB")));
            Assert.Contains("Flashlight.CAB lies beside", output);
            // The staging folder itself survives; only its files are removed.
            Assert.True(Directory.Exists(Staging));
            Assert.Empty(Directory.GetFiles(Staging));
        }

        [Fact]
        public void InstallWithoutActiveSyncKeepsStagedFiles()
        {
            Stage();

            InstallUtil("FlashlightCA.dll");

            Assert.False(Directory.Exists(AppDir));
            // Without ActiveSync, both staged files stay put.
            Assert.Equal(2, Directory.GetFiles(Staging).Length);
        }

        [Fact]
        public void UninstallRemovesTheAppFolder()
        {
            SetUpActiveSync();
            Stage();
            InstallUtil("FlashlightCA.dll");
            // The two files are the ini and the CAB.
            Assert.Equal(2, Directory.GetFiles(AppDir).Length);

            InstallUtil("/u FlashlightCA.dll");

            Assert.False(Directory.Exists(AppDir));
        }
    }
}
