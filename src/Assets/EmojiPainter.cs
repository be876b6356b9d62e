/*
 * Splits text into plain runs and whole emoji sequences, and draws the emoji that have bundled PNG
 * art as inline WPF images. Split walks the string with EmojiLen and IsEmojiBase, so a caller can
 * pass each emoji piece to Inline and fall back to the text glyph when it returns null. Inline
 * goes through Image, which resolves a file name with TryFile against EmojiTable.Map and loads it
 * from the application's pack resources. Image freezes the bitmap and keeps the result, misses
 * included, in a shared dictionary guarded by Gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinControls = System.Windows.Controls;

namespace TelveVo.Client.Assets
{
    /// <summary>
    /// Colored-emoji rendering via bundled PNG images (see EmojiTable).
    /// Colored emoji are drawn as inline images.
    /// </summary>
    internal static class EmojiPainter
    {
        /// <summary>
        /// Inside EmojiLen a ZWJ followed by another base joins both into one sequence, and TryFile
        /// skips its stripping retry when a ZWJ is present.
        /// </summary>
        const int ZWJ = 0x200D;
        const int VS16 = 0xFE0F;   // emoji presentation selector
        const int VS15 = 0xFE0E;   // text presentation selector
        const int KEYCAP = 0x20E3; // combining enclosing keycap

        /// <summary>Whether this exact emoji has art (else fall back to the text glyph).</summary>
        public static bool Has(string emoji) => TryFile(emoji) != null;

        /// <summary>Key for an emoji string: base codepoint as uppercase hex, else null.</summary>
        public static string KeyOf(string emoji)
        {
            // Only the first code point counts, so "👍🏽" gives "1F44D" and the tone is ignored.
            if (string.IsNullOrEmpty(emoji)) return null;
            try
            {
                int cp = char.ConvertToUtf32(emoji, 0);
                return cp.ToString("X", CultureInfo.InvariantCulture).ToUpperInvariant();
            }
            catch
            {
                // ConvertToUtf32 throws on a lone surrogate at index 0, and that case ends up here
                // as null.
                return null;
            }
        }

        /// <summary>
        /// Lookups run in a fixed order: the exact string, then the string with selectors and tones
        /// stripped (only when it has no ZWJ), then the first code point's hex key. For example,
        /// "👍🏽" misses exactly, strips to "👍" and finds u1F44D.png.
        /// </summary>
        static string TryFile(string emoji)
        {
            if (string.IsNullOrEmpty(emoji)) return null;
            if (EmojiTable.Map.TryGetValue(emoji, out var f)) return f;
            // Plain (non-ZWJ) sequences: retry without VS16 / skin-tone modifiers so e.g. "☀️" maps to "☀".
            if (!emoji.Contains(char.ConvertFromUtf32(ZWJ)))
            {
                // A ZWJ sequence skips this step and goes straight to the code-point key below.
                var bare = StripVsAndTone(emoji);
                // A string made only of selectors or tones strips to "", which is not looked up.
                if (bare.Length > 0 && EmojiTable.Map.TryGetValue(bare, out var f2)) return f2;
            }
            // Fall back to the base codepoint key.
            var key = KeyOf(emoji);
            return key != null && EmojiTable.Map.TryGetValue(key, out var f3) ? f3 : null;
        }

        /// <summary>
        /// Removes VS16, VS15 and the five skin-tone modifiers U+1F3FB to U+1F3FF, copying every
        /// other code point whole.
        /// </summary>
        static string StripVsAndTone(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length;)
            {
                int cp = char.ConvertToUtf32(s, i);
                // A code point above 0xFFFF is a surrogate pair and takes two UTF-16 units, so the
                // pair is copied or dropped together.
                int len = cp > 0xFFFF ? 2 : 1;
                if (cp != VS16 && cp != VS15 && !(cp >= 0x1F3FB && cp <= 0x1F3FF))
                    sb.Append(s, i, len);
                i += len;
            }
            return sb.ToString();
        }

        // Decoded image cache, guarded by a lock since Dictionary is not thread-safe for concurrent writes.
        // Misses are cached as null ("no glyph"); bitmaps are frozen so they can be shared.
        static readonly Dictionary<string, BitmapSource> Cache = new Dictionary<string, BitmapSource>();
        static readonly object Gate = new object();

        /// <summary>
        /// Returns the decoded bitmap for an emoji string, or null when there is no art, and caches
        /// either outcome under the full string.
        /// </summary>
        public static BitmapSource Image(string emoji)
        {
            if (string.IsNullOrEmpty(emoji)) return null;
            // The lock is held only for the read, so decoding happens unlocked. Two threads may
            // decode the same emoji, and the later write just replaces an equivalent bitmap.
            lock (Gate) { if (Cache.TryGetValue(emoji, out var hit)) return hit; }

            BitmapSource bmp = null;
            var file = TryFile(emoji);
            if (file != null)
            {
                try
                {
                    var res = Application.GetResourceStream(new Uri($"pack://application:,,,/Assets/emoji/{file}", UriKind.Absolute));
                    if (res != null)
                    {
                        using (var ms = new MemoryStream())
                        {
                            // Copying to a MemoryStream and loading with OnLoad makes EndInit
                            // finish decoding. That lets the using block dispose the stream
                            // without the image reading from it later.
                            res.Stream.CopyTo(ms);
                            ms.Position = 0;
                            var img = new BitmapImage();
                            img.BeginInit();
                            img.CacheOption = BitmapCacheOption.OnLoad;
                            img.StreamSource = ms;
                            img.EndInit();
                            // Freezing makes the bitmap immutable and usable from any thread,
                            // which the shared cache depends on.
                            img.Freeze();
                            bmp = img;
                        }
                    }
                }
                catch
                {
                    bmp = null;
                }
            }
            // Storing null for a miss means missing art is not looked up or loaded again.
            lock (Gate) { Cache[emoji] = bmp; }   // cache the miss too (no glyph)
            return bmp;
        }

        /// <summary>Inline for a single emoji, or null if no art.</summary>
        public static Inline Inline(string emoji, double fontSize)
        {
            var bmp = Image(emoji);
            if (bmp == null) return null;

            // For example, fontSize 14 gives 14.28, which rounds to 14.3.
            double size = Math.Round(fontSize * 1.02, 1);   // slightly larger than the glyph it replaces
            var img = new WinControls.Image
            {
                Source = bmp, Width = size, Height = size,
                Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Bottom,
                SnapsToDevicePixels = true,
            };
            // Bottom baseline alignment, together with the image's bottom alignment, seats the
            // picture on the text line instead of floating above it.
            var ui = new InlineUIContainer(img) { BaselineAlignment = BaselineAlignment.Bottom };
            return ui;
        }

        /// <summary>A run of text: either one emoji sequence or plain text.</summary>
        public readonly record struct Piece(string Text, bool IsEmoji);

        /// <summary>
        /// Plain text between emoji is merged into one piece, and each emoji sequence becomes its
        /// own piece. "hi👍🏽!" yields ("hi", false), ("👍🏽", true), ("!", false), while null or ""
        /// yields an empty list.
        /// </summary>
        public static List<Piece> Split(string text)
        {
            var pieces = new List<Piece>();
            if (string.IsNullOrEmpty(text)) return pieces;
            var run = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                int len = EmojiLen(text, i);
                if (len > 0)
                {
                    if (run.Length > 0) { pieces.Add(new Piece(run.ToString(), false)); run.Clear(); }
                    pieces.Add(new Piece(text.Substring(i, len), true));
                    i += len;
                }
                else
                {
                    // Advancing by a whole code point keeps a surrogate pair together in the text
                    // run.
                    int cp = char.ConvertToUtf32(text, i);
                    int n = cp > 0xFFFF ? 2 : 1;
                    run.Append(text, i, n);
                    i += n;
                }
            }
            if (run.Length > 0) pieces.Add(new Piece(run.ToString(), false));
            return pieces;
        }

        /// <summary>Length of a full emoji sequence (base + modifiers/selectors/ZWJ combos) at index, or 0.</summary>
        static int EmojiLen(string s, int index)
        {
            int start = index;
            if (!IsEmojiBase(s, index, out var baseLen)) return 0;
            index += baseLen;
            while (index < s.Length)
            {
                int cp = char.ConvertToUtf32(s, index);
                if (cp >= 0x1F3FB && cp <= 0x1F3FF || cp == VS16 || cp == VS15 || cp == KEYCAP)
                {
                    // Tones are supplementary and take 2 units, while the selectors and keycap are
                    // single BMP units.
                    index += cp > 0xFFFF ? 2 : 1;
                }
                else if (cp == ZWJ && index + 1 < s.Length)
                {
                    int j = index + 1;
                    if (IsEmojiBase(s, j, out var nb)) { index = j + nb; continue; }
                    break;
                }
                else break;
            }
            return index - start;
        }

        /// <summary>
        /// len is in UTF-16 units. Two regional indicators in a row make one flag of 4 units, and a
        /// lone indicator still counts as a base of 2.
        /// </summary>
        static bool IsEmojiBase(string s, int index, out int len)
        {
            len = 0;
            if (index >= s.Length) return false;
            int cp = char.ConvertToUtf32(s, index);
            // Regional indicator (flag = pair)
            if (cp >= 0x1F1E6 && cp <= 0x1F1FF)
            {
                len = 2;
                int j = index + 2;
                // The bound check makes sure a whole surrogate pair is present before the second
                // indicator is read.
                if (j + 1 < s.Length)
                {
                    int cp2 = char.ConvertToUtf32(s, j);
                    if (cp2 >= 0x1F1E6 && cp2 <= 0x1F1FF) len = 4;
                }
                return true;
            }
            // Every code point in this block is above 0xFFFF, so len is always 2.
            if (cp >= 0x1F000 && cp <= 0x1FAFF) { len = cp > 0xFFFF ? 2 : 1; return true; }   // supplementary emoji blocks
            // These are single BMP units, so len is 1; text-style symbols such as ✓ are matched
            // here too.
            if (cp >= 0x2600 && cp <= 0x27BF) { len = 1; return true; }       // misc symbols + dingbats
            // Extra single-unit code points treated as emoji bases. Adding one here makes Split
            // emit it as an emoji piece, but art still needs an EmojiTable entry.
            switch (cp)
            {
                case 0x203C: case 0x2049: case 0x2122: case 0x2139:
                case 0x2194: case 0x2195: case 0x2196: case 0x2197: case 0x2198: case 0x2199:
                case 0x21A9: case 0x21AA:
                case 0x231A: case 0x231B: case 0x2328:
                case 0x23CF:
                case 0x23E9: case 0x23ED: case 0x23EF:
                case 0x23F0: case 0x23F1: case 0x23F2: case 0x23F3:
                case 0x23F8: case 0x23F9: case 0x23FA:
                case 0x24C2:
                case 0x25AA: case 0x25AB: case 0x25B6: case 0x25C0:
                case 0x25FB: case 0x25FC: case 0x25FD: case 0x25FE:
                case 0x260E: case 0x2611: case 0x2618: case 0x261D:
                case 0x2620: case 0x2622: case 0x2623: case 0x2626:
                case 0x262A: case 0x262E: case 0x262F:
                case 0x2638: case 0x2639: case 0x263A:
                case 0x2640: case 0x2642:
                case 0x2648: case 0x2653:
                case 0x265F: case 0x2660: case 0x2663: case 0x2665: case 0x2666: case 0x2668:
                case 0x267B: case 0x267E: case 0x267F:
                case 0x2692: case 0x2693: case 0x2694: case 0x2695: case 0x2696: case 0x2697:
                case 0x2699: case 0x269B: case 0x269C:
                case 0x26A0: case 0x26A1:
                case 0x26AA: case 0x26AB:
                case 0x26B0: case 0x26B1:
                case 0x26BD: case 0x26BE: case 0x26C4: case 0x26C5: case 0x26C8:
                case 0x26CE: case 0x26CF: case 0x26D1: case 0x26D3: case 0x26D4:
                case 0x26E9: case 0x26EA:
                case 0x26F0: case 0x26F1: case 0x26F2: case 0x26F3: case 0x26F4: case 0x26F5:
                case 0x26F7: case 0x26F8: case 0x26F9: case 0x26FA: case 0x26FD:
                case 0x2705:
                case 0x274C: case 0x2757: case 0x2764:
                case 0x2B50: case 0x2B55:
                    len = 1; return true;
                default: return false;
            }
        }
    }
}
