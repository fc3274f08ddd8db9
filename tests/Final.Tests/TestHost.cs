using System;
using System.Collections.Generic;
using NinjaTrader;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

// the tests share the platform's statics (the licence client, the user data folder, the canvas maps)
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Final.Tests
{
    /// <summary>Builds the stand-in host on ticks a test makes.</summary>
    static class TestHost
    {
        public static readonly DateTime Start = new DateTime(2026, 12, 1, 9, 30, 0);

        public static ChartHost Create(PeriodType period = PeriodType.Minute, int value = 1, string begin = "00:00", string end = "00:00")
        {
            Instrument instrument = new Instrument("ES 12-26", 0.25, 50, InstrumentType.Future);
            ChartHost host = new ChartHost(instrument, new Session(TimeSpan.Parse(begin), TimeSpan.Parse(end)), new Period(period, value, MarketDataType.Last));
            host.Output = new System.IO.StringWriter();
            return host;
        }

        /// <summary>One trade at the start of each minute, at each close.</summary>
        public static List<HostTick> Minutes(params double[] closes)
        {
            return Trades(Start, 60, closes);
        }

        /// <summary>Trades of volume 1, 2, 3 ... apart by the seconds given, bid/ask a tick apart at the trade.</summary>
        public static List<HostTick> Trades(DateTime start, int seconds, params double[] prices)
        {
            List<HostTick> ticks = new List<HostTick>();
            for (int i = 0; i < prices.Length; i++)
                ticks.Add(Tick(start.AddSeconds(i * seconds), prices[i], prices[i], prices[i] + 0.25, i + 1));
            return ticks;
        }

        public static HostTick Tick(DateTime time, double last, double bid, double ask, long volume)
        {
            return new HostTick { Time = time, Last = last, Bid = bid, Ask = ask, Volume = volume };
        }
    }
}
