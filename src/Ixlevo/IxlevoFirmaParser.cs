/*
 * Reads a device configuration file whose first line is the device ID and whose second line holds
 * fixed-width settings; lines after the second are not read. The settings become one
 * DeviceConfigurationEntry that stores each setting's name beside its value. If a device ID was
 * read, the configuration is serialized to a new GUID-named file in the device's folder below
 * Configuration.ToDevice, which EnsureInside checks. The source file is then moved into
 * Configuration.IncomingProcessed.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Text;
using Microsoft.Win32;

namespace MDEServer.Ixlevo
{
	public class IxlevoFirmaParser
	{
		/// <summary>
		/// Example Line
		/// Z232MA         010050                                                                                                                                                                                 
		///                       010150                                                                               1     EUR            1  
		/// </summary>
		internal void ProcessFirmaFile(string fullpath)
		{

			// Holds at most one entry, and none when the file has no second line.
			ArrayList otherValues = new ArrayList();
			// create a name for the device configuration
			DeviceConfiguration config = new DeviceConfiguration();

			using (FileStream stream = File.OpenRead(fullpath))
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey( @"SYSTEM\CurrentControlSet\Control\Nls\CodePage");
				int oemCodePage = int.Parse( (string) key.GetValue("OEMCP"));
				key.Close();
				using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(oemCodePage)))
				{

					string line = reader.ReadLine();
					if (line != null)
					{
						config.DeviceID = line;
						line = reader.ReadLine();
						if (line != null)
						{
							// The line is not padded. Each field is read only when the line
							// reaches that field's end.
							LineParser lp = new LineParser(line);
							DeviceConfigurationEntry entry = new DeviceConfigurationEntry();
							// The password's setting name goes into Key. Every later setting has
							// its own name field beside its value field.
							entry.Key = "PASSWORT";
							// The checks trail the field ends by one, so a line of exactly 10
							// characters passes this test and gets its password.
							if (line.Length > 9)
								entry.NewValue = lp.GetNext(10);
							else
								entry.NewValue = "";
							entry.ArtLaenge = "ARTIKEL_LAENGE";
							// The thresholds only grow, so once a field is missing every later one
							// is missing too, and a skipped GetNext never shifts a later field.
							// For example, a 27-character line fills every field up to SprachCode
							// and leaves the last three empty.
							if (line.Length > 11)
								entry.ArtLaengeValue = lp.GetNext(2);
							else
								entry.ArtLaengeValue = "";
							entry.ChargenKontrolle = "CHARGEN_KONTROLLE";
							if (line.Length > 12)
								entry.ChargenKontrolleValue = lp.GetNext(1);
							else
								entry.ChargenKontrolleValue = "";
							entry.LoginMitPersNrJN = "LOGIN_MIT_PERSNR_JN";
							if (line.Length > 13)
								entry.LoginMitPersNrJNValue = lp.GetNext(1);
							else
								entry.LoginMitPersNrJNValue = "";
							entry.KennwortInventur = "KENNWORT_INVENTUR";
							// The inventory password takes characters 14 to 23, right after the
							// login flag.
							if (line.Length > 23)
								entry.KennwortInventurValue = lp.GetNext(10);
							else
								entry.KennwortInventurValue = "";
							entry.ButtonKonfigEndeVerbergenJN = "BUTTON_KONFIG_ENDE_VERBERGEN_JN";
							if (line.Length > 24)
								entry.ButtonKonfigEndeVerbergenJNValue = lp.GetNext(1);
							else
								entry.ButtonKonfigEndeVerbergenJNValue = "";
							entry.SprachCode = "SPRACH_CODE";
							// The language code takes characters 25 and 26.
							if (line.Length > 26)
								entry.SprachCodeValue = lp.GetNext(2);
							else
								entry.SprachCodeValue = "";
							entry.PosPaletteJN = "POS_PALETTEN_JN";
							if (line.Length > 27)
								entry.PosPaletteJNValue = lp.GetNext(1);
							else
								entry.PosPaletteJNValue = "";
							entry.PosInventurAlternMengeJN = "POS_INVENTUR_ALTERN_MENGE_JN";
							if (line.Length > 28)
								entry.PosInventurAlternMengeJNValue = lp.GetNext(1);
							else
								entry.PosInventurAlternMengeJNValue = "";
							entry.PosIndivFeldJN = "POS_INDIVFELD_JN";
							if (line.Length > 29)
								entry.PosIndivFeldJNValue = lp.GetNext(1);
							else
								entry.PosIndivFeldJNValue = "";

							// The entry is added even when the line is too short for every field,
							// so its values are then all empty.
							otherValues.Add(entry);
						}
					}
				}
			}


			// An empty file names no device: nothing is written, and the file is only archived.
			if (config.DeviceID != null)
			{
				XmlSerializer s = new XmlSerializer(typeof(DeviceConfiguration));
				string deviceFolder = Configuration.ToDevice + @"\" + config.DeviceID.Trim();
				// For example, with ToDevice at C:\Out and device ID "..\Other", the full path
				// C:\Other\ does not start with C:\Out\, so an IOException is thrown before any
				// folder is created.
				EnsureInside(Configuration.ToDevice, deviceFolder);

				if (!Directory.Exists(deviceFolder))
				{
					Startup.Log("Creating " + deviceFolder);
					Directory.CreateDirectory(deviceFolder);
				}

				// create a new guid for the file
				string gfn = System.Guid.NewGuid().ToString();

				// set the name in the structure, so we can come back and find it.
				config.ServerFileName = gfn;
				// With no second line this is an empty array, and a file is still written.
				config.Entries = (DeviceConfigurationEntry[])otherValues.ToArray(typeof(DeviceConfigurationEntry));

				// Each import gets a fresh GUID, so earlier configuration files for the device are
				// left in place rather than replaced.
				string newFile = deviceFolder + @"\Configuration-" + gfn + ".xml";

				if (File.Exists(newFile))
				{
					File.Delete(newFile);
				}
				using (FileStream stream = File.OpenWrite(newFile))
				{
					Startup.Log("Writing " + newFile);
					// serialize it to the server location
					s.Serialize(stream, config);
				}
			}


			// File.Move fails when the target exists, so a same-named archived file is deleted
			// first.
			string filename = Path.GetFileName(fullpath);
			if (File.Exists(Configuration.IncomingProcessed + @"\" + filename))
				File.Delete(Configuration.IncomingProcessed + @"\" + filename);
			File.Move(fullpath, Configuration.IncomingProcessed + @"\" + filename);

		}

		private static void EnsureInside(string baseFolder, string path)
		{
			// Both paths get exactly one trailing separator so "Dev" does not count as inside
			// "Devices".
			string root = Path.GetFullPath(baseFolder + @"\").TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new IOException("Path is outside of " + baseFolder + ": " + path);
		}
	}
}
