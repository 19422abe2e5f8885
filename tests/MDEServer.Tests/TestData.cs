using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace MDEServer.Tests
{
    /// <summary>Builds ERP export lines and captured documents, and reads DTA files.</summary>
    public static class TestData
    {
        public static string F(object value, int width)
        {
            return Convert.ToString(value).PadRight(width).Substring(0, width);
        }

        /// <summary>One position line of a BELPOS export in its fixed-width layout.</summary>
        public static string Belpos(string artikel, string belegart, string belegNr, string pos, string menge, string gewichtJN = "N")
        {
            return F(artikel, 25) + F("01", 2) + F(belegart, 1) + F(belegNr, 8) + F("007", 3) + F("10001", 8)
                + F(pos, 6) + F(pos, 6) + F("Text " + artikel, 30) + F("L1", 8) + F(menge, 8) + F(menge, 8)
                + F("Stk", 5) + F("N", 1) + F(gewichtJN, 1) + F(menge, 8) + F("N", 1) + F("", 1)
                + F("1", 4) + F("1,50", 10) + F("2,50", 10) + F("LB-1", 12) + F("ID1", 8) + F("FREI1", 12) + F("FREI2", 12);
        }

        public static Document Doc(string typ, string belegart, string belegNr, params DocumentLine[] lines)
        {
            return new Document
            {
                Typ = typ, Belegart = belegart, BelegNr = belegNr, Beleggruppe = "01", Bedienernr = "007",
                AdresseNr = "10001", IdentNummer = "ID1", Frei1 = "", Frei2 = "", Text1 = "", Text2 = "",
                DeviceID = "DEV", Lines = lines
            };
        }

        public static DocumentLine Line(string artikel, int pos, decimal menge, string chargeJN = "N", params ErfassungsVorgang[] erfassungen)
        {
            return new DocumentLine
            {
                Artikelnummer = artikel, PositionsNr = pos, InternePositionsNr = pos.ToString(), LieferMenge = menge,
                BestellMenge = menge, UrsprungsMenge = menge, ChargeJN = chargeJN, Lagerort = "L1", Frei1 = "", Frei2 = "",
                MengenEinheit = "Stk", Erfassungen = erfassungen
            };
        }

        public static ErfassungsVorgang Erf(string charge, decimal menge, int palette = 1)
        {
            return new ErfassungsVorgang(charge, menge, 1, palette, "DE", "P9", 0);
        }

        public static void WriteXml<T>(T obj, string path)
        {
            using (FileStream fs = File.Create(path))
                new XmlSerializer(typeof(T)).Serialize(fs, obj);
        }

        public static T ReadXml<T>(string path)
        {
            using (FileStream fs = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
        }

        /// <summary>The records of a DTA or tab file: tab lines split at the tab, all others at the DTA separator.</summary>
        public static List<string[]> Records(string content)
        {
            return content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Substring(1).Split(l[0] == '\t' ? '\t' : '\u25A0')).ToList();
        }

        /// <summary>The value behind a keyword in a DTA record, without its trailing space.</summary>
        public static string Field(string[] record, string key)
        {
            int i = Array.IndexOf(record, key);
            return i < 0 || i + 1 >= record.Length ? null : record[i + 1].TrimEnd();
        }

        /// <summary>The DTA records of one kind (SKZ value), e.g. "POS" or "CHZ".</summary>
        public static List<string[]> Of(List<string[]> records, string skz)
        {
            return records.Where(r => Field(r, "SKZ") == skz).ToList();
        }
    }
}
