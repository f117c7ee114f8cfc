/*
 * Static helpers wrap SlimDX Direct3D 11 calls to create 3D and 2D textures and structured
 * buffers, to push CPU data into them and to copy GPU buffers back for reading. Most update paths
 * copy the caller's data into a temporary DataStream, derive the row and slice pitch from the
 * element size and the target extent, then call UpdateSubresource on the device's immediate
 * context. The array, single-voxel, brick and clear helpers all pin or build their data and then
 * pass it on to the generic UpdateSubTexture or UpdateBuffer.
 */
using System;
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.DXGI;
using SlimDX.Direct3D11;
using System.Runtime.InteropServices;
using Buffer = SlimDX.Direct3D11.Buffer;
using Device = SlimDX.Direct3D11.Device;

namespace TorneTro.Scene
{
    public class D3D
    {
        #region Creation of textures & buffers

        /// <summary>
        /// Default usage with no CPU access means the contents cannot be mapped, so they change
        /// only through context calls such as UpdateSubresource or GPU writes.
        /// </summary>
        public static Texture3D CreateTexture3D(Device device, SlimDX.DXGI.Format format, int dx, int dy, int dz, int mipLevels, BindFlags bindFlags = BindFlags.ShaderResource)
        {
            Texture3DDescription description = new Texture3DDescription()
            {
                BindFlags = bindFlags,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                Usage = ResourceUsage.Default,
                Format = format,
                Width = dx,
                Height = dy,
                Depth = dz,
                MipLevels = mipLevels
            };

            return new Texture3D(device, description);
        }

        /// <summary>
        /// Creates a single texture with one sample and no quality level, so it is not
        /// multisampled; unlike the 3D variant, option flags are passed through.
        /// </summary>
        public static Texture2D CreateTexture2D(Device device, SlimDX.DXGI.Format format, int dx, int dy,
            int mipLevels = 1, BindFlags bindFlags = BindFlags.ShaderResource, ResourceOptionFlags optionFlags = ResourceOptionFlags.None)
        {
            Texture2DDescription description = new Texture2DDescription()
            {
                BindFlags = bindFlags,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = optionFlags,
                Usage = ResourceUsage.Default,
                Format = format,
                Width = dx,
                Height = dy,
                MipLevels = mipLevels,
                ArraySize = 1,
                SampleDescription = new SampleDescription(1, 0)
            };

            return new Texture2D(device, description);
        }

        public static Buffer CreateBuffer<T>(Device device, int count = 1,
            DataStream stream = null,
            BindFlags bindFlags = BindFlags.UnorderedAccess, CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None,
            ResourceOptionFlags optionFlags = ResourceOptionFlags.StructuredBuffer, ResourceUsage resourceUsage = ResourceUsage.Default, int structureByteStride = -1)
        {
            // Size is count times the marshalled size of T; e.g. count 256 of a 16-byte struct
            // gives 4096 bytes. With the defaults, the stride equals that element size and -1
            // keeps it; a null stream gives no initial data.
            int byteCount = count * Marshal.SizeOf(typeof(T));

            BufferDescription bufferDescription = new BufferDescription()
            {
                BindFlags = bindFlags,
                CpuAccessFlags = cpuAccessFlags,
                OptionFlags = optionFlags,
                Usage = resourceUsage,
                SizeInBytes = byteCount,
                StructureByteStride = structureByteStride == -1 ? Marshal.SizeOf(typeof(T)) : structureByteStride
            };

            return new Buffer(device, stream, bufferDescription);
        }
        #endregion

        #region Buffer & texture Update functions

        /// <summary>
        /// Writes the struct's bytes into the effect's named constant buffer variable through
        /// SetRawValue, so the data goes into the effect's own copy rather than into a buffer
        /// mapped here.
        /// </summary>
        public static void UpdateConstantBuffer<T>(Device device, Effect effect, T dataStructure, string constantBufferName, Buffer cbuffer) where T : struct
        {
            int byteCount = Marshal.SizeOf(typeof(T));

            using (DataStream dataStream = new DataStream(byteCount, true, true))
            {
                dataStream.Write(dataStructure);
                // Rewinds to the start so SetRawValue reads the bytes that were just written.
                dataStream.Position = 0;
                effect.GetConstantBufferByName(constantBufferName).SetRawValue(dataStream, (int)dataStream.Length);
            }
        }

