/*
 * Plain data: a camera's frustum bounds with its transform, and a Position of index, level and x,
 * y, z that the D3D update helpers read.
 */
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.DXGI;
using SlimDX.Direct3D11;


namespace TorneTro.Scene
{
    public struct Camera
    {
        public float Left;
        public float Right;
        public float Top;
        public float Bottom;
        public float Near;
        public float Far;
        public Matrix Transform;
    }

    public struct Position
    {
        public uint index;
        public uint level;
        public uint x, y, z;
    }
}
