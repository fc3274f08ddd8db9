/*
 * Adds chart toolbar buttons, draws order lines and text on the chart, places managed stop and
 * target orders, chases entry orders, and works out session and opening-range times for the
 * strategy. AddButton or AddToggleButton builds each button, and DoAddButtons installs them on the
 * chart's UI thread after removing earlier items that carry tsrPrefix. UpdateDrawRTOrders adds up
 * the remaining quantity of each entry, stop and target in orderList by price tick into
 * RTOrderList, then draws each line through DrawRTOrder and AddOrderLine. ApplyStopOrder and
 * ApplyTargetOrder read the values that _SetStopLoss and _SetProfitTarget store on each TradeInfo.
 * CalcOpenRange keeps an OpenRange's high and low and its lines up to date bar by bar.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.Drawing; 
using System.Drawing.Drawing2D;
using System.Drawing.Design;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Indicator;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
#endregion


namespace NinjaTrader.Strategy
{
    public abstract partial class FinalStrategy : Strategy
    {
     	
		/// <summary>
		/// Matches the signature of DoAddButtons so that the method can be passed to
		/// Control.Invoke.
		/// </summary>
		private delegate void DoAddButtonsEventHandler(System.Windows.Forms.ToolStripItem[] buttons);
		
        private void DoAddButtons(System.Windows.Forms.ToolStripItem[] buttons)
        {
			// WinForms controls may only be touched on the thread that created them, so a call
			// from any other thread runs this same method again on the chart's UI thread and
			// returns.
			if (ChartControl.InvokeRequired)
			{
				ChartControl.Invoke(new DoAddButtonsEventHandler(DoAddButtons), new object[]{buttons});
				return;
			}
			
			// Looks for the chart toolbar by its control name. If no control has that name, the
			// buttons are never added and tsrTool stays as it was.
			foreach(System.Windows.Forms.Control control in ChartControl.Controls)
			{
				if (control.Name=="tsrTool")
				{
					tsrTool = (System.Windows.Forms.ToolStrip)control;
                    // Layout is suspended on both the toolbar and the chart while items are
                    // removed and added, so they are laid out once at the end and not after each
                    // change.
                    tsrTool.SuspendLayout();
                    ChartControl.SuspendLayout();
					// Removes the buttons of any earlier call first, so calling this again
					// replaces the strategy's buttons instead of adding duplicates.
					CleanToolbar();
					tsrTool.Items.AddRange(buttons);

                    tsrTool.ResumeLayout(false);
                    tsrTool.PerformLayout();
                    ChartControl.ResumeLayout(false);
                    ChartControl.PerformLayout();
					break;
				}
			}
		}
		
		/// <summary>
		/// Hook that returns the buttons a derived strategy wants on the toolbar. The base version
		/// supplies none.
		/// </summary>
		public virtual System.Windows.Forms.ToolStripItem[] AddButtons()
		{
			return null;
		}


		/// <summary>
		/// Makes a toggle button's label and colour show its checked state, and returns that state.
		/// Any earlier suffix is stripped before the new one is added, so a checked button labelled
		/// "Auto (is off)" becomes "Auto (is ON)" and not "Auto (is off) (is ON)".
		/// </summary>
		protected bool CheckButton(System.Windows.Forms.ToolStripButton button, Color color, string name)
		{
			bool on = button.Checked;
			button.Text = button.Text.Replace(" (is ON)", "").Replace(" (is off)", "") + (on? " (is ON)" : " (is off)");
			// The colour passed in applies only while the button is on. An off button is always
			// drawn gray.
			button.ForeColor = on ? color : Color.Gray;
			
			log("Button: {0} {1} {2}", name, on, button.BackColor);
			return on; 

		}
		
		/// <summary>
		/// Closes the position at market and then cancels working orders, both under the
		/// "ManualExit" name.
		/// </summary>
		protected void BtnOP_ClosePosition(object sender)
		{
			log("BtnOP_ClosePosition");
			ExitMarket("ManualExit");
			CancelPendingOrders("", "ManualExit");
		}
		
		/// <summary>
		/// Builds a plain push button that raises eventHandler on Click through an
		/// EventHandlerWrapper bound to this strategy.
		/// </summary>
		protected ToolStripButton AddButton(int index, string text, Color color, CustomEvent eventHandler)
		{
			ToolStripButton button = new ToolStripButton();
			button.DisplayStyle = ToolStripItemDisplayStyle.Text;
			button.CheckOnClick = false;
			button.ImageTransparentColor = Color.Magenta;
			// The tsrPrefix name is what lets CleanToolbar find and remove this button later. The
			// Tag keeps the caller's index.
			button.Name = tsrPrefix + index.ToString();
			button.Tag = index;
			button.Text = text;
			// Color.Empty means no background colour is set, and the toolbar's default stays.
			if (color!=Color.Empty)
				button.BackColor = color;
			EventHandlerWrapper wrapper = new EventHandlerWrapper(this, eventHandler);
			button.Click += new System.EventHandler(wrapper.Trigger);
			return button;
		}
		
		
		
		/// <summary>
		/// Builds a toggle button. CheckOnClick flips Checked on each click, and the handler is
		/// raised from CheckedChanged.
		/// </summary>
		protected ToolStripButton AddToggleButton(int index, string text, bool enabled, Color color, CustomEvent eventHandler)
		{
			ToolStripButton button = new ToolStripButton();
			button.DisplayStyle = ToolStripItemDisplayStyle.Text;
			button.CheckOnClick = true;
			button.ImageTransparentColor = Color.Magenta;
			button.Name = tsrPrefix + index.ToString();
			button.Tag = index;
			// The initial state is set before the handler is attached, so setting it does not
			// raise the event.
			button.Checked = enabled;
			button.Text = text;
			if (color!=Color.Empty)
				button.BackColor = color;
			EventHandlerWrapper wrapper = new EventHandlerWrapper(this, eventHandler);
			button.CheckedChanged += new System.EventHandler(wrapper.Trigger);
			return button;
		}
		
		/// <summary>
		/// Removes every toolbar item whose name starts with tsrPrefix. The items are collected
		/// first because removing them inside the first loop would change the collection while it
		/// is being enumerated, which throws.
		/// </summary>
		private void CleanToolbar()
		{
			List<ToolStripItem> deleteList = new List<ToolStripItem>();
			foreach (ToolStripItem item in tsrTool.Items)
			{
				if (item.Name.StartsWith(tsrPrefix))
				{
					deleteList.Add(item);
				}
			}
			foreach (ToolStripItem item in deleteList)
				tsrTool.Items.Remove(item);
		}
		
		/// <summary>
		/// Draws a large half-transparent red label at the top of the chart, or removes it when
		/// text is null or empty. It does nothing when text equals the last value it recorded.
		/// </summary>
		protected void Plot_PausedText(string text)
		{
			if (pausedTextMode!=text)
			{
				if (canvas!=null && canvas.po!=null)
				{
					if (!string.IsNullOrEmpty(text))
					{
						Font font = new Font("Arial", 64, FontStyle.Bold);
						
						canvas.po.DrawTextAbsolute("finalStrategyTradingMode", text, pausedText_XOffset, 2, Color.FromArgb(96, Color.Red), font, StringAlignment.Near, StringAlignment.Near, StringAlignment.Far, Color.Empty, Color.Empty, 0);
					} else
						canvas.po.RemoveDrawObject("finalStrategyTradingMode");
					
					canvas.Invalidate();
				}
				// The text is recorded even when there is no canvas to draw on, so a later call
				// with the same text does nothing and draws nothing.
				pausedTextMode = text;
			}
		}
		
		/// <summary>
		/// Removes both objects of a line drawn by AddLine or AddOrderLine. Each tag owns a "TAG:"
		/// line and a "TEXT:" label.
		/// </summary>
		private void RemoveLine(string	tag)
		{
			canvas.po.RemoveDrawObject("TAG:" + tag);
			canvas.po.RemoveDrawObject("TEXT:" + tag);
		}
		
		/// <summary>
		/// Draws a horizontal line at the price value with a label on it, starting
		/// drawOrders_LineLength units in from the edge.
		/// </summary>
		private void AddLine(double	value, string	tag, string	text, Color colorText, Color colorBkText)
		{
			int x = drawOrders_LineLength;
			
			NinjaTrader.Indicator.PlotObjects.Line line = canvas.po.DrawLine("TAG:" + tag, x, value, -1, value, Color.FromArgb(128, drawRTOrders_LineColor));
			line.width = 1;
			line.dashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
			canvas.po.DrawText("TEXT:" + tag, " " + text + " ", x, value, colorText, chartTraderTextFont, StringAlignment.Far, Color.Black, colorBkText, 10);
			
			return;
		}
		
		/// <summary>
		/// Rebuilds the order lines from orderList. It sums the remaining signed quantity of each
		/// working entry, stop and target by price tick, draws one line per price, removes the
		/// lines of prices that no longer have a quantity, and keeps the new totals in RTOrderList
		/// for RedrawRTOrderLines.
		/// </summary>
		internal virtual void UpdateDrawRTOrders(NinjaTrader.Cbi.IOrder order)
		{
			log("UpdateDrawRTOrders: Order changed: {0} {1}", order, orderList.Count);
			if (isStopLoss(order) && order.OrderState == NinjaTrader.Cbi.OrderState.Cancelled)
				dbg = 90;
			dbg = 89;
            // Keyed by the price in whole ticks, so orders at the same price share one line and
            // one summed quantity.
            var chartTraderOrderList = new Dictionary<string, ChartTraderOrderInfo>();
			dbg = 89.1;


            foreach (TradeInfo info in orderList.Values)
            {
				log("Update order: {0} {1} {2}", info.StopOrder!=null, info.TargetOrder!=null, info.Order);
				

				UpdateOrderQnt(chartTraderOrderList, info.Order, info, ChartTraderOrderType.Entry);
				foreach (IOrder stopOrder in info.StopOrders.Values)
				{
					UpdateOrderQnt(chartTraderOrderList, stopOrder, info, ChartTraderOrderType.Stoploss);
				}
				foreach (IOrder targetOrder in info.TargetOrders.Values)
				{
					UpdateOrderQnt(chartTraderOrderList, targetOrder, info, ChartTraderOrderType.Target);
				}
            }
			dbg = 89.2;

            foreach (var key in chartTraderOrderList.Keys)
            {
                DrawRTOrder(RoundPrice(chartTraderOrderList[key].price), chartTraderOrderList[key].qnt, chartTraderOrderList[key]);
            }
			
			// Compares against the totals from the previous call. A price that was drawn before
			// but has no quantity now is redrawn with quantity 0, and that removes its line.
			foreach (var key in RTOrderList.Keys)
			{
				int orderQnt = 0;
				ChartTraderOrderInfo chartTraderOrderInfo;
				double orderPrice;
				if (chartTraderOrderList.TryGetValue(key, out chartTraderOrderInfo))
				{
					orderQnt = chartTraderOrderInfo.qnt;
					orderPrice = chartTraderOrderInfo.price;
				} else
				{
					orderPrice = RTOrderList[key].price;
				}
				
				if (orderQnt==0)
				{
					DrawRTOrder(RoundPrice(orderPrice), 0, null);
				}
				
			}
			
			// The new totals replace the previous ones, so the next call compares against this
			// state.
			RTOrderList = chartTraderOrderList;
			
			canvas.Invalidate();

		}
		
		/// <summary>
		/// Draws the lines again from the cached totals in RTOrderList without reading orderList.
		/// </summary>
		internal void RedrawRTOrderLines()
		{
			foreach (var key in RTOrderList.Keys)
            {
                DrawRTOrder(RoundPrice(RTOrderList[key].price), RTOrderList[key].qnt, RTOrderList[key]);
            }
			
		}
		
		/// <summary>
		/// Draws or removes the line for one price. A quantity of 0 removes the line for that
		/// price. Any other quantity needs a non-null chartTraderOrderInfo, because its list sets
		/// the colours.
		/// </summary>
		internal void DrawRTOrder(double orderPrice, int qnt, ChartTraderOrderInfo chartTraderOrderInfo)
        {
            if (!double.IsNaN(orderPrice))
            {
                // The tag comes from the formatted price, so drawing the same price again replaces
                // the old line instead of adding a second one.
                string tag = "RT_ORDER:" + FormatPrice(orderPrice);
                if ((qnt == 0))
                {

                    RemoveLine(tag);
                } else
                {
                    // A positive quantity reads as buying and a negative one as selling. For
                    // example, -2 at 4500.25 gives "Sell 2 @ 4500.25" if FormatPrice prints that
                    // price as is.
                    string text = string.Format("{0} {1} @ {2}", (qnt > 0 ? "Buy" : "Sell"), Math.Abs(qnt), FormatPrice(orderPrice));
                    Color textColor = Color.Orange;
                    Color backColor = Color.Black;
                    Color drawRTOrders_LineColor = this.drawRTOrders_LineColor;
					bool drawCancelBox = false;
  
					// Each pass overwrites the colours, so the last order in the list decides the
					// style. Only an entry order gets the cancel box.
					foreach (ChartTraderOrder order in chartTraderOrderInfo.list)
					{
						log("DrawRTOrder {0} {1} {2} {3} {4}", tag, text, qnt, orderPrice, order.orderType, order.tradeInfo);
						
						if (order.orderType==ChartTraderOrderType.Entry)
						{
							textColor = Color.Orange;
		                    backColor = Color.Black;
		                    drawRTOrders_LineColor = this.drawRTOrders_LineColor;
							drawCancelBox = true;
						} else
						if (order.orderType==ChartTraderOrderType.Stoploss)
						{
							textColor = Color.Red;
		                    backColor = Color.Black;
		                    drawRTOrders_LineColor = this.drawRTOrders_LineColor_Stop;
							drawCancelBox = false;
						} else
						if (order.orderType==ChartTraderOrderType.Target)
						{
							textColor = Color.Lime;
		                    backColor = Color.Black;
		                    drawRTOrders_LineColor = this.drawRTOrders_LineColor_Target;
							drawCancelBox = false;
						}
					}
					
					AddOrderLine(orderPrice, tag, text, textColor, backColor, drawRTOrders_LineColor, chartTraderOrderInfo, drawCancelBox);

                }
            }
        }
		
		/// <summary>
		/// Draws a line for an order that is being moved. newOrderName, when given, is used as a
		/// format string with {0} as the absolute quantity and {1} as the formatted price. The line
		/// is always gray and has no cancel box.
		/// </summary>
		internal void DrawRTOrder_Moving(string tag, double orderPrice, int qnt, string newOrderName, Color textColor, Color backColor, ChartTraderOrderInfo chartTraderOrderInfo)
		{
			if ((qnt == 0))
            {
				RemoveLine(tag);
			
			} else
			{
				string text;
				if (string.IsNullOrEmpty(newOrderName))
				  text = string.Format("{0} {1} @ {2}", (qnt > 0 ? "Buy" : "Sell"), Math.Abs(qnt), FormatPrice(orderPrice));
				else
				  text = string.Format(newOrderName, Math.Abs(qnt), FormatPrice(orderPrice));
				
			    AddOrderLine(orderPrice, tag, text, textColor, backColor, Color.Gray, chartTraderOrderInfo, false);
			}
			canvas.Invalidate();
		}
		
		/// <summary>
		/// Hook that is empty here, for derived strategies to act when an order is placed from the
		/// chart.
		/// </summary>
		internal virtual void ChartTraderOrderPlaced(int mode, double price, string newOrderName, bool change)
		{
			
		}
		
		/// <summary>
		/// Builds a ChartTraderLine and a ChartTraderText at the price value and adds both to the
		/// canvas. Both carry chartTraderOrderInfo, so the drawn objects stay linked to the orders
		/// they stand for.
		/// </summary>
		private void AddOrderLine(double	value, string	tag, string	text, Color colorText, Color colorBkText, Color drawRTOrders_LineColor, ChartTraderOrderInfo chartTraderOrderInfo, bool drawCancelBox)
		{
			int w = drawRTOrders_width;
			int x = drawRTOrders_LineLength;
			
			ChartTraderLine line = new ChartTraderLine("TAG:" + tag, canvas.po.ToBars(x+1), value, canvas.po.ToBars(-100), value, Color.FromArgb(128, drawRTOrders_LineColor),
			                                           DashStyle.Solid, w, drawCancelBox);
			line.ClipMode = NinjaTrader.Indicator.PlotObjects.ClipMode.ChartArea;
			line.ChartTraderOrderInfo = chartTraderOrderInfo;
			ChartTraderText chartTraderText = new ChartTraderText("TEXT:" + tag, "   " + text + "   ", chartTraderTextFont, StringAlignment.Far, canvas.po.ToBars(x),
			                                                      value, colorText, Color.Black, colorBkText, 10);
			chartTraderText.ChartTraderOrderInfo = chartTraderOrderInfo;
			// When an object with the same tag already exists, its plottingBounds are copied to
			// the new object, so the replacement keeps the bounds the old one already had.
			NinjaTrader.Indicator.PlotObjects.IPO line_o = canvas.po.GetDrawObject(line.Tag);
			if (line_o!=null && line_o is ChartTraderLine)
		    {
				line.plottingBounds = ((ChartTraderLine)line_o).plottingBounds;
			}
			NinjaTrader.Indicator.PlotObjects.IPO chartTraderText_o = canvas.po.GetDrawObject(chartTraderText.Tag);
			if (chartTraderText_o!=null && chartTraderText_o is ChartTraderText)
		    {
				chartTraderText.plottingBounds = ((ChartTraderText)chartTraderText_o).plottingBounds;
			}
			
			canvas.po.Add(line);
			canvas.po.Add(chartTraderText);
			
			return;
		}
		
		/// <summary>
		/// Returns the signed quantity still open on a live order. Buy and BuyToCover count as
		/// positive and every other action as negative. Orders that are not Working, PartFilled or
		/// Accepted count as 0. For example, a Sell of 3 with 1 filled gives (3-1)*-1 = -2.
		/// </summary>
		private int GetOrderQnt(IOrder order)
		{
			if (order.OrderState == NinjaTrader.Cbi.OrderState.Working || order.OrderState == NinjaTrader.Cbi.OrderState.PartFilled || order.OrderState == NinjaTrader.Cbi.OrderState.Accepted)
			{
				return (order.Quantity - order.Filled) * ((order.OrderAction == OrderAction.BuyToCover || order.OrderAction == OrderAction.Buy) ? 1 : -1);
				
			}
			return 0;
		}
		
		/// <summary>
		/// Adds one order to the totals by price tick. Null orders and orders with no remaining
		/// quantity are skipped.
		/// </summary>
		private void UpdateOrderQnt(Dictionary<string, ChartTraderOrderInfo> rtOrderList, IOrder order, TradeInfo tradeInfo, ChartTraderOrderType chartTraderOrderType)
		{
			if (order!=null)
			{
				var price = GetOrderPrice(order);

				// Rounds the price to whole ticks for the key. For example, 4500.25 with TickSize
				// 0.25 gives key "18001".
				var key = ((int)Math.Round(price/TickSize)).ToString();
				var orderQnt = GetOrderQnt(order);
				if (orderQnt!=0)
				{
					if (!rtOrderList.ContainsKey(key))
					{
						log("UPDATE: Set {3} {2} qnt = {0} , order {1} price {2}", orderQnt, order, price, key);
						rtOrderList[key] = new ChartTraderOrderInfo( orderQnt, tradeInfo, chartTraderOrderType, price);
					} else
					{
						log("UPDATE: {4} {3} Increment from {0} qnt = {1} , order {2}", rtOrderList[key], orderQnt, order, FormatPrice(rtOrderList[key].price), key);
						// A second order at the same tick adds its signed quantity and its type. A
						// buy limit of 2 and a sell stop of 1 at the same price give a total of 1.
						rtOrderList[key].qnt += orderQnt;
						rtOrderList[key].list.Add(new ChartTraderOrder{ tradeInfo=tradeInfo, orderType=chartTraderOrderType});
					}
				}
			}
			
		}
		
		/// <summary>
		/// Limit orders use their limit price, and Stop and StopLimit orders use their stop price.
		/// Any other order type is left as NaN before rounding.
		/// </summary>
		private double GetOrderPrice(IOrder order)
		{
			double orderPrice = double.NaN;
			if (order.OrderType == NinjaTrader.Cbi.OrderType.Limit)
                orderPrice = order.LimitPrice;
            else if (order.OrderType == NinjaTrader.Cbi.OrderType.StopLimit || order.OrderType == NinjaTrader.Cbi.OrderType.Stop)
                orderPrice = order.StopPrice;
			orderPrice = RoundPrice(orderPrice);
			return orderPrice;
		}
		
		/// <summary>
		/// Places a protective stop for the filled part of an entry. It only does so when more has
		/// filled than the order's covered count and a stop value has been set.
		/// </summary>
		private void ApplyStopOrder(TradeInfo info)
        {
            int barsInProgressIndex = ((FinalOrder)info.Order).barsInProgressIndex;
            int covered = ((FinalOrder)info.Order).covered;

			log("MMDBG: ApplyStopOrder covered {0} {1} {2} {3}", covered, info.Order.Filled - covered, info.stop_value, info);
					
            if (info.Order!=null && (info.Order.Filled - covered > 0 && !double.IsNaN(info.stop_value)))
            {

                // dir is +1 for a Buy entry and -1 otherwise, so the tick offsets fall below a
                // long entry and above a short one.
                int dir = (info.Order.OrderAction == OrderAction.Buy ? 1 : -1);
                double stop;
                if (info.stop_calculationMode == CalculationMode.Price)
                    stop = info.stop_value;
                else
                    stop = info.Order.AvgFillPrice - dir * info.stop_value * TickSize;
				
                stop = RoundPrice(stop);
                double limit = RoundPrice(stop - dir * info.stop_limitValue * TickSize);

                log("Apply stop orders Stop:{0} Limit:{1} Avg {2} SValue {3} {4}", stop, limit, info.Order.AvgFillPrice, info.stop_value, info);

                IOrder stopOrder = null;

                // A stop-limit is used when that option is on and the strategy is either running
                // live or the limit equals the stop. Otherwise a plain stop is sent.
                if (managedStopAndTarget_StopLoss_UseStopLimit && (!Historical || limit == stop))
				{
					if (info.Order.OrderAction == OrderAction.Buy)
                        stopOrder = self_ExitLongStopLimit(barsInProgressIndex, true, info.Order.Filled, limit, stop, info.Order.Name + "-Stop", info.Order.Name);
                    else
                        stopOrder = self_ExitShortStopLimit(barsInProgressIndex, true, info.Order.Filled, limit, stop, info.Order.Name + "-Stop", info.Order.Name);
					
				} else
				{
					
					if (info.Order.OrderAction == OrderAction.Buy)
	                    stopOrder = self_ExitLongStop(barsInProgressIndex, true, info.Order.Filled, stop, info.Order.Name + "-Stop", info.Order.Name);
	                else
	                    stopOrder = self_ExitShortStop(barsInProgressIndex, true, info.Order.Filled, stop, info.Order.Name + "-Stop", info.Order.Name);
				}
                // The stop is stored by its Token on the entry's TradeInfo, where
                // UpdateDrawRTOrders later reads it, and then it is passed to OnNewOrder with the
                // stop flag set.
                info.StopOrders[stopOrder.Token] = stopOrder;
                OnNewOrder(stopOrder, info, true);
            }
        }
		/// <summary>
		/// Places a profit-target limit order for the filled part of an entry, under the same fill
		/// and covered rules as the stop.
		/// </summary>
		internal virtual void ApplyTargetOrder(TradeInfo info)
        {
            int barsInProgressIndex = ((FinalOrder)info.Order).barsInProgressIndex;
            int covered = ((FinalOrder)info.Order).covered;


            if (info.Order!=null && ((info.Order.Filled - covered > 0) && !double.IsNaN(info.target_value)))
            {
                int dir = (info.Order.OrderAction == OrderAction.Buy ? 1 : -1);
                double target;
                if (info.target_calculationMode == CalculationMode.Price)
                    target = info.target_value;
                else
                    target = info.Order.AvgFillPrice + dir * info.target_value * TickSize;
				
				
                target = RoundPrice(target);
                log("Apply target orders Limit:{0} CalcMode:{1} Target Value:{2} Order:{3}", target, info.target_calculationMode, info.target_value, info);
				
				
                IOrder targetOrder = null;

                if (info.Order.OrderAction == OrderAction.Buy)
                    targetOrder = self_ExitLongLimit(barsInProgressIndex, true, info.Order.Filled, target, info.Order.Name + "-Target", info.Order.Name);
                else
                    targetOrder = self_ExitShortLimit(barsInProgressIndex, true, info.Order.Filled, target, info.Order.Name + "-Target", info.Order.Name);

                info.TargetOrders[targetOrder.Token] = targetOrder;
                OnNewOrder(targetOrder, info, false);
            }
        }
		
        /// <summary>
        /// Places both the stop and the target for the named entry. It does so only in managed mode
        /// and only when that entry is in orderList.
        /// </summary>
        private void ApplyStopAndTarget(string name)
        {
			TradeInfo info; 
            if (managedStopAndTarget && orderList.TryGetValue(name, out info))
            {
                log("ApplyStopAndTarget: {0} {1}", name, info);
                ApplyStopOrder(info);
				ApplyTargetOrder(info);
            }
        }
		
		
        protected virtual void _SetStopLoss(string entryName, CalculationMode calculationMode, double value, double stop_limitValue)
        {
			TradeInfo info; 
			// The settings are stored on the entry so that a later ApplyStopAndTarget reuses them.
			// An unknown entry name stores nothing, and in managed mode places nothing.
			if (orderList.TryGetValue(entryName, out info))
            {
				info.stop_calculationMode = calculationMode;
				info.stop_value = value;
				info.stop_limitValue = stop_limitValue;
			}
			
			if (managedStopAndTarget)
			{
				log("_SetStopLoss {0}", info);

				if (info != null)
					ApplyStopOrder(info);
			} else
			{
			
				// In unmanaged mode the platform's own SetStopLoss takes the request, and
				// stop_limitValue is only stored.
				SetStopLoss(entryName, calculationMode, value, false);
			}

		}
        /// <summary>
        /// Stores the target settings on the entry and places the order the same way _SetStopLoss
        /// does. The reason is only written to the log.
        /// </summary>
        protected virtual void _SetProfitTarget(string entryName, CalculationMode calculationMode, double value, string reason)
        {
			TradeInfo info; 
			if (orderList.TryGetValue(entryName, out info))
            {
				info.target_calculationMode = calculationMode;
				info.target_value = value;
			}
			
			if (managedStopAndTarget)
			{
				log("_SetProfitTarget {0} {1} {2} [{3}]", entryName, value, info, reason);

				if (info != null)
					ApplyTargetOrder(info);
			} else
			{
				log("SetProfitTarget {0} {1} {2} [{3}]", entryName, calculationMode, value, reason);
				SetProfitTarget(entryName, calculationMode, value);
			}

		}
		
        /// <summary>
        /// For each matching entry that is still an unfilled, uncancelled limit order, checks
        /// whether the bar reached the limit price while the close moved past it away from the fill
        /// side.
        /// </summary>
        public void DoChaseIfTouched(string entryName, int maxTrail, int cancelAfter)
        {
            foreach (TradeInfo info in orderList.Values)
            {
                if (MatchEntry(entryName, info))
                {
                    if (info.Order != null && info.Order.OrderType == NinjaTrader.Cbi.OrderType.Limit)
                    {
                        if (info.Order.OrderState != NinjaTrader.Cbi.OrderState.Filled && info.Order.OrderState != NinjaTrader.Cbi.OrderState.PendingCancel && info.Order.OrderState != NinjaTrader.Cbi.OrderState.Cancelled && info.Order.OrderState != NinjaTrader.Cbi.OrderState.Rejected)
                        {
                            int dir = (info.Order.OrderAction == OrderAction.Buy ? 1 : -1);
                            double close = Close[0];
                            if (Compare(LowHigh(dir)[0], info.Order.LimitPrice) * dir <= 0 && Compare(close, info.Order.LimitPrice) * dir > 0)
                            {
                                // While the close is still within maxTrail ticks of the first
                                // limit price, the remaining quantity is sent again at the close
                                // under the same name. For a long with EntryLimitPrice 100,
                                // TickSize 0.25 and maxTrail 4, this holds up to a close of
                                // 101.00.
                                if (maxTrail != 0 && Compare(close, info.EntryLimitPrice + dir * maxTrail * TickSize) * dir <= 0)
                                {
                                    log("Chase entry order Low:{0} Close:{1} {2}", LowHigh(dir)[0], close, info.Order);
                                    if (dir > 0)
                                        self_EnterLongLimit(info.BarsInProgress, info.Order.LiveUntilCancelled, info.Order.Quantity - info.Order.Filled, close, info.Order.Name);
                                    else
                                        self_EnterShortLimit(info.BarsInProgress, info.Order.LiveUntilCancelled, info.Order.Quantity - info.Order.Filled, close, info.Order.Name);
                                }
                                else if (cancelAfter != 0 && Compare(close, info.EntryLimitPrice + dir * cancelAfter * TickSize) * dir >= 0)
                                {
                                    log("Cancel entry order, Price went to far Low:{0} Close:{1} {2}", LowHigh(dir)[0], close, info.Order);
                                    self_CancelOrder(info.Order);
                                }
                            }
                        }

                    }
                }
            }

        }

        /// <summary>
        /// True only when a marker file exists at a fixed local path. The check runs on every call.
        /// </summary>
        protected static bool LocalDebugMode()
        {
            return new System.IO.FileInfo(@"C:\logging\debug.txt").Exists;
        }

        protected bool LocalMachine()
        {
            return NinjaTrader.Cbi.License.MachineId == _devMachineId && Environment.MachineName == "DEVBOX";
        }

        /// <summary>
        /// Returns 1 for a bar that closed above its open, -1 for one that closed below, and 0 when
        /// open equals close.
        /// </summary>
        public int GetBarSign(int barsAgo)
        {
            if (Open[barsAgo] > Close[barsAgo])
                return -1;
            if (Open[barsAgo] < Close[barsAgo])
                return 1;
            return 0;
        }
        /// <summary>
        /// Maps the MAType value to the matching built-in indicator on dataSeries. Any value not
        /// listed returns null.
        /// </summary>
        public NinjaTrader.Indicator.Indicator getMA(IDataSeries dataSeries, MAType type, int length)
        {
            switch (type)
            {
                case MAType.SMA:
                    return SMA(dataSeries, length);
                case MAType.EMA:
                    return EMA(dataSeries, length);
                case MAType.HMA:
                    return HMA(dataSeries, length);
                case MAType.WMA:
                    return WMA(dataSeries, length);
                case MAType.LinReg:
                    return LinReg(dataSeries, length);
                case MAType.TEMA:
                    return TEMA(dataSeries, length);
                case MAType.ZLEMA:
                    return ZLEMA(dataSeries, length);
            }

            return null;

        }

        /// <summary>
        /// Sends a "Break" message to the data box only on the bar whose time equals the given time
        /// to the second.
        /// </summary>
        protected void BreakOnDate(int year, int month, int day, int hour, int min, int sec)
        {
            if (Time[0] == new DateTime(year, month, day, hour, min, sec))
                dataBox("Break", "{0} cb {1}", Time[0], CurrentBar);
        }

        /// <summary>
        /// Turns two times of day into full dates for the current trading day. If the begin falls
        /// before the current session's begin, both move forward a day. If the end is earlier than
        /// the begin, the window crosses midnight, so the end moves forward a day. For example,
        /// 22:00 to 02:00 ends at 02:00 on the next day.
        /// </summary>
        protected void GetSessionDates(TimeSpan _timeBegin, TimeSpan _timeEnd, out DateTime sessionBegin, out DateTime sessionEnd)
        {
            DateTime currentBegin, currentEnd;

            Bars.Session.GetNextBeginEnd(Time[0], out currentBegin, out currentEnd);

            DateTime currentTradingDay = Bars.GetTradingDayFromLocal(Time[0]);

            sessionBegin = currentTradingDay.Add(_timeBegin);
            sessionEnd = currentTradingDay.Add(_timeEnd);

            if (sessionBegin < currentBegin )
            {
                sessionBegin = sessionBegin.AddDays(1);
                sessionEnd = sessionEnd.AddDays(1);
            }

            if (sessionEnd < sessionBegin)
                sessionEnd = sessionEnd.AddDays(1);
        }
		internal void CalcOpenRange(OpenRange openRange)
        {
			DateTime prevSessionBegin, prevSessionEnd;
            DateTime prevSessionBegin2, prevSessionEnd2;

            // Session bounds for the current bar and for the bar before it. The previous bar's
            // session is needed to tell whether the window has already passed.
            Bars.Session.GetNextBeginEnd(Time[0], out prevSessionBegin, out prevSessionEnd);
            Bars.Session.GetNextBeginEnd(Time[1], out prevSessionBegin2, out prevSessionEnd2);

            double low = openRange.Low;
            double high = openRange.High;
			DateTime orTimeBegin;
            DateTime orTimeEnd;
            orTimeBegin = prevSessionBegin.Date.Add(openRange.TimeBegin);
            orTimeEnd = prevSessionBegin.Date.Add(openRange.TimeEnd);

            // If OR time is before the session, OR is the next period
            if (orTimeBegin < prevSessionBegin && orTimeBegin < prevSessionBegin2 && orTimeEnd < prevSessionBegin)
            {
                orTimeBegin = orTimeBegin.AddDays(1);
                orTimeEnd = orTimeEnd.AddDays(1);
            }

            // The window crosses midnight, for example 23:00 to 01:00. If the bar is still in the
            // early hours, or the previous bar had not reached the begin, the window started the
            // day before. Otherwise it ends the next day.
            if (orTimeEnd <= orTimeBegin)
            {
                if (Time[0] <= orTimeEnd || Time[1] <= orTimeBegin)
                    orTimeBegin = orTimeBegin.AddDays(-1);
                else
                    orTimeEnd = orTimeEnd.AddDays(1);
            }

            // If Session Begin
            if (Time[0] > orTimeBegin && orTimeBegin != openRange.lastSessionORBegin)
            {
				openRange.CallRangeReset();
				
                // The range that just ended is kept as PrevHigh and PrevLow, unless it was never
                // formed.
                if (high != Double.MinValue)
                {				
					openRange.PrevHigh = high;
					openRange.PrevLow = low;
				}
                high = Double.MinValue;
                if (TimeGE(orTimeEnd.TimeOfDay))
                {
                    if (Time[0].Date == orTimeEnd.Date)
                    {
                        // Bar 0 is skipped while it is still forming, which is when calculation is
                        // per tick and the strategy is live.
                        int i = CalculateOnBarClose || Historical ? 0 : 1;
                        high = Double.MinValue;
                        low = Double.MaxValue;
						int lowestBarX =0;
                        // Scans from the newest bar back to the oldest. Only the bar at index 0
                        // may lie after orTimeEnd. A bar past the window at any higher index
                        // leaves high at Double.MinValue and stops the scan.
                        while (i < CurrentBar)
                        {
                            if (Time[i] > orTimeBegin)
                            {
                                if (Time[i] <= orTimeEnd)
                                {
                                    high = Math.Max(high, High[i]);
                                    low = Math.Min(low, Low[i]);
									lowestBarX = i;
                                }
                                else
                                    if (i > 0)
                                    {
                                        high = Double.MinValue;	// NOT YET FORMED
                                        break;
                                    }
                            }
                            i++;
                        }

                        // Marks this window as done, so later bars of the same window skip the
                        // reset and the scan.
                        openRange.lastSessionORBegin = orTimeBegin;
                        // DRAW BARCOLOR SECTION	
                        if (high != Double.MinValue && openRange.ShowGraphics && !openRange.AreaColor.IsEmpty)
                        {
                            // lowestBarX is the oldest bar found in the window, so the rectangle
                            // spans from it to the current bar.
                            canvas.po.DrawRectangle(openRange.Id + ".final." + openRange.lastSessionORBegin.ToString(), 0, high, lowestBarX, low, Color.Empty, openRange.AreaColor, 2);
                        }
                        // END DRAW BARCOLOR SECTION	

						openRange.SessionStartBar = CurrentBar - lowestBarX;
						
                    }
                }
            }

            // RESET THE CANVAS LINES
            if (high != Double.MinValue  && openRange.ShowGraphics)
            {
				canvas.po.DrawLine(openRange.Id + "final.high" + openRange.lastSessionORBegin.ToString(), (CurrentBar - openRange.SessionStartBar),  high, 0, high,  openRange.HighLine);
				canvas.po.DrawLine(openRange.Id + "final.low" + openRange.lastSessionORBegin.ToString(), (CurrentBar - openRange.SessionStartBar), low, 0, low,  openRange.LowLine);
            }

            // Written back each call so the next call starts from this state. A high of
            // Double.MinValue means the range is not formed yet.
            openRange.Low = low;
            openRange.High = high;

        }

        
        
    }
}
