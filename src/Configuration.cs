/*
 * Exposes the application's appSettings entries as static properties, reading them anew on every
 * access with no caching. It also derives the incoming subfolders and the output file path by
 * joining a folder and a name with a backslash. pause blocks the caller by spinning on the clock.
 */
using System;
using System.Configuration;

namespace MDEServer
{
	/// <summary>
	/// Summary description for Configuration.
	/// </summary>
	public class Configuration
	{
		/// <summary>
		/// Returns null when the key is absent from appSettings.
		/// </summary>
		public static string Incoming
		{
			get
			{
				return ConfigurationSettings.AppSettings["Incoming"];			
			}
		}

		public static string Outcoming
		{
			get
			{
				return ConfigurationSettings.AppSettings["Outcoming"];			
			}
		}


		public static string OutcomingDateiname
		{
			get
			{
				return ConfigurationSettings.AppSettings["OutcomingDateiname"];			
			}
		}

		/// <summary>
		/// Joins with a literal backslash, e.g. Incoming "D:\in" and IncomingNew "new" give
		/// "D:\in\new". A missing subfolder key yields "D:\in\", since null concatenates as empty.
		/// </summary>
		public static string IncomingNew
		{
			get
			{
				return Configuration.Incoming + @"\" + ConfigurationSettings.AppSettings["IncomingNew"];						
			}
		}

		public static string IncomingProcessing
		{
			get
			{
				return Configuration.Incoming + @"\" + ConfigurationSettings.AppSettings["IncomingProcessing"];			
			}
		}

		public static string IncomingProcessed
		{
			get
			{
				return Configuration.Incoming + @"\" + ConfigurationSettings.AppSettings["IncomingProcessed"];			
			}
		}
  
		/// <summary>
		/// Builds the output file path from the same OutcomingDateiname entry that the
		/// OutcomingDateiname property returns on its own.
		/// </summary>
		public static string ToIxlevo
		{
			get
			{
				return Configuration.Outcoming + @"\" + ConfigurationSettings.AppSettings["OutcomingDateiname"];			
			}
		}
	
		public static string OutcomingKeineDatei
		{
			get
			{
				return ConfigurationSettings.AppSettings["OutcomingKeineDatei"];			
			}
		}

		public static string OutcomingImpAutoBelegDta
		{
			get
			{
				return ConfigurationSettings.AppSettings["OutcomingImpAutoBelegDta"];			
			}
		}

		public static string OutcomingMitDtaDateiId
		{
			get
			{
				return ConfigurationSettings.AppSettings["OutcomingMitDtaDateiId"];			
			}
		}

		public static string OutcomingNachStartBeenden
		{
			get
			{
				return ConfigurationSettings.AppSettings["OutcomingNachStartBeenden"];			
			}
		}

		/// <summary>
		/// Int32.Parse throws when the entry is missing or not a whole number. Every integer
		/// setting must therefore be present in the config file before its property is read.
		/// </summary>
		public static int LaengeArtikelnummer
		{
			get
			{
				return Int32.Parse(ConfigurationSettings.AppSettings["LaengeArtikelnummer"]);
			}
		}

		public static string ToDevice
		{
			get
			{
				return ConfigurationSettings.AppSettings["ToDevice"];			
			}
		}

		public static string FromDevice
		{
			get
			{
				return ConfigurationSettings.AppSettings["FromDevice"];			
			}
		}
		
		public static int CheckingInterval
		{
			get
			{
				return Int32.Parse(ConfigurationSettings.AppSettings["CheckingInterval"]);
			}
		}

		public static int GroesseLogDatei
		{
			get
			{
				return Int32.Parse(ConfigurationSettings.AppSettings["GroesseLogDatei"]);
			}
		}

		public static int AeltereDateienLoeschen
		{
			get
			{
				return Int32.Parse(ConfigurationSettings.AppSettings["AeltereDateienLoeschen"]);
			}
		}

		public static string Importer
		{
			get
			{
				return ConfigurationSettings.AppSettings["Importer"];
			}
		}

		public static string Exporter
		{
			get
			{
				return ConfigurationSettings.AppSettings["Exporter"];
			}
		}

		public static int UnchangedSeconds
		{
			get
			{
				return Int32.Parse(ConfigurationSettings.AppSettings["UnchangedSeconds"]);
			}
		}

		/// <summary>
		/// Spins until the given number of milliseconds has passed, e.g. pause(250) ends 250 ×
		/// 10000 = 2,500,000 ticks later. The loop never yields, so the calling thread stays busy
		/// for the whole wait.
		/// </summary>
		public static void pause(double miSekunden)
		// Pausen-Generator
		{
			// Tick = 100ns
			// millisecond = Tick * 10000
			double ende;

			ende = DateTime.Now.Ticks + (miSekunden * TimeSpan.TicksPerMillisecond);

			while (DateTime.Now.Ticks <= ende)
			{
				// NOP
			}
		}
	}
}
