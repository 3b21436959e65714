using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace EocUpdateApp.Tests
{
    /// <summary>Runs stubs/device/device.py on a loopback address of its own, rooted in the folder given.</summary>
    public sealed class Device : IDisposable
    {
        private static int nextAddress = 20;
        private readonly Process process;
        private readonly List<string> events = new List<string>();
        private readonly ManualResetEventSlim ready = new ManualResetEventSlim();

        public Device(string family, string version, string root)
        {
            Ip = "127.0.0." + nextAddress++;
            Root = root;
            Directory.CreateDirectory(PathOf("etc"));
            File.WriteAllText(PathOf("etc/version"), version + "\n");
            string script = Path.Combine(RepoRoot, "stubs", "device", "device.py");
            process = new Process { StartInfo = new ProcessStartInfo("/usr/bin/python3", script + " --ip " + Ip + " --family " + family + " --root " + root) { UseShellExecute = false, RedirectStandardOutput = true } };
            process.OutputDataReceived += (sender, e) => { lock (events) events.Add(e.Data); if (e.Data == "ready") ready.Set(); };
            process.Start();
            process.BeginOutputReadLine();
            if (!ready.Wait(10000))
                throw new InvalidOperationException("the device stand-in did not start on " + Ip);
        }

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up from the test binaries' folder until one holds a stubs folder. TrimEnd
                // drops a trailing slash, because with it GetDirectoryName would return the same
                // folder instead of its parent.
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public string Ip { get; private set; }
        public string Root { get; private set; }

        public string PathOf(string relative) { return Path.Combine(Root, relative); }

        /// <summary>Whether the stand-in printed the line, waiting up to waitMs for it.</summary>
        public bool Saw(string line, int waitMs = 3000)
        {
            // Checks every 100 ms, so the wait can overrun waitMs by under one step. With a waitMs
            // of 0 it checks once and returns without sleeping.
            for (int waited = 0; ; waited += 100)
            {
                lock (events)
                    if (events.Contains(line)) return true;
                if (waited >= waitMs) return false;
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }
}
