/*
 * Holds one parsed line of a device document file as public string and decimal fields, and groups
 * lines into documents by a key built from the document type and number.
 */
namespace MDEServer
{
	/// <summary>
	/// Repräsentiert die MDE Belegdatei
	/// </summary>
	public class DocumentParseLine
	{
		public string Artikelnummer;
		public string Beleggruppe;
		public string Belegart;
		public string BelegNr;
		public string Bedienernr;
		public string AdresseNr;		
		public string PositionsNr;
		public string InternePositionsNr;
		public string Artikeltext;
		public string Lagerort;
		public string BestellMenge;		
		public string LieferMenge;
		public string MengenEinheit;
		public string ChargeJN;
		public string GewichtJN;
		public decimal UrsprungsMenge;	// Mutterbelegposition
		public string Toleranz;
		public string ZeilenNummer;
		public decimal EkPreis;
		public decimal VkPreis;
		public string BelegnummerLieferant;
		public string IdentNummer;
		public string Frei1;
		public string Frei2;
		public string KartonVergleichJN;
		public string Text1;
		public string Text2;		

		/// <summary>
		/// Concatenates without a separator, e.g. Belegart "WE" and BelegNr "1042" give "WE1042". A
		/// null part counts as empty.
		/// </summary>
		public string GetDocumentKey()
		{
			return Belegart + BelegNr;
		}
	}
}
