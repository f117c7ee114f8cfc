/*
 * Tests the OBJ reader and the voxelizer. WriteObj puts lines into a temp .obj, Obj.Read parses
 * them into a Scene, and Voxelizer writes that scene out as a .rawvox volume.
 */
using System;
using System.IO;
using VoxelLib;
using Voxelize;
using Xunit;

namespace Tests
{
    public class VoxelizeTests
    {
        static string WriteObj(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".obj");
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void VoxelizeWritesTheRawVoxHeaderAndVolume()
        {
            // A single triangle spanning 1 x 2 x 1 units.
            string obj = WriteObj("v 0 0 0", "v 1 0 0", "v 0 2 1", "f 1 2 3");
            string rawvox = Path.ChangeExtension(obj, ".rawvox");
            var voxelizer = new Voxelizer();
            voxelizer.Init();
            voxelizer.Load(Obj.Read(obj));
            voxelizer.Voxelize(rawvox);

            using (var reader = new BinaryReader(File.OpenRead(rawvox)))
            {
                Assert.Equal("XOVR", new string(reader.ReadChars(4)));
                // The grid is 400 voxels per axis at 16 bits, even for this small mesh.
                Assert.Equal(new[] { 400, 400, 400, 16 }, new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
                // The 20-byte header (4 magic bytes plus four 32-bit integers) is followed by 2
                // bytes per voxel.
                Assert.Equal(20 + 400L * 400 * 400 * 2, reader.BaseStream.Length);
            }
            File.Delete(obj);
            File.Delete(rawvox);
        }

        [Fact]
        public void ReadTakesEachCornerFormNegativeIndicesAndFansAndPassesOverTheRest()
        {
            string obj = WriteObj("# a comment", "mtllib a.mtl", "o thing", "g group", "s 1", "usemtl m",
                                  "v -1 2 3", "v 4 -5 6", "v 7 8 -9", "vt 0 0", "vn 0 0 1",
                                  "f 1 2 3", "f 1/1 2/1 3/1", "f 1//1 2//1 3//1", "f 1/1/1 2/1/1 3/1/1", "f -3 -2 -1",
                                  "v 0.5 0 0",
                                  "f -1 -3 -4", "f 1 2 3 4");
            Scene scene = Obj.Read(obj);
            File.Delete(obj);

            Assert.Equal(4, scene.vertices.Count);
            // Indices are zero-based. Each of the five face forms yields 0, 1, 2, and negative
            // indices count back from the vertices read so far. After the fourth vertex, -1 -3 -4
            // gives 3, 1, 0, and the quad is fanned into 0, 1, 2 and 0, 2, 3.
            Assert.Equal(new uint[] { 0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2, 3, 1, 0, 0, 1, 2, 0, 2, 3 }, scene.indices);
            // The box is taken per axis over all four vertices, so the minimum mixes coordinates
            // from different vertices.
            Assert.Equal(new[] { -1.0, -5, -9 }, new[] { scene.boundingBoxMin.x, scene.boundingBoxMin.y, scene.boundingBoxMin.z });
            Assert.Equal(new[] { 7.0, 8, 6 }, new[] { scene.boundingBoxMax.x, scene.boundingBoxMax.y, scene.boundingBoxMax.z });
        }
    }
}
