/*
 * Serializable records that GetNextArtStamm in MDECommunication reads from ART*.xml files in a
 * device's ToDevice folder, setting ServerFileName to each file's base name; Saetze holds the
 * Artikel entries.
 */
namespace MDEServer
{
    using System;

    [Serializable()]
    public class ArtStamm
    {
        public ArtStamm()
        {
        }

        public string DeviceID;
        public string ServerFileName;

        public Artikel[] Saetze;
    }

    [Serializable()]
    public class Artikel
    {
        public string ArtikelNr;
        public string ArtikelText;
        public string MengenEinheit;
        public string SeriennummerJN;

        public string ChargeJN;

        public string Lagerort;

        public decimal EkBetrag;
        public decimal VkPreis1;
        public decimal VkPreis2;

        public string LagerAbbuchung;
        public string LagerZugang;
    }
}
