/*
 * Copies strings into ANSI buffers in COM task memory for native calls, and frees them again. Each
 * array from Allocate should pass through Release once.
 */
using System;

namespace System.Runtime.InteropServices
{
    public class UnmanagedPointers
    {
        public static IntPtr[] Allocate(string[] values)
        {
            // Empty or null input gets an empty array, so Release then frees nothing.
            if (values == null || values.Length == 0)
                return new IntPtr[0];

            IntPtr[] pointers = new IntPtr[values.Length];
            for (int index = 0; index < pointers.Length; index++)
            {
                // A null element yields IntPtr.Zero, which FreeCoTaskMem ignores.
                pointers[index] = Marshal.StringToCoTaskMemAnsi(values[index]);
            }
            return pointers;
        }

        /// <summary>
        /// A null array, as when Allocate was never reached, releases nothing.
        /// </summary>
        public static void Release(IntPtr[] pointers)
        {
            if (pointers == null)
                return;

            try
            {
                for (int index = 0; index < pointers.Length; index++)
                {
                    Marshal.FreeCoTaskMem(pointers[index]);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
