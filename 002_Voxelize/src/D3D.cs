/*
 * Static helpers that wrap SlimDX Direct3D 11 resource creation and CPU-to-GPU uploads, each
 * filling in a resource description with defaults or turning a managed value or native pointer
 * into a DataStream sized from Marshal.SizeOf of the element type. The texture and buffer creators
 * only build descriptions and return the new resource, so the caller owns and disposes it. The
 * Update methods copy raw data into a temporary stream, work out row and depth pitches for the
 * target resource, then hand the data to the immediate context.
 */
using System;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.D3DCompiler;
using Buffer = SlimDX.Direct3D11.Buffer;

namespace Voxelize
{
    public class D3D
    {
        /// <summary>
        /// Every field of the description comes from the parameters; in Direct3D 11 a mipLevels of
        /// 0 asks for the full mip chain, which is how the volume texture is created, while the
        /// staging copy asks for exactly 1.
        /// </summary>
        public static Texture3D CreateTexture3D(
            Device device, SlimDX.DXGI.Format format,
            int dx, int dy, int dz, int mipLevels,
            BindFlags bindFlags = BindFlags.ShaderResource,
            CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None,
            ResourceUsage resourceUsage = ResourceUsage.Default)
        {
            return new Texture3D(device,
                     new Texture3DDescription
                     {
                         BindFlags = bindFlags,
                         CpuAccessFlags = cpuAccessFlags,
                         OptionFlags = ResourceOptionFlags.None,
                         Usage = resourceUsage,
                         Format = format,
                         Width = dx,
                         Height = dy,
                         Depth = dz,
                         MipLevels = mipLevels,
                     });
        }
        /// <summary>
        /// Builds a single-slice, non-multisampled texture with default usage and no CPU access, so
        /// it can only be filled or read back through the GPU.
        /// </summary>
        public static Texture2D CreateTexture2D(
            Device device, SlimDX.DXGI.Format format,
            int dx, int dy, int mipLevels = 1,
            BindFlags bindFlags = BindFlags.ShaderResource,
            ResourceOptionFlags optionFlags = ResourceOptionFlags.None)
        {
            return new Texture2D(device,
                           new Texture2DDescription
                           {
                               BindFlags = bindFlags,
                               CpuAccessFlags = CpuAccessFlags.None,
                               OptionFlags = optionFlags,
                               Usage = ResourceUsage.Default,
                               Format = format,
                               Width = dx, Height = dy, MipLevels = mipLevels, ArraySize = 1,
                               SampleDescription = new SlimDX.DXGI.SampleDescription(1, 0)
                           });
        }

        /// <summary>
        /// Size is count times the marshalled size of T, and a stride of -1 falls back to that same
        /// size; for example CreateBuffer&lt;float&gt; with count 300 gives a 1200-byte buffer with
        /// a 4-byte stride.
        /// </summary>
        public static Buffer CreateBuffer<T>(
            Device device, int count = 1, DataStream stream = null,
            BindFlags bindFlags = BindFlags.UnorderedAccess,
            CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None,
            ResourceOptionFlags optionFlags = ResourceOptionFlags.StructuredBuffer,
            ResourceUsage resourceUsage = ResourceUsage.Default,
            int structureByteStride = -1)
        {
            return new Buffer(device, stream,
                new BufferDescription
                {
                    BindFlags = bindFlags,
                    CpuAccessFlags = cpuAccessFlags,
                    OptionFlags = optionFlags,
                    Usage = resourceUsage,

                    SizeInBytes = count * System.Runtime.InteropServices.Marshal.SizeOf(typeof(T)),
                    StructureByteStride = (structureByteStride == -1) ? System.Runtime.InteropServices.Marshal.SizeOf(typeof(T)) : structureByteStride
                });
        }

