/*
 * Tests RegistryManager, ProcessManager and FileManager against HKLM: a full manager uninstall,
 * unregistering after its startup entry is gone, and font shortcuts under one key. Parallel test
 * runs are turned off for the assembly, so tests that touch the same machine-wide keys and process
 * names never overlap.
 */
using System.Diagnostics;
using System.IO;
using FontUtility;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FontInstaller.Tests
{
    public class FontManagerTests
    {
        private const string RUN_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Each test gets a new instance, so every FontManagerTests test starts from this state.
        /// </summary>
        public FontManagerTests()
        {
            // The Run key is created and closed so that RunValue can always open it.
            Registry.LocalMachine.CreateSubKey(RUN_KEY).Close();
            // With false, a missing tree is not an error, so the first run succeeds.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\PELSALIA", false);
        }

        /// <summary>
        /// Returns the startup entry under the FontManager value, or null once it is removed.
        /// </summary>
        private static object RunValue()
        {
            using (RegistryKey run = Registry.LocalMachine.OpenSubKey(RUN_KEY))
                return run.GetValue("FontManager");
        }

        [Fact]
        public void UninstallEndsManagerAndRemovesItsFolderAndRegistration()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "FontManager.exe"), "");
            File.WriteAllText(Path.Combine(folder, "fonts.dat"), "");
            string program = Path.Combine(Directory.CreateDirectory(folder + "-run").FullName, "FontManager");
            // A copy of sleep named FontManager runs for 60 seconds, giving KillProcess a process
            // to find by name; Dispose frees only the handle.
            File.Copy("/bin/sleep", program);
            Process.Start(program, "60").Dispose();

            Assert.NotEmpty(Process.GetProcessesByName("FontManager"));
            RegistryManager.RegisterManager(folder);
            Assert.True(RegistryManager.HasRegisteredManager());
            Assert.Equal(folder, RegistryManager.GetInstallPath());
            // The startup entry is the install folder joined to FontManager.exe with a backslash.
            Assert.Equal(folder + @"\FontManager.exe", RunValue());

            // ManagerUninstallView.Uninstall の順
            ProcessManager.KillProcess("FontManager");
            FileManager.UninstallManager();
            RegistryManager.UnregisterManager();

            Assert.Empty(Process.GetProcessesByName("FontManager"));
            Assert.False(Directory.Exists(folder));
            Assert.False(RegistryManager.HasRegisteredManager());
            // Unregistering removes the whole PELSALIA key, not just its values.
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PELSALIA"));
            Assert.Null(RunValue());
            Directory.Delete(folder + "-run", true);
        }

        [Fact]
        public void UnregisterWorksWhenStartupEntryWasRemoved()
        {
            RegistryManager.RegisterManager(@"C:\FontManager");
            using (RegistryKey run = Registry.LocalMachine.OpenSubKey(RUN_KEY, true))
                run.DeleteValue("FontManager");

            // Unregistering must succeed even though the Run value is already gone.
            RegistryManager.UnregisterManager();

            Assert.False(RegistryManager.HasRegisteredManager());
        }

        [Fact]
        public void WithNothingRegisteredOnlyUnregisterFails()
        {
            // With no matching process and no folder, these two calls return quietly; only
            // unregistering a missing key throws.
            ProcessManager.KillProcess("FontManager");
            FileManager.UninstallManager();
            Assert.ThrowsAny<System.ArgumentException>(() => RegistryManager.UnregisterManager());
        }
    }

    public class FontShortcutTests
    {
        private const string FONTS_KEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
        private const string FONT_MANAGEMENT_KEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Font Management";

        [Fact]
        public void RegistersAndUnregistersShortcutsOfOneKey()
        {
            // Both keys are created first so the assertions can open them.
            Registry.LocalMachine.CreateSubKey(FONTS_KEY).Close();
            Registry.LocalMachine.CreateSubKey(FONT_MANAGEMENT_KEY).Close();
            string[] files = { @"C:\Fonts\PMinchoL.otf", @"C:\Fonts\PMinchoM.otf" };

            // Each file becomes a Fonts value named by its file name and the key in parentheses,
            // holding its full path, and InstallAsLink is set to 1.
            RegistryManager.RegisterFontShortcut("TESTKEY", files);

            // The check is per key: the same files under OTHERKEY count as unregistered.
            Assert.True(RegistryManager.HasRegisteredFontShortcut("TESTKEY", files));
            Assert.False(RegistryManager.HasRegisteredFontShortcut("OTHERKEY", files));
            using (RegistryKey fonts = Registry.LocalMachine.OpenSubKey(FONTS_KEY))
                Assert.Equal(files[1], fonts.GetValue("PMinchoM.otf(TESTKEY)"));
            using (RegistryKey management = Registry.LocalMachine.OpenSubKey(FONT_MANAGEMENT_KEY))
                Assert.Equal(1, management.GetValue("InstallAsLink"));

            RegistryManager.UnregisterFontShortcut("TESTKEY", files);
            // A false result for the first file alone shows that its entry was removed.
            Assert.False(RegistryManager.HasRegisteredFontShortcut("TESTKEY", new[] { files[0] }));
        }
    }
}
