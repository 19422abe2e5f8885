using System;
using System.Xml.Serialization;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Text;
using Microsoft.Win32;

namespace MDEServer.Ixlevo
{
	/// <summary>
	/// Turns a storage-location export into a LAGER XML per device.
	/// </summary>
	public class IxlevoLagerTabParser
	{


		internal void ProcessLagerTabFile(string fullpath)
		{
			// create a name for the device configuration
			LagerStamm lagerStamm = new LagerStamm();

			ArrayList lagerListe = new ArrayList();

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
						lagerStamm.DeviceID = line;

						line = reader.ReadLine();
						while (line != null)
						{
							// Blank lines are skipped, and a line whose trailing spaces were cut
							// off is padded to its 83 characters.
							if (line.Trim().Length > 0)
							{
								LineParser lp = new LineParser(line.PadRight(83));
								Lager lager = new Lager();
								// Layout: 8 ID, 10 short name, 5 code, 60 description.
								lager.LagerID = lp.GetNext(8);
								lager.KurzName = lp.GetNext(10);
								lager.Kuerzel = lp.GetNext(5);
								lager.Bezeichnung = lp.GetNext(60);
								
								lagerListe.Add(lager);
							}

							// read the next line
							line = reader.ReadLine();

						}
					}
				}
			}

			string filename;
			// An empty file names no device: nothing is written, and the file is only archived.
			if (lagerStamm.DeviceID != null)
			{
				XmlSerializer s = new XmlSerializer(typeof(LagerStamm));
				// serialize it to the server location
				string deviceFolder = Configuration.ToDevice + @"\" + lagerStamm.DeviceID.Trim();
				EnsureInside(Configuration.ToDevice, deviceFolder);

				if (!Directory.Exists(deviceFolder))
				{
					Startup.Log("Creating " + deviceFolder);
					Directory.CreateDirectory(deviceFolder);
				}

				// set the name in the structure, so we can come back and find it.
				filename = System.IO.Path.GetFileNameWithoutExtension(fullpath);
				// Use this to find myself later.
				lagerStamm.ServerFileName = filename.Substring(9);
				lagerStamm.Saetze = (Lager[]) lagerListe.ToArray(typeof(Lager));

				// Same input name gives the same output name, so a repeat replaces the earlier XML.
				string newFile = deviceFolder + @"\" + @"LAGER-" + lagerStamm.ServerFileName + @".xml";

				if (File.Exists(newFile))
				{
					File.Delete(newFile);
				}
				using (FileStream stream = File.OpenWrite(newFile))
				{
					Startup.Log("Writing " + newFile);
					// serialize it to the server location
					s.Serialize(stream, lagerStamm);
				}
			}
			filename = Path.GetFileName(fullpath);
			if (File.Exists(Configuration.IncomingProcessed + @"\" + filename))
				File.Delete(Configuration.IncomingProcessed + @"\" + filename);
			File.Move(fullpath, Configuration.IncomingProcessed + @"\" + filename);


		}

		private static void EnsureInside(string baseFolder, string path)
		{
			string root = Path.GetFullPath(baseFolder + @"\").TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new IOException("Path is outside of " + baseFolder + ": " + path);
		}
	}
}
