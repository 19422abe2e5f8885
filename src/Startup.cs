/*
 * Starts the MDE server process and keeps its process-wide settings and state in static fields.
 * Main may open a window, then logs through Log and Err and prunes old files under the log and
 * exchange folders. It then applies the remoting configuration, tests that the export folder is
 * writable and starts the import/export thread. After that it reads Abrechng.ini, loads
 * MDEBwExKonfig.xml through laden and compares the stored license code through lizenzAbfrage.
 * Failed pruning is only logged, while failures in the later steps set the shared Fehler flag, and
 * only a start with Fehler still false keeps Main running. Log and Err share the LogDatei field
 * and take the same type-wide lock, so only one thread writes at a time.
 */
using System;
using System.Text;
using System.Runtime.Remoting;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace MDEServer
{
    /// <summary>
    /// Every member is static, so the fields form one settings store per process. They keep their
    /// defaults (null, false or the given initializer) until laden or Main assigns them.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Set in Main from KeyValidator.CheckKey using the two values read from Abrechng.ini. It
        /// stays false when that file is missing or when reading or checking it throws.
        /// </summary>
        public static bool lizenzAutoOK;
        //---- SuperTerminal import ----

        public static string WeLiBelArt;
        /// <summary>
        /// This and every other string/Box field in the blocks below is copied one-to-one from the
        /// BwExKonfig property of the same name by laden. Without MDEBwExKonfig.xml the strings
        /// stay null and the Box flags stay false.
        /// </summary>
        public static string WeLiBelGruppe;
        public static string WeLiIndivFeldBel;
        public static bool BoxWeLiIndivFeldBel;
        public static string WeLiText1Bel;
        public static bool BoxWeLiText1Bel;
        public static string WeLiText2Bel;
        public static bool BoxWeLiText2Bel;
        public static string WeLiMenge;
        public static bool BoxWeLiMenge;
        public static string WeLiGewicht;
        public static bool BoxWeLiGewicht;
        public static string WeLiPalette;
        public static bool BoxWeLiPalette;
        public static string WeLiUrMenge;
        public static bool BoxWeLiUrMenge;
        public static string WeLiEinzPreis;
        public static bool BoxWeLiEinzPreis;
        public static string WeLiEkBetrag;
        public static bool BoxWeLiEkBetrag;
        public static string WeLiBediener;
        public static bool BoxWeLiBediener;
        public static string WeLiIndivFeldPos;
        public static bool BoxWeLiIndivFeldPos;
        public static string WeLiText1Pos;
        public static bool BoxWeLiText1Pos;
        public static bool BoxWeLiPosMitNullMe;
        public static bool BoxWeLiBelNrBeibehalten;
        public static bool BoxWeLiChargenImp;
        public static bool BoxWeLiBelErstellen;
        public static bool BoxWeLiBelTabDatei;
        public static bool BoxWeLiBelAufloesen;

        /// <summary>
        /// The WePa block repeats the WeLi fields but has no BelTabDatei or BelAufloesen flag.
        /// laden copies it in the same order.
        /// </summary>
        public static string WePaBelArt;
        public static string WePaBelGruppe;
        public static string WePaIndivFeldBel;
        public static bool BoxWePaIndivFeldBel;
        public static string WePaText1Bel;
        public static bool BoxWePaText1Bel;
        public static string WePaText2Bel;
        public static bool BoxWePaText2Bel;
        public static string WePaMenge;
        public static bool BoxWePaMenge;
        public static string WePaGewicht;
        public static bool BoxWePaGewicht;
        public static string WePaPalette;
        public static bool BoxWePaPalette;
        public static string WePaUrMenge;
        public static bool BoxWePaUrMenge;
        public static string WePaEinzPreis;
        public static bool BoxWePaEinzPreis;
        public static string WePaEkBetrag;
        public static bool BoxWePaEkBetrag;
        public static string WePaBediener;
        public static bool BoxWePaBediener;
        public static string WePaIndivFeldPos;
        public static bool BoxWePaIndivFeldPos;
        public static string WePaText1Pos;
        public static bool BoxWePaText1Pos;
        public static bool BoxWePaPosMitNullMe;
        public static bool BoxWePaBelNrBeibehalten;
        public static bool BoxWePaChargenImp;
        public static bool BoxWePaBelErstellen;

        //---- BuiMa-Pro ----

        public static string WaLiBelArt;
        /// <summary>
        /// Same layout as the WeLi block, including its two extra flags, and loaded the same way.
        /// </summary>
        public static string WaLiBelGruppe;
        public static string WaLiIndivFeldBel;
        public static bool BoxWaLiIndivFeldBel;
        public static string WaLiText1Bel;
        public static bool BoxWaLiText1Bel;
        public static string WaLiText2Bel;
        public static bool BoxWaLiText2Bel;
        public static string WaLiMenge;
        public static bool BoxWaLiMenge;
        public static string WaLiGewicht;
        public static bool BoxWaLiGewicht;
        public static string WaLiPalette;
        public static bool BoxWaLiPalette;
        public static string WaLiUrMenge;
        public static bool BoxWaLiUrMenge;
        public static string WaLiEinzPreis;
        public static bool BoxWaLiEinzPreis;
        public static string WaLiEkBetrag;
        public static bool BoxWaLiEkBetrag;
        public static string WaLiBediener;
        public static bool BoxWaLiBediener;
        public static string WaLiIndivFeldPos;
        public static bool BoxWaLiIndivFeldPos;
        public static string WaLiText1Pos;
        public static bool BoxWaLiText1Pos;
        public static bool BoxWaLiPosMitNullMe;
        public static bool BoxWaLiBelNrBeibehalten;
        public static bool BoxWaLiChargenImp;
        public static bool BoxWaLiBelErstellen;
        public static bool BoxWaLiBelTabDatei;
        public static bool BoxWaLiBelAufloesen;

        /// <summary>
        /// Same layout as the WePa block, without the two extra flags.
        /// </summary>
        public static string WaPaBelArt;
        public static string WaPaBelGruppe;
        public static string WaPaIndivFeldBel;
        public static bool BoxWaPaIndivFeldBel;
        public static string WaPaText1Bel;
        public static bool BoxWaPaText1Bel;
        public static string WaPaText2Bel;
        public static bool BoxWaPaText2Bel;
        public static string WaPaMenge;
        public static bool BoxWaPaMenge;
        public static string WaPaGewicht;
        public static bool BoxWaPaGewicht;
        public static string WaPaPalette;
        public static bool BoxWaPaPalette;
        public static string WaPaUrMenge;
        public static bool BoxWaPaUrMenge;
        public static string WaPaEinzPreis;
        public static bool BoxWaPaEinzPreis;
        public static string WaPaEkBetrag;
        public static bool BoxWaPaEkBetrag;
        public static string WaPaBediener;
        public static bool BoxWaPaBediener;
        public static string WaPaIndivFeldPos;
        public static bool BoxWaPaIndivFeldPos;
        public static string WaPaText1Pos;
        public static bool BoxWaPaText1Pos;
        public static bool BoxWaPaPosMitNullMe;
        public static bool BoxWaPaBelNrBeibehalten;
        public static bool BoxWaPaChargenImp;
        public static bool BoxWaPaBelErstellen;
        /// <summary>
        /// After laden has run with the file present, this always holds text that decimal.Parse
        /// accepts. Without the file it stays null.
        /// </summary>
        public static string RadioCharge;
        //---- Verfügbare Bestände ----

        public static bool BoxInvLager;
        /// <summary>
        /// Loaded by laden together with BoxInvLager and InvLager. Like the other settings, it has
        /// no default besides null.
        /// </summary>
        public static string InvAlternMenge;
        public static bool BoxInvAlternMenge;
        public static string InvLager;

        //---- Superterminal bestellen ----

        public static bool BoxBelBestVorAlsBest;
        public static bool BoxBelBestellsystem;
        public static string BelNrLieferant;

        //---- Lagerzugang ---- Lagerabgang ---- Lagerumbuchung

        public static string LgZuBelArt;
        /// <summary>
        /// The three Lg groups (Zu, Ab, Um) are copied by laden like the blocks above. Only the Zu
        /// and Ab groups have a Lager field, and the Um group has the extra flag
        /// BoxUmLagermengeErmitteln.
        /// </summary>
        public static string LgZuBelGruppe;
        public static string LgZuAdresse;
        public static string LgZuLager;
        public static string LgAbBelArt;
        public static string LgAbBelGruppe;
        public static string LgAbAdresse;
        public static string LgAbLager;
        public static string LgUmBelArt;
        public static string LgUmBelGruppe;
        public static string LgUmAdresse;
        public static bool BoxUmLagermengeErmitteln;

        //---- Aufbereitung ----

        public static string AufberBelArt;
        public static string AufberBelGruppe;
        public static string AufberAdresse;
        public static string AufberVersandart;
        public static string AufberAbBelNrVonPda;
        public static string AufberPosKalkFlag;
        public static string AufberFilialeVar;
        public static string AufberFilialeInh;
        public static string AufberKomplettVar;

        //----Warenausgang-Lieferschein ----

        public static string WaLsBelArt;
        public static string WaLsBelGruppe;
        public static string WaLsAdresse;
        public static string WaLsVersandart;
        public static string WaLsPosKalkFlag;
        public static string WaLsFilialeVar;
        public static string WaLsFilialeInh;

        //---- Buero+Ware Import ----
        public static bool BoxBwImportAuto;
        public static string OrdnerIxlevo;
        public static string OrdnerIxlevoMandant;

        //---- Backmittel-Import ----

        public static string KalkFlagBeleg;
        public static string KalkFlagPos;

        //---- Buero+Ware Login ----

        public static string BwBediener;
        /// <summary>
        /// These values are copied from the XML file by laden. They stay null when the file is
        /// missing.
        /// </summary>
        public static string BwKennwort;
        public static string BwProgNr;
        public static string InvVorbImpChDiffZuZaehlliste;

        /// <summary>
        /// The license code stored in MDEBwExKonfig.xml. lizenzAbfrage compares it with a code
        /// derived from BwExKonfig.HwId, so laden must fill it first.
        /// </summary>
        public static string Lizenz;
        /// <summary>
        /// Only lizenzAbfrage sets this, and only to true on an exact match. Nothing in this class
        /// sets it back to false.
        /// </summary>
        public static bool LizenzOK;
        /// <summary>
        /// Shared by Log and Err, and each sets it to its own file on entry. At any moment it names
        /// the file of whichever of the two ran last.
        /// </summary>
        public static string LogDatei;

        /// <summary>
        /// Derives the expected license code from the string returned by BwExKonfig.HwId and
        /// compares it with Lizenz. The id is cleaned, doubled and mixed byte by byte with a
        /// chained state. Each even position yields one character from 0-9 or A-Z. The result is
        /// grouped as four-four-four before the comparison.
        /// </summary>
        public static void lizenzAbfrage()
        {
            BwExKonfig BwExKonfigData = new BwExKonfig();
            String key = BwExKonfigData.HwId();
            // There are nine entries, so KeyArrayIndex cycles through 0 to 8. The same index also
            // selects the multipliers 1 + index % 5 (1 to 5) and 1 + index % 3 (1 to 3).
            int[] rgbKey256 = new int[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
            key = key.Replace("-", "");        //Der Minus - wird entfernt
            key = key.ToUpper();
            // Doubling turns an id of n ASCII characters into 2n bytes. Since only even positions
            // produce output, the code is again n characters long, e.g. a 14-character id gives 28
            // bytes and 14 code characters.
            key = key + key;
            byte[] cipherString = Encoding.UTF8.GetBytes(key);
            // The output buffer holds 255 characters and one is written per even position, so the
            // doubled key must stay at or below 510 bytes.
            byte[] korrekterLizenzCode = new byte[255];

            int korrekterLizenzCodeLaenge = 0;
            // This running state chains the steps: it starts at 49 and each step stores its sum
            // modulo 255 here. Every output character therefore depends on all earlier bytes, the
            // skipped odd positions included.
            int letztesByte = 49;
            for (int i = 0; i < cipherString.Length; i++)
            {
                int verschlüsseltesByte = cipherString[i];
                int KeyArrayIndex = i % rgbKey256.Length;
                // Each byte is built from five parts: its own value scaled by its key position,
                // the key entry, the previous state, its mirror byte counted from the end, and a
                // byte picked by the previous state. The mirror index and the picked index both
                // stay inside the array, through the i < Length bound and the modulo.
                verschlüsseltesByte *= 1 + KeyArrayIndex % 5;
                verschlüsseltesByte += rgbKey256[KeyArrayIndex];
                verschlüsseltesByte += letztesByte * (1 + KeyArrayIndex % 3) * (1 + letztesByte % 7);
                verschlüsseltesByte += cipherString[cipherString.Length - i - 1];
                verschlüsseltesByte += cipherString[letztesByte % cipherString.Length];
                // The state keeps the sum modulo 255, taken before the reduction to 36 values, so
                // the chain carries more range than the emitted digit.
                letztesByte = verschlüsseltesByte % 255;
                verschlüsseltesByte = verschlüsseltesByte % 36;   //verschlüsseltesByte wird auf den Bereich 0-35 runterskaliert. Alle Zahlen > 35 werden Modulo-36-gerechnet           
                if (i % 2 == 0)        //wenn i gerade; DAS heisst: für jedes 2te Byte
                {
                    // 48 is the code of '0', so the values 0 to 9 become digits, and 65 is the
                    // code of 'A', so 10 to 35 become 'A' to 'Z'. For example, 7 gives '7' (55)
                    // and 12 gives 'C' (67).
                    if (verschlüsseltesByte < 10)
                    {                    //wenn verschlüsseltesByte kleiner als 10 ist...
                        korrekterLizenzCode[korrekterLizenzCodeLaenge] = (byte)(verschlüsseltesByte + 48);   //... wird 48 addiert
                    }
                    else
                    {
                        verschlüsseltesByte -= 10;    //ansonsten  wird erst 10 subtrahiert
                        korrekterLizenzCode[korrekterLizenzCodeLaenge] = (byte)(verschlüsseltesByte + 65);   //... und dann 65 addiert
                    }
                    // The length only advances on even positions, so the odd steps only feed the
                    // chained state.
                    korrekterLizenzCodeLaenge++;
                }
            }
            // Decoding as UTF-8 returns the same characters, because every byte written is an
            // ASCII digit or capital letter.
            String lizenzCodeVerschlüsselt = Encoding.UTF8.GetString(korrekterLizenzCode, 0, korrekterLizenzCodeLaenge);

            // A code of 12 or more characters is cut to its first 12 and grouped, so 14 characters
            // become XXXX-XXXX-XXXX. A code of 11 or fewer characters is compared as it is,
            // without dashes.
            if (lizenzCodeVerschlüsselt.Length > 11)
            {
                lizenzCodeVerschlüsselt = lizenzCodeVerschlüsselt.Substring(0, 4) + "-" + lizenzCodeVerschlüsselt.Substring(4, 4) + "-"
                    + lizenzCodeVerschlüsselt.Substring(8, 4);
            }
            // String == compares ordinally and case-sensitively, so a stored code in lower case or
            // grouped differently does not match, and a null Lizenz never matches. A mismatch
            // leaves LizenzOK unchanged.
            if (Lizenz == lizenzCodeVerschlüsselt) LizenzOK = true;
        }

        /// <summary>
        /// Copies every setting from MDEBwExKonfig.xml in the application folder into the static
        /// fields. Without the file it does nothing and the fields keep their current values. An
        /// exception from BwExKonfig.Load leaves all fields uncopied and reaches Main, which logs
        /// it and sets Fehler.
        /// </summary>
        public static void laden()
        {
                string directory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                string dateiname = System.IO.Path.Combine(directory, "MDEBwExKonfig.xml");

                if (System.IO.File.Exists(dateiname))
                {
                    Startup.Log("  Laden der Datei: MDEBwExKonfig.xml");
                    BwExKonfig DieKonfiguration = BwExKonfig.Load(dateiname);
                    
                    Startup.WeLiBelArt = DieKonfiguration.WeLiBelArt;
                    Startup.WeLiBelGruppe = DieKonfiguration.WeLiBelGruppe;
                    Startup.WeLiIndivFeldBel = DieKonfiguration.WeLiIndivFeldBel;
                    Startup.BoxWeLiIndivFeldBel = DieKonfiguration.BoxWeLiIndivFeldBel;
                    Startup.WeLiText1Bel = DieKonfiguration.WeLiText1Bel;
                    Startup.BoxWeLiText1Bel = DieKonfiguration.BoxWeLiText1Bel;
                    Startup.WeLiText2Bel = DieKonfiguration.WeLiText2Bel;
                    Startup.BoxWeLiText2Bel = DieKonfiguration.BoxWeLiText2Bel;
                    Startup.WeLiMenge = DieKonfiguration.WeLiMenge;
                    Startup.BoxWeLiMenge = DieKonfiguration.BoxWeLiMenge;
                    Startup.WeLiGewicht = DieKonfiguration.WeLiGewicht;
                    Startup.BoxWeLiGewicht = DieKonfiguration.BoxWeLiGewicht;
                    Startup.WeLiPalette = DieKonfiguration.WeLiPalette;
                    Startup.BoxWeLiPalette = DieKonfiguration.BoxWeLiPalette;
                    Startup.WeLiUrMenge = DieKonfiguration.WeLiUrMenge;
                    Startup.BoxWeLiUrMenge = DieKonfiguration.BoxWeLiUrMenge;
                    Startup.WeLiEinzPreis = DieKonfiguration.WeLiEinzPreis;
                    Startup.BoxWeLiEinzPreis = DieKonfiguration.BoxWeLiEinzPreis;
                    Startup.WeLiEkBetrag = DieKonfiguration.WeLiEkBetrag;
                    Startup.BoxWeLiEkBetrag = DieKonfiguration.BoxWeLiEkBetrag;
                    Startup.WeLiBediener = DieKonfiguration.WeLiBediener;
                    Startup.BoxWeLiBediener = DieKonfiguration.BoxWeLiBediener;
                    Startup.WeLiIndivFeldPos = DieKonfiguration.WeLiIndivFeldPos;
                    Startup.BoxWeLiIndivFeldPos = DieKonfiguration.BoxWeLiIndivFeldPos;
                    Startup.WeLiText1Pos = DieKonfiguration.WeLiText1Pos;
                    Startup.BoxWeLiText1Pos = DieKonfiguration.BoxWeLiText1Pos;
                    Startup.BoxWeLiPosMitNullMe = DieKonfiguration.BoxWeLiPosMitNullMe;
                    Startup.BoxWeLiBelNrBeibehalten = DieKonfiguration.BoxWeLiBelNrBeibehalten;
                    Startup.BoxWeLiChargenImp = DieKonfiguration.BoxWeLiChargenImp;
                    Startup.BoxWeLiBelErstellen = DieKonfiguration.BoxWeLiBelErstellen;
                    Startup.BoxWeLiBelTabDatei = DieKonfiguration.BoxWeLiBelTabDatei;
                    Startup.BoxWeLiBelAufloesen = DieKonfiguration.BoxWeLiBelAufloesen;

                    Startup.WePaBelArt = DieKonfiguration.WePaBelArt;
                    Startup.WePaBelGruppe = DieKonfiguration.WePaBelGruppe;
                    Startup.WePaIndivFeldBel = DieKonfiguration.WePaIndivFeldBel;
                    Startup.BoxWePaIndivFeldBel = DieKonfiguration.BoxWePaIndivFeldBel;
                    Startup.WePaText1Bel = DieKonfiguration.WePaText1Bel;
                    Startup.BoxWePaText1Bel = DieKonfiguration.BoxWePaText1Bel;
                    Startup.WePaText2Bel = DieKonfiguration.WePaText2Bel;
                    Startup.BoxWePaText2Bel = DieKonfiguration.BoxWePaText2Bel;
                    Startup.WePaMenge = DieKonfiguration.WePaMenge;
                    Startup.BoxWePaMenge = DieKonfiguration.BoxWePaMenge;
                    Startup.WePaGewicht = DieKonfiguration.WePaGewicht;
                    Startup.BoxWePaGewicht = DieKonfiguration.BoxWePaGewicht;
                    Startup.WePaPalette = DieKonfiguration.WePaPalette;
                    Startup.BoxWePaPalette = DieKonfiguration.BoxWePaPalette;
                    Startup.WePaUrMenge = DieKonfiguration.WePaUrMenge;
                    Startup.BoxWePaUrMenge = DieKonfiguration.BoxWePaUrMenge;
                    Startup.WePaEinzPreis = DieKonfiguration.WePaEinzPreis;
                    Startup.BoxWePaEinzPreis = DieKonfiguration.BoxWePaEinzPreis;
                    Startup.WePaEkBetrag = DieKonfiguration.WePaEkBetrag;
                    Startup.BoxWePaEkBetrag = DieKonfiguration.BoxWePaEkBetrag;
                    Startup.WePaBediener = DieKonfiguration.WePaBediener;
                    Startup.BoxWePaBediener = DieKonfiguration.BoxWePaBediener;
                    Startup.WePaIndivFeldPos = DieKonfiguration.WePaIndivFeldPos;
                    Startup.BoxWePaIndivFeldPos = DieKonfiguration.BoxWePaIndivFeldPos;
                    Startup.WePaText1Pos = DieKonfiguration.WePaText1Pos;
                    Startup.BoxWePaText1Pos = DieKonfiguration.BoxWePaText1Pos;
                    Startup.BoxWePaPosMitNullMe = DieKonfiguration.BoxWePaPosMitNullMe;
                    Startup.BoxWePaBelNrBeibehalten = DieKonfiguration.BoxWePaBelNrBeibehalten;
                    Startup.BoxWePaChargenImp = DieKonfiguration.BoxWePaChargenImp;
                    Startup.BoxWePaBelErstellen = DieKonfiguration.BoxWePaBelErstellen;

                    Startup.WaLiBelArt = DieKonfiguration.WaLiBelArt;
                    Startup.WaLiBelGruppe = DieKonfiguration.WaLiBelGruppe;
                    Startup.WaLiIndivFeldBel = DieKonfiguration.WaLiIndivFeldBel;
                    Startup.BoxWaLiIndivFeldBel = DieKonfiguration.BoxWaLiIndivFeldBel;
                    Startup.WaLiText1Bel = DieKonfiguration.WaLiText1Bel;
                    Startup.BoxWaLiText1Bel = DieKonfiguration.BoxWaLiText1Bel;
                    Startup.WaLiText2Bel = DieKonfiguration.WaLiText2Bel;
                    Startup.BoxWaLiText2Bel = DieKonfiguration.BoxWaLiText2Bel;
                    Startup.WaLiMenge = DieKonfiguration.WaLiMenge;
                    Startup.BoxWaLiMenge = DieKonfiguration.BoxWaLiMenge;
                    Startup.WaLiGewicht = DieKonfiguration.WaLiGewicht;
                    Startup.BoxWaLiGewicht = DieKonfiguration.BoxWaLiGewicht;
                    Startup.WaLiPalette = DieKonfiguration.WaLiPalette;
                    Startup.BoxWaLiPalette = DieKonfiguration.BoxWaLiPalette;
                    Startup.WaLiUrMenge = DieKonfiguration.WaLiUrMenge;
                    Startup.BoxWaLiUrMenge = DieKonfiguration.BoxWaLiUrMenge;
                    Startup.WaLiEinzPreis = DieKonfiguration.WaLiEinzPreis;
                    Startup.BoxWaLiEinzPreis = DieKonfiguration.BoxWaLiEinzPreis;
                    Startup.WaLiEkBetrag = DieKonfiguration.WaLiEkBetrag;
                    Startup.BoxWaLiEkBetrag = DieKonfiguration.BoxWaLiEkBetrag;
                    Startup.WaLiBediener = DieKonfiguration.WaLiBediener;
                    Startup.BoxWaLiBediener = DieKonfiguration.BoxWaLiBediener;
                    Startup.WaLiIndivFeldPos = DieKonfiguration.WaLiIndivFeldPos;
                    Startup.BoxWaLiIndivFeldPos = DieKonfiguration.BoxWaLiIndivFeldPos;
                    Startup.WaLiText1Pos = DieKonfiguration.WaLiText1Pos;
                    Startup.BoxWaLiText1Pos = DieKonfiguration.BoxWaLiText1Pos;
                    Startup.BoxWaLiPosMitNullMe = DieKonfiguration.BoxWaLiPosMitNullMe;
                    Startup.BoxWaLiBelNrBeibehalten = DieKonfiguration.BoxWaLiBelNrBeibehalten;
                    Startup.BoxWaLiChargenImp = DieKonfiguration.BoxWaLiChargenImp;
                    Startup.BoxWaLiBelErstellen = DieKonfiguration.BoxWaLiBelErstellen;
                    Startup.BoxWaLiBelTabDatei = DieKonfiguration.BoxWaLiBelTabDatei;
                    Startup.BoxWaLiBelAufloesen = DieKonfiguration.BoxWaLiBelAufloesen;

                    Startup.WaPaBelArt = DieKonfiguration.WaPaBelArt;
                    Startup.WaPaBelGruppe = DieKonfiguration.WaPaBelGruppe;
                    Startup.WaPaIndivFeldBel = DieKonfiguration.WaPaIndivFeldBel;
                    Startup.BoxWaPaIndivFeldBel = DieKonfiguration.BoxWaPaIndivFeldBel;
                    Startup.WaPaText1Bel = DieKonfiguration.WaPaText1Bel;
                    Startup.BoxWaPaText1Bel = DieKonfiguration.BoxWaPaText1Bel;
                    Startup.WaPaText2Bel = DieKonfiguration.WaPaText2Bel;
                    Startup.BoxWaPaText2Bel = DieKonfiguration.BoxWaPaText2Bel;
                    Startup.WaPaMenge = DieKonfiguration.WaPaMenge;
                    Startup.BoxWaPaMenge = DieKonfiguration.BoxWaPaMenge;
                    Startup.WaPaGewicht = DieKonfiguration.WaPaGewicht;
                    Startup.BoxWaPaGewicht = DieKonfiguration.BoxWaPaGewicht;
                    Startup.WaPaPalette = DieKonfiguration.WaPaPalette;
                    Startup.BoxWaPaPalette = DieKonfiguration.BoxWaPaPalette;
                    Startup.WaPaUrMenge = DieKonfiguration.WaPaUrMenge;
                    Startup.BoxWaPaUrMenge = DieKonfiguration.BoxWaPaUrMenge;
                    Startup.WaPaEinzPreis = DieKonfiguration.WaPaEinzPreis;
                    Startup.BoxWaPaEinzPreis = DieKonfiguration.BoxWaPaEinzPreis;
                    Startup.WaPaEkBetrag = DieKonfiguration.WaPaEkBetrag;
                    Startup.BoxWaPaEkBetrag = DieKonfiguration.BoxWaPaEkBetrag;
                    Startup.WaPaBediener = DieKonfiguration.WaPaBediener;
                    Startup.BoxWaPaBediener = DieKonfiguration.BoxWaPaBediener;
                    Startup.WaPaIndivFeldPos = DieKonfiguration.WaPaIndivFeldPos;
                    Startup.BoxWaPaIndivFeldPos = DieKonfiguration.BoxWaPaIndivFeldPos;
                    Startup.WaPaText1Pos = DieKonfiguration.WaPaText1Pos;
                    Startup.BoxWaPaText1Pos = DieKonfiguration.BoxWaPaText1Pos;
                    Startup.BoxWaPaPosMitNullMe = DieKonfiguration.BoxWaPaPosMitNullMe;
                    Startup.BoxWaPaBelNrBeibehalten = DieKonfiguration.BoxWaPaBelNrBeibehalten;
                    Startup.BoxWaPaChargenImp = DieKonfiguration.BoxWaPaChargenImp;
                    Startup.BoxWaPaBelErstellen = DieKonfiguration.BoxWaPaBelErstellen;

                    // RadioCharge is the only setting checked here. A value that decimal.Parse
                    // rejects under the current culture, null included, is replaced by "1", e.g.
                    // "2" is kept while "x" becomes "1".
                    try
                    {
                        Startup.RadioCharge = DieKonfiguration.RadioCharge;
                        decimal.Parse(Startup.RadioCharge);
                    }
                    catch
                    {
                        Startup.RadioCharge = "1";
                    }

                    Startup.BoxInvLager = DieKonfiguration.BoxInvLager;
                    Startup.InvAlternMenge = DieKonfiguration.InvAlternMenge;
                    Startup.BoxInvAlternMenge = DieKonfiguration.BoxInvAlternMenge;
                    Startup.InvLager = DieKonfiguration.InvLager;


                    Startup.BoxBelBestVorAlsBest = DieKonfiguration.BoxBelBestVorAlsBest;
                    Startup.BoxBelBestellsystem = DieKonfiguration.BoxBelBestellsystem;
                    Startup.BelNrLieferant = DieKonfiguration.BelNrLieferant;

                    Startup.LgZuBelArt = DieKonfiguration.LgZuBelArt;
                    Startup.LgZuBelGruppe = DieKonfiguration.LgZuBelGruppe;
                    Startup.LgZuAdresse = DieKonfiguration.LgZuAdresse;
                    Startup.LgZuLager = DieKonfiguration.LgZuLager;
                    Startup.LgAbBelArt = DieKonfiguration.LgAbBelArt;
                    Startup.LgAbBelGruppe = DieKonfiguration.LgAbBelGruppe;
                    Startup.LgAbAdresse = DieKonfiguration.LgAbAdresse;
                    Startup.LgAbLager = DieKonfiguration.LgAbLager;
                    Startup.LgUmBelArt = DieKonfiguration.LgUmBelArt;
                    Startup.LgUmBelGruppe = DieKonfiguration.LgUmBelGruppe;
                    Startup.LgUmAdresse = DieKonfiguration.LgUmAdresse;
                    Startup.BoxUmLagermengeErmitteln = DieKonfiguration.BoxUmLagermengeErmitteln;

                    Startup.AufberBelArt = DieKonfiguration.AufberBelArt;
                    Startup.AufberBelGruppe = DieKonfiguration.AufberBelGruppe;
                    Startup.AufberAdresse = DieKonfiguration.AufberAdresse;
                    Startup.AufberVersandart = DieKonfiguration.AufberVersandart;
                    Startup.AufberAbBelNrVonPda = DieKonfiguration.AufberAbBelNrVonPda;
                    Startup.AufberPosKalkFlag = DieKonfiguration.AufberPosKalkFlag;
                    Startup.AufberFilialeVar = DieKonfiguration.AufberFilialeVar;
                    Startup.AufberFilialeInh = DieKonfiguration.AufberFilialeInh;
                    Startup.AufberKomplettVar = DieKonfiguration.AufberKomplettVar;

                    Startup.WaLsBelArt = DieKonfiguration.WaLsBelArt;
                    Startup.WaLsBelGruppe = DieKonfiguration.WaLsBelGruppe;
                    Startup.WaLsAdresse = DieKonfiguration.WaLsAdresse;
                    Startup.WaLsVersandart = DieKonfiguration.WaLsVersandart;
                    Startup.WaLsPosKalkFlag = DieKonfiguration.WaLsPosKalkFlag;
                    Startup.WaLsFilialeVar = DieKonfiguration.WaLsFilialeVar;
                    Startup.WaLsFilialeInh = DieKonfiguration.WaLsFilialeInh;

                    Startup.BoxBwImportAuto = DieKonfiguration.BoxBwImportAuto;
                    Startup.OrdnerIxlevo = DieKonfiguration.OrdnerIxlevo;
                    Startup.OrdnerIxlevoMandant = DieKonfiguration.OrdnerIxlevoMandant;

                    Startup.KalkFlagBeleg = DieKonfiguration.KalkFlagBeleg;
                    Startup.KalkFlagPos = DieKonfiguration.KalkFlagPos;

                    Startup.BwBediener = DieKonfiguration.BwBediener;
                    Startup.BwKennwort = DieKonfiguration.BwKennwort;
                    Startup.BwProgNr = DieKonfiguration.BwProgNr;
                    Startup.InvVorbImpChDiffZuZaehlliste = DieKonfiguration.InvVorbImpChDiffZuZaehlliste;
                    Startup.Lizenz = DieKonfiguration.Lizenz;
                }
        }

        /// <summary>
        /// Starts an external program, with arguments only when parameter is non-null and
        /// non-empty. When warten is false it returns right after starting. When warten is true it
        /// blocks the caller until the program exits, while still processing window messages.
        /// </summary>
        public static void StarteProgramm(string programm, string parameter, bool warten)
        {
            ProcessStartInfo PSinfo;

            if (parameter != null && parameter.Length > 0)
            {
                PSinfo = new ProcessStartInfo(programm, parameter);
            }
            else
            {
                PSinfo = new ProcessStartInfo(programm);
            }

            Process PSaktiv = new Process();
            PSaktiv.StartInfo = PSinfo;
            PSaktiv.Start();

            if (warten)
            {
                bool processEnd;

                // Each wait lasts at most 100 ms, and Application.DoEvents runs between the waits
                // so a shown form keeps responding. If the program never exits, this loop never
                // ends.
                processEnd = PSaktiv.WaitForExit(100);
                while (processEnd == false)
                {
                    Application.DoEvents();
                    processEnd = PSaktiv.WaitForExit(100);
                }
                System.Console.WriteLine("..");
            }
            // Close only releases the Process object; a program started without waiting keeps
            // running.
            PSaktiv.Close();
        }

        /// <summary>
        /// Deletes the files directly inside _dir, not its subfolders, whose last write time is
        /// more than _tage days before now. With _tage = 90, a file last written 91 days ago is
        /// deleted and one written 89 days ago stays. An exception from GetFiles or Delete stops
        /// the loop, leaves the remaining files unchecked and reaches the caller.
        /// </summary>
        public static void CheckDirForDel(string _dir, int _tage)
        {
            string[] DateiListe;

            Startup.Log("Dateien löschen " + _dir + " < "
            + _tage + " Tage");

            DateiListe = Directory.GetFiles(_dir);

            foreach (string datei in DateiListe)
            {
                // Both sides of the comparison are in local time. With _tage = 0, every file
                // written before the current moment is deleted.
                if (DateTime.Now > File.GetLastWriteTime(datei).AddDays(_tage))
                {
                    File.Delete(datei);
                }
            }
        }
        /// <summary>
        /// Walks dir and up to four folder levels below it, pruning each folder through
        /// CheckDirForDel after the folders beneath it. The deepest files go first and dir itself
        /// goes last. Folders deeper than four levels are not visited, and no folder is removed,
        /// only files. The first exception ends the whole walk and leaves later folders unpruned.
        /// </summary>
        public static void AlteDateienLoeschen(string dir, int tage)
        {
            string[] Ebene1 = Directory.GetDirectories(dir);
            string[] Ebene2;
            string[] Ebene3;
            string[] Ebene4;

            foreach (string ebene1 in Ebene1)
            {
                Ebene2 = Directory.GetDirectories(ebene1);
                foreach (string ebene2 in Ebene2)
                {
                    Ebene3 = Directory.GetDirectories(ebene2);
                    foreach (string ebene3 in Ebene3)
                    {
                        Ebene4 = Directory.GetDirectories(ebene3);
                        foreach (string ebene4 in Ebene4)
                        {
                            CheckDirForDel(ebene4, tage);
                        }
                        CheckDirForDel(ebene3, tage);
                    }
                    CheckDirForDel(ebene2, tage);
                }
                CheckDirForDel(ebene1, tage);
            }
            CheckDirForDel(dir, tage);
        }

        /// <summary>
        /// Set by most failing start steps in Main and by failed file writes in Log or Err. If it
        /// is true when Main reaches its final check, Main logs and returns instead of waiting.
        /// </summary>
        public static bool Fehler = false;
        /// <summary>
        /// This is evaluated once, when the class is first initialized. A later change to the temp
        /// path of the process is not picked up.
        /// </summary>
        public static string TempDir = Path.GetTempPath();
        public static string BwAdrNummer = "";
        public static string dtaDateiId = "";


        /// <summary>
        /// Appends a timestamped line to LogFiles\MDEBServer.err in the program folder, creating
        /// the folder and file if needed. Unlike Log, it writes even when the configuration cannot
        /// be read. It only rotates the file when the size limit could be read. Only one thread at a
        /// time runs Err and Log, so their writes never meet in the shared file or LogDatei field.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Err(string info)
        {
            int GroesseLogDatei = 5;
            bool CheckOK = false;

            try
            {
                GroesseLogDatei = Configuration.GroesseLogDatei;
                CheckOK = true;
            }
            catch (Exception)
            {
            }

            // The folder and file paths below are built by plain string concatenation, so they
            // depend on ApplicationBase ending with a backslash.
            string directory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            if (!Directory.Exists(directory + "LogFiles"))
                Directory.CreateDirectory(directory + "LogFiles");

            // This also overwrites the shared LogDatei field. Log sets it back to the .log path
            // after its own calls of Err.
            Startup.LogDatei = directory + "LogFiles\\MDEBServer.err";

            // Creates an empty file before the first write. This step is outside the try below, so
            // a failure to create the file or to read the OEMCP registry value reaches the caller
            // of Err.
            if (!File.Exists(LogDatei))
            {
                using (FileStream f = new FileStream(LogDatei, FileMode.CreateNew, FileAccess.Write))
                {
                    Microsoft.Win32.RegistryKey regKey;
                    // The OEMCP value under this key is the system OEM code page. The writer
                    // encodes the text with it, so characters such as umlauts are stored in that
                    // code page and not as UTF-8.
                    regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Nls\\CodePage");
                    int OEMcode = int.Parse(((String)regKey.GetValue("OEMCP")));
                    regKey.Close();
                    using (StreamWriter sw = new StreamWriter(f, System.Text.Encoding.GetEncoding(OEMcode)))
                    {
                        sw.Close();
                    }
                }
            }
            if (File.Exists(LogDatei))
            {
                // Every line starts with the date as day.month.two-digit year, followed by the
                // time in the current culture's short time pattern ("t").
                string datum = DateTime.Now.ToString("dd.MM.yy");
                string zeit = DateTime.Now.ToString("t");

                try
                {
                    using (FileStream f = new FileStream(LogDatei, FileMode.Append, FileAccess.Write))
                    {
                        Microsoft.Win32.RegistryKey regKey;
                        regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Nls\\CodePage");
                        int OEMcode = int.Parse(((String)regKey.GetValue("OEMCP")));
                        regKey.Close();
                        using (StreamWriter sw = new StreamWriter(f, System.Text.Encoding.GetEncoding(OEMcode)))
                        {
                            sw.WriteLine(datum + " " + zeit + " " + info);
                            sw.Close();
                        }
                    }
                }
                catch (Exception E)
                {
                    // A failed write is only traced and sets Fehler. Err does not call Log or
                    // itself here, so the failure is not retried.
                    ServerTrace.DebugOut("Fehler beim schreiben in Datei: " + LogDatei);
                    ServerTrace.DebugOut("   " + E);
                    Fehler = true;
                }
                if (CheckOK)
                {
                    FileInfo logDatei = new FileInfo(LogDatei);
                    long logLaenge = logDatei.Length;
                    // The limit is in millions of bytes: GroesseLogDatei = 5 rotates once the file
                    // exceeds 5,000,000 bytes. The old file is appended to yyMMdd.err, so a second
                    // rotation on the same day keeps the first, and the next call starts a new
                    // MDEBServer.err.
                    if (logLaenge > (GroesseLogDatei * 1000000))
                    {
                        datum = DateTime.Now.ToString("yyMMdd");
                        using (FileStream tag = new FileStream(directory + "LogFiles\\" + datum + ".err", FileMode.Append, FileAccess.Write))
                        using (FileStream alt = File.OpenRead(LogDatei))
                            alt.CopyTo(tag);
                        File.Delete(LogDatei);
                    }
                }
            }
            // The message also reaches ServerTrace, whether or not the file write succeeded.
            ServerTrace.DebugOut(info);
        }


        /// <summary>
        /// Appends a timestamped line to LogFiles\MDEBServer.log. Lines are only written when
        /// Configuration can be read; otherwise the message reaches ServerTrace only. Like Err, it
        /// runs on one thread at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Log(string info)
        {
            int GroesseLogDatei = 5;
            bool CheckOK = false;

            try
            {
                GroesseLogDatei = Configuration.GroesseLogDatei;
                CheckOK = true;
            }
            catch (Exception)
            {
            }

            string directory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            if (!Directory.Exists(directory + "LogFiles"))
                Directory.CreateDirectory(directory + "LogFiles");

            Startup.LogDatei = directory + "LogFiles\\MDEBServer.log";

            // As in Err, the empty file is created even when Configuration cannot be read; only
            // the writing below waits for CheckOK.
            if (!File.Exists(LogDatei))
            {
                using (FileStream f = new FileStream(LogDatei, FileMode.CreateNew, FileAccess.Write))
                {
                    Microsoft.Win32.RegistryKey regKey;
                    regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Nls\\CodePage");
                    int OEMcode = int.Parse(((String)regKey.GetValue("OEMCP")));
                    regKey.Close();
                    using (StreamWriter sw = new StreamWriter(f, System.Text.Encoding.GetEncoding(OEMcode)))
                    {
                        sw.Close();
                    }
                }
            }
            // Without a readable Configuration nothing is appended, and the Thread.Sleep below is
            // skipped as well.
            if (CheckOK)
            {
                if (File.Exists(LogDatei))
                {
                    string datum = DateTime.Now.ToString("dd.MM.yy");
                    string zeit = DateTime.Now.ToString("t");

                    try
                    {
                        using (FileStream f = new FileStream(LogDatei, FileMode.Append, FileAccess.Write))
                        {
                            Microsoft.Win32.RegistryKey regKey;
                            regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Nls\\CodePage");
                            int OEMcode = int.Parse(((String)regKey.GetValue("OEMCP")));
                            regKey.Close();
                            using (StreamWriter sw = new StreamWriter(f, System.Text.Encoding.GetEncoding(OEMcode)))
                            {
                                sw.WriteLine(datum + " " + zeit + " " + info);
                                sw.Close();
                            }
                            // Each logged line pauses the calling thread for
                            // Configuration.CheckingInterval, so logging heavily slows the caller
                            // down, and every other thread that logs meanwhile waits as well.
                            Thread.Sleep(Configuration.CheckingInterval);
                        }
                    }
                    catch (Exception E)
                    {
                        ServerTrace.DebugOut("  Fehler beim schreiben in Datei: " + LogDatei);
                        ServerTrace.DebugOut("    " + E);
                        // Err takes the same type-wide lock that this thread already holds.
                        // Monitor locks are reentrant, so the call goes ahead instead of blocking.
                        Err("  Fehler beim schreiben in Datei: " + LogDatei);
                        Err("    " + E);
                        // Err has pointed LogDatei at the .err file; the size check below is for
                        // the .log file.
                        Startup.LogDatei = directory + "LogFiles\\MDEBServer.log";
                        Fehler = true;
                    }
                    if (CheckOK)
                    {
                        FileInfo logDatei = new FileInfo(LogDatei);
                        long logLaenge = logDatei.Length;
                        // The same rule as in Err applies: above GroesseLogDatei * 1,000,000
                        // bytes, the file is appended to yyMMdd.log.
                        if (logLaenge > (GroesseLogDatei * 1000000))
                        {
                            datum = DateTime.Now.ToString("yyMMdd");
                            using (FileStream tag = new FileStream(directory + "LogFiles\\" + datum + ".log", FileMode.Append, FileAccess.Write))
                            using (FileStream alt = File.OpenRead(LogDatei))
                                alt.CopyTo(tag);
                            File.Delete(LogDatei);
                        }
                    }
                }
            }
            // As in Err, the message reaches ServerTrace even when the file step was skipped or
            // failed.
            ServerTrace.DebugOut(info);
        }

        /// <summary>
        /// Application.Exit ends the message loops started by Application.Run. In Main,
        /// Application.Run is only reached in the /SHOWGUI case.
        /// </summary>
        public static void Beenden()
        {
            Application.Exit();
        }

        /// <summary>
        /// Runs the start steps in a fixed order. Each step catches its own exceptions, so the
        /// later steps still run after one fails. Fehler collects the failures, and at the end Main
        /// either keeps the process alive or logs and returns. laden must run before lizenzAbfrage,
        /// because the check compares against the Lizenz value loaded from the XML file.
        /// </summary>
        public static void Main(string[] args)
        {
            bool showMainWindow = false;
            // Only the first argument is checked, and case does not matter, so "/showgui" also
            // opens the window. The form is only shown here; its message loop starts at the end,
            // and only if Fehler is still false.
            if ((args.Length > 0) && (args[0].ToUpper() == "/SHOWGUI"))
            {
                showMainWindow = true;
                ServerForm CurrentForm = new ServerForm();
                // _frm is assigned before the first Log call, which passes its message to
                // ServerTrace.DebugOut.
                ServerTrace._frm = CurrentForm;
                CurrentForm.Show();
            }

            Log("Starte Server.");
            
            // The retention period in days for the cleanup below. The cleanup only runs when
            // Configuration.AeltereDateienLoeschen can be read; otherwise all five folders are
            // left untouched.
            int tage = 90;
            bool CheckOk = false;

            try
            {
                tage = Configuration.AeltereDateienLoeschen;
                CheckOk = true;
            }
            catch
            {
            }
            string directory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            if (CheckOk)
            {
                // Each folder is pruned in its own try, so a missing or locked folder only writes
                // a log line and the others are still pruned. These failures do not set Fehler.
                try
                {
                    AlteDateienLoeschen(directory + "\\LogFiles", tage);
                }
                catch
                {
                    Log("Fehler beim löschen " + directory + "\\LogFiles");
                }
                try
                {
                    AlteDateienLoeschen(Configuration.ToDevice, tage);
                }
                catch
                {
                    Log("Fehler beim löschen " + Configuration.ToDevice);
                }
                try
                {
                    AlteDateienLoeschen(Configuration.FromDevice, tage);
                }
                catch
                {
                    Log("Fehler beim löschen " + Configuration.FromDevice);
                }
                try
                {
                    AlteDateienLoeschen(Configuration.Incoming, tage);
                }
                catch
                {
                    Log("Fehler beim löschen " + Configuration.Incoming);
                }
                try
                {
                    AlteDateienLoeschen(Configuration.Outcoming + "\\dtaArchiv", tage);
                }
                catch
                {
                    Log("Fehler beim löschen " + Configuration.Outcoming + "\\dtaArchiv");
                }
            }
            string configfile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;


            try
            {
                // A failure here sets Fehler, but the steps after it still run, so the whole list
                // of problems ends up in the log.
                RemotingConfiguration.Configure(configfile, false);
            }
            catch (Exception e)
            {
                Log("Fehler: " + e);
                Fehler = true;
            }

            Log("MDE-Server Import-Ordner: " + Configuration.IncomingNew);
            Log("MDE-Server Export-Ordner: " + Configuration.Outcoming);

            try
            {
                // Writes a small test file with the OEM code page encoding into the export folder
                // and deletes it again. Fehler is set if any exception occurs or if the file does
                // not exist afterwards.
                string SchreibTest = Configuration.Outcoming + "\\txt.tmp";
                Microsoft.Win32.RegistryKey regKey;
                regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Nls\\CodePage");
                int OEMcode = int.Parse(((String)regKey.GetValue("OEMCP")));
                regKey.Close();

                using (FileStream f = File.OpenWrite(SchreibTest))
                {
                    using (StreamWriter sw = new StreamWriter(f, System.Text.Encoding.GetEncoding(OEMcode)))
                    {
                        sw.WriteLine("TEST");
                    }
                }
                if (File.Exists(SchreibTest)) File.Delete(SchreibTest);
                else
                {
                    Log("Fehler Datei kann nicht geschrieben werden in: " + Configuration.Outcoming);
                    Fehler = true;
                }
            }
            catch (Exception e)
            {
                Log("Fehler Datei kann nicht geschrieben werden in: " + Configuration.Outcoming
                    + " -> " + e);
                Fehler = true;
            }


            Log("Kommunikationsserver gestartet");


            try
            {
                // The import/export thread starts before laden and lizenzAbfrage run. It may
                // therefore run while the settings fields still hold their defaults.
                Thread importExportThread = new Thread(ImportExport.ImportExportThread);
                importExportThread.IsBackground = true; //Will mean that thread is killed when Main exits  
                importExportThread.Start();

            }
            catch (Exception e)
            {
                Log("Fehler <ImportExportThread>: " + e);
                Fehler = true;
            }

            Log("Bearbeitung von eigehenden Dateien gestartet");
            Log("Server läuft.");

            string directory1 = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            // Abrechng.ini is optional. Without it, lizenzAutoOK stays false and no error is
            // recorded.
            string dateiname = System.IO.Path.Combine(directory1, "Abrechng.ini");

            if (System.IO.File.Exists(dateiname))
            {
                try
                {
                    Log("  Datei: " + dateiname);
                    using (FileStream fs = File.OpenRead(dateiname))
                    {
                        StreamReader file = new StreamReader(fs);
                        String zeile = file.ReadLine();
                        String x = "";
                        String hardId = "";
                        while (file.Peek() > -1)
                        {
                            // Lines are matched by exact length and fixed positions. A
                            // 25-character line starting with HardwareId yields characters 11 to
                            // 24, after one separator character. A 29-character line starting with
                            // LizenzCodeAuto yields the 14 characters from index 15. Lines of any
                            // other length are ignored, and if a key appears twice the later line
                            // wins.
                            if (zeile.Length == 25)
                            {
                                if (zeile.Substring(0, 10) == "HardwareId")
                                {
                                    hardId = zeile.Substring(11, 14);
                                }
                            }
                            if (zeile.Length == 29)
                            {
                                if (zeile.Substring(0, 14) == "LizenzCodeAuto")
                                {
                                    x = zeile.Substring(15, 14);
                                }
                            }
                            zeile = file.ReadLine();
                        }
                        file.Close();
                        // A value that was not found is passed as an empty string, and the result
                        // is only logged when the check succeeds.
                        lizenzAutoOK = KeyValidator.CheckKey(105, hardId, x);

                        if (lizenzAutoOK)
                        {
                            Startup.Log("Lizenz Abrechnung ok.");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception while reading or checking sets Fehler and leaves lizenzAutoOK
                    // at its earlier value.
                    Fehler = true;
                    Startup.Log("Fehler in Datei: " + dateiname);
                    Startup.Log("   " + e);
                }
            }

            try
            {
                // This must run before lizenzAbfrage, which compares against the Lizenz value
                // copied here.
                Startup.laden();
            }
            catch (Exception e)
            {
                Fehler = true;
                Startup.Log("  Fehler beim Laden der Datei: MDEBwExKonfig.xml");
                Startup.Log("    " + e);
            }

            try
            {
                Log("  Lizenzabfrage");
                // A code that does not match is not treated as an error here: it only leaves
                // LizenzOK false. Only an exception sets Fehler.
                Startup.lizenzAbfrage();
            }
            catch (Exception e)
            {
                Fehler = true;
                Startup.Log("  Fehler bei der Lizenzabfrage");
                Startup.Log("    " + e);
            }

            // Both branches keep Main alive: Application.Run until the window closes or Beenden is
            // called, or an endless sleep when there is no window. With Fehler set, Main logs once
            // and returns.
            if (Fehler == false)
            {
                if (showMainWindow)
                {
                    Application.Run(ServerTrace._frm);
                }
                else
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            else Log("Es sind Fehler aufgetreten ...");
            return;
        }
    }
}
