using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using LZ4Sharp;
using SlimDX;
using VoxelLib;
using Vector3 = SlimDX.Vector3;

namespace TorneTro {
    public class Octree {
        public Octree() {
            Children = new Octree[0];
        }

        public Octree[] Children;
        public long BrickPtr;
        public ushort MinIntensity;
        public ushort MaxIntensity;
        public int Depth;
        public int Level;
        public int X;
        public int Y;
        public int Z;

        /// <summary>
        /// Depth is one more than the deepest child. With no children it is 1.
        /// </summary>
        public void Init(int level) {
            int max = 0;
            foreach (Octree child in Children) {
                max = Math.Max(max, child.Depth);
            }
            Depth = max + 1;
            Level = level;
        }
    }

    public class Brick {
        public long BrickPtr;
        public byte[] Data;
        public UInt16[][,,] MinMip;
        public UInt16[][,,] MaxMip;
        public UInt16 Index;
    }

    public class VolumeDataset {
        public BinaryReader BrickReader { get; set; }
        public uint BrickBorderSize { get; set; }
        public uint BytesPerPixel { get; set; }
        public long BrickByteSize { get; set; }
        public uint BrickCountBottomLevel { get; set; }
        public int BrickSizeWithBorder { get; set; }
        public RawVox2Octree.Header Header { get; set; }
        public Octree Octree { get; set; }
        public VolumeData Metadata { get; set; }
        public Matrix Transform { get; set; }
        public int Concurrency { get; set; }
        public ConcurrentDictionary<long, Brick> Bricks { get; set; }
        public LimitedTaskScheduler TaskScheduler { get; set; }
        public TaskFactory TaskFactory { get; set; }

        public void Open(string headerFilename, string octreeFilename, string metaFilename) {
            BrickReader = new BinaryReader(File.OpenRead(octreeFilename));

            using (FileStream stream = File.OpenRead(metaFilename)) {
                using (FileStream datastream = File.OpenRead(headerFilename)) {
                    XmlSerializer serializer = new XmlSerializer(typeof(VolumeData));
                    Metadata = (VolumeData)serializer.Deserialize(stream);

                    BytesPerPixel = 2;

                    Header = Struct.RawDeserialize<RawVox2Octree.Header>(datastream);
                    // Holds the bordered edge length. With BrickSize 32 and border 1 this is 34,
                    // so BrickByteSize is 34*34*34*2 = 78608 bytes.
                    BrickBorderSize = Header.BrickSize + 2 * Header.BrickBorderSize;
                    BrickByteSize = BrickBorderSize * BrickBorderSize * BrickBorderSize * BytesPerPixel;
                    // With BrickCountDim 8 this is 512.
                    BrickCountBottomLevel = Header.BrickCountDim * Header.BrickCountDim * Header.BrickCountDim;
                    BrickSizeWithBorder = (int)Header.BrickSize + 2 * (int)Header.BrickBorderSize;
                    Octree = new Octree();
                    LoadOctree(Octree, datastream);

                    // One edge length is used for all three axes, so the brick grid is treated as
                    // cubic.
                    float volumeSizeX = (Header.BrickSize * Header.BrickCountDim);
                    float origVolumeSizeX;
                    float origVolumeSizeY;
                    float origVolumeSizeZ;
                    // The header slice ranges are used when any of them is set. Otherwise the
                    // metadata dimensions are used.
                    if (Header.LastDataSliceX > 0 || Header.LastDataSliceY > 0 || Header.LastDataSliceZ > 0) {
                        origVolumeSizeX = 1.0f - (Header.LastDataSliceX - Header.FirstDataSliceX) / volumeSizeX;
                        origVolumeSizeY = 1.0f - (Header.LastDataSliceY - Header.FirstDataSliceY) / volumeSizeX;
                        origVolumeSizeZ = 1.0f - (Header.LastDataSliceZ - Header.FirstDataSliceZ) / volumeSizeX;
                    } else {
                        // With volume edge 256 and Rows 200 the offset is 1 - 200/256 = 0.21875.
                        origVolumeSizeX = 1.0f - Metadata.Rows / volumeSizeX;
                        origVolumeSizeY = 1.0f - Metadata.Columns / volumeSizeX;
                        origVolumeSizeZ = 1.0f - Metadata.Slices / volumeSizeX;
                    }

                    // Y and Z offsets are negated, X is not.
                    Vector3 translation = new Vector3(origVolumeSizeX, -origVolumeSizeY, -origVolumeSizeZ);
                    Transform = Matrix.Translation(translation);

                    // determine concurrency adviced, the more the better but not too many to starve other processes
                    Concurrency = Math.Min(2 * Environment.ProcessorCount, 16);
                    // With 4 processors this gives 8 workers. From 8 processors up it is capped at
                    // 16.
                    TaskScheduler = new LimitedTaskScheduler(Concurrency);
                    TaskFactory = new TaskFactory(TaskScheduler);
                }
            }
        }

