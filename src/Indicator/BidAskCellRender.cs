/*
 * Shows a bid and ask pair in one cell: the cell is filled by delta shade, an "x" is centered, the
 * bid is right-aligned just left of center and the ask is left-aligned just right of it.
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
	class BidAskCellRender : BaseCellRender
	{
		internal BidAskCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Center, width)
		{
		}
		
        /// <summary>
        /// Unlike the base, there is no null check, so a null cell throws here.
        /// </summary>
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return cell.Delta;
        }

		public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            Brush textBrush                     = this.textBrush;
       		graphics.FillRectangle(ColorRelation(cell.Delta, session.cellsMax.delta, downColorArray, upColorArray, ref textBrush), rect);
            graphics.DrawRectangle(framePen, rect);
            // stringFormat is shared and this method leaves it at Near, so every alignment is set
            // again before each DrawString.
            stringFormat.Alignment              = StringAlignment.Center;
            graphics.DrawString("x", textFont, textBrush, rectF, stringFormat);
            // Example: width 100 gives a bid area of 45 and an ask
            // area from X+55 to X+100.
            float cellWidth                     = rectF.Width;
            stringFormat.Alignment              = StringAlignment.Far;
            rectF.Width                         = cellWidth/2 - 5;
            graphics.DrawString(Format(cell.bid), textFont, textBrush, rectF, stringFormat);
            stringFormat.Alignment              = StringAlignment.Near;
            rectF.X                             += cellWidth/2 + 5;
            graphics.DrawString(Format(cell.ask), textFont, textBrush, rectF, stringFormat);
        }
	}
}
