/*
 * Synthesizes a fixed set of short game sounds as 16-bit mono 44.1 kHz PCM WAV byte arrays, caches
 * them by GameSoundType, and plays them through a round-robin pool of NAudio WaveOut devices.
 * Initialize must run first: it loads the saved volume step, fills the cache and opens the
 * devices, and Play does nothing until then. Each Play takes the next device, stops it, disposes
 * its previous streams and starts a volume-controlled stream over the cached bytes. CycleVolume
 * steps through five levels, saves them to JSON and retunes sounds still playing.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GalmeLin.APP.Services
{
    public static class GameSoundService
    {
        /// <summary>
        /// Describes the raw samples after the 44-byte header; RawSourceWaveStream parses no
        /// header, so this must match what ShortsToWav writes.
        /// </summary>
        private static readonly WaveFormat _format = new WaveFormat(SampleRate, BitsPerSample, Channels);
        /// <summary>
        /// Holds complete WAV files, header included; Play skips any type without an entry.
        /// </summary>
        private static readonly Dictionary<GameSoundType, byte[]> _soundCache = new();

        /// <summary>
        /// A slot stays null if its device failed to open, and Play then drops sounds that land on
        /// that slot.
        /// </summary>
        private static readonly WaveOut[] _waveOuts = new WaveOut[PoolSize];

        /// <summary>
        /// Holds the objects feeding one device's current sound, so they can be disposed when the
        /// device is reused or at shutdown.
        /// </summary>
        private sealed class PlaybackSession
        {
            public MemoryStream Ms = null!;
            public RawSourceWaveStream Stream = null!;
            public VolumeSampleProvider VolumeProvider = null!;
        }

        /// <summary>
        /// Holds at most one session per device, because Play replaces the entry of the device it
        /// reuses; touched only under _lock.
        /// </summary>
        private static readonly Dictionary<WaveOut, PlaybackSession> _activeSessions = new();

        /// <summary>
        /// Wraps modulo PoolSize, so the ninth sound in a row reuses slot 0 and cuts off whatever
        /// it was playing.
        /// </summary>
        private static int _nextIndex = 0;
        private static bool _initialized = false;
        private static readonly object _lock = new object();
        private const int PoolSize = 8;

        private static readonly Random _rng = new Random();

        private const int SampleRate = 44100;
        private const short BitsPerSample = 16;
        private const short Channels = 1;

        /// <summary>
        /// Lists the volume steps in cycle order; _volumeLabels pairs with this array by index, so
        /// both must keep the same length.
        /// </summary>
        private static readonly double[] _volumeLevels = { 0.0, 0.25, 0.50, 0.75, 1.0 };
        private static readonly string[] _volumeLabels = { "🔇 0%", "🔈 25%", "🔉 50%", "🔊 75%", "🔊 100%" };

        public static double Volume { get; private set; } = 0.7;
        public static bool IsMuted { get; private set; } = false;
        /// <summary>
        /// Stays in 0..4 through the modulo in CycleVolume and the clamp in LoadSettings.
        /// </summary>
        public static int VolumeLevelIndex { get; private set; } = 3;

        public static string CurrentLabel => _volumeLabels[VolumeLevelIndex];

        /// <summary>
        /// Runs once until Shutdown. Settings load before the sounds are built, and a device that
        /// fails to open is logged and left null without stopping the rest of the pool.
        /// </summary>
        public static void Initialize()
        {
            if (_initialized) return;
            // The flag is set before the work, so repeat calls return at once, and it stays set
            // even if the steps below throw.
            _initialized = true;
            try
            {
                LoadSettings();
                GenerateAllSounds();
                for (int i = 0; i < PoolSize; i++)
                {
                    try { _waveOuts[i] = new WaveOut(); }
                    catch (Exception ex) { AppLogger.Warning($"WaveOut init failed at index {i}: {ex.Message}", "AUDIO"); }
                }
                int activeCount = _waveOuts.Count(w => w != null);
                AppLogger.Info($"GameSoundService initialized. Volume={Volume:P0}, Muted={IsMuted}, Pool={activeCount}/{PoolSize}", "AUDIO");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GameSoundService.Initialize failed", "AUDIO", ex);
            }
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                // The keys are copied first because ReleaseSession removes entries while the loop
                // runs.
                foreach (var wo in _activeSessions.Keys.ToList())
                    ReleaseSession(wo);

                foreach (var w in _waveOuts)
                {
                    if (w != null)
                    {
                        try { w.Stop(); } catch { }
                        try { w.Dispose(); } catch { }
                    }
                }
                // Clearing the flag lets a later Initialize regenerate the cache and open new
                // devices.
                _initialized = false;
            }
        }

        public static void CycleVolume()
        {
            // Steps 75% → 100% → 0% → 25%; from index 4 the modulo wraps to 0, giving Volume 0.0
            // and IsMuted true.
            VolumeLevelIndex = (VolumeLevelIndex + 1) % _volumeLevels.Length;
            Volume = _volumeLevels[VolumeLevelIndex];
            // Mute follows the level here and overrides a muted flag loaded from settings: a saved
            // muted 50% becomes an unmuted 75% after one cycle.
            IsMuted = Volume < 0.01;
            SaveSettings();
            lock (_lock)
            {
                foreach (var session in _activeSessions.Values)
                {
                    try { session.VolumeProvider.Volume = (float)Volume; } catch { }
                }
            }
        }

        public static void Play(GameSoundType type)
        {
            // Returns before touching the pool when not initialized, muted or effectively silent.
            if (!_initialized || IsMuted || Volume < 0.01) return;
            if (!_soundCache.TryGetValue(type, out var wavData)) return;

            lock (_lock)
            {
                try
                {
                    // The counter advances before the null check, so a missing device still uses
                    // up its turn.
                    int idx = _nextIndex;
                    _nextIndex = (_nextIndex + 1) % PoolSize;
                    var waveOut = _waveOuts[idx];
                    if (waveOut == null) return;

                    // Stops the device before its old streams are disposed, so it no longer reads
                    // from them.
                    try { waveOut.Stop(); } catch { }

                    ReleaseSession(waveOut);

                    // Skips the 44-byte header and wraps the cached array without copying, so
                    // every play of a type reads the same buffer.
                    var ms = new MemoryStream(wavData, 44, wavData.Length - 44);
                    var stream = new RawSourceWaveStream(ms, _format);

                    // Converts the 16-bit samples to floats so the volume can scale them, then
                    // ToWaveProvider turns the chain back into a wave provider for the device.
                    var volProvider = new VolumeSampleProvider(stream.ToSampleProvider())
                    {
                        Volume = (float)Volume
                    };

                    // The session is recorded before Init and Play, so if either throws, the
                    // streams are still tracked and get released when this device next comes up.
                    _activeSessions[waveOut] = new PlaybackSession
                    {
                        Ms = ms,
                        Stream = stream,
                        VolumeProvider = volProvider
                    };

                    waveOut.Init(volProvider.ToWaveProvider());
                    waveOut.Play();
                }
                catch (Exception ex)
                {
                    AppLogger.Warning($"Play sound {type} failed: {ex.Message}", "AUDIO");
                }
            }
        }

        /// <summary>
        /// Disposes both streams, ignoring errors, and forgets the session; a device without a
        /// session is left alone.
        /// </summary>
        private static void ReleaseSession(WaveOut wo)
        {
            if (!_activeSessions.TryGetValue(wo, out var session)) return;
            try { session.Stream.Dispose(); } catch { }
            try { session.Ms.Dispose(); } catch { }
            _activeSessions.Remove(wo);
        }

        private static void GenerateAllSounds()
        {
            _soundCache[GameSoundType.BowDraw] = GenBowDraw();
            _soundCache[GameSoundType.BowRelease] = GenBowRelease();
            _soundCache[GameSoundType.ArrowFly] = GenArrowFly();
            _soundCache[GameSoundType.HitNormal] = GenHitNormal();
            _soundCache[GameSoundType.HitGolden] = GenHitGolden();
            _soundCache[GameSoundType.HitBomb] = GenHitBomb();
            _soundCache[GameSoundType.HitIce] = GenHitIce();
            _soundCache[GameSoundType.Critical] = GenCritical();
            _soundCache[GameSoundType.Combo] = GenCombo();
            _soundCache[GameSoundType.Danger] = GenDanger();
            _soundCache[GameSoundType.NewRecord] = GenNewRecord();
            _soundCache[GameSoundType.GameOver] = GenGameOver();
        }

        private static byte[] GenerateTone(double startFreq, double endFreq, int durationMs,
            WaveformType waveform, double peakAmplitude, double attackMs, double decayMs, double releaseMs)
        {
            // The sample count truncates: 66 ms gives 66 * 44100 / 1000 = 2910 samples.
            int totalSamples = durationMs * SampleRate / 1000;
            short[] samples = new short[totalSamples];
            double phase = 0;
            double twoPi = 2 * Math.PI;

            for (int i = 0; i < totalSamples; i++)
            {
                double t = (double)i / totalSamples;
                // Frequency glides linearly from startFreq to endFreq over the tone; equal values
                // give a steady pitch.
                double freq = startFreq + (endFreq - startFreq) * t;
                // Phase is accumulated rather than computed from time, so the wave stays
                // continuous while the frequency moves.
                phase += twoPi * freq / SampleRate;
                if (phase > twoPi) phase -= twoPi;

                double sample;
                switch (waveform)
                {
                    case WaveformType.Square:
                        sample = Math.Sin(phase) >= 0 ? 1.0 : -1.0;
                        break;
                    case WaveformType.Triangle:
                        double cycle = phase / twoPi;
                        // Maps the cycle position 0..1 to a triangle wave: 1 at 0, -1 at the half
                        // cycle, and back to 1 at the end.
                        sample = 4.0 * Math.Abs(cycle - 0.5) - 1.0;
                        break;
                    default:
                        sample = Math.Sin(phase);
                        break;
                }

                double timeMs = (double)i / SampleRate * 1000;
                double env = 1.0;
                // Fades in linearly over attackMs, otherwise fades out over the last releaseMs;
                // the attack wins where the two overlap, and Math.Max avoids dividing by zero.
                if (timeMs < attackMs)
                    env = timeMs / Math.Max(0.1, attackMs);
                else if (timeMs > durationMs - releaseMs)
                    env = (durationMs - timeMs) / Math.Max(0.1, releaseMs);

                // Decay has time constant decayMs * 5. GenBowDraw at 80 ms gives release 20 / 40 =
                // 0.5 and decay exp(-70 / 100) ≈ 0.497, so with peak 0.4 the samples reach about
                // ±3250.
                if (decayMs > 0 && timeMs > attackMs)
                    env *= Math.Exp(-(timeMs - attackMs) / (decayMs * 5));

                sample *= env * peakAmplitude;

                // Clamping before scaling keeps the cast to short from overflowing.
                if (sample > 1.0) sample = 1.0;
                if (sample < -1.0) sample = -1.0;
                samples[i] = (short)(sample * 32767);
            }
            return ShortsToWav(samples);
        }

        private static byte[] GenerateNoise(int durationMs, double peakAmplitude)
        {
            int totalSamples = durationMs * SampleRate / 1000;
            short[] samples = new short[totalSamples];

            for (int i = 0; i < totalSamples; i++)
            {
                double t = (double)i / totalSamples;
                double envelope = 1.0 - t;

                double sample = (_rng.NextDouble() * 2 - 1) * envelope * peakAmplitude;
                samples[i] = (short)(sample * 32767);
            }

            return ShortsToWav(samples);
        }

        /// <summary>
        /// Sums the inputs sample by sample into an array as long as the longest one, and shorter
        /// inputs stop adding past their end. A single input comes back as the same array, and no
        /// inputs give an empty array.
        /// </summary>
        private static byte[] MixWav(params byte[][] wavs)
        {
            if (wavs.Length == 0) return Array.Empty<byte>();
            if (wavs.Length == 1) return wavs[0];

            var shorts = new List<short[]>();
            int maxLength = 0;
            foreach (var w in wavs)
            {
                var s = WavToShorts(w);
                shorts.Add(s);
                if (s.Length > maxLength) maxLength = s.Length;
            }

            var result = new short[maxLength];
            foreach (var s in shorts)
            {
                for (int i = 0; i < s.Length; i++)
                {
                    // Sums in int and clamps to the short range: 16383 + 9830 (peaks 0.5 and 0.3)
                    // stays 26213, while GenHitBomb's 0.7 tone plus 0.35 noise can pass 32767 and
                    // is clipped.
                    int val = result[i] + s[i];
                    if (val > 32767) val = 32767;
                    if (val < -32768) val = -32768;
                    result[i] = (short)val;
                }
            }

            return ShortsToWav(result);
        }

        /// <summary>
        /// Joins the inputs' samples end to end under one new header; GenCombo's 2910 + 2910 + 2998
        /// samples give 8818, about 200 ms.
        /// </summary>
        private static byte[] ConcatWav(params byte[][] wavs)
        {
            var allShorts = new List<short>();
            foreach (var w in wavs)
                allShorts.AddRange(WavToShorts(w));
            return ShortsToWav(allShorts.ToArray());
        }

        /// <summary>
        /// Writes a fixed 44-byte PCM header followed by little-endian 16-bit samples; Play and
        /// WavToShorts both depend on that header size.
        /// </summary>
        private static byte[] ShortsToWav(short[] samples)
        {
            int dataSize = samples.Length * 2;
            var ms = new MemoryStream(44 + dataSize);
            var bw = new BinaryWriter(ms);

            bw.Write(new[] { 'R', 'I', 'F', 'F' });
            // The RIFF size counts the 36 header bytes after this field plus the data bytes.
            bw.Write(36 + dataSize);
            bw.Write(new[] { 'W', 'A', 'V', 'E' });
            bw.Write(new[] { 'f', 'm', 't', ' ' });
            bw.Write(16);
            bw.Write((short)1);
            bw.Write(Channels);
            bw.Write(SampleRate);
            // Byte rate is 44100 * 1 * 16 / 8 = 88200, followed by a block align of 2 bytes per
            // frame.
            bw.Write(SampleRate * Channels * BitsPerSample / 8);
            bw.Write((short)(Channels * BitsPerSample / 8));
            bw.Write(BitsPerSample);
            bw.Write(new[] { 'd', 'a', 't', 'a' });
            bw.Write(dataSize);

            foreach (var s in samples)
                bw.Write(s);

            return ms.ToArray();
        }

        private static short[] WavToShorts(byte[] wav)
        {
            // Assumes the 44-byte header ShortsToWav writes; the integer division drops any odd
            // trailing byte.
            int dataSize = (wav.Length - 44) / 2;
            var shorts = new short[dataSize];
            for (int i = 0; i < dataSize; i++)
                shorts[i] = BitConverter.ToInt16(wav, 44 + i * 2);
            return shorts;
        }

        /// <summary>
        /// Tone arguments are start and end frequency in Hz, duration in ms, waveform and peak
        /// amplitude, then attack, decay and release in ms.
        /// </summary>
        private static byte[] GenBowDraw()
            => GenerateTone(200, 280, 100, WaveformType.Sine, 0.4, 10, 20, 40);

        private static byte[] GenBowRelease()
            => GenerateTone(450, 200, 80, WaveformType.Square, 0.5, 2, 30, 40);

        private static byte[] GenArrowFly()
            => GenerateNoise(150, 0.25);

        private static byte[] GenHitNormal()
        {
            byte[] tone1 = GenerateTone(1200, 1200, 120, WaveformType.Sine, 0.5, 1, 20, 80);
            byte[] tone2 = GenerateTone(1800, 1800, 120, WaveformType.Sine, 0.3, 1, 20, 80);
            return MixWav(tone1, tone2);
        }

        private static byte[] GenHitGolden()
        {
            byte[] tone1 = GenerateTone(800, 800, 250, WaveformType.Sine, 0.4, 1, 30, 150);
            byte[] tone2 = GenerateTone(1200, 1200, 250, WaveformType.Sine, 0.35, 1, 30, 150);
            byte[] tone3 = GenerateTone(1600, 1600, 250, WaveformType.Sine, 0.3, 1, 30, 150);
            return MixWav(tone1, tone2, tone3);
        }

        private static byte[] GenHitBomb()
        {
            byte[] bass = GenerateTone(60, 50, 400, WaveformType.Sine, 0.7, 2, 60, 300);
            byte[] noise = GenerateNoise(400, 0.35);
            return MixWav(bass, noise);
        }

        private static byte[] GenHitIce()
        {
            byte[] t1 = GenerateTone(2000, 2000, 150, WaveformType.Sine, 0.4, 1, 20, 100);
            byte[] t2 = GenerateTone(2500, 2500, 150, WaveformType.Sine, 0.3, 1, 20, 100);
            return MixWav(t1, t2);
        }

        private static byte[] GenCritical()
        {
            byte[] t1 = GenerateTone(1000, 2000, 300, WaveformType.Sine, 0.5, 1, 50, 150);
            byte[] t2 = GenerateTone(2000, 4000, 300, WaveformType.Sine, 0.25, 1, 50, 150);
            return MixWav(t1, t2);
        }

        private static byte[] GenCombo()
        {
            byte[] t1 = GenerateTone(800, 800, 66, WaveformType.Sine, 0.4, 2, 10, 30);
            byte[] t2 = GenerateTone(1000, 1000, 66, WaveformType.Sine, 0.4, 2, 10, 30);
            byte[] t3 = GenerateTone(1200, 1200, 68, WaveformType.Sine, 0.4, 2, 10, 30);
            return ConcatWav(t1, t2, t3);
        }

        private static byte[] GenDanger()
        {
            byte[] t1 = GenerateTone(600, 600, 100, WaveformType.Square, 0.4, 2, 10, 40);
            byte[] t2 = GenerateTone(800, 800, 100, WaveformType.Square, 0.4, 2, 10, 40);
            return ConcatWav(t1, t2);
        }

        private static byte[] GenNewRecord()
        {
            byte[] t1 = GenerateTone(800, 800, 100, WaveformType.Square, 0.3, 2, 10, 40);
            byte[] t2 = GenerateTone(1000, 1000, 100, WaveformType.Square, 0.3, 2, 10, 40);
            byte[] t3 = GenerateTone(1200, 1200, 100, WaveformType.Square, 0.3, 2, 10, 40);
            byte[] t4 = GenerateTone(1600, 1600, 200, WaveformType.Square, 0.4, 2, 20, 100);
            return ConcatWav(t1, t2, t3, t4);
        }

        private static byte[] GenGameOver()
            => GenerateTone(400, 200, 500, WaveformType.Triangle, 0.35, 10, 50, 300);

        // ---- Settings persistence ----
        private class SoundSettings
        {
            public bool IsMuted { get; set; }
            public int VolumeLevelIndex { get; set; } = 3;
        }

        /// <summary>
        /// Creates the folder as a side effect, so even LoadSettings makes it on first run.
        /// </summary>
        private static string GetSettingsPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(appData, "GalmeLin", "Data");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return Path.Combine(folder, "sound_settings.json");
        }

        private static void LoadSettings()
        {
            try
            {
                string path = GetSettingsPath();
                if (!File.Exists(path)) return;
                string json = File.ReadAllText(path);
                // Missing properties keep the SoundSettings defaults, so a file without
                // VolumeLevelIndex loads as index 3.
                var settings = JsonSerializer.Deserialize<SoundSettings>(json);
                if (settings != null)
                {
                    // Out-of-range stored indexes are clamped before the lookup: 9 becomes 4, and
                    // -2 becomes 0.
                    VolumeLevelIndex = Math.Clamp(settings.VolumeLevelIndex, 0, _volumeLevels.Length - 1);
                    Volume = _volumeLevels[VolumeLevelIndex];
                    IsMuted = settings.IsMuted || Volume < 0.01;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Load sound settings failed: " + ex.Message, "AUDIO");
            }
        }

        /// <summary>
        /// Writes both fields under their C# names, which LoadSettings reads back; a failure is
        /// logged and the in-memory values stay.
        /// </summary>
        private static void SaveSettings()
        {
            try
            {
                string path = GetSettingsPath();
                var settings = new SoundSettings
                {
                    VolumeLevelIndex = VolumeLevelIndex,
                    IsMuted = IsMuted
                };
                string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Save sound settings failed: " + ex.Message, "AUDIO");
            }
        }

        private enum WaveformType
        {
            Sine = 0,
            Square = 1,
            Triangle = 2
        }
    }
}
