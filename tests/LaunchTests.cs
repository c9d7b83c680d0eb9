/*
 * Integration tests that start the client built beside the tests with a fresh profile and a picked
 * debugging port, then check the paint probe, the guard script run under node, killing by process
 * name, port picking, DevToolsActivePort parsing, the Painted rule and process-tree walking. The
 * tests share Cfg's static paths and files, which is why the assembly turns off parallel test
 * runs. Dispose kills any client a test started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SydaTia.Tests
{
    public class LaunchTests : IDisposable
    {
        /// <summary>
        /// Stays null in tests that never call StartClient, so Dispose skips it.
        /// </summary>
        private Process client;
        /// <summary>
        /// Chosen by Ports.Pick between 9439 and Cfg.CdpPortMax and passed to the client on its
        /// command line.
        /// </summary>
        private int port;

        /// <summary>Starts the client stand-in the way DoLaunch does, with a fresh guard file.</summary>
        private void StartClient()
        {
            Cfg.Init();
            // Deleting the guard and log files first means EnsureGuardFile must write a new guard,
            // and the log checks only see output from this test.
            File.Delete(Cfg.GuardFile);
            File.Delete(Cfg.LogFile);
            Assert.True(Cfg.EnsureGuardFile());
            Cfg.PrilavelExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeepSeek Harness", "DeepSeek Harness.exe");
            // A leftover port file from an earlier run would report an old port, so it is removed
            // before the client writes its own.
            File.Delete(Path.Combine(Cfg.ProfileDir, "DevToolsActivePort"));
            port = Ports.Pick(9439, Cfg.CdpPortMax);
            ProcessStartInfo psi = new ProcessStartInfo(Cfg.PrilavelExe);
            // The profile path is quoted because it may contain spaces.
            psi.Arguments = "--user-data-dir=\"" + Cfg.ProfileDir + "\" --remote-debugging-port=" + port + " --no-proxy-server";
            psi.UseShellExecute = false;
            client = Process.Start(psi);
        }

        private Process Guard(string args)
        {
            // Runs the guard script that EnsureGuardFile wrote, with its path quoted, and does not
            // wait for it.
            return Process.Start(new ProcessStartInfo("node", "\"" + Cfg.GuardFile + "\" " + args) { UseShellExecute = false });
        }

        public void Dispose() { if (client != null) Fixture.Kill(client); }

        [Fact]
        public void LaunchProbesUntilPaintedAndCountsTheClient()
        {
            StartClient();
            Stopwatch sw = Stopwatch.StartNew();
            CdpState q = Cdp.Probe(port);
            Assert.False(q.Painted);
            // Polls every 300 ms for up to 20 s.
            while (!q.Painted && sw.ElapsedMilliseconds < 20000) { Thread.Sleep(300); q = Cdp.Probe(port); }
            Assert.True(q.Painted, q.Error);
            // Painting must take at least 2.5 s, so a probe that reports Painted too early fails
            // here.
            Assert.True(sw.ElapsedMilliseconds >= 2500);
            Assert.Equal("PRILAVEL", q.Title);
            Assert.Equal(port, Ports.ReadActivePort(Cfg.ProfileDir));
            // Exactly one client process must be counted once it has painted.
            Assert.Equal(1, Procs.CountPrilavel());
        }

        [Fact]
        public void KillEndsTheClientAndTheGuard()
        {
            StartClient();
            // Puts stubs/bin first on PATH, so programs looked up by name resolve there before the
            // system ones.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Fixture.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Process g = Guard("--supervise --interval 1");
            try
            {
                // Gives node half a second to start before GuardPids looks for it.
                Thread.Sleep(500);
                Assert.Contains(g.Id, Procs.GuardPids());
                Procs.KillGuard();
                Assert.True(g.WaitForExit(5000));
            }
            finally { Fixture.Kill(g); }
            // Killing the guard must leave the client running; only KillPrilavel ends it.
            Assert.Equal(1, Procs.CountPrilavel());
            Procs.KillPrilavel();
            Assert.Equal(0, Procs.CountPrilavel());
        }

        [Fact]
        public void GuardCollectsInOneRoundAndEndsWithoutAPort()
        {
            StartClient();
            // Waits up to 5 s (50 × 100 ms) for the client to write its port file.
            for (int i = 0; i < 50 && Ports.ReadActivePort(Cfg.ProfileDir) == 0; i++) Thread.Sleep(100);
            // A minimum growth of 0 makes the first round collect, and the guard must then exit by
            // itself within 10 s.
            Process g = Guard("--min-growth 0");
            Assert.True(g.WaitForExit(10000));
            Assert.Contains("[mem-guard] GC", File.ReadAllText(Cfg.LogFile));
            Fixture.Kill(client);
            File.Delete(Path.Combine(Cfg.ProfileDir, "DevToolsActivePort"));
            // With the client gone and its port file deleted, a plain run must exit with code 0
            // and log "missing".
            g = Guard("");
            Assert.True(g.WaitForExit(10000));
            Assert.Equal(0, g.ExitCode);
            Assert.Contains("missing", File.ReadAllText(Cfg.LogFile));
        }

        [Fact]
        public void PortsPaintedRuleAndProcessTree()
        {
            // Port 0 lets the system assign a free port, which stays busy until the listener
            // stops.
            TcpListener busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            int p = ((IPEndPoint)busy.LocalEndpoint).Port;
            try
            {
                Assert.False(Ports.IsFree(p));
                Assert.NotEqual(p, Ports.Pick(p, p + 20));
                // When the range holds only the busy port, Pick still returns it.
                Assert.Equal(p, Ports.Pick(p, p));
            }
            finally { busy.Stop(); }

            string dir = Path.Combine(Path.GetTempPath(), "sydatia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string dap = Path.Combine(dir, "DevToolsActivePort");
            Assert.Equal(0, Ports.ReadActivePort(dir));
            // Empty text, a non-numeric first line, a negative number and 0 all read as 0.
            foreach (string bad in new[] { "", "x\n1", "-3\n/a", "0" }) { File.WriteAllText(dap, bad); Assert.Equal(0, Ports.ReadActivePort(dir)); }
            // Spaces and CRLF around the first line are tolerated; the path line after it is
            // ignored.
            File.WriteAllText(dap, " 9441 \r\n/devtools/browser/x");
            Assert.Equal(9441, Ports.ReadActivePort(dir));
            Directory.Delete(dir, true);

            // Painted needs Ok, at least 200 nodes, a height of at least 200, and a text area or
            // an editable element; each line below breaks or restores one condition.
            CdpState s = new CdpState { Ok = true, Nodes = 200, Height = 200, TextAreas = 1 };
            Assert.True(s.Painted);
            s.TextAreas = 0; Assert.False(s.Painted);
            s.Editable = 1; Assert.True(s.Painted);
            s.Nodes = 199; Assert.False(s.Painted);
            s.Nodes = 200; s.Height = 199; Assert.False(s.Painted);
            s.Height = 200; s.Ok = false; Assert.False(s.Painted);

            // The shell waits on one background sleep, so its process tree is the shell plus one
            // child.
            Process sh = Process.Start(new ProcessStartInfo("sh", "-c 'sleep 30 & wait'") { UseShellExecute = false });
            try
            {
                Thread.Sleep(300);
                // Tree lists the root pid first, followed by its descendants.
                List<int> tree = PowerBoost.Tree(sh.Id);
                Assert.Equal(new[] { sh.Id }, tree.GetRange(0, 1));
                Assert.Equal(2, tree.Count);
                Assert.True(PowerBoost.One(tree[1]));
            }
            finally { Fixture.Kill(sh); }
            int failed = PowerBoost.Failed;
            // The shell has been killed, so One fails on its pid and adds exactly one to the
            // Failed counter.
            Assert.False(PowerBoost.One(sh.Id));
            Assert.Equal(failed + 1, PowerBoost.Failed);
        }
    }
}