        /// <summary>
        /// Maps cbuffer with WriteDiscard, so the buffer must be dynamic with CPU write access; its
        /// whole previous contents are dropped and replaced by the struct's bytes.
        /// </summary>
        public static void UpdateConstantBuffer<T>(Device device, T dataStructure, Buffer cbuffer) where T : struct
        {
            int byteCount = Marshal.SizeOf(typeof(T));

            using (DataStream dataStream = new DataStream(byteCount, true, true))
            {
                dataStream.Write(dataStructure);
                dataStream.Position = 0;

                // The struct's bytes are first copied into a managed array, and that array is then
                // written into the mapped memory.
                byte[] dataBytes = new byte[dataStream.Length];

                dataStream.ReadRange(dataBytes, 0, (int)dataStream.Length);

                var db = device.ImmediateContext.MapSubresource(cbuffer, MapMode.WriteDiscard, SlimDX.Direct3D11.MapFlags.None);

                db.Data.WriteRange(dataBytes);

                // Each map must be matched by an unmap before the GPU can use the buffer again.
                device.ImmediateContext.UnmapSubresource(cbuffer, 0);
            }
        }

        /// <summary>
        /// Pitches assume each mip's width and height are the base size divided by 2^mipLevel,
        /// rounded down; e.g. width 64 at mip 2 gives 16 elements per row. data must hold tightly
        /// packed elements covering that whole mip.
        /// </summary>
        public static void UpdateTexture<T>(Device device, Texture3D texture, int mipLevel, IntPtr data, int count)
        {
            int elementSize = Marshal.SizeOf(typeof(T));
            DataStream dataStream = new DataStream(count * elementSize, true, true);

            dataStream.WriteRange(data, count * elementSize);
            dataStream.Position = 0;

            int divisor = 1 << mipLevel;

            int elementWidth = texture.Description.Width / divisor;
            int elementHeight = texture.Description.Height / divisor;

            int rowPitch = elementSize * elementWidth;
            int slicePitch = rowPitch * elementHeight;

            device.ImmediateContext.UpdateSubresource(new DataBox(rowPitch, slicePitch, dataStream), texture, mipLevel);
            // Disposing right after the call works because UpdateSubresource copies the source
            // data before it returns.
            dataStream.Dispose();
        }

        public static void UpdateSubTexture<T>(Device device, Texture3D texture, int mipLevel, ResourceRegion region, IntPtr data, int count)
        {
            int elementSize = Marshal.SizeOf(typeof(T));
            DataStream dataStream = new DataStream(count * elementSize, true, true);
            dataStream.WriteRange(data, count * elementSize);
            dataStream.Position = 0;
            // Pitches come from the region's extent, so data must be packed exactly to the region;
            // e.g. an 8x8x8 region of ushort gives a rowPitch of 16 and a slicePitch of 128 bytes.
            int rowPitch = elementSize * (region.Right - region.Left);
            int slicePitch = rowPitch * (region.Bottom - region.Top);

            device.ImmediateContext.UpdateSubresource(new DataBox(rowPitch, slicePitch, dataStream), texture, mipLevel, region);
            dataStream.Dispose();
        }

        public unsafe static void UpdateSubTexture(Device device, Texture3D texture, int mipLevel, ResourceRegion region, byte[] data, int count)
        {
            // Pins the array so the garbage collector cannot move it while its address is in use
            // by the generic overload.
            fixed (byte* dataPtr = data)
            {
                UpdateSubTexture<byte>(device, texture, mipLevel, region, (IntPtr)dataPtr, count);
            }
        }

        public unsafe static void UpdateSubTexture(Device device, Texture3D texture, int mipLevel, ResourceRegion region, ushort[] data, int count)
        {
            fixed (ushort* dataPtr = data)
            {
                UpdateSubTexture<ushort>(device, texture, mipLevel, region, (IntPtr)dataPtr, count);
            }
        }

        /// <summary>
        /// Writes a single voxel through a 1x1x1 region at pos; only the x, y and z of Position are
        /// used.
        /// </summary>
        public static void UpdateSubTexture(Device device, Texture3D texture, int mipLevel, Position pos, ushort data)
        {
            int px = (int)pos.x;
            int py = (int)pos.y;
            int pz = (int)pos.z;
            ResourceRegion region = new ResourceRegion(px, py, pz, px + 1, py + 1, pz + 1);

            UpdateSubTexture(device, texture, mipLevel, region, new ushort[1] { data }, 1);
        }