        public void Close() {
            if (BrickReader != null) {
                BrickReader.Close();
                BrickReader = null;
            }
        }

        public Task<Brick> LoadBrickAsync(long position) {
            return TaskFactory.StartNew(() => {
                int dataByteSize;
                byte[] bytes;

                // Because of the closure many bricks can be caught at a time, but once we are in this scope we can lock the stream 
                // for exclusive access so we don't corrupt the brick stream
                lock (BrickReader) {
                    // Seeking and reading share one reader, so both stay inside the lock.
                    // Otherwise concurrent loads would interleave positions.
                    BrickReader.BaseStream.Position = position;
                    // Each brick record is an Int32 compressed length followed by that many bytes.
                    dataByteSize = BrickReader.ReadInt32();
                    long remaining = BrickReader.BaseStream.Length - BrickReader.BaseStream.Position;
                    // Checked before allocating so that a negative or oversized length cannot
                    // request a huge buffer.
                    if (dataByteSize < 0 || dataByteSize > remaining) {
                        throw new InvalidDataException("Brick size " + dataByteSize + " at position " + position + " does not fit in the brick stream.");
                    }
                    bytes = new byte[dataByteSize];
                    ReadBrickData(BrickReader, bytes, dataByteSize);
                    bytes = LZ4.Decompress(bytes);
                }

                // Runs outside the lock so that other loads can use the reader meanwhile.
                return GenerateBrick(position, bytes, (int)Header.BrickSize, (int)Header.BrickBorderSize);
            });
        }

        private static void ReadBrickData(BinaryReader reader, byte[] bytes, int dataByteSize) {
            int byteReadSize = 0;
            int totalBytes = 0;

            //reader.Read will not read the specified amount always as it is not actually reading the stream to the end
            //hence we cannot throw for insufficient data as that may not be the case here.
            while (totalBytes < dataByteSize) {
                // Read may return fewer bytes than asked, so it is repeated. A return of 0 stops
                // the loop and leaves the rest of the buffer as zeros.
                byteReadSize = reader.Read(bytes, totalBytes, dataByteSize - totalBytes);
                totalBytes += byteReadSize;
                if (byteReadSize == 0) {
                    Logger.Error("Stream reached end before having read whole brick!");
                    break;
                }
            }
        }

        private static Brick GenerateBrick(long brickPtr, byte[] bytes, int brickSize, int borderSize) {
            //Assumes cubic brick. Add more brickXSize etc. if not cubic bricks.
            int levels = (int)Math.Log(brickSize, 2);

            // Only the per-level slots are allocated here. Each level array stays null.
            UInt16[][,,] minMip = new UInt16[levels][,,];
            UInt16[][,,] maxMip = new UInt16[levels][,,];

            Brick brick = new Brick() { Data = bytes, BrickPtr = brickPtr, MinMip = minMip, MaxMip = maxMip };
            return brick;
        }

        private static void LoadOctree(Octree octree, Stream inputStream, int level = 0, int x = 0, int y = 0, int z = 0) {
            NodeInfo node = Struct.RawDeserialize<NodeInfo>(inputStream);
            octree.BrickPtr = node.BrickPtr;
            octree.MinIntensity = node.MinIntensity;
            octree.MaxIntensity = node.MaxIntensity;
            octree.X = x;
            octree.Y = y;
            octree.Z = z;

            if (!node.IsLeaf) {
                octree.Children = new Octree[8];
                // Children are read depth-first, in the order the node records were written, so
                // the order of these eight calls must match the file. x varies fastest, then y,
                // then z. Each level doubles the coordinates: child 3 of (1,0,1) is (3,1,2).
                LoadOctree(octree.Children[0] = new Octree(), inputStream, level + 1, 2 * x + 0, 2 * y + 0, 2 * z + 0);
                LoadOctree(octree.Children[1] = new Octree(), inputStream, level + 1, 2 * x + 1, 2 * y + 0, 2 * z + 0);
                LoadOctree(octree.Children[2] = new Octree(), inputStream, level + 1, 2 * x + 0, 2 * y + 1, 2 * z + 0);
                LoadOctree(octree.Children[3] = new Octree(), inputStream, level + 1, 2 * x + 1, 2 * y + 1, 2 * z + 0);
                LoadOctree(octree.Children[4] = new Octree(), inputStream, level + 1, 2 * x + 0, 2 * y + 0, 2 * z + 1);
                LoadOctree(octree.Children[5] = new Octree(), inputStream, level + 1, 2 * x + 1, 2 * y + 0, 2 * z + 1);
                LoadOctree(octree.Children[6] = new Octree(), inputStream, level + 1, 2 * x + 0, 2 * y + 1, 2 * z + 1);
                LoadOctree(octree.Children[7] = new Octree(), inputStream, level + 1, 2 * x + 1, 2 * y + 1, 2 * z + 1);
            }

            // Runs after all children are loaded because Depth is taken from theirs. A leaf gets
            // Depth 1.
            octree.Init(level);
        }
    }
}
