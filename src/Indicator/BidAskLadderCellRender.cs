/*
 * Draws a ladder over two half cells: Draw puts the bid on the left and Draw_RightSplit puts the
 * ask on the right. Each side gets a solid shade and bold text only when it is at least as large
 * as the other side; otherwise it gets zeroColor. Both sides scale against the larger of the
 * session's biggest bid and biggest ask. DrawPass2 puts the highlight frame only on the dominant
 * side of the cell for which bar.isMaxVolume is true, so on a tie both halves are framed.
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
	class BidAskLadderCellRender : BaseCellRender
	{
        /// <summary>
        /// Taken from the indicator and used for whichever side is dominant.
        /// </summary>
        private Font            boldTextFont;
		internal BidAskLadderCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Far, width)
		{
            downColorArray      = BuildColorArray(255, ind.BaseDownColor);              // alpha=255
            upColorArray        = BuildColorArray(255, ind.BaseUpColor);                // solid colors
            boldTextFont        = ind.boldTextFont;
		}
		
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return cell.Delta;
        }

		public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            Font font                           = textFont;
            Brush textBrush                     = this.textBrush;
            // One maximum for both sides, so bids and asks of equal size get equal shades.
            long maxVal                         = Math.Max(session.cellsMax.ask, session.cellsMax.bid);
            // With no bid or ask volume in the session nothing is drawn at all, not even the
            // frame.
            if (maxVal > 0)
            {
                if (cell.bid >= cell.ask)
                {
                    // Passing downColorArray twice keeps a positive bid in the down palette, since
                    // ColorRelation picks the up array for positive values.
                    graphics.FillRectangle(ColorRelation(cell.bid, maxVal, downColorArray, downColorArray, ref textBrush), rect);
                    font                        = boldTextFont;
                }
                else
                {
                    graphics.FillRectangle(zeroColor, rect);
                }
           		graphics.DrawRectangle(framePen, rect);
                
                // Resets the brush after ColorRelation, so the text brush never depends on the
                // chosen shade.
                textBrush                           = this.textBrush;
                stringFormat.Alignment              = StringAlignment.Far;
                graphics.DrawString(Format(cell.bid), font, textBrush, rectF, stringFormat);
            }
        }

        public override void Draw_RightSplit(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
                                            Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            Font font                           = textFont;
            Brush textBrush                     = this.textBrush;
            long maxVal                         = Math.Max(session.cellsMax.ask, session.cellsMax.bid);
            if (maxVal > 0)
            {
                // Uses <= so a tie colors both halves, matching the >= on the bid side.
                if (cell.bid <= cell.ask)
                {
                    graphics.FillRectangle(ColorRelation(cell.ask, maxVal, upColorArray, upColorArray, ref textBrush), rect);
                    font                        = boldTextFont;
                }
                else
                {
                    graphics.FillRectangle(zeroColor, rect);
                }
           		graphics.DrawRectangle(framePen, rect);
                
                textBrush                           = this.textBrush;
                // Matches the one-pixel inset DrawFrame uses for wide highlight pens, so the ask
                // text sits inside the thicker frame.
                if (frameHighlightPen.Width > 1)
                {
                    rectF.X                         +=1;
                    rectF.Width                     -=1;
                }
                stringFormat.Alignment              = StringAlignment.Near;
                graphics.DrawString(Format(cell.ask), font, textBrush, rectF, stringFormat);
            }
        }

        public override void DrawPass2(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, bool rightSide, 
                                Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            if (bar.isMaxVolume(cell))
            {
                // rightSide picks the half being framed. Example: bid 40, ask 60 frames only the
                // right half; bid 50, ask 50 frames both.
                if ((rightSide && cell.bid<=cell.ask) || (!rightSide && cell.bid>=cell.ask))
                {
                    DrawFrame(graphics, rect);
                }
            }
		}
		
        public override bool SplitMode { get { return true;} }
	}
}
