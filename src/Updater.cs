/*
 * Self-update: reads a JSON manifest from the address in launcher.ini (update_url), compares its
 * version with Cfg.Ver, downloads the package beside the exe, checks its SHA-256 and its RSA
 * SHA-256 signature against the public key held here, and swaps it in for the running exe. A
 * failed swap (1) or verification (2) is kept in a marker file beside the exe so the next start
 * can report it once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SydaTia
{
    /// <summary>清单里一个版本的信息，下载与校验所需的都在这里。</summary>
    internal sealed class UpdateInfo
    {
        public string Version = "", Published = "";
        public long Size;
        public List<string> Notes = new List<string>();
        public string Url = "", Sha256 = "", Sig = "";
    }

    internal static class Updater
    {
        /// <summary>验签公钥（RSA，清单里的 sig 是安装包的 SHA-256 签名）</summary>
        private const string PublicKey = "<RSAKeyValue><Modulus>zrZr1IvDXwyeHCy8vR+7NjbM4A1Mo+Tf5l/GNTCXQORoOj+AtfuxRUP8c2TQiCmSsULnasNz0NAjQuc2+usZKoGenlrXgWLf1YGvvCBEQhjdzXIBEBaHS2qsitU0GbfCTlHg9DDJdlo0na5O5BBVc9IIU3HJSkPzUl8CbW9xjY2M0KVq1LDLHLdzScKcy/11AwwD4cDL6ttYWewefzFNV/AfqkXdeAKOo8JAsefOhiOGw5Ny/cOEoNSMtPgW1GraFBbyw9+OY7Yjs+cEY+ncuT6sD7CJnICI6vq3Zu9QqBRy4fOxvKSGQYx7G7sJ0y8XEApgUOHKO6UC44lrkgTPRQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static string CurrentVersion { get { return Cfg.Ver; } }
        /// <summary>
        /// Result of the last Check: "newer", "same" or "fail", and the one-line text to show.
        /// </summary>
        public static string Status, Detail;

        private static string FailFile { get { return Path.Combine(Cfg.ExeDir, "update.fail"); } }

        public static UpdateInfo Check()
        {
            Status = "fail";
            string url = Ini.Get("update_url", "");
            if (url.Length == 0) { Detail = "检查更新失败：launcher.ini 未设置 update_url"; return null; }
            string text;
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Timeout = 10000; r.ReadWriteTimeout = 10000;
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = sr.ReadToEnd();
            }
            catch (Exception ex) { Detail = "检查更新失败：" + ex.Message; return null; }
            JNode j = JNode.Parse(text);
            if (j == null || j.Kind != JKind.Obj) { Detail = "检查更新失败：清单不是有效的 JSON"; return null; }
            UpdateInfo info = new UpdateInfo();
            info.Version = Field(j, "version").AsStr("");
            info.Url = Field(j, "url").AsStr("");
            if (info.Version.Length == 0 || info.Url.Length == 0) { Detail = "检查更新失败：清单缺少 version 或 url"; return null; }
            // url may be relative to the manifest's own address.
            try { info.Url = new Uri(new Uri(url), info.Url).ToString(); }
            catch { Detail = "检查更新失败：安装包地址无效 " + info.Url; return null; }
            info.Published = Field(j, "published").AsStr("");
            info.Size = Field(j, "size").AsLong(0);
            info.Notes = Field(j, "notes").AsStrList();
            info.Sha256 = Field(j, "sha256").AsStr("");
            info.Sig = Field(j, "sig").AsStr("");
            if (Compare(info.Version, CurrentVersion) > 0)
            {
                Status = "newer";
                Detail = "发现新版本 " + info.Version + "（当前 " + CurrentVersion + "）";
                return info;
            }
            Status = "same";
            Detail = "已是最新版本 " + CurrentVersion;
            return null;
        }

        /// <summary>
        /// A manifest member, or a Null node when it is missing, so the accessors give their
        /// defaults.
        /// </summary>
        private static JNode Field(JNode j, string key) { return j[key] ?? new JNode(); }

        /// <summary>按段比较版本号：v4.1 &lt; v4.2 &lt; v4.10；缺的段按 0。</summary>
        private static int Compare(string a, string b)
        {
            string[] x = a.TrimStart('v', 'V').Split('.'), y = b.TrimStart('v', 'V').Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long p = 0, q = 0;
                if (i < x.Length) long.TryParse(x[i], out p);
                if (i < y.Length) long.TryParse(y[i], out q);
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        public static string SizeText(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }

        /// <summary>
        /// Downloads into update/ beside the exe, reporting (done, total), then checks hash and
        /// signature. Returns the file's path; throws on a download error or a bad package.
        /// </summary>
        public static string Download(UpdateInfo info, Action<long, long> progress, Action<string> log = null)
        {
            string dir = Path.Combine(Cfg.ExeDir, "update");
            Directory.CreateDirectory(dir);
            string name = Path.GetFileName(new Uri(info.Url).LocalPath);
            string file = Path.Combine(dir, name.Length > 0 ? name : "update-" + info.Version + ".exe");
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(info.Url);
            r.Timeout = 15000; r.ReadWriteTimeout = 15000;
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream f = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                long total = resp.ContentLength > 0 ? resp.ContentLength : info.Size, done = 0;
                byte[] buf = new byte[65536]; int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    f.Write(buf, 0, n);
                    done += n;
                    if (progress != null) progress(done, total);
                }
            }
            byte[] data = File.ReadAllBytes(file);
            string why = null;
            using (SHA256 sha = SHA256.Create())
            {
                string hex = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
                if (!string.Equals(hex, info.Sha256, StringComparison.OrdinalIgnoreCase)) why = "SHA-256 不符";
            }
            if (log != null) log(why ?? "SHA-256 一致");
            if (why == null)
            {
                bool ok = false;
                try
                {
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(PublicKey);
                        ok = rsa.VerifyData(data, "SHA256", Convert.FromBase64String(info.Sig));
                    }
                }
                catch { ok = false; }
                if (!ok) why = "签名无效";
                if (log != null) log(why ?? "签名有效");
            }
            if (why == null) return file;
            try { File.Delete(file); } catch { }
            RecordFail(2);
            throw new Exception("安装包校验失败：" + why);
        }

        /// <summary>
        /// Moves the running exe aside, copies the new one in and starts it; on failure the old one
        /// is put back, code 1 is recorded and the error is thrown. The caller then exits.
        /// </summary>
        public static void InstallAndRestart(string file)
        {
            string exe = Application.ExecutablePath, old = exe + ".old";
            try
            {
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);
                try
                {
                    File.Copy(file, exe);
                    Process.Start(exe);
                }
                catch
                {
                    if (File.Exists(exe)) File.Delete(exe);
                    File.Move(old, exe);
                    throw;
                }
            }
            catch { RecordFail(1); throw; }
        }

        private static void RecordFail(int code) { try { File.WriteAllText(FailFile, code.ToString()); } catch { } }

        public static int LastFail()
        {
            int code;
            try { if (File.Exists(FailFile) && int.TryParse(File.ReadAllText(FailFile).Trim(), out code)) return code; } catch { }
            return 0;
        }

        public static void CleanFail() { try { File.Delete(FailFile); } catch { } }
    }
}
