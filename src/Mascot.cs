/*
 * Serves mascot art from embedded resources named "m.<skin>.<state>". Sprite strips are cut into
 * Cell-square frames, state names are read from the resource manifest, and a fixed table gives
 * each state's content box inside the square. Frames, States, MaxDim and IconOf each memoize per
 * key in a static dictionary that nothing here clears, so repeated calls hand back the same
 * Bitmap, array and Icon instances, which callers must not dispose or modify. Missing states fall
 * back to idle, for frames and for boxes alike. Icons are taken from the skin's .ico resource by
 * picking the PNG entry closest to the wanted size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;

namespace SydaTia
{
    /// <summary>
    /// 装饰性的吉祥物素材：从嵌入资源读精灵条并切帧、列出各形象的状态、
    /// 给出各状态的内容框，以及从嵌入的 .ico 里取图标。
    /// </summary>
    internal static class Mascot
    {
        /// <summary>精灵栅格边长（像素），精灵条按它横向切帧</summary>
        public const int Cell = 112;

        /// <summary>各形象的空闲动作；其余状态归轮播/点击。</summary>
        public static readonly string[] ClawdIdle = { "idle", "idle-wave", "idle-look" };
        /// <summary>
        /// Deepy idles on "idle" alone, so every other deepy state counts as non-idle for rotation
        /// and clicks.
        /// </summary>
        public static readonly string[] DeepyIdle = { "idle" };

        /// <summary>
        /// Any skin other than "clawd" gets DeepyIdle, including unknown names and null, because a
        /// null string falls through the switch to the final return.
        /// </summary>
        public static string[] IdleOf(string skin)
        {
            switch (skin) { case "clawd": return ClawdIdle; case "deepy": return DeepyIdle; }
            return DeepyIdle;
        }
        private static Assembly Asm { get { return typeof(Mascot).Assembly; } }

        /// <summary>
        /// Returns null when the resource is absent or the lookup throws, and every caller treats
        /// null as "no such asset".
        /// </summary>
        private static Stream LoadRes(string name) { try { return Asm.GetManifestResourceStream(name); } catch { return null; } }

        /// <summary>
        /// Frame arrays keyed "skin.state". Only successful loads are stored, so a missing state is
        /// looked up again on each call and answered with idle's frames.
        /// </summary>
        private static readonly Dictionary<string, Bitmap[]> cache =
            new Dictionary<string, Bitmap[]>(StringComparer.Ordinal);
        /// <summary>
        /// State lists keyed by skin name.
        /// </summary>
        private static readonly Dictionary<string, string[]> stateCache =
            new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// Largest content-box side per skin, filled lazily by MaxDim.
        /// </summary>
        private static readonly Dictionary<string, int> maxDim =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Icons keyed "skin.px"; failed lookups are not stored and are retried next time.
        /// </summary>
        private static readonly Dictionary<string, Icon> iconCache =
            new Dictionary<string, Icon>(StringComparer.Ordinal);
        // 各状态的精灵框（原图坐标）：方格里机身只占一部分且不居中，
        // 居中和缩放都得认这个框。
        private static readonly Dictionary<string, Rectangle> Boxes = new Dictionary<string, Rectangle>(StringComparer.Ordinal)
        {
            { "clawd.compacting", new Rectangle(11, 62, 90, 48) },
            { "clawd.conducting", new Rectangle(12, 38, 87, 72) },
            { "clawd.error", new Rectangle(20, 35, 72, 75) },
            { "clawd.happy", new Rectangle(5, 29, 102, 81) },
            { "clawd.idle", new Rectangle(20, 62, 72, 48) },
            { "clawd.idle-laptop", new Rectangle(5, 41, 102, 69) },
            { "clawd.idle-look", new Rectangle(20, 62, 72, 48) },
            { "clawd.idle-wave", new Rectangle(20, 47, 72, 63) },
            { "clawd.music", new Rectangle(12, 29, 87, 81) },
            { "clawd.notification", new Rectangle(20, 26, 72, 84) },
            { "clawd.sleeping", new Rectangle(9, 5, 93, 105) },
            { "clawd.thinking", new Rectangle(12, 2, 87, 108) },
            { "clawd.tickle", new Rectangle(20, 56, 72, 54) },
            { "clawd.waking", new Rectangle(20, 29, 72, 81) },
            { "deepy.building", new Rectangle(7, 10, 98, 100) },
            { "deepy.compacting", new Rectangle(14, 39, 84, 71) },
            { "deepy.conducting", new Rectangle(5, 10, 102, 100) },
            { "deepy.error", new Rectangle(13, 45, 86, 65) },
            { "deepy.happy", new Rectangle(4, 20, 103, 90) },
            { "deepy.idle", new Rectangle(21, 62, 70, 48) },
            { "deepy.idle-look", new Rectangle(19, 33, 73, 77) },
            { "deepy.idle-spout", new Rectangle(19, 46, 73, 64) },
            { "deepy.music", new Rectangle(8, 30, 95, 80) },
            { "deepy.notification", new Rectangle(11, 25, 90, 85) },
            { "deepy.poke-left", new Rectangle(10, 43, 91, 67) },
            { "deepy.poke-right", new Rectangle(15, 43, 82, 67) },
            { "deepy.sleeping", new Rectangle(13, 16, 86, 94) },
            { "deepy.thinking", new Rectangle(11, 24, 90, 86) },
            { "deepy.tickle", new Rectangle(15, 45, 81, 65) },
            { "deepy.waking", new Rectangle(14, 18, 84, 92) },
        };

        /// <summary>帧集；state 没有就退 idle，两个都没有返回 null</summary>
        public static Bitmap[] Frames(string skin, string state)
        {
            string key = skin + "." + state;
            Bitmap[] fs;
            if (cache.TryGetValue(key, out fs)) return fs;
            fs = Split(LoadRes("m." + skin + "." + state));
            // A missing or unreadable state returns idle's frames without caching them under this
            // key. If idle itself fails the result is null, and the recursion stops because the
            // second call already asks for "idle".
            if (fs == null || fs.Length == 0) return state != "idle" ? Frames(skin, "idle") : null;
            cache[key] = fs;
            return fs;
        }

        /// <summary>把横排精灵条按 Cell 切成帧；读完关流</summary>
        private static Bitmap[] Split(Stream st)
        {
            // Frame count is Width / Cell rounded down: a 560 px strip gives 5 frames, a 600 px
            // strip also gives 5 with the last 40 px ignored, and a strip narrower than 112 px
            // gives null.
            if (st == null) return null;
            Image img = null;
            try
            {
                img = Image.FromStream(st);
                int n = img.Width / Cell;
                if (n < 1) return null;
                Bitmap[] fs = new Bitmap[n];
                for (int i = 0; i < n; i++)
                {
                    Bitmap b = new Bitmap(Cell, Cell, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(b))
                    {
                        // SourceCopy writes the source alpha as it is instead of blending onto the
                        // empty bitmap, and nearest-neighbour sampling with half-pixel offset
                        // keeps the pixel-art edges sharp.
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.SmoothingMode = SmoothingMode.None;
                        g.DrawImage(img, new Rectangle(0, 0, Cell, Cell), i * Cell, 0, Cell, Cell, GraphicsUnit.Pixel);
                    }
                    fs[i] = b;
                }
                return fs;
            }
            catch { return null; }
            finally
            {
                // The source image and stream are released on every path. Each frame was drawn
                // into its own new Bitmap, so the returned frames do not depend on them.
                if (img != null) img.Dispose();
                try { st.Dispose(); } catch { }
            }
        }

        /// <summary>该形象在资源里有的全部状态名（不含 .ico），按序号排序</summary>
        public static string[] States(string skin)
        {
            string[] r;
            // A result is cached even when empty, so a skin without resources is scanned only
            // once.
            if (stateCache.TryGetValue(skin, out r)) return r;
            List<string> l = new List<string>();
            string prefix = "m." + skin + ".";
            try
            {
                foreach (string name in Asm.GetManifestResourceNames())
                {
                    if (!name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    // Strips the "m.<skin>." prefix, for example "m.deepy.poke-left" becomes
                    // "poke-left"; the skin's ".ico" entry is left out.
                    string st = name.Substring(prefix.Length);
                    if (st.Length != 0 && !name.EndsWith(".ico", StringComparison.Ordinal)) l.Add(st);
                }
            }
            catch { }
            // Ordinal sorting makes the order independent of the manifest and of culture, and that
            // order fixes the rotation sequence MascotBox builds from it.
            l.Sort(StringComparer.Ordinal);
            r = l.ToArray();
            stateCache[skin] = r;
            return r;
        }

        /// <summary>该形象所有内容框里最大的边长；没有框就用 Cell</summary>
        public static int MaxDim(string skin)
        {
            int m;
            // A failed TryGetValue leaves m at 0, so the scan starts from zero. With the table
            // above deepy gives 103 (happy is 103 wide) and clawd gives 108 (thinking is 108
            // tall).
            if (maxDim.TryGetValue(skin, out m)) return m;
            // The trailing dot keeps one skin's prefix from matching another skin whose name
            // merely starts with the same letters.
            string prefix = skin + ".";
            foreach (KeyValuePair<string, Rectangle> kv in Boxes)
            {
                if (!kv.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                int d = Math.Max(kv.Value.Width, kv.Value.Height);
                if (d > m) m = d;
            }
            // A skin with no boxes at all scales against the full Cell of 112.
            if (m < 1) m = Cell;
            maxDim[skin] = m;
            return m;
        }

        /// <summary>状态的内容框；没有就用 idle 的，再没有就整格</summary>
        public static Rectangle BoxOf(string skin, string state)
        {
            // For example, a clawd state missing from the table gets clawd.idle's box (20, 62, 72,
            // 48), and an unknown skin gets the whole 112×112 cell.
            Rectangle r;
            if (Boxes.TryGetValue(skin + "." + state, out r)) return r;
            if (Boxes.TryGetValue(skin + ".idle", out r)) return r;
            return new Rectangle(0, 0, Cell, Cell);
        }

        /// <summary>
        /// Copies the stream into memory in 16 KB chunks until Read returns 0, always disposes the
        /// stream, and returns null for a null stream or a read error.
        /// </summary>
        private static byte[] ReadAll(Stream st)
        {
            if (st == null) return null;
            try
            {
                MemoryStream ms = new MemoryStream();
                byte[] buf = new byte[16384];
                int n;
                while ((n = st.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                return ms.ToArray();
            }
            catch { return null; }
            finally { try { st.Dispose(); } catch { } }
        }

        /// <summary>从该形象的 .ico 里挑最接近 want 的 PNG 图像；挑不到返回 null</summary>
        public static Bitmap IcoBitmap(string skin, int want)
        {
            try
            {
                byte[] data = ReadAll(LoadRes("m." + skin + ".ico"));
                // 22 bytes is the 6-byte ICO header plus one 16-byte directory entry, the least a
                // usable file can hold.
                if (data == null || data.Length < 22) return null;
                // Reads the ICO directory: the image count sits at byte 4, and each 16-byte entry
                // holds a width byte (0 means 256), the data length at +8 and the data offset at
                // +12.
                int count = BitConverter.ToUInt16(data, 4);
                int bestOff = -1, bestLen = 0, bestScore = int.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    int e = 6 + i * 16;
                    if (e + 16 > data.Length) break;
                    int size = data[e] != 0 ? data[e] : 256;
                    int len = (int)BitConverter.ToUInt32(data, e + 8);
                    int off = (int)BitConverter.ToUInt32(data, e + 12);
                    // Only entries whose data starts with the PNG signature's first two bytes are
                    // candidates; BMP-encoded entries are skipped.
                    if (len > 0 && off > 0 && off + len <= data.Length && data[off] == 0x89 && data[off + 1] == 0x50)
                    {
                        // 宁可缩小大图，放大小图罚得重
                        int score = size >= want ? size - want : (want - size) * 6;
                        // Worked score for want 32: a 48 px entry scores 16 and a 16 px entry
                        // scores 96, so 48 wins. Against a 256 px entry (224), 16 px wins. On a
                        // tie the strict < keeps the earlier entry.
                        if (score < bestScore) { bestScore = score; bestOff = off; bestLen = len; }
                    }
                }
                if (bestOff < 0) return null;
                // new Bitmap(img) copies the pixels, so the result stays valid after the stream
                // and image are disposed.
                using (MemoryStream ms = new MemoryStream(data, bestOff, bestLen))
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch { return null; }
        }

        /// <summary>
        /// Only want.Width picks the size, and 0 or less means 32. The cached Icon is shared
        /// between callers.
        /// </summary>
        public static Icon IconOf(string skin, Size want)
        {
            int px = want.Width > 0 ? want.Width : 32;
            string key = skin + "." + px;
            Icon ic;
            if (iconCache.TryGetValue(key, out ic)) return ic;
            try
            {
                Bitmap bmp = IcoBitmap(skin, px);
                if (bmp == null) return null;
                using (bmp) ic = Icon.FromHandle(bmp.GetHicon());
                iconCache[key] = ic;
                return ic;
            }
            catch { return null; }
        }
    }
}
