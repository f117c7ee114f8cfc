// Replacement for LZ4Sharp, which no registry serves here: the same two calls, handed to K4os.Compression.LZ4.
using K4os.Compression.LZ4;

namespace LZ4Sharp
{
    public static class LZ4
    {
        // the uncompressed length travels inside the compressed bytes
        public static byte[] Compress(byte[] source)
        {
            return LZ4Pickler.Pickle(source);
        }

        public static byte[] Decompress(byte[] source)
        {
            return LZ4Pickler.Unpickle(source);
        }
    }
}
