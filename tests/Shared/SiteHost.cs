using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests.Shared
{
    /// <summary>
    /// What the site tests share (compiled into each by a link): the repository root, copies of site folders,
    /// and the repository's start scripts (tools/serve-site, 005_obrenex/serve-obrenex) run as README says.
    /// </summary>
    public static class SiteHost
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Enterprise.slnx"))) root = Path.GetDirectoryName(root);
            return root;
        }

        public static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>Runs a script of the repository from its root; the test build has built the parts already.</summary>
        public static void Run(string script, string args)
        {
            var psi = new ProcessStartInfo("bash", script + " " + args) { WorkingDirectory = Root, UseShellExecute = false };
            psi.EnvironmentVariables["OBRENEX_NO_BUILD"] = "1";
            using (var p = Process.Start(psi)) p.WaitForExit(60000);
        }

        /// <summary>Serves a site folder with tools/serve-site on a port, once the old servers of that port are gone.</summary>
        public static void Serve(string site, int port, Action firstRequest)
        {
            Run("tools/serve-site", "stop " + port);
            for (int i = 0; i < 50 && Listening(port + 1000); i++) Thread.Sleep(200);
            Run("tools/serve-site", "start " + site + " " + port);
            WaitFor(firstRequest);
        }

        /// <summary>The first request compiles the pages; a 502 means the FastCGI server is not up yet.</summary>
        public static void WaitFor(Action firstRequest)
        {
            for (int i = 0; i < 100; i++)
            {
                try { firstRequest(); return; }
                catch (WebException) { Thread.Sleep(300); }
            }
        }

        static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }
    }
}
