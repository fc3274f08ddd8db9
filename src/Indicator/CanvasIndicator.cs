/*
 * Draws shared chart content for indicators that share a numeric ID. The static dictionaries are
 * keyed by that ID and hold plot objects, plot helpers, per-bar colors, per-bar data box texts and
 * per-bar plot objects, so any code that knows the ID can feed them and this instance renders
 * them. OnBarUpdate attaches the mouse handler once, finds or creates the PlotObjects for the ID,
 * and applies any stored back and bar colors. A click records its position, rebuilds the
 * OnChartDataBox for the clicked bar, picks that bar's PlotObjects and forwards the click to
 * mouse-aware helpers. Plot draws everything and then keeps min, max and bounds, which GetValueByY
 * needs to turn a click's y into a price.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Cbi;
using System.Windows.Forms;
using System.ComponentModel;
#endregion
// This namespace holds all indicators and is required. Do not change it.
namespace NinjaTrader.Indicator
{
    [Description("CanvasIndicator, Internal usage")]
    public class CanvasIndicator : Indicator
    {
		#region Variables
		#endregion
		#region static Dictionaries
        /// <summary>
        /// All six maps are static, so every instance with the same ID reads and writes the same
        /// entries. This one keeps an ARGB back color per bar, stored as a double by SetBackColor.
        /// </summary>
        [XmlIgnore]
        static Dictionary<long, DataSeries> backColors = new Dictionary<long, DataSeries>();
        /// <summary>
        /// Per-bar ARGB bar colors, written by SetBarColor and read in OnBarUpdate.
        /// </summary>
        [XmlIgnore]
        static Dictionary<long, DataSeries> barColors = new Dictionary<long, DataSeries>();
        /// <summary>
        /// One PlotObjects per ID, created in OnBarUpdate when none exists and removed in
        /// OnTermination.
        /// </summary>
        [XmlIgnore]
        static Dictionary<long, PlotObjects> pos = new Dictionary<long, PlotObjects>();
        [XmlIgnore]
        static Dictionary<long, List<IPlotHelper>> IPlotHelpers = new Dictionary<long, List<IPlotHelper>>();
        /// <summary>
        /// For each ID, maps a bar index to row labels and their value texts for the data box.
        /// </summary>
        [XmlIgnore]
        internal static Dictionary<long, Dictionary<int, Dictionary<string, string>>> dataBoxDatas = new Dictionary<long, Dictionary<int, Dictionary<string, string>>>();
        /// <summary>
        /// For each ID, maps a bar index to the PlotObjects drawn after a click on that bar.
        /// </summary>
        [XmlIgnore]
        internal static Dictionary<long, Dictionary<int, PlotObjects>> barPOs = new Dictionary<long, Dictionary<int, PlotObjects>>();
		#endregion

		#region dataBox
		/// <summary>
		/// Ctrl-click flips this in FormatDataBox, and SetDataBox sets its starting value.
		/// </summary>
		internal bool showDataBox = true;
        /// <summary>
        /// Generic OnChartDataBox Class
        /// </summary>
        internal class OnChartDataBox : PlotHelper
        {
            /// <summary>
            /// Far places the box at the bottom of the bounds, and any other value places it at the
            /// top.
            /// </summary>
            internal StringAlignment boxVAlignment;
            Brush backBrush;
            internal SolidBrush textBrush;
            /// <summary>
            /// Set once on the first Plot, from the row count at that time.
            /// </summary>
            internal int boxHigh;
            /// <summary>
            /// Width of the value column as a multiple of the name column width; with 5 the box is
            /// six name-widths wide.
            /// </summary>
            internal int colWidthFactor = 5;
            int colWidth1;
            internal Font textFont = new Font("Tahoma", 8);
            Pen framePen = new Pen(Color.DarkGray);
            internal int bestRowHeight = 15;
            internal Color backColor = Color.FromKnownColor(KnownColor.ControlLight);
            internal Color defaultTextColor = Color.Black;
            internal int yOffset = 12;
            StringFormat col1Format = new StringFormat();
            /// <summary>
            /// Measured once to fix the row height and the name column width, so longer names or
            /// values can run past their cells.
            /// </summary>
            internal string sampleString = "XXXXXXXXXXXXXXXXXXXX";

            internal class DataItems
            { //data Item->id
                internal string id; //e.g. Stock1
                internal string name; //Stock1
                internal string value;//AAA(e.g.2.25)
                internal Color color;
                internal DataItems(string id, string name, Color color)
                {
                    this.id = id;
                    this.name = name;
                    this.color = color;
                }
            }
            /// <summary>
            /// data gives lookup by id, and dataIds keeps the insertion order, which sets the row
            /// order.
            /// </summary>
            Dictionary<string, DataItems> data = new Dictionary<string, DataItems>();
            List<string> dataIds = new List<string>();

            internal OnChartDataBox(Indicator ind) : base(ind, null, null) { }

            internal void Clear()
            {
                data.Clear();
                dataIds.Clear();
            }

            /// <summary>
            /// A duplicate id makes Dictionary.Add throw ArgumentException.
            /// </summary>
            internal void Add(string id, string name, Color color)
            {
                dataIds.Add(id);
                data.Add(id, new DataItems(id, name, color));
            }

            internal void Add(string id, string name)
            {
                dataIds.Add(id);
                data.Add(id, new DataItems(id, name, defaultTextColor));
            }

            /// <summary>
            /// The indexer throws KeyNotFoundException for an id that was never added.
            /// </summary>
            internal void Update(string id, string value, Color color)
            {
                DataItems dataI = data[id];
                dataI.value = value;
                dataI.color = color;
            }

            internal void Update(string id, string value)
            {
                DataItems dataI = data[id];
                dataI.value = value;
            }

            public override void GetMinMaxValues(ChartControl chartControl, ref double min, ref double max)
            {
                //empty
            }

            /// <summary>
            /// Layout is measured on the first call, while colWidth1 is still zero. Example: if the
            /// sample string measures 120 by 14 pixels, each row is 14 high, the name column is 120
            /// wide, and the box is 720 wide and 42 high for three rows.
            /// </summary>
            public override void Plot(Graphics graphics, Rectangle bounds, double min, double max)
            {
                if (colWidth1 == 0)
                {
                    SizeF size = graphics.MeasureString(sampleString, textFont);
                    bestRowHeight = (int)size.Height;
                    colWidth1 = (int)size.Width;
                    backBrush = new SolidBrush(backColor);
                    textBrush = new SolidBrush(Color.Black);
                    col1Format.Alignment = StringAlignment.Far;
                    boxHigh = bestRowHeight * dataIds.Count;
                }

                // By default the box sits top-left, inset 2 pixels and pushed down by yOffset.
                Rectangle boxRect = 
                    new Rectangle(bounds.X + 2, bounds.Y + yOffset, colWidth1 * (1 + colWidthFactor), bestRowHeight * dataIds.Count);
                if (boxVAlignment == StringAlignment.Far)
                {
                    // With bottom anchoring, the box ends yOffset pixels above the bottom of the
                    // bounds.
                    boxRect = 
                        new Rectangle(bounds.X + 2, bounds.Bottom - yOffset - bestRowHeight * dataIds.Count,
                        colWidth1 * (1 + colWidthFactor), bestRowHeight * dataIds.Count);
                }
                graphics.FillRectangle(backBrush, boxRect);

                Rectangle cell1 = 
                    new Rectangle(boxRect.X, boxRect.Y, colWidth1, bestRowHeight);
                Rectangle cell2 = 
                    new Rectangle(boxRect.X + colWidth1, boxRect.Y, colWidth1 * colWidthFactor, bestRowHeight);

                int i = 0;
                DataItems dataI;
                foreach (string id in dataIds)
                {
                    dataI = data[id];

                    cell1.X = boxRect.X;
                    cell2.X = boxRect.X + colWidth1;

                    cell1.Y = boxRect.Y + (i * bestRowHeight);
                    cell2.Y = boxRect.Y + (i * bestRowHeight);

                    graphics.DrawRectangle(framePen, cell1);
                    graphics.DrawRectangle(framePen, cell2);
                    // Frames are drawn first, then the text cells are nudged 2 pixels inward.
                    // col1Format right-aligns the names, so moving cell1 left keeps them off the
                    // column divider, while values move right.
                    cell1.X = cell1.X - 2;
                    cell2.X = cell2.X + 2;
                    // One brush is reused for all rows and recolored for each item.
                    textBrush.Color = dataI.color;

                    //write plotname
                    graphics.DrawString(dataI.name, textFont, textBrush, cell1, col1Format);
                    // A row whose value was never set keeps an empty value cell.
                    if (dataI.value != null)
                    {
                        //write value
                        graphics.DrawString(dataI.value, textFont, textBrush, cell2);
                    }
                    i++;
                }
            }
        }
		#endregion
        /// <summary>
        /// Last bar index processed; clicked bars past it are clamped to it.
        /// </summary>
        int lastBar;
        internal int lastX;
        internal int lastY;
        internal double max;
        internal double min;
        /// <summary>
        /// Copied from the latest Plot call, and GetValueByY maps y through these.
        /// </summary>
        internal Rectangle bounds;
        /// <summary>
        /// True while the MouseDown handler is attached.
        /// </summary>
        bool init = false;
        [XmlIgnore]
        internal PlotObjects po;
        /// <summary>
        /// PlotObjects for the last clicked bar, or null.
        /// </summary>
        PlotObjects barPO;
        [XmlIgnore]
        int dbgCounter = 0;


        #region dataBox
        [XmlIgnore]
		OnChartDataBox dataBox;
		#endregion

		/// <summary>
		/// This method is used to configure the indicator and is called once before any bar data is loaded.
		/// </summary>
		protected override void Initialize()
		{
            Name = "CanvasIndicator";
            // Placeholder plot; all drawing goes through the Plot override, not through plot
            // values.
            Add(new Plot(Color.Green, "Dummy"));
			CalculateOnBarClose = true;
			Overlay = true;
			DisplayInDataBox = false;
            PlotsConfigurable = false;
            ZOrder = int.MaxValue;
        }

        /// <summary>
        /// Selects which entries of the static maps this instance uses. With 0, no PlotObjects is
        /// looked up or created.
        /// </summary>
        private long id;
        /// <summary>
        /// The id
        /// </summary>
        [Description("ID")]
        [GridCategory("Parameters")]
        [Gui.Design.DisplayName("ID")]
        public long ID
        {
            get { return id; }
            set { id = value; }
        }

        protected override void OnTermination()
        {
            // Only this ID's PlotObjects and helper list are removed; its colors, data box data
            // and per-bar objects stay in their maps.
            if (init)
            {
                ChartControl.ChartPanel.MouseDown -= OnMouseDown;
                if (pos.ContainsKey(ID))
                {
                    pos.Remove(ID);
                }
                if (IPlotHelpers.ContainsKey(ID))
                {
                    IPlotHelpers.Remove(ID);
                }
                init = false;
            }
        }

        /// <summary>
        /// Helpers are shared per ID, so one added here is drawn by every instance with the same
        /// ID.
        /// </summary>
        internal void Add(IPlotHelper ph)
        {
            if (!IPlotHelpers.ContainsKey(ID))
            {
                IPlotHelpers.Add(ID, new List<IPlotHelper>());
            }
            IPlotHelpers[ID].Add(ph);
        }

        internal void Remove(IPlotHelper ph)
        {
            // Creates an empty list when none exists, so Remove has a target.
            if (!IPlotHelpers.ContainsKey(ID))
            {
                IPlotHelpers.Add(ID, new List<IPlotHelper>());
            }
            IPlotHelpers[ID].Remove(ph);
        }

        protected override void OnBarUpdate()
        {
            // Locks the same object as GetMinMaxValues.
            lock (this)
            {
                lastBar = CurrentBar;
                // ChartControl can be null, so the handler attaches on the first bar update that
                // has a chart.
                if (!init && ChartControl != null)
                {
                    ChartControl.ChartPanel.MouseDown += OnMouseDown;
                    init = true;
                }
                // Reuses a PlotObjects that another instance already registered under this ID and
                // rebinds it to this indicator and chart. A new one is created and registered only
                // when none exists.
                if (po == null && ID != 0)
                {
                    po = GetPO();
                    if (po != null)
                    {
                        po.SetDependancy(this, ChartControl);
                    }
                }
                if (po == null && ID != 0)
                {
                    po = new PlotObjects(this, ChartControl);
                    pos.Add(ID, po);
                    dbgCounter++;
                }
                if (po != null)
                {
                    // Tells the plot objects which bar is being processed.
                    po.SetCurrenBar(CurrentBar);
                }
                // Reads the color stored for the current bar. NaN means nothing was set, and 0 is
                // skipped too, so a color whose ARGB is 0 never applies.
                if (backColors.ContainsKey(ID))
                {
                    double val = backColors[ID][0];
                    if (!double.IsNaN(val))
                    {
                        if (val != 0)
                        {
                            BackColorAll = Color.FromArgb((int)val);
                        }
                    }
                }
                if (barColors.ContainsKey(ID))
                {
                    double val = barColors[ID][0];
                    if (!double.IsNaN(val))
                    {
                        if (val != 0)
                        {
                            BarColor = Color.FromArgb((int)val);
                        }
                    }
                }
            }
        }

        #region dataBox

        /// <summary>
        /// A Ctrl-click passes true, which flips visibility first. When the box is shown, it is
        /// rebuilt from the texts stored for the clicked bar, and a bar without texts hides it. An
        /// ID with no data box data leaves the current box as it is.
        /// </summary>
        private void FormatDataBox(bool toggleDisplay)
        {
            if (toggleDisplay)
            {
                showDataBox = !showDataBox;
            }
            if (showDataBox)
            {
                Dictionary<int, Dictionary<string, string>> dataBoxData = null;
                if (dataBoxDatas.TryGetValue(ID, out dataBoxData))
                {
                    int bar = Mouse_GetBar();
                    // Clicks to the right of the last processed bar map to that bar; for example,
                    // lastBar 250 and a click at bar 260 give 250.
                    bar = Math.Min(lastBar, bar);
                    Dictionary<string, string> d;
                    if (dataBoxData.TryGetValue(bar, out d))
                    {
                        // A new box on each click, so rows from a previous bar don't carry over;
                        // each label serves as both id and name.
                        dataBox = new OnChartDataBox(this);
                        foreach (string s in d.Keys)
                        {
                            // The Print@ key writes its text to the output window instead of
                            // adding a row.
                            if (s == "Print@")
                            {
                                Print(d[s]);
                            }
                            else
                            {
                                dataBox.Add(s, s);
                                dataBox.Update(s, d[s]);
                            }
                        }
                    }
                    else
                    {
                        dataBox = null;
                        return;
                    }
                }
            }
            else
            {
                dataBox = null;
            }
        }

        #endregion

        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                lastX = e.X;
                lastY = e.Y;
                // Reads the Ctrl key state at the moment of the click.
                bool down = (System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control;
                FormatDataBox(down);
                // Cleared first, so a click on a bar without per-bar objects shows none.
                barPO = null;
                Dictionary<int, PlotObjects> idBarPOs = null;
                if (barPOs.TryGetValue(ID, out idBarPOs))
                {
                    int bar = Mouse_GetBar();
                    bar = Math.Min(lastBar, bar);
                    PlotObjects po = null;
                    if (idBarPOs.TryGetValue(bar, out po))
                    {
                        // Rebinds the shared object to this indicator and chart before it is
                        // drawn.
                        po.SetDependancy(this, ChartControl);
                        this.barPO = po;
                    }
                }

                List<IPlotHelper> lt;
                if (IPlotHelpers.TryGetValue(ID, out lt))
                {
                    foreach (IPlotHelper plo in lt)
                    {
                        // Only helpers that also implement IPlotHelperMouse receive clicks.
                        if (plo is IPlotHelperMouse)
                        {
                            ((IPlotHelperMouse)plo).OnMouseDown(sender, e);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so they don't leave the event handler.
                LogException("Canvas On Mouse Down", ex);
            }
        }

        /// <summary>
        /// Bar under the last click, not under the current mouse position.
        /// </summary>
        public int Mouse_GetBar()
        {
            return GetBar(lastX);
        }
        public double Mouse_GetPrice()
        {
            return GetValueByY(lastY);
        }
		public double GetValueByY(int y)
        {
            // Inverse of the price-to-y mapping: y at the bottom edge gives min. Example: with
            // bounds.Y 0, height 200, min 100, a MaxMinusMin range of 10 and y 50, the result is
            // 150*10/200+100 = 107.5.
            return ((bounds.Y + bounds.Height - y) * ChartControl.MaxMinusMin(max, min) / bounds.Height) + min;
        }
		public int GetBar(int x)
		{
			return GetBarIdxByX(x);
		}
		/// <summary>
		/// Widens the base indicator's range with the main PlotObjects and then with each helper of
		/// this ID. Without a PlotObjects, the helpers are not asked either.
		/// </summary>
		public override void GetMinMaxValues(ChartControl chartControl, ref double min, ref double max)
        {
            base.GetMinMaxValues(chartControl, ref min, ref max);
            lock (this)
            {
                try
                {
                    if (po == null)
                    {
                        return;
                    }
                    po.GetMinMaxValues(chartControl, ref min, ref max);
                    if (IPlotHelpers.ContainsKey(ID))
                    {
                        foreach (IPlotHelper ip in IPlotHelpers[ID])
                        {
                            ip.SetIndicator(this);
                            ip.GetMinMaxValues(chartControl, ref min, ref max);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogException("GetMinMax", e);
                    throw e;
                }
            }
        }
        /// <summary>
        /// Draw order sets the stacking: helpers first, then the data box, the clicked bar's
        /// objects and finally the main objects on top.
        /// </summary>
        public override void Plot(Graphics graphics, Rectangle bounds, double min, double max)
        {
            if (ChartControl == null)
            {
                return;
            }
            try
            {
                if (IPlotHelpers.ContainsKey(ID))
                {
                    foreach (IPlotHelper ip in IPlotHelpers[ID])
                    {
                        ip.SetIndicator(this);
                        ip.Plot(graphics, bounds, min, max);
                    }
                }
                if (dataBox != null)
                {
                    dataBox.Plot(graphics, bounds, min, max);
                }
                if (barPO != null)
                {
                    barPO.Plot(graphics, bounds, min, max);
                }
                if (po != null)
                {
                    po.Plot(graphics, bounds, min, max);
                }
                // Stored after drawing, so GetValueByY uses the geometry of the most recent frame.
                this.min = min;
                this.max = max;
                this.bounds = bounds;
            }
            catch (Exception e)
            {
                LogException("plot", e);
                throw e;
            }
        }

        private PlotObjects GetPO()
        {
            if (pos.ContainsKey(ID))
            {
                return pos[ID];
            }
            return null;
        }

        /// <summary>
        /// Stores the color's ARGB at the current bar, and OnBarUpdate later applies it. The series
        /// is created on first use and tied to this instance.
        /// </summary>
        public void SetBarColor(Color color)
        {
            if (!barColors.ContainsKey(ID))
            {
                barColors.Add(ID, new DataSeries(this));
            }
            barColors[ID].Set(color.ToArgb());
        }
        public void SetDataBox(Dictionary<int, Dictionary<string, string>> dataBoxData, bool showByDefault)
        {
            // Replaces any earlier data for this ID instead of merging with it.
            dataBoxDatas[ID] = dataBoxData;
            showDataBox = showByDefault;
        }

        public void SetBarPO(Dictionary<int, PlotObjects> barPO)
        {
            // Replaces any earlier per-bar objects for this ID.
            barPOs[ID] = barPO;
        }
        public void SetBackColor(Color color)
        {
            if (!backColors.ContainsKey(ID))
            {
                backColors.Add(ID, new DataSeries(this));
            }
            backColors[ID].Set(color.ToArgb());
        }

        public override string ToString()
        {
            return "";
        }

        /// <summary>
        /// Requests a repaint of the chart panel, and does nothing without a chart.
        /// </summary>
        public void Invalidate()
        {
            if (ChartControl != null)
            {
                base.ChartControl.ChartPanel.Invalidate();
            }
        }
    }
}