        public static void UpdateSubTexture(Device device, Texture3D texture, int mipLevel, Position pos, byte data)
        {
            int px = (int)pos.x;
            int py = (int)pos.y;
            int pz = (int)pos.z;
            ResourceRegion region = new ResourceRegion(px, py, pz, px + 1, py + 1, pz + 1);

            UpdateSubTexture(device, texture, mipLevel, region, new byte[1] { data }, 1);
        }

        public static void UpdateBuffer<T>(Device device, Buffer buffer, IntPtr data, int offset, int count)
        {
            int elementSize = Marshal.SizeOf(typeof(T));

            DataStream dataStream = new DataStream(count * elementSize, true, true);
            dataStream.WriteRange(data, count * elementSize);
            dataStream.Position = 0;

            //UpdateSubresource in Buffer are required to be passed using ResourceRegion
            ResourceRegion r = new ResourceRegion(elementSize * offset, 0, 0, elementSize * offset + count * elementSize, 1, 1);

            // The DataBox pitches play no part for a one-dimensional buffer, so 1 is passed for
            // both.
            device.ImmediateContext.UpdateSubresource(new DataBox(1, 1, dataStream), buffer, 0, r);
            dataStream.Dispose();

        }

        public static void UpdateBuffer(Device device, Buffer buffer, int[] data, int offset, int count)
        {
            int elementSize = sizeof(int);
            int numBytes = count * elementSize;

            DataStream dataStream = new DataStream(numBytes, true, true);
            // Writes the first count ints of data, starting at data[0]; offset only places them in
            // the destination buffer.
            dataStream.WriteRange(data, 0, count);
            dataStream.Position = 0;

            //UpdateSubresource in Buffer are required to be passed using ResourceRegion
            ResourceRegion r =
                new ResourceRegion(elementSize * offset, 0, 0, elementSize * offset + numBytes, 1, 1);

            device.ImmediateContext.UpdateSubresource(new DataBox(1, 1, dataStream), buffer, 0, r);
            dataStream.Dispose();

        }

        /// <summary>
        /// Builds count copies of value and writes them starting at element offset, so a range of
        /// the buffer is set to one repeated value.
        /// </summary>
        public unsafe static void ClearBuffer(Device device, Buffer buffer, uint value, int offset, int count)
        {
            uint[] data = new uint[count];

            for (int i = 0; i < count; i++)
            {
                data[i] = value;
            }

            fixed (uint* dataPtr = data)
            {
                UpdateBuffer<uint>(device, buffer, (IntPtr)dataPtr, offset, count);
            }
        }

        public static void ClearMipTexture(Device device, Texture3D texture, byte value)
        {
            // The mip count per axis is floor(log2(size)) + 1, e.g. 256 gives 9 and 100 gives 7;
            // the largest axis sets the total.
            int numMipMaxX = (int)Math.Floor(Math.Log(texture.Description.Width, 2)) + 1;
            int numMipMaxY = (int)Math.Floor(Math.Log(texture.Description.Height, 2)) + 1;
            int numMipMaxZ = (int)Math.Floor(Math.Log(texture.Description.Depth, 2)) + 1;

            int maxNumMips = Math.Max(numMipMaxX, Math.Max(numMipMaxY, numMipMaxZ));

            //start updating from smallest mip
            for (int i = 0; i < maxNumMips; i++)
            {
                // Runs from the smallest mip down to level 0, and assumes the texture holds that
                // full mip chain.
                int mipLevel = maxNumMips - 1 - i;
                // Each level halves the size and clamps it at 1, e.g. a width of 8 at level 4
                // gives 1, so smaller axes stay valid while the largest axis still has levels
                // left.
                int width = Math.Max(1, texture.Description.Width >> mipLevel);
                int height = Math.Max(1, texture.Description.Height >> mipLevel);
                int depth = Math.Max(1, texture.Description.Depth >> mipLevel);
                int voxelCount = width * height * depth;
                byte[] data = new byte[voxelCount];
                for (int j = 0; j < voxelCount; j++)
                {
                    data[j] = value;
                }
                ResourceRegion region = new ResourceRegion(0, 0, 0, width, height, depth);
                UpdateSubTexture(device, texture, mipLevel, region, data, voxelCount);
            }
        }

