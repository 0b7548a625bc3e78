/*
 * Tests drive the custom action against a throwaway tree under the temp folder. install/bin is
 * where the DLL path points, and programfiles becomes the current directory. local becomes
 * XDG_DATA_HOME. Each test stages files, runs Install then Commit, and sometimes Uninstall, then
 * checks where the viewer folder and the Temp state folder end up. The constructor changes
 * process-wide settings before each test, and Dispose puts them back and deletes the tree, so
 * tests never see each other's files.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Xunit;

namespace InstallCustomActionB.Tests
{
    /// <summary>
    /// インストーラと同じ順にカスタムアクションを呼ぶテスト。
    /// カレントディレクトリ（Mono での Program Files）と XDG_DATA_HOME（LocalApplicationData）を
    /// プロセス全体で差し替えるので、一つのクラスにまとめて並列に走らせない
    /// </summary>
    public class InstallCustomActionBClassTests : IDisposable
    {
        /// <summary>
        /// A random name keeps separate runs from sharing or deleting each other's trees.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the values from before
        /// the redirect; oldDataHome can be null, and setting null in Dispose removes the variable
        /// again.
        /// </summary>
        private readonly string oldCurrentDirectory = Environment.CurrentDirectory;
        private readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string programFilesSonyDir;
        private readonly string tempSonyDir;

        public InstallCustomActionBClassTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "install", "bin"));
            Directory.CreateDirectory(Path.Combine(root, "programfiles"));
            Directory.CreateDirectory(Path.Combine(root, "local"));
            Environment.CurrentDirectory = Path.Combine(root, "programfiles");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
            // Paths where the tests expect the viewer to land and the state folder to be created.
            programFilesSonyDir = Path.Combine(root, "programfiles", "Sony", "SpatialRealityDisplayPluginBle");
            tempSonyDir = Path.Combine(root, "local", "Temp", "Sony", "SpatialRealityDisplayPluginBle");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldCurrentDirectory;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The DLL itself is never written; only its path is passed, which puts its folder at
        /// install/bin.
        /// </summary>
        private InstallCustomActionBClass newInstaller()
        {
            var installer = new InstallCustomActionBClass { Context = new InstallContext() };
            installer.Context.Parameters["AssemblyPath"] = Path.Combine(root, "install", "bin", "InstallCustomActionB.dll");
            return installer;
        }

        /// <summary>
        /// Same order as the installer and Program, with one state table shared by both calls and
        /// no Rollback, so any exception fails the test.
        /// </summary>
        private void install()
        {
            var state = new Hashtable();
            var installer = newInstaller();
            installer.Install(state);
            installer.Commit(state);
        }

        /// <summary>
        /// Parent folders are created first because File.WriteAllText does not create them.
        /// </summary>
        private static void writeFile(string path, string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, contents);
        }

        [Fact]
        public void InstallMovesViewerAndCreatesStateFolder()
        {
            // The saved-state file sits next to the DLL, and Commit is expected to delete it.
            string stateFile = Path.Combine(root, "install", "bin", "InstallCustomActionB.InstallState");
            writeFile(stateFile, "state");
            writeFile(Path.Combine(root, "install", "viewer", "viewer.exe"), "exe");
            writeFile(Path.Combine(root, "install", "viewer", "data", "settings.ini"), "ini");

            install();

            Assert.Equal("exe", File.ReadAllText(Path.Combine(programFilesSonyDir, "viewer", "viewer.exe")));
            Assert.Equal("ini", File.ReadAllText(Path.Combine(programFilesSonyDir, "viewer", "data", "settings.ini")));
            // The viewer is moved, not copied: its source folder must be gone.
            Assert.False(Directory.Exists(Path.Combine(root, "install", "viewer")));
            Assert.False(File.Exists(stateFile));
            Assert.True(Directory.Exists(tempSonyDir));
        }

        [Fact]
        public void InstallEmptiesOldViewerFirst()
        {
            // A leftover file from an earlier install must not survive the new one.
            writeFile(Path.Combine(programFilesSonyDir, "viewer", "old.exe"), "old");
            writeFile(Path.Combine(root, "install", "viewer", "viewer.exe"), "exe");

            install();

            Assert.False(File.Exists(Path.Combine(programFilesSonyDir, "viewer", "old.exe")));
            Assert.True(File.Exists(Path.Combine(programFilesSonyDir, "viewer", "viewer.exe")));
        }

        [Fact]
        public void InstallWithoutViewerStillCreatesStateFolder()
        {
            // No install/viewer folder exists here, yet Install must not throw and must still make
            // the state folder.
            install();

            Assert.True(Directory.Exists(tempSonyDir));
        }

        [Fact]
        public void InstallStopsWithoutLocalApplicationData()
        {
            string missing = Path.Combine(root, "missing");
            // Points the data home at a folder that does not exist; install() must not throw and
            // must not create it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", missing);

            install();

            Assert.False(Directory.Exists(missing));
        }

        [Fact]
        public void InstallAndUninstallInTargetFolderKeepIt()
        {
            writeFile(Path.Combine(programFilesSonyDir, "viewer", "viewer.exe"), "exe");
            var state = new Hashtable();
            var installer = newInstaller();
            // The DLL path is inside the target folder, so the viewer is already in place and must
            // be kept rather than moved or emptied.
            installer.Context.Parameters["AssemblyPath"] = Path.Combine(programFilesSonyDir, "bin", "InstallCustomActionB.dll");
            installer.Install(state);
            installer.Commit(state);

            Assert.True(File.Exists(Path.Combine(programFilesSonyDir, "viewer", "viewer.exe")));
            Assert.True(Directory.Exists(tempSonyDir));

            // Uninstall gets null state as in Program; the viewer stays, but the state folder
            // goes.
            installer.Uninstall(null);

            Assert.True(File.Exists(Path.Combine(programFilesSonyDir, "viewer", "viewer.exe")));
            Assert.False(Directory.Exists(tempSonyDir));
        }

        [Fact]
        public void UninstallRemovesFoldersAndEmptySonyParents()
        {
            writeFile(Path.Combine(root, "install", "viewer", "viewer.exe"), "exe");
            install();

            // A fresh instance, so nothing from the install run is carried over in the object.
            newInstaller().Uninstall(null);

            // Parent folders left empty are removed as well.
            Assert.False(Directory.Exists(Path.Combine(root, "programfiles", "Sony")));
            Assert.False(Directory.Exists(Path.Combine(root, "local", "Temp", "Sony")));
        }

        [Fact]
        public void UninstallKeepsSonyParentsHoldingOthers()
        {
            // Unrelated sibling folders keep their shared parents alive; only the plugin's own
            // folders are removed.
            writeFile(Path.Combine(root, "programfiles", "Sony", "Other", "other.exe"), "other");
            writeFile(Path.Combine(root, "local", "Temp", "Sony", "Other", "other.txt"), "other");
            writeFile(Path.Combine(root, "install", "viewer", "viewer.exe"), "exe");
            install();

            newInstaller().Uninstall(null);

            Assert.False(Directory.Exists(programFilesSonyDir));
            Assert.False(Directory.Exists(tempSonyDir));
            Assert.True(File.Exists(Path.Combine(root, "programfiles", "Sony", "Other", "other.exe")));
            Assert.True(File.Exists(Path.Combine(root, "local", "Temp", "Sony", "Other", "other.txt")));
        }
    }
}
