// Shared test helpers: the repo's folders and a node process started from stubs/.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydaTia.Tests
{
    internal static class Fixture
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>Runs node with the arguments and waits for its first line of output.</summary>
        public static Process Node(string args)
        {
            Process p = Process.Start(new ProcessStartInfo("node", args) { UseShellExecute = false, RedirectStandardOutput = true });
            p.StandardOutput.ReadLine();
            return p;
        }

        public static void Kill(Process p) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
    }
}
