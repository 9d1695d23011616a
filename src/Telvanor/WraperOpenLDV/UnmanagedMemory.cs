using System;
using System.Runtime.InteropServices;

namespace Telvanor.WraperOpenLDV
{
    /// <summary>
    /// Unmanaged memory for the message buffers and lists.
    /// </summary>
    public static unsafe class UnmanagedMemory
    {
        /// <summary>
        /// Entry of the local node; the wrapper holds none, so it stays null.
        /// </summary>
        public static void* LocalNode;

        /// <summary>
        /// Allocates size bytes; the memory is not cleared.
        /// </summary>
        public static void* Alloc(uint size)
        {
            return Marshal.AllocHGlobal((IntPtr)size).ToPointer();
        }

        public static void delete(void* p, uint size)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        public static void free(void* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }
    }
}
