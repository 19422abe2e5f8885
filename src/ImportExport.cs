/*
 * Runs the background worker that moves files through the configured folders. Initialize loads the
 * importer and exporter named in configuration and creates the folder tree. ImportExportThread
 * then loops without end: it moves settled files from IncomingNew and its subfolders into
 * IncomingProcessing for the importer, reads palm.xml for two settings and a backup file to
 * import, and sends each Document XML in FromDevice\Processing to the exporter. IsFileReadyToMove
 * decides when a file has settled, tracked in two static tables keyed by path.
 */
namespace MDEServer
{
	using System;
	using System.IO;
	using System.Collections;
	using System.Reflection;
	using System.Xml;
	using System.Xml.Serialization;
	using System.Threading;

	public class ImportExport
	{
		/// <summary>
		/// Set once by Initialize; if creation failed it stays null, and the worker's calls on it
		/// throw inside the loop's try blocks, where they are logged.
		/// </summary>
		public static IImporter _importer;
		public static IExporter _exporter;
        /// <summary>
        /// Refreshed from palm.xml on each pass that finds the matching element, keeping their last
        /// value otherwise; before the first match they are null.
        /// </summary>
        public static string ordnerIxleVo;
        public static string impAutoBelegDta;

		/// <summary>
		/// Each interface is created in its own try block, so a bad importer name does not stop the
		/// exporter from loading; a failure is logged, sets Startup.Fehler, and the folders below
		/// are still created.
		/// </summary>
		public static void Initialize()
		{
			try
			{
				// The class name comes from configuration and is resolved in the entry assembly
				// with case ignored. An unknown name throws, so it is logged and flagged below.
				_importer = (IImporter) Activator.CreateInstance(Assembly.GetEntryAssembly().GetType("MDEServer." + Configuration.Importer, true, true));
				Startup.Log("Schnittstelle OK: " + _importer);
				Thread.Sleep(100);
			}
			catch (Exception except)
			{
				Startup.Log("Fehler <_importer>: " + except.ToString());
				Startup.Fehler = true;
			}

			try
			{
				_exporter = (IExporter) Activator.CreateInstance(Assembly.GetEntryAssembly().GetType("MDEServer." + Configuration.Exporter, true, true));
				Startup.Log("Schnittstelle OK: " + _exporter);
				Thread.Sleep(100);
			}
			catch (Exception except)
			{
				Startup.Log("Fehler: <_exporter>" + except.ToString());
				Startup.Fehler = true;
			}

			string outputDir = Configuration.FromDevice;
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			outputDir = Configuration.FromDevice + @"\Processing";
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			outputDir = Configuration.FromDevice + @"\Error";
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			outputDir = Configuration.FromDevice + @"\Processed";
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			outputDir = Configuration.Incoming;
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			outputDir = Configuration.Outcoming;
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			outputDir = Configuration.IncomingNew;
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			outputDir = Configuration.IncomingProcessing;
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			outputDir = Configuration.IncomingProcessed;
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);
		}

