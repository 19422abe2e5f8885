/*
 * Calls the server's settings loader, licence check, log writers, DTA exporter and parsing helpers
 * directly and checks their results against the shipped settings file and hand-built input. The
 * log test writes below LogDir next to the test binaries. The exporter test depends on the
 * settings read by laden sending Outcoming to /tmp/MDEServerTests. Each test loads what it needs
 * itself, so the tests do not depend on one another's order.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using MDEServer.Ixlevo;
using Xunit;

namespace MDEServer.Tests
{
    /// <summary>
    /// The settings, licence and log code and the rules beneath the jobs, called in this process.
    /// They share the static fields of Startup, so they run one after another.
    /// </summary>
    [Collection("Startup")]
    public class InProcessTests
    {
        // Log and Err append "LogFiles" to the application base as it stands, with or without a
        // trailing separator.
        static readonly string LogDir = ServerProcess.Bin + "LogFiles";

        [Fact]
        public void LadenCopiesTheSettingsFileIntoTheStaticFields()
        {
            // Clearing these two fields first means the asserts show that laden wrote them, not
            // that an earlier test left them set.
            Startup.WeLiBelArt = null;
            Startup.RadioCharge = null;
            Startup.laden();
            Assert.Equal("WE", Startup.WeLiBelArt);
            Assert.True(Startup.BoxWeLiBelErstellen);
            Assert.Equal("WA", Startup.WaLiBelArt);
            Assert.Equal("", Startup.WePaBelArt);
            Assert.False(Startup.BoxBelBestellsystem);
            Assert.Equal("1", Startup.RadioCharge);
        }

        [Fact]
        public void BwExKonfigStoreAndLoadRoundTripOverALongerFile()
        {
            // The file holds 20000 characters, more than the stored XML, so the load only parses
            // if Store leaves none of the old tail behind.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, new string('x', 20000));
            var konfig = new BwExKonfig { WeLiBelArt = "WE", BoxWaLiBelTabDatei = true, RadioCharge = "3" };
            konfig.Store(file);
            BwExKonfig loaded = BwExKonfig.Load(file);
            Assert.Equal("WE", loaded.WeLiBelArt);
            Assert.True(loaded.BoxWaLiBelTabDatei);
            Assert.Equal("3", loaded.RadioCharge);
            // Lizenz was never set, so it must come back as null.
            Assert.Null(loaded.Lizenz);
            File.Delete(file);
        }

        [Fact]
        public void LicenceChecksRefuseWithoutAMatchingCode()
        {
            Startup.laden();
            // lizenzAbfrage runs after laden so that it checks the licence data just read; the
            // shipped settings must not count as licensed.
            Startup.lizenzAbfrage();
            Assert.False(Startup.LizenzOK);
            Assert.False(KeyValidator.CheckKey(105, "ABCD-1234-EFGH", "0000-0000-0000"));
            // A short key must give false instead of an exception.
            Assert.False(KeyValidator.CheckKey(105, "ABC-12", ""));
        }

        [Fact]
        public void LogAndErrAppendTimestampedLinesAndRotatePastTheSizeLimit()
        {
            foreach (string ext in new[] { "log", "err" })
            {
                string current = Path.Combine(LogDir, "MDEBServer." + ext);
                // The rotated file is named after today's date as yyMMdd, for example 240315.log.
                string rotated = Path.Combine(LogDir, DateTime.Now.ToString("yyMMdd") + "." + ext);
                // The cast gives both branches one delegate type, so the same steps check both
                // writers.
                Action<string> write = ext == "log" ? (Action<string>)Startup.Log : Startup.Err;
                // Removing today's rotated file first means the later checks see only lines from
                // this run.
                File.Delete(rotated);
                write("Erste Zeile");
                // The log is read with the same code page 850 encoding that ServerProcess.Log
                // uses.
                string[] lines = File.ReadAllLines(current, ServerProcess.Oem);
                // Each line starts with three dot-separated two-digit groups and an hh:mm time.
                Assert.Matches(new Regex(@"^\d\d\.\d\d\.\d\d \d\d:\d\d Erste Zeile$"), lines[lines.Length - 1]);

                // The 1000001 extra characters push the file over the size at which the next write
                // rotates it.
                File.AppendAllText(current, new string('x', 1000001));
                // The line is appended first and the file is rotated afterwards, so the current
                // file is gone and the line ends the day file.
                write("Zeile danach");
                Assert.False(File.Exists(current));
                Assert.EndsWith("Zeile danach" + Environment.NewLine, File.ReadAllText(rotated, ServerProcess.Oem));
                // The next write starts a new current file that holds only this line.
                write("Neue Datei");
                Assert.Single(File.ReadAllLines(current));

                // A second rotation on the same day adds to that day's file.
                File.AppendAllText(current, new string('x', 1000001));
                write("Zweite Drehung");
                Assert.False(File.Exists(current));
                string tag = File.ReadAllText(rotated, ServerProcess.Oem);
                // The earlier line is still there, so rotation appends to the day file rather than
                // replacing it.
                Assert.True(tag.Contains("Zeile danach") && tag.EndsWith("Zweite Drehung" + Environment.NewLine));
                File.Delete(rotated);
            }
        }

        [Fact]
        public void KeineDateiRemovesTheWorkingFileButKeepsTheArchiveCopy()
        {
            string outcoming = "/tmp/MDEServerTests/Outcoming";
            Directory.CreateDirectory(outcoming);
            Startup.laden();
            Document doc = TestData.Doc("E", "b", "900", TestData.Line("4711", 1, 5));
            // For the name DEV--b900, the archive copy is expected as dtaArchiv/b900.dta.
            Assert.True(new IxlevoExporter().ProcessDocument(doc, "DEV--b900"));
            Assert.False(File.Exists(outcoming + "/bel.dta"));
            string archived = File.ReadAllText(outcoming + "/dtaArchiv/b900.dta", ServerProcess.Oem);
            // The az field of the first POS record carries the line's quantity, 5.
            Assert.Equal("5", TestData.Field(TestData.Of(TestData.Records(archived), "POS")[0], "az"));
            Directory.Delete("/tmp/MDEServerTests", true);
        }

        [Fact]
        public void LineParserReadsFixedWidthsAndThrowsOnShortLinesAndBlankNumbers()
        {
            // The string is 11 characters long: "AB" at 0, "12,5" at 4 to 7, and "X" at 10.
            var lp = new LineParser("AB  12,5  X");
            Assert.Equal("AB", lp.GetNext(4));
            // The six characters "12,5  " are read as 12.5, so the comma counts as the decimal
            // point.
            Assert.Equal(12.5m, lp.GetNextAsDecimal(6));
            // The index is 4 + 6 = 10.
            Assert.Equal(10, lp.CurrentIndex);
            // Only one character is left at index 10, so asking for 5 goes past the end.
            Assert.Throws<ArgumentOutOfRangeException>(() => lp.GetNext(5));
            lp.MoveTo(2);
            // Characters 2 and 3 are blank and do not parse as a number.
            Assert.Throws<FormatException>(() => lp.GetNextAsDecimal(2));
            lp.MoveTo(4);
            // The rest from index 4 is "12,5  X", and the X makes it fail.
            Assert.Throws<FormatException>(() => lp.GetRestAsDecimal());
        }

        [Fact]
        public void DtaLinePutsTheSeparatorBeforeEveryFieldAndASpaceAfterValues()
        {
            var dta = new IxlevoDTALine(false);
            dta.Add("SKZ");
            dta.Add("af", "4711");
            // The separator comes before every field, and a value gets a trailing space while a
            // bare keyword does not.
            Assert.Equal("\u25A0SKZ\u25A0af\u25A04711 ", dta.GetLine());
            var tab = new IxlevoDTALine(true);
            tab.Add("POS");
            tab.Add("");
            // Adding an empty value still writes its tab separator.
            Assert.Equal("\tPOS\t", tab.GetLine());
        }

        [Fact]
        public void WeighedLinesTurnGramsIntoKilogramsUnlessCartonsAreCompared()
        {
            // With GewichtJN set to J, 2500 becomes 2.5 and 1250 becomes 1.25, which is grams
            // divided by 1000.
            var pl = new DocumentParseLine { PositionsNr = "1", BestellMenge = "2500", LieferMenge = "1250", GewichtJN = "J", KartonVergleichJN = "N" };
            var line = new DocumentLine(pl);
            Assert.True(line.GewichtJN);
            Assert.Equal(2.5m, line.BestellMenge);
            Assert.Equal(1.25m, line.LieferMenge);
            pl.KartonVergleichJN = "J";
            // With KartonVergleichJN set to J, the quantity stays at 1250 even for a weighed line.
            Assert.Equal(1250m, new DocumentLine(pl).LieferMenge);
            pl.GewichtJN = "N";
            pl.KartonVergleichJN = "N";
            Assert.Equal(1250m, new DocumentLine(pl).LieferMenge);
        }
    }
}
