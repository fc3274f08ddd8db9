/*
 * Runs the sample strategy on scripted closes or ticks and checks how it handles orders in managed
 * mode, ATM mode, rejections, alerts, limit-entry chasing and an opening range that crosses
 * midnight. Each test builds a strategy whose signals are keyed by bar number and may hook
 * BeforeBar to act at a chosen bar. It then runs the strategy through StrategyRun and inspects the
 * recorded orders, the host's output text, the trade performance or the drawn objects.
 * ModeStrategy keeps the last update of each order by name and exposes protected calls so a test
 * can make them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NinjaTrader;
using NinjaTrader.Cbi;
using NinjaTrader.Strategy;
using Xunit;

namespace Final.Tests
{
    /// <summary>The scripted sample strategy with the last state of each order by name, per-tick updates on demand and the calls the tests make.</summary>
    public class ModeStrategy : ScriptedStrategy
    {
        /// <summary>
        /// Keyed by order name, and each update overwrites the previous one, so a test sees only an
        /// order's final state, such as Cancelled or Filled.
        /// </summary>
        public readonly Dictionary<string, IOrder> Orders = new Dictionary<string, IOrder>();
        /// <summary>
        /// Read in Initialize, so it has to be set in the object initializer, before the host adds
        /// and initialises the strategy.
        /// </summary>
        public bool PerTick;

        protected override void Initialize()
        {
            base.Initialize();
            // With PerTick the strategy updates on every trade rather than once per closed bar.
            CalculateOnBarClose = !PerTick;
        }

        protected override void OnOrderUpdate(IOrder order)
        {
            base.OnOrderUpdate(order);
            Orders[order.Name] = order;
        }

        public void ScaleOut(int quantity) { self_ExitLong("", quantity); }

        public void RaiseAlert(int sign) { Alert(sign, "Again", true, true, ""); }

        /// <summary>
        /// Feeds a hand-made order through the same update path the platform uses, for example a
        /// simulated broker rejection.
        /// </summary>
        public void Update(IOrder order) { OnOrderUpdate(order); }

        /// <summary>
        /// Places a 4-tick stop and a 4-tick target for the given entry name.
        /// </summary>
        public void SetExits(string entryName) { _SetStopLoss(entryName, CalculationMode.Ticks, 4, 0); _SetProfitTarget(entryName, CalculationMode.Ticks, 4, "Test"); }
    }

    public class StrategyModeTests
    {
        /// <summary>
        /// Three flat closes, then steps of half a point, which is two 0.25 ticks per bar.
        /// </summary>
        static readonly double[] Rising = { 100, 100, 100, 100.5, 101, 101.5, 102, 102.5, 103, 103.5 };

        [Fact]
        public void ManagedMode_EachEntryGetsItsOwnOcoStopAndTarget_AFillCancelsItsPair()
        {
            // One signal on bar 1 with two one-contract slots gives Long1 and Long2. Their 4- and
            // 8-tick targets lie 1 and 2 points above the 100 entry, which are the profits checked
            // below.
            ModeStrategy s = new ModeStrategy { ManagedOrders = true, Signals = bar => bar == 1 ? 1 : 0, Target1Qnt = 1, Target2Qnt = 1, Target1 = 4, Target2 = 8 };
            // a stop and target set for a name no entry has change nothing
            s.BeforeBar = x => { if (x.CurrentBar == 3) s.SetExits("Long9"); };
            StrategyRun.Run(s, Rising);

            Assert.Equal(new[] { "Long1", "Long2" }, StrategyRun.EntryNames(s));
            Assert.Equal(new[] { 1.0, 2.0 }, StrategyRun.Profits(s));
            // Stop and target of one entry share an OCO id, while different entries get different
            // ids. Because both targets fill, both stops end up cancelled.
            Assert.Equal(s.Orders["Long1-Stop"].Oco, s.Orders["Long1-Target"].Oco);
            Assert.NotEqual(s.Orders["Long1-Stop"].Oco, s.Orders["Long2-Stop"].Oco);
            Assert.Equal(OrderState.Cancelled, s.Orders["Long1-Stop"].OrderState);
            Assert.Equal(OrderState.Cancelled, s.Orders["Long2-Stop"].OrderState);
            // No output line may report an error, which also covers the exits set for the unknown
            // name.
            Assert.DoesNotContain("Error on calling", StrategyRun.Output(s));
        }

        [Fact]
        public void ManagedMode_ScaleOut_ResizesTheEntrysStopAndTargetToItsOpenQuantity()
        {
            // A single two-contract entry, Long1. At bar 3 one contract leaves at market at 100,
            // and the other runs to 103.
            ModeStrategy s = new ModeStrategy { ManagedOrders = true, Signals = bar => bar == 1 ? 1 : 0, Target1Qnt = 2 };
            s.BeforeBar = x => { if (x.CurrentBar == 3) s.ScaleOut(1); };
            StrategyRun.Run(s, 100, 100, 100, 100, 100, 100.5, 101, 102, 103, 103.25);

            Assert.Equal(new[] { 0.0, 3.0 }, StrategyRun.Profits(s));
            // After the scale-out, the stop and target were resized from 2 contracts to 1.
            Assert.Equal(1, s.Orders["Long1-Stop"].Quantity);
            Assert.Equal(OrderState.Cancelled, s.Orders["Long1-Stop"].OrderState);
            Assert.Equal(1, s.Orders["Long1-Target"].Quantity);
            Assert.Equal(OrderState.Filled, s.Orders["Long1-Target"].OrderState);
        }

        [Fact]
        public void ManagedMode_StopLimitOffset_LiveStopsAreStopLimitsThatManyTicksBeyondTheStop()
        {
            // An 8-tick stop from the 100 entry is 98, and the 2-tick offset puts its limit 0.5
            // lower, at 97.5. The last 4 trades run as live data.
            ModeStrategy s = new ModeStrategy { ManagedOrders = true, StopLimitOffset = 2, StopLoss = 8, Signals = bar => bar == 1 ? 1 : 0 };
            StrategyRun.RunLive(s, 4, 100, 100, 100, 100);

            Assert.Equal(OrderType.StopLimit, s.Orders["Long1-Stop"].OrderType);
            Assert.Equal(new[] { 98.0, 97.5 }, new[] { s.Orders["Long1-Stop"].StopPrice, s.Orders["Long1-Stop"].LimitPrice });
        }

        [Fact]
        public void ManagedMode_CancelOrderOfATrade_CancelsItsStopThroughTheManager()
        {
            ModeStrategy s = new ModeStrategy { ManagedOrders = true, Signals = bar => bar == 1 ? 1 : 0 };
            // Cancels only the stop-loss leg of Long1's trade, so its target keeps working.
            s.BeforeBar = x => { if (x.CurrentBar == 3) x.CancelOrder(x.Trade("Long1"), ChartTraderOrderType.Stoploss, "Test"); };
            StrategyRun.Run(s, 100, 100, 100, 100, 100, 100);

            Assert.Equal(OrderState.Cancelled, s.Orders["Long1-Stop"].OrderState);
            Assert.Equal(OrderState.Working, s.Orders["Long1-Target"].OrderState);
        }

        [Fact]
        public void AtmMode_LiveSignal_EntersThroughTheTemplate_EndOfDayClosesIt()
        {
            // The template lives in a static map shared by strategies. From a 100 fill, 8 ticks
            // puts the stop at 98 and 12 ticks puts the target at 103.
            StrategyBase.AtmTemplates["ModeTest"] = new AtmTemplate { StopTicks = 8, TargetTicks = 12 };
            // Trades come a minute apart from 9:30, so the last ones fall after the 9:36 session
            // end. There the end-of-day close sells at 101.
            ScriptedStrategy s = new ScriptedStrategy
            {
                AtmMode = true, AtmStrategy = "ModeTest", Signals = bar => bar == 1 ? 1 : 0,
                SessionStart = new TimeSpan(9, 30, 0), SessionEnd = new TimeSpan(9, 36, 0),
            };
            StrategyRun.RunLive(s, 8, 100, 100, 100, 100.5, 101, 101, 101, 101);
            string output = StrategyRun.Output(s);

            Assert.Matches(@"ATM \w+ Fill 'Entry' Buy 1 @ 100\.00", output);
            Assert.Matches(@"ATM \w+ Order 'Stop1' .* stop=98\.00 Cancelled", output);
            Assert.Matches(@"ATM \w+ Order 'Target1' .* limit=103\.00 .* Cancelled", output);
            Assert.Matches(@"ATM \w+ Fill 'Close' Sell 1 @ 101\.00 -> position Flat", output);
            // The strategy's own performance records no trade for the ATM entry.
            Assert.Equal(0, s.Performance.AllTrades.Count);
        }

        [Fact]
        public void Rejections_AStopExitsAtMarketAndIsMarked_AnEntryIsIgnored()
        {
            // The closes drop to 99.5 after the signal bar, where the stop is placed. Its
            // rejection leads to a market exit named Sell and a drawn rejection marker.
            ScriptedStrategy s = new ScriptedStrategy { StopAtSignalBar = true, Signals = bar => bar == 1 ? 1 : 0 };
            StrategyRun.Run(s, 100, 100, 99.5, 99.5, 99.5);

            Assert.Contains("(A) Stoploss order rejected, exit with a market order", StrategyRun.Output(s));
            Assert.Equal("Sell", s.Performance.AllTrades[0].Exit.Name);
            Assert.NotNull(s.canvas.po.GetDrawObject("order.Rejected1"));

            // A stop-market entry with an offset of -2 ticks lies 0.5 below the market, which is
            // the opposite of the +2 case in StrategyTests. It is rejected, and the signal is
            // dropped.
            ScriptedStrategy e = new ScriptedStrategy { EntryType = EEntryOrderType.StopMarket, EntryOffset = -2, Signals = bar => bar == 1 ? 1 : 0 };
            StrategyRun.Run(e, 100, 100, 100, 100);

            Assert.Contains("(C) Entry order rejected, Ignore signal", StrategyRun.Output(e));
            Assert.Equal(0, e.Performance.AllTrades.Count);

            // a market entry the broker rejects: the position expected from it goes back to flat
            ModeStrategy m = new ModeStrategy();
            m.BeforeBar = x =>
            {
                if (x.CurrentBar != 2) return;
                // Sets the position the strategy expects before feeding the rejected market order
                // that should have produced it.
                x.expectedPosition = MarketPosition.Long;
                m.Update(new SimOrder { Name = "Long1", OrderAction = OrderAction.Buy, OrderType = OrderType.Market, OrderState = OrderState.Rejected, Instrument = x.Instrument });
            };
            StrategyRun.Run(m, 100, 100, 100, 100);
            Assert.Equal(MarketPosition.Flat, m.expectedPosition);
        }

        [Fact]
        public void Alert_DrawsItsArrowOnEachSignal_RaisesThePlatformAlertOncePerLiveBar()
        {
            // Signals on bars 1 and 3, evaluated on every tick. The output must hold exactly one
            // platform alert line, yet both signal bars get their arrow.
            ModeStrategy s = new ModeStrategy { Alerts = true, PerTick = true, Signals = bar => bar == 1 || bar == 3 ? 1 : 0 };
            // Ten trades 30 seconds apart, the last 6 of them live.
            StrategyRun.RunTicks(s, TestHost.Trades(TestHost.Start, 30, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100), 6);

            Assert.Single(Regex.Matches(StrategyRun.Output(s), "Alert ModeStrategy High: Crossover up"));
            Assert.NotNull(s.canvas.po.GetDrawObject("1Alert"));
            Assert.NotNull(s.canvas.po.GetDrawObject("3Alert"));
        }

        /// <summary>
        /// The limit starts at 99.5, with a 2-tick trail and a 4-tick cancel distance. A close of
        /// 99.75 is 1 tick away, so the order is repriced to 99.75 and the later 99.25 trades fill
        /// it. A close of 100.5 is 4 ticks away, so the order is cancelled at its original 99.5.
        /// </summary>
        [Theory]
        [InlineData(99.75, 99.75, OrderState.Filled)]
        [InlineData(100.5, 99.5, OrderState.Cancelled)]
        public void Chase_ALimitEntryItsBarTouched_RepricedAtTheCloseWithinTheTrail_CancelledFromTheCancelDistance(double close, double limit, OrderState state)
        {
            ModeStrategy s = new ModeStrategy
            {
                EntryType = EEntryOrderType.Limit, LiveUntilCancelled = true, ChaseTrail = 2, ChaseCancel = 4, Signals = bar => bar == 1 ? 1 : 0
            };
            // the signal bar dips below the 99.50 limit before the order exists; the next bar touches it and closes away
            StrategyRun.RunTicks(s, TestHost.Trades(TestHost.Start, 30, 100, 100, 99.25, 100, 99.5, close, 99.25, 99.25), 0);

            Assert.Equal(limit, s.Orders["Long1"].LimitPrice);
            Assert.Equal(state, s.Orders["Long1"].OrderState);
        }

        [Fact]
        public void OpenRange_WindowAcrossMidnight_TakesTheBarsInsideIt()
        {
            // The open range starts at 23:00 and ends at 01:00 the next day.
            ScriptedStrategy s = new ScriptedStrategy { OpenRangeBegin = new TimeSpan(23, 0, 0), OpenRangeEnd = new TimeSpan(1, 0, 0) };
            DateTime start = new DateTime(2026, 12, 1, 22, 50, 0);
            // the trades of 22:59 and 01:00 are just outside the window (bars are stamped with their close time)
            StrategyRun.RunTicks(s, TestHost.Trades(start, 60, Enumerable.Range(0, 136).Select(i => i == 9 ? 50 : i == 10 ? 99 : i == 129 ? 101 : i == 130 ? 150 : 100.0).ToArray()), 0);

            // 50 and 150 are excluded, so the range is 99 to 101.
            Assert.Equal(101, s.openRange.High);
            Assert.Equal(99, s.openRange.Low);
            Assert.Equal(new DateTime(2026, 12, 1, 23, 0, 0), s.openRange.lastSessionORBegin);
            Assert.NotNull(s.canvas.po.GetDrawObject("OR.final." + s.openRange.lastSessionORBegin));
        }
    }
}
