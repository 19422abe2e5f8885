/*
 * Drops ERP export files into Incoming of a running server and checks what the import makes of
 * them: device XML under ToDevice/<device>, moves into Incoming/Processed, started programs and
 * log lines. Text files carry the device key on their first line and fixed-layout records after
 * it. The fixture writes a billing licence file before Start, and the licence tests rely on it.
 * ImportRefusalTests starts and disposes a server of its own for refused input and a broken
 * palm.xml.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static MDEServer.Tests.TestData;

namespace MDEServer.Tests
{
    public sealed class ImportServer : ServerFixture
    {
        public ImportServer()
        {
            // A billing licence file whose code does not fit its hardware id.
            File.WriteAllText(Path.Combine(Server.App, "Abrechng.ini"),
                "[Abrechnung]\r\nHardwareId=ABCD-1234-EFGH\r\nLizenzCodeAuto=0000-0000-0000\r\n[Ende]\r\n");
            Server.Start();
        }
    }

    /// <summary>ERP files dropped into Incoming\New of a running server.</summary>
    public class ImportTests : IClassFixture<ImportServer>
    {
        readonly ServerProcess _server;

        public ImportTests(ImportServer fixture) { _server = fixture.Server; }

        [Fact]
        public void BelposBecomesOneDocumentPerDocumentKey()
        {
            // The first line, DEVI, names the target device. Records with the same Belegart and
            // BelegNr form one document, so three of the four records become b1501 and one becomes
            // X1502.
            _server.Drop("BELPOS15.TXT", "DEVI\r\n"
                + Belpos("4711", "b", "1501", "1", "12") + "\r\n"
                + Belpos("4712", "b", "1501", "2", "2500", gewichtJN: "J") + "\r\n"
                + Belpos("4713", "X", "1502", "1", "1") + "\r\n"
                + Belpos("4714", "b", "1501", "3", "1").Substring(0, 174).TrimEnd() + "\r\n");
            // The fourth record, cut to 174 characters with its trailing spaces trimmed, still
            // joins b1501 as article 4714.
            Document receipt = _server.WaitForXml<Document>("ToDevice/DEVI/b1501.xml");
            // Belegart b is delivered as Typ E and X stays Typ X. In the next test, L becomes Typ
            // A.
            Assert.Equal("E", receipt.Typ);
            Assert.Equal("DEVI", receipt.DeviceID);
            Assert.Equal(new[] { "4711", "4712", "4714" }, receipt.Lines.Select(l => l.Artikelnummer));
            Assert.Equal(12m, receipt.Lines[0].LieferMenge);
            // With gewichtJN J the quantity 2500 is read as 2.5, that is, divided by 1000. Without
            // it, 12 stays 12.
            Assert.Equal(2.5m, receipt.Lines[1].LieferMenge);
            Assert.Equal(1.5m, receipt.Lines[0].EkPreis);
            Assert.Equal("X", _server.WaitForXml<Document>("ToDevice/DEVI/X1502.xml").Typ);
            _server.WaitForFile("Incoming/Processed/BELPOS15.TXT");
        }

        [Fact]
        public void FilesInASubfolderOfNewAreImportedToo()
        {
            // Filiale1 is passed to Drop as the subfolder of New, and the file is still imported.
            _server.Drop("BELPOS16.TXT", "DEVU\r\n" + Belpos("4711", "L", "1601", "1", "3") + "\r\n", "Filiale1");
            Assert.Equal("A", _server.WaitForXml<Document>("ToDevice/DEVU/L1601.xml").Typ);
        }

        [Fact]
        public void EanTabBecomesEanCodes()
        {
            // The short line zu kurz between the two records is skipped, so two codes result. The
            // second record ends after its last numeric field and has no serial number text.
            _server.Drop("EANTAB_01.TXT", "DEVI\r\n" + F("4001234567890", 25) + F("4711", 25) + F("6", 8) + F("1", 8)
                + F("10", 8) + F("12", 8) + F("SN1", 25) + "\r\nzu kurz\r\n"
                + F("4001234567891", 25) + F("4712", 25) + F("1", 8) + F("1", 8) + F("1", 8) + "1\r\n");
            EANCodes eans = _server.WaitForXml<EANCodes>("ToDevice/DEVI/EANCODES-01.xml");
            // ServerFileName is the part of EANTAB_01 after the underscore, and the output file is
            // EANCODES-01.xml.
            Assert.Equal("01", eans.ServerFileName);
            Assert.Equal(2, eans.Codes.Length);
            Assert.Equal(new[] { "4712", "" }, new[] { eans.Codes[1].ArtikelNr, eans.Codes[1].Sn });
            EanCode code = eans.Codes[0];
            Assert.Equal("4001234567890", code.Code);
            Assert.Equal("4711", code.ArtikelNr);
            Assert.Equal(6m, code.Menge);
            // Of the four numeric fields 6, 1, 10 and 12, Menge is the first and HarteGrenze the
            // fourth.
            Assert.Equal(12m, code.HarteGrenze);
            Assert.Equal("SN1", code.Sn);
        }

        [Fact]
        public void LagerTabBecomesLagerStamm()
        {
            // A blank line is skipped, and a record whose trailing spaces were cut off is read whole.
            _server.Drop("LAGERTAB_02.TXT", "DEVI\r\n" + F("1", 8) + F("Haupt", 10) + F("HL", 5) + F("Hauptlager Nord", 60) + "\r\n\r\n"
                + F("2", 8) + F("Neben", 10) + F("NL", 5) + "Nebenlager\r\n");
            LagerStamm lager = _server.WaitForXml<LagerStamm>("ToDevice/DEVI/LAGER-02.xml");
            Assert.Equal(2, lager.Saetze.Length);
            Lager l = lager.Saetze[0];
            Assert.Equal("HL", l.Kuerzel);
            Assert.Equal("Hauptlager Nord", l.Bezeichnung);
            Assert.Equal("Nebenlager", lager.Saetze[1].Bezeichnung);
        }

        [Fact]
        public void FirmaBecomesADeviceConfiguration()
        {
            // After the password come ArtLaenge 12, the flags J and N, the inventory password,
            // then N, the language code DE, and the flags J, N and J.
            _server.Drop("FIRMA.TXT", "DEVF\r\n" + F("GEHEIM", 10) + "12JN" + F("INV", 10) + "NDEJNJ\r\n");
            _server.WaitForFile("Incoming/Processed/FIRMA.TXT");
            string file = Directory.GetFiles(_server.DataPath("ToDevice/DEVF"), "Configuration-*.xml").Single();
            DeviceConfiguration config = ReadXml<DeviceConfiguration>(file);
            // The server chooses the configuration's name itself; the test checks only that the
            // file is Configuration-<ServerFileName>.xml.
            Assert.Equal("Configuration-" + config.ServerFileName + ".xml", Path.GetFileName(file));
            DeviceConfigurationEntry e = Assert.Single(config.Entries);
            Assert.Equal("GEHEIM", e.NewValue);
            Assert.Equal("12", e.ArtLaengeValue);
            Assert.Equal("INV", e.KennwortInventurValue);
            Assert.Equal("DE", e.SprachCodeValue);
            Assert.Equal("J", e.PosIndivFeldJNValue);

            // Lines that end inside the inventory password or the language code leave those and later fields empty.
            foreach (string line in new[] { F("GEHEIM", 10) + "12JNINV", F("GEHEIM", 10) + "12JN" + F("INV", 10) + "ND" })
            {
                // Each short line gets its own file and its own device key, both named after the
                // line's length, so Single finds exactly one configuration per device.
                _server.Drop("FIRMA" + line.Length + ".TXT", "DEV" + line.Length + "\r\n" + line + "\r\n");
                _server.WaitForFile("Incoming/Processed/FIRMA" + line.Length + ".TXT");
                file = Directory.GetFiles(_server.DataPath("ToDevice/DEV" + line.Length), "Configuration-*.xml").Single();
                e = ReadXml<DeviceConfiguration>(file).Entries.Single();
                Assert.Equal(new[] { "GEHEIM", "12", "", "" }, new[] { e.NewValue, e.ArtLaengeValue, e.SprachCodeValue, e.PosIndivFeldJNValue });
            }
            // The short FIRMA lines must not stop the server process.
            Assert.True(_server.Running);
        }

        [Fact]
        public void ArtBecomesArtStamm()
        {
            // The article text contains the control character U+0015, which the import drops. The
            // second record stops after its third price, so it lacks the last two fields.
            _server.Drop("ART_03.TXT", "DEVI\r\n" + F("4711", 25) + F("Schraube\u0015 M8", 30) + F("Stk", 5) + "NJ" + F("L1", 8)
                + F("1,25", 9) + F("2,50", 9) + F("2,00", 9) + F("L1", 8) + F("L2", 8) + "\r\n\r\n"
                + F("4712", 25) + F("Mutter", 30) + F("Stk", 5) + "NN" + F("L1", 8) + F("1", 9) + F("2", 9) + "3\r\n");
            ArtStamm art = _server.WaitForXml<ArtStamm>("ToDevice/DEVI/ART-03.xml");
            Assert.Equal(new[] { "4711", "4712" }, art.Saetze.Select(s => s.ArtikelNr));
            Artikel a = art.Saetze[0];
            Assert.Equal("Schraube M8", a.ArtikelText);
            Assert.Equal("J", a.ChargeJN);
            // VkPreis1 is the second price, 2,50, read as 2.5.
            Assert.Equal(2.5m, a.VkPreis1);
            // LagerZugang is the record's last field, L2.
            Assert.Equal("L2", a.LagerZugang);
        }

        [Fact]
        public void AbrechngIniWithAWrongCodeLeavesTheBillingLicenceOff()
        {
            // The log names Abrechng.ini but reports neither a valid billing licence nor a file
            // error, so the mismatched code is detected without failing.
            string log = _server.Log();
            Assert.Contains("Abrechng.ini", log);
            Assert.DoesNotContain("Lizenz Abrechnung ok.", log);
            Assert.DoesNotContain("Fehler in Datei", log);
        }

        [Fact]
        public void SbsFileWithoutTheBillingLicenceIsOnlyMovedToProcessed()
        {
            // Without the billing licence the SBS file is only moved to Processed and the licence
            // message is logged. The Rueckmeldung folder exists all the same.
            _server.Drop("AUF01.SBS", "Abrechnung");
            _server.WaitForFile("Incoming/Processed/AUF01.SBS");
            _server.WaitForLog("Die Lizenz für die Automatische Verarbeitung ist ungültig!");
            Assert.True(Directory.Exists(_server.DataPath("Incoming/Rueckmeldung")));
        }

        [Fact]
        public void SbsScanInfIsMovedToTheWorkingFolderAndSbsScanStarted()
        {
            _server.Drop("SBSSCAN.INF", "Scan");
            _server.WaitFor(() => File.Exists(_server.DataPath("erp-stubs.log")), 30, "SbsScan.exe");
            // SBSSCAN.INF ends up at the data root with its content unchanged, and SbsScan.exe is
            // the program written to erp-stubs.log there.
            Assert.Equal("SbsScan.exe", File.ReadAllText(_server.DataPath("erp-stubs.log")).Trim());
            Assert.Equal("Scan", _server.ReadOem("SBSSCAN.INF"));
        }

        [Fact]
        public void DtaFileIsImportedByTheErpToolInOutcoming()
        {
            _server.Drop("bel7.dta", "\u25A0UEBER\u25A0N");
            string stubLog = _server.DataPath("Outcoming/erp-stubs.log");
            _server.WaitFor(() => File.Exists(stubLog) && File.ReadAllText(stubLog).Contains("bel7.dta"), 30, "bw000632.exe");
            // The dta file is handed to bw000632.exe with IMPAUTO and its name, in Outcoming, and
            // is gone from there once the log reports Done.
            Assert.Contains("bw000632.exe IMPAUTO bel7.dta", File.ReadAllText(stubLog));
            _server.WaitForLog("Done. bel7.dta");
            Assert.False(File.Exists(_server.DataPath("Outcoming/bel7.dta")));
        }

        [Fact]
        public void OtherFilesAreDeletedOnceTheirSizeHeldStill()
        {
            _server.Drop("unbekannt.xyz", "?");
            _server.WaitForLog("Datei gelöscht: ");
            string log = _server.Log();
            // The upper-case name is logged twice: once when its size is first seen (neu), and
            // again when the size has held at 1 byte (seit). The index order checks that the file
            // was handled only after the second of these.
            int neu = log.IndexOf("UNBEKANNT.XYZ ist neu auf 1 Bytes.");
            int seit = log.IndexOf("UNBEKANNT.XYZ seit 1 auf 1 Bytes.");
            int moved = log.IndexOf("unbekannt.xyz", seit + 1);
            Assert.True(neu >= 0 && seit > neu && moved > seit, log);
            // The file is reported as Falsche Dateispezifikation and is kept in neither Processing
            // nor Processed.
            Assert.Contains("Falsche Dateispezifikation", log);
            Assert.False(File.Exists(_server.DataPath("Incoming/Processing/unbekannt.xyz")));
            Assert.False(File.Exists(_server.DataPath("Incoming/Processed/unbekannt.xyz")));
        }

        [Fact]
        public void PalmBackupRunsPalm4AndImportsPalmDta()
        {
            // The test prepares palm.dta and Backup/ScanAppDB.PDB. The server then runs Palm4.exe
            // in Ixlevo/Palm and bw000632.exe with IMPAUTO PALM.DTA in Ixlevo, and removes the
            // PDB.
            File.WriteAllText(_server.DataPath("Ixlevo/palm.dta"), "PALM-DATEN");
            Directory.CreateDirectory(_server.DataPath("Ixlevo/Backup"));
            File.WriteAllText(_server.DataPath("Ixlevo/Backup/ScanAppDB.PDB"), "PDB");
            string erpLog = _server.DataPath("Ixlevo/erp-stubs.log");
            _server.WaitFor(() => File.Exists(erpLog), 30, "bw000632.exe in the ERP folder");
            Assert.Equal("Palm4.exe", File.ReadAllText(_server.DataPath("Ixlevo/Palm/erp-stubs.log")).Trim());
            Assert.Equal("bw000632.exe IMPAUTO PALM.DTA", File.ReadAllText(erpLog).Trim());
            Assert.False(File.Exists(_server.DataPath("Ixlevo/Backup/ScanAppDB.PDB")));
        }
    }

    public class ImportRefusalTests
    {
        [Fact]
        public void ARefusedFileOrAFailedPassLeavesTheWorkerRunning()
        {
            // This test uses a server of its own, disposed at the end of the using block, because
            // it feeds refused input and breaks palm.xml.
            using (var server = new ServerProcess().Start())
            {
                // The EANTAB file names the device ..\x and is refused: the pass logs an error, no
                // folder x appears and the file stays in Processing. The LAGERTAB file dropped
                // with it still reaches DEVR.
                server.Drop("EANTAB_09.TXT", "..\\x\r\n" + F("4001", 25) + F("4711", 25) + F("1", 8) + F("1", 8) + F("1", 8) + F("1", 8) + F("", 25) + "\r\n");
                server.Drop("LAGERTAB_09.TXT", "DEVR\r\n" + F("1", 8) + F("Haupt", 10) + F("HL", 5) + F("Hauptlager", 60) + "\r\n");
                server.WaitForLog("Fehler <ProcessFiles> ");
                server.WaitForXml<LagerStamm>("ToDevice/DEVR/LAGER-09.xml");
                Assert.False(Directory.Exists(server.DataPath("x")));
                // ToDevice holds DEVR and nothing else.
                Assert.Equal(new[] { "DEVR" }, Directory.GetFileSystemEntries(server.DataPath("ToDevice")).Select(Path.GetFileName));
                Assert.True(File.Exists(server.DataPath("Incoming/Processing/EANTAB_09.TXT")));

                // A broken palm.xml fails every pass after the import; the export still runs.
                File.WriteAllText(Path.Combine(server.App, "palm.xml"), "<palm><Ordner>");
                server.WaitForLog("Fehler <ImportExportThread>: System.Xml.XmlException");
                server.WaitForFile(server.Export(Doc("X", "A", "91", Line("4711", 1, 1)), "DEVR--A91.xml"));
                // The process survives the repeated pass failures caused by palm.xml.
                Assert.True(server.Running);
            }
        }
    }
}
