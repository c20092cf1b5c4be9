using System;
using System.Runtime.InteropServices;

namespace GladCoreLib
{
    /// <summary>
    /// Buffers that WOSSystem.dll allocates for its out-parameters go back to it through here.
    /// </summary>
    public static class WOSBufferPool
    {
        [DllImport("WOSSystem.dll")]
        private static extern void WOSBufferPool_Free(IntPtr p);

        public static void WBPFree(IntPtr p)
        {
            if (p != IntPtr.Zero) WOSBufferPool_Free(p);
        }
    }
}
