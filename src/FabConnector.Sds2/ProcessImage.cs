using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FabConnector.Sds2
{
    /// <summary>The executable behind a process id, for telling one SDS2 install's process from
    /// another.</summary>
    public static class ProcessImage
    {
        /// <summary>
        /// Limited access suffices for the image-name query and is granted on more processes than
        /// full query access.
        /// </summary>
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>Path to the executable, or null when it can't be read.</summary>
        public static string PathOf(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            // Zero means the open failed, e.g. process gone or access denied.
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                // Flags 0 requests a Win32 path, not a native one.
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }
    }
}
