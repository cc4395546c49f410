using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.Samples.DirectX.UtilityToolkit;
using ShipHo.Common;
using ShipHo.Gameplay;
using ShipHo.NetPlay;
using Xunit;

namespace ShipHo.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// The game as the player runs it (a harness, with a new RobotSub profile and a free loopback
        /// port) and a second game in the same process: its own engine, and a scene built the way
        /// Game.CreateNetworkGameScene builds one.
        /// </summary>
        private sealed class TwoGames : IDisposable
        {
            public readonly GameHarness H = new GameHarness().Started();
            public readonly NetworkEngine Engine = new NetworkEngine();
            public readonly GameScene Scene = new GameScene();
            public readonly Game Game;
            private readonly Profile previous = Profile.CurrentProfile;
            private readonly Profile profile = Profile.Create(GameHarness.NewProfileName(), ShipType.RobotSub);
            private readonly GameCamera camera = new GameCamera();
            private double time;

            public TwoGames()
            {
                Environment.SetEnvironmentVariable("SHIPHO_DIRECTPLAY_PORT", GameHarness.FreePort().ToString());

                Profile.CurrentProfile = profile;

                Ship ship = new RobotSub();
                ship.Position = Scene.GetStartingLocation(ShipType.RobotSub);
                ship.ApplyStats(profile.ShipStats);
                Scene.LocalPlayerShip = ship;
                Game = new Game(Scene);
                Engine.CurrentGame = Game;
            }

            /// <summary>The other game's frame: its scene, then its engine unless told not to send.</summary>
            public void Frame(bool send)
            {
                time += 1.0 / 60;
                SceneInformation info = new SceneInformation(camera, 1f / 60, time);
                Scene.Update(info);
                if (send)
                    Engine.Update(info);
            }

            /// <summary>
            /// Runs frames of both games (or only the other's, pumping events) until the condition
            /// holds, for at most 5 s, since the network is real.
            /// </summary>
            public bool Until(Func<bool> condition, bool harnessFrames = true)
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (!condition())
                {
                    if (watch.Elapsed.TotalSeconds > 5)
                        return false;
                    if (harnessFrames)
                        H.Run(0.01);
                    else
                        Application.DoEvents();
                    Frame(true);
                }
                return true;
            }

            /// <summary>
            /// The other game hosts and the game under test joins it; returns the joined game once
            /// it shows the host's ship.
            /// </summary>
            public Game HostAndJoin()
            {
                Engine.HostSession();
                Frame(true);
                Game joined = Game.JoinNetworkGame();
                Assert.True(Until(() => RemoteShip(joined.Scene) != null));
                return joined;
            }

            public void Dispose()
            {
                if (Game.CurrentGame != null)
                {
                    Game.CurrentGame.End();
                    H.Run(0.1);
                }
                // A game the default engine never took down (a test that failed half way).
                if (Game.CurrentGame != null)
                    Game.CurrentGame = null;
                NetworkEngine.DefaultEngine.DisposeImpl();
                Engine.DisposeImpl();
                if (previous != null)
                    Profile.CurrentProfile = previous;
                File.Delete(GameHarness.ProfileFile(profile.Name));
                H.Dispose();
            }
        }

        /// <summary>The ship a scene holds for another player, under a NetworkPlayerController.</summary>
        private static Ship RemoteShip(Scene scene)
        {
            return scene.Entities.OfType<Ship>().FirstOrDefault(s => s.Controller is NetworkPlayerController);
        }

        /// <summary>
        /// Torpedoes in a scene, of one owner if given. (Assertions count rather than list entities:
        /// a failure message listing them would load their meshes with no device.)
        /// </summary>
        private static int Torpedoes(Scene scene, Entity owner = null)
        {
            return scene.Entities.OfType<Torpedo>().Count(t => owner == null || t.Owner == owner);
        }

        private static bool At(Entity entity, float x, float z)
        {
            return Math.Abs(entity.Position.X - x) < 0.5f && Math.Abs(entity.Position.Z - z) < 0.5f;
        }

        private static SceneInformation Info(double time)
        {
            return new SceneInformation(new GameCamera(), 1f / 60, time);
        }

        // Host, then join from a second game: the host plays the profile's ship in steering mode,
        // each scene holds the other's ship of the profile's type and follows its movement.
        [Fact]
        public void HostedGameIsJoinedAndEachGameFollowsTheOthersShip()
        {
            using (TwoGames games = new TwoGames())
            {
                Game host = Game.HostNetworkGame();
                games.H.Run(0.1);
                Assert.True(Game.CurrentGame == host && host.Playing);
                Assert.True(games.H.Get<Scene>("scene") == host.Scene);
                Assert.IsType<RobotSub>(host.Scene.LocalPlayerShip);
                Assert.True(host.Scene.LocalPlayerShip.Controller == LocalHumanController.ActiveController);
                Assert.False(games.H.Get<bool>("showHud"));

                games.Engine.JoinSession();
                games.Frame(true);
                // Starting made the second game the current one; this process shows the host's.
                Game.CurrentGame = host;
                Assert.True(games.Until(() => RemoteShip(host.Scene) != null
                    && RemoteShip(games.Scene) != null));
                Assert.IsType<RobotSub>(RemoteShip(host.Scene));
                Assert.IsType<RobotSub>(RemoteShip(games.Scene));

                games.Scene.LocalPlayerShip.Position = new Vector3(120, 0, -40);
                host.Scene.LocalPlayerShip.Position = new Vector3(-80, 0, 60);
                Assert.True(games.Until(() => At(RemoteShip(host.Scene), 120, -40)
                    && At(RemoteShip(games.Scene), -80, 60)));
            }
        }

        // A second session on the same engines: the host sees the new joiner, and the joiner the
        // host, even with the player ids of the first session.
        [Fact]
        public void HostingAgainShowsTheNewJoiner()
        {
            using (TwoGames games = new TwoGames())
            {
                for (int session = 0; session < 2; session++)
                {
                    Game host = Game.HostNetworkGame();
                    games.H.Run(0.1);
                    games.Engine.JoinSession();
                    games.Frame(true);
                    Game.CurrentGame = host;
                    Assert.True(games.Until(() => RemoteShip(host.Scene) != null
                        && RemoteShip(games.Scene) != null));

                    host.End();
                    Assert.True(games.Until(() => Game.CurrentGame == null
                        && RemoteShip(games.Scene) == null));
                }
            }
        }

        // Join a hosted game: fire and special action reach the other game (its copy of our sub
        // fires a torpedo and dives on its own); leaving ends the game, the title scene returns and
        // the other game removes our ship.
        [Fact]
        public void JoinedGameSendsFireAndSpecialActionAndLeavingRemovesItsShip()
        {
            using (TwoGames games = new TwoGames())
            {
                Game joined = games.HostAndJoin();
                Assert.True(games.Until(() => RemoteShip(games.Scene) != null));
                Ship mine = joined.Scene.LocalPlayerShip, copy = RemoteShip(games.Scene);
                // The host's ship leaves the start point, out of the torpedoes' way.
                games.Scene.LocalPlayerShip.Position = new Vector3(0, 0, 1000);
                Assert.True(games.Until(() => At(RemoteShip(joined.Scene), 0, 1000)));

                games.H.Send(NativeMethods.WindowMessage.LeftButtonDown, 1, 0);
                games.H.Send(NativeMethods.WindowMessage.RightButtonDown, 2, 0);
                // Our game sends no ship updates meanwhile, so the copy dives on the message alone.
                Assert.True(games.Until(() => Torpedoes(games.Scene, copy) == 1
                    && copy.Position.Y < -10, false));
                games.H.Run(0.1);
                Assert.Equal(1, Torpedoes(joined.Scene, mine));

                Game.CurrentGame.End();
                Assert.True(games.Until(() => Game.CurrentGame == null
                    && !games.Scene.Entities.Contains(copy)));
                Assert.IsType<TitleScene>(games.H.Get<Scene>("scene"));
                Assert.True(RemoteShip(games.Scene) == null);
            }
        }

        // A third game joining later is told of every ship by the host: the host's and the first
        // joiner's, each of its own type.
        [Fact]
        public void ThirdGameIsToldOfEveryShip()
        {
            using (TwoGames games = new TwoGames())
            {
                Game joined = games.HostAndJoin();

                NetworkEngine third = new NetworkEngine();
                GameScene scene = new GameScene();
                scene.LocalPlayerShip = new PirateShip();
                third.CurrentGame = new Game(scene);
                third.JoinSession();
                third.Update(Info(0));
                Game.CurrentGame = joined;
                double time = 0;
                Assert.True(games.Until(delegate
                {
                    scene.Update(Info(time += 1 / 60.0));
                    third.Update(Info(time));
                    return scene.Entities.OfType<RobotSub>().Count(s => s.Controller is NetworkPlayerController) == 2;
                }));
                third.DisposeImpl();
            }
        }

        // The host leaves a joined game, so its session is gone: ending the game still clears it,
        // the title scene returns, and the game can host again.
        [Fact]
        public void GameWhoseHostLeftStillEnds()
        {
            using (TwoGames games = new TwoGames())
            {
                Game joined = games.HostAndJoin();
                games.Engine.DisposeImpl();
                Assert.True(games.Until(() => RemoteShip(joined.Scene) == null
                    && !GameHarness.Field<bool>(NetworkEngine.DefaultEngine, "connected")));

                Game.CurrentGame.End();
                games.H.Run(0.1);
                Assert.True(Game.CurrentGame == null);
                Assert.IsType<TitleScene>(games.H.Get<Scene>("scene"));

                Game host = Game.HostNetworkGame();
                games.H.Run(0.1);
                Assert.True(Game.CurrentGame == host && host.Playing);
            }
        }

        // NetworkPlayerController's fire and special action are one-shot: the remote sub fires one
        // torpedo however many Control calls follow; the remote pirate ship's special action sinks it.
        [Fact]
        public void NetworkFireAndSpecialActionActOnce()
        {
            GameScene scene = new GameScene();
            NetworkPlayerController subControl = new NetworkPlayerController();
            NetworkPlayerController shipControl = new NetworkPlayerController();
            RobotSub sub = new RobotSub { Controller = subControl };
            PirateShip ship = new PirateShip { Controller = shipControl, Position = new Vector3(0, 0, 500) };
            scene.AddShip(sub);
            scene.AddShip(ship);
            scene.Update(Info(0));

            subControl.Fire = true;
            shipControl.SpecialAction = true;
            for (int frame = 1; frame <= 3; frame++)
                scene.Update(Info(frame / 60.0));
            Assert.Equal(1, Torpedoes(scene));
            Assert.True(ship.Sinking);
            Assert.False(subControl.Fire);
            Assert.False(shipControl.SpecialAction);
        }

        // A torpedo hit takes one heart; at none the ship sinks, and after the sink animation it
        // is removed from its scene.
        [Fact]
        public void TorpedoHitTakesAHeartAndTheLastSinksTheShip()
        {
            GameScene scene = new GameScene();
            PirateShip ship = new PirateShip();
            ship.ApplyStats(ShipStats.Default);
            // Out of the ship's way, so only the hits below reach it.
            Torpedo first = new Torpedo { Position = new Vector3(0, 0, 1000) };
            Torpedo last = new Torpedo { Position = new Vector3(0, 0, -1000) };
            scene.AddShip(ship);
            scene.AddEntity(first);
            scene.AddEntity(last);
            scene.Update(Info(0));

            first.DoCollision(ship, Info(0));
            scene.Update(Info(1 / 60.0));
            Assert.Equal(ShipStats.Default.MaxHitPoints - 1, ship.HitPoints);
            Assert.False(scene.Entities.Contains(first));
            Assert.False(ship.Sinking);

            ship.HitPoints = 1;
            last.DoCollision(ship, Info(1 / 60.0));
            Assert.Equal(0, ship.HitPoints);
            Assert.True(ship.Sinking);
            Assert.False(ship.CanBeHit);
            for (int frame = 2; frame < 4 * 60 && scene.Entities.Contains(ship); frame++)
                scene.Update(Info(frame / 60.0));
            Assert.False(scene.Entities.Contains(ship));
            Assert.True(ship.Sunk);
        }

        // The robot sub fires from alternating tubes, fails to fire while diving or submerged,
        // dives to about -19.5 on its special action and surfaces back to -3.25 on the next.
        [Fact]
        public void RobotSubAlternatesTubesAndDivesAndSurfaces()
        {
            GameScene scene = new GameScene();
            RobotSub sub = new RobotSub { Position = new Vector3(0, -3.25f, 0) };
            scene.AddShip(sub);
            double time = 0;
            Action run = delegate
            {
                for (int frame = 0; frame < 5 * 60; frame++)
                    scene.Update(Info(time += 1 / 60.0));
            };
            scene.Update(Info(time));

            sub.Fire();
            sub.Fire();
            scene.Update(Info(time += 1 / 60.0));
            Torpedo[] torpedoes = scene.Entities.OfType<Torpedo>().ToArray();
            Assert.Equal(2, Torpedoes(scene));
            Assert.NotEqual(torpedoes[0].InitialPosition, torpedoes[1].InitialPosition);

            foreach (Torpedo torpedo in torpedoes)
                scene.RemoveEntity(torpedo);
            sub.DoSpecialAction();
            scene.Update(Info(time += 1 / 60.0));
            sub.Fire();
            scene.Update(Info(time += 1 / 60.0));
            Assert.Equal(0, Torpedoes(scene));
            run();
            Assert.InRange(sub.Position.Y, -19.7f, -19.5f);
            sub.Fire();
            scene.Update(Info(time += 1 / 60.0));
            Assert.Equal(0, Torpedoes(scene));

            sub.DoSpecialAction();
            run();
            Assert.InRange(sub.Position.Y, -3.25f, -3.05f);
        }
    }
}
