// Stand-in for SlimDX (.NET bindings of Direct3D 11), which is Windows-only native code that no registry serves here.
// Math and memory streams work for real; see Direct3D11.cs for the device.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SlimDX
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    // row vectors: a point times the matrix
    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix Scaling(float x, float y, float z)
        {
            return new Matrix { M11 = x, M22 = y, M33 = z, M44 = 1 };
        }

        public static Matrix Translation(float x, float y, float z)
        {
            return new Matrix { M11 = 1, M22 = 1, M33 = 1, M41 = x, M42 = y, M43 = z, M44 = 1 };
        }

        public static Matrix Translation(Vector3 amount)
        {
            return Translation(amount.X, amount.Y, amount.Z);
        }

        public static unsafe Matrix operator *(Matrix left, Matrix right)
        {
            var result = new Matrix();
            float* a = &left.M11, b = &right.M11, r = &result.M11;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j];
            return result;
        }
    }

    // a stream over memory: its own, or the bytes of a mapped resource
    public class DataStream : MemoryStream
    {
        /// <summary>
        /// canRead and canWrite are ignored and the memory is a managed array, so the stream is
        /// always readable and writable, unlike SlimDX, which refuses writes to a stream made
        /// without canWrite.
        /// </summary>
        public DataStream(long sizeInBytes, bool canRead, bool canWrite)
            : this(new byte[sizeInBytes])
        {
        }

        internal DataStream(byte[] data)
            : base(data, 0, data.Length, true, true)
        {
        }

        public void Write<T>(T value) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            if (Position + size > Length)
                throw new EndOfStreamException();
            var handle = GCHandle.Alloc(GetBuffer(), GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject() + (int)Position, false);
            }
            finally
            {
                handle.Free();
            }
            Position += size;
        }

        public void WriteRange(IntPtr source, long count)
        {
            Marshal.Copy(source, GetBuffer(), (int)Position, (int)count);
            Position += count;
        }

        public void WriteRange<T>(T[] data) where T : struct
        {
            WriteRange(data, 0, data.Length);
        }

        public void WriteRange<T>(T[] data, int offset, int count) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            System.Buffer.BlockCopy(data, offset * size, GetBuffer(), (int)Position, count * size);
            Position += count * size;
        }

        public int ReadRange<T>(T[] buffer, int offset, int count) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            count = (int)Math.Min(count, (Length - Position) / size);
            System.Buffer.BlockCopy(GetBuffer(), (int)Position, buffer, offset * size, count * size);
            Position += count * size;
            return count;
        }
    }

    public class DataBox
    {
        public DataBox(int rowPitch, int slicePitch, DataStream data)
        {
            RowPitch = rowPitch;
            SlicePitch = slicePitch;
            Data = data;
        }

        public int RowPitch { get; private set; }
        public int SlicePitch { get; private set; }
        public DataStream Data { get; private set; }
    }
}
