/*
 * Tests each remote call a capture device makes against a running server. The class fixture starts
 * one server process and opens a Remoting proxy to it, and each test talks to that proxy and then
 * checks the server's data folders or its log. All tests share that one server, so each uses its
 * own device key (DEVS, DEVF, DEVD and so on) and so its own ToDevice subfolder and file names.
 * Files the server is to serve are written into ToDevice/<device> first and then fetched through
 * the matching GetNext call.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Xunit;

namespace MDEServer.Tests
{
    /// <summary>
    /// Built once for DeviceTests by xUnit. The server is started before the proxy is made.
    /// Activator.GetObject only builds a proxy, so no connection is made until a test's first call.
    /// </summary>
    public sealed class DeviceServer : ServerFixture
    {
        public readonly MDECommunication Client;

        public DeviceServer()
        {
            Server.Start();
            // The client channel uses the default tcp channel name. .NET Remoting refuses a second
            // channel of the same name in one process, so this registration can happen only once
            // per test process.
            ChannelServices.RegisterChannel(new TcpClientChannel(), false);
            Client = (MDECommunication)Activator.GetObject(typeof(MDECommunication), "tcp://127.0.0.1:" + Server.Port + "/MDECommunication.rem");
        }
    }

    /// <summary>The calls a device makes, over the server's real tcp Remoting channel.</summary>
    public class DeviceTests : IClassFixture<DeviceServer>
    {
        readonly ServerProcess _server;
        readonly MDECommunication _client;

        public DeviceTests(DeviceServer fixture)
        {
            _server = fixture.Server;
            _client = fixture.Client;
        }

        /// <summary>
        /// Returns a path inside the device's outgoing folder. The folder is created first so that
        /// WriteXml can write the file the test prepares.
        /// </summary>
        string ToDevice(string device, string file)
        {
            string dir = _server.DataPath("ToDevice/" + device);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, file);
        }

        [Fact]
        public void Ping()
        {
            _client.Ping();
            // Ping returns nothing, so the test proves the call reached the server by waiting for
            // the line the server writes to its log.
            _server.WaitForLog("Ping from client at");
        }

        [Fact]
        public void StoreDocumentHandsTheBatchToTheExporter()
        {
            // Both documents go in one call. Each becomes its own file, named by the device key,
            // two dashes, Belegart and BelegNr: here DEVS--A801.xml and DEVS--A802.xml.
            Document a = TestData.Doc("X", "A", "801", TestData.Line("4711", 1, 3));
            Document b = TestData.Doc("X", "A", "802", TestData.Line("4712", 1, 4));
            _client.StoreDocument("DEVS", new[] { a, b });
            // The stored copy is read back to show that the line content came through Remoting and
            // processing unchanged.
            Document stored = TestData.ReadXml<Document>(_server.WaitForFile("FromDevice/Processed/DEVS--A801.xml"));
            Assert.Equal("4711", stored.Lines[0].Artikelnummer);
            _server.WaitForFile("FromDevice/Processed/DEVS--A802.xml");
            // Storing also leaves a ToDevice folder for the device, although nothing was sent to
            // it.
            Assert.True(Directory.Exists(_server.DataPath("ToDevice/DEVS")));
        }

        [Fact]
        public void AFailingBatchIsRemovedWhole()
        {
            Document good = TestData.Doc("X", "A", "811", TestData.Line("4711", 1, 3));
            // BelegNr 8/12 puts a slash into the file name DEVF--A8/12.xml. This document fails,
            // and the call throws at the client.
            Document bad = TestData.Doc("X", "A", "8/12", TestData.Line("4712", 1, 4));
            Assert.ThrowsAny<Exception>(() => _client.StoreDocument("DEVF", new[] { good, bad }));
            // The pause gives the server time to move any file left behind from the batch, so that
            // the loop below would find it in one of the four folders.
            Thread.Sleep(500);
            foreach (string dir in new[] { "New", "Processing", "Processed", "Error" })
                Assert.False(File.Exists(_server.DataPath("FromDevice/" + dir + "/DEVF--A811.xml")), dir);

            // A move to Processing that fails reaches the device and leaves the document in New.
            Directory.CreateDirectory(_server.DataPath("FromDevice/Processing/DEVF--A813.xml"));
            // A directory with the target file name blocks the move. By then the document has
            // already been written into New.
            Assert.ThrowsAny<Exception>(() => _client.StoreDocument("DEVF", new[] { TestData.Doc("X", "A", "813", TestData.Line("4711", 1, 3)) }));
            Assert.True(File.Exists(_server.DataPath("FromDevice/New/DEVF--A813.xml")));
        }

        [Fact]
        public void GetNextDocumentsServesOnlyDocuments()
        {
            // One document and two files of other kinds share the folder, and only A100.xml may
            // come back.
            TestData.WriteXml(TestData.Doc("A", "A", "100", TestData.Line("4711", 1, 3)), ToDevice("DEVD", "A100.xml"));
            TestData.WriteXml(new EANCodes { Codes = new EanCode[0] }, ToDevice("DEVD", "EANCODES-1.xml"));
            TestData.WriteXml(new DeviceConfiguration(), ToDevice("DEVD", "Configuration-1.xml"));
            Document[] docs = _client.GetNextDocuments("DEVD");
            Assert.Single(docs);
            Assert.Equal("A100", docs[0].ServerFileName);
            Assert.Equal("4711", docs[0].Lines[0].Artikelnummer);
        }

        [Fact]
        public void GetNextEANCodes()
        {
            TestData.WriteXml(new EANCodes { Codes = new[] { new EanCode { Code = "4001234", ArtikelNr = "4711", Menge = 6 } } }, ToDevice("DEVE", "EANCODES-5.xml"));
            EANCodes[] eans = _client.GetNextEANCodes("DEVE");
            // The EANCodes object was written without a ServerFileName. The value EANCODES-5
            // therefore comes from the file name EANCODES-5.xml without its extension.
            Assert.Equal("EANCODES-5", eans[0].ServerFileName);
            Assert.Equal(6m, eans[0].Codes[0].Menge);
        }

        [Fact]
        public void GetNextArtStamm()
        {
            TestData.WriteXml(new ArtStamm { Saetze = new[] { new Artikel { ArtikelNr = "4711", VkPreis1 = 2.5m } } }, ToDevice("DEVA", "ART-7.xml"));
            ArtStamm[] arts = _client.GetNextArtStamm("DEVA");
            Assert.Equal("ART-7", arts[0].ServerFileName);
            Assert.Equal(2.5m, arts[0].Saetze[0].VkPreis1);
        }

        [Fact]
        public void GetNextLagerStamm()
        {
            TestData.WriteXml(new LagerStamm { Saetze = new[] { new Lager { LagerID = "HL", Bezeichnung = "Hauptlager" } } }, ToDevice("DEVL", "LAGER-3.xml"));
            LagerStamm[] lager = _client.GetNextLagerStamm("DEVL");
            Assert.Equal("LAGER-3", lager[0].ServerFileName);
            Assert.Equal("Hauptlager", lager[0].Saetze[0].Bezeichnung);
        }

        [Fact]
        public void GetNextConfigurations()
        {
            TestData.WriteXml(new DeviceConfiguration { Entries = new[] { new DeviceConfigurationEntry { Key = "PASSWORT", NewValue = "geheim" } } }, ToDevice("DEVC", "Configuration-abc.xml"));
            DeviceConfiguration[] configs = _client.GetNextConfigurations("DEVC");
            // The part after the dash need not be a number: Configuration-abc.xml is served as
            // Configuration-abc.
            Assert.Equal("Configuration-abc", configs[0].ServerFileName);
            Assert.Equal("geheim", configs[0].Entries[0].NewValue);
        }

        [Fact]
        public void ConfirmDocumentsArchivesTheFileAndRefusesBadNames()
        {
            TestData.WriteXml(TestData.Doc("A", "A", "200"), ToDevice("DEVK", "A200.xml"));
            // A200 is moved into the device's Processed subfolder. The unknown name fehlt does not
            // make the call throw; it is only logged, as the checks below show.
            _client.ConfirmDocuments("DEVK", new[] { "A200", "fehlt" });
            Assert.True(File.Exists(_server.DataPath("ToDevice/DEVK/Processed/A200.xml")));
            Assert.False(File.Exists(_server.DataPath("ToDevice/DEVK/A200.xml")));
            _server.WaitForLog("[DEVK] File does not exist.");
            // Device keys and document names that reach outside the device folder (.., ., ..\x,
            // ../../FromDevice/x) are refused with an exception. The last check shows that ..\x
            // did not create a folder x at the data root.
            Assert.ThrowsAny<Exception>(() => _client.ConfirmDocuments("..", new[] { "A200" }));
            Assert.ThrowsAny<Exception>(() => _client.ConfirmDocuments("DEVK", new[] { "../../FromDevice/x" }));
            Assert.ThrowsAny<Exception>(() => _client.GetNextDocuments("."));
            Assert.ThrowsAny<Exception>(() => _client.ConfirmDocuments("..\\x", new[] { "A200" }));
            Assert.False(Directory.Exists(_server.DataPath("x")));
        }
    }
}
