/*
 * Console entry point that asks the user for a Wavefront .obj file, loads it into a scene,
 * voxelizes it on the GPU, and writes a .rawvox file beside the source.
 */
using System;
using System.IO;

using VoxelLib;

namespace Voxelize
{
    class Program
    {
        /// <summary>
        /// Windows Forms common dialogs such as OpenFileDialog need the thread to be in a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            var ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Filter = "Wavefront obj (.obj)|*.obj";

            if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            var scene = Obj.Read(ofd.FileName);
            var voxelizer = new Voxelizer();
            voxelizer.Init();
            voxelizer.Load(scene);

            // The output path reuses the input's directory and base name, so model.obj produces
            // model.rawvox.
            string dstFilename = Path.Combine(Path.GetDirectoryName(ofd.FileName),
                                              Path.GetFileNameWithoutExtension(ofd.FileName) + ".rawvox"
                                              );
            voxelizer.Voxelize(dstFilename);
            Console.WriteLine("Done..");
            Console.ReadLine();
        }
    }
}
