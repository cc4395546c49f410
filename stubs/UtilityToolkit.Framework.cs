// Stands in for the DirectX SDK sample framework (UtilityToolkit): the Framework class with its
// window, device creation, events and frame loop, plus the callback interfaces and event types.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;

namespace Microsoft.Samples.DirectX.UtilityToolkit
{
    public delegate IntPtr WndProcCallback(IntPtr hWnd, NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam, ref bool noFurtherProcessing);

    public delegate void DeviceEventHandler(object sender, DeviceEventArgs e);

    public interface IFrameworkCallback
    {
        void OnFrameMove(Device device, double appTime, float elapsedTime);
        void OnFrameRender(Device device, double appTime, float elapsedTime);
    }

    public interface IDeviceCreation
    {
        bool IsDeviceAcceptable(Caps caps, Format adapterFormat, Format backBufferFormat, bool windowed);
        void ModifyDeviceSettings(DeviceSettings settings, Caps caps);
    }

    public class DeviceSettings
    {
        public int AdapterOrdinal;
        public DeviceType DeviceType;
        public Format AdapterFormat;
        public CreateFlags BehaviorFlags;
        public PresentParameters presentParams;
    }

    public class DeviceEventArgs : EventArgs
    {
        private Device device;
        private SurfaceDescription description;

        public DeviceEventArgs(Device device, SurfaceDescription description)
        {
            this.device = device;
            this.description = description;
        }

        public Device Device
        {
            get { return device; }
        }

        public SurfaceDescription BackBufferDescription
        {
            get { return description; }
        }
    }

    public class Framework : IDisposable
    {
        private const double FrameSeconds = 1.0 / 60.0;

        private WndProcCallback wndProc;
        private IFrameworkCallback callback;
        private FrameworkWindow window;
        private Device device;
        private DeviceSettings settings;
        private SurfaceDescription backBuffer;
        private bool shutdown;
        private bool windowClosed;
        private Exception pendingError;
        private int exitCode;
        private double fps;
        private bool disposed;

        public event EventHandler Disposing;
        public event EventHandler DeviceLost;
        public event DeviceEventHandler DeviceCreated;
        public event DeviceEventHandler DeviceReset;

        public Form WindowForm
        {
            get { return window; }
        }

        public Form Window
        {
            get { return window; }
        }

        public DeviceSettings DeviceSettings
        {
            get { return settings; }
        }

        public SurfaceDescription BackBufferSurfaceDescription
        {
            get { return backBuffer; }
        }

        public int ExitCode
        {
            get { return exitCode; }
        }

