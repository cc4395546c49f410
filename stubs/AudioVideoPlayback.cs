// Stand-in for Microsoft.DirectX.AudioVideoPlayback (Managed DirectX 1.1), which cannot be
// had here. Audio is a sound device that plays nothing: it keeps playback state over real time
// (position, playing, volume) and raises Ending when a sound would have finished. Each Play
// prints one line "audio: play NAME" so a run can be followed.

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Microsoft.DirectX.AudioVideoPlayback
{
    public class Audio
    {
        private readonly object gate = new object();
        private readonly string name;
        private readonly double duration;
        private readonly Stopwatch clock = new Stopwatch();

        // Position when the clock was last started, or the position while stopped.
        private double startPosition;
        private bool running;
        private int volume;

        // Each Play, Stop, or position change while playing starts a new generation; an Ending
        // from an older generation is dropped.
        private int generation;
        private Timer endTimer;
        private SynchronizationContext endContext;

        public event EventHandler Ending;

        private Audio(string name, double duration)
        {
            this.name = name;
            this.duration = duration;
        }

        public static Audio FromFile(string fileName, bool autoRun)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Audio file not found: " + fileName, fileName);
            }

            Audio audio = new Audio(BaseName(fileName), ReadDuration(fileName));
            if (autoRun)
            {
                audio.Play();
            }
            return audio;
        }

        // Length in seconds.
        public double Duration
        {
            get { return duration; }
        }

        public bool Playing
        {
            get
            {
                lock (gate)
                {
                    CatchUp();
                    return running;
                }
            }
        }

        // Position in seconds, from 0 to Duration.
        public double CurrentPosition
        {
            get
            {
                lock (gate)
                {
                    CatchUp();
                    return Position();
                }
            }
            set
            {
                if (value < 0.0 || value > duration)
                {
                    throw new ArgumentException("Position is outside the sound.");
                }

                lock (gate)
                {
                    startPosition = value;
                    if (running)
                    {
                        clock.Restart();
                        ScheduleEnding();
                    }
                }
            }
        }

        // Hundredths of a decibel: 0 is full volume, -10000 is silence.
        public int Volume
        {
            get { return volume; }
            set
            {
                if (value < -10000 || value > 0)
                {
                    throw new ArgumentException("Volume must be from -10000 to 0.");
                }
                volume = value;
            }
        }

        public void Play()
        {
            lock (gate)
            {
                CatchUp();
                startPosition = Position();
                running = true;
                clock.Restart();
                endContext = SynchronizationContext.Current;
                ScheduleEnding();
            }

            Console.WriteLine("audio: play " + name);
            Console.Out.Flush();
        }

        // Stopping keeps the position.
        public void Stop()
        {
            lock (gate)
            {
                CatchUp();
                startPosition = Position();
                running = false;
                clock.Reset();
                generation++;
                CancelEnding();
            }
        }

        // Must be called holding the lock.
        private double Position()
        {
            if (!running)
            {
                return startPosition;
            }
            return Math.Min(duration, startPosition + clock.Elapsed.TotalSeconds);
        }

        // Marks the sound finished once its time has run out. Must be called holding the lock.
        private void CatchUp()
        {
            if (running && startPosition + clock.Elapsed.TotalSeconds >= duration)
            {
                Finish();
            }
        }

        // Must be called holding the lock.
        private void Finish()
        {
            running = false;
            startPosition = duration;
            clock.Reset();
        }

        // Must be called holding the lock.
        private void ScheduleEnding()
        {
            CancelEnding();
            generation++;
            double remaining = Math.Max(0.0, duration - startPosition);
            long dueMilliseconds = (long)Math.Ceiling(remaining * 1000.0);
            endTimer = new Timer(OnTimer, generation, dueMilliseconds, Timeout.Infinite);
        }

        // Must be called holding the lock.
        private void CancelEnding()
        {
            if (endTimer != null)
            {
                endTimer.Dispose();
                endTimer = null;
            }
        }

        private void OnTimer(object state)
        {
            SynchronizationContext context;
            lock (gate)
            {
                if ((int)state != generation)
                {
                    return;
                }
                Finish();
                context = endContext;
            }

            if (context != null)
            {
                context.Post(RaiseEnding, state);
            }
            else
            {
                RaiseEnding(state);
            }
        }

        private void RaiseEnding(object state)
        {
            lock (gate)
            {
                if ((int)state != generation)
                {
                    return;
                }
            }

            EventHandler handler = Ending;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private static string ReadId(BinaryReader reader)
        {
            return System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        private static string BaseName(string fileName)
        {
            string[] parts = fileName.Split('/', '\\');
            return parts[parts.Length - 1];
        }

        // Reads a RIFF/WAVE header: seconds = data chunk size / byte rate of the fmt chunk.
        // A header that can't be read gives 0.
        private static double ReadDuration(string fileName)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
                {
                    if (ReadId(reader) != "RIFF")
                    {
                        return 0.0;
                    }
                    reader.ReadUInt32();
                    if (ReadId(reader) != "WAVE")
                    {
                        return 0.0;
                    }

                    Stream stream = reader.BaseStream;
                    long byteRate = 0;
                    long dataSize = -1;
                    while (stream.Position + 8 <= stream.Length && (byteRate == 0 || dataSize < 0))
                    {
                        string id = ReadId(reader);
                        long size = reader.ReadUInt32();
                        long next = stream.Position + size + (size % 2);
                        if (id == "fmt " && size >= 12)
                        {
                            reader.ReadUInt16();
                            reader.ReadUInt16();
                            reader.ReadUInt32();
                            byteRate = reader.ReadUInt32();
                        }
                        else if (id == "data")
                        {
                            dataSize = size;
                        }
                        stream.Position = next;
                    }

                    if (byteRate <= 0 || dataSize < 0)
                    {
                        return 0.0;
                    }
                    return (double)dataSize / byteRate;
                }
            }
            catch (Exception)
            {
                return 0.0;
            }
        }
    }
}
