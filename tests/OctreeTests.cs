/*
 * Round-trips small volumes through the .rawvox format and the octree converter, then reads them
 * back. Convert writes a volume with chosen non-zero voxels and converts it beside itself in the
 * temp directory. Open loads the resulting .header, .octree and .xml files into a VolumeDataset.
 * The tests check header fields, node flags and min/max, brick voxels, borders, padding and the
 * transform. Sample is built once by a static initializer and shared by two tests.
 */
using System;
using System.IO;
using System.Linq;
using TorneTro;
using VoxelLib;
using Xunit;

namespace Tests
{
    public class OctreeTests
    {
        // writes a .rawvox of the given size with the given non-zero voxels (x, y, z, value), converts it
        // and returns the dataset's path without extension
        internal static string Convert(int width, int height, int depth, params int[][] voxels)
        {
            string rawvox = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rawvox");
            var data = new ushort[width * height * depth];
            // The index has x fastest, then y, then z; for example, voxel (39, 20, 30) in a 40 x
            // 36 x 34 volume lands at (30*36+20)*40+39 = 44039.
            foreach (int[] v in voxels)
                data[(v[2] * height + v[1]) * width + v[0]] = (ushort)v[3];
            using (var writer = new BinaryWriter(File.Create(rawvox)))
            {
                // The layout is four magic characters, then width, height, depth and bit depth as
                // 32-bit integers, then each voxel as a 16-bit value.
                writer.Write("XOVR".ToCharArray());
                writer.Write(width);
                writer.Write(height);
                writer.Write(depth);
                writer.Write(16);
                foreach (ushort v in data)
                    writer.Write(v);
            }
            RawVox2Octree.Convert(rawvox, Path.GetDirectoryName(rawvox));
            File.Delete(rawvox);
            // The path without extension is the base name that Open appends .header, .octree and
            // .xml to.
            return Path.ChangeExtension(rawvox, null);
        }

        internal static VolumeDataset Open(string name)
        {
            var dataset = new VolumeDataset();
            dataset.Open(name + ".header", name + ".octree", name + ".xml");
            return dataset;
        }

        // 40 x 36 x 34, padded to 64^3: a root and eight children, the last level
        static readonly string Sample = Convert(40, 36, 34,
            new[] { 0, 4, 2, 5 }, new[] { 1, 5, 3, 7 }, new[] { 32, 4, 2, 3 }, new[] { 39, 20, 30, 9 });

        static ushort Voxel(VolumeDataset dataset, Octree node, int x, int y, int z)
        {
            // Each side is 32 voxels plus a 1-voxel border on both ends, which gives 34 for
            // Sample. Two bytes per voxel are read, x fastest.
            int side = dataset.BrickSizeWithBorder;
            return BitConverter.ToUInt16(dataset.LoadBrickAsync(node.BrickPtr).Result.Data, ((z * side + y) * side + x) * 2);
        }

        [Fact]
        public void ConvertedDatasetOpensAsTorneTroReadsIt()
        {
            VolumeDataset dataset = Open(Sample);

            // The original size comes back from the .xml beside the dataset, not the padded 64.
            Assert.Equal(new[] { 40, 36, 34 }, new[] { dataset.Metadata.Rows, dataset.Metadata.Columns, dataset.Metadata.Slices });
            RawVox2Octree.Header h = dataset.Header;
            // The first and last data slices bound the non-zero voxels: x runs 0..39, y 4..20 and
            // z 2..30.
            Assert.Equal(new uint[] { 32, 1, 2, 0, 4, 2, 39, 20, 30 }, new[] { h.BrickSize, h.BrickBorderSize, h.BrickCountDim,
                h.FirstDataSliceX, h.FirstDataSliceY, h.FirstDataSliceZ, h.LastDataSliceX, h.LastDataSliceY, h.LastDataSliceZ });
            Assert.Equal(34, dataset.BrickSizeWithBorder);
            Assert.Equal(2, dataset.Octree.Depth);
            Assert.Equal(8, dataset.Octree.Children.Length);
            Assert.All(dataset.Octree.Children, child => Assert.Equal(new[] { 1, 1, 0 }, new[] { child.Level, child.Depth, child.Children.Length }));
            Assert.Equal(new[] { 1 - 39 / 64f, -(1 - 16 / 64f), -(1 - 28 / 64f) },
                         new[] { dataset.Transform.M41, dataset.Transform.M42, dataset.Transform.M43 });
            // 34^3 voxels at 2 bytes each make 78608 bytes.
            Assert.Equal(34 * 34 * 34 * 2, dataset.LoadBrickAsync(dataset.Octree.BrickPtr).Result.Data.Length);
            // Children[1] starts at x = 32, so voxel (39, 20, 30) sits at local (7, 20, 30),
            // shifted by the 1-voxel border to (8, 21, 31).
            Assert.Equal(9, Voxel(dataset, dataset.Octree.Children[1], 8, 21, 31));
            dataset.Close();
        }

