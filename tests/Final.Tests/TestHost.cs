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

        /// <summary>One trade at the start of each minute, at each close; bid/ask a tick apart around it.</summary>
        public static List<HostTick> Minutes(params double[] closes)
        {
            List<HostTick> ticks = new List<HostTick>();
            for (int i = 0; i < closes.Length; i++)
                ticks.Add(Tick(Start.AddMinutes(i), closes[i], closes[i], closes[i] + 0.25, 1));
            return ticks;
        }

        public static HostTick Tick(DateTime time, double last, double bid, double ask, long volume)
        {
            return new HostTick { Time = time, Last = last, Bid = bid, Ask = ask, Volume = volume };
        }
    }
}
