// Stand-in for SlimDX.Direct3D11: no GPU. The device keeps each buffer's and texture's bytes in memory, per mip level,
// and moves them for real on update, copy and map; drawing, states, views, input layouts and effects take their calls
// and do nothing, so no shader is run and nothing is rasterized here.
using System;
using System.Text.RegularExpressions;
using SlimDX.D3DCompiler;
using SlimDX.DXGI;

namespace SlimDX.Direct3D11
{
    public enum DriverType { Hardware = 1 }

    public enum DeviceCreationFlags { BgraSupport = 32 }

    public enum FeatureLevel { Level_11_0 = 0xb000 }

    public enum BindFlags { None = 0, VertexBuffer = 1, IndexBuffer = 2, ConstantBuffer = 4, ShaderResource = 8, RenderTarget = 32, UnorderedAccess = 128 }

    public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }

    public enum ResourceOptionFlags { None = 0, Shared = 2, StructuredBuffer = 64 }

    public enum ResourceUsage { Default = 0, Dynamic = 2, Staging = 3 }

    public enum CullMode { None = 1 }

    public enum FillMode { Solid = 3 }

    public enum PrimitiveTopology { TriangleList = 4 }

    public enum MapMode { Read = 1, WriteDiscard = 4 }

    public enum MapFlags { None = 0 }

    public class DeviceChild : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class Device
    {
        /// <summary>
        /// The driver type, flags and feature levels are ignored and creation never fails here,
        /// whereas SlimDX creates the device they ask for and throws when no adapter can.
        /// </summary>
        public Device(DriverType driverType, DeviceCreationFlags flags, params FeatureLevel[] featureLevels)
        {
            ImmediateContext = new DeviceContext();
        }

        public DeviceContext ImmediateContext { get; private set; }
    }

    // the bytes of each mip level, x fastest, then y, then z
    public class Resource : DeviceChild
    {
        internal byte[][] Levels;
        internal int[] RowPitch, SlicePitch;
        internal int ElementSize;

        internal void Allocate(int elementSize, int width, int height, int depth, int mipLevels)
        {
            if (mipLevels == 0)
                while (Math.Max(width, Math.Max(height, depth)) >> mipLevels > 0)
                    mipLevels++;
            ElementSize = elementSize;
            Levels = new byte[mipLevels][];
            RowPitch = new int[mipLevels];
            SlicePitch = new int[mipLevels];
            for (int i = 0; i < mipLevels; i++)
            {
                RowPitch[i] = elementSize * Math.Max(1, width >> i);
                SlicePitch[i] = RowPitch[i] * Math.Max(1, height >> i);
                Levels[i] = new byte[(long)SlicePitch[i] * Math.Max(1, depth >> i)];
            }
        }

        internal static int SizeOf(Format format)
        {
            switch (format)
            {
                case Format.R16_UInt:
                    return 2;
                case Format.R32G32B32_Float:
                    return 12;
                default:
                    return 4;
            }
        }

        internal int Offset(int level, int x, int y, int z)
        {
            return z * SlicePitch[level] + y * RowPitch[level] + x * ElementSize;
        }

        internal ResourceRegion Whole(int level)
        {
            return new ResourceRegion(0, 0, 0, RowPitch[level] / ElementSize, SlicePitch[level] / RowPitch[level], Levels[level].Length / SlicePitch[level]);
        }
    }

    public struct BufferDescription
    {
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
        public int SizeInBytes, StructureByteStride;
    }

    public class Buffer : Resource
    {
        public Buffer(Device device, BufferDescription description)
            : this(device, null, description)
        {
        }

        public Buffer(Device device, DataStream data, BufferDescription description)
        {
            Allocate(1, description.SizeInBytes, 1, 1, 1);
            if (data != null)
                data.Read(Levels[0], 0, description.SizeInBytes);
        }
    }

    public struct Texture2DDescription
    {
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
        public ResourceUsage Usage;
        public Format Format;
        public int Width, Height, MipLevels, ArraySize;
        public SampleDescription SampleDescription;
    }

    public class Texture2D : Resource
    {
        public Texture2D(Device device, Texture2DDescription description)
        {
            // ArraySize and SampleDescription are ignored here, so one slice is allocated whatever
            // the description asks for, unlike Direct3D, which allocates ArraySize slices.
            Allocate(SizeOf(description.Format), description.Width, description.Height, 1, description.MipLevels);
        }
    }

    public struct Texture3DDescription
    {
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
        public ResourceUsage Usage;
        public Format Format;
        public int Width, Height, Depth, MipLevels;
    }

    public class Texture3D : Resource
    {
        public Texture3D(Device device, Texture3DDescription description)
        {
            Description = description;
            Allocate(SizeOf(description.Format), description.Width, description.Height, description.Depth, description.MipLevels);
        }

        public Texture3DDescription Description { get; private set; }
    }

    public struct ResourceRegion
    {
        public int Left, Top, Front, Right, Bottom, Back;

        public ResourceRegion(int left, int top, int front, int right, int bottom, int back)
        {
            Left = left;
            Top = top;
            Front = front;
            Right = right;
            Bottom = bottom;
            Back = back;
        }
    }

    public class DeviceContext
    {
        public RasterizerWrapper Rasterizer { get; } = new RasterizerWrapper();
        public OutputMergerWrapper OutputMerger { get; } = new OutputMergerWrapper();
        public InputAssemblerWrapper InputAssembler { get; } = new InputAssemblerWrapper();

        /// <summary>
        /// The target's bytes keep their values here, whereas Direct3D fills every texel of the
        /// view with the colour.
        /// </summary>
        public void ClearRenderTargetView(RenderTargetView view, System.Drawing.Color color)
        {
        }

        public void DrawIndexed(int indexCount, int startIndexLocation, int baseVertexLocation)
        {
        }

        public void Flush()
        {
        }

        public void UpdateSubresource(DataBox source, Resource resource, int subresource)
        {
            UpdateSubresource(source, resource, subresource, resource.Whole(subresource));
        }

        public void UpdateSubresource(DataBox source, Resource resource, int subresource, ResourceRegion region)
        {
            Copy(source.Data.GetBuffer(), (int)source.Data.Position, source.RowPitch, source.SlicePitch,
                 resource, subresource, region.Left, region.Top, region.Front, region, resource.ElementSize);
        }

        public void CopyResource(Resource source, Resource destination)
        {
            for (int i = 0; i < source.Levels.Length; i++)
                Array.Copy(source.Levels[i], destination.Levels[i], source.Levels[i].Length);
        }

        public void CopySubresourceRegion(Resource source, int sourceSubresource, ResourceRegion region,
                                          Resource destination, int destinationSubresource, int x, int y, int z)
        {
            Copy(source.Levels[sourceSubresource], source.Offset(sourceSubresource, region.Left, region.Top, region.Front),
                 source.RowPitch[sourceSubresource], source.SlicePitch[sourceSubresource],
                 destination, destinationSubresource, x, y, z, region, source.ElementSize);
        }

        public DataBox MapSubresource(Resource resource, int mipSlice, int arraySlice, MapMode mode, MapFlags flags)
        {
            // Mode, flags, arraySlice and the resource's CPU access are ignored here. Any resource
            // maps, and the stream runs over the level's own bytes, so WriteDiscard keeps the old
            // contents. Direct3D instead needs matching CPU access flags and leaves the contents
            // undefined after a discard.
            return new DataBox(resource.RowPitch[mipSlice], resource.SlicePitch[mipSlice], new DataStream(resource.Levels[mipSlice]));
        }

        public DataBox MapSubresource(Resource resource, MapMode mode, MapFlags flags)
        {
            return MapSubresource(resource, 0, 0, mode, flags);
        }

        /// <summary>
        /// Nothing is committed here, because writes through the mapped stream have already landed
        /// in the level's bytes; in Direct3D they reach the resource only on unmap.
        /// </summary>
        public void UnmapSubresource(Resource resource, int subresource)
        {
        }

        // copies the region's rows from the source bytes into the destination level at x, y, z
        static void Copy(byte[] source, int offset, int rowPitch, int slicePitch,
                         Resource destination, int level, int x, int y, int z, ResourceRegion region, int elementSize)
        {
            int rowBytes = (region.Right - region.Left) * elementSize;
            for (int k = 0; k < region.Back - region.Front; k++)
                for (int j = 0; j < region.Bottom - region.Top; j++)
                    System.Buffer.BlockCopy(source, offset + k * slicePitch + j * rowPitch,
                                            destination.Levels[level], destination.Offset(level, x, y + j, z + k), rowBytes);
        }
    }

    public class RasterizerWrapper
    {
        public RasterizerState State { get; set; }

        public void SetViewports(params Viewport[] viewports)
        {
        }
    }

    public class OutputMergerWrapper
    {
        public void SetTargets(params RenderTargetView[] renderTargets)
        {
        }
    }

    public class InputAssemblerWrapper
    {
        public InputLayout InputLayout { get; set; }
        public PrimitiveTopology PrimitiveTopology { get; set; }

        public void SetVertexBuffers(int slot, VertexBufferBinding vertexBufferBinding)
        {
        }

        public void SetIndexBuffer(Buffer indexBuffer, Format format, int offset)
        {
        }
    }

    public struct Viewport
    {
        public Viewport(float x, float y, float width, float height)
        {
        }
    }

    public struct VertexBufferBinding
    {
        public VertexBufferBinding(Buffer buffer, int stride, int offset)
        {
        }
    }

    public struct InputElement
    {
        public InputElement(string name, int index, Format format, int slot)
        {
        }
    }

    public class InputLayout : DeviceChild
    {
        public InputLayout(Device device, ShaderSignature shaderSignature, InputElement[] elements)
        {
        }
    }

    public struct RasterizerStateDescription
    {
        public CullMode CullMode;
        public FillMode FillMode;
        public bool IsFrontCounterclockwise;
        public int DepthBias;
        public float DepthBiasClamp, SlopeScaledDepthBias;
        public bool IsDepthClipEnabled, IsScissorEnabled, IsMultisampleEnabled, IsAntialiasedLineEnabled;
    }

    public class RasterizerState : DeviceChild
    {
        public static RasterizerState FromDescription(Device device, RasterizerStateDescription description)
        {
            return new RasterizerState();
        }
    }

    public class RenderTargetView : DeviceChild
    {
        public RenderTargetView(Device device, Resource resource)
        {
        }
    }

    public class UnorderedAccessView : DeviceChild
    {
        public UnorderedAccessView(Device device, Resource resource)
        {
        }
    }

    public class Effect : DeviceChild
    {
        readonly int passCount;

        public Effect(Device device, ShaderBytecode data)
        {
            // Passes are counted by matching 'pass name' anywhere in the shader text, so every
            // technique gets the file's total. SlimDX reads each technique's own count from the
            // compiled effect.
            passCount = Regex.Matches(data.Source, @"\bpass\s+\w+").Count;
        }

        public EffectTechnique GetTechniqueByIndex(int index)
        {
            // Any index gives a technique here, carrying the whole file's pass count.
            return new EffectTechnique { Description = new EffectTechniqueDescription { PassCount = passCount } };
        }

        public EffectVariable GetVariableByName(string name)
        {
            return new EffectVariable();
        }

        public EffectConstantBuffer GetConstantBufferByName(string name)
        {
            return new EffectConstantBuffer();
        }
    }

    public struct EffectTechniqueDescription
    {
        public int PassCount;
    }

    public class EffectTechnique
    {
        public EffectTechniqueDescription Description { get; internal set; }

        public EffectPass GetPassByIndex(int index)
        {
            return new EffectPass();
        }
    }

    public struct EffectPassDescription
    {
        public ShaderSignature Signature;
    }

    public class EffectPass
    {
        public EffectPassDescription Description { get; } = new EffectPassDescription { Signature = new ShaderSignature() };

        public void Apply(DeviceContext context)
        {
        }
    }

    public class EffectVariable
    {
        public EffectUnorderedAccessViewVariable AsUnorderedAccessView()
        {
            return new EffectUnorderedAccessViewVariable();
        }
    }

    public class EffectUnorderedAccessViewVariable
    {
        public void SetView(UnorderedAccessView view)
        {
        }
    }

    public class EffectConstantBuffer
    {
        public void SetRawValue(DataStream data, int count)
        {
        }
    }
}
