/*
 * Runs one server with a set of export options switched on and checks the files its export writes.
 * The fixture fills AppSettings and Settings before Start. Each test then hands a document to the
 * server, waits for it to be processed and reads the output under Outcoming or the Mandant folder.
 * The three tests share that server and use distinct BelegNr values and file names.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static MDEServer.Tests.TestData;

namespace MDEServer.Tests
{
    public sealed class OptionServer : ServerFixture
    {
        public OptionServer()
        {
            // As the tests below show, OutcomingMitDtaDateiId J puts the source file name into the
            // .dta name, and LaengeArtikelnummer 6 cuts article numbers to six characters.
            Server.AppSettings["OutcomingMitDtaDateiId"] = "J";
            Server.AppSettings["LaengeArtikelnummer"] = "6";
            var s = Server.Settings;
            s["RadioCharge"] = "3"; s["BoxWeLiBelTabDatei"] = "true"; s["BoxWeLiChargenImp"] = "true";
            // OrdnerIxlevoMandant points into the test's data folder, where
            // OrderSystemProposalIsCollectedInDispo prepares Mandant/DISPO.
            s["BoxBelBestellsystem"] = "true"; s["BwBediener"] = "07"; s["OrdnerIxlevoMandant"] = Server.DataPath("Mandant");
            Server.Start();
        }
    }

    /// <summary>The export options and layouts that the settings switch on.</summary>
    public class ExportOptionTests : IClassFixture<OptionServer>
    {
        readonly ServerProcess _server;

        public ExportOptionTests(OptionServer fixture) { _server = fixture.Server; }

        [Fact]
        public void TabLayoutWithRadioCharge3AndShortArticleNumbers()
        {
            Document doc = Doc("E", "b", "31", Line("123456789", 1, 4, "J", Erf("ABCDEFGHIJKLMNOPQRSTUVW", 4)));
            _server.WaitForFile(_server.Export(doc, "DEVO--b31.xml"));
            // This receipt of Typ E is written as bel.tab rather than .dta, and its content must
            // equal the archive copy b31.tab.
            var records = Records(_server.ReadOem("Outcoming/bel.tab"));
            Assert.Equal(_server.ReadOem("Outcoming/dtaArchiv/b31.tab"), _server.ReadOem("Outcoming/bel.tab"));
            Assert.Equal(new[] { "BEL", "WE", "ID1", "31", "01", "10001" }, records[0].Take(6));
            // The article 123456789 appears as its first six characters, 123456.
            Assert.Equal(new[] { "POS", "WE", "1", "123456", "4", "" }, records[1].Take(6));
            // The 23-character charge becomes its first 19 characters followed by the
            // six-character article number 123456, 25 characters in all.
            Assert.Equal(new[] { "CHZ", "", "", "ABCDEFGHIJKLMNOPQRS123456", "4" }, records[2].Take(5));
        }

        [Fact]
        public void DtaDateiIdGoesIntoTheFileName()
        {
            _server.WaitForFile(_server.Export(Doc("B", "L", "32", Line("4711", 1, 1)), "DEVO--L32.xml"));
            // The file name is bel, then the document's file name without .xml, then .dta. No
            // plain bel.dta is written.
            Assert.True(File.Exists(_server.DataPath("Outcoming/belDEVO--L32.dta")));
            Assert.False(File.Exists(_server.DataPath("Outcoming/bel.dta")));
        }

        [Fact]
        public void OrderSystemProposalIsCollectedInDispo()
        {
            string dispo = _server.DataPath("Mandant/DISPO");
            Directory.CreateDirectory(dispo);
            // The ini's bwBediener 07 equals the BwBediener setting. quellDateien selects *.BL_
            // files, and quell_Dateien_Loeschen J asks for them to be deleted after merging into
            // BEST.TXT.
            File.WriteAllText(Path.Combine(dispo, "DatKons.ini"), "bwBediener=07\r\nquellDateien=*.BL_\r\nquell_Dateien_Loeschen=J\r\nzielDatei=BEST.TXT\r\n");
            File.WriteAllText(Path.Combine(dispo, "ALT_.BL_"), "Artikelnummer\tBedarf\r\n0815\t1\r\n");
            _server.WaitForFile(_server.Export(Doc("B", "v", "33", Line("4711", 1, 6)), "DEVO--v33.xml"));
            string[] best = File.ReadAllLines(Path.Combine(dispo, "BEST.TXT"));
            // BEST.TXT holds the header and data line of ALT_.BL_, followed by one line for the
            // new proposal: article 4711, quantity 6, an empty field, then 1.
            Assert.Equal(3, best.Length);
            Assert.StartsWith("Artikelnummer\tBedarf", best[0]);
            Assert.Equal("0815\t1", best[1]);
            Assert.Equal(new[] { "4711", "6", "", "1" }, best[2].Split('\t').Take(4));
            // Only the ini and the result remain, so ALT_.BL_ was removed after the merge.
            Assert.Equal(new[] { "BEST.TXT", "DatKons.ini" }, Directory.GetFiles(dispo).Select(Path.GetFileName).OrderBy(f => f));
        }
    }
}
