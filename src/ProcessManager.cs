/*
 * Ends every running process with a given name, waiting for each one to exit, and starts an
 * immediate Windows restart.
 */
using System.Diagnostics;

namespace FontUtility
{
    /// <summary>
    /// プロセスの終了とWindowsの再起動を管理する
    /// </summary>
    public static class ProcessManager
    {
        /// <summary>
        /// 指定した名前のプロセスをすべて終了させ、終了するまで待つ
        /// </summary>
        /// <param name="processName">プロセス名</param>
        public static void KillProcess(string processName)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    process.Kill();
                    // Waiting means the process has ended before the method returns, so a
                    // following folder delete does not run while it is still alive.
                    process.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Windowsをすぐに再起動する
        /// </summary>
        public static void InvokeRestart()
        {
            // /r asks shutdown.exe for a restart, and /t 0 sets no delay.
            Process.Start("shutdown.exe", "/r /t 0");
        }
    }
}
