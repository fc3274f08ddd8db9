/*
 * Submits entry orders and manages the stop loss and profit target of each tracked entry, and
 * keeps running profit and loss counters. The TradeSignal overloads set shared fields:
 * tradeSignal, EntryOrderType and the long and short limit prices. SubmitOrders and SubmitOrder
 * read those fields and pass them to _EnterLong or _EnterShort. _EnterShort records a TradeInfo in
 * orderList under the order name, submits the entry, then attaches a stop and a target. The stop
 * and target methods walk orderList, pick entries with MatchEntry, and call SafeSetStopLoss or
 * _SetProfitTarget. UpdateDailyPnL and updatePnL fold newly closed trades from
 * Performance.AllTrades into daily and total counters, and reset the daily values once a session
 * ends.
 */
using System.CodeDom;
using System.Collections.Generic;
using System.Web;
using NinjaTrader.MyScript;
using NinjaTrader.Strategy;
using NinjaTrader.Cbi;
using NinjaTrader.Indicator;
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using NinjaTrader.Gui.Chart;
using System.Web.Services;

namespace NinjaTrader.Strategy
{
	public abstract partial class FinalStrategy : Strategy
	{
		/// <summary>
		/// In ATM mode an entry is submitted only on real-time bars, so historical bars send
		/// nothing. Otherwise up to three entries, indexed 1 to 3, are sent for the chosen side,
		/// and _EnterShort skips any entry whose quantity is zero.
		/// </summary>
		protected virtual void SubmitOrders(bool isLong)
		{
			
			if(this.atmMode)
			{
				if (!Historical)
				{
					// Two separate ids are generated, one for the ATM strategy and one for its
					// entry order. They are stored only when AtmStrategyCreate returns true.
					string atmStrategyId = GetAtmStrategyUniqueId();
					string newOrderId = GetAtmStrategyUniqueId();
					// Market, Limit and StopLimit map to the same platform order types, and any
					// other entry type, such as StopMarket, maps to Stop. The side's limit price
					// and stop price are passed whatever the order type.
					if (AtmStrategyCreate(isLong ? OrderAction.Buy : OrderAction.SellShort, EntryOrderType == EEntryOrderType.Market ? OrderType.Market : EntryOrderType == EEntryOrderType.Limit ? OrderType.Limit : EntryOrderType == EEntryOrderType.StopLimit ? OrderType.StopLimit : OrderType.Stop, isLong ? longLimitPrice : shortLimitPrice, isLong ? longStopPrice : shortStopPrice, TimeInForce, newOrderId, ATMStrategyName, atmStrategyId))
					{
						// Sets the above strategy as the active strategy.
						this.ATM_strategyId=atmStrategyId;
						this.ATM_orderId=newOrderId;
						log("Submited ATM Strategy: {0} {1} {2} Limit:{3} Stop:{4} tif {5} order {6} strategy {7}", ATMStrategyName, isLong?OrderAction.Buy:OrderAction.SellShort, EntryOrderType, isLong?longLimitPrice:shortLimitPrice, isLong?longStopPrice:shortStopPrice, TimeInForce, newOrderId, atmStrategyId);
					}
				}
			}
			else
			{
				if(isLong)
				{
					// A useTarget value of zero falls back to the configured target. For example,
					// useTarget1 = 0 with target1 = 8 gives 8 ticks, while useTarget1 = 12 gives
					// 12.
					SubmitOrder(1, 1, useTarget1==0?target1:useTarget1, initialTarget1, target1Qnt);
					SubmitOrder(1, 2, useTarget2==0?target2:useTarget2, initialTarget2, target2Qnt);
					SubmitOrder(1, 3, useTarget3==0?target3:useTarget3, initialTarget3, target3Qnt);
				}
				else
				{
					SubmitOrder(-1, 1, useTarget1==0?target1:useTarget1, initialTarget1, target1Qnt);
					SubmitOrder(-1, 2, useTarget2==0?target2:useTarget2, initialTarget2, target2Qnt);
					SubmitOrder(-1, 3, useTarget3==0?target3:useTarget3, initialTarget3, target3Qnt);
				}
			}
		}
		
