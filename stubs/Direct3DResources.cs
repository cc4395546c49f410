// Stand-in for Managed DirectX's Direct3D resources and the D3DX parts the game loads with:
// textures (PNG files read with System.Drawing), surfaces, render-to-surface, meshes, vertex and
// index buffers that keep what is written, bounding spheres, and effects (which a stand-in
// renderer cannot compile, so they only check that the file is there).
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.DirectX;

namespace Microsoft.DirectX
{
    // The bytes of a locked buffer; what is written stays in the buffer.
    public class GraphicsStream : MemoryStream
    {
        internal GraphicsStream()
        {
        }

        public void Write(float value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Write(bytes, 0, bytes.Length);
        }

        public void Write(Vector3 value)
        {
            Write(value.X);
            Write(value.Y);
            Write(value.Z);
        }

        // Writes the elements' bytes as laid out in memory (arrays of numbers or plain structs).
        public void Write(Array data)
        {
            int size = Marshal.SizeOf(data.GetType().GetElementType()) * data.Length;
            byte[] bytes = new byte[size];
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(handle.AddrOfPinnedObject(), bytes, 0, size);
            }
            finally
            {
                handle.Free();
            }
            Write(bytes, 0, size);
        }
    }
}

namespace Microsoft.DirectX.Direct3D
{
    public class Texture : IDisposable
    {
        // The picture sprites draw; null for render targets, which only the GPU would fill.
        internal Bitmap Image;
        private readonly int width;
        private readonly int height;
        private readonly Format format;

        public Texture(Device device, Bitmap image, Usage usage, Pool pool)
        {
            width = image.Width;
            height = image.Height;
            format = System.Drawing.Image.IsAlphaPixelFormat(image.PixelFormat) ? Format.A8R8G8B8 : Format.X8R8G8B8;
            Image = new Bitmap(image);
        }

        public Texture(Device device, int width, int height, int numLevels, Usage usage, Format format, Pool pool)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public SurfaceDescription GetLevelDescription(int level)
        {
            SurfaceDescription desc;
            desc.Width = Math.Max(1, width >> level);
            desc.Height = Math.Max(1, height >> level);
            desc.Format = format;
            return desc;
        }

        public void GenerateMipSubLevels()
        {
        }

        public Surface GetSurfaceLevel(int level)
        {
            return new Surface();
        }

        public void Dispose()
        {
            if (Image != null)
            {
                Image.Dispose();
                Image = null;
            }
        }
    }

    public class Surface : IDisposable
    {
        internal Surface()
        {
        }

        public void Dispose()
        {
        }
    }

    public static class TextureLoader
    {
        // System.Drawing's file loading does not map Windows paths, so backslashes are turned
        // into slashes where the separator is '/'.
        public static Texture FromFile(Device device, string srcFile)
        {
            string path = srcFile;
            if (Path.DirectorySeparatorChar == '/')
            {
                path = path.Replace('\\', '/');
            }
            using (Bitmap file = new Bitmap(path))
            {
                return new Texture(device, file, 0, Pool.Default);
            }
        }
    }

    // Draws into a texture's surface; Clear inside its scene goes to that surface.
    public class RenderToSurface : IDisposable
    {
        private readonly Device device;

        public RenderToSurface(Device device, int width, int height, Format format, bool depthStencil, DepthFormat depthStencilFormat)
        {
            this.device = device;
        }

        public void BeginScene(Surface surface, Viewport viewport)
        {
            device.RenderingToSurface = true;
        }

        public void EndScene(Filter mipFilter)
        {
            device.RenderingToSurface = false;
        }

        public void Dispose()
        {
        }
    }

    public class Mesh : IDisposable
    {
        private Mesh(int numVertices, VertexFormats vertexFormat)
        {
            NumberVertices = numVertices;
            VertexFormat = vertexFormat;
            VertexBuffer = new VertexBuffer();
            IndexBuffer = new IndexBuffer();
        }

        public Mesh(int numFaces, int numVertices, MeshFlags options, VertexElement[] declaration, Device device)
            : this(numVertices, VertexElement.ToVertexFormat(declaration))
        {
        }

        // The file must exist; a renderer that draws nothing reads no geometry from it, so the
        // mesh is empty and has no materials.
        public static Mesh FromFile(string filename, MeshFlags options, Device device, out ExtendedMaterial[] materials)
        {
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("Mesh file not found.", filename);
            }
            materials = new ExtendedMaterial[0];
            return new Mesh(0, 0);
        }

        public VertexBuffer VertexBuffer { get; private set; }
        public IndexBuffer IndexBuffer { get; private set; }
        public int NumberVertices { get; private set; }
        public VertexFormats VertexFormat { get; private set; }

        public void DrawSubset(int attributeID)
        {
        }

