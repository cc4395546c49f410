/*
 * Holds one mixer entry's audio, scheduling values and loop count, and re-raises the audio's
 * ending as SoundEnding with itself as sender.
 */
using System;
using Microsoft.DirectX.AudioVideoPlayback;

namespace ShipHo.Util
{
    public class Sound
    {
        public Audio Audio;
        public SoundType Type;
        public float RandomMinPeriod;
        public float RandomMaxPeriod;
        public double NextPlayTime;
        public int numLoops;

        public event System.EventHandler SoundEnding;

        public void AudioEnding(object sender, EventArgs e)
        {
            SoundEnding.Invoke(this, e);
        }

    }
}
