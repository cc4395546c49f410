/*
 * Keeps named sounds in one table and plays them in two ways: ambient sounds start or restart when
 * added, and random sounds replay on a schedule that Update advances. Every AddAmbientSound
 * overload funnels into the six-argument one. With looping on, that overload routes the audio's
 * Ending event through Sound.AudioEnding to sound_Ending, which replays the sound while loops
 * remain. AddRandomSound only stores a sound. UpdateRandomSounds plays it once the scene's
 * application time passes its NextPlayTime, then picks the next time. A name keeps the first Sound
 * stored under it.
 */
using System;
using ShipHo.Common;
using Microsoft.DirectX.AudioVideoPlayback;

namespace ShipHo.Util
{
    public class SoundMixer : IUpdateable
    {
        private static SoundMixer defaultMixer;
        /// <summary>
        /// Created on first access; later reads return the same instance.
        /// </summary>
        public static SoundMixer DefaultMixer
        {
            get
            {
                if (defaultMixer == null)
                    defaultMixer = new SoundMixer();
                return defaultMixer;
            }
        }

        /// <summary>
        /// Maps a sound name to its Sound; the file-name overloads use the file name as the key.
        /// </summary>
        private System.Collections.Hashtable sounds = new System.Collections.Hashtable();
        private Random random = new Random();

        /// <summary>
        /// Uniform value in [0, 1) that places the next random play inside the min to max window.
        /// </summary>
        private float Random
        {
            get
            {
                return (float)random.NextDouble();
            }
        }

        public SoundMixer()
        {
        }

        public Sound GetSound(string soundName)
        {
            // An unknown name gives null, because the Hashtable indexer returns null for missing
            // keys.
            return (Sound)sounds[soundName];
        }

        public Sound AddRandomSound(string fileName, float minPeriod, float maxPeriod)
        {
            Audio audio = Common.ResourceManager.DefaultManager.GetAudio(fileName);
            return AddRandomSound(fileName, audio, minPeriod, maxPeriod);
        }

        public Sound AddRandomSound(string soundName, Audio audio, float minPeriod, float maxPeriod)
        {
            if (!sounds.ContainsKey(soundName))
            {
                Sound sound = new Sound();
                sound.Audio = audio;
                sound.Type = SoundType.Random;
                sound.RandomMinPeriod = minPeriod;
                sound.RandomMaxPeriod = maxPeriod;
                // The first play waits until application time exceeds minPeriod: with minPeriod 5,
                // it comes on the first update after time 5.
                sound.NextPlayTime = minPeriod;

                sounds.Add(soundName, sound);
                return sound;
            }
            else
            {
                // An existing name keeps its original audio and periods; the arguments of this
                // call are ignored.
                return (Sound)sounds[soundName];
            }
        }

        public Sound AddAmbientSound(string fileName)
        {
            Audio audio = Common.ResourceManager.DefaultManager.GetAudio(fileName);
            return AddAmbientSound(fileName, audio, true, true);
        }

        public Sound AddAmbientSound(string soundName, Audio audio, bool autoPlay, bool looping)
        {
            return AddAmbientSound(soundName, audio, autoPlay, looping, true);
        }

        public Sound AddAmbientSound(string soundName, Audio audio, bool autoPlay, bool looping, bool interruptable)
        {
            // -1 makes sound_Ending replay without limit.
            return AddAmbientSound( soundName,  audio,  autoPlay,  looping, -1, interruptable);
        }

        public Sound AddAmbientSound(string soundName, Audio audio, bool autoPlay, bool looping, int numLoops, bool interruptable)
        {
            Sound sound = new Sound();
            if (!sounds.ContainsKey(soundName))
            {
                sound.Audio = audio;
                sound.Type = SoundType.Ambient;
                sound.numLoops = numLoops;

                sounds.Add(soundName, sound);
            }
            else
            {
                sound = (Sound)sounds[soundName];
                // An existing sound is rewound and given the new loop count only if interruptable
                // is set or it has played to its end; otherwise autoPlay calls Play on it as it
                // stands.
                if (interruptable || sound.Audio.CurrentPosition == sound.Audio.Duration)
                {
                    sound.Audio.Stop();
                    sound.Audio.CurrentPosition = 0.0;
                    sound.numLoops = numLoops;
                }
            }
            if (autoPlay)
                sound.Audio.Play();

            if (looping)
            {
                // Any handlers of an earlier looping call are removed first, so each ending
                // replays once.
                sound.Audio.Ending -= new EventHandler(sound.AudioEnding);
                sound.SoundEnding -= new EventHandler(sound_Ending);
                sound.Audio.Ending += new EventHandler(sound.AudioEnding);
                sound.SoundEnding += new EventHandler(sound_Ending);
            }

            return sound;
        }

        private void sound_Ending(object sender, System.EventArgs e)
        {
            Sound sound = (Sound)sender;
            // -1 replays forever, and a positive count replays and decrements. So numLoops 2 gives
            // two replays after the first play, and 0 lets the sound stop.
            if (sound.numLoops == -1 || sound.numLoops > 0)
            {
                sound.Audio.CurrentPosition = 0.0;
                sound.Audio.Play();
                if(sound.numLoops > 0)
                    sound.numLoops--;
            }
        }

        public void Update(SceneInformation info)
        {
            UpdateRandomSounds(info);
        }

        private void UpdateRandomSounds(SceneInformation info)
        {
            foreach (Sound sound in sounds.Values)
            {
                // Ambient sounds are skipped here because their own ending events drive them.
                if (sound.Type == SoundType.Random && sound.NextPlayTime < info.ApplicationTime)
                {
                    sound.Audio.CurrentPosition = 0.0;
                    sound.Audio.Play();

                    // With min 10, max 30 and a random value of 0.25 at time 100, the next play is
                    // due after 100 + 10 + 0.25 × 20 = 115.
                    sound.NextPlayTime = info.ApplicationTime + sound.RandomMinPeriod + Random * (sound.RandomMaxPeriod - sound.RandomMinPeriod);
                }
            }
        }
    }
}
