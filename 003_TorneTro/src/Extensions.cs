/*
 * Extends the SlimDX Matrix type with in-place point transforms, and declares two small records.
 * Each record carries a brick pointer and an intensity range, along with either a level or two
 * flags.
 */
using SlimDX;
using System.Runtime.InteropServices;

namespace TorneTro
{
    public static class Extensions
    {
        /// <summary>
        /// Transform 3-vector by matrix
        /// </summary>
        public static void Transform(this Matrix m, ref Vector3 p)
        {
            float px = p.X;
            float py = p.Y;
            float pz = p.Z;
            // Treats p as the row vector (x, y, z, 1) multiplied by m, so the fourth row adds
            // translation; there is no divide by w, so only affine matrices give exact results;
            // e.g. with M41 = 5 and an identity rotation, x grows by 5.
            p.X = m.M11 * px + m.M21 * py + m.M31 * pz + m.M41;
            p.Y = m.M12 * px + m.M22 * py + m.M32 * pz + m.M42;
            p.Z = m.M13 * px + m.M23 * py + m.M33 * pz + m.M43;
        }

        public static void Transform(this Matrix m, params Vector3[] points)
        {
            int l = points.Length;
            for (int i = 0; i < l; ++i)
                Transform(m, ref points[i]);
        }
    }

    public struct BrickInfo
    {
        public int Level;
        public long BrickPtr;
        public ushort MinIntensity;
        public ushort MaxIntensity;
    }

    /// <summary>
    /// Pack = 1 removes any padding between the fields when the struct is marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NodeInfo
    {
        public bool IsUniform;
        public bool IsLeaf;
        public long BrickPtr;
        public ushort MinIntensity;
        public ushort MaxIntensity;
    }
}
