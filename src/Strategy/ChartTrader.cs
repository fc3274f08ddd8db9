/*
 * Draws real-time order markers on the chart's plot-object layer: a level line between two bar and
 * price points with an optional cancel box, and a text label. On each paint, both types turn bars
 * into pixels with po.GetX and prices into pixels with po.GetY. Each then stores the rectangle it
 * just covered in plottingBounds, which stays empty until the first Plot and reflects only the
 * last paint. The ChartTraderOrderInfo link of each is not set by its constructor and stays null
 * until assigned.
 */
#region Using declarations
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using NinjaTrader.Indicator;
#endregion

// This namespace holds all strategies and is required. Do not change it.
namespace NinjaTrader.Strategy
{
    /// <summary>
    /// A real-time order line: a level from one bar to another (bars are absolute indexes), with a
    /// cancel box at its left end for entries. plottingBounds is where it was last painted.
    /// </summary>
    internal class ChartTraderLine : PlotObjects.IPO
    {
        /// <summary>
        /// x values are bar indexes passed to po.GetX, and y values are prices passed to po.GetY on
        /// every paint, so the line follows scrolling and rescaling.
        /// </summary>
        readonly int x1, x2;
        readonly double y1, y2;
        readonly Color color;
        readonly DashStyle dashStyle;
        readonly int width;
        readonly bool drawCancelBox;
        internal ChartTraderOrderInfo ChartTraderOrderInfo;
        internal Rectangle plottingBounds;

        internal ChartTraderLine(string tag, int x1, double y1, int x2, double y2, Color color, DashStyle dashStyle, int width, bool drawCancelBox)
        {
            Tag = tag;
            this.x1 = x1;
            this.y1 = y1;
            this.x2 = x2;
            this.y2 = y2;
            this.color = color;
            this.dashStyle = dashStyle;
            this.width = width;
            this.drawCancelBox = drawCancelBox;
        }

        protected internal override void Plot(PlotObjects po, Graphics graphics, Rectangle bounds, double min, double max)
        {
            Point from = new Point(po.GetX(x1), po.GetY(y1, bounds, min, max));
            Point to = new Point(po.GetX(x2), po.GetY(y2, bounds, min, max));
            using (Pen pen = new Pen(color, width) { DashStyle = dashStyle })
                graphics.DrawLine(pen, from, to);
            // The box side grows with the pen: width 2 gives 10 px, and the integer half (5) pads
            // the bounds above and below; width 3 gives 11, whose half is still 5.
            int box = 8 + width;
            // The bounds take the two points in either order and are padded by half a box, so a
            // flat line still gets a box-tall rectangle.
            plottingBounds = Rectangle.FromLTRB(Math.Min(from.X, to.X), Math.Min(from.Y, to.Y) - box / 2, Math.Max(from.X, to.X), Math.Max(from.Y, to.Y) + box / 2);
            if (drawCancelBox)
            {
                // The box starts at the from point and is centred on its y, so it reaches to the
                // right of the line's first end.
                Rectangle cancel = new Rectangle(from.X, from.Y - box / 2, box, box);
                graphics.FillRectangle(Brushes.White, cancel);
                graphics.DrawRectangle(Pens.Black, cancel);
                // Two diagonals inset by 2 px draw an X inside the box.
                graphics.DrawLine(Pens.Black, cancel.Left + 2, cancel.Top + 2, cancel.Right - 2, cancel.Bottom - 2);
                graphics.DrawLine(Pens.Black, cancel.Left + 2, cancel.Bottom - 2, cancel.Right - 2, cancel.Top + 2);
            }
        }
    }

    /// <summary>The label of a real-time order line, at a bar and price. plottingBounds is where it was last painted.</summary>
    internal class ChartTraderText : PlotObjects.IPO
    {
        readonly PlotObjects.Text text;
        internal ChartTraderOrderInfo ChartTraderOrderInfo;
        internal Rectangle plottingBounds;

        internal ChartTraderText(string tag, string text, Font font, StringAlignment alignment, int x, double y, Color textColor, Color outlineColor, Color backColor, int opacity)
        {
            Tag = tag;
            this.text = new PlotObjects.Text { Tag = tag, text = text, font = font, alignment = alignment, bar = x, price = y, textColor = textColor, outlineColor = outlineColor, backColor = backColor, opacity = opacity };
        }

        protected internal override void Plot(PlotObjects po, Graphics graphics, Rectangle bounds, double min, double max)
        {
            text.Plot(po, graphics, bounds, min, max);
            // Measured with the same font as the label, only to size the bounds.
            SizeF size = graphics.MeasureString(text.text, text.font);
            int x = po.GetX(text.bar), y = po.GetY(text.price, bounds, min, max);
            // Far alignment places the rectangle's right edge at x, others place its left edge
            // there, centred on the price: a 40×12 label at (200, 100) with Far gives (160, 94,
            // 40, 12).
            plottingBounds = new Rectangle(text.alignment == StringAlignment.Far ? x - (int)size.Width : x, y - (int)size.Height / 2, (int)size.Width, (int)size.Height);
        }
    }
}
