// Stand-in for Managed DirectX's Direct3D (a renderer): the device, its states, caps and the
// enumerations the game uses. State setters keep their values; 3D drawing draws nothing. The
// device's back buffer is a 32bpp ARGB bitmap that 2D drawing goes into and the sample
// framework's window shows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Microsoft.DirectX.Direct3D
{
    public class Device : IDisposable
    {
        private Bitmap backBuffer;
        private readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, VertexBuffer> streams = new Dictionary<int, VertexBuffer>();

        // The sample framework's stand-in creates the device with its window's client size.
        internal Device(int width, int height)
        {
            backBuffer = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            DeviceCaps = Manager.GetDeviceCaps(0, DeviceType.Hardware);
            Transform = new Transforms();
            RenderState = new RenderStateManager();
            SamplerState = new States<SamplerStateManager>();
            TextureState = new States<TextureStateManager>();
            Lights = new States<Light>();
            ClipPlanes = new States<ClipPlane>();
        }

        internal Bitmap BackBuffer
        {
            get { return backBuffer; }
        }

        // The old bitmap is left to the garbage collector, in case a window still paints it.
        internal void ResizeBackBuffer(int width, int height)
        {
            backBuffer = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        }

        // Set while a RenderToSurface scene is open; Clear then goes to that surface, not the
        // back buffer.
        internal bool RenderingToSurface { get; set; }

        public Caps DeviceCaps { get; private set; }
        public Transforms Transform { get; private set; }
        public RenderStateManager RenderState { get; private set; }
        public States<SamplerStateManager> SamplerState { get; private set; }
        public States<TextureStateManager> TextureState { get; private set; }
        public States<Light> Lights { get; private set; }
        public States<ClipPlane> ClipPlanes { get; private set; }
        public Material Material { get; set; }
        public VertexFormats VertexFormat { get; set; }

        // Only the colour target is kept: the back buffer is filled with the colour, opaque as
        // in an X8R8G8B8 buffer.
        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
        {
            if ((flags & ClearFlags.Target) == 0 || RenderingToSurface)
            {
                return;
            }
            using (Graphics g = Graphics.FromImage(backBuffer))
            {
                g.Clear(Color.FromArgb(255, color));
            }
        }

        public void Clear(ClearFlags flags, int color, float zdepth, int stencil)
        {
            Clear(flags, Color.FromArgb(color), zdepth, stencil);
        }

        public void BeginScene()
        {
        }

        /// <summary>
        /// Nothing checks that scenes are paired; in Managed DirectX an EndScene without a matching
        /// BeginScene throws.
        /// </summary>
        public void EndScene()
        {
        }

        public void SetTexture(int stage, Texture texture)
        {
            textures[stage] = texture;
        }

        /// <summary>
        /// Offset and stride are dropped and only the buffer is kept for each stream, whereas
        /// Managed DirectX uses both to step through the vertices when it draws.
        /// </summary>
        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes, int stride)
        {
            streams[streamNumber] = streamData;
        }

        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
        }

        public void DrawUserPrimitives(PrimitiveType primitiveType, int primitiveCount, object vertexStreamZeroData)
        {
        }

        /// <summary>
        /// Copies nothing, so the destination keeps what it held; Managed DirectX copies the source
        /// rectangle into the destination rectangle and filters it to fit.
        /// </summary>
        public void StretchRectangle(Surface sourceSurface, Rectangle sourceRectangle, Surface destSurface, Rectangle destRectangle, TextureFilter filter)
        {
        }

        public void Dispose()
        {
            backBuffer.Dispose();
        }
    }

    // Numbered state blocks (lights, texture stages, sampler stages, clip planes), made on first
    // use.
    public class States<T> where T : new()
    {
        private readonly Dictionary<int, T> items = new Dictionary<int, T>();

        public T this[int index]
        {
            get
            {
                T item;
                if (!items.TryGetValue(index, out item))
                {
                    item = new T();
                    items[index] = item;
                }
                return item;
            }
        }
    }

    public class Transforms
    {
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public Matrix World { get; set; }
        public Matrix Texture0 { get; set; }
    }

    public class RenderStateManager
    {
        public bool Lighting { get; set; }
        public bool FogEnable { get; set; }
        public Color FogColor { get; set; }
        public float FogDensity { get; set; }
        public FogMode FogTableMode { get; set; }
        public Blend SourceBlend { get; set; }
        public Blend DestinationBlend { get; set; }
        public bool AlphaBlendEnable { get; set; }
        public bool ZBufferWriteEnable { get; set; }
        public Cull CullMode { get; set; }
        public bool Clipping { get; set; }
        public int TextureFactor { get; set; }
        public bool PointSpriteEnable { get; set; }
        public bool PointScaleEnable { get; set; }
        public float PointSize { get; set; }
        public float PointScaleA { get; set; }
        public float PointScaleB { get; set; }
        public float PointScaleC { get; set; }
    }

    public class SamplerStateManager
    {
        public TextureFilter MinFilter { get; set; }
        public TextureFilter MagFilter { get; set; }
        public TextureFilter MipFilter { get; set; }
    }

    public class TextureStateManager
    {
        public int TextureCoordinateIndex { get; set; }
        public TextureTransform TextureTransform { get; set; }
        public TextureArgument ColorArgument1 { get; set; }
        public TextureArgument ColorArgument2 { get; set; }
        public TextureOperation ColorOperation { get; set; }
        public TextureArgument AlphaArgument1 { get; set; }
        public TextureArgument AlphaArgument2 { get; set; }
        public TextureOperation AlphaOperation { get; set; }
    }

    public class Light
    {
        public LightType Type { get; set; }
        public Color Diffuse { get; set; }
        public Vector3 Direction { get; set; }
        public bool Enabled { get; set; }

        // Hands the light to the device; the stand-in has nothing to light.
        public void Update()
        {
        }
    }

    public class ClipPlane
    {
        public bool Enabled { get; set; }
        public Plane Plane { get; set; }
    }

    public struct Material
    {
        public Color Diffuse { get; set; }
        public Color Ambient { get; set; }
    }

    public struct Viewport
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public float MaxZ { get; set; }
    }

    public struct ColorValue
    {
        private int argb;

        /// <summary>
        /// Keeps the packed integer as given, whereas Managed DirectX's ColorValue holds separate
        /// float red, green, blue and alpha components.
        /// </summary>
        public static ColorValue FromArgb(int argb)
        {
            ColorValue value;
            value.argb = argb;
            return value;
        }

        public int ToArgb()
        {
            return argb;
        }
    }

    public class PresentParameters
    {
        public int BackBufferWidth;
        public int BackBufferHeight;
        public Format BackBufferFormat;
        public bool Windowed;
        public MultiSampleType MultiSample;
        public PresentInterval PresentationInterval;
    }

    public struct SurfaceDescription
    {
        public int Width;
        public int Height;
        public Format Format;
    }

    // What a plain device offers: hardware transform and lighting, vertex shader 1.1 and linear
    // texture filtering; not a pure device, since this one keeps its states.
    public struct Caps
    {
        public int AdapterOrdinal { get; internal set; }
        public DeviceType DeviceType { get; internal set; }
        public DeviceCaps DeviceCaps { get; internal set; }
        public Version VertexShaderVersion { get; internal set; }
        public FilterCaps TextureFilterCaps { get; internal set; }
    }

    public struct DeviceCaps
    {
        public bool SupportsHardwareTransformAndLight { get; internal set; }
        public bool SupportsPureDevice { get; internal set; }
    }

    public struct FilterCaps
    {
        public bool SupportsMinifyLinear { get; internal set; }
        public bool SupportsMagnifyLinear { get; internal set; }
        public bool SupportsMipMapLinear { get; internal set; }
    }

    public static class Manager
    {
        /// <summary>
        /// The answer is the same every time, with only the adapter and device type copied in;
        /// Managed DirectX asks the driver of that adapter.
        /// </summary>
        public static Caps GetDeviceCaps(int adapter, DeviceType deviceType)
        {
            DeviceCaps deviceCaps = new DeviceCaps();
            deviceCaps.SupportsHardwareTransformAndLight = true;
            deviceCaps.SupportsPureDevice = false;

            FilterCaps filterCaps = new FilterCaps();
            filterCaps.SupportsMinifyLinear = true;
            filterCaps.SupportsMagnifyLinear = true;
            filterCaps.SupportsMipMapLinear = true;

            Caps caps = new Caps();
            caps.AdapterOrdinal = adapter;
            caps.DeviceType = deviceType;
            caps.DeviceCaps = deviceCaps;
            caps.VertexShaderVersion = new Version(1, 1);
            caps.TextureFilterCaps = filterCaps;
            return caps;
        }

        // The 32-bit formats of the back buffer are supported, for any use.
        public static bool CheckDeviceFormat(int adapter, DeviceType deviceType, Format adapterFormat, Usage usage, ResourceType resourceType, Format checkFormat)
        {
            return checkFormat == Format.X8R8G8B8 || checkFormat == Format.A8R8G8B8;
        }

        // No multisampling.
        public static bool CheckDeviceMultiSampleType(int adapter, DeviceType deviceType, Format surfaceFormat, bool windowed, MultiSampleType multiSampleType)
        {
            return multiSampleType == MultiSampleType.None;
        }
    }

    // Hardware is what the sample framework's stand-in creates.
    public enum DeviceType
    {
        Hardware = 1,
        Reference = 2
    }

    [Flags]
    public enum CreateFlags
    {
        PureDevice = 0x10,
        SoftwareVertexProcessing = 0x20,
        HardwareVertexProcessing = 0x40
    }

    public enum Format
    {
        A8R8G8B8 = 21,
        X8R8G8B8 = 22,
        A4R4G4B4 = 26
    }

    public enum MultiSampleType
    {
        None = 0,
        TwoSamples = 2,
        FourSamples = 4,
        SixSamples = 6,
        EightSamples = 8
    }

    public enum PresentInterval
    {
        One = 1
    }

    public enum ResourceType
    {
        Textures = 3
    }

    [Flags]
    public enum Usage
    {
        RenderTarget = 0x1,
        WriteOnly = 0x8,
        Points = 0x40,
        Dynamic = 0x200,
        QueryPostPixelShaderBlending = 0x80000
    }

    public enum Pool
    {
        Default = 0
    }

    [Flags]
    public enum ClearFlags
    {
        Target = 1,
        ZBuffer = 2
    }

    public enum Blend
    {
        SourceAlpha = 5,
        InvSourceAlpha = 6
    }

    public enum FogMode
    {
        ExponentSquared = 2
    }

    public enum Cull
    {
        None = 1,
        Clockwise = 2,
        CounterClockwise = 3
    }

    public enum TextureFilter
    {
        None = 0,
        Linear = 2
    }

    public enum LightType
    {
        Directional = 3
    }

    public enum TextureArgument
    {
        Current = 1,
        TextureColor = 2,
        TFactor = 3
    }

    public enum TextureOperation
    {
        SelectArg1 = 2,
        Modulate = 4,
        Modulate2X = 5
    }

    [Flags]
    public enum TextureTransform
    {
        Disable = 0,
        Count3 = 3,
        Projected = 256
    }

    public enum TextureCoordinateIndex
    {
        CameraSpacePosition = 0x20000
    }

    public enum PrimitiveType
    {
        PointList = 1,
        LineList = 2
    }
}
