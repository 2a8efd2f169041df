using System;
using System.Runtime.InteropServices;

namespace DordeNex
{
    public static class ByteConvertHelper
    {
        /// <summary>
        /// The bytes of a value as it lies in memory: a float gives its 4 bytes.
        /// </summary>
        public static byte[] Object2Bytes(object obj)
        {
            var size = Marshal.SizeOf(obj);
            var bytes = new byte[size];
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(obj, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return bytes;
        }
    }
}
