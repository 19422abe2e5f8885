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
	/// Turns a barcode export into an EANCODES XML per device; lines of 50 or fewer non-blank
	/// characters are skipped.
	/// </summary>
	public class IxlevoEanTabParser
	{


		internal void ProcessEANCodeFile(string fullpath)
		{
				// create a name for the device configuration
			EANCodes ecs = new EANCodes();

			ArrayList eanCodes = new ArrayList();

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
						ecs.DeviceID = line;

						line = reader.ReadLine();
						while (line != null)
						{
							// Is there anything in the line?
							if (line.Trim().Length > 50)
							{
								LineParser lp = new LineParser(line.PadRight(123));
								EanCode ec = new EanCode();
								// Record layout: 25 code, 25 article, four 8-wide decimals, then
								// 25 serial, 123 characters in all. A line whose trailing spaces
								// were cut off is padded to that length above.
								ec.Code = lp.GetNext(25);
								ec.ArtikelNr = lp.GetNext(25);
								// Decimals parse with the current culture, and a blank field
								// throws, aborting the whole file before anything is written.
								ec.Menge = lp.GetNextAsDecimal(8);
								ec.UnterGrenze = lp.GetNextAsDecimal(8);
								ec.OberGrenze = lp.GetNextAsDecimal(8);
								ec.HarteGrenze = lp.GetNextAsDecimal(8);
								ec.Sn = lp.GetNext(25);

								eanCodes.Add(ec);
							}

							// read the next line
							line = reader.ReadLine();
						}
					}
				}
			}

			string filename;
			// An empty file names no device: nothing is written, and the file is only archived.
			if (ecs.DeviceID != null)
			{
				XmlSerializer s = new XmlSerializer(typeof(EANCodes));
				// serialize it to the server location
				string deviceFolder = Configuration.ToDevice + @"\" + ecs.DeviceID.Trim();
				EnsureInside(Configuration.ToDevice, deviceFolder);

				if (!Directory.Exists(deviceFolder))
				{
					Startup.Log("Creating " + deviceFolder);
					Directory.CreateDirectory(deviceFolder);
				}

				// set the name in the structure, so we can come back and find it.
				filename = System.IO.Path.GetFileNameWithoutExtension(fullpath);
				// the format is EAN_MODE_VERSION
				// Use this to find myself later.
				ecs.ServerFileName = filename.Substring(7);
				ecs.Codes = (EanCode[]) eanCodes.ToArray(typeof(EanCode));

				// This name is stable, so re-importing the same file overwrites the earlier XML.
				string newFile = deviceFolder + @"\" + @"EANCODES-" + ecs.ServerFileName + @".xml";

				if (File.Exists(newFile))
				{
					File.Delete(newFile);
				}
				using (FileStream stream = File.OpenWrite(newFile))
				{
					Startup.Log("Writing " + newFile);
					// serialize it to the server location
					s.Serialize(stream, ecs);
				}
			}
			filename = Path.GetFileName(fullpath);
			if (File.Exists(Configuration.IncomingProcessed + @"\" + filename))
				File.Delete(Configuration.IncomingProcessed + @"\" + filename);
			// Archiving runs only after the XML is written, so a failed file stays in the incoming
			// folder.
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
