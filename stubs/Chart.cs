// Stand-in for the charting platform (its NinjaTrader.Gui.Chart layer): the chart control with
// its panel, toolbar "tsrTool" and context menu, and the paint cycle that asks each indicator for
// its price range, paints the bars (with the bar and back colours indicators set), calls each
// indicator's Plot and raises AfterPaint; a mouse press on the panel repaints it.
// Not the platform itself; only the members the project's code calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using NinjaTrader.Data;

namespace NinjaTrader.Gui.Chart
{
    /// <summary>
    /// This stub's PlotStyle offers only Line, Bar and Dot, while the platform's enum has more
    /// styles, such as Block, Cross, Hash, Square and the up and down triangles, so code that names
    /// those will not compile against this stub.
    /// </summary>
    public enum PlotStyle { Line, Bar, Dot }

    public class Plot
    {
        public Pen Pen { get; set; }
        public PlotStyle PlotStyle { get; set; }
        public string Name { get; set; }

        public Plot(Color color, string name) : this(new Pen(color), PlotStyle.Line, name) { }

        public Plot(Pen pen, PlotStyle plotStyle, string name)
        {
            Pen = pen;
            PlotStyle = plotStyle;
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class GridCategoryAttribute : Attribute
    {
        public string Category { get; private set; }
        public GridCategoryAttribute(string category) { Category = category; }
    }

    public class ChartStyle
    {
        readonly ChartControl chart;
        internal ChartStyle(ChartControl chart) { this.chart = chart; }

        /// <summary>The painted body width of a bar for a bar width setting.</summary>
        public int GetBarPaintWidth(int barWidth)
        {
            return Math.Max(1, Math.Min(chart.BarSpace - 2, 1 + 2 * barWidth));
        }
    }

    /// <summary>A chart panel that paints without flicker.</summary>
    public class ChartPanelControl : Panel
    {
        public ChartPanelControl()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        /// <summary>A mouse press on the panel, as a click gives it.</summary>
        public void RaiseMouseDown(MouseEventArgs e)
        {
            OnMouseDown(e);
        }
    }

    /// <summary>
    /// The chart: a toolbar (tsrTool) over a price panel. Bars are laid out from the right edge, the
    /// last bar's centre BarMarginRight left of CanvasRight, one BarSpace apart.
    /// </summary>
    public class ChartControl : UserControl
    {
        const int PriceAxisWidth = 64;
        int barSpace = 8;
        int barMarginRight = -1;
        readonly List<IndicatorBase> indicators = new List<IndicatorBase>();

        public event PaintEventHandler AfterPaint;

        public ChartPanelControl ChartPanel { get; private set; }
        public ToolStrip ToolBar { get; private set; }
        public ChartStyle ChartStyle { get; private set; }
        public Bars Bars { get; set; }
        public bool ShowBarsRequired { get; set; }
        public bool PlotSessionBreaks { get; set; }
        public Color UpColor { get; set; }
        public Color DownColor { get; set; }
        public Color AxisColor { get; set; }
        public int BarsPainted { get; private set; }
        public int LastBarPainted { get; private set; }
        public int FirstBarPainted { get { return LastBarPainted - BarsPainted + 1; } }
        /// <summary>The price range of the last paint.</summary>
        public double Min { get; private set; }
        public double Max { get; private set; }
        public Rectangle PlotBounds { get; private set; }

        public ChartControl()
        {
            BackColor = Color.White;
            UpColor = Color.LimeGreen;
            DownColor = Color.Red;
            AxisColor = Color.Black;
            PlotSessionBreaks = true;
            ChartStyle = new ChartStyle(this);
            ChartPanel = new ChartPanelControl { Name = "ChartPanel", Dock = DockStyle.Fill, BackColor = BackColor };
            ChartPanel.ContextMenuStrip = new ContextMenuStrip();
            ChartPanel.ContextMenuStrip.Items.Add(new ToolStripMenuItem("Properties..."));
            ChartPanel.Paint += (s, e) => PaintChart(e.Graphics, ChartPanel.ClientRectangle);
            ChartPanel.MouseDown += (s, e) => ChartPanel.Invalidate();
            ToolBar = new ToolStrip { Name = "tsrTool", Dock = DockStyle.Top };
            ToolBar.Items.Add(new ToolStripLabel("Chart") { Name = "tsLabel" });
            Controls.Add(ChartPanel);
            Controls.Add(ToolBar);
            Size = new Size(1024, 640);
        }

        public int BarSpace
        {
            get { return barSpace; }
            set { barSpace = Math.Max(2, value); }
        }

        /// <summary>Half the bar body, from the bar space.</summary>
        public int BarWidth { get { return Math.Max(1, (BarSpace - 2) / 4); } }

        public int CanvasRight { get { return Math.Max(PriceAxisWidth + 1, ChartPanel.Width - PriceAxisWidth); } }

        /// <summary>Room right of the last bar's centre; a bar space and a bit unless set.</summary>
        public int BarMarginRight
        {
            get { return barMarginRight >= 0 ? barMarginRight : BarSpace + 16; }
            set { barMarginRight = value; }
        }

        public IList<IndicatorBase> Indicators { get { return indicators; } }

        public static double MaxMinusMin(double max, double min)
        {
            double d = max - min;
            return d > 0 && !double.IsInfinity(d) && !double.IsNaN(d) ? d : 1;
        }

        /// <summary>The x of a bar's centre.</summary>
        public int GetXByBarIdx(Bars bars, int barIdx)
        {
            return CanvasRight - BarMarginRight - (LastBarPainted - barIdx) * BarSpace;
        }

        /// <summary>The bar whose slot holds x.</summary>
        public int GetBarIdxByX(int x)
        {
            return LastBarPainted - (int)Math.Round((CanvasRight - BarMarginRight - x) / (double)BarSpace);
        }

        public int GetYByValue(double value)
        {
            Rectangle b = PlotBounds;
            return (int)(b.Bottom - (value - Min) / MaxMinusMin(Max, Min) * b.Height);
        }

        void Layout(Rectangle area)
        {
            int count = Bars == null ? 0 : Bars.Count;
            LastBarPainted = count - 1;
            int slots = Math.Max(1, (CanvasRight - BarMarginRight) / BarSpace + 1);
            BarsPainted = Math.Max(0, Math.Min(count, slots));
        }

        /// <summary>One paint: layout, price range, bars, each indicator's Plot, then AfterPaint.</summary>
        public void PaintChart(Graphics g, Rectangle area)
        {
            Layout(area);
            using (Brush back = new SolidBrush(BackColor))
                g.FillRectangle(back, area);
            Rectangle bounds = new Rectangle(0, 8, CanvasRight, Math.Max(1, area.Height - 28));
            PlotBounds = bounds;
            List<IndicatorBase> ordered = new List<IndicatorBase>(indicators);
            ordered.Sort((a, b) => a.ZOrder.CompareTo(b.ZOrder));

            double min = double.MaxValue, max = double.MinValue;
            for (int i = FirstBarPainted; i <= LastBarPainted && Bars != null; i++)
            {
                if (i < 0) continue;
                IBar bar = Bars.Get(i);
                min = Math.Min(min, bar.Low);
                max = Math.Max(max, bar.High);
            }
            if (min <= max)
            {
                double pad = (max - min) * 0.04;
                min -= pad;
                max += pad;
            }
            foreach (IndicatorBase ind in ordered)
                ind.GetMinMaxValues(this, ref min, ref max);
            if (min > max) { min = 0; max = 1; }
            if (min == max) { min -= 1; max += 1; }
            Min = min;
            Max = max;

            DrawAxis(g, bounds, min, max);
            DrawBars(g, bounds, ordered);
            foreach (IndicatorBase ind in ordered)
            {
                Region clip = g.Clip;
                ind.Plot(g, bounds, min, max);
                g.Clip = clip;
            }
            if (AfterPaint != null)
                AfterPaint(this, new PaintEventArgs(g, area));
        }

        void DrawAxis(Graphics g, Rectangle bounds, double min, double max)
        {
            using (Pen grid = new Pen(Color.FromArgb(40, AxisColor)))
            using (Brush text = new SolidBrush(AxisColor))
            using (Font font = new Font(FontFamily.GenericSansSerif, 8))
            {
                double step = Math.Pow(10, Math.Floor(Math.Log10(MaxMinusMin(max, min) / 5)));
                if (MaxMinusMin(max, min) / step > 10) step *= 2;
                for (double p = Math.Ceiling(min / step) * step; p <= max; p += step)
                {
                    int y = GetYByValue(p);
                    g.DrawLine(grid, bounds.Left, y, bounds.Right, y);
                    g.DrawString(p.ToString("0.####", CultureInfo.InvariantCulture), font, text, bounds.Right + 4, y - 6);
                }
                g.DrawLine(Pens.Gray, bounds.Right, bounds.Top, bounds.Right, bounds.Bottom);
            }
        }

        void DrawBars(Graphics g, Rectangle bounds, List<IndicatorBase> ordered)
        {
            if (Bars == null) return;
            int half = Math.Max(1, ChartStyle.GetBarPaintWidth(BarWidth) / 2);
            for (int i = Math.Max(0, FirstBarPainted); i <= LastBarPainted; i++)
            {
                IBar bar = Bars.Get(i);
                Color body = bar.Close >= bar.Open ? UpColor : DownColor;
                Color outline = AxisColor, backColor = Color.Empty;
                foreach (IndicatorBase ind in ordered)
                {
                    Color c;
                    if (ind.BarColors.TryGetValue(i, out c)) body = c;
                    if (ind.CandleOutlineColors.TryGetValue(i, out c)) outline = c;
                    if (ind.BackColors.TryGetValue(i, out c)) backColor = c;
                }
                int x = GetXByBarIdx(Bars, i);
                if (backColor.A > 0)
                    using (Brush b = new SolidBrush(backColor))
                        g.FillRectangle(b, x - BarSpace / 2, bounds.Top, BarSpace, bounds.Height);
                int yHigh = GetYByValue(bar.High), yLow = GetYByValue(bar.Low);
                int yOpen = GetYByValue(bar.Open), yClose = GetYByValue(bar.Close);
                if (outline.A > 0)
                    using (Pen pen = new Pen(outline))
                        g.DrawLine(pen, x, yHigh, x, yLow);
                Rectangle r = new Rectangle(x - half, Math.Min(yOpen, yClose), 2 * half, Math.Max(1, Math.Abs(yOpen - yClose)));
                if (body.A > 0)
                    using (Brush b = new SolidBrush(body))
                        g.FillRectangle(b, r);
                if (outline.A > 0)
                    using (Pen pen = new Pen(outline))
                        g.DrawRectangle(pen, r);
            }
        }

        /// <summary>Paints the whole control (toolbar and chart) into a bitmap.</summary>
        public Bitmap Snapshot()
        {
            PerformLayout();
            Bitmap bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.FillRectangle(SystemBrushes.Control, ToolBar.Bounds);
                float x = ToolBar.Left + 4;
                foreach (ToolStripItem item in ToolBar.Items)
                {
                    string text = item is ToolStripSeparator ? "|" : string.IsNullOrEmpty(item.Text) ? item.ToolTipText : item.Text;
                    if (!item.Available || string.IsNullOrEmpty(text)) continue;
                    g.DrawString(text, ToolBar.Font, item.Enabled ? Brushes.Black : Brushes.Gray, x, ToolBar.Top + 5);
                    x += g.MeasureString(text, ToolBar.Font).Width + 10;
                }
                Rectangle area = new Rectangle(0, 0, ChartPanel.Width, ChartPanel.Height);
                g.TranslateTransform(ChartPanel.Left, ChartPanel.Top);
                PaintChart(g, area);
            }
            return bmp;
        }
    }
}
