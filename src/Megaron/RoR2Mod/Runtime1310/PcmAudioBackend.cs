using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Native output on Windows: one wave output playing a mixer of 48 kHz stereo float voices.
    /// Clips are decoded once into that format, so mixing is a plain sum.
    /// </summary>
    internal static class PcmAudioBackend
    {
        internal const int Rate = 48000;
        private static IWavePlayer output;
        private static Mixer mixer;

        internal sealed class Clip
        {
            /// <summary>
            /// Interleaved stereo at 48 kHz.
            /// </summary>
            internal float[] Samples;
            internal float Length;

            /// <summary>
            /// Accepts RIFF/WAVE with 16- or 24-bit PCM or 32-bit float samples (plain or
            /// WAVE_FORMAT_EXTENSIBLE), mono or stereo, at any rate; unknown chunks are skipped.
            /// Mono is copied to both channels and other rates are resampled linearly, which keeps
            /// the pitch. Anything else throws InvalidDataException.
            /// </summary>
            internal static Clip Read(string path)
            {
                byte[] data = File.ReadAllBytes(path);
                if (data.Length < 12 || Tag(data, 0) != "RIFF" || Tag(data, 8) != "WAVE") throw Bad(path, "not a RIFF/WAVE file");
                int format = -1, channels = 0, rate = 0, block = 0, bits = 0, start = -1, length = 0;
                for (long at = 12; at + 8 <= data.Length;)
                {
                    string id = Tag(data, (int)at);
                    long size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)at + 4)), body = at + 8;
                    int available = (int)Math.Min(size, data.Length - body);
                    if (id == "fmt ")
                    {
                        if (available < 16) throw Bad(path, "short format chunk");
                        ReadOnlySpan<byte> fmt = data.AsSpan((int)body, available);
                        format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                        channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.Slice(2));
                        rate = BinaryPrimitives.ReadInt32LittleEndian(fmt.Slice(4));
                        block = BinaryPrimitives.ReadUInt16LittleEndian(fmt.Slice(12));
                        bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt.Slice(14));
                        if (format == 0xFFFE)
                        {
                            // The sub-format GUID is the format code followed by the fixed tail
                            // 0000-0010-8000-00AA00389B71.
                            if (available < 40 || !fmt.Slice(26, 14).SequenceEqual(GuidTail)) throw Bad(path, "unknown extensible sub-format");
                            format = BinaryPrimitives.ReadUInt16LittleEndian(fmt.Slice(24));
                        }
                    }
                    else if (id == "data")
                    {
                        start = (int)body; length = available;
                    }
                    at = body + size + (size & 1);
                }
                if (format < 0 || start < 0) throw Bad(path, "missing format or data chunk");
                if (!(format == 1 && (bits == 16 || bits == 24)) && !(format == 3 && bits == 32)) throw Bad(path, "unsupported sample format " + format + "/" + bits + " bit");
                if (channels < 1 || channels > 2 || rate <= 0 || block != channels * bits / 8) throw Bad(path, "unsupported channel layout or rate");
                int frames = length / block;
                if (frames == 0) throw Bad(path, "no samples");
                float[] source = new float[frames * 2];
                for (int f = 0; f < frames; f++)
                {
                    for (int c = 0; c < 2; c++)
                    {
                        source[f * 2 + c] = Decode(data, start + f * block + Math.Min(c, channels - 1) * (bits / 8), bits);
                    }
                }
                float[] samples = rate == Rate ? source : Resample(source, frames, rate);
                return new Clip { Samples = samples, Length = samples.Length / 2 / (float)Rate };
            }

            private static readonly byte[] GuidTail = { 0, 0, 0, 0, 0x10, 0, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71 };

            private static string Tag(byte[] data, int at)
            {
                return System.Text.Encoding.ASCII.GetString(data, at, 4);
            }

            private static Exception Bad(string path, string reason)
            {
                return new InvalidDataException("Unsupported WAV (" + reason + "): " + path);
            }

            private static float Decode(byte[] data, int at, int bits)
            {
                if (bits == 16) return BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(at)) / 32768f;
                if (bits == 24) return (data[at] | data[at + 1] << 8 | (sbyte)data[at + 2] << 16) / 8388608f;
                return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at)));
            }

            /// <summary>
            /// Each output frame at 48 kHz reads the source at the same moment in time, between
            /// its two nearest frames.
            /// </summary>
            private static float[] Resample(float[] source, int frames, int rate)
            {
                int count = (int)Math.Round(frames * (double)Rate / rate);
                float[] result = new float[count * 2];
                double step = rate / (double)Rate;
                for (int i = 0; i < count; i++)
                {
                    double position = i * step;
                    int a = Math.Min((int)position, frames - 1), b = Math.Min(a + 1, frames - 1);
                    float t = (float)(position - a);
                    result[i * 2] = source[a * 2] + (source[b * 2] - source[a * 2]) * t;
                    result[i * 2 + 1] = source[a * 2 + 1] + (source[b * 2 + 1] - source[a * 2 + 1]) * t;
                }
                return result;
            }
        }

        /// <summary>
        /// A playing clip. Volume may be set from any thread; the mixer glides to it, slowly for
        /// engine loops (whose volume follows speed every frame) and quickly for the rest, so a
        /// change never clicks.
        /// </summary>
        internal sealed class Voice
        {
            internal float Volume;
            private readonly float[] samples;
            private readonly bool loop;
            private readonly float glide;
            private float gain;
            private int position;
            private volatile bool stopped;

            internal Voice(Clip clip, float volume, float startSeconds, bool loop, bool engine)
            {
                samples = clip.Samples; this.loop = loop; Volume = gain = Math.Max(0f, volume);
                position = (int)Math.Min(samples.Length / 2, Math.Max(0.0, startSeconds * (double)Rate)) * 2;
                glide = engine ? 1f / 2400f : 1f / 240f;
            }

            internal void Stop()
            {
                stopped = true;
            }

            /// <summary>
            /// Adds this voice into an interleaved stereo buffer; false once it has ended.
            /// </summary>
            internal bool Mix(float[] buffer, int offset, int count)
            {
                float target = Volume > 0f ? Volume : 0f;
                for (int i = offset; i + 1 < offset + count; i += 2)
                {
                    if (stopped) return false;
                    if (position >= samples.Length)
                    {
                        if (!loop) return false;
                        position = 0;
                    }
                    gain += Math.Max(-glide, Math.Min(glide, target - gain));
                    buffer[i] += samples[position++] * gain;
                    buffer[i + 1] += samples[position++] * gain;
                }
                return !stopped;
            }
        }

        private sealed class Mixer : ISampleProvider
        {
            internal readonly List<Voice> Voices = new List<Voice>();
            public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

            /// <summary>
            /// Always fills the whole request (silence when nothing plays), so the output keeps
            /// running between sounds.
            /// </summary>
            public int Read(float[] buffer, int offset, int count)
            {
                Array.Clear(buffer, offset, count);
                lock (Voices)
                {
                    for (int i = Voices.Count - 1; i >= 0; i--) if (!Voices[i].Mix(buffer, offset, count)) Voices.RemoveAt(i);
                }
                for (int i = offset; i < offset + count; i++) buffer[i] = Math.Max(-1f, Math.Min(1f, buffer[i]));
                return count;
            }
        }

        internal static bool Start()
        {
            if (output != null) return true;
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return false;
            try
            {
                Open();
                return true;
            }
            catch (Exception)
            {
                Shutdown();
                return false;
            }
        }

        /// <summary>
        /// Kept apart from Start so the Windows-only output library is only loaded on Windows.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Open()
        {
            mixer = new Mixer();
            WaveOutEvent wave = new WaveOutEvent { DesiredLatency = 120 };
            output = wave;
            wave.Init(mixer);
            wave.Play();
        }

        /// <summary>
        /// Returns null while no output runs.
        /// </summary>
        internal static Voice Play(Clip clip, float volume, float startSeconds, bool loop, bool engine)
        {
            Mixer current = mixer;
            if (current == null || output == null) return null;
            Voice voice = new Voice(clip, volume, startSeconds, loop, engine);
            lock (current.Voices) current.Voices.Add(voice);
            return voice;
        }

        internal static void Shutdown()
        {
            if (mixer != null)
            {
                lock (mixer.Voices)
                {
                    foreach (Voice v in mixer.Voices) v.Stop();
                    mixer.Voices.Clear();
                }
            }
            if (output != null)
            {
                output.Stop();
                output.Dispose();
            }
            output = null; mixer = null;
        }
    }
}
