/*
 * P/Invoke declarations for the user32 calls that ShoreTelClient uses to find the ShoreTel window
 * by class and caption, show and restore it, and bring it to the foreground. The ShowWindow
 * command codes those calls take are declared here too.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ShoretelIntegration_Part.Integration
{
    /// <summary>
    /// Win 32 API to return only functions required.
    /// </summary>
    static class Win32API
    {
        [DllImport("User32.dll")]
        public static extern IntPtr FindWindow(
            string lpClassName,
            string lpWindowName);

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow); 

        [DllImport("User32.dll")]
        public static extern int ShowWindowAsync(
            IntPtr hWnd,
            int swCommand);

        [DllImport("User32.dll")]
        public static extern int SetForegroundWindow(
            IntPtr hWnd);

        /// <summary>
        /// Copies at most nMaxCount minus one characters plus a terminator into the builder, and
        /// returns the number copied, which is 0 for no text or an invalid handle.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetWindowText(
            IntPtr hWnd,
            StringBuilder windowCaption,
            int nMaxCount);

        #region ShowWindowCommands constants
        /// <summary>
        /// The values are the Win32 SW_ codes; they are cast to int when passed to ShowWindowAsync.
        /// </summary>
        public enum ShowWindowConstants
        {
            SW_HIDE = 0,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11
        }
        #endregion
    }
}
