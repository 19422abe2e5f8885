using System;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Collections;
using Microsoft.Win32;

namespace MDEServer.Ixlevo
{
	/// <summary>
	/// Summary description for IxlevoArtikelParser.
	/// </summary>
	public class IxlevoArtikelParser
	{
		/// <summary>
		/// Input format: the first line is the device id, and every later line is one fixed-width
		/// article record. An empty file is only archived, because it names no device.
		/// </summary>
		internal void ProcessArtikelFile(string fullpath)
		{
			#region parse file
			ArtStamm artStamm = new ArtStamm();
			ArrayList lines = new ArrayList();
			using(FileStream fileStream = File.OpenRead(fullpath))
			{
				string line=null;
				// The ERP files are written in the OEM code page, so it is read from the registry
				// rather than using the default ANSI encoding.
				RegistryKey codePageKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Nls\\CodePage");
				int oemCodePage = int.Parse((string)codePageKey.GetValue("OEMCP"));
				codePageKey.Close();
				using(StreamReader reader = new StreamReader(fileStream, Encoding.GetEncoding(oemCodePage)))
				{
					// first line: device id
					line=reader.ReadLine();
					if (line!=null)
					{
						artStamm.DeviceID = line;
						line=reader.ReadLine();

						// iterate all lines
						while (line!=null)
						{
							// Blank lines are skipped, and a record whose trailing spaces were cut off is
							// padded to its 113 characters.
							if (line.Trim().Length > 0)
							{
								LineParser lp = new LineParser(line.PadRight(113));
								Artikel article = new Artikel();

								article.ArtikelNr	= lp.GetNext(25);
								article.ArtikelText	= lp.GetNext(30);
								// Removes character 21. After a removal, i steps back, so a second
								// character 21 right next to it is removed too.
								for (int i=0; i<article.ArtikelText.Length; i++)
								{
									char c = article.ArtikelText[i];
									if (c==21)	// section symbol
									{
										article.ArtikelText = article.ArtikelText.Remove(i, 1);
										i--;
									}
								}
								article.ArtikelText = article.ArtikelText.Replace("ß", "");
								// Field widths must match the export layout exactly:
								// 25+30+5+1+1+8+9+9+9+8+8 = 113 characters per record.
								article.MengenEinheit		= lp.GetNext(5);	//Einheit
								article.SeriennummerJN		= lp.GetNext(1);
								article.ChargeJN			= lp.GetNext(1);
								article.Lagerort			= lp.GetNext(8);	//Lagerort
								article.EkBetrag			= lp.GetNextAsDecimal(9);
								article.VkPreis1			= lp.GetNextAsDecimal(9);
								article.VkPreis2			= lp.GetNextAsDecimal(9);
								article.LagerAbbuchung		= lp.GetNext(8);
								article.LagerZugang			= lp.GetNext(8);
								lines.Add(article);
							}
							line=reader.ReadLine();
						}
					}
				}
			}
			#endregion

			#region write file
			string filename;
			// An empty file names no device: nothing is written, and the file is only archived.
			if (artStamm.DeviceID != null)
			{
				XmlSerializer serializer = new XmlSerializer(typeof(ArtStamm));

				// file destination: <todevice>\<device>\ART-<name>.xml
				string deviceDir = Configuration.ToDevice + "\\" + artStamm.DeviceID.Trim();
				string baseFull = Path.GetFullPath(Configuration.ToDevice + "\\");
				string deviceFull = Path.GetFullPath(deviceDir + "\\");
				// Rejects a device id such as "..\x" that would resolve outside the ToDevice folder.
				if (!deviceFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
				{
					throw new IOException("Invalid device id: " + artStamm.DeviceID);
				}
				if (!Directory.Exists(deviceDir))
				{
	                Startup.Log("Creating " + deviceDir);
					Directory.CreateDirectory(deviceDir);
				}

				filename=Path.GetFileNameWithoutExtension(fullpath);
				// Drops the first four characters of the name, for example "ART_123" becomes "123". A
				// name shorter than four characters throws.
				artStamm.ServerFileName = filename.Substring(4);

				artStamm.Saetze = (Artikel[])lines.ToArray(typeof(Artikel));
				string deviceFile = deviceDir + "\\ART-" + artStamm.ServerFileName + ".xml";
				// OpenWrite does not truncate, so the old file is deleted first. Otherwise a shorter
				// XML would leave stale bytes at the end.
				if (File.Exists(deviceFile)) 
				{
					File.Delete(deviceFile);
				}
				using(FileStream f = File.OpenWrite(deviceFile))
				{
	                Startup.Log("Writing " + deviceFile);
					serializer.Serialize(f, artStamm);
				}
			}
			filename = Path.GetFileName(fullpath);
			if (File.Exists(Configuration.IncomingProcessed + "\\" + filename)) File.Delete (Configuration.IncomingProcessed + "\\" + filename);
			File.Move(fullpath, Configuration.IncomingProcessed + "\\" + filename);
			#endregion
		}
	}
}
