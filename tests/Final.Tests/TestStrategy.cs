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

        internal TradeInfo Trade(string name) { return orderList[name]; }
    }

    static class StrategyRun
    {
        /// <summary>Runs the strategy on one trade a minute at each close (every minute bar closes on the next trade).</summary>
        public static T Run<T>(T strategy, params double[] closes) where T : StrategyBase
        {
            ChartHost host = TestHost.Create();
            host.Add(strategy);
            host.Run(TestHost.Minutes(closes), 0);
            return strategy;
        }

        public static string Output(StrategyBase s) { return s.Host.Output.ToString(); }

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
