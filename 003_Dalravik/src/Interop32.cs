using System.Runtime.InteropServices;

namespace Dalravik
{
    /// <summary>
    /// Win32 calls.
    /// </summary>
    public static class Interop32
    {
        /// <summary>
        /// The process ids into buf (bytes long); returned gives the bytes written.
        /// </summary>
        [DllImport("psapi.dll", EntryPoint = "EnumProcesses")]
        public static extern bool AllProcIds([Out] int[] buf, int bytes, out int returned);

        [DllImport("kernel32.dll")]
        public static extern int GetCurrentThreadId();
    }
}
