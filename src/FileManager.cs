/*
 * Deletes the font manager's install folder, located through the path RegistryManager returns,
 * together with everything inside it.
 */
using System.IO;

namespace FontUtility
{
    /// <summary>
    /// インストールしたファイルを管理する
    /// </summary>
    public static class FileManager
    {
        /// <summary>
        /// フォントマネージャーのインストールフォルダを中身ごと削除する
        /// </summary>
        public static void UninstallManager()
        {
            string path = RegistryManager.GetInstallPath();
            // A missing folder is skipped, so a second call returns without error.
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
    }
}
