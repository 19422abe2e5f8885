/*
 * Serializable settings packages that GetNextConfigurations reads from Configuration-*.xml files
 * in a device's ToDevice folder. ServerFileName is set to the file's base name, and Entries
 * carries the individual settings.
 */
namespace MDEServer
{
	using System;

	[Serializable()]
	public class DeviceConfiguration
	{
		public DeviceConfiguration()
		{
		}

		public string DeviceID;
		public string ServerFileName;

		public DeviceConfigurationEntry[] Entries;
	}

	[Serializable()]
	public class DeviceConfigurationEntry
	{
		/// <summary>
		/// Apart from the Key and NewValue pair, each setting comes as a field plus a companion
		/// field with the same name and a Value suffix, all kept as strings.
		/// </summary>
		public string Key;
		public string NewValue;

		public string ArtLaenge;
		public string ArtLaengeValue;

		public string ChargenKontrolle;
		public string ChargenKontrolleValue;

		public string LoginMitPersNrJN;
		public string LoginMitPersNrJNValue;

		public string KennwortInventur;
		public string KennwortInventurValue;

		public string ButtonKonfigEndeVerbergenJN;
		public string ButtonKonfigEndeVerbergenJNValue;

		public string SprachCode;
		public string SprachCodeValue;

		public string PosPaletteJN;
		public string PosPaletteJNValue;

		public string PosInventurAlternMengeJN;
		public string PosInventurAlternMengeJNValue;

		public string PosIndivFeldJN;
		public string PosIndivFeldJNValue;
	}
}
