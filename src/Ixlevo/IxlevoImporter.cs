using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Resources;
using Microsoft.Win32;

namespace MDEServer.Ixlevo
{
	/// <summary>
	/// Read the Files from Business Ware 2000
	/// </summary>
	public class IxlevoImporter : IImporter
	{
		#region IImporter Members

		/// <summary>
		/// Processes every file in the folder in one pass. A file can match several of the name
		/// rules below, and each matching handler runs in turn, so a handler that moves the file
		/// away can break a later handler that still expects it at fullpath.
		/// </summary>
		public void ProcessFiles(string directory)
		{
			string[] files = Directory.GetFiles(directory);
			if (files.Length > 0)
			{
				foreach(string fullpath in files)
				{
					// A file that fails is logged and flagged, and the files after it are still
					// handled; it stays in the folder and is tried again on the next pass.
					try
					{
						bool istMeineDatei = false;

						string filename = Path.GetFileName(fullpath);
						Startup.Log("Starting " + filename); 

						if (filename.ToUpper().StartsWith("BELPOS") && filename.ToUpper().EndsWith("TXT"))
						{
							//Beleg
							IxlevoDocumentFileParser p = new IxlevoDocumentFileParser();
							p.ProcessDocumentFile(fullpath);
							istMeineDatei = true;
						}

						if (filename.ToUpper().StartsWith("EANTAB"))
						{
							//BarcodeDef
							IxlevoEanTabParser p = new IxlevoEanTabParser();
							p.ProcessEANCodeFile(fullpath);
							istMeineDatei = true;
						}

						if (filename.ToUpper().StartsWith("LAGERTAB"))
						{
							//Lagerort
							IxlevoLagerTabParser p = new IxlevoLagerTabParser();
							p.ProcessLagerTabFile(fullpath);
							istMeineDatei = true;
						}

						if (filename.ToUpper().StartsWith("FIRMA"))
						{
							//Kunden (Firmen)
							IxlevoFirmaParser p = new IxlevoFirmaParser();
							p.ProcessFirmaFile(fullpath);
							istMeineDatei = true;
						}

						if (filename.ToUpper().StartsWith("ART") && filename.ToUpper().EndsWith("TXT"))
						{
							//Artikel
							IxlevoArtikelParser p = new IxlevoArtikelParser();
							p.ProcessArtikelFile(fullpath);
							istMeineDatei = true;
						}
						// Only the suffix is checked, so "X.SBS" and "XSBS" both match. Basispfad
						// drops the last four characters, for example "AUF01.SBS" gives "AUF01", which
						// names the .HUL and .ERR result files.
						if (filename.ToUpper().EndsWith("SBS"))
						{
							//SBS
							string Basispfad = filename.Substring(0, filename.Length-4);
							string strpfadKomIn = Directory.GetCurrentDirectory();
							string rueckmeldePfad = Configuration.Incoming + @"\Rueckmeldung";
							string fehlerPfad = Configuration.Incoming + @"\Fehler";
							if (!Directory.Exists(rueckmeldePfad)) Directory.CreateDirectory(rueckmeldePfad);
							if (!Directory.Exists(fehlerPfad)) Directory.CreateDirectory(fehlerPfad);
							if (Startup.lizenzAutoOK)
							{
								// The billing tools read a fixed ABR.DAT in this folder. The old copy
								// is deleted first because File.Copy fails if the target exists.
								File.Delete(directory + "\\ABR.DAT");
								File.Copy(fullpath, directory + "\\ABR.DAT");
								string programm;
								//Libref_VWS
								programm = strpfadKomIn + @"\DruckerInit.exe";
								Startup.Log("Starte " + programm);
								// Runs in order and waits for each to finish, so Abrechng.exe only
								// starts after DruckerInit.exe has exited.
								StarteProgramm(programm, null, true);
								Startup.Log("Beende " + programm);
								//Bwsp_06Rechng
								programm = strpfadKomIn + @"\Abrechng.exe";
								Startup.Log("Starte " + programm);
								StarteProgramm(programm, null, true);
								Startup.Log("Beende " + programm);
								//temp-Datei löschen
								File.Delete(directory + "\\ABR.DAT");
								//neuen Vorgang in Processed legen
								File.Delete(Configuration.IncomingProcessed + "\\" + filename);
								File.Move(fullpath, Configuration.IncomingProcessed + "\\" + filename);
								//wenn rückmeldung existiert, in Rückmeldefolder legen
								if (File.Exists(directory + "\\" + Basispfad + ".HUL"))
								{
									if (File.Exists(rueckmeldePfad + "\\" + Basispfad + ".HUL"))
									{
										File.Delete(rueckmeldePfad + "\\" + Basispfad + ".HUL");
									}
									File.Move(directory + "\\" + Basispfad + ".HUL", rueckmeldePfad + "\\" + Basispfad + ".HUL");
								}
								//wenn fehlermeldung existiert, in Fehlerfolder legen
								if (File.Exists(directory + "\\" + Basispfad + ".ERR"))
								{
									if (File.Exists(fehlerPfad + "\\" + Basispfad + ".ERR"))
									{
										File.Delete(fehlerPfad + "\\" + Basispfad + ".ERR");
									}
									File.Move(directory + "\\" + Basispfad + ".ERR", fehlerPfad + "\\" + Basispfad + ".ERR");
								}
							}
							else
							{
								// Without the automatic-processing licence the file is still moved to
								// processed, so it is not picked up again on the next pass.
								File.Delete(Configuration.IncomingProcessed + "\\" + filename);
								File.Move(fullpath, Configuration.IncomingProcessed + "\\" + filename);
								Startup.Log("Die Lizenz für die Automatische Verarbeitung ist ungültig!");
							}
						
							istMeineDatei = true;
						}

						if (filename.ToUpper() == "SBSSCAN.INF")
						{
							//Scanabgleich in Abrechng verarbeiten
							string strpfadKomIn = Directory.GetCurrentDirectory();
							string programm = strpfadKomIn + @"\SbsScan.exe";
							// SbsScan.exe is started from the working directory, so the file is moved
							// there before the start.
							if (File.Exists(strpfadKomIn + "\\" + filename)) {File.Delete(strpfadKomIn + "\\" + filename);}
							File.Move(fullpath, strpfadKomIn + "\\" + filename);
							try
							{
								// Asks any running SbsScan instance to close its main window. It does
								// not wait for that instance to exit, and any failure is ignored.
								BeendeProgramm("SbsScan");
							}
							catch 
							{
							}
							Startup.Log("Starte " + programm);
							// Does not wait, so the loop goes on while SbsScan runs.
							StarteProgramm(programm, null, false);
							istMeineDatei = true;
						}
	
						//Dateiname:   zeiten#*.txt ---> suche nach zeiten# dann nach txt
						string[] outDateinamensLogik = Configuration.OutcomingDateiname.Split(".".ToCharArray()); //Dateiname auftrennen in einzelnteile zum überprüfen von suchkriterium
						string outDatNameVon = outDateinamensLogik[0].ToUpper();
						string outDatEndungVon = outDateinamensLogik[1].ToUpper();

						if (filename.ToUpper().StartsWith(outDatNameVon) && filename.ToUpper().EndsWith(outDatEndungVon))
						{
							string strpfadKomIn = Directory.GetCurrentDirectory();

							string strpfadKomMain = Configuration.Outcoming + "\\" + filename; 
							if (File.Exists(strpfadKomMain)) File.Delete(strpfadKomMain);
							File.Move(fullpath, strpfadKomMain); //file in Ixlevo-Ordner ablegen
							if (File.Exists(strpfadKomMain))
							{
								FileInfo komProbe = new FileInfo(strpfadKomMain);
								// A file of 0 or 1 bytes skips the import but is still deleted below.
								if (komProbe.Length > 1) //wenn Dateigrösse grösser als 1 Byte
								{
									// bw000632.exe is given only the bare file name, so the working
									// directory must be the Outcoming folder while it runs.
									Directory.SetCurrentDirectory(Configuration.Outcoming); //arbeitspfad auf Ixlevo Ordner setzten
									try
									{
										string programm = Configuration.Outcoming + "\\bw000632.exe";
										string parameter = "IMPAUTO " + filename;
										Startup.StarteProgramm(programm, parameter, true); //konvertierung ausführen mit IMPAUTO.....
										Startup.Log("Beende " + programm + " " + parameter); 
									}
									finally
									{
										// Other handlers build paths from the working directory, so it
										// is restored, also when the import throws.
										Directory.SetCurrentDirectory(strpfadKomIn); //arbeitspfad wieder auf ORIGINAL pfad zurücksetzen!!!!!
									}
								}
								File.Delete(strpfadKomMain);
							}

							istMeineDatei = true;
						}
						// Files that match no rule are deleted, not kept.
						if (!istMeineDatei)
						{
							Startup.Log("Falsche Dateispezifikation !!!");
							File.Delete(fullpath);
							Startup.Log("Datei gelöscht: " + fullpath);
						}
						Startup.Log("Done. " + filename); 
					}
					catch (Exception except)
					{
						Startup.Log("Fehler <ProcessFiles> " + fullpath + ": " + except.ToString());
						Startup.Fehler = true;
					}
				}
			}
			// "J" ends the application after one pass, even when the folder was empty.
			if (Configuration.OutcomingNachStartBeenden == "J") Startup.Beenden();
		}

