/*
 * Draws an indicator's per-bar series on a chart as lines, step lines, histograms, bands, OHLC or
 * candle bars, bottom strips or shaped markers, chosen by plotHelperType. Callers fill Markers and
 * its parallel color and direction series through the Set and Reset overloads. GetMinMaxValues
 * widens the chart's value range to fit the visible values plus pixel padding. Plot then maps each
 * visible value to pixels and draws it. Plot stores the bounds it drew into, and the next
 * GetMinMaxValues call uses them to turn that padding from pixels into values.
 */
#region Using declarations
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

#endregion

// This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.Indicator {
    internal class PlotHelper : IPlotHelper {
        /// <summary>
        /// Signature of the callback used for PlotHelperType.Custom. It receives the series index,
        /// the marker position already shifted by the direction offset, whether the direction is 1,
        /// the bar color, the frame flag and the marker size.
        /// </summary>
        internal delegate void CustomDrawHandler(int idx, Graphics graphics, int x, int y, bool down, Color color, bool frame, int signalSize);
        internal CustomDrawHandler CustomDraw;
        /// <summary>
        /// Progress marker that advances as the range and drawing code run. When an exception is
        /// caught, its last value goes into the logged message to show how far the code got.
        /// </summary>
        private double dbg;
        private Indicator ind;
        /// <summary>
        /// Captured by GetMinMaxValues; Plot falls back to the indicator's chart control while this
        /// is still null.
        /// </summary>
        private ChartControl chartControl = null;
        /// <summary>
        /// min, max and bounds hold the range and rectangle from the last Plot call.
        /// GetMinMaxValues reads bounds.Height to convert pixel padding into values, so no padding
        /// is added before the first Plot.
        /// </summary>
        internal double max = 0;
        internal double min = 0;
        internal Rectangle bounds;
        /// <summary>
        /// For painted bar k, the series index read is k - Displacement, so a Displacement of 2
        /// draws the value of bar 8 at bar 10.
        /// </summary>
        internal int Displacement = 0;
        /// <summary>
        /// Value where Bar-type histogram lines start; it is mapped to pixels with the same scale
        /// as the markers.
        /// </summary>
        internal double HistogramBase = 0;
        internal DataSeries Markers = null;
        /// <summary>
        /// Extra price series. BarHigh, BarLow and BarClose feed OHLCBar and CandleBar, with
        /// Markers supplying the open. BarLow feeds HighLowBar, and BarHigh forms the upper edge of
        /// Region.
        /// </summary>
        internal DataSeries BarHigh = null;
        internal DataSeries BarLow = null;
        internal DataSeries BarClose = null;
        /// <summary>
        /// Per-bar colors stored as ARGB integers; bars without a valid entry are drawn in the
        /// pen's color.
        /// </summary>
        internal DataSeries MarkersColor = null;
        /// <summary>
        /// Each unit moves a marker OffsetFromPrice pixels up, and a value of 1 also marks it as
        /// down. For LineVariableWidth the entry is read as the line width instead.
        /// </summary>
        internal DataSeries MarkersDirection; // needed to determine direction when down vs. up marker exists for a bar
        /// <summary>
        /// Null until EnableSizeChange creates it; once created, a valid entry replaces signalSize
        /// for that bar's marker.
        /// </summary>
        internal DataSeries PlotSize; // optional ability to set marker size

        /// <summary>
        /// When true, a value is read as a pixel count up from the bottom of bounds: a value of 30
        /// in a box ending at 400 lands at y 370.
        /// </summary>
        internal bool DrawYPixels = false; // allows for setting the values of the marker as the Y pixel location
        internal Plot plot;
        internal PlotHelperType plotHelperType;
        /// <summary>
        /// Reads and replaces markerPen. Its color is the default used by the price-only Set
        /// overloads, and it outlines filled markers.
        /// </summary>
        public Pen Pen {
            get {
                return markerPen;
            }
            set {
                markerPen = value;
            }
        }

        /// <summary>
        /// Setup shared by every constructor. It binds the indicator, stores the type, and creates
        /// the color and direction series with unlimited lookback so older bars keep their entries.
        /// </summary>
        private void _PlotHelper(Indicator ind, PlotHelperType plotType) {
            this.ind = ind;
            this.plotHelperType = plotType;
            MarkersColor = new DataSeries(ind, MaximumBarsLookBack.Infinite);
            MarkersDirection = new DataSeries(ind, MaximumBarsLookBack.Infinite);
        }

        /// <summary>
        /// Marker size in pixels. It is the side of a Box, the radius of a Dot, the arm length of a
        /// Cross, the base of triangle and diamond sizes, and the height of a BottomRuller strip.
        /// </summary>
        internal int signalSize = 5;

        /// <summary>
        /// Pixels moved per unit of direction offset. It is also part of the padding in
        /// GetMinMaxValues and the sideways shift of SideTriangle markers.
        /// </summary>
        internal int OffsetFromPrice = 5;

        private Pen markerPen = new Pen(Color.Black, 1);
        /// <summary>
        /// Pen for frame-only markers, candle outlines, wicks, doji lines and crosses. Drawing a
        /// Cross sets its width to 2, and that width stays for later uses of this pen.
        /// </summary>
        internal Pen markerPenFrame = new Pen(Color.Black, 1);
        /// <summary>
        /// Fill brush reused for every filled shape; its color is set just before each fill.
        /// </summary>
        private SolidBrush markerBrush = new SolidBrush(Color.Black);

        /// <summary>
        /// Outline draws markerPen around filled markers; UseOffset turns on the vertical shift
        /// taken from MarkersDirection.
        /// </summary>
        internal bool Outline = true;
        internal bool UseOffset = true;

        /// <summary>
        /// Wraps an existing series and plot. The signal size is the pen width truncated to int, so
        /// 3.5 gives 3. The plot's own pen object becomes markerPen, so color changes made through
        /// Pen reach the plot too. Dot and Bar plot styles switch the type and turn outlines off;
        /// any other style stays Line.
        /// </summary>
        internal PlotHelper(Indicator ind, DataSeries series, Plot plot) {
            this._PlotHelper(ind, PlotHelperType.Line);
            this.Markers = series;
            if (plot != null) {
                this.signalSize = (int)plot.Pen.Width;
                this.plot = plot;
                this.Pen = plot.Pen;
                if (plot.PlotStyle == PlotStyle.Dot) {
                    this.plotHelperType = PlotHelperType.Dot;
                    Outline = false;
                }
                if (plot.PlotStyle == PlotStyle.Bar) {
                    this.plotHelperType = PlotHelperType.Bar;
                    Outline = false;
                }
            }
        }
        /// <summary>
        /// Same as above, except the caller picks the type and markerPen is a clone of the plot's
        /// pen, so later changes to one do not affect the other.
        /// </summary>
        internal PlotHelper(Indicator ind, DataSeries series, Plot plot, PlotHelperType plotHelperType) {
            this._PlotHelper(ind, plotHelperType);
            this.Markers = series;
            if (plot != null) {
                this.signalSize = (int)plot.Pen.Width;
                this.plot = plot;
                this.markerPen = (Pen)plot.Pen.Clone();
            }
        }
        /// <summary>
        /// Uses the given pen object as markerPen and its width as the marker size. It turns
        /// framing off and creates a new Markers series owned by this helper.
        /// </summary>
        internal PlotHelper(Indicator ind, Pen pen, PlotHelperType plotType) {
            this._PlotHelper(ind, plotType);
            this.signalSize = (int)pen.Width;
            drawFrame = false;
            markerPen = pen;
            Markers = new DataSeries(ind, MaximumBarsLookBack.Infinite);
        }

        /// <summary>
        /// For line, step, histogram and high-low types, the default markerPen's width is set to
        /// signalSize so lines draw that thick. For marker shapes, signalSize only sizes the shape
        /// and the pen stays at width 1.
        /// </summary>
        internal PlotHelper(Indicator ind, PlotHelperType plotType, int signalSize, bool frame) {
            this._PlotHelper(ind, plotType);
            this.signalSize = signalSize;
            drawFrame = frame;
            if (plotType == PlotHelperType.Line || plotType == PlotHelperType.LineVariableWidth || plotType == PlotHelperType.LineConnect || plotType == PlotHelperType.Square || plotType == PlotHelperType.SquareNoConnect || plotType == PlotHelperType.Bar || plotType == PlotHelperType.HighLowBar) {
                markerPen.Width = signalSize;
            }
            Markers = new DataSeries(ind, MaximumBarsLookBack.Infinite);
        }

        /// <summary>
        /// When true, Box, Dot, Triangle, SideTriangle and Diamond markers are drawn as outlines
        /// with markerPenFrame instead of being filled.
        /// </summary>
        internal bool drawFrame = false;

        /// <summary>
        /// Colors a past bar and sets its direction to 0, so its marker is not shifted; the value
        /// is left unchanged.
        /// </summary>
        internal void Set(int barsBack, Color color) {
            MarkersColor.Set(barsBack, color.ToArgb());
            MarkersDirection.Set(barsBack, 0);
        }

        /// <summary>
        /// Reads the value barsAgo bars back from Markers.
        /// </summary>
        internal double this[int barsAgo] {
            get {
                return Markers[barsAgo];
            }
        }

        /// <summary>
        /// Sets only the current bar's color. Resetting the direction makes it invalid, which also
        /// means no offset.
        /// </summary>
        internal void Set(Color color) {

            MarkersColor.Set(0, color.ToArgb());
            MarkersDirection.Reset();
        }

        /// <summary>
        /// Sets the current bar's value in markerPen's current color and clears any direction
        /// offset.
        /// </summary>
        internal void Set(double price) {
            Markers.Set(price);
            MarkersColor.Set(0, Pen.Color.ToArgb());
            MarkersDirection.Reset();
        }

        /// <summary>
        /// Past-bar form of the overload above; it also clears that bar's direction.
        /// </summary>
        internal void Set(int barsBack, double price) {
            Markers.Set(barsBack, price);
            MarkersColor.Set(barsBack, Pen.Color.ToArgb());
            MarkersDirection.Reset(barsBack);
        }

        /// <summary>
        /// Sets value, color and direction together for the bar barsBack bars ago. Direction 1
        /// draws a down marker raised by OffsetFromPrice pixels. For LineVariableWidth, the
        /// direction is the line width from that bar on.
        /// </summary>
        internal void Set(int barsBack, double price, Color color, int direction) {
            MarkersColor.Set(barsBack, color.ToArgb());
            Markers.Set(barsBack, price);
            MarkersDirection.Set(barsBack, direction);
        }

        /// <summary>
        /// Current-bar form of the overload above.
        /// </summary>
        internal void Set(double price, Color color, int direction) {
            MarkersColor.Set(color.ToArgb());
            Markers.Set(price);
            MarkersDirection.Set(direction);
        }

        internal void Reset() {
            Reset(0);
        }

        /// <summary>
        /// Clears all three series at one bar, so no stale color or offset survives for a later
        /// value there.
        /// </summary>
        internal void Reset(int barsBack) {
            MarkersColor.Reset(barsBack);
            Markers.Reset(barsBack);
            MarkersDirection.Reset(barsBack);
        }

        /// <summary>
        /// Range of the helper's own Markers series; subclasses may override it.
        /// </summary>
        public virtual void GetMinMaxValues(ChartControl chartControl, ref double min, ref double max) {
            GetMinMaxValues(chartControl, ref min, ref max, Markers);
        }

        /// <summary>
        /// Widens min and max to cover every valid value on the painted bars. It adds padding so
        /// markers sitting OffsetFromPrice plus a full marker width from their value stay visible.
        /// NaN inputs are first replaced with extreme sentinels, because Math.Max and Math.Min
        /// return NaN when either argument is NaN. Errors are logged with the dbg step and not
        /// rethrown.
        /// </summary>
        public void GetMinMaxValues(ChartControl chartControl, ref double min, ref double max, DataSeries Markers) {
            if (double.IsNaN(min))
                min = Double.MaxValue;
            if (double.IsNaN(max))
                max = Double.MinValue;
            dbg = 20;
            try {
                dbg = 21;
                this.chartControl = chartControl;
                if (ind.Bars != null && Markers.Indicator != null) {
                    dbg = 22;
                    int signalPatchZoneInPx = signalSize * 2 + 1;
                    // First series index on screen. With LastBarPainted 199, BarsPainted 100 and
                    // Displacement 0, the loop covers indexes 100 to 199.
                    int barIndex = chartControl.LastBarPainted - chartControl.BarsPainted + 1 - Displacement;
                    double markerMax = Double.MinValue;
                    double markerMin = Double.MaxValue;
                    dbg = 23;

                    for (int n = 0; n < chartControl.BarsPainted; n++) {
                        dbg = 23.1;
                        int idx = barIndex + n;
                        dbg = 23.2;
                        if (idx >= 0 && idx < ind.Bars.Count) {
                            dbg = 23.3;
                            double markerValue = Markers.Get(idx);
                            dbg = 23.4;
                            if (IsValidPlot(Markers, idx) && !double.IsNaN(markerValue)) {
                                dbg = 23.5;
                                markerMax = Math.Max(markerMax, markerValue);
                                markerMin = Math.Min(markerMin, markerValue);
                                // Candle and OHLC bars also take in the high and low so their
                                // wicks are not clipped.
                                if(plotHelperType == PlotHelperType.CandleBar || plotHelperType == PlotHelperType.OHLCBar){
                                    markerMax = Math.Max(markerMax, BarHigh.Get(idx));
                                    markerMin = Math.Min(markerMin, BarLow.Get(idx));
                                }
                            }
                        }
                        dbg = 23.6;
                    }

                    dbg = 24;
                    // Pads both ends by the same fraction of the combined range. With
                    // OffsetFromPrice 5 and signalSize 5 the padding is 16 px, which is 0.04 of a
                    // 400 px pane, so a range of 100 grows by 4 at each end.
                    if (bounds.Height > 0) {
                        int displacement = OffsetFromPrice + signalPatchZoneInPx;
                        double pcOffset = (double)displacement / bounds.Height;
                        double v = Math.Max(max, markerMax) - Math.Min(min, markerMin);
                        max = Math.Max(max, markerMax + v * pcOffset);
                        min = Math.Min(min, markerMin - v * pcOffset);
                    } else {
                        max = Math.Max(max, markerMax);
                        min = Math.Min(min, markerMin);
                    }
                    dbg = 25;
                }
            } catch (Exception exception) {
                Final.Logger.LogException("plothalper", String.Format("GetMinMax dbg={0}", dbg), exception);
            }
        }

        /// <summary>
        /// Draws with anti-aliasing and restores the caller's smoothing mode afterwards. It then
        /// records min, max and bounds for the next range calculation. Errors are logged and not
        /// rethrown.
        /// </summary>
        public virtual void Plot(Graphics graphics, Rectangle bounds, double min, double max) {
            try {

                if (ind.Bars != null && Markers.Indicator != null) {
                    if (chartControl == null) {
                        chartControl = ind.ChartControl;
                    }
                    if (ind != null && chartControl != null) {

                        SmoothingMode save = graphics.SmoothingMode;
                        graphics.SmoothingMode = SmoothingMode.HighQuality;
                        this.plotMarkers(graphics, bounds, min, max, Markers, MarkersColor);

                        graphics.SmoothingMode = save;

                        this.min = min;
                        this.max = max;
                        this.bounds = bounds;
                    }
                }
            } catch (Exception exception) {
                Final.Logger.LogException("plothalper", String.Format("plot dbg={0}", dbg), exception);
            }
        }

        /// <summary>
        /// Walks the painted bars from right to left and draws each valid value according to its
        /// type. Line-like types collect consecutive points into a GraphicsPath and stroke it when
        /// the color (or, for LineVariableWidth, the width) changes or a gap appears. Region builds
        /// a lower and an upper path and fills the band between them. A copy of the pen takes the
        /// per-bar color and width changes, leaving the stored pens untouched, and is disposed at
        /// the end.
        /// </summary>
        public void plotMarkers(Graphics graphics, Rectangle bounds, double min, double max, DataSeries series, DataSeries colorSeries) {
            dbg = 2.01;
            dbg = 2.1;
            dbg = 2.2;
            int offsetSize = this.OffsetFromPrice;
            GraphicsPath gp = null;
            GraphicsPath gp2 = null; // used to make region have no border
            // x1 and y1 hold the previous drawn point, which lies to the right because the loop
            // runs backwards. A value of -1 means there is no previous point, so the next one
            // starts a new segment.
            int x1 = -1;
            int y1 = -1;
            int prevUpperY = -1;
            Pen pen = null;
            dbg = 2.3;
            if (this.plot != null) {
                pen = (Pen)this.plot.Pen.Clone();
                dbg = 2.4;
            } else if (markerPen != null) {
                pen = (Pen)markerPen.Clone();
            }
            // Value-to-pixel mapping, also used for each bar. With bounds at Y 0 and 400 px tall,
            // min 100, max 200 and a span of 100, a value of 150 lands at y 200, and larger values
            // sit higher.
            int histogramBaseY = (int)(bounds.Y + bounds.Height - (this.HistogramBase - min) / ChartControl.MaxMinusMin(max, min) * bounds.Height);

            Color lastColor = Color.Black;
            dbg = 3;
            // Current line width. For LineVariableWidth it keeps the last width read, so bars
            // without a width entry keep the previous width.
            double width = pen.Width;
            // Caps the walk at the chart's pixel width plus one bar, even when more bars are
            // marked as painted.
            for (int k = this.ind.LastBarIndexPainted; k >= Math.Max(this.ind.FirstBarIndexPainted, this.ind.LastBarIndexPainted - (chartControl.Width)); k--) {
                int barIdx = k - Displacement;
                if (barIdx < 0 || barIdx >= series.Count) continue;
                // Bars before BarsRequired are drawn only when the chart is set to show them.
                if (!(chartControl.ShowBarsRequired || barIdx >= this.ind.BarsRequired)) continue;
                dbg = 3.1;
                double value = series.Get(barIdx);
                int offset = 0;
                dbg = 3.2;
                // Direction is 0 whenever UseOffset is off or the bar has no entry.
                if (UseOffset && IsValidPlot(MarkersDirection, barIdx)) {
                    offset = (int)MarkersDirection.Get(barIdx);
                }

                dbg = 3.3;
                // X coordinate for the specified bar index
                int x = ind.ChartControl.GetXByBarIdx(this.ind.BarsArray[0], k);
                // x comes from painted index k while the value comes from k - Displacement, which
                // is how displacement shifts the drawing sideways. y uses the same mapping as
                // histogramBaseY.
                int y = (int)(bounds.Y + bounds.Height - (value - min) / ChartControl.MaxMinusMin(max, min) * bounds.Height);
                if (IsValidPlot(series, barIdx) && !Double.IsNaN(value)) {
                    dbg = 4;
                    if (DrawYPixels)
                        y = bounds.Y + bounds.Height - (int)value;
                    dbg = 5;
                    Color lineColor = Color.Empty;
                    if (IsValidPlot(colorSeries, barIdx)) {
                        lineColor = Color.FromArgb((int)colorSeries.Get(barIdx));
                    } else {
                        lineColor = pen.Color;
                    }
                    // Variable-width lines read the width from the direction series; bars without
                    // an entry keep the width carried from earlier bars.
                    if (plotHelperType == PlotHelperType.LineVariableWidth) {
                        if (IsValidPlot(MarkersDirection, barIdx)) {
                            width = MarkersDirection.Get(barIdx);
                        }
                    }
                    dbg = 6;
                    // Every type except the three line types is handled here; the line types go to
                    // the else branch below.
                    if (plotHelperType != PlotHelperType.Line && plotHelperType != PlotHelperType.LineVariableWidth && plotHelperType != PlotHelperType.LineConnect) {
                        // Step line: a horizontal run from the previous point to the midpoint
                        // between the bars, a vertical run to the new level, then a horizontal run
                        // to the current bar. When the color changes, the collected path is
                        // stroked in the previous color and a new path begins, so each step takes
                        // the color of its left bar.
                        if (plotHelperType == PlotHelperType.Square) {
                            if (x1 >= 0) {
                                int xMid = (x1 + x) / 2;
                                if (gp == null || lastColor != lineColor) {
                                    pen.Color = lastColor;
                                    if (gp != null) {
                                        graphics.DrawPath(pen, gp);
                                    }
                                    gp = new GraphicsPath();
                                }
                                if (y1 != y) {
                                    gp.AddLine(x1, y1, xMid, y1);
                                    gp.AddLine(xMid, y1, xMid, y);
                                    gp.AddLine(xMid, y, x, y);
                                } else {
                                    gp.AddLine(x1, y, x, y);
                                }
                                lastColor = lineColor;
                            }
                            x1 = x;
                            y1 = y;
                        } else if (plotHelperType == PlotHelperType.SquareNoConnect) {
                            pen.Color = lineColor;
                            graphics.DrawLine(pen, x - chartControl.BarSpace / 2 - 1, y, x + chartControl.BarSpace / 2, y);
                        } else if (plotHelperType == PlotHelperType.Bar) {
                            dbg = 7;
                            pen.Color = lineColor;
                            graphics.DrawLine(pen, x, histogramBaseY, x, y);
                        } else if (plotHelperType == PlotHelperType.HighLowBar) {
                            double low = BarLow.Get(barIdx);
                            int lowY = (int)(bounds.Y + bounds.Height - (low - min) / ChartControl.MaxMinusMin(max, min) * bounds.Height);
                            pen.Color = lineColor;
                            graphics.DrawLine(pen, x, lowY, x, y - 1);
                        } else if (plotHelperType == PlotHelperType.Region) {
                            int upperY = (int)(bounds.Y + bounds.Height - (BarHigh.Get(barIdx) - min) / ChartControl.MaxMinusMin(max, min) * bounds.Height);
                            if (x1 >= 0) {
                                if (gp == null || lastColor != lineColor || (plotHelperType == PlotHelperType.LineVariableWidth && pen.Width != width)) {
                                    pen.Color = lastColor;
                                    if (gp != null) {
                                        markerBrush.Color = lastColor;
                                        gp2.Reverse();
                                        gp.AddPath(gp2, true);
                                        graphics.FillPath(markerBrush, gp);
                                    }
                                    gp = new GraphicsPath();
                                    gp2 = new GraphicsPath();
                                    pen.Width = (float)width;
                                    pen.Color = lineColor;
                                }
                                gp.AddLine(x1, y1, x, y);
                                gp2.AddLine(x1, prevUpperY, x, upperY);
                                lastColor = lineColor;
                            }
                            x1 = x;
                            y1 = y;
                            prevUpperY = upperY;
                        } else if (plotHelperType == PlotHelperType.OHLCBar || plotHelperType == PlotHelperType.CandleBar) {
                            dbg = 7;
                            pen.Color = lineColor;

                            int highY = (int)(bounds.Y + bounds.Height - (BarHigh.Get(barIdx) - min) / ChartControl.MaxMinusMin(max, min) * bounds.Height);
                            int lowY = (int)(bounds.Y + bounds.Height - (BarLow.Get(barIdx) - min) / ChartControl.MaxMinusMin(max, min) * bounds.Height);
                            int closeY = (int)(bounds.Y + bounds.Height - (BarClose.Get(barIdx) - min) / ChartControl.MaxMinusMin(max, min) * bounds.Height);
                            int openY = y;

                            width = pen.Width;
                            int phWidth = (int)(pen.Width / 2.0f);
                            int barWidth2 = chartControl.BarWidth;
                            // OHLC: a vertical high-low line stretched by half the pen width, an
                            // open tick on the left and a close tick on the right.
                            if (plotHelperType == PlotHelperType.OHLCBar) {
                                graphics.DrawLine(pen, x, Math.Min(highY, lowY) - phWidth, x, Math.Max(highY, lowY) + phWidth);
                                graphics.DrawLine(pen, x - phWidth - Math.Max(1, barWidth2), openY, x - phWidth, openY);
                                graphics.DrawLine(pen, x + phWidth, closeY, x + phWidth + Math.Max(1, barWidth2), closeY);
                            } else {
                                // When open and close map to the same pixel, a flat line replaces
                                // a body of zero height.
                                if (openY == closeY) {
                                    graphics.DrawLine(markerPenFrame, x - phWidth - Math.Max(1, barWidth2), closeY, x + phWidth + Math.Max(1, barWidth2), closeY);
                                } else {
                                    markerBrush.Color = lineColor;
                                    // The body runs from one pixel below the higher of open and
                                    // close down to the lower; it is filled in the bar color and
                                    // framed with markerPenFrame.
                                    graphics.FillRectangle(markerBrush, x - phWidth - Math.Max(1, barWidth2), Math.Min(closeY, openY) + 1, 2 * (phWidth + Math.Max(1, barWidth2)), (Math.Max(openY, closeY) - Math.Min(closeY, openY)) - 1);
                                    graphics.DrawRectangle(markerPenFrame, x - phWidth - Math.Max(1, barWidth2), Math.Min(closeY, openY) + 1, 2 * (phWidth + Math.Max(1, barWidth2)), (Math.Max(openY, closeY) - Math.Min(closeY, openY)) - 1);
                                }
                                // A smaller y is higher on screen, so a wick is drawn only where
                                // the high lies above the body or the low lies below it.
                                if (highY < Math.Min(openY, closeY)) {
                                    graphics.DrawLine(markerPenFrame, x, highY, x, Math.Min(openY, closeY));
                                }
                                if (lowY > Math.Max(openY, closeY)) {
                                    graphics.DrawLine(markerPenFrame, x, lowY, x, Math.Max(openY, closeY));
                                }
                            }

                        } else if (plotHelperType == PlotHelperType.BottomRuller) {
                            // Colored strip signalSize pixels tall along the bottom of the pane
                            // and one bar space wide, independent of the value's y.
                            markerBrush.Color = lineColor;
                            graphics.FillRectangle(markerBrush, x - chartControl.BarSpace / 2, bounds.Bottom - signalSize, chartControl.BarSpace + 1, signalSize);
                        } else if (plotHelperType == PlotHelperType.Custom) {
                            // The callback draws everything, and nothing is drawn if none is set.
                            // y is shifted by OffsetFromPrice per direction unit.
                            if (CustomDraw != null) {
                                CustomDraw(barIdx, graphics, x, y - offsetSize * offset, offset == 1, lineColor, drawFrame, signalSize);
                            }
                        } else {
                            dbg = 8;
                            // Shape markers skip bars whose color is Color.Empty, and a PlotSize
                            // entry overrides the size for that bar.
                            if (lineColor == Color.Empty)
                                continue;
                            int psSize = signalSize;
                            if (PlotSize != null)
                                if (IsValidPlot(PlotSize, barIdx))
                                    psSize = (int)PlotSize.Get(barIdx);
                            DrawSignal(graphics, x, y - offsetSize * offset, offset == 1, lineColor, drawFrame, psSize);
                        }
                    } else {
                        // Line, LineVariableWidth and LineConnect join each valid point to the
                        // previous one. When the color or width changes, the path is stroked in
                        // the old color and width, and then the pen switches to the new ones.
                        if (x1 >= 0) {
                            if (gp == null || lastColor != lineColor || (plotHelperType == PlotHelperType.LineVariableWidth && pen.Width != width)) {
                                pen.Color = lastColor;
                                if (gp != null) {
                                    graphics.DrawPath(pen, gp);
                                }
                                gp = new GraphicsPath();
                                gp2 = new GraphicsPath();
                                pen.Width = (float)width;
                                pen.Color = lineColor;
                            }
                            gp.AddLine(x1, y1, x, y);
                            lastColor = lineColor;
                        }
                        x1 = x;
                        y1 = y;
                    }
                } else if (plotHelperType == PlotHelperType.Line || plotHelperType == PlotHelperType.LineVariableWidth || plotHelperType == PlotHelperType.Square || plotHelperType == PlotHelperType.SquareNoConnect) {
                    if (gp != null) {
                        if (x1 >= 0) {
                            pen.Color = lastColor;
                            pen.Width = (float)width;
                            graphics.DrawPath(pen, gp);
                            gp = new GraphicsPath();
                        }
                    }
                    x1 = -1;
                    y1 = -1;
                }
            }
            dbg = 10;
            // Strokes or fills the last collected path, which the loop only flushes when something
            // changes.
            if (plotHelperType == PlotHelperType.Line || plotHelperType == PlotHelperType.LineVariableWidth || plotHelperType == PlotHelperType.LineConnect || plotHelperType == PlotHelperType.Square || plotHelperType == PlotHelperType.SquareNoConnect) {
                if (gp != null) {
                    pen.Color = lastColor;
                    graphics.DrawPath(pen, gp);
                }
            } else if (plotHelperType == PlotHelperType.Region) {
                if (gp != null) {
                    markerBrush.Color = lastColor;
                    gp2.Reverse();
                    gp.AddPath(gp2, true);
                    graphics.FillPath(markerBrush, gp);
                }
            }
            pen.Dispose();
            dbg = 11;
        }
        /// <summary>
        /// Draws one marker shape at (x, y) for the Box, Dot, Hash, Cross, Triangle, SideTriangle
        /// and Diamond types; other types draw nothing. frame selects an outline with
        /// markerPenFrame instead of a fill. Filled shapes get a markerPen outline only when
        /// Outline is set and the color is neither Empty nor fully transparent.
        /// </summary>
        private void DrawSignal(Graphics graphics, int x, int y, bool down, Color color, bool frame, int signalSize) {
            // Half size for Box: signalSize 5 gives s 2, so the 5 px square spans from x-2 to x+3.
            int s = signalSize / 2;
            if (plotHelperType == PlotHelperType.Box) {
                if (!frame) {
                    markerBrush.Color = color;
                    graphics.FillRectangle(markerBrush, x - s, y - s, signalSize, signalSize);
                    if (Outline && color != Color.Empty && color.A != 0)
                        graphics.DrawRectangle(markerPen, x - s, y - s, signalSize, signalSize);
                } else {
                    markerPenFrame.Color = color;
                    graphics.DrawRectangle(markerPenFrame, x - s, y - s, signalSize, signalSize);
                }
            } else if (plotHelperType == PlotHelperType.Dot) {
                if (!frame) {
                    markerBrush.Color = color;
                    // The Dot radius is signalSize, so its diameter is twice that.
                    graphics.FillEllipse(markerBrush, x - signalSize, y - signalSize, signalSize * 2, signalSize * 2);
                    if (Outline && color != Color.Empty && color.A != 0)
                        graphics.DrawEllipse(markerPen, x - signalSize, y - signalSize, signalSize * 2, signalSize * 2);
                } else {
                    markerPenFrame.Color = color;
                    graphics.DrawEllipse(markerPenFrame, x - signalSize, y - signalSize, signalSize * 2, signalSize * 2);
                }
            } else if (plotHelperType == PlotHelperType.Hash) {
                Pen cp = null;
                dbg = 2.3;
                if (this.plot != null) {
                    cp = (Pen)this.plot.Pen.Clone();
                } else if (markerPen != null) {
                    cp = (Pen)markerPen.Clone();
                }
                int w = (int)Math.Ceiling(chartControl.BarSpace / 2.0);
                cp.Color = color;
                graphics.DrawLine(cp, x - w, y, x + w, y);
                cp.Dispose();
            } else if (plotHelperType == PlotHelperType.Cross) {
                markerPenFrame.Color = color;
                markerPenFrame.Width = 2f;
                graphics.DrawLine(markerPenFrame, x - signalSize, y, x + signalSize, y);
                graphics.DrawLine(markerPenFrame, x, y - signalSize, x, y + signalSize);
            } else if (plotHelperType == PlotHelperType.Triangle) {
                Point[] p = new Point[3];
                int ss = signalSize * 2 + 1;
                if (down) {
                    p[0].X = x;
                    p[0].Y = y;
                    p[1].X = x - ss / 2;
                    p[1].Y = y - ss / 2;
                    p[2].X = x + ss / 2;
                    p[2].Y = y - ss / 2;
                } else {
                    p[0].X = x;
                    p[0].Y = y;
                    p[1].X = x - ss / 2;
                    p[1].Y = y + ss / 2;
                    p[2].X = x + ss / 2;
                    p[2].Y = y + ss / 2;
                }
                if (!frame) {
                    markerBrush.Color = color;
                    graphics.FillPolygon(markerBrush, p);
                    if (Outline && color != Color.Empty && color.A != 0) {
                        graphics.DrawPolygon(markerPen, p);
                    }
                } else {
                    markerPenFrame.Color = color;
                    // In frame mode, the outline test compares against Color.Transparent instead
                    // of checking alpha, and it also requires Outline.
                    if (Outline && color != Color.Empty && color != Color.Transparent) {
                        graphics.DrawPolygon(markerPenFrame, p);
                    }
                }
            } else if (plotHelperType == PlotHelperType.SideTriangle) {
                Point[] p = new Point[3];
                int ss = signalSize * 2 + 1;
                if (!down) {
                    x -= OffsetFromPrice;
                    p[0].X = x;
                    p[0].Y = y + ss / 2;
                    p[1].X = x;
                    p[1].Y = y - ss / 2;
                    p[2].X = x - ss / 2;
                    p[2].Y = y;
                } else {
                    x += OffsetFromPrice;
                    p[0].X = x;
                    p[0].Y = y + ss / 2;
                    p[1].X = x;
                    p[1].Y = y - ss / 2;
                    p[2].X = x + ss / 2;
                    p[2].Y = y;
                }
                if (!frame) {
                    markerBrush.Color = color;
                    graphics.FillPolygon(markerBrush, p);
                    if (Outline && color != Color.Empty && color.A != 0) {
                        graphics.DrawPolygon(markerPen, p);
                    }
                } else {
                    markerPenFrame.Color = color;
                    if (Outline && color != Color.Empty && color != Color.Transparent) {
                        graphics.DrawPolygon(markerPenFrame, p);
                    }
                }
            } else if (plotHelperType == PlotHelperType.Diamond) {
                Point[] p = new Point[4];
                int ss = signalSize * 2 + 1;
                if (down) {
                    p[0].X = x;
                    p[0].Y = y + 2;
                    p[1].X = x - ss / 2;
                    p[1].Y = y - ss / 2;
                    p[2].X = x;
                    p[2].Y = y - ss / 2 * 2 - 2;
                    p[3].X = x + ss / 2;
                    p[3].Y = y - ss / 2;
                } else {
                    p[0].X = x;
                    p[0].Y = y - 2;
                    p[1].X = x - ss / 2;
                    p[1].Y = y + ss / 2;
                    p[2].X = x;
                    p[2].Y = y + ss / 2 * 2 + 2;
                    p[3].X = x + ss / 2;
                    p[3].Y = y + ss / 2;
                }
                if (!frame) {
                    markerBrush.Color = color;
                    graphics.FillPolygon(markerBrush, p);
                    if (Outline && color != Color.Empty && color.A != 0) {
                        graphics.DrawPolygon(markerPen, p);
                    }
                } else {
                    markerPenFrame.Color = color;
                    graphics.DrawPolygon(markerPenFrame, p);
                }
            }
        }

        public void log(string msg, params object[] args) {
            ind.log(msg, args);
        }

        /// <summary>
        /// Swaps the plot's pen for a transparent one and keeps the original, so drawing with the
        /// plot's pen shows nothing until RestorePen runs.
        /// </summary>
        public void SavePen() {
            if (plot != null) {
                savedPen = plot.Pen;
                plot.Pen = new Pen(Color.Transparent, 1.0f);
            }
        }

        private Pen savedPen = null;

        /// <summary>
        /// Puts the saved pen back only if SavePen stored one. savedPen is not cleared, so a second
        /// call reassigns the same pen.
        /// </summary>
        public void RestorePen() {
            if (plot != null && savedPen != null && plot.Pen != null) {
                plot.Pen = savedPen;
            }
        }


        /// <summary>
        /// Exposes the ARGB color series so callers can set colors directly.
        /// </summary>
        public DataSeries ColorSeries {
            get {
                return MarkersColor;
            }
        }
        /// <summary>
        /// Creates the per-bar size series. Until this is called, every shape marker uses
        /// signalSize.
        /// </summary>
        internal void EnableSizeChange() {
            PlotSize = new DataSeries(ind, MaximumBarsLookBack.Infinite);
        }

        private bool IsValidPlot(DataSeries series, int idx) {
            return series.IsValidPlot(idx);
        }

        /// <summary>
        /// Rebinds the indicator used for bars and painting; series created earlier are not
        /// recreated.
        /// </summary>
        public void SetIndicator(Indicator ind) {
            this.ind = ind;
        }
    }
}