        public string FrameStats
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:F2} fps ({1}x{2})", fps, backBuffer.Width, backBuffer.Height);
            }
        }

        // The device the dialogs draw into.
        internal Device Device
        {
            get { return device; }
        }

        public void SetWndProcCallback(WndProcCallback callback)
        {
            wndProc = callback;
        }

        public void SetCallbackInterface(IFrameworkCallback callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Does nothing in this stub; the sample framework uses these flags to decide how the
        /// cursor is shown and clipped in fullscreen.
        /// </summary>
        public void SetCursorSettings(bool showCursorWhenFullscreen, bool clipCursorWhenFullscreen)
        {
        }

        /// <summary>
        /// Empty here: the command line is not parsed, no default hotkeys are handled and no error
        /// message box is set up, unlike the sample framework's Initialize.
        /// </summary>
        public void Initialize(bool parseCommandLine, bool handleDefaultHotkeys, bool showMessageBoxOnError)
        {
        }

        /// <summary>
        /// Shows nothing in this stub, where the sample framework opens its device settings dialog.
        /// </summary>
        public void ShowSettingsDialog(bool show)
        {
        }

        public void CreateWindow(string title)
        {
            window = new FrameworkWindow(this);
            window.Text = title;
            window.FormClosed += new FormClosedEventHandler(OnWindowClosed);
            window.Show();
            UseFormsContext();
        }

        /// <summary>
        /// Only a hardware device on the given adapter with X8R8G8B8 formats is offered, and a
        /// refusal throws; the sample framework instead enumerates adapters, modes and formats to
        /// find a combination the game accepts.
        /// </summary>
        public void CreateDevice(int adapter, bool windowed, int width, int height, IDeviceCreation creation)
        {
            Caps caps = Manager.GetDeviceCaps(adapter, DeviceType.Hardware);
            if (!creation.IsDeviceAcceptable(caps, Format.X8R8G8B8, Format.X8R8G8B8, windowed))
            {
                throw new NotSupportedException("The game does not accept the device.");
            }

            settings = new DeviceSettings();
            settings.AdapterOrdinal = adapter;
            settings.DeviceType = DeviceType.Hardware;
            settings.AdapterFormat = Format.X8R8G8B8;
            settings.presentParams = new PresentParameters();
            settings.presentParams.BackBufferWidth = width;
            settings.presentParams.BackBufferHeight = height;
            settings.presentParams.Windowed = windowed;
            settings.presentParams.BackBufferFormat = Format.X8R8G8B8;
            creation.ModifyDeviceSettings(settings, caps);

            device = new Device(width, height);
            backBuffer = new SurfaceDescription();
            backBuffer.Width = width;
            backBuffer.Height = height;
            backBuffer.Format = Format.X8R8G8B8;
            if (window != null)
            {
                window.ClientSize = new Size(width, height);
            }

            if (DeviceCreated != null)
            {
                DeviceCreated(this, new DeviceEventArgs(device, backBuffer));
            }
            RaiseDeviceReset();
        }

        /// <summary>
        /// No display mode changes here; this stub only raises DeviceLost and then DeviceReset,
        /// whereas the sample framework switches between windowed and fullscreen and resets the
        /// device.
        /// </summary>
        public void ToggleFullscreen()
        {
            RaiseDeviceLost();
            RaiseDeviceReset();
        }

        public void MainLoop()
        {
            UseFormsContext();
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            double statsStart = 0;
            int statsFrames = 0;

            while (!shutdown && !windowClosed)
            {
                double frameStart = clock.Elapsed.TotalSeconds;
                Application.DoEvents();
                ThrowPendingError();
                if (shutdown || windowClosed)
                {
                    break;
                }

                double now = clock.Elapsed.TotalSeconds;
                float elapsed = (float)(now - last);
                last = now;
                callback.OnFrameMove(device, now, elapsed);
                callback.OnFrameRender(device, now, elapsed);
                window.ShowBackBuffer();

                statsFrames++;
                if (now - statsStart >= 1.0)
                {
                    fps = statsFrames / (now - statsStart);
                    statsStart = now;
                    statsFrames = 0;
                }

                int wait = (int)((frameStart + FrameSeconds - clock.Elapsed.TotalSeconds) * 1000);
                if (wait > 0)
                {
                    Thread.Sleep(wait);
                }
            }

            RaiseDeviceLost();
            if (Disposing != null)
            {
                Disposing(this, EventArgs.Empty);
            }
            if (!window.IsDisposed)
            {
                window.Close();
            }
        }

        public void Shutdown()
        {
            shutdown = true;
        }

        /// <summary>
        /// Writes to standard error instead of the message box the sample framework can show.
        /// </summary>
        public void DisplayErrorMessage(Exception e)
        {
            Console.Error.WriteLine(e.ToString());
            exitCode = 1;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (window != null && !window.IsDisposed)
            {
                window.Dispose();
            }
            if (device != null)
            {
                device.Dispose();
            }
        }

        // Called by the window for every message it receives. An exception from the game is kept
        // and thrown again by the frame loop, so it ends MainLoop instead of Windows Forms.
        internal void HandleMessage(ref Message m)
        {
            if (wndProc == null)
            {
                return;
            }
            try
            {
                bool noFurtherProcessing = false;
                wndProc(m.HWnd, (NativeMethods.WindowMessage)m.Msg, m.WParam, m.LParam, ref noFurtherProcessing);
            }
            catch (Exception e)
            {
                KeepError(e);
            }
        }

        internal void KeepError(Exception e)
        {
            if (pendingError == null)
            {
                pendingError = e;
            }
        }

        private void ThrowPendingError()
        {
            if (pendingError != null)
            {
                Exception e = pendingError;
                pendingError = null;
                ExceptionDispatchInfo.Capture(e).Throw();
            }
        }

        private void OnWindowClosed(object sender, FormClosedEventArgs e)
        {
            windowClosed = true;
        }

        private void RaiseDeviceLost()
        {
            if (DeviceLost != null)
            {
                DeviceLost(this, EventArgs.Empty);
            }
        }

        private void RaiseDeviceReset()
        {
            if (DeviceReset != null)
            {
                DeviceReset(this, new DeviceEventArgs(device, backBuffer));
            }
        }

        // Other stand-ins post work to the current context and rely on DoEvents to run it.
        private static void UseFormsContext()
        {
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            }
        }
    }

    // The game's window: hands every message to the framework and shows the device's back buffer.
    internal class FrameworkWindow : Form
    {
        private Framework framework;

        internal FrameworkWindow(Framework framework)
        {
            this.framework = framework;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(640, 480);
        }

        internal void ShowBackBuffer()
        {
            if (IsDisposed || framework.Device == null)
            {
                return;
            }
            using (Graphics g = CreateGraphics())
            {
                g.DrawImageUnscaled(framework.Device.BackBuffer, 0, 0);
            }
        }

        protected override void WndProc(ref Message m)
        {
            framework.HandleMessage(ref m);
            try
            {
                base.WndProc(ref m);
            }
            catch (Exception e)
            {
                framework.KeepError(e);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (framework.Device == null)
            {
                base.OnPaintBackground(e);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (framework.Device != null)
            {
                e.Graphics.DrawImageUnscaled(framework.Device.BackBuffer, 0, 0);
            }
        }
    }
}
