/*
 * Runs one server whose settings map export field codes and switch on extra pallet documents and
 * the order, stock move and inventory layouts. It then hands captured documents to that server and
 * checks what the export writes. Each test builds a document, places it with Export, waits for it,
 * and parses the archive copy Outcoming/dtaArchiv/<Belegart><BelegNr>.dta into records whose
 * fields are read by code with Field. Every document has its own BelegNr, so one test's archive
 * file is never another's on the shared server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static MDEServer.Tests.TestData;

namespace MDEServer.Tests
{
    public sealed class ExportServer : ServerFixture
    {
        /// <summary>
        /// The tests confirm that the codes given here (gw, az, pa) are where weight, quantity and
        /// pallet appear. The BelArt, Gruppe, Adresse and Lager settings give the document kinds,
        /// groups, addresses and stores expected below.
        /// </summary>
        public ExportServer()
        {
            var s = Server.Settings;
            s["BoxWeLiChargenImp"] = "true"; s["WeLiGewicht"] = "gw"; s["BoxWeLiGewicht"] = "true";
            s["BoxWePaBelErstellen"] = "true"; s["WePaBelArt"] = "WP"; s["WePaMenge"] = "az"; s["BoxWePaMenge"] = "true";
            s["WePaPalette"] = "pa"; s["BoxWePaPalette"] = "true"; s["BoxWePaChargenImp"] = "true";
            s["BoxWaPaBelErstellen"] = "true"; s["WaPaBelArt"] = "AP"; s["WaPaMenge"] = "az"; s["BoxWaPaMenge"] = "true";
            s["AufberBelArt"] = "AU"; s["AufberBelGruppe"] = "02";
            s["LgZuBelArt"] = "LZ"; s["LgZuBelGruppe"] = "03"; s["LgZuAdresse"] = "70000"; s["LgZuLager"] = "HL";
            s["LgAbBelArt"] = "LA"; s["LgAbAdresse"] = "70001"; s["LgUmBelArt"] = "LU"; s["LgUmAdresse"] = "70002";
            s["BoxInvLager"] = "true"; s["BelNrLieferant"] = "80000";
            Server.Start();
        }
    }

    /// <summary>Captured documents placed in FromDevice\Processing of a running server.</summary>
    public class ExportTests : IClassFixture<ExportServer>
    {
        readonly ServerProcess _server;

        public ExportTests(ExportServer fixture) { _server = fixture.Server; }

        /// <summary>Exports the document and returns the records of its archive copy.</summary>
        List<string[]> Export(Document doc)
        {
            // The file name fixes the archive name read next. For example, Belegart b and BelegNr
            // 25 give DEV--b25.xml and dtaArchiv/b25.dta.
            _server.WaitForFile(_server.Export(doc, "DEV--" + doc.Belegart + doc.BelegNr + ".xml"));
            return Records(_server.ReadOem("Outcoming/dtaArchiv/" + doc.Belegart + doc.BelegNr + ".dta"));
        }

        static string[] Pos(List<string[]> records, string artikel, int index = 0)
        {
            // Picks the index-th POS record whose af field is the article. ElementAt throws when
            // there are fewer such records, so a missing position fails the test.
            return Of(records, "POS").Where(r => Field(r, "af") == artikel).ElementAt(index);
        }

        [Fact]
        public void GoodsReceiptWritesTheListAndThePalletDocument()
        {
            DocumentLine charge = Line("4711", 1, 5, "J", Erf("C1", 3, 1), Erf("C2", 2, 2));
            // The weighed line has two captured weights, 1.5 and 2.25, which add up to its
            // quantity of 3.75.
            DocumentLine weighed = Line("4712", 2, 3.75m, "N", Erf("", 1.5m, 1), Erf("", 2.25m, 1));
            weighed.GewichtJN = true;
            weighed.Kartons = 2;
            List<string[]> records = Export(Doc("E", "b", "25", charge, weighed));

            // bel.dta has the same content as its archive copy. The licence error is expected in
            // the log and does not stop the export.
            Assert.Equal(_server.ReadOem("Outcoming/dtaArchiv/b25.dta"), _server.ReadOem("Outcoming/bel.dta"));
            _server.WaitForLog("FEHLER, MDE-Server nicht lizenziert!");
            List<string[]> heads = Of(records, "BEL");
            // The receipt WE is followed by the pallet document WP, as BoxWePaBelErstellen with
            // WePaBelArt WP asks.
            Assert.Equal(new[] { "WE", "WP" }, heads.Select(h => Field(h, "ac")));
            Assert.Equal("25", Field(heads[0], "cj"));
            Assert.Equal("5", Field(Pos(records, "4711"), "az"));
            // With GewichtJN set, az carries Kartons 2 and gw carries the weight 3,75, written
            // with a decimal comma.
            Assert.Equal(new[] { "2", "3,75" }, new[] { Field(Pos(records, "4712"), "az"), Field(Pos(records, "4712"), "gw") });
            // ah lists each captured weight with three decimals after an asterisk, so 1.5 and 2.25
            // give *1,500 *2,250.
            Assert.Contains(Of(records, "POS"), r => Field(r, "ah") == "*1,500 *2,250");
            var charges = Of(records, "CHZ").Select(r => Field(r, "aa") + "=" + Field(r, "ab")).ToList();
            // The article number is padded to ten characters before the charge. Each charge
            // appears twice, once in WE and once in WP.
            Assert.Equal(new[] { "4711      C1=3", "4711      C1=3", "4711      C2=2", "4711      C2=2" }, charges.OrderBy(c => c));
            string[] pallet2 = Of(records, "POS").Single(r => Field(r, "pa") == "2");
            // Pallet 2 has a position of its own in the pallet document, carrying C2's quantity 2.
            Assert.Equal("2", Field(pallet2, "az"));
        }

        [Fact]
        public void GoodsIssueMergesLinesPerPosition()
        {
            List<string[]> records = Export(Doc("A", "A", "26",
                Line("4711", 1, 3, "N", Erf("", 3, 1)), Line("4711", 1, 2, "N", Erf("", 2, 1)), Line("4800", 2, 1, "N", Erf("", 1, 2))));
            Assert.Equal(new[] { "WA", "AP" }, Of(records, "BEL").Select(h => Field(h, "ac")));
            // Two lines of 4711 on position 1, with quantities 3 and 2, are merged into one
            // position of 5.
            Assert.Equal("5", Field(Pos(records, "4711"), "az"));
            Assert.Equal("1", Field(Pos(records, "4800"), "az"));
            // The second POS for 4711, in the pallet document AP, also carries 5.
            Assert.Equal("5", Field(Pos(records, "4711", 1), "az"));
        }

        [Fact]
        public void OrderWithAddress69999TakesTheAddressFromSysInfoIni()
        {
            // SysInfo.ini supplies BWADRESSE 12345, which replaces the document's address 69999 in
            // the export.
            File.WriteAllText(_server.DataPath("Incoming/SysInfo.ini"), "[System]\r\nBWADRESSE=12345\r\nENDE=1\r\n");
            Document doc = Doc("B", "A", "27", Line("4711", 1, 4));
            doc.AdresseNr = "69999";
            List<string[]> records = Export(doc);
            Assert.Equal("12345", Field(Of(records, "ADR")[0], "aa"));
            string[] head = Of(records, "BEL")[0];
            // AU and group 02 come from AufberBelArt and AufberBelGruppe, and ae carries the
            // address taken from the ini.
            Assert.Equal(new[] { "AU", "02", "12345" }, new[] { Field(head, "ac"), Field(head, "jh"), Field(head, "ae") });
            Assert.Equal("AU", Field(Pos(records, "4711"), "ac"));
        }

        [Fact]
        public void DeliveryNoteKeepsItsAddressAndOrderFromProposalUsesTheSupplier()
        {
            DocumentLine serial = Line("4713", 2, 2, "S", Erf("SN1", 1), Erf("SN2", 1));
            List<string[]> note = Export(Doc("B", "L", "271", Line("4711", 1, 4), serial));
            // The delivery note keeps its address 10001, and its head carries kind L with group
            // 01.
            Assert.Equal("10001", Field(Of(note, "ADR")[0], "aa"));
            Assert.Equal(new[] { "L", "01" }, new[] { Field(Of(note, "BEL")[0], "ac"), Field(Of(note, "BEL")[0], "jh") });
            // The serial line S writes one SNZ record per captured serial number, in capture
            // order.
            Assert.Equal(new[] { "SN1", "SN2" }, Of(note, "SNZ").Select(r => Field(r, "aa")));

            List<string[]> order = Export(Doc("B", "b", "272", Line("4711", 1, 4)));
            // The order from proposal b takes BelNrLieferant 80000 as the address in both ADR and
            // BEL.
            Assert.Equal("80000", Field(Of(order, "ADR")[0], "aa"));
            Assert.Equal("80000", Field(Of(order, "BEL")[0], "ae"));
        }

        [Fact]
        public void OrderProposalWritesDbk47()
        {
            List<string[]> records = Export(Doc("B", "v", "28", Line("4711", 1, 6)));
            string index = Field(Of(records, "DBK47")[0], "aa");
            string[] pos = Of(records, "DBP47").Single();
            Assert.Equal(new[] { index, "4711", "6" }, new[] { Field(pos, "aa"), Field(pos, "a003"), Field(pos, "a005") });
            // DBP47 refers back to its DBK47 head by the same ten-character index.
            Assert.Equal(10, index.Length);
        }

        [Fact]
        public void InventoryPreCaptureAndBookingWithCharges()
        {
            Document pre = Doc("B", "V", "29", Line("4711", 1, 7, "J", Erf("C1", 7)), Line("4711", 2, 5, "J", Erf("C2", 5)));
            pre.AdresseNr = "14122026";
            pre.Frei2 = "12345678";
            pre.Frei1 = "ZL1";
            List<string[]> records = Export(pre);
            List<string[]> lines = Of(records, "DBP25");
            // aa joins BelegNr 29, right-aligned in ten characters; AdresseNr and Frei2, each
            // split by dots into 2, 2 and 4 digits; and Frei1 ZL1.
            Assert.Equal("        2914.12.202612.34.5678ZL1", Field(lines[0], "aa"));
            // The second article line is record 3, not 1, because its two charge records follow
            // the first line.
            Assert.Equal(new[] { "4711", "7", "5" }, new[] { Field(lines[0], "a001"), Field(lines[0], "a004"), Field(lines[3], "a004") });
            // The charges of the article are summed over its lines and written once after each of them.
            Assert.Equal(6, lines.Count);
            foreach (int after in new[] { 1, 4 })
                Assert.Equal(new[] { "4711      C1=7=2", "4711      C2=5=2" },
                    lines.Skip(after).Take(2).Select(r => Field(r, "a006") + "=" + Field(r, "a004") + "=" + Field(r, "a028")).OrderBy(x => x));

            Document booking = Doc("B", "i", "30", Line("4711", 1, 3, "J", Erf("C1", 3)));
            booking.Frei2 = "12345678";
            records = Export(booking);
            string[] inv = Of(records, "INV").Single();
            // The booking i writes one INV record. As in the pre-capture, Frei2 12345678 appears
            // as 12.34.5678, here in bs.
            Assert.Equal(new[] { "4711", "3", "L1", "12.34.5678" }, new[] { Field(inv, "af"), Field(inv, "az"), Field(inv, "at"), Field(inv, "bs") });
            Assert.Equal("3", Field(Of(records, "CHZ").Single(), "ab"));
        }

        [Fact]
        public void DevicesTextsAndStockMoves()
        {
            DocumentLine device = Line("4711", 1, 1);
            device.Frei1 = "PRJ1";
            string[] prj = Of(Export(Doc("B", "G", "301", device)), "PRJ").Single();
            // In document G, a line with Frei1 gives a PRJ record with Frei1 in aa, L1 in field 70
            // and Stk in field 99.
            Assert.Equal(new[] { "PRJ1", "L1", "Stk" }, new[] { Field(prj, "aa"), Field(prj, "70"), Field(prj, "99") });

            string[] text = Export(Doc("B", "T", "302", Line("4711", 1, 2, "N", Erf("C9", 2)))).Single();
            // Document T writes a single record of three padded fields of 25, 25 and 10
            // characters: article, charge and quantity.
            Assert.Equal(new[] { "4711".PadRight(25), "C9".PadRight(25), "2".PadRight(10) }, text);

            DocumentLine zu = Line("4711", 1, 5), ab = Line("4712", 2, 1), um = Line("4713", 3, 2);
            zu.Frei2 = "Z"; ab.Frei2 = "A"; um.Frei2 = "U"; um.Frei1 = "L9";
            List<string[]> moves = Export(Doc("B", "Z", "303", zu, ab, um));
            // The line's Frei2 value Z, A or U chooses the stock receipt, issue or transfer kind
            // LZ, LA or LU, each with its own set address.
            Assert.Equal(new[] { "LZ", "LA", "LU" }, Of(moves, "BEL").Select(h => Field(h, "ac")));
            Assert.Equal(new[] { "70000", "70001", "70002" }, Of(moves, "ADR").Select(h => Field(h, "aa")));
            // The receipt line takes LgZuLager HL. The transfer line carries L1 in at and its
            // Frei1 L9 in au.
            Assert.Equal("HL", Field(Pos(moves, "4711"), "at"));
            Assert.Equal(new[] { "L1", "L9" }, new[] { Field(Pos(moves, "4713"), "at"), Field(Pos(moves, "4713"), "au") });
        }

        [Fact]
        public void ADocumentThatThrowsLandsInError()
        {
            // A charge line captured without a charge throws after the document's files were begun.
            Document broken = Doc("B", "L", "39", Line("4711", 1, 1, "J", Erf(null, 1)));
            // The file lands in Error under the same name that Export gave it, and the log names
            // ProcessOutgoingFiles.
            _server.WaitForFile("FromDevice/Error/" + Path.GetFileName(_server.Export(broken, "DEV--L39.xml")));
            _server.WaitForLog("Fehler <ProcessOutgoingFiles>");
            Assert.False(File.Exists(_server.DataPath("FromDevice/Processed/DEV--L39.xml")));

            DocumentLine device = Line("4711", 1, 1);
            device.Frei1 = "PRJ1";
            // The next document's archive holds nothing but its PRJ record, so nothing begun for
            // L39 was carried into it.
            Assert.Equal(new[] { "PRJ" }, Export(Doc("B", "G", "40", device)).Select(r => Field(r, "SKZ")));
        }
    }
}
