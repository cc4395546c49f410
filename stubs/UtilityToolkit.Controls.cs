// Stands in for the DirectX SDK sample framework (UtilityToolkit): the GUI controls a Dialog
// holds (button, static text, check box, combo box, list box, edit box), each drawn with GDI.
using System;
using System.Collections.Generic;
using System.Drawing;
using GdiFont = System.Drawing.Font;

namespace Microsoft.Samples.DirectX.UtilityToolkit
{
    // Common part of the controls. Bounds are relative to the dialog.
    public abstract class Control
    {
        internal static readonly Color Fill = Color.FromArgb(200, 40, 40, 48);
        internal static readonly Color Border = Color.FromArgb(220, 220, 220);
        internal static readonly Color Disabled = Color.FromArgb(128, 128, 128);
        internal static readonly Color Selection = Color.FromArgb(200, 60, 110, 190);

        internal Rectangle Bounds;

        internal Control(int x, int y, int width, int height)
        {
            Bounds = new Rectangle(x, y, width, height);
        }

        internal virtual bool TakesClicks
        {
            get { return true; }
        }

        // p is the click position relative to the dialog.
        internal virtual void OnClick(Point p)
        {
        }

        internal abstract void Render(Graphics g, GdiFont font);

        internal static void DrawBox(Graphics g, Rectangle r, Color fill, Color border, int borderWidth)
        {
            using (SolidBrush brush = new SolidBrush(fill))
            {
                g.FillRectangle(brush, r);
            }
            using (Pen pen = new Pen(border, borderWidth))
            {
                pen.Alignment = System.Drawing.Drawing2D.PenAlignment.Inset;
                g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
            }
        }

        internal static void DrawText(Graphics g, GdiFont font, string text, Rectangle r, Color color, StringAlignment alignment)
        {
            using (StringFormat format = new StringFormat())
            using (SolidBrush brush = new SolidBrush(color))
            {
                format.Alignment = alignment;
                format.LineAlignment = StringAlignment.Center;
                format.FormatFlags = StringFormatFlags.NoWrap;
                format.Trimming = StringTrimming.EllipsisCharacter;
                g.DrawString(text, font, brush, r, format);
            }
        }
    }

    public class Button : Control
    {
        private int id;
        private string text;
        private bool isDefault;
        private bool isEnabled = true;

        public event EventHandler Click;

        internal Button(int id, string text, int x, int y, int width, int height, bool isDefault)
            : base(x, y, width, height)
        {
            this.id = id;
            this.text = text;
            this.isDefault = isDefault;
        }

        public int ID
        {
            get { return id; }
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        internal override bool TakesClicks
        {
            get { return isEnabled; }
        }

        internal override void OnClick(Point p)
        {
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }

        // The default button gets a thicker frame.
        internal override void Render(Graphics g, GdiFont font)
        {
            Color color = isEnabled ? Border : Disabled;
            DrawBox(g, Bounds, Fill, color, isDefault ? 2 : 1);
            DrawText(g, font, text, Bounds, isEnabled ? Color.White : Disabled, StringAlignment.Center);
        }
    }

    public class StaticText : Control
    {
        private string text;

        internal StaticText(string text, int x, int y, int width, int height)
            : base(x, y, width, height)
        {
            this.text = text;
        }

        internal override bool TakesClicks
        {
            get { return false; }
        }

        internal override void Render(Graphics g, GdiFont font)
        {
            DrawText(g, font, text, Bounds, Color.White, StringAlignment.Center);
        }
    }

    public class Checkbox : Control
    {
        private string text;
        private bool isChecked;

        public event EventHandler Changed;

        internal Checkbox(string text, int x, int y, int width, int height, bool isChecked)
            : base(x, y, width, height)
        {
            this.text = text;
            this.isChecked = isChecked;
        }

        public bool IsChecked
        {
            get { return isChecked; }
        }

        internal override void OnClick(Point p)
        {
            isChecked = !isChecked;
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }

        internal override void Render(Graphics g, GdiFont font)
        {
            int side = Math.Min(Bounds.Height, 14);
            Rectangle box = new Rectangle(Bounds.X, Bounds.Y + (Bounds.Height - side) / 2, side, side);
            DrawBox(g, box, Fill, Border, 1);
            if (isChecked)
            {
                using (Pen pen = new Pen(Color.White, 2))
                {
                    g.DrawLine(pen, box.X + 3, box.Y + side / 2, box.X + side / 2 - 1, box.Bottom - 4);
                    g.DrawLine(pen, box.X + side / 2 - 1, box.Bottom - 4, box.Right - 3, box.Y + 3);
                }
            }
            Rectangle caption = new Rectangle(box.Right + 6, Bounds.Y, Bounds.Width - side - 6, Bounds.Height);
            DrawText(g, font, text, caption, Color.White, StringAlignment.Near);
        }
    }

    public class ComboBox : Control
    {
        private List<string> texts = new List<string>();
        private List<object> data = new List<object>();
        private int selected = -1;

        public event EventHandler Changed;

        internal ComboBox(int x, int y, int width, int height)
            : base(x, y, width, height)
        {
        }

        // The first item added becomes the selected one.
        public void AddItem(string text, object itemData)
        {
            texts.Add(text);
            data.Add(itemData);
            if (selected < 0)
            {
                selected = 0;
            }
        }

