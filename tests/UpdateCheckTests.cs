using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace ShipHo.Tests
{
    /// <summary>
    /// Job 12: after loading, the game asks the update server (through the proxy setting, as
    /// http_proxy does for the game) for the latest version and offers the updater when it is newer.
    /// </summary>
    public class UpdateCheckTests
    {
        private static bool AsksAfterLoading(string latest, out GameHarness game)
        {
            GameHarness.Isolate();
            using (UpdateServer server = new UpdateServer(latest, 0))
            {
                server.Start();
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
                game = new GameHarness().Started();
                WebRequest.DefaultWebProxy = GameHarness.NoServer;
                return game.MessageBoxShows;
            }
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
                using (UpdateServer server = new UpdateServer("1.0.0.1", 0))
                {
                    server.Start();
                    WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
                    new Util.UpdateCheck(game.Game).CheckForUpdate();
                    WebRequest.DefaultWebProxy = GameHarness.NoServer;
                }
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
