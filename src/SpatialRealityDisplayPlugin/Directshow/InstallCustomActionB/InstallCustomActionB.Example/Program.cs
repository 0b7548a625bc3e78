/*
 * Parses an install or uninstall command and a DLL path, then runs the custom action in the same
 * order an installer would. An InstallContext carries the absolute DLL path as AssemblyPath.
 * Install is followed by Commit on one shared state table, with Rollback on failure. Uninstall
 * gets no saved state.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;

namespace InstallCustomActionB.Example
{
    /// <summary>
    /// 例：インストーラ（Windows では InstallUtil）の役だけをして、カスタムアクションを呼ぶ
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// install か uninstall を、InstallCustomActionB.dll のパスを渡して実行する
        /// </summary>
        /// <param name="args">install|uninstall と InstallCustomActionB.dll のパス</param>
        public static void Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "install" && args[0] != "uninstall"))
            {
                Console.WriteLine("usage: InstallCustomActionB.Example.exe install|uninstall <path of InstallCustomActionB.dll>");
                return;
            }

            var installer = new InstallCustomActionBClass { Context = new InstallContext() };
            // A relative argument is expanded against the current directory here, since the tests
            // show the action finds its folders from the DLL's location.
            installer.Context.Parameters["AssemblyPath"] = Path.GetFullPath(args[1]);
            if (args[0] == "uninstall")
            {
                // Commit が InstallState ファイルを消しているので、保存した状態は無い
                installer.Uninstall(null);
                return;
            }

            var state = new Hashtable();
            try
            {
                installer.Install(state);
            }
            catch (Exception)
            {
                // Rollback gets the same table Install filled; the rethrow still reports the
                // failure and skips Commit.
                installer.Rollback(state);
                throw;
            }
            installer.Commit(state);
        }
    }
}
