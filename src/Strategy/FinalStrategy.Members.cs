#region Using declarations
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Indicator;
#endregion

// This namespace holds all strategies and is required. Do not change it.
namespace NinjaTrader.Strategy
{
    /// <summary>
    /// The framework's state and helpers that its other parts use: the pending signal and its
    /// prices, the order books, the drawing settings, the data box and the set-up run on the first
    /// update.
    /// </summary>
    public abstract partial class FinalStrategy : Strategy
    {
        static long canvasIds;

        #region Signal and entry
        internal MarketPosition tradeSignal = MarketPosition.Flat;
        internal MarketPosition lastTradeSignal = MarketPosition.Flat;
        internal MarketPosition expectedPosition = MarketPosition.Flat;
        internal MarketPosition latestPosition = MarketPosition.Flat;
        protected double longLimitPrice = double.NaN;
        protected double shortLimitPrice = double.NaN;
        protected double longStopPrice = double.NaN;
        protected double shortStopPrice = double.NaN;
        /// <summary>The stop and targets of the next entry as prices; NaN: from the tick settings.</summary>
        protected double initialStopLoss = double.NaN;
        protected double initialTarget1 = double.NaN;
        protected double initialTarget2 = double.NaN;
        protected double initialTarget3 = double.NaN;
        protected int target1Qnt;
        protected int MultipleEntryCount = 1;
        protected bool resetMultipleEntriesCount = true;
        protected TradeBiasFilter tradeBiasFilter = TradeBiasFilter.Both;
        protected string orderPrefix = "";
        protected string ATMStrategyName;
        #endregion

        #region Stops and targets
        protected bool useStopandTarget;
        /// <summary>Ticks between the stop and the limit of a stop-limit stop loss.</summary>
        protected double stopLossLimitOffset;
        protected double beLevelPrice = double.NaN;
        protected double initialEntryPrice = double.NaN;
        protected int profitFloor1, profitFloor2, profitFloor3;
        protected int profitRisk1, profitRisk2, profitRisk3;
        protected StopLossBasePriceMode stopLossBasePrice = StopLossBasePriceMode.Close;
        protected bool cancelPendingOrdersOnDailyGoals;
        protected bool dropQnt1Name;
        protected bool managedStopAndTarget_StopLoss_UseStopLimit;
        /// <summary>The series whose updates also move the stops, and the one the order manager ages orders on; -1: none.</summary>
        protected int checkStopBIP = -1;
        protected int checkCancelBIP = -1;
        /// <summary>The trading window of each day; equal times: the whole day.</summary>
        protected TimeSpan sessionStart1, sessionEnd1;
        #endregion

        #region Order books
        internal Dictionary<string, TradeInfo> orderList = new Dictionary<string, TradeInfo>();
        internal Dictionary<string, TradeInfo> simulatedStopOrders = new Dictionary<string, TradeInfo>();
        internal Dictionary<string, FinalOrder> managedOrderList = new Dictionary<string, FinalOrder>();
        internal Dictionary<string, ChartTraderOrderInfo> RTOrderList = new Dictionary<string, ChartTraderOrderInfo>();
        #endregion

        #region P&L
        internal PositionValue<double> dailyPnLDirection = new PositionValue<double>(0);
        internal DateTime _sessionEnd = DateTime.MinValue;
        internal DateTime lastTime;
        #endregion

