// Stand-in for the charting platform: the script base shared by indicators and strategies (bar
// series, the multi-series cursor, price series, child indicators run on an input series) and the
// indicator base with its plots and default painting. Not the platform itself; only the members the
// project's code calls, computing for real.
using System;
using System.Collections.Generic;
using System.Drawing;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader
{
    public abstract partial class NinjaScriptBase
    {
        internal ChartHost Host;
        internal readonly List<Bars> barsList = new List<Bars>();
        internal readonly List<Period> seriesRequests = new List<Period>();
        internal readonly List<IndicatorBase> attached = new List<IndicatorBase>();
        readonly Dictionary<string, IndicatorBase> children = new Dictionary<string, IndicatorBase>();
        internal int[] currentBars = new int[0];
        internal int[] lastSeen = new int[0];
        /// <summary>For an indicator run on another script's series: that script and series.</summary>
        internal NinjaScriptBase clockOwner;
        internal int clockBip;
        long processedVersion = -1;
        SeriesArray<IDataSeries> opens, highs, lows, closes, volumes, medians, typicals, weighteds;
        SeriesArray<DateTimeSeries> times;

        protected NinjaScriptBase()
        {
            Name = GetType().Name;
            CalculateOnBarClose = true;
            Historical = true;
            opens = new SeriesArray<IDataSeries>(b => new PriceSeries(this, b, PriceType.Open));
            highs = new SeriesArray<IDataSeries>(b => new PriceSeries(this, b, PriceType.High));
            lows = new SeriesArray<IDataSeries>(b => new PriceSeries(this, b, PriceType.Low));
            closes = new SeriesArray<IDataSeries>(b => new PriceSeries(this, b, PriceType.Close));
            volumes = new SeriesArray<IDataSeries>(b => new PriceSeries(this, b, PriceType.Close, true));
            medians = new SeriesArray<IDataSeries>(b => new PriceSeries(this, b, PriceType.Median));
            typicals = new SeriesArray<IDataSeries>(b => new PriceSeries(this, b, PriceType.Typical));
            weighteds = new SeriesArray<IDataSeries>(b => new PriceSeries(this, b, PriceType.Weighted));
            times = new SeriesArray<DateTimeSeries>(b => new DateTimeSeries(this, b));
        }

        public string Name { get; set; }
        public bool CalculateOnBarClose { get; set; }
        public bool Historical { get; internal set; }
        public bool FirstTickOfBar { get; internal set; }
        public int BarsInProgress { get; internal set; }
        public int BarsRequired { get; set; }
        public ChartControl ChartControl { get; internal set; }
        /// <summary>True once the script is terminated.</summary>
        public bool Disposed { get; private set; }

        public int[] CurrentBarArray { get { return currentBars; } }
        public int CurrentBar { get { return currentBars.Length > BarsInProgress ? currentBars[BarsInProgress] : -1; } }
        public Bars[] BarsArray { get { return barsList.ToArray(); } }
        public Bars Bars { get { return barsList.Count > BarsInProgress ? barsList[BarsInProgress] : null; } }
        public Instrument Instrument { get { return Bars != null ? Bars.Instrument : Host != null ? Host.Instrument : null; } }
        public double TickSize { get { return Instrument.MasterInstrument.TickSize; } }
        /// <summary>The bars count of the primary series.</summary>
        public int Count { get { return barsList.Count > 0 ? barsList[0].Count : 0; } }

        public IDataSeries Open { get { return opens[BarsInProgress]; } }
        public IDataSeries High { get { return highs[BarsInProgress]; } }
        public IDataSeries Low { get { return lows[BarsInProgress]; } }
        public IDataSeries Close { get { return closes[BarsInProgress]; } }
        public IDataSeries Volume { get { return volumes[BarsInProgress]; } }
        public IDataSeries Typical { get { return typicals[BarsInProgress]; } }
        public DateTimeSeries Time { get { return times[BarsInProgress]; } }
        public SeriesArray<IDataSeries> Highs { get { return highs; } }
        public SeriesArray<IDataSeries> Lows { get { return lows; } }
        public SeriesArray<IDataSeries> Closes { get { return closes; } }
        public SeriesArray<IDataSeries> Volumes { get { return volumes; } }
        public SeriesArray<IDataSeries> Medians { get { return medians; } }
        public SeriesArray<IDataSeries> Typicals { get { return typicals; } }
        public SeriesArray<IDataSeries> Weighteds { get { return weighteds; } }
        public SeriesArray<DateTimeSeries> Times { get { return times; } }

        protected virtual void Initialize() { }
        protected virtual void OnBarUpdate() { }
        protected virtual void OnMarketData(MarketDataEventArgs e) { }
        protected virtual void OnTermination() { }

        /// <summary>Adds a bar series of the same instrument (set up in Initialize).</summary>
        protected void Add(PeriodType periodType, int period)
        {
            seriesRequests.Add(new Period(periodType, period, MarketDataType.Last));
        }

        /// <summary>Adds a bar series of an instrument; the stand-in serves only the chart's one.</summary>
        protected void Add(string instrumentName, PeriodType periodType, int period, MarketDataType marketDataType)
        {
            seriesRequests.Add(new Period(periodType, period, marketDataType));
        }

        public void Print(string text)
        {
            if (Host != null) Host.Output.WriteLine(text);
            else Console.WriteLine(text);
        }

        /// <summary>For an indicator run on an input series: catches up to its owner's current bar.</summary>
        public void Update()
        {
            if (clockOwner == null) return;
            int target = clockOwner.TargetIndex(clockBip);
            bool historical = clockOwner.Root.Historical;
            Historical = historical;
            for (int i = currentBars[0] + 1; i <= target; i++)
            {
                currentBars[0] = i;
                FirstTickOfBar = true;
                RunBarUpdate();
            }
            long version = Host == null ? 0 : Host.TickVersion;
            if (currentBars[0] == target && target >= 0 && processedVersion != version && !historical && !CalculateOnBarClose)
            {
                FirstTickOfBar = false;
                RunBarUpdate();
            }
            processedVersion = version;
        }

        /// <summary>
        /// The indicators on this script's chart update on its bar before it (what it draws goes to
        /// that bar) and once more after it (to show what it set in their series on that bar).
        /// </summary>
        void RunBarUpdate()
        {
            IndicatorBase[] chart = attached.ToArray();
            foreach (IndicatorBase child in chart)
                child.Update();
            OnBarUpdate();
            foreach (IndicatorBase child in chart)
            {
                child.FirstTickOfBar = false;
                child.RunBarUpdate();
            }
        }

        internal NinjaScriptBase Root { get { return clockOwner == null ? this : clockOwner.Root; } }

        internal int TargetIndex(int bip)
        {
            return currentBars[clockOwner == null ? bip : 0];
        }

        /// <summary>
        /// The indicator of type T on input with these parameters, made and set up once and then
        /// kept; it runs on the input's bars, in step with this script.
        /// </summary>
        protected internal T Child<T>(IDataSeries input, string key, Func<T> create) where T : IndicatorBase
        {
            ISeriesSource source = input as ISeriesSource;
            string id = typeof(T).FullName + "|" + key + "|" + (input == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(input is RebasedSeries ? ((RebasedSeries)input).Source : input));
            IndicatorBase made;
            if (!children.TryGetValue(id, out made))
            {
                T ind = create();
                int bip = source == null ? BarsInProgress : barsList.IndexOf(source.Owner.barsList[source.BarsIndex]);
                ind.AttachTo(this, Math.Max(0, bip), source);
                children[id] = made = ind;
            }
            made.Update();
            return (T)made;
        }

        /// <summary>Runs an indicator made by this script on this script's primary series, after each of its bar updates.</summary>
        internal void AttachIndicator(IndicatorBase ind)
        {
            ind.AttachTo(this, 0, null);
            attached.Add(ind);
            if (Host != null && ChartControl != null) Host.Chart.Indicators.Add(ind);
            ind.Update();
        }

        internal void AttachTo(NinjaScriptBase clock, int bip, ISeriesSource input)
        {
            Host = clock.Host;
            ChartControl = clock.ChartControl;
            clockOwner = clock;
            clockBip = bip;
            CalculateOnBarClose = clock.Root.CalculateOnBarClose;
            RunInitialize();
            barsList.Clear();
            barsList.Add(clock.barsList[bip]);
            currentBars = new[] { -1 };
            lastSeen = new[] { -1 };
            SetInput(input == null ? clock.Closes[bip] : new RebasedSeries(input, this));
        }

        internal virtual void SetInput(IDataSeries input) { }

        internal void RunInitialize()
        {
            Initialize();
        }

        internal void RunTermination()
        {
            Disposed = true;
            OnTermination();
            foreach (IndicatorBase ind in children.Values) ind.RunTermination();
            foreach (IndicatorBase ind in attached) ind.RunTermination();
        }

        /// <summary>The host sets the bar series this script asked for.</summary>
        internal void SetBars(List<Bars> bars)
        {
            barsList.Clear();
            barsList.AddRange(bars);
            currentBars = new int[bars.Count];
            lastSeen = new int[bars.Count];
            for (int i = 0; i < bars.Count; i++) currentBars[i] = lastSeen[i] = -1;
            SetInput(Closes[0]);
        }

        /// <summary>One bar update from the host; withheld until every series has a bar.</summary>
        internal void HostBarUpdate(int bip, int index, bool firstTick)
        {
            currentBars[bip] = index;
            lastSeen[bip] = index;
            barsList[bip].CurrentBar = index;
            foreach (int c in currentBars)
                if (c < 0) return;
            if (!Running) return;
            BarsInProgress = bip;
            FirstTickOfBar = firstTick;
            if (Disposed) return;
            try
            {
                RunBarUpdate();
            }
            catch (Exception ex)
            {
                // as the platform does: the error goes to the log and the script stops
                Print(string.Format("Error on calling 'OnBarUpdate' method for {0} on bar {1}: {2}", Name, CurrentBar, ex.Message));
                RunTermination();
            }
        }

        internal void HostMarketData(MarketDataEventArgs e)
        {
            if (Running) OnMarketData(e);
        }

        /// <summary>False once a strategy is disabled: it gets no more bar updates or market data.</summary>
        internal virtual bool Running { get { return true; } }

        /// <summary>Called by the host with each trade before it reaches the bars.</summary>
        internal virtual void HostTick(HostTick tick) { }

        internal void SetHistorical(bool historical)
        {
            Historical = historical;
        }
    }

    /// <summary>An input series read relative to the current bar of the indicator run on it.</summary>
    public class RebasedSeries : IDataSeries, ISeriesSource
    {
        internal readonly ISeriesSource Source;
        readonly NinjaScriptBase reader;

        internal RebasedSeries(ISeriesSource source, NinjaScriptBase reader)
        {
            Source = source is RebasedSeries ? ((RebasedSeries)source).Source : source;
            this.reader = reader;
        }

        public double this[int barsAgo] { get { return Source.GetAt(reader.CurrentBarArray[0] - barsAgo); } }
        public int Count { get { return reader.Count; } }
        public double GetAt(int index) { return Source.GetAt(index); }
        public NinjaScriptBase Owner { get { return Source.Owner; } }
        public int BarsIndex { get { return Source.BarsIndex; } }
    }

    /// <summary>The base of indicators: plots with their value series, per-bar colours, default min/max and painting.</summary>
    public abstract class IndicatorBase : NinjaScriptBase, IDataSeries, ISeriesSource
    {
        readonly List<Plot> plots = new List<Plot>();
        readonly List<DataSeries> values = new List<DataSeries>();
        internal readonly Dictionary<int, Color> BarColors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Color> CandleOutlineColors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Color> BackColors = new Dictionary<int, Color>();
        DataSeries fallbackValue;

        protected IndicatorBase()
        {
            BarsRequired = 20;
            DisplayInDataBox = true;
            PaintPriceMarkers = true;
            PlotsConfigurable = true;
        }

        public bool Overlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool PaintPriceMarkers { get; set; }
        public bool PlotsConfigurable { get; set; }
        public int ZOrder { get; set; }
        public int Displacement { get; set; }
        public bool HorizontalGridLines { get; set; }
        public bool VerticalGridLines { get; set; }
        public IDataSeries Input { get; private set; }
        public IDataSeries[] Inputs { get { return new[] { Input }; } }

        /// <summary>The first plot's values (a series of its own when the indicator has no plot).</summary>
        public DataSeries Value
        {
            get
            {
                if (values.Count > 0) return values[0];
                return fallbackValue ?? (fallbackValue = new DataSeries(this));
            }
        }

        public int FirstBarIndexPainted { get { return ChartControl == null ? 0 : Math.Max(0, ChartControl.FirstBarPainted); } }
        public int LastBarIndexPainted { get { return ChartControl == null ? CurrentBar : ChartControl.LastBarPainted; } }

        /// <summary>The colour of the current bar's body.</summary>
        public Color BarColor
        {
            get { return ColorAt(BarColors); }
            set { SetColor(BarColors, value); }
        }

        public Color CandleOutlineColor
        {
            get { return ColorAt(CandleOutlineColors); }
            set { SetColor(CandleOutlineColors, value); }
        }

        /// <summary>The chart's background behind the current bar.</summary>
        public Color BackColorAll
        {
            get { return ColorAt(BackColors); }
            set { SetColor(BackColors, value); }
        }

        Color ColorAt(Dictionary<int, Color> colors)
        {
            Color c;
            return colors.TryGetValue(CurrentBarArray.Length > 0 ? CurrentBarArray[0] : 0, out c) ? c : Color.Empty;
        }

        void SetColor(Dictionary<int, Color> colors, Color value)
        {
            if (CurrentBarArray.Length > 0) colors[CurrentBarArray[0]] = value;
        }

        protected void Add(Plot plot)
        {
            plots.Add(plot);
            values.Add(new DataSeries(this));
        }

        internal override void SetInput(IDataSeries input) { Input = input; }

        public double this[int barsAgo]
        {
            get { Update(); return Value[barsAgo]; }
        }

        int IDataSeries.Count { get { return Count; } }
        double ISeriesSource.GetAt(int index) { Update(); return Value.Get(index); }
        NinjaScriptBase ISeriesSource.Owner { get { return this; } }
        int ISeriesSource.BarsIndex { get { return 0; } }

        /// <summary>Widens min and max to the plotted values of the painted bars.</summary>
        public virtual void GetMinMaxValues(ChartControl chartControl, ref double min, ref double max)
        {
            foreach (DataSeries series in values)
            {
                for (int i = Math.Max(0, chartControl.FirstBarPainted); i <= chartControl.LastBarPainted; i++)
                {
                    if (!chartControl.ShowBarsRequired && i < BarsRequired) continue;
                    double v = series.Get(i - Displacement);
                    if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
            }
        }

        /// <summary>Draws each plot as a line through its values on the painted bars.</summary>
        public virtual void Plot(Graphics graphics, Rectangle bounds, double min, double max)
        {
            ChartControl chart = ChartControl;
            if (chart == null) return;
            for (int p = 0; p < plots.Count; p++)
            {
                Point? last = null;
                for (int i = Math.Max(0, chart.FirstBarPainted); i <= chart.LastBarPainted; i++)
                {
                    double v = values[p].Get(i - Displacement);
                    if (double.IsNaN(v) || (!chart.ShowBarsRequired && i < BarsRequired)) { last = null; continue; }
                    Point pt = new Point(chart.GetXByBarIdx(chart.Bars, i), chart.GetYByValue(v));
                    if (plots[p].PlotStyle == PlotStyle.Dot)
                        graphics.FillEllipse(new SolidBrush(plots[p].Pen.Color), pt.X - 2, pt.Y - 2, 4, 4);
                    else if (last.HasValue)
                        graphics.DrawLine(plots[p].Pen, last.Value, pt);
                    last = pt;
                }
            }
        }
    }
}