		/// <summary>
		/// The file passed in only triggers the run and is deleted afterwards. The data for the
		/// import comes from palm.dta that Palm4.exe leaves in the ERP folder.
		/// </summary>
		public void ProcessFile(string filename)
		{
			Startup.Log("Starting " + filename); 
			string programm = ImportExport.ordnerIxleVo + @"\Palm\Palm4.exe";
			Startup.Log("Starte " + programm);
			StarteProgramm(programm, null, true);
			Startup.Log("Beende " + programm);
			File.Delete(filename); 

			if (File.Exists(ImportExport.ordnerIxleVo + @"\palm.dta"))
			{
				FileInfo komProbe = new FileInfo(ImportExport.ordnerIxleVo + @"\palm.dta");
				if (komProbe.Length > 1)
				{
					string strpfadKomIn = Directory.GetCurrentDirectory();
					Directory.SetCurrentDirectory(ImportExport.ordnerIxleVo); //arbeitspfad auf Ixlevo Ordner setzten
					try
					{
						programm = ImportExport.ordnerIxleVo + "\\bw000632.exe";
						string parameter = "IMPAUTO PALM.DTA";
						Startup.Log("Starte " + programm + " " + parameter);
						StarteProgramm(programm,  parameter, true); //konvertierung ausführen mit IMPAUTO.....
						Startup.Log("Beende " + programm + " " + parameter);
					}
					finally
					{
						Directory.SetCurrentDirectory(strpfadKomIn); //arbeitspfad wieder auf ORIGINAL pfad zurücksetzen!!!!!
					}
				}
			}

			Startup.Log("Done. " + filename); 
		}

