/*
 * Draws a strategy's fills and its working orders on the chart through the PlotObjects instance
 * passed to the constructor. Update takes each bar's high, low and position and rolls per-bar
 * caches of hash lines. A line whose key was drawn on the previous bar is extended rather than
 * drawn again. OnExecution turns fills into labelled, coloured ExecutionEvent records.
 * OnOrderUpdate keeps a map of active non-market orders. Each of these three entry points ends by
 * calling drawExecution, which redraws every recorded event and a price line for each working
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Runtime.Remoting;
// NinjaTrader
using NinjaTrader.Cbi;
using NinjaTrader.Strategy;
using NinjaTrader.Indicator;
using static NinjaTrader.Indicator.PlotObjects;
using System.Diagnostics;

namespace NinjaTrader.Strategy
{
    /*
     SubClass DrawStops to add entry/stop information history.
     */
    public class DrawStops2 : IDrawStop
    {
        private const bool ddbg = false;
        private static Final.Logger logger = new Final.Logger("DrawStops", "DrawStops", "DrawStops");

        double db_PL = double.NaN;
        string db_lastMsg = "";
        string db_LastOrderStatus = "";
        DateTime db_nextSend = DateTime.MinValue;

        const int executionDrawOffset = 0;
        int entryBar = -1;
        const bool drawEntry = true;
        int targetChangeBar = -1;
        bool dashBoard_ready = false;
        string entryName;
        double entryPrice;
        double targetPrice;
        OrderAction targetAction;
        OrderAction last_targetAction;
        double stopPrice;
        OrderAction stopAction;
        OrderAction last_stopAction;

        int stopChangeBar = -1;
        double last_stopPrice = double.NaN;
        int last_stopBar = -1;
        double last_targetPrice = double.NaN;
        int last_targetBar = -1;

        string alertName = "";
        /// <summary>
        /// Label used for the next exit fill. It falls back to "EOD" once it has been used, so a
        /// name set with SetNextTradeName applies to a single exit only.
        /// </summary>
        string nextExit = "EOD";

        internal override void SetNextTradeName(string name)
        {
            nextExit = name;
        }

        internal DrawStops2(PlotObjects po)
        {
            this.po = po;
        }

        /* barIndex -> CurrentBar */
        int barIndex = 0;
        /// <summary>
        /// high and low belong to barIndex's bar. high1 and low1 hold the values from the bar seen
        /// before it, which drawExecution uses for events that are not on the current bar.
        /// </summary>
        double high = 0;
        double low = 0;
        double high1 = 0;
        double low1 = 0;

        List<ExecutionEvent> executionEvents = new List<ExecutionEvent>();

        /* cache the Hash Lines for the current bar*/
        Dictionary<string, HashLine> currentBarHL = new Dictionary<string, HashLine>();
        /// <summary>
        /// Hash lines drawn on the bar before currentBarHL's, or null when the last bar seen was
        /// not directly before the current one. Lines found here are extended instead of being
        /// drawn again.
        /// </summary>
        Dictionary<string, HashLine> prevBarHL = null;

        internal override void Update(double high, double low, IPosition pos, int CurrentBar)
        {
            if (barIndex != CurrentBar)
            {
                // Runs before barIndex is overwritten, so the old bar's extremes become the
                // previous-bar values and SwitchHLCache can compare the old bar number with the
                // new one.
                high1 = this.high;
                low1 = this.low;
                SwitchHLCache(CurrentBar);
            }

            this.high = high;
            this.low = low;
            this.barIndex = CurrentBar;
            this.entryPrice = pos.AvgPrice;

            if (pos.MarketPosition != MarketPosition.Flat && enableDrawEntryLine)
            {
                // The "E" suffix keeps entry-price keys apart from order keys, which are the price
                // followed by the order name.
                string key = pos.AvgPrice.ToString() + "E";
                HashLine hLine;
                if (!currentBarHL.ContainsKey(key))
                {
                    if (prevBarHL != null && prevBarHL.TryGetValue(key, out hLine))
                    {
                        // The same average price on consecutive bars stretches one line to one bar
                        // past po.CurrentBar, instead of starting a new line each bar.
                        hLine.EndBars = po.CurrentBar + 1;
                        po.Update(hLine);
                    }
                    else
                    {
                        hLine = po.DrawHash(CurrentBar.ToString() + "AvgPrice", 0, pos.AvgPrice, Color.Orange);
                        hLine.pen = entryLine;
                    }
                    // Stored even when only extended, so the same line can be carried on again
                    // from this bar's cache on the next bar.
                    currentBarHL.Add(key, hLine);
                }
            }
            drawExecution(false);
        }

        /*  Switch currentBar and previousBar caches
         *  if there is a new bar.
         */
        private void SwitchHLCache(int CurrentBar)
        {
            if (barIndex != CurrentBar)
            {
                // barIndex still holds the last bar seen. Going from bar 41 to bar 42 keeps bar
                // 41's lines as the previous cache, while a jump from 41 to 45 drops them.
                if (barIndex == CurrentBar - 1)
                {
                    prevBarHL = currentBarHL;
                }
                else
                {
                    prevBarHL = null;
                }
                // A new dictionary is needed instead of Clear, because prevBarHL may now refer to
                // the old one. If both are empty or null, the existing empty dictionary is reused.
                if (currentBarHL.Count > 0 || prevBarHL != null)
                {
                    currentBarHL = new Dictionary<string, HashLine>();
                }
            }
        }


        private void log(string msg, params object[] args)
        {
            logger.LogMessage("INFO", string.Format(msg, args));
        }

        private int CurrentBar
        {
            get { return barIndex; }
        }

        protected int orderSubmitIndex;
        Dictionary<string, IOrder> orderList = new Dictionary<string, IOrder>();
        internal override void OnOrderUpdate(IOrder order)
        {
            OrderState orderState = order.OrderState;
            OrderType orderType = order.OrderType;

            if (orderType != OrderType.Market && orderType != OrderType.Unknown)
            {
                switch (orderState)
                {
                    case OrderState.Accepted:
                    case OrderState.PartFilled:
                    case OrderState.Working:
                        // The order is keyed by OrderId, so repeated updates for one order
                        // overwrite its entry instead of adding another.
                        orderList[order.OrderId] = order;
                        orderSubmitIndex = po.CurrentBar;
                        break;
                    case OrderState.Cancelled:
                    case OrderState.Rejected:
                    case OrderState.PendingCancel:
                    case OrderState.Filled:
                    case OrderState.Unknown:
                        // States that fall to the default branch, such as PendingChange, leave the
                        // map as it is.
                        if (orderList.ContainsKey(order.OrderId))
                        {
                            orderList.Remove(order.OrderId);
                        }
                        break;
                    default:
                        break;
                }
            }

            drawExecution(false);
        }

        MarketPosition fillDirection = MarketPosition.Flat;
        List<string> fillsText = new List<string>();
        int fillBarNo;
        internal override void OnExecution(IExecution execution)
        {
            // applies the execution information to the display
            ExecutionEvent evt = null;
            // Fills accumulate into one label while they stay on the same bar and the same side; a
            // new bar or a change of side starts a fresh list.
            if (barIndex != fillBarNo || fillDirection != execution.MarketPosition)
            {
                fillsText.Clear();
                fillBarNo = barIndex;
                fillDirection = execution.MarketPosition;
            }

            string orderName;
            string name = execution.Name;
            if (name.Contains(execution.Instrument.FullName))
            {
                // Removes the instrument's full name, together with its leading space, from the
                // execution name.
                name = name.Replace(" " + execution.Instrument.FullName, "");
            }

            // Exit fills take the name stored through SetNextTradeName. A name that starts with
            // "Sell short" is left as it is.
            if (name.StartsWith("Buy to cover") || (name.StartsWith("Sell") && !name.StartsWith("Sell short")) || name.StartsWith("Close position"))
            {
                name = nextExit;
                nextExit = "EOD";
            }

            if (name.StartsWith("Target") || 
                name.StartsWith("Stop") ||
                name.StartsWith("Close") ||
                name.StartsWith("EOD")
                )
            {
                if (name.StartsWith("Target"))
                {
                    alertName = "Target Hit";
                }
                else if (name.StartsWith("Stop"))
                {
                    alertName = "Stop Hit";
                }
                // Both branches give orderName the same value as name; "{1}" picks name and
                // ignores the position argument.
                orderName = String.Format("{0}", name);
            }
            else
            {
                orderName = String.Format("{1}", execution.MarketPosition.ToString(), name);
            }

            // The signal name is added only for the first fill in the list, or for every fill when
            // addSignalName_Each is set. Nothing is added unless addSignalName is set as well.
            if (addSignalName_Each || fillsText.Count == 0)
            {
                if (addSignalName)
                    fillsText.Add(orderName);
            }
            int quantity = execution.Quantity;
            double price = execution.Price;
            string filledText = string.Format("{0} @ {1}",
                quantity,
                execution.Instrument.MasterInstrument.FormatPrice(price)
                );
            fillsText.Add(filledText);

            string eventText = "";
            // Each fill adds a new event whose text holds every line gathered so far. Long fills
            // list the lines in arrival order. For example, "Entry", "1 @ 100.25" and "1 @ 100.50"
            // become three lines with "Entry" first. Short fills list the same lines in reverse,
            // so the signal name comes last. Any other position creates no event.
            if (execution.MarketPosition == MarketPosition.Long)
            {
                foreach (string text in fillsText)
                {
                    if (eventText.Length > 0)
                        eventText += '\n';
                    eventText += text;
                }
                evt = new ExecutionEvent(barIndex, eventText, price, true, po.CurrentBar);
            }
            else if (execution.MarketPosition == MarketPosition.Short)
            {
                for (int i = fillsText.Count - 1; i >= 0; i--)
                {
                    if (eventText.Length > 0)
                        eventText += '\n';
                    eventText += fillsText[i];
                }
                evt = new ExecutionEvent(barIndex, eventText, price, false, po.CurrentBar);
            }

            if (evt != null)
            {
                // "Target" or "Profit" gives gold, "EOD" gives gray, "Stop" or "Close" gives black
                // and clears reversePosition, and any other name gives blue. The prefixes are
                // tested in that order.
                if (name.StartsWith("Target") || name.StartsWith("Profit"))
                    evt.color = Color.Gold;
                else if (name.StartsWith("EOD"))
                    evt.color = Color.Gray;
                else if (name.StartsWith("Stop") || name.StartsWith("Close"))
                {
                    evt.color = Color.Black;
                    evt.reversePosition = false;
                }
                else
                    evt.color = Color.Blue;
            }
            if (evt != null)
                executionEvents.Add(evt);
            drawExecution(false);
        }

        /* doClear - clean old executions */
        internal override void drawExecution(bool doClear)
        {
            if (enableDrawExecutions)
            {
                foreach (ExecutionEvent evt in executionEvents)
                {
                    Signal signal = null;
                    // An event on po.CurrentBar uses the current bar's high and low. Any older
                    // event uses the previous bar's values, however many bars back it is.
                    double hi = po.CurrentBar - evt.barNo == 0 ? high : high1;
                    double lo = po.CurrentBar - evt.barNo == 0 ? low : low1;

                    if (evt.reversePosition)
                    {
                        // subject inversion
                        double t = hi;
                        hi = lo;
                        lo = t;
                    }

                    // Every recorded event is redrawn on each call. The bars-ago value is
                    // po.CurrentBar minus the event's barNo.
                    signal = po.DrawEntry(evt.tag,
                        enableDrawExecutionsText ? evt.text : "",
                        po.CurrentBar - evt.barNo,
                        evt.price,
                        evt.isLong,
                        hi,
                        lo
                        );

                    signal.frame = false;
                    signal.color = evt.color;
                    signal.width = signalSize;
                }
            }

            if (doClear)
            {
                // Events are cleared only after they have been drawn, so a clearing call still
                // paints them once.
                executionEvents.Clear();
            }

            foreach (IOrder order in orderList.Values)
            {
                OrderState state = order.OrderState;
                // Only Accepted, PartFilled, PendingChange and Working orders get a line. Orders in
                // other states stay listed but draw nothing.
                switch (state)
                {
                    case OrderState.Accepted:
                    case OrderState.PartFilled:
                    case OrderState.PendingChange:
                    case OrderState.Working:
                        break;
                    default:
                        continue;
                }

                OrderType orderType = order.OrderType;
                double price;
                // Only limit, stop and stop-limit orders give a price. Any other type stays NaN
                // and gets no line.
                switch (orderType)
                {
                    case OrderType.Limit:
                        price = order.LimitPrice;
                        break;
                    case OrderType.Stop:
                    case OrderType.StopLimit:
                        price = order.StopPrice;
                        break;
                    default:
                        price = double.NaN;
                        break;
                }

                if (!Double.IsNaN(price))
                    DrawOrderPrice(order, price, doClear);
            }

        }

        protected virtual void DrawOrderPrice(IOrder order, double price, bool doClear)
        {
            Pen pen = entryWorkingLine;
            string orderType = order.Name.ToLower();
            // The name is tested for "target" and "profit" before "stop", so a name containing
            // both "target" and "stop" gets the target pen. A name matching none of them uses the
            // working-entry pen and is gated by the entry-line flag.
            if (orderType.Contains("target") || orderType.Contains("profit"))
            {
                if (!enableDrawTargetLine)
                    return;
                pen = targetLine;
            }
            else if (orderType.Contains("stop"))
            {
                if (!enableDrawStopLine)
                    return;
                pen = stopLine;
            }
            else
            {
                if (!enableDrawEntryLine)
                    return;
            }

            // When clearing, the offset is -1, so ebar is one bar past po.CurrentBar. For example,
            // bar 50 gives ebar 51, and an extended line then ends at bar 53.
            int offset = (doClear) ? -1 : 0;
            int ebar = po.CurrentBar - offset;
            // The key combines price and order name, so the same order at an unchanged price keeps
            // one line from bar to bar. A price change or a different order name starts a new
            // line.
            string key = price.ToString() + order.Name;
            if (!currentBarHL.ContainsKey(key))
            {
                HashLine hLine;
                if (prevBarHL != null && prevBarHL.TryGetValue(key, out hLine))
                {
                    hLine.EndBars = ebar + 2;
                    po.Update(hLine);
                }
                else
                {
                    // The tag is built from ebar and the OrderId, so a line started on a different
                    // bar gets a different tag.
                    hLine = po.DrawHash(ebar.ToString() + order.OrderId, offset, price, Color.Orange);
                    hLine.pen = pen;
                }
                currentBarHL.Add(key, hLine);
            }
        }
    }
}
