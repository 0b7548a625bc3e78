/*
 * Runs as an installer custom action. Commit removes its own InstallState file, moves the "viewer"
 * folder from the install directory to a fixed folder under Program Files when the two places
 * differ, creates a per-user state folder under local application data and opens readme.txt in
 * Notepad. Uninstall deletes the state folder and the moved folder. Commit and Uninstall find the
 * install directory the same way and use the same case-insensitive path comparison, so Uninstall
 * deletes the moved folder exactly when Commit would have moved it. Install and Rollback only call
 * the base Installer.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;

namespace InstallCustomActionB
{
    /// <summary>
    /// カスタムアクションの基底となるクラス
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class InstallCustomActionBClass : System.Configuration.Install.Installer
    {

        /// <summary>
        /// 指定したディレクトリを作る。もし既に存在するならnullを返す
        /// </summary>
        /// <param name="path">ディレクトリ名</param>
        /// <returns>作成したDirectoryInfoオブジェクト もし既に存在するならnull</returns>
        private static DirectoryInfo safeCreateDirectory(string path)
        {
            // Returning null for an existing directory lets a caller tell creation from presence,
            // though Commit ignores the return value.
            if (Directory.Exists(path))
            {
                return null;
            }
            return Directory.CreateDirectory(path);
        }

        /// <summary>
        /// 状態を記録するディレクトリのフルパスを得る
        /// </summary>
        /// <returns>状態を記録するディレクトリのフルパス</returns>
        private static string getTempSonyDir()
        {
            // The result sits two folders below Temp, so Uninstall's later delete of its parent
            // removes only that middle folder, and only when it is empty.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Temp", "Sony", "SpatialRealityDisplayPluginBle");
        }

        /// <summary>
        /// インストールする所のフルパスを得る
        /// </summary>
        /// <returns>インストールする所のフォルダのフルパス</returns>
        private static string getProgramFilesSonyDir()
        {
            // Commit puts the moved viewer in the "viewer" subfolder of this folder, not in the
            // folder itself.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Sony", "SpatialRealityDisplayPluginBle");
        }
        /// <summary>
        /// ディレクトリをコピーする
        /// </summary>
        /// <param name="sourceDir">コピー元のディレクトリ</param>
        /// <param name="destinationDir">コピー先のディレクトリ。新規作成する必要がある</param>
        /// <param name="recursive">サブディレクトリからもコピーするかどうか</param>
        /// <exception cref="System.IO.DirectoryNotFoundException"></exception>
        private static void copyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                // CopyTo without the overwrite flag throws if the target file exists, so the
                // destination must start empty; Commit deletes it before copying.
                file.CopyTo(targetFilePath);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                // The subdirectory list was read before the destination was created, so a
                // destination nested inside the source is not walked as a source folder.
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    // Passing true keeps the recursion going, so the whole tree is copied to the
                    // same depth as the source.
                    copyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public InstallCustomActionBClass()
        {
        }

        /// <summary>
        /// インストール時の処理
        /// </summary>
        /// <param name="state">インストール先の場所、などを参照する</param>
        public override void Install(IDictionary state)
        {
            // Nothing is added here; all file work waits for Commit, when the installed files are
            // in place.
            base.Install(state);
        }

        /// <summary>
        /// コミット時の処理
        /// </summary>
        /// <param name="savedState">コミット時の情報。InstallState ファイルを削除するくらいしか情報を含んでいない</param>
        public override void Commit(IDictionary savedState)
        {
            // The base Commit runs first, before this method deletes the InstallState file.
            base.Commit(savedState);

            // パラメータの取得
            string assemblyDirectory = Directory.GetParent(Context.Parameters["AssemblyPath"]).FullName; // プロパティウィンドウで指定したプロパティのデータ
            // Two GetParent steps go from the DLL up two levels: for an assembly at
            // C:\App\bin\x.dll, assemblyDirectory is C:\App\bin and installDir is C:\App.
            string installDir = Directory.GetParent(assemblyDirectory).FullName;
            string stateFileName = "InstallCustomActionB.InstallState"; // 後でこのファイルを削除する（消しておかないとアンインストールで困る）

            // 「状態」情報ファイルの削除
            string stateFilePath = Path.Combine(assemblyDirectory, stateFileName);
            // Failing to delete the file is ignored, and Commit goes on.
            if (File.Exists(stateFilePath))
            {
                try
                {
                    File.Delete(stateFilePath);
                }
                catch (Exception)
                {
                    // 消せない時はあきらめる。
                }
            }

            // 置き場が違うならコピー
            string sourceViewerDir = Path.Combine(installDir, "viewer");

            /* とりあえずここでフォルダを作っておく。コピーもする。その後sourceViewerDirを削除する。
             ちゃんとインストールできるなら、viewerフォルダはアンインストールするまで存在しないはず */
            string destViewerDir = getProgramFilesSonyDir();
            // If installDir is already the fixed Program Files folder, the two paths match, and
            // nothing is copied or deleted.
            if (!string.Equals(sourceViewerDir, Path.GetFullPath(Path.Combine(destViewerDir, "viewer")), StringComparison.OrdinalIgnoreCase))
            {
                // 既に存在したらフォルダ空っぽにしてから再度作る
                if (Directory.Exists(destViewerDir))
                {
                    try
                    {
                        // If this recursive delete fails, the error is ignored;
                        // safeCreateDirectory then just finds the folder still there.
                        Directory.Delete(destViewerDir, true);
                    }
                    catch (Exception)
                    {
                    }
                }

                // フォルダを作る
                safeCreateDirectory(destViewerDir);

                // コピー
                destViewerDir = Path.Combine(destViewerDir, "viewer");
                // If the copy throws partway, the source is kept and the error is swallowed, so
                // Commit still goes on to the state folder and readme.
                try
                {
                    // copyDirectory creates the viewer subfolder itself.
                    copyDirectory(sourceViewerDir, destViewerDir, true);

                    // インストール先を直したからソースは削除
                    Directory.Delete(sourceViewerDir, true);
                }catch(Exception)
                {
                }
            }

            // ユーザフォルダが無い時はインストールを続行しても無意味なので中断する
            if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
            {
                // Returning early skips the state folder and the readme.
                return;
            }

            // 状態を記録するフォルダを作る
            safeCreateDirectory(getTempSonyDir());

            // 実行ファイルのあるフォルダに一緒に置いてある、自動起動に関するファイル readme.txt を起動する
            string readmeFilePath = Path.Combine(installDir, "readme.txt");
            if (File.Exists(readmeFilePath))
            {
                // Process.Start does not wait for Notepad to close, so the installer goes on at
                // once.
                System.Diagnostics.Process.Start("notepad.exe", readmeFilePath);
            }
        }

        /// <summary>
        /// ロールバック時の処理
        /// </summary>
        /// <param name="state">インストール先の場所、などを参照する</param>
        public override void Rollback(IDictionary state)
        {
            // Rollback does not undo the copy or folders made by Commit.
            base.Rollback(state);
        }

        /// <summary>
        /// アンインストール時の処理
        /// </summary>
        /// <param name="state">インストール先の場所、などを参照する</param>
        public override void Uninstall(IDictionary state)
        {
            base.Uninstall(state);

            // インストール先（親のふぉるだ）を調べる
            string assemblyDirectory = Directory.GetParent(Context.Parameters["AssemblyPath"]).FullName;
            // Derived the same way as in Commit, so the comparison below matches the one Commit
            // made.
            string installDir = Directory.GetParent(assemblyDirectory).FullName;

            // state をインストール時に使ったフォルダやファイルを削除する
            string tempSonyDir = getTempSonyDir();
            if (Directory.Exists(tempSonyDir))
            {
                try
                {
                    Directory.Delete(tempSonyDir, true);
                    // A non-recursive delete throws if the parent still holds other items; the
                    // catch leaves that parent in place.
                    Directory.Delete(Directory.GetParent(tempSonyDir).FullName, false);
                }
                catch (Exception)
                {
                }
            }

            // viewer フォルダのファイルを削除する
            string destViewerDir = getProgramFilesSonyDir();
            string sourceViewerDir = Path.Combine(installDir, "viewer");
            // When the install directory was already the fixed folder, Commit moved nothing, so
            // nothing is deleted here.
            if (Directory.Exists(destViewerDir) && !string.Equals(sourceViewerDir, Path.GetFullPath(Path.Combine(destViewerDir, "viewer")), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Directory.Delete(destViewerDir, true);
                    // The parent is removed only if it is empty; otherwise the error is caught and
                    // ignored.
                    Directory.Delete(Directory.GetParent(destViewerDir).FullName, false);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
