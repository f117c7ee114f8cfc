namespace VoxelLib
{
    // the volume's size, kept beside an octree dataset as <name>.xml
    public class VolumeData
    {
        public int Rows;
        public int Columns;
        public int Slices;
    }
}
