/*
 * Converts a value type to and from its marshalled byte image on a stream. Each call sizes a byte
 * array with Marshal.SizeOf and pins it with a GCHandle, so the marshaller can copy through a
 * fixed address. The pin is released in a finally block, even if the copy throws.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace VoxelLib
{
    // a struct as its marshalled bytes, read from and written to a stream
    public static class Struct
    {
        public static T RawDeserialize<T>(Stream stream) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf(typeof(T))];
            // Read may return fewer bytes than asked, so this loops until the array is full. A
            // zero return before that means the stream ended inside the struct, and the method
            // throws rather than return a partly filled value.
            for (int read = 0, count; read < bytes.Length; read += count)
                if ((count = stream.Read(bytes, read, bytes.Length - read)) == 0)
                    throw new EndOfStreamException();
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        public static void RawSerialize<T>(T value, Stream stream) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                // false because the array is freshly allocated and holds no earlier structure
                // whose memory would need freeing.
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            // Written after the pin is freed, since the stream only needs the array's contents,
            // not its address.
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
