namespace MDEServer
{
	/// <summary>
	/// Summary description for IExporter.
	/// </summary>
	public interface IExporter
	{

		/// <summary>
		/// Returns whether the document was handled for the given data-file ID.
		/// </summary>
		bool ProcessDocument(Document doc, string dtaDateiId);

	}
}
