/*
 * Shows cell volume as its text while the inherited Draw still shades the cell by delta against
 * the session's largest delta.
 */
#region Using declarations
using System;
using System.Drawing;
using System.Drawing.Design;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
#endregion

namespace NinjaTrader.Indicator
{
	class ColoredVolumeCellRender : BaseCellRender
	{
		internal ColoredVolumeCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Far, width)
		{
		}
		
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return cell.volume;
        }
	}
}
