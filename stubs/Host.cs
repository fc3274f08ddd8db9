// Stand-in for the charting platform: the host that loads indicators and strategies, builds their
// bar series from a tick file, runs the history, replays ticks as live data (market data events,
// per-tick bar updates) and keeps the chart. Not the platform itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader
{
    /// <summary>One trade with the quotes at its time.</summary>
    public class HostTick
    {
        public DateTime Time;
        public double Last, Bid, Ask;
        public long Volume;

        /// <summary>Reads "yyyyMMdd HHmmss;last;bid;ask;volume" lines; blank lines and # comments are skipped.</summary>
        public static List<HostTick> Read(string path)
        {
            List<HostTick> ticks = new List<HostTick>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] f = line.Split(';');
                ticks.Add(new HostTick
                {
                    Time = DateTime.ParseExact(f[0], "yyyyMMdd HHmmss", CultureInfo.InvariantCulture),
                    Last = double.Parse(f[1], CultureInfo.InvariantCulture),
                    Bid = double.Parse(f[2], CultureInfo.InvariantCulture),
                    Ask = double.Parse(f[3], CultureInfo.InvariantCulture),
                    Volume = long.Parse(f[4], CultureInfo.InvariantCulture)
                });
            }
            return ticks;
        }
    }

    public class ChartHost
    {
        readonly List<NinjaScriptBase> scripts = new List<NinjaScriptBase>();
        readonly List<Bars> allBars = new List<Bars>();
        bool live;

        public Instrument Instrument { get; private set; }
        public Session Session { get; private set; }
        public Bars PrimaryBars { get; private set; }
        public ChartControl Chart { get; private set; }
        public TextWriter Output { get; set; }
        /// <summary>Counts the ticks processed; scripts run on an input use it to see a new tick.</summary>
        public long TickVersion { get; private set; }
        public HostTick LastTick { get; private set; }

        public ChartHost(Instrument instrument, Session session, Period period)
        {
            Instrument = instrument;
            Session = session;
            Output = Console.Out;
            PrimaryBars = BarsFor(period);
            Chart = new ChartControl { Bars = PrimaryBars };
        }

        Bars BarsFor(Period period)
        {
            foreach (Bars b in allBars)
                if (b.Period.Id == period.Id && b.Period.Value == period.Value) return b;
            Bars bars = new Bars(Instrument, period, Session);
            allBars.Add(bars);
            return bars;
        }

        /// <summary>Loads a script onto the chart: Initialize, then its bar series.</summary>
        public T Add<T>(T script) where T : NinjaScriptBase
        {
            script.Host = this;
            script.ChartControl = Chart;
            script.RunInitialize();
            List<Bars> bars = new List<Bars> { PrimaryBars };
            foreach (Period p in script.seriesRequests) bars.Add(BarsFor(p));
            script.SetBars(bars);
            scripts.Add(script);
            IndicatorBase ind = script as IndicatorBase;
            if (ind != null) Chart.Indicators.Add(ind);
            return script;
        }

        /// <summary>Runs all ticks but the last liveCount as history, then those as live data.</summary>
        public void Run(IList<HostTick> ticks, int liveCount)
        {
            int history = Math.Max(0, ticks.Count - Math.Max(0, liveCount));
            History(ticks.Take(history), history == ticks.Count);
            for (int i = history; i < ticks.Count; i++) Live(ticks[i]);
        }

        /// <summary>Runs ticks as history; at the end of data the last bars are complete.</summary>
        public void History(IEnumerable<HostTick> ticks, bool endOfData)
        {
            foreach (HostTick t in ticks) Process(t);
            if (endOfData)
                EndOfData();
            else
            {
                // the forming bars are processed once as history by scripts updated per tick
                List<KeyValuePair<Bars, int>> open = new List<KeyValuePair<Bars, int>>();
                foreach (Bars b in allBars)
                    if (b.Count > 0 && !b.LastBarClosed) open.Add(new KeyValuePair<Bars, int>(b, b.Count - 1));
                foreach (NinjaScriptBase s in scripts)
                    if (!s.CalculateOnBarClose) FireFor(s, open, true);
            }
        }

        /// <summary>Feeds one tick as real-time data.</summary>
        public void Live(HostTick tick)
        {
            if (!live)
            {
                live = true;
                foreach (NinjaScriptBase s in scripts) s.SetHistorical(false);
            }
            Process(tick);
            Chart.ChartPanel.Invalidate();
        }

        void EndOfData()
        {
            List<KeyValuePair<Bars, int>> closed = new List<KeyValuePair<Bars, int>>();
            foreach (Bars b in allBars)
                if (b.Count > 0 && !b.LastBarClosed)
                {
                    b.Close();
                    closed.Add(new KeyValuePair<Bars, int>(b, b.Count - 1));
                }
            Fire(closed, false);
        }

        public void Terminate()
        {
            foreach (NinjaScriptBase s in scripts) s.RunTermination();
        }

        void Process(HostTick t)
        {
            TickVersion++;
            LastTick = t;
            // bars of time that end at or before this trade are complete
            List<KeyValuePair<Bars, int>> closed = new List<KeyValuePair<Bars, int>>();
            foreach (Bars b in allBars)
            {
                if (!b.Period.IsTimeBased || b.Count == 0 || b.LastBarClosed) continue;
                Bar last = b.At(b.Count - 1);
                if (t.Time >= last.Time || t.Time >= last.SessionEnd)
                {
                    b.Close();
                    closed.Add(new KeyValuePair<Bars, int>(b, b.Count - 1));
                }
            }
            Fire(closed, live);

            if (live)
                foreach (NinjaScriptBase s in scripts)
                {
                    s.HostMarketData(new MarketDataEventArgs(MarketDataType.Bid, t.Bid, 0, t.Time));
                    s.HostMarketData(new MarketDataEventArgs(MarketDataType.Ask, t.Ask, 0, t.Time));
                    s.HostMarketData(new MarketDataEventArgs(MarketDataType.Last, t.Last, t.Volume, t.Time));
                }
            foreach (NinjaScriptBase s in scripts) s.HostTick(t);

            closed.Clear();
            foreach (Bars b in allBars)
            {
                b.AddTick(t.Time, t.Last, t.Volume);
                if (b.LastBarClosed) closed.Add(new KeyValuePair<Bars, int>(b, b.Count - 1));
            }
            foreach (NinjaScriptBase s in scripts)
            {
                if (live && !s.CalculateOnBarClose)
                {
                    for (int bip = 0; bip < s.barsList.Count; bip++)
                    {
                        int idx = s.barsList[bip].Count - 1;
                        if (idx >= 0) s.HostBarUpdate(bip, idx, s.lastSeen[bip] != idx);
                    }
                }
                else
                    FireFor(s, closed, false);
            }
        }

        void Fire(List<KeyValuePair<Bars, int>> closed, bool onlyUnseen)
        {
            foreach (NinjaScriptBase s in scripts) FireFor(s, closed, onlyUnseen && !s.CalculateOnBarClose);
        }

        /// <summary>Completed bars to one script, by bar time, then by its series order.</summary>
        static void FireFor(NinjaScriptBase s, List<KeyValuePair<Bars, int>> closed, bool onlyUnseen)
        {
            var events = new List<Tuple<DateTime, int, int>>();
            foreach (var c in closed)
                for (int bip = 0; bip < s.barsList.Count; bip++)
                    if (s.barsList[bip] == c.Key && (!onlyUnseen || s.lastSeen[bip] < c.Value))
                        events.Add(Tuple.Create(c.Key.Get(c.Value).Time, bip, c.Value));
            foreach (var e in events.OrderBy(e => e.Item1).ThenBy(e => e.Item2))
                s.HostBarUpdate(e.Item2, e.Item3, true);
        }
    }
}
