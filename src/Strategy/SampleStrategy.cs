/*
 * Enters on a moving-average crossover and leaves the rest to the framework. The constructor sets
 * defaults, and Initialize copies each grid property into the framework field that acts on it.
 * OnBarUpdate runs once per closed bar in a fixed order: end-of-day check, opening range, chasing
 * of touched limit entries, then the signal. A signal stores the pending side, its entry prices
 * and an optional price stop, and executeSignals then acts on that state. Signal reports a
 * crossover only when the sign of fast minus slow differs from the previous bar's.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Indicator;
#endregion

// This namespace holds all strategies and is required. Do not change it.
namespace NinjaTrader.Strategy
{
    /// <summary>
    /// The shortest strategy on the framework: it enters on a crossover of two moving averages and
    /// lets the framework manage stops, targets, break-even, trailing, daily limits, the end of day
    /// and the drawing, as its properties set.
    /// </summary>
    [Description("Moving average crossover on the Final strategy framework")]
    public class SampleStrategy : FinalStrategy
    {
        /// <summary>
        /// Defaults give a market entry on an LinReg(10)/SMA(20) cross, with a stop of 8 and a
        /// first target of 12 for 1 contract, trading both sides.
        /// </summary>
        public SampleStrategy()
        {
            FastType = MAType.LinReg;
            FastPeriod = 10;
            SlowType = MAType.SMA;
            SlowPeriod = 20;
            EntryType = EEntryOrderType.Market;
            EntryOffset = 2;
            Target1Qnt = 1;
            StopLoss = 8;
            Target1 = 12;
            UseStopAndTarget = true;
            TradeBias = TradeBiasFilter.Both;
        }

        #region Properties
        [GridCategory("Signal")] public MAType FastType { get; set; }
        [GridCategory("Signal")] public int FastPeriod { get; set; }
        [GridCategory("Signal")] public MAType SlowType { get; set; }
        [GridCategory("Signal")] public int SlowPeriod { get; set; }
        /// <summary>Market, Limit (EntryOffset ticks behind the quote), StopMarket or StopLimit (EntryOffset ticks beyond the close).</summary>
        [GridCategory("Entry")] public EEntryOrderType EntryType { get; set; }
        /// <summary>
        /// Used both as the limit distance behind the quote and as the stop distance beyond the
        /// close, depending on EntryType.
        /// </summary>
        [GridCategory("Entry")] public int EntryOffset { get; set; }
        [GridCategory("Entry")] public bool LiveUntilCancelled { get; set; }
        [GridCategory("Entry")] public TradeBiasFilter TradeBias { get; set; }
        [GridCategory("Entry")] public bool TakeReverse { get; set; }
        [GridCategory("Entry")] public bool AllowMultipleEntries { get; set; }
        [GridCategory("Entry")] public bool AllowMultipleSignalsPerBar { get; set; }
        [GridCategory("StopAndTargets")] public bool UseStopAndTarget { get; set; }
        [GridCategory("StopAndTargets")] public int StopLoss { get; set; }
        [GridCategory("StopAndTargets")] public double StopLimitOffset { get; set; }
        [GridCategory("StopAndTargets")] public int Target1 { get; set; }
        [GridCategory("StopAndTargets")] public int Target2 { get; set; }
        [GridCategory("StopAndTargets")] public int Target3 { get; set; }
        [GridCategory("StopAndTargets")] public int Target1Qnt { get; set; }
        [GridCategory("StopAndTargets")] public int Target2Qnt { get; set; }
        [GridCategory("StopAndTargets")] public int Target3Qnt { get; set; }
        [GridCategory("StopAndTargets")] public bool BreakEven { get; set; }
        [GridCategory("StopAndTargets")] public int BreakEvenLevel { get; set; }
        [GridCategory("StopAndTargets")] public int BreakEvenOffset { get; set; }
        [GridCategory("StopAndTargets")] public bool TrailingStop { get; set; }
        [GridCategory("StopAndTargets")] public StopLossBasePriceMode TrailingBase { get; set; }
        [GridCategory("StopAndTargets")] public int ProfitFloor1 { get; set; }
        [GridCategory("StopAndTargets")] public int ProfitRisk1 { get; set; }
        [GridCategory("StopAndTargets")] public int ProfitFloor2 { get; set; }
        [GridCategory("StopAndTargets")] public int ProfitRisk2 { get; set; }
        [GridCategory("StopAndTargets")] public int ProfitFloor3 { get; set; }
        [GridCategory("StopAndTargets")] public int ProfitRisk3 { get; set; }
        [GridCategory("Daily Goals and Limits")] public bool UseDailyLimits { get; set; }
        [GridCategory("Daily Goals and Limits")] public double DailyProfit { get; set; }
        [GridCategory("Daily Goals and Limits")] public double DailyLoss { get; set; }
        [GridCategory("Daily Goals and Limits")] public bool ExitOnGoals { get; set; }
        [GridCategory("Daily Goals and Limits")] public bool AdjustStopTargetToGoals { get; set; }
        /// <summary>The day's trading window; equal times: the whole day.</summary>
        [GridCategory("End of Day")] public TimeSpan SessionStart { get; set; }
        [GridCategory("End of Day")] public TimeSpan SessionEnd { get; set; }
        [GridCategory("End of Day")] public bool DisableAtEndOfDay { get; set; }
        [GridCategory("Drawing")] public bool DrawStops { get; set; }
        [GridCategory("Drawing")] public bool DrawPosition { get; set; }
        [GridCategory("Drawing")] public bool DrawOrders { get; set; }
        [GridCategory("Drawing")] public bool DataBox { get; set; }
        /// <summary>Markers at the fills, with the signal names.</summary>
        [GridCategory("Drawing")] public bool DrawExecutions { get; set; }
        /// <summary>The back colour follows the position; the crossing bars are blue.</summary>
        [GridCategory("Drawing")] public bool ColorBars { get; set; }
        [GridCategory("Modes")] public bool ManagedOrders { get; set; }
        [GridCategory("Modes")] public bool AtmMode { get; set; }
        [GridCategory("Modes")] public string AtmStrategy { get; set; }
        /// <summary>The initial stop at the signal bar's low (long) or high (short), as a price.</summary>
        [GridCategory("StopAndTargets")] public bool StopAtSignalBar { get; set; }
        /// <summary>A limit entry its bar touched: re-priced at the close up to ChaseTrail ticks from its price, cancelled from ChaseCancel ticks (0: off).</summary>
        [GridCategory("Entry")] public int ChaseTrail { get; set; }
        [GridCategory("Entry")] public int ChaseCancel { get; set; }
        [GridCategory("Alerts")] public bool Alerts { get; set; }
        /// <summary>The opening range drawn each session; equal times: none.</summary>
        [GridCategory("Opening Range")] public TimeSpan OpenRangeBegin { get; set; }
        [GridCategory("Opening Range")] public TimeSpan OpenRangeEnd { get; set; }
        #endregion

        internal OpenRange openRange;

        protected override void Initialize()
        {
            // With bar-close calculation, Close[0], High[0] and Low[0] in OnBarUpdate are the
            // finished bar's values.
            CalculateOnBarClose = true;
            EntryOrderType = EntryType;
            liveUntilCancelled = LiveUntilCancelled;
            tradeBiasFilter = TradeBias;
            takeReverse = TakeReverse;
            allowMultipleEntriesPerDirection = AllowMultipleEntries;
            AllowMultipleSignalsSameBar = AllowMultipleSignalsPerBar;
            useStopandTarget = UseStopAndTarget;
            stopLoss = StopLoss;
            stopLossLimitOffset = StopLimitOffset;
            // The offset doubles as the switch: any non-zero value turns the stop loss into a
            // stop-limit, 0 keeps it a plain stop.
            managedStopAndTarget_StopLoss_UseStopLimit = StopLimitOffset != 0;
            target1 = Target1;
            target2 = Target2;
            target3 = Target3;
            target1Qnt = Target1Qnt;
            target2Qnt = Target2Qnt;
            target3Qnt = Target3Qnt;
            beUse = BreakEven;
            beLevel = BreakEvenLevel;
            beOffset = BreakEvenOffset;
            useTrailingStop = TrailingStop;
            stopLossBasePrice = TrailingBase;
            profitFloor1 = ProfitFloor1;
            profitRisk1 = ProfitRisk1;
            profitFloor2 = ProfitFloor2;
            profitRisk2 = ProfitRisk2;
            profitFloor3 = ProfitFloor3;
            profitRisk3 = ProfitRisk3;
            useDailyLimits = UseDailyLimits;
            dailyProfit = DailyProfit;
            dailyLoss = DailyLoss;
            ExitOnDailyGoals = ExitOnGoals;
            DailyGoalsStopTargetAdjust = AdjustStopTargetToGoals;
            sessionStart1 = SessionStart;
            sessionEnd1 = SessionEnd;
            disableStrategyAtEOD = DisableAtEndOfDay;
            drawStops = DrawStops;
            drawPosition = DrawPosition;
            drawRTOrders = DrawOrders;
            useDataBox = DataBox;
            // One property drives both the execution markers and the signal names beside them.
            drawStopsLines_enableDrawExecutions = drawStopsLines_addSignalName = DrawExecutions;
            tsrPrefix = "SampleStrategy";
            Managed = ManagedOrders;
            atmMode = AtmMode;
            ATMStrategyName = AtmStrategy;
            // Equal times leave openRange null, which makes OnBarUpdate skip the opening range
            // entirely.
            if (OpenRangeBegin != OpenRangeEnd)
                openRange = new OpenRange("OR", OpenRangeBegin, OpenRangeEnd);
        }

        protected override void OnBarUpdate()
        {
            // Runs first on every bar, ahead of the opening range and the signal.
            CheckEOD();
            // The first bar (CurrentBar 0) never feeds the opening range.
            if (openRange != null && CurrentBar > 0)
                CalcOpenRange(openRange);
            // Chasing runs only if either distance is non-zero; with both at 0 touched limit
            // entries are left as they are.
            if (ChaseTrail != 0 || ChaseCancel != 0)
                DoChaseIfTouched("", ChaseTrail, ChaseCancel);
            int signal = Signal();
            if (signal != 0)
            {
                // Limit entries pass the negated EntryOffset; all other entry types pass 99.
                TradeSignal(signal > 0, EntryType == EEntryOrderType.Limit ? -EntryOffset : 99);
                // The EntryStopPrice and EntryLimitPrice setters pick the side from Sign, which
                // reads tradeSignal, so this has to follow TradeSignal. Long, close 100.00, offset
                // 2, tick 0.25 gives 100.50 for both prices; short gives 99.50. A stop-limit
                // therefore gets a limit equal to its stop.
                if (EntryType == EEntryOrderType.StopMarket || EntryType == EEntryOrderType.StopLimit)
                {
                    EntryOrderType = EntryType;
                    EntryStopPrice = EntryLimitPrice = Close[0] + Sign * EntryOffset * TickSize;
                }
                // A non-NaN initialStopLoss is taken as a price, so the next entry's stop sits at
                // the signal bar's low (long) or high (short) instead of coming from the tick
                // settings.
                if (StopAtSignalBar)
                    initialStopLoss = signal > 0 ? Low[0] : High[0];
                if (Alerts)
                    Alert(signal, signal > 0 ? "Crossover up" : "Crossover down", true, true, "");
            }
            // Called on every bar, with or without a new signal, so pending and open orders are
            // handled even between crossovers.
            executeSignals();
            if (DrawPosition)
                SetMessage(string.Format("{0}  P&L today {1:F2}  total {2:F2}", Position, dailyPnL, totalPnL));
            if (ColorBars)
            {
                // Long paints Honeydew, short MistyRose, and flat clears the back colour with
                // Color.Empty.
                canvas.SetBackColor(PositionSign > 0 ? Color.Honeydew : PositionSign < 0 ? Color.MistyRose : Color.Empty);
                if (signal != 0)
                    canvas.SetBarColor(Color.Blue);
            }
        }

        /// <summary>The toolbar's close-position button.</summary>
        public override ToolStripItem[] AddButtons()
        {
            // A single button at index 0 that calls BtnOP_ClosePosition.
            return new ToolStripItem[] { AddButton(0, "Close position", Color.Empty, BtnOP_ClosePosition) };
        }

        /// <summary>The crossover of the fast and slow averages on this bar: 1 up, -1 down, 0 none.</summary>
        protected virtual int Signal()
        {
            // Both averages are taken over Close with their own type and period; their current
            // values go to the data box for the clicked bar.
            Indicator.Indicator fast = getMA(Close, FastType, FastPeriod);
            Indicator.Indicator slow = getMA(Close, SlowType, SlowPeriod);
            dataBox("Averages", "fast {0:F2} slow {1:F2}", fast[0], slow[0]);
            // Bar 0 has no fast[1], so it never signals. A cross needs the sign of fast minus slow
            // to change from the previous bar and the averages to differ now. A difference going
            // from -0.3 to +0.2 gives 1, and going from 0 to +0.2 also gives 1. A difference of 0
            // now always gives 0, so touching without crossing waits for the next bar.
            if (CurrentBar == 0 || Math.Sign(fast[0] - slow[0]) == Math.Sign(fast[1] - slow[1]) || fast[0] == slow[0])
                return 0;
            return fast[0] > slow[0] ? 1 : -1;
        }
    }
}
