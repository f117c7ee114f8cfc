/*
 * Opens an octree volume dataset chosen in a file dialog, uploads every node's brick into one 3D
 * texture on a Direct3D 11 device, and then prints the tree's depth, node count, pool size and the
 * volume's corners. AddNodes flattens the tree parent-first, and that list fixes each node's brick
 * slot. The loads for all bricks are started before the upload loop, which then waits on them one
 * by one in list order. The dataset is closed only after the last brick result has been read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SlimDX;
using SlimDX.Direct3D11;
using TorneTro.Scene;

namespace TorneTro
{
    class Program
    {
        [STAThread]
        static void Main()
        {
            var ofd = new OpenFileDialog { Filter = "Octree header (.header)|*.header" };
            if (ofd.ShowDialog() != DialogResult.OK)
                return;
            // Strips the extension, so picking vol.header makes the dataset look for vol.octree
            // and vol.xml in the same folder.
            string name = Path.ChangeExtension(ofd.FileName, null);
            var dataset = new VolumeDataset();
            dataset.Open(ofd.FileName, name + ".octree", name + ".xml");

            var device = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport, new[] { FeatureLevel.Level_11_0 });
            var nodes = new List<Octree>();
            AddNodes(dataset.Octree, nodes);

            // the brick pool: poolDim^3 bricks, as few as hold every node's brick
            int poolDim = 1;
            // Finds the smallest cube of slots that holds one brick per node: 9 nodes give poolDim
            // 3, since 2^3 = 8 is too few and 3^3 = 27 is enough.
            while (poolDim * poolDim * poolDim < nodes.Count)
                poolDim++;
            int poolSide = poolDim * dataset.BrickSizeWithBorder;
            var brickPool = D3D.CreateTexture3D(device, SlimDX.DXGI.Format.R16_UInt, poolSide, poolSide, poolSide, 1);

            var bricks = nodes.Select(node => dataset.LoadBrickAsync(node.BrickPtr)).ToArray();
            for (int i = 0; i < bricks.Length; i++)
            {
                // Slot i counts x fastest, so with poolDim 3 node 14 goes to x 2, y 1, z 1;
                // because poolDim^3 is at least the node count, z stays below poolDim.
                var freePos = new Position
                {
                    index = (uint)i, level = (uint)nodes[i].Level,
                    x = (uint)(i % poolDim), y = (uint)(i / poolDim % poolDim), z = (uint)(i / (poolDim * poolDim))
                };
                D3D.UpdateTextureBrick(device, brickPool, bricks[i].Result, freePos, dataset.BrickSizeWithBorder);
            }

            Console.WriteLine("Octree depth: " + dataset.Octree.Depth);
            Console.WriteLine("Nodes: " + nodes.Count);
            Console.WriteLine("Bricks uploaded: " + bricks.Length + " into a brick pool of " + poolSide + "^3 voxels");
            var corners = new[] { new Vector3(-1, -1, -1), new Vector3(1, 1, 1) };
            dataset.Transform.Transform(corners);
            Console.WriteLine("Volume corners: ({0}, {1}, {2}) to ({3}, {4}, {5})",
                              corners[0].X, corners[0].Y, corners[0].Z, corners[1].X, corners[1].Y, corners[1].Z);
            dataset.Close();
            Console.WriteLine("Done...");
            Console.ReadLine();
        }

        static void AddNodes(Octree octree, List<Octree> nodes)
        {
            nodes.Add(octree);
            foreach (Octree child in octree.Children)
                AddNodes(child, nodes);
        }
    }
}
