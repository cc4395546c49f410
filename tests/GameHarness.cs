using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Microsoft.Samples.DirectX.UtilityToolkit;
using Xunit;

// The tests share the game's static state (profile, configuration, resources, mixer, network).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShipHo.Tests
{
    /// <summary>
    /// Wires a game the way ShipHo.Main does, then drives its frames at chosen times and hands it
    /// window messages, as the frame loop and the window would.
    /// </summary>
    public class GameHarness : IDisposable
    {
        public const int Width = 640, Height = 480;

        public readonly Framework Framework = new Framework();
        public readonly ShipHo Game;
        public Device Device;
        public double Time;

        private static bool isolated;

        public static WebProxy NoServer;

        static GameHarness()
        {
            Isolate();
        }

        /// <summary>
        /// Points the configuration at a folder of the tests' own, not the player's; called before
        /// anything reads the configuration.
        /// </summary>
        public static void Isolate()
        {
            if (isolated)
                return;
            isolated = true;
            string config = Path.Combine(Path.GetTempPath(), "shipho-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(config);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            // The update check reaches no server unless a test starts one: it goes through a proxy
            // on a closed port of this machine, as http_proxy would send it.
            NoServer = new WebProxy("http://127.0.0.1:" + FreePort());
            WebRequest.DefaultWebProxy = NoServer;
            AppDomain.CurrentDomain.DomainUnload += delegate
            {
                foreach (string file in Directory.GetFiles(Path.GetDirectoryName(ProfileFile("x")), TestProfilePrefix + "*.profile"))
                    File.Delete(file);
            };
        }

        /// <summary>
        /// Profiles the tests make start with this; the game saves the current profile again when
        /// another becomes current, so they are all deleted when the tests end.
        /// </summary>
        public const string TestProfilePrefix = "test-";

        public static string NewProfileName()
        {
            return TestProfilePrefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public GameHarness()
        {
            Game = new ShipHo(Framework);
            Framework.Disposing += Handler<EventHandler>("OnDestroyDevice");
            Framework.DeviceLost += Handler<EventHandler>("OnLostDevice");
            Framework.DeviceCreated += Handler<DeviceEventHandler>("OnCreateDevice");
            Framework.DeviceReset += Handler<DeviceEventHandler>("OnResetDevice");
            Framework.DeviceCreated += delegate(object sender, DeviceEventArgs e) { Device = e.Device; };
            Framework.SetWndProcCallback(new WndProcCallback(Game.OnMsgProc));
            Framework.SetCallbackInterface(Game);
            Game.InitializeApplication();
            Framework.CreateWindow("Ship Ho! tests");
            Framework.Window.KeyDown += Handler<KeyEventHandler>("OnKeyEvent");
            Framework.CreateDevice(0, true, Width, Height, Game);
        }

        private T Handler<T>(string method) where T : class
        {
            return Delegate.CreateDelegate(typeof(T), Game, method) as T;
        }

        /// <summary>A port of this machine's loopback that nothing listens on.</summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Reads a private field of the game, such as its scene.</summary>
        public T Get<T>(string field)
        {
            return Field<T>(Game, field);
        }

        /// <summary>Reads a private field of one of the game's objects.</summary>
        public static T Field<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Runs frames at 60 a second for the given time.</summary>
        public void Run(double seconds)
        {
            const float frame = 1f / 60f;
            for (double t = 0; t < seconds; t += frame)
            {
                Time += frame;
                Game.OnFrameMove(Device, Time, frame);
                Game.OnFrameRender(Device, Time, frame);
                Application.DoEvents();
            }
        }

        /// <summary>Loads everything and shows the title scene, as after the loading screen.</summary>
        public GameHarness Started()
        {
            Run(5.5);
            return this;
        }

        public bool Send(NativeMethods.WindowMessage msg, int wParam, int lParam)
        {
            bool noFurtherProcessing = false;
            Game.OnMsgProc(IntPtr.Zero, msg, new IntPtr(wParam), new IntPtr(lParam), ref noFurtherProcessing);
            return noFurtherProcessing;
        }

        public void Click(int x, int y)
        {
            int position = (y << 16) | (x & 0xFFFF);
            Send(NativeMethods.WindowMessage.MouseMove, 0, position);
            Send(NativeMethods.WindowMessage.LeftButtonDown, 1, position);
            Send(NativeMethods.WindowMessage.LeftButtonUp, 0, position);
            Run(0.05);
        }

        public void Type(string text)
        {
            foreach (char c in text)
                Send(NativeMethods.WindowMessage.Character, c, 0);
        }

        /// <summary>Clicks main menu button 0 to 4, laid out as MainMenuDialog.Reset does.</summary>
        public void ClickMenu(int button)
        {
            int space = (Width - 5 * 110) / 6;
            Click(space + button * (110 + space) + 55, Height - 75 + 25);
        }

        /// <summary>Clicks button 0 to count-1 of a row in a 400x250 sub-dialog.</summary>
        public void ClickDialogButton(int button, int count)
        {
            int space = (400 - count * 110) / (count + 1);
            Click((Width - 400) / 2 + space + button * (110 + space) + 55, (Height - 250) / 2 + 250 - 30);
        }

        /// <summary>Clicks a point of a 400x250 sub-dialog.</summary>
        public void ClickInDialog(int x, int y)
        {
            Click((Width - 400) / 2 + x, (Height - 250) / 2 + y);
        }

        /// <summary>Clicks Yes (or the OK button) of the message box, or No.</summary>
        public void Answer(bool yes)
        {
            Click(Width / 2 + (yes ? -60 : 60), (Height - 150) / 2 + 120);
        }

        public void AnswerOK()
        {
            Click(Width / 2, (Height - 150) / 2 + 120);
        }

        public bool MessageBoxShows
        {
            get { return Get<UI.MessageBox>("messageBox").Visible; }
        }

        public UI.MainMenuSubDialog SubDialog
        {
            get { return Get<UI.MainMenuDialog>("mainMenu").SubDialogShowing; }
        }

        /// <summary>Ends the game as its frame loop does: the device is lost, then disposed.</summary>
        public void Dispose()
        {
            Framework.Shutdown();
            Framework.MainLoop();
            Framework.Dispose();
        }

        public static string ProfileFile(string name)
        {
            return Path.Combine(Path.Combine(Path.GetFullPath(ShipHo.RootPath.Replace('\\', '/')), "Profiles"), name + ".profile");
        }
    }
}
