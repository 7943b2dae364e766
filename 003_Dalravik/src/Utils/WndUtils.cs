using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Dalravik.Utils
{
    public static class WndUtils
    {
        const int STD_INPUT_HANDLE = -10;
        const uint ENABLE_QUICK_EDIT_MODE = 0x0040, ENABLE_EXTENDED_FLAGS = 0x0080;

        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GetStdHandle(int nStdHandle);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

        /// <summary>
        /// Turns the console's QuickEdit off, so a mouse click in the window no longer pauses the
        /// program's output. Throws Win32Exception without a console.
        /// </summary>
        public static void ConsoleClickOff()
        {
            var handle = GetStdHandle(STD_INPUT_HANDLE);
            if (!GetConsoleMode(handle, out var mode) || !SetConsoleMode(handle, (mode & ~ENABLE_QUICK_EDIT_MODE) | ENABLE_EXTENDED_FLAGS))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
