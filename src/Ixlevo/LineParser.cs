/*
 * Cuts a fixed-width line into fields from left to right. Each read takes the given number of
 * characters at the current position, moves past them and returns them trimmed, so calls must
 * follow the record layout in order.
 */
using System;

namespace MDEServer.Ixlevo
{
	/// <summary>
	/// Summary description for LineParser.
	/// </summary>
	public class LineParser
	{
		private string _line;
		private int _curPos;
		public LineParser(string line)
		{

			_line = line;
		}

		public string GetNext(int characters)
		{			
			// Substring throws when the field runs past the line's end, which is why callers pad
			// their lines first.
			string retVal = _line.Substring(_curPos, characters);
			_curPos = _curPos + characters;
			return retVal.Trim();
		}

		public decimal GetNextAsDecimal(int characters)
		{			
			string retVal = _line.Substring(_curPos, characters);
			_curPos = _curPos + characters;
			// A blank field makes decimal.Parse throw a FormatException.
			return decimal.Parse(retVal.Trim());
		}

		public decimal GetRestAsDecimal()
		{			
			string retVal = _line.Substring(_curPos);
			return decimal.Parse(retVal.Trim());
		}

		public void MoveTo(int index)
		{
			_curPos = index;
		}
		
		public int CurrentIndex
		{
			get
			{
				return _curPos;
			}
		}

	}
}
