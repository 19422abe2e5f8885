/*
 * Remote object through which devices hand in and fetch files, with all state kept in folders.
 * StoreDocument writes each Document as XML into FromDevice\New, then moves it to
 * FromDevice\Processing, where the ImportExport worker exports it. The GetNext methods return the
 * XML files waiting in ToDevice\<deviceKey>, each kind chosen by file-name prefix and tagged with
 * its base name; ConfirmDocuments moves files named by those base names into that folder's
 * Processed subfolder, so they are not returned again. Each device-keyed method first checks the
 * key and creates the device's folders.
 */
namespace MDEServer
{
	using System;
	using System.IO;
	using System.Collections;
    using System.Xml.Serialization;

	public class MDECommunication : MarshalByRefObject
	{
		public MDECommunication()
		{
		}

		/// <summary>
		/// Returning null gives the remoting object an infinite lease, so it is not disconnected
		/// after sitting idle; the log line records when the runtime asks.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			Startup.Log("InitializeLifetimeService " + DateTime.Now.ToString());
			return null;
		}

		/// <summary>
		/// Rejects a name with characters invalid in file names, a backslash, or the bare names .
		/// and .., so a value such as ..\x throws ArgumentException while dev01 passes. A null name
		/// is not checked.
		/// </summary>
		private static void CheckFileName(string name)
		{
			if (name != null && (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOf('\\') >= 0 || name == "." || name == ".."))
				throw new ArgumentException("Invalid name: " + name);
		}

		private static string DocumentFileName(string deviceKey, Document doc)
		{
			// Device key, two dashes, Belegart and BelegNr: key D1 with Belegart A and BelegNr 100
			// gives D1--A100.xml, so documents with equal values from one device share a file.
			string name = deviceKey + "--" + doc.Belegart + doc.BelegNr + ".xml";
			CheckFileName(name);
			return name;
		}

		/// <summary>
		/// The key is checked first, so it is used only as a single folder name under ToDevice and
		/// FromDevice.
		/// </summary>
		private void EnsureDeviceDirectoriesExist(string deviceKey)
		{
			CheckFileName(deviceKey);

			// Ensure directories are present.
			string directory = Configuration.ToDevice + @"\" + deviceKey;
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);