        #region Drawing
        protected bool drawStopsLines_enableDrawExecutionsText = true;
        protected bool drawStopsLines_enableDrawStopLine = true;
        protected bool drawStopsLines_enableDrawTargetLine = true;
        protected bool drawStopsLines_enableDrawEntryLine = true;
        protected int drawStopsLines_signalSize = 7;
        protected Pen drawStopsLines_targetLine = new Pen(Color.Blue, 2);
        protected Pen drawStopsLines_stopLine = new Pen(Color.Black, 2);
        protected Pen drawStopsLines_entryLine = new Pen(Color.Green, 1);
        protected Pen drawStopsLines_entryWorkingLine = new Pen(Color.Magenta, 2);
        protected Color drawPosition_colorText_Long = Color.White;
        protected Color drawPosition_colorBkText_Long = Color.Green;
        protected Color drawPosition_colorText_Short = Color.White;
        protected Color drawPosition_colorBkText_Short = Color.Red;
        protected int drawOrders_LineLength = 10;
        protected int drawRTOrders_LineLength = 10;
        protected int drawRTOrders_width = 2;
        protected Color drawRTOrders_LineColor = Color.Orange;
        protected Color drawRTOrders_LineColor_Stop = Color.Red;
        protected Color drawRTOrders_LineColor_Target = Color.Lime;
        protected Font textFont = new Font("Arial", 10, FontStyle.Bold);
        protected Font chartTraderTextFont = new Font("Arial", 8);
        protected string pausedTextMode;
        protected int pausedText_XOffset = 100;
        #endregion

        #region Data box and logs
        protected bool useDataBox_OnOtherBIP;
        protected bool dataBox_DisplayOrders;
        protected bool dataBox_Trace;
        /// <summary>Logs only within 24 hours from this time; MinValue: all.</summary>
        protected DateTime logFilter = DateTime.MinValue;
        internal StringBuilder dataBoxExtremeLog = new StringBuilder(10000);
        internal double dbg;
        protected string _devMachineId;
        #endregion

        #region Licence
        protected bool license_lastResult = true;
        protected string license_lastComment;
        #endregion

        /// <summary>The entry order type, kept in orderType.</summary>
        protected EEntryOrderType EntryOrderType
        {
            get { return orderType; }
            set { orderType = value; }
        }

        /// <summary>The limit price of the pending signal's side.</summary>
        protected double EntryLimitPrice
        {
            get { return Sign < 0 ? shortLimitPrice : longLimitPrice; }
            set { if (Sign < 0) shortLimitPrice = value; else longLimitPrice = value; }
        }

        /// <summary>The stop price of the pending signal's side.</summary>
        protected double EntryStopPrice
        {
            get { return Sign < 0 ? shortStopPrice : longStopPrice; }
            set { if (Sign < 0) shortStopPrice = value; else longStopPrice = value; }
        }

        /// <summary>The target of the first slot, as a price.</summary>
        protected double initialTarget
        {
            get { return initialTarget1; }
            set { initialTarget1 = value; }
        }

        /// <summary>The side of the pending signal: 1 long, -1 short, 0 none.</summary>
        protected int Sign
        {
            get { return tradeSignal == MarketPosition.Long ? 1 : tradeSignal == MarketPosition.Short ? -1 : 0; }
        }

        /// <summary>The side of the position: 1 long, -1 short, 0 flat.</summary>
        protected int PositionSign
        {
            get { return CurrentPosition.MarketPosition == MarketPosition.Long ? 1 : CurrentPosition.MarketPosition == MarketPosition.Short ? -1 : 0; }
        }

        protected IPosition CurrentPosition
        {
            get { return Position; }
        }

        /// <summary>
        /// Set-up on the first update: the canvas the drawing goes on (an indicator of its own on
        /// this strategy's chart) and the toolbar buttons.
        /// </summary>
        private void PreStrategy()
        {
            _init = true;
            if (ChartControl == null)
                return;
            canvas = new CanvasIndicator();
            canvas.ID = Interlocked.Increment(ref canvasIds);
            Add(canvas);
            ToolStripItem[] buttons = AddButtons();
            if (buttons != null)
                DoAddButtons(buttons);
        }

        /// <summary>Hands the data box (once: it grows in place, and the canvas keeps its shown or hidden state) and the per-bar drawings to the canvas.</summary>
        private void UpdateCanvas()
        {
            if (dataBoxData != null && !CanvasIndicator.dataBoxDatas.ContainsKey(canvas.ID))
                canvas.SetDataBox(dataBoxData, true);
            if (barPOs != null)
                canvas.SetBarPO(barPOs);
        }

