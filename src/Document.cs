/*
 * Serializable document model exchanged with devices and written as XML by MDECommunication and
 * ImportExport. A Document is built from a header DocumentParseLine with room for a fixed number
 * of positions, and AddLine then fills the Lines array in order, using MaxPos as the next free
 * slot. Each DocumentLine parses its numbers from the parse line's strings. An ErfassungsVorgang
 * holds one set of Charge, Menge, Kartons, Palette, LaenderCode, PersonalNr and Gewicht within a
 * line's Erfassungen.
 */
namespace MDEServer
{
    using System;

    [Serializable()]
    public class Document
    {
        public Document() 
        { 
        }

        /// <summary>
        /// Copies the header fields and sizes Lines for exactly positions lines; Typ, DeviceID,
        /// ServerFileName and Passwort are left unset.
        /// </summary>
        public Document(DocumentParseLine pl, int positions) 
        {
            this.Beleggruppe = pl.Beleggruppe;
            this.Belegart = pl.Belegart;
            this.BelegNr = pl.BelegNr;
            this.Bedienernr = pl.Bedienernr;
            this.AdresseNr = pl.AdresseNr;
            this.BelegnummerLieferant = pl.BelegnummerLieferant;
            this.IdentNummer = pl.IdentNummer;
            this.Frei1 = pl.Frei1;
            this.Frei2 = pl.Frei2;

            this.Text1 = pl.Text1;
            this.Text2 = pl.Text2;
            
            this.Lines = new DocumentLine[positions];
        }

        /// <summary>
        /// Writes at index MaxPos and then advances it, so with positions 3 the fourth call throws
        /// IndexOutOfRangeException.
        /// </summary>
        public void AddLine(DocumentParseLine pl)
        {
            this.Lines[MaxPos] = new DocumentLine(pl);

            this.MaxPos++;
        }

        public string Beleggruppe;
        public string Belegart;
        public string BelegNr;

        public string Bedienernr;
        public string AdresseNr;

        public string BelegnummerLieferant;
        public int MaxPos = 0;
        public string IdentNummer;
        public string Frei1;
        public string Frei2;

        public string Typ;
        public string DeviceID;

        public string ServerFileName;
        public string Passwort;

        /// <summary>
        /// Starts empty, so a Document made by the parameterless constructor has zero lines rather
        /// than null.
        /// </summary>
        public DocumentLine[] Lines = new DocumentLine[0];

        public bool OverrideUnterbelieferung;

        public string Text1;
        public string Text2;
    }

    [Serializable()]
    public class DocumentLine
    {
        public DocumentLine() {}

        public DocumentLine(DocumentParseLine pl)
        {
            this.Artikelnummer = pl.Artikelnummer;
            // Int32.Parse and decimal.Parse throw on empty or non-numeric text, and decimal.Parse
            // reads the text with the current culture's separators.
            this.PositionsNr = Int32.Parse(pl.PositionsNr);
            this.InternePositionsNr = pl.InternePositionsNr;
            this.Artikeltext = pl.Artikeltext;
            this.Lagerort = pl.Lagerort;
            BestellMenge = decimal.Parse(pl.BestellMenge);
            LieferMenge = decimal.Parse(pl.LieferMenge);
            this.MengenEinheit = pl.MengenEinheit;
            this.ChargeJN = pl.ChargeJN;
            // Only an exact J sets either flag; N, j or null give false.
            this.GewichtJN = (pl.GewichtJN == "J");
            this.KartonVergleichJN = pl.KartonVergleichJN == "J";
            // With GewichtJN true and KartonVergleichJN false, a LieferMenge of 2500 becomes 2.5
            // and a BestellMenge of 1000 becomes 1; with both flags set the values stay as parsed.
            if (this.GewichtJN && !this.KartonVergleichJN)
            {
                // Gewicht in Gramm wird in Kilogramm umgerechnet!
                this.LieferMenge /= 1000;
                this.BestellMenge /= 1000;
            }
            this.UrsprungsMenge = pl.UrsprungsMenge;
            // Toleranz is always reset to zero here, and BetaetigteMenge and Kartons keep their
            // default of zero.
            this.Toleranz = 0; 
            this.ZeilenNummer = pl.ZeilenNummer;
            this.EkPreis = pl.EkPreis;
            this.VkPreis = pl.VkPreis;

            this.IdentNummer = pl.IdentNummer;
            this.Frei1 = pl.Frei2;
            this.Frei2 = pl.Text2;
        }

        public string Artikelnummer;

        public int PositionsNr;
        public string InternePositionsNr;

        public string Artikeltext;
        public string Lagerort;

        public decimal BestellMenge;
        public decimal BetaetigteMenge; 
        public decimal LieferMenge;
        public string MengenEinheit;

        public int Kartons;

        public string ChargeJN;
        public bool GewichtJN;
        public decimal UrsprungsMenge;
        public double Toleranz;

        public string ZeilenNummer;

        public decimal EkPreis;
        public decimal VkPreis;

        public string IdentNummer;
        public string Frei1;
        public string Frei2;

        /// <summary>
        /// Starts as an empty array, not null.
        /// </summary>
        public ErfassungsVorgang[] Erfassungen = new ErfassungsVorgang[0];

        public bool KartonVergleichJN;

        public bool OverrideUeberbelieferung;

        public int BelPosId;
    }

    [Serializable()]
    public class ErfassungsVorgang
    {
        public ErfassungsVorgang() { }
        public ErfassungsVorgang(string chargennummer, decimal liefermenge, int kartonanzahl, int palettennummer,
            string laender_Code, string personal_Nr, decimal _gewicht) 
        {
            this.Charge = chargennummer;
            this.Menge = liefermenge;
            this.Kartons = kartonanzahl;
            this.Palette = palettennummer;
            this.LaenderCode = laender_Code;
            this.PersonalNr = personal_Nr;
            this.Gewicht = _gewicht;
        }

        public string Charge;
        public decimal Menge;
        public int Kartons;
        public int Palette;
        public string LaenderCode;
        public string PersonalNr;
        public decimal Gewicht;
    }
}
