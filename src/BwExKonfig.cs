/*
 * Holds the export settings as a flat set of public fields and stores them as XML through
 * XmlSerializer: Load builds a new object from a file, and Store writes the current object back,
 * replacing the file. Many string fields have a bool partner of the same name prefixed with Box.
 * The fields are grouped by the prefixes WeLi, WePa, WaLi, WaPa, Lg, Aufber and WaLs. GetInfo
 * reads one WMI property of a Win32 class, and HwId joins several such values into a short machine
 * identifier.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Management;

/// <summary>
/// XmlSerializer maps each public field to an XML element of the same name. If a field is renamed,
/// existing files silently lose that value on Load.
/// </summary>
public class BwExKonfig
{
    public string WeLiBelArt;
    public string WeLiBelGruppe;
    public string WeLiIndivFeldBel;
    public bool BoxWeLiIndivFeldBel;
    public string WeLiText1Bel;
    public bool BoxWeLiText1Bel;
    public string WeLiText2Bel;
    public bool BoxWeLiText2Bel;
    public string WeLiMenge;
    public bool BoxWeLiMenge;
    public string WeLiGewicht;
    public bool BoxWeLiGewicht;
    public string WeLiPalette;
    public bool BoxWeLiPalette;
    public string WeLiUrMenge;
    public bool BoxWeLiUrMenge;
    public string WeLiEinzPreis;
    public bool BoxWeLiEinzPreis;
    public string WeLiEkBetrag;
    public bool BoxWeLiEkBetrag;
    public string WeLiBediener;
    public bool BoxWeLiBediener;
    public string WeLiIndivFeldPos;
    public bool BoxWeLiIndivFeldPos;
    public string WeLiText1Pos;
    public bool BoxWeLiText1Pos;
    public bool BoxWeLiPosMitNullMe;
    public bool BoxWeLiBelNrBeibehalten;
    public bool BoxWeLiChargenImp;
    public bool BoxWeLiBelErstellen;
    public bool BoxWeLiBelTabDatei;
    public bool BoxWeLiBelAufloesen;
    public string WePaBelArt;
    public string WePaBelGruppe;
    public string WePaIndivFeldBel;
    public bool BoxWePaIndivFeldBel;
    public string WePaText1Bel;
    public bool BoxWePaText1Bel;
    public string WePaText2Bel;
    public bool BoxWePaText2Bel;
    public string WePaMenge;
    public bool BoxWePaMenge;
    public string WePaGewicht;
    public bool BoxWePaGewicht;
    public string WePaPalette;
    public bool BoxWePaPalette;
    public string WePaUrMenge;
    public bool BoxWePaUrMenge;
    public string WePaEinzPreis;
    public bool BoxWePaEinzPreis;
    public string WePaEkBetrag;
    public bool BoxWePaEkBetrag;
    public string WePaBediener;
    public bool BoxWePaBediener;
    public string WePaIndivFeldPos;
    public bool BoxWePaIndivFeldPos;
    public string WePaText1Pos;
    public bool BoxWePaText1Pos;
    public bool BoxWePaPosMitNullMe;
    public bool BoxWePaBelNrBeibehalten;
    public bool BoxWePaChargenImp;
    public bool BoxWePaBelErstellen;
    public string WaLiBelArt;
    public string WaLiBelGruppe;
    public string WaLiIndivFeldBel;
    public bool BoxWaLiIndivFeldBel;
    public string WaLiText1Bel;
    public bool BoxWaLiText1Bel;
    public string WaLiText2Bel;
    public bool BoxWaLiText2Bel;
    public string WaLiMenge;
    public bool BoxWaLiMenge;
    public string WaLiGewicht;
    public bool BoxWaLiGewicht;
    public string WaLiPalette;
    public bool BoxWaLiPalette;
    public string WaLiUrMenge;
    public bool BoxWaLiUrMenge;
    public string WaLiEinzPreis;
    public bool BoxWaLiEinzPreis;
    public string WaLiEkBetrag;
    public bool BoxWaLiEkBetrag;
    public string WaLiBediener;
    public bool BoxWaLiBediener;
    public string WaLiIndivFeldPos;
    public bool BoxWaLiIndivFeldPos;
    public string WaLiText1Pos;
    public bool BoxWaLiText1Pos;
    public bool BoxWaLiPosMitNullMe;
    public bool BoxWaLiBelNrBeibehalten;
    public bool BoxWaLiChargenImp;
    public bool BoxWaLiBelErstellen;
    public bool BoxWaLiBelTabDatei;
    public bool BoxWaLiBelAufloesen;
    public string WaPaBelArt;
    public string WaPaBelGruppe;
    public string WaPaIndivFeldBel;
    public bool BoxWaPaIndivFeldBel;
    public string WaPaText1Bel;
    public bool BoxWaPaText1Bel;
    public string WaPaText2Bel;
    public bool BoxWaPaText2Bel;
    public string WaPaMenge;
    public bool BoxWaPaMenge;
    public string WaPaGewicht;
    public bool BoxWaPaGewicht;
    public string WaPaPalette;
    public bool BoxWaPaPalette;
    public string WaPaUrMenge;
    public bool BoxWaPaUrMenge;
    public string WaPaEinzPreis;
    public bool BoxWaPaEinzPreis;
    public string WaPaEkBetrag;
    public bool BoxWaPaEkBetrag;
    public string WaPaBediener;
    public bool BoxWaPaBediener;
    public string WaPaIndivFeldPos;
    public bool BoxWaPaIndivFeldPos;
    public string WaPaText1Pos;
    public bool BoxWaPaText1Pos;
    public bool BoxWaPaPosMitNullMe;
    public bool BoxWaPaBelNrBeibehalten;
    public bool BoxWaPaChargenImp;
    public bool BoxWaPaBelErstellen;
    public string RadioCharge;
    public bool BoxInvLager;
    public string InvAlternMenge;
    public bool BoxInvAlternMenge;
    public string InvSollMenge;
    public bool BoxInvSollMenge;
    public string InvLager;
    public bool BoxBelBestVorAlsBest;
    public bool BoxBelBestellsystem;
    public string BelNrLieferant;
    public bool BoxUmLagermengeErmitteln;
    public string Lizenz;
    public string LgZuBelArt;
    public string LgZuBelGruppe;
    public string LgZuAdresse;
    public string LgZuLager;
    public string LgAbBelArt;
    public string LgAbBelGruppe;
    public string LgAbAdresse;
    public string LgAbLager;
    public string LgUmBelArt;
    public string LgUmBelGruppe;
    public string LgUmAdresse;
    public string AufberBelArt;
    public string AufberBelGruppe;
    public string AufberAdresse;
    public string AufberVersandart;
    public string AufberAbBelNrVonPda;
    public string AufberPosKalkFlag;
    public string AufberFilialeVar;
    public string AufberFilialeInh;
    public string AufberKomplettVar;
    public string WaLsBelArt;
    public string WaLsBelGruppe;
    public string WaLsAdresse;
    public string WaLsVersandart;
    public string WaLsPosKalkFlag;
    public string WaLsFilialeVar;
    public string WaLsFilialeInh;
    public bool BoxBwImportAuto;
    public string OrdnerIxlevo;
    public string OrdnerIxlevoMandant;
    public string KalkFlagBeleg;
    public string KalkFlagPos;
    public string BwBediener;
    public string BwKennwort;
    public string BwProgNr;
    public string InvVorbImpChDiffZuZaehlliste;

    /// <summary>
    /// Deserializes the whole object from the file. Elements absent from the XML leave their fields
    /// at the defaults, null for strings and false for bools. A missing file or malformed XML
    /// surfaces as an exception from OpenRead or Deserialize.
    /// </summary>
    public static BwExKonfig Load(string filename)
    {
        XmlSerializer mySerializer = new XmlSerializer(typeof(BwExKonfig));
        using (FileStream fs = File.OpenRead(filename))
        {
            BwExKonfig cfg = (BwExKonfig) mySerializer.Deserialize(fs);
            fs.Close();

            return cfg;
        }
    }

    /// <summary>
    /// Writes this object as XML to the file, creating or replacing it. Exceptions from deleting or
    /// writing propagate to the caller.
    /// </summary>
    public void Store(string filename)
    {
        // The old file is deleted first because File.OpenWrite does not truncate. Writing a
        // shorter XML over a longer one would leave trailing bytes of the old content, and the
        // file would no longer parse.
        if (File.Exists(filename))
        {
            File.Delete(filename);
        }

        XmlSerializer mySerializer = new XmlSerializer(typeof(BwExKonfig));
        using (FileStream fs = File.OpenWrite(filename))
        {
            mySerializer.Serialize(fs, this);
            fs.Close();
        }
    }

    /// <summary>
    /// Runs SELECT * FROM the given class in root\CIMV2 and returns the named property of the first
    /// instance as a string. It returns an empty string when no instance comes back or when
    /// anything throws, including a null property on the first instance, since ToString then fails
    /// inside the try. Later instances are enumerated but ignored.
    /// </summary>
    public string GetInfo(string win32api, string name)
    {
        string informationen = "";
        int counter = 0;
        try
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM " + win32api);

            foreach (ManagementObject share in searcher.Get())
            {
                if (counter == 0) informationen = share[name].ToString();
                counter++;
            }
        }
        catch
        {
            counter = 0;
        }
        return informationen;
    }

    /// <summary>
    /// Builds the identifier from the BIOS serial number, the disk drive signature and the
    /// processor id, each read through GetInfo, so a failed query counts as an empty value.
    /// </summary>
    public string HwId()
    {
        string erg = "";
        string c = GetInfo("Win32_BIOS", "ReleaseDate");
        string d = GetInfo("Win32_BIOS", "SerialNumber");
        string e = GetInfo("Win32_DiskDrive", "Caption");
        string f = GetInfo("Win32_DiskDrive", "Signature");
        string g = GetInfo("Win32_Processor", "ProcessorId");

        string dd = d;
        string ff = f;
        string gg = g;

        // When all three values have at least four characters, the first four of each are joined.
        // For example, d "AB12CD", f "9876" and g "XYZ789" give "AB129876XYZ7".
        if (dd.Length > 3 && ff.Length > 3 && gg.Length > 3)
        {
            erg = dd.Substring(0, 4) + ff.Substring(0, 4) + gg.Substring(0, 4);
        }
        else
        {
            // When exactly one value is shorter than four characters, the other two contribute six
            // characters each, but only if both have at least six. Any other mix leaves the result
            // empty, such as two short values, or a short value beside one of four or five
            // characters.
            if (dd.Length < 4 && ff.Length > 5 && gg.Length > 5)
            {
                erg = ff.Substring(0, 6) + gg.Substring(0, 6);
            }
            else
            {
                if (dd.Length > 5 && ff.Length < 4 && gg.Length > 5)
                {
                    erg = dd.Substring(0, 6) + gg.Substring(0, 6);
                }
                else
                {
                    if (dd.Length > 5 && ff.Length > 5 && gg.Length < 4)
                    {
                        erg = dd.Substring(0, 6) + ff.Substring(0, 6);
                    }
                }
            }
        }


        // Dashes inside the hardware values become underscores, so the only dashes in the result
        // are the separators added below.
        erg = erg.Replace("-", "_");
        // Every branch above yields twelve characters, so any non-empty result is split into three
        // groups of four, e.g. "AB12-9876-XYZ7". An empty result is returned unchanged.
        if (erg.Length == 12)
        {
            return erg.Substring(0, 4) + "-" + erg.Substring(4, 4) + "-" + erg.Substring(8, 4);
        }
        else
            return erg;
    }

}
