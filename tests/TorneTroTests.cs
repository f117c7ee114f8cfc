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
            D3D.UpdateTextureBrick(device, pool, brick, new Position { x = 1, y = 0, z = 1 }, 2);

            var voxels = new ushort[4 * 4 * 4];
            device.ImmediateContext.MapSubresource(pool, 0, 0, MapMode.Read, SlimDX.Direct3D11.MapFlags.None).Data.ReadRange(voxels, 0, voxels.Length);
            Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 6, 7, 8 + 256 }, new[] { voxels[34], voxels[35], voxels[38], voxels[39], voxels[50], voxels[51], voxels[54], voxels[55] });
            Assert.Equal(1 + 2 + 3 + 4 + 5 + 6 + 7 + 264, voxels.Sum(v => v));   // and nothing elsewhere
        }

        [Fact]
        public void TransformMovesPointsAsRowVectorsThroughTheMatrix()
        {
            Matrix m = Matrix.Scaling(2, 2, 2) * Matrix.Translation(1, 2, 3);
            var points = new[] { new Vector3(-1, -1, -1), new Vector3(1, 1, 1) };
            m.Transform(points);
            Assert.Equal(new float[] { -1, 0, 1, 3, 4, 5 }, new[] { points[0].X, points[0].Y, points[0].Z, points[1].X, points[1].Y, points[1].Z });
        }
    }
}
