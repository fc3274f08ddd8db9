/*
 * Shows the larger of a cell's bid and ask as a whole-number percent of its volume, shaded by
 * delta, and frames the cell for which bar.isMaxDelta is true.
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
	class DeltaPCTCellRender : BaseCellRender
	{
        /// <summary>
        /// Always prints the plain integer, so the millions setting never turns a percentage into
        /// "0.00".
        /// </summary>
        protected override string Format(long value)
        {
            return String.Format("{0}", value);
        }
		internal DeltaPCTCellRender(VolumeFootprintBase ind, Int32 width)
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
        
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            long maxAskBid = cell.bid;
            if (cell.ask > cell.bid)
            {
                maxAskBid = cell.ask;
            }
            if (maxAskBid > 0)
            {
                // Integer division truncates. Example: bid 30, ask 70, volume 100 gives 70; ask 2
                // of volume 3 gives 66.
                return maxAskBid*100 / cell.volume;
            }
            // Reached when neither side is positive, so volume is not divided.
            return 0;
        }
    }
}
