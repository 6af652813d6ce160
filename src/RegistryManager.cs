/*
 * Stores the font viewer's registration and per-font shortcut values under HKEY_LOCAL_MACHINE, so
 * every write needs rights to that hive. RegisterManager writes the version and path under
 * MANAGER_KEY and then builds the Run entry from GetInstallPath, which reads that same Path value
 * back, so the two steps must stay in that order. Font shortcuts are values under the system Fonts
 * key, named by GetShortcutValueName from the file name and install key. Registering, removing and
 * checking all derive names this way, so each must get the same key and paths. Each method that
 * opens a key closes it in finally.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace FontUtility
{
    /// <summary>
    /// レジストリに書き込む情報を管理する
    /// </summary>
    public static class RegistryManager
    {
        /// <summary>
        /// スタートアップの情報を格納するレジストリキー
        /// </summary> 
        private const string RUN_KEY = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// 開発元の情報を格納するレジストリキー
        /// </summary>
        private const string PELSALIA_KEY = "SOFTWARE\\PELSALIA";
        /// <summary>
        /// フォントマネージャーの情報を格納するレジストリキー 
        /// </summary>
        private const string MANAGER_KEY = "SOFTWARE\\PELSALIA\\FontManager";
        /// <summary>
        /// フォントインストールの手段に関する情報を格納するレジストリキー
        /// </summary>
        private const string FONT_MANAGEMENT_KEY = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Font Management";
        /// <summary>
        /// フォントのインストールパスが記述されているレジストリキー（ここにフォントのショートカットをレジストリで登録する）
        /// </summary>
        private const string FONTS_KEY = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Fonts";
        /// <summary>
        /// フォントビューワーのバージョン番号 
        /// </summary>
        private const string VERSION = "100";

        /// <summary>
        /// フォントビューワーをスタートアップに登録する
        /// </summary>
        /// <param name="path">フォントビューワー本体のパス</param>
        public static void RegisterManager(string path)
        {
            // The key is created if absent, then opened writable; the fixed VERSION value written
            // here is what HasRegisteredManager looks for.
            RegistryKey module = null;
            try
            {
                Registry.LocalMachine.CreateSubKey(MANAGER_KEY);
                module = Registry.LocalMachine.OpenSubKey(MANAGER_KEY, true);
                module.SetValue("Version", VERSION);
                module.SetValue("Path", path);
            }
            finally
            {
                if (module != null)
                    module.Close();
            }
            RegistryKey startup = null;
            try
            {
                // The Run value is the stored Path plus \FontManager.exe, e.g. Path C:\Fonts gives
                // C:\Fonts\FontManager.exe, so path must be the folder that holds the executable.
                // If the Run key is missing, OpenSubKey returns null and SetValue throws
                // NullReferenceException.
                startup = Registry.LocalMachine.OpenSubKey(RUN_KEY, true);
                startup.SetValue("FontManager", GetInstallPath() + "\\FontManager.exe");
            }
            finally
            {
                if (startup != null)
                    startup.Close();
            }
        }

        /// <summary>
        /// レジストリを初期化する
        /// </summary>
        public static void UnregisterManager()
        {
            // Deletes the manager subtree, then removes the parent key only when it has no other
            // subkeys left. DeleteSubKeyTree throws ArgumentException when MANAGER_KEY does not
            // exist, so calling this with nothing registered fails before the Run value is
            // touched.
            RegistryKey root = null;
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(MANAGER_KEY);
                root = Registry.LocalMachine.OpenSubKey(PELSALIA_KEY, true);
                if (root.SubKeyCount == 0)
                {
                    root.Close();
                    Registry.LocalMachine.DeleteSubKeyTree(PELSALIA_KEY);
                }
            }
            finally
            {
                if (root != null)
                    root.Close();
            }
            RegistryKey startup = null;
            try
            {
                startup = Registry.LocalMachine.OpenSubKey(RUN_KEY, true);
                // Passing false means an absent Run value is not treated as an error.
                startup.DeleteValue("FontManager", false);
            }
            finally
            {
                if (startup != null)
                    startup.Close();
            }
        }

        /// <summary>
        /// レジストリに情報（フォントビューワー本体のパス）があるかを調べる
        /// </summary>
        /// <returns>フォントビューワー情報の有無</returns>
        public static bool HasRegisteredManager()
        {
            // Any exception while reading, such as missing access, is swallowed and reported as
            // not registered. A key that exists but has no Version value also counts as not
            // registered.
            bool ret = true;
            RegistryKey manager = null;
            try
            {
                manager = Registry.LocalMachine.OpenSubKey(MANAGER_KEY, false);
                if (manager == null)
                    ret = false;
                else if (manager.GetValue("Version") == null)
                    ret = false;
            }
            catch (Exception )
            {
                ret = false;
            }
            finally
            {
                if (manager != null)
                    manager.Close();
            }

            return ret;
        }

        /// <summary>
        /// インストール中のフォントパスを取得する
        /// </summary>
        /// <returns>インストール中のフォントパス</returns>
        public static string GetInstallPath()
        {
            RegistryKey manager = null;
            try
            {
                manager = Registry.LocalMachine.OpenSubKey(MANAGER_KEY, false);
                if (manager == null)
                    return null;

                // Returns null only when the key is missing; a key without a Path value makes
                // ToString throw NullReferenceException.
                return manager.GetValue("Path").ToString();
            }
            finally
            {
                if (manager != null)
                    manager.Close();
            }

        }

        /// <summary>
        /// フォントのショートカットのインストールを可能にする
        /// </summary>
        private static void EnableShortcutInstall()
        {
            RegistryKey fonts = null;
            try
            {
                // If the Font Management key does not exist, nothing is written and the method
                // returns quietly. The int 1 is stored as a REG_DWORD.
                fonts = Registry.LocalMachine.OpenSubKey(FONT_MANAGEMENT_KEY, true);
                if (fonts == null)
                    return;
                fonts.SetValue("InstallAsLink", 1);
            }
            finally
            {
                if (fonts != null)
                    fonts.Close();
            }
        }

        /// <summary>
        /// フォントのショートカット情報をレジストリに登録する
        /// </summary>
        /// <param name="installKey">インストール用プロダクトキー</param>
        /// <param name="installedFilePaths">インストール対象フォントのファイルパス(文字コード、太さ、斜体が違うたびにファイルが違うので複数ファイルになる場合あり)</param>
        public static void RegisterFontShortcut(string installKey, string[] installedFilePaths)
        {
            // Runs on every call, before any Fonts value is written.
            EnableShortcutInstall();

            RegistryKey fonts = null;
            try
            {
                fonts = Registry.LocalMachine.OpenSubKey(FONTS_KEY, true);
                // Each file gets one value whose data is its full path. SetValue replaces an
                // existing value of the same name, so registering the same files again only
                // overwrites their data.
                foreach (string fontFilePath in installedFilePaths)
                {
                    string valueName = GetShortcutValueName(installKey, fontFilePath);
                    fonts.SetValue(valueName, fontFilePath);
                }
            }
            finally
            {
                if (fonts != null)
                    fonts.Close();
            }
        }

        /// <summary>
        /// フォントのショートカット情報をレジストリから削除する
        /// </summary>
        /// <param name="installKey">インストール用プロダクトキー</param>
        /// <param name="installedFilePaths">インストール対象フォントのファイルパス(文字コード、太さ、斜体が違うたびにファイルが違うので複数ファイルになる場合あり)</param>
        public static void UnregisterFontShortcut(string installKey, string[] installedFilePaths)
        {
            RegistryKey fonts = null;
            try
            {
                fonts = Registry.LocalMachine.OpenSubKey(FONTS_KEY, true);
                // The value names are read once up front, and only names already present are
                // deleted, because DeleteValue without the flag throws for a missing name.
                string[] valueNames = fonts.GetValueNames();
                foreach (string fontFilePath in installedFilePaths)
                {
                    string valueName = GetShortcutValueName(installKey, fontFilePath);
                    if (valueNames.Contains(valueName))
                        fonts.DeleteValue(valueName);
                }
            }
            finally
            {
                if (fonts != null)
                    fonts.Close();
            }
        }

        /// <summary>
        /// フォントのショートカット情報がレジストリに登録されているか
        /// </summary>
        /// <param name="installKey">インストール用プロダクトキー</param>
        /// <param name="installedFilePaths">インストール対象フォントのファイルパス(文字コード、太さ、斜体が違うたびにファイルが違うので複数ファイルになる場合あり)</param>
        /// <returns>インストールのショートカット情報がレジストリに登録されているか</returns>
        public static bool HasRegisteredFontShortcut(string installKey, string[] installedFilePaths)
        {
            RegistryKey fonts = null;
            try
            {
                // Returns false at the first missing name; an empty path array returns true.
                fonts = Registry.LocalMachine.OpenSubKey(FONTS_KEY, true);
                string[] valueNames = fonts.GetValueNames();
                foreach (string fontFilePath in installedFilePaths)
                {
                    string valueName = GetShortcutValueName(installKey, fontFilePath);
                    if (!valueNames.Contains(valueName))
                        return false;
                }
                return true;
            }
            finally
            {
                if (fonts != null)
                    fonts.Close();
            }
        }

        /// <summary>
        /// フォントのショートカット情報のレジストリ値名を返す
        /// </summary>
        /// <param name="installKey">インストール用プロダクトキー</param>
        /// <param name="filePath">フォントのファイルパス</param>
        /// <returns>レジストリ値名</returns>
        private static string GetShortcutValueName(string installKey, string filePath)
        {
            // The file name after the last backslash, followed by the install key in parentheses,
            // e.g. C:\Fonts\abc.otf with key K1 gives abc.otf(K1); files with the same name in
            // different folders therefore map to one value.
            return filePath.Split('\\').Last() + "(" + installKey + ")";
        }
    }
}
