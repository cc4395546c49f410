/*
 * Runs start-up and audio through a GameHarness and the shared ResourceManager.DefaultManager and
 * SoundMixer.DefaultMixer: the loading screen with its tip and five-second minimum, resource
 * pooling and hit regions, preloading line by line, and ambient and random playback on fresh
 * SoundMixer instances. The default manager keeps its preload position from one test to the next,
 * so tests that watch preloading first reset it through RestartPreloading.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX.AudioVideoPlayback;
using ShipHo.Common;
using ShipHo.Util;
using Xunit;

namespace ShipHo.Tests
{
    public class StartTests
    {
        private static void RestartPreloading()
        {
            // The preload position is private, so reflection sets it back to zero on the shared
            // manager; without this, preloading would carry on from wherever an earlier test left
            // it.
            typeof(ResourceManager).GetField("currentPreloadIndex", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ResourceManager.DefaultManager, 0);
            // Stopping and rewinding the loading music puts it back at its start, as before any
            // loading screen has played it.
            ResourceManager.DefaultManager.GetAudio("loading-bgsound.wma").Stop();
            ResourceManager.DefaultManager.GetAudio("loading-bgsound.wma").CurrentPosition = 0;
        }

        // The loading screen shows a tip while every resource loads, one a frame, then the title
        // scene with its menu, and the ambient sounds start.
        [Fact]
        public void StartLoadsBehindTheLoadingScreenThenShowsTheTitleScene()
        {
            RestartPreloading();
            using (GameHarness h = new GameHarness())
            {
                // Half a second in, loading is still under way: the screen shows a line taken from
                // didyouknow.stuff, and thirty resources have been preloaded.
                h.Run(0.5);
                Assert.True(h.Get<bool>("renderLoadingScreen"));
                Assert.Contains(h.Get<string>("didYouKnowLine"), ResourceManager.DefaultManager.GetTextResourceLines("didyouknow.stuff").ToArray());
                Assert.Equal(30, ResourceManager.DefaultManager.CurrentPreloadIndex);

                // Five more seconds pass the loading screen's minimum time, so the title scene has
                // replaced it and the default mixer holds water.wma as ambient and gull-high.wav
                // as random.
                h.Run(5);
                Assert.True(ResourceManager.DefaultManager.ResourcesPreloaded);
                Assert.True(h.Get<bool>("renderScene"));
                Assert.False(h.Get<bool>("renderLoadingScreen"));
                Assert.IsType<TitleScene>(h.Get<Scene>("scene"));
                Assert.Equal(SoundType.Ambient, SoundMixer.DefaultMixer.GetSound("water.wma").Type);
                Assert.Equal(SoundType.Random, SoundMixer.DefaultMixer.GetSound("gull-high.wav").Type);

                h.ClickMenu(2);
                Assert.Equal(UI.MainMenuSubDialog.ProfilesList, h.SubDialog);
            }
        }

        // The loading screen stays for at least five seconds even when loading ends sooner.
        [Fact]
        public void LoadingScreenStaysFiveSeconds()
        {
            using (GameHarness h = new GameHarness())
            {
                // At 4.8 seconds preloading has finished but the five-second minimum has not
                // passed; 0.3 seconds more passes it.
                h.Run(4.8);
                Assert.True(ResourceManager.DefaultManager.ResourcesPreloaded);
                Assert.True(h.Get<bool>("renderLoadingScreen"));
                h.Run(0.3);
                Assert.False(h.Get<bool>("renderLoadingScreen"));
            }
        }

        // Each resource is loaded once and pooled; a mesh with a .region file gets its hit region.
        [Fact]
        public void ResourceManagerPoolsResourcesAndFindsHitRegions()
        {
            using (new GameHarness())
            {
                ResourceManager rm = ResourceManager.DefaultManager;
                // Asking twice for one name returns the same instance, so the first load is kept;
                // a null name gives null rather than throwing.
                Assert.Same(rm.GetTexture("heart-full.png"), rm.GetTexture("heart-full.png"));
                Assert.Same(rm.GetAudio("thud.wav"), rm.GetAudio("thud.wav"));
                Assert.Null(rm.GetTexture(null));

                MeshDescription ship = rm.GetMeshDescription("ship.x");
                Assert.True(ship.hasHitRegion);
                // The polygon from ship.x's region file takes in (39, 11) but not (41, 0); bird.x
                // has no region, and an unknown mesh name fails with FileNotFoundException.
                Assert.True(ship.hitRegion.Contains(39, 11));
                Assert.False(ship.hitRegion.Contains(41, 0));
                Assert.False(rm.GetMeshDescription("bird.x").hasHitRegion);
                Assert.Throws<System.IO.FileNotFoundException>(() => rm.GetMesh("nothing.x"));
            }
        }

        // Preloading walks preload.stuff one line at a time and throws past its end.
        [Fact]
        public void PreloadingCountsEveryLine()
        {
            using (new GameHarness())
            {
                ResourceManager rm = ResourceManager.DefaultManager;
                ArrayList lines = rm.GetTextResourceLines("preload.stuff");
                // ResourcesToPreload counts every line of preload.stuff, so after the reset one
                // PreloadNextResource per line finishes the list, and one more reads past its end.
                Assert.Equal(lines.Count, rm.ResourcesToPreload);
                RestartPreloading();
                for (int i = 0; i < lines.Count; i++)
                    rm.PreloadNextResource();
                Assert.True(rm.ResourcesPreloaded);
                Assert.Throws<ArgumentOutOfRangeException>(() => rm.PreloadNextResource());
            }
        }

        /// <summary>
        /// Polls the condition up to 300 times, 10 ms apart, so for about three seconds at most,
        /// processing window messages between checks; when time runs out it returns quietly and
        /// leaves the failure to the assertion after it.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Ambient sounds play when added and replay at their end while looping, once however often
        // they were added; a sound that may not be interrupted keeps playing when added again.
        [Fact]
        public void SoundMixerPlaysAndLoopsAmbientSounds()
        {
            SoundMixer mixer = new SoundMixer();
            Audio loop = Audio.FromFile(ShipHo.RootPath + "Media\\bubbles.wav", false);
            Audio once = Audio.FromFile(ShipHo.RootPath + "Media\\thud.wav", false);

            mixer.AddAmbientSound("loop", loop, true, true);
            mixer.AddAmbientSound("once", once, true, false);
            Assert.True(loop.Playing);
            // After 300 ms the second add of "once", with its extra false argument, must leave
            // playback running: a position above 0.2 s shows it was not restarted.
            Thread.Sleep(300);
            mixer.AddAmbientSound("once", once, true, false, false);
            Assert.True(once.CurrentPosition > 0.2);

            WaitUntil(() => !once.Playing);
            // The looping sound counts as replayed once it plays again near its start, under half
            // a second in.
            WaitUntil(() => loop.Playing && loop.CurrentPosition < 0.5);
            Assert.False(once.Playing);
            Assert.True(loop.Playing);
            loop.Stop();

            // Added twice with a loop count of 2, the sound drops to 1 after its first end, so the
            // second add did not add to the count.
            Sound twice = mixer.AddAmbientSound("twice", once, true, true, 2, true);
            mixer.AddAmbientSound("twice", once, true, true, 2, true);
            WaitUntil(() => twice.numLoops < 2);
            Assert.Equal(1, twice.numLoops);
            once.Stop();
        }

        // A random sound first plays once the minimum period has passed, then again within its
        // period.
        [Fact]
        public void SoundMixerPlaysRandomSoundsWithinTheirPeriods()
        {
            SoundMixer mixer = new SoundMixer();
            Sound gull = mixer.AddRandomSound("gull-low.wav", 5f, 10f);
            // The audio is stopped first, so Playing reflects only what Update starts.
            gull.Audio.Stop();

            // With a minimum period of 5 s, the update at 4.9 s leaves the gull silent and the one
            // at 5.1 s plays it; the next time is then 5.1 plus 5 to 10, which lies within 10.1 to
            // 15.1.
            mixer.Update(new SceneInformation(new GameCamera(), 0.1f, 4.9));
            Assert.False(gull.Audio.Playing);
            mixer.Update(new SceneInformation(new GameCamera(), 0.1f, 5.1));
            Assert.True(gull.Audio.Playing);
            Assert.InRange(gull.NextPlayTime, 10.1, 15.1);
            gull.Audio.Stop();
        }
    }
}
