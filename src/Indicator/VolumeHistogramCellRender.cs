/*
 * Holds the remaining cell renderers, each differing in the value it returns from GetValue and in
 * how Draw uses it. Histogram renderers draw bars whose widths are proportional to volume, one bar
 * per cell or an ask bar followed by a bid bar. Other renderers shade by a single volume palette,
 * mark extreme cells, print the row price, show session letters or show bar delta in the totals
 * area. The frame pen is replaced for the session-letter and bar-delta renderers, and the
 * session-letter renderer also sets its own alignment. Several of them draw nothing for cells with
 * no volume or with no session maximum.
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
	/// <summary>
	/// Draws a bar without text whose width follows cell volume and whose shade follows cell delta.
	/// </summary>
	class VolumeHistogramCellRender : BaseCellRender
	{
		internal VolumeHistogramCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Far, width)
		{
		}
		
		
		public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            Brush textBrush                     = this.textBrush;
            if (session.cellsMax.volume>0)
            {
                // Example: rect width 80, cell volume 25, session maximum 100 gives a bar 20 wide;
                // Math.Min keeps it inside the cell.
                int histWidth                       = Math.Min(rect.Width, (int)Math.Round(rect.Width*(double)cell.volume/session.cellsMax.volume));
                Rectangle rectHist                  = new Rectangle(rect.X, rect.Y, histWidth, rect.Height);
           		graphics.FillRectangle(ColorRelation(cell.Delta, session.cellsMax.delta, downColorArray, upColorArray, ref textBrush), rectHist);
                graphics.DrawRectangle(framePen, rectHist);
            }
        }
        
		public override void DrawPass2(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, bool rightSide, 
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            if (session.cellsMax.volume>0)
            {
                int histWidth                       = Math.Min(rect.Width, (int)Math.Round(rect.Width*(double)cell.volume/session.cellsMax.volume));
                Rectangle rectHist                  = new Rectangle(rect.X, rect.Y, histWidth, rect.Height);
                // line shows
                base.DrawPass2(session, bar, cell, rightSide, graphics, rectHist, rectF, value);
            }
        }
	}
	
	/// <summary>
	/// Draws an ask bar in up shades followed by a bid bar in down shades. Widths scale against the
	/// bar's largest cell volume, while each shade scales against the bar's largest ask or bid.
	/// </summary>
	class VolumeHistogramSplitCellRender : BaseCellRender
	{
		internal VolumeHistogramSplitCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Far, width)
		{
		}
		
		public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            Brush textBrush                     = this.textBrush;
            // A null cell or a zero bar maximum draws nothing.
            if (cell!=null)
            {
            if (bar.max.volume!=0)
            {
                int histWidth                       = Math.Min(rect.Width, (int)Math.Round(rect.Width*(double)cell.ask/bar.max.volume));
                Rectangle rectHist                  = new Rectangle(rect.X, rect.Y, histWidth, rect.Height);
           		graphics.FillRectangle(ColorRelation(cell.ask, bar.max.ask, upColorArray, upColorArray, ref textBrush), rectHist);
                graphics.DrawRectangle(framePen, rectHist);
                
                // Starts the bid bar where the ask bar ends. Example: width 100, ask 30, bid 20,
                // maximum 50 gives an ask bar 60 wide, then a bid bar 40 wide starting at X+60.
                rect.X                              += histWidth;
                histWidth                           = Math.Min(rect.Width, (int)Math.Round(rect.Width*(double)cell.bid/bar.max.volume));
                rectHist                            = new Rectangle(rect.X, rect.Y, histWidth, rect.Height);
           		graphics.FillRectangle(ColorRelation(cell.bid, bar.max.bid, downColorArray, downColorArray, ref textBrush), rectHist);
                graphics.DrawRectangle(framePen, rectHist);
            }
            }
        }
	}
	
	class VolumeCellRender : BaseCellRender
	{
	    /// <summary>
	    /// One palette for both signs, which suits volume since it is never split into up and down
	    /// shades here.
	    /// </summary>
	    SolidBrush[]    volumeColorArray;
		internal VolumeCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Far, width)
		{
            volumeColorArray    = BuildColorArray(255, ind.BaseVolumeColor);
		}
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return cell.volume;
        }
		public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            // Shades against the session's largest cell volume.
            Draw(graphics, rect, rectF, value, cell.volume, session.cellsMax.volume, volumeColorArray, volumeColorArray);
		}
	}
	
	/// <summary>
	/// Fills only the cells that IsExtremeCell marks 1 or -1, using alpha 96, lightness 180
	/// versions of the up and down colors. The frame is always black.
	/// </summary>
	class HighLowVolumeCellRender : BaseCellRender
	{
	    /// <summary>
	    /// The shades are built in the constructor from the base up and down colors with lightness
	    /// fixed at 180.
	    /// </summary>
	    SolidBrush[]    volumeColorArray;
	    Pen             penNormal               = new Pen(Color.Black);
	    Brush           brushHighValue;
	    Brush           brushLowValue;
		internal HighLowVolumeCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Far, width)
		{
            // h and s are reused for the down color; the lightness result is not used, since 180
            // replaces it.
            int h=0, l=0, s=0;
            BaseCellRender.RGBtoHLS(ind.BaseUpColor, ref h, ref l, ref s);
            Color    color   = BaseCellRender.HLStoRGB(h, 180, s);
            brushHighValue   = new SolidBrush(Color.FromArgb(96, color));
            BaseCellRender.RGBtoHLS(ind.BaseDownColor, ref h, ref l, ref s);
            color   = BaseCellRender.HLStoRGB(h, 180, s);
            brushLowValue   = new SolidBrush(Color.FromArgb(96, color));
		}
        
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return cell.volume;
        }

		public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            Pen         pen                     = penNormal;
            Brush       textBrush               = this.textBrush;
            // Cells for which IsExtremeCell returns anything other than 1 or -1 keep whatever is
            // under them.
            int extreme                         = bar.IsExtremeCell(cell);
            if (extreme==1)
            {
                graphics.FillRectangle(brushHighValue, rect);
            }
            else if (extreme==-1)
            {
                graphics.FillRectangle(brushLowValue, rect);
            }
    	    // Text is drawn before the frame, so the frame lines sit on top.
    	    graphics.DrawString(Format(value), textFont, textBrush, rectF, stringFormat);
    		graphics.DrawRectangle(pen, rect);
		}
		
	}
	
	/// <summary>
	/// Shades cell volume against the largest cell volume of its own bar, not of the session.
	/// </summary>
	class RowVolumeCellRender : BaseCellRender
	{
	    SolidBrush[]    volumeColorArray;
		internal RowVolumeCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Far, width)
		{
            volumeColorArray    = BuildColorArray(255, ind.BaseVolumeColor);
		}
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            if (cell!=null)
            return cell.volume;
            else
            return long.MinValue;
        }
		public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            // Null or zero-volume cells are skipped entirely, with no frame or text.
            if (cell!=null && cell.volume>0)
            Draw(graphics, rect, rectF, value, cell.volume, bar.max.volume, volumeColorArray, volumeColorArray);
		}
	}

	class PriceCellRender : BaseCellRender
	{
	    private Brush       emptyBrush;
        private string      text;

		internal PriceCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Far, width)
		{
            emptyBrush          = ind.totalsBackground;
		}
		
        /// <summary>
        /// Returns the row index rather than cell data, so Draw receives it as value.
        /// </summary>
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return tick;
        }
		
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            graphics.DrawRectangle(framePen, rect);
            // Example: tick 100, PricesPerRow 4, TickSize 0.25 gives 100.0, formatted by the
            // instrument's own price format.
            text                = ind.Bars.Instrument.MasterInstrument.FormatPrice((double)value*ind.PricesPerRow*ind.TickSize);
            graphics.DrawString(text, textFont, textBrush, rectF, stringFormat);
		}
		
	}
	
	/// <summary>
	/// Labels a row with a session letter on that session's background brush. A bar whose time is
	/// DateTime.MaxValue is labeled by the action bar type instead.
	/// </summary>
	class SessionLetterCellRender : BaseCellRender
	{
	    private Brush           emptyBrush;
	    private SolidBrush      letterBrush         = new SolidBrush(Color.White);
        
		internal SessionLetterCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Far, width)
		{
            // Replaces the Far alignment passed to the base, so letters are centered.
            stringFormat.Alignment          = StringAlignment.Center;
            framePen                        = ind.totalsGridPen;
            emptyBrush                      = ind.totalsBackground;
		}
		
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return 0;
        }
		
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            // The cell passed in must actually be a Bar, or this cast throws.
            DateTime        time                    = ((VolumeFootprintModel.Bar)cell).time;
            string          text;
            Brush           backBrush, charBrush    = letterBrush;
            if (time == DateTime.MaxValue)
            {
                // This placeholder row uses the totals background and the normal text brush
                // instead of white letters.
                text                                = (ind.actionBarType==ActionBarType.Continuation ? "Cont." : "Pullb.");
                backBrush                           = emptyBrush;
                charBrush                           = textBrush;
            }
            else
            {
                int idx                             = ind.GetTPOSessionIndex(time);
                if (idx>=0)
                {
                    // The modulo repeats letters and brushes once idx passes their counts.
                    // Example: with 30 letters, idx 31 shows the second letter. tpoBrushes must not
                    // be empty.
                    text                            = ind._TPOChars.Substring(idx % ind._TPOChars.Length, 1);
                    backBrush                       = ind.tpoBrushes[idx % ind.tpoBrushes.Count];
                }
                else
                {
                    text                            = "-";
                    // A time before every session gets "-" and the first session brush.
                    backBrush                       = ind.tpoBrushes[0];
                }
            }
            graphics.FillRectangle(backBrush, rect);
            graphics.DrawRectangle(framePen, rect);
            graphics.DrawString(text, textFont, charBrush, rectF, stringFormat);
		}
	}
	
    /// <summary>
    /// Shades a bar's total delta against the session's largest bar-total delta, drawn with the
    /// totals grid pen.
    /// </summary>
    class BarDeltaCellRender : BaseCellRender
    {
		internal BarDeltaCellRender(VolumeFootprintBase ind, Int32 width)
            : base(ind, StringAlignment.Far, width)
        {
            framePen                    = ind.totalsGridPen;
        }
		public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
                                Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            Draw(graphics, rect, rectF, value, cell.Delta, session.barsTotalsMax.delta, downColorArray, upColorArray);
        }
    }
}
