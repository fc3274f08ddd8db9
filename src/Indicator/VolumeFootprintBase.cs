/*
 * Draws a volume footprint chart inside a NinjaTrader price panel. Each bar becomes a column of
 * price rows showing bid/ask, delta or volume values, with an optional candle strip, a left area
 * of per-row session totals, a bottom area of per-bar totals and value-area/POC bands from a
 * market profile. Initialize adds a secondary series: a 1-tick Last series when LoadHistory is
 * set, otherwise a 1-minute series. On the first primary bar, OnBarUpdate builds the model,
 * renderers, layout and toolbar through InitData. From then on DeltaUpdateBar feeds trades into
 * VolumeFootprintModel: historically by walking the secondary ticks up to each primary bar's time,
 * and in real time with the bid and ask captured by OnMarketData. Plot locks the model, recomputes
 * deltas and draws cells in two passes before the side areas and overlays; the menu handlers
 * change the view mode or the totals list and call UpdateLayout.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Indicator;
using NinjaTrader.Gui.Chart;
using System.Diagnostics;
using NinjaTrader.Gui.Design;
using System.Windows.Forms;
using System.Reflection;

namespace NinjaTrader.Indicator {
    /// <summary>
    /// Subclasses supply IndicatorName, which becomes Name; LogoString, which ChartPaint draws in
    /// the top-left box; and CheckLicense, which OnBarUpdate calls on each first tick of a primary
    /// bar before doing any other per-bar work.
    /// </summary>
    public abstract class VolumeFootprintBase : Indicator {
        private const bool customPlotMode_CandleBarAtLeftInsteadOfMiddle = true;
        private const bool usePFGHistory = true;
        /// <summary>
        /// Pixel width of the candle strip drawn at the left of each bar slot. Plot uses it as cw
        /// unless DrawCandleBars is None, and subtracts it from the bar space that is left for the
        /// cells.
        /// </summary>
        private const int setupCandleWidth = 7;

        private const bool cleanBadHistory = false;
        private const bool use1TickData = false;
        /// <summary>
        /// Default TPO letter sequence; it seeds _TPOChars, which InitData passes to the
        /// MarketProfile constructor.
        /// </summary>
        private const string _tpoCharDefault = "ABCDEFGHIJKLMNPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        private const bool useAskBid = false;

        internal void dump(string msg) {
        }

        /// <summary>
        /// View types offered in the settings grid. Values 0 to 7 equal the matching CellValueMode
        /// values, so InitData can cast DefaultViewType straight to CellValueMode, and
        /// isValid_ValueMode uses Histogram as the upper bound of menu entries.
        /// </summary>
        public enum ValueMode {
            BidAsk = 0,
            BidAskLadder = 1,
            Delta = 2,
            DeltaPCT = 3,
            GraduatedVolume = 4,
            ColoredVolume = 5,
            HighLowVolume = 6,
            Histogram = 7
        }

        /// <summary>
        /// Full set of cell renderers. The numeric value indexes chartTypeName and is the Tag of
        /// each view menu item; GetCellRender maps it to a renderer class and a column width.
        /// </summary>
        public enum CellValueMode {
            BidAsk = 0,
            BidAskLadder = 1,
            Delta = 2,
            DeltaPCT = 3,
            GraduatedVolume = 4,
            ColoredVolume = 5,
            HighLowVolume = 6,
            Histogram = 7,
            Custom_Difference = 8,
            Custom_Total = 9
        }
        /// <summary>
        /// The Description texts are what the property grid shows through the EnumDescConverter on
        /// DrawCandleBars; DrawCandle handles the three non-None values.
        /// </summary>
        public enum ColoredBars {
            [Description("No Color Bars")]
            None,
            [Description("Box")]
            BoxPlot,
            [Description("High/Low")]
            HighLowPlot,
            [Description("High/Low/Close")]
            HighLowClosePlot
        }

        /// <summary>
        /// The numeric value indexes chartTotalTypeNames and is stored as the Tag of the Totals
        /// menu items, so the enum order and the name array must stay aligned. LeftPrice,
        /// LeftVolume and LeftHistogram are columns of the left area; the others are rows of the
        /// bottom area.
        /// </summary>
        public enum TotalType {
            SessionLetter,                          // 0
            Ask,                                    // 1
            Bid,                                    // 2
            Delta,                                  // 3
            DeltaPCT,                               // 4
            MaxDelta,                               // 5
            MinDelta,                               // 6
            CumDelta,                               // 7
            CumDeltaVolumeRatio,                    // 8 
            Volume,                                 // 9
            CumVolume,                              // 10
            LeftPrice,                              // 11
            LeftVolume,                             // 12
            LeftHistogram                           // 13
        }
        /// <summary>
        /// One trade record: the bar index it belongs to, trade price, size, bid, ask and time.
        /// </summary>
        internal class PendingTick {
            internal int barNo;
            internal double price;
            internal double volume;
            internal double bid;
            internal double ask;
            internal DateTime time;

            internal PendingTick(int barNo, double price, double volume, double bid, double ask, DateTime time) {
                this.barNo = barNo;
                this.price = price;
                this.volume = volume;
                this.bid = bid;
                this.ask = ask;
                this.time = time;
            }
        }

        #region class variables

        private bool tsDebug = false;
        /// <summary>
        /// Set as the last step of InitData. OnBarUpdate feeds no ticks into the model and Plot
        /// draws nothing until it is true.
        /// </summary>
        private bool initCompleted;
        /// <summary>
        /// Set by InitData when the primary instrument is an index.
        /// </summary>
        private bool clearVolume;
        /// <summary>
        /// Drawing objects owned by the indicator; created in InitData, told the current bar on
        /// each first tick in OnBarUpdate, and painted at the end of Plot or alone when hasLicense
        /// is false.
        /// </summary>
        private PlotObjects po;
        int lastBarPainted;
        bool canPlay;
        DateTime lastTime;
        int lastBar;
        /// <summary>
        /// Latest ask and bid prices from OnMarketData; DeltaUpdateBar passes them as the bid and
        /// ask of each real-time trade.
        /// </summary>
        double askPrice, bidPrice;
        internal List<SolidBrush> tpoBrushes;
        /// <summary>
        /// Per-bar value area high, value area low and POC, written by updateMP from the latest
        /// market profile session and painted by PlotVALine.
        /// </summary>
        private DataSeries phVAH;
        private DataSeries phVAL;
        private DataSeries phPOC;
        private int count;
        [XmlIgnore]
        internal VolumeFootprintModel model;
        internal Pen framePen;
        internal Pen totalsGridPen;
        /// <summary>
        /// Panel rectangle from the last Plot call. GetY maps prices into it, and GetMinMaxValues
        /// falls back to the base range while its height is still zero.
        /// </summary>
        private Rectangle bounds;
        /// <summary>
        /// Left at zero in the code here.
        /// </summary>
        double lastRangeHeight = 0;
        private SolidBrush VARangeBrush;
        private SolidBrush HighRangeBrush;
        private SolidBrush LowRangeBrush;
        private SolidBrush POCRangeBrush;
        private SolidBrush GrayBrush;
        private Pen CandleOutlinePen;
        /// <summary>
        /// Renderer for ordinary bars; cellRender is chosen from valueMode,
        /// priceActionBarCellRender from priceActionBarValueMode, and both are rebuilt by
        /// UpdateLayout.
        /// </summary>
        private ICellRender cellRender;
        private ICellRender priceActionBarCellRender;
        System.Threading.Thread thread;
        bool historyLoadedStarted;
        bool historyLoadedCompleted;
        bool barLoadCompleted;
        /// <summary>
        /// Text drawn centred over the cell area by PlotBackgroundMessage whenever it is not null;
        /// set by the history loaders and cleared by passing null.
        /// </summary>
        string backgroundMessage;
        /// <summary>
        /// Pixel width of the left area: the sum of the left column widths plus one, or zero when
        /// the left area is hidden.
        /// </summary>
        internal int leftSideWidth;
        /// <summary>
        /// Pixel height of the bottom totals area: the number of total rows times bestRowHeight, or
        /// zero when hidden.
        /// </summary>
        internal int bottomSideHeight;
        private TimeSpan tSessionBegin;
        private TimeSpan tSessionEnd;
        /// <summary>
        /// Price range of the last Plot call; GetY maps rows between these two values.
        /// </summary>
        private double min;
        private double max;
        /// <summary>
        /// Cumulative volume of the current secondary bar at the previous real-time update, used to
        /// turn the cumulative figure into a per-trade size.
        /// </summary>
        long lastVolume;
        private SessionData marketProfileSession;
        private TPOBar lastTpoBar;
        private int marketProfileSessionIndex;
        [XmlIgnore]
        internal MarketProfile marketProfile;
        /// <summary>
        /// Index of the last secondary bar fed into the market profile; starts at -1 so the first
        /// updateMP call begins at bar 0.
        /// </summary>
        int lastIdx2 = -1;
        /// <summary>
        /// Switched on in Plot once a stock has a cell above ten million; the renderers read it.
        /// </summary>
        internal bool cellFormatMillions = false;
        /// <summary>
        /// Absolute index in the tick series of the last tick assigned to a bar during history.
        /// Starting at -1 makes the first walk begin at tick 0.
        /// </summary>
        int lastHistUpdate = -1;
        /// <summary>
        /// Volume the model reports for the bar currently being filled from history; DeltaUpdateBar
        /// compares it with the primary bar's volume to decide where non-time bars end.
        /// </summary>
        long history_totalBarVolume = 0;
        /// <summary>
        /// Previous market data event; OnMarketData drops an event whose price, volume and type all
        /// match it.
        /// </summary>
        double lastEvent_Price = 0;
        long lastEvent_Volume = 0;
        MarketDataType lastEvent_Type = MarketDataType.Ask;
        private ToolStrip tsrTool;
        private ToolStripSplitButton tsValueTypeMenu;
        private ToolStripSplitButton tsPriceActionBarValueTypeMenu;
        private ToolStripSplitButton tsTotalTypeMenu;
        private ToolStripSeparator toolStripSeparator;
        internal bool DevLogColors;

        private bool hasLicense = true;
        /// <summary>
        /// Data box width measured once by getDataBoxWidth; -1 means not yet measured.
        /// </summary>
        private int cachedDataBoxWidth = -1;
        private List<PendingTick> pendingUpdates = new List<PendingTick>();
        private List<PendingTick> pendingBars = new List<PendingTick>();

        private Font waterMarkFont = new Font("Arial", 24);
        private Brush waterMarkBrush = new SolidBrush(Color.FromArgb(128, Color.LightGray));
        /// <summary>
        /// Display names indexed by TotalType, used for the Totals menus and for the left titles of
        /// the bottom rows.
        /// </summary>
        string[] chartTotalTypeNames = new string[] {
                                   "Session Letter"
                                  ,"Ask"
                                  ,"Bid"
                                  ,"Delta"
                                  ,"Delta %"
                                  ,"Max Delta"
                                  ,"Min Delta"
                                  ,"Cum. Delta"
                                  ,"Cum. Delta/Volume"
                                  ,"Volume"
                                  ,"Cum. Volume"
                                  ,"Left Price"
                                  ,"Tick Total Volume"
                                  ,"Tick Bid/Ask Histogram" }; // 13
        /// <summary>
        /// Totals currently switched on. InitData fills it from the Show* settings, the Totals
        /// menus toggle entries, and UpdateLayout only builds a column or row whose type is in the
        /// list.
        /// </summary>
        internal List<TotalType> totalFieldList = new List<TotalType>();

        internal Color frameColor = Color.FromKnownColor(KnownColor.ControlLight);
        internal Pen highlightFramePen = new Pen(Color.Black, 2);

        internal Color totalsBackgroundColor = Color.FromKnownColor(KnownColor.ControlLight);

        internal Font textFont = new Font("Tahoma", 9);
        internal Font boldTextFont = new Font("Tahoma", 9, FontStyle.Bold);
        private Font backgroundMessageFont = new Font("Tahoma", 24, FontStyle.Bold);

        private Font logoFont = new Font("Tahoma", 7);
        /// <summary>
        /// Plain text held in a field; ChartPaint draws LogoString instead.
        /// </summary>
        private string ntLogoString = "©2007 NinjaTrader, LLC";
        private Brush backgroundMessageBrush = new SolidBrush(Color.FromArgb(128, Color.Navy));
        internal Color textColor = Color.Black;
        internal Brush textBrush = new SolidBrush(Color.Black);

        internal ColoredBars drawCandleBars = ColoredBars.HighLowPlot;

        internal bool showLeftSideArea = true;
        internal bool showTotalBottomArea = true;

        internal Pen missingFramePen = new Pen(Color.Black);

        /// <summary>
        /// Pixel height of one price row and of one totals row. InitData recomputes it from the
        /// text font, and GetMinMaxValues chooses a price range so each row gets about this height.
        /// </summary>
        internal int bestRowHeight = 15;
        /// <summary>
        /// Lowest low and highest high of all primary bars processed so far, widened in
        /// OnBarUpdate.
        /// </summary>
        double barsMin = double.MaxValue;
        double barsMax = double.MinValue;

        // colors
        Brush upBarBrush = new SolidBrush(Color.Black);
        Brush downBarBrush = new SolidBrush(Color.Black);
        Brush dojiBarBrush = new SolidBrush(Color.Black);

        Brush valueAreaBrush = new SolidBrush(Color.Black);

        internal Brush totalsBackground = new SolidBrush(Color.Black);
        internal Brush backBrush = new SolidBrush(Color.Black);
        /// <summary>
        /// Current cell view for ordinary bars and for the action bar; set from the defaults in
        /// InitData and changed by the menus.
        /// </summary>
        CellValueMode valueMode = CellValueMode.Delta;
        CellValueMode priceActionBarValueMode = CellValueMode.Delta;
        // Plotting objects
        internal List<ICellRender> leftColumnsList = new List<ICellRender>();
        /// <summary>
        /// Bottom area row renderers and their title renderers. UpdateLayout reverses both lists
        /// together, so index i of each list belongs to the same row.
        /// </summary>
        internal List<ICellRender> bottomColumnsList = new List<ICellRender>();
        internal List<ICellRender> leftTotalsColumnsList = new List<ICellRender>();

        private double historyCurrentAsk = double.NaN;
        private double historyCurrentBid = double.NaN;
        private DateTime historyLoadProgress = DateTime.MinValue;
        // plotting exception debug
        internal double debug = 1;

        /// <summary>
        /// Display names indexed by CellValueMode; used for menu texts and the split button
        /// caption.
        /// </summary>
        string[] chartTypeName = new string[] {
            "Bid x Ask",
            "Bid/Ask Ladder",
            "Delta",
            "Delta %",
            "Graduated Volume",
            "Delta Colored Volume",
            "High/Low Volume",
            "Volume Histogram",
            "Difference",
            "Total"
        };

        // Data Box settings
        Font DataBoxFont = new Font("Tahoma", 8);
        Color DataBoxBackgroundColor = Color.FromKnownColor(KnownColor.ControlLight);
        Color DataBoxTextColor = Color.Black;

        internal ActionBarType actionBarType = ActionBarType.Pullback;

        internal string _TPOChars = _tpoCharDefault;
        internal bool showTotals = true;

        #region menu control interface
        internal bool showMenu = true;

        private double _minMultiplier = 2;                                  // in ticks
        /// <summary>
        /// Price step given in ticks.
        /// </summary>
        internal double minMultiplier = 2;                                  // in ticks

        Color _CandleUpColor = Color.Green;
        Color _CandleDownColor = Color.Red;
        Color _BaseUpColor = Color.LightGreen;
        Color _BaseDownColor = Color.Red;
        Color _BaseVolumeColor = Color.Blue;
        Color _Candle_OutlineColor = Color.Transparent;
        Color _valueAreaColor = Color.FromArgb(36, Color.Yellow);
        /// <summary>
        /// Translucent colour of the value area; InitData turns a fully opaque value into alpha 48.
        /// </summary>
        internal Color valueAreaColor = Color.FromArgb(36, Color.Yellow);
        private bool _drawGrid = true;
        Pen _GridLinePen = new Pen(Color.FromKnownColor(KnownColor.ControlLight));
        internal Pen GridLinePen = new Pen(Color.FromKnownColor(KnownColor.ControlLight));

        ValueMode _DefaultViewType = ValueMode.Delta;
        bool _ShowTotalDelta = true;
        bool _ShowTotalDeltaPCT = false;
        bool _ShowTotalAsk = true;
        bool _ShowTotalBid = true;
        bool _ShowTotalVolume = true;
        bool _ShowTotalComDelta = true;
        bool _ShowTotalComVolume = true;
        bool _ShowTotalComRatio = true;
        bool _ShowMaxDelta = true;
        bool _ShowMinDelta = true;
        bool _ShowSessionLetter = true;
        bool _ShowLeftPrice = true;
        bool _ShowTickTotalVolume = true;
        bool _ShowBidAskHistogram = true;
        bool _showCells = true;
        internal bool showCells = true;
        /// <summary>
        /// Number of ticks merged into one row; Tick, GetY, the market profile row height and the
        /// model all use it.
        /// </summary>
        int _PricesPerRow = 1;
        DeltaCalculationType _daltaCalculationType = DeltaCalculationType.UpDownTick;
        bool _ShowBlockOrderOnly = false;
        /// <summary>
        /// Minimum trade size kept when ShowBlockOrderOnly is set; InitData passes 0 to the model
        /// otherwise.
        /// </summary>
        int _BlockTradeSize = 50;
        bool _LoadHistory = true;
        bool _ShowActionBar = true;
        int _ActionBar_ContinuationBarSize = 5;
        ValueMode _DefaultPriceActionViewType = ValueMode.Delta;

        string _TPOSizeInMinutes = "30";
        global::ValueAreaCalculation _VolumeBasedValueArea = global::ValueAreaCalculation.VWAP;
        double _ValueAreaSize = 68;
        Color _VAColor = Color.Yellow;
        Color _POCColor = Color.Lime;
        bool _plotValueArea = true;

        #endregion
        /// <summary>
        /// Time window applied by the bar overload of LogHistEvent; bars outside it are not
        /// written.
        /// </summary>
        DateTime logFrom = new DateTime(2010, 7, 13, 14, 26, 0);
        DateTime logTo = new DateTime(2010, 7, 13, 14, 37, 0);

        #endregion

        #region license

        /// <summary>
        /// Implemented by each subclass; OnBarUpdate returns early when CheckLicense fails.
        /// </summary>
        protected abstract string LogoString { get; }
        protected abstract string IndicatorName { get; }
        public abstract bool CheckLicense();

        #endregion

        /// <summary>
        /// Returns the indicator name set in Initialize.
        /// </summary>
        public override string ToString() {
            return Name;
        }

        /// <summary>
        /// This method is used to configure the indicator and is called once before any bar data is loaded.
        /// </summary>
        protected override void Initialize() {
            // Runs before any bar data exists; the series added here becomes BarsInProgress 1 and
            // BarsArray[1], which DeltaUpdateBar and updateMP read by that index.
            try {
                Name = IndicatorName;
                DisplayInDataBox = false;
                PaintPriceMarkers = false;
                // Per-tick updates are needed so each secondary tick reaches DeltaUpdateBar; Plot
                // also uses this flag to decide whether the last painted bar counts as real.
                CalculateOnBarClose = false;
                Overlay = true;
                phVAH = new DataSeries(this);
                phVAL = new DataSeries(this);
                phPOC = new DataSeries(this);

                // One brush per TPO letter, each in a different colour.
                tpoBrushes = MarketProfile.FillTPOBrush(LettersColorSchema.EachLetterDifferentColor, Color.Empty);
                // With history loading, a 1-tick Last series lets the footprint be rebuilt trade
                // by trade; without it, a 1-minute series is added and each primary bar becomes
                // one aggregate tick.
                if (LoadHistory) {
                    log("Request 1 tick bars");
                    Add(Instrument.FullName, PeriodType.Tick, 1, MarketDataType.Last);
                } else {
                    Add(PeriodType.Minute, 1);
                }
            }
            catch (Exception ex) {
                // Logs with the short tag and rethrows, so the platform still sees the failure.
                LogException("Ini", ex);
                throw;
            }
        }

        /// <summary>
        /// Feeds one historical trade directly into the model with isRealTime false, bypassing the
        /// series walk in DeltaUpdateBar.
        /// </summary>
        public void UNITTEST_UpdateHistory(int barNo, DateTime time, double price, double bidPrice, double askPrice, int volume) {
            const bool isRealTime = false;
            model.UpdateRTData(barNo, time, price, volume, bidPrice, askPrice, isRealTime);
        }
        /// <summary>
        /// Forwards a trade to the model with the volume truncated to int; the returned value is
        /// the model's running figure that DeltaUpdateBar keeps as history_totalBarVolume.
        /// </summary>
        private long CalcTick(int barNo, DateTime time, double price, double bidPrice, double askPrice, double volume, double high, double low, bool isRealTime) {
            return model.UpdateRTData(barNo, time, price, (int)volume, bidPrice, askPrice, isRealTime);
        }

        /// <summary>
        /// Routes each series update into the model. Historical secondary-series calls are ignored;
        /// the primary call instead walks the tick series forward from lastHistUpdate and gives
        /// each tick to the previous or the current primary bar. Real-time trades come from the
        /// secondary series only, sized by the change in its cumulative volume.
        /// </summary>
        private void DeltaUpdateBar() {
            if (Historical) {
                if (LoadHistory) {
                    // Tick-series calls are skipped so their ticks are only assigned once the
                    // primary bar they belong to exists.
                    if (BarsInProgress == 1) { return; }
                    if (BarsInProgress == 0) {
                        PeriodType pt = BarsArray[0].Period.Id;
                        // For time-based periods a tick's timestamp alone decides its bar; for
                        // other types, such as tick or range bars, a tick with the bar's exact
                        // timestamp may still belong to it.
                        bool realBar = pt == PeriodType.Day || pt == PeriodType.Minute || pt == PeriodType.Second || pt == PeriodType.Week || pt == PeriodType.Month;
                        int historyRangeEnd = CurrentBarArray[1];
                        // Two passes: prevBar 1 completes the previous primary bar with ticks that
                        // arrived after its last update, then prevBar 0 gives the current bar its
                        // ticks.
                        for (int prevBar = 1; prevBar >= 0; prevBar--) {
                            // Only the current bar starts a fresh count, so the pass for the
                            // previous bar continues from the volume it had already collected.
                            if (prevBar == 0) history_totalBarVolume = 0;
                            // BarsAgo value of the oldest unassigned tick. Example: tick series at
                            // absolute index 100 and lastHistUpdate 95 give 4, which walks ticks
                            // 96 to 100 from oldest to newest.
                            int remainingTicks = historyRangeEnd - lastHistUpdate - 1;
                            DateTime barTime = Time[prevBar];
                            int bar = CurrentBarArray[0] - prevBar; // create bar no
                            for (int tickIndex = remainingTicks; tickIndex >= 0; tickIndex--) {
                                double price = Closes[1][tickIndex];
                                DateTime t1tTime = Times[1][tickIndex];
                                long vol = (long)Volumes[1][tickIndex];
                                // A tick joins this bar when it is older than the bar's timestamp,
                                // or, for non-time bars, shares it while the collected volume
                                // stays within the bar's volume and the price lies inside its
                                // range. Example: bar volume 10, 8 collected and a 3-lot tick give
                                // 11, so the tick waits for the next bar.
                                bool moveToNext = t1tTime < barTime || (t1tTime == barTime && !realBar && history_totalBarVolume + vol <= Volume[prevBar] && price >= Low[prevBar] && price <= High[prevBar]);
                                if (moveToNext) {
                                    // History carries no quotes, so the trade price is passed as
                                    // bid and ask too and the model must classify the trade
                                    // without them.
                                    history_totalBarVolume = CalcTick(bar, t1tTime, price, price, price, vol, price, price, false);
                                    // Converts barsAgo back to an absolute tick index; the next
                                    // walk resumes right after it.
                                    lastHistUpdate = historyRangeEnd - tickIndex;
                                    count++;
                                } else {
                                    // The first tick that belongs later ends the walk; it stays
                                    // for the next pass or the next primary bar.
                                    break;
                                }
                            }
                        }
                        return;
                    }
                } else {
                    if (BarsInProgress == 0) {
                        // Without tick history each primary bar becomes one trade at its close
                        // carrying the bar's full volume.
                        CalcTick(CurrentBar, Time[0], Close[0], Close[0], Close[0], Volume[0], High[0], Low[0], false);
                        return;
                    }
                }
            } else {
                if (BarsInProgress == 1) {
                    // realtime update using synthetic ask bid
                    long size = 0;
                    // The secondary bar's Volume is cumulative within that bar, so the first tick
                    // takes all of it and later ticks take the difference. Example: 120 then 150
                    // gives a 30-lot trade.
                    if (FirstTickOfBar) {
                        size = (long)Volume[0];
                    } else {
                        size = (long)Volume[0] - lastVolume;
                    }

                    lastVolume = (long)Volume[0];
                    double price = Close[0];
                    CalcTick(CurrentBarArray[0], Time[0], price, bidPrice, askPrice, size, price, price, true);
                }
            }
        }

        /// <summary>
        /// Feeds the model on every update once initialised, then on each first tick of a primary
        /// bar does the per-bar work: license check, hiding the platform's own bars, building
        /// everything on first use, advancing the plot objects and the market profile, and widening
        /// barsMin and barsMax.
        /// </summary>
        protected override void OnBarUpdate() {
            double debug = 1;
            try {
                // DeltaUpdateBar runs before InitData in the same call, so the first bar's ticks
                // are not consumed here; lastHistUpdate stays at -1 and the next primary update
                // picks them up in its previous-bar pass.
                if (initCompleted) {
                    DeltaUpdateBar();
                }
                if (BarsInProgress == 0 && FirstTickOfBar) {
                    if (CheckLicense() == false) return;

                    // In cell mode the platform's own bar body and outline are made transparent so
                    // only the footprint shows.
                    if (FirstTickOfBar && showCells) {
                        BarColor = Color.Transparent; dbg = 49.1;
                        CandleOutlineColor = Color.Transparent; dbg = 49.2;
                    }
                    // Everything is built on the first primary bar that has Bars, because InitData
                    // reads Time[0], ChartControl and the chart's colours.
                    if (model == null && Bars != null) {
                        debug = InitData(debug);
                    }
                    po.SetCurrenBar(CurrentBar);
                    if (!hasLicense) {
                        return;
                    }

                    // The market profile is advanced one primary bar at a time; updateMP then
                    // writes that bar's value area levels.
                    if (BarsInProgress == 0 && marketProfile != null) {
                        updateMP();
                    }
                    barsMin = Math.Min(barsMin, Low[0]);
                    barsMax = Math.Max(barsMax, High[0]);
                    return;
                }
            } catch (Exception ex) {
                LogException(string.Format("OnBarUpdate {0}", debug), ex);
                throw ex;
            }
        }

        #region other

        /// <summary>
        /// One-time setup: totals list from the settings, the model, the market profile, plot
        /// objects, menus and toolbar, brushes and pens from the chosen colours, renderers and
        /// layout, then the paint hook. Returns the progress marker to the caller for its error
        /// message.
        /// </summary>
        private double InitData(double debug) {
            dbg = 50;
            if (showCells) {
                try {
                    // The footprint draws its own grid, so the platform's grid lines are switched
                    // off; any failure to set them is ignored.
                    HorizontalGridLines = false;
                    VerticalGridLines = false;
                }
                catch (Exception) {
                }
            }
            dbg = 51;
            debug = 1.2;
            // Zero session begin and end are passed to both the model and the market profile.
            TimeSpan tsSessionBegin = TimeSpan.Zero;
            TimeSpan tsSessionEnd = TimeSpan.Zero;

            // The order of these adds does not decide row order; UpdateLayout's fixed AddTotal
            // sequence does.
            if (ShowTotalDelta) { totalFieldList.Add(TotalType.Delta); }
            if (ShowTotalDeltaPCT) { totalFieldList.Add(TotalType.DeltaPCT); }
            if (ShowTotalAsk) { totalFieldList.Add(TotalType.Ask); }
            if (ShowTotalBid) { totalFieldList.Add(TotalType.Bid); }
            if (ShowTotalVolume) { totalFieldList.Add(TotalType.Volume); }
            if (ShowTotalComDelta) { totalFieldList.Add(TotalType.CumDelta); }
            if (ShowTotalComVolume) { totalFieldList.Add(TotalType.CumVolume); }
            if (ShowTotalComRatio) { totalFieldList.Add(TotalType.CumDeltaVolumeRatio); }
            if (ShowMaxDelta) { totalFieldList.Add(TotalType.MaxDelta); }
            if (ShowMinDelta) { totalFieldList.Add(TotalType.MinDelta); }
            if (ShowSessionLetter) { totalFieldList.Add(TotalType.SessionLetter); }
            if (ShowLeftPrice) { totalFieldList.Add(TotalType.LeftPrice); }
            if (ShowTickTotalVolume) { totalFieldList.Add(TotalType.LeftVolume); }
            if (ShowBidAskHistogram) { totalFieldList.Add(TotalType.LeftHistogram); }
            // A block size of 0 is passed when trade-size filtering is off.
            model = new VolumeFootprintModel(this, TickSize, PricesPerRow, Bars, tsSessionBegin, tsSessionEnd, daltaCalculationType,
                actionBarType,
                ActionBar_ContinuationBarSize, ShowBlockOrderOnly ? BlockTradeSize : 0);
            DateTime tr1, tr2;
            BarsArray[0].Session.GetNextBeginEnd(Time[0], out tr1, out tr2);
            // Profile row height equals the cell row height, TickSize times PricesPerRow, so value
            // area levels line up with footprint rows.
            marketProfile = new MarketProfile(this, TickSize * PricesPerRow, false, tsSessionBegin, tsSessionEnd, _TPOChars, TPOSizeInMinutes, VolumeBasedValueArea, SessionTypeInternal.Day, 1, ValueAreaSize, 2, 2);
            marketProfile.NTSessionManagement = BarsArray[0];

            if (BarsArray[0].Instrument.MasterInstrument.InstrumentType == Cbi.InstrumentType.Index) {
                clearVolume = true;
            }
            // Created after the model so Plot can always draw it once initCompleted is set.
            po = new PlotObjects(this, ChartControl);

            // configure menu items and toolbar
            if (showCells) {
                if (showMenu) { AddMenu(); }
                AddToolBar();

                // remove PlotSessionBreaks
                PropertyInfo pi = ChartControl.GetType().GetProperty("PlotDayBreaks");
                if (pi != null) {
                    pi.SetValue(ChartControl, false, null);
                    log("Set PlotDayBreaks false");
                } else {
                    pi = ChartControl.GetType().GetProperty("PlotSessionBreaks");
                    if (pi != null) {
                        pi.SetValue(ChartControl, false, null);
                        log("Set PlotSessionBreaks false");
                    }
                }
            }

            // configure some colors
            downBarBrush = new SolidBrush(CandleDownColor);
            upBarBrush = new SolidBrush(CandleUpColor);
            dojiBarBrush = new SolidBrush(Color.Black);
            totalsBackground = new SolidBrush(totalsBackgroundColor);
            backBrush = new SolidBrush(ChartControl.BackColor);
            CandleOutlinePen = new Pen(Candle_OutlineColor);
            // On a black chart background the text and the frame of missing cells switch to white
            // so they stay visible.
            if (ChartControl.BackColor.ToArgb() == Color.Black.ToArgb()) {
                textColor = Color.White;
                missingFramePen = new Pen(Color.White);
            }
            textBrush = new SolidBrush(textColor);
            VARangeBrush = new SolidBrush(Color.Yellow);
            HighRangeBrush = new SolidBrush(Color.Red);
            LowRangeBrush = new SolidBrush(Color.Blue);
            POCRangeBrush = new SolidBrush(Color.Green);
            GrayBrush = new SolidBrush(Color.LightGray);
            // An opaque value area colour gets alpha 48 so the cells beneath remain readable.
            if (valueAreaColor.A == 255) { valueAreaColor = Color.FromArgb(48, valueAreaColor); }
            valueAreaBrush = new SolidBrush(valueAreaColor);
            framePen = new Pen(frameColor);
            totalsGridPen = new Pen(Color.Black);
            // Row height follows the font. Example: a font height of 14.3 pixels rounds up to 15,
            // giving 14.
            bestRowHeight = (int)Math.Ceiling(textFont.GetHeight()) - 1;
            // The casts rely on ValueMode values 0 to 7 matching CellValueMode.
            valueMode = (CellValueMode)DefaultViewType;
            priceActionBarValueMode = (CellValueMode)DefaultPriceActionViewType;
            // ChartPaint draws the logo after each chart paint; OnTermination removes this
            // handler.
            ChartControl.AfterPaint += new PaintEventHandler(this.ChartPaint);
            // Must come after the totals list, fonts and row height are set, since UpdateLayout
            // builds renderers from them and, in cell mode, sets BarSpace to the renderer width.
            UpdateLayout();
            ChartControl.ChartPanel.Invalidate();
            hasLicense = true;
            log("Completed 1st time run");
            debug = 1.3;
            initCompleted = true;
            return debug;
        }

        /// <summary>
        /// Keeps the latest ask and bid for real-time trade classification. An event identical in
        /// price, volume and type to the previous one is dropped.
        /// </summary>
        protected override void OnMarketData(MarketDataEventArgs e) {
            if (lastEvent_Price == e.Price && lastEvent_Volume == e.Volume && lastEvent_Type == e.MarketDataType) return;
            lastEvent_Price = e.Price; lastEvent_Volume = e.Volume; lastEvent_Type = e.MarketDataType;

            if (tsDebug)
                LogTSEvent("MD", e.Time, e.MarketDataType, e.Price, e.Volume);
            // Only ask and bid events change state here; trades arrive through the secondary
            // series in DeltaUpdateBar.
            if (e.MarketDataType == MarketDataType.Ask) {
                this.askPrice = e.Price;
            } else if (e.MarketDataType == MarketDataType.Bid) {
                this.bidPrice = e.Price;
            }
        }

        private void DoLoadHistory() {
        }

        /// <summary>
        /// Converts a price to a row index, rounding half away from zero. Example: TickSize 0.25
        /// and PricesPerRow 2 give 0.5 per row, so 100.25 becomes 200.5 and rounds to row 201.
        /// </summary>
        private int Tick(double price) {
            return (int)Math.Round(price / (TickSize * PricesPerRow), MidpointRounding.AwayFromZero);
        }
        #endregion

        #region Plot methods

        /// <summary>
        /// Chooses the vertical price range so each row is about bestRowHeight pixels. It scans
        /// visible bars from newest to oldest until their combined range would overflow the panel,
        /// centres on what fits and adds room below for the bottom totals area.
        /// </summary>
        public override void GetMinMaxValues(ChartControl chartControl, ref double min, ref double max) {
            // Before the first Plot the bounds are empty, so the platform's default range is used.
            if (bounds.Height <= 0) {
                base.GetMinMaxValues(chartControl, ref min, ref max);
                return;
            }
            Bars bars = BarsArray[0];
            double newMin = min;
            double newMax = max;
            double newMin_History = min;
            double newMax_History = max;
            // Index of the first bar the chart paints; slot i holds bar lastBarVisible plus i.
            int lastBarVisible = ChartControl.LastBarPainted - ChartControl.BarsPainted + 1;

            int barIdxStart = 0;
            int barSpace = ChartControl.BarSpace;
            // Slots hidden under the left area are skipped. Example: left width 257 and bar space
            // 48 give 5.
            barIdxStart = (int)Math.Floor((double)leftSideWidth / barSpace);
            // this will happen if left column is so wide
            if (barIdxStart >= ChartControl.BarsPainted) {
                barIdxStart = Math.Max(ChartControl.BarsPainted - 3, 0);
            }

            int footprintHeight = bounds.Height - bottomSideHeight;
            // Price span that fits the footprint height at bestRowHeight per row, with about 10
            // percent margin. Example: 450 px, row 14 px, 0.25 per row: 450/1.1/14 × 0.25 ≈ 7.3.
            double footprintHeightRange = PricesPerRow * TickSize * (footprintHeight / 1.1) / bestRowHeight;
            debug = 2.2;
            int maxBarsPainted = ChartControl.BarsPainted;
            for (int i = maxBarsPainted; i >= barIdxStart; i--) {
                debug = 2.3;
                int local_CurrentBar = lastBarVisible + i;
                if (local_CurrentBar < 0 || local_CurrentBar >= bars.Count) {
                    continue;
                }
                IBar bar = bars.Get(local_CurrentBar);
                // The range before this bar is kept, so after a break it holds the largest range
                // that still fitted.
                newMin_History = newMin;
                newMax_History = newMax;
                newMax = Math.Max(newMax, bar.High);
                newMin = Math.Min(newMin, bar.Low);
                // Once the visible bars span the available height, older bars are not added.
                if (newMax - newMin >= footprintHeightRange) {
                    break;
                }
            }
            double center = (newMax + newMin) / 2;
            // Converts the bottom area's pixel height into price units. Example: 150 px bottom,
            // 7.3 span over 450 px gives about 2.43.
            double extraPlot = (bottomSideHeight * footprintHeightRange) / (footprintHeight);
            min = center - (footprintHeightRange / 2) - extraPlot;
            // The range that fitted must not be cut off below.
            min = Math.Min(min, newMin_History);
            max = min + footprintHeightRange;
            // If the window ends below the fitted high, it is shifted up so that high stays
            // visible.
            if (max < newMax_History) {
                max = newMax_History;
                min = max - footprintHeightRange - extraPlot;
            }
        }

        /// <summary>
        /// Alternative range calculation. When the visible bars span more than the panel holds it
        /// centres on the last visible close within their range; otherwise it centres on their
        /// midpoint clamped to the range of all bars seen. A NaN result falls back to the base
        /// range.
        /// </summary>
        public void GetMinMaxValues_OLD(ChartControl chartControl, ref double min, ref double max) {
            try {
                Bars bars = BarsArray[0];
                double newMin = min;
                double newMax = max;
                int lastBarVisible = ChartControl.LastBarPainted - ChartControl.BarsPainted + 1;
                double close = double.NaN;

                int barIdxStart = 0;
                int barSpace = ChartControl.BarSpace;
                barIdxStart = (int)Math.Floor((double)leftSideWidth / barSpace);
                if (barIdxStart >= ChartControl.BarsPainted) {
                    barIdxStart = Math.Max(ChartControl.BarsPainted - 3, 0);
                }
                debug = 2.2;
                for (int i = barIdxStart; i < ChartControl.BarsPainted; i++) {
                    debug = 2.3;
                    int local_CurrentBar = lastBarVisible + i;
                    if (local_CurrentBar >= 0 && local_CurrentBar < bars.Count) {
                        IBar bar = bars.Get(local_CurrentBar);
                        newMax = Math.Max(newMax, bar.High);
                        newMin = Math.Min(newMin, bar.Low);
                        close = bar.Close;
                    }
                }
                double rangeMin = barsMin;
                // At least ten rows of range are kept. Example: 0.25 ticks and one price per row
                // give 2.5.
                double rangeMax = Math.Max(barsMax, rangeMin + 10 * TickSize * PricesPerRow);
                double visibleRange = Math.Max(newMax - newMin, 10 * TickSize * PricesPerRow);
                double footprintHeightRange = PricesPerRow * TickSize * (bounds.Height / 1d) / bestRowHeight;
                double localMin;
                double localMax;
                if (footprintHeightRange < visibleRange) {
                    localMin = Math.Min(Math.Max(close - footprintHeightRange / 2, newMin), newMax - footprintHeightRange);
                    localMax = Math.Min(close + footprintHeightRange / 2, newMax);
                } else {
                    double center = (newMax + newMin) / 2;
                    localMin = Math.Min(Math.Max(center - footprintHeightRange / 2, rangeMin), rangeMax - footprintHeightRange);
                    localMax = Math.Min(center + footprintHeightRange / 2, rangeMax);
                }
                max = localMax;
                min = localMin;

                if (Double.IsNaN(min) || Double.IsNaN(max)) {
                    min = Double.MaxValue;
                    max = Double.MinValue;
                    base.GetMinMaxValues(chartControl, ref min, ref max);
                }
            } catch (Exception ex) {
                LogException("GetMinMax", ex);
                throw;
            }
        }

        /// <summary>
        /// Draws the whole footprint under the model lock: grid lines, a first pass of cells and
        /// candle strips, a second pass of overlays, the left area, the bottom totals with their
        /// titles, value area bands, plot objects and the background message. Any exception is
        /// logged with the last progress marker and rethrown.
        /// </summary>
        public override void Plot(Graphics graphics, Rectangle bounds, double min, double max) {
            try {
                Bars bars = BarsArray[0];
                // Without a license only the plot objects are drawn.
                if (hasLicense == false) { if (po != null) po.Plot(graphics, bounds, min, max); return; }

                debug = 1.1;
                // Stored for GetY and GetMinMaxValues, which read them outside this call.
                this.bounds = bounds;
                this.min = min;
                this.max = max;
                if (bars != null && model != null && initCompleted) {
                    Value.Get(Count - 1);

                    // An infinite minimum means no range is known yet; a repaint is requested and
                    // nothing is drawn.
                    if (Double.IsInfinity(min)) {
                        ChartControl.ChartPanel.Invalidate();
                        return;
                    }
                    // PFGTickHandler takes the same lock, so deltas and cells are not changed
                    // during drawing.
                    lock (model) {
                        // Deltas are brought up to date before any renderer reads them.
                        model.CalcDelta();
                        if (model.maxVolumeCell > 10000000 && Instrument.MasterInstrument.InstrumentType == Cbi.InstrumentType.Stock)
                            cellFormatMillions = true;

                        #region Plot DATA
                        Rectangle drawBounds = new Rectangle();
                        RectangleF textBounds = new RectangleF();
                        int barSpace = ChartControl.BarSpace;
                        // Slot index of the last bar counted as real; with CalculateOnBarClose the
                        // still-forming last bar is left out.
                        int lastRealBarIdx = CalculateOnBarClose ? ChartControl.BarsPainted - 2 : ChartControl.BarsPainted - 1;
                        int barIdxEnd = lastRealBarIdx;
                        // The action bar takes the slot after the last real bar.
                        if (ShowActionBar) {
                            barIdxEnd++;
                        }
                        int firstVisibleBar = ChartControl.LastBarPainted - ChartControl.BarsPainted + 1;
                        debug = 1.2;
                        if (drawGrid) {
                            // One line per row boundary; GetY(priceTick + 1) is the top edge of
                            // row priceTick.
                            for (int priceTick = Tick(min); priceTick < Tick(max); priceTick++) {
                                int tickY = GetY(priceTick + 1);
                                graphics.DrawLine(GridLinePen, bounds.X, tickY, bounds.X + bounds.Width, tickY);
                            }
                        }

                        debug = 1.21;
                        // First slot whose cells can be seen right of the left area. Example:
                        // width 800, bar space 48, left width 257: (800 − 24 − 257)/48 = 10.8,
                        // rounded up to 11, so with lastRealBarIdx 20 drawing starts at slot 10.
                        int barIdxStart = lastRealBarIdx + 1 - (int)Math.Ceiling((bounds.Width - barSpace / 2d - leftSideWidth) / barSpace);
                        Rectangle cellArea = new Rectangle();
                        cellArea.X = bounds.X + leftSideWidth;
                        cellArea.Y = bounds.Y;
                        cellArea.Height = bounds.Height;
                        cellArea.Width = bounds.Width - leftSideWidth;
                        // Clipping keeps wide cells from drawing over the left area.
                        graphics.SetClip(cellArea);
                        int cw = drawCandleBars == ColoredBars.None ? 0 : setupCandleWidth;
                        debug = 1.22;
                        if (showCells) {
                            // First pass, newest slot to oldest. A negative bar index ends the
                            // loop because every older slot is negative too.
                            for (int i = barIdxEnd; i >= barIdxStart; i--) {
                                ICellRender cellRender = this.cellRender;
                                int barSize = barSpace - cw;
                                int local_CurrentBar = firstVisibleBar + i;
                                if (local_CurrentBar < 0 || cellRender == null) {
                                    break;
                                }
                                debug = 1.221;
                                // Index bars.Count is the action bar slot; anything beyond it is
                                // skipped.
                                if (local_CurrentBar > bars.Count) {
                                    continue;
                                }
                                if (local_CurrentBar == bars.Count && !ShowActionBar) {
                                    continue;
                                }
                                VolumeFootprintModel.Bar modelBar;
                                IBar baseBar;

                                // The action bar serves as both price bar and footprint bar and is
                                // drawn with its own renderer and width.
                                if (local_CurrentBar == bars.Count) {
                                    debug = 1.222;
                                    baseBar = model.actionBar;
                                    modelBar = model.actionBar;
                                    cellRender = priceActionBarCellRender;
                                    barSize = cellRender.Width - cw;
                                } else {
                                    debug = 1.223;
                                    baseBar = bars.Get(local_CurrentBar);
                                    modelBar = model[local_CurrentBar];
                                }

                                bool barSizeDivided = false;
                                debug = 1.23;
                                int barSize2 = barSize / 2;
                                debug = 1.24;
                                drawBounds.X = GetX(barSpace, i, local_CurrentBar);
                                if (drawGrid) {
                                    // An extra line at the right edge of the previous slot marks
                                    // off the action bar, which GetX shifts 10 pixels right.
                                    if (local_CurrentBar == bars.Count && ShowActionBar) { // extra grid for action bar separation
                                        int extraGridX = GetX(barSpace, i - 1, local_CurrentBar - 1) + barSpace;
                                        graphics.DrawLine(GridLinePen, extraGridX, bounds.Y, extraGridX, bounds.Y + bounds.Height);
                                    }
                                    graphics.DrawLine(GridLinePen, drawBounds.X, bounds.Y, drawBounds.X, bounds.Y + bounds.Height);
                                }

                                // Without a candle strip the cells start at the slot's left edge;
                                // otherwise the candle is drawn there first and the cells start cw
                                // pixels to its right.
                                if (!barSizeDivided && drawCandleBars == ColoredBars.None) {
                                    drawBounds.X = GetX(barSpace, i, local_CurrentBar);
                                } else {
                                    drawBounds.Width = cw;
                                    if (barSizeDivided) {
                                        drawBounds.X = GetX(barSpace, i, local_CurrentBar) + barSize2;
                                    }
                                    DrawCandle(graphics, drawBounds, baseBar);
                                    if (barSizeDivided) {
                                        drawBounds.X = GetX(barSpace, i, local_CurrentBar);
                                    } else {
                                        drawBounds.X = GetX(barSpace, i, local_CurrentBar) + cw;
                                    }
                                }

                                // Split renderers draw the left half here and the right half
                                // through Draw_RightSplit.
                                if (cellRender.SplitMode) {
                                    drawBounds.Width = barSize2;
                                } else {
                                    drawBounds.Width = barSize;
                                }
                                debug = 1.41;
                                textBounds.X = drawBounds.X;
                                textBounds.Width = drawBounds.Width;
                                debug = 1.411;

                                // Cells are drawn when both the model bar and the price bar exist,
                                // or when the model bar has received real-time data.
                                if (BarHasData(modelBar, baseBar) || (modelBar != null && modelBar.updatedInRealTime)) {
                                    // The session bar gives the renderers session-wide context;
                                    // without one the bar's cells are not drawn.
                                    VolumeFootprintModel.SessionBar sessionBar = model.GetSessionBar(modelBar.time);
                                    debug = 1.5;
                                    if (sessionBar != null) {
                                        // Cells are indexed by row number from topCell upward, so
                                        // GetY(y + 1) to GetY(y) spans exactly row y.
                                        int cellEnd = modelBar.topCell + modelBar.cells.Count;
                                        for (int y = modelBar.topCell; y < cellEnd; y++) {
                                            debug = 1.6;
                                            VolumeFootprintModel.Cell cell = modelBar[y];
                                            drawBounds.Y = GetY(y + 1);
                                            drawBounds.Height = GetY(y) - drawBounds.Y;
                                            textBounds.Y = drawBounds.Y;
                                            textBounds.Height = drawBounds.Height;

                                            debug = 45.71;
                                            // Each renderer chooses which cell value it shows and
                                            // colours by.
                                            long cellVolume = cellRender.GetValue(cell, y);
                                            debug = 45.72;
                                            debug = 45.73;
                                            cellRender.Draw(sessionBar, modelBar, cell, graphics, drawBounds, textBounds, cellVolume);
                                            debug = 45.74;
                                            // The right half starts after the left half and ends
                                            // at the slot's right edge; afterwards the left-half
                                            // geometry is restored for the next row.
                                            if (cellRender.SplitMode) {
                                                drawBounds.X = GetX(barSpace, i, local_CurrentBar) + barSize2 + cw;
                                                drawBounds.Width = GetX(barSpace, i, local_CurrentBar) + barSize + cw - drawBounds.X;
                                                textBounds.X = drawBounds.X;
                                                textBounds.Width = drawBounds.Width;
                                                cellRender.Draw_RightSplit(sessionBar, modelBar, cell, graphics, drawBounds, textBounds, cellVolume);
                                                drawBounds.Width = barSize2;
                                                if (barSizeDivided) {
                                                    drawBounds.X = GetX(barSpace, i, local_CurrentBar);
                                                } else {
                                                    drawBounds.X = GetX(barSpace, i, local_CurrentBar) + cw;
                                                }
                                                textBounds.X = drawBounds.X;
                                                textBounds.Width = drawBounds.Width;
                                            }
                                            debug = 1.74;
                                        }
                                    }
                                }
                                Pen candlePen = CandleOutlinePen;
                                if (!BarHasExactData(modelBar, baseBar)) {
                                    candlePen = CandleOutlinePen;
                                }
                                if (candlePen.Color != Color.Empty) {
                                    debug = 1.81;
                                    // The outline runs from the row of the bar's high down to the
                                    // row of its low.
                                    drawBounds.Y = GetY(Tick(baseBar.High) + 1);
                                    drawBounds.Height = GetY(Tick(baseBar.Low)) - drawBounds.Y;

                                    debug = 1.82;
                                    graphics.DrawRectangle(candlePen, drawBounds);

                                    debug = 1.83;
                                    // In split mode the outline is drawn around each half
                                    // separately.
                                    if (cellRender.SplitMode) {
                                        drawBounds.X = GetX(barSpace, i, local_CurrentBar) + barSize2 + cw;
                                        drawBounds.Width = GetX(barSpace, i, local_CurrentBar) + barSize + cw - drawBounds.X;
                                        graphics.DrawRectangle(candlePen, drawBounds);
                                        drawBounds.Width = barSize2;
                                        if (barSizeDivided) {
                                            drawBounds.X = GetX(barSpace, i, local_CurrentBar);
                                        } else {
                                            drawBounds.X = GetX(barSpace, i, local_CurrentBar) + cw;
                                        }
                                        debug = 1.84;
                                    }
                                    debug = 1.85;
                                }
                            }
                            debug = 1.75;
                            // second pass
                            for (int i = barIdxEnd; i >= barIdxStart; i--) {
                                ICellRender cellRender = this.cellRender;
                                int barSize = barSpace - cw;
                                int local_CurrentBar = firstVisibleBar + i;
                                if (local_CurrentBar < 0 || cellRender == null) {
                                    break;
                                }
                                if (local_CurrentBar > bars.Count) {
                                    continue;
                                }
                                if (local_CurrentBar == bars.Count && !ShowActionBar) {
                                    continue;
                                }
                                IBar baseBar;
                                VolumeFootprintModel.Bar modelBar;
                                if (local_CurrentBar == bars.Count) {
                                    baseBar = model.actionBar;
                                    modelBar = model.actionBar;
                                    cellRender = priceActionBarCellRender;
                                    barSize = cellRender.Width - cw;
                                } else {
                                    baseBar = bars.Get(local_CurrentBar);
                                    modelBar = model[local_CurrentBar];
                                }
                                int barSize2 = barSize / 2;
                                drawBounds.X = GetX(barSpace, i, local_CurrentBar);
                                bool barSizeDivided = false;
                                if (!cellRender.SplitMode && drawCandleBars == ColoredBars.None) {
                                    drawBounds.X = GetX(barSpace, i, local_CurrentBar);
                                } else if (barSizeDivided) {
                                    drawBounds.X = GetX(barSpace, i, local_CurrentBar);
                                } else {
                                    drawBounds.X = GetX(barSpace, i, local_CurrentBar) + cw;
                                }
                                if (cellRender.SplitMode) {
                                    drawBounds.Width = barSize2;
                                } else {
                                    drawBounds.Width = barSize;
                                }
                                if (BarHasData(modelBar, baseBar) || (modelBar != null && modelBar.updatedInRealTime)) {
                                    VolumeFootprintModel.SessionBar sessionBar = model.GetSessionBar(modelBar.time);
                                    int cellEnd = modelBar.topCell + modelBar.cells.Count;
                                    for (int y = modelBar.topCell; y < cellEnd; y++) {
                                        debug = 1.6;
                                        VolumeFootprintModel.Cell cell = modelBar[y];
                                        drawBounds.Y = GetY(y + 1);
                                        drawBounds.Height = GetY(y) - drawBounds.Y;
                                        textBounds.Y = drawBounds.Y;
                                        textBounds.Height = drawBounds.Height;
                                        debug = 44.71;
                                        long cellVolume = cellRender.GetValue(cell, y);
                                        debug = 44.72;
                                        // The boolean tells the renderer whether it is drawing the
                                        // right half of a split cell.
                                        cellRender.DrawPass2(sessionBar, modelBar, cell, false, graphics, drawBounds, textBounds, cellVolume);
                                        debug = 44.73;
                                        if (cellRender.SplitMode) {
                                            drawBounds.X = GetX(barSpace, i, local_CurrentBar) + barSize2 + cw;
                                            drawBounds.Width = GetX(barSpace, i, local_CurrentBar) + barSize + cw - drawBounds.X;
                                            cellRender.DrawPass2(sessionBar, modelBar, cell, true, graphics, drawBounds, textBounds, cellVolume);
                                            drawBounds.Width = barSize2;
                                            if (barSizeDivided) {
                                                drawBounds.X = GetX(barSpace, i, local_CurrentBar);
                                            } else {
                                                drawBounds.X = GetX(barSpace, i, local_CurrentBar) + cw;
                                            }
                                        }
                                    }
                                }
                            }
                            debug = 1.76;
                            debug = 1.8;
                        }
                        #endregion
                        // The left area is clipped to stop above the bottom totals.
                        if (showLeftSideArea) {
                            Rectangle leftArea = new Rectangle();
                            leftArea.X = bounds.X;
                            leftArea.Y = bounds.Y;
                            leftArea.Height = bounds.Height - bottomSideHeight;
                            leftArea.Width = leftSideWidth;
                            graphics.SetClip(leftArea);
                            leftArea.Height -= 1;
                            leftArea.Width -= 1;
                            debug = 1.81;
                            drawBounds.X = leftArea.X;
                            drawBounds.Width = leftArea.Width;
                            // Without cells the area is cleared with the chart background first.
                            if (!showCells) {
                                graphics.FillRectangle(backBrush, leftArea);
                            }
                            // The left columns show totals for the session of the last real
                            // visible bar, or of the last bar when that slot lies past the end.
                            int local_CurrentBar = firstVisibleBar + lastRealBarIdx;

                            if (local_CurrentBar >= 0) {
                                IBar baseBar;
                                if (local_CurrentBar >= bars.Count) {
                                    baseBar = bars.Get(bars.Count - 1);
                                } else {
                                    baseBar = bars.Get(local_CurrentBar);
                                }
                                DateTime sessionTime = baseBar.Time;
                                // One left row per visible price row; rows outside the panel or
                                // inside the bottom area are not drawn.
                                for (int y = Tick(min); y < Tick(max); y++) {
                                    debug = 1.82;
                                    drawBounds.Y = GetY(y + 1);
                                    if (drawBounds.Y > bounds.Top - bestRowHeight && drawBounds.Y < bounds.Height - bottomSideHeight) {
                                        drawBounds.Height = GetY(y) - drawBounds.Y;
                                        debug = 1.83;
                                        DrawLeftArea(graphics, drawBounds, sessionTime, y);
                                        debug = 1.84;
                                    }
                                }
                            }
                            debug = 1.101;
                            leftArea.X = bounds.X;
                            leftArea.Y = bounds.Y + bounds.Height + 1;
                            leftArea.Width = leftSideWidth - 30;
                            leftArea.Height = 22;
                        }
                        if (showTotalBottomArea) {
                            debug = 1.104;
                            Rectangle rectBottom = new Rectangle();
                            rectBottom.X = bounds.X + leftSideWidth;
                            rectBottom.Y = bounds.Y + bounds.Height - bottomSideHeight;
                            rectBottom.Height = bottomSideHeight;
                            rectBottom.Width = bounds.Width - leftSideWidth;
                            graphics.SetClip(rectBottom);
                            debug = 5.2;
                            graphics.FillRectangle(totalsBackground, rectBottom);

                            debug = 1.105;
                            // One separator line per totals row across the whole bottom area.
                            for (int i = 0; i < bottomColumnsList.Count; i++) {
                                int tY = GetBottomY(bounds, i);
                                graphics.DrawLine(totalsGridPen, rectBottom.X, tY, rectBottom.X + rectBottom.Width, tY);
                            }
                            debug = 1.106;
                            drawBounds.Width = rectBottom.Width;
                            // Per-bar totals, using the same slot walk and action bar rules as the
                            // cell passes.
                            for (int i = barIdxEnd; i >= barIdxStart; i--) {
                                int local_CurrentBar = firstVisibleBar + i;
                                if (local_CurrentBar < 0) {
                                    break;
                                }
                                int actionBarWidth = barSpace;
                                if (local_CurrentBar > bars.Count) {
                                    continue;
                                }
                                if (local_CurrentBar == bars.Count && !ShowActionBar) {
                                    continue;
                                }
                                IBar baseBar;
                                VolumeFootprintModel.Bar modelBar;

                                if (local_CurrentBar == bars.Count) {
                                    baseBar = model.actionBar;
                                    modelBar = model.actionBar;
                                    actionBarWidth = priceActionBarCellRender.Width;
                                } else {
                                    baseBar = bars.Get(local_CurrentBar);
                                    modelBar = model[local_CurrentBar];
                                }

                                debug = 1.107;
                                if (BarHasData(modelBar, baseBar) || ((modelBar != null) && modelBar.updatedInRealTime)) {
                                    debug = 1.108;
                                    DrawBottomArea(graphics, bounds, barSpace, actionBarWidth,
                                        i, local_CurrentBar, modelBar);
                                }
                            }
                            debug = 1.109;
                            // Row titles are drawn in the left part of the bottom area, one per
                            // bottom row.
                            if (showLeftSideArea) {
                                Rectangle leftTotalsArea = new Rectangle();
                                leftTotalsArea.X = bounds.X;
                                leftTotalsArea.Y = rectBottom.Y;
                                leftTotalsArea.Height = rectBottom.Height;
                                leftTotalsArea.Width = leftSideWidth;
                                graphics.SetClip(leftTotalsArea);
                                drawBounds.X = bounds.X;
                                drawBounds.Height = bestRowHeight;
                                drawBounds.Width = leftSideWidth - 1;

                                int row = 0;
                                foreach (ICellRender cellRender in leftTotalsColumnsList) {
                                    debug = 1.93;
                                    drawBounds.Y = GetBottomY(bounds, row);
                                    DrawLeftAreaTotals(graphics, drawBounds, row, cellRender);
                                    row++;
                                }
                            }
                        }
                        debug = 1.11;
                        dbg = 90;
                        if (plotValueArea) {
                            dbg = 91;
                            // Value area bands are clipped to the cell area so they cover neither
                            // the left area nor the totals.
                            Rectangle nRectBounds = new Rectangle(bounds.X + leftSideWidth, bounds.Y, bounds.Width - leftSideWidth, bounds.Height - bottomSideHeight);
                            graphics.SetClip(nRectBounds);
                            dbg = 92;
                            PlotVALine(phVAH, graphics, bounds, min, max, VAColor);
                            PlotVALine(phVAL, graphics, bounds, min, max, VAColor);
                            PlotVALine(phPOC, graphics, bounds, min, max, POCColor);
                            dbg = 93;
                        }
                        dbg = 94.1;
                        debug = 1.111;
                        if (po != null) po.Plot(graphics, bounds, min, max);
                        // Clipping is reset so the background message can be centred over the
                        // whole panel.
                        graphics.SetClip(bounds);
                        PlotBackgroundMessage(graphics, bounds.X + bounds.Width / 2, bounds.Y + (bounds.Height - bottomSideHeight) / 2);
                    }
                    return;
                }
            } catch (Exception ex) {
                LogException(string.Format("Plot {0}", debug), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Draws the candle strip for one bar in the style chosen by DrawCandleBars.
        /// </summary>
        private void DrawCandle(Graphics graphics, Rectangle rect, IBar baseBar) {
            if (drawCandleBars == ColoredBars.HighLowPlot) {
                Brush candleBrush;
                double high, low;

                // The open-to-close body is coloured by direction; an equal open and close uses
                // the doji brush.
                if (baseBar.Open < baseBar.Close) {
                    high = baseBar.Close;
                    low = baseBar.Open;
                    candleBrush = upBarBrush;
                } else if (baseBar.Open > baseBar.Close) {
                    high = baseBar.Open;
                    low = baseBar.Close;
                    candleBrush = downBarBrush;
                } else {
                    high = baseBar.Open;
                    low = baseBar.Close;
                    candleBrush = dojiBarBrush;
                }
                DrawVerticalBar(graphics, rect, high, low, candleBrush);
                return;
            }

            // Box style: bands around the bar's midpoint. Example: low 100, high 101, TickSize
            // 0.25 give size 1.25 and midpoint 100.5; Q1 becomes 100.8125, Q3 100.1875, Q98 101
            // and Q02 100, each drawn on the row it falls into.
            if (drawCandleBars == ColoredBars.BoxPlot) {
                double bl = baseBar.Low;
                double bh = baseBar.High; //high price of the bar
                double barSize = bh - bl + TickSize;
                double midPoint = (baseBar.High + baseBar.Low) / 2;
                double barQ1 = Math.Min(bh, midPoint + barSize * 0.25);
                double barQ3 = Math.Max(bl, midPoint - barSize * 0.25);
                double barQ98 = Math.Min(bh, midPoint + barSize * 0.4);
                double barQ02 = Math.Max(bl, midPoint - barSize * 0.4);
                DrawVerticalBar(graphics, rect, baseBar.High, barQ1, HighRangeBrush);
                DrawVerticalBar(graphics, rect, barQ3, baseBar.Low, LowRangeBrush);
                DrawVerticalBar(graphics, rect, barQ1, barQ3, VARangeBrush);
                DrawVerticalBar(graphics, rect, midPoint, midPoint, POCRangeBrush);
                DrawVerticalBar(graphics, rect, barQ98, barQ98, GrayBrush);// 0.98 point
                DrawVerticalBar(graphics, rect, barQ02, barQ02, GrayBrush);// 0.02 point
                return;
            }
            // Upper part from high to close in one brush, lower part from close to low in another.
            if (drawCandleBars == ColoredBars.HighLowClosePlot) {
                DrawVerticalBar(graphics, rect, baseBar.High, baseBar.Close, HighRangeBrush);
                DrawVerticalBar(graphics, rect, baseBar.Close, baseBar.Low, LowRangeBrush);
                return;
            }
        }
        /// <summary>
        /// Snaps the span to whole rows: it covers rows Tick(low) to Tick(high) inclusive, so an
        /// equal high and low fills exactly one row.
        /// </summary>
        private void DrawVerticalBar(Graphics graphics, Rectangle rect, double high, double low, Brush candleBrush) {
            rect.Y = GetY(Tick(high) + 1);
            rect.Height = GetY(Tick(low)) - rect.Y;
            graphics.FillRectangle(candleBrush, rect);
            graphics.DrawRectangle(framePen, rect);
        }

        /// <summary>
        /// Fills a translucent box across each visible slot on the row that holds the series value
        /// for that bar.
        /// </summary>
        void PlotVALine(DataSeries ds, Graphics graphics, Rectangle bounds, double min, double max, Color color) {
            Bars bars = BarsArray[0];
            int barSpace = ChartControl.BarSpace;
            base.ChartControl.ChartStyle.GetBarPaintWidth(base.ChartControl.BarWidth);
            Brush brush = new SolidBrush(Color.FromArgb(96, color));
            Rectangle rect = new Rectangle();
            for (int j = base.ChartControl.BarsPainted; j >= 0; j--) {
                // Bar index of slot j shifted by the indicator's Displacement.
                int barIdx = (base.ChartControl.LastBarPainted - base.ChartControl.BarsPainted) + 1 + j - base.Displacement;
                // Bars inside the BarsRequired warm-up are skipped unless the chart is set to show
                // them.
                if (base.ChartControl.ShowBarsRequired || ((barIdx - base.Displacement) >= base.BarsRequired)) {
                    if ((barIdx >= 0) && (barIdx < bars.Count)) {
                        double close = ds.Get(barIdx);
                        int y = this.Tick(close);
                        rect.X = this.GetX(barSpace, j, barIdx);
                        rect.Width = barSpace;
                        rect.Y = this.GetY(y + 1) + 1;
                        rect.Height = this.GetY(y) - rect.Y;
                        graphics.FillRectangle(brush, rect);
                    }
                }
            }
            // The brush is created on every call and released here.
            brush.Dispose();
        }
        /// <summary>
        /// True when both the model bar and the price bar exist.
        /// </summary>
        private bool BarHasData(VolumeFootprintModel.Bar bar, IBar baseBar) {
            return bar != null && baseBar != null;
        }

        /// <summary>
        /// True only when the model's volume matches the price bar's volume and its rows run
        /// exactly from the low row to the high row.
        /// </summary>
        private bool BarHasExactData(VolumeFootprintModel.Bar bar, IBar baseBar) {
            return bar != null && baseBar != null && bar.volume == baseBar.Volume && bar.topCell == Tick(baseBar.Low) && bar.topCell + bar.cells.Count - 1 == Tick(baseBar.High);
        }

        private void PlotBackgroundMessage(Graphics graphics, int X, int Y) {
            if (backgroundMessage != null) {
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                graphics.DrawString(backgroundMessage, backgroundMessageFont, backgroundMessageBrush, X, Y, format);
            }
        }

        /// <summary>
        /// Left pixel of slot i. The last painted slot is placed half a bar space left of the
        /// canvas's right margin and each earlier slot one bar space further left. The action bar
        /// slot gets an extra 10 pixels.
        /// </summary>
        int GetX(int barSpace, int i, int idx) {
            Bars bars = BarsArray[0];
            int x = (ChartControl.CanvasRight - ChartControl.BarMarginRight) - barSpace / 2 - (ChartControl.BarsPainted - 1) * ChartControl.BarSpace;
            x += i * ChartControl.BarSpace;
            if (idx >= bars.Count) {
                x += 10; // action bar
            }
            return x;
        }
        /// <summary>
        /// Maps a row boundary to a pixel. Row t spans prices (t − 0.5) to (t + 0.5) rows, so
        /// GetY(t) is its bottom and GetY(t + 1) its top. Example: min 100, max 110, 500 px, 0.25
        /// per row: t = 404 gives (100.875 − 100)/10 × 500 = 43.75, so y = 500 − 43.75 → 456.
        /// </summary>
        int GetY(int tick) {
            return (int)(bounds.Y + bounds.Height - ((tick - 0.5) * TickSize * (PricesPerRow) - min) / NinjaTrader.Gui.Chart.ChartControl.MaxMinusMin(max, min) * (float)bounds.Height);
        }

        /// <summary>
        ///  we need to find y for this particular bottom row
        /// </summary>
        int GetBottomY(Rectangle bounds, int row) {
            // Row 0 is the lowest totals row. Example: height 600, 10 rows of 15 px: row 0 → 600 −
            // 150 + 135 = 585. Because UpdateLayout reverses the list, the first total it adds
            // ends up on top.
            return (int)(bounds.Y + bounds.Height - bottomSideHeight + bestRowHeight * (bottomColumnsList.Count - row - 1));
        }

        /// <summary>
        /// Receives history from a tick feed. A non-negative price is a trade added to the model
        /// under the lock; -1 shows a loading message for the trade's hour, and any other negative
        /// value clears the message.
        /// </summary>
        private void PFGTickHandler(DateTime time, double last, double bid, double ask, int volume) {
            if (last >= 0) {
                lock (model) {
                    model.UpdateHist(time, last, volume, bid, ask);
                }
            } else {
                if (last == -1) {
                    DateTime dayDate = time.Date.AddHours(time.Hour);
                    backgroundMessage = string.Format("Loading History\n{0}", dayDate);
                } else {
                    backgroundMessage = null;
                }
                log("Show progress message {0}", backgroundMessage);
                ChartControl.ChartPanel.Invalidate();
            }
        }

        /// <summary>
        /// Sets or clears the overlay text and requests a repaint so it appears at once.
        /// </summary>
        private void SetBackgroundMessage(string msg) {
            backgroundMessage = msg;
            ChartControl.ChartPanel.Invalidate();
        }

        /// <summary>
        /// Rebuilds renderers and geometry from valueMode, priceActionBarValueMode and
        /// totalFieldList. The left width must be known before the bottom titles are built, because
        /// TitleCellRender takes leftSideWidth as its width. Every bottom row takes the current
        /// cell renderer's width.
        /// </summary>
        void UpdateLayout() {
            cellRender = GetCellRender(valueMode, tsValueTypeMenu);
            priceActionBarCellRender = GetCellRender(priceActionBarValueMode, tsPriceActionBarValueTypeMenu);

            leftColumnsList.Clear();
            if (showLeftSideArea) {
                // Column order here is the left-to-right drawing order; types not in
                // totalFieldList are left out.
                AddLeftTotal(new PriceCellRender(this, 64), TotalType.LeftPrice);
                AddLeftTotal(new RowVolumeCellRender(this, 64), TotalType.LeftVolume);
                AddLeftTotal(new VolumeHistogramSplitCellRender(this, 128), TotalType.LeftHistogram);
                int bodyWidth = 0;
                foreach (ICellRender cellRender in leftColumnsList) {
                    bodyWidth += cellRender.Width;
                }
                leftSideWidth = bodyWidth + 1;
            } else {
                leftSideWidth = 0;
            }

            bottomColumnsList.Clear();
            leftTotalsColumnsList.Clear();
            if (showTotalBottomArea) {
                AddTotal(new SessionLetterCellRender(this, cellRender.Width), TotalType.SessionLetter);
                AddTotal(new BarAskCellRender(this, cellRender.Width), TotalType.Ask);
                AddTotal(new BarBidCellRender(this, cellRender.Width), TotalType.Bid);
                AddTotal(new BarDeltaCellRender(this, cellRender.Width), TotalType.Delta);
                AddTotal(new BarDeltaPCTCellRender(this, cellRender.Width), TotalType.DeltaPCT);

                AddTotal(new BarMaxDelta(this, cellRender.Width), TotalType.MaxDelta);
                AddTotal(new BarMinDelta(this, cellRender.Width), TotalType.MinDelta);
                AddTotal(new BarCumulativeDelta(this, cellRender.Width), TotalType.CumDelta);
                AddTotal(new BarCumulativeDeltaVolumeRatio(this, cellRender.Width), TotalType.CumDeltaVolumeRatio);
                AddTotal(new BarVolumeCellRender(this, cellRender.Width), TotalType.Volume);
                AddTotal(new BarCumulativeVolume(this, cellRender.Width), TotalType.CumVolume);
                // Height is taken before reversing; the reversal puts the first added row on top
                // and keeps the titles aligned with their rows.
                bottomSideHeight = bottomColumnsList.Count * bestRowHeight;
                bottomColumnsList.Reverse();
                leftTotalsColumnsList.Reverse();
            } else {
                bottomSideHeight = 0;
            }
            if (showCells) {
                // In cell mode each bar slot is exactly one renderer wide.
                ChartControl.BarSpace = cellRender.Width;
            }
        }

        /// <summary>
        /// Maps a view mode to a renderer and its pixel width, and updates the split button caption
        /// when a menu exists. A mode with no match returns null, and the cell passes in Plot then
        /// draw nothing.
        /// </summary>
        ICellRender GetCellRender(CellValueMode mode, ToolStripSplitButton menu) {
            // view type option are defined in settings
            ICellRender cellRender = null;
            if (menu != null) menu.Text = chartTypeName[(int)mode];
            if (mode == CellValueMode.BidAsk) {
                cellRender = new BidAskCellRender(this, 96);
            } else if (mode == CellValueMode.BidAskLadder) {
                cellRender = new BidAskLadderCellRender(this, 96);
            } else if (mode == CellValueMode.ColoredVolume) {
                cellRender = new ColoredVolumeCellRender(this, 64);
            } else if (mode == CellValueMode.Delta) {
                cellRender = new DeltaCellRender(this, 48);
            } else if (mode == CellValueMode.DeltaPCT) {
                cellRender = new DeltaPCTCellRender(this, 42);
            } else if (mode == CellValueMode.Histogram) {
                cellRender = new VolumeHistogramCellRender(this, 64);
            } else if (mode == CellValueMode.GraduatedVolume) {
                cellRender = new VolumeCellRender(this, 64);
            } else if (mode == CellValueMode.HighLowVolume) {
                cellRender = new HighLowVolumeCellRender(this, 64);
            } else if (mode == CellValueMode.Custom_Difference) {
                cellRender = new Custom_Difference_CellRender(this, 96);
            } else if (mode == CellValueMode.Custom_Total) {
                cellRender = new Custom_Total_CellRender(this, 48);
            }
            return cellRender;
        }

        /// <summary>
        /// Adds the data renderer and its title together, so index i of both lists stays the same
        /// row.
        /// </summary>
        void AddTotal(ICellRender render, TotalType type) {
            if (totalFieldList.Contains(type)) {
                bottomColumnsList.Add(render);
                leftTotalsColumnsList.Add(new TitleCellRender(this, chartTotalTypeNames[(int)type], leftSideWidth));
            }
        }
        void AddLeftTotal(ICellRender render, TotalType type) {
            if (totalFieldList.Contains(type)) {
                leftColumnsList.Add(render);
            }
        }

        /// <summary>
        /// Appends one real-time market data line to a log file under the user data folder. The
        /// lock on this instance serialises writes from different threads, and a write failure is
        /// only logged.
        /// </summary>
        internal void LogTSEvent(string prefix, DateTime time, MarketDataType dataType, double price, long volume) {
            lock (this) {
                try {
                    using (StreamWriter sw = new StreamWriter(Core.UserDataDir + "\\log\\realTime_DataLog.txt", true)) {
                        sw.WriteLine(string.Format("{0},{1},{2},{3},{4}", prefix + this.GetHashCode(), time.ToString("yyyy.MM.dd HH:mm:ss"), dataType, price, volume));
                    }
                } catch (Exception) { log("Failed to write to log file"); }
            }
        }

        /// <summary>
        /// Appends a trade line with its deltas to the data log; same locking and failure handling
        /// as LogTSEvent.
        /// </summary>
        internal void LogEvent(DateTime time, double price, int volume, double bid, double ask, int delta, int minDelta, int maxDelta) {
            lock (this) {
                try {
                    using (StreamWriter sw = new StreamWriter(Core.UserDataDir + "\\log\\VF_data.txt", true)) {
                        sw.WriteLine(string.Format("{0},{1},{2},{3},{4},{5},{6},{7}", time.ToString("yyyy.MM.dd HH:mm:ss"), price, volume, bid, ask, delta, minDelta, maxDelta));
                    }
                } catch (Exception) { log("Failed to write to log file"); }
            }
        }
        /// <summary>
        /// Appends the current primary bar's OHLCV and historical flag to the bar log.
        /// </summary>
        internal void LogBarEvent() {
            lock (this) {
                try {
                    using (StreamWriter sw = new StreamWriter(Core.UserDataDir + "\\log\\tsDataLog.txt", true)) {
                        sw.WriteLine(string.Format("{0};{1};{2};{3};{4};{5};{6}", Time[0].ToString("yyyy.MM.dd HH:mm:ss"), Open[0], High[0], Low[0], Close[0], Volume[0], Historical));
                    }
                } catch (Exception) { log("Exception, failed to write data"); }
            }
        }
        /// <summary>
        /// Appends a trade to a model log whose file name starts with the given prefix.
        /// </summary>
        internal void LogModelEvent(string prefix, DateTime time, double price, long volume, double bid, double ask) {
            lock (this) {
                try {
                    using (StreamWriter sw = new StreamWriter(Core.UserDataDir + string.Format("\\log\\{0}_tsModel.txt", prefix), true)) {
                        sw.WriteLine(string.Format("{0},{1},{2},{3},{4}", time.ToString("yyyy.MM.dd HH:mm:ss"), price, volume, bid, ask));
                    }
                } catch (Exception) { log("Exception, failed to write data"); }
            }
        }

        /// <summary>
        /// Draws the subclass logo in a framed box at the chart's top-left after each paint.
        /// </summary>
        private void ChartPaint(object sender, PaintEventArgs e) {
            SizeF logoSize = e.Graphics.MeasureString(LogoString, logoFont);
            Rectangle logoBounds = new Rectangle();
            logoBounds.X = 7;
            logoBounds.Y = 5;
            logoBounds.Width = (int)logoSize.Width;
            logoBounds.Height = (int)logoSize.Height + 2;
            e.Graphics.FillRectangle(backBrush, logoBounds);
            e.Graphics.DrawRectangle(framePen, logoBounds);
            e.Graphics.DrawString(LogoString, logoFont, textBrush, logoBounds.X + 2, logoBounds.Y + 2);
        }
        #endregion

        #region plot
        /// <summary>
        /// Draws one left-area row: each column is framed, then given the session bar's cell at
        /// this row, or null when the session has no bar. Columns are laid out left to right by
        /// their widths.
        /// </summary>
        private void DrawLeftArea(Graphics graphics, Rectangle bounds, DateTime sessionTime, int tick) {
            Rectangle drawBounds = new Rectangle();
            drawBounds.X = bounds.X;
            drawBounds.Y = bounds.Y;
            drawBounds.Height = bounds.Height;
            RectangleF textBounds = new RectangleF();
            textBounds.X = drawBounds.X;
            textBounds.Y = drawBounds.Y;
            textBounds.Height = drawBounds.Height;
            foreach (ICellRender cellRender in leftColumnsList) {
                drawBounds.Width = cellRender.Width;
                textBounds.Width = cellRender.Width;
                graphics.DrawRectangle(framePen, drawBounds);
                VolumeFootprintModel.Bar bar = model.GetSessionBar(sessionTime);
                VolumeFootprintModel.Cell cell = null;
                if (bar != null) {
                    cell = bar[tick];
                }
                long volumeValue = cellRender.GetValue(cell, tick);
                cellRender.Draw(null, bar, cell, graphics, drawBounds, textBounds, volumeValue);
                drawBounds.X += cellRender.Width;
                textBounds.X = drawBounds.X;
            }
        }
        /// <summary>
        /// Draws every bottom total row for one bar slot. Each renderer gets the bar as its cell
        /// argument and the row number, and nothing is drawn when the bar's session is not found.
        /// </summary>
        private void DrawBottomArea(Graphics graphics, Rectangle bounds, int barSpace, int barWidth, int col, int idx, VolumeFootprintModel.Bar bar) {
            Rectangle drawBounds = new Rectangle();
            drawBounds.X = GetX(barSpace, col, idx);
            drawBounds.Height = bestRowHeight;
            drawBounds.Width = barWidth;

            RectangleF textBounds = new RectangleF();
            textBounds.X = drawBounds.X;
            textBounds.Height = drawBounds.Height;
            textBounds.Width = drawBounds.Width;
            int row = 0;
            VolumeFootprintModel.SessionBar sessionBar = model.GetSessionBar(bar.time);
            if (sessionBar != null) {
                foreach (ICellRender cellRender in bottomColumnsList) {
                    drawBounds.Y = GetBottomY(bounds, row);
                    textBounds.Y = drawBounds.Y;
                    if (bar != null) {
                        long volumeValue = cellRender.GetValue(bar, row);
                        cellRender.Draw(sessionBar, null, bar, graphics, drawBounds, textBounds, volumeValue);
                    } else {
                        graphics.DrawRectangle(totalsGridPen, drawBounds);
                    }
                    row++;
                }
            }
        }

        /// <summary>
        /// Draws one row title one pixel narrower than its renderer so the frame fits within the
        /// left area.
        /// </summary>
        private void DrawLeftAreaTotals(Graphics graphics, Rectangle bounds, int row, ICellRender cellRender) {
            Rectangle drawBounds = new Rectangle();
            drawBounds.X = bounds.X;
            drawBounds.Y = bounds.Y;
            drawBounds.Height = bounds.Height;
            RectangleF textBounds = new RectangleF();
            textBounds.X = drawBounds.X;
            textBounds.Y = drawBounds.Y;
            textBounds.Height = drawBounds.Height;
            drawBounds.Width = cellRender.Width - 1;
            textBounds.Width = cellRender.Width - 1;
            graphics.DrawRectangle(framePen, drawBounds);
            cellRender.Draw(null, null, null, graphics, drawBounds, textBounds, 0);
        }
        #endregion

        #region file progress
        /// <summary>
        /// Logs a history bar when the index is in range, excluding bar 0, and its time lies inside
        /// the logging window.
        /// </summary>
        internal void LogHistEvent(string prefix, Bars bars, int idx) {
            if (idx > 0 && idx < bars.Count) {
                IBar bar = bars.Get(idx);
                if (bar.Time > logFrom && bar.Time < logTo)
                    LogHistEvent(prefix, bar.Time, bar.Close, bar.Volume, bar.Open, bar.High, bar.Low);
            }
        }
        internal void LogHistEvent(string prefix, DateTime time, double price, long volume, double open, double high, double low) {
            lock (this) {
                try {
                    using (StreamWriter sw = new StreamWriter(Core.UserDataDir + string.Format("\\log\\{0}_tsModel.txt", "HS"), true)) {
                        // The time is written first, then the prefix, then open, volume, high, low
                        // and close.
                        sw.WriteLine(string.Format("//{1},{0},{2},{3},{4},{5},{6}", prefix, time.ToString("yyyy.MM.dd HH:mm:ss"), open, volume, high, low, price)); // HS are indentification of a history bar
                    }
                } catch (Exception) { log("Failed to write to log file"); }
            }
        }

        /// <summary>
        /// Loads 1-tick Last bars for the primary series' range and session, and feeds each one
        /// into the model as a trade at its open with no quotes. Progress is shown at most every
        /// 1.2 seconds; an error clears the message and is logged unless the indicator is disposed.
        /// </summary>
        private void GetHistoryNow(object state) {
            if (Disposed) return;
            int ticksAdded = 0;
            int ticks = 0;
            int barIndex = 0;
            int unMatched = 0;
            int unMatched4 = 0;
            try {
                SetBackgroundMessage("Loading Data Series");
                log("Start Get 1 Tick Bars:");
                Bars historyBars = null;
                historyBars = Bars.GetBars(Bars.Instrument, new Period(PeriodType.Tick, 1, MarketDataType.Last), Bars.From, Bars.To, (Session)Bars.Session.Clone(), Bars.SplitAdjust, Bars.DividendAdjust);
                DateTime lastUpdated = DateTime.MinValue;
                for (; barIndex < historyBars.Count; barIndex++) {
                    IBar b = historyBars.Get(barIndex);

                    if (lastUpdated < DateTime.Now) {
                        SetBackgroundMessage(string.Format("Load Data {0}", b.Time.ToString()));
                        lastUpdated = DateTime.Now.AddSeconds(1.20d);
                    }
                    model.UpdateHist(b.Time, b.Open, b.Volume, double.NaN, double.NaN);
                }
                SetBackgroundMessage(null);
                log("Completed Get 1 Tick Bars: {0} match: {1}", historyBars.Count, ticks);
                historyLoadedCompleted = true;
            } catch (Exception ex) {
                if (!Disposed) {
                    try {
                        SetBackgroundMessage(null);
                        log("Exception during tick mapping: {0} {1} {2} {3}", ticksAdded, barIndex, unMatched4, unMatched);
                        log("ERROR: {0} dbg={1} CurrentBar={2}", "GetHistory", dbg, CurrentBar);
                        log("ERROR: {0}", ex.ToString());
                        log("ERROR: {0}", ex.StackTrace.ToString());
                    } catch (Exception) { }
                }
            }
        }
        #endregion

        #region toolbar

        /// <summary>
        /// Adds the view, action bar and totals split buttons to the chart's toolbar once. Items
        /// whose names start with FINAL are removed first, so a reload does not leave duplicates.
        /// Tags hold the CellValueMode or TotalType values that the click handlers cast back.
        /// </summary>
        private void AddToolBar() {
            log("Try to add tool bar");
            if (tsrTool == null) {
                foreach (System.Windows.Forms.Control con in ChartControl.Controls) {
                    if (con.Name == "tsrTool") {
                        log("Found! {0}", con.Name);
                        tsrTool = (ToolStrip)con;
                        tsrTool.SuspendLayout();
                        ChartControl.SuspendLayout();
                        List<ToolStripItem> itemsToRemove = new List<ToolStripItem>();
                        foreach (ToolStripItem tsi in tsrTool.Items) {
                            if (tsi.Name != null && tsi.Name.StartsWith("FINAL", StringComparison.Ordinal)) {
                                itemsToRemove.Add(tsi);
                            }
                        }
                        foreach (ToolStripItem tsi in itemsToRemove) {
                            tsrTool.Items.Remove(tsi);
                        }
                        tsValueTypeMenu = new ToolStripSplitButton();
                        tsValueTypeMenu.Name = "FINAL_VALUE_MENU";
                        tsValueTypeMenu.DisplayStyle = ToolStripItemDisplayStyle.Text;
                        tsValueTypeMenu.Click += new System.EventHandler(this.toolStripSplitButton_Click);
                        tsValueTypeMenu.ToolTipText = "Footprint View Type...";
                        if (ShowActionBar) {
                            tsPriceActionBarValueTypeMenu = new ToolStripSplitButton();
                            tsPriceActionBarValueTypeMenu.Name = "FINAL_PRICE_ACTION_VALUE_MENU";
                            tsPriceActionBarValueTypeMenu.DisplayStyle = ToolStripItemDisplayStyle.Text;
                            tsPriceActionBarValueTypeMenu.Click += new System.EventHandler(this.toolStripSplitButton_Click);
                            tsPriceActionBarValueTypeMenu.ToolTipText = "Action Bar View Type...";
                        }
                        int tags = 0;
                        foreach (string v in chartTypeName) {
                            // Only modes 0 to 7 get menu entries; tags still count every name, so
                            // each tag equals its CellValueMode.
                            if (isValid_ValueMode(tags)) {
                                ToolStripMenuItem tsMenu = new ToolStripMenuItem();
                                tsMenu.Text = v;
                                tsMenu.Tag = tags;
                                tsMenu.Name = string.Format("FINAL{0}", tsMenu.Tag);
                                tsMenu.Click += new System.EventHandler(this.ValueTypeMenuItem_Click);
                                tsValueTypeMenu.DropDownItems.Add(tsMenu);
                                if (ShowActionBar) {
                                    tsMenu = new ToolStripMenuItem();
                                    tsMenu.Text = v;
                                    tsMenu.Tag = tags;
                                    tsMenu.Name = string.Format("PRICE_ACTION_FINAL{0}", tsMenu.Tag);
                                    tsMenu.Click += new System.EventHandler(this.PriceActionValueTypeMenuItem_Click);
                                    tsPriceActionBarValueTypeMenu.DropDownItems.Add(tsMenu);
                                }
                            }
                            tags++;
                        }
                        if (showTotals) {
                            tsTotalTypeMenu = new ToolStripSplitButton();
                            tsTotalTypeMenu.Name = "FINAL_TOTAL_MENU";
                            tsTotalTypeMenu.Text = "Totals...";
                            tsTotalTypeMenu.DisplayStyle = ToolStripItemDisplayStyle.Text;
                            tsTotalTypeMenu.Click += new System.EventHandler(this.toolStripSplitButton_Click);
                            tags = 0;
                            foreach (string v in chartTotalTypeNames) {
                                ToolStripMenuItem tsMenu = new ToolStripMenuItem();
                                tsMenu.Text = v;
                                tsMenu.Tag = tags++;
                                tsMenu.Name = string.Format("FINAL_TOTAL{0}", tsMenu.Tag);
                                tsMenu.Click += new System.EventHandler(this.TotalTypeMenuItem_Click);
                                if (totalFieldList.Contains((TotalType)tsMenu.Tag))
                                    tsMenu.Checked = true;
                                tsTotalTypeMenu.DropDownItems.Add(tsMenu);
                            }
                        }
                        toolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
                        toolStripSeparator.Name = "FINAL_SEPERATOR";
                        tsrTool.Items.Add(toolStripSeparator);
                        tsrTool.Items.Add(tsValueTypeMenu);
                        if (ShowActionBar) {
                            tsrTool.Items.Add(tsPriceActionBarValueTypeMenu);
                        }
                        if (showTotals)
                            tsrTool.Items.Add(tsTotalTypeMenu);
                        tsrTool.ResumeLayout(false);
                        tsrTool.PerformLayout();
                        ChartControl.ResumeLayout(false);
                        ChartControl.PerformLayout();

                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Changes the footprint view. If the action bar showed the same view, it follows the new
        /// one; otherwise it keeps its own.
        /// </summary>
        private void ValueTypeMenuItem_Click(object sender, EventArgs e) {
            System.Windows.Forms.ToolStripMenuItem ts = (System.Windows.Forms.ToolStripMenuItem)sender;
            int tag = (int)ts.Tag;
            bool samePriceActionViewType = false;
            if (valueMode == priceActionBarValueMode) samePriceActionViewType = true;
            valueMode = (CellValueMode)tag;
            if (samePriceActionViewType)
                priceActionBarValueMode = valueMode;
            UpdateLayout();
            log("Menu Item selected {0} {1}", tag, ts.Text);
        }

        /// <summary>
        /// Changes only the action bar's view.
        /// </summary>
        private void PriceActionValueTypeMenuItem_Click(object sender, EventArgs e) {
            System.Windows.Forms.ToolStripMenuItem ts = (System.Windows.Forms.ToolStripMenuItem)sender;
            int tag = (int)ts.Tag;
            priceActionBarValueMode = (CellValueMode)tag;
            UpdateLayout();
        }
        /// <summary>
        /// Toggles a total and keeps totalFieldList in step with the check mark, adding or removing
        /// only when needed so the list holds no duplicates.
        /// </summary>
        private void TotalTypeMenuItem_Click(object sender, EventArgs e) {
            System.Windows.Forms.ToolStripMenuItem ts = (System.Windows.Forms.ToolStripMenuItem)sender;
            TotalType tag = (TotalType)((int)ts.Tag);
            ts.Checked = !ts.Checked;
            bool totalTypeExists = totalFieldList.Contains(tag);
            if (ts.Checked && !totalTypeExists) {
                totalFieldList.Add(tag);
            } else if (!ts.Checked && totalTypeExists) {
                totalFieldList.Remove(tag);
            }
            UpdateLayout();
        }

        /// <summary>
        /// Clicking the button part opens the drop-down as well.
        /// </summary>
        private void toolStripSplitButton_Click(object sender, EventArgs e) {
            ((ToolStripSplitButton)sender).ShowDropDown();
        }
        /// <summary>
        /// Removes the items this instance added and drops the toolbar reference.
        /// </summary>
        private void RemoveToolBar() {
            if (tsrTool != null && ChartControl != null) {
                tsrTool.Items.Remove(toolStripSeparator);
                tsrTool.Items.Remove(tsValueTypeMenu);
                tsrTool.Items.Remove(tsPriceActionBarValueTypeMenu);
                tsrTool.Items.Remove(tsTotalTypeMenu);
                tsrTool = null;
            }
        }

        /// <summary>
        /// Builds the chart context menu at positions 0 to 3 with the same view and totals entries
        /// as the toolbar, ending with a separator.
        /// </summary>
        private void AddMenu() {
            RemoveMenuItems();
            ToolStripMenuItem volTypeMenu = (ToolStripMenuItem)AddMenuItem(0, "Footprint View Type", null);
            ToolStripMenuItem actionTypeMenu = (ToolStripMenuItem)AddMenuItem(1, "Action Bar View Type", null);

            int tags = 0;
            foreach (string v in chartTypeName) {
                if (isValid_ValueMode(tags)) {
                    ToolStripMenuItem item = new ToolStripMenuItem(v, null, SelectValueMode);
                    item.Tag = tags;
                    volTypeMenu.DropDown.Items.Add(item);
                    item = new ToolStripMenuItem(v, null, SelectActionBarValueMode);
                    item.Tag = tags;
                    actionTypeMenu.DropDown.Items.Add(item);
                }
                tags++;
            }
            ToolStripMenuItem totalsMenu = (ToolStripMenuItem)AddMenuItem(2, "Totals", null);
            tags = 0;
            foreach (string v in chartTotalTypeNames) {
                ToolStripMenuItem item = new ToolStripMenuItem(v, null, SelectTotalMode);
                item.Tag = tags++;
                if (totalFieldList.Contains((TotalType)item.Tag))
                    item.Checked = true;
                totalsMenu.DropDown.Items.Add(item);
            }
            AddMenuItem(3, "-", null);
        }

        private void SelectValueMode(object sender, EventArgs e) {
            valueMode = (CellValueMode)((System.Windows.Forms.ToolStripMenuItem)(sender)).Tag;
            UpdateLayout();
        }

        private void SelectActionBarValueMode(object sender, EventArgs e) {
            priceActionBarValueMode = (CellValueMode)((System.Windows.Forms.ToolStripMenuItem)(sender)).Tag;
            UpdateLayout();
        }
        /// <summary>
        /// Context menu version of TotalTypeMenuItem_Click, with the same toggle rule.
        /// </summary>
        private void SelectTotalMode(object sender, EventArgs e) {
            ToolStripMenuItem ts = ((System.Windows.Forms.ToolStripMenuItem)(sender));
            TotalType tag = (TotalType)((int)ts.Tag);
            ts.Checked = !ts.Checked;
            bool totalTypeExists = totalFieldList.Contains(tag);
            if (ts.Checked && !totalTypeExists) {
                totalFieldList.Add(tag);
            } else if (!ts.Checked && totalTypeExists) {
                totalFieldList.Remove(tag);
            }
            UpdateLayout();
        }
        #endregion

        #region not in use
        void RemoveSRLevels() {
        }
        /// <summary>
        /// Draws a translucent horizontal line and a price label through the plot objects. A length
        /// of 20 puts the label at offset 20 with far alignment; any other length puts it at -1
        /// with near alignment.
        /// </summary>
        void AddLine(double value, string tag, string text, int width, int length, Color colorLine, Color colorText, Color colorBkText, DashStyle dashStyle) {
            int x = 1;
            PlotObjects.Line line = po.DrawLine("TAG:" + tag, length, value, -1, value, Color.FromArgb(128, colorLine));
            line.width = width; line.dashStyle = dashStyle;
            po.DrawText("TEXT:" + tag, " " + text + " " + FormatPrice(value) + " ", length == 20 ? 20 : -x, value, colorText, DataBoxFont, length == 20 ? StringAlignment.Far : StringAlignment.Near, Color.Empty, colorBkText, 10);
        }
        void AddSRLevels() {
        }
        /// <summary>
        /// Twice the measured width of a 13-character string in the data box font, measured once
        /// and cached.
        /// </summary>
        int getDataBoxWidth(Graphics graphics) {
            if (cachedDataBoxWidth < 0) {
                SizeF textSize = graphics.MeasureString("XXXXXXXXXXXXX", DataBoxFont);
                cachedDataBoxWidth = 2 * (int)textSize.Width;
            }
            return cachedDataBoxWidth;
        }
        #endregion

        #region error handle
        /// <summary>
        /// Unhooks the paint handler and removes menus and toolbar; errors are logged and not
        /// rethrown, so shutdown continues.
        /// </summary>
        protected override void OnTermination() {
            try {
                if (ChartControl != null)
                    ChartControl.AfterPaint -= new System.Windows.Forms.PaintEventHandler(this.ChartPaint);
                if (ChartControl != null) {
                    RemoveMenuItems();
                    RemoveToolBar();
                }
            } catch (Exception ex) {
                LogException("Dispose", ex);
            }
        }
        #endregion

        #region MarketProfile
        /// <summary>
        /// Feeds each secondary bar up to the one at the current primary time into the market
        /// profile, marking the last one. After that bar the newest session's POC, VAL and VAH are
        /// stored on the current primary bar, or reset when any level is infinite or zero.
        /// </summary>
        private void updateMP() {
            Bars bars = BarsArray[1];
            // Index of the secondary bar at the primary bar's time; nothing is fed until both it
            // and CurrentBar are past 0.
            int idx = bars.GetBar(Time[0]);
            if (idx > 0 && CurrentBar > 0) {
                for (int l = lastIdx2 + 1; l <= idx; l++) {
                    dbg = 92;
                    IBar bar = bars.Get(l);
                    long volume = bar.Volume;
                    double open = bar.Open;
                    double low = bar.Low;
                    double high = bar.High;
                    double close = bar.Close;

                    lastIdx2 = l;
                    marketProfile.BarUpdate(CurrentBar, l, bar.Time, open, low, high, close, volume, false, l == idx);
                    dbg = 93;
                    if (marketProfile.sessionsData.Count > 0 && l == idx) {
                        SessionData sd = (SessionData)marketProfile.sessionsData[marketProfile.sessionsData.Count - 1];
                        if ((!double.IsInfinity(sd.POC)) && sd.POC != 0 && (!double.IsInfinity(sd.VAH)) && sd.VAH != 0 && (!double.IsInfinity(sd.VAL)) && sd.VAL != 0 && sd.VAH > 0) {
                            phPOC.Set(sd.POC);
                            phVAL.Set(sd.VAL);
                            phVAH.Set(sd.VAH);
                        } else {
                            phPOC.Reset(); phVAL.Reset(); phVAH.Reset();
                        }
                    }
                }
                dbg = 94.2;
            }
        }
        /// <summary>
        /// Stores the newest session's levels rounded to price, only when VAH is finite and
        /// positive.
        /// </summary>
        void GetMPLevels() {
            if (marketProfile.sessionsData.Count > 0) {
                SessionData sd = (SessionData)marketProfile.sessionsData[marketProfile.sessionsData.Count - 1];
                if ((!double.IsInfinity(sd.VAH)) && sd.VAH > 0) {
                    phVAH.Set(RoundPrice(sd.VAH));
                    phVAL.Set(RoundPrice(sd.VAL));
                    phPOC.Set(RoundPrice(sd.POC));
                }
            }
        }

        /// <summary>
        /// Returns the TPO period index for a time, or -1 when the profile throws.
        /// </summary>
        internal int GetTPOSessionIndex(DateTime time) {
            try {
                TimeSpan ts1;
                int index;
                marketProfile.GetTPOStart(time, out ts1, out index);
                return index;
            } catch {
                return -1;
            }
        }

        /// <summary>
        /// True for tags 0 to 7, the modes shared with ValueMode; the custom modes stay out of the
        /// menus.
        /// </summary>
        internal bool isValid_ValueMode(int tag) {
            return tag <= (int)ValueMode.Histogram;
        }
        #endregion

        #region parameters

        /// <summary>
        /// Color properties are marked XmlIgnore; each companion string property with a Serialize
        /// suffix saves and restores them through SerializableColor.
        /// </summary>
        [Description("Candle - Up Color")]
        [GridCategory("Display - Colors")]
        [Gui.Design.DisplayName("Candle - Up Color")]
        [VisualizationOnly]
        [XmlIgnore]
        public Color CandleUpColor
        {
            get { return _CandleUpColor; }
            set { _CandleUpColor = value; }
        }

        [Browsable(false)]
        public string CandleUpColorSerialize { get { return SerializableColor.ToString(CandleUpColor); } set { CandleUpColor = SerializableColor.FromString(value); } }

        [Description("Candle - Down Color")]
        [GridCategory("Display - Colors")]
        [Gui.Design.DisplayName("Candle - Down Color")]
        [VisualizationOnly]
        [XmlIgnore]
        public Color CandleDownColor
        {
            get { return _CandleDownColor; }
            set { _CandleDownColor = value; }
        }

        [Browsable(false)]
        public string CandleDownColorSerialize { get { return SerializableColor.ToString(CandleDownColor); } set { CandleDownColor = SerializableColor.FromString(value); } }

        [Description("Footprint - Up Color")]
        [GridCategory("Display - Colors")]
        [Gui.Design.DisplayName("Footprint - Up Color")]
        [VisualizationOnly]
        [XmlIgnore]
        public Color BaseUpColor
        {
            get { return _BaseUpColor; }
            set { _BaseUpColor = value; }
        }

        [Browsable(false)]
        public string BaseUpColorSerialize { get { return SerializableColor.ToString(BaseUpColor); } set { BaseUpColor = SerializableColor.FromString(value); } }

        [Description("Footprint - Down Color")]
        [GridCategory("Display - Colors")]
        [Gui.Design.DisplayName("Footprint - Down Color")]
        [VisualizationOnly]
        [XmlIgnore]
        public Color BaseDownColor
        {
            get { return _BaseDownColor; }
            set { _BaseDownColor = value; }
        }

        [Browsable(false)]
        public string BaseDownColorSerialize { get { return SerializableColor.ToString(BaseDownColor); } set { BaseDownColor = SerializableColor.FromString(value); } }

        [Description("Color for graduated volume and volume barsTotalsMax")]
        [GridCategory("Display - Colors")]
        [Gui.Design.DisplayName("Volume Color - Graduated & Totals")]
        [VisualizationOnly]
        [XmlIgnore]
        public Color BaseVolumeColor
        {
            get { return _BaseVolumeColor; }
            set { _BaseVolumeColor = value; }
        }

        [Browsable(false)]
        public string BaseVolumeColorSerialize { get { return SerializableColor.ToString(BaseVolumeColor); } set { BaseVolumeColor = SerializableColor.FromString(value); } }

        [Description("Totals Area Background Color")]
        [GridCategory("Display - Colors")]
        [Gui.Design.DisplayName("Totals Area Background Color")]
        [VisualizationOnly]
        [XmlIgnore]
        public Color TotalsBackgroundColor
        {
            get { return totalsBackgroundColor; }
            set { totalsBackgroundColor = value; }
        }

        [Browsable(false)]
        public string TotalsBackgroundColorSerialize { get { return SerializableColor.ToString(TotalsBackgroundColor); } set { TotalsBackgroundColor = SerializableColor.FromString(value); } }

        [Description("Cell Outline Color")]
        [GridCategory("Display - Colors")]
        [Gui.Design.DisplayName("Cell Outline Color")]
        [VisualizationOnly]
        [XmlIgnore]
        public Color FrameColor
        {
            get { return frameColor; }
            set { frameColor = value; }
        }

        [Browsable(false)]
        public string FrameColorSerialize { get { return SerializableColor.ToString(FrameColor); } set { FrameColor = SerializableColor.FromString(value); } }

        [Description("Candle Outline Color")]
        [GridCategory("Display - Colors")]
        [Gui.Design.DisplayName("Candle Outline Color")]
        [VisualizationOnly]
        [XmlIgnore]
        public Color Candle_OutlineColor
        {
            get { return _Candle_OutlineColor; }
            set { _Candle_OutlineColor = value; }
        }

        [Browsable(false)]
        public string Candle_OutlineColorSerialize { get { return SerializableColor.ToString(Candle_OutlineColor); } set { Candle_OutlineColor = SerializableColor.FromString(value); } }

        /// <summary>
        /// Pen shown in the grid through the platform's pen converter and editor, and saved through
        /// a SerializablePen property.
        /// </summary>
        [TypeConverterAttribute(typeof(NinjaTrader.Gui.Design.PenConverter))]
        [Editor(typeof(NinjaTrader.Gui.Design.PenEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [Description("Highest Volume/Delta Cell Frame")]
        [GridCategory("Display - Colors")]
        [Gui.Design.DisplayName("Highest Volume/Delta Cell Frame")]
        [VisualizationOnly]
        [XmlIgnore]
        public Pen HighlightFramePen
        {
            get { return highlightFramePen; }
            set { highlightFramePen = value; }
        }

        [Browsable(false)]
        public NinjaTrader.Gui.Design.SerializablePen HighlightFramePenSerialize { get { return SerializablePen.FromPen(HighlightFramePen); } set { HighlightFramePen = SerializablePen.ToPen(value); } }

        /// <summary>
        /// Cell text font; InitData derives bestRowHeight from its height, so a larger font gives
        /// taller rows.
        /// </summary>
        [Description("Font for cell text")]
        [GridCategory("Display - Controls")]
        [Gui.Design.DisplayName("Font - General")]
        [VisualizationOnly]
        [XmlIgnore]
        public Font FontText
        {
            get { return textFont; }
            set { textFont = value; }
        }

        [Browsable(false)]
        public SerializableFont FontTextSerialize { get { return SerializableFont.FromFont(FontText); } set { FontText = SerializableFont.ToFont(value); } }

        [Description("Font to use for Bid/Ask ladder high volume side (Usually bold)")]
        [GridCategory("Display - Controls")]
        [Gui.Design.DisplayName("Font Bid/Ask Ladder High Volume")]
        [VisualizationOnly]
        [XmlIgnore]
        public Font FontBold
        {
            get { return boldTextFont; }
            set { boldTextFont = value; }
        }

        [Browsable(false)]
        public SerializableFont FontBoldSerialize { get { return SerializableFont.FromFont(FontBold); } set { FontBold = SerializableFont.ToFont(value); } }

        /// <summary>
        /// Turns on the row lines and slot separators drawn in Plot.
        /// </summary>
        [Description("Plot Grid Lines")]
        [GridCategory("Display - Controls")]
        [Gui.Design.DisplayName("Plot Grid Lines")]
        public bool drawGrid
        {
            get { return _drawGrid; }
            set { _drawGrid = value; }
        }

        [Description("Plot Candlebars")]
        [GridCategory("Display - Controls")]
        [Gui.Design.DisplayName("Plot Candlebars")]
        [TypeConverterAttribute(typeof(Jcl.Util.EnumDescConverter))]
        public ColoredBars DrawCandleBars
        {
            get { return drawCandleBars; }
            set { drawCandleBars = value; }
        }

        /// <summary>
        /// Cast to CellValueMode in InitData to pick the starting cell renderer.
        /// </summary>
        [Description("Default footprint view type")]
        [GridCategory("Display - Controls")]
        [Gui.Design.DisplayName("Footprint Default View Type")]
        public ValueMode DefaultViewType
        {
            get { return _DefaultViewType; }
            set { _DefaultViewType = value; }
        }

        #region trades
        /// <summary>
        /// The Show* total settings are read once in InitData; later changes go through the Totals
        /// menus.
        /// </summary>
        [Description("Show total delta")]
        [GridCategory("Totals")]
        [Gui.Design.DisplayName("Show Delta")]
        public bool ShowTotalDelta
        {
            get { return _ShowTotalDelta; }
            set { _ShowTotalDelta = value; }
        }

        [Description("Show total delta %")]
        [GridCategory("Totals")]
        [Gui.Design.DisplayName("Show Delta %")]
        public bool ShowTotalDeltaPCT
        {
            get { return _ShowTotalDeltaPCT; }
            set { _ShowTotalDeltaPCT = value; }
        }

        [Description("Show total ask")]
        [GridCategory("Totals")]
        [Gui.Design.DisplayName("Show Ask")]
        public bool ShowTotalAsk
        {
            get { return _ShowTotalAsk; }
            set { _ShowTotalAsk = value; }
        }

        [Description("Show total bid")]
        [GridCategory("Totals")]
        [Gui.Design.DisplayName("Show Bid")]
        public bool ShowTotalBid
        {
            get { return _ShowTotalBid; }
            set { _ShowTotalBid = value; }
        }

        [Description("Show total volume")]
        [GridCategory("Totals")]
        [Gui.Design.DisplayName("Show Volume")]
        public bool ShowTotalVolume
        {
            get { return _ShowTotalVolume; }
            set { _ShowTotalVolume = value; }
        }

        [Description("Show total cumulative Delta")]
        [GridCategory("Totals")]
        [Gui.Design.DisplayName("Show Cumulative Delta")]
        public bool ShowTotalComDelta
        {
            get { return _ShowTotalComDelta; }
            set { _ShowTotalComDelta = value; }
        }

        [Description("Show total cumulative volume")]
        [GridCategory("Totals")]
        [Gui.Design.DisplayName("Show Cumulative Volume")]
        public bool ShowTotalComVolume
        {
            get { return _ShowTotalComVolume; }
            set { _ShowTotalComVolume = value; }
        }

        [Description("Show cumulative Delta/Volume ratio")]
        [GridCategory("Totals")]
        [Gui.Design.DisplayName("Show Cumulative Delta/Volume Ratio")]
        public bool ShowTotalComRatio
        {
            get { return _ShowTotalComRatio; }
            set { _ShowTotalComRatio = value; }
        }

        [Description("Show maximum Delta")]
        [GridCategory("Totals")]
        [Gui.Design.DisplayName("Show Maximum Delta")]
        public bool ShowMaxDelta
        {
            get { return _ShowMaxDelta; }
            set { _ShowMaxDelta = value; }
        }

        [Description("Show minimum Delta")]
        [GridCategory("Totals")]
        [Gui.Design.DisplayName("Show Minimum Delta")]
        public bool ShowMinDelta
        {
            get { return _ShowMinDelta; }
            set { _ShowMinDelta = value; }
        }

        [Description("Show Session Letter")]
        [GridCategory("Totals")]
        [Gui.Design.DisplayName("Show Session Letter")]
        public bool ShowSessionLetter
        {
            get { return _ShowSessionLetter; }
            set { _ShowSessionLetter = value; }
        }
        #endregion

        [Description("Show price at the left side")]
        [GridCategory("Left Area")]
        [Gui.Design.DisplayName("Show Price")]
        public bool ShowLeftPrice
        {
            get { return _ShowLeftPrice; }
            set { _ShowLeftPrice = value; }
        }

        [Description("Show left side tick (row) total volume")]
        [GridCategory("Left Area")]
        [Gui.Design.DisplayName("Show Tick Total Volume")]
        public bool ShowTickTotalVolume
        {
            get { return _ShowTickTotalVolume; }
            set { _ShowTickTotalVolume = value; }
        }

        [Description("Show left side tick (row) bid/ask histogram")]
        [GridCategory("Left Area")]
        [Gui.Design.DisplayName("Show Bid/Ask Tick Histogram")]
        public bool ShowBidAskHistogram
        {
            get { return _ShowBidAskHistogram; }
            set { _ShowBidAskHistogram = value; }
        }

        /// <summary>
        /// Row scale used by Tick, GetY, the model and the market profile. Example: 4 with TickSize
        /// 0.25 gives one row per 1.0 of price.
        /// </summary>
        [Description("How many ticks will be collected togather into one row, this can be usefull in a wide range markets to collect prices into groups")]
        [GridCategory("Cells")]
        [Gui.Design.DisplayName("Prices Per Row (Ticks)")]
        public int PricesPerRow
        {
            get { return _PricesPerRow; }
            set { _PricesPerRow = value; }
        }

        #region misc
        [Description("Delta Calculation Type")]
        [GridCategory("Cells")]
        [Gui.Design.DisplayName("Delta Calculation Type")]
        public DeltaCalculationType daltaCalculationType
        {
            get { return _daltaCalculationType; }
            set { _daltaCalculationType = value; }
        }

        /// <summary>
        /// When true, InitData passes BlockTradeSize to the model as the trade size filter;
        /// otherwise 0.
        /// </summary>
        [Description("Show Block Trade Size Only")]
        [GridCategory("Cells")]
        [Gui.Design.DisplayName("Filter Data by Trade Size")]
        public bool ShowBlockOrderOnly
        {
            get { return _ShowBlockOrderOnly; }
            set { _ShowBlockOrderOnly = value; }
        }

        [Description("Filter Trade Size")]
        [GridCategory("Cells")]
        [Gui.Design.DisplayName("Filter Trade Size")]
        public int BlockTradeSize
        {
            get { return _BlockTradeSize; }
            set { _BlockTradeSize = value; }
        }

        /// <summary>
        /// Chooses in Initialize between a 1-tick history series and a 1-minute series.
        /// </summary>
        [Description("If true, history load can only use Uptick/Downtick calculation for Buy/Sell classification. Live data will be classified according to setting in Cells –> Delta Calculation Type")]
        [GridCategory("Miscellaneous")]
        [Gui.Design.DisplayName("Load History")]
        public bool LoadHistory
        {
            get { return _LoadHistory; }
            set { _LoadHistory = value; }
        }
        #endregion

        #region action bar

        /// <summary>
        /// Adds the action bar slot after the last real bar, its own renderer and its toolbar
        /// button.
        /// </summary>
        [Description("Show Action Bar")]
        [GridCategory("Action Bar")]
        [Gui.Design.DisplayName("Show Action Bar")]
        public bool ShowActionBar
        {
            get { return _ShowActionBar; }
            set { _ShowActionBar = value; }
        }

        [Description("Action Bar Type")]
        [GridCategory("Action Bar")]
        [Gui.Design.DisplayName("Action Bar Type")]
        public ActionBarType PActionBarType
        {
            get { return actionBarType; }
            set { actionBarType = value; }
        }

        /// <summary>
        /// Passed to the model as the action bar continuation size.
        /// </summary>
        [Description("Continuation Bar Size")]
        [GridCategory("Action Bar")]
        [Gui.Design.DisplayName("Continuation Bar Size")]
        public int ActionBar_ContinuationBarSize
        {
            get { return _ActionBar_ContinuationBarSize; }
            set { _ActionBar_ContinuationBarSize = value; }
        }

        [Description("Action Bar Default View Type")]
        [GridCategory("Action Bar")]
        [Gui.Design.DisplayName("Action Bar Default View Type")]
        public ValueMode DefaultPriceActionViewType
        {
            get { return _DefaultPriceActionViewType; }
            set { _DefaultPriceActionViewType = value; }
        }
        #endregion

        #region TPO
        [Description("TPO Chars")]
        [GridCategory("TPO")]
        [Gui.Design.DisplayName("TPO Chars")]
        public string TPOChars
        {
            get { return _TPOChars; }
            set { _TPOChars = value; }
        }

        /// <summary>
        /// Passed as text to the MarketProfile constructor.
        /// </summary>
        [Description("TPO Size (In minuets), can use coma seperated list of value for different sizes")]
        [GridCategory("TPO")]
        [Gui.Design.DisplayName("TPO Size (In minuets)")]
        public string TPOSizeInMinutes
        {
            get { return _TPOSizeInMinutes; }
            set { _TPOSizeInMinutes = value; }
        }
        #endregion

        #region Value Area
        [Description("Volume -> Value area and POC calculation is based on volume, TPO -> Will use the traditional TPO based calculation")]
        [GridCategory("Value Area")]
        [Gui.Design.DisplayName("Calculation")]
        public global::ValueAreaCalculation VolumeBasedValueArea
        {
            get { return _VolumeBasedValueArea; }
            set { _VolumeBasedValueArea = value; }
        }

        /// <summary>
        /// Passed to the MarketProfile constructor as the value area size.
        /// </summary>
        [Description("Value Area Size (%)")]
        [GridCategory("Value Area")]
        [Gui.Design.DisplayName("Value Area Size (%)")]
        public double ValueAreaSize
        {
            get { return _ValueAreaSize; }
            set { _ValueAreaSize = value; }
        }

        [Description("Value Area Color")]
        [GridCategory("Value Area")]
        [Gui.Design.DisplayName("Value Area Color")]
        [VisualizationOnly]
        [XmlIgnore]
        public System.Drawing.Color VAColor
        {
            get { return _VAColor; }
            set { _VAColor = value; }
        }

        [Browsable(false)]
        public string VAColorSerialize { get { return SerializableColor.ToString(VAColor); } set { VAColor = SerializableColor.FromString(value); } }

        [Description("POC (Point of Control) Color")]
        [GridCategory("Value Area")]
        [Gui.Design.DisplayName("POC (Point of Control) Color")]
        [VisualizationOnly]
        [XmlIgnore]
        public System.Drawing.Color POCColor
        {
            get { return _POCColor; }
            set { _POCColor = value; }
        }

        [Browsable(false)]
        public string POCColorSerialize { get { return SerializableColor.ToString(POCColor); } set { POCColor = SerializableColor.FromString(value); } }

        /// <summary>
        /// Turns on the value area and POC bands drawn in Plot.
        /// </summary>
        [Description("Show Value Area Lines")]
        [GridCategory("Value Area")]
        [Gui.Design.DisplayName("Show Value Area Lines")]
        public bool plotValueArea
        {
            get { return _plotValueArea; }
            set { _plotValueArea = value; }
        }
        #endregion

        #endregion
    }
}
