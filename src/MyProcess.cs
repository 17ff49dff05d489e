/*
 * Looks for another running process with the current process's name and, if one exists, restores
 * and activates its main window through user32 calls and returns true; with no other instance it
 * returns false.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using log4net;

namespace POPCORN
{
    public class MyProcess
    {
        [DllImport("USER32.DLL", CharSet = CharSet.Auto)]
        static extern int ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("USER32.DLL", CharSet = CharSet.Auto)]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        private const int SW_NORMAL = 1;

        public static bool ShowPrevProcess()
        {
            Process currentProcess = Process.GetCurrentProcess();
            // The returned array also holds this process itself, which is why matches are compared
            // by Id below.
            Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
            int currentProcessId = currentProcess.Id;

            foreach (Process process in processes)
            {
                if (process.Id != currentProcessId)
                {
                    // MEMO ウィンドウを最小化中の場合は元に戻す）
                    ShowWindow(process.MainWindowHandle, SW_NORMAL);
                    // MEMO アクティブ化
                    _ = SetForegroundWindow(process.MainWindowHandle);
                    // Stops at the first other instance, so only one window is raised.
                    return true;
                }
            }

            return false;
        }
    }
}
