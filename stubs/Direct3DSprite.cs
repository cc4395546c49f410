// Stand-in for D3DX's Sprite and Font in Managed DirectX's Direct3D: they draw with
// System.Drawing into the device's back buffer, which the sample framework's window shows.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Microsoft.DirectX.Direct3D
{
    public class Sprite : IDisposable
    {
        private readonly Device device;

        public Sprite(Device device)
        {
            this.device = device;
            Transform = Matrix.Identity;
        }

        // Used by Draw; its 2D part (M11 M12 M21 M22 M41 M42) places the picture.
        public Matrix Transform { get; set; }

        public void Begin(SpriteFlags flags)
        {
        }

        public void End()
        {
        }

        // Draws that part of the texture scaled into the rectangle at position.
        public void Draw2D(Texture srcTexture, Rectangle srcRectangle, SizeF destinationSize, PointF position, Color color)
        {
            if (srcTexture == null || srcTexture.Image == null)
            {
                return;
            }
            using (Graphics g = Graphics.FromImage(device.BackBuffer))
            {
                DrawPart(g, srcTexture.Image, srcRectangle, new RectangleF(position, destinationSize), color);
            }
        }

        // Draws that part of the texture with center at position, through the Transform.
        public void Draw(Texture srcTexture, Rectangle srcRectangle, Vector3 center, Vector3 position, int color)
        {
            if (srcTexture == null || srcTexture.Image == null)
            {
                return;
            }
            Matrix t = Transform;
            using (Graphics g = Graphics.FromImage(device.BackBuffer))
            using (System.Drawing.Drawing2D.Matrix transform = new System.Drawing.Drawing2D.Matrix(t.M11, t.M12, t.M21, t.M22, t.M41, t.M42))
            {
                g.Transform = transform;
                g.TranslateTransform(position.X - center.X, position.Y - center.Y);
                Rectangle src = WholeIfEmpty(srcRectangle, srcTexture.Image);
                DrawPart(g, srcTexture.Image, src, new RectangleF(0, 0, src.Width, src.Height), Color.FromArgb(color));
            }
        }

        public void Dispose()
        {
        }

        private static Rectangle WholeIfEmpty(Rectangle rect, Bitmap image)
        {
            return rect.IsEmpty ? new Rectangle(0, 0, image.Width, image.Height) : rect;
        }

        // The colour modulates the texture; white leaves it as it is.
        private static void DrawPart(Graphics g, Bitmap image, Rectangle src, RectangleF dest, Color color)
        {
            src = WholeIfEmpty(src, image);
            using (ImageAttributes attributes = new ImageAttributes())
            {
                if (color.ToArgb() != Color.White.ToArgb())
                {
                    ColorMatrix tint = new ColorMatrix();
                    tint.Matrix00 = color.R / 255f;
                    tint.Matrix11 = color.G / 255f;
                    tint.Matrix22 = color.B / 255f;
                    tint.Matrix33 = color.A / 255f;
                    attributes.SetColorMatrix(tint);
                }
                // A whole-pixel destination: libgdiplus ignores the Graphics transform when
                // drawing to a parallelogram of float points.
                g.DrawImage(image, Rectangle.Round(dest), src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, attributes);
            }
        }
    }

    public class Font : IDisposable
    {
        private readonly Device device;
        private readonly System.Drawing.Font gdiFont;

        // A System.Drawing font of that pixel height and face (System.Drawing falls back to the
        // default family if the face is missing); bold from FontWeight.Bold up.
        public Font(Device device, int height, int width, FontWeight weight, int mipLevels, bool italic, CharacterSet charSet, Precision outputPrecision, FontQuality quality, PitchAndFamily pitchAndFamily, string faceName)
        {
            this.device = device;
            FontStyle style = FontStyle.Regular;
            if (weight >= FontWeight.Bold)
            {
                style |= FontStyle.Bold;
            }
            if (italic)
            {
                style |= FontStyle.Italic;
            }
            gdiFont = new System.Drawing.Font(faceName, height, style, GraphicsUnit.Pixel);
        }

        internal System.Drawing.Font GdiFont
        {
            get { return gdiFont; }
        }

        // Draws the text with its top left at (x, y) and returns its height.
        public int DrawText(Sprite sprite, string text, int x, int y, Color color)
        {
            using (Graphics g = Graphics.FromImage(device.BackBuffer))
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.DrawString(text, gdiFont, brush, x, y, StringFormat.GenericTypographic);
                return (int)Math.Ceiling(g.MeasureString(text, gdiFont, PointF.Empty, StringFormat.GenericTypographic).Height);
            }
        }

        // The text's size, as a rectangle at the origin.
        public Rectangle MeasureString(Sprite sprite, string text, DrawTextFormat format, Color color)
        {
            using (Graphics g = Graphics.FromImage(device.BackBuffer))
            {
                SizeF size = g.MeasureString(text, gdiFont, PointF.Empty, StringFormat.GenericTypographic);
                return new Rectangle(0, 0, (int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
            }
        }

        public void Dispose()
        {
            gdiFont.Dispose();
        }
    }

    [Flags]
    public enum SpriteFlags
    {
        AlphaBlend = 16
    }

    [Flags]
    public enum DrawTextFormat
    {
        Center = 1
    }

    public enum FontWeight
    {
        Normal = 400,
        Bold = 700
    }

    public enum CharacterSet
    {
        Default = 1
    }

    public enum Precision
    {
        Default = 0,
        TT = 4
    }

    public enum FontQuality
    {
        Default = 0
    }

    public enum PitchAndFamily
    {
        DefaultPitch = 0
    }
}
