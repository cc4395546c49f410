/*
 * Runs the game's real Main on the test thread while a second thread plays it through the real
 * window. The player thread waits for the window, reads its client size and the active profile,
 * then clicks Quit and No, and Quit and Yes, by calling the form's WndProc on the window's own
 * thread. Results come back through ref locals. The thread's finally block waits for the window to
 * be disposed and, if it stays open, posts Close to it. After Main returns, the test checks those
 * results, the exit code and the configuration file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Samples.DirectX.UtilityToolkit;
using ShipHo.Gameplay;
using ShipHo.Util;
using Xunit;

namespace ShipHo.Tests
{
    /// <summary>
    /// Runs the game's own Main, with its window and frame loop, and clicks in its window.
    /// </summary>
    public class MainTests
    {
        /// <summary>
        /// Set by Play once the window is found and read by the finally block; it stays null if the
        /// window never appears.
        /// </summary>
        private Form window;

        private void Click(int x, int y)
        {
            // WndProc is protected on Control, so reflection fetches it; calling it directly makes
            // the form handle the messages as if Windows had sent them.
            MethodInfo wndProc = typeof(System.Windows.Forms.Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            window.Invoke(new MethodInvoker(delegate
            {
                // lParam carries y in the high 16 bits and x in the low 16; for (460, 345) it is
                // 345 << 16 | 460.
                foreach (NativeMethods.WindowMessage msg in new NativeMethods.WindowMessage[] { NativeMethods.WindowMessage.LeftButtonDown, NativeMethods.WindowMessage.LeftButtonUp })
                    wndProc.Invoke(window, new object[] { Message.Create(window.Handle, (int)msg, IntPtr.Zero, new IntPtr((y << 16) | x)) });
            }));
            // Gives the frame loop time to react to the click, such as showing the message box,
            // before the next click.
            Thread.Sleep(300);
        }

        private void Play(ref Size size, ref string activeProfile, ref bool keptPlaying)
        {
            // Polls every 100 ms, for about 10 s at most, for the form whose title starts with the
            // game's prefix.
            for (int i = 0; i < 100 && window == null; i++)
            {
                Thread.Sleep(100);
                foreach (Form form in Application.OpenForms)
                    if (form.Text.StartsWith("Ship Ho!  -"))
                        window = form;
            }
            // Waits for loading to reach the title menu, much as GameHarness.Started runs 5.5 s of
            // frames.
            Thread.Sleep(6000);
            size = (Size)window.Invoke(new Func<Size>(() => window.ClientSize));
            activeProfile = Profile.CurrentProfile.Name;
            // The main menu layout at 800x600: space = (800-550)/6 = 41, so Quit (button 4) is
            // centred at 41*5 + 440 + 55 = 700, and 600-75+25 = 550.
            int quitX = (800 - 550) / 6 * 5 + 4 * 110 + 55, quitY = 600 - 50;
            Click(quitX, quitY);
            // No of the message box: 400 + 60 = 460 across, (600-150)/2 + 120 = 345 down.
            Click(800 / 2 + 60, (600 - 150) / 2 + 120);
            Thread.Sleep(500);
            keptPlaying = !window.IsDisposed;
            Click(quitX, quitY);
            // Yes, at 400 - 60 = 340, should end the game.
            Click(800 / 2 - 60, (600 - 150) / 2 + 120);
        }

        // The game starts in the stored resolution and re-activates the stored profile; Quit asks
        // first, No keeps playing, Yes ends the game with exit code 0 and saves the configuration.
        [Fact]
        public void QuitAsksThenEndsTheGameAndSavesTheConfiguration()
        {
            GameHarness.Isolate();
            string name = GameHarness.NewProfileName();
            Profile.Create(name, ShipType.PirateShip);
            // Main reads these values when it starts; the assertions compare the window size and
            // the active profile against them.
            Configuration.Current.SetValue("ShipHo.Gameplay.Profile.ActiveProfileName", name);
            Configuration.Current.SetValue("ShipHo.Display.Windowed", true);
            Configuration.Current.SetValue("ShipHo.Display.Resolution", "800x600");
            // Deleted so the assertions below can only pass on what this run's Main writes.
            string configFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarlaDex/ShipHo/config.stuff");
            File.Delete(configFile);

            // Main runs on this thread, as the game's window and frame loop need; another plays.
            Size size = Size.Empty;
            string activeProfile = null;
            bool keptPlaying = false, endedByYes = false;
            Thread player = new Thread(delegate()
            {
                try
                {
                    Play(ref size, ref activeProfile, ref keptPlaying);
                }
                finally
                {
                    // Waits up to 5 s for the window to be disposed after Yes.
                    for (int i = 0; i < 50 && window != null && !window.IsDisposed; i++)
                        Thread.Sleep(100);
                    endedByYes = window != null && window.IsDisposed;
                    // If Yes did not end the game, closing the window lets Main's loop finish
                    // instead of leaving the test blocked.
                    if (!endedByYes && window != null)
                        window.BeginInvoke(new MethodInvoker(window.Close));
                }
            });
            player.Start();
            // Main is private and static; its int result is the process exit code, and the call
            // blocks until the window closes.
            int exitCode = (int)typeof(ShipHo).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // Joining makes the ref locals final before they are asserted.
            player.Join();

            Assert.Equal(new Size(800, 600), size);
            Assert.Equal(name, activeProfile);
            Assert.True(keptPlaying);
            Assert.True(endedByYes);
            Assert.Equal(0, exitCode);
            // Each line of the configuration file holds a key, a type and a value, separated by
            // tabs.
            Assert.Contains("ShipHo.Display.Resolution\tstring\t800x600", File.ReadAllLines(configFile));
            Assert.Contains("ShipHo.Gameplay.Profile.ActiveProfileName\tstring\t" + name, File.ReadAllLines(configFile));
        }
    }
}
