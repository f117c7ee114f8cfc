// Stand-in for SlimDX.DXGI: the formats the project uses, with DXGI's numbers.
namespace SlimDX.DXGI
{
    public enum Format
    {
        R32G32B32_Float = 6,
        R8G8B8A8_UNorm = 28,
        R32_UInt = 42,
        R16_UInt = 57
    }

    public struct SampleDescription
    {
        public SampleDescription(int count, int quality)
        {
        }
    }
}
