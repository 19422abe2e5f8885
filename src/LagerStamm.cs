/*
 * Serializable records that GetNextLagerStamm reads from LAGER*.xml files in a device's ToDevice
 * folder, setting ServerFileName to each file's base name.
 */
namespace MDEServer
{
    using System;

    [Serializable()]
    public class LagerStamm
    {
        public LagerStamm() { }

        public string DeviceID;
        public string ServerFileName;
        public Lager[] Saetze;
    }

    [Serializable()]
    public class Lager
    {
        public string LagerID;
        public string KurzName;
        public string Kuerzel;
        public string Bezeichnung;
    }
}
