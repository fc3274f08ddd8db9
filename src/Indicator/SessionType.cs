#region Using declarations
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.Cbi;

#endregion

namespace NinjaTrader.Indicator
{
	/// <summary>
	/// Enumerator for handling Session Resets
	/// </summary>
	public enum SessionType
	{
		/// <summary>
		/// Numbers are fixed and non-sequential; never renumber existing members.
		/// </summary>
		Minute = 0,
		Day = 1,
		Date = 8,
		DaysBack = 9,
		Week = 2,
		Month = 3,
		Year = 5,
	}
}
