/*
 * Runs a single-window desktop launcher that starts PRILAVEL with a fixed profile and a debugging
 * port, then reports through its log box when the app's interface has actually finished drawing.
 * Clicks on Start, Kill and the update buttons hand the slow work to background tasks. Those tasks
 * send every label or button change back to the UI thread with BeginInvoke. The volatile busy flag
 * is shared by launching, killing and downloading, so only one of those runs at a time. Every
 * layout number is a design coordinate at 96 DPI and passes through P or L before use, and the
 * mascot skin and position are saved to launcher.ini.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SydaTia {
    /// <summary>
    /// Builds all controls in the constructor with absolute, scaled positions instead of designer
    /// layout, and keeps the handles it needs later in readonly fields.
    /// </summary>
    internal sealed class LauncherForm : Form {
        // --- 按系统 DPI 等比放大的整套参数（不然高 DPI 下换行就挂了） ---
        private readonly float sc;
        // 小人默认摆位（design 坐标，乘 sc 后使用）
        private const int MascotDefX=682, MascotDefY=274;
        /// <summary>
        /// Scales a design value by sc and rounds it, but never lets a positive value drop to zero;
        /// at sc=1.0, P(0.3) rounds to 0 and is raised to 1 so hairlines stay visible, and at
        /// sc=1.5, P(860) gives 1290.
        /// </summary>
        private int P(double v){ int r=(int)Math.Round(v*sc); if(r<1 && v>0) r=1; return r; }
        // 文本类控件会自己带行距上边距，减去 P(2.7) 才和缩放前的位置一样
        private int L(double v){ return P(v)-P(2.7); }
        /// <summary>
        /// Only the value labels of the status row are kept; MakeCell adds the caption labels to
        /// Controls and does not return them.
        /// </summary>
        private readonly Label lblStateV, lblTimeV, lblProcV, lblWaiting;
        private readonly PictureBox icoBox;
        private readonly RichTextBox boxLog;
        private readonly Button btnStart, btnKill, btnSkin, btnCheck;
        private readonly Label lblUpd;
        /// <summary>
        /// Set and cleared by BeginCheckUpdate and its background task so that two update checks
        /// never overlap; volatile because the task thread clears it.
        /// </summary>
        private volatile bool checking = false;
        private readonly MascotBox mascot;
        /// <summary>
        /// Only ever holds "deepy" or "clawd"; the constructor, the skin button and mascot-raised
        /// changes all keep it in that pair.
        /// </summary>
        private string skinNow = "deepy";
        /// <summary>
        /// A WinForms timer, so its Tick runs on the UI thread and can touch controls directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer tick;
        /// <summary>
        /// Shared lock-out for launch, kill and download; it is set on the UI thread and cleared
        /// from background tasks, so it is volatile and each start path checks it before doing
        /// anything.
        /// </summary>
        private volatile bool busy=false;
        /// <summary>
        /// DateTime.MinValue means "not timing"; OnStart sets the real start time and Finish or
        /// OnKill put the sentinel back, which is what stops the timer tick from updating the
        /// elapsed label.
        /// </summary>
        private DateTime startedAt = DateTime.MinValue;
        private Process spawnedHost, guardProc;
        /// <summary>
        /// Turns true on the first log row and stays true; it exists only so the placeholder label
        /// is hidden once, not on every row.
        /// </summary>
        private bool anyLog=false;

        public LauncherForm(){
            // Cfg.Init must run first because the next line builds the ini path from Cfg.ExeDir.
            Cfg.Init();
            Ini.File = Path.Combine(Cfg.ExeDir, "launcher.ini");
            // Any stored value other than "clawd" (compared case-insensitively), including a
            // missing key, falls back to "deepy".
            skinNow = string.Equals(Ini.Get("mascot","deepy"), "clawd", StringComparison.OrdinalIgnoreCase) ? "clawd" : "deepy";
            // DpiX/96 gives the scale factor used by every P call; a 144 DPI screen yields 1.5.
            using (var gfx=this.CreateGraphics()) sc = gfx.DpiX/96f;
            // Guards against a zero or negative DPI reading, which would otherwise collapse every
            // size to 1 pixel through P.
            if (sc<=0) sc=1f;
            Text="DSH启动器 " + Updater.CurrentVersion;
            // With AutoScale off, WinForms does not rescale again on top of P, so the values are
            // not scaled twice.
            AutoScaleMode = AutoScaleMode.None;      // 由我们自己等比放大，不靠 WinForms 的 AutoScale
            // The client area is sized in scaled pixels; 860x480 design units become 1290x720 at
            // sc=1.5.
            ClientSize=new Size(P(860),P(480));
            FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false;
            StartPosition=FormStartPosition.CenterScreen; BackColor=Ui.Page;
            Font=new Font("Microsoft YaHei UI",10f);
            // Double buffering cuts flicker from the separator lines that the form's Paint handler
            // draws.
            DoubleBuffered=true;

            // 标题栏：左侧是贴纸小人（跟当前皮肤走）
            var ico=Mascot.IconOf(skinNow,new Size(32,32)); if (ico!=null) Icon=ico; else { try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{} }
            icoBox=new PictureBox();
            // The title icon picture box is placed in scaled coordinates like everything else; the
            // fractional 13.5 is rounded by P.
            icoBox.Location=new Point(P(17),P(13.5)); icoBox.Size=new Size(P(24),P(24));
            icoBox.SizeMode=PictureBoxSizeMode.Zoom; icoBox.BackColor=Color.Transparent;
            // A failed bitmap load is swallowed so a missing skin image leaves an empty picture
            // box instead of stopping the constructor.
            try { icoBox.Image=Mascot.IcoBitmap(skinNow,128); } catch {}
            Controls.Add(icoBox);

            // 标题栏文字
            var lblTitle=new Label(); lblTitle.AutoSize=true; lblTitle.Text="PRILAVEL 启动器"; lblTitle.ForeColor=Ui.Ink; lblTitle.BackColor=Color.Transparent;
            // L() removes the built-in top spacing of text controls, and the extra P(0.7) nudges
            // the title horizontally.
            lblTitle.Font=new Font("Microsoft YaHei UI",14f); lblTitle.Location=new Point(L(54)+P(0.7),P(19));
            Controls.Add(lblTitle);

            // 状态行
            lblStateV=MakeCell("状态","待机",20);
            // The left offsets 20, 178 and 330 place the three cells; the vertical separators
            // drawn at 158.7 and 312 fall between them.
            lblTimeV =MakeCell("用时","—",178);
            lblProcV =MakeCell("PRILAVEL 进程","0",330);

            // 日志框（左上 19,128）
            var pnlLog=new Panel();
            // The log panel spans from y=128 to 428 in design units, just above the button row at
            // 438.
            pnlLog.Location=new Point(P(19),P(128)); pnlLog.Size=new Size(P(821),P(300));
            pnlLog.BackColor=Ui.LogBg;
            // Draws a one-pixel border inside the panel; subtracting 1 keeps the right and bottom
            // edges within the drawable area.
            pnlLog.Paint+=delegate(object o,PaintEventArgs e){ using(var pen=new Pen(Ui.Hair)) e.Graphics.DrawRectangle(pen,0,0,pnlLog.Width-1,pnlLog.Height-1); };

            boxLog=new RichTextBox();
            boxLog.Dock=DockStyle.Fill; boxLog.BorderStyle=BorderStyle.None; boxLog.ReadOnly=true;
            boxLog.BackColor=Ui.LogBg; boxLog.ForeColor=Ui.Ink; boxLog.Font=new Font("Consolas",9f);
            // URL detection is off so paths and arguments in log rows stay plain coloured text.
            boxLog.WordWrap=true; boxLog.DetectUrls=false; boxLog.ScrollBars=RichTextBoxScrollBars.Vertical;
            // The large right padding keeps log text clear of the mascot, which is layered over
            // the panel's lower-right corner.
            pnlLog.Padding=new Padding(P(9),P(7),P(154),P(6));      // 小人区只占右下一块，不把整行日志顶下去
            pnlLog.Controls.Add(boxLog);

            // 占位：日志还是空的时候显示
            lblWaiting=new Label(); lblWaiting.AutoSize=true; lblWaiting.Text="等待运行";
            lblWaiting.ForeColor=Ui.Ghost; lblWaiting.BackColor=Ui.LogBg;
            lblWaiting.Font=new Font("Microsoft YaHei UI",22f); lblWaiting.Location=new Point(L(16),P(133));
            // BringToFront keeps the placeholder above the docked RichTextBox inside the same
            // panel until OnLog hides it.
            pnlLog.Controls.Add(lblWaiting); lblWaiting.BringToFront();
            Controls.Add(pnlLog);

            // 小人：叠在日志框上
            mascot=new MascotBox(sc, skinNow);
            // The mascot is a child of the form, not of the log panel, so its position is in form
            // client coordinates; MascotPos scales the saved design coordinates.
            mascot.Location = MascotPos();
            // Added after the log panel and brought to the front so it draws over the log box.
            Controls.Add(mascot); mascot.BringToFront();
            mascot.SkinChanged += OnSkinChanged;          // 单击小人切皮
            // Moved fires after a drag and leads to the new position being written to the ini
            // file.
            mascot.Moved += OnMascotMoved;

            // 底部按钮
            btnStart=new Button(); btnStart.Text="启动"; btnStart.Location=new Point(P(20),P(438)); btnStart.Size=new Size(P(81),P(24));
            btnStart.FlatStyle=FlatStyle.Flat; btnStart.FlatAppearance.BorderSize=0;
            btnStart.FlatAppearance.MouseOverBackColor=Color.FromArgb(31,99,214);
            btnStart.FlatAppearance.MouseDownBackColor=Color.FromArgb(26,85,187);
            btnStart.BackColor=Ui.Blue; btnStart.ForeColor=Color.White;
            btnStart.Font=new Font("Microsoft YaHei UI",10f); btnStart.Cursor=Cursors.Hand;
            // Start and Kill are disabled while busy; each of the three busy paths re-enables them
            // on its own exit path.
            btnStart.Click+=OnStart; Controls.Add(btnStart);

            btnKill=new Button(); btnKill.Text="结束进程"; btnKill.Location=new Point(P(762),P(438)); btnKill.Size=new Size(P(78),P(24));
            btnKill.FlatStyle=FlatStyle.Flat; btnKill.FlatAppearance.BorderSize=1;
            btnKill.FlatAppearance.BorderColor=Ui.RedBorder;
            btnKill.FlatAppearance.MouseOverBackColor=Color.FromArgb(253,243,242);
            btnKill.FlatAppearance.MouseDownBackColor=Color.FromArgb(250,230,228);
            btnKill.BackColor=Ui.Page; btnKill.ForeColor=Ui.Red;
            btnKill.Font=new Font("Microsoft YaHei UI",10f); btnKill.Cursor=Cursors.Hand;
            btnKill.Click+=OnKill; Controls.Add(btnKill);

            // 换形象：动皮肤+小人+图标（本次会话立即生效）
            btnSkin=Ghost("换形象",P(110),P(438),P(74),P(24));
            // Toggles between the two skins and persists right away; the mascot is told to change
            // only if it is not already on that skin.
            btnSkin.Click+=delegate{ skinNow=(skinNow=="clawd")?"deepy":"clawd"; ApplySkinEverywhere(skinNow,true); };
            Controls.Add(btnSkin);

            // 更新区
            btnCheck=Ghost("检查更新",P(190),P(438),P(86),P(24));
            // A manual check passes silent=false, so the result also appears in a message box.
            btnCheck.Click+=delegate{ BeginCheckUpdate(false); };
            Controls.Add(btnCheck);

            lblUpd=new Label(); lblUpd.AutoSize=true; lblUpd.Text=""; lblUpd.ForeColor=Ui.Sub;
            lblUpd.BackColor=Color.Transparent; lblUpd.Font=new Font("Microsoft YaHei UI",9f);
            // The update status label sits right of the Check button on the button row; it starts
            // empty and is filled by SetUpd.
            lblUpd.Location=new Point(L(284),P(441.5));
            Controls.Add(lblUpd);

            // 分隔线
            Paint+=delegate(object o,PaintEventArgs e){
                using(var pen=new Pen(Ui.Hair)){
                    // Two full-width lines frame the status row: one under the title bar at y=56
                    // and one above the log box at y=117.3.
                    e.Graphics.DrawLine(pen,0,P(56),ClientSize.Width,P(56));
                    e.Graphics.DrawLine(pen,0,P(117.3),ClientSize.Width,P(117.3));
                    // The short vertical lines split the three status cells; their x values 158.7
                    // and 312 lie between the cell offsets.
                    e.Graphics.DrawLine(pen,P(158.7),P(70.7),P(158.7),P(108));
                    e.Graphics.DrawLine(pen,P(312),P(70.7),P(312),P(108));
                }
            };

            // Log rows can arrive from any thread; OnLog moves them to the UI thread itself.
            Log.Line+=OnLog;
            tick=new System.Windows.Forms.Timer(); tick.Interval=1500;
            // Every 1.5 s the process count is refreshed, and the elapsed time is updated only
            // while a launch is being timed.
            tick.Tick+=delegate{ RefreshProcs(); if(busy && startedAt>DateTime.MinValue) UpdateElapsed(); };
            tick.Start();

            FormClosing+=delegate(object o, FormClosingEventArgs e){
                // The skin is saved even when closing is then cancelled, and also when nothing is
                // running.
                Ini.Set("mascot", skinNow);
                // Closing is blocked only while busy; the dialog tells the user that PRILAVEL
                // keeps starting in the background, and Cancel is set only if they do not answer
                // Yes.
                if(!busy) return;
                var r=MessageBox.Show(this,"启动流程还在进行中，确定关闭窗口吗？"+Environment.NewLine+Environment.NewLine+"关闭窗口不会结束 PRILAVEL，它会在后台继续启动。","DSH启动器",MessageBoxButtons.YesNo,MessageBoxIcon.Question);
                if(r!=DialogResult.Yes) e.Cancel=true;
            };

            Log.W("", Log.KindDim);
            Log.W("profile 目录：" + Cfg.ProfileDir, Log.KindDim);
            Log.W("日志文件：" + Cfg.LogFile, Log.KindDim);
            // SelfCheck only logs findings and never starts a process, so it is fine to run inside
            // the constructor.
            SelfCheck();
            // A non-zero value reports a problem from the previous update run: 1 means replacing
            // the files failed and 2 means verification failed.
            int uf=Updater.LastFail();
            if(uf==1) Log.W("上次替换文件失败", Log.KindBad);
            else if(uf==2) Log.W("上次更新校验失败", Log.KindBad);
            // The failure marker is cleared once it has been logged, so it appears on one start
            // only.
            if(uf!=0) Updater.CleanFail();
            Log.W("", Log.KindDim);

            // 窗口真正出来以后再检查更新，别让弹窗从无到有就把启动器盖住
            Shown+=delegate{ Task.Run(delegate{ RefreshProcs(); }); BeginCheckUpdate(true); };
        }

        // 幽灵按钮
        private Button Ghost(string text,int x,int y,int w,int h){
            // Shared styling for the secondary buttons; the caller passes already scaled
            // coordinates, unlike MakeCell, which scales its own.
            var b=new Button(); b.Text=text; b.Location=new Point(x,y); b.Size=new Size(w,h);
            b.FlatStyle=FlatStyle.Flat; b.FlatAppearance.BorderSize=1; b.FlatAppearance.BorderColor=Ui.BtnBorder;
            b.FlatAppearance.MouseOverBackColor=Color.FromArgb(245,248,252);
            b.FlatAppearance.MouseDownBackColor=Color.FromArgb(235,241,249);
            b.BackColor=Ui.Page; b.ForeColor=Ui.Grey;
            b.Font=new Font("Microsoft YaHei UI",10f); b.Cursor=Cursors.Hand;
            return b;
        }

        // 皮肤联动：换脸同时换小人与标题图标
        private void ApplySkinEverywhere(string skin,bool persist){
            // Can be called for the skin the form already shows; each step then does no harm.
            skinNow=skin;
            if(persist) Ini.Set("mascot", skin);
            // The check avoids telling the mascot to apply a skin it raised itself through
            // SkinChanged.
            if(mascot.Skin != skin) mascot.Apply(skin, false);
            try { var i=Mascot.IconOf(skin,new Size(32,32)); if(i!=null) Icon=i; } catch {}
            // The new bitmap is put in place before the old one is disposed, so the picture box
            // never holds a disposed image; a null result keeps the old image.
            try { var ib=Mascot.IcoBitmap(skin,128); if(ib==null) return; var old=icoBox.Image; icoBox.Image=ib; if(old!=null) old.Dispose(); } catch {}
        }

        // 小人自己发的皮肤切换
        private void OnSkinChanged(string skin){ ApplySkinEverywhere(skin,true); }

        // 小人摆位：取上次拖到的位置（design 坐标），越界就回默认位置
        private Point MascotPos(){
            // Starts from the default spot; each axis is replaced only if its ini value parses as
            // an int.
            int x=MascotDefX, y=MascotDefY, v;
            if(int.TryParse(Ini.Get("nx",""), out v)) x=v;
            if(int.TryParse(Ini.Get("ny",""), out v)) y=v;
            const int maxX=712, maxY=332;    // design 坐标系里小人能摆的范围
            // If either axis is out of range, both go back to the default; saved x=800 with y=100
            // gives (682,274), not (682,100).
            if(x<0 || y<0 || x>maxX || y>maxY){ x=MascotDefX; y=MascotDefY; }
            // At sc=1.25, P(682)=round(852.5)=852, because Math.Round rounds halves to even, and
            // P(274)=342.
            return new Point(P(x), P(y));
        }

        // 小人自己拖完会报新坐标，记下来下次还摆这里
        private void OnMascotMoved(){
            // Converts scaled pixels back to design units so the saved spot stays right after a
            // DPI change; Left=852 at sc=1.25 gives round(681.6)=682.
            Ini.Set("nx", ((int)Math.Round(mascot.Left/sc)).ToString());
            Ini.Set("ny", ((int)Math.Round(mascot.Top /sc)).ToString());
        }

        /// <summary>
        /// Adds a small grey caption at y=64 and a large value label at y=79.3, both at the same
        /// scaled left offset, and returns the value label for later updates.
        /// </summary>
        private Label MakeCell(string cap,string val,double left){
            var l1=new Label(); l1.AutoSize=true; l1.Text=cap; l1.ForeColor=Ui.Sub; l1.BackColor=Color.Transparent;
            l1.Font=new Font("Microsoft YaHei UI",10f); l1.Location=new Point(L(left),P(64));
            Controls.Add(l1);
            var v=new Label(); v.AutoSize=true; v.Text=val; v.ForeColor=Ui.Ink; v.BackColor=Color.Transparent;
            v.Font=new Font("Microsoft YaHei UI",20f); v.Location=new Point(L(left),P(79.3));
            Controls.Add(v);
            return v;
        }

        // ---------- 日志 ----------
        private void OnLog(string row,int kind){
            // Stops rows that arrive after the form is torn down from touching a disposed control.
            if(boxLog.IsDisposed) return;
            // Calls from other threads are re-posted to the UI thread; BeginInvoke errors, for
            // example while the handle is being destroyed, are dropped along with the row.
            if(InvokeRequired){ try{BeginInvoke(new Action<string,int>(OnLog),row,kind);}catch{} return; }
            if(!anyLog){ anyLog=true; lblWaiting.Visible=false; }
            Color c=Ui.Ink;
            // Good, bad and dim rows get green, red and grey; any other kind keeps the ink colour.
            if(kind==Log.KindGood) c=Ui.Green; else if(kind==Log.KindBad) c=Ui.Red; else if(kind==Log.KindDim) c=Ui.Sub;
            // Moving the caret to the end with zero length before setting SelectionColor makes
            // only the text appended next take that colour.
            boxLog.SelectionStart=boxLog.TextLength; boxLog.SelectionLength=0; boxLog.SelectionColor=c;
            boxLog.AppendText(row+Environment.NewLine);
            // Moves the caret to the new end and scrolls, so the newest row stays in view.
            boxLog.SelectionStart=boxLog.TextLength; boxLog.ScrollToCaret();
        }

        /// <summary>
        /// A null colour shows the label in ink; it is marshalled to the UI thread the same way as
        /// OnLog.
        /// </summary>
        private void SetState(string s,Color? col){
            if(InvokeRequired){ try{BeginInvoke(new Action<string,Color?>(SetState),s,col);}catch{} return; }
            lblStateV.Text=s; lblStateV.ForeColor=col.HasValue?col.Value:Ui.Ink;
        }
        /// <summary>
        /// The seconds are computed before marshalling, so the value is the time at the call; a
        /// start time equal to MinValue means no run is being timed and nothing is shown.
        /// </summary>
        private void UpdateElapsed(){
            if(startedAt==DateTime.MinValue) return;
            double sec=(DateTime.Now-startedAt).TotalSeconds;
            if(InvokeRequired){ try{BeginInvoke(new Action<double>(SetElapsed),sec);}catch{} return; }
            SetElapsed(sec);
        }
        /// <summary>
        /// Formats to one decimal place with an "s" suffix, for example 12.345 becomes "12.3s".
        /// </summary>
        private void SetElapsed(double sec){ lblTimeV.Text=sec.ToString("0.0")+"s"; }

        /// <summary>
        /// Does the process lookup on a thread-pool task so that a slow process listing never
        /// blocks the timer tick on the UI thread.
        /// </summary>
        private void RefreshProcs(){
            Task.Run(delegate{
                int n=0;
                // The exe path is resolved once and cached in Cfg.PrilavelExe; if it stays
                // unknown, or the lookup throws, the count shown is 0.
                try{ if(Cfg.PrilavelExe==null) Cfg.PrilavelExe=Procs.ResolvePrilavel(); if(Cfg.PrilavelExe!=null) n=Procs.CountPrilavel(); }catch{}
                if(lblProcV.IsDisposed) return;
                try{
                    // A count above zero turns the number green, and zero shows it grey.
                    var a=new Action<int>(delegate(int x){ lblProcV.Text=x.ToString(); lblProcV.ForeColor=(x>0)?Ui.Green:Ui.Sub; });
                    BeginInvoke(a,n);   // 切后台线程 → 必须 Begin 回 UI 线程 赋字符串
                }catch{}
            });
        }

        // ---------- 结束进程 ----------
        private void OnKill(object sender,EventArgs e){
            // The confirmation and all later work are skipped while a launch, kill or download is
            // already running.
            if(busy){ Log.W("", Log.KindBad); return; }
            // Button2 is the default, so pressing Enter answers No to this destructive prompt.
            var r=MessageBox.Show(this,"确定结束全部 PRILAVEL 进程？"+Environment.NewLine+Environment.NewLine+"宿主与所有 renderer / gpu / utility 进程都会被结束，未保存的会话内容会丢失。","结束进程",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2);
            if(r!=DialogResult.Yes) return;

            // Set on the UI thread before the task starts, so a second click can never slip in
            // between.
            busy=true; btnStart.Enabled=false; btnKill.Enabled=false;
            SetState("结束中", Ui.Red);
            Log.W("", Log.KindBad);
            Task.Run(delegate{
                try{
                    if(Cfg.PrilavelExe==null) Cfg.PrilavelExe=Procs.ResolvePrilavel();
                    int n=(Cfg.PrilavelExe!=null)?Procs.CountPrilavel():0;
                    Log.W("当前 PRILAVEL 进程数：" + n);
                    if(n==0) Log.W("", Log.KindDim);
                    Procs.KillPrilavel();
                    // Waits 600 ms before counting again to give the killed processes time to
                    // disappear.
                    Thread.Sleep(600);
                    int left=(Cfg.PrilavelExe!=null)?Procs.CountPrilavel():0;
                    // Zero remaining processes logs as good; anything left logs as bad but is not
                    // treated as an error.
                    Log.W("结束完成，剩余 PRILAVEL 进程：" + left, left==0?Log.KindGood:Log.KindBad);
                    Log.W("", Log.KindDim);
                    // The launcher's own pid is passed in so FindGuardPid does not return the
                    // launcher itself as the guard.
                    int gp=Procs.FindGuardPid(Process.GetCurrentProcess().Id);   // 别把自己当成看门狗
                    if(gp>0){
                        Log.W("结束看门狗 pid=" + gp);
                        Procs.KillGuard();
                        Log.W("", Log.KindGood);
                    } else Log.W("", Log.KindDim);
                    SetState("待机", null);
                    // Resets the launch timer so the timer tick stops overwriting the "—" that is
                    // about to be shown.
                    startedAt=DateTime.MinValue;
                    if(!lblTimeV.IsDisposed) try{ BeginInvoke(new Action(delegate{ lblTimeV.Text="—"; })); }catch{}
                }catch(Exception ex){
                    Log.W("结束进程出错：" + ex.Message, Log.KindBad);
                } finally {
                    // Runs on every path, including errors, so busy is always cleared and the
                    // buttons always come back through the UI thread.
                    busy=false;
                    if(!btnStart.IsDisposed) try{ BeginInvoke(new Action(delegate{ btnStart.Enabled=true; btnKill.Enabled=true; RefreshProcs(); })); }catch{}
                }
            });
        }

        // ---------- 检查更新 ----------
        private void SetUpd(string text,Color? col){
            // Returns after the form is disposed because the background update task can still call
            // this.
            if(IsDisposed) return;
            if(InvokeRequired){ try{BeginInvoke(new Action<string,Color?>(SetUpd),text,col);}catch{} return; }
            lblUpd.Text=text; lblUpd.ForeColor=col.HasValue?col.Value:Ui.Sub;
        }
        /// <summary>
        /// Posts an action to the UI thread; it does nothing once the form is disposed and drops
        /// the exception if posting fails.
        /// </summary>
        private void UiPost(Action a){ if(IsDisposed) return; try{BeginInvoke(a);}catch{} }

        /// <summary>
        /// Checks for updates on a background task; silent=true, used at startup, shows no message
        /// box for "up to date" or a failed check, but a newer version always leads to the install
        /// prompt.
        /// </summary>
        private void BeginCheckUpdate(bool silent){
            // A second request while a check is running is ignored; checking is only touched by
            // the UI thread here, and cleared by the task.
            if(checking) return;
            checking=true;
            if(!btnCheck.IsDisposed) btnCheck.Enabled=false;
            SetUpd("检查中…", Ui.Sub);
            if(!silent) Log.W("", Log.KindDim);
            Task.Run(delegate{
                string r=null; UpdateInfo info=null; string detail=""; string em=null;
                // The check result is read from Updater.Status and Updater.Detail after the call;
                // only "newer" and "same" count as success, and any other status is treated as a
                // failed check.
                try{ info=Updater.Check(); r=Updater.Status; detail=Updater.Detail ?? ""; }
                catch(Exception ex){ em=ex.Message; }
                finally{ checking=false;
                    if(!btnCheck.IsDisposed) try{ BeginInvoke(new Action(delegate{ btnCheck.Enabled=true; })); }catch{}
                }
                if(r=="newer" && info!=null){
                    SetUpd("发现 "+info.Version, Ui.Blue);
                    Log.W(detail, Log.KindGood);
                    foreach(var n in info.Notes) Log.W("  · " + n, Log.KindDim);
                    // The prompt is posted to the UI thread because a modal MessageBox must be
                    // owned by the form's thread.
                    UiPost(new Action(delegate{ AskUpdate(info); }));
                    return;
                }
                // An exception leaves r null; it is reported here with its message rather than as
                // a status-based failure.
                if(em!=null){
                    SetUpd("检查失败", Ui.Red);
                    Log.W("检查更新出错：" + em, Log.KindBad);
                    return;
                }
                bool same=(r=="same");
                // A status of "same" shows in grey as up to date; any other status shows "检查失败" in
                // red.
                SetUpd(same?"已是最新":"检查失败", same?Ui.Sub:Ui.Red);
                Log.W(detail, same?Log.KindDim:Log.KindBad);
                if(!silent) UiPost(new Action(delegate{
                    MessageBox.Show(this, detail, "检查更新", MessageBoxButtons.OK, same?MessageBoxIcon.Information:MessageBoxIcon.Warning);
                }));
            });
        }

        // 弹出版本说明，让用户决定要不要装
        private void AskUpdate(UpdateInfo info){
            // Posted from a background task, so the form may already have closed by the time this
            // runs.
            if(IsDisposed) return;
            var sb=new StringBuilder();
            sb.Append("发现新版本 ").Append(info.Version).Append("（当前 ").Append(Updater.CurrentVersion).Append("）").Append(Environment.NewLine);
            sb.Append("安装包 ").Append(Updater.SizeText(info.Size));
            // The publish date is added only when it is present.
            if(!string.IsNullOrEmpty(info.Published)) sb.Append("　发布 ").Append(info.Published);
            sb.Append(Environment.NewLine).Append(Environment.NewLine);
            // The list of changes is shown only when Notes has entries.
            if(info.Notes.Count>0){
                sb.Append("这次改了什么：").Append(Environment.NewLine);
                foreach(var n in info.Notes) sb.Append("· ").Append(n).Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
            }
            sb.Append("下载后会先验签与校验哈希，再覆盖当前程序并自动重启。");
            var r=MessageBox.Show(this, sb.ToString(), "DSH启动器 更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            // Declining only logs and keeps a blue "new version" hint; nothing is downloaded.
            if(r!=DialogResult.Yes){
                Log.W("已跳过 " + info.Version, Log.KindDim);
                SetUpd("有新版本 " + info.Version, Ui.Blue);
                return;
            }
            BeginDownload(info);
        }

        private void BeginDownload(UpdateInfo info){
            // Download uses the same busy lock as launch and kill, so an update cannot start while
            // PRILAVEL is being launched or killed.
            if(busy){ Log.W("", Log.KindBad); return; }
            busy=true;
            // The Check button is disabled as well, so no second check or download can start
            // during this one.
            if(!btnStart.IsDisposed){ btnStart.Enabled=false; btnKill.Enabled=false; btnCheck.Enabled=false; }
            SetUpd("下载中 0%", Ui.Blue);
            Log.W("开始下载 " + info.Version + "（" + Updater.SizeText(info.Size) + "）", Log.KindDim);
            Task.Run(delegate{
                string file=null; string err=null;
                try{
                    // Captured by the progress callback and updated across its calls, so only
                    // changes of the whole-percent value reach the label.
                    int lastPct=-1;
                    file=Updater.Download(info, delegate(long done,long total){
                        // Integer percent of bytes done, for example 512 of 2048 gives 25; an
                        // unknown total of zero stays at 0%.
                        int pct=total>0 ? (int)(done*100/total) : 0;
                        if(pct==lastPct) return;       // 同一个百分比别刷屏
                        lastPct=pct;
                        SetUpd("下载中 " + pct + "%", Ui.Blue);
                    }, null);
                }catch(Exception ex){ err=ex.Message; }
                // A null file means failure, whether Download threw, which sets err, or returned
                // null; every button is re-enabled on the UI thread.
                if(file==null){
                    SetUpd("下载失败", Ui.Red);
                    Log.W("下载失败：" + err, Log.KindBad);
                    busy=false;
                    UiPost(new Action(delegate{
                        btnStart.Enabled=true; btnKill.Enabled=true; btnCheck.Enabled=true;
                        MessageBox.Show(this, err, "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
                    return;
                }
                Log.W("", Log.KindGood);
                SetUpd("待重启安装", Ui.Blue);
                // The confirmation runs on the UI thread, so the buttons can be re-enabled
                // directly inside it.
                UiPost(new Action(delegate{
                    var r=MessageBox.Show(this, "已下载 " + info.Version + " 并校验通过。"+Environment.NewLine+Environment.NewLine+"现在关闭启动器、替换程序并重新打开？", "更新就绪", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                    // Cancelling keeps the downloaded package and clears busy without restarting.
                    if(r!=DialogResult.OK){
                        Log.W("已取消安装，安装包留在 " + file, Log.KindDim);
                        SetUpd("已下载，未安装", Ui.Sub);
                        busy=false;
                        btnStart.Enabled=true; btnKill.Enabled=true; btnCheck.Enabled=true;
                        return;
                    }
                    try{
                        Ini.Set("mascot", skinNow);                   // 换版本前先把当前小人皮记下来
                        Log.W("替换程序并重启：" + Cfg.ExeDir, Log.KindDim);
                        // If InstallAndRestart throws, the catch below restores the form;
                        // otherwise the timer is stopped and the process exits with code 0.
                        Updater.InstallAndRestart(file);
                        try{ tick.Stop(); } catch {}
                        Environment.Exit(0);
                    }catch(Exception ex){
                        Log.W("替换失败：" + ex.Message, Log.KindBad);
                        SetUpd("替换失败", Ui.Red);
                        busy=false;
                        btnStart.Enabled=true; btnKill.Enabled=true; btnCheck.Enabled=true;
                    }
                }));
            });
        }

        /// <summary>
        /// Marks busy, starts the timer and runs DoLaunch on a thread-pool task; DoLaunch always
        /// ends through Finish, which undoes this.
        /// </summary>
        private void OnStart(object sender,EventArgs e){
            // A click while busy only logs and starts nothing.
            if(busy){ Log.W("", Log.KindBad); return; }
            busy=true; btnStart.Enabled=false; btnKill.Enabled=false;
            // Set before the task starts, so the first timer tick already shows a running time.
            startedAt=DateTime.Now;
            SetState("启动中", Ui.Blue);
            Log.W("=== 点击启动 ===");
            Task.Run(delegate{ DoLaunch(); });
        }

        /// <summary>
        /// The single exit of DoLaunch: it clears busy, freezes the final elapsed time, colours the
        /// state label and re-enables the buttons through the UI thread.
        /// </summary>
        private void Finish(bool ok,string state){
            busy=false;
            if(startedAt>DateTime.MinValue){
                double sec=(DateTime.Now-startedAt).TotalSeconds;
                startedAt=DateTime.MinValue;   // 之后结束进程或下载更新时别再接着这次启动计时
                if(!lblTimeV.IsDisposed) try{ BeginInvoke(new Action(delegate{ lblTimeV.Text=sec.ToString("0.0")+"s"; })); }catch{}
            }
            // A success shows the state in green and a failure in red.
            SetState(state, ok?Ui.Green:Ui.Red);
            if(!btnStart.IsDisposed) try{ BeginInvoke(new Action(delegate{ btnStart.Enabled=true; btnKill.Enabled=true; RefreshProcs(); })); }catch{}
        }

        // ---------- 核心流程（PRILAVEL 事件管线：就绪判据 = 界面画完） ----------
        private void DoLaunch(){
            try{
                // Every launch resets the port to the same starting value; step ② may move it to a
                // free one.
                Cfg.CdpPort=9439;

                Log.W("", Log.KindDim);
                string prilavel=Procs.ResolvePrilavel();
                // If no executable is found, the paths that were tried are listed and the launch
                // ends.
                if(prilavel==null){
                    Log.W("", Log.KindBad);
                    Log.W("", Log.KindBad);
                    foreach(var p in Procs.TriedPaths) Log.W("  " + p, Log.KindBad);
                    Log.W("", Log.KindBad);
                    Finish(false,"未装 PRILAVEL");
                    return;
                }
                Cfg.PrilavelExe=prilavel;
                Log.W("已定位：" + prilavel, Log.KindGood);

                // ① 已在跑就抢窗口
                Log.W("", Log.KindDim);
                Process hpre=Procs.FindHost();
                int cnt=Procs.CountPrilavel();
                // If any PRILAVEL process is running, no new one is started; the window of the
                // existing host is brought forward, or the launch fails when no host process is
                // found.
                if(cnt>0){
                    Log.W("PRILAVEL 已在运行，进程数 " + cnt, Log.KindNormal);
                    if(hpre!=null){
                        IntPtr pw=hpre.MainWindowHandle;
                        // Maximizes unless already maximized, restores it if minimized, then asks
                        // for the foreground so the existing window becomes visible and active.
                        if(!Native.IsZoomed(pw)) Native.ShowWindowAsync(pw, 3);
                        if(Native.IsIconic(pw)) Native.ShowWindow(pw,9);
                        Native.SetForegroundWindow(pw);
                        Log.W("", Log.KindGood);
                        Finish(true,"已在运行");
                    } else {
                        Log.W("", Log.KindBad);
                        Finish(false,"无窗口");
                    }
                    return;
                }

                // ② profile + CDP 端口
                Log.W("", Log.KindDim);
                Log.W("", Log.KindDim);
                string profile=Cfg.ProfileDir;
                Log.W("profile（exe 同目录）：" + profile, Log.KindDim);
                int port=Cfg.CdpPort;
                // A taken port is replaced by the one Ports.Pick returns, searching from port+1 up
                // to Cfg.CdpPortMax; the final choice is saved to Cfg.CdpPort for the probe loop.
                if(!Ports.IsFree(port)){
                    int np=Ports.Pick(port+1, Cfg.CdpPortMax);
                    Log.W("端口 " + port + " 被占用，改用 " + np, Log.KindBad);
                    Log.W("", Log.KindDim);
                    port=np;
                } else Log.W("调试端口 " + port + " 空闲", Log.KindDim);
                Cfg.CdpPort=port;

                // ③ 清掉本次进程的旧 DevToolsActivePort，读新文件用
                try{ string dap=Path.Combine(profile,"DevToolsActivePort"); if(File.Exists(dap)) File.Delete(dap); }catch{}

                // ④ 拉起
                Log.W("", Log.KindDim);
                var psi=new ProcessStartInfo(prilavel);
                // The profile path is quoted so paths with spaces stay one argument; the port
                // given here is the one the probe loop connects to.
                psi.Arguments="--user-data-dir=\"" + profile + "\" --remote-debugging-port=" + Cfg.CdpPort + " --no-proxy-server";
                // UseShellExecute=false is needed so the EnvironmentVariables edits below apply to
                // the child process.
                psi.UseShellExecute=false;
                psi.WorkingDirectory=Cfg.ExeDir;
                // Removes inherited Electron variables so the child starts as a normal app; a
                // missing key is ignored.
                try{ psi.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE"); }catch{}
                try{ psi.EnvironmentVariables.Remove("ELECTRON_NO_ATTACH_CONSOLE"); }catch{}
                Log.W("参数：" + psi.Arguments, Log.KindDim);
                Process dproc;
                try{ dproc=Process.Start(psi); }catch(Exception ex){
                    Log.W("拉起失败：" + ex.Message, Log.KindBad);
                    Finish(false,"拉起失败"); return;
                }
                if(dproc==null){
                    Log.W("", Log.KindBad);
                    Finish(false,"拉起失败"); return;
                }
                // Kept in a field so the started host process stays reachable from the form after
                // DoLaunch returns.
                spawnedHost=dproc;
                Log.W("已拉起，pid=" + dproc.Id, Log.KindGood);
                Log.W("", Log.KindDim);

                // ⑤ 打鸡血（必须紧跟 Start，不能等后面那一串步骤做完）
                StartBoost(dproc.Id);
                Log.W("", Log.KindDim);

                // ⑥ 内存看门狗
                StartGuard();
                Log.W("", Log.KindDim);

                // ⑦ 等待主窗口出现（最多 150 s）。Electron 启动慢属于正常现象，
                //    超时只警告继续等界面，绝不杀进程 —— 杀了下一次一样更慢，还可能踩中半启动的 profile。
                Thread.Sleep(3000);
                try{
                    if(dproc.HasExited){
                        int code=-1; try{ code=dproc.ExitCode; }catch{}
                        Log.W("PRILAVEL 在 3 秒内退出了，退出码 " + code, Log.KindBad);
                        // Exit code 9 gets an extra log row of its own.
                        if(code==9){
                            Log.W("", Log.KindBad);
                        }
                        Finish(false,"秒退 "+code);
                        return;
                    }
                }catch{}
                // Polls every 150 ms until FindHost finds a window or HostWaitSec runs out; waited
                // counts only the sleeps, so a wait of 150 allows up to 1000 polls.
                int wait=Cfg.HostWaitSec;
                Log.W("第 7 步：等待 PRILAVEL 窗口出现（最多 " + wait + " 秒）", Log.KindDim);
                Process h=null;
                int waited=0;
                for(; waited<wait*1000; waited+=150){
                    h=Procs.FindHost();
                    if(h!=null) break;
                    Thread.Sleep(150);
                }
                // A timeout here only warns; the loop in step ⑧ still runs.
                if(h==null){
                    Log.W("等了 " + wait + " 秒仍没拿到窗口句柄，继续等界面（不杀进程）", Log.KindBad);
                } else {
                    Log.W("窗口已出现，耗时 " + (waited/1000.0).ToString("0.0") + "s", Log.KindGood);
                    IntPtr hw=h.MainWindowHandle;
                    bool wasZoomed=Native.IsZoomed(hw);
                    // Always sent; wasZoomed only decides which message is logged.
                    Native.ShowWindowAsync(hw, 3);
                    Log.W(wasZoomed ? "窗口已是最大化，跳过" : "PRILAVEL 主窗口已最大化", Log.KindGood);
                }

                // ⑧ 界面就绪判据：DOM 页面已加载 + 消息根与输入框已挂载 + 节点数连续两轮不再增长。
                //    系统级"程序已启动"东西很早就出来了，但界面要等后面的事件管线挂载才算真的可用。
                Log.W("第 8 步：等待界面画完（最多 " + Cfg.RenderWaitSec + " 秒）", Log.KindDim);
                Log.W("", Log.KindDim);
                // waited2 covers both the 3 s pauses and the stability probes; refusedCount counts
                // refused probes, and refusedNoted makes the port recheck happen once.
                int waited2=0, refusedCount=0;
                bool refusedNoted=false;
                CdpState lastReady=null;
                while(waited2 < Cfg.RenderWaitSec * 1000){
                    CdpState q=Cdp.Probe(Cfg.CdpPort);
                    // After three refused probes, the port from DevToolsActivePort is read once;
                    // if it differs, the loop switches to it, resets the count and probes again
                    // without pausing.
                    if(!q.Ok && q.Error=="debug port refused"){
                        refusedCount++;
                        if(!refusedNoted && refusedCount>=3){
                            refusedNoted=true;
                            int nowPort=Ports.ReadActivePort(profile);
                            if(nowPort>0 && nowPort!=Cfg.CdpPort){
                                Log.W("CDP 拒绝连接，DevToolsActivePort 显示实际端口 " + nowPort + "，切换过去", Log.KindBad);
                                Cfg.CdpPort=nowPort;
                                refusedCount=0;
                                continue;
                            } else {
                                Log.W("CDP 拒绝连接：PRILAVEL 进程在，但调试端口 " + Cfg.CdpPort + " 没在服务", Log.KindBad);
                                Log.W("", Log.KindBad);
                            }
                        }
                    }
                    // Painted means the loading thresholds are met; after that the nested loop
                    // looks for the node count to stop growing before accepting it.
                    if(q.Painted){
                        // 门槛满足后再看几轮：还在长就继续等，连续两轮不再增长才算画完
                        CdpState prev=q, cur=q;
                        bool stable=false;
                        int quiet=0;
                        // Up to 20 probes, Cfg.StableGapMs apart; quiet resets on growth or on a
                        // lost paint and counts non-growing probes. With nodes
                        // 1200→1350→1350→1340, quiet goes 0,1,2 and the interface counts as
                        // stable.
                        for(int k=0; k<20 && waited2 < Cfg.RenderWaitSec * 1000; k++){
                            Thread.Sleep(Cfg.StableGapMs);
                            waited2+=Cfg.StableGapMs;
                            cur=Cdp.Probe(Cfg.CdpPort);
                            if(!cur.Painted){ Log.W("界面回退（节点 " + prev.Nodes + " → " + cur.Nodes + "），重新等", Log.KindDim); quiet=0; prev=cur; continue; }
                            if(cur.Nodes <= prev.Nodes){
                                quiet++;
                                Log.W("第 " + quiet + "/2 轮不再增长：节点=" + prev.Nodes + " → " + cur.Nodes, Log.KindDim);
                                if(quiet>=2){ stable=true; break; }
                            } else {
                                quiet=0;
                                Log.W("界面还在变化：节点 " + prev.Nodes + " → " + cur.Nodes + "，继续等", Log.KindDim);
                            }
                            prev=cur;
                        }
                        // If no stable pair of probes was found, the outer loop probes again at
                        // once, without the 3 s pause.
                        if(!stable) continue;
                        lastReady=cur;
                        break;
                    }
                    // Logs the current probe; node, input and height values show as "-" when the
                    // probe failed, and the error text is appended only when it is non-empty.
                    Log.W("等待界面渲染："
                          + "节点="   + (q.Ok? q.Nodes.ToString():"-")
                          + " 输入框=" + (q.Ok? (q.Editable+q.TextAreas).ToString():"-")
                          + " 高度="   + (q.Ok? q.Height.ToString():"-")
                          + ((q.Ok || q.Error.Length==0)? "" : " [" + q.Error + "]"),
                          q.Ok? Log.KindDim : Log.KindBad);
                    Thread.Sleep(3000);
                    waited2+=3000;
                }

                if(lastReady==null){
                    // Each refusal was normally followed by a 3 s pause, so refusedCount*3 roughly
                    // matches the seconds spent refused; with RenderWaitSec=60, 20 refusals count
                    // as refused the whole time.
                    if(refusedCount*3>=Cfg.RenderWaitSec){
                        Log.W("CDP 全程拒绝连接（端口 " + Cfg.CdpPort + "），无法判定界面是否画完", Log.KindBad);
                        Log.W("", Log.KindBad);
                    }
                    else
                        Log.W("界面在 " + Cfg.RenderWaitSec + " 秒内没画完，只警告不杀进程", Log.KindBad);
                    // Only the state is set to failure here; the PRILAVEL processes are left
                    // running.
                    Finish(false,"渲染超时");
                    return;
                }
                Log.W("PRILAVEL 界面就绪：" + (waited2/1000.0).ToString("0.0") + "s，DOM 节点=" + lastReady.Nodes
                      + " 输入框已挂载 高度=" + lastReady.Height + "，标题「" + lastReady.Title + "」", Log.KindGood);

                // ⑨ 电源节流结果写进日志
                {
                    // Total time from the click; it is measured here because Finish resets
                    // startedAt.
                    double upSec = startedAt > DateTime.MinValue ? (DateTime.Now - startedAt).TotalSeconds : 0;
                    // A negative FirstAtSec means no boost write ever succeeded, which gets its
                    // own message.
                    if(PowerBoost.FirstAtSec>=0)
                        Log.W("电源节流：首批落针 " + PowerBoost.FirstAtSec.ToString("0.00") + "s，累计写入 " + PowerBoost.Applied + " 次，失败 " + PowerBoost.Failed + " 次（多为进程已退出，不影响启动）", Log.KindDim);
                    else
                        Log.W("电源节流：一次都没写进去（失败 " + PowerBoost.Failed + " 次），本轮按原速跑", Log.KindDim);
                    Log.W("=== 完成 · 全程 " + upSec.ToString("0.0") + "s ===", Log.KindGood);
                    Finish(true,"就绪");
                }
            }catch(Exception ex){
                // Any unexpected exception in the launch steps still ends in Finish, so busy is
                // cleared and the buttons come back.
                Log.W("启动过程出错：" + ex.GetType().Name + " " + ex.Message, Log.KindBad);
                Finish(false,"出错");
            }
        }

        // 启动器自己的自检 — 不拉起任何东西
        private void SelfCheck(){
            Log.W("", Log.KindDim);
            // Resolves the same executable that DoLaunch will look for, but only logs the result.
            string prilavel=Procs.ResolvePrilavel();
            if(prilavel!=null) Log.W("  DeepSeek Harness：" + prilavel, Log.KindGood);
            else {
                Log.W("", Log.KindBad);
                foreach(var p in Procs.TriedPaths) Log.W("    找过：" + p, Log.KindBad);
            }
            // 统计 profile 里到底有几个文件 —— 这决定登录态会不会带走
            int nfiles=0;
            // Counts files in the profile tree recursively; a missing folder or an exception while
            // counting leaves the count at 0.
            try { if(Directory.Exists(Cfg.ProfileDir)) nfiles=Directory.GetFiles(Cfg.ProfileDir,"*",SearchOption.AllDirectories).Length; } catch {}
            if(nfiles==0){
                Log.W("", Log.KindNormal);
            } else {
                bool missing=false;   // 没有 Local State 时，Chromium 会把 profile 当新装机处理
                // The check runs only when the profile already has files, and a missing Local
                // State file is logged as bad.
                try { missing=!File.Exists(Path.Combine(Cfg.ProfileDir,"Local State")); } catch {}
                string warn = missing ? "，但缺 Local State —— 像是从别的机器拷来的，PRILAVEL 可能重置登录态" : "";
                Log.W("  profile：" + nfiles + " 个文件，沿用现有登录态" + warn, missing?Log.KindBad:Log.KindNormal);
            }
            // node.exe is looked up here only to report it; StartGuard resolves it again before
            // starting the guard.
            string node=Procs.ResolveNode();
            if(node!=null) Log.W("  node.exe：" + node, Log.KindGood);
            else Log.W("", Log.KindNormal);
            if(!File.Exists(Cfg.GuardFile)) Log.W("", Log.KindNormal);
            Log.W("", Log.KindDim);
        }

        // ---------- 内存看门狗 ----------
        private void StartGuard(){
            try{
                // Tries to create the guard script if it is missing, then checks again and skips
                // the guard if it is still not there.
                if(!File.Exists(Cfg.GuardFile))
                    Cfg.EnsureGuardFile();
                if(!File.Exists(Cfg.GuardFile)){
                    Log.W("看门狗未找到：" + Cfg.GuardFile, Log.KindDim);
                    Log.W("mem-guard skipped: " + Cfg.GuardFile + " not found", Log.KindDim);
                    return;
                }
                string node=Procs.ResolveNode();
                // Without node.exe the guard cannot run, so the launch goes on without it.
                if(node==null){
                    Log.W("", Log.KindDim);
                    return;
                }
                Cfg.NodeExe=node;
                var psi=new ProcessStartInfo(node);
                // The script path is quoted; the interval 90, min-growth 30 and force-every 3 are
                // the same values repeated in the success log row.
                psi.Arguments="\"" + Cfg.GuardFile + "\" --supervise --interval 90 --min-growth 30 --force-every 3";
                // The guard runs with no console window and hidden, from the launcher's folder.
                psi.UseShellExecute=false; psi.CreateNoWindow=true;
                psi.WindowStyle=ProcessWindowStyle.Hidden;
                psi.WorkingDirectory=Cfg.ExeDir;
                Process p=Process.Start(psi);
                // Kept even if Start returned null; only a non-null process is logged with its
                // pid.
                guardProc=p;
                if(p != null) Log.W("看门狗已拉起 pid=" + p.Id + "（interval=90s minGrowth=30MB forceEvery=3min）", Log.KindGood);
                else Log.W("", Log.KindDim);
            }catch(Exception ex){
                Log.W("看门狗未启动：" + ex.Message, Log.KindDim);
            }
        }

        // 一个进程产生就打针；主进程走得早，兜底再扫一遍
        private void StartBoost(int rootPid){
            try {
                // Takes the processes under the root pid at this moment, tries PowerBoost.One on
                // each, and counts the successes for the log.
                var f=PowerBoost.Tree(rootPid);
                int n=0;
                foreach(int p in f) if(PowerBoost.One(p)) n++;
                // A negative FirstAtSec is shown as "-"; the row is green only if at least one
                // write succeeded.
                Log.W("打针：首批 " + f.Count + " 个进程，写入 " + n + " 个，落针 " + (PowerBoost.FirstAtSec>=0 ? PowerBoost.FirstAtSec.ToString("0.00")+"s" : "-"), n>0 ?Log.KindGood:Log.KindDim);
                // The predicate handed to Watch returns true once busy is cleared, which happens
                // when Finish runs; its messages go to the log as dim rows.
                PowerBoost.Watch(rootPid, delegate{ return !busy; }, delegate(string s){ Log.W(s, Log.KindDim); });
            } catch(Exception ex) {
                // Any boost error is only logged and does not stop the launch.
                Log.W("打针跳过：" + ex.Message, Log.KindDim);
            }
        }
    }
}
