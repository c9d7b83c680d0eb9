/*
 * Runs Updater against a node manifest server on a free local port that serves a 5000-byte
 * package. The tests check what Check reports for newer, equal and failing manifests, and how
 * Download handles hash and signature checks. Each Serve call starts a new server and points a
 * fresh temporary ini at it through update_url.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SydaTia.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Unique for each test instance. Later Serve calls in the same test reuse it.
        /// </summary>
        private readonly string pkg = Path.Combine(Path.GetTempPath(), "sydatia-pkg-" + Guid.NewGuid().ToString("N") + ".exe");

        private Process Serve(string version)
        {
            Cfg.Init();
            Ini.File = Path.Combine(Path.GetTempPath(), "sydatia-" + Guid.NewGuid().ToString("N") + ".ini");
            // Written only when missing, so Serve never overwrites bytes a test has already
            // changed.
            if (!File.Exists(pkg)) File.WriteAllBytes(pkg, new byte[5000]);
            int port = Fixture.FreePort();
            Ini.Set("update_url", "http://127.0.0.1:" + port + "/manifest.json");
            return Fixture.Node("\"" + Path.Combine(Fixture.Root, "stubs", "update-server", "server.mjs") + "\" --port " + port
                + " --file \"" + pkg + "\" --version \"" + version + "\" --notes \"one|two\" --date 2026-12-01");
        }

        [Fact]
        public void CheckReportsNewerSameAndFail()
        {
            // Segments compare as numbers, so v4.10 ranks above v4.2 and v4.1.
            Process s = Serve("v4.10");
            try
            {
                UpdateInfo info = Updater.Check();
                Assert.Equal("newer", Updater.Status);
                Assert.Equal("v4.10", info.Version);
                Assert.Equal(5000, info.Size);
                // The server's "one|two" notes arrive as a list of two entries.
                Assert.Equal(new[] { "one", "two" }, info.Notes.ToArray());
                // The package address is resolved against the manifest's address, so it is
                // absolute here.
                Assert.StartsWith("http://127.0.0.1:", info.Url);
            }
            finally { Fixture.Kill(s); }
            s = Serve("v4.1");
            // A version that is not newer returns null and sets Status to "same".
            try { Assert.Null(Updater.Check()); Assert.Equal("same", Updater.Status); }
            finally { Fixture.Kill(s); }
            s = Serve("");
            // An empty version fails, and Detail names the missing field.
            try { Assert.Null(Updater.Check()); Assert.Equal("fail", Updater.Status); Assert.Contains("version", Updater.Detail); }
            finally { Fixture.Kill(s); }
            // The server is gone now: unreachable fails too, as does an empty address.
            Assert.Null(Updater.Check());
            Assert.Equal("fail", Updater.Status);
            Ini.Set("update_url", "");
            Assert.Null(Updater.Check());
            Assert.Contains("update_url", Updater.Detail);
        }

        [Fact]
        public void DownloadVerifiesAndRejectsAlteredPackage()
        {
            Process s = Serve("v4.2");
            try
            {
                UpdateInfo info = Updater.Check();
                long last = 0;
                // Every progress call must report a total of 5000, and the last done value must
                // reach the full size.
                string file = Updater.Download(info, delegate(long done, long total) { last = done; Assert.Equal(5000, total); }, null);
                Assert.Equal(5000, last);
                // The downloaded bytes must equal the served package.
                Assert.Equal(File.ReadAllBytes(pkg), File.ReadAllBytes(file));
                File.Delete(file);

                string sig = info.Sig;
                info.Sig = Convert.ToBase64String(new byte[256]);
                // The hash still matches, so only the replaced signature can fail, and the message
                // names the signature.
                Assert.Contains("签名", Assert.ThrowsAny<Exception>(delegate { Updater.Download(info, null); }).Message);
                info.Sig = sig;

                // The manifest still holds the old hash and signature once the bytes change.
                File.WriteAllBytes(pkg, new byte[] { 1, 2, 3 });
                // The hash check runs before the signature check, so it fails first. Download then
                // deletes the file and records code 2.
                Exception ex = Assert.ThrowsAny<Exception>(delegate { Updater.Download(info, null); });
                Assert.Contains("SHA-256", ex.Message);
                Assert.False(File.Exists(file));
                Assert.Equal(2, Updater.LastFail());
                // CleanFail removes the marker file, so LastFail drops back to 0.
                Updater.CleanFail();
                Assert.Equal(0, Updater.LastFail());
            }
            finally { Fixture.Kill(s); File.Delete(pkg); }
        }
    }
}