        /// <summary>
        /// Same as the byte overload, but fills 16-bit textures.
        /// </summary>
        public static void ClearMipTexture(Device device, Texture3D texture, ushort value)
        {
            int numMipMaxX = (int)Math.Floor(Math.Log(texture.Description.Width, 2)) + 1;
            int numMipMaxY = (int)Math.Floor(Math.Log(texture.Description.Height, 2)) + 1;
            int numMipMaxZ = (int)Math.Floor(Math.Log(texture.Description.Depth, 2)) + 1;

            int maxNumMips = Math.Max(numMipMaxX, Math.Max(numMipMaxY, numMipMaxZ));

            //start updating from smallest mip
            for (int i = 0; i < maxNumMips; i++)
            {
                int mipLevel = maxNumMips - 1 - i;
                int width = Math.Max(1, texture.Description.Width >> mipLevel);
                int height = Math.Max(1, texture.Description.Height >> mipLevel);
                int depth = Math.Max(1, texture.Description.Depth >> mipLevel);
                int voxelCount = width * height * depth;
                ushort[] data = new ushort[voxelCount];
                for (int j = 0; j < voxelCount; j++)
                {
                    data[j] = value;
                }
                ResourceRegion region = new ResourceRegion(0, 0, 0, width, height, depth);
                UpdateSubTexture(device, texture, mipLevel, region, data, voxelCount);
            }
        }

        /// <summary>
        /// Copies one brick into an atlas texture at mip 0. freePos counts brick slots, scaled by
        /// brickSizeWithBorder into voxels; e.g. slot (2, 0, 1) with size 10 covers x 20 to 30, y 0
        /// to 10 and z 10 to 20.
        /// </summary>
        public unsafe static void UpdateTextureBrick(Device device, Texture3D texture, Brick brick,
            Position freePos, int brickSizeWithBorder)
        {
            fixed (byte* dataPtr = brick.Data)
            {
                int mipLevel = 0;
                int beginX = brickSizeWithBorder * (int)freePos.x;
                int beginY = brickSizeWithBorder * (int)freePos.y;
                int beginZ = brickSizeWithBorder * (int)freePos.z;

                // The brick bytes are read as 16-bit values, so there are half as many elements as
                // bytes.
                int numElements = brick.Data.Length / 2;

                ResourceRegion r = new ResourceRegion(
                    beginX, beginY, beginZ,
                    beginX + brickSizeWithBorder, beginY + brickSizeWithBorder, beginZ + brickSizeWithBorder);

                // When the brick would run past any edge of the texture, the debugger breaks in
                // and nothing is written.
                if (beginX + brickSizeWithBorder > texture.Description.Width ||
                    beginY + brickSizeWithBorder > texture.Description.Height ||
                    beginZ + brickSizeWithBorder > texture.Description.Depth)
                    System.Diagnostics.Debugger.Break();
                else
                    UpdateSubTexture<ushort>(device, texture, mipLevel, r, (IntPtr)dataPtr, numElements);
            }
        }

        #endregion

        #region Reading buffers & textures back into CPU

        /// <summary>
        /// bufferCpu must be a staging buffer with CPU read access that matches buffer, since
        /// CopyResource needs matching resources and only staging resources can be mapped for
        /// reading; the Map with Read waits until the copy is done.
        /// </summary>
        public static byte[] ReadBuffer(Device device, Buffer buffer, Buffer bufferCpu, int byteCount)
        {
            byte[] data = new byte[byteCount];

            // Copy the buffer into bufferCpu so we can read the contents of the GPU buffer
            device.ImmediateContext.CopyResource(buffer, bufferCpu);

            // Read the contents of the buffer into a byte[]
            DataBox dataBox = device.ImmediateContext.MapSubresource(bufferCpu, MapMode.Read, SlimDX.Direct3D11.MapFlags.None);
            // byteCount must not exceed the size of the mapped buffer.
            dataBox.Data.Read(data, 0, byteCount);
            device.ImmediateContext.UnmapSubresource(bufferCpu, 0);

            return data;
        }

        /// <summary>
        /// Reinterprets the bytes as native-endian uints; bytes beyond the last multiple of 4 are
        /// dropped, e.g. 10 bytes give 2 values.
        /// </summary>
        public unsafe static uint[] ByteArrayToUIntArray(byte[] bytes)
        {
            uint[] intArray = new uint[bytes.Length / 4];

            fixed (byte* pIn = bytes)
            {
                uint* pOut = (uint*)pIn;
                for (int i = 0; i < intArray.Length; i++)
                {
                    intArray[i] = pOut[i];
                }
            }

            return intArray;
        }
        #endregion
    }
}
