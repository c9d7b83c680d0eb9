/*
 * Holds the launcher's paths and tunables, logs to a file and a UI event, and supplies the
 * process, port and page-probing helpers. Cfg.Init must run first, because Log.W and the other
 * helpers read the paths it builds from the executable's folder. Procs locates the client and
 * Node.js, and finds or stops client and guard processes by full path or command line. Ports picks
 * a loopback debug port. Cdp asks the debug endpoint for the client's page target and evaluates a
 * script there to fill a CdpState, whose Painted flag judges rendering. PowerBoost's background
 * thread keeps clearing power throttling across a process tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Management;

namespace SydaTia {
// PRILAVEL 路径
static class Cfg
{
    public const string Ver = "v4.1";
    public const int CdpPortMax = 9500;
    // 宿主等待与热窗口
    public const int HostWaitSec = 150;
    public const int StableGapMs = 400;

    // 自愈时限
    public const int RenderWaitSec = 90;

    /// <summary>
    /// These are filled only by Init; until it runs, LogFile is null, so the file write in Log.W
    /// fails and is silently swallowed.
    /// </summary>
    public static string ExeDir, ProfileDir, LogFile, GuardFile;
    public static string NodeExe;
    public static string PrilavelExe;

    /// <summary>
    /// Order matters here: ExeDir must be set before the paths built from it, and LogFile must be
    /// set before EnsureProfileDir, which logs on failure. Both Ensure results are ignored, so a
    /// missing guard script or profile folder does not stop startup.
    /// </summary>
    public static void Init()
    {
        ExeDir = Path.GetDirectoryName(Application.ExecutablePath);
        // Fancy 放在启动器旁，便携
        ProfileDir = Path.Combine(ExeDir, "Fancy");
        LogFile = Path.Combine(ExeDir, "PRILAVEL-Launch.log");
        GuardFile = Path.Combine(ExeDir, "mem-guard.mjs");
        EnsureGuardFile();
        EnsureProfileDir();
    }

    // 发布时漏带 Fancy 目录也能自动建出来。
    public static bool EnsureProfileDir()
    {
        // Returns true if the folder already exists or was just created; on any failure it logs
        // the reason in the Bad style and returns false instead of throwing.
        try
        {
            if (Directory.Exists(ProfileDir)) return true;
            Directory.CreateDirectory(ProfileDir);
            return true;
        }
        catch (Exception ex)
        {
            Log.W("无法创建 profile 目录 " + ProfileDir + "：" + ex.Message, Log.KindBad);
            return false;
        }
    }

    public static bool EnsureGuardFile()
    {
        try
        {
            // An existing non-empty file is left untouched, so the copy beside the launcher wins
            // over the embedded one; a zero-length file is rewritten.
            if (File.Exists(GuardFile) && new FileInfo(GuardFile).Length > 0) return true;
            // The resource name must match exactly, or the stream is null and false is returned
            // without creating a file.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("mem-guard.mjs"))
            {
                if (s == null) return false;   // 没嵌入资源
                // FileMode.Create truncates any existing file, which is what replaces an empty
                // one; the copy runs in 16 KB chunks.
                using (FileStream f = new FileStream(GuardFile, FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[16384]; int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) f.Write(buf, 0, n);
                }
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Not const, so it can be reassigned at run time; 9439 is only the initial value.
    /// </summary>
    public static int CdpPort = 9439;
}

// 日志
static class Log
{
    /// <summary>
    /// Serialises file appends from different threads; the UI event is raised after the lock is
    /// released, so a slow handler does not hold up other writers.
    /// </summary>
    static readonly object gate = new object();
    /// <summary>
    /// Raised on whatever thread called W, so handlers that touch controls must marshal to the UI
    /// thread themselves.
    /// </summary>
    public static event Action<string, int> Line;   // (带时间戳整行, 级别) 推给 UI
    public const int KindNormal = 0, KindGood = 1, KindBad = 2, KindDim = 3;
    public static void W(string msg) { W(msg, KindNormal); }
    public static void W(string msg, int kind)
    {
        // Each entry is "[HH:mm:ss] message" in local time, appended as UTF-8 without a byte-order
        // mark; file and handler errors are swallowed, so W never throws to its caller.
        string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg;
        lock (gate)
        {
            try { File.AppendAllText(Cfg.LogFile, line + Environment.NewLine, new UTF8Encoding(false)); }
            catch { }
        }
        // Copying the delegate first means an unsubscribe between the null check and the call
        // cannot lead to a null invocation.
        Action<string, int> h = Line;
        if (h != null) { try { h(line, kind); } catch { } }
    }
}

// 关闭进程的电源节流（EcoQoS），避免窗口退到后台后被降频
static class PowerBoost
{
    const uint PROCESS_SET_INFORMATION = 0x0200;
    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    const int ProcessPowerThrottling = 4;   // ProcessInformationClass

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_POWER_THROTTLING_STATE { public uint Version; public uint ControlMask; public uint StateMask; }
    const int THROTTLING_STATE_SIZE = 12;   // sizeof(PROCESS_POWER_THROTTLING_STATE) 永远 12 字节

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetProcessInformation(IntPtr h, int cls, ref PROCESS_POWER_THROTTLING_STATE info, int len);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PROCESSENTRY32W{public uint dwSize,cntUsage,th32ProcessID;public IntPtr th32DefaultHeapID;public uint th32ModuleID,cntThreads,th32ParentProcessID;public int pcPriClassBase;public uint dwFlags;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)] public string szExeFile;}
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32W entry);

    /// <summary>
    /// Shared by Self and every Watch thread; Applied counts each successful write, including the
    /// repeat writes to the same pid in every round.
    /// </summary>
    public static int Applied, Failed;
    public static bool FirstDone;
    /// <summary>
    /// FirstAtSec is measured on this stopwatch, which starts when the class's static fields are
    /// initialised, not when a given Watch begins.
    /// </summary>
    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    public static double FirstAtSec = -1;
    static readonly object Gate = new object();   // Self 与各 Watch 线程同时计数
    /// <summary>
    /// Returns false and counts a failure when the process cannot be opened or the set call fails;
    /// the handle is closed in every case.
    /// </summary>
    public static bool One(int pid)
    {
        IntPtr h = OpenProcess(PROCESS_SET_INFORMATION | PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) { lock (Gate) Failed++; return false; }
        try
        {
            // ControlMask selects the throttling policy being set, and a zero StateMask turns it
            // off, so the process is explicitly exempted rather than left to the system default.
            PROCESS_POWER_THROTTLING_STATE s = new PROCESS_POWER_THROTTLING_STATE(); s.Version = 1; s.ControlMask = 1; s.StateMask = 0;  // 禁 EcoQoS
            bool ok = SetProcessInformation(h, ProcessPowerThrottling, ref s, THROTTLING_STATE_SIZE);
            // Only the very first success records FirstAtSec; later successes leave it unchanged.
            lock (Gate)
            {
                if (ok) { Applied++; if (!FirstDone) { FirstDone = true; FirstAtSec = Clock.Elapsed.TotalSeconds; } }
                else Failed++;
            }
            return ok;
        }
        finally { CloseHandle(h); }
    }
    public static void Self()   // 启动器自身先写入一次
    {
        // Errors are swallowed, so a failure shows only in the Failed counter.
        try { One(System.Diagnostics.Process.GetCurrentProcess().Id); } catch { }
    }
    /// <summary>以 rootPid 为根，解得当前全部子进程（Chromium 会自己拉 renderer/gpu/network，级联 spawn）。</summary>
    public static List<int> Tree(int rootPid)
    {
        // Builds a parent-to-children map from one process snapshot, then walks down from rootPid
        // with an explicit stack.
        Dictionary<int, List<int>> children = new Dictionary<int, List<int>>();
        List<int> all = new List<int>();
        IntPtr snap = CreateToolhelp32Snapshot(2, 0);   // TH32CS_SNAPPROCESS
        // If the snapshot cannot be taken, only the root is returned, so callers still act on it.
        if (snap == IntPtr.Zero || snap == new IntPtr(-1)) { all.Add(rootPid); return all; }
        try
        {
            PROCESSENTRY32W e = new PROCESSENTRY32W(); e.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W));
            if (Process32FirstW(snap, ref e))
            {
                do
                {
                    int pid = (int)e.th32ProcessID, ppid = (int)e.th32ParentProcessID;
                    List<int> ch; if (!children.TryGetValue(ppid, out ch)) { ch = new List<int>(); children[ppid] = ch; }
                    ch.Add(pid);
                } while (Process32NextW(snap, ref e));
            }
        }
        finally { CloseHandle(snap); }
        // Example: root 100 with children [200, 300], and 200 with child 400; it pushes 200 and
        // 300, pops 300, then 200 (pushing 400), then 400, giving [100, 300, 200, 400]. The root
        // is always included even if it is absent from the snapshot.
        Stack<int> st = new Stack<int>(); st.Push(rootPid);
        while (st.Count > 0)
        {
            int p = st.Pop();
            // Skipping pids already visited stops the walk from looping if a reused pid makes a
            // process appear under its own descendant.
            if (all.Contains(p)) continue;
            all.Add(p);
            List<int> ks; if (children.TryGetValue(p, out ks)) foreach (int k in ks) st.Push(k);
        }
        if (all.Count == 0) all.Add(rootPid);
        return all;
    }
    /// <summary>
    /// 给进程树"打针"：每约 300ms 重扫 rootPid 的进程树并关闭电源节流（EcoQoS），
    /// 期间新出现的进程也覆盖在内（重扫），直到 stop() 返回 true 为止。
    /// </summary>
    public static System.Threading.Thread Watch(int rootPid, Func<bool> stop, Action<string> log)
    {
        // Each round re-applies One to every pid in the current tree, not just new ones; seen only
        // decides which pids count as fresh for the log.
        System.Threading.Thread t = new System.Threading.Thread(() =>
        {
            var seen = new HashSet<int>();   // 首次注入的 pid，用于记录
            int round = 0;
            while (true)
            {
                // An exception from stop is ignored and the loop carries on; only a true result
                // ends it.
                if (stop != null) { try { if (stop()) break; } catch { } }
                // If the tree walk throws, this round covers only the root.
                List<int> tree; try { tree = Tree(rootPid); } catch { tree = new List<int> { rootPid }; }
                int fresh = 0;
                foreach (int pid in tree)
                {
                    if (One(pid)) { if (seen.Add(pid)) fresh++; }
                }
                round++;
                // Logging stops after round 8 even if new processes keep appearing, and rounds
                // that found nothing new log nothing.
                if (fresh > 0 && log != null && round <= 8)
                    log("打针：第 " + round + " 轮新增 " + fresh + " 个进程（树共 " + tree.Count + "），累计写入 " + Applied + " 次，首批 " + (FirstAtSec >= 0 ? FirstAtSec.ToString("0.00") + "s" : "-"));
                // An interrupt during the 300 ms sleep also ends the thread.
                try { System.Threading.Thread.Sleep(300); } catch { break; }
            }
        });
        // As a background thread it never keeps the launcher alive at exit; the caller gets the
        // started thread back.
        t.IsBackground = true; t.Priority = System.Threading.ThreadPriority.AboveNormal; t.Start();
        return t;
    }
}

// CDP 端口分配
static class Ports
{
    /// <summary>
    /// A port counts as free if a loopback listener can bind it; the listener is stopped at once,
    /// so the answer holds only at the moment of the check.
    /// </summary>
    public static bool IsFree(int port)
    {
        TcpListener l = null;
        try
        {
            l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            return true;
        }
        catch { return false; }
        finally { try { if (l != null) l.Stop(); } catch { } }
    }

    /// <summary>在 [start,max] 内找第一个空闲端口，找不到再退回原值。</summary>
    public static int Pick(int start, int max)
    {
        // Example: start 9439 and max 9500 tries up to 62 ports in order; if all of them are
        // taken, 9439 comes back anyway, busy or not.
        for (int p = start; p <= max; p++) if (IsFree(p)) return p;
        return start;
    }

    /// <summary>
    /// Takes the port from the first line of DevToolsActivePort in the profile folder; a missing
    /// file, a read error, or a first line that is unparsable or not positive gives 0.
    /// </summary>
    public static int ReadActivePort(string profileDir)
    {
        try
        {
            string fp = Path.Combine(profileDir, "DevToolsActivePort");
            if (!File.Exists(fp)) return 0;
            string[] l = File.ReadAllLines(fp);
            int p;
            if (l.Length > 0 && int.TryParse(l[0].Trim(), out p) && p > 0) return p;
        }
        catch { }
        return 0;
    }
}

// CDP 探测与自愈
sealed class CdpState
{
    // 坍缩绘制判据：节点数不足（<200）属非完整页面。
    public const int MinNodes = 200;
    public bool Ok;                 // CDP 通道可达且拿到数据
    public int Nodes;               // document 节点总数
    public int Editable;            // [contenteditable] 数（消息输入框 = 真交互元素）
    public int TextAreas;           // <textarea> 数（新建话题对话框 = 真交互元素）
    public int Height;              // document.body 高度(px) —— 区分"节点未落盘的真页面"与"坏掉的空壳框架"
    // 成熟界面判据：节点足够多、有交互元素、body 有高度。缺一都算未成熟。
    public bool Painted
    {
        get
        {
            // Height is compared with the same 200, here as pixels. Example: 350 nodes, one
            // editable element and height 180 give false; the same with height 600 gives true.
            return Ok && (Editable >= 1 || TextAreas >= 1) && Nodes >= MinNodes && Height >= MinNodes;
        }
    }
    /// <summary>
    /// Error holds the reason Ok stayed false; both fields start empty, never null.
    /// </summary>
    public string Title = "", Error = "";
}

static class Cdp
{
    /// <summary>从 start 起还原 JSON 字符串转义，读到结束引号为止；endPos 返回结束位置。返回明文。</summary>
    static string Unescape(string s, int start, out int endPos)
    {
        endPos = start;
        StringBuilder sb = new StringBuilder();
        int i = start;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '"') { endPos = i; break; }
            if (c != '\\') { sb.Append(c); i++; continue; }
            i++; if (i >= s.Length) break;
            char e = s[i++];
            if (e == '"') sb.Append('"');
            else if (e == '\\') sb.Append('\\');
            else if (e == '/') sb.Append('/');
            else if (e == 'b') sb.Append('\b');
            else if (e == 'f') sb.Append('\f');
            else if (e == 'n') sb.Append('\n');
            else if (e == 'r') sb.Append('\r');
            else if (e == 't') sb.Append('\t');
            else if (e == 'u')
            {
                if (i + 4 <= s.Length)
                {
                    int code;
                    if (int.TryParse(s.Substring(i, 4), System.Globalization.NumberStyles.HexNumber,
                                     System.Globalization.CultureInfo.InvariantCulture, out code))
                        sb.Append((char)code);
                    i += 4;
                }
            }
            else sb.Append(e);
        }
        // With no closing quote, endPos ends where scanning stopped; for an empty string it stays
        // at start, which equals i anyway.
        if (endPos == start) endPos = i;
        return sb.ToString();
    }

    /// <summary>
    /// Returns the body, or "ERR:" plus the exception message on any failure, including timeouts
    /// and error status codes that GetResponse throws on, so callers test the prefix instead of
    /// catching.
    /// </summary>
    static string Http(int port, string path, int timeoutMs)
    {
        try
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            r.Timeout = timeoutMs; r.ReadWriteTimeout = timeoutMs;
            r.Proxy = null;       // 绕过系统代理：探测的是本机端口
            // Each probe opens a fresh connection instead of reusing a pooled one.
            r.KeepAlive = false;
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
        catch (Exception ex) { return "ERR:" + ex.Message; }
    }

    /// <summary>从 JSON 文本里取某 key 后的第一个字符串值（极简、够用）。</summary>
    static string After(string json, string key, int from)
    {
        // The key is matched together with its quotes, so "url" cannot match inside a longer key
        // such as "webSocketDebuggerUrl".
        int k = json.IndexOf("\"" + key + "\"", from, StringComparison.Ordinal);
        if (k < 0) return null;
        int colon = json.IndexOf(':', k);
        if (colon < 0) return null;
        // 跳到下一个字符串值起点
        int q1 = json.IndexOf('"', colon + 1);
        if (q1 < 0) return null;
        int p = q1 + 1;
        StringBuilder sb = new StringBuilder();
        while (p < json.Length)
        {
            char c = json[p];
            if (c == '\\')
            {   // 转义：原样收下下一个字符
                if (p + 1 < json.Length) sb.Append(json[p + 1]);
                p += 2; continue;
            }
            if (c == '"') break;
            sb.Append(c); p++;
        }
        // Running off the end without a closing quote yields null, not a partial value.
        if (p >= json.Length) return null;
        return sb.ToString();
    }

    /// <summary>从 from 起，越过下一个 "webSocketDebuggerUrl" 的完整字符串值，返回它结束后的偏移
    /// （越界返回 -1）。用来在 /json/list 上**逐目标**读 url/ws 配对。</summary>
    static int SkipTo(string json, int from)
    {
        int k = json.IndexOf("\"webSocketDebuggerUrl\"", from, StringComparison.Ordinal);
        if (k < 0) return -1;
        int colon = json.IndexOf(':', k); if (colon < 0) return -1;
        int q1 = json.IndexOf('"', colon + 1); if (q1 < 0) return -1;
        int q2 = json.IndexOf('"', q1 + 1);
        return q2 >= 0 ? q2 + 1 : -1;
    }

    /// <summary>找第一个 prilavel-app 目标的 webSocketDebuggerUrl。</summary>
    public static string FirstPrilavelWs(int port, out bool cdpAlive)
    {
        // cdpAlive turns true as soon as /json/list answers, even if no client target is found;
        // this lets Probe tell a refused port from a missing target.
        cdpAlive = false;
        string j = Http(port, "/json/list", 2500);
        if (j.StartsWith("ERR:", StringComparison.Ordinal)) return "";
        cdpAlive = true;
        // 逐目标配对（json 结构：[{url,...,webSocketDebuggerUrl,...}, ...]）
        int from = 0;
        while (true)
        {
            // url and the socket address are both read from the same offset, which relies on url
            // coming before webSocketDebuggerUrl within each target; the loop ends when no further
            // url key exists.
            string u = After(j, "url", from);
            if (u == null) break;
            string ws = After(j, "webSocketDebuggerUrl", from);
            // Only targets whose url begins with prilavel-app: qualify; any other target is passed over
            // by moving past its webSocketDebuggerUrl.
            if (ws != null && u.StartsWith("prilavel-app:", StringComparison.Ordinal)) return ws;
            int skip = SkipTo(j, from);
            if (skip < 0) break; from = skip;
        }
        return "";
    }

    /// <summary>把字符串转成合法 JS 字符串字面量（自包含，省一层 JSON 转义嵌套）。</summary>
    static string JsLiteral(string s)
    {
        // Only quote, backslash, newline, carriage return and tab are escaped; the result goes
        // straight into the JSON request, which works because these escapes mean the same in JSON
        // and JavaScript.
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"') b.Append("\\\"");
            else if (c == '\\') b.Append("\\\\");
            else if (c == '\n') b.Append("\\n");
            else if (c == '\r') b.Append("\\r");
            else if (c == '\t') b.Append("\\t");
            else b.Append(c);
        }
        b.Append('"');
        return b.ToString();
    }

    /// <summary>经 WebSocket 直连 PRILAVEL 页，求值一段 JS 拿回 DOM 节点数等汇总数据。</summary>
    public static CdpState Probe(int port)
    {
        // Finds the page target over HTTP, opens its WebSocket, sends one Runtime.evaluate, reads
        // the whole reply and parses the returned string into st. Every failure sets Error and
        // returns with Ok false instead of throwing.
        CdpState st = new CdpState();
        bool alive;
        string ws = FirstPrilavelWs(port, out alive);
        if (ws.Length == 0) { st.Error = alive ? "no prilavel-app target" : "debug port refused"; return st; }
        // 一次求值同时汇总 DOM 节点数 / 可编辑数 / textarea 数 / body 高度 / 文档标题
        // 用 String.fromCharCode(1) 作分隔符，避免嵌套 \x01 在 JSON 转义里会被 .NET 吃掉
        string expr =
            "(function(){" +
            "var c=document.querySelectorAll('[contenteditable]').length;" +
            "var t=document.querySelectorAll('textarea').length;" +
            "var h=document.body?Math.round(document.body.getBoundingClientRect().height):0;" +
            "return [document.querySelectorAll('*').length,c,t,h,document.title].join(String.fromCharCode(1));" +
            "})()";
        // This is the only request on the socket, so the first message received is taken as its
        // reply; returnByValue makes the joined string come back inline as the result value.
        string msg = "{\"id\":1,\"method\":\"Runtime.evaluate\",\"params\":{\"expression\":" + JsLiteral(expr) + ",\"returnByValue\":true}}";
        try
        {
            using (System.Net.WebSockets.ClientWebSocket cws = new System.Net.WebSockets.ClientWebSocket())
            {
                cws.Options.Proxy = null;
                // The 5-second token bounds the whole exchange, and each Wait has its own shorter
                // limit. A Wait on a failed task throws AggregateException, which the outer catch
                // reports by type name.
                var cts = new System.Threading.CancellationTokenSource(5000);
                var ct = cts.Token;
                if (!cws.ConnectAsync(new Uri(ws), ct).Wait(4000)) { st.Error = "connect timeout"; return st; }
                byte[] out_ = Encoding.UTF8.GetBytes(msg);
                if (!cws.SendAsync(new ArraySegment<byte>(out_), System.Net.WebSockets.WebSocketMessageType.Text, true, ct).Wait(3000)) { st.Error = "send timeout"; return st; }
                byte[] buf = new byte[65536];
                StringBuilder all = new StringBuilder();
                System.Threading.Tasks.Task<System.Net.WebSockets.WebSocketReceiveResult> rt;
                do
                {
                    rt = cws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                    if (!rt.Wait(4000)) { st.Error = "recv timeout"; return st; }
                    all.Append(Encoding.UTF8.GetString(buf, 0, rt.Result.Count));
                } while (!rt.Result.EndOfMessage && all.Length <= 262144);
                string resp = all.ToString();
                int vk = resp.IndexOf("\"value\":\"", StringComparison.Ordinal);
                if (vk < 0) { st.Error = "no value"; return st; }
                int vEnd;
                string body = Unescape(resp, vk + 9, out vEnd);     // "value":" 之后就是字符串体
                string[] p = body.Split('\u0001');
                // Fields that fail to parse stay 0 while Ok still becomes true, so Painted, not
                // Ok, judges the page.
                if (p.Length >= 5)
                {
                    int n;
                    if (int.TryParse(p[0], out n)) st.Nodes = n;
                    if (int.TryParse(p[1], out n)) st.Editable = n;
                    if (int.TryParse(p[2], out n)) st.TextAreas = n;
                    if (int.TryParse(p[3], out n)) st.Height = n;
                    st.Title = p[4];
                    st.Ok = true;
                }
                else { st.Error = "unexpected body(" + p.Length + ") len=" + body.Length; return st; }
                // Close is best effort with its own 800 ms limit; failure here does not change the
                // result.
                try { cws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "", System.Threading.CancellationToken.None).Wait(800); } catch { }
            }
        }
        catch (Exception e) { st.Error = e.GetType().Name + ": " + e.Message; }
        return st;
    }
}

// 进程与路径
static class Procs
{
    /// <summary>
    /// Gives the name GetProcessesByName expects: no folder and no extension. The fixed name is
    /// used while PrilavelExe is null.
    /// </summary>
    public static string PrilavelName()
    {
        if (Cfg.PrilavelExe == null) return "DeepSeek Harness";
        return Path.GetFileNameWithoutExtension(Cfg.PrilavelExe);
    }

    // 按完整路径核验 PRILAVEL，同名第三方进程不会被杀或当成宿主窗口。
    public static void KillPrilavel()
    {   // 只杀我们认得的 PRILAVEL：按进程名枚举后再逐个校验完整路径
        // Collects every same-named process whose main-module path equals PrilavelExe; when the path
        // cannot be read, the matching name alone is accepted. Processes not chosen are disposed
        // straight away.
        List<System.Diagnostics.Process> victims = new List<System.Diagnostics.Process>();
        foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(PrilavelName()))
        {
            bool ours = false;
            try
            {
                string exe = "";
                try { exe = p.MainModule != null ? p.MainModule.FileName : ""; } catch { exe = ""; }
                if (exe.Length > 0 && Cfg.PrilavelExe != null && string.Equals(exe, Cfg.PrilavelExe, StringComparison.OrdinalIgnoreCase))
                    ours = true;
                else if (exe.Length == 0 && Cfg.PrilavelExe != null)   // 拿不到路径时按名兜底
                {
                    string dir = Path.GetDirectoryName(Cfg.PrilavelExe);
                    if (dir != null && string.Equals(p.ProcessName, Path.GetFileNameWithoutExtension(Cfg.PrilavelExe), StringComparison.OrdinalIgnoreCase))
                        ours = true;
                }
            }
            catch { }
            if (ours) victims.Add(p); else { try { p.Dispose(); } catch { } }
        }
        foreach (System.Diagnostics.Process q in victims) { try { q.Kill(); } catch { } }
        // Waits up to 6000 ms in 200 ms steps (30 checks), stopping as soon as every victim has
        // exited; it returns after that even if some are still running.
        for (int i = 0; i < 6000; i += 200)
        {
            bool any = false;
            foreach (System.Diagnostics.Process q in victims)
            {
                try { if (!q.HasExited) { any = true; break; } } catch { }
            }
            if (!any) break;
            System.Threading.Thread.Sleep(200);
        }
        foreach (System.Diagnostics.Process q in victims) { try { q.Dispose(); } catch { } }
    }

    /// <summary>枚举已知 PRILAVEL 进程；完整路径不一致时不计入，避免第三方同名进程误判。</summary>
    public static int CountPrilavel()
    {
        // Unlike KillPrilavel, a process whose path cannot be read is not counted; every enumerated
        // Process is disposed.
        int n = 0;
        foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(PrilavelName()))
        {
            try
            {
                string exe = "";
                try { exe = p.MainModule != null ? p.MainModule.FileName : ""; } catch { exe = ""; }
                if (exe.Length > 0 && Cfg.PrilavelExe != null && string.Equals(exe, Cfg.PrilavelExe, StringComparison.OrdinalIgnoreCase)) n++;
            }
            catch { }
            finally { try { p.Dispose(); } catch { } }
        }
        return n;
    }

    public static System.Diagnostics.Process FindHost()
    {   // 怎么判定"宿主客户端"：有主窗口句柄、所在路径认得，剔除子进程（无窗口）
        // Returns the first path-matched process that has a main window, which passes over
        // windowless children; every other Process is disposed, the returned one is left to the
        // caller.
        System.Diagnostics.Process[] all = System.Diagnostics.Process.GetProcessesByName(PrilavelName());
        foreach (System.Diagnostics.Process p in all)
        {
            try
            {
                string exe = "";
                try { exe = p.MainModule != null ? p.MainModule.FileName : ""; } catch { exe = ""; }
                if (exe.Length > 0 && Cfg.PrilavelExe != null && string.Equals(exe, Cfg.PrilavelExe, StringComparison.OrdinalIgnoreCase) && p.MainWindowHandle != IntPtr.Zero)
                {
                    foreach (System.Diagnostics.Process o in all) if (o != p) o.Dispose();
                    return p;
                }
            }
            catch { }
            p.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Holds only the install locations checked by the last ResolvePrilavel call, in order; a match
    /// among running processes leaves it empty.
    /// </summary>
    public static List<string> TriedPaths = new List<string>();
    public static string ResolvePrilavel()
    {
        TriedPaths.Clear();
        // ① 当前已在运行的 PRILAVEL
        foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("DeepSeek Harness"))
        {
            try
            {
                string exe = ""; try { exe = p.MainModule != null ? p.MainModule.FileName : ""; } catch { exe = ""; }
                if (exe.Length > 0 && string.Equals(Path.GetFileName(exe), "DeepSeek Harness.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(exe))
                    return exe;
            }
            catch { }
        }
        // ② 已知安装位置
        string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        List<string> candidates = new List<string>();
        candidates.Add(Path.Combine(la, "Programs", "DeepSeek Harness", "DeepSeek Harness.exe"));
        candidates.Add(Path.Combine(la, "Programs", "deepseek-harness", "DeepSeek Harness.exe"));
        candidates.Add(Path.Combine(la, "DeepSeek Harness", "DeepSeek Harness.exe"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DeepSeek Harness", "DeepSeek Harness.exe"));
        // Candidates are checked in the order listed and the first existing one wins; null if none
        // exist.
        foreach (string c in candidates) { TriedPaths.Add(c); try { if (File.Exists(c)) return c; } catch { } }
        return null;
    }

    public static string ResolveNode()
    {
        // PATH 上找
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH entries are trimmed and empty ones skipped; an entry with invalid path characters
        // throws in Path.Combine and is passed over.
        foreach (string seg in path.Split(';'))
        {
            if (seg.Trim().Length == 0) continue;
            try
            {
                string cand = Path.Combine(seg.Trim(), "node.exe");
                if (File.Exists(cand)) return cand;
            }
            catch { }
        }
        // Only when no PATH entry holds node.exe are the per-user and then the machine-wide nodejs
        // folders tried.
        string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string c2 = Path.Combine(la, "Programs", "nodejs", "node.exe");        // 常见便携安装
        try { if (File.Exists(c2)) return c2; } catch { }
        string c3 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe");
        try { if (File.Exists(c3)) return c3; } catch { }
        return null;
    }

    // 匹配命令行含 mem-guard.mjs 的 node 进程；返回 pid 列表（没有就空）
    public static List<int> GuardPids()
    {
        List<int> pids = new List<int>();
        try
        {
            // One WMI query lists every node.exe with its command line; a process is skipped when
            // its command line comes back null, and matching ignores case.
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'node.exe'"))
            using (ManagementObjectCollection rs = s.Get())
            {
                foreach (ManagementObject r in rs)
                {
                    try
                    {
                        object cl = r["CommandLine"]; if (cl == null) continue;
                        if (cl.ToString().IndexOf("mem-guard.mjs", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        object pv = r["ProcessId"]; if (pv == null) continue;
                        int p; if (int.TryParse(pv.ToString(), out p)) pids.Add(p);
                    }
                    finally { try { r.Dispose(); } catch { } }
                }
            }
            return pids;
        }
        catch { }
        foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("node"))
        {   // 退路:逐进程读 CommandLine（Management 用不了时才回退）
            try
            {
                string cmd = GetCmd(p.Id);
                if (cmd != null && cmd.IndexOf("mem-guard.mjs", StringComparison.OrdinalIgnoreCase) >= 0)
                    pids.Add(p.Id);
            }
            catch { }
            finally { try { p.Dispose(); } catch { } }
        }
        return pids;
    }
    public static void KillGuard()
    {
        // Kills every matching pid without waiting for it to exit; a pid that has already gone is
        // ignored.
        foreach (int pid in GuardPids())
        {
            try
            {
                using (System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(pid)) p.Kill();
            }
            catch { }
        }
    }
    public static string GetCmd(int pid)
    {   // 优先 WMI，失败时回退 wmic
        try
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
            using (ManagementObjectCollection rs = s.Get())
            {
                foreach (ManagementObject r in rs)
                {
                    try { object cl = r["CommandLine"]; if (cl != null) return cl.ToString(); }
                    finally { try { r.Dispose(); } catch { } }
                }
            }
        }
        catch { }
        try
        {
            // wmic's /value output reads CommandLine=<text>; the 12 characters of "CommandLine="
            // are cut and the rest trimmed. Output is read to the end before waiting, so a full
            // pipe cannot stall the child.
            using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("wmic", "process where ProcessId=" + pid + " get CommandLine /value") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }))
            {
                if (p == null) return null;
                string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(4000);
                int k = o.IndexOf("CommandLine=", StringComparison.OrdinalIgnoreCase);
                if (k < 0) return null;
                return o.Substring(k + 12).Trim();
            }
        }
        catch { return null; }
    }
    /// <summary>
    /// Returns the first guard pid not equal to exclude, in WMI or enumeration order, or 0 when
    /// there is none.
    /// </summary>
    public static int FindGuardPid(int exclude)
    {   // 返回与 exclude 不同的第一个
        foreach (int pid in GuardPids())
            if (pid != exclude) return pid;
        return 0;
    }
}
}