        public object GetSelectedData()
        {
            return selected < 0 ? null : data[selected];
        }

        public void SetSelectedByData(object itemData)
        {
            for (int i = 0; i < data.Count; i++)
            {
                if (Equals(data[i], itemData))
                {
                    selected = i;
                    return;
                }
            }
        }

        // A click moves to the next item, wrapping round.
        internal override void OnClick(Point p)
        {
            // The sample framework's combo box opens a drop-down list to pick from; this one shows
            // no list and only steps the selection one item per click.
            if (texts.Count == 0)
            {
                return;
            }
            selected = (selected + 1) % texts.Count;
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }

        internal override void Render(Graphics g, GdiFont font)
        {
            DrawBox(g, Bounds, Fill, Border, 1);
            int arrow = Math.Min(Bounds.Height, 20);
            if (selected >= 0)
            {
                Rectangle textArea = new Rectangle(Bounds.X + 5, Bounds.Y, Bounds.Width - arrow - 10, Bounds.Height);
                DrawText(g, font, texts[selected], textArea, Color.White, StringAlignment.Near);
            }
            int cx = Bounds.Right - arrow / 2 - 3;
            int cy = Bounds.Y + Bounds.Height / 2;
            Point[] triangle = { new Point(cx - 5, cy - 3), new Point(cx + 5, cy - 3), new Point(cx, cy + 3) };
            g.FillPolygon(Brushes.White, triangle);
        }
    }

    public class ListBoxItem
    {
        internal string Text;
        private object itemData;

        internal ListBoxItem(string text, object itemData)
        {
            Text = text;
            this.itemData = itemData;
        }

        public object ItemData
        {
            get { return itemData; }
        }
    }

    public class ListBox : Control
    {
        private const int RowHeight = 18;
        private const int Margin = 3;

        private List<ListBoxItem> items = new List<ListBoxItem>();
        private int selected = -1;

        internal ListBox(int x, int y, int width, int height)
            : base(x, y, width, height)
        {
        }

        public void AddItem(string text, object itemData)
        {
            items.Add(new ListBoxItem(text, itemData));
        }

        public void SelectItem(int index)
        {
            if (index >= 0 && index < items.Count)
            {
                selected = index;
            }
        }

        public ListBoxItem GetSelectedItem()
        {
            return selected < 0 ? null : items[selected];
        }

        // A click on a row selects it; a click below the last row changes nothing.
        internal override void OnClick(Point p)
        {
            int y = p.Y - Bounds.Y - Margin;
            if (y >= 0)
            {
                SelectItem(y / RowHeight);
            }
        }

        // Rows that do not fit in the box are left out.
        internal override void Render(Graphics g, GdiFont font)
        {
            // The sample framework's list box scrolls with a scroll bar; this one has no
            // scrolling, so rows beyond the box are never shown.
            DrawBox(g, Bounds, Fill, Border, 1);
            for (int i = 0; i < items.Count; i++)
            {
                Rectangle row = new Rectangle(Bounds.X + Margin, Bounds.Y + Margin + i * RowHeight, Bounds.Width - 2 * Margin, RowHeight);
                if (row.Bottom > Bounds.Bottom - Margin)
                {
                    break;
                }
                if (i == selected)
                {
                    using (SolidBrush brush = new SolidBrush(Selection))
                    {
                        g.FillRectangle(brush, row);
                    }
                }
                row.X += 3;
                row.Width -= 3;
                DrawText(g, font, items[i].Text, row, Color.White, StringAlignment.Near);
            }
        }
    }

    public class EditBox : Control
    {
        private string text;

        // Set by the dialog when a click gives this box the keyboard.
        internal bool HasKeyboard;

        internal EditBox(string text, int x, int y, int width, int height)
            : base(x, y, width, height)
        {
            this.text = text;
        }

        public string Text
        {
            get { return text; }
        }

        // Takes a typed character; backspace removes the last one. Returns false for other
        // control characters.
        internal bool Type(char c)
        {
            // Text only grows or shrinks at its end here, while the sample framework's edit box
            // keeps a movable caret and a selection, neither of which exists in this stub.
            if (c == '\b')
            {
                if (text.Length > 0)
                {
                    text = text.Substring(0, text.Length - 1);
                }
                return true;
            }
            if (char.IsControl(c))
            {
                return false;
            }
            text += c;
            return true;
        }

        internal override void Render(Graphics g, GdiFont font)
        {
            DrawBox(g, Bounds, Color.FromArgb(220, 20, 20, 24), HasKeyboard ? Color.White : Border, 1);
            Rectangle textArea = new Rectangle(Bounds.X + 5, Bounds.Y, Bounds.Width - 10, Bounds.Height);
            DrawText(g, font, text, textArea, Color.White, StringAlignment.Near);
            if (HasKeyboard)
            {
                float width = g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic).Width;
                int x = textArea.X + (int)Math.Min(width, textArea.Width) + 1;
                int half = font.Height / 2 + 1;
                int cy = Bounds.Y + Bounds.Height / 2;
                g.DrawLine(Pens.White, x, cy - half, x, cy + half);
            }
        }
    }
}
