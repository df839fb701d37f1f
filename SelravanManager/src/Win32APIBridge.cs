using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GBWin32APIBridge
{
    /// <summary>
    /// The user32/kernel32 calls that Program uses to embed the console window in the control
    /// form. Elsewhere than on Windows there is no console window: the calls do nothing and return
    /// zero or false, except FindWindow, which looks for an open form of this program by caption.
    /// </summary>
    public static class Win32APIBridge
    {
        /// <summary>
        /// These are the raw nCmdShow values of ShowWindow, passed through as int.
        /// </summary>
        public enum _SHOWWINDOW
        {
            Hide = 0,
            Show = 5
        }

        /// <summary>
        /// Index of the window style for GetWindowLong and SetWindowLong.
        /// </summary>
        public const int GWL_STYLE = -16;
        /// <summary>
        /// System-menu command identifiers, for RemoveMenu or DeleteMenu when the flags select by
        /// command.
        /// </summary>
        public const uint SC_SIZE = 0xF000;
        public const uint SC_MINIMIZE = 0xF020;
        public const uint SC_MAXIMIZE = 0xF030;
        public const uint SC_CLOSE = 0xF060;

        /// <summary>
        /// Win32NT, Win32Windows and Win32S all contain WIN32 once upper-cased, but Unix and MacOSX
        /// do not. Because of the short-circuits below, no user32 or kernel32 entry point is ever
        /// called there.
        /// </summary>
        private static readonly bool bIsWindows = Environment.OSVersion.Platform.ToString().ToUpper().Contains("WIN32");

        public static bool AllocConsole()
        {
            return bIsWindows && NativeMethods.AllocConsole();
        }

        public static IntPtr GetConsoleWindow()
        {
            return bIsWindows ? NativeMethods.GetConsoleWindow() : IntPtr.Zero;
        }

        public static IntPtr FindWindow(IntPtr lpClassName, string lpWindowName)
        {
            if (bIsWindows)
            {
                return NativeMethods.FindWindow(lpClassName, lpWindowName);
            }
            //No window manager to ask: look among the forms this program has open
            foreach (Form openForm in Application.OpenForms)
            {
                // The caption must match exactly, case included. The first matching open form
                // wins, and lpClassName is ignored here.
                if (openForm.Text == lpWindowName)
                {
                    // Reading Handle creates the form's window if it does not exist yet.
                    return openForm.Handle;
                }
            }
            return IntPtr.Zero;
        }

        public static bool ShowWindow(IntPtr hWnd, _SHOWWINDOW nCmdShow)
        {
            return bIsWindows && NativeMethods.ShowWindow(hWnd, (int)nCmdShow);
        }

        public static IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent)
        {
            return bIsWindows ? NativeMethods.SetParent(hWndChild, hWndNewParent) : IntPtr.Zero;
        }

        /// <summary>
        /// hWndInsertAfter is an int so that negative markers can be passed; new IntPtr
        /// sign-extends them to the full pointer width.
        /// </summary>
        public static bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags)
        {
            return bIsWindows && NativeMethods.SetWindowPos(hWnd, new IntPtr(hWndInsertAfter), X, Y, cx, cy, uFlags);
        }

        public static UInt32 GetWindowLong(IntPtr hWnd, int nIndex)
        {
            return bIsWindows ? NativeMethods.GetWindowLong(hWnd, nIndex) : 0;
        }

        public static UInt32 SetWindowLong(IntPtr hWnd, int nIndex, UInt32 dwNewLong)
        {
            return bIsWindows ? NativeMethods.SetWindowLong(hWnd, nIndex, dwNewLong) : 0;
        }

        public static bool BringWindowToTop(IntPtr hWnd)
        {
            return bIsWindows && NativeMethods.BringWindowToTop(hWnd);
        }

        public static bool UpdateWindow(IntPtr hWnd)
        {
            return bIsWindows && NativeMethods.UpdateWindow(hWnd);
        }

        public static IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert)
        {
            return bIsWindows ? NativeMethods.GetSystemMenu(hWnd, bRevert) : IntPtr.Zero;
        }

        public static bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags)
        {
            return bIsWindows && NativeMethods.RemoveMenu(hMenu, uPosition, uFlags);
        }

        public static bool DeleteMenu(IntPtr hMenu, uint uPosition, uint uFlags)
        {
            return bIsWindows && NativeMethods.DeleteMenu(hMenu, uPosition, uFlags);
        }

        /// <summary>
        /// These are private, so every native call goes through the platform check of its wrapper.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("kernel32.dll")]
            public static extern bool AllocConsole();

            [DllImport("kernel32.dll")]
            public static extern IntPtr GetConsoleWindow();

            /// <summary>
            /// CharSet.Auto marshals lpWindowName as Unicode and binds FindWindowW on current
            /// Windows.
            /// </summary>
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            public static extern IntPtr FindWindow(IntPtr lpClassName, string lpWindowName);

            [DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            [DllImport("user32.dll")]
            public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

            [DllImport("user32.dll")]
            public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

            [DllImport("user32.dll")]
            public static extern UInt32 GetWindowLong(IntPtr hWnd, int nIndex);

            [DllImport("user32.dll")]
            public static extern UInt32 SetWindowLong(IntPtr hWnd, int nIndex, UInt32 dwNewLong);

            [DllImport("user32.dll")]
            public static extern bool BringWindowToTop(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern bool UpdateWindow(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

            [DllImport("user32.dll")]
            public static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);

            [DllImport("user32.dll")]
            public static extern bool DeleteMenu(IntPtr hMenu, uint uPosition, uint uFlags);
        }
    }
}
