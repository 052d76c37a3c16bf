/*
 * Reads and writes four-byte floats at a byte offset from a raw pointer by copying through a
 * managed byte buffer, using the machine's byte order through BitConverter.
 */
using System;
using System.Runtime.InteropServices;

namespace AllCars4x4
{
    public sealed class HandlingMemory : IHandlingMemory
    {
        public float ReadFloat(IntPtr handling, int offset)
        {
            byte[] bytes = new byte[4];
            Marshal.Copy(IntPtr.Add(handling, offset), bytes, 0, bytes.Length);
            return BitConverter.ToSingle(bytes, 0);
        }

        public void WriteFloat(IntPtr handling, int offset, float value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Marshal.Copy(bytes, 0, IntPtr.Add(handling, offset), bytes.Length);
        }
    }
}
