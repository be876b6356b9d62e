/*
 * Synthesizes short notification tones and plays them. Keys given to WavBytes, Play and NameOf
 * pass through NormalizeKey, so an unknown or null key becomes ding. WavBytes builds a tone's WAV
 * once and caches it, and Play wraps those bytes in a SoundPlayer that is also kept per key. Cache
 * lookup, player creation and the start of playback all share one lock. ShouldPlay is a separate
 * pure decision that touches no shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;

namespace TelveVo.Client.Services
{
    /// <summary>
    /// 收到新消息的提示音。
    ///
    /// 本地合成几种短音（44100Hz 单声道 16 位 WAV），指数衰减、起音平滑、带 2 倍泛音。
    /// 用 SoundPlayer.Play 异步播放；播放失败一律静默返回 false —— 不阻塞 UI、不弹弹窗。
    /// </summary>
    public static class NotifySound
    {
        /// <summary>一种可选提示音：key + 显示名。</summary>
        public sealed record ToneDef(string Key, string Name);

        /// <summary>当前可选的合成音。</summary>
        public static readonly ToneDef[] Tones = new[]
        {
            new ToneDef("ding",     "叮（短 · 推荐）"),
            new ToneDef("dong",     "咚（柔和）"),
            new ToneDef("dingdong", "叮咚（两声）"),
        };

        /// <summary>设置页列出的提示音（同 Tones）。</summary>
        public static IReadOnlyList<ToneDef> All => Tones;

        // 合成采样率。
        const int SampleRate = 44100;
        /// <summary>
        /// Entries are keyed by normalized key and filled under Gate, so each tone is synthesized
        /// at most once per process.
        /// </summary>
        static readonly Dictionary<string, byte[]> Cache = new();
        static readonly object Gate = new();
        /// <summary>
        /// Each player holds its MemoryStream over the cached WAV and is loaded once, so later
        /// plays reuse the loaded sound.
        /// </summary>
        static readonly Dictionary<string, SoundPlayer> Players = new();

        /// <summary>该 key 是否已知。配置写坏时回退用。</summary>
        public static bool IsKnownKey(string? key)
        {
            return key != null && Tones.Any(t => t.Key == key);
        }

        /// <summary>把任意字符串规范化为合法 key。</summary>
        public static string NormalizeKey(string? key)
        {
            return IsKnownKey(key) ? key! : DefaultKey;
        }

        /// <summary>显示名。key 非法时回退默认音名。</summary>
        public static string NameOf(string? key)
        {
            return Tones.FirstOrDefault(t => t.Key == NormalizeKey(key))?.Name ?? Tones[0].Name;
        }

        /// <summary>key 缺失或非法时用的默认音（`ding`）。</summary>
        public const string DefaultKey = "ding";

        /// <summary>
        /// 该消息来时要不要叮一声。
        /// - 自己发的不叮。
        /// - 关掉时不叮：允许用户完全静音。
        /// - 当前窗口在前台 + 正好是收到消息的会话时不叮：人就盯着那个会话，叮一声只会吵人；
        ///   其它会话的消息照常叮。
        /// </summary>
        public static bool ShouldPlay(bool isMine, bool enabled, long messageConvId, long currentConvId, bool windowActive)
        {
            if (!enabled || isMine) return false;
            // Example: a message in conversation 7 arrives while conversation 7 is open and the
            // window is active, so it stays silent. The same message with the window inactive
            // plays.
            if (messageConvId == currentConvId && windowActive) return false;
            return true;
        }

        /// <summary>指定 key 的音频 WAV bytes。合成结果缓存。</summary>
        public static byte[] WavBytes(string key)
        {
            string k = NormalizeKey(key);
            lock (Gate)
            {
                // Play calls WavBytes while it already holds Gate. C# lock is re-entrant on the
                // same thread, so this does not deadlock.
                if (Cache.TryGetValue(k, out var got)) return got;
                var wav = BuildWav(k);
                Cache[k] = wav;
                return wav;
            }
        }

        /// <summary>播放指定 key 的提示音（异步）。成功返回 true，出任何异常返回 false。</summary>
        public static bool Play(string key)
        {
            try
            {
                string k = NormalizeKey(key);
                lock (Gate)
                {
                    if (!Players.TryGetValue(k, out var p))
                    {
                        p = new SoundPlayer(new MemoryStream(WavBytes(k)));
                        p.Load();
                        Players[k] = p;
                    }
                    // SoundPlayer.Play returns without waiting for the sound to finish. Any
                    // exception from creating, loading or playing lands in the catch and yields
                    // false.
                    p.Play();
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>停掉当前正在播放的声音。</summary>
        public static void Stop()
        {
            // Calling winmm's PlaySound with a null sound and no flags asks it to stop the
            // waveform sound it is playing. Errors are ignored.
            try { PlaySound(null, IntPtr.Zero, 0); } catch { }
        }

        [DllImport("winmm.dll", EntryPoint = "PlaySoundW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool PlaySound(byte[]? data, IntPtr hmod, uint flags);
        const uint SND_ASYNC = 0x0001;
        const uint SND_MEMORY = 0x0004;
        const uint SND_NODEFAULT = 0x0002;

        static bool PlaySoundWav(byte[] wav)
        {
            return PlaySound(wav, IntPtr.Zero, SND_ASYNC | SND_MEMORY | SND_NODEFAULT);
        }

        // 统一构造器：按 key 合成 PCM，再包成 WAV。
        //   ding：短而干，单个 C6，约 260ms，衰减快。
        //   dong：单音、柔、衰减慢，约 340ms。
        //   dingdong：两声，中间留 40ms。
        static byte[] BuildWav(string key)
        {
            var samples = new List<short>(SampleRate);

            // 单音：freq(Hz) + 总时长（秒）+ 振幅 + 衰减系数。
            void Note(double freq, double seconds, double amp, double decay)
            {
                int n = (int)(SampleRate * seconds);
                // 4 ms is 176.4 samples, truncated to 176. Math.Max keeps the divisor at least 1,
                // and the ramp multiplies by i/176 until it reaches 1.
                int atkSamples = Math.Max(1, (int)(SampleRate * 0.004)); // 4ms 起音
                for (int i = 0; i < n; i++)
                {
                    double t = i / (double)SampleRate;
                    // The decay starts at 1 when t = 0. With ding's decay of 14, the envelope is
                    // about e^-1.4 ≈ 0.25 at 100 ms.
                    double env = Math.Exp(-decay * t) * Math.Min(1.0, i / (double)atkSamples);
                    double s = Math.Sin(2 * Math.PI * freq * t) * 0.82
                             + Math.Sin(2 * Math.PI * freq * 2 * t) * 0.18; // 2 倍泛音
                    // The fundamental and overtone weights sum to 1, so with env ≤ 1 and amp ≤
                    // 0.55 the value stays in range. Clamp still keeps ±32767 as a hard bound.
                    samples.Add((short)Math.Clamp(s * env * amp * 32767, -32767, 32767));
                }
            }

            // 静音间隔。
            void Gap(double seconds)
            {
                samples.AddRange(new short[(int)(SampleRate * seconds)]);
            }

            // Any key not listed here takes the default branch, which is the ding tone.
            switch (NormalizeKey(key))
            {
                case "dong":
                    Note(587.33, 0.34, 0.55, 9);
                    break;
                case "dingdong":
                    Note(987.77, 0.16, 0.5, 12);
                    Gap(0.04);
                    Note(1318.51, 0.24, 0.5, 10);
                    break;
                default:
                    Note(1046.5, 0.26, 0.55, 14);
                    break;
            }

            byte[] pcm = new byte[samples.Count * 2];
            for (int i = 0; i < samples.Count; i++)
            {
                // Bytes go out little-endian, low byte first, as 16-bit PCM in a WAV requires.
                pcm[i * 2] = (byte)(samples[i] & 0xFF);
                pcm[i * 2 + 1] = (byte)((samples[i] >> 8) & 0xFF);
            }
            return Wrap(pcm);
        }

        // WAV 包装：单声道 16 位。
        static byte[] Wrap(byte[] pcm)
        {
            using var ms = new MemoryStream(44 + pcm.Length);
            using var bw = new BinaryWriter(ms);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after the RIFF id and size fields. That is the
            // 44-byte header minus 8, plus the data, hence 36 + pcm.Length.
            bw.Write(36 + pcm.Length);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            bw.Write(16);
            bw.Write((short)1);       // PCM
            bw.Write((short)1);       // 单声道
            bw.Write(SampleRate);     // 采样率
            // Byte rate is the sample rate × 2 bytes per mono 16-bit sample, or 88,200.
            bw.Write(SampleRate * 2); // 字节率
            bw.Write((short)2);       // 块对齐（单声道 16 位）
            bw.Write((short)16);      // 位深
            bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            bw.Write(pcm.Length);
            bw.Write(pcm);
            bw.Flush();
            return ms.ToArray();
        }
    }
}
