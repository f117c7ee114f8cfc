/*
 * Tests TorneTro's brick loading, its Direct3D texture helpers, struct reading from short-read
 * streams and the matrix transform. The texture tests create a hardware device at feature level
 * 11.0 and read textures back with MapSubresource, so they run only where such a device can be
 * created.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SlimDX;
using SlimDX.Direct3D11;
using TorneTro;
using TorneTro.Scene;
using Xunit;

namespace Tests
{
    public class TorneTroTests
    {
        [Fact]
        public async Task LoadBrickAsyncRejectsAByteCountBeyondTheStream()
        {
            string name = OctreeTests.Convert(2, 2, 2, new[] { 1, 1, 1, 4 });
            // OpenWrite keeps the file's length and overwrites only its first four bytes, giving a
            // byte count far larger than the file.
            using (var octree = new BinaryWriter(File.OpenWrite(name + ".octree")))
                octree.Write(int.MaxValue);
            VolumeDataset dataset = OctreeTests.Open(name);
            await Assert.ThrowsAsync<InvalidDataException>(() => dataset.LoadBrickAsync(0));
            dataset.Close();
        }

        [Fact]
        public void UpdateTextureBrickPutsTheBrickAtItsPositionInThePool()
        {
            var device = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport, new[] { FeatureLevel.Level_11_0 });
            Texture3D pool = D3D.CreateTexture3D(device, SlimDX.DXGI.Format.R16_UInt, 4, 4, 4, 1);
            var brick = new Brick { Data = new byte[] { 1, 0, 2, 0, 3, 0, 4, 0, 5, 0, 6, 0, 7, 0, 8, 1 } };
            // Position (1, 0, 1) times brick side 2 puts the brick at voxel (2, 0, 2) of the 4^3
            // pool. With index x + 4y + 16z, that starts at 34.
            D3D.UpdateTextureBrick(device, pool, brick, new Position { x = 1, y = 0, z = 1 }, 2);

            var voxels = new ushort[4 * 4 * 4];
            device.ImmediateContext.MapSubresource(pool, 0, 0, MapMode.Read, SlimDX.Direct3D11.MapFlags.None).Data.ReadRange(voxels, 0, voxels.Length);
            // The last value's bytes 8, 1 read little-endian as 8 + 256.
            Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 6, 7, 8 + 256 }, new[] { voxels[34], voxels[35], voxels[38], voxels[39], voxels[50], voxels[51], voxels[54], voxels[55] });
            // The eight values sum to 292. Any stray write elsewhere would change the total.
            Assert.Equal(1 + 2 + 3 + 4 + 5 + 6 + 7 + 264, voxels.Sum(v => v));   // and nothing elsewhere
        }

        // a stream that, as a compressed or network stream may, gives at most 5 bytes a read
        class PieceStream : MemoryStream
        {
            public PieceStream(byte[] bytes) : base(bytes) { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Capping each read at 5 bytes forces RawDeserialize through several Read calls
                // for one struct.
                return base.Read(buffer, offset, Math.Min(count, 5));
            }
        }

        [Fact]
        public void RawDeserializeReadsOnWhenAStreamGivesFewerBytes()
        {
            var buffer = new MemoryStream();
            VoxelLib.Struct.RawSerialize(new VoxelLib.RawVox2Octree.Header { BrickSize = 32, LastDataSliceZ = 60 }, buffer);
            var header = VoxelLib.Struct.RawDeserialize<VoxelLib.RawVox2Octree.Header>(new PieceStream(buffer.ToArray()));
            Assert.Equal(new uint[] { 32, 60 }, new[] { header.BrickSize, header.LastDataSliceZ });
        }

        [Fact]
        public void ClearMipTextureClearsDownToTheLastMipWhenTheSideIsNoPowerOfTwo()
        {
            var device = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport, new[] { FeatureLevel.Level_11_0 });
            // A mip count of 0 asks for the full chain: 6 halves to 3, then to 1, so level 2 is a
            // single voxel.
            Texture3D texture = D3D.CreateTexture3D(device, SlimDX.DXGI.Format.R16_UInt, 6, 6, 6, 0);
            D3D.ClearMipTexture(device, texture, (ushort)7);

            var voxels = new ushort[1];
            device.ImmediateContext.MapSubresource(texture, 2, 0, MapMode.Read, SlimDX.Direct3D11.MapFlags.None).Data.ReadRange(voxels, 0, 1);
            Assert.Equal(7, voxels[0]);
        }

        [Fact]
        public void TransformMovesPointsAsRowVectorsThroughTheMatrix()
        {
            // Matrices act on row vectors, so points are scaled first and then translated. For
            // example, -1 becomes -2 and then -1, 0 and 1 across the three axes.
            Matrix m = Matrix.Scaling(2, 2, 2) * Matrix.Translation(1, 2, 3);
            var points = new[] { new Vector3(-1, -1, -1), new Vector3(1, 1, 1) };
            m.Transform(points);
            Assert.Equal(new float[] { -1, 0, 1, 3, 4, 5 }, new[] { points[0].X, points[0].Y, points[0].Z, points[1].X, points[1].Y, points[1].Z });
        }
    }
}