		/// <summary>
		/// Sends one entry with explicit parameters. MultipleEntryCount is increased once per call,
		/// whether or not the order was accepted.
		/// </summary>
		protected virtual void SubmitOrders(EEntryOrderType EntryOrderType, bool liveUntilCancelled, int index, bool isLong, double stopPrice, double limitPrice, double initialStopLoss, int target, double initialTarget, int qnt)
		{
			if(isLong)
				_EnterLong(EntryOrderType, liveUntilCancelled, index, stopPrice, limitPrice, initialStopLoss, target, initialTarget, qnt);
			else
				_EnterShort(EntryOrderType, liveUntilCancelled, index, stopPrice, limitPrice, initialStopLoss, target, initialTarget, qnt);
			MultipleEntryCount++;
		}
		
		internal bool SetTarget(string entryName, double targetPrice)
		{
			return SetTarget(entryName, targetPrice, "Unknown");
		}
		
		/// <summary>
		/// Works only while a position is open and useStopandTarget is set. Every matching entry
		/// gets the rounded price, and its TargetPrice is overwritten. Returns true if at least one
		/// entry matched.
		/// </summary>
		internal bool SetTarget(string entryName, double targetPrice, string reason)
		{
			log("FinalStrategy.SetTarget {0} {1} reason {2}", entryName, targetPrice, reason);
			targetPrice=RoundPrice(targetPrice);
			var ret = false;
			if (this.CurrentPosition.MarketPosition!=MarketPosition.Flat && useStopandTarget)
			{
				foreach (TradeInfo tradeInfo in orderList.Values)
				{
					if(MatchEntry(entryName, tradeInfo))
					{
						_SetProfitTarget(tradeInfo.Name, CalculationMode.Price, targetPrice, reason);
						tradeInfo.TargetPrice = targetPrice;
						ret = true;
					}
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Moves a target only toward the entry price, or sets it when none is recorded. Long:
		/// existing 105, new 103 gives 105 &gt; 103, so it moves. Short: existing 95, new 97 gives
		/// -95 &gt; -97, so it moves.
		/// </summary>
		internal bool SqueezeTarget(string entryName, double targetPrice, string reason)
		{
			log("FinalStrategy.SqueezeTarget {0} {1} reason {2}", entryName, targetPrice, reason);
			targetPrice=RoundPrice(targetPrice);
			var ret = false;
			if (this.CurrentPosition.MarketPosition!=MarketPosition.Flat && useStopandTarget)
			{
				foreach (TradeInfo tradeInfo in orderList.Values)
				{
					if(MatchEntry(entryName, tradeInfo))
					{
						//already has target that is closer to entry then the targetPrice
						int sign = tradeInfo.MarketPosition == MarketPosition.Long ? +1 : -1;
						var name = tradeInfo.Name;
						if(Double.IsNaN(tradeInfo.TargetPrice) || tradeInfo.TargetPrice * sign > targetPrice * sign)
						{
							_SetProfitTarget(name, CalculationMode.Price, targetPrice, reason);
							tradeInfo.TargetPrice = targetPrice;
							ret = true;
						}
					}
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Returns true if any matching entry order is still Working, PartFilled or PendingReplace.
		/// Entries whose Order is null are skipped.
		/// </summary>
		internal bool PendingEntry(string entryName)
		{
			foreach(var tradeInfo in orderList.Values)
			{
				if(MatchEntry(entryName, tradeInfo) && tradeInfo.Order != null)
				{
					if(tradeInfo.Order.OrderState == OrderState.Working || tradeInfo.Order.OrderState == OrderState.PartFilled)
						return true;
					if(tradeInfo.Order.OrderState == OrderState.PendingReplace)
						return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Entry orders are cancelled by name through CancelPendingOrders. Stop and target orders
		/// are cancelled one by one from the TradeInfo's dictionaries. Any other order type does
		/// nothing.
		/// </summary>
		internal virtual void CancelOrder(TradeInfo tradeInfo, ChartTraderOrderType orderType, string reason)
		{
			if(orderType == ChartTraderOrderType.Entry)
			{
				CancelPendingOrders(tradeInfo.Name, reason);
			}
			else if(orderType == ChartTraderOrderType.Stoploss)
			{
				foreach (IOrder stopLoss in tradeInfo.StopOrders.Values)
				{
					log("Cancel stop loss {0}", stopLoss);
					self_CancelOrder(stopLoss);
				}
		   }
		   else if (orderType == ChartTraderOrderType.Target)
		   {
				foreach (IOrder target in tradeInfo.TargetOrders.Values)
				{
					log("Cancel targets {0}", target);
					self_CancelOrder(target);
				}
			}
		}
		
		/// <summary>
		/// Rebuilds an entry at a new price. It loads the shared entry, stop, target and quantity
		/// fields from the TradeInfo, then replays executeSignals with fixedName_ForChangeOrder set
		/// to the existing order name. tradeInfo.Order must be set.
		/// </summary>
		internal virtual void ChangeEntry(TradeInfo tradeInfo, double newPrice, string reason)
		{
			var order = tradeInfo.Order;
			var orderType = order.OrderType;
			// A StopLimit keeps its stop-to-limit gap. Stop 100 and limit 99.5 give an offset of
			// 0.5, so a new price of 102 yields stop 102 and limit 101.5.
			double limitStopOffset = 0;
			if(orderType == OrderType.StopLimit)
			{
				limitStopOffset = order.StopPrice - order.LimitPrice;
			}
			// Buy maps to Long, and any other action maps to Short.
			tradeSignal = order.OrderAction == OrderAction.Buy ? MarketPosition.Long : MarketPosition.Short;
			if(orderType == OrderType.Limit)
			{
				EntryLimitPrice = newPrice;
			}
			else if (orderType == OrderType.Stop)
			{
				EntryStopPrice = newPrice;
			}
			else if (orderType == OrderType.StopLimit)
			{
				EntryStopPrice = newPrice;
				EntryLimitPrice = newPrice - limitStopOffset;
			}
			// In Price mode stop_value is copied as an absolute price. In tick mode it is
			// truncated to int, and NaN becomes 0.
			if(tradeInfo.stop_calculationMode == CalculationMode.Price)
			{
				initialStopLoss = tradeInfo.stop_value;
			}
			else
			{
				if(Double.IsNaN(tradeInfo.stop_value))
					stopLoss = 0;
				else
					stopLoss = (int)tradeInfo.stop_value;
			}
			// Handled the same way as the stop: an absolute price in Price mode, otherwise whole
			// ticks with NaN giving 0.
			if(tradeInfo.target_calculationMode == CalculationMode.Price)
			{
				initialTarget = tradeInfo.target_value;
			}
			else
			{
				if(Double.IsNaN(tradeInfo.target_value))
					target1 = 0;
				else
					target1 = (int)tradeInfo.target_value;
			}
			// The whole quantity goes to the first target slot and the other slots are zeroed, so
			// the replay submits one entry.
			target1Qnt = tradeInfo.Qnt;
			target2Qnt=0;
			target3Qnt=0;
			target4Qnt=0;
			
			log("Change Entry {0} {1}/{2} {3}/{4} {5}/{6} Qnt:{7} {8} {9} {10}", initialStopLoss, target1, initialTarget1, target2, initialTarget2, target3, initialTarget3, target1Qnt, target2Qnt, target3Qnt, tradeInfo.Name);
			MultipleEntryCount++;
			//we are doing change order, lets simulate that we got exactly same signal. in this way we avoid adding targets etc. to the order.
			this.fixedName_ForChangeOrder = order.Name;
			// The finally block clears the fixed name even if executeSignals throws, so later
			// signals get fresh names.
			try
			{
				executeSignals();
			}
			finally
			{
				this.fixedName_ForChangeOrder = null;
			}
		}
		
		/// <summary>
		/// Returns the first matching entry that still holds a position, in orderList enumeration
		/// order, or null if there is none.
		/// </summary>
		internal TradeInfo GetCurrentTrade(string entryName)
		{
			foreach (TradeInfo tradeInfo in orderList.Values)
			{
				if(MatchEntry(entryName, tradeInfo) &&  tradeInfo.TotalMarketPosition!=MarketPosition.Flat)
				{
					return tradeInfo;
				}
			}
			return null;
		}
		
		/// <summary>
		/// True if any matching entry has already been moved to break-even.
		/// </summary>
		internal bool GetMovedToBE(string entryName)
		{
			foreach (TradeInfo tradeInfo in orderList.Values)
			{
				if(MatchEntry(entryName, tradeInfo) &&  tradeInfo.MovedToBE)
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Passing Flat acts as a wildcard and returns every matching entry whatever its position.
		/// </summary>
		internal IList<TradeInfo> CurrentLiveOrders(string entryName, MarketPosition position)
		{
			var retval = new List<TradeInfo>();
			foreach (TradeInfo tradeInfo in orderList.Values)
			{
				if(MatchEntry(entryName, tradeInfo))
				{
					if(tradeInfo.TotalMarketPosition == position || position == MarketPosition.Flat)
						retval.Add(tradeInfo);
				}
			}
			return retval;
		}
		
		/// <summary>
		/// Computes a fill-weighted average price. For example, 2 filled at 100 and 1 at 103 give
		/// (200 + 103) / 3 = 101. Returns NaN when nothing has filled.
		/// </summary>
		internal double GetEntryAvgFillPrice(string entryName)
		{
			double avgFillPriceSum = 0;
			int totalFilled = 0;
			foreach (TradeInfo tradeInfo in orderList.Values)
			{
				if(MatchEntry(entryName, tradeInfo) && tradeInfo.Order != null)
				{
					avgFillPriceSum+=tradeInfo.Order.AvgFillPrice * tradeInfo.Order.Filled;
					totalFilled+=tradeInfo.Order.Filled;
				}
			}
			if(totalFilled == 0)
				return Double.NaN;
			return avgFillPriceSum / totalFilled;
		}
		
		internal bool SetStop(string entryName, double stopPrice, string reason)
		{
			return SetStop(entryName, stopPrice, reason, true);
		}
		
		/// <summary>
		/// Does not compare with the current stop, and returns true for every match even if
		/// SafeSetStopLoss changes nothing.
		/// </summary>
		internal bool SetStop(string entryName, double stopPrice, string reason, bool safe)
		{
			stopPrice=RoundPrice(stopPrice);
			var ret = false;
			if (this.CurrentPosition.MarketPosition!=MarketPosition.Flat && useStopandTarget)
			{
				
				foreach (TradeInfo tradeInfo in orderList.Values)
				{
					
					if(MatchEntry(entryName, tradeInfo))
					{
						SafeSetStopLoss(tradeInfo, stopPrice, reason, safe);
						ret = true;
					}
				}
			}
			return ret;
		}
		
		/// <summary>
		/// The stop is set to the average fill price plus sign × beOffset × TickSize. Long: fill
		/// 100, beOffset 2, TickSize 0.25 gives 100.5, and a short gives 99.5. MovedToBE limits
		/// each entry to one move.
		/// </summary>
		internal bool MoveBE(string entryName, int beOffset)
		{
			var ret = false;
			if (this.CurrentPosition.MarketPosition!=MarketPosition.Flat && useStopandTarget)
			{
				foreach (TradeInfo tradeInfo in orderList.Values)
				{
					if(MatchEntry(entryName, tradeInfo) && !tradeInfo.MovedToBE)
					{
						int sign = tradeInfo.MarketPosition == MarketPosition.Long ? 1 : -1;
						double stopPrice = RoundPrice(tradeInfo.Order.AvgFillPrice + sign * beOffset * TickSize);
						log("MoveBE, move stop to {0}", stopPrice);
						SafeSetStopLoss(tradeInfo, stopPrice, "MoveToBE", true);
						tradeInfo.MovedToBE = true;
						ret = true;
					}
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Sets the target in ticks from the entry. TradeInfo.TargetPrice is left as it was.
		/// </summary>
		internal bool ChangeTarget(string entryName, int target)
		{
			var ret = false;
			if (this.CurrentPosition.MarketPosition!=MarketPosition.Flat && useStopandTarget)
			{
				foreach (TradeInfo tradeInfo in orderList.Values)
				{
					if(MatchEntry(entryName, tradeInfo))
					{
						_SetProfitTarget(tradeInfo.Name, CalculationMode.Ticks, target, "Change");
						ret = true;
					}
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Sets the target as an absolute price. Like the tick overload, it leaves
		/// TradeInfo.TargetPrice unchanged.
		/// </summary>
		internal bool ChangeTarget(string entryName, double targetPrice)
		{
			targetPrice=RoundPrice(targetPrice);
			var ret = false;
			if (this.CurrentPosition.MarketPosition!=MarketPosition.Flat && useStopandTarget)
			{
				foreach (TradeInfo tradeInfo in orderList.Values)
				{
					if(MatchEntry(entryName, tradeInfo))
					{
						_SetProfitTarget(tradeInfo.Name, CalculationMode.Price, targetPrice, "Change");
						ret = true;
					}
				}
			}
			return ret;
		}
		
		internal bool TightStopLoss(string entryName, double stopPrice, string reason)
		{
			return TightStopLoss(entryName, stopPrice, reason, true);
		}
		
		/// <summary>
		/// In ATM mode it returns true without touching any order. Otherwise it only ratchets the
		/// stop: a long stop can only rise and a short stop can only fall. Long: current 98 and new
		/// 99 sets 99, while new 97 keeps 98 and makes no call. A NaN current stop fails both
		/// comparisons, so nothing is set.
		/// </summary>
		internal bool TightStopLoss(string entryName, double stopPrice, string reason, bool safe)
		{
			if (this.atmMode)
			{					
				return true;
			}
			
			
			stopPrice=RoundPrice(stopPrice);
			var ret = false;
			if (this.CurrentPosition.MarketPosition!=MarketPosition.Flat && useStopandTarget)
			{
				foreach (TradeInfo tradeInfo in orderList.Values)
				{
					if(CurrentBar==3845)
					log("!dbg, match entry {0} {1}", entryName, tradeInfo.Name.ToLower());
					if(MatchEntry(entryName, tradeInfo))
					{
						log("dbg, match entry {0} {1}", entryName, tradeInfo.Name.ToLower());
						var currentStop = tradeInfo.StopPrice;
						//if marketPosition is long, and the new stop is a better stop then currentstop, then current must be updated.
						if(tradeInfo.MarketPosition == MarketPosition.Long && stopPrice > currentStop || 
							//or if marketposition is short, and the new stop is better, then stop should be updated
							tradeInfo.MarketPosition == MarketPosition.Short && stopPrice < currentStop)
						{
							currentStop = stopPrice;
						}
						if(!Double.IsNaN(currentStop) && tradeInfo.StopPrice != currentStop)
						{
							SafeSetStopLoss(tradeInfo, currentStop, reason, safe);
							ret = true;
						}
					}
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Unlike SetStop, it does not require useStopandTarget, and it moves the stop in either
		/// direction. It skips a NaN price and an unchanged stop.
		/// </summary>
		internal bool ChangeStopLoss(string entryName, double stopPrice, string reason)
		{
			stopPrice=RoundPrice(stopPrice);
			var ret = false;
			if (this.CurrentPosition.MarketPosition!=MarketPosition.Flat)
			{
				foreach (TradeInfo tradeInfo in orderList.Values)
				{
					if(MatchEntry(entryName, tradeInfo))
					{
						var name=tradeInfo.Name;
						var newStop = stopPrice;
						if(!Double.IsNaN(newStop) && tradeInfo.StopPrice != newStop)
						{
							log("Change StopLoss {0} stop loss from {2} to {1} reason {3}", name, newStop, tradeInfo.StopPrice, reason);
							SafeSetStopLoss(tradeInfo, newStop, reason, true);
							ret = true;
						}
					}
				}
			}
			return ret;
		}
		
		/// <summary>
		/// The value 99 selects a market entry.
		/// </summary>
		private void TradeSignal(bool isLong)
		{
			TradeSignal(isLong, 99);
		}
		
		protected void TradeSignal(int signal)
		{
			// A signal of zero is treated as Long.
			this.tradeSignal = signal>0 ? MarketPosition.Long : signal<0 ? MarketPosition.Short : MarketPosition.Long;
		}
		
		/// <summary>
		/// entryMethod is a tick offset from the bid for longs or the ask for shorts. Close[0] is
		/// used instead on historical bars or when the quote is NaN. Example: bid 100, entryMethod
		/// -2 and TickSize 0.25 give a long limit of 99.5.
		/// </summary>
		protected void TradeSignal(bool isLong, int entryMethod)
		{
			tradeSignal = isLong ? MarketPosition.Long : MarketPosition.Short;
			if(entryMethod==99)//market order
			{
				this.EntryOrderType = EEntryOrderType.Market;
				return;
			}
			this.EntryOrderType = EEntryOrderType.Limit;
			if(isLong)
			{
				longLimitPrice=(Historical || Double.IsNaN(this.GetCurrentBid())? Close[0]: GetCurrentBid()) + entryMethod * TickSize;
			}
			else
			{
				shortLimitPrice=(Historical || Double.IsNaN(GetCurrentAsk())? Close[0] : GetCurrentAsk()) - entryMethod * TickSize;
			}
		}
		
		/// <summary>
		/// Uses the given price as a limit entry for the chosen side only. The other side's limit
		/// price is left untouched.
		/// </summary>
		protected void TradeSignal(bool isLong, double entryPrice)
		{
			tradeSignal = isLong ? MarketPosition.Long : MarketPosition.Short;
			this.EntryOrderType = EEntryOrderType.Limit;
			if(isLong)
			{
				longLimitPrice=entryPrice;
			}
			else
			{
				shortLimitPrice=entryPrice;
			}
		}
		
		/// <summary>
		/// Processes only the trades appended since lastTradeCount. lastTradePnL is reset only when
		/// new trades exist, so it holds the sum of the latest batch.
		/// </summary>
		internal void UpdateDailyPnL()
		{
			if(Performance.AllTrades.Count != lastTradeCount)
			{
				lastTradePnL=0;
				for(int i=lastTradeCount; i < Performance.AllTrades.Count; i++)
				{
					Trade trade = Performance.AllTrades[i];
					int sign = trade.Entry.MarketPosition == MarketPosition.Long? 1 : -1;
					// ProfitCurrency is multiplied by Quantity to get the trade's money result.
					dailyPnL+=trade.ProfitCurrency * trade.Quantity; //multiple quantity * PnL of single entry
					dailyPnLDirection.set(sign, dailyPnLDirection.get(sign) + (trade.ProfitCurrency * trade.Quantity));
					lastTradePnL+= trade.ProfitCurrency * trade.Quantity;
					// Points are converted to whole ticks. For example, 1.25 points at a TickSize
					// of 0.25 gives 5 ticks.
					dailyPnLTicks+=(int)Math.Round(trade.ProfitPoints/TickSize);
					totalPnL+=trade.ProfitCurrency * trade.Quantity;
					totalContractTraded+=trade.Quantity;
					// The signal count is added on the first trade of a batch and then zeroed, so
					// later trades in the same batch add 0.
					dailyTradesSignalCount+=tradeCountSignal;
					tradeCountSignal=0;//reset count.
					// A trade with zero profit counts as a winner, which matches the winner flag
					// passed to UpdatePnL.
					if(trade.ProfitPoints < 0)
					{
						dailyLosersCount++;
						this.tradeCount_losers++;
					}
					else
					{
						this.tradeCount_winners++;
					}
					this.tradeCount_totals++;
					log("Trade exited, Trade PnL {0}, Daily Lossers {1} Daily PnL {2} ticks {6} : tradeCount_losers={3} , tradeCount_winners={4} , tradeCount_totals={5} dailyTradesSignalCount {7}", trade.ProfitPoints, dailyLosersCount, dailyPnL, tradeCount_losers, tradeCount_winners, tradeCount_totals, dailyPnLTicks, dailyTradesSignalCount);
					
					UpdatePnL(trade, trade.ProfitPoints >= 0, trade.ProfitCurrency * trade.Quantity);
				}
				// Advancing the cursor means each trade is counted only once.
				lastTradeCount=Performance.AllTrades.Count;
			}
		}
		
		/// <summary>
		/// New trades are folded in before the session check. Trades seen on the first bar after
		/// the session end are therefore added to the daily values just before they are reset,
		/// while the totals keep them.
		/// </summary>
		protected void updatePnL()
		{
			UpdateDailyPnL();
			DateTime serverTime = Time[0];
			if (serverTime > this._sessionEnd)
			{
				DateTime begin=new DateTime();
				// GetNextBeginEnd writes the new session end into _sessionEnd by ref, and the
				// begin value is discarded.
				BarsArray[0].Session.GetNextBeginEnd(serverTime, ref begin, ref this._sessionEnd);
				ResetDailyValues();
			}
			this.lastTime = serverTime;
			unrealizedPnL = GetUnrealizedPnL(Close[0]);
		}
		
		/// <summary>
		/// A hook called once for each newly closed trade. It does nothing by default.
		/// </summary>
		protected virtual void UpdatePnL(Trade trade, bool winner, double tradeUsdPnL)
		{
		}
		
		/// <summary>
		/// Clears only the daily fields. totalPnL, totalContractTraded and the winner, loser and
		/// total trade counts persist.
		/// </summary>
		protected virtual void ResetDailyValues()
		{
			dailyLosersCount=0;
			dailyTradesSignalCount=0;
			dailyPnLDirection=new PositionValue<double>(0);
			dailyPnL=0;
			dailyPnLTicks=0;
		}
		
		/// <summary>
		/// Sums open profit in currency over every non-flat position in Positions, and also stores
		/// the result in the unrealizedPnL field.
		/// </summary>
		protected virtual double GetUnrealizedPnL(double price)
		{
			unrealizedPnL=0;
			foreach (NinjaTrader.Cbi.Position pos in Positions)
			{
				if(pos.MarketPosition != MarketPosition.Flat)
					unrealizedPnL+=pos.GetProfitLoss(price, PerformanceUnit.Currency);
			}
			return unrealizedPnL;
		}
				
		/// <summary>
		/// Reads shared fields for the side: its stop and limit prices, EntryOrderType,
		/// liveUntilCancelled and initialStopLoss.
		/// </summary>
		protected virtual void SubmitOrder(int sign, int index, int target, double initialTarget, int qnt)
		{
			log("FinalStrategy.SubmitOrder {0} {1} {2}", sign, qnt, index);
			if(sign > 0)
			{
				_EnterLong(this.EntryOrderType, liveUntilCancelled, index, longStopPrice, longLimitPrice, initialStopLoss, target, initialTarget, qnt);
			}
			else
			{
				_EnterShort(this.EntryOrderType, liveUntilCancelled, index, shortStopPrice, shortLimitPrice, initialStopLoss, target, initialTarget, qnt);
			}
		}
		
		/// <summary>
		/// Does nothing when qnt is zero or negative.
		/// </summary>
		private void _EnterShort(EEntryOrderType EntryOrderType, bool liveUntilCancelled, int index, double shortStopPrice, double shortLimitPrice, double initialStopLoss, int target, double initialTarget, int qnt)
		{
			if(qnt>0)
			{
				IOrder order=null;
				double usedStopPrice=double.NaN;
				double usedTargetPrice=double.NaN;
				double usedEntryPrice;
				shortLimitPrice=RoundPrice(shortLimitPrice);
				// orderList is keyed by this name, so an existing entry with the same name is
				// replaced.
				string orderName = SName(false, index);
				bool simulateStopOrder=false;		
				string orderTypeName;
				switch(EntryOrderType)
				{
				case EEntryOrderType.Market:
					orderTypeName="MKT";
					break;
				case EEntryOrderType.Limit:
					orderTypeName=string.Format("LMT {0}", shortLimitPrice);
					break;
				case EEntryOrderType.StopMarket:
					orderTypeName=string.Format("STPMKT {0}", shortStopPrice);
					break;
				case EEntryOrderType.StopLimit:
					orderTypeName=string.Format("STPLMT {0} {1}", shortStopPrice, shortLimitPrice);
					break;						
				default:
					orderTypeName="MKT";
					break;							
				}
					
				// For a non-market entry that stays live until cancelled, with two-sided trading
				// off, pending orders matching the long-side name pattern are cancelled first.
				if(liveUntilCancelled && !this.AllowTwoSideTrade && EntryOrderType != EEntryOrderType.Market)
				{
					CancelPendingOrders(SName(true, 0)+"*", "BeforeSubmit");
				}
				
				if(!string.IsNullOrEmpty(EntryOcoIDPrefix))
				{
					dataBox("DDB: EntryOcoIDPrefix", "{0} {1}", EntryOcoIDPrefix==null, EntryOcoIDPrefix);
					log("Set OCO Id = {0} {1}", EntryOcoIDPrefix, index);
					// The OCO id is the prefix followed by the index in brackets, so prefix X and
					// index 2 give "X[2]".
					this.EntryOcoID=string.Format("{0}[{1}]", EntryOcoIDPrefix, index);	
				}
				
				// Prices may be adjusted by reference after orderTypeName was built, so the logged
				// type text shows the prices before validation.
				ValidateOrderPrice(-1, EntryOrderType, ref shortStopPrice, ref shortLimitPrice);
				
				TradeInfo ti;
				// The TradeInfo is added to orderList before submission and stays there even if no
				// order is returned.
				ti=new TradeInfo(null, double.NaN, double.NaN, this.CurrentBar, this.shortExecutionBIP, this.EntryAdditionalInfo, index);
				ti.expectedMarketPosition=MarketPosition.Short;
				ti.EntryLimitPrice = shortLimitPrice;
				ti.EntryStopPrice = shortStopPrice;
				ti.Name =orderName;
				ti.Qnt=qnt;
				orderList[orderName]=ti;
				log("Short signal, enter {0} {1} {7} target {2} qnt {3} orderType {4} maxTarget {5} usedStop {6}", orderName, index, !double.IsNaN(initialTarget) ? initialTarget : target, qnt, orderType, maxTarget, !double.IsNaN(initialStopLoss) ? initialStopLoss : usedStopLoss, orderTypeName);
				if(EntryOrderType == EEntryOrderType.Limit)
				{
					order=self_EnterShortLimit(shortExecutionBIP, liveUntilCancelled, qnt, shortLimitPrice, orderName);
					usedEntryPrice=shortLimitPrice;
				}
				else if(EntryOrderType == EEntryOrderType.StopMarket)
				{
					order=self_EnterShortStop(shortExecutionBIP, liveUntilCancelled, qnt, shortStopPrice, orderName);
					usedEntryPrice=shortStopPrice;
				}
				else if(EntryOrderType == EEntryOrderType.StopLimit)
				{
					order=self_EnterShortStopLimit(shortExecutionBIP, liveUntilCancelled, qnt, shortLimitPrice, shortStopPrice, orderName);
					usedEntryPrice=shortStopPrice;
				}
				else
				{
					order=self_EnterShort(shortExecutionBIP, qnt, orderName);
					// A market entry uses Close[0] as the reference price for the tick-based stop
					// and target estimates below.
					usedEntryPrice=Close[0];
				}
				
				// A null order sets OrderSubmitError.
				if(order == null && !simulateStopOrder)
				{
					this.OrderSubmitError = true;
					log("D1: Didn't add prder to order list, Order == null");
				}
				else
				{
					ti.Order=order;
					
					if(simulateStopOrder)
					{
						log("Add trade to simulated stop order list {0}", orderName);
						simulatedStopOrders[orderName]=ti;
					}
					if(EntryOrderType == EEntryOrderType.Market)
					{
						// The expected position is set only for market entries, because the other
						// entry types may not fill right away.
						SetExpectedPosition(MarketPosition.Short);
					}
					OnOrderUpdate(order);
				}
				
				
				// Stops and targets are attached by order name, whether or not an order came back.
				if(useStopandTarget || useDailyLimits)
				{
				
					// An absolute stop price takes priority over a tick distance. A short's tick
					// stop lies above the entry: entry 100, 8 ticks at 0.25 gives 102.
					if(!Double.IsNaN(initialStopLoss))
					{
						initialStopLoss=RoundPrice(initialStopLoss);
						_SetStopLoss(orderName, CalculationMode.Price, initialStopLoss, stopLossLimitOffset);
						usedStopPrice=initialStopLoss;
					}
					else if(usedStopLoss > 0)
					{
						_SetStopLoss(orderName, CalculationMode.Ticks, usedStopLoss, stopLossLimitOffset);
						usedStopPrice=RoundPrice(usedEntryPrice + (usedStopLoss*TickSize));
					}
					
					int usedTarget=0;
					// The target is capped by maxTarget. Example: maxTarget 20 and target 12 give
					// 12 ticks, so a short entered at 100 with TickSize 0.25 has a target of 97.
					if(useStopandTarget && target != 0)//target==0 means "use maxTarget".
					{
						usedTarget=Math.Min(maxTarget, target);
					}
					else
					{
						usedTarget=maxTarget;
					}
					if(!Double.IsNaN(initialTarget))
					{
						initialTarget=RoundPrice(initialTarget);
						usedTargetPrice=initialTarget;
						_SetProfitTarget(orderName, CalculationMode.Price, initialTarget, "Entry");
					}
					else if(usedTarget != 0 && usedTarget != int.MaxValue)
					{
						usedTargetPrice=usedEntryPrice - usedTarget*TickSize;
						_SetProfitTarget(orderName, CalculationMode.Ticks, usedTarget, "Entry");
					}
				}
				// Stop and target prices are recorded only when an order exists. They stay NaN
				// when none was set.
				if(order != null)
				{
					orderList[orderName].StopPrice=usedStopPrice;
					orderList[orderName].TargetPrice=usedTargetPrice;
					OnNewTradeInfo(orderName, orderList[orderName]);
				}
			}
		}
		
		/// <summary>
		/// A Flat direction submits nothing. The long-named prices are passed through unchanged for
		/// short entries too.
		/// </summary>
		protected void EnterMarket(MarketPosition direction, EEntryOrderType EntryOrderType, bool liveUntilCancelled, int index, double longStopPrice, double longLimitPrice, double initialStopLoss, int target, double initialTarget, int qnt)
		{
			if(direction == MarketPosition.Long)
				_EnterLong(EntryOrderType, liveUntilCancelled, index, longStopPrice, longLimitPrice, initialStopLoss, target, initialTarget, qnt);
			else if(direction == MarketPosition.Short)
				_EnterShort(EntryOrderType, liveUntilCancelled, index, longStopPrice, longLimitPrice, initialStopLoss, target, initialTarget, qnt);
		}
	}
}
