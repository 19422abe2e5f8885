namespace MDEServer
{
	/// <summary>
	/// Summary description for IImporter.
	/// </summary>
	public interface IImporter
	{
		/// <summary>
		/// Takes a folder; ProcessFile takes a single path under the same parameter name.
		/// </summary>
		void ProcessFiles(string directory);
		void ProcessFile(string directory);
	}
}
