/*
 * A three-component double-precision vector with public fields, a constructor and componentwise
 * subtraction, nothing more.
 */
namespace VoxelLib
{
    public struct Vector3
    {
        public double x, y, z;

        public Vector3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }
    }
}
