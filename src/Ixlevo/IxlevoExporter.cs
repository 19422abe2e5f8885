using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MDEServer.Ixlevo
{
    // Exports an TALLANIX document to a Buroware's DTA/EXE data file format and launches the EXE accordingly
    public class IxlevoExporter : MDEServer.IExporter
    {
        /// <summary>
        /// _fullpath is the configured data file path and never changes after construction, so
        /// every call derives its own paths from it; _artNummer is set by SchreibeWarenausgang to
        /// the article number of the last aggregated position it writes.
        /// </summary>
        string _fullpath, _artNummer;
        /// <summary>
        /// _tabDatei switches every helper between the positional tab layout and the keyword DTA
        /// layout and is also handed to each IxlevoDTALine. ProcessDocument resets it to false per
        /// document, the list writers and the order-system branch set it to true, and the pallet
        /// writers set it back to false, so its value depends on which writer ran last; it is
        /// shared by all calls on one instance.
        /// </summary>
        bool _tabDatei;

        /// <summary>
        /// Configuration.ToIxlevo is read only here; a later change takes effect only for a new
        /// exporter.
        /// </summary>
        public IxlevoExporter()
        {
            _fullpath = Configuration.ToIxlevo;
        }

        // Creates the DTA/EXE file from the given document and calls the EXE
        public bool ProcessDocument(Document doc, string dtaDateiId)
        {
            // A local copy is used so that the id is inserted afresh for each document; with
            // _fullpath "bel.dta", a second call with id "18" yields "bel18.dta" rather than
            // building on the previous result.
            string fullpath = _fullpath;
            // With OutcomingMitDtaDateiId "J", the id goes before the extension. The path is split
            // at its last dot, so a dot in a folder name stays where it is:
            // "bel.dta" with id "17" becomes "bel17.dta".
            if (Configuration.OutcomingMitDtaDateiId == "J")
            {
                // _fullpath must contain a dot here: LastIndexOf returns -1 otherwise, and
                // Substring(0, -1) throws ArgumentOutOfRangeException.
                int punkt = _fullpath.LastIndexOf('.');
                fullpath = _fullpath.Substring(0, punkt) + dtaDateiId + _fullpath.Substring(punkt);
            }

            Startup.Log("[Büroware] Übertrage " + doc.Belegart + doc.BelegNr + " zu Büroware");

            // sDateipfad stays empty unless a tab file exists at archiving time; it then names the
            // copy placed in Startup.TempDir, which is deleted again after the tab import.
            string sDateipfad = "";
            System.IO.FileInfo fi;

            // delete old DTA files first
            if (File.Exists(fullpath)) File.Delete(fullpath);
            // The tab path replaces the last three characters of _fullpath, not of the
            // id-qualified fullpath, so the tab file never carries the id. This relies on a
            // three-character extension: "bel.dta" gives "bel.tab", while "x.data" would give
            // "x.dtab".
            string fullpathTab=_fullpath.Substring(0,_fullpath.Length-3) + "tab";
            // Leftovers from an earlier run must be gone before the renames below, because
            // File.Move does not overwrite, and so must the temp files of a document that failed,
            // because the writers open them with File.OpenWrite, which does not truncate.
            if (File.Exists(fullpathTab)) File.Delete(fullpathTab);
            if (File.Exists(fullpath + ".tmp")) File.Delete(fullpath + ".tmp");
            if (File.Exists(fullpath + ".tmpPal")) File.Delete(fullpath + ".tmpPal");
            if (File.Exists(fullpathTab + ".tmp")) File.Delete(fullpathTab + ".tmp");
            // delete old DTA files first
            if (File.Exists(fullpath))
            {
                // Only a non-empty leftover is removed in this block, and a failure, for instance
                // a file still locked by another process, is swallowed so the export carries on.
                fi = new FileInfo(fullpath);
                if (fi.Length > 0)
                    try
                    {
                        fi.Delete();
                    }
                    catch
                    {
                        // Lock violation
                    }
            }
            if (File.Exists(fullpathTab))
            {
                // Same handling for the tab file: a non-empty leftover is deleted, and an
                // exception from the delete is ignored.
                fi = new FileInfo(fullpathTab);
                if (fi.Length > 0)
                    try
                    {
                        fi.Delete();
                    }
                    catch
                    {
                        // Lock violation
                    }
            }

            // The configured length bounds each article number and, together with the Charge
            // value, shares a 25-character budget when the two are combined below.
            int LAENGE_ARTIKELNUMMER = Configuration.LaengeArtikelnummer;

            foreach (DocumentLine dl in doc.Lines)
            {
                // doc.IdentNummer is filled from the first line whose IdentNummer is not null;
                // once it is set, later lines no longer change it.
                if (doc.IdentNummer == null)
                {
                    doc.IdentNummer = dl.IdentNummer;
                }
                // The truncation changes the line object itself, so every writer and the pallet
                // grouping below see the shortened number. With a length of 10, "ABCDEFGHIJKL"
                // becomes "ABCDEFGHIJ".
                if (dl.Artikelnummer.Length > LAENGE_ARTIKELNUMMER) dl.Artikelnummer = dl.Artikelnummer.Substring(0, LAENGE_ARTIKELNUMMER);
                foreach (ErfassungsVorgang ev in dl.Erfassungen)
                {
                    // Charge values are only adjusted when non-empty and when the document Typ is
                    // not "A"; on goods-issue documents the captured Charge passes through
                    // unchanged.
                    if (ev.Charge != null && ev.Charge.Length > 0 && doc.Typ != "A")
                    {
                        // The Charge is cut so that Charge plus article number fit into 25
                        // characters; with a length of 10, an 18-character Charge keeps its first
                        // 15. A configured length of exactly 25 disables the cut.
                        if (ev.Charge.Length > 25 - LAENGE_ARTIKELNUMMER && LAENGE_ARTIKELNUMMER != 25)
                        {
                            ev.Charge = ev.Charge.Substring(0, 25 - LAENGE_ARTIKELNUMMER);
                        }
                        // RadioCharge "1" prefixes the article number padded to the configured
                        // length: with length 10, article "4711" and Charge "ABC" become "4711"
                        // followed by six spaces and "ABC". RadioCharge "3" pads the Charge to 25
                        // minus that length and appends the article, giving "ABC", twelve spaces
                        // and "4711". Other values, and lines whose ChargeJN is not "J", keep the
                        // Charge unchanged.
                        if (Startup.RadioCharge == "1" && dl.ChargeJN == "J") ev.Charge = dl.Artikelnummer.PadRight(LAENGE_ARTIKELNUMMER) + ev.Charge;
                        if (Startup.RadioCharge == "3" && dl.ChargeJN == "J") ev.Charge = ev.Charge.PadRight(25 - LAENGE_ARTIKELNUMMER) + dl.Artikelnummer;
                    }
                }
            }
            // Reset so a tab layout chosen for a previous document does not leak into this one;
            // the writers below set it again as their options require.
            _tabDatei = false;
            // Only Typ "E", "A" and "B" produce output. Any other Typ writes no temp file, so the
            // moves, archiving and import steps below find no new file.
            if (doc.Typ == "E")
            {
                SchreibeWareneingang(doc, fullpath, fullpathTab);
            }
            if (doc.Typ == "A")
            {
                SchreibeWarenausgang(doc, fullpath, fullpathTab);
            }
            if (doc.Typ == "B")
            {
                SchreibeBelegerfassung(doc, fullpath, fullpathTab);
            }
            // Goods receipt and goods issue can each write two files for the same document: the
            // list document to fullpath + ".tmp" (only when it is not written as a tab file) and
            // the pallet document to fullpath + ".tmpPal". When both exist, the pallet lines are
            // appended to the list file. The final DTA then holds the list document followed by
            // the pallet document. The .tmpPal file is removed so the moves below do not touch it.
            // Both files are read and written in the OEM code page that their writers use.
            if (File.Exists(fullpath + ".tmp") && File.Exists(fullpath + ".tmpPal"))
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Nls\\CodePage");
                System.Text.Encoding oem = System.Text.Encoding.GetEncoding(int.Parse((string)key.GetValue("OEMCP")));
                key.Close();
                StreamReader sr = new StreamReader(fullpath + ".tmpPal", oem);
                // The second constructor argument true opens the list file for appending, so the
                // list records stay first and the pallet records follow them.
                StreamWriter swPal = new StreamWriter(fullpath + ".tmp", true, oem);
                swPal.Write(sr.ReadToEnd());
                sr.Close();
                swPal.Close();
                File.Delete(fullpath + ".tmpPal");
            }
            // At this point at most one of .tmpPal and .tmp exists, because the merge above
            // deletes .tmpPal whenever both were present. A pallet file only reaches fullpath
            // directly when the list went to a tab file or was not written at all.
            if (File.Exists(fullpath + ".tmpPal"))
                File.Move(fullpath + ".tmpPal", fullpath);
            if (File.Exists(fullpath + ".tmp"))
                File.Move(fullpath + ".tmp", fullpath);
            // The tab temp file is renamed on its own; it never takes part in the merge, which
            // only handles the DTA temp files.
            if (File.Exists(fullpathTab + ".tmp"))
                File.Move(fullpathTab + ".tmp", fullpathTab);

            // bei Kontraktabruf wird die bel.DTA.Datei zusätzlich in den DISPO-Ordner gestellt
            if (Startup.BoxBelBestellsystem && doc.Belegart == "v")
            {
                // The DISPO folder lies below the configured client folder; this block runs only
                // for Belegart "v" with the order system enabled, and SchreibeBelegerfassung
                // rewrites "v" to "b" when BoxBelBestVorAlsBest is set, which skips this block.
                string sDispoVerzeichnis = Startup.OrdnerIxlevoMandant + "\\DISPO";

                string sKonsigna = sDispoVerzeichnis + "\\DatKons.ini";
                // Code page 1252 is used for the ini file and for the DISPO files, unlike the OEM
                // code page used for the DTA and tab files.
                int iCodePage = 1252;
                // lZaehler counts the merged lines; only whether it is still zero matters, because
                // it marks the first line of the combined output.
                double lZaehler = 0;
                string sBwBediener = String.Empty;
                string sQuellDateien = String.Empty;
                string sQuellDateienLoeschen = String.Empty;
                string sZielDatei = String.Empty;

                // Without DatKons.ini all four settings stay empty, so the merge below is skipped,
                // while the tab copy into DISPO still happens.
                if (File.Exists(sKonsigna))
                {
                    // auslesen der datei
                    string s = "";
                    try
                    {
                        StreamReader sr = new StreamReader(sKonsigna, System.Text.Encoding.GetEncoding(iCodePage));
                        while ((s = sr.ReadLine()) != null)
                        {
                            // Each setting is matched case-insensitively on its name at the start
                            // of the line, and its value starts one character after the name, so
                            // any single separator works: "zielDatei=BEST.TXT" yields "BEST.TXT".
                            // A line must be longer than name plus separator, and a later line for
                            // the same name overrides an earlier one.
                            if (s.Length > 11) if (s.Substring(0, 10).ToUpper() == "bwBediener".ToUpper()) sBwBediener = s.Substring(11, s.Length - 11);
                            if (s.Length > 13) if (s.Substring(0, 12).ToUpper() == "quellDateien".ToUpper()) sQuellDateien = s.Substring(13, s.Length - 13);
                            // The underscores keep "quell_Dateien_Loeschen" apart from
                            // "quellDateien": its first twelve characters differ, so the two
                            // settings never match each other's lines.
                            if (s.Length > 23) if (s.Substring(0, 22).ToUpper() == "quell_Dateien_Loeschen".ToUpper()) sQuellDateienLoeschen = s.Substring(23, s.Length - 23);
                            if (s.Length > 10) if (s.Substring(0, 9).ToUpper() == "zielDatei".ToUpper()) sZielDatei = s.Substring(10, s.Length - 10);
                        }
                        sr.Close();
                    }
                    catch
                    { }                    
                }

                // The copy name is built from Startup.BwBediener; the bwBediener value from the
                // ini only serves as a condition for the merge below. An existing target is
                // deleted first because File.Copy without the overwrite flag throws when the
                // target exists.
                if (File.Exists(fullpathTab))
                {
                      string s = sDispoVerzeichnis + "\\BESTVOR" + Startup.BwBediener + "_.BL_";
                      if (File.Exists(s)) File.Delete(s);
                      File.Copy(fullpathTab, s);
                      ServerTrace.DebugOut("  Bestellsystem von PDA: " + Path.GetFileName(s));
                }                

                // den import bwdispogeändert starten um den import anzustossen
                if (sBwBediener != String.Empty && sQuellDateien != String.Empty && sZielDatei != String.Empty)
                {
                    // collection fuer dateinamen und zeilen
                    ArrayList alZeilen = new ArrayList();

                    // bestellsystem-dtas einlesen sortiert
                    string[] asDatenDateien = Directory.GetFiles(sDispoVerzeichnis, sQuellDateien);
                    // Directory.GetFiles treats quellDateien as a wildcard pattern within DISPO,
                    // and sorting by name fixes the order in which the files' lines are
                    // concatenated.
                    Array.Sort(asDatenDateien);
                    // When no file matches the pattern, no target file is written at all.
                    if (asDatenDateien.Length > 0)
                    {
                        foreach (string sDatenDatei in asDatenDateien)
                        {
                            ServerTrace.DebugOut("    Bestellsystem vorhandene Dateien: " + Path.GetFileName(sDatenDatei));
                            // name und den inhalt mit den aktuellen in zw. collection schreiben
                            string s = "";
                            // A file that fails to read contributes the lines read before the
                            // error, and it is still deleted afterwards when
                            // quell_Dateien_Loeschen is "J", since the delete lies outside the
                            // try.
                            try
                            {
                                StreamReader sr = new StreamReader(sDatenDatei, System.Text.Encoding.GetEncoding(iCodePage));
                                while ((s = sr.ReadLine()) != null)
                                {
                                    alZeilen.Add(s);
                                }
                                sr.Close();
                            }
                            catch
                            { }
                        
                            // datei loeschen
                            if (sQuellDateienLoeschen == "J") File.Delete(sDatenDatei);
                        }                    

                        // datei für den buchungscomputer schreiben
                        string sZielDateiKomplett = sDispoVerzeichnis + "\\" + sZielDatei;
                        // FileMode.Create replaces a previous target file of the same name instead
                        // of appending to it.
                        using (var streamInput = new FileStream(sZielDateiKomplett, FileMode.Create, FileAccess.Write))
                        using (StreamWriter sw = new StreamWriter(streamInput, System.Text.Encoding.GetEncoding(iCodePage)))
                        {
                            // erst zeilen zusammenschreiben
                            foreach (string s2 in alZeilen)
                            {
                                // The first line overall is written as is; every later line
                                // starting with "Art" is skipped, which keeps only the first
                                // file's header line, the one SchreibeBelegskopfBestellsystem
                                // starts with "Artikelnummer". Three source files with a header
                                // and two rows each yield one header and six rows.
                                if (lZaehler == 0) sw.WriteLine(s2);                        
                                if (lZaehler > 0)
                                {
                                    if (s2.Substring(0, 3) != "Art") sw.WriteLine(s2);                        
                                }
                                lZaehler++;
                            }                        

                            sw.Close();
                        }
                        ServerTrace.DebugOut("  Bestellsystem: " + Path.GetFileName(sZielDateiKomplett));
                    }                    
                }
            }

            // All archive copies go to dtaArchiv below Configuration.Outcoming, which is created
            // on first use.
            string archiveDir = Configuration.Outcoming + "\\dtaArchiv";
            if (Directory.Exists(archiveDir) == false)
                Directory.CreateDirectory(archiveDir);

            if (File.Exists(fullpath))
            {
                // The archive name is Belegart plus BelegNr, so a later document with the same
                // pair replaces the earlier copy; Belegart is the value after
                // SchreibeBelegerfassung, which may have turned "v" into "b".
                string fname = archiveDir + "\\" + doc.Belegart + doc.BelegNr + ".dta";
                if (File.Exists(fname))
                    File.Delete(fname);
                File.Copy(fullpath, fname);
            }
            if (File.Exists(fullpathTab))
            {
                string fname = archiveDir + "\\" + doc.Belegart + doc.BelegNr + ".tab";
                if (File.Exists(fname))
                    File.Delete(fname);
                File.Copy(fullpathTab, fname);
                // A second copy of the tab file goes to Startup.TempDir under its plain file name;
                // it is removed again after the tab import below.
                sDateipfad = Startup.TempDir + "\\" + Path.GetFileName(fullpathTab);
                if (File.Exists(sDateipfad))
                    File.Delete(sDateipfad);
                File.Copy(fullpathTab, sDateipfad);
            }
            if (Startup.LizenzOK)
            {
                // The static ImportExport.impAutoBelegDta takes the configured value, and
                // BoxBwImportAuto forces it to "J" whatever the configuration says.
                ImportExport.impAutoBelegDta = Configuration.OutcomingImpAutoBelegDta;

                if (ImportExport.impAutoBelegDta != "J" && Startup.BoxBwImportAuto)
                    ImportExport.impAutoBelegDta = "J";

                if (ImportExport.impAutoBelegDta == "J")
                {
                    // bei Lizenz wird die Belegdatei in den Büroware-Import übergeben
                    if (File.Exists(fullpath))
                    {
                        fi = new FileInfo(fullpath);
                        // The import program is only started for a file longer than one byte, but
                        // the file is deleted afterwards in either case, so an empty or one-byte
                        // file disappears without being imported.
                        if (fi.Length > 1)
                        {
                            // The external program runs with Configuration.Outcoming as current
                            // directory; the finally block restores the previous directory even
                            // when starting the program throws.
                            string curdir = Directory.GetCurrentDirectory();
                            Directory.SetCurrentDirectory(Configuration.Outcoming);
                            try
                            {
                                string pEXEFile = Configuration.Outcoming + "\\bw000632.exe";
                                string pCmdLine = "IMPAUTO " + fi.FullName;
                                Startup.Log("Starte " + pEXEFile + " " + pCmdLine);
                                Startup.StarteProgramm(pEXEFile, pCmdLine, true);
                                Startup.Log("Beende " + pEXEFile + " " + pCmdLine);                        
                            }
                            finally
                            {
                                Directory.SetCurrentDirectory(curdir);
                            }
                        }
                        File.Delete(fullpath);
                    }
                    if (File.Exists(fullpathTab))
                    {
                        // bei Büroware-Bestellsystem kommt die Datei in den Ordner
                        if (Startup.BoxBelBestellsystem && doc.Belegart == "v")
                        {
                        }
                        else
                        {
                            // For the order-system case the tab file was already copied into
                            // DISPO, so no tab import is started, yet the file is still deleted
                            // below.
                            fi = new FileInfo(fullpathTab);
                            if (fi.Length > 1)
                            {
                                string curdir = Directory.GetCurrentDirectory();
                                Directory.SetCurrentDirectory(Configuration.Outcoming);
                                try
                                {
                                    string pEXEFile = Configuration.Outcoming + "\\bwwin32.exe";
                                    string pCmdLine = "/NoLogo /NoStartLogo " + Startup.BwBediener + " " + Startup.BwKennwort + " 01 17" + Startup.BwProgNr + " 99";
                                    // pCmdLineLog differs from pCmdLine only in showing "****"
                                    // instead of Startup.BwKennwort, so the log never receives the
                                    // password.
                                    string pCmdLineLog = "/NoLogo /NoStartLogo " + Startup.BwBediener + " **** 01 17" + Startup.BwProgNr + " 99";
                                    Startup.Log("Starte " + pEXEFile + " " + pCmdLineLog);
                                    Startup.StarteProgramm(pEXEFile, pCmdLine, true);
                                    Startup.Log("Beende " + pEXEFile + " " + pCmdLineLog);                        
                                }
                                finally
                                {
                                    Directory.SetCurrentDirectory(curdir);
                                }
                            }
                        }
                        // fullpathTab can only exist here if it existed at archiving time, so
                        // sDateipfad names the temp copy made there.
                        File.Delete(fullpathTab);
                        File.Delete(sDateipfad);
                    }
                }
                else
                {
                    // bei Lizenz wird die Belegdatei in ein Unterverzeichnis kopiert
                    if (File.Exists(fullpath))
                    {                     
                        fi = new FileInfo(fullpath);
                        if (fi.Length > 1)
                        {
                            // The copy goes to a New folder beside the file, so "...\bel.dta"
                            // becomes "...\New\bel.dta", replacing an earlier copy; the tab file
                            // is not touched in this branch and remains where it is.
                            string newdir = fi.DirectoryName + "\\New\\";
                            if (!Directory.Exists(newdir))
                            {
                                Directory.CreateDirectory(newdir);
                            }
                            string newFile = newdir + fi.Name;
                            if (File.Exists(newFile))
                            {
                                File.Delete(newFile);
                            }
                            File.Copy(fullpath, newFile);
                            if (File.Exists(newFile))
                            { }
                        }
                        // The source file is removed even when it is too short to be copied.
                        File.Delete(fullpath);
                    }
                }
            }
            else
            {
                // Without a licence nothing is handed over, and the files stay in place unless
                // OutcomingKeineDatei removes them below.
                Startup.Log("FEHLER, MDE-Server nicht lizenziert!");
            }
            
            // "N" stays in effect when reading OutcomingKeineDatei throws; with "J" both files are
            // deleted, and File.Delete does not throw for a path that no longer exists.
            string skeineDatei = "N";
            try
            {
                skeineDatei = Configuration.OutcomingKeineDatei;
            }
            catch
            { }

            if (skeineDatei == "J")
            {
                File.Delete(fullpath);
                File.Delete(fullpathTab);
            }

            Startup.Log("[Büroware] Abgeschlossen");
            // The method reports true whenever it gets this far; problems surface as exceptions
            // from the file and registry calls, not as a false result.
            return true;
        }

        /// <summary>
        /// Writes the weight lines and then one CHZ line per Charge for ln, gathering captures from
        /// every document line with the same article number, not only from ln. For Charge lines the
        /// sum uses Kartons when ln is weighed and Menge otherwise.
        /// </summary>
        public void SchreibeChargenUndGewichte(Document doc, DocumentLine ln, StreamWriter wrt, string belegart)
        {            
            IxlevoDTALine ldta;

            System.Collections.Hashtable htChargen = new System.Collections.Hashtable();
            if (ln.ChargeJN == "J" || ln.GewichtJN)
            {
                string zeile = "";
                foreach (DocumentLine dl in doc.Lines)
                {
                    if (dl.Artikelnummer == ln.Artikelnummer)
                    {
                        foreach (ErfassungsVorgang ev in dl.Erfassungen)
                        {
                            // The Charge check uses the ChargeJN of each gathered line, while the
                            // weight check and the choice between Kartons and Menge follow ln.
                            if (dl.ChargeJN == "J")
                            {
                                decimal ch;
                                ch = new decimal(0);
                                if (htChargen.ContainsKey(ev.Charge))
                                {
                                    ch = (decimal)htChargen[ev.Charge];
                                }
                                if (ln.GewichtJN)
                                {
                                    ch = ch + ev.Kartons;
                                }
                                else
                                {
                                    ch = ch + ev.Menge;
                                }
                                htChargen[ev.Charge] = ch;
                            }

                            if (ln.GewichtJN)
                            {
                                zeile = zeile + "*" + ev.Menge.ToString("#0.000") + " ";
                                // Each weight adds "*", the value with three decimals and a space;
                                // "*12.500 " has eight characters, so six such entries make 48 and
                                // the seventh reaches 56, which flushes a Z line and starts a new
                                // text.
                                if (zeile.Length > 50)
                                {
                                    ldta = new IxlevoDTALine(_tabDatei);
                                    ldta.Add("UEBER");
                                    ldta.Add("N");
                                    ldta.Add("SKZ");
                                    ldta.Add("POS");
                                    ldta.Add("VART");
                                    ldta.Add("0");
                                    ldta.Add("aa", "0");
                                    ldta.Add("ab", "N");
                                    ldta.Add("ac", belegart);
                                    ldta.Add("ae", "Z");
                                    ldta.Add("ah", zeile);
                                    wrt.WriteLine(ldta.GetLine());
                                    zeile = "";
                                }
                            }
                        }
                    }
                }
                // Whatever is left after the loop goes into a last Z line, so no weight is lost
                // when the total text stays at 50 characters or fewer.
                if (zeile.Length > 0)
                {
                    ldta = new IxlevoDTALine(_tabDatei);
                    ldta.Add("UEBER");
                    ldta.Add("N");
                    ldta.Add("SKZ");
                    ldta.Add("POS");
                    ldta.Add("VART");
                    ldta.Add("0");
                    ldta.Add("aa", "0");
                    ldta.Add("ab", "N");
                    ldta.Add("ac", belegart);
                    ldta.Add("ae", "Z");
                    ldta.Add("ah", zeile);
                    wrt.WriteLine(ldta.GetLine());
                    zeile = "";
                }

                // Hashtable enumeration order is unspecified, so the CHZ lines need not follow the
                // capture order.
                foreach (string s in htChargen.Keys)
                {
                    ldta = new IxlevoDTALine(_tabDatei);
                    ldta.Add("UEBER");
                    ldta.Add("N");
                    ldta.Add("SKZ");
                    ldta.Add("CHZ");
                    ldta.Add("VART");
                    ldta.Add("0");
                    ldta.Add("aa", s);
                    decimal wert = (decimal)htChargen[s];
                    ldta.Add("ab", wert.ToString());
                    wrt.WriteLine(ldta.GetLine());
                }
            }
        }

        /// <summary>
        /// Like the Charge part of SchreibeChargenUndGewichte, but only captures on the given
        /// palette are summed. An empty Charge is not filtered out here and becomes a CHZ line of
        /// its own.
        /// </summary>
        public void SchreibeChargenIntern(Document doc, DocumentLine ln, StreamWriter wrt, string belegart, int palette)
        {
            IxlevoDTALine ldta;
            System.Collections.Hashtable htChargen = new System.Collections.Hashtable();
            if (ln.ChargeJN == "J")
            {
                foreach (DocumentLine dl in doc.Lines)
                {
                    if (dl.Artikelnummer == ln.Artikelnummer)
                    {
                        foreach (ErfassungsVorgang ev in dl.Erfassungen)
                        {
                            if (dl.ChargeJN == "J" && palette == ev.Palette)
                            {
                                decimal ch;
                                ch = new decimal(0);
                                if (htChargen.ContainsKey(ev.Charge))
                                {
                                    ch = (decimal)htChargen[ev.Charge];
                                }
                                if (ln.GewichtJN)
                                {
                                    ch = ch + ev.Kartons;
                                }
                                else
                                {
                                    ch = ch + ev.Menge;
                                }
                                htChargen[ev.Charge] = ch;
                            }
                        }
                    }
                }
                foreach (string s in htChargen.Keys)
                {
                    ldta = new IxlevoDTALine(_tabDatei);
                    ldta.Add("UEBER");
                    ldta.Add("N");
                    ldta.Add("SKZ");
                    ldta.Add("CHZ");
                    ldta.Add("VART");
                    ldta.Add("0");
                    ldta.Add("aa", s);
                    decimal wert = (decimal)htChargen[s];
                    ldta.Add("ab", wert.ToString());
                    wrt.WriteLine(ldta.GetLine());
                }
            }
        }

        /// <summary>
        /// Writes one SNZ line for a single capture with its Charge as the value, in keyword form
        /// whatever _tabDatei says; the flag only reaches the IxlevoDTALine constructor.
        /// SchreibeBelegerfassung calls it once per capture of an "S" line.
        /// </summary>
        public void SchreibeSN(ErfassungsVorgang erf, StreamWriter wrt)
        {            
            IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
            ldta.Add("UEBER");
            ldta.Add("N");
            ldta.Add("SKZ");
            ldta.Add("SNZ");
            ldta.Add("aa", erf.Charge);
            wrt.WriteLine(ldta.GetLine());
        }        

        /// <summary>
        /// Emits the weight text lines for ln, collecting the Menge of every capture on every line
        /// with the same article number. Each line holds entries until the text exceeds 50
        /// characters; nothing is written when ln is not weighed.
        /// </summary>
        public void SchreibeGewichte(Document doc, DocumentLine ln, StreamWriter wrt, string belegart)
        {
            IxlevoDTALine ldta;
            if (ln.GewichtJN)
            {
                string zeile = "";
                foreach (DocumentLine dl in doc.Lines)
                {
                    if (dl.Artikelnummer == ln.Artikelnummer)
                    {
                        foreach (ErfassungsVorgang ev in dl.Erfassungen)
                        {
                            if (ln.GewichtJN)
                            {
                                // With "#0.000" every weight keeps three decimals, e.g. 7.5
                                // becomes "*7.500 ", eight characters per entry of that size; the
                                // decimal separator follows the current culture.
                                zeile = zeile + "*" + ev.Menge.ToString("#0.000") + " ";
                                if (zeile.Length > 50)
                                {
                                    ldta = new IxlevoDTALine(_tabDatei);
                                    ldta.Add("UEBER");
                                    ldta.Add("N");
                                    ldta.Add("SKZ");
                                    ldta.Add("POS");
                                    ldta.Add("VART");
                                    ldta.Add("0");
                                    ldta.Add("aa", "0");
                                    ldta.Add("ab", "N");
                                    ldta.Add("ac", belegart);
                                    ldta.Add("ae", "Z");
                                    ldta.Add("ah", zeile);
                                    wrt.WriteLine(ldta.GetLine());
                                    zeile = "";
                                }
                            }
                        }
                    }
                }
                if (zeile.Length > 0)
                {
                    ldta = new IxlevoDTALine(_tabDatei);
                    ldta.Add("UEBER");
                    ldta.Add("N");
                    ldta.Add("SKZ");
                    ldta.Add("POS");
                    ldta.Add("VART");
                    ldta.Add("0");
                    ldta.Add("aa", "0");
                    ldta.Add("ab", "N");
                    ldta.Add("ac", belegart);
                    ldta.Add("ae", "Z");
                    ldta.Add("ah", zeile);
                    wrt.WriteLine(ldta.GetLine());
                    zeile = "";
                }
            }
        }
        /// <summary>
        /// Same chunking as SchreibeGewichte, restricted to captures whose Palette equals the given
        /// palette, so each pallet position carries only its own weights.
        /// </summary>
        public void SchreibeGewichteIntern(Document doc, DocumentLine ln, StreamWriter wrt, string belegart, int palette)
        {
            IxlevoDTALine ldta;
            if (ln.GewichtJN)
            {
                string zeile = "";
                foreach (DocumentLine dl in doc.Lines)
                {
                    if (dl.Artikelnummer == ln.Artikelnummer)
                    {
                        foreach (ErfassungsVorgang ev in dl.Erfassungen)
                        {
                            if (ln.GewichtJN && palette == ev.Palette)
                            {
                                zeile = zeile + "*" + ev.Menge.ToString("#0.000") + " ";
                                if (zeile.Length > 50)
                                {
                                    ldta = new IxlevoDTALine(_tabDatei);
                                    ldta.Add("UEBER");
                                    ldta.Add("N");
                                    ldta.Add("SKZ");
                                    ldta.Add("POS");
                                    ldta.Add("VART");
                                    ldta.Add("0");
                                    ldta.Add("aa", "0");
                                    ldta.Add("ab", "N");
                                    ldta.Add("ac", belegart);
                                    ldta.Add("ae", "Z");
                                    ldta.Add("ah", zeile);
                                    wrt.WriteLine(ldta.GetLine());
                                    zeile = "";
                                }
                            }
                        }
                    }
                }
                if (zeile.Length > 0)
                {
                    ldta = new IxlevoDTALine(_tabDatei);
                    ldta.Add("UEBER");
                    ldta.Add("N");
                    ldta.Add("SKZ");
                    ldta.Add("POS");
                    ldta.Add("VART");
                    ldta.Add("0");
                    ldta.Add("aa", "0");
                    ldta.Add("ab", "N");
                    ldta.Add("ac", belegart);
                    ldta.Add("ae", "Z");
                    ldta.Add("ah", zeile);
                    wrt.WriteLine(ldta.GetLine());
                    zeile = "";
                }
            }
        }

        /// <summary>
        /// Returns the PersonalNr of the last capture on the last line with ln's article number, or
        /// an empty string when no line or capture matches.
        /// </summary>
        public string BedNr(Document doc, DocumentLine ln, StreamWriter wrt, string belegart)
        {
            string bednr = "";
            foreach (DocumentLine dl in doc.Lines)
            {
                if (dl.Artikelnummer == ln.Artikelnummer)
                {
                    foreach (ErfassungsVorgang ev in dl.Erfassungen)
                    {
                        bednr = ev.PersonalNr;
                    }
                }
            }
            return bednr;
        }

        /// <summary>
        /// Sums Gewicht over every capture of every line with ln's article number and returns the
        /// sum as text; with no matching capture the result is "0".
        /// </summary>
        public string InvAlternMenge(Document doc, DocumentLine ln, StreamWriter wrt, string belegart)
        {
            decimal alternmenge = 0;
            foreach (DocumentLine dl in doc.Lines)
            {
                if (dl.Artikelnummer == ln.Artikelnummer)
                {
                    foreach (ErfassungsVorgang ev in dl.Erfassungen)
                    {
                        if (ev.Gewicht.ToString().Length > 0)
                            alternmenge += ev.Gewicht;
                    }
                }
            }
            return alternmenge.ToString();
        }

        /// <summary>
        /// In tab mode nothing is written, so tab files carry no ADR record; otherwise an ADR line
        /// with VART "2" names the given address.
        /// </summary>
        public void SchreibeAdresse(Document doc, StreamWriter wrt, string adresse)
        {            
            IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
            if (!_tabDatei)
            {
                ldta.Add("UEBER");
                ldta.Add("N");
                ldta.Add("SKZ");
                ldta.Add("ADR");
                ldta.Add("VART");
                ldta.Add("2");
                ldta.Add("aa", adresse);
                ldta.Add("ab", "auto");
                ldta.Add("ac", "automatisch angelegt");
                wrt.WriteLine(ldta.GetLine());
            }
        }

        /// <summary>
        /// Writes the document header, positional in tab mode and keyword-based otherwise; the
        /// underscore parameters pass configurable field keys with their on/off flags from the
        /// caller's Startup settings.
        /// </summary>
        public void SchreibeBelegskopf(Document doc, StreamWriter wrt, string _belArt, string _belGr, string _indiBel, bool _indiBelJN, string _text1, bool _text1JN, string _text2, bool _text2JN, bool _belNrBeibehalten, bool _belAufloesen)
        {            
            IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
            // The positional record starts with "BEL" and then fills its columns in fixed order,
            // with empty strings for columns left blank; the reader relies on this order, so
            // columns must not be moved.
            if (_tabDatei)
            {
                ldta.Add("BEL");
                ldta.Add(_belArt);          //22
                ldta.Add(doc.IdentNummer);  //15
                ldta.Add(doc.BelegNr);      //12
                ldta.Add(_belGr);           // 4
                ldta.Add(doc.AdresseNr);    //10
                ldta.Add(doc.BelegnummerLieferant);      //10
                ldta.Add(doc.Bedienernr);   // 3
                ldta.Add("");               // 1  // 
                ldta.Add("");               // 4  // Zeitdifferenz zu GMT in Minuten
                ldta.Add("");               // 3  // Zeitdifferenz zu letzter Datensynchronisation
                ldta.Add("");               // 4  // Zeitdifferenz zur Uhrzeit der Datensynchronisation
                // The last column is "J" or "N" from _belAufloesen; the keyword layout expresses
                // the same option through Startup.KalkFlagBeleg below.
                if (_belAufloesen) ldta.Add("J"); else ldta.Add("N");    // 1  // Pipe-Artikel-Auflösung
                wrt.WriteLine(ldta.GetLine());
            }
            else
            {
                ldta.Add("UEBER");
                ldta.Add("N");
                ldta.Add("SKZ");
                ldta.Add("BEL");
                ldta.Add("VART");
                ldta.Add("0");

                // Preisberechnung / Preisfindung beim Mitaufnehmen neuer Artikel setzen
                ldta.Add("PREISBER");
                ldta.Add("J");

                // Belegdatum = Erfassungsdatum
                ldta.Add("BELDATERG");
                ldta.Add("J");

                // Positionen mit Lagerbeständen buchen
                ldta.Add("STAMMKALK");
                ldta.Add("J");

                ldta.Add("BELGESNULL");
                ldta.Add("J");
                ldta.Add("BELGESSUM");
                ldta.Add("J");
                ldta.Add("aa", "0");
                ldta.Add("ab", "N");
                ldta.Add("ac", _belArt);
                // "ad" carries doc.BelegNr only when _belNrBeibehalten is set.
                if (_belNrBeibehalten)
                    ldta.Add("ad", doc.BelegNr);
                ldta.Add("ae", doc.AdresseNr);
                // "af" and "cc" receive today's date as dd.MM.yyyy, and "cd" the current time in
                // the culture's short time pattern.
                ldta.Add("af", DateTime.Now.ToString("dd.MM.yyyy"));
                ldta.Add("cb", doc.Bedienernr);
                ldta.Add("cc", DateTime.Now.ToString("dd.MM.yyyy"));
                ldta.Add("cd", DateTime.Now.ToString("t"));
                // "cj" is only added for Belegart "b" and "cl" only for Belegart "A", each with
                // doc.BelegNr.
                if (doc.Belegart == "b")
                    ldta.Add("cj", doc.BelegNr);
                if (doc.Belegart == "A") ldta.Add("cl", doc.BelegNr);
                ldta.Add("jh", _belGr);
                ldta.Add("gb", doc.IdentNummer);
                if (_belAufloesen)
                {
                    // When _belAufloesen is set, the configured key Startup.KalkFlagBeleg is added
                    // with the value "99999999".
                    ldta.Add(Startup.KalkFlagBeleg, "99999999");
                }
                if (_indiBelJN) ldta.Add(_indiBel, doc.Frei1);
                if (_text1JN) ldta.Add(_text1, doc.Text1);
                // doc.Lines must hold at least one line when _text2JN is set, because the value
                // comes from the first line's Frei2.
                if (_text2JN) ldta.Add(_text2, doc.Lines[0].Frei2);

                wrt.WriteLine(ldta.GetLine());
            }
        }

        /// <summary>
        /// Writes a BEL header in which every option flag is "N", "ad" always carries doc.BelegNr
        /// and Startup.KalkFlagBeleg is set to "0".
        /// </summary>
        public void SchreibeZweitenBelegskopf(Document doc, StreamWriter wrt, string _belArt, string _belGr, string _indiBel, bool _indiBelJN, string _text1, bool _text1JN, string _text2, bool _text2JN)
        {            
            // zweiter Belegkopf macht erforderlich, dass keine Sonderfunktionen gesetzt werden
            IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
            ldta.Add("UEBER");
            ldta.Add("N");
            ldta.Add("SKZ");
            ldta.Add("BEL");
            ldta.Add("VART");
            ldta.Add("0");
            // Preisberechnung / Preisfindung beim Mitaufnehmen neuer Artikel setzen
            ldta.Add("PREISBER");
            ldta.Add("N");

            // Belegdatum = Erfassungsdatum
            ldta.Add("BELDATERG");
            ldta.Add("N");

            // Positionen mit Lagerbeständen buchen
            ldta.Add("STAMMKALK");
            ldta.Add("N");

            ldta.Add("BELGESNULL");
            ldta.Add("N");
            ldta.Add("BELGESSUM");
            ldta.Add("N");
            ldta.Add("aa", "0");
            ldta.Add("ab", "N");
            ldta.Add("ac", _belArt);
            ldta.Add("ad", doc.BelegNr);
            ldta.Add(Startup.KalkFlagBeleg, "0");
            
            wrt.WriteLine(ldta.GetLine());            
        }

        /// <summary>
        /// Writes the keyword header for captured documents and for the stock movement blocks,
        /// always with the options PREISBER, BELDATERG, STAMMKALK, BELGESNULL and BELGESSUM set to
        /// "J". The order-related extras apply only to Belegart "A" and "L" and depend on the
        /// Aufber and WaLs settings being non-blank.
        /// </summary>
        public void SchreibeBelegskopfBelegerfassung(Document doc, StreamWriter wrt, string belArt, string belGruppe, string adresse)
        {           
            IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
            ldta.Add("UEBER");
            ldta.Add("N");
            ldta.Add("SKZ");
            ldta.Add("BEL");
            ldta.Add("VART");
            ldta.Add("0");

            // Preisberechnung / Preisfindung beim Mitaufnehmen neuer Artikel setzen
            ldta.Add("PREISBER");
            ldta.Add("J");

            // Belegdatum = Erfassungsdatum
            ldta.Add("BELDATERG");
            ldta.Add("J");

            // Positionen mit Lagerbeständen buchen
            ldta.Add("STAMMKALK");
            ldta.Add("J");

            ldta.Add("BELGESNULL");
            ldta.Add("J");
            ldta.Add("BELGESSUM");
            ldta.Add("J");
            ldta.Add("aa", "0");
            ldta.Add("ab", "N");
            ldta.Add("ac", belArt);
            // For Belegart "A" with AufberBelArt and AufberAbBelNrVonPda set, a BelegNr
            // numerically greater than that threshold is passed as "ad"; every other case passes
            // the address as "ae". With a threshold of "5000", BelegNr "5001" yields "ad" and
            // "4999" yields "ae". A value decimal.Parse cannot read throws out of this method.
            if (doc.Belegart == "A" && Startup.AufberBelArt.Trim().Length > 0 && Startup.AufberAbBelNrVonPda.Trim().Length > 0 && decimal.Parse(doc.BelegNr) > decimal.Parse(Startup.AufberAbBelNrVonPda.Trim())) { ldta.Add("ad", doc.BelegNr); } else { ldta.Add("ae", adresse); }
            ldta.Add("af", DateTime.Now.ToString("dd.MM.yyyy"));
            ldta.Add("ag", DateTime.Now.ToString("dd.MM.yyyy"));
            ldta.Add("cb", doc.Bedienernr);
            ldta.Add("cc", DateTime.Now.ToString("dd.MM.yyyy"));
            ldta.Add("cd", DateTime.Now.ToString("t"));
            ldta.Add("jh", belGruppe);
            // "lx" carries doc.Frei1. The optional fields that follow are added only when their
            // Startup settings are non-blank after trimming; the Komplett field additionally needs
            // the BelegNr threshold test above and a trimmed Frei2 of "K" or "G".
            ldta.Add("lx", doc.Frei1);

            // Versandart
            if (doc.Belegart == "A" && Startup.AufberBelArt.Trim().Length > 0 && Startup.AufberVersandart.Trim().Length > 0) { ldta.Add("ch", Startup.AufberVersandart.Trim()); }

            // Aufträge mit Filial-Selektierung
            if (doc.Belegart == "A" && Startup.AufberBelArt.Trim().Length > 0 && Startup.AufberFilialeVar.Trim().Length > 0) { ldta.Add(Startup.AufberFilialeVar.Trim(), Startup.AufberFilialeInh.Trim()); }

            // Aufträge mit Komplettselektierung
            if (doc.Belegart == "A" && Startup.AufberBelArt.Trim().Length > 0 && Startup.AufberAbBelNrVonPda.Trim().Length > 0 && Startup.AufberKomplettVar.Trim().Length > 0 && decimal.Parse(doc.BelegNr.Trim()) > decimal.Parse(Startup.AufberAbBelNrVonPda.Trim())) { if (doc.Frei2.Trim() == "K" | doc.Frei2.Trim() == "G") { ldta.Add(Startup.AufberKomplettVar.Trim(), doc.Frei2.Trim()); } }

            // Versandart Lieferschein
            if (doc.Belegart == "L" && Startup.WaLsBelArt.Trim().Length > 0 && Startup.WaLsVersandart.Trim().Length > 0) { ldta.Add("ch", Startup.WaLsVersandart.Trim()); }

            // Lieferscheine mit Filial-Selektierung
            if (doc.Belegart == "L" && Startup.WaLsBelArt.Trim().Length > 0 && Startup.WaLsFilialeVar.Trim().Length > 0) { ldta.Add(Startup.WaLsFilialeVar.Trim(), Startup.WaLsFilialeInh.Trim()); }

            wrt.WriteLine(ldta.GetLine());
        }

        /// <summary>
        /// Writes the DBK47 header line; the index is the value derived in SchreibeBelegerfassung
        /// from date and time, and all other fields are fixed.
        /// </summary>
        public void SchreibeBelegskopfBestelvorschlag(Document doc, StreamWriter wrt, string index)
        {            
            IxlevoDTALine ltemp = new IxlevoDTALine(_tabDatei);
            ltemp.Add("UEBER");
            ltemp.Add("N");
            ltemp.Add("SKZ");
            ltemp.Add("DBK47");  // Datenbasisfunktionskonstante für den Bestell-Vorschlag
            // The index is prefixed with a single space; SchreibePositionBestellvorschlag uses the
            // same form, so header and positions carry the same "aa" value.
            ltemp.Add("aa", " " + index);
            ltemp.Add("ag", "PDA Bestellvorschlag");
            ltemp.Add("a001", "2");
            ltemp.Add("a002", "1");
            ltemp.Add("ab", "Verbrauch");
            wrt.WriteLine(ltemp.GetLine());
        }

        /// <summary>
        /// Writes the tab-separated column header of the order-system file, one line with 33 column
        /// names; SchreibePositionBestellsystem must put its values into the same column order.
        /// </summary>
        public void SchreibeBelegskopfBestellsystem(Document doc, StreamWriter wrt, string index)
        {            
            string tab = '\t'.ToString();
            string zeile = "Artikelnummer" + tab + "Bedarf" + tab + "Einzelpreis" + tab + "Preiseinheit" + tab + "Rab%" + tab + "Gesamt" + tab + "Bestellmenge" + tab + "Adressnummer" + tab + "Text" + tab + "Katalogartikelnummer" + tab + "Auftragsbezogen J/N" + tab + "Satz markiert" + tab + "Bedarf außerhalb Termin" + tab + "Ausgangsdatum für Terminprüfung" + tab + "Ausgangsdatum numerisch" + tab + "Terminprüfung J/N (aus Scriptbasis)" + tab + "Meldebestand" + tab + "Sicherheitsbestand" + tab + "Durchschn. Tagesabgang" + tab + "Bedarf bestellt (bei detm.0+Selektme=J)" + tab + "Liefertermin (b)" + tab + "Anzahl Käufe" + tab + "PosIdent (Diverse Artikel)" + tab + "Diverser/Sammel J/N" + tab + "Bedarf bei Verb. <Nur Umsatz> (determ)" + tab + "Kontraktdaten" + tab + "Auftragsselektmenge" + tab + "Umrechnungsfaktor" + tab + "Berechnungsart UFaktor" + tab + "Liefereinheit ME Text" + tab + "PPS Freifeld A" + tab + "PPS Freifeld B" + tab + "PPS Freifeld C";
            wrt.WriteLine(zeile);
        }

        // Reihenfolge: Position, Chargen bzw. Seriennummern, Gewichte
        public void SchreibePositionWeWa(Document doc, DocumentLine dl, StreamWriter wrt, string _belArt, int positionsNr, string _menge, bool _mengJN, string _gewicht, bool _gewichtJN, string _palette, bool _paletteJN, string _urMenge, bool _urMengeJN, string _einzelPreis, bool _einzelPreisJN, string _ekBetrag, bool _ekBetragJN, string _bediener, bool _bedienerJN, string _indiFeldPos, bool _indiFeldPosJN, string _text1Pos, bool _text1PosJN, bool _posMitNullMe, bool _belNrBeibehalten, bool _chargenImp, bool _belAufloesen)
        {
            // The operator number comes from the last matching capture and is handed to
            // SchreibePosition, which only writes it in tab mode or when _bedienerJN is set.
            string bednr = BedNr(doc, dl, wrt, _belArt);
            // With _posMitNullMe every position is written; otherwise only those with a positive
            // LieferMenge, yet the Charge, serial-number and weight lines that follow are written
            // in both cases.
            if (_posMitNullMe)
            {
                // positionsNr travels in SchreibePosition's palette slot, so in a tab file it
                // fills the palette column, while the keyword layout drops it because internBeleg
                // is false.
                SchreibePosition(false, dl, wrt, _belArt, dl.Artikelnummer, dl.GewichtJN, dl.Kartons, dl.LieferMenge, dl.BestellMenge, dl.VkPreis, dl.EkPreis, positionsNr, 0, bednr, _menge, _mengJN, _gewicht, _gewichtJN, _palette, _paletteJN, _urMenge, _urMengeJN, _einzelPreis, _einzelPreisJN, _ekBetrag, _ekBetragJN, _bediener, _bedienerJN, _indiFeldPos, _indiFeldPosJN, _text1Pos, _text1PosJN, _posMitNullMe, _belNrBeibehalten, dl.InternePositionsNr, _belAufloesen);
            }
            else
            {
                if (dl.LieferMenge > 0)
                {
                    SchreibePosition(false, dl, wrt, _belArt, dl.Artikelnummer, dl.GewichtJN, dl.Kartons, dl.LieferMenge, dl.BestellMenge, dl.VkPreis, dl.EkPreis, positionsNr, 0, bednr, _menge, _mengJN, _gewicht, _gewichtJN, _palette, _paletteJN, _urMenge, _urMengeJN, _einzelPreis, _einzelPreisJN, _ekBetrag, _ekBetragJN, _bediener, _bedienerJN, _indiFeldPos, _indiFeldPosJN, _text1Pos, _text1PosJN, _posMitNullMe, _belNrBeibehalten, dl.InternePositionsNr, _belAufloesen);
                }
            }
            // Charge lines are only written for ChargeJN "J" and serial-number lines for "S", and
            // both only when the caller's import option is set.
            if (_chargenImp)
            {
                if (dl.ChargeJN == "J") SchreibeChargen(doc, dl, wrt);
                if (dl.ChargeJN == "S") SchreibeSn(doc, dl, wrt);
            }
            
            // Weight lines gather the captures of every line with the same article number, not
            // only those of this position.
            SchreibeGewichte(doc, dl, wrt, _belArt);
        }

        // Reihenfolge: Position, Chargen der Palette, Gewichte der Palette
        public void SchreibePositionFuerIntern(Document doc, DocumentLine dl, StreamWriter wrt, string _belArt, int palette, decimal ursprungsmenge, string _menge, bool _mengJN, string _gewicht, bool _gewichtJN, string _palette, bool _paletteJN, string _urMenge, bool _urMengeJN, string _einzelPreis, bool _einzelPreisJN, string _ekBetrag, bool _ekBetragJN, string _bediener, bool _bedienerJN, string _indiFeldPos, bool _indiFeldPosJN, string _text1Pos, bool _text1PosJN, bool _posMitNullMe, bool _belNrBeibehalten, bool _chargenImp, bool _belAufloesen)
        {
            // Unlike SchreibePositionWeWa, the position line is written whatever its quantity, and
            // ursprungsmenge and the palette number reach the fields that only internal documents
            // use.
            string bednr = BedNr(doc, dl, wrt, _belArt);
            SchreibePosition(true, dl, wrt, _belArt, dl.Artikelnummer, dl.GewichtJN, dl.Kartons, dl.LieferMenge, dl.BestellMenge, dl.VkPreis, dl.EkPreis, palette, ursprungsmenge, bednr, _menge, _mengJN, _gewicht, _gewichtJN, _palette, _paletteJN, _urMenge, _urMengeJN, _einzelPreis, _einzelPreisJN, _ekBetrag, _ekBetragJN, _bediener, _bedienerJN, _indiFeldPos, _indiFeldPosJN, _text1Pos, _text1PosJN, _posMitNullMe, _belNrBeibehalten, dl.InternePositionsNr, _belAufloesen);
            if (_chargenImp)
                SchreibeChargenIntern(doc, dl, wrt, _belArt, palette);
            
            SchreibeGewichteIntern(doc, dl, wrt, _belArt, palette);
        }

        /// <summary>
        /// Writes one POS line for a captured document, followed by its Charge lines when ChargeJN
        /// is "J"; serial-number lines are written by the caller, one per capture, through
        /// SchreibeSN.
        /// </summary>
        public void SchreibePositionBelegerfassung(Document doc, DocumentLine dl, StreamWriter wrt)
        {
            IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
            ldta.Add("UEBER");
            ldta.Add("N");
            ldta.Add("SKZ");
            ldta.Add("POS");
            ldta.Add("VART");
            ldta.Add("0");
            ldta.Add("PREISBER");
            ldta.Add("J");
            ldta.Add("FOMENGE");
            ldta.Add("J");
            ldta.Add("FOSTAND");
            ldta.Add("J");
            ldta.Add("POSDATERG");
            ldta.Add("J");
            ldta.Add("POSNR");
            ldta.Add("J");
            ldta.Add("EAN");
            ldta.Add("J");
            ldta.Add("aa", "0");
            ldta.Add("ab", "N");
            // The document type "ac" follows the configured AufberBelArt for Belegart "A" and
            // WaLsBelArt for "L" when those are set, and doc.Belegart otherwise.
            if (doc.Belegart == "A" && Startup.AufberBelArt.Trim().Length > 0) ldta.Add("ac", Startup.AufberBelArt.Trim()); else if (doc.Belegart == "L" && Startup.WaLsBelArt.Trim().Length > 0) ldta.Add("ac", Startup.WaLsBelArt.Trim()); else ldta.Add("ac", doc.Belegart);
            ldta.Add("bs", DateTime.Now.ToString("dd.MM.yyyy"));
            if (doc.Belegart == "A" || doc.Belegart == "L" || doc.Belegart == "l")
            {
            }
            // "ae" is fixed at "0", "af" carries the article number and "az" the LieferMenge in
            // the current culture's number format.
            ldta.Add("ae", "0");
            ldta.Add("af", dl.Artikelnummer);
            ldta.Add("az", dl.LieferMenge.ToString());
            // The configured position flag key is set to "J" only for "A" documents with
            // AufberBelArt and AufberPosKalkFlag, or "L" documents with WaLsBelArt and
            // WaLsPosKalkFlag.
            if (doc.Belegart == "A" && Startup.AufberBelArt.Trim().Length > 0 && Startup.AufberPosKalkFlag.Trim().Length > 0) { ldta.Add(Startup.AufberPosKalkFlag.Trim(), "J"); }
            if (doc.Belegart == "L" && Startup.WaLsBelArt.Trim().Length > 0 && Startup.WaLsPosKalkFlag.Trim().Length > 0) { ldta.Add(Startup.WaLsPosKalkFlag.Trim(), "J"); }
            wrt.WriteLine(ldta.GetLine());            

            if (dl.ChargeJN == "J")
            {
                SchreibeChargen(doc, dl, wrt);
            }
        }
            
        /// <summary>
        /// Writes one POS line per DocumentLine in lst for a stock movement block, each followed by
        /// its Charge or serial-number lines.
        /// </summary>
        public void SchreibeLagerPositionen(Document doc, StreamWriter wrt, ArrayList lst, string belArt, bool lagermengeErmitteln, string lager)
        {            
            IxlevoDTALine ltemp;
            foreach (DocumentLine dl in lst)
            {
                ltemp = new IxlevoDTALine(_tabDatei);
                ltemp.Add("UEBER");
                ltemp.Add("N");
                ltemp.Add("SKZ");
                ltemp.Add("POS");
                ltemp.Add("VART");
                ltemp.Add("0");
                ltemp.Add("PREISBER");
                ltemp.Add("J");
                ltemp.Add("FOMENGE");
                ltemp.Add("J");
                ltemp.Add("FOSTAND");
                ltemp.Add("J");
                ltemp.Add("POSDATERG");
                ltemp.Add("J");
                ltemp.Add("POSNR");
                ltemp.Add("J");
                ltemp.Add("EAN");
                ltemp.Add("J");
                ltemp.Add("aa", "0");
                ltemp.Add("ab", "N");
                ltemp.Add("ac", belArt);
                ltemp.Add("bs", DateTime.Now.ToString("dd.MM.yyyy"));
                ltemp.Add("ae", "0");
                ltemp.Add("af", dl.Artikelnummer);
                ltemp.Add("az", dl.LieferMenge.ToString());
                // A configured storage location overrides the line's own Lagerort; an empty or
                // blank setting keeps the line's value.
                if (lager.Trim().Length == 0)
                    ltemp.Add("at", dl.Lagerort);
                else
                    ltemp.Add("at", lager.Trim());

                // Only lines whose Frei2 is "U" get an "au" field, filled from their Frei1.
                if (dl.Frei2 == "U")
                    ltemp.Add("au", dl.Frei1);          //Gegenlagerort

                // lagermengeErmitteln adds Startup.KalkFlagPos with "J"; only the "U" block passes
                // its configured option here, the other two pass false.
                if (lagermengeErmitteln)
                    ltemp.Add(Startup.KalkFlagPos, "J");
                wrt.WriteLine(ltemp.GetLine());

                // SchreibeChargen only picks up lines whose PositionsNr text equals this line's
                // InternePositionsNr, while SchreibeSn takes every "S" line with the same article.
                if (dl.ChargeJN == "J")
                {
                    SchreibeChargen(doc, dl, wrt);
                }
                if (dl.ChargeJN == "S")
                {
                    SchreibeSn(doc, dl, wrt);
                }
            }
        }            

        /// <summary>
        /// Writes one DBP47 line per position with the article in "a003" and LieferMenge in "a005";
        /// the other fields are fixed values.
        /// </summary>
        public void SchreibePositionBestellvorschlag(Document doc, DocumentLine dl, StreamWriter wrt, string index)
        {            
            IxlevoDTALine ltemp = new IxlevoDTALine(_tabDatei);
            ltemp.Add("UEBER");
            ltemp.Add("N");
            ltemp.Add("SKZ");
            ltemp.Add("DBP47");  // Datenbasisfunktionskonstante für den Bestell-Vorschlag
            ltemp.Add("aa", " " + index);
            ltemp.Add("a001", "78");    
            ltemp.Add("a002", "Bestellung");
            ltemp.Add("a003", dl.Artikelnummer);
            ltemp.Add("a005", dl.LieferMenge.ToString());
            ltemp.Add("a041", "N");
            ltemp.Add("a200", "9");
            wrt.WriteLine(ltemp.GetLine());
        }

        /// <summary>
        /// Writes one tab-separated row under the header from SchreibeBelegskopfBestellsystem: the
        /// article number in the first column, LieferMenge in the second and seventh, "1" in the
        /// fourth, and fixed "N" and "1" values in later columns.
        /// </summary>
        public void SchreibePositionBestellsystem(Document doc, DocumentLine dl, StreamWriter wrt, string index)
        {            
            string tab = '\t'.ToString();
            string zeile = dl.Artikelnummer + tab + dl.LieferMenge.ToString() + tab + tab + "1" + tab + tab + tab + dl.LieferMenge.ToString() + tab + tab + tab + tab + tab + "N" + tab + tab + tab + tab + tab + tab + tab + tab + tab + tab + tab + tab + "N" + tab + tab + tab + tab + "1" + tab + tab + tab + tab;
            wrt.WriteLine(zeile);
        }

        public void SchreibePositionInventurvorerfassung(Document doc, DocumentLine dl, StreamWriter wrt)
        {            
            string prot = "";
            // doc.AdresseNr and doc.Frei2 must hold at least eight characters each; "abcdefgh"
            // becomes "ab.cd.efgh", and shorter values make Substring throw.
            string datum = doc.AdresseNr.Substring(0, 2) + "." + doc.AdresseNr.Substring(2, 2) + "." + doc.AdresseNr.Substring(4, 4);
            string uhrzeit = doc.Frei2.Substring(0, 2) + "." + doc.Frei2.Substring(2, 2) + "." + doc.Frei2.Substring(4, 4);
            IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
            string firstPartOfBelegnummer = "";
            // Only for Charge lines with InvVorbImpChDiffZuZaehlliste set is the configured value
            // subtracted from BelegNr, so BelegNr "1005" with "1000" gives "5". If either value
            // cannot be parsed, the empty result leaves BelegNr in use.
            if (Startup.InvVorbImpChDiffZuZaehlliste != null)
            {
                if (dl.ChargeJN == "J" && Startup.InvVorbImpChDiffZuZaehlliste.Trim().Length > 0)
                {
                    try
                    {
                        firstPartOfBelegnummer = (int.Parse(doc.BelegNr) - int.Parse(Startup.InvVorbImpChDiffZuZaehlliste.Trim())).ToString();
                    }
                    catch
                    { }
                }
            }
            ldta.Add("UEBER");
            ldta.Add("N");
            ldta.Add("SKZ");
            ldta.Add("DBP25");
            ldta.Add("PROT");
            ldta.Add("J");
            // The spaces pad BelegNr to ten characters, e.g. "123" gets seven. The padding always
            // follows the length of doc.BelegNr, also when the shorter computed number is
            // inserted, and BelegNr values of ten or more characters get none.
            if (doc.BelegNr.Length == 1) prot = "         ";
            if (doc.BelegNr.Length == 2) prot = "        ";
            if (doc.BelegNr.Length == 3) prot = "       ";
            if (doc.BelegNr.Length == 4) prot = "      ";
            if (doc.BelegNr.Length == 5) prot = "     ";
            if (doc.BelegNr.Length == 6) prot = "    ";
            if (doc.BelegNr.Length == 7) prot = "   ";
            if (doc.BelegNr.Length == 8) prot = "  ";
            if (doc.BelegNr.Length == 9) prot = " ";
            if (firstPartOfBelegnummer.Length == 0)
                prot = prot + doc.BelegNr + datum + uhrzeit + doc.Frei1.Trim();
            else
                prot = prot + firstPartOfBelegnummer + datum + uhrzeit + doc.Frei1.Trim();
            // The trimmed Frei1 is followed by spaces based on its untrimmed length, so a Frei1 of
            // one to seven characters ends up eight wide; "AB" gets six spaces.
            if (doc.Frei1.Length == 1) prot = prot + "       ";
            if (doc.Frei1.Length == 2) prot = prot + "      ";
            if (doc.Frei1.Length == 3) prot = prot + "     ";
            if (doc.Frei1.Length == 4) prot = prot + "    ";
            if (doc.Frei1.Length == 5) prot = prot + "   ";
            if (doc.Frei1.Length == 6) prot = prot + "  ";
            if (doc.Frei1.Length == 7) prot = prot + " ";
            ldta.Add("aa", prot);
            ldta.Add("a001", dl.Artikelnummer);
            // Removing ",0000" turns a whole quantity such as "12,0000" into "12" when the culture
            // uses a comma; "12,5000" stays as it is.
            ldta.Add("a004", dl.LieferMenge.ToString().Replace(",0000", ""));
            ldta.Add("a011", "J");
            wrt.WriteLine(ldta.GetLine());
            // The Charge lines reuse the computed number, so they carry the same "aa" value as the
            // position.
            SchreibeChargenInventurvorerfassung(doc, dl, wrt, firstPartOfBelegnummer);
        }

        /// <summary>
        /// Writes one INV line per position and then its Charge lines; the value built from
        /// doc.Frei2 goes into "bs", "df" and "bt", which requires Frei2 to hold at least eight
        /// characters.
        /// </summary>
        public void SchreibePositionInventurbuchung(Document doc, DocumentLine dl, StreamWriter wrt)
        {            
            string uhrzeit = doc.Frei2.Substring(0, 2) + "." + doc.Frei2.Substring(2, 2) + "." + doc.Frei2.Substring(4, 4);
            IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
            string alternmenge;
            ldta.Add("UEBER");
            ldta.Add("N");
            ldta.Add("SKZ");
            ldta.Add("INV");
            ldta.Add("PROT");
            ldta.Add("J");
            ldta.Add("POSDATERG");
            ldta.Add("J");
            ldta.Add("af", dl.Artikelnummer);
            ldta.Add("az", dl.LieferMenge.ToString());
            ldta.Add("bs", uhrzeit);
            ldta.Add("ah", "Bestandsaufnahme laut PDA-Erfassung");
            ldta.Add("df", uhrzeit);
            ldta.Add("bt", uhrzeit);

            // The configured InvLager takes precedence; only when it is blank does BoxInvLager
            // decide whether the line's own Lagerort is sent.
            if (Startup.InvLager.Trim().Length > 0)
            {
                ldta.Add("at", Startup.InvLager);
            }
            else
            {
                if (Startup.BoxInvLager) ldta.Add("at", dl.Lagerort);
            }

            // With BoxInvAlternMenge the summed Gewicht of all captures for the article is written
            // under the configured key Startup.InvAlternMenge.
            if (Startup.BoxInvAlternMenge)
            {
                alternmenge = InvAlternMenge(doc, dl, wrt, doc.Belegart);
                ldta.Add(Startup.InvAlternMenge, alternmenge);
            }
            wrt.WriteLine(ldta.GetLine());
            SchreibeChargenInventurbuchung(doc, dl, wrt);
        }

        /// <summary>
        /// Writes one PRJ line with the line's Frei1 in "aa" and its Lagerort and MengenEinheit
        /// under the keys "70" and "99".
        /// </summary>
        public void SchreibePositionGeraete(Document doc, DocumentLine dl, StreamWriter wrt)
        {            
            IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
            ldta.Add("UEBER");
            ldta.Add("N");
            ldta.Add("SKZ");
            ldta.Add("PRJ");
            ldta.Add("aa", dl.Frei1);                   // Projekt
            ldta.Add("70", dl.Lagerort);
            ldta.Add("99", dl.MengenEinheit);
            wrt.WriteLine(ldta.GetLine());            
        }

        /// <summary>
        /// Builds the same padded "aa" value as SchreibePositionInventurvorerfassung, with
        /// belegNummerCh in place of BelegNr when it is not empty, so position and Charge lines
        /// match.
        /// </summary>
        public void SchreibeChargenInventurvorerfassung(Document doc, DocumentLine ln, StreamWriter wrt, string belegNummerCh)
        {            
            string prot = "";
            string datum = doc.AdresseNr.Substring(0, 2) + "." + doc.AdresseNr.Substring(2, 2) + "." + doc.AdresseNr.Substring(4, 4);
            string uhrzeit = doc.Frei2.Substring(0, 2) + "." + doc.Frei2.Substring(2, 2) + "." + doc.Frei2.Substring(4, 4);
            if (doc.BelegNr.Length == 1) prot = "         ";
            if (doc.BelegNr.Length == 2) prot = "        ";
            if (doc.BelegNr.Length == 3) prot = "       ";
            if (doc.BelegNr.Length == 4) prot = "      ";
            if (doc.BelegNr.Length == 5) prot = "     ";
            if (doc.BelegNr.Length == 6) prot = "    ";
            if (doc.BelegNr.Length == 7) prot = "   ";
            if (doc.BelegNr.Length == 8) prot = "  ";
            if (doc.BelegNr.Length == 9) prot = " ";
            if (belegNummerCh.Length == 0)
                prot = prot + doc.BelegNr + datum + uhrzeit + doc.Frei1.Trim();
            else
                prot = prot + belegNummerCh + datum + uhrzeit + doc.Frei1.Trim();
            if (doc.Frei1.Length == 1) prot = prot + "       ";
            if (doc.Frei1.Length == 2) prot = prot + "      ";
            if (doc.Frei1.Length == 3) prot = prot + "     ";
            if (doc.Frei1.Length == 4) prot = prot + "    ";
            if (doc.Frei1.Length == 5) prot = prot + "   ";
            if (doc.Frei1.Length == 6) prot = prot + "  ";
            if (doc.Frei1.Length == 7) prot = prot + " ";
            // Captures of every line with the same article are summed per Charge, whatever the
            // lines' ChargeJN; Kartons are added for weighed articles and Menge otherwise.
            System.Collections.Hashtable htChargen = new System.Collections.Hashtable();
            foreach (DocumentLine dl in doc.Lines)
            {
                if (dl.Artikelnummer == ln.Artikelnummer)
                {
                    foreach (ErfassungsVorgang ev in dl.Erfassungen)
                    {
                        decimal ch = new decimal(0);
                        if (htChargen.ContainsKey(ev.Charge))
                        {
                            ch = (decimal)htChargen[ev.Charge];
                        }
                        if (ln.GewichtJN)
                        {
                            ch = ch + ev.Kartons;
                        }
                        else
                        {
                            ch = ch + ev.Menge;
                        }
                        htChargen[ev.Charge] = ch;
                    }
                }
            }
            // Captures without a Charge are summed under the empty key but never written.
            foreach (string s in htChargen.Keys)
            {
                if (s.Length > 0)
                {
                    IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
                    ldta.Add("UEBER");
                    ldta.Add("N");
                    ldta.Add("SKZ");
                    ldta.Add("DBP25");
                    ldta.Add("PROT");
                    ldta.Add("J");
                    ldta.Add("aa", prot);
                    ldta.Add("a001", ln.Artikelnummer);
                    ldta.Add("a006", s);
                    decimal ch = (decimal)htChargen[s];
                    ldta.Add("a004", ch.ToString().Replace(",0000", ""));
                    ldta.Add("a011", "J");
                    if (ln.ChargeJN == "S") ldta.Add("a028", "1"); //Seriennummer
                    if (ln.ChargeJN == "J") ldta.Add("a028", "2"); //Chargennummer
                    wrt.WriteLine(ldta.GetLine());
                }
            }
        }

        /// <summary>
        /// Sums the captures of every line with ln's article per Charge, Kartons for weighed
        /// articles and Menge otherwise, and writes a CHZ line per non-empty Charge; doc.Frei2
        /// still needs at least eight characters because of the Substring calls.
        /// </summary>
        public void SchreibeChargenInventurbuchung(Document doc, DocumentLine ln, StreamWriter wrt)
        {            
            string uhrzeit = doc.Frei2.Substring(0, 2) + "." + doc.Frei2.Substring(2, 2) + "." + doc.Frei2.Substring(4, 4);
            System.Collections.Hashtable htChargen = new System.Collections.Hashtable();
            foreach (DocumentLine dl in doc.Lines)
            {
                if (dl.Artikelnummer == ln.Artikelnummer)
                {
                    foreach (ErfassungsVorgang ev in dl.Erfassungen)
                    {
                        decimal ch = new decimal(0);
                        if (htChargen.ContainsKey(ev.Charge))
                        {
                            ch = (decimal)htChargen[ev.Charge];
                        }
                        if (ln.GewichtJN)
                        {
                            ch = ch + ev.Kartons;
                        }
                        else
                        {
                            ch = ch + ev.Menge;
                        }
                        htChargen[ev.Charge] = ch;
                    }
                }
            }
            // Hashtable order is unspecified, so the order of the CHZ lines may differ from the
            // capture order.
            foreach (string s in htChargen.Keys)
            {
                if (s.Length > 0)
                {
                    IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
                    ldta.Add("UEBER");
                    ldta.Add("N");
                    ldta.Add("SKZ");
                    ldta.Add("CHZ");
                    ldta.Add("VART");
                    ldta.Add("0");
                    ldta.Add("PROT");
                    ldta.Add("J");
                    ldta.Add("aa", s); //Chargennummer
                    decimal wert = (decimal)htChargen[s];
                    ldta.Add("ab", wert.ToString());
                    wrt.WriteLine(ldta.GetLine());
                }
            }
        }

        /// <summary>
        /// Writes one CHZ line per Charge of a single position, positional in tab mode and
        /// keyword-based otherwise.
        /// </summary>
        public void SchreibeChargen(Document doc, DocumentLine ln, StreamWriter wrt)
        {            
            System.Collections.Hashtable htChargen = new System.Collections.Hashtable();
            foreach (DocumentLine dl in doc.Lines)
            {
                // A line matches only with the same article and a PositionsNr whose text equals
                // ln.InternePositionsNr. For an aggregated goods-issue line that is the position
                // key, so all source lines of that position contribute.
                if (dl.Artikelnummer == ln.Artikelnummer && dl.PositionsNr.ToString() == ln.InternePositionsNr)
                {
                    foreach (ErfassungsVorgang ev in dl.Erfassungen)
                    {
                        if (dl.ChargeJN == "J")
                        {
                            // Chargen zusammenfassen
                            decimal ch;
                            ch = new decimal(0);
                            if (htChargen.ContainsKey(ev.Charge))
                            {
                                ch = (decimal)htChargen[ev.Charge];
                            }
                            if (ln.GewichtJN)
                            {
                                ch = ch + ev.Kartons;
                            }
                            else
                            {
                                ch = ch + ev.Menge;
                            }
                            htChargen[ev.Charge] = ch;
                        }
                    }
                }
            }
            IxlevoDTALine ldta;
            foreach (string s in htChargen.Keys)
            {
                // Captures without a Charge end up under the empty key and are skipped.
                if (s.Length > 0)
                {
                    ldta = new IxlevoDTALine(_tabDatei);
                    decimal wert = (decimal)htChargen[s];
                    // The positional CHZ record has thirteen columns: type, two empty ones,
                    // Charge, amount and eight empty ones.
                    if (_tabDatei)
                    {
                        ldta.Add("CHZ");
                        ldta.Add("");
                        ldta.Add("");
                        ldta.Add(s);
                        ldta.Add(wert.ToString());
                        ldta.Add("");
                        ldta.Add("");
                        ldta.Add("");
                        ldta.Add("");
                        ldta.Add("");
                        ldta.Add("");
                        ldta.Add("");
                        ldta.Add("");
                        wrt.WriteLine(ldta.GetLine());
                    }
                    else
                    {
                        ldta.Add("UEBER");
                        ldta.Add("N");
                        ldta.Add("SKZ");
                        ldta.Add("CHZ");
                        ldta.Add("VART");
                        ldta.Add("0");
                        ldta.Add("PROT");
                        ldta.Add("J");
                        ldta.Add("aa", s);
                        ldta.Add("ab", wert.ToString());

                        wrt.WriteLine(ldta.GetLine());
                    }
                }
            }
        }

        /// <summary>
        /// Writes one SNZ line per capture, without summing, for every line with ln's article
        /// number and ChargeJN "S".
        /// </summary>
        public void SchreibeSn(Document doc, DocumentLine ln, StreamWriter wrt)
        {
            foreach (DocumentLine dl in doc.Lines)
            {
                if (dl.Artikelnummer == ln.Artikelnummer)
                {
                    foreach (ErfassungsVorgang ev in dl.Erfassungen)
                    {
                        if (dl.ChargeJN == "S")
                        {
                            IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
                            // In tab mode the record mirrors the CHZ layout, with the serial
                            // number in the fourth column and a fixed amount of "1".
                            if (_tabDatei)
                            {
                                ldta.Add("SNZ");
                                ldta.Add("");
                                ldta.Add("");
                                ldta.Add(ev.Charge);
                                ldta.Add("1");
                                ldta.Add("");
                                ldta.Add("");
                                ldta.Add("");
                                ldta.Add("");
                                ldta.Add("");
                                ldta.Add("");
                                ldta.Add("");
                                ldta.Add("");
                                wrt.WriteLine(ldta.GetLine());
                            }
                            else
                            {
                                ldta.Add("UEBER");
                                ldta.Add("N");
                                ldta.Add("SKZ");
                                ldta.Add("SNZ");
                                ldta.Add("aa", ev.Charge);
                                wrt.WriteLine(ldta.GetLine());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one fixed-width record per capture of each line with ln's article number: article
        /// and Charge padded to 25 characters and Menge to 10. PadRight never shortens, so longer
        /// values widen their record.
        /// </summary>
        public void SchreibePositionText(Document doc, DocumentLine ln, StreamWriter wrt)
        {
            foreach (DocumentLine dl in doc.Lines)
            {
                if (dl.Artikelnummer == ln.Artikelnummer)
                {
                    foreach (ErfassungsVorgang ev in dl.Erfassungen)
                    {
                        IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
                        ldta.Add(ln.Artikelnummer.PadRight(25));
                        ldta.Add(ev.Charge.PadRight(25));
                        ldta.Add(ev.Menge.ToString().PadRight(10));
                        wrt.WriteLine(ldta.GetLine());
                    }
                }
            }
        }

        /// <summary>
        /// Central position writer shared by the goods-receipt, goods-issue and pallet paths. In
        /// tab mode it fills fixed columns; in keyword mode it writes fixed options and then only
        /// the configurable fields whose flags are set.
        /// </summary>
        public void SchreibePosition(bool internBeleg, DocumentLine dl, StreamWriter wrt, string _belArt, string artikelnummer, bool gewichtJN, decimal kartons, decimal lieferMenge, decimal bestellMenge, decimal vkPreis, decimal ekPreis, int palette, 
            decimal ursprungsmenge, string bedNummer, string _menge, bool _mengeJN, string _gewicht, bool _gewichtJN, string _palette, bool _paletteJN, string _urMenge, bool _urMengeJN,
            string _einzelPreis, bool _einzelPreisJN, string _ekBetrag, bool _ekBetragJN, string _bediener, bool _bedienerJN, string _indiFeldPos, bool _indiFeldPosJN, string _text1Pos, bool _text1PosJN, bool _posMitNullMe, bool _belNrBeibehalten, string _internePosNr, bool _belAufloesen)
        {
            IxlevoDTALine ldta = new IxlevoDTALine(_tabDatei);
            // Column order of the positional POS record: type, document type, internal position
            // number, article, two quantity columns, palette, operator, order quantity, original
            // quantity, purchase and sales price, and the J/N column.
            if (_tabDatei)
            {
                ldta.Add("POS");
                ldta.Add(_belArt);          //22
                ldta.Add(_internePosNr);      //20
                ldta.Add(artikelnummer);    //30
                // For weighed articles the two quantity columns hold Kartons and then LieferMenge;
                // otherwise LieferMenge comes first and the second column stays empty.
                if (gewichtJN)
                {
                    ldta.Add(kartons.ToString());       // 12
                    ldta.Add(lieferMenge.ToString());   // 12
                }
                else
                {
                    ldta.Add(lieferMenge.ToString());   // 12
                    ldta.Add("");                       // 12
                }
                ldta.Add(palette.ToString());                   // 12
                ldta.Add(bedNummer);         //11
                ldta.Add(bestellMenge.ToString());  // 12
                ldta.Add(ursprungsmenge.ToString());            // 12
                ldta.Add(ekPreis.ToString());                   // 12
                ldta.Add(vkPreis.ToString());                   // 12
                if (_belAufloesen) ldta.Add("J"); else ldta.Add("N");    //  1  // Pipe-Artikel-Auflösung
                wrt.WriteLine(ldta.GetLine());
            }
            else
            {
                ldta.Add("UEBER");
                ldta.Add("N");
                ldta.Add("SKZ");
                ldta.Add("POS");
                ldta.Add("VART");
                ldta.Add("0");

                // Preisberechnung / Preisfindung beim Mitaufnehmen neuer Artikel setzen
                ldta.Add("PREISBER");
                ldta.Add("J");

                ldta.Add("FOMENGE");
                ldta.Add("J");

                ldta.Add("FOSTAND");
                ldta.Add("J");

                ldta.Add("POSDATERG");
                ldta.Add("J");
                
                ldta.Add("POSNR");
                ldta.Add("J");
                
                ldta.Add("EAN");
                ldta.Add("J");

                ldta.Add("aa", "0");
                ldta.Add("ab", "N");
                ldta.Add("ac", _belArt);
                ldta.Add("bs", DateTime.Now.ToString("dd.MM.yyyy"));

                ldta.Add("ae", "0");
                // Startup.KalkFlagPos is set to "J" only when _belAufloesen is set; the pallet
                // writers always pass false.
                if (_belAufloesen) ldta.Add(Startup.KalkFlagPos, "J");


                ldta.Add("af", artikelnummer);
                ldta.Add("ad1", _internePosNr);

                // For weighed articles the configurable quantity field gets Kartons and the weight
                // field gets LieferMenge; for other articles the quantity field gets LieferMenge
                // and no weight field is written.
                if (gewichtJN)
                {
                    if (_mengeJN) ldta.Add(_menge, kartons.ToString());
                    if (_gewichtJN) ldta.Add(_gewicht, lieferMenge.ToString());
                }
                else
                {
                    if (_mengeJN) ldta.Add(_menge, lieferMenge.ToString());
                }

                // The original-quantity field takes bestellMenge on normal documents and
                // ursprungsmenge on internal ones; the palette field exists only on internal
                // documents.
                if (! internBeleg)
                {
                    if (_urMengeJN) ldta.Add(_urMenge, bestellMenge.ToString());
                }

                if (internBeleg)
                {
                    if (_urMengeJN) ldta.Add(_urMenge, ursprungsmenge.ToString());
                    if (_paletteJN)
                        ldta.Add(_palette, palette.ToString());
                }

                if (_einzelPreisJN) ldta.Add(_einzelPreis, vkPreis.ToString());
                if (_ekBetragJN) ldta.Add(_ekBetrag, ekPreis.ToString());
                if (_bedienerJN) ldta.Add(_bediener, bedNummer);
                if (_indiFeldPosJN) ldta.Add(_indiFeldPos, dl.Frei1);
                if (_text1PosJN) ldta.Add(_text1Pos, dl.Frei2);

                wrt.WriteLine(ldta.GetLine());
            }
        }

        /// <summary>
        /// Writes up to two goods-receipt documents: the list document to fullpath or fullpathTab
        /// plus ".tmp", and the pallet document to fullpath plus ".tmpPal"; ProcessDocument merges
        /// or renames them afterwards.
        /// </summary>
        public void SchreibeWareneingang(Document doc, string fullpath, string fullpathTab)
        {            
            string wertName, belGruppe="", dtaName = "";
            // The OEM code page comes from the registry value OEMCP; int.Parse requires it to be
            // present and numeric, otherwise this call throws before anything is written.
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Nls\\CodePage");
            int codePage = int.Parse((string)key.GetValue("OEMCP"));
            key.Close();

            if (Startup.BoxWeLiBelErstellen)
            {
                if (Startup.BoxWeLiBelTabDatei)
                {                
                    _tabDatei = true;
                    dtaName = fullpathTab;
                }
                else
                    dtaName = fullpath;
                // File.OpenWrite does not truncate, which is why ProcessDocument deletes old temp
                // files before calling this writer.
                using (var streamInput = System.IO.File.OpenWrite(dtaName + ".tmp"))
                using (StreamWriter dta = new StreamWriter(streamInput, System.Text.Encoding.GetEncoding(codePage)))
                {
                    if (Startup.BoxWeLiBelTabDatei)
                        _tabDatei = true;
                    // An empty WeLiBelGruppe falls back to the document's own Beleggruppe.
                    if (Startup.WeLiBelGruppe.Length == 0)
                    {
                        belGruppe = doc.Beleggruppe;
                    }
                    else
                    {
                        belGruppe = Startup.WeLiBelGruppe;
                    }
                    SchreibeAdresse(doc, dta, doc.AdresseNr);
                    SchreibeBelegskopf(doc, dta, Startup.WeLiBelArt, belGruppe, Startup.WeLiIndivFeldBel, Startup.BoxWeLiIndivFeldBel, Startup.WeLiText1Bel, Startup.BoxWeLiText1Bel, Startup.WeLiText2Bel, Startup.BoxWeLiText2Bel, Startup.BoxWeLiBelNrBeibehalten, Startup.BoxWeLiBelAufloesen);
                    // pos is passed unchanged for each line, so every position written here
                    // carries 0 as positionsNr.
                    int pos = 0;
                    foreach (DocumentLine dl in doc.Lines)
                    {
                        // InternePositionsNr is set to the line's own PositionsNr before writing,
                        // so SchreibeChargen picks up exactly the lines of this position.
                        dl.InternePositionsNr = dl.PositionsNr.ToString();
                        SchreibePositionWeWa(doc, dl, dta, Startup.WeLiBelArt, pos, Startup.WeLiMenge, Startup.BoxWeLiMenge, Startup.WeLiGewicht, Startup.BoxWeLiGewicht, Startup.WeLiPalette, Startup.BoxWeLiPalette, Startup.WeLiUrMenge, Startup.BoxWeLiUrMenge, Startup.WeLiEinzPreis, Startup.BoxWeLiEinzPreis, Startup.WeLiEkBetrag, Startup.BoxWeLiEkBetrag, Startup.WeLiBediener, Startup.BoxWeLiBediener, Startup.WeLiIndivFeldPos, Startup.BoxWeLiIndivFeldPos, Startup.WeLiText1Pos, Startup.BoxWeLiText1Pos, Startup.BoxWeLiPosMitNullMe, Startup.BoxWeLiBelNrBeibehalten, Startup.BoxWeLiChargenImp, Startup.BoxWeLiBelAufloesen);
                    }
                }
            }

            // Palettenanzeige: Chargen aufschlüsseln
            if (Startup.BoxWePaBelErstellen)
            {
                // Palette immer Normal DTA
                _tabDatei = false;

                // The pallet document is always keyword-based, whatever the list document used,
                // because _tabDatei was just set to false.
                using (var streamInput = System.IO.File.OpenWrite(fullpath + ".tmpPal"))
                using (StreamWriter dta = new StreamWriter(streamInput, System.Text.Encoding.GetEncoding(codePage)))
                {
                    if (Startup.WePaBelGruppe.Length == 0)
                    {
                        belGruppe = doc.Beleggruppe;
                    }
                    else
                    {
                        belGruppe = Startup.WePaBelGruppe;
                    }
                    SchreibeAdresse(doc, dta, doc.AdresseNr);
                    SchreibeBelegskopf(doc, dta, Startup.WePaBelArt, belGruppe, Startup.WePaIndivFeldBel, Startup.BoxWePaIndivFeldBel, Startup.WePaText1Bel, Startup.BoxWePaText1Bel, Startup.WePaText2Bel, Startup.BoxWePaText2Bel, Startup.BoxWePaBelNrBeibehalten, false);
                    SortedList slPalettenSup = new SortedList();
                    foreach (DocumentLine dl in doc.Lines)
                    {
                        foreach (ErfassungsVorgang ev in dl.Erfassungen)
                        {
                            // Palette keys are padded to four digits so the SortedList orders them
                            // numerically: 7 becomes "0007". A palette above 9999 keeps only its
                            // last four digits, e.g. 12345 becomes "2345", and int.Parse later
                            // returns 2345.
                            wertName = "000000" + ev.Palette.ToString();
                            wertName = wertName.Substring(wertName.Length - 4);
                            SortedList slLagerArtikelSup;
                            if (slPalettenSup.ContainsKey(wertName))
                                slLagerArtikelSup = (SortedList)slPalettenSup[wertName];
                            else
                            {
                                slLagerArtikelSup = new SortedList();
                                slPalettenSup[wertName] = slLagerArtikelSup;
                            }
                            // Within each palette, captures are grouped into one synthetic line
                            // per article number, sorted by article.
                            DocumentLine docln;
                            if (slLagerArtikelSup.ContainsKey(dl.Artikelnummer))
                                docln = (DocumentLine)slLagerArtikelSup[dl.Artikelnummer];
                            else
                            {
                                docln = new DocumentLine();
                                slLagerArtikelSup[dl.Artikelnummer] = docln;
                                docln.Artikelnummer = dl.Artikelnummer;
                                docln.GewichtJN = dl.GewichtJN;
                            }
                            // Quantities and Kartons are summed, while InternePositionsNr, prices
                            // and the Frei fields come from the line of the capture processed
                            // last.
                            docln.LieferMenge = docln.LieferMenge + ev.Menge;
                            docln.Kartons = docln.Kartons + ev.Kartons;
                            docln.InternePositionsNr = dl.PositionsNr.ToString();
                            docln.VkPreis = dl.VkPreis;
                            docln.EkPreis = dl.EkPreis;
                            docln.Frei1 = dl.Frei1;
                            docln.Frei2 = dl.Frei2;
                        }
                    }
                    foreach (string _sKey in slPalettenSup.Keys)
                    {
                        SortedList _slPalettenSup = (SortedList)slPalettenSup[_sKey];
                        foreach (string _skeys in _slPalettenSup.Keys)
                        {
                            DocumentLine _docln = (DocumentLine)_slPalettenSup[_skeys];
                            // The original quantity is summed over all lines of the article
                            // regardless of palette, so each pallet position of that article shows
                            // the article's total; ChargeJN comes from the last such line.
                            decimal ursprungsmenge = new decimal(0);
                            foreach (DocumentLine dl in doc.Lines)
                            {
                                if (dl.Artikelnummer == _docln.Artikelnummer)
                                {
                                    ursprungsmenge = ursprungsmenge + dl.UrsprungsMenge;
                                    _docln.ChargeJN = dl.ChargeJN;
                                }
                            }
                            SchreibePositionFuerIntern(doc, _docln, dta, Startup.WePaBelArt, int.Parse(_sKey), ursprungsmenge, Startup.WePaMenge, Startup.BoxWePaMenge, Startup.WePaGewicht, Startup.BoxWePaGewicht, Startup.WePaPalette, Startup.BoxWePaPalette, Startup.WePaUrMenge, Startup.BoxWePaUrMenge, Startup.WePaEinzPreis, Startup.BoxWePaEinzPreis, Startup.WePaEkBetrag, Startup.BoxWePaEkBetrag, Startup.WePaBediener, Startup.BoxWePaBediener, Startup.WePaIndivFeldPos, Startup.BoxWePaIndivFeldPos, Startup.WePaText1Pos, Startup.BoxWePaText1Pos, Startup.BoxWePaPosMitNullMe, Startup.BoxWePaBelNrBeibehalten, Startup.BoxWePaChargenImp, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes captured documents, order proposals, inventory data, device, text and stock
        /// movement records into one temp file, choosing the header and position writers by
        /// doc.Belegart.
        /// </summary>
        public void SchreibeBelegerfassung(Document doc, string fullpath, string fullpathTab)
        {            
            string iniDatei = Configuration.Incoming + "\\SysInfo.ini";
            // The ini file is consulted only when doc.AdresseNr is exactly "69999";
            // Startup.BwAdrNummer is static, so if no BWADRESSE line is found it keeps the value
            // from an earlier document.
            if (File.Exists(iniDatei) && doc.AdresseNr == "69999")
            {
                using (var streamInput = File.OpenRead(iniDatei))
                {
                    string zeile;
                    Startup.Log("  Adress-Nummer aus INI: " + iniDatei);
                    using (StreamReader sr = new StreamReader(streamInput))
                    {
                        // The first line is read before the loop and the last one checked after
                        // it, so every line of the file is examined once.
                        zeile = sr.ReadLine().Trim();
                        while (sr.Peek() > -1)
                        {
                            if (zeile.Length > 9)
                            {
                                // Unlike DatKons.ini, this match is case-sensitive, and the value
                                // starts after one separator: "BWADRESSE=12345" yields "12345".
                                if (zeile.Substring(0, 9) == "BWADRESSE")
                                {
                                    Startup.BwAdrNummer = zeile.Substring(10, zeile.Length - 10);
                                    if (Startup.BwAdrNummer.Trim().Length > 0) Startup.Log("  BüroWARE Adress-Nummer: " + Startup.BwAdrNummer);
                                }
                            }
                            zeile = sr.ReadLine().Trim();
                        }
                        sr.Close();
                    }
                    if (zeile.Length > 9)
                    {
                        if (zeile.Substring(0, 9) == "BWADRESSE")
                        {
                            Startup.BwAdrNummer = zeile.Substring(10, zeile.Length - 10);
                            if (Startup.BwAdrNummer.Trim().Length > 0) Startup.Log("  BüroWARE Adress-Nummer: " + Startup.BwAdrNummer);
                        }
                    }
                }
            }

            // Wenn Einheit eine Adressnummer für die Adresse im MDE-Erfassungsvorgang hat, wird diese geschrieben.
            if (doc.AdresseNr.Trim().Length > 0 && doc.AdresseNr != "69999")
            {
                // A non-blank address other than "69999" from the device replaces any value read
                // from the ini or kept from earlier documents.
                Startup.BwAdrNummer = doc.AdresseNr;
                Startup.Log("  Adress-Nummer von PDA: " + Startup.BwAdrNummer);
            }

            string idBelegDatei = "";
            string dtaName = "";

            // Bestellvorschlag mit Bestellsystem wird als Tab-Datei geschrieben
            if (Startup.BoxBelBestellsystem && doc.Belegart == "v")
            {
                // Only the order system writes a tab file here; all other document kinds use the
                // keyword layout reset in ProcessDocument.
                _tabDatei = true;
                dtaName = fullpathTab;
            }
            else
                dtaName = fullpath;

            using (var streamInput = File.OpenWrite(dtaName + ".tmp"))
            {    
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Nls\\CodePage");
                int codePage = int.Parse((string)key.GetValue("OEMCP"));
                key.Close();
                using (StreamWriter dta = new StreamWriter(streamInput, System.Text.Encoding.GetEncoding(codePage)))
                {
                    // Turning "v" into "b" changes the Document itself, so ProcessDocument
                    // afterwards archives the file under "b" and skips the DISPO block.
                    if (Startup.BoxBelBestVorAlsBest && doc.Belegart == "v")
                    {
                        doc.Belegart = "b";
                    }

                    // Schreiben der Belegeröffnung
                    if (doc.Belegart == "A" || doc.Belegart == "L" || doc.Belegart == "l" || doc.Belegart == "b")
                    {
                        // The header variants are tried in order and the first one whose settings
                        // are all non-blank wins; for "A", the address in Startup.BwAdrNummer
                        // takes precedence over the configured AufberAdresse.
                        if (doc.Belegart == "A" || doc.Belegart == "L" || doc.Belegart == "l")
                        {
                            // Typ für Aufträge
                            if (doc.Belegart == "A" && Startup.AufberBelArt.Trim().Length > 0 && Startup.AufberBelGruppe.Trim().Length > 0 && Startup.BwAdrNummer.Trim().Length > 0)
                            {
                                SchreibeAdresse(doc, dta, Startup.BwAdrNummer.Trim());
                                SchreibeBelegskopfBelegerfassung(doc, dta, Startup.AufberBelArt.Trim(), Startup.AufberBelGruppe.Trim(), Startup.BwAdrNummer.Trim());
                            }
                            // Aufträge mit fremder Adresse
                            else if (doc.Belegart == "A" && Startup.AufberBelArt.Trim().Length > 0 && Startup.AufberBelGruppe.Trim().Length > 0 && Startup.AufberAdresse.Trim().Length > 0)
                            {
                                SchreibeAdresse(doc, dta, Startup.AufberAdresse.Trim());
                                SchreibeBelegskopfBelegerfassung(doc, dta, Startup.AufberBelArt.Trim(), Startup.AufberBelGruppe.Trim(), Startup.AufberAdresse.Trim());
                            }
                            // Lieferschein gleich mit Typ wie Auftrag 
                            else if (doc.Belegart == "L" && Startup.WaLsBelArt.Trim().Length > 0 && Startup.WaLsBelGruppe.Trim().Length > 0 && Startup.BwAdrNummer.Trim().Length > 0)
                            {
                                SchreibeAdresse(doc, dta, Startup.BwAdrNummer.Trim());
                                SchreibeBelegskopfBelegerfassung(doc, dta, Startup.WaLsBelArt.Trim(), Startup.WaLsBelGruppe.Trim(), Startup.BwAdrNummer.Trim());
                            }
                            // Lieferschein mit fremder Adresse
                            else if (doc.Belegart == "L" && Startup.WaLsBelArt.Trim().Length > 0 && Startup.WaLsBelGruppe.Trim().Length > 0 && Startup.WaLsAdresse.Trim().Length > 0)
                            {
                                SchreibeAdresse(doc, dta, Startup.WaLsAdresse.Trim());
                                SchreibeBelegskopfBelegerfassung(doc, dta, Startup.WaLsBelArt.Trim(), Startup.WaLsBelGruppe.Trim(), Startup.WaLsAdresse.Trim());
                            }
                            // Ganz normal im Standard PDA Beleg erfassen 
                            else
                            {                                
                                SchreibeAdresse(doc, dta, doc.AdresseNr);
                                SchreibeBelegskopfBelegerfassung(doc, dta, doc.Belegart, doc.Beleggruppe, doc.AdresseNr);
                            }
                        }
                        if (doc.Belegart == "b")
                        {
                            // Documents of type "b" use Startup.BelNrLieferant as the address for
                            // both the ADR line and the header.
                            SchreibeAdresse(doc, dta, Startup.BelNrLieferant);
                            SchreibeBelegskopfBelegerfassung(doc, dta, doc.Belegart, doc.Beleggruppe, Startup.BelNrLieferant);
                        }
                    }

                    // schreiben des belegkopfes für den Bestellvorschlag
                    if (doc.Belegart == "v")
                    {
                        if (!Startup.BoxBelBestellsystem)
                        {
                            string d = DateTime.Now.ToString("dd.MM.yyyy");
                            string u = DateTime.Now.ToString("t");
                            // The index joins the last digit of the year, month and day from
                            // "dd.MM.yyyy" with characters 0-1 and 3-4 of the short time; with a
                            // short time of "14:37" the time part is "1437", giving nine
                            // characters in total.
                            idBelegDatei = d.Substring(9, 1) + d.Substring(3, 2) + d.Substring(0, 2) + u.Substring(0, 2) + u.Substring(3, 2);
                            SchreibeBelegskopfBestelvorschlag(doc, dta, idBelegDatei);
                        }
                        else
                        {
                            // In the order-system branch idBelegDatei stays empty; the header and
                            // row writers of that branch ignore it.
                            SchreibeBelegskopfBestellsystem(doc, dta, idBelegDatei);
                        }
                    }
                    // Stock movement lines are collected first, because each group must be written
                    // as its own block with its own header after all lines have been seen.
                    ArrayList alR = new ArrayList();
                    ArrayList alS = new ArrayList();
                    ArrayList alU = new ArrayList();
                    foreach (DocumentLine dl in doc.Lines)
                    {
                        // Schreiben der Positionszeilen
                        if (doc.Belegart == "A" || doc.Belegart == "L" || doc.Belegart == "l" || doc.Belegart == "b")
                        {
                            SchreibePositionBelegerfassung(doc, dl, dta);
                            // Serial-number lines go out one per capture right after their
                            // position line, which itself only appends Charge lines.
                            if (dl.ChargeJN == "S")
                            {
                                foreach (ErfassungsVorgang e in dl.Erfassungen)
                                {
                                    SchreibeSN(e, dta);
                                }
                            }
                        }

                        //schreiben der Positionszeilen für den Bestellvorschlag
                        if (doc.Belegart == "v")
                        {
                            if (!Startup.BoxBelBestellsystem)
                                SchreibePositionBestellvorschlag(doc, dl, dta, idBelegDatei);
                            else
                                SchreibePositionBestellsystem(doc, dl, dta, idBelegDatei);
                        }

                        // schreiben der Positionszeilen für die Inventurvorerfassung/-stammdaten
                        if (doc.Belegart == "V")
                        {
                            SchreibePositionInventurvorerfassung(doc, dl, dta);
                        }

                        // schreiben der Positionszeilen für die Inventurbuchung
                        if (doc.Belegart == "i")
                        {
                            SchreibePositionInventurbuchung(doc, dl, dta);
                        }

                        // schreiben der Positionszeilen für den Geräteimport
                        if (doc.Belegart == "G")
                        {
                            SchreibePositionGeraete(doc, dl, dta);
                        }
                        // schreiben der Positionszeilen für den Textimport
                        if (doc.Belegart == "T")
                        {
                            SchreibePositionText(doc, dl, dta);
                        }

                        // Lagerzugänge, -abgänge und -umbuchungen sammeln
                        if (doc.Belegart == "Z")
                        {
                            // Lines are split by Frei2 into "Z", "A" and "U" groups; a "Z"
                            // document line with any other Frei2 is not written.
                            if (dl.Frei2 == "Z")
                            {
                                alR.Add(dl);
                            }
                            else if (dl.Frei2 == "A")
                            {
                                alS.Add(dl);
                            } else if (dl.Frei2 == "U")
                            {
                                alU.Add(dl);
                            }
                        }
                    }
                    // Each non-empty group becomes a separate block with its own address, header
                    // and positions, always in the order "Z", "A", "U".
                    if (alR.Count > 0)
                    {
                        SchreibeAdresse(doc, dta, Startup.LgZuAdresse);
                        SchreibeBelegskopfBelegerfassung(doc, dta, Startup.LgZuBelArt, Startup.LgZuBelGruppe, Startup.LgZuAdresse);
                        SchreibeLagerPositionen(doc, dta, alR, Startup.LgZuBelArt, false, Startup.LgZuLager);
                    }
                    if (alS.Count > 0)
                    {
                        SchreibeAdresse(doc, dta, Startup.LgAbAdresse);
                        SchreibeBelegskopfBelegerfassung(doc, dta, Startup.LgAbBelArt, Startup.LgAbBelGruppe, Startup.LgAbAdresse);
                        SchreibeLagerPositionen(doc, dta, alS, Startup.LgAbBelArt, false, Startup.LgAbLager);
                    }
                    if (alU.Count > 0)
                    {
                        SchreibeAdresse(doc, dta, Startup.LgUmAdresse);
                        SchreibeBelegskopfBelegerfassung(doc, dta, Startup.LgUmBelArt, Startup.LgUmBelGruppe, Startup.LgUmAdresse);
                        // The "U" block passes an empty storage location so each line's own
                        // Lagerort is used, and only this block honours BoxUmLagermengeErmitteln.
                        SchreibeLagerPositionen(doc, dta, alU, Startup.LgUmBelArt, Startup.BoxUmLagermengeErmitteln, "");
                    }
                }
            }
        }        

        /// <summary>
        /// Writes up to two goods-issue documents like SchreibeWareneingang, but the list document
        /// first merges the document lines by PositionsNr into one line per position.
        /// </summary>
        public void SchreibeWarenausgang(Document doc, string fullpath, string fullpathTab)
        {            
            string wertName, belGruppe="";
            DocumentLine dlold;

            RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Nls\\CodePage");
            int codePage = int.Parse((string)key.GetValue("OEMCP"));
            key.Close();
            string dtaName = "";
            // When the tab option is off, _tabDatei keeps the false value that ProcessDocument
            // set, so the list uses the keyword layout.
            if (Startup.BoxWaLiBelErstellen)
            {
                if (Startup.BoxWaLiBelTabDatei)
                {
                    _tabDatei = true;
                    dtaName = fullpathTab;
                }
                else
                    dtaName = fullpath;
                using (var streamInput = System.IO.File.OpenWrite(dtaName + ".tmp"))
                using (StreamWriter dta = new StreamWriter(streamInput, System.Text.Encoding.GetEncoding(codePage)))
                {
                    if (Startup.WaLiBelGruppe.Length == 0)
                    {
                        belGruppe = doc.Beleggruppe;
                    }
                    else
                    {
                        belGruppe = Startup.WaLiBelGruppe;
                    }
                    SchreibeAdresse(doc, dta, doc.AdresseNr);
                    SchreibeBelegskopf(doc, dta, Startup.WaLiBelArt, belGruppe, Startup.WaLiIndivFeldBel, Startup.BoxWaLiIndivFeldBel, Startup.WaLiText1Bel, Startup.BoxWaLiText1Bel, Startup.WaLiText2Bel, Startup.BoxWaLiText2Bel, Startup.BoxWaLiBelNrBeibehalten, Startup.BoxWaLiBelAufloesen);
                    // The keys are position numbers as text, and a SortedList of strings orders
                    // them by string comparison: positions 1, 2 and 10 come out as "1", "10", "2".
                    SortedList slPositionen = new SortedList();
                    string posKey;
                    foreach (DocumentLine dl in doc.Lines)
                    {
                        DocumentLine docln1;
                        // Lines with the same PositionsNr share one aggregated line whose article
                        // number, ChargeJN and GewichtJN come from the first of them.
                        posKey = dl.PositionsNr.ToString();
                        if (slPositionen.ContainsKey(posKey))
                        {
                            docln1 = (DocumentLine)slPositionen[posKey];
                        }
                        else
                        {
                            docln1 = new DocumentLine();
                            slPositionen[posKey] = docln1;
                            docln1.Artikelnummer = dl.Artikelnummer;
                            docln1.ChargeJN = dl.ChargeJN;
                            docln1.GewichtJN = dl.GewichtJN;
                        }
                        // BestellMenge collects the UrsprungsMenge of all merged lines, and
                        // LieferMenge and Kartons are summed; prices and Frei fields come from the
                        // last merged line.
                        docln1.BestellMenge = docln1.BestellMenge + dl.UrsprungsMenge;
                        docln1.LieferMenge = docln1.LieferMenge + dl.LieferMenge;
                        docln1.Kartons = docln1.Kartons + dl.Kartons;
                        docln1.InternePositionsNr = dl.PositionsNr.ToString();
                        docln1.VkPreis = dl.VkPreis;
                        docln1.EkPreis = dl.EkPreis;
                        docln1.Frei1 = dl.Frei1;
                        docln1.Frei2 = dl.Frei2;
                    }
                    // int.Parse turns the key back into the position number that SchreibePosition
                    // places in the palette column of a tab file.
                    foreach (string sk in slPositionen.Keys)
                    {
                        dlold = (DocumentLine)slPositionen[sk];
                        SchreibePositionWeWa(doc, dlold, dta, Startup.WaLiBelArt, int.Parse(sk), Startup.WaLiMenge, Startup.BoxWaLiMenge, Startup.WaLiGewicht, Startup.BoxWaLiGewicht, Startup.WaLiPalette, Startup.BoxWaLiPalette, Startup.WaLiUrMenge, Startup.BoxWaLiUrMenge, Startup.WaLiEinzPreis, Startup.BoxWaLiEinzPreis, Startup.WaLiEkBetrag, Startup.BoxWaLiEkBetrag, Startup.WaLiBediener, Startup.BoxWaLiBediener, Startup.WaLiIndivFeldPos, Startup.BoxWaLiIndivFeldPos, Startup.WaLiText1Pos, Startup.BoxWaLiText1Pos, Startup.BoxWaLiPosMitNullMe, Startup.BoxWaLiBelNrBeibehalten, Startup.BoxWaLiChargenImp, Startup.BoxWaLiBelAufloesen);
                        _artNummer = dlold.Artikelnummer;
                    }
                }
            }

            // Palettenanzeige: Chargen aufschlüsseln
            if (Startup.BoxWaPaBelErstellen)
            {
                // The pallet document always uses the keyword layout, even if the list document
                // above was a tab file.
                _tabDatei = false;

                using (var streamInput = System.IO.File.OpenWrite(fullpath + ".tmpPal"))
                using (StreamWriter dta = new StreamWriter(streamInput, System.Text.Encoding.GetEncoding(codePage)))
                {
                    if (Startup.WaPaBelGruppe.Length == 0)
                    {
                        belGruppe = doc.Beleggruppe;
                    }
                    else
                    {
                        belGruppe = Startup.WaPaBelGruppe;
                    }
                    SchreibeAdresse(doc, dta, doc.AdresseNr);
                    SchreibeBelegskopf(doc, dta, Startup.WaPaBelArt, belGruppe, Startup.WaPaIndivFeldBel, Startup.BoxWaPaIndivFeldBel, Startup.WaPaText1Bel, Startup.BoxWaPaText1Bel, Startup.WaPaText2Bel, Startup.BoxWaPaText2Bel, Startup.BoxWaPaBelNrBeibehalten, false);
                    SortedList slPalettenEnt = new SortedList();
                    foreach (DocumentLine dl in doc.Lines)
                    {
                        foreach (ErfassungsVorgang ev in dl.Erfassungen)
                        {
                            // Palette keys are padded to four digits exactly as in
                            // SchreibeWareneingang, so palettes sort numerically up to 9999.
                            wertName = "000000" + ev.Palette.ToString();
                            wertName = wertName.Substring(wertName.Length - 4);
                            SortedList slLagerArtikelEnt;
                            if (slPalettenEnt.ContainsKey(wertName))
                            {
                                slLagerArtikelEnt = (SortedList)slPalettenEnt[wertName];
                            }
                            else
                            {
                                slLagerArtikelEnt = new SortedList();
                                slPalettenEnt[wertName] = slLagerArtikelEnt;
                            }
                            DocumentLine docln;
                            if (slLagerArtikelEnt.ContainsKey(dl.Artikelnummer))
                            {
                                docln = (DocumentLine)slLagerArtikelEnt[dl.Artikelnummer];
                            }
                            else
                            {
                                docln = new DocumentLine();
                                slLagerArtikelEnt[dl.Artikelnummer] = docln;
                                docln.Artikelnummer = dl.Artikelnummer;
                                docln.GewichtJN = dl.GewichtJN;
                            }
                            docln.LieferMenge = docln.LieferMenge + ev.Menge;
                            docln.Kartons = docln.Kartons + ev.Kartons;
                            docln.InternePositionsNr = dl.PositionsNr.ToString();
                            docln.VkPreis = dl.VkPreis;
                            docln.EkPreis = dl.EkPreis;
                            docln.Frei1 = dl.Frei1;
                            docln.Frei2 = dl.Frei2;
                        }
                    }
                    foreach (string _sKey in slPalettenEnt.Keys)
                    {
                        SortedList _slPalettenEnt = (SortedList)slPalettenEnt[_sKey];
                        foreach (string _skeys in _slPalettenEnt.Keys)
                        {
                            DocumentLine _docln = (DocumentLine)_slPalettenEnt[_skeys];
                            // The original quantity is summed over every line of the article
                            // regardless of palette, and ChargeJN is taken from the last such line
                            // before the pallet position is written.
                            decimal ursprungsmenge = new decimal(0);
                            foreach (DocumentLine dl in doc.Lines)
                            {
                                if (dl.Artikelnummer == _docln.Artikelnummer)
                                {
                                    ursprungsmenge = ursprungsmenge + dl.UrsprungsMenge;
                                    _docln.ChargeJN = dl.ChargeJN;
                                }
                            }
                            SchreibePositionFuerIntern(doc, _docln, dta, Startup.WaPaBelArt, int.Parse(_sKey), ursprungsmenge, Startup.WaPaMenge, Startup.BoxWaPaMenge, Startup.WaPaGewicht, Startup.BoxWaPaGewicht, Startup.WaPaPalette, Startup.BoxWaPaPalette, Startup.WaPaUrMenge, Startup.BoxWaPaUrMenge, Startup.WaPaEinzPreis, Startup.BoxWaPaEinzPreis, Startup.WaPaEkBetrag, Startup.BoxWaPaEkBetrag, Startup.WaPaBediener, Startup.BoxWaPaBediener, Startup.WaPaIndivFeldPos, Startup.BoxWaPaIndivFeldPos, Startup.WaPaText1Pos, Startup.BoxWaPaText1Pos, Startup.BoxWaPaPosMitNullMe, Startup.BoxWaPaBelNrBeibehalten, Startup.BoxWaPaChargenImp, false);
                        }
                    }
                }
            }
        }
    }
}
