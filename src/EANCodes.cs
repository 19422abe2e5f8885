/*
 * Serializable container that GetNextEANCodes reads from EANCODES-*.xml files in a device's
 * ToDevice folder, setting ServerFileName to each file's base name.
 */
namespace MDEServer
{
    using System;

    [Serializable()]
    public class EANCodes
    {
        public EANCodes() { }

        public string DeviceID;
        public string ServerFileName;

        public EanCode[] Codes;
    }

    [Serializable()]
    public class EanCode
    {
        public string Code;
        public string ArtikelNr;
        public decimal Menge;
        public decimal UnterGrenze;
        public decimal OberGrenze;
        public decimal HarteGrenze;
        public string Sn;
    }
}
