/*
 * Converts a 16-bit volume into an octree of fixed-size bricks. It reads the voxels, builds
 * pyramids of max- and min-reduced copies, records the bounds of the non-zero voxels in a Header,
 * and then WriteNode walks the tree depth first from the root. Each node writes its NodeInfo to
 * the header stream right after the Header and its LZ4-compressed brick to the octree stream. Both
 * files therefore list nodes in the same order, and BrickPtr links the two. The volume's size is
 * written to the XML last.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using LZ4Sharp;

namespace VoxelLib
{
    // Turns a .rawvox into the octree dataset that TorneTro opens: <name>.header, <name>.octree and <name>.xml
    public static class RawVox2Octree
    {
        /// <summary>
        /// Written raw, field by field, at the start of the header file. BrickCountDim is the
        /// number of bricks per axis at the deepest level, and the First and Last fields are the
        /// inclusive bounds of the non-zero voxels.
        /// </summary>
        public struct Header
        {
            public uint BrickSize;
            public uint BrickBorderSize;
            public uint BrickCountDim;
            public uint FirstDataSliceX;
            public uint FirstDataSliceY;
            public uint FirstDataSliceZ;
            public uint LastDataSliceX;
            public uint LastDataSliceY;
            public uint LastDataSliceZ;
        }

        // an octree node in the .header, in the layout of TorneTro's NodeInfo
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct NodeInfo
        {
            /// <summary>
            /// With Pack = 1 no padding sits between fields, so their order and sizes set the
            /// record's layout in the header file.
            /// </summary>
            public bool IsUniform;
            public bool IsLeaf;
            public long BrickPtr;
            public ushort MinIntensity;
            public ushort MaxIntensity;
        }

        /// <summary>
        /// A brick is 32 voxels a side plus a 1-voxel border each way: 34^3 ushorts, or 78608 bytes
        /// before compression.
        /// </summary>
        const int BrickSize = 32;
        const int BrickSizeLevels = 5;   // BrickSize is 2^5
        const int BrickBorderSize = 1;

        public static void Convert(string rawvoxFile, string outputDirectory)
        {
            Volume volume;
            using (var reader = new BinaryReader(File.OpenRead(rawvoxFile)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "XOVR")
                    throw new InvalidDataException(rawvoxFile + " does not start with 'XOVR'.");
                // Width, height and depth follow the magic as int32s, then the voxel bit count,
                // which must be 16.
                volume = new Volume(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                if (reader.ReadInt32() != 16)
                    throw new InvalidDataException(rawvoxFile + " does not hold 16 bit voxels.");
                // Voxels are copied raw in the file's byte order, x fastest, then y, then z; a
                // file shorter than its sizes promise makes BlockCopy throw.
                System.Buffer.BlockCopy(reader.ReadBytes(volume.Voxels.Length * 2), 0, volume.Voxels, 0, volume.Voxels.Length * 2);
            }

            // the octree has 'levels' levels below the root; the volume is padded with zeros to a cube of BrickSize * 2^levels
            int levels = 0;
            // Example: a largest side of 100 gives levels 2, since 32 and 64 are too small and 128
            // is not, so the root covers a 128^3 cube. Any side up to 32 gives levels 0 and a root
            // that is its own leaf.
            while (BrickSize << levels < Math.Max(volume.Width, Math.Max(volume.Height, volume.Depth)))
                levels++;

            // each volume reduced 2^i times, by the largest and by the smallest voxel: a node's brick and its min and max
            var max = new Volume[levels + BrickSizeLevels + 1];
            var min = new Volume[max.Length];
            max[0] = min[0] = volume;
            // Builds levels + 5 reductions, because a voxel of max[r + 5] stands for a whole 32^3
            // brick of max[r]. With levels 2, a side of 100 shrinks to 50, 25, 13, 7, 4, 2 and 1,
            // so max[7] holds the root's maximum.
            for (int i = 1; i < max.Length; i++)
            {
                max[i] = max[i - 1].Reduce(Math.Max);
                min[i] = min[i - 1].Reduce(Math.Min);
            }

            var header = new Header { BrickSize = BrickSize, BrickBorderSize = BrickBorderSize, BrickCountDim = 1u << levels };
            int firstX = int.MaxValue, firstY = int.MaxValue, firstZ = int.MaxValue, lastX = 0, lastY = 0, lastZ = 0;
            for (int z = 0, i = 0; z < volume.Depth; z++)
                for (int y = 0; y < volume.Height; y++)
                    for (int x = 0; x < volume.Width; x++, i++)
                        if (volume.Voxels[i] != 0)
                        {
                            firstX = Math.Min(firstX, x);
                            firstY = Math.Min(firstY, y);
                            firstZ = Math.Min(firstZ, z);
                            lastX = Math.Max(lastX, x);
                            lastY = Math.Max(lastY, y);
                            lastZ = Math.Max(lastZ, z);
                        }
            // An all-zero volume leaves the minima at int.MaxValue; they are reset here so that
            // every bound is 0.
            if (firstX == int.MaxValue)
                firstX = firstY = firstZ = 0;
            header.FirstDataSliceX = (uint)firstX;
            header.FirstDataSliceY = (uint)firstY;
            header.FirstDataSliceZ = (uint)firstZ;
            header.LastDataSliceX = (uint)lastX;
            header.LastDataSliceY = (uint)lastY;
            header.LastDataSliceZ = (uint)lastZ;

            string name = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(rawvoxFile));
            using (var headerStream = File.Create(name + ".header"))
            using (var octreeWriter = new BinaryWriter(File.Create(name + ".octree")))
            {
                Struct.RawSerialize(header, headerStream);
                // After the Header, the header stream holds every NodeInfo in the order WriteNode
                // visits the nodes.
                WriteNode(headerStream, octreeWriter, max, min, levels, 0, 0, 0, 0);
            }
            using (var xmlStream = File.Create(name + ".xml"))
            {
                // Width is stored as Rows, Height as Columns and Depth as Slices.
                var metadata = new VolumeData { Rows = volume.Width, Columns = volume.Height, Slices = volume.Depth };
                new XmlSerializer(typeof(VolumeData)).Serialize(xmlStream, metadata);
            }
        }

        // writes the node at (x, y, z) of its level and its brick, then its children, depth first
        static void WriteNode(Stream headerStream, BinaryWriter octreeWriter, Volume[] max, Volume[] min,
                              int levels, int level, int x, int y, int z)
        {
            // reduction counts halvings from full resolution. The root uses max[levels], nodes at
            // the deepest level use the volume itself, and a node at (x, y, z) covers voxels x*32
            // to x*32+31 of its reduced volume.
            int reduction = levels - level;
            var node = new NodeInfo
            {
                BrickPtr = octreeWriter.BaseStream.Position,
                MinIntensity = min[reduction + BrickSizeLevels][x, y, z],
                MaxIntensity = max[reduction + BrickSizeLevels][x, y, z]
            };
            // Min and max come from the single voxel that sums up the node's whole region. When
            // they match, the region holds one value and the node becomes a leaf even above the
            // deepest level, though its brick is still written.
            node.IsUniform = node.MinIntensity == node.MaxIntensity;
            node.IsLeaf = node.IsUniform || level == levels;
            Struct.RawSerialize(node, headerStream);

            // the node's cube at its reduction, with a border from its neighbours, clamped at the volume's edge
            int side = BrickSize + 2 * BrickBorderSize;
            // This is the last voxel index of the padded cube at this reduction, for example 63 at
            // level 1. Clamping to 0 and to edge repeats the outermost voxel into the border, and
            // beyond the real volume the indexer reads 0.
            int edge = (BrickSize << level) - 1;
            var brick = new ushort[side * side * side];
            // x varies fastest, then y, then z, matching the layout of the volume's voxels.
            for (int k = 0, i = 0; k < side; k++)
                for (int j = 0; j < side; j++)
                    for (int l = 0; l < side; l++, i++)
                        brick[i] = max[reduction][Clamp(x * BrickSize + l - BrickBorderSize, edge),
                                                  Clamp(y * BrickSize + j - BrickBorderSize, edge),
                                                  Clamp(z * BrickSize + k - BrickBorderSize, edge)];
            var bytes = new byte[brick.Length * 2];
            System.Buffer.BlockCopy(brick, 0, bytes, 0, bytes.Length);
            byte[] compressed = LZ4.Compress(bytes);
            // Each brick is stored as an int32 byte count followed by that many LZ4 bytes.
            octreeWriter.Write(compressed.Length);
            octreeWriter.Write(compressed);

            // Child bits: 1 is x, 2 is y and 4 is z, so child 5 of node (1, 0, 0) is (3, 0, 1).
            if (!node.IsLeaf)
                for (int child = 0; child < 8; child++)
                    WriteNode(headerStream, octreeWriter, max, min, levels, level + 1,
                              2 * x + (child & 1), 2 * y + (child >> 1 & 1), 2 * z + (child >> 2));
        }

        static int Clamp(int value, int max)
        {
            return Math.Max(0, Math.Min(max, value));
        }

        class Volume
        {
            public int Width, Height, Depth;
            public ushort[] Voxels;

            public Volume(int width, int height, int depth)
            {
                Width = width;
                Height = height;
                Depth = depth;
                // The product is taken as long so that large sizes are not multiplied in int.
                Voxels = new ushort[(long)width * height * depth];
            }

            // zero outside the volume, as the padding is
            public ushort this[int x, int y, int z]
            {
                // Only upper bounds are checked; callers pass coordinates of at least 0.
                get { return x < Width && y < Height && z < Depth ? Voxels[((long)z * Height + y) * Width + x] : (ushort)0; }
            }

            // half the size on each axis, each voxel the given one of the eight it stands for
            public Volume Reduce(Func<ushort, ushort, ushort> pick)
            {
                // Odd sizes round up, so 25 becomes 13, and the missing partners of the last voxel
                // read as 0 through the indexer, for Min as well as for Max.
                var reduced = new Volume((Width + 1) / 2, (Height + 1) / 2, (Depth + 1) / 2);
                for (int z = 0, i = 0; z < reduced.Depth; z++)
                    for (int y = 0; y < reduced.Height; y++)
                        for (int x = 0; x < reduced.Width; x++, i++)
                        {
                            // Corner bits match WriteNode's child bits; the first corner seeds the
                            // fold over the other seven.
                            ushort value = this[2 * x, 2 * y, 2 * z];
                            for (int corner = 1; corner < 8; corner++)
                                value = pick(value, this[2 * x + (corner & 1), 2 * y + (corner >> 1 & 1), 2 * z + (corner >> 2)]);
                            reduced.Voxels[i] = value;
                        }
                return reduced;
            }
        }
    }
}
