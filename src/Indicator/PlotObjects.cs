#region Using declarations
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using NinjaTrader.Gui.Chart;
#endregion

// This namespace holds all indicators and is required. Do not change it.
namespace NinjaTrader.Indicator
{
    /// <summary>
    /// Drawing objects kept by tag and painted by an indicator: lines, hash lines, entry signals,
    /// dots, text, absolute text and rectangles. Objects are placed by bars ago from CurrentBar and
    /// by price, and stored at absolute bar indexes, so they stay on their bars as new bars come.
    /// Drawing under a tag already held replaces that object.
    /// </summary>
    public class PlotObjects
    {
        public enum ClipMode { None, ChartArea }

        /// <summary>A drawing object: painted with the chart's bar and price mapping.</summary>
        public abstract class IPO
        {
            public string Tag;
            public ClipMode ClipMode = ClipMode.None;

            protected internal abstract void Plot(PlotObjects po, Graphics graphics, Rectangle bounds, double min, double max);

            /// <summary>Widens the chart's price range to what this object needs to be seen.</summary>
            protected internal virtual void GetMinMax(PlotObjects po, ref double min, ref double max) { }
        }

        public class Line : IPO
        {
            public int x1, x2;
            public double y1, y2;
            public Color color;
            public int width = 1;
            public DashStyle dashStyle = DashStyle.Solid;
            public bool fitToChart = true;

            protected internal override void Plot(PlotObjects po, Graphics graphics, Rectangle bounds, double min, double max)
            {
                using (Pen pen = new Pen(color, width) { DashStyle = dashStyle })
                    graphics.DrawLine(pen, po.GetX(x1), po.GetY(y1, bounds, min, max), po.GetX(x2), po.GetY(y2, bounds, min, max));
            }

            protected internal override void GetMinMax(PlotObjects po, ref double min, ref double max)
            {
                if (fitToChart)
                    po.Widen(Math.Min(x1, x2), Math.Max(x1, x2), Math.Min(y1, y2), Math.Max(y1, y2), ref min, ref max);
            }
        }

        /// <summary>A short level across bars StartBar to EndBars (exclusive).</summary>
        public class HashLine : IPO
        {
            public int StartBar;
            public int EndBars;
            public double Price;
            public Pen pen;

            protected internal override void Plot(PlotObjects po, Graphics graphics, Rectangle bounds, double min, double max)
            {
                int half = po.chartControl.BarSpace / 2;
                int y = po.GetY(Price, bounds, min, max);
                graphics.DrawLine(pen, po.GetX(StartBar) - half, y, po.GetX(EndBars) - half, y);
            }

            protected internal override void GetMinMax(PlotObjects po, ref double min, ref double max)
            {
                po.Widen(StartBar, EndBars, Price, Price, ref min, ref max);
            }
        }

        /// <summary>
        /// An entry or exit marker: an arrow (up for a long, down for a short) outside the bar, under
        /// its low for a long and over its high for a short, or on the other side when high and low
        /// come swapped (low above high); at the painted bar's own extreme when the chart has the bar.
        /// A dash at the price, and text beyond the arrow.
        /// </summary>
        public class Signal : IPO
        {
            public int bar;
            public double price, high, low;
            public bool isLong;
            public string text;
            public bool frame = true;
            public Color color;
            public int width = 8;
            public Font font = new Font("Arial", 7);

            protected internal override void Plot(PlotObjects po, Graphics graphics, Rectangle bounds, double min, double max)
            {
                int x = po.GetX(bar);
                int size = Math.Max(3, width);
                bool below = isLong ? !(low > high) : high < low;
                double extreme = below ? Math.Min(high, low) : Math.Max(high, low);
                if (po.chartControl.Bars != null && bar >= 0 && bar < po.chartControl.Bars.Count)
                    extreme = below ? po.chartControl.Bars.Get(bar).Low : po.chartControl.Bars.Get(bar).High;
                int edge = po.GetY(extreme, bounds, min, max) + (below ? 2 : -2);
                int far = below ? edge + size : edge - size;
                int tip = isLong == below ? edge : far;
                int baseY = tip == edge ? far : edge;
                Point[] arrow = { new Point(x, tip), new Point(x - size / 2, baseY), new Point(x + size / 2, baseY) };
                using (Brush brush = new SolidBrush(color))
                {
                    graphics.FillPolygon(brush, arrow);
                    if (frame) graphics.DrawPolygon(Pens.Black, arrow);
                    if (!double.IsNaN(price))
                    {
                        int y = po.GetY(price, bounds, min, max);
                        using (Pen pen = new Pen(color, 2))
                            graphics.DrawLine(pen, x - size, y, x + size, y);
                    }
                    if (!string.IsNullOrEmpty(text))
                    {
                        SizeF s = graphics.MeasureString(text, font);
                        graphics.DrawString(text, font, brush, x - s.Width / 2, below ? far + 1 : far - s.Height - 1);
                    }
                }
            }
        }

