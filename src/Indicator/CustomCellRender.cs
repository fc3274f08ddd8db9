/*
 * Two renderers for footprint chart cells: each compares a cell's bid with the ask at the next
 * index of the same bar and prints the difference, ask minus bid. GetValue returns the tick, so
 * the value handed to the draw methods is an index, not a volume. The difference renderer reports
 * split mode: Draw prints when bid dominates by at least minMultiplier, and Draw_RightSplit when
 * ask dominates. The total renderer fills one cell with the down or up color, depending on which
 * side is larger.
 */
using System;

namespace NinjaTrader.Indicator {
	internal class Custom_Difference_CellRender : BaseCellRender {

		System.Drawing.Font boldTextFont;
		double minMultiplier;

		internal Custom_Difference_CellRender(VolumeFootprintBase ind, int width) : base(ind, System.Drawing.StringAlignment.Far, width) {
			downColorArray = BuildColorArray(255, ind.BaseDownColor);
			upColorArray = BuildColorArray(255, ind.BaseUpColor);
			boldTextFont = ind.boldTextFont;
			minMultiplier = ind.minMultiplier;
		}
		
		/// <summary>
		/// The tick index comes back unchanged, so Draw can use it to reach the neighbouring cell.
		/// </summary>
		public override long GetValue(VolumeFootprintModel.Cell cell, int tick) {
			return tick;
		}

		public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, System.Drawing.Graphics graphics, System.Drawing.Rectangle rect, System.Drawing.RectangleF rectF, long value) {
			System.Drawing.Font font = textFont;
			System.Drawing.Brush brush = textBrush;
			long max = Math.Max(session.cellsMax.ask, session.cellsMax.bid);
			// When the session has no ask or bid volume at all, nothing is drawn, not even the
			// frame.
			if (max > 0) {
				graphics.FillRectangle(zeroColor, rect);
				graphics.DrawRectangle(framePen, rect);
				long ask = 0;
				// The last index has no next cell: with topCell 10 and 5 cells, values 10 to 13
				// read index value+1, while 14 gets only the empty frame.
				if (value < bar.topCell+bar.cells.Count-1) {
					ask = bar[(int)value+1].ask;
					// Example with minMultiplier 3: bid 300 and ask 90 gives 300 >= 270, so -210
					// is printed; a bid of 0 never prints.
					if (cell.bid > 0 && cell.bid >= minMultiplier*ask) {
						brush = textBrush;
				 		// Draw_RightSplit sets the shared stringFormat to Near, so Far is set
				 		// again before each draw.
				 		stringFormat.Alignment = System.Drawing.StringAlignment.Far;
		    			graphics.DrawString(Format(ask - cell.bid), font, brush, rectF, stringFormat);
					}
				}
			}
		}

		public override void Draw_RightSplit(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, System.Drawing.Graphics graphics, System.Drawing.Rectangle rect, System.Drawing.RectangleF rectF, long value) {
			System.Drawing.Font font = textFont;
			System.Drawing.Brush brush = textBrush;
			long max = Math.Max(session.cellsMax.ask, session.cellsMax.bid);
			graphics.FillRectangle(zeroColor, rect);
			graphics.DrawRectangle(framePen, rect);
			brush = textBrush;
			// A highlight pen wider than one pixel moves the text one pixel right.
			if (frameHighlightPen.Width > 1f) {
				rectF.X += 1;
				rectF.Width -= 1;
			}
			long ask = 0;
			if (value < bar.topCell+bar.cells.Count-1) {
				ask = bar[(int)value+1].ask;
				// This mirrors Draw's test: ask must be positive and at least minMultiplier times
				// the bid.
				if (ask > 0 && ask >= minMultiplier*cell.bid) {
     				stringFormat.Alignment = System.Drawing.StringAlignment.Near;
    				graphics.DrawString(Format(ask - cell.bid), font, brush, rectF, stringFormat);
				}
			}
		}

		public override void DrawPass2(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, bool rightSide, System.Drawing.Graphics graphics, System.Drawing.Rectangle rect, System.Drawing.RectangleF rectF, long value) {
		}
		
		public override bool SplitMode {
			get { return true; }
		}
	}

	internal class Custom_Total_CellRender : BaseCellRender {

		double minMultiplier;
		System.Drawing.SolidBrush downColor;
		System.Drawing.SolidBrush upColor;
		
		internal Custom_Total_CellRender(VolumeFootprintBase ind, int width) : base(ind, System.Drawing.StringAlignment.Far, width) {
			minMultiplier = ind.minMultiplier;
			downColor = new System.Drawing.SolidBrush(ind.BaseDownColor);
			upColor = new System.Drawing.SolidBrush(ind.BaseUpColor);
		}
		
		public override long GetValue(VolumeFootprintModel.Cell cell, int tick) {
			return tick;
		}

		public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, System.Drawing.Graphics graphics, System.Drawing.Rectangle rect, System.Drawing.RectangleF rectF, long value) {
			System.Drawing.Font font = textFont;
			System.Drawing.Brush brush = textBrush;
			long max = Math.Max(session.cellsMax.ask, session.cellsMax.bid);
			if (max > 0) {
				long ask = 0;
				if (value < bar.topCell+bar.cells.Count-1) {
					ask = bar[(int)value+1].ask;
					// Either side dominating by the multiplier paints the cell; ask above bid
					// picks the down brush, and otherwise, ties included, the up brush.
					if ((cell.bid > 0 && cell.bid >= minMultiplier*ask) || (ask > 0 && ask >= minMultiplier*cell.bid)) {
						graphics.FillRectangle(ask > cell.bid ? downColor : upColor, rect);
						graphics.DrawRectangle(framePen, rect);
						brush = textBrush;
				 		stringFormat.Alignment = System.Drawing.StringAlignment.Far;
		    			graphics.DrawString(Format(ask - cell.bid), font, brush, rectF, stringFormat);
					}
					else {
						graphics.FillRectangle(zeroColor, rect);
						graphics.DrawRectangle(framePen, rect);
					}
				}
				else {
					// The last index gets only the frame, because there is no ask above it to
					// compare.
					graphics.FillRectangle(zeroColor, rect);
					graphics.DrawRectangle(framePen, rect);
				}
			}
		}

		/// <summary>
		/// This renderer draws nothing in the second pass.
		/// </summary>
		public override void DrawPass2(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, bool rightSide, System.Drawing.Graphics graphics, System.Drawing.Rectangle rect, System.Drawing.RectangleF rectF, long value) {
		}

	}
}
