/*
 * A transparent control that plays the mascot. A timer advances frames, and only when a full loop
 * ends does it decide what comes next: back to idle after a click or rotation state, otherwise a
 * fresh idle variant or the next rotation state once enough time has passed. Drawing, hit testing
 * and the window region all map between control and sprite through SpriteRect and ContentRect, so
 * those must stay in step. Clicks on transparent pixels pass through via WM_NCHITTEST, a left drag
 * moves the control inside its parent and raises Moved, and a plain click plays one random
 * non-idle state once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SydaTia
{
    internal sealed class MascotBox : Control
    {
        /// <summary>
        /// Scale from logical to device pixels; a non-positive value becomes 1.
        /// </summary>
        private readonly float scale;
        private readonly Random rnd = new Random();
        private readonly Timer anim;
        private string skin = "deepy";
        private string state = "idle";
        /// <summary>
        /// Arrays are shared with Mascot's cache, so this control never disposes them.
        /// </summary>
        private Bitmap[] frames;
        /// <summary>
        /// Current frame; every read takes it modulo the frame count.
        /// </summary>
        private int idx;
        /// <summary>
        /// Set by a click; the next loop end then returns to idle.
        /// </summary>
        private bool oneShot;

        // 间隔（毫秒）：空闲变体、轮播各隔一阵子换一次。
        private const int RotateGap = 2200;
        private const int VariantGap = 3200;
        /// <summary>
        /// If more than this many milliseconds pass since the last switch (timer stalled, machine
        /// slept), the timing restarts instead of switching at once.
        /// </summary>
        private const int ClockGuard = 8800;

        /// <summary>控件边长（逻辑像素）</summary>
        private const int BoxSize = 148;
        private const int DragSlack = 4;

        /// <summary>
        /// Rotation candidates from BuildRotate, played in order through rotIdx.
        /// </summary>
        private string[] rotate = new string[0];
        /// <summary>
        /// Timer interval, set by Apply: 80 ms for clawd, 50 ms for deepy.
        /// </summary>
        private int frameMs = 50;
        /// <summary>
        /// Environment.TickCount of the last idle-variant pick and of the last rotation or return
        /// to idle.
        /// </summary>
        private int lastVariant;
        private int lastRotate;
        private int rotIdx;
        /// <summary>点击可播的动作：全部状态去掉 idle 系列</summary>
        private string[] ClickPool()
        {
            // Unlike the rotation list this keeps "happy", so happy only appears after a click.
            // For clawd it keeps "idle-laptop", which is not in ClawdIdle.
            string[] all = Mascot.States(skin), idle = Mascot.IdleOf(skin);
            List<string> l = new List<string>();
            for (int i = 0; i < all.Length; i++) if (Array.IndexOf(idle, all[i]) < 0) l.Add(all[i]);
            return l.ToArray();
        }
        /// <summary>当前状态在原图里的内容框</summary>
        private Rectangle ContentRect() { return Mascot.BoxOf(skin, state); }

        /// <summary>原图精灵画到的控件区；绘制、命中、区域都认它。</summary>
        private Rectangle SpriteRect()
        {
            // Worked case at scale 1 with a 148 px control: pad 4 gives an inner 140, deepy's MaxDim
            // 103 gives s ≈ 1.359, and idle's 70×48 box becomes 95×65 at x = 26, y = 79, centred
            // horizontally and resting on the bottom pad. The scale is per skin, not per state, so
            // the mascot keeps its size across states.
            Rectangle r = ContentRect();
            int pad = Px(4), iw = Math.Max(1, Width - pad * 2), ih = Math.Max(1, Height - pad * 2);
            float s = (float)Math.Min(iw, ih) / Mascot.MaxDim(skin);  // 按内区短边与该形象最大框之比缩放
            int w = Math.Max(1, (int)Math.Round(r.Width * s)), h = Math.Max(1, (int)Math.Round(r.Height * s));
            int x = (Width - w) / 2, y = Height - pad - h;
            return new Rectangle(x, y, w, h);
        }


        /// <summary>按当前帧的不透明像素（alpha≥8）重建控件区域，透明处不占窗口。
        /// 同一帧、同一尺寸不重复扫。</summary>
        private void RebuildRegion()
        {
            Bitmap[] fs = frames;
            if (fs == null || fs.Length == 0) return;
            int fi = idx % fs.Length;
            // The key includes frame index and control size, so a new frame or a resize rescans
            // and repainting the same frame does not.
            string key = skin + "|" + state + "|" + fi + "|" + Width + "x" + Height;
            if (key == shapedKey) return;
            shapedKey = key;
            Bitmap bmp = fs[fi];
            if (bmp == null) return;
            Rectangle dr = SpriteRect(), cr = ContentRect();
            // 逐行扫出不透明区间，每段加一个 1 像素高的矩形。
            GraphicsPath gp = new GraphicsPath();
            BitmapData bd = null;
            try
            {
                bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                int stride = bd.Stride;
                // Copies the whole locked buffer; in 32bppArgb each pixel takes 4 bytes with alpha
                // at byte 3.
                byte[] px = new byte[stride * bmp.Height];
                Marshal.Copy(bd.Scan0, px, 0, px.Length);
                for (int y = 0; y < dr.Height; y++)
                {
                    // Each destination row maps back to a source row by integer scaling. For deepy
                    // idle drawn 65 rows tall, y = 64 reads row 62 + 64 * 48 / 65 = 109.
                    int src = cr.Y + (int)((long)y * cr.Height / dr.Height);
                    if (src < 0 || src >= bmp.Height) continue;
                    int row = src * stride, start = -1;
                    for (int x = 0; x < dr.Width; x++)
                    {
                        int sx = cr.X + (int)((long)x * cr.Width / dr.Width);
                        bool on = sx >= 0 && sx < bmp.Width && px[row + sx * 4 + 3] >= 8;
                        if (on) { if (start < 0) start = x; }
                        else if (start >= 0) { gp.AddRectangle(new Rectangle(dr.X + start, dr.Y + y, x - start, 1)); start = -1; }
                    }
                    // Closes a run that reaches the right edge of the sprite rectangle.
                    if (start >= 0) gp.AddRectangle(new Rectangle(dr.X + start, dr.Y + y, dr.Width - start, 1));
                }
            }
            catch { }
            finally { if (bd != null) { try { bmp.UnlockBits(bd); } catch { } } }
            // The new region replaces the old one only if it is built; on failure the old region
            // stays, and the old one is disposed only after it has been replaced.
            Region old = shaped;
            try { shaped = new Region(gp); Region = shaped; }
            catch { shaped = old; }
            finally { gp.Dispose(); }
            if (old != null && !ReferenceEquals(old, shaped)) { try { old.Dispose(); } catch { } }
        }
        private Region shaped;
        private string shapedKey;
        private bool dragging, moved, suppressClick;
        private Point grabAt, grabFrom;

        /// <summary>Apply 带 notify 时触发，参数是规整后的皮肤名</summary>
        public event Action<string> SkinChanged;
        /// <summary>吉祥物被用户拖动了位置</summary>
        public event Action Moved;

        /// <summary>
        /// Apply sets the skin, frames and timer interval and starts the timer, so the control
        /// animates as soon as it is built.
        /// </summary>
        public MascotBox(float dpiScale, string startSkin)
        {
            scale = dpiScale <= 0 ? 1f : dpiScale;
            // UserPaint with SupportsTransparentBackColor lets the transparent BackColor show the
            // parent behind, and double buffering avoids flicker at 50–80 ms frames.
            base.SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = Color.Transparent;

            // For example, 148 logical pixels become 185 at a scale of 1.25.
            int px = Px(BoxSize);
            this.Size = new Size(px, px);

            anim = new Timer();
            anim.Tick += OnTick;
            this.Apply(startSkin, false);
        }

        public string Skin { get { return skin; } }

        private int Px(double v)
        {
            // Rounds and never returns less than 1; for example, Px(4) at 1.5 is 6 and Px(0.1) is
            // 1.
            int r = (int)Math.Round(v * scale);
            return r < 1 ? 1 : r;
        }

        public void Apply(string s, bool notify)
        {
            // Any name other than "clawd" falls back to "deepy", and that normalized name is what
            // SkinChanged receives.
            skin = s == "clawd" ? "clawd" : "deepy";
            frameMs = skin == "clawd" ? 80 : 50;
            BuildRotate();
            oneShot = false;
            idx = 0;
            state = "idle";
            frames = Mascot.Frames(skin, "idle");
            lastVariant = Environment.TickCount;
            lastRotate = Environment.TickCount;
            anim.Interval = frameMs;
            shapedKey = null; // 同名 state 是另一套精灵，得重扫
            // Start only when stopped, so reapplying a skin does not restart a running timer.
            if (!anim.Enabled) anim.Start();
            Invalidate();
            if (notify && SkinChanged != null) SkinChanged(skin);
        }

        /// <summary>轮播候选：非 idle 系列且不是 happy 的状态；
        /// happy 只在点击时可能出现。</summary>
        private void BuildRotate()
        {
            // Because DeepyIdle holds only "idle", other deepy states with idle-like names join
            // the rotation when their resources exist.
            string[] all = Mascot.States(skin), idle = Mascot.IdleOf(skin);
            List<string> l = new List<string>();
            for (int i = 0; i < all.Length; i++)
                if (Array.IndexOf(idle, all[i]) < 0 && all[i] != "happy") l.Add(all[i]);
            rotate = l.ToArray();
            rotIdx = 0;
        }

        /// <summary>动作切换并回帧 0；frames 为空就保留原样</summary>
        private void SetState(string st, bool one)
        {
            // Mascot.Frames already falls back to idle, so an unknown name still switches and
            // plays idle's frames; this early return only happens when idle is missing as well.
            Bitmap[] fs = Mascot.Frames(skin, st);
            if (fs == null || fs.Length == 0) return;
            state = st;
            frames = fs;
            idx = 0;
            oneShot = one;
            shapedKey = null;
            Invalidate();
        }

        private bool IsIdle(string st) { return Array.IndexOf(Mascot.IdleOf(skin), st) >= 0; }

        private void PickIdle()
        {
            string[] cand = Mascot.IdleOf(skin);
            if (cand.Length == 0) return;
            string n = cand[rnd.Next(cand.Length)];
            // Avoids repeating the current variant: if clawd is on "idle-wave" and the draw gives
            // "idle-wave" again, the next entry "idle-look" is taken. Deepy has one candidate and
            // always stays on "idle".
            if (cand.Length > 1 && n == state) n = cand[(Array.IndexOf(cand, n) + 1) % cand.Length];
            SetState(n, false);
            lastVariant = Environment.TickCount;
        }

        /// <summary>回到 idle，并立刻选一个空闲变体。</summary>
        private void ToIdle()
        {
            // PickIdle replaces this state at once. Resetting lastRotate makes the next rotation
            // wait a full RotateGap after returning to idle.
            SetState(Mascot.IdleOf(skin)[0], false);
            lastRotate = Environment.TickCount;
            PickIdle();
        }

        /// <summary>按顺序播轮播里的下一个状态</summary>
        private void PlayRotate()
        {
            if (rotate.Length == 0) return;
            string n = rotate[rotIdx % rotate.Length];
            // Cycles in fixed order; with three candidates the sequence is 0, 1, 2, 0 and so on.
            rotIdx = (rotIdx + 1) % rotate.Length;
            SetState(n, false);
            lastRotate = Environment.TickCount;
        }

        private void OnTick(object sender, EventArgs e)
        {
            Bitmap[] fs = frames;
            if (fs == null || fs.Length == 0) return;
            idx++;
            bool roundDone = idx >= fs.Length;
            if (roundDone) idx = 0;
            Invalidate();
            if (!roundDone) return;

            int now = Environment.TickCount;
            // A finished click animation goes straight back to idle and ends the tick.
            if (oneShot) { oneShot = false; ToIdle(); return; }

            // 状态只在整回合之后、回 0 那一刻切换，不把一个循环切到半截。
            if (!IsIdle(state)) { ToIdle(); return; }

            // 距上次切换过久（如休眠醒来）就重新计时。
            if (now - lastVariant > ClockGuard) lastVariant = now;
            if (now - lastRotate > ClockGuard) lastRotate = now;
            // The variant test comes first, so when both gaps have passed at the same loop end the
            // idle variant wins and rotation waits. Both checks happen only at loop ends, so
            // actual gaps also depend on the idle loop length.
            if (now - lastVariant > VariantGap) { PickIdle(); return; }
            if (rotate.Length > 0 && now - lastRotate > RotateGap) PlayRotate();
        }

        protected override void OnPaintBackground(PaintEventArgs e) { base.OnPaintBackground(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Bitmap[] fs = frames;
            if (fs == null || fs.Length == 0) return;
            Bitmap bmp = fs[idx % fs.Length];
            if (bmp == null) return;

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.None;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;

            Rectangle dr = SpriteRect(), cr = ContentRect();
            // Copies only the state's content box from the frame, scaled with nearest-neighbour so
            // pixels stay square.
            g.DrawImage(bmp, dr, cr.X, cr.Y, cr.Width, cr.Height, GraphicsUnit.Pixel);
            // Cheap on most paints because RebuildRegion returns early when the frame and size key
            // is unchanged.
            RebuildRegion(); // 状态切换/缩放后边界变了，按当前帧收一次
        }

        /// <summary>当前帧在这个点有不透明像素（alpha≥8，边缘处理产生的半透明不算）。
        /// 透明处返回 false，null/越界也视作不命中。</summary>
        private bool HitSprite(Point p)
        {
            Rectangle dr = SpriteRect();
            if (!dr.Contains(p)) return false;
            Bitmap[] fs = frames;
            if (fs == null || fs.Length == 0) return false;
            Bitmap bmp = fs[idx % fs.Length];
            if (bmp == null) return false;
            Rectangle cr = ContentRect();
            // Maps the client point back to a sprite pixel with the same integer scaling
            // RebuildRegion uses, so hit testing and the region agree on which pixels are solid.
            int sx = cr.X + (p.X - dr.X) * cr.Width / Math.Max(1, dr.Width);
            int sy = cr.Y + (p.Y - dr.Y) * cr.Height / Math.Max(1, dr.Height);
            if (sx < 0 || sy < 0 || sx >= bmp.Width || sy >= bmp.Height) return false;
            bool on;
            try { on = bmp.GetPixel(sx, sy).A >= 8; }
            catch { on = false; }
            return on;
        }

        protected override void WndProc(ref Message m)
        {
            // 命中测试落在透明处时让点击穿透。
            if (m.Msg == 0x0084) // WM_NCHITTEST，lParam 低 16 位 X，高 16 位 Y（屏幕坐标，含符号）
            {
                long lp = m.LParam.ToInt64();
                // The coordinates are cast to short so negative screen positions on monitors left
                // of or above the primary survive.
                int sx = (short)(lp & 0xFFFF), sy = (short)((lp >> 16) & 0xFFFF);
                if (!this.HitSprite(this.PointToClient(new Point(sx, sy))))
                {
                    // HTTRANSPARENT passes the hit test to the window underneath in the same
                    // thread, so clicks on transparent pixels reach what lies behind.
                    m.Result = new IntPtr(-1);  // HTTRANSPARENT
                    return;    // 不上报任何交互
                }
            }
            base.WndProc(ref m);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only a left press on an opaque pixel starts a drag.
            if (e.Button != MouseButtons.Left || !this.HitSprite(e.Location)) return;
            dragging = true; moved = false;
            // Screen coordinates are recorded because the control moves during the drag and its
            // client coordinates would shift under the cursor.
            grabAt = Cursor.Position; grabFrom = this.Location;
            this.Cursor = Cursors.Hand;
            // Capture keeps mouse messages coming when the cursor leaves the control mid-drag.
            this.Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging)
            {
                this.Cursor = this.HitSprite(e.Location) ? Cursors.Hand : Cursors.Default;
                return;
            }
            this.Cursor = Cursors.SizeAll;
            Point p = Cursor.Position;
            int dx = p.X - grabAt.X, dy = p.Y - grabAt.Y;
            // Under 4 px of screen movement in both axes, the press still counts as a click; once
            // past the threshold the drag stays active even if the cursor returns.
            if (!moved && Math.Abs(dx) < DragSlack && Math.Abs(dy) < DragSlack) return;  // 点击阈值，别把单击当拖动
            moved = true;
            Point np = new Point(grabFrom.X + dx, grabFrom.Y + dy);
            // 夹在父级客户区内，四周留 2px
            Control par = this.Parent;
            if (par != null)
            {
                // For example, with a 400 px wide parent and a 148 px control at scale 1, X is held
                // between 2 and 250. If the parent is smaller than the control, maxX is 0 and the
                // control sits at 0.
                int maxX = Math.Max(0, par.ClientSize.Width - this.Width - Px(2)), maxY = Math.Max(0, par.ClientSize.Height - this.Height - Px(2));
                np.X = Math.Min(Math.Max(Px(2), np.X), maxX);
                np.Y = Math.Min(Math.Max(Px(2), np.Y), maxY);
            }
            if (np != this.Location) this.Location = np;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && dragging)
            {
                dragging = false;
                this.Capture = false;
                this.Cursor = Cursors.Hand;
                if (moved)
                {
                    // Set only when the control was actually moved, so a press and release without
                    // movement still plays an animation.
                    suppressClick = true;   // 拖动后会有合成 Click，吞掉
                    if (Moved != null) Moved();
                }
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            // Swallows exactly one click after a drag, then clears the flag.
            if (this.suppressClick) { this.suppressClick = false; return; }
            // 只有落在不透明像素上才播戏；透明边界上的点击不算数
            Poke();
        }

        private void Poke()
        {
            // 点击：从非 idle 动作里挑一个播一次；各物种动作不同，由精灵决定可选。
            string[] act = ClickPool();
            // With an empty pool the control keeps idling and no one-shot is set.
            if (act.Length == 0) return; // 没动作可播就继续空闲
            SetState(act[rnd.Next(act.Length)], true); // 动画播完回 idle，再随机切状态
        }

        protected override void Dispose(bool disposing)
        {
            // The frames are not disposed here because they belong to Mascot's shared cache.
            if (disposing) { if (anim != null) anim.Stop(); }
            if (shaped != null) { try { shaped.Dispose(); } catch { } shaped = null; }
            base.Dispose(disposing);
        }
    }
}