        /// <summary>
        /// Writes the struct's marshalled bytes into the effect's own constant buffer named
        /// constantBufferName, so the values reach the GPU when an effect pass is next applied.
        /// </summary>
        public static void UpdateConstantBuffer<T>
            (Device device, Effect effect, T dataStructure,
             string constantBufferName, Buffer cbuffer)
            where T : struct
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            using (var stream = new DataStream(size, true, true))
            {
                stream.Write(dataStructure);
                stream.Position = 0;
                effect.GetConstantBufferByName(constantBufferName).SetRawValue(stream, (int)stream.Length);
            }
        }

        /// <summary>
        /// Maps the buffer with WriteDiscard, which requires a Dynamic buffer with CPU write
        /// access, then overwrites it with the struct's bytes and unmaps.
        /// </summary>
        public static void UpdateConstantBuffer
            <T>(Device device, T dataStructure, Buffer cbuffer)
            where T : struct
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            using (var stream = new DataStream(size, true, true))
            {
                stream.Write(dataStructure);
                stream.Position = 0;

                // The struct bytes are copied to a managed array first so they can be written into
                // the mapped pointer in one call.
                byte[] bytes = new byte[stream.Length];
                stream.ReadRange(bytes, 0, (int)stream.Length);

                var dataBox = device.ImmediateContext.MapSubresource(cbuffer, MapMode.WriteDiscard, MapFlags.None);
                dataBox.Data.WriteRange(bytes);
                device.ImmediateContext.UnmapSubresource(cbuffer, 0);
            }
        }

        /// <summary>
        /// Uploads count elements of T from a native pointer into the whole of one mip level; the
        /// caller must keep that memory valid and sized for the level.
        /// </summary>
        public static void UpdateTexture<T>(Device device, Texture3D texture, int mipLevel, IntPtr data, int count)
        {
            var size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));

            var bytes = count * size;
            DataStream stream = new DataStream(bytes, true, true);
            stream.WriteRange(data, bytes);
            stream.Position = 0;

            // Mip sizes halve per level with integer division; for a 400-wide texture, level 1 is
            // 200 wide and level 2 is 100.
            var div = (1 << mipLevel);
            int w = texture.Description.Width / div;
            int h = texture.Description.Height / div;

            // Pitches assume tightly packed rows: with ushort texels at level 0 of a 400x400
            // slice, rowPitch is 800 bytes and depthPitch 320000.
            var rowPitch = size * w;
            var depthPitch = rowPitch * h;
            device.ImmediateContext.UpdateSubresource(new DataBox(rowPitch, depthPitch, stream), texture, mipLevel);
            stream.Dispose();
        }

        /// <summary>
        /// Same upload as UpdateTexture but limited to a region, so the pitches come from the
        /// region's width and height rather than the mip size.
        /// </summary>
        public static void UpdateSubTexture<T>(Device device, Texture3D texture, int mipLevel, ResourceRegion region, IntPtr data, int count)
        {
            var size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));

            var bytes = count * size;
            DataStream stream = new DataStream(bytes, true, true);
            stream.WriteRange(data, bytes);
            stream.Position = 0;

            var rowPitch = size * (region.Right - region.Left);
            var depthPitch = rowPitch * (region.Bottom - region.Top);

            device.ImmediateContext.UpdateSubresource(new DataBox(rowPitch, depthPitch, stream), texture, mipLevel, region);
            stream.Dispose();
        }

        /// <summary>
        /// Writes count elements of T starting at element offset; for a buffer the region is
        /// measured in bytes on its first axis.
        /// </summary>
        public static void UpdateBuffer<T>(Device device, Buffer buffer, IntPtr data, int offset, int count)
        {
            var size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));

            var bytes = count * size;
            DataStream stream = new DataStream(bytes, true, true);
            stream.WriteRange(data, bytes);
            stream.Position = 0;

            // Buffers have no rows or slices, so the pitches are given a placeholder value of 1.
            var rowPitch = 1;
            var depthPitch = rowPitch;

            // For example offset 2 and count 3 with float elements cover bytes 8 up to 20.
            var region = new ResourceRegion(offset * size, 0, 0,
                                offset * size + bytes, 1, 1);

            device.ImmediateContext.UpdateSubresource(new DataBox(rowPitch, depthPitch, stream), buffer, 0, region);
            stream.Dispose();

        }
    }
}
