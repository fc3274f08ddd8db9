using System;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Strategy;
using Xunit;

namespace Final.Tests
{
    public class StrategyTests
    {
        static readonly double[] Rising = { 100, 100, 100, 100.5, 101, 101.5, 102, 102.5, 103, 103.5 };

        [Fact]
        public void MarketEntry_ThreeSlots_NamedBySName_ExitAtTheirTargets()
        {
            ScriptedStrategy s = new ScriptedStrategy
            {
                Signals = bar => bar == 1 ? 1 : 0,
                Target1Qnt = 1, Target2Qnt = 1, Target3Qnt = 1,
                Target1 = 4, Target2 = 8, Target3 = 12, StopLoss = 8,
            };
            StrategyRun.Run(s, Rising);

            Assert.Equal(new[] { "Long1", "Long2", "Long3" }, StrategyRun.EntryNames(s));
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, StrategyRun.Profits(s));
            Assert.Equal(MarketPosition.Flat, s.Position.MarketPosition);
        }
    }
}
