/*
 * Builds one output line by appending values, each preceded by a separator chosen in the
 * constructor: either a tab or a fixed three-byte UTF-8 character.
 */
using System.Text;

namespace MDEServer.Ixlevo
{
	/// <summary>
	/// Büroware DTA-Zeilen-Generator
	/// </summary>
	public class IxlevoDTALine
	{
		private string _splitchar;
		private StringBuilder _bld = new StringBuilder();
		public IxlevoDTALine(bool tab)
		{
			if (tab)
				_splitchar = "\t";
			else
				_splitchar = Encoding.UTF8.GetString(new byte[]{0xE2,0x96,0xA0});
		}

		public string GetLine()
		{
			return _bld.ToString();
		}

		public void Add(string key, string value)
		{
			Add(key);
			Add(value, true);
		}

		public void Add(string value)
		{
			Add(value, false);
		}

		/// <summary>
		/// The separator comes before each value, so a line starts with it. With tab, Add("A", "1")
		/// produces "\tA\t1 ", where the trailing space comes from the key-value overload.
		/// </summary>
		public void Add(string value, bool appendSpace)
		{
			_bld.Append(_splitchar);
			_bld.Append(value);
			if (appendSpace)
				_bld.Append(" ");
		}
	}
}