		#endregion

		#region StarteProgramm
		/// <summary>
		/// startet Programm mit evtl. Paramter zum start von aussen
		/// </summary>
		/// <param name="programm">aufzurufendes Programm</param>
		/// <param name="parameter">Programmparamter falls benötigt</param>
		/// <param name="warten">True/False warten bis aufgabe erfüllt ist</param>
		private void StarteProgramm(string programm, string parameter, bool warten)
		{
			ProcessStartInfo proInfo;
			if (parameter != null && parameter.Length > 0)
			{
				proInfo = new ProcessStartInfo(programm, parameter);
			}
			else
			{
				proInfo = new ProcessStartInfo(programm);
			}
			Process meinProzess = new Process();
			meinProzess.StartInfo = proInfo;
			meinProzess.Start();
			if (warten)
			{
				// Polls every 100 ms and pumps the message loop so the form stays responsive. With
				// no timeout, a tool that never exits blocks this loop forever.
				bool beendet = meinProzess.WaitForExit(100);
				while (!beendet)
				{
					Application.DoEvents();
					beendet = meinProzess.WaitForExit(100);
				}
				Console.WriteLine("..");
			}
			meinProzess.Close();
		}

		/// <summary>
		/// beendet Programm anhand von Programmname
		/// </summary>
		/// <param name="programmName">name des zu beendeneden Programms</param>
		private void BeendeProgramm(string programmName)
		{
			Process[] prog = Process.GetProcessesByName(programmName);
			foreach (Process p in prog)
			{
				p.CloseMainWindow();
			}
		}
		#endregion
	}
}
