// Stand-in for SlimDX.D3DCompiler: the shader file is read, not compiled; no shader is run here.
using System;
using System.IO;

namespace SlimDX.D3DCompiler
{
    public enum ShaderFlags { WarningsAreErrors = 1 << 18 }

    public enum EffectFlags { None = 0 }

    public class ShaderSignature
    {
    }

    public class ShaderBytecode : IDisposable
    {
        internal string Source;

        public static ShaderBytecode CompileFromFile(string fileName, string profile, ShaderFlags shaderFlags, EffectFlags effectFlags)
        {
            string path = fileName.Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(path))
                throw new FileNotFoundException("Shader file not found.", path);
            return new ShaderBytecode { Source = File.ReadAllText(path) };
        }

        /// <summary>
        /// Releases nothing here, unlike SlimDX, where Dispose frees the native blob.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
