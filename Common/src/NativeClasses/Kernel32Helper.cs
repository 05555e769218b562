/*
 * Gives the rest of the program public static access to a set of Win32 user32 and kernel32
 * functions: window hooks, window text length and class lookup, dialog control lookup, child
 * window enumeration, console allocation and console control handlers. The extern declarations sit
 * in a private nested class, and each public method passes its arguments through unchanged and
 * returns the native result. The three delegates define the callback shapes that native code calls
 * back into. A delegate handed to native code must stay referenced by the caller for as long as it
 * is registered, because the marshalled function pointer does not keep the delegate alive.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Common.NativeClasses
{
    public static class Kernel32Helper
    {
        /// <summary>
        /// Hook callback; returning the result of CallNextHookEx lets later hooks in the chain see
        /// the event.
        /// </summary>
        public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Console control handler; returning true marks the event handled, so later handlers in
        /// the chain are not called.
        /// </summary>
        public delegate bool HandlerRoutine(uint dwControlType);

        /// <summary>
        /// Return true to continue enumerating child windows, or false to stop.
        /// </summary>
        public delegate bool EnumChildProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Holds the raw extern declarations, so only the wrappers below are public.
        /// </summary>
        private static class Kernel32MethodClass
        {
            [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
            internal extern static uint GetCurrentThreadId();

            [DllImport("user32.dll", EntryPoint = "SendMessage")]
            internal extern static IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx")]
            internal static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, uint threadId);

            [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
            internal static extern int UnhookWindowsHookEx(IntPtr idHook);

            [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
            internal static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, IntPtr wParam, IntPtr lParam);

            /// <summary>
            /// The W entry points with CharSet.Unicode marshal strings as UTF-16 to match the
            /// wide-character API.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", CharSet = CharSet.Unicode)]
            internal static extern int GetWindowTextLength(IntPtr hWnd);

            [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
            internal static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxLength);

            [DllImport("user32.dll", EntryPoint = "EndDialog")]
            internal static extern int EndDialog(IntPtr hDlg, IntPtr nResult);

            [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
            internal static extern bool EnumChildWindows(IntPtr hWndParent, EnumChildProc lpEnumFunc, IntPtr lParam);

            [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
            internal static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

            [DllImport("user32.dll", EntryPoint = "GetDlgCtrlID")]
            internal static extern int GetDlgCtrlID(IntPtr hwndCtl);

            [DllImport("user32.dll", EntryPoint = "GetDlgItem")]
            internal static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

            [DllImport("user32.dll", EntryPoint = "SetWindowTextW", CharSet = CharSet.Unicode)]
            internal static extern bool SetWindowText(IntPtr hWnd, string lpString);

            [DllImport("kernel32.dll", EntryPoint = "AllocConsole")]
            internal static extern bool AllocConsole();

            [DllImport("kernel32.dll", EntryPoint = "FreeConsole")]
            internal static extern bool FreeConsole();

            [DllImport("kernel32", EntryPoint = "SetConsoleCtrlHandler")]
            internal static extern bool SetConsoleCtrlHandler(HandlerRoutine HandlerRoutine, bool Add);
        }

        /// <summary>
        /// Native thread id, usable as the threadId of a thread-local hook; it is not the managed
        /// thread id.
        /// </summary>
        public static uint GetCurrentThreadId()
        {
            return Kernel32MethodClass.GetCurrentThreadId();
        }

        /// <summary>
        /// Returns the hook handle, or IntPtr.Zero on failure; the same handle is needed later for
        /// CallNextHookEx and UnhookWindowsHookEx.
        /// </summary>
        public static IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, uint threadId)
        {
            return Kernel32MethodClass.SetWindowsHookEx(idHook, lpfn, hInstance, threadId);
        }

        public static int UnhookWindowsHookEx(IntPtr idHook)
        {
            return Kernel32MethodClass.UnhookWindowsHookEx(idHook);
        }

        public static IntPtr CallNextHookEx(IntPtr idHook, int nCode, IntPtr wParam, IntPtr lParam)
        {
            return Kernel32MethodClass.CallNextHookEx(idHook, nCode, wParam, lParam);
        }

        /// <summary>
        /// Length in characters, not counting the terminating null, so a receiving buffer needs one
        /// more.
        /// </summary>
        public static int GetWindowTextLength(IntPtr hWnd)
        {
            return Kernel32MethodClass.GetWindowTextLength(hWnd);
        }

        /// <summary>
        /// The StringBuilder's capacity should be at least nMaxCount; the return is the number of
        /// characters copied, or 0 on failure.
        /// </summary>
        public static int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount)
        {
            return Kernel32MethodClass.GetClassName(hWnd, lpClassName, nMaxCount);
        }

        public static bool EnumChildWindows(IntPtr hWndParent, EnumChildProc lpEnumFunc, IntPtr lParam)
        {
            return Kernel32MethodClass.EnumChildWindows(hWndParent, lpEnumFunc, lParam);
        }

        public static IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem)
        {
            return Kernel32MethodClass.GetDlgItem(hDlg, nIDDlgItem);
        }

        public static bool SetWindowText(IntPtr hWnd, string lpString)
        {
            return Kernel32MethodClass.SetWindowText(hWnd, lpString);
        }

        public static int GetDlgCtrlID(IntPtr hwndCtl)
        {
            return Kernel32MethodClass.GetDlgCtrlID(hwndCtl);
        }

        /// <summary>
        /// Fails and returns false if the process already has a console.
        /// </summary>
        public static bool AllocConsole()
        {
            return Kernel32MethodClass.AllocConsole();
        }

        public static bool FreeConsole()
        {
            return Kernel32MethodClass.FreeConsole();
        }

        /// <summary>
        /// Passing add as true registers handlerRoutine; passing false removes it.
        /// </summary>
        public static bool SetConsoleCtrlHandler(HandlerRoutine handlerRoutine, bool add)
        {
            return Kernel32MethodClass.SetConsoleCtrlHandler(handlerRoutine, add);
        }
    }
}
