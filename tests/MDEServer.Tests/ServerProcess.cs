/*
 * Runs the built server as a separate Mono process in a fresh temp folder. The app part holds the
 * exe and its rewritten config files, and the data part holds the folders and executable stubs it
 * works with. The constructor lays out the folders, and the test may then adjust AppSettings and
 * Settings. Start writes the configs, launches the process and blocks until the expected log lines
 * appear. The waiting helpers poll the log or files below Data, and Dispose kills the processes
 * and deletes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace MDEServer.Tests
{
    /// <summary>
    /// The built MDEServer.exe, copied with its shipped settings into a folder of its own under
    /// the temp folder and started under Mono as the README's start command does. Folder settings
    /// point below that folder; the test may change further settings before the start.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        /// <summary>
        /// Bin is the test assembly's folder, from which MDEServer.exe, its config and the System
        /// dlls are copied, and from which FindRepoRoot starts walking up.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// Code page 850 is used both for reading the log and for writing dropped files.
        /// </summary>
        public static readonly Encoding Oem = Encoding.GetEncoding(850);

        /// <summary>
        /// Root is unique to each instance; App receives the executable and configs, and Data the
        /// working folders.
        /// </summary>
        public readonly string Root, App, Data;
        public readonly int Port;
        /// <summary>
        /// Start applies these after the path rewrite, so these values are written exactly as
        /// given.
        /// </summary>
        public readonly Dictionary<string, string> AppSettings = new Dictionary<string, string>
        {
            { "CheckingInterval", "10" }, { "UnchangedSeconds", "1" }
        };
        /// <summary>
        /// Each key must name an existing top-level element of MDEBwExKonfig.xml; otherwise Element
        /// returns null and Start throws.
        /// </summary>
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        Process _proc, _xvfb;

        public ServerProcess()
        {
            // The dashless GUID keeps instances that run at the same time in separate folders.
            Root = Path.Combine(Path.GetTempPath(), "mdetest-" + Guid.NewGuid().ToString("N"));
            App = Path.Combine(Root, "app");
            Data = Path.Combine(Root, "data");
            Port = FreePort();
            Directory.CreateDirectory(App);
            // File.Copy throws if any of these files is missing from Bin.
            foreach (string f in new[] { "MDEServer.exe", "MDEServer.pdb", "palm.xml" }.Concat(Directory.GetFiles(Bin, "System.*.dll").Select(Path.GetFileName)))
                File.Copy(Path.Combine(Bin, f), Path.Combine(App, f));
            // These are the folders that the rewritten settings point to below Data.
            foreach (string d in new[] { "Incoming/New", "Outcoming", "ToDevice", "FromDevice", "Ixlevo/Palm" })
                Directory.CreateDirectory(Path.Combine(Data, d));
            CopyStub("bw000632.exe", "Outcoming");
            CopyStub("bw000632.exe", "Ixlevo");
            CopyStub("Palm/Palm4.exe", "Ixlevo/Palm");
            CopyStub("SbsScan.exe", "");
        }

        void CopyStub(string stub, string folder)
        {
            string target = Path.Combine(Data, folder, Path.GetFileName(stub));
            File.Copy(Path.Combine(RepoRoot, "stubs/erp", stub), target);
            // The stubs must carry the execute bit to run as programs, and waiting makes sure it
            // is set before the server can start them.
            Process.Start("chmod", "+x " + target).WaitForExit();
        }

        public string DataPath(string relative) { return Path.Combine(Data, relative); }

        /// <summary>Writes the settings and starts the server; returns once it logs "Server läuft.".</summary>
        public ServerProcess Start(string args = "", bool gui = false)
        {
            // The shipped config is always reread from Bin, so each Start works from the original
            // values and not from an earlier rewrite.
            XDocument cfg = XDocument.Load(Path.Combine(Bin, "MDEServer.exe.config"));
            foreach (XElement add in cfg.Root.Element("appSettings").Elements("add"))
            {
                string key = (string)add.Attribute("key");
                // Every value has /tmp/MDEServer replaced with this instance's Data folder.
                add.SetAttributeValue("value", ((string)add.Attribute("value")).Replace("/tmp/MDEServer", Data));
                if (AppSettings.ContainsKey(key)) add.SetAttributeValue("value", AppSettings[key]);
            }
            // Single throws unless there is exactly one channel element; the free port keeps
            // instances from colliding.
            cfg.Descendants("channel").Single().SetAttributeValue("port", Port);
            cfg.Save(Path.Combine(App, "MDEServer.exe.config"));

            XDocument konfig = XDocument.Load(Path.Combine(Bin, "MDEBwExKonfig.xml"));
            foreach (var s in Settings)
                konfig.Root.Element(s.Key).Value = s.Value;
            konfig.Save(Path.Combine(App, "MDEBwExKonfig.xml"));
            File.WriteAllText(Path.Combine(App, "palm.xml"), File.ReadAllText(Path.Combine(Bin, "palm.xml")).Replace("/tmp/MDEServer", Data));

            // The executable path is quoted in case it contains spaces, and args are appended
            // unchanged.
            var psi = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(App, "MDEServer.exe") + "\" " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = Data
            };
            // With MONO_IOMAP=all, Mono matches paths regardless of case and accepts backslashes.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(RepoRoot, "stubs/registry");
            psi.EnvironmentVariables["LANG"] = "de_DE.UTF-8";
            if (gui)
            {
                // The server is started only once xwininfo answers on the new display, so its
                // window has somewhere to open.
                _xvfb = Process.Start(new ProcessStartInfo("Xvfb", Display + " -screen 0 1024x768x24") { UseShellExecute = false });
                psi.EnvironmentVariables["DISPLAY"] = Display;
                WaitFor(() => XWindows() != null, 30, "the X display " + Display);
            }
            _proc = Process.Start(psi);
            // Each of the three lines gets its own 30-second wait, in this order.
            WaitForLog("Server läuft.");
            WaitForLog("<Initialize> abgeschlossen");
            WaitForLog("Lizenzabfrage");
            return this;
        }

        /// <summary>The X display of the status window when the server is started with gui.</summary>
        public string Display { get { return ":" + (100 + Port % 400); } }

        public bool Running { get { return _proc != null && !_proc.HasExited; } }

        /// <summary>The window tree of the X display, or null while the display does not answer.</summary>
        public string XWindows()
        {
            var psi = new ProcessStartInfo("xwininfo", "-root -tree -display " + Display) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                string windows = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit returns null, which the wait in Start treats as "not yet".
                return p.ExitCode == 0 ? windows : null;
            }
        }

        public string Log()
        {
            string file = Path.Combine(App, "LogFiles", "MDEBServer.log");
            // Returning an empty string before the server has written anything lets the waits keep
            // polling.
            if (!File.Exists(file)) return "";
            // FileShare.ReadWrite and FileShare.Delete let the read go on while the server appends
            // to or rotates the file.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(fs, Oem))
                return r.ReadToEnd();
        }

        public void WaitForLog(string text, int seconds = 30)
        {
            WaitFor(() => Log().Contains(text), seconds, "log line \"" + text + "\"");
        }

        public void WaitFor(Func<bool> condition, int seconds = 30, string what = "condition")
        {
            // The condition is polled every 50 ms, and the timeout message includes the whole log.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Waited in vain for " + what + ". Log:\n" + Log());
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits for a file below the data folder and returns its full path.</summary>
        public string WaitForFile(string relative, int seconds = 30)
        {
            string full = DataPath(relative);
            WaitFor(() => File.Exists(full), seconds, full);
            return full;
        }

        /// <summary>Waits until a file below the data folder reads as a whole XML object.</summary>
        public T WaitForXml<T>(string relative, int seconds = 30)
        {
            T result = default(T);
            WaitFor(() =>
            {
                // A half-written file fails to deserialize, and that attempt simply counts as "not
                // yet".
                try { result = TestData.ReadXml<T>(DataPath(relative)); return true; }
                catch (Exception) { return false; }
            }, seconds, relative);
            return result;
        }

        public string ReadOem(string relative)
        {
            return File.ReadAllText(DataPath(relative), Oem);
        }

        /// <summary>Drops a file, written elsewhere first, into Incoming/New (or a subfolder of it).</summary>
        public void Drop(string name, string content, string subfolder = "")
        {
            // Root is on the same volume as Data, so the move is a rename and the server never
            // sees a partly written file.
            string tmp = Path.Combine(Root, name);
            File.WriteAllText(tmp, content, Oem);
            string dir = Path.Combine(DataPath("Incoming/New"), subfolder);
            Directory.CreateDirectory(dir);
            File.Move(tmp, Path.Combine(dir, name));
        }

        /// <summary>Places a captured document in FromDevice/Processing and returns its path in Processed.</summary>
        public string Export(Document doc, string name)
        {
            string tmp = Path.Combine(Root, name);
            TestData.WriteXml(doc, tmp);
            // The path returned is relative to Data and is meant for WaitForFile or WaitForXml.
            File.Move(tmp, DataPath("FromDevice/Processing/" + name));
            return "FromDevice/Processed/" + name;
        }

        public void Dispose()
        {
            foreach (Process p in new[] { _proc, _xvfb })
                try { if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }

        static int FreePort()
        {
            // Port 0 makes the system pick a free port, and stopping the listener releases it for
            // the server.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string FindRepoRoot()
        {
            string dir = Bin;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "erp")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    /// <summary>One server shared by the tests of a class; the subclass sets it up and starts it.</summary>
    public abstract class ServerFixture : IDisposable
    {
        /// <summary>
        /// Each fixture owns exactly one server, which is disposed together with the fixture.
        /// </summary>
        public readonly ServerProcess Server = new ServerProcess();

        public void Dispose() { Server.Dispose(); }
    }
}
