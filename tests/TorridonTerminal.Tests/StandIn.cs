/*
 * Runs stubs/torridon_module.py under python3 for one test in a temporary folder of its own, and
 * collects the script's output lines in a list. The constructor blocks until ready is printed.
 * Control writes a command and blocks until its done line appears, while Received looks for a
 * received line. Dispose kills and waits for the process, then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace TorridonTerminal.Tests
{
    /// <summary>
    /// The module stand-in (stubs/torridon_module.py) run for one test; "{dir}" in its options is
    /// a folder of its own.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Eight hex digits from a new Guid keep each instance's folder apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "torridon-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        readonly Process mProcess;
        /// <summary>
        /// Filled on the process's output callback thread and read by the test thread, so every
        /// access locks it.
        /// </summary>
        readonly List<string> mOutput = new List<string>();

        public StandIn(params string[] Options)
        {
            Directory.CreateDirectory(Dir);
            // The Windows USB stack stand-in lists the devices in this folder
            Environment.SetEnvironmentVariable("TORRIDON_USB_DIR", Path.Combine(Dir, "usb"));
            string sArgs = string.Join(" ", Options.Select(o => "\"" + o.Replace("{dir}", Dir) + "\""));
            mProcess = new Process();
            mProcess.StartInfo = new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "torridon_module.py") + "\" " + sArgs)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            mProcess.OutputDataReceived += (s, e) => { if (e.Data != null) lock (mOutput) mOutput.Add(e.Data); };
            mProcess.Start();
            mProcess.BeginOutputReadLine();
            Await("ready");
        }

        public string Tty { get { return Path.Combine(Dir, "tty"); } }

        /// <summary>True once the module has received this command line.</summary>
        public bool Received(string Command)
        {
            lock (mOutput) return mOutput.Contains("received " + Command);
        }

        /// <summary>mute, unmute, unplug or plug.</summary>
        public void Control(string Command)
        {
            mProcess.StandardInput.WriteLine(Command);
            Await(Command + " done");
        }

        void Await(string Line)
        {
            // 200 tries of 50 ms give about 10 s before the exception, or less if the process
            // exits first.
            for (int i = 0; i < 200; i++)
            {
                lock (mOutput) if (mOutput.Contains(Line)) return;
                if (mProcess.HasExited) break;
                Thread.Sleep(50);
            }
            throw new Exception("Module stand-in did not print '" + Line + "'");
        }

        public void Dispose()
        {
            if (!mProcess.HasExited) mProcess.Kill();
            mProcess.WaitForExit();
            Directory.Delete(Dir, true);
        }

        static string FindRoot()
        {
            string sDir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(sDir, "stubs"))) sDir = Path.GetDirectoryName(sDir.TrimEnd('/'));
            return sDir;
        }
    }
}
