/*
 * Uses the inherited delta text and shading, but the highlight frame goes on the cell for which
 * bar.isMaxDelta is true instead of bar.isMaxVolume.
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
	class DeltaCellRender : BaseCellRender
	{
		internal DeltaCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Far, width)
		{
		}
		
        public override void DrawPass2(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, bool rightSide, 
                                Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            if (bar.isMaxDelta(cell))
            {
                DrawFrame(graphics, rect);
            }
		}
	}
	
	
}
