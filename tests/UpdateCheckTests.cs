using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace ShipHo.Tests
{
    /// <summary>
    /// After loading, the game asks the update server (through the proxy setting, as http_proxy
    /// does for the game) for the latest version and offers the updater when it is newer.
    /// </summary>
    public class UpdateCheckTests
    {
        /// <summary>Runs the check with the update server announcing the latest version.</summary>
        private static void Through(string latest, Action check)
        {
            GameHarness.Isolate();
            using (UpdateServer server = new UpdateServer(latest, 0))
            {
                server.Start();
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
                try
                {
                    check();
                }
                finally
                {
                    WebRequest.DefaultWebProxy = GameHarness.NoServer;
                }
            }
        }

        private static bool AsksAfterLoading(string latest, out GameHarness game)
        {
            GameHarness started = null;
            Through(latest, delegate { started = new GameHarness().Started(); });
            game = started;
            return game.MessageBoxShows;
        }

        [Fact]
        public void OnlyANewerVersionIsOffered()
        {
            foreach (string latest in new string[] { "1.0.0.0", "0.9.9.9" })
            {
                GameHarness same;
                Assert.False(AsksAfterLoading(latest, out same));
                same.Dispose();
            }

            using (GameHarness unreachable = new GameHarness().Started())
                Assert.False(unreachable.MessageBoxShows);
        }

        // No keeps playing; Yes ends the game and starts the updater.
        [Fact]
        public void YesEndsTheGameAndStartsTheUpdater()
        {
            GameHarness game;
            Assert.True(AsksAfterLoading("1.0.0.1", out game));
            using (game)
            {
                string ran = ShipHo.RootPath.Replace('\\', '/') + "ShipHoUpdater.ran";
                File.Delete(ran);
                game.Answer(false);
                Assert.False(game.Get<UI.MainMenuDialog>("mainMenu").ShouldExitApplication);

                Assert.False(game.MessageBoxShows);
                Through("1.0.0.1", new Util.UpdateCheck(game.Game).CheckForUpdate);
                game.Answer(true);
                Assert.True(game.Get<UI.MainMenuDialog>("mainMenu").ShouldExitApplication);
                for (int i = 0; i < 100 && !File.Exists(ran); i++)
                    Thread.Sleep(100);
                Assert.True(File.Exists(ran));
                File.Delete(ran);
            }
        }
    }
}
