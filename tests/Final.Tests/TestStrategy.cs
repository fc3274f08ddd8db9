using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader;
using NinjaTrader.Cbi;
using NinjaTrader.Strategy;

namespace Final.Tests
{
    /// <summary>The sample strategy with the signals a test gives (per primary bar: 1 long, -1 short, 0 none).</summary>
    public class ScriptedStrategy : SampleStrategy
    {
        public Func<int, int> Signals = bar => 0;
        /// <summary>Runs before each update's signal, with the strategy, for a test to set the framework's state.</summary>
        public Action<ScriptedStrategy> BeforeBar = s => { };

        protected override int Signal()
        {
            BeforeBar(this);
            return BarsInProgress == 0 ? Signals(CurrentBar) : 0;
        }

        public void SetInitialPrices(double stop, double target1) { initialStopLoss = stop; initialTarget1 = target1; }

        public void Flat(string reason) { FlatAll(reason); }

        public string Name(bool isLong, int index) { return SName(isLong, index); }

        public string Prefix { set { orderPrefix = value; } }

        public double Daily { get { return dailyPnL; } }

        internal TradeInfo Trade(string name) { return orderList[name]; }

        internal int Tracked { get { return orderList.Count; } }
    }

    static class StrategyRun
    {
        /// <summary>Runs the strategy on one trade a minute at each close (every minute bar closes on the next trade).</summary>
        public static T Run<T>(T strategy, params double[] closes) where T : StrategyBase
        {
            return RunLive(strategy, 0, closes);
        }

        /// <summary>As Run, with the last live trades as real-time data.</summary>
        public static T RunLive<T>(T strategy, int live, params double[] closes) where T : StrategyBase
        {
            return RunTicks(strategy, TestHost.Minutes(closes), live);
        }

        /// <summary>Runs the strategy on these trades, the last live ones as real-time data.</summary>
        public static T RunTicks<T>(T strategy, List<HostTick> ticks, int live) where T : StrategyBase
        {
            ChartHost host = TestHost.Create();
            host.Add(strategy);
            host.Run(ticks, live);
            return strategy;
        }

        public static string Output(StrategyBase s) { return s.Host.Output.ToString(); }

        /// <summary>The names of the orders filled, in order.</summary>
        public static string[] Fills(StrategyBase s)
        {
            return Output(s).Split('\n').Where(l => l.Contains(" Fill '")).Select(l => l.Split('\'')[1]).ToArray();
        }

        public static string[] EntryNames(StrategyBase s)
        {
            return Enumerable.Range(0, s.Performance.AllTrades.Count).Select(i => s.Performance.AllTrades[i].Entry.Name).ToArray();
        }

        public static double[] Profits(StrategyBase s)
        {
            return Enumerable.Range(0, s.Performance.AllTrades.Count).Select(i => s.Performance.AllTrades[i].ProfitPoints).ToArray();
        }
    }
}
