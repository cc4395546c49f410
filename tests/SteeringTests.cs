/*
 * Plays one hosted game from start to end through a started GameHarness; xUnit builds a new
 * instance, and so a new harness, for each test and calls Dispose after it. Mouse, wheel and key
 * messages go to the harness window, and the test reads the scene, camera and HUD state that the
 * harness exposes.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.DirectX;
using ShipHo.Common;
using ShipHo.Gameplay;
using Xunit;
using WindowMessage = Microsoft.Samples.DirectX.UtilityToolkit.NativeMethods.WindowMessage;

namespace ShipHo.Tests
{
    /// <summary>
    /// In one game: Host game, steer with mouse and keys, Change profile ends it.
    /// </summary>
    public class SteeringTests : IDisposable
    {
        private readonly GameHarness h = new GameHarness().Started();

        /// <summary>
        /// Ends a game the test left running and gives it 0.2 s to wind down before the harness is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            if (Game.GamePlaying)
            {
                Game.CurrentGame.End();
                h.Run(0.2);
            }
            h.Dispose();
        }

        private void MoveMouse(int x, int y)
        {
            // The position is packed as in a mouse-move lParam, with y in the high 16 bits and x
            // in the low: (60 << 16) | 320 for (320, 60).
            h.Send(WindowMessage.MouseMove, 0, (y << 16) | x);
        }

        private void PressKey(Keys key)
        {
            // OnKeyDown is protected on Control, so reflection calls it directly on the framework
            // window instead of sending a key message.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(h.Framework.Window, new object[] { new KeyEventArgs(key) });
        }

        [Fact]
        public void HostedGameIsSteeredByMouseAndKeysAndEndsOnChangeProfile()
        {
            // The DirectPlay port for the hosted session is set to a free port.
            Environment.SetEnvironmentVariable("SHIPHO_DIRECTPLAY_PORT", GameHarness.FreePort().ToString());
            string name = GameHarness.NewProfileName();
            Profile.Create(name, ShipType.PirateShip);
            Profile.Activate(name);
            h.Run(0.1);

            h.ClickMenu(1);
            h.ClickDialogButton(2, 3);
            h.Run(0.2);
            Assert.True(Game.GamePlaying);
            Assert.IsType<GameScene>(h.Get<Scene>("scene"));
            Assert.False(h.Get<bool>("showHud"));
            Ship ship = h.Get<Scene>("scene").LocalPlayerShip;
            Assert.IsType<PirateShip>(ship);
            Assert.Same(ship, h.Get<GameCamera>("camera").AttachedEntity);

            // Mouse up accelerates, to the right turns and rolls; a middle click locks the speed.
            MoveMouse(320, 60);
            h.Run(1);
            Assert.True(ship.CurrentSpeed > 10);
            MoveMouse(600, 240);
            h.Run(0.5);
            Assert.True(Math.Abs(ship.CurrentDirection.Z) > 0.1f);
            Assert.NotEqual(0f, ship.CurrentRoll);
            // The middle click locks the speed, so moving the mouse to the bottom afterwards must
            // leave it unchanged.
            h.Send(WindowMessage.MiddleButtonDown, 0, 0);
            float speed = ship.CurrentSpeed;
            MoveMouse(320, 470);
            h.Run(0.5);
            Assert.Equal(speed, ship.CurrentSpeed);

            // The wheel zooms, the arrow keys turn the camera.
            GameCamera camera = h.Get<GameCamera>("camera");
            float distance = camera.TargetDistance;
            // The wheel delta sits in the high word of wParam; -120 is one notch toward the user
            // and adds 25 to the distance.
            h.Send(WindowMessage.MouseWheel, -120 << 16, 0);
            Assert.Equal(distance + 25, camera.TargetDistance);
            Vector3 before = camera.Position - ship.Position;
            h.Send(WindowMessage.KeyDown, (int)Keys.Left, 0);
            h.Run(0.5);
            h.Send(WindowMessage.KeyUp, (int)Keys.Left, 0);
            Vector3 after = camera.Position - ship.Position;
            // Only the horizontal direction from ship to camera is compared; a dot product below
            // 0.9 means it turned by more than about 26 degrees.
            Assert.True(Vector3.Dot(Vector3.Normalize(new Vector3(before.X, 0, before.Z)), Vector3.Normalize(new Vector3(after.X, 0, after.Z))) < 0.9f);

            // Escape brings the menus back; Change profile asks, and Yes ends the game.
            PressKey(Keys.Escape);
            Assert.True(h.Get<bool>("showHud"));
            h.ClickMenu(2);
            Assert.True(h.MessageBoxShows);
            h.Answer(true);
            h.Run(0.2);
            Assert.False(Game.GamePlaying);
            // Once the game has ended, the title scene opens on the profiles list, as it does
            // after start-up.
            Assert.IsType<TitleScene>(h.Get<Scene>("scene"));
            Assert.Equal(UI.MainMenuSubDialog.ProfilesList, h.SubDialog);
        }
    }
}
