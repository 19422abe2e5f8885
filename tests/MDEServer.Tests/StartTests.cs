/*
 * Starts real server processes and checks their startup behaviour: the headless start, the status
 * window under an X display, logging of unknown importer and exporter classes, and the purge of
 * old files at startup. Each test builds its own ServerProcess inside a using block, so every run
 * gets a fresh folder and port and is killed at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MDEServer.Tests
{
    public class StartTests
    {
        [Fact]
        public void HeadlessStartRunsEveryStepAndKeepsServing()
        {
            using (var server = new ServerProcess())
            {
                server.Start();
                // Start has already seen "<Initialize> abgeschlossen"; this waits for the fuller
                // line that names the import/export thread.
                server.WaitForLog("<ImportExportThread> / <Initialize> abgeschlossen");
                server.WaitForLog("Lizenzabfrage");
                string log = server.Log();
                Assert.Contains("Starte Server.", log);
                Assert.Contains("Schnittstelle OK: MDEServer.Ixlevo.IxlevoImporter", log);
                Assert.Contains("Schnittstelle OK: MDEServer.Ixlevo.IxlevoExporter", log);
                Assert.Contains("Laden der Datei: MDEBwExKonfig.xml", log);
                Assert.DoesNotContain("Es sind Fehler aufgetreten", log);
                // After one second the process must still be running, so the start does not end by
                // exiting.
                Thread.Sleep(1000);
                Assert.True(server.Running);
                // A successful connection shows that the server listens on the port written into
                // the config.
                using (var client = new TcpClient("127.0.0.1", server.Port))
                    Assert.True(client.Connected);
            }
        }
    
        [Fact]
        public void ShowGuiOpensTheStatusWindow()
        {
            using (var server = new ServerProcess())
            {
                server.Start("/SHOWGUI", gui: true);
                // XWindows returns null while the display does not answer, and that null is
                // treated as empty.
                server.WaitFor(() => (server.XWindows() ?? "").Contains("MDE Server 21.02.2020"), 30, "the status window");
                Thread.Sleep(1000);
                Assert.True(server.Running);
                Assert.DoesNotContain("Es sind Fehler aufgetreten", server.Log());
            }
        }

        [Fact]
        public void UnknownImporterAndExporterClassesAreLoggedAsErrors()
        {
            using (var server = new ServerProcess())
            {
                // Neither class exists, so loading each one is expected to log a
                // TypeLoadException.
                server.AppSettings["Importer"] = "Ixlevo.Fehlt";
                server.AppSettings["Exporter"] = "Ixlevo.FehltAuch";
                server.Start();
                server.WaitForLog("Fehler <_importer>: System.TypeLoadException");
                server.WaitForLog("Fehler: <_exporter>System.TypeLoadException");
                Assert.DoesNotContain("Schnittstelle OK", server.Log());
            }
        }

        [Fact]
        public void PurgeDeletesOldFilesFourFolderLevelsDeep()
        {
            using (var server = new ServerProcess())
            {
                // "../app/LogFiles" leads from Data to the log folder beside the executable.
                string[] old = { "../app/LogFiles/alt.log", "ToDevice/a/b/c/d/alt.xml", "FromDevice/alt.xml", "Incoming/alt.txt", "Outcoming/dtaArchiv/alt.dta" };
                // The first path is one folder deeper than the deepest file in old, and a DTA file
                // directly in Outcoming is expected to be kept.
                string[] kept = { "ToDevice/a/b/c/d/e/alt.xml", "Outcoming/alt.dta" };
                foreach (string f in old.Concat(kept))
                {
                    string path = server.DataPath(f);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, "x");
                    // All files are set to 91 days old; only neu.txt keeps the current time.
                    File.SetLastWriteTime(path, DateTime.Now.AddDays(-91));
                }
                File.WriteAllText(server.DataPath("Incoming/neu.txt"), "x");
                // Start returns only after the licence log line, by which point the purge must be
                // done.
                server.Start();
                foreach (string f in old)
                    Assert.False(File.Exists(server.DataPath(f)), f);
                foreach (string f in kept.Concat(new[] { "Incoming/neu.txt" }))
                    Assert.True(File.Exists(server.DataPath(f)), f);
            }
        }
    }
}