        public class Dot : IPO
        {
            public int bar;
            public double price;
            public Color color;
            public int width = 6;

            protected internal override void Plot(PlotObjects po, Graphics graphics, Rectangle bounds, double min, double max)
            {
                using (Brush brush = new SolidBrush(color))
                    graphics.FillEllipse(brush, po.GetX(bar) - width / 2, po.GetY(price, bounds, min, max) - width / 2, width, width);
            }

            protected internal override void GetMinMax(PlotObjects po, ref double min, ref double max)
            {
                po.Widen(bar, bar, price, price, ref min, ref max);
            }
        }

        /// <summary>Text at a bar and price (bar -1 with absolute: at pixel x, y of the chart area).</summary>
        public class Text : IPO
        {
            public string text;
            public int bar;
            public double price;
            public bool absolute;
            public int x, y;
            public Color textColor, outlineColor, backColor;
            public Font font;
            public StringAlignment alignment = StringAlignment.Near;
            public StringAlignment lineAlignment = StringAlignment.Center;
            public StringAlignment textAlignment = StringAlignment.Near;
            public int opacity;

            protected internal override void Plot(PlotObjects po, Graphics graphics, Rectangle bounds, double min, double max)
            {
                SizeF size = graphics.MeasureString(text, font);
                float left = absolute ? bounds.X + x : po.GetX(bar);
                float top = absolute ? bounds.Y + y : po.GetY(price, bounds, min, max);
                if (alignment == StringAlignment.Far) left -= size.Width;
                else if (alignment == StringAlignment.Center) left -= size.Width / 2;
                if (lineAlignment == StringAlignment.Far) top -= size.Height;
                else if (lineAlignment == StringAlignment.Center) top -= size.Height / 2;
                RectangleF box = new RectangleF(left, top, size.Width, size.Height);
                if (!backColor.IsEmpty && opacity > 0)
                    using (Brush back = new SolidBrush(Color.FromArgb(Math.Min(255, opacity * 255 / 10), backColor)))
                        graphics.FillRectangle(back, box);
                if (!outlineColor.IsEmpty)
                    using (Pen pen = new Pen(outlineColor))
                        graphics.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                using (Brush brush = new SolidBrush(textColor))
                using (StringFormat format = new StringFormat { Alignment = textAlignment })
                    graphics.DrawString(text, font, brush, box, format);
            }
        }

        public class RectangleObject : IPO
        {
            public int x1, x2;
            public double y1, y2;
            public Color outlineColor, areaColor;
            public int opacity;

            protected internal override void Plot(PlotObjects po, Graphics graphics, Rectangle bounds, double min, double max)
            {
                int half = po.chartControl.BarSpace / 2;
                int left = Math.Min(po.GetX(x1), po.GetX(x2)) - half;
                int right = Math.Max(po.GetX(x1), po.GetX(x2)) + half;
                int top = Math.Min(po.GetY(y1, bounds, min, max), po.GetY(y2, bounds, min, max));
                int bottom = Math.Max(po.GetY(y1, bounds, min, max), po.GetY(y2, bounds, min, max));
                Rectangle r = new Rectangle(left, top, right - left, bottom - top);
                if (!areaColor.IsEmpty)
                    using (Brush b = new SolidBrush(Color.FromArgb(Math.Min(255, opacity * 255 / 10), areaColor)))
                        graphics.FillRectangle(b, r);
                if (!outlineColor.IsEmpty)
                    using (Pen pen = new Pen(outlineColor))
                        graphics.DrawRectangle(pen, r);
            }
        }

        Indicator indicator;
        internal ChartControl chartControl;
        readonly Dictionary<string, IPO> objects = new Dictionary<string, IPO>();
        readonly List<string> order = new List<string>();
        int currentBar;

        public PlotObjects(Indicator indicator, ChartControl chartControl)
        {
            SetDependancy(indicator, chartControl);
        }

        public int CurrentBar { get { return currentBar; } }

        public void SetCurrenBar(int currentBar)
        {
            this.currentBar = currentBar;
        }

        public void SetDependancy(Indicator indicator, ChartControl chartControl)
        {
            this.indicator = indicator;
            this.chartControl = chartControl;
        }

        /// <summary>The absolute bar index of a bars-ago value.</summary>
        public int ToBars(int barsAgo)
        {
            return currentBar - barsAgo;
        }

        public int GetX(int bar)
        {
            return chartControl.GetXByBarIdx(indicator == null ? null : indicator.BarsArray[0], bar);
        }

        public int GetY(double price, Rectangle bounds, double min, double max)
        {
            return (int)(bounds.Y + bounds.Height - (price - min) / ChartControl.MaxMinusMin(max, min) * bounds.Height);
        }

