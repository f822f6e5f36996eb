using System;

namespace DotNetAgent.Util
{
    public static class ProcessUtility
    {
        /// <summary>
        /// Pointer size is 8 bytes only in a 64-bit process.
        /// </summary>
        public static bool Is64BitProcess { get { return (IntPtr.Size == 8); } }
    }
}
