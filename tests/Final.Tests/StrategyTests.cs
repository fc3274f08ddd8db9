/*
 * Checks the sample strategy's trade management on one trade a minute, with a 0.25 tick worth 12.5
 * per contract. It covers entry slots and their names, entry order types, signal filters, stops
 * and targets in ticks and as prices, the stop clamp, closing everything at once, break-even,
 * trailing levels, daily limits and goals, end of day, name patterns, and the pruning of closed
 * entries. Each test scripts signals by bar, may act through BeforeBar, and reads fills, profits
 * or internal state afterwards.
 */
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
        /// <summary>
        /// Ten closes at 100. No stop or target 40 ticks away is ever reached on these.
        /// </summary>
        static readonly double[] Flat = Enumerable.Repeat(100.0, 10).ToArray();

        [Fact]
        public void MarketEntry_ThreeSlots_NamedBySName_ExitAtTheirTargets()
        {
            // Three one-contract slots whose 4-, 8- and 12-tick targets sit 1, 2 and 3 points
            // above the 100 entry.
            ScriptedStrategy s = new ScriptedStrategy
            {
                Signals = bar => bar == 1 ? 1 : 0,
                Target1Qnt = 1, Target2Qnt = 1, Target3Qnt = 1,
                Target1 = 4, Target2 = 8, Target3 = 12, StopLoss = 8,
            };
            // an entry whose submission returned null stays listed without an order
            double avg = 0;
            TradeInfo unsent = null;
            s.BeforeBar = x =>
            {
                if (x.CurrentBar != 3) return;
                // Adds an entry whose order is null at bar 3. The average fill price over all
                // entries stays 100, and looking that entry up returns null.
                x.orderList["Long4"] = new TradeInfo(null, double.NaN, double.NaN, 3, 0, "", 4) { Name = "Long4" };
                avg = x.GetEntryAvgFillPrice("");
                unsent = x.GetCurrentTrade("Long4");
            };
            StrategyRun.Run(s, Rising);

            Assert.Equal(new[] { "Long1", "Long2", "Long3" }, StrategyRun.EntryNames(s));
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, StrategyRun.Profits(s));
            Assert.Equal(MarketPosition.Flat, s.Position.MarketPosition);
            Assert.Equal(100, avg);
            Assert.Null(unsent);
        }

        [Fact]
        public void EntryTypes_PlaceLimitStopAndStopLimitOrdersAtTheirOffsets()
        {
            // A 2-tick offset puts a limit 0.5 below 100 and a stop or stop-limit 0.5 above it.
            var cases = new[] { Tuple.Create(EEntryOrderType.Limit, OrderType.Limit, 99.5), Tuple.Create(EEntryOrderType.StopMarket, OrderType.Stop, 100.5), Tuple.Create(EEntryOrderType.StopLimit, OrderType.StopLimit, 100.5) };
            foreach (var c in cases)
            {
                IOrder entry = null;
                ScriptedStrategy s = new ScriptedStrategy { Signals = bar => bar == 1 ? 1 : 0, EntryType = c.Item1, EntryOffset = 2 };
                // Read at bar 2, after bar 1's signal has submitted the entry. The flat closes
                // never reach the entry price, so it is still there.
                s.BeforeBar = x => { if (x.CurrentBar == 2) entry = x.Trade("Long1").Order; };
                StrategyRun.Run(s, Flat);

                Assert.Equal(c.Item2, entry.OrderType);
                // Limit orders are compared by limit price, the others by stop price.
                Assert.Equal(c.Item3, c.Item2 == OrderType.Limit ? entry.LimitPrice : entry.StopPrice);
            }
        }

        [Fact]
        public void Filters_BiasReverseAndMultipleEntries_DecideWhichSignalsTrade()
        {
            Func<Action<ScriptedStrategy>, ScriptedStrategy> run = set =>
            {
                // Longs on bars 1 and 3 and a short on bar 5. The 40-tick stop and target never
                // fill on flat closes.
                ScriptedStrategy s = new ScriptedStrategy { Signals = bar => bar == 1 || bar == 3 ? 1 : bar == 5 ? -1 : 0, StopLoss = 40, Target1 = 40 };
                set(s);
                return StrategyRun.Run(s, Flat);
            };
            ScriptedStrategy plain = run(s => { }), multiple = run(s => s.AllowMultipleEntries = true);
            ScriptedStrategy reverse = run(s => s.TakeReverse = true), shortOnly = run(s => s.TradeBias = TradeBiasFilter.Short);

            // While Long1 is open, the second long and the short trade only when their filter
            // allows.
            Assert.Equal(new[] { "Long1" }, StrategyRun.Fills(plain));
            Assert.Equal(new[] { "Long1_1", "Long1_2" }, StrategyRun.Fills(multiple));
            Assert.Equal(2, multiple.Position.Quantity);
            // With reverse, the short first closes the long and then enters Short1.
            Assert.Equal(new[] { "Long1", "Close position", "Short1" }, StrategyRun.Fills(reverse));
            Assert.Equal(new[] { "Short1" }, StrategyRun.Fills(shortOnly));
        }

        [Fact]
        public void StopInTicks_ThenStopAndTargetAsPrices_CloseTheTrades()
        {
            // An 8-tick stop from the 100 entry is 98, reached on bar 4's close. The short on bar
            // 5 gets its stop at 101 and its target at 96.5, one point below its 97.5 entry.
            ScriptedStrategy s = new ScriptedStrategy { Signals = bar => bar == 1 ? 1 : bar == 5 ? -1 : 0, StopLoss = 8, Target1 = 40 };
            s.BeforeBar = x => { if (x.CurrentBar == 5) x.SetInitialPrices(101, 96.5); };
            StrategyRun.Run(s, 100, 100, 100, 99, 98, 97.5, 97.5, 97, 96.5, 96.25);

            Assert.Equal(new[] { "Long1", "Stop loss", "Short1", "Profit target" }, StrategyRun.Fills(s));
            Assert.Equal(new[] { -2.0, 1.0 }, StrategyRun.Profits(s));
        }

        [Fact]
        public void SafeStop_IsHeldTwoTicksFromTheClose()
        {
            // At bar 3 the close is 100.5, so a stop asked for at 100.5 is pulled back two ticks
            // to 100. At bar 4 the close is 101.5, so 99.5 is far enough away and stays.
            double clamped = 0, kept = 0;
            ScriptedStrategy s = new ScriptedStrategy { Signals = bar => bar == 1 ? 1 : 0, StopLoss = 8, Target1 = 40 };
            s.BeforeBar = x =>
            {
                if (x.CurrentBar == 3) { x.SetStop("Long1", 100.5, "test"); clamped = x.Trade("Long1").StopPrice; }
                if (x.CurrentBar == 4) { x.SetStop("Long1", 99.5, "test"); kept = x.Trade("Long1").StopPrice; }
            };
            StrategyRun.Run(s, 100, 100, 100, 100.5, 101.5, 101.5);

            Assert.Equal(100.0, clamped);
            Assert.Equal(99.5, kept);
        }

        [Fact]
        public void Exits_FlatAll_ClosesEachEntry()
        {
            // A second slot makes two entries, and flattening at bar 4 sends a Sell for each.
            ScriptedStrategy s = new ScriptedStrategy { Signals = bar => bar == 1 ? 1 : 0, StopLoss = 40, Target1 = 40, Target2Qnt = 1, Target2 = 40 };
            s.BeforeBar = x => { if (x.CurrentBar == 4) x.Flat("test"); };
            StrategyRun.Run(s, Flat);

            Assert.Equal(new[] { "Long1", "Long2", "Sell", "Sell" }, StrategyRun.Fills(s));
            Assert.Equal(MarketPosition.Flat, s.Position.MarketPosition);
        }

        [Fact]
        public void BreakEven_MovesTheStopToEntryPlusOffset()
        {
            // At the 101 close the gain of 4 ticks (1 point) is reached, so the stop moves to 100
            // plus 1 tick, 100.25. The falling closes then exit there for 0.25.
            ScriptedStrategy s = new ScriptedStrategy { Signals = bar => bar == 1 ? 1 : 0, StopLoss = 8, Target1 = 40, BreakEven = true, BreakEvenLevel = 4, BreakEvenOffset = 1 };
            StrategyRun.Run(s, 100, 100, 100, 101, 100.5, 100.25, 100);

            Assert.Equal(new[] { 0.25 }, StrategyRun.Profits(s));
        }

        [Fact]
        public void TrailingLevels_TightenTheStopBehindTheHigh_AndNeverLoosen()
        {
            double[] stops = new double[12];
            ScriptedStrategy s = new ScriptedStrategy
            {
                Signals = bar => bar == 1 ? 1 : 0, StopLoss = 8, Target1 = 40, TrailingStop = true,
                ProfitFloor1 = 4, ProfitRisk1 = 6, ProfitFloor2 = 8, ProfitRisk2 = 3,
            };
            // Records the stop at each bar from 2 on, indexed by bar number.
            s.BeforeBar = x => { if (x.CurrentBar > 1) stops[x.CurrentBar] = x.Trade("Long1").StopPrice; };
            StrategyRun.Run(s, 100, 100, 100, 101, 100.5, 102, 101.5, 101);

            // level 1 at 4 ticks: 101 - 6 ticks; level 2 at 8 ticks: 102 - 3 ticks; the dip keeps it
            Assert.Equal(new[] { 98.0, 99.5, 99.5, 101.25, 101.25 }, stops.Skip(3).Take(5).ToArray());
            // The dip to 101 passes the 101.25 stop, and the exit at 101 gains one point.
            Assert.Equal(new[] { 1.0 }, StrategyRun.Profits(s));
        }
    
        [Fact]
        public void DailyLossLimit_BlocksNewEntries_AndTheDayTalliesTheTrades()
        {
            // An 8-tick stop loses 2 points, which is 8 × 12.5 = 100, exactly the daily loss. So
            // the bar 6 signal is blocked.
            ScriptedStrategy s = new ScriptedStrategy { Signals = bar => bar == 1 || bar == 6 ? 1 : 0, StopLoss = 8, Target1 = 40, UseDailyLimits = true, DailyLoss = 100 };
            StrategyRun.Run(s, 100, 100, 100, 99, 98, 98, 98, 98, 98);

            Assert.Equal(new[] { "Long1", "Stop loss" }, StrategyRun.Fills(s));
            Assert.Equal(-100.0, s.Daily);
        }

        [Fact]
        public void DailyGoals_ExitAtTheGoal_AndNarrowStopAndTargetToTheBudget()
        {
            // A 50 profit goal is 4 ticks, so the 101 close reaches it and ExitOnGoals sells.
            ScriptedStrategy exits = new ScriptedStrategy { Signals = bar => bar == 1 ? 1 : 0, StopLoss = 40, Target1 = 40, UseDailyLimits = true, DailyProfit = 50, ExitOnGoals = true };
            StrategyRun.Run(exits, 100, 100, 100, 101, 101, 101);
            Assert.Equal(new[] { "Long1", "Sell" }, StrategyRun.Fills(exits));

            double stop = 0, target = 0;
            // The 20-tick stop and 40-tick target are narrowed to the 8 and 4 ticks that the
            // budgets allow.
            ScriptedStrategy narrowed = new ScriptedStrategy { Signals = bar => bar == 1 ? 1 : 0, StopLoss = 20, Target1 = 40, UseDailyLimits = true, DailyLoss = 100, DailyProfit = 50, AdjustStopTargetToGoals = true };
            narrowed.BeforeBar = x => { if (x.CurrentBar == 2) { stop = x.Trade("Long1").StopPrice; target = x.Trade("Long1").TargetPrice; } };
            StrategyRun.Run(narrowed, Flat);
            // 100 of loss budget is 8 ticks of 12.5, 50 of profit budget 4 ticks
            Assert.Equal(new[] { 98.0, 101.0 }, new[] { stop, target });
        }

        [Fact]
        public void EndOfDay_FlattensAndStopsEntries_AndDisablesTheStrategyLive()
        {
            // The session closes at 9:35, so the bar 6 signal falls after it and does not trade.
            // DisableAtEndOfDay turns the strategy off only when running live.
            Func<ScriptedStrategy> make = () => new ScriptedStrategy { Signals = bar => bar == 1 || bar == 6 ? 1 : 0, StopLoss = 40, Target1 = 40, SessionStart = new TimeSpan(9, 30, 0), SessionEnd = new TimeSpan(9, 35, 0), DisableAtEndOfDay = true };
            ScriptedStrategy history = StrategyRun.Run(make(), Flat);
            Assert.Equal(new[] { "Long1", "Sell" }, StrategyRun.Fills(history));
            Assert.True(history.Enabled);

            // live, the exit moves the target through the market
            ScriptedStrategy live = StrategyRun.RunLive(make(), 8, Flat);
            Assert.Equal(new[] { "Long1", "Profit target" }, StrategyRun.Fills(live));
            Assert.False(live.Enabled);
        }

        [Fact]
        public void Names_SNameAndEntryPatterns()
        {
            // Index 0 leaves the number off the name.
            ScriptedStrategy s = new ScriptedStrategy { Prefix = "A-" };
            Assert.Equal(new[] { "A-Long", "A-Long1", "A-Short3" }, new[] { s.Name(true, 0), s.Name(true, 1), s.Name(false, 3) });

            TradeInfo info = new TradeInfo(null, double.NaN, double.NaN, 0, 0, "", 2) { Name = "Long2_3" };
            // An empty pattern matches any name. Otherwise a pattern matches the whole name, *
            // matches at either end or both, and ! negates.
            string[] match = { "", "Long2_3", "Long*", "*_3", "*ng2*", "!Short*" }, miss = { "Long2", "Short*", "*_2", "!Long*" };
            Assert.All(match, p => Assert.True(s.MatchEntry(p, info), p));
            Assert.All(miss, p => Assert.False(s.MatchEntry(p, info), p));
        }

        [Fact]
        public void OrderList_DropsClosedEntries_AtOnceInHistory_AfterAPauseLive()
        {
            // A 2-tick target from 100 is 100.5, which the 100.75 trades fill.
            double[] closes = new[] { 100.0, 100, 100 }.Concat(Enumerable.Repeat(100.75, 27)).ToArray();
            Func<int, int[]> tracked = live =>
            {
                int[] counts = new int[30];
                ScriptedStrategy s = new ScriptedStrategy { Signals = bar => bar == 1 ? 1 : 0, StopLoss = 40, Target1 = 2 };
                // Records, at each bar, how many entries the order list holds.
                s.BeforeBar = x => counts[x.CurrentBar] = x.Tracked;
                StrategyRun.RunLive(s, live, closes);
                return counts;
            };
            // the target fills on the trade that closes bar 2: history drops the entry on bar 3's
            // update; live marks it on the 6th update after the fill and drops it 6 updates later
            int[] history = tracked(0), live = tracked(30);
            Assert.Equal(new[] { 1, 0 }, history.Skip(3).Take(2).ToArray());
            Assert.Equal(1, live[15]);
            Assert.Equal(0, live[25]);
        }
    }
}