        public static void ImportExportThread()
        {
            Initialize();

            Startup.Log("<ImportExportThread> / <Initialize> abgeschlossen");

            while (true)
            {
                // A failed pass is logged and flagged like a failed document, and the worker goes
                // on, so the export below and the next pass still run.
                try
                {
                    // MoveIncomingFiles returns true unless a file failed to open or move; files
                    // still settling do not count, so ProcessFiles also runs on passes that moved
                    // nothing.
                    if (MoveIncomingFiles(Configuration.IncomingNew, false))
                    {
                        _importer.ProcessFiles(Configuration.IncomingProcessing);
                    }

                    // Only direct subfolders are scanned, each mirrored by name, so
                    // IncomingNew\A\x.dat ends up in IncomingProcessing\A\x.dat and is processed
                    // with that folder.
                    foreach (string subDirectory in Directory.GetDirectories(Configuration.IncomingNew))
                    {
                        if (MoveIncomingFiles(subDirectory, true))
                        {
                            string subDirectoryPart = "\\" + System.IO.Path.GetFileName(subDirectory);

                            string processingDirectoryForFileprefix = Configuration.IncomingProcessing + subDirectoryPart;
                            // MoveIncomingFiles creates this folder only when a file actually
                            // moves, so it is made here too before ProcessFiles is pointed at it.
                            if (!Directory.Exists(processingDirectoryForFileprefix))
                                Directory.CreateDirectory(processingDirectoryForFileprefix);
                            _importer.ProcessFiles(processingDirectoryForFileprefix);
                        }
                    }

                    string path = System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                    string palmXml = System.IO.Path.Combine(path, "palm.xml");
                    if (File.Exists(palmXml))
                    {
                        using (FileStream fs = File.OpenRead(palmXml))
                        {
                            XmlTextReader reader = new XmlTextReader(fs);
                            // With no resolver, the reader fetches no external DTDs or entities
                            // referenced by the file.
                            reader.XmlResolver = null;

                            while (reader.Read())
                            {
                                // On a matching start tag the first Read moves to the text node
                                // whose Value is taken, and the second steps onto the end tag, so
                                // the element is expected to hold plain text.
                                if(reader.LocalName == "OrdnerIxleVo")
                                {
                                    reader.Read();
                                    ImportExport.ordnerIxleVo = reader.Value;
                                    reader.Read();
                                }
                                if(reader.LocalName == "ImpAutoBelegDta")
                                {
                                    reader.Read();
                                    ImportExport.impAutoBelegDta = reader.Value;
                                    reader.Read();
                                }
                                // Each Ordner element names a folder whose Backup\ScanAppDB.PDB
                                // goes to the importer once settled, using the same size tracking
                                // as incoming files, so a growing file waits for later passes.
                                if(reader.LocalName == "Ordner")
                                {
                                    reader.Read();               
                                    string BueroOrdner = reader.Value;
                                    if(File.Exists(BueroOrdner+@"\Backup\ScanAppDB.PDB"))
                                    {
                                        if (IsFileReadyToMove(BueroOrdner + @"\Backup\ScanAppDB.PDB"))
                                        {
                                            _importer.ProcessFile(BueroOrdner + @"\Backup\ScanAppDB.PDB");
                                        }                                    
                                    }                                
                                    reader.Read();
                                }
                            }
                        }
                    }
                }
                catch (Exception except)
                {
                    Startup.Log("Fehler <ImportExportThread>: " + except.ToString());
                    Startup.Fehler = true;
                }

                try
                {
                    ProcessOutgoingFiles();
                }
                catch (Exception except)
                {
                    Startup.Log("Fehler <ProcessOutgoingFiles>: " + except.ToString());
                    Startup.Fehler = true;
                }

                // Thread.Sleep takes milliseconds, and this pause is also the unit in which
                // IsFileReadyToMove counts unchanged passes.
                Thread.Sleep(Configuration.CheckingInterval);
            }
        }