        protected override void OnTermination()
        {
            base.OnTermination();
            if (tsrTool != null)
                CleanToolbar();
        }

        protected override void OnExecution(IExecution execution)
        {
            base.OnExecution(execution);
            TradeInfo tradeInfo;
            if (execution.Order != null && orderList.TryGetValue(execution.Order.Name, out tradeInfo))
                tradeInfo.FilledBarId = currentBarCounter;
            if (drawStopsLines != null && drawStopFilter(execution.Instrument.FullName))
                drawStopsLines.OnExecution(execution);
            if (execution.Order != null)
                ApplyStopAndTarget(execution.Order.Name);
        }

        /// <summary>Names the next generic exit on the chart.</summary>
        protected void SetNextTradeName(string name)
        {
            if (drawStopsLines != null)
                drawStopsLines.SetNextTradeName(name);
        }

        /// <summary>Records a value in the data box of the current bar (shown by the canvas when the bar is clicked).</summary>
        protected void dataBox(string key, string value, params object[] args)
        {
            if (!useDataBox)
                return;
            if (dataBoxData == null)
                dataBoxData = new Dictionary<int, Dictionary<string, string>>();
            Dictionary<string, string> bar;
            if (!dataBoxData.TryGetValue(CurrentBarArray[0], out bar))
                dataBoxData[CurrentBarArray[0]] = bar = new Dictionary<string, string>();
            bar[key] = args.Length == 0 ? value : string.Format(value, args);
        }

        /// <summary>Records each tracked entry's order and its stop and target prices in the data box.</summary>
        private void DataBox_UpdateOrderValues()
        {
            foreach (TradeInfo ti in orderList.Values)
                dataBox("Order: " + ti.Name, "{0} Stop {1} Target {2}", ti.Order == null ? "-" : ti.Order.OrderState.ToString(), FormatPrice(ti.StopPrice), FormatPrice(ti.TargetPrice));
        }

        /// <summary>Writes the current bar's data box to the log.</summary>
        private void CollectDataBoxIntoTrace(string prefix)
        {
            Dictionary<string, string> bar;
            if (dataBoxData == null || !dataBoxData.TryGetValue(CurrentBarArray[0], out bar))
                return;
            foreach (KeyValuePair<string, string> item in bar)
                if (item.Key != "Print@")
                    trace(string.Format("{0} {1}={2}", prefix, item.Key, item.Value));
        }

        /// <summary>A dot at the current bar and a price; not drawn when the strategy has no chart.</summary>
        protected PlotObjects.Dot DotMarker(string tag, double price, Color color)
        {
            if (canvas == null || canvas.po == null)
                return new PlotObjects.Dot { Tag = tag, price = price, color = color };
            return canvas.po.DrawDot(tag + CurrentBarArray[0], 0, price, color);
        }

        /// <summary>An amount of money per contract as whole ticks (rounded down).</summary>
        protected int USD2Ticks(double usd)
        {
            return (int)Math.Floor(usd / (Instrument.MasterInstrument.PointValue * TickSize));
        }

        /// <summary>Whether the current bar lies in the day's trading window.</summary>
        protected bool CanTrade()
        {
            return CanTrade(sessionStart1, sessionEnd1);
        }

        /// <summary>
        /// Whether the current bar's time of day lies in [start, end); an end before the start spans
        /// midnight, equal times span the whole day.
        /// </summary>
        protected bool CanTrade(TimeSpan start, TimeSpan end)
        {
            TimeSpan now = Time[0].TimeOfDay;
            if (start == end)
                return true;
            if (start < end)
                return now >= start && now < end;
            return now >= start || now < end;
        }

        /// <summary>Whether the current bar's time of day is at or after time.</summary>
        protected bool TimeGE(TimeSpan time)
        {
            return Time[0].TimeOfDay >= time;
        }
    }
}
