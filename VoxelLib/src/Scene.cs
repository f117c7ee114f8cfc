/*
 * A triangle mesh: vertex positions, indices into them and the vertices' axis-aligned bounding
 * box.
 */
using System.Collections.Generic;

namespace VoxelLib
{
    public class Scene
    {
        public List<Vector3> vertices = new List<Vector3>();
        public List<uint> indices = new List<uint>();   // three a triangle
        public Vector3 boundingBoxMin;
        public Vector3 boundingBoxMax;
    }
}
