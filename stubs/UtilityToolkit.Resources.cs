// Stands in for the DirectX SDK sample framework (UtilityToolkit): the resource cache's font
// creation, the text helper that writes lines of text, and the reference-device warning.
using System.Drawing;
using Microsoft.DirectX.Direct3D;
using Font = Microsoft.DirectX.Direct3D.Font;

namespace Microsoft.Samples.DirectX.UtilityToolkit
{
    public class ResourceCache
    {
        private static ResourceCache instance = new ResourceCache();

        private ResourceCache()
        {
        }

        public static ResourceCache GetGlobalInstance()
        {
            return instance;
        }

        // The game disposes its fonts on every device loss, so each call makes a new one.
        public Font CreateFont(Device device, int height, int width, FontWeight weight, int mipLevels, bool italic,
            CharacterSet charSet, Precision outputPrecision, FontQuality quality, PitchAndFamily pitchAndFamily, string faceName)
        {
            return new Font(device, height, width, weight, mipLevels, italic, charSet, outputPrecision, quality, pitchAndFamily, faceName);
        }
    }

    public class TextHelper
    {
        private Font font;
        private Sprite sprite;
        private int lineHeight;
        private Point insertion;
        private Color color = Color.White;

        public TextHelper(Font font, Sprite sprite, int lineHeight)
        {
            this.font = font;
            this.sprite = sprite;
            this.lineHeight = lineHeight;
        }

        public void Begin()
        {
        }

        public void End()
        {
        }

        public void SetInsertionPoint(int x, int y)
        {
            insertion = new Point(x, y);
        }

        public void SetForegroundColor(Color color)
        {
            this.color = color;
        }

        public void DrawTextLine(string text)
        {
            font.DrawText(sprite, text, insertion.X, insertion.Y, color);
            insertion.Y += lineHeight;
        }
    }

    public static class Utility
    {
        public static void DisplaySwitchingToRefWarning(Framework framework, string title)
        {
        }
    }
}
