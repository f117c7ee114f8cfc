/*
 * Voxelizes a triangle mesh on a Direct3D 11 device and saves the result as a raw 16-bit volume
 * file. Init must run first: it creates the device, rasterizer state, a render target, the
 * compiled effect, the input layout and a zeroed 400-cube UInt16 volume texture bound to the
 * effect as an unordered access view. Load then copies the scene's vertices and indices into GPU
 * buffers, and Voxelize sets constants that fit the scene's bounding box into clip space, draws
 * the mesh so the shader writes into the volume, copies the volume to a staging texture and
 * streams it to disk. Every created resource is registered in a name-keyed dictionary so Dispose
 * can release them together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.InteropServices;
using System.IO;

using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.D3DCompiler;
using System.Drawing;

using VoxelLib;

namespace Voxelize
{
    /// <summary>
    /// Explicit layout matches the shader constant buffer: a 64-byte matrix then the volume size at
    /// byte 64, with the total padded to 80 because Direct3D 11 constant buffer sizes must be
    /// multiples of 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 80)]
    public struct VoxelizerConstants
    {
        [FieldOffset(0)]
        public Matrix World;

        [FieldOffset(64)]
        public int VolumeDim;
    };


    public class Voxelizer
    {
        /// <summary>
        /// One cube edge in voxels, shared by the render target, viewport, volume texture and file
        /// header; 400 cubed is 64,000,000 voxels, or 128,000,000 bytes at 16 bits each.
        /// </summary>
        const int VolumeDim = 400;

        /// <summary>
        /// Owns the disposable resources by name; Dispose walks this dictionary, so it is only
        /// filled once Init has run.
        /// </summary>
        Dictionary<string, IDisposable> m_systemResources;

        private Device m_renderDevice;

        // vertex buffer
        private VertexBufferBinding m_vertexBufferBinding;
        private InputLayout m_vertexBufferLayout;
        private SlimDX.Direct3D11.Buffer m_vertexBuffer;

        // index buffer
        private SlimDX.Direct3D11.Buffer m_indexBuffer;

        /// <summary>
        /// Filled in UpdateConstants just before drawing, never read back.
        /// </summary>
        private VoxelizerConstants m_voxelizerConstants;

        private EffectTechnique m_renderTechnique;
        private EffectPass m_renderPass;

        Scene m_scene;

        public Voxelizer()
        {
        }

        /// <summary>
        /// Requires Init to have created the dictionary; afterwards the cleared dictionary lets a
        /// second call do nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (IDisposable resource in m_systemResources.Values)
            {
                resource.Dispose();
            }
            m_systemResources.Clear();
        }

        public void Init()
        {
            m_systemResources = new Dictionary<string, IDisposable>();

            // Only feature level 11_0 is requested, since the fx_5_0 effect and unordered access
            // views on a 3D texture need that level.
            m_renderDevice = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport, new[] { SlimDX.Direct3D11.FeatureLevel.Level_11_0 });

            // Culling is off so triangles facing either way are rasterized, and depth clipping is
            // off so geometry outside the near and far range still reaches the pixel shader.
            var rasterizerDescription = new RasterizerStateDescription
            {
                CullMode = CullMode.None,
                FillMode = FillMode.Solid,
                IsFrontCounterclockwise = false,
                DepthBias = 0,
                DepthBiasClamp = 0,
                SlopeScaledDepthBias = 0,
                IsDepthClipEnabled = false,
                IsScissorEnabled = false,
                IsMultisampleEnabled = false,
                IsAntialiasedLineEnabled = false
            };
            var rasterizerState = RasterizerState.FromDescription(m_renderDevice, rasterizerDescription);
            m_renderDevice.ImmediateContext.Rasterizer.State = rasterizerState;

            // create render target resources
            {
                // A 400x400 target gives the rasterizer a grid matching one face of the volume;
                // the viewport in Voxelize uses the same size.
                var resource = D3D.CreateTexture2D(m_renderDevice, SlimDX.DXGI.Format.R8G8B8A8_UNorm, VolumeDim, VolumeDim, 1,
                                                   BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceOptionFlags.Shared);
                m_systemResources["RenderTexture"] = resource;

                var renderTexture = new RenderTargetView(m_renderDevice, resource);
                m_systemResources["RenderTextureView"] = renderTexture;
            }


            // create voxelizer specific resources
            {
                var bdesc = new BufferDescription
                {
                    Usage = ResourceUsage.Dynamic,
                    BindFlags = BindFlags.ConstantBuffer,
                    CpuAccessFlags = CpuAccessFlags.Write,
                    OptionFlags = ResourceOptionFlags.None,

                    SizeInBytes = Marshal.SizeOf(typeof(VoxelizerConstants)),
                    StructureByteStride = Marshal.SizeOf(typeof(VoxelizerConstants))
                };
                // Dynamic with CPU write access, which is what a map with WriteDiscard needs.
                m_systemResources["VoxelizerConstantBuffer"] = new SlimDX.Direct3D11.Buffer(m_renderDevice, bdesc);

                // create voxelize render effect
                var bytecode = ShaderBytecode.CompileFromFile(@"Shaders\Voxelize.hlsl", "fx_5_0", ShaderFlags.WarningsAreErrors, EffectFlags.None);
                // The shader path is relative to the working directory, so the program must be
                // started from the folder holding Shaders; with warnings treated as errors, any
                // shader warning stops Init with an exception.
                m_systemResources["RenderEffectBytecode"] = bytecode;

                var effect = new Effect(m_renderDevice, bytecode);
                m_systemResources["RenderEffect"] = effect;

                // Only the first technique and its first pass are kept and used for drawing.
                m_renderTechnique = effect.GetTechniqueByIndex(0);
                m_renderPass = m_renderTechnique.GetPassByIndex(0);

                // create vertex buffer layout
                var elements = new[] { new InputElement("POSITION", 0, SlimDX.DXGI.Format.R32G32B32_Float, 0) };
                // The layout is checked against pass 0's input signature; one float3 POSITION at
                // offset 0 matches the 12-byte vertices LoadVertexBuffer writes.
                m_vertexBufferLayout = new InputLayout(m_renderDevice, m_renderPass.Description.Signature, elements);
                m_systemResources["VertexBufferLayout"] = m_vertexBufferLayout;

                // now create the voxel texture resources
                m_systemResources["VolumeTexture"] = D3D.CreateTexture3D(m_renderDevice, SlimDX.DXGI.Format.R16_UInt, VolumeDim, VolumeDim, VolumeDim, 0, BindFlags.UnorderedAccess);
                // The view lets the shader write voxels into the volume texture.
                m_systemResources["VolumeTextureView"] = new SlimDX.Direct3D11.UnorderedAccessView(m_renderDevice, m_systemResources["VolumeTexture"] as Texture3D);

                // clear the volume
                int numVoxels = VolumeDim * VolumeDim * VolumeDim;
                // A managed array of zeros is uploaded so the volume starts empty; only mip level
                // 0 is cleared.
                var data = new ushort[numVoxels];
                unsafe
                {
                    // Pinning keeps the array from moving while UpdateTexture copies from its
                    // address.
                    fixed (ushort* pData = data)
                    {
                        D3D.UpdateTexture<ushort>(m_renderDevice, m_systemResources["VolumeTexture"] as Texture3D, 0, (IntPtr)pData, data.Length);
                    }
                }
                // Binding the view to the effect variable makes each pass apply write into this
                // texture.
                effect.GetVariableByName("VolumeTexture").AsUnorderedAccessView().SetView(m_systemResources["VolumeTextureView"] as UnorderedAccessView);
            }
        }


        /// <summary>
        /// Needs Init to have created the device; the scene is kept because UpdateConstants reads
        /// its bounding box and Voxelize its index count.
        /// </summary>
        public void Load(Scene scene)
        {
            m_scene = scene;
            LoadVertexBuffer(scene.vertices);
            LoadIndexBuffer(scene.indices);
        }

        public void LoadVertexBuffer(List<VoxelLib.Vector3> vertices)
        {
            // Each vertex takes 12 bytes, three components narrowed to float.
            var stream = new DataStream(vertices.Count * 12, true, true);

            foreach (var vertex in vertices)
            {
                var newVertex = new SlimDX.Vector3((float)vertex.x, (float)vertex.y, (float)vertex.z);
                stream.Write(newVertex);
            }

            // CreateBuffer<float> counts floats rather than vertices, so 100 vertices give 1200
            // written bytes, a count of 300 and a 1200-byte buffer.
            var count = (int)stream.Position / sizeof(float);
            stream.Position = 0;
            
            m_vertexBuffer = D3D.CreateBuffer<float>(m_renderDevice, count, stream, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None);
            m_systemResources["VertexBuffer"] = m_vertexBuffer;
            // Stride of three floats and offset 0 match the single POSITION element in the input
            // layout.
            m_vertexBufferBinding = new VertexBufferBinding(m_vertexBuffer, sizeof(float) * 3, 0);
            stream.Close();
        }

        public void LoadIndexBuffer(List<uint> indices)
        {
            // Four bytes per index, matching the R32_UInt index format set in Voxelize.
            var stream = new DataStream(indices.Count*4, true, true);
            foreach (var v in indices)
            {
                stream.Write(v);
            }
            stream.Position = 0;
            var desc = new BufferDescription
            {
                BindFlags = BindFlags.IndexBuffer,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,

                SizeInBytes = (int)stream.Length,
                Usage = ResourceUsage.Default
            };
            m_indexBuffer = new SlimDX.Direct3D11.Buffer(m_renderDevice, stream, desc);
            m_systemResources["IndexBuffer"] = m_indexBuffer;
        }

        /// <summary>
        /// Builds a transform that maps the bounding box into the -1 to 1 cube along its longest
        /// side: with min (0,0,0) and max (4,2,1), dmax is 4 and f is 0.5, so corner (4,2,1) goes
        /// to (2,1,0.5) and then to (1,0,-0.5).
        /// </summary>
        private void UpdateConstants()
        {
            VoxelLib.Vector3 diff = m_scene.boundingBoxMax - m_scene.boundingBoxMin;
            double dmax = Math.Max(diff.x, Math.Max(diff.y, diff.z));
            // A box with zero extent on every axis makes dmax 0 and f infinite.
            float f = (float)(2.0 / dmax);
            m_voxelizerConstants.VolumeDim = VolumeDim;
            // SlimDX multiplies row vectors on the left, so the translation to the origin happens
            // first, then the uniform scale, then the shift by -1.
            m_voxelizerConstants.World = Matrix.Translation(-(float)m_scene.boundingBoxMin.x, -(float)m_scene.boundingBoxMin.y, -(float)m_scene.boundingBoxMin.z)
                                         * Matrix.Scaling(f, f, f)
                                         * Matrix.Translation(-1, -1, -1);

            // This overload writes into the effect's constant buffer named ConstantBuffer, so the
            // values reach the GPU when the pass is applied below.
            D3D.UpdateConstantBuffer(m_renderDevice, m_systemResources["RenderEffect"] as Effect, m_voxelizerConstants,
                                     "ConstantBuffer", m_systemResources["VoxelizerConstantBuffer"] as SlimDX.Direct3D11.Buffer);
        }

        /// <summary>
        /// Needs Init and Load first; draws the mesh into the volume, then writes a 20-byte header
        /// followed by the voxel data to filename.
        /// </summary>
        public void Voxelize(string filename)
        {
            UpdateConstants();
            // setup voxelization pass
            var rtv = m_systemResources["RenderTextureView"] as RenderTargetView;
            m_renderDevice.ImmediateContext.OutputMerger.SetTargets(rtv);
            // Viewport matches the 400x400 render target so one pixel lines up with one voxel
            // column.
            m_renderDevice.ImmediateContext.Rasterizer.SetViewports(new Viewport(0.0f, 0.0f, VolumeDim, VolumeDim));
            m_renderDevice.ImmediateContext.ClearRenderTargetView(rtv, Color.Black);
            m_renderDevice.ImmediateContext.InputAssembler.InputLayout = m_vertexBufferLayout;
            m_renderDevice.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.TriangleList;
            m_renderDevice.ImmediateContext.InputAssembler.SetVertexBuffers(0, m_vertexBufferBinding);
            // Index format must match the 4-byte indices LoadIndexBuffer writes.
            m_renderDevice.ImmediateContext.InputAssembler.SetIndexBuffer(m_indexBuffer, SlimDX.DXGI.Format.R32_UInt, 0);

            int passCount = m_renderTechnique.Description.PassCount;
            for (int p = 0; p < passCount; p++)
            {
                // Each iteration applies the stored first pass, which also uploads the effect's
                // constants and binds the volume view, then draws every index.
                m_renderPass.Apply(m_renderDevice.ImmediateContext);
                m_renderDevice.ImmediateContext.DrawIndexed(m_scene.indices.Count, 0, 0);
            }
            // Queues the drawing to the GPU before the copy and read-back that follow on the same
            // context.
            m_renderDevice.ImmediateContext.Flush();

            // save the file like a bawz
            var voltex = m_systemResources["VolumeTexture"] as Texture3D;
            var sourceRegion = new ResourceRegion()
            {
                Left = 0, Top = 0, Front = 0,
                Right = VolumeDim, Bottom = VolumeDim, Back = VolumeDim
            };

            // A staging texture with CPU read access is the only kind the CPU can map for reading,
            // so the volume is copied into it first.
            var stagingTexture = D3D.CreateTexture3D(m_renderDevice, SlimDX.DXGI.Format.R16_UInt, VolumeDim, VolumeDim, VolumeDim, 1,
                                         SlimDX.Direct3D11.BindFlags.None, CpuAccessFlags.Read, ResourceUsage.Staging);
            m_renderDevice.ImmediateContext.CopySubresourceRegion(voltex, 0, sourceRegion, stagingTexture, 0, 0, 0, 0);

            // Mapping for read waits until the copy has finished; the returned box carries the
            // driver's row pitch, which can be wider than the 800 bytes of voxel data per row.
            var stream = m_renderDevice.ImmediateContext.MapSubresource(stagingTexture, 0, 0, SlimDX.Direct3D11.MapMode.Read, SlimDX.Direct3D11.MapFlags.None);

            // ok this is gonna be a little icky but whatever
            using (var fs = File.OpenWrite(filename))
            {
                // BinaryWriter encodes chars as UTF-8 by default, so the four letters take 4 bytes
                // and the header totals 20 bytes with the four ints.
                using (var writer = new BinaryWriter(fs))
                {
                    // write the header of the rawvox file
                    writer.Write(new char[4] { 'X', 'O', 'V', 'R' });
                    writer.Write(VolumeDim);    // volume dimensions
                    writer.Write(VolumeDim);
                    writer.Write(VolumeDim);
                    writer.Write(16);           // bits per voxel ( 16 )

                    writer.Flush();

                    int count = 0;
                    // Reading one row pitch at a time and writing only 2 x Width bytes drops any
                    // row padding, so each row lands in the file as 800 packed bytes.
                    byte[] data = new byte[stream.RowPitch];

                    do
                    {
                        count = stream.Data.ReadRange(data, 0, data.Length);
                        if (count > 0)
                            writer.Write(data,0,2*voltex.Description.Width);
                    } while (count > 0);
                }
            }

            // Unmapped only after the file is closed, so the mapped data stays valid for the whole
            // write loop.
            m_renderDevice.ImmediateContext.UnmapSubresource(stagingTexture, 0);
        }
    }
}
