/*
 * Draws trade annotations for a strategy through a PlotObjects instance: horizontal lines at the
 * entry, stop and target prices, and execution markers with stacked fill text. OnOrderUpdate
 * records the bar and price at which the entry, stop and target were set. OnExecution turns each
 * long or short fill into a labelled ExecutionEvent. Update supplies each bar's high, low and the
 * position, and clears the recorded bars when the position is flat. All three then redraw from
 * that stored state through drawLines or drawExecution, so Update must keep pace with the bars for
 * the offsets and ranges to be current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using NinjaTrader.Indicator;
using NinjaTrader.Cbi;
using Final;

namespace NinjaTrader.Strategy
{
	/// <summary>
	/// Abstract base holding the drawing switches, marker size and pens; DrawStops reads these
	/// fields at draw time.
	/// </summary>
	public abstract class IDrawStop
	{
		internal NinjaTrader.Indicator.PlotObjects po;
        internal abstract void Update(double high, double low, NinjaTrader.Cbi.IPosition pos, int CurrentBar);
        internal abstract void drawExecution(bool doClear);
        internal abstract void OnOrderUpdate(NinjaTrader.Cbi.IOrder order);
        internal abstract void OnExecution(NinjaTrader.Cbi.IExecution execution);

        internal bool enableDrawExecutions = true;
        internal bool enableDrawExecutionsText = true;
        internal bool enableDrawStopLine = true;
        internal bool enableDrawTargetLine = true;
        internal bool enableDrawEntryLine = true;

        /// <summary>
        /// Width given to every execution marker drawn.
        /// </summary>
        internal int signalSize = 7;
        /// <summary>
        /// When set, the first line of each fill group's text is the order name.
        /// </summary>
        internal bool addSignalName = true;
        internal bool addSignalName_Each = true;

        /// <summary>
        /// The colour, dash style and width of these pens are copied into each line as it is drawn.
        /// </summary>
        internal Pen targetLine = new Pen(Color.Blue, 2);
        internal Pen stopLine = new Pen(Color.Black, 2);
        internal Pen entryLine = new Pen(Color.Green, 1);
        internal Pen entryWorkingLine = new Pen(Color.Magenta, 2);

		internal abstract void SetNextTradeName(string name);
	}
	
	public class DrawStops : IDrawStop
	{
		private const bool ddbg = false;
		private const int executionDrawOffset = 0;
		private const bool drawEntry = true;
		
		private double db_PL=double.NaN;
		private string db_lastMsg="";
		private string db_LastOrderStatus="";
        private DateTime db_nextSend=DateTime.MinValue;

        /// <summary>
        /// Static, so all DrawStops instances share one logger.
        /// </summary>
        static Logger logger = new Logger("DrawStops", "DrawStops", "DrawStops");

        /// <summary>
        /// Pending execution markers; each drawExecution call draws all of them, and only a call
        /// with doClear true empties the list.
        /// </summary>
        List<ExecutionEvent> executionEvents = new List<ExecutionEvent>();

        /// <summary>
        /// Bars where the entry, target and stop were last set; -1 means none, and an entryBar
        /// below 0 suppresses all line drawing.
        /// </summary>
        int entryBar=-1;
        int targetChangeBar=-1;
        int stopChangeBar=-1;

        /// <summary>
        /// Price and bar of the stop line already drawn, used to draw a step from the old level to
        /// the new one when the stop moves.
        /// </summary>
        double last_stopPrice=double.NaN;
        int last_stopBar=-1;

        double last_targetPrice=double.NaN;
        int last_targetBar=-1;

        string alertName = "";

		bool dashBoard_ready=false;
        /// <summary>
        /// Label put in place of the next generic exit name; OnExecution sets it back to "EOD" once
        /// it is used.
        /// </summary>
        internal override void SetNextTradeName(string name)
        {
            nextExit = name;
        }

		string nextExit = "EOD";
		
		internal DrawStops(PlotObjects po){ this.po = po; }
		
		internal override void Update(double high,double low, IPosition pos, int CurrentBar)
        {
            // On a new bar the previous bar's range is kept in high1/low1 before it is
            // overwritten, so markers for fills on an earlier bar use that range.
            if (barIndex != CurrentBar)
            {
                high1 = this.high;
                low1 = this.low;
            }
            this.high = high;
            this.low = low;
            barIndex = CurrentBar;
             
            entryPrice = pos.AvgPrice;
			
			
			// Going flat forgets all recorded bars, so no lines are drawn until the next entry
			// fill, and the next stop or target order is recorded even at an unchanged price.
			if(pos.MarketPosition==MarketPosition.Flat)
			{
                entryBar = -1;
                stopChangeBar = -1;
                targetChangeBar = -1;
                last_targetBar = -1;
                last_stopBar = -1;
			}			
			drawLines(false);
		}

		private void log(string msg, params object[] args)
		{
			logger.LogMessage("INFO", string.Format(msg, args));
		}
		
		private double entryPrice;
		private double targetPrice;
        private OrderAction targetAction;
        private OrderAction last_targetAction;

		private double stopPrice;
        private OrderAction stopAction;
        private OrderAction last_stopAction;
		
		private void DrawTarget()
		{
		}
		
		int barIndex;
		double high;
		double low;
		double high1;
		double low1;
		/// <summary>
		/// This is the bar index last given to Update, which can differ from po.CurrentBar used in
		/// DrawLine and drawExecution.
		/// </summary>
		private int CurrentBar{get{return barIndex;}}
		
		/// <summary>
		/// Bar and direction of the current fill group; fillsText collects its lines so several
		/// fills on one bar in one direction share one stacked label.
		/// </summary>
		int fillBarNo;
		List<string> fillsText = new List<string>();

		MarketPosition fillDirection = MarketPosition.Flat;
        private string entryName;
		
		internal override void drawExecution(bool doClear)
		{
			if(enableDrawExecutions)
			{
				foreach(ExecutionEvent e in executionEvents)
				{
                    PlotObjects.Signal signal = null;

                    // Events on po's current bar use the current high/low; any other event uses
                    // the previous bar's range.
                    double top = po.CurrentBar - e.barNo == 0 ? high : high1;
                    double bottom = po.CurrentBar - e.barNo == 0 ? this.low : low1;

                    // Swaps the anchoring sides of the marker; OnExecution clears this flag for
                    // Stop and Close fills.
                    if (e.reversePosition){
                        var temp = top;
                        top = bottom;
                        bottom = temp;
                    }
                    signal = po.DrawEntry(e.tag,
                        enableDrawExecutionsText ? e.text : "",
                        po.CurrentBar - e.barNo + executionDrawOffset,
                        e.price, e.isLong,
                        top, bottom);
                    
                    signal.frame = false;
                    signal.color = e.color;
                    signal.width = signalSize;

                    log("Draw execution {0} high {1} low {2} high1 {3} low1 {4} currentBar {5} BarNo {6}", 
                        e.text, high, low, high1, low1, po.CurrentBar, e.barNo);

				}
			}
			// OnExecution passes false, so events stay in the list and are drawn again on the next
			// call.
			if(doClear)
			{
				executionEvents.Clear();
			}
		}


        internal override void OnOrderUpdate(NinjaTrader.Cbi.IOrder order)
		{
            // Orders are classed only by name: a name containing stop, target or exit in any case
            // is an exit order, and anything else is an entry.
            String name = order.Name.ToLower();
            bool isEntryOrder = !name.Contains("stop") && !name.Contains("target") && !name.Contains("exit");
			db_LastOrderStatus = order.OrderState.ToString();
			if(order.OrderState==OrderState.Filled || order.OrderState==OrderState.PartFilled){
			    if(isEntryOrder){
                    // Further partial fills of the same named order keep the first bar; a
                    // differently named entry, or an entryBar cleared by going flat, starts over.
                    if (entryName != order.Name || entryBar < 0){
                        entryBar = barIndex;
                        entryName = order.Name;
                        entryPrice = order.AvgFillPrice;
                    }
                }
            }
            if (order.OrderState == OrderState.Working || order.OrderState == OrderState.PartFilled || order.OrderState == OrderState.Accepted)
            {
                if (!isEntryOrder)
                {
                    if (order.OrderType == OrderType.Stop || order.OrderType == OrderType.StopLimit)
                    {
                        // Recorded only when the stop price changes or no stop is recorded yet, so
                        // repeated Working or Accepted updates at the same price keep the original
                        // change bar.
                        if (stopPrice != order.StopPrice || stopChangeBar < 0)
                        {
                            stopPrice = order.StopPrice;
                            stopAction = order.OrderAction;
                            // The action is corrected by which side of the current bar the stop is
                            // on: a buy-to-cover stop below the low becomes Sell, and a sell stop
                            // above the high becomes BuyToCover. drawLines joins old and new
                            // levels only when the actions match.
                            if (stopAction == OrderAction.BuyToCover && stopPrice < low)
                                stopAction = OrderAction.Sell;
                            if (stopAction == OrderAction.Sell && stopPrice > high)
                                stopAction = OrderAction.BuyToCover;
                            stopChangeBar = barIndex;
                        }
                    }
                    if (order.OrderType == OrderType.Limit)
                    {
                        // Any limit exit order counts as the target, with the same change rule as
                        // the stop but no action correction.
                        if (targetPrice != order.LimitPrice || targetChangeBar < 0)
                        {
                            targetPrice = order.LimitPrice;
                            targetAction = order.OrderAction;
                            targetChangeBar = barIndex;
                        }
                    }
                }
            }
			drawLines(false);
		}

		internal void DrawLine(bool isHistorical, string tag,int bar, double price, Color color, DashStyle dashStyle,float width)
		{
            int offset = isHistorical ? -1 : 0;

            int startBar = po.CurrentBar - bar+offset;
            int endBar = offset;

            // A line starting on the current bar would have zero length, so the end moves one bar
            // further: live with bar equal to po.CurrentBar, start 0 and end 0 become 0 and -1.
            if (startBar == endBar)
                endBar--;


			// The tag includes the start bar, so each stop or target level gets its own line.
			PlotObjects.Line line=po.DrawLine(tag+bar.ToString(), 
				startBar, price, 
				endBar, price, color, dashStyle, width);
			line.fitToChart=false;
		}
		
		internal void drawLines(bool isHistorical)
		{
            int offset  = isHistorical ? -1 : 0;

			if(entryBar>=0)
			{
                if (enableDrawEntryLine)
                {
                    DrawLine(isHistorical, "Entry", entryBar, entryPrice, entryLine.Color, entryLine.DashStyle, entryLine.Width);
                }

                if (stopChangeBar >= 0 && enableDrawStopLine)
                {
                    // When the stop was moved on a later bar with the same action, the old level
                    // is drawn up to one bar before the change, with a vertical joiner at that
                    // bar. Example: old stop 100 set at bar 40, new stop 102 at bar 50, live with
                    // CurrentBar 50. stopChangeBar becomes 49, the old line runs from 10 to 1 bars
                    // ago at 100, the joiner stands 1 bar ago from 102 to 100, and the new line
                    // starts 1 bar ago.
                    if(last_stopBar>=0 && last_stopBar != stopChangeBar && last_stopAction==stopAction)
                    {
                        // The decrement is stored, and last_stopBar then takes this value, so the
                        // step is drawn once and later calls only redraw the current line.
                        stopChangeBar--;
                        po.DrawLine("Stop"+last_stopBar.ToString(), 
                            CurrentBar-last_stopBar+offset, last_stopPrice, 
                            CurrentBar-stopChangeBar+offset, last_stopPrice, 
                            stopLine.Color, stopLine.DashStyle, stopLine.Width);
                        po.DrawLine("MiscStop"+stopChangeBar.ToString(), 
                            CurrentBar-stopChangeBar+offset, stopPrice, 
                            CurrentBar-stopChangeBar+offset, last_stopPrice, 
                            stopLine.Color, stopLine.DashStyle, stopLine.Width);
                    }
                    DrawLine(isHistorical,"Stop",stopChangeBar, stopPrice, stopLine.Color, stopLine.DashStyle, stopLine.Width);
                    last_stopBar = stopChangeBar;
                    last_stopPrice = stopPrice;
                    last_stopAction = stopAction;
                }
                if (targetChangeBar >= 0 && enableDrawTargetLine)
                {
                    // Same step drawing as for the stop, using the target fields and pen.
                    if(last_targetBar>=0 && last_targetBar != targetChangeBar && last_targetAction==targetAction)
                    {
                        targetChangeBar--;
                        po.DrawLine("Target"+last_targetBar.ToString(), 
                            CurrentBar-last_targetBar+offset, last_targetPrice, 
                            CurrentBar-targetChangeBar+offset, last_targetPrice, 
                            targetLine.Color, targetLine.DashStyle, targetLine.Width);
                        po.DrawLine("MiscTarget"+targetChangeBar.ToString(), 
                            CurrentBar-targetChangeBar+offset, targetPrice, 
                            CurrentBar-targetChangeBar+offset, last_targetPrice, 
                            targetLine.Color, targetLine.DashStyle, targetLine.Width);
                    }
                    DrawLine(isHistorical,"Target",targetChangeBar, targetPrice, targetLine.Color, targetLine.DashStyle, targetLine.Width);
                    last_targetBar = targetChangeBar;
                    last_targetPrice = targetPrice;
                    last_targetAction = targetAction;
                }
			}
		}

		
        /// <summary>
        /// Fills whose market position is neither Long nor Short add text to the group but create
        /// no marker.
        /// </summary>
        internal override void OnExecution(NinjaTrader.Cbi.IExecution execution)
		{
            ExecutionEvent e = null;

			log("Execution {0} {1} {2}", execution, execution.Order, po.GetHashCode());
			
			
			// A fill on a new bar or in a new direction starts a fresh text group.
			if(barIndex != fillBarNo || fillDirection != execution.MarketPosition)
			{
				fillsText.Clear();
				fillBarNo = barIndex;
				fillDirection = execution.MarketPosition;
			}
            
				
			string name = execution.Name;
            
            if (name.Contains(execution.Instrument.FullName))
                name = name.Replace(" "+execution.Instrument.FullName, "");
            
            // Generic exit names are replaced by the label from SetNextTradeName, which then falls
            // back to "EOD" for the next unlabelled exit.
            if(name.StartsWith("Buy to cover") || (name.StartsWith("Sell") && !name.StartsWith("Sell short")) || name.StartsWith("Close position"))
            {
                name = nextExit;
                nextExit = "EOD";
            }
            
            
            string orderName;
			// In both branches the label is the name itself; only names starting with Target or
			// Stop set alertName.
			if(!(name.StartsWith("Target") || name.StartsWith("Stop") || name.StartsWith("Close") || name.StartsWith("EOD")))
			{
                orderName = string.Format("{1}", execution.MarketPosition.ToString(),name);
            }
            else
            {
                if (name.StartsWith("Target"))
                {
                    alertName = "Target Hit";
                }
                else if (name.StartsWith("Stop"))
                {
                    alertName = "Stop Hit";
                }
                orderName = string.Format("{0}",name);
            }
            
			
			// The order name heads the group once, on its first fill; later fills add only their
			// quantity and price.
			if(fillsText.Count==0 && addSignalName)
				fillsText.Add(orderName);

			int quantity = execution.Quantity;
			double price = execution.Price;
			string fillText = string.Format("{0} @ {1}", quantity, execution.Instrument.MasterInstrument.FormatPrice(price));
			fillsText.Add(fillText);

			string execText="";
            // Long groups list the lines in order with the name on top; short groups reverse them
            // so the name comes last.
            if (execution.MarketPosition == MarketPosition.Long)
            {
                foreach (string s in fillsText)
                {
                    if (execText.Length > 0)
                        execText += "\n";
                    execText += s;
                }
                e = new ExecutionEvent(barIndex, execText, price, true, po.CurrentBar);
            }
            else if (execution.MarketPosition == MarketPosition.Short)
            {
                for (int i = fillsText.Count - 1; i >= 0; i--)
                {
                    if (execText.Length > 0)
                        execText += "\n";
                    execText += fillsText[i];
                }
                e = new ExecutionEvent(barIndex, execText, price, false, po.CurrentBar);
            }
            
            if (e != null)
            {
                // Colour follows the name: Target or Profit gold, EOD gray, Stop or Close black
                // with no side swap, anything else blue. Names starting with "Close position" were
                // already replaced above.
                if (name.StartsWith("Target") || name.StartsWith("Profit"))
                {
                    e.color = Color.Gold;
                }
                else if (name.StartsWith("EOD"))
                {
                    e.color = Color.Gray;
                }
                else if (name.StartsWith("Stop") || name.StartsWith("Close"))
                {
                    e.color = Color.Black;
                    e.reversePosition = false;
                }
                else
                {
                    e.color = Color.Blue;
                }
            }
			
			if(e!=null)
			{
				executionEvents.Add(e);
			}
			// Redraws without clearing, so this marker appears alongside the pending ones.
			drawExecution(false);
		}
	}
}
