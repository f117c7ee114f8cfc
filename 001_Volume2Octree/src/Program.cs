/*
 * Lets the user pick a .rawvox file and passes it, along with its containing folder, to
 * RawVox2Octree.Convert; cancelling the dialog exits without converting.
 */
using System;
using System.Windows.Forms;  // "Add" - "Reference"- "Framework" - "System.Windows.Forms"  
using VoxelLib;

namespace Volume2Octree
{
    class Program
    {
        /// <summary>
        /// OpenFileDialog requires a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            OpenFileDialog ofd = new OpenFileDialog { Filter = "RawVox (.rawvox)|*.rawvox" };
            if (ofd.ShowDialog() != DialogResult.OK)
                return;
            RawVox2Octree.Convert(ofd.FileName, System.IO.Path.GetDirectoryName(ofd.FileName));
            Console.WriteLine("Done...");
            Console.ReadLine();
        }
    }
}