        [Fact]
        public void NodesKeepMinAndMaxAndBricksTakeTheLargestVoxelWithBordersAndPadding()
        {
            NodeInfo[] nodes;
            using (var header = File.OpenRead(Sample + ".header"))
            {
                Struct.RawDeserialize<RawVox2Octree.Header>(header);
                nodes = Enumerable.Range(0, 9).Select(i => Struct.RawDeserialize<NodeInfo>(header)).ToArray();
                // Reaching the end shows the file holds exactly the header and nine nodes.
                Assert.Equal(header.Length, header.Position);
            }
            // Node 1 covers the first 32^3 block, where the voxels are 5 and 7. Node 2 holds 3 and
            // 9. Node 3 holds none, so it is uniform.
            Assert.Equal(new object[] { false, false, 0, 9 }, new object[] { nodes[0].IsUniform, nodes[0].IsLeaf, (int)nodes[0].MinIntensity, (int)nodes[0].MaxIntensity });
            Assert.Equal(new object[] { false, true, 0, 7 }, new object[] { nodes[1].IsUniform, nodes[1].IsLeaf, (int)nodes[1].MinIntensity, (int)nodes[1].MaxIntensity });
            Assert.Equal(new object[] { false, true, 0, 9 }, new object[] { nodes[2].IsUniform, nodes[2].IsLeaf, (int)nodes[2].MinIntensity, (int)nodes[2].MaxIntensity });
            Assert.Equal(new object[] { true, true, 0, 0 }, new object[] { nodes[3].IsUniform, nodes[3].IsLeaf, (int)nodes[3].MinIntensity, (int)nodes[3].MaxIntensity });

            VolumeDataset dataset = Open(Sample);
            Octree root = dataset.Octree, child0 = root.Children[0], child1 = root.Children[1];
            // The root halves resolution: brick voxel (1, 3, 2) minus the border is (0, 2, 1), and
            // doubling gives volume voxels from (0, 4, 2).
            Assert.Equal(7, Voxel(dataset, root, 1, 3, 2));     // the largest of the 2^3 voxels (0..1, 4..5, 2..3)
            Assert.Equal(7, Voxel(dataset, root, 0, 3, 2));     // border at the volume's edge: clamped
            // At x = 0 the border has no neighbour, so it repeats volume x = 0, where the voxel is
            // 5.
            Assert.Equal(5, Voxel(dataset, child0, 0, 5, 3));
            Assert.Equal(3, Voxel(dataset, child0, 33, 5, 3));  // border from the next brick
            // Child 1's left border is volume x = 31 from child 0, which is zero. Local x = 1 is
            // volume x = 32, which holds 3.
            Assert.Equal(0, Voxel(dataset, child1, 0, 5, 3));
            Assert.Equal(3, Voxel(dataset, child1, 1, 5, 3));
            Assert.Equal(0, Voxel(dataset, child1, 9, 21, 31)); // x = 40: padding
            dataset.Close();
        }

        [Fact]
        public void UniformRootIsALeafAndAnEmptyVolumeHasNoDataSlices()
        {
            // A width of 33 pads to 64, giving 2 bricks per axis. With no non-zero voxels, every
            // slice field is 0 and the header is followed by only the root node.
            string name = Convert(33, 1, 1);
            using (var header = File.OpenRead(name + ".header"))
            {
                RawVox2Octree.Header h = Struct.RawDeserialize<RawVox2Octree.Header>(header);
                Assert.Equal(new uint[] { 2, 0, 0, 0, 0, 0, 0 }, new[] { h.BrickCountDim,
                    h.FirstDataSliceX, h.FirstDataSliceY, h.FirstDataSliceZ, h.LastDataSliceX, h.LastDataSliceY, h.LastDataSliceZ });
                NodeInfo root = Struct.RawDeserialize<NodeInfo>(header);
                Assert.True(root.IsUniform && root.IsLeaf);
                Assert.Equal(header.Length, header.Position);
            }
        }

        [Fact]
        public void WrongHeaderIsRejected()
        {
            string path = Path.GetTempFileName();
            // The magic ends in 'Z' instead of 'R'.
            File.WriteAllBytes(path, new byte[] { (byte)'X', (byte)'O', (byte)'V', (byte)'Z', 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 16, 0, 0, 0, 0, 0 });
            Assert.Throws<InvalidDataException>(() => RawVox2Octree.Convert(path, Path.GetTempPath()));
            // The magic is correct but the bit depth is 8, which is rejected.
            File.WriteAllBytes(path, new byte[] { (byte)'X', (byte)'O', (byte)'V', (byte)'R', 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 8, 0, 0, 0, 0 });
            Assert.Throws<InvalidDataException>(() => RawVox2Octree.Convert(path, Path.GetTempPath()));
            File.Delete(path);
        }
    }
}
