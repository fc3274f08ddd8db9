// Stand-in for the charting platform (its NinjaTrader.Data layer): bars built from ticks,
// sessions and the data series the add-ons read. Not the platform itself; only the members the
// project's code calls, computing for real.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
    public enum PeriodType { Tick, Volume, Second, Minute, Day, Week, Month, Renko, LineBreak, Final1 }

    public enum MarketDataType { Ask, Bid, Last }

    public enum PriceType { Close, High, Low, Median, Open, Typical, Weighted }

    public enum MaximumBarsLookBack { Infinite }

    public class Period
    {
        public PeriodType Id;
        public int Value;
        public MarketDataType MarketDataType;

        public Period(PeriodType id, int value, MarketDataType marketDataType)
        {
            Id = id;
            Value = Math.Max(1, value);
            MarketDataType = marketDataType;
        }

        public bool IsTimeBased
        {
            get { return Id == PeriodType.Second || Id == PeriodType.Minute || Id == PeriodType.Day || Id == PeriodType.Week || Id == PeriodType.Month; }
        }

        public override string ToString() { return Value + " " + Id; }
    }

    public interface IBar
    {
        double Open { get; }
        double High { get; }
        double Low { get; }
        double Close { get; }
        long Volume { get; }
        DateTime Time { get; }
    }

    public class Bar : IBar
    {
        public double Open { get; internal set; }
        public double High { get; internal set; }
        public double Low { get; internal set; }
        public double Close { get; internal set; }
        public long Volume { get; internal set; }
        public DateTime Time { get; internal set; }
        internal int Ticks;
        internal DateTime SessionEnd;
    }

    public class MarketDataEventArgs : EventArgs
    {
        public MarketDataType MarketDataType { get; private set; }
        public double Price { get; private set; }
        public long Volume { get; private set; }
        public DateTime Time { get; private set; }

        public MarketDataEventArgs(MarketDataType type, double price, long volume, DateTime time)
        {
            MarketDataType = type;
            Price = price;
            Volume = volume;
            Time = time;
        }
    }

    /// <summary>A daily trading session from Begin to End (End at or before Begin: overnight).</summary>
    public class Session : ICloneable
    {
        public TimeSpan Begin { get; private set; }
        public TimeSpan End { get; private set; }

        public Session(TimeSpan begin, TimeSpan end)
        {
            Begin = begin;
            End = end;
        }

        /// <summary>
        /// The session holding time (begin &lt; time &lt;= end, so a bar stamped with its close time at
        /// the end is the session's last), or else the next one after it.
        /// </summary>
        public void GetNextBeginEnd(DateTime time, out DateTime sessionBegin, out DateTime sessionEnd)
        {
            TimeSpan length = End > Begin ? End - Begin : End - Begin + TimeSpan.FromDays(1);
            DateTime begin = time.Date.AddDays(-1) + Begin;
            while (begin + length < time)
                begin = begin.AddDays(1);
            sessionBegin = begin;
            sessionEnd = begin + length;
        }

        /// <summary>The trading day of a time: the date its session ends on.</summary>
        public DateTime GetTradingDay(DateTime time)
        {
            DateTime begin, end;
            GetNextBeginEnd(time, out begin, out end);
            return end.AddTicks(-1).Date;
        }

        public object Clone() { return new Session(Begin, End); }
    }

    /// <summary>
    /// A bar series built tick by tick. Time-based bars cover [start, start + period) of their
    /// session and are stamped with their close time; tick and volume bars close on their count
    /// and are stamped with their last tick's time.
    /// </summary>
    public class Bars : IDataSeries
    {
        readonly List<Bar> bars = new List<Bar>();
        bool closed = true;

        public Instrument Instrument { get; private set; }
        public Period Period { get; private set; }
        public Session Session { get; private set; }
        public DateTime From { get { return bars.Count > 0 ? bars[0].Time : DateTime.MinValue; } }
        public DateTime To { get { return bars.Count > 0 ? bars[bars.Count - 1].Time : DateTime.MinValue; } }
        public bool SplitAdjust { get { return false; } }
        public bool DividendAdjust { get { return false; } }
        public int Count { get { return bars.Count; } }
        /// <summary>The bar the script being run is on; read as a series the bars give their closes.</summary>
        public int CurrentBar { get; internal set; }
        public double this[int barsAgo] { get { IBar b = Get(CurrentBar - barsAgo); return b == null ? double.NaN : b.Close; } }

        public Bars(Instrument instrument, Period period, Session session)
        {
            Instrument = instrument;
            Period = period;
            Session = session;
        }

        /// <summary>The bar at index, clamped to the bars there are.</summary>
        public IBar Get(int index)
        {
            if (bars.Count == 0) return null;
            return bars[Math.Max(0, Math.Min(index, bars.Count - 1))];
        }

        /// <summary>The first bar stamped at or after time, or the last bar.</summary>
        public int GetBar(DateTime time)
        {
            int lo = 0, hi = bars.Count - 1;
            if (hi < 0) return -1;
            if (bars[hi].Time < time) return hi;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (bars[mid].Time >= time) hi = mid; else lo = mid + 1;
            }
            return lo;
        }

        public DateTime GetTradingDayFromLocal(DateTime time)
        {
            return Session.GetTradingDay(time);
        }

        /// <summary>Not served: the stand-in builds bars only from the host's ticks.</summary>
        public static Bars GetBars(Instrument instrument, Period period, DateTime from, DateTime to, Session session, bool splitAdjust, bool dividendAdjust)
        {
            return null;
        }

        internal Bar At(int index) { return bars[index]; }

        internal bool LastBarClosed { get { return closed; } }

        /// <summary>Adds a trade; tells whether it opened a new bar (the one before it is then complete).</summary>
        internal bool AddTick(DateTime time, double price, long volume)
        {
            Bar last = bars.Count > 0 ? bars[bars.Count - 1] : null;
            bool newBar = last == null || closed || (Period.IsTimeBased && time >= last.Time) || (Period.IsTimeBased && time >= last.SessionEnd);
            if (newBar)
            {
                last = new Bar { Open = price, High = price, Low = price, Close = price, Time = time };
                if (Period.IsTimeBased)
                {
                    DateTime begin, end;
                    // a trade at a session's end opens the next one (bars cover [start, end))
                    Session.GetNextBeginEnd(time.AddTicks(1), out begin, out end);
                    last.SessionEnd = end;
                    last.Time = BarEnd(time, begin, end);
                }
                bars.Add(last);
            }
            last.High = Math.Max(last.High, price);
            last.Low = Math.Min(last.Low, price);
            last.Close = price;
            last.Volume += volume;
            last.Ticks++;
            if (!Period.IsTimeBased)
                last.Time = time;
            closed = (Period.Id == PeriodType.Tick && last.Ticks >= Period.Value)
                || (Period.Id == PeriodType.Volume && last.Volume >= Period.Value)
                || (!Period.IsTimeBased && Period.Id != PeriodType.Tick && Period.Id != PeriodType.Volume && last.Ticks >= Period.Value);
            return newBar;
        }

        DateTime BarEnd(DateTime time, DateTime sessionBegin, DateTime sessionEnd)
        {
            DateTime end;
            switch (Period.Id)
            {
                case PeriodType.Second:
                case PeriodType.Minute:
                    long step = (Period.Id == PeriodType.Second ? TimeSpan.TicksPerSecond : TimeSpan.TicksPerMinute) * Period.Value;
                    long from = time < sessionBegin ? time.Date.Ticks : sessionBegin.Ticks;
                    end = new DateTime(from + ((time.Ticks - from) / step + 1) * step);
                    break;
                case PeriodType.Week:
                    end = sessionEnd.AddDays((12 - (int)sessionEnd.DayOfWeek) % 7);
                    break;
                case PeriodType.Month:
                    end = new DateTime(sessionEnd.Year, sessionEnd.Month, 1).AddMonths(1).AddDays(-1) + (sessionEnd - sessionEnd.Date);
                    break;
                default:
                    end = sessionEnd;
                    break;
            }
            return end > sessionEnd ? sessionEnd : end;
        }

        /// <summary>Marks the last bar complete (end of data).</summary>
        internal void Close() { closed = true; }
    }

    public interface IDataSeries
    {
        double this[int barsAgo] { get; }
        int Count { get; }
    }

    /// <summary>Something that holds a value per bar of a bar series, by absolute index.</summary>
    public interface ISeriesSource
    {
        double GetAt(int index);
        NinjaScriptBase Owner { get; }
        int BarsIndex { get; }
    }

    /// <summary>Values per bar, kept in step with its owner's primary bars. Unset or reset values read NaN.</summary>
    public class DataSeries : IDataSeries, ISeriesSource
    {
        readonly List<double> values = new List<double>();
        readonly NinjaScriptBase owner;

        public DataSeries(NinjaScriptBase owner) { this.owner = owner; }

        public DataSeries(NinjaScriptBase owner, MaximumBarsLookBack lookBack) : this(owner) { }

        public NinjaTrader.Indicator.Indicator Indicator { get { return owner as NinjaTrader.Indicator.Indicator; } }

        NinjaScriptBase ISeriesSource.Owner { get { return owner; } }

        int ISeriesSource.BarsIndex { get { return 0; } }

        int Current { get { return owner.CurrentBarArray[0]; } }

        public int Count { get { return owner.BarsArray[0] == null ? 0 : owner.BarsArray[0].Count; } }

        public double this[int barsAgo] { get { return Get(Current - barsAgo); } }

        public double Get(int index)
        {
            return index >= 0 && index < values.Count ? values[index] : double.NaN;
        }

        double ISeriesSource.GetAt(int index) { return Get(index); }

        public void Set(double value) { SetAt(Current, value); }

        public void Set(int barsAgo, double value) { SetAt(Current - barsAgo, value); }

        public void Reset() { Reset(0); }

        public void Reset(int barsAgo) { SetAt(Current - barsAgo, double.NaN); }

        public bool IsValidPlot(int index) { return !double.IsNaN(Get(index)); }

        void SetAt(int index, double value)
        {
            if (index < 0) return;
            while (values.Count <= index) values.Add(double.NaN);
            values[index] = value;
        }
    }

    /// <summary>Whole numbers per bar of the owner's primary bars.</summary>
    public class IntSeries
    {
        readonly DataSeries series;
        public IntSeries(NinjaScriptBase owner) { series = new DataSeries(owner); }
        public int this[int barsAgo] { get { double v = series[barsAgo]; return double.IsNaN(v) ? 0 : (int)v; } }
        public void Set(int value) { series.Set(value); }
    }

    /// <summary>Flags per bar of the owner's primary bars.</summary>
    public class BoolSeries
    {
        readonly DataSeries series;
        public BoolSeries(NinjaScriptBase owner) { series = new DataSeries(owner); }
        public bool this[int barsAgo] { get { return series[barsAgo] == 1; } }
        public void Set(bool value) { series.Set(value ? 1 : 0); }
    }

    /// <summary>A field of a script's bar series, read relative to the script's current bar of that series.</summary>
    public class PriceSeries : IDataSeries, ISeriesSource
    {
        readonly NinjaScriptBase owner;
        readonly int bip;
        readonly PriceType field;
        readonly bool volume;

        internal PriceSeries(NinjaScriptBase owner, int bip, PriceType field, bool volume = false)
        {
            this.owner = owner;
            this.bip = bip;
            this.field = field;
            this.volume = volume;
        }

        public NinjaScriptBase Owner { get { return owner; } }
        public int BarsIndex { get { return bip; } }
        public int Count { get { return owner.BarsArray[bip].Count; } }

        public double this[int barsAgo] { get { return GetAt(owner.CurrentBarArray[bip] - barsAgo); } }

        public double GetAt(int index)
        {
            IBar b = owner.BarsArray[bip].Get(index);
            if (b == null) return double.NaN;
            if (volume) return b.Volume;
            switch (field)
            {
                case PriceType.Open: return b.Open;
                case PriceType.High: return b.High;
                case PriceType.Low: return b.Low;
                case PriceType.Median: return (b.High + b.Low) / 2;
                case PriceType.Typical: return (b.High + b.Low + b.Close) / 3;
                case PriceType.Weighted: return (b.High + b.Low + 2 * b.Close) / 4;
                default: return b.Close;
            }
        }
    }

    /// <summary>Bar times of a script's bar series, relative to its current bar.</summary>
    public class DateTimeSeries
    {
        readonly NinjaScriptBase owner;
        readonly int bip;
        internal DateTimeSeries(NinjaScriptBase owner, int bip) { this.owner = owner; this.bip = bip; }
        public DateTime this[int barsAgo]
        {
            get { IBar b = owner.BarsArray[bip].Get(owner.CurrentBarArray[bip] - barsAgo); return b == null ? DateTime.MinValue : b.Time; }
        }
        public int Count { get { return owner.BarsArray[bip].Count; } }
    }

    /// <summary>One series per bar series of a script (Closes[1], Times[1] ...).</summary>
    public class SeriesArray<T>
    {
        readonly Func<int, T> create;
        readonly Dictionary<int, T> made = new Dictionary<int, T>();
        internal SeriesArray(Func<int, T> create) { this.create = create; }
        public T this[int bip]
        {
            get { T s; if (!made.TryGetValue(bip, out s)) made[bip] = s = create(bip); return s; }
        }
    }
}

namespace NinjaTrader
{
    public static class SessionExtensions
    {
        /// <summary>The same lookup for callers passing ref arguments.</summary>
        public static void GetNextBeginEnd(this NinjaTrader.Data.Session session, DateTime time, ref DateTime sessionBegin, ref DateTime sessionEnd)
        {
            session.GetNextBeginEnd(time, out sessionBegin, out sessionEnd);
        }
    }
}