        /// <summary>
        /// Each file in FromDevice\Processing is read as a Document and given to the exporter under
        /// its base name. True moves it to Processed; false leaves it for the next pass; any
        /// exception moves it to Error.
        /// </summary>
        private static void ProcessOutgoingFiles()
        {
            string directory = Configuration.FromDevice + @"\Processing";
            string errordir = Configuration.FromDevice + @"\Error";
            string processeddir = Configuration.FromDevice + @"\Processed";

            string[] files = Directory.GetFiles(directory);
            if (files.Length > 0)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Document));

                foreach (string filename in files)
                {
                    try
                    {
                        string outfilename;
                        bool remove = false;

                        outfilename = processeddir + @"\" + Path.GetFileName(filename);

                        string baseOnly = Path.GetFileNameWithoutExtension(filename);
                        // Overwritten for each file, so while ProcessDocument runs it names the
                        // file being exported.
                        Startup.dtaDateiId = baseOnly;
                        using (FileStream fs = File.OpenRead(filename))
                        {
                            Document doc = (Document)serializer.Deserialize(fs);
                            remove = _exporter.ProcessDocument(doc, Startup.dtaDateiId);
                        }

                        // The move comes after the using block has closed the read stream, since
                        // the open handle would stop the file from being moved.
                        if (remove)
                        {
                            SafeMove(filename, outfilename);
                        }

                    }
                    catch (Exception exc)
                    {
                        // Parse errors and exporter errors end up here alike; the file goes to
                        // Error under the same name, replacing any earlier file there.
                        string newfilename = Path.GetFileName(filename);
                        SafeMove(filename, errordir + @"\" + newfilename);

                        Startup.Log("Fehler <ProcessOutgoingFiles>: " + exc.ToString());
                        Startup.Fehler = true;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces an existing target, then moves. If that fails, the source is deleted instead,
        /// so the file still leaves its folder and is not picked up again; a failing delete is
        /// ignored.
        /// </summary>
        private static void SafeMove(string from, string to)
        {
            try
            {
                if (File.Exists(to))
                    File.Delete(to);
                File.Move(from, to);
            }
            catch
            {
                try
                {
                    File.Delete(from);
                }
                catch
                { }
            }
        }


        /// <summary>
        /// Moves every settled file in dir to IncomingProcessing, or to its same-named subfolder
        /// when isSubDirectory is set. The first file that cannot be opened or moved ends the call
        /// with false, leaving the rest in place; an empty folder gives true.
        /// </summary>
        private static bool MoveIncomingFiles(string dir, bool isSubDirectory)
        {
            string subDirectoryPart = "";
            if (isSubDirectory)
            {
                subDirectoryPart = "\\" + System.IO.Path.GetFileName(dir);
            }

            string[] files = Directory.GetFiles(dir);
            foreach (string filename in files)
            {
                // Ready to move?
                if (IsFileReadyToMove(filename))
                {
                    if (File.Exists(filename))
                    {
                        string baseName = System.IO.Path.GetFileName(filename);
                        string outfilename = "";

                        try
                        {
                            // Opening and closing at once checks that the file can be opened for
                            // reading before it is moved.
                            FileStream fs = File.OpenRead(filename);
                            fs.Close();
                        }
                        catch
                        {
                            Startup.Log("Fehler beim öffnen der Datei " + filename);
                            return false;
                        }

                        try
                        {
                            string processingDirectoryForFileprefix = Configuration.IncomingProcessing + subDirectoryPart;
                            if (!Directory.Exists(processingDirectoryForFileprefix))
                                Directory.CreateDirectory(processingDirectoryForFileprefix);
                            outfilename = processingDirectoryForFileprefix + @"\" + baseName;
                            if (File.Exists(outfilename))
                                File.Delete(outfilename);
                            File.Move(filename, outfilename);
                            Startup.Log("Moving to " + outfilename);
                        }
                        catch
                        {
                            Startup.Log("Fehler beim verschieben der Datei " + baseName + " / von " + filename + " / nach " + outfilename);
                            return false;
                        }
                    }
                    else
                    {
                        Startup.Log("Datein nicht vorhanden " + filename);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Keyed by the upper-cased path: _filesizes holds the last seen length, _cycleCounts how
        /// many passes it stayed unchanged. Entries go when a file is reported ready; entries of
        /// files that vanish earlier remain.
        /// </summary>
        static Hashtable _filesizes = new Hashtable();
        static Hashtable _cycleCounts = new Hashtable();

        /// <summary>
        /// True once the length has matched the stored one on more than UnchangedSeconds
        /// consecutive calls. With UnchangedSeconds 2, a 500-byte file is recorded on call one,
        /// counted 1 and 2 on calls two and three, and ready on call four; a size change restarts
        /// at 0.
        /// </summary>
        private static bool IsFileReadyToMove(string filename)
        {
            // The file is looked up under its real name, since the file system may be case-sensitive.
            FileInfo fi = new FileInfo(filename);
            filename = filename.ToUpper();
            int cnt = 0;
            int filesize = 0;

            if (_cycleCounts.ContainsKey(filename))
            {
                cnt = (int)_cycleCounts[filename];
            }

            if (_filesizes.ContainsKey(filename))
            {
                filesize = (int)_filesizes[filename];
            }

            int bytes = (int)fi.Length;

            // A missing entry reads as size 0, so a zero-byte file skips the new state and starts
            // counting on its first call.
            if (bytes == filesize)
            {
                // File does not change.
                if (cnt >= Configuration.UnchangedSeconds)
                {
                    // Delete counter
                    _cycleCounts.Remove(filename);
                    _filesizes.Remove(filename);

                    return true;    // Ready to move.
                }
                else
                {
                    cnt++;
                    _cycleCounts[filename] = cnt;

                    Startup.Log("Datei " + filename + " seit " + cnt + " auf " + bytes + " Bytes.");
                }
            }
            else
            {
                _cycleCounts[filename] = 0;
                _filesizes[filename] = bytes;

                Startup.Log("Datei " + filename + " ist neu auf " + bytes + " Bytes.");
            }
            return false;
        }
    }
}
