// Stands in for the DirectX SDK sample framework (UtilityToolkit): the GUI Dialog, which holds
// controls, draws them into the device's back buffer and feeds them window messages.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using Microsoft.DirectX.Direct3D;
using GdiFont = System.Drawing.Font;

namespace Microsoft.Samples.DirectX.UtilityToolkit
{
    public class Dialog
    {
        private static readonly GdiFont font = new GdiFont(FontFamily.GenericSansSerif, 12f, GraphicsUnit.Pixel);

        private Framework framework;
        private List<Control> controls = new List<Control>();
        private Point location;
        private Size size;
        private Color background = Color.Transparent;
        private Control pressed;
        private EditBox keyboard;

        public Dialog(Framework framework)
        {
            this.framework = framework;
        }

        public Framework SampleFramework
        {
            get { return framework; }
        }

        public int Width
        {
            get { return size.Width; }
        }

        public int Height
        {
            get { return size.Height; }
        }

        public void SetLocation(int x, int y)
        {
            location = new Point(x, y);
        }

        public void SetSize(int width, int height)
        {
            size = new Size(width, height);
        }

        public void SetBackgroundColors(ColorValue color)
        {
            background = Color.FromArgb(color.ToArgb());
        }

        public void RemoveAllControls()
        {
            controls.Clear();
            pressed = null;
            keyboard = null;
        }

        public Button AddButton(int id, string text, int x, int y, int width, int height)
        {
            return AddButton(id, text, x, y, width, height, System.Windows.Forms.Keys.None, false);
        }

        // The hotkey is accepted for the game's calls but not acted on.
        public Button AddButton(int id, string text, int x, int y, int width, int height, System.Windows.Forms.Keys hotkey, bool isDefault)
        {
            return Add(new Button(id, text, x, y, width, height, isDefault));
        }

        public StaticText AddStatic(int id, string text, int x, int y, int width, int height)
        {
            return Add(new StaticText(text, x, y, width, height));
        }

        public EditBox AddEditBox(int id, string text, int x, int y, int width, int height)
        {
            return Add(new EditBox(text, x, y, width, height));
        }

        public ComboBox AddComboBox(int id, int x, int y, int width, int height)
        {
            return Add(new ComboBox(x, y, width, height));
        }

        public Checkbox AddCheckBox(int id, string text, int x, int y, int width, int height, bool isChecked)
        {
            return Add(new Checkbox(text, x, y, width, height, isChecked));
        }

        public ListBox AddListBox(int id, int x, int y, int width, int height)
        {
            return Add(new ListBox(x, y, width, height));
        }

        /// <summary>
        /// None of the Add methods keep the id they are given, unlike the sample framework's
        /// Dialog, which records each control under its id so it can be found again.
        /// </summary>
        private T Add<T>(T control) where T : Control
        {
            controls.Add(control);
            return control;
        }

        /// <summary>
        /// Draws with GDI+ into the back buffer image, whereas the sample framework's Dialog draws
        /// its controls through Direct3D sprites and textures.
        /// </summary>
        public virtual void OnRender(float elapsedTime)
        {
            Device device = framework.Device;
            if (device == null)
            {
                return;
            }
            using (Graphics g = Graphics.FromImage(device.BackBuffer))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.TranslateTransform(location.X, location.Y);
                using (SolidBrush brush = new SolidBrush(background))
                {
                    g.FillRectangle(brush, 0, 0, size.Width, size.Height);
                }
                foreach (Control control in controls)
                {
                    control.Render(g, font);
                }
            }
        }

        // Returns true when the message was for one of the dialog's controls. The control's
        // handler runs after the search, so it may rebuild this dialog.
        public bool MessageProc(IntPtr hWnd, NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            // Only left-button and character messages are handled here; key presses, mouse moves
            // and the wheel always give false, unlike the sample framework, where controls also
            // respond to those.
            switch (msg)
            {
                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                    pressed = ControlAt(PointOf(lParam));
                    return pressed != null;

                case NativeMethods.WindowMessage.LeftButtonUp:
                {
                    if (pressed == null)
                    {
                        return false;
                    }
                    Control target = pressed;
                    pressed = null;
                    Point p = PointOf(lParam);
                    if (target.TakesClicks && target.Bounds.Contains(p))
                    {
                        Click(target, p);
                    }
                    return true;
                }

                case NativeMethods.WindowMessage.Character:
                    return keyboard != null && keyboard.Type((char)wParam.ToInt64());
            }
            return false;
        }

        private void Click(Control target, Point p)
        {
            EditBox box = target as EditBox;
            if (box != null)
            {
                if (keyboard != null)
                {
                    keyboard.HasKeyboard = false;
                }
                keyboard = box;
                box.HasKeyboard = true;
            }
            target.OnClick(p);
        }

        // The last control added is on top.
        private Control ControlAt(Point p)
        {
            for (int i = controls.Count - 1; i >= 0; i--)
            {
                if (controls[i].TakesClicks && controls[i].Bounds.Contains(p))
                {
                    return controls[i];
                }
            }
            return null;
        }

        // The mouse position in the message, relative to the dialog.
        private Point PointOf(IntPtr lParam)
        {
            uint value = (uint)lParam.ToInt64();
            return new Point(NativeMethods.LoWord(value) - location.X, NativeMethods.HiWord(value) - location.Y);
        }
    }
}
