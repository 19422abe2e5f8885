/*
 * Reads a device's document export and writes each document it contains as an XML file for that
 * device. The first line names the device, and every later line longer than 20 characters is cut
 * into fixed-width fields and grouped under its document key in the shared hashtable.
 * ProcessDocumentFile then builds one Document per group, sets its type from the first line's
 * Belegart and serializes it into the device's folder below Configuration.ToDevice. Last, the
 * source file is moved into Configuration.IncomingProcessed.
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
	public class IxlevoDocumentFileParser
	{

		/// <summary>
		/// Maps each document key to an ArrayList of its parsed lines in file order. Hashtable
		/// enumeration order is not defined, so documents are written in no fixed order.
		/// </summary>
		private Hashtable _documentParseLinesByDocument = new Hashtable();

		internal void ProcessDocumentFile(string fullpath)
		{

			// For an empty file this stays empty and no line reaches the table.
			string deviceId = "";

			using (FileStream stream = File.OpenRead(fullpath))
			{
				// The file is decoded with the machine's OEM code page, taken from the registry
				// value OEMCP, which int.Parse requires to be a numeric string.
				RegistryKey key = Registry.LocalMachine.OpenSubKey( @"SYSTEM\CurrentControlSet\Control\Nls\CodePage");
				int oemCodePage = int.Parse( (string) key.GetValue("OEMCP"));
				key.Close();
				using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(oemCodePage)))
				{
					string line = reader.ReadLine();
					if (line != null)
					{
						deviceId = line;
						line = reader.ReadLine();
						while (line != null)
						{
							ProcessDocumentParseLine(line);
							line = reader.ReadLine();
						}
					}
				}
			}

			foreach (ArrayList alDoc in _documentParseLinesByDocument.Values)
			{
				// Lines are appended in read order, so the head is the first line of this document
				// in the file.
				DocumentParseLine head = (DocumentParseLine) alDoc[0];
				Document newDoc = new Document(head, alDoc.Count);

				newDoc.DeviceID = deviceId;

				foreach (DocumentParseLine entry in alDoc)
				{
					newDoc.AddLine(entry);
				}


				// The match is case-sensitive: "X" stays X, "b" becomes E, and anything else,
				// including "B" or an empty field, becomes A.
				if (head.Belegart == @"X")
				{
					newDoc.Typ = @"X";
				} else {
					if (head.Belegart == @"b")
					{
						newDoc.Typ = @"E";
					} else {
						newDoc.Typ = @"A";
					}
				}

				XmlSerializer s = new XmlSerializer(typeof(Document));
				// serialize it to the server location
				string deviceFolder = Configuration.ToDevice + @"\" + newDoc.DeviceID.Trim();
				// A device ID such as "..\x" makes EnsureInside throw an IOException, and the
				// source file is then not moved.
				EnsureInside(Configuration.ToDevice, deviceFolder);

				if (!Directory.Exists(deviceFolder))
				{
					Startup.Log("Creating " + deviceFolder);
					Directory.CreateDirectory(deviceFolder);
				}

				// The name joins Belegart and BelegNr, so a later document with the same pair
				// replaces the earlier file.
				string newFile = deviceFolder + @"\" + newDoc.Belegart + newDoc.BelegNr + ".xml";
				EnsureInside(deviceFolder, newFile);

				// File.OpenWrite does not truncate, so without this delete the bytes of a longer
				// old file would remain after the new XML.
				if (File.Exists(newFile))
				{
					File.Delete(newFile);
				}
				using (FileStream stream = File.OpenWrite(newFile))
				{
					Startup.Log("Writing " + newFile);
					// serialize it to the server location
					s.Serialize(stream, newDoc);
				}

			}

			string filename = Path.GetFileName(fullpath);
			if (File.Exists(Configuration.IncomingProcessed + @"\" + filename))
				File.Delete(Configuration.IncomingProcessed + @"\" + filename);
			// File.Move fails when the target exists, which is why a same-named archived file is
			// deleted first.
			File.Move(fullpath, Configuration.IncomingProcessed + @"\" + filename);


		}


 

		private static void EnsureInside(string baseFolder, string path)
		{
			string root = Path.GetFullPath(baseFolder + @"\").TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new IOException("Path is outside of " + baseFolder + ": " + path);
		}

		/// <summary>
		/// Lines of 20 characters or fewer are ignored. The field widths add up to exactly 198.
		/// UrsprungsMenge, EkPreis and VkPreis must hold numbers, because a blank field makes
		/// decimal.Parse throw and ends the whole file.
		/// </summary>
		private void ProcessDocumentParseLine(string line)
		{
			// Is there anything in the line?
			if (line.Length > 20)
			{
				// A line whose trailing spaces were cut off is padded to the 198 characters that end
				// with Frei2.
				LineParser lp = new LineParser(line.PadRight(198));
				DocumentParseLine doc = new DocumentParseLine();
				doc.Artikelnummer = lp.GetNext(25);
				doc.Beleggruppe = lp.GetNext(2);
				doc.Belegart = lp.GetNext(1);
				doc.BelegNr = lp.GetNext(8);
				doc.Bedienernr = lp.GetNext(3);
				doc.AdresseNr = lp.GetNext(8);
				doc.PositionsNr = lp.GetNext(6);
				doc.InternePositionsNr = lp.GetNext(6);
				doc.Artikeltext = lp.GetNext(30);
				int index = 0;
				while (index < doc.Artikeltext.Length)
				{
					char currentChar = doc.Artikeltext[index];
					// The index only advances past characters that stay, so in two adjacent
					// control characters the second one is removed as well.
					if (currentChar == '\u0015')
					{
						doc.Artikeltext = doc.Artikeltext.Remove(index,1);
					}
					else
						index++;
				}
				doc.Artikeltext = doc.Artikeltext.Replace(@"ß","");
				doc.Lagerort = lp.GetNext(8);
				doc.BestellMenge = lp.GetNext(8);
				doc.LieferMenge = lp.GetNext(8);
				doc.MengenEinheit = lp.GetNext(5);
				doc.ChargeJN = lp.GetNext(1);
				doc.GewichtJN = lp.GetNext(1);
				doc.UrsprungsMenge = lp.GetNextAsDecimal(8);
				doc.KartonVergleichJN = lp.GetNext(1);
				// One character between KartonVergleichJN and ZeilenNummer is skipped.
				lp.GetNext(1);
				doc.ZeilenNummer = lp.GetNext(4);

				doc.EkPreis = lp.GetNextAsDecimal(10);
				doc.VkPreis = lp.GetNextAsDecimal(10);
				doc.BelegnummerLieferant = lp.GetNext(12);
				doc.IdentNummer = lp.GetNext(8);
				doc.Frei1 = lp.GetNext(12);
				doc.Frei2 = lp.GetNext(12);

				// A line of exactly 199 characters gets empty texts. A line of 200 to 247
				// characters runs a GetNext past its end; the empty catch then leaves Text1, or
				// only Text2, unset.
				if (line.Length > 199)
				{
					try
					{
						doc.Text1 = lp.GetNext(25);
						doc.Text2 = lp.GetNext(25);
					} 
					catch
					{
					}
				}
				else
				{
					try
					{
						doc.Text1 = "";
						doc.Text2 = "";
					} 
					catch
					{
					}
				}

				// First group the lines by document
				string dockey = doc.GetDocumentKey();

				// Lines with the same key are collected in one list, even when other documents'
				// lines come between them.
				ArrayList docList = null;
				if (_documentParseLinesByDocument.ContainsKey(dockey))
				{
					docList = (ArrayList) _documentParseLinesByDocument[dockey];
				} 
				else 
				{
					docList = new ArrayList();
					_documentParseLinesByDocument[dockey] = docList;
				}

				docList.Add(doc);



			}
		}
	}
}