			directory = Configuration.FromDevice + @"\" + deviceKey;
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);
		}

		public void Ping()
		{
			Startup.Log("Ping from client at " + DateTime.Now.ToString());
		}

		/// <summary>
		/// Two stages: all documents are first written to New, and if any write fails, every
		/// document's file there is deleted and the error rethrown, so nothing reaches Processing.
		/// Then each file is moved; a failure part way leaves earlier files moved and the rest in
		/// New.
		/// </summary>
		public void StoreDocument(string deviceKey, Document[] docs)
		{
			EnsureDeviceDirectoriesExist(deviceKey);

			// Store Document in \New
			try
			{
				foreach (Document doc in docs)
				{
					// Perform the storage 
					StoreDocument(deviceKey, doc);
				}
			}
			catch (Exception exc)
			{
				// Rejected the order, delete it from the filesystem.
				foreach (Document doc in docs)
				{
					SafeDeleteDocument(deviceKey, doc);
				}

				// Propagate the exception
				throw exc;
			}

			// The order has been placed into \New, now move it into \Processing
			// for processing by the applicable ImportExport handler. Move if
			// files have not already been moved.
			try
			{
				// An error while moving reaches the device instead of a success.
				foreach (Document doc in docs)
				{
					SafeMoveDocumentToProcessing(deviceKey, doc);
				}
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Errors are swallowed so the cleanup reaches every document and the caller receives the
		/// original write error.
		/// </summary>
		private void SafeDeleteDocument(string deviceKey, Document doc)
		{
			try
			{
				string fromdir = Configuration.FromDevice + @"\New";
				string filename = fromdir + @"\" + DocumentFileName(deviceKey, doc);
				if (File.Exists(filename))
					File.Delete(filename);
			}
			catch
			{
			}
		}

		/// <summary>
		/// A same-named file already in Processing is replaced; once there, the worker's next
		/// export pass can pick it up.
		/// </summary>
		private void SafeMoveDocumentToProcessing(string deviceKey, Document doc)
		{
			string fromdir = Configuration.FromDevice + @"\New";
			string filename = fromdir + @"\" + DocumentFileName(deviceKey, doc);

			string todir = Configuration.FromDevice + @"\Processing";
			if (!Directory.Exists(todir))
				Directory.CreateDirectory(todir);
			string newfile = todir + @"\" + DocumentFileName(deviceKey, doc);

			try
			{
				if (File.Exists(newfile))
					File.Delete(newfile);
				File.Move(filename, newfile);
			}
			catch
			{
				// If the move fails, the source file stays in \New and the error goes on.
				throw;
			}
		}

		/// <summary>
		/// The old file is deleted first because File.OpenWrite does not truncate, so a shorter new
		/// document would otherwise keep the tail of the previous XML after its end.
		/// </summary>
		private void StoreDocument(string deviceKey, Document doc)
		{
			string fromdir = Configuration.FromDevice + @"\New";
			if (!Directory.Exists(fromdir))
				Directory.CreateDirectory(fromdir);

			XmlSerializer serializer = new XmlSerializer(typeof(Document));
			string filename = fromdir + @"\" + DocumentFileName(deviceKey, doc);
			if (File.Exists(filename))
				File.Delete(filename);
			using (FileStream fs = File.OpenWrite(filename))
			{
				serializer.Serialize(fs, doc);
			}
		}

		/// <summary>
		/// Returns each top-level *.xml in the device folder whose base name does not start, in any
		/// case, with EANCODES, CONFIGURATION, ART or LAGER, which the other GetNext methods serve.
		/// Files stay until ConfirmDocuments moves them, so a document is returned on each call
		/// until then.
		/// </summary>
		public Document[] GetNextDocuments(string deviceKey)
		{
			EnsureDeviceDirectoriesExist(deviceKey);

			Startup.Log("Incoming client request (GetNextDocuments) [" + deviceKey + "]");

			string directory = Configuration.ToDevice + @"\" + deviceKey + @"\";
			
			string[] files = Directory.GetFiles(directory, "*.xml");

			ArrayList items = new ArrayList();
			XmlSerializer serializer = new XmlSerializer(typeof(Document));

			foreach (string filename in files)
			{
				string baseName = Path.GetFileNameWithoutExtension(filename);
				if (baseName.ToUpper().StartsWith("EANCODES"))
					continue;

				if (baseName.ToUpper().StartsWith("CONFIGURATION"))
					continue;

				if (baseName.ToUpper().StartsWith("ART"))
					continue;

				if (baseName.ToUpper().StartsWith("LAGER"))
					continue;

				Startup.Log("[" + deviceKey + "] Added " + baseName);

				using (FileStream fs = File.OpenRead(filename))
				{
					// A file that fails to deserialize throws out of the method, so the whole call
					// fails and no document is returned.
					Document doc = (Document) serializer.Deserialize(fs);
					// The base name is the key ConfirmDocuments later expects back.
					doc.ServerFileName = baseName;
					items.Add(doc);
				}
			}

			Startup.Log("[" + deviceKey + "] Done.");

			return (Document[]) items.ToArray(typeof(Document));
		}

		/// <summary>
		/// Same scheme as GetNextDocuments for files matching EANCODES-*.xml; they too stay until
		/// confirmed.
		/// </summary>
		public EANCodes[] GetNextEANCodes(string deviceKey)
		{
			EnsureDeviceDirectoriesExist(deviceKey);

			Startup.Log("Incoming client request (GetNextEANCodes) [" + deviceKey + "]");

			string directory = Configuration.ToDevice + @"\" + deviceKey + @"\";
			
			string[] files = Directory.GetFiles(directory, "EANCODES-*.xml");

			ArrayList eans = new ArrayList();
			XmlSerializer serializer = new XmlSerializer(typeof(EANCodes));

			foreach (string filename in files)
			{
				string baseName = Path.GetFileNameWithoutExtension(filename);

				Startup.Log("[" + deviceKey + "] Added " + baseName);

				using (FileStream fs = File.OpenRead(filename))
				{
					EANCodes ean = (EANCodes) serializer.Deserialize(fs);
					ean.ServerFileName = baseName;
					eans.Add(ean);
				}
			}

			Startup.Log("[" + deviceKey + "] Done.");

			return (EANCodes[]) eans.ToArray(typeof(EANCodes));
		}

		/// <summary>
		/// Picks up every file whose name starts with ART, deserialized as ArtStamm.
		/// </summary>
		public ArtStamm[] GetNextArtStamm(string deviceKey)
		{
			EnsureDeviceDirectoriesExist(deviceKey);

			Startup.Log("Incoming client request (GetNextArtStamm) [" + deviceKey + "]");

			string directory = Configuration.ToDevice + @"\" + deviceKey + @"\";
			
			string[] files = Directory.GetFiles(directory, "ART*.xml");

			ArrayList ars = new ArrayList();
			XmlSerializer serializer = new XmlSerializer(typeof(ArtStamm));

			foreach (string filename in files)
			{
				string baseName = Path.GetFileNameWithoutExtension(filename);

				Startup.Log("[" + deviceKey + "] Added " + baseName);

				using (FileStream fs = File.OpenRead(filename))
				{
					ArtStamm ar = (ArtStamm) serializer.Deserialize(fs);
					ar.ServerFileName = baseName;
					ars.Add(ar);
				}
			}

			Startup.Log("[" + deviceKey + "] Done.");

			return (ArtStamm[]) ars.ToArray(typeof(ArtStamm));
		}

		/// <summary>
		/// Picks up files starting with LAGER as LagerStamm records.
		/// </summary>
		public LagerStamm[] GetNextLagerStamm(string deviceKey)
		{
			EnsureDeviceDirectoriesExist(deviceKey);

			Startup.Log("Incoming client request (GetNexLagerStamm) [" + deviceKey + "]");

			string directory = Configuration.ToDevice + @"\" + deviceKey + @"\";
			
			string[] files = Directory.GetFiles(directory, "LAGER*.xml");

			ArrayList ls = new ArrayList();
			XmlSerializer serializer = new XmlSerializer(typeof(LagerStamm));

			foreach (string filename in files)
			{
				string baseName = Path.GetFileNameWithoutExtension(filename);

				Startup.Log("[" + deviceKey + "] Added " + baseName);

				using (FileStream fs = File.OpenRead(filename))
				{
					LagerStamm l = (LagerStamm) serializer.Deserialize(fs);
					l.ServerFileName = baseName;
					ls.Add(l);
				}
			}

			Startup.Log("[" + deviceKey + "] Done.");

			return (LagerStamm[]) ls.ToArray(typeof(LagerStamm));
		}

		public DeviceConfiguration[] GetNextConfigurations(string deviceKey)
		{
			EnsureDeviceDirectoriesExist(deviceKey);

			Startup.Log("Incoming client request (GetNextConfigurations) [" + deviceKey + "]");

			string directory = Configuration.ToDevice + @"\" + deviceKey + @"\";
			
			string[] files = Directory.GetFiles(directory, "Configuration-*.xml");

			ArrayList configs = new ArrayList();
			XmlSerializer serializer = new XmlSerializer(typeof(DeviceConfiguration));

			foreach (string filename in files)
			{
				string baseName = Path.GetFileNameWithoutExtension(filename);

				Startup.Log("[" + deviceKey + "] Added " + baseName);

				using (FileStream fs = File.OpenRead(filename))
				{
					DeviceConfiguration config = (DeviceConfiguration) serializer.Deserialize(fs);
					config.ServerFileName = baseName;
					configs.Add(config);
				}
			}

			Startup.Log("[" + deviceKey + "] Done.");

			return (DeviceConfiguration[]) configs.ToArray(typeof(DeviceConfiguration));
		}

		/// <summary>
		/// Each key is a ServerFileName from any GetNext result; EANCODES-7 names EANCODES-7.xml.
		/// An existing file goes to the device's Processed folder, replacing an older copy; a
		/// missing one is only logged, so a repeated confirmation changes nothing.
		/// </summary>
		public void ConfirmDocuments(string deviceKey, string[] documentKeys)
		{
			EnsureDeviceDirectoriesExist(deviceKey);

			Startup.Log("Incoming client request (ConfirmDocuments) [" + deviceKey + "]");

			foreach (string key in documentKeys)
			{
				// Checking the key with its extension rejects keys that contain a backslash or are
				// . or .. before the path is built.
				CheckFileName(key + ".xml");
				string filename = Configuration.ToDevice + @"\" + deviceKey + @"\" + key + ".xml";
				Startup.Log("[" + deviceKey + "] Confirmed " + key);
				if (File.Exists(filename))
				{
					string archiveDir = Configuration.ToDevice + @"\" + deviceKey + @"\Processed";
					if (!Directory.Exists(archiveDir))
						Directory.CreateDirectory(archiveDir);
					string archiveFile = archiveDir + @"\" + key + ".xml";
					if (File.Exists(archiveFile))
						File.Delete(archiveFile);
					File.Move(filename, archiveFile);
					Startup.Log("[" + deviceKey + "] File confirmed and moved to archive.");
				}
				else
				{
					Startup.Log("[" + deviceKey + "] File does not exist.");
				}
			}

			Startup.Log("[" + deviceKey + "] Done.");
		}
	}
}