        public void Dispose()
        {
        }
    }

    public struct ExtendedMaterial
    {
        public Material Material3D { get; set; }
        public string TextureFilename { get; set; }
    }

    public class VertexBuffer : IDisposable
    {
        private readonly GraphicsStream data = new GraphicsStream();

        internal VertexBuffer()
        {
        }

        public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage, VertexFormats vertexFormat, Pool pool)
        {
        }

        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags)
        {
            data.Position = offsetToLock;
            return data;
        }

        public void Unlock()
        {
        }

        public void Dispose()
        {
        }
    }

    public class IndexBuffer : IDisposable
    {
        private readonly GraphicsStream data = new GraphicsStream();

        internal IndexBuffer()
        {
        }

        public void SetData(Array data, int lockAtOffset, LockFlags flags)
        {
            this.data.Position = lockAtOffset;
            this.data.Write(data);
        }

        public void Dispose()
        {
        }
    }

    public static class Geometry
    {
        // Centre is the average of the vertex positions, radius the largest distance from it.
        public static float ComputeBoundingSphere(GraphicsStream pointsFvf, int numVertices, VertexFormats vertexFormat, out Vector3 center)
        {
            center = Vector3.Empty;
            if (numVertices == 0)
            {
                return 0f;
            }

            byte[] bytes = pointsFvf.GetBuffer();
            int start = (int)pointsFvf.Position;
            int stride = Stride(vertexFormat);
            Vector3[] positions = new Vector3[numVertices];
            for (int i = 0; i < numVertices; i++)
            {
                int at = start + i * stride;
                positions[i] = new Vector3(
                    BitConverter.ToSingle(bytes, at),
                    BitConverter.ToSingle(bytes, at + 4),
                    BitConverter.ToSingle(bytes, at + 8));
                center += positions[i];
            }
            center = center * (1f / numVertices);

            float radius = 0f;
            foreach (Vector3 p in positions)
            {
                radius = Math.Max(radius, (p - center).Length());
            }
            return radius;
        }

        // Bytes per vertex: position, normal, diffuse colour, then two floats per texture set.
        private static int Stride(VertexFormats format)
        {
            int stride = 0;
            if ((format & VertexFormats.Position) != 0)
            {
                stride += 12;
            }
            if ((format & VertexFormats.Normal) != 0)
            {
                stride += 12;
            }
            if ((format & VertexFormats.Diffuse) != 0)
            {
                stride += 4;
            }
            return stride + 8 * (((int)format >> 8) & 0xF);
        }
    }

    // Bits 8 to 11 hold the number of texture coordinate sets.
    [Flags]
    public enum VertexFormats
    {
        Position = 0x2,
        Normal = 0x10,
        Diffuse = 0x40,
        Texture1 = 0x100,
        Texture3 = 0x300
    }

    public struct VertexElement
    {
        // Only what the vertex format is worked out from is kept.
        private readonly short stream;
        private readonly DeclarationUsage usage;

        public VertexElement(short stream, short offset, DeclarationType declType, DeclarationMethod declMethod, DeclarationUsage declUsage, byte usageIndex)
        {
            this.stream = stream;
            usage = declUsage;
        }

        // Marks the end of a declaration: stream 0xFF, type unused (17).
        public static VertexElement VertexDeclarationEnd
        {
            get { return new VertexElement(0xFF, 0, (DeclarationType)17, DeclarationMethod.Default, DeclarationUsage.Position, 0); }
        }

        // The fixed vertex format matching the declaration's positions, normals and texture sets.
        internal static VertexFormats ToVertexFormat(VertexElement[] declaration)
        {
            int format = 0;
            int textureSets = 0;
            foreach (VertexElement e in declaration)
            {
                if (e.stream == 0xFF)
                {
                    break;
                }
                if (e.usage == DeclarationUsage.Position)
                {
                    format |= (int)VertexFormats.Position;
                }
                else if (e.usage == DeclarationUsage.Normal)
                {
                    format |= (int)VertexFormats.Normal;
                }
                else if (e.usage == DeclarationUsage.TextureCoordinate)
                {
                    textureSets++;
                }
            }
            return (VertexFormats)(format | (textureSets << 8));
        }
    }

    public enum DeclarationType
    {
        Float2 = 1,
        Float3 = 2
    }

    public enum DeclarationMethod
    {
        Default = 0
    }

    public enum DeclarationUsage
    {
        Position = 0,
        Normal = 3,
        TextureCoordinate = 5
    }

    public static class CustomVertex
    {
        // Position and one texture set; src only needs its format and size.
        public struct PositionTextured
        {
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Texture1;
            public const int StrideSize = 20;
        }

        public struct PositionColored
        {
            public Vector3 Position;
            public int Color;
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Diffuse;
        }
    }

    // A renderer that draws nothing cannot compile shaders; it only checks the file is there.
    public class Effect
    {
        private Effect()
        {
        }

        public static Effect FromFile(Device device, string sourceDataFile, Macro[] preprocessorDefines, Include includeFile, string skipConstants, ShaderFlags flags, EffectPool pool, out string compilationErrors)
        {
            if (!File.Exists(sourceDataFile))
            {
                throw new FileNotFoundException("Effect file not found.", sourceDataFile);
            }
            compilationErrors = string.Empty;
            return new Effect();
        }
    }

    public class EffectPool : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public struct Macro
    {
    }

    public abstract class Include
    {
    }

    public enum ShaderFlags
    {
        None = 0
    }

    // src only passes 0.
    public enum LockFlags
    {
    }

    public enum MeshFlags
    {
        Managed = 0x220
    }

    public enum DepthFormat
    {
        D24X8 = 77
    }

    public enum Filter
    {
        None = 1
    }
}
