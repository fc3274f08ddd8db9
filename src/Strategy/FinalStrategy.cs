/*
 * Abstract base for NinjaTrader strategies that turns a one-shot tradeSignal into entries, manages
 * their stops and exits, and keeps daily profit and loss limits. executeSignals is the per-call
 * driver. It draws the canvas, stop lines and position, then cleans the order list and updates
 * P&L. It checks the daily limits, submits a long or short entry, fires simulated stop entries and
 * adjusts working stops. It then calls ManagedOnBarUpdate. Derived code must set tradeSignal and
 * any initial stop or target prices before each call, because executeSignals clears them every
 * time. The exit helpers walk the TradeInfo entries in orderList. In realtime they move the profit
 * target through the market, and in historical processing they send exit orders.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Strategy;
using System.Collections.Generic;

using NinjaTrader.Indicator;
using NinjaTrader.Cbi;
using System.Windows.Forms;
using System.Text;


// This namespace holds all strategies and is required. Do not change it.
namespace NinjaTrader.Strategy
{
    #region FinalStrategy abstract base class {

    public abstract partial class FinalStrategy : Strategy
    {
        /// <summary>
        /// Compile-time constant, so any branch that tests it is fixed when the code is built.
        /// </summary>
        const bool managedLog = false;

        const bool ddbgOrderList = false;

        protected bool init;

        #region Common Variable {

        #region Entry Order Properties {
        /// <summary>
        /// Read by executeSignals: when true, a long signal may be taken while short and a short
        /// signal while long; when false, an opposite position blocks the entry.
        /// </summary>
        protected bool takeReverse;
        protected EEntryOrderType orderType;
        protected string EntryAdditionalInfo;
        protected bool DailyGoalsStopTargetAdjust;
        protected bool ExitOnDailyGoals;
        /// <summary>
        /// When true, a signal in the direction of the current position may add another entry, and
        /// SName appends "_" plus MultipleEntryCount so each entry's orders get distinct names.
        /// </summary>
        protected bool allowMultipleEntriesPerDirection;
        protected bool cancelAllEntriesOnTargetFilled;
        protected bool liveUntilCancelled;
        /// <summary>
        /// When false, executeSignals takes at most one entry per bar, checked against
        /// lastTradeBar, unless the previous order submission reported an error.
        /// </summary>
        protected bool AllowMultipleSignalsSameBar;
        protected bool AllowTwoSideTrade;
        protected string EntryOcoIDPrefix;
        private string EntryOcoID;
        #endregion

        #region Stop and Target Visibility {
        /// <summary>
        /// Enables lazy creation of drawStopsLines in executeSignals; has no effect while canvas is
        /// null.
        /// </summary>
        protected bool drawStops;
        protected string drawStops_filterSymbolName;
        protected bool drawStopsLines_enableDrawExecutions;
        protected bool drawStopsLines_addSignalName;
        /// <summary>
        /// In realtime on the primary series, makes executeSignals call RedrawRTOrderLines on every
        /// pass unless silent is set.
        /// </summary>
        protected bool drawRTOrders;
        protected bool drawPosition;
        #endregion

        /// <summary>
        /// Recomputed on each executeSignals call: true only for realtime passes that are not
        /// partial.
        /// </summary>
        bool rtData;


        #endregion

        #region StopAndTargets {
        protected int useTarget1;
        protected int useTarget2;
        protected int useTarget3;
        protected bool adjustStopIntraBar;
        protected int initialEntryBar;
        /// <summary>
        /// Makes ExitMarket(reason) close through AtmStrategyClose using ATM_strategyId instead of
        /// exiting the entries in orderList.
        /// </summary>
        protected bool atmMode;
        protected string ATM_strategyId;
        protected string ATM_orderId;
        #endregion

        protected bool disableStrategyAtEOD;

        bool customEntryDraw;
        #endregion

        #region Custom Indicators {
        /// <summary>
        /// When null, executeSignals skips UpdateCanvas and never creates drawStopsLines;
        /// SetMessage draws through its po member.
        /// </summary>
        internal CanvasIndicator canvas;
        /// <summary>
        /// Created once, on the first full primary-series pass with drawStops set; the
        /// drawStopsLines_* settings are copied into it only at creation, so later changes to those
        /// fields do not reach it.
        /// </summary>
        private IDrawStop drawStopsLines;
        #endregion

        #region Custom Variables {

        /// <summary>
        /// Intrabar index at long entry execution signal. Do not modify.
        /// </summary>
        protected int longExecutionBIP = 0;

        /// <summary>
        /// Inttrabar index at short entry execution signal. Do not modify.
        /// </summary>
        protected int shortExecutionBIP = 0;

        /// <summary>
        /// Stores the stop loss value of the current trade
        /// </summary>
        protected int usedStopLoss;

        /// <summary>
        /// Reset to Int32.MaxValue before each entry attempt and lowered to the ticks still allowed
        /// by the daily profit goal when DailyGoalsStopTargetAdjust is on.
        /// </summary>
        private int maxTarget;

        protected int tradeCount_losers;
        protected int tradeCount_winners;
        protected int tradeCount_totals;
        protected int dailyLosersCount;
        protected int dailyTradesSignalCount;
        /// <summary>
        /// Set to 1 each time executeSignals submits an entry.
        /// </summary>
        int tradeCountSignal;

        /// <summary>
        /// dailyPnL plus unrealizedPnL is the figure that executeSignals compares against
        /// dailyProfit and dailyLoss.
        /// </summary>
        internal double lastTradePnL;
        internal double dailyPnL;
        internal int dailyPnLTicks;
        internal double totalPnL;

        internal int totalContractTraded;

        internal double unrealizedPnL;

        /// <summary>
        /// Keeps tracks of the last trade bar index to avoid trading on the same bar.
        /// </summary>
        int lastTradeCount;
        /// <summary>
        /// Set to CurrentBar whenever an entry is submitted, so a second signal on the same bar is
        /// ignored unless AllowMultipleSignalsSameBar or a submit error lets it through.
        /// </summary>
        internal int lastTradeBar = 0;

        /// <summary>
        /// Zeroed when a new entry on that side is submitted, which resets the trailing stop
        /// trigger for the new position.
        /// </summary>
        protected int lastTrailingStopLevel_Long;
        protected int lastTrailingStopLevel_Short;


        /// <summary>
        /// Prepended to every log, trace and error message and to each line of the extreme-log
        /// buffer.
        /// </summary>
        protected string logPrefix;


        protected string lastExecution;

        /// <summary>
        /// While false, executeSignals calls PreStrategy at the start of the call.
        /// </summary>
        bool _init;

        /// <summary>
        /// Incremented once per executeSignals call, not per market tick; it serves as a clock for
        /// lastPositionUpdate and expectedPositionTick.
        /// </summary>
        protected long tickCounter;
        /// <summary>
        /// Holds CurrentBar, or CurrentBar + 1 once executeSignals treats the bar as finished in
        /// bar-close or historical mode.
        /// </summary>
        protected int currentBarCounter;
        /// <summary>
        /// tickCounter value at the last entry submission; CleanOrderList waits a number of calls
        /// after it before cleaning.
        /// </summary>
        long lastPositionUpdate;
        /// <summary>
        /// When false, the stop loop in executeSignals never moves a stop away from price: a long
        /// stop can only rise and a short stop can only fall.
        /// </summary>
        protected bool allowWidenStop;
        /// <summary>
        /// When true, order names get the master instrument name and "-" inserted after
        /// orderPrefix.
        /// </summary>
        internal bool multiInstruments = false;
        internal bool useStrategyRepository;
        internal bool paintSessionTimes;
        protected bool useDataBox;
        protected bool dataBox_traceOnValueChange;
        protected bool forceDataBoxDump;
        /// <summary>
        /// Read and cleared at the start of each executeSignals call; a true value lets one entry
        /// through even on a bar that already traded.
        /// </summary>
        protected bool OrderSubmitError = false;
        /// <summary>
        /// tickCounter value when SetExpectedPosition last ran, so the age of the expected position
        /// can be measured in calls.
        /// </summary>
        protected long expectedPositionTick;

        /// <summary>
        /// Bar number whose messages dataBoxExtremeLog currently holds; the buffer is restarted
        /// when the bar changes.
        /// </summary>
        int dataBoxExtremeLog_barNo = 0;
        /// <summary>
        /// When true, log also appends every message to dataBoxExtremeLog, which executeSignals
        /// writes into the "Print@" data box entry.
        /// </summary>
        protected bool useExtremeLog;
        internal bool collectOrderChanges;
        protected bool managedOrders = false;
        protected bool managedStopAndTarget = false;
        protected bool handleOverfill;
        /// <summary>
        /// When set, log and trace return at once and realtime order lines are not redrawn; error
        /// messages are still written.
        /// </summary>
        protected bool silent;
        /// <summary>
        /// When non-null, SName returns this exact name for every side and index.
        /// </summary>
        internal string fixedName_ForChangeOrder = null;
        /// <summary>
        /// True only for the duration of PartialExecuteSignals. A partial pass skips drawing, data
        /// box tracing, simulated stop entries, stop adjustment, ManagedOnBarUpdate and
        /// order-change collection.
        /// </summary>
        bool partialExecuteSignals;
        /// <summary>
        /// Primary-series bar index of the last completed clean; a new primary bar makes
        /// executeSignals try CleanOrderList again.
        /// </summary>
        int lastCleanOrders;
        DateTime _sessionId;
        internal bool eodDone;
        bool lastCanTrade;
        int lastCanTradeBar;
        Dictionary<int, PlotObjects> barPOs;

        internal Dictionary<int, Dictionary<string, string>> dataBoxData;

        ToolStrip tsrTool;
        protected string tsrPrefix = "";
        #endregion

        #region Properties {

        #region Stop/Target Properties {
        ///<summary>
		/// Target1 in Ticks
		/// </summary>
		[Description("Target1 in Ticks")]
        [Category("StopAndTargets")]
        protected int target1;
        ///<summary>
		/// Target2 in Ticks
		/// </summary>
		[Description("Target2 in Ticks")]
        [Category("StopAndTargets")]
        protected int target2;
        ///<summary>
		/// Target3 in Ticks
		/// </summary>
		[Description("Target3 in Ticks")]
        [Category("StopAndTargets")]
        protected int target3;

        ///<summary>
        /// Action for Target2 in Contracts
        /// </summary>
        [Description("Action for Target2 in Contracts")]
        [Category("StopAndTargets")]
        protected int target2Qnt;

        ///<summary>
        /// Action for Target3 in Contracts
        /// </summary>
        [Description("Action for Target3 in Contracts")]
        [Category("StopAndTargets")]
        protected int target3Qnt;

        ///<summary>
        /// Action for Target4 in Contracts
        /// </summary>
        [Description("Action for Target4 in Contracts")]
        [Category("StopAndTargets")]
        protected int target4Qnt;

        ///<summary>
        /// Action for Target5 in Contracts
        /// </summary>
        [Description("Action for Target5 in Contracts")]
        [Category("StopAndTargets")]
        protected int target5Qnt;

        ///<summary>
        /// Action for Target6 in Contracts
        /// </summary>
        [Description("Action for Target6 in Contracts")]
        [Category("StopAndTargets")]
        protected int target6Qnt;

        ///<summary>
        /// Action for Target7 in Contracts
        /// </summary>
        [Description("Action for Target7 in Contracts")]
        [Category("StopAndTargets")]
        protected int target7Qnt;

        ///<summary>
        /// Action for Target8 in Contracts
        /// </summary>
        [Description("Action for Target8 in Contracts")]
        [Category("StopAndTargets")]
        protected int target8Qnt;

        ///<summary>
        /// Action for Target9 in Contracts
        /// </summary>
        [Description("Action for Target9 in Contracts")]
        [Category("StopAndTargets")]
        protected int target9Qnt;

        ///<summary>
        /// Action for TargetA in Contracts
        /// </summary>
        [Description("Action for TargetA in Contracts")]
        [Category("StopAndTargets")]
        protected int targetAQnt;

        /// <summary>
        /// Stop Loss in Ticks
        /// </summary>
        [Description("Stop Loss in Ticks")]
        [Category("StopAndTargets")]
        protected int stopLoss;


        /// <summary>
        /// Initiates the Break-Even Function
        /// </summary>
        [Description("Moved to Good Position")]
        [Category("StopAndTargets")]
        protected bool beUse;

        /// <summary>
        /// Moved to Good Position Trigger in Ticks
        /// </summary>
        [Description("Moved to Good Position Trigger in Ticks")]
        [Category("StopAndTargets")]
        protected int beLevel;

        /// <summary>
        /// Moved to Good Position Offset in Ticks
        /// </summary>
        [Description("Moved to Good Position Offset in Ticks")]
        [Category("StopAndTargets")]
        protected int beOffset;


        /// <summary>
        /// Use Trailing Stops
        /// </summary>
        [Description("Use Trailing Stops")]
        [Category("StopAndTargets")]
        protected bool useTrailingStop;

        /// <summary>
        /// Use 1 X ATR for Stop Loss
        /// </summary>
        [Description("Use 1 X ATR for Stop Loss")]
        [Category("StopAndTargets")]
        protected bool useATRStop;
        #endregion

        #region Backtest {
        [Description("Backtest Mode")]
		[Category("Parameters")]
		protected bool backtest;
        #endregion

        #region Daily Goals and Limits {
        /// <summary>
        /// Use Profit and Loss Limits
        /// </summary>
        [Description("Use Profit and Loss Limits")]
        [Category("Daily Goals and Limits")]
        protected bool useDailyLimits;

        /// <summary>
        ///  Daily Profit Goal in $
        /// </summary>
        [Description("Daily Profit Goal in $")]
        [Category("Daily Goals and Limits")]
        protected double dailyProfit;

        /// <summary>
        ///  Daily Loss Limit in $
        /// </summary>
        [Description("Daily Loss Limit in $")]
        [Category("Daily Goals and Limits")]
        protected double dailyLoss;
        #endregion

        /// <summary>
        /// Activates Scaling Profile
        /// </summary>
        [Description("Activates Scaling Profile")]
        [Category("StopAndTargets")]
        private bool activateScaling;
        #endregion

        int alert_alertBar;


        /// <summary>
        /// Forwards order trace messages to log, so they obey silent, logFilter and the extreme-log
        /// buffer like any other message.
        /// </summary>
        protected override void OnOrderTrace(DateTime timestamp, string message)
        {
            log("{0} Trace Order: {1}", timestamp, message);
        }

        #endregion


        #region Common Methods {
        /// <summary>
        /// Two-slot array indexed by direction: a positive sign reads slot 0, and zero or a
        /// negative sign reads slot 1, so sign 0 reads the short slot.
        /// </summary>
        public bool getPosVar(int sign, bool[] array)
        {
            return array[sign > 0 ? 0 : 1];
        }

        /// <summary>
        /// Same direction mapping as getPosVar: positive sign writes slot 0, otherwise slot 1.
        /// </summary>
        public void setPosVar(int sign, bool[] array, bool val)
        {
            array[sign > 0 ? 0 : 1] = val;
        }
        #endregion



        public override void log(string msg, params object[] args)
        {
            // Returns before the message is written anywhere, including the extreme-log buffer.
            if (silent)
                return;

            // A logFilter of DateTime.MinValue writes every message. Otherwise a message is
            // written only on bars whose Time[0] falls within the 24 hours starting at logFilter;
            // for example, a filter of 09:30 keeps bars up to 09:30 the next day.
            if (logFilter == DateTime.MinValue || (Time[0] >= logFilter && Time[0] <= logFilter.AddHours(24)))
                base.log(logPrefix + msg, args);

            if (useExtremeLog)
            {
                // Once the buffer holds more than 28096 characters, it is replaced by an empty
                // builder that starts with "<CUT>". The older text is dropped so the per-bar log
                // stays bounded.
                if (dataBoxExtremeLog.Length > 28096)
                {
                    dataBoxExtremeLog = new StringBuilder(10000);
                    dataBoxExtremeLog.AppendLine("<CUT>");
                }
                dataBoxExtremeLog.Append(logPrefix);
                // msg is used as a format string, so args fill its {n} placeholders.
                dataBoxExtremeLog.AppendFormat(msg, args);
                dataBoxExtremeLog.AppendLine();
            }
        }
        protected void trace(string msg, params object[] args)
        {
            if (silent)
                return;

            // Formats msg with args and adds "DDBG: " after logPrefix so trace lines stand apart
            // from log lines.
            base.trace(logPrefix + "DDBG: " + string.Format(msg, args));
        }
        protected void error(string msg, params object[] args)
        {
            // Not gated by silent, so errors are written even when log and trace are muted.
            base.error(logPrefix + string.Format(msg, args));
        }

        protected void SetMessage(string msg, int lineIdx, Color color, Color backColor)
        {
            canvas.po.DrawTextAbsolute("_message_" + lineIdx, msg, 2, 12 + lineIdx * 20, color, textFont
                , StringAlignment.Near, StringAlignment.Near, StringAlignment.Far, Color.Empty, backColor, 10);

        }



        protected void SetMessage(string msg)
        {
            this.SetMessage(msg, 0, Color.White, Color.Blue);
        }


        protected virtual string SNamePostfix(int index)
        {
            // Default suffix is the index as decimal text; derived strategies may override it to
            // change how order names end.
            return "" + index;
        }

        protected virtual string multiInstrumentsPrefix()
        {
            // With multiInstruments set, an ES instrument yields "ES-", keeping order names of
            // different instruments apart.
            return multiInstruments ? Bars.Instrument.MasterInstrument.Name + "-" : "";
        }

        #region SName (dynamic names) {
        /// <summary>
        /// Builds order names. Index 0 is orderPrefix, the instrument prefix and "Long" or "Short",
        /// with no multiple-entry suffix. For index &gt; 0, with an empty prefix, isLong, index 2
        /// and MultipleEntryCount 3 under allowMultipleEntriesPerDirection, the result is
        /// "Long2_3".
        /// </summary>
        protected virtual string SName(bool isLong, int index)
        {
            if (fixedName_ForChangeOrder != null)
                return fixedName_ForChangeOrder;

            string sname;
            if (index == 0)
            {
                sname = orderPrefix + multiInstrumentsPrefix() + (isLong ? "Long" : "Short");
            }
            else
            {
                // When only target1 carries a quantity and dropQnt1Name is set, the index-1 name
                // drops its postfix: "Long" rather than "Long1".
                if (index == 1
                    && target2Qnt == 0 && target3Qnt == 0 && target4Qnt == 0 && target5Qnt == 0 && target6Qnt == 0 && target7Qnt == 0 && target8Qnt == 0
                    && target9Qnt == 0 && targetAQnt == 0 && dropQnt1Name == true)
                {
                    sname = (isLong ? "Long" : "Short");
                }
                else
                    sname = (isLong ? "Long" : "Short") + SNamePostfix(index);

                // The suffix uses MultipleEntryCount as it stands during SubmitOrders;
                // executeSignals increments it only after submission.
                if (allowMultipleEntriesPerDirection)
                    sname = sname + "_" + MultipleEntryCount;
                sname = orderPrefix + multiInstrumentsPrefix() + sname;
            }
            return sname;
        }
        #endregion

        /// <summary>
        /// Runs executeSignals with partialExecuteSignals set. The finally block clears the flag
        /// even if executeSignals throws, so later full calls are not treated as partial.
        /// </summary>
        internal void PartialExecuteSignals()
        {
            try
            {
                partialExecuteSignals = true;
                this.executeSignals();
            }
            finally
            {
                partialExecuteSignals = false;
            }
        }

        internal virtual void executeSignals()
        {
            if (!_init)
                PreStrategy();
            // Drawing runs only on full passes of the primary series (BarsInProgress 0).
            if (BarsInProgress == 0 && !partialExecuteSignals)
            {
                if (canvas != null)
                {
                    UpdateCanvas();

                    // The drawing object is configured only here, on creation.
                    if (drawStopsLines == null && drawStops)
                    {
                        drawStopsLines = CreateDrawStop();
                        drawStopsLines.enableDrawExecutions = drawStopsLines_enableDrawExecutions;
                        drawStopsLines.enableDrawExecutionsText = drawStopsLines_enableDrawExecutionsText;
                        drawStopsLines.enableDrawStopLine = drawStopsLines_enableDrawStopLine;
                        drawStopsLines.enableDrawTargetLine = drawStopsLines_enableDrawTargetLine;
                        drawStopsLines.enableDrawEntryLine = drawStopsLines_enableDrawEntryLine;
                        drawStopsLines.signalSize = drawStopsLines_signalSize;
                        drawStopsLines.addSignalName = drawStopsLines_addSignalName;
                        drawStopsLines.targetLine = drawStopsLines_targetLine;
                        drawStopsLines.stopLine = drawStopsLines_stopLine;
                        drawStopsLines.entryLine = drawStopsLines_entryLine;
                        drawStopsLines.entryWorkingLine = drawStopsLines_entryWorkingLine;
                        
                        
                    }
                }
                if (this.drawStopsLines != null && BarsInProgress == 0)
                {
                    {
                        // Feeds the current bar's high, low, position and bar index to the
                        // stop-line drawing before it draws executions.
                        this.drawStopsLines.Update(High[0], Low[0], this.Position, CurrentBar);
                        drawStopsLines.drawExecution(true);
                    }
                }

                DrawPosition(Position);
            }
            
            // Realtime order lines are redrawn only on realtime full passes, and only for the
            // primary series.
            this.rtData = !Historical && !partialExecuteSignals;

            if (this.rtData && this.drawRTOrders && (BarsInProgress == 0) && !silent)
                RedrawRTOrderLines();

            // The previous submit error is copied to a local variable and then cleared, so it can
            // excuse at most one same-bar entry.
            bool submitError = OrderSubmitError;
            OrderSubmitError = false;

            tickCounter++;
            currentBarCounter = CurrentBar;


            // Cleans either when the primary bar has changed since the last clean, or when a new
            // non-flat signal differs from the last traded signal; && binds tighter than ||.
            if (lastCleanOrders != CurrentBarArray[0] || tradeSignal != lastTradeSignal && tradeSignal != MarketPosition.Flat)
                this.CleanOrderList();


            updatePnL();

            if (dataBox_DisplayOrders && useDataBox)
                DataBox_UpdateOrderValues();


            if (dataBox_Trace && useDataBox && !partialExecuteSignals)
                CollectDataBoxIntoTrace("DataBox:");

            // canTrade gates all entries. canTradePL starts true and is narrowed only when
            // useDailyLimits is set.
            bool canTrade = CanTrade();
            bool canTradePL = true;

            if (useDailyLimits)
            {
                // The tolerance is one tick in currency; with a point value of 50 and a tick size
                // of 0.25 it is 12.5. A daily profit goal of 500 then stops trading once dailyPnL
                // plus unrealizedPnL exceeds 487.5.
                double pnlTolerance = Instrument.MasterInstrument.PointValue * TickSize;

                // Use a small tolerance to compare P&L to handle noise (like comission) and avoid trade/not trade oscillation due to computational error
                canTradePL &= double.IsNaN(dailyProfit) || dailyProfit == 0 || (dailyPnL + unrealizedPnL) <= dailyProfit - pnlTolerance;
                // Loss side of the same check: with dailyLoss 300 and a tolerance of 12.5, trading
                // stops once combined P&L falls below -287.5. NaN or 0 disables either side.
                canTradePL &= double.IsNaN(dailyLoss) || dailyLoss == 0 || (dailyPnL + unrealizedPnL) >= -(dailyLoss - pnlTolerance);

                if (!canTradePL)
                    dataBox("Cannot Trade PnL", "{0} <= {1} {2} >= {3}", dailyPnL + unrealizedPnL, dailyProfit - pnlTolerance, dailyPnL + unrealizedPnL, -(dailyLoss - pnlTolerance));

                // Repeats on every call while the limit is breached and a position is open,
                // provided ExitOnDailyGoals is set; pending orders are cancelled too when
                // cancelPendingOrdersOnDailyGoals is set.
                if (!canTradePL && ExitOnDailyGoals && PositionSign != 0)
                {
                    ExitMarket("P&L Limits");
                    if (cancelPendingOrdersOnDailyGoals)
                        CancelPendingOrders("", "P&L Limits");
                }

            }

            // Marks whether this call submitted an entry, so that an unhandled signal can be
            // logged afterwards.
            bool handled = false;

            if (canTrade)
            {
                if (canTradePL)
                {
                    // Blocks a second entry on the same bar unless multiple signals per bar are
                    // allowed or the last submission failed.
                    if (AllowMultipleSignalsSameBar || (lastTradeBar != CurrentBar) || submitError)
                    {

                        if (useStopandTarget == true)
                        {
                            usedStopLoss = stopLoss;
                        }
                        else
                        {
                            // Without stop and target, the stop starts at Int32.MaxValue, so a
                            // daily-limit cap becomes the only stop distance.
                            usedStopLoss = Int32.MaxValue;
                        }

                        maxTarget = Int32.MaxValue;

                        if (useDailyLimits && DailyGoalsStopTargetAdjust)
                        {
                            // Quantity for the per-contract split: the sum of all target
                            // quantities, or DefaultQuantity when the quantity type is fixed
                            // units.
                            int dailyQty = TotalQnt();
                            if (QuantityType == QuantityType.FixedUnitsQuantityTypeVal)
                                dailyQty = DefaultQuantity;

                            // Compute the max stop loss based on the remaining amount of daily loss allowable / contract qty --> in ticks
                            if (!double.IsNaN(dailyLoss) && dailyLoss > 0)
                            {
                                // Remaining loss budget per contract, converted to ticks. With
                                // dailyLoss 300, dailyPnL -100, no open P&L and 2 contracts,
                                // USD2Ticks receives 100.
                                int newStopLoss = USD2Ticks((dailyLoss + dailyPnL + unrealizedPnL) / dailyQty);
                                int oldStopLoss = usedStopLoss;
                                // Takes the smaller of the configured and daily-derived stop and
                                // never goes below 1 tick; a non-positive usedStopLoss takes
                                // newStopLoss directly. With stopLoss 12 and newStopLoss 8 it
                                // becomes 8; with newStopLoss -3 it becomes 1.
                                usedStopLoss = Math.Max(1, (usedStopLoss > 0 ? Math.Min(usedStopLoss, newStopLoss) : newStopLoss));
                                
                                if (!double.IsNaN(initialStopLoss))
                                {
                                    int sign = Sign;
                                    double expectedEntryPrice = GetExpectedEntryPrice();
                                    // Distance from the expected entry to the explicit stop price,
                                    // in ticks; multiplying by the direction sign makes it
                                    // positive for both sides. A long entry at 100.00 with a stop
                                    // at 99.00 and a 0.25 tick size gives 4.
                                    int expectedStoploss = (int)Math.Round(sign * (expectedEntryPrice - initialStopLoss) / TickSize);

                                    // An explicit stop that risks more ticks than the daily cap
                                    // allows is discarded (set to NaN), leaving the tick-based
                                    // usedStopLoss in force.
                                    if (expectedStoploss > usedStopLoss)
                                    {
                                        log("Adjust stop loss based on daily limits: was {0} set {1} entry {2}", initialStopLoss, usedStopLoss, expectedEntryPrice);
                                        dataBox("Adjust stoploss", "was {0} set {1} entry {2} dailyStop {3} expectedStoploss {4} _usedStopLoss {5}", initialStopLoss, usedStopLoss, expectedEntryPrice, newStopLoss, expectedStoploss, oldStopLoss);
                                        initialStopLoss = double.NaN;
                                    }
                                }

                            }
                            // Compute the max target gain based on the remaining amount of daily profit allowable / contract qty --> in ticks
                            if (!double.IsNaN(dailyProfit) && dailyProfit > 0)
                            {
                                // Remaining profit budget per contract. With dailyProfit 500,
                                // dailyPnL 200, no open P&L and 2 contracts, USD2Ticks receives
                                // 150; maxTarget is floored at 1 tick.
                                int newTarget = USD2Ticks((dailyProfit - dailyPnL - unrealizedPnL) / dailyQty);
                                maxTarget = Math.Max(1, newTarget);
                                if (!double.IsNaN(initialTarget))
                                {
                                    int sign = Sign;
                                    double expectedEntryPrice = GetExpectedEntryPrice();
                                    // Target distance from the expected entry in ticks, signed so
                                    // it is positive for both sides; a target farther than
                                    // maxTarget is discarded.
                                    int expectedTarget = (int)Math.Round(sign * (initialTarget - expectedEntryPrice) / TickSize);
                                    if (expectedTarget > maxTarget)
                                    {
                                        log("Adjust target based on daily limits: was {0} set {1} entry {2}", initialTarget, maxTarget, expectedEntryPrice);
                                        dataBox("Adjust target", "was {0} set {1} entry {2}", initialTarget, maxTarget, expectedEntryPrice);
                                        initialTarget = double.NaN;
                                    }
                                }

                            }
                        }

                        if (tradeSignal == MarketPosition.Long)
                        {
                            // A long is taken only when adding to a long is allowed or the
                            // position is not long, reversing from a short is allowed or the
                            // position is not short, and the bias filter permits longs.
                            if ((allowMultipleEntriesPerDirection || CurrentPosition.MarketPosition != MarketPosition.Long)
                                && (takeReverse || CurrentPosition.MarketPosition != MarketPosition.Short)
                                && (tradeBiasFilter == TradeBiasFilter.Long || tradeBiasFilter == TradeBiasFilter.Both)
                                )
                            {
                                tradeCountSignal = 1;
                                // With resetMultipleEntriesCount set, a fresh long position
                                // restarts entry numbering at 1. The count is incremented after
                                // SubmitOrders, so the first entry is named with 1 and the next
                                // with 2.
                                if (this.resetMultipleEntriesCount && CurrentPosition.MarketPosition != MarketPosition.Long)
                                    MultipleEntryCount = 1;
                                lastPositionUpdate = tickCounter;
                                SubmitOrders(true);
                                handled = true;
                                MultipleEntryCount++;
                                lastTradeBar = CurrentBar;
                                lastTradeSignal = MarketPosition.Long;
                                lastTrailingStopLevel_Long = 0; // reset the trailing stop trigger when opening a new position
                            }
                        }
                        else if (tradeSignal == MarketPosition.Short)
                        {
                            // Mirror of the long conditions for shorts.
                            if ((allowMultipleEntriesPerDirection || CurrentPosition.MarketPosition != MarketPosition.Short)
                                && (takeReverse || CurrentPosition.MarketPosition != MarketPosition.Long)
                                && (tradeBiasFilter == TradeBiasFilter.Short || tradeBiasFilter == TradeBiasFilter.Both)
                                )
                            {
                                tradeCountSignal = 1;
                                if (this.resetMultipleEntriesCount && CurrentPosition.MarketPosition != MarketPosition.Short)
                                    MultipleEntryCount = 1;
                                lastPositionUpdate = tickCounter;
                                SubmitOrders(false);
                                handled = true;
                                MultipleEntryCount++;
                                lastTradeBar = CurrentBar;
                                lastTradeSignal = MarketPosition.Short;
                                lastTrailingStopLevel_Short = 0;
                            }
                        }
                    }
                       
                }

            }

            // A signal that was not acted on is recorded in the data box only when CanTrade
            // allowed trading; when it did not, the signal is dropped silently.
            if (tradeSignal != MarketPosition.Flat && !handled)
            {
                if (canTrade)
                    dataBox("Ignore Signal", "{4} canTradePL:{0} Daily PnL {1} Unrealize PnL {2} Position {3} bias {5} lastTradeBar {6}", canTradePL, dailyPnL, unrealizedPnL, CurrentPosition.MarketPosition, tradeSignal, tradeBiasFilter, lastTradeBar);
            }


            // The signal and the initial stop and target prices are one-shot: they are cleared on
            // every call, so derived code must set them again before each call for them to take
            // effect.
            tradeSignal = MarketPosition.Flat;
            initialStopLoss = double.NaN;
            initialTarget1 = double.NaN;
            initialTarget2 = double.NaN;
            initialTarget3 = double.NaN;

            if (!partialExecuteSignals)
            {
                // Simulated stop entries stay pending in simulatedStopOrders with no Order until
                // price reaches their stop level.
                if (this.simulatedStopOrders.Count > 0)
                {
                    foreach (TradeInfo ti in this.simulatedStopOrders.Values)
                    {
                        if (ti.Order == null)
                        {
                            int entrySign = ti.expectedMarketPosition == MarketPosition.Long ? 1 : -1;

                            // The trigger is checked only on the series chosen for that side's
                            // entries, longExecutionBIP or shortExecutionBIP.
                            if (BarsInProgress == (entrySign > 0 ? longExecutionBIP : shortExecutionBIP))
                            {
                                // Multiplying by the side's sign turns both cases into one test.
                                // For a long with a stop at 101.00, a close of 101.25 triggers.
                                // For a short, Close * -1 >= stop * -1 means the close is at or
                                // below the stop.
                                if (Close[0] * entrySign >= ti.EntryStopPrice * entrySign)
                                {
                                    IOrder order = null;


                                    if (entrySign > 0)
                                    {
                                        // Once triggered, the entry goes in as a limit order at
                                        // EntryLimitPrice, under the stored name and quantity.
                                        order = this.self_EnterLongLimit(longExecutionBIP, liveUntilCancelled, ti.Qnt, ti.EntryLimitPrice, ti.Name);
                                    }
                                    else
                                    {
                                        order = this.self_EnterShortLimit(shortExecutionBIP, liveUntilCancelled, ti.Qnt, ti.EntryLimitPrice, ti.Name);
                                    }
                                    // Stop and target are attached under the entry's name, using
                                    // the calculation modes and values stored when the simulated
                                    // entry was created.
                                    _SetStopLoss(ti.Name, ti.stop_calculationMode, ti.stop_value, ti.stop_limitValue);
                                    _SetProfitTarget(ti.Name, ti.target_calculationMode, ti.target_value, "Init");

                                    // Storing the order marks the entry as fired, so later calls
                                    // skip it.
                                    ti.Order = order;

                                    log("Simulated Stop entry hit, Excute Trade {0} {1} {2} {3} {4} {5} {6}", ti.Name, ti.EntryStopPrice, ti.EntryLimitPrice, ti.stop_calculationMode, ti.stop_value
                                        , ti.target_calculationMode, ti.target_value);
                                }
                            }
                        }


                        
                    }
                }


                // Stops are managed only while a position is open and stop-and-target handling is
                // enabled.
                if ((CurrentPosition.MarketPosition != MarketPosition.Flat) && (useStopandTarget == true) )
                {

                    foreach (TradeInfo ti in orderList.Values)
                    {
                        if (ti.Order != null)
                        {
                            // check only on stops that are running in the current BarInProgress, or on the stop check series
                            if ((ti.BarsInProgress == BarsInProgress) || (checkStopBIP == BarsInProgress))
                            {
                                string reason = "";
                                double stopPrice = ti.StopPrice;

                                // The three handlers run in this order on the same stopPrice and
                                // reason, so breakeven, trailing and ATR each see what the
                                // previous handler set.
                                handleBreakeven(ti, ref stopPrice, ref reason);

                                handleTrailingStop(ti, ref stopPrice, ref reason);

                                handleATRStop(ti, ref stopPrice, ref reason);

                                // Rounding to the tick grid before comparing keeps fractional
                                // differences from resubmitting an unchanged stop.
                                stopPrice = RoundPrice(stopPrice);

                                double prevStopPrice = ti.StopPrice;

                                // Ignores any proposal that would move a long stop down or a short
                                // stop up.
                                if (!allowWidenStop)
                                {
                                    if ((ti.MarketPosition == MarketPosition.Long && ti.StopPrice > stopPrice) ||
                                        (ti.MarketPosition == MarketPosition.Short && ti.StopPrice < stopPrice))
                                    {
                                        stopPrice = ti.StopPrice;
                                    }
                                }

                                // Submits only a real change, through SafeSetStopLoss with its
                                // 2-tick guard enabled.
                                if (!double.IsNaN(stopPrice) && ti.StopPrice != stopPrice)
                                    SafeSetStopLoss(ti, stopPrice, reason, true);
                            }

                        }
                    }
                }

                // In bar-close or historical mode the bar is finished, so the bar counter and the
                // stop-line drawing cursor advance to the next bar index.
                if (this.CalculateOnBarClose || Historical)
                {
                    currentBarCounter = CurrentBar + 1;
                    if (drawStopsLines != null && BarsInProgress == 0)
                    {
                        drawStopsLines.po.SetCurrenBar(CurrentBar + 1);
                    }
                }


                // The buffer is dumped before it is reset, so the first call on a new bar still
                // shows the previous bar's text together with its own messages.
                if (BarsInProgress == 0 || useDataBox_OnOtherBIP)
                {
                    dataBox("Print@", dataBoxExtremeLog.ToString());
                    if (dataBoxExtremeLog_barNo != CurrentBar)
                    {
                        dataBoxExtremeLog = new StringBuilder(10000);
                        dataBoxExtremeLog_barNo = CurrentBar;
                    }
                }

                // Derived strategies' per-bar logic runs after all entry and stop handling for
                // this call.
                ManagedOnBarUpdate();

                if (collectOrderChanges)
                    CollectOrderChanges();
            }
        }

        /// <summary>
        /// MarketAllBar entries expect the current close, Limit entries expect EntryLimitPrice, and
        /// every other entry type expects EntryStopPrice.
        /// </summary>
        private double GetExpectedEntryPrice()
        {
            return (EntryOrderType == EEntryOrderType.MarketAllBar
                ? Close[0]
                : (
                    EntryOrderType == EEntryOrderType.Limit
                    ? EntryLimitPrice
                    : EntryStopPrice));
        }

        /// <summary>
        /// Waits for fills to settle after the last entry: more than 6 calls in bar-close mode, or
        /// more than 200 per-tick calls; historical processing cleans at once. With
        /// lastPositionUpdate 10 in bar-close mode, cleaning starts at tickCounter 17.
        /// lastCleanOrders is set only when cleaning runs, so skipped calls retry later.
        /// </summary>
        private void CleanOrderList()
        {
            if ((CalculateOnBarClose && lastPositionUpdate + 6 < tickCounter) || Historical || (!CalculateOnBarClose && lastPositionUpdate + 200 < tickCounter))
            {
                lastCleanOrders = CurrentBarArray[0];
                // Several positions can share an instrument; the done list makes cleanOrderList
                // run once per instrument.
                List<Instrument> done = new List<Instrument>();
                foreach (IPosition pos in base.Positions)
                {
                    if (!done.Contains(pos.Instrument))
                    {
                        cleanOrderList(pos);
                        done.Add(pos.Instrument);
                    }
                }
            }
        }

        protected int TotalQnt()
        {
            // Sums all ten target quantities, target1Qnt included; executeSignals uses it as the
            // contract count for daily-limit caps.
            return target1Qnt + target2Qnt + target3Qnt + target4Qnt + target5Qnt + target6Qnt + target7Qnt + target8Qnt + target9Qnt + targetAQnt;
        }

        protected virtual IDrawStop CreateDrawStop()
        {
            // Default drawing object built on canvas.po; it is called only when canvas is
            // non-null, and derived strategies may override it.
            return new DrawStops2(canvas.po);
        }

        /// <summary>
        /// With safe true, a stop that is too close to price is pulled back. With a close of 100.00
        /// and a 0.25 tick size, a long stop requested at 99.75 becomes the higher of the previous
        /// stop and 99.50, which is 2 ticks below the close. Shorts mirror this above the close.
        /// </summary>
        private void SafeSetStopLoss(TradeInfo tradeInfo, double stopPrice, string reason, bool safe)
        {
            stopPrice = RoundPrice(stopPrice);
            double prevStopPrice = tradeInfo.StopPrice;
            string name = tradeInfo.Name;
            if ((tradeInfo.MarketPosition == MarketPosition.Long) && (stopPrice > Close[0] - 2 * TickSize) && safe != false)
            {
                log("IGNORE STOP LOSS MOVE, StopLoss Force exit long {0} Stop:{1} Close:{2} reason {3}", name, stopPrice, Close[0], reason);
                reason += String.Format("!ADJUST Long SL from {0} To {1} Close {2} {3}", stopPrice, RoundPrice(Close[0] - 2 * TickSize), Close[0], tradeInfo.Order.OrderState);
                stopPrice = Math.Max(prevStopPrice, RoundPrice(Close[0] - 2 * TickSize));
            }
            else if ((tradeInfo.MarketPosition == MarketPosition.Short) && (stopPrice < Close[0] + 2 * TickSize) && safe != false)
            {
                log("IGNORE STOP LOSS MOVE, StopLoss Force exit short {0} Stop:{1} Close:{2} reason {3}", name, stopPrice, Close[0], reason);
                reason += String.Format("!ADJUST Short SL from {0} To {1} Close {2} {3}", stopPrice, RoundPrice(Close[0] + 2 * TickSize), Close[0], tradeInfo.Order.OrderState);
                stopPrice = Math.Min(prevStopPrice, RoundPrice(Close[0] + 2 * TickSize));
            }
            else
            {
                log("StopLoss change {0} Stop:{1} Close:{2} reason {3}", name, stopPrice, Close[0], reason);
            }

            // Sends the stop in Price mode with stopLossLimitOffset, then records the level on the
            // TradeInfo so the next comparison in executeSignals sees it.
            _SetStopLoss(name, CalculationMode.Price, stopPrice, this.stopLossLimitOffset); // with stop limit offset
            tradeInfo.StopPrice = stopPrice;

            if (this.useDataBox)
                dataBox("Change Stop: " + tradeInfo.Name, string.Format("{0} [{1}]", stopPrice, reason));

        }

        /// <summary>
        /// Forcefully closes the position and snap the target to 10 ticks away from close
        /// </summary>
        /// <param name="entryName"></param>
        protected void SafeExitMarket(string entryName, string reason)
        {
            // In historical processing it delegates to ExitMarket; in realtime it only moves each
            // matching entry's target.
            if (Historical)
            {
                ExitMarket(entryName, reason);
                return;
            }

            log("SafeExitMarket {0} {1}", entryName, reason);
            foreach (TradeInfo ti in this.orderList.Values)
            {
                if (MatchEntry(entryName, ti))
                {
                    dataBox("Exit: " + ti.Name, "{0}", reason);
                    // A long's target goes 10 ticks below the close and a short's 10 ticks above
                    // it; with a close of 100.00 and a 0.25 tick size, a long target becomes
                    // 97.50, which can fill at once.
                    this.SetTarget(ti.Name, RoundPrice(Close[0] - 10 * TickSize * (ti.MarketPosition == MarketPosition.Long ? 1 : -1)));
                }
            }
        }
        protected void ExitMarket(string entryName, string reason)
        {
            // Each entry that matches is exited by its TotalMarketPosition; entries that are flat
            // are skipped.
            foreach (TradeInfo ti in this.orderList.Values)
            {
                if (MatchEntry(entryName, ti))
                {
                    dataBox("Exit: " + ti.Name, "{0}", reason);
                    if (ti.TotalMarketPosition == MarketPosition.Long)
                    {
                        this._ExitLong(reason, ti);

                        log("ExitMarket Long: {0} {1}", ti.Name, reason);

                    }
                    else if (ti.TotalMarketPosition == MarketPosition.Short)
                    {
                        this._ExitShort(reason, ti);

                        log("ExitMarket Short: {0} {1}", ti.Name, reason);
                    }
                }
            }
        }

        /// <summary>
        /// In ATM mode it closes through the ATM strategy and does nothing when ATM_strategyId is
        /// empty; otherwise it passes an empty entry name to the per-entry overload.
        /// </summary>
        internal void ExitMarket(string reason)
        {
            if (this.atmMode)
            {
                if (!string.IsNullOrEmpty(ATM_strategyId))
                {
                    log("AtmStrategyClose {0}", ATM_strategyId);
                    base.AtmStrategyClose(ATM_strategyId);
                }
            }
            else
                ExitMarket("", reason);
        }


        /// <summary>
        /// Acts on the whole strategy Position rather than on tracked entries, logging and
        /// recording the reason first.
        /// </summary>
        protected void ExitPosition(string reason)
        {
            log("ExitPosition: {0} {1}", Position.MarketPosition, reason);
            dataBox("ExitPosition", "{0} {1}", Position.MarketPosition, reason);
            if (Position.MarketPosition == MarketPosition.Long)
                self_ExitLong();
            else if (Position.MarketPosition == MarketPosition.Short)
                self_ExitShort();

        }


        /// <summary>
        /// Does nothing when the entry has no order. In realtime with a working target, it moves
        /// the target 10 ticks below the close instead of sending an exit order; either way the
        /// expected position becomes Flat.
        /// </summary>
        internal void _ExitLong(string reason, TradeInfo tradeInfo)
        {
            if (tradeInfo.Order != null)
            {
                if (tradeInfo.TargetOrder != null && !Historical)
                {
                    log("[{0}] Exit long by modify the target price {1}", reason, tradeInfo.Name);
                    _SetProfitTarget(tradeInfo.Name, CalculationMode.Price, Close[0] - 10 * TickSize, "ExitByTarget");
                }
                else
                {
                    log("[{0}] Target not found, Exit long {1}", reason, tradeInfo.Name);
                    self_ExitLong(tradeInfo.Name);
                }
                SetExpectedPosition(MarketPosition.Flat);
            }


        }

        /// <summary>
        /// Mirror of _ExitLong: in realtime with a working target, the target moves 10 ticks above
        /// the close, otherwise an exit order is sent by name; the expected position is then set to
        /// Flat.
        /// </summary>
        internal void _ExitShort(string reason, TradeInfo tradeInfo)
        {
                if (tradeInfo.TargetOrder != null && !Historical)
                {
                    log("[{0}] Exit short by modify the target price {1}", reason, tradeInfo.Name);
                    _SetProfitTarget(tradeInfo.Name, CalculationMode.Price, Close[0] + 10 * TickSize, "ExitByTarget");
                }
                else
                {
                    log("[{0}] Target not found, Exit short {1}", reason, tradeInfo.Name);
                    self_ExitShort(tradeInfo.Name);
                }


            SetExpectedPosition(MarketPosition.Flat);
        }


        /// <summary>
        /// Stamps the expected position with the current tickCounter so its age can be measured in
        /// executeSignals calls.
        /// </summary>
        protected void SetExpectedPosition(MarketPosition pos)
        {
            expectedPosition = pos;
            expectedPositionTick = tickCounter;
        }
    }
}