        /// <summary>Widens min and max to low and high when bars firstBar to lastBar are painted.</summary>
        internal void Widen(int firstBar, int lastBar, double low, double high, ref double min, ref double max)
        {
            if (lastBar < chartControl.FirstBarPainted || firstBar > chartControl.LastBarPainted) return;
            min = Math.Min(min, low);
            max = Math.Max(max, high);
        }

        public void Add(IPO ipo)
        {
            if (!objects.ContainsKey(ipo.Tag)) order.Add(ipo.Tag);
            objects[ipo.Tag] = ipo;
        }

        public IPO GetDrawObject(string tag)
        {
            IPO ipo;
            return objects.TryGetValue(tag, out ipo) ? ipo : null;
        }

        public void RemoveDrawObject(string tag)
        {
            if (objects.Remove(tag)) order.Remove(tag);
        }

        /// <summary>Puts a hash line changed by its holder back on the chart.</summary>
        public void Update(HashLine hashLine)
        {
            Add(hashLine);
        }

        public Line DrawLine(string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, Color color)
        {
            return DrawLine(tag, startBarsAgo, startY, endBarsAgo, endY, color, DashStyle.Solid, 1);
        }

        public Line DrawLine(string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, Color color, DashStyle dashStyle, float width)
        {
            Line line = new Line { Tag = tag, x1 = ToBars(startBarsAgo), y1 = startY, x2 = ToBars(endBarsAgo), y2 = endY, color = color, dashStyle = dashStyle, width = (int)width };
            Add(line);
            return line;
        }

        public HashLine DrawHash(string tag, int barsAgo, double price, Color color)
        {
            int bar = ToBars(barsAgo);
            HashLine line = new HashLine { Tag = tag, StartBar = bar, EndBars = bar + 1, Price = price, pen = new Pen(color) };
            Add(line);
            return line;
        }

        public Signal DrawEntry(string tag, string text, int barsAgo, double price, bool isLong, double high, double low)
        {
            Signal signal = new Signal { Tag = tag, text = text, bar = ToBars(barsAgo), price = price, isLong = isLong, high = high, low = low, color = isLong ? Color.Green : Color.Red };
            Add(signal);
            return signal;
        }

        public Dot DrawDot(string tag, int barsAgo, double price, Color color)
        {
            Dot dot = new Dot { Tag = tag, bar = ToBars(barsAgo), price = price, color = color };
            Add(dot);
            return dot;
        }

        public Text DrawText(string tag, string text, int barsAgo, double y, Color textColor, Font font, StringAlignment alignment, Color outlineColor, Color backColor, int opacity)
        {
            Text t = new Text { Tag = tag, text = text, bar = ToBars(barsAgo), price = y, textColor = textColor, font = font, alignment = alignment, outlineColor = outlineColor, backColor = backColor, opacity = opacity };
            Add(t);
            return t;
        }

        /// <summary>Text at pixel x, y of the chart area: aligned there horizontally and vertically, the lines laid out by textAlignment.</summary>
        public Text DrawTextAbsolute(string tag, string text, int x, int y, Color textColor, Font font, StringAlignment alignment, StringAlignment lineAlignment, StringAlignment textAlignment, Color outlineColor, Color backColor, int opacity)
        {
            Text t = new Text { Tag = tag, text = text, absolute = true, x = x, y = y, textColor = textColor, font = font, alignment = alignment, lineAlignment = lineAlignment, textAlignment = textAlignment, outlineColor = outlineColor, backColor = backColor, opacity = opacity };
            Add(t);
            return t;
        }

        public RectangleObject DrawRectangle(string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, Color outlineColor, Color areaColor, int opacity)
        {
            RectangleObject r = new RectangleObject { Tag = tag, x1 = ToBars(startBarsAgo), y1 = startY, x2 = ToBars(endBarsAgo), y2 = endY, outlineColor = outlineColor, areaColor = areaColor, opacity = opacity };
            Add(r);
            return r;
        }

        public void GetMinMaxValues(ChartControl chartControl, ref double min, ref double max)
        {
            this.chartControl = chartControl;
            foreach (string tag in order)
                objects[tag].GetMinMax(this, ref min, ref max);
        }

        /// <summary>Paints the objects in the order they were first drawn.</summary>
        public void Plot(Graphics graphics, Rectangle bounds, double min, double max)
        {
            if (chartControl == null) return;
            foreach (string tag in order.ToArray())
            {
                IPO ipo = objects[tag];
                Region clip = graphics.Clip;
                if (ipo.ClipMode == ClipMode.ChartArea) graphics.SetClip(bounds);
                ipo.Plot(this, graphics, bounds, min, max);
                graphics.Clip = clip;
            }
        }
    }
}
