/*
 * Places long entries, manages their protective stops and targets, and keeps the orderList book of
 * TradeInfo entries in step with platform order and position events. _EnterLong records a
 * TradeInfo under the signal name before submitting, then sets stop-loss and profit-target orders
 * with estimated prices, and finally hands the entry to OnNewTradeInfo. handleBreakeven,
 * handleTrailingStop and handleATRStop each take the current stop by reference, only ever tighten
 * it, and write the cause into reason. OnOrderUpdate links live stop and target orders to their
 * entry through FromEntrySignal, while cleanOrderList and CancelPendingOrders drop or cancel
 * entries that MatchEntry selects.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Drawing;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Indicator;
#endregion

namespace NinjaTrader.Strategy
{ 

/// <summary>
/// Final common library for strategies
/// </summary>
public abstract partial class FinalStrategy : Strategy 
{
#region EnterLong/EnterShort code
	/// <summary>
	/// Submits one long entry of the chosen order type under the name SName(true, index), then sets
	/// its stop loss and profit target by that name. Stop and target prices are estimates from
	/// entryPrice, stored on the TradeInfo only when an order object came back.
	/// </summary>
	private void _EnterLong(EEntryOrderType EntryOrderType, bool liveUntilCancelled, int index, double longStopPrice, double longLimitPrice, double initialStopLoss, int target, double initialTarget, int qnt)
	{
		// A zero or negative quantity submits nothing and sets no stop or target.
		if(qnt <= 0)
			return;
		
		IOrder myOrder		= null;
		double stopPrice	= Double.NaN;
		double targetPrice	= Double.NaN;
		double entryPrice;
		
		// Only the limit price is rounded here; the stop price reaches ValidateOrderPrice as
		// given.
		longLimitPrice		= RoundPrice(longLimitPrice);
		
		string name			= SName(true, index);
		bool isSimulatedStopOrder = false;
		string orderTypeStr;
		switch(EntryOrderType)
		{
			case EEntryOrderType.StopMarket:
				orderTypeStr = string.Format("STPMKT {0}", longStopPrice);
				break;
			case EEntryOrderType.Limit:
				orderTypeStr = string.Format("LMT {0}", longLimitPrice);
				break;
			case EEntryOrderType.StopLimit:
				orderTypeStr = string.Format("STPLMT {0} {1}", longStopPrice, longLimitPrice);
				break;
			default:
				orderTypeStr = "MKT";
				break;
		}
		
		// Pending orders are cancelled only for a live-until-cancelled, non-market entry while
		// two-sided trading is off. The pattern ends in "*", so MatchEntry treats it as a prefix
		// and cancels every entry whose name starts with SName(false, 0).
		if( liveUntilCancelled && (AllowTwoSideTrade == false) && (EntryOrderType != EEntryOrderType.Default) )
	 	{
			CancelPendingOrders(SName(false, 0) + "*", "BeforeSubmit");
		}
		
		// A non-empty prefix yields one OCO id per entry index, so prefix "grp" with index 2 gives
		// "grp[2]".
		if( EntryOcoIDPrefix != null && EntryOcoIDPrefix.Length > 0)
		{
			log("Set OCO Id = {0} {1}", EntryOcoIDPrefix, index);
			EntryOcoID = string.Format("{0}[{1}]", EntryOcoIDPrefix, index);
		}
		
		// Both prices are passed by reference, so the values submitted and logged below are the
		// ones ValidateOrderPrice leaves.
		ValidateOrderPrice(1, EntryOrderType, ref longStopPrice, ref longLimitPrice);
		
		TradeInfo tradeInfo = new TradeInfo(null, double.NaN, double.NaN, CurrentBar, longExecutionBIP, EntryAdditionalInfo, index);
		tradeInfo.expectedMarketPosition = MarketPosition.Long;
		tradeInfo.EntryLimitPrice = longLimitPrice;
		tradeInfo.EntryStopPrice = longStopPrice;
		tradeInfo.Name = name;
		tradeInfo.Qnt = qnt;
		// The entry is stored before submission so that it already exists when order updates look
		// it up by signal name; a repeated name replaces the earlier TradeInfo.
		orderList[name] = tradeInfo;
		
		log("Long signal, enter {0} {1} {8} target {2} qnt {3} orderType {4} {5} maxTarget {6} usedStop {7}", name, index, !double.IsNaN(initialTarget) ? initialTarget : target, qnt, EntryOrderType, longLimitPrice, maxTarget, !double.IsNaN(initialStopLoss) ? initialStopLoss : usedStopLoss, orderTypeStr);
		
		if(EntryOrderType == EEntryOrderType.Limit)
		{
			myOrder = self_EnterLongLimit(longExecutionBIP, liveUntilCancelled, qnt, longLimitPrice, name);
			entryPrice = longLimitPrice;
		}
		else if(EntryOrderType == EEntryOrderType.StopMarket)
		{
			myOrder = self_EnterLongStop(longExecutionBIP, liveUntilCancelled, qnt, longStopPrice, name);
			entryPrice = longStopPrice;
		}
		else if(EntryOrderType == EEntryOrderType.StopLimit)
		{
			myOrder = self_EnterLongStopLimit(longExecutionBIP, liveUntilCancelled, qnt, longLimitPrice, longStopPrice, name);
			entryPrice = longStopPrice;
		}
		else
		{
			// default EEntryOrderType.Market
			log("DDB: self_EnterLong {0} {1} {2}", longExecutionBIP, qnt, name);
			myOrder = self_EnterLong(longExecutionBIP, qnt, name);
			// A market entry has no price of its own, so the last close is the base for the
			// estimated stop and target prices.
			entryPrice = Close[0];
		}
		
		// A failed submission leaves the TradeInfo in orderList with no Order and only raises
		// OrderSubmitError; the stop and target below are still set for that name.
		if(myOrder == null && !isSimulatedStopOrder)
		{
			OrderSubmitError = true;
			log("D2: Didn't add prder to order list, Order == null");
		}
		else
		{
			tradeInfo.Order = myOrder;
			
			if(isSimulatedStopOrder)
			{
				log("Add trade to simulated stop order list {0}", name);
				simulatedStopOrders[name] = tradeInfo;
			}
			if(EntryOrderType == EEntryOrderType.Default)
			{
				SetExpectedPosition(MarketPosition.Long);
			}
			// The new order is pushed through OnOrderUpdate at once, rather than waiting for the
			// platform callback.
			OnOrderUpdate(myOrder);
		}
		
		if(useStopandTarget || useDailyLimits)
		{
			// An explicit stop price wins over the tick distance. With usedStopLoss 8, TickSize
			// 0.25 and entry 100.00, the estimate is 100.00 - 8 * 0.25 = 98.00.
			if(!double.IsNaN(initialStopLoss) )
			{
				initialStopLoss = RoundPrice(initialStopLoss);
				_SetStopLoss(name, CalculationMode.Price, initialStopLoss, stopLossLimitOffset);
				stopPrice = initialStopLoss;
			}
			else if(usedStopLoss > 0 )
			{
				_SetStopLoss(name, CalculationMode.Ticks, usedStopLoss, stopLossLimitOffset);
				stopPrice = entryPrice - usedStopLoss * TickSize;
			}
			
			int usedTarget = 0;
			// The signal's target is capped by maxTarget, and a zero target falls back to
			// maxTarget. Target 20 with maxTarget 12 gives 12 ticks, so entry 100.00 estimates
			// 100.00 + 12 * 0.25 = 103.00.
			if(useStopandTarget && target != 0)
			{
				usedTarget = Math.Min(maxTarget, target);
			}
			else
			{
				usedTarget = maxTarget;
			}
			
			if(!double.IsNaN(initialTarget))
			{
				initialTarget = RoundPrice(initialTarget);
				targetPrice = initialTarget;
				_SetProfitTarget(name, CalculationMode.Price, initialTarget, "Entry");
			}
			else
			{
				// Zero and int.MaxValue both mean no tick target, and targetPrice stays NaN.
				if(usedTarget != 0 && usedTarget != int.MaxValue )
				{
					targetPrice = entryPrice + usedTarget * TickSize;
					
					_SetProfitTarget(name, CalculationMode.Ticks, usedTarget, "Entry");
				}
			}
		}
		
		if(myOrder != null)
		{
			orderList[name].StopPrice = stopPrice;
			orderList[name].TargetPrice = targetPrice;	
			OnNewTradeInfo(name, orderList[name]);
		}
	}
	
#endregion

	/// <summary>
	/// Empty hook for derived strategies; it is not called in this file.
	/// </summary>
	internal virtual void OnNewOrder(IOrder order, TradeInfo tradeInfo, bool isStoploss)
	{
	}

	/// <summary>
	/// Empty hook, called at the end of _EnterLong once the entry's stop and target prices are
	/// stored.
	/// </summary>
	internal virtual void OnNewTradeInfo(string orderName, TradeInfo tradeInfo)
	{
	}

	/// <summary>
	/// Moves the stop once per trade to fill price plus beOffset ticks when the bar has reached the
	/// breakeven level. Example: long filled at 100.00, beLevel 8, beOffset 2, TickSize 0.25 gives
	/// level 102.00 and stop 100.50; a High of 102.00 or more raises a lower stop to 100.50.
	/// </summary>
	private double handleBreakeven(TradeInfo tradeInfo, ref double currentStop, ref string reason)
	{
		double newStop;
		double beLevelPrice = this.beLevelPrice;
		
		int sign = tradeInfo.MarketPosition == MarketPosition.Long ? 1 : -1;
		
		// With beLevel zero the instance field beLevelPrice is used unchanged, and a NaN there
		// disables the move.
		if(beLevel != 0)
		{
			beLevelPrice  = RoundPrice(tradeInfo.Order.AvgFillPrice + sign * beLevel * TickSize);
		}
		newStop = RoundPrice(tradeInfo.Order.AvgFillPrice + sign * beOffset * TickSize);
			
		// A manually moved stop, or one already moved to breakeven, is left alone; MovedToBE is
		// set even when the current stop was already better than newStop.
		if(tradeInfo.MarketPosition == MarketPosition.Long && beUse && !tradeInfo.MovedToBE && !tradeInfo.manual_stoploss_moved && !double.IsNaN(beLevelPrice) && Compare(High[0], beLevelPrice) >= 0)
		{
			ValidateStoplossPrice(sign, double.NaN, ref newStop);
			
			if(currentStop < newStop)
			{
				currentStop = newStop;
			}
			log("Breakeven level hit, move stop from {0} to {1} (v1)", currentStop, newStop);
			tradeInfo.MovedToBE = true;
			reason = "MovedToBE";
		}
		
		// Short side mirrors the long case: the Low must reach the level, and the stop only moves
		// down.
		if(tradeInfo.MarketPosition == MarketPosition.Short && beUse && !tradeInfo.MovedToBE && !tradeInfo.manual_stoploss_moved && !double.IsNaN(beLevelPrice) && Compare(Low[0], beLevelPrice) <= 0)
		{
			ValidateStoplossPrice(sign, double.NaN, ref newStop);
			
			if(currentStop > newStop)
			{
				currentStop = newStop;
			}
			log("Breakeven level hit, move stop from {0} to {1} (v2)", currentStop, newStop);
			tradeInfo.MovedToBE = true;
			reason = "MovedToBE";
		}
		
		return currentStop;
	}

	#region Exit functions -- EOD, FlatAll, CancelPendingOrders
	/// <summary>
	/// Cancels every pending order, since the empty name matches all entries, before closing the
	/// position at market.
	/// </summary>
	protected void FlatAll(string reason)
	{
		CancelPendingOrders("", reason);
		
		ExitMarket(reason);
	}

	/// <summary>
	/// Unlike the overloads below, this one has no eodDone guard, so it exits and cancels on every
	/// call outside the window and can disable the strategy in historical runs too.
	/// </summary>
	protected void CheckEOD(TimeSpan start, TimeSpan end)
	{
		if(!CanTrade(start, end))
		{
				ExitMarket("EOD");
				CancelPendingOrders("", "EOD");
			eodDone = true;
			if(disableStrategyAtEOD)
			{
				Enabled = false;
			}
		}
		else
		{
			eodDone = false;
		}
	}
	
	protected void CheckEOD()
	{
		CheckEOD(sessionEnd1);
	}
	
	/// <summary>
	/// Outside the session window, the exit, cancel and optional disable happen once; eodDone is
	/// cleared again as soon as trading is allowed.
	/// </summary>
	protected void CheckEOD(TimeSpan endOfDayTime)
	{
		if(!CanTrade(sessionStart1, endOfDayTime))
		{
			if(!eodDone)
			{
				log("DDBG: Exit Market EOD: {0} {1} {2}", sessionStart1, endOfDayTime, Time[0]);
				SetNextTradeName("EOD");
				ExitMarket("EOD");
				CancelPendingOrders("", "EOD");
				eodDone = true;
				// Disabling is skipped on historical bars, so a backtest keeps running past each
				// session end.
				if(disableStrategyAtEOD && !Historical)
				{
					Enabled = false;
				}
			}
		}
		else
		{
			eodDone = false;
		}
	}

	/// <summary>
	/// In ATM mode only the one tracked ATM entry is cancelled and entryName is ignored. Otherwise
	/// entries selected by MatchEntry have their working orders cancelled, and entries without an
	/// order are dropped from the simulated-stop list.
	/// </summary>
	protected void CancelPendingOrders(string entryName, string reason)
	{
		if(atmMode)
		{
			if(!string.IsNullOrEmpty(ATM_orderId))
			{
				log("Exit ATM {0}", ATM_orderId);
				AtmStrategyCancelEntryOrder(ATM_orderId);
				ATM_orderId = null;
			}
		}
		else
		if(orderList.Count > 0)
		{
			List<TradeInfo> toRemoveFromSimStopList = new List<TradeInfo>();
			foreach(TradeInfo tradeInfo in orderList.Values)
			{
				if(MatchEntry(entryName, tradeInfo))
				{
					if(tradeInfo.Order != null)
					{
						// Orders already filled, cancelled, rejected or pending cancel are not
						// cancelled again.
						if(tradeInfo.Order.OrderState != OrderState.Cancelled && tradeInfo.Order.OrderState != OrderState.Filled && tradeInfo.Order.OrderState != OrderState.Rejected && tradeInfo.Order.OrderState != OrderState.PendingCancel)
						{
							log("Cancel working order: {0} reason: {1} State {2}", tradeInfo.Name, reason, tradeInfo.Order.OrderState);
							dataBox("Cancel working order", "{0} reason: {1} State {2}", tradeInfo.Name, reason, tradeInfo.Order.OrderState);
							
							self_CancelOrder(tradeInfo.Order);
						}
					}
					else if(simulatedStopOrders.ContainsKey(tradeInfo.Name))
					{
						toRemoveFromSimStopList.Add(tradeInfo);
						simulatedStopOrders.Remove(tradeInfo.Name);
						log("Remove simulated order {0}", tradeInfo.Name, simulatedStopOrders.Count);
					}
				}
			}
			// Removal from orderList waits until after the loop, because changing a Dictionary
			// while enumerating it throws.
			foreach(TradeInfo tradeInfo in toRemoveFromSimStopList)
			{
				orderList.Remove(tradeInfo.Name);
			} 
		}
	}
	#endregion

	/// <summary>
	/// Case-insensitive match of an entry name against a pattern: a leading "!" negates, "*x*"
	/// means contains, "x*" starts with, "*x" ends with, and anything else must be equal. With
	/// multiple instruments, entries from another BarsInProgress never match, and this check comes
	/// before negation, so "!" cannot select them.
	/// </summary>
	internal bool MatchEntry(string entryName, TradeInfo tradeInfo)
	{
		string name = tradeInfo.Name.ToLower();
		
		entryName = entryName.ToLower();
		
		if(multiInstruments && tradeInfo.BarsInProgress != BarsInProgress)
			return false;
		
		if(entryName.StartsWith("!"))
		{
			return !MatchEntry(entryName.Substring(1), tradeInfo);
		}
		
		if(entryName.EndsWith("*") && entryName.StartsWith("*") && name.Contains(entryName.Substring(1, entryName.Length-2)))
		{
			return true;
		}
		
		if(entryName.EndsWith("*") && name.StartsWith(entryName.Substring(0, entryName.Length-1)))
		{
			return true;
		}
		
		if(entryName.StartsWith("*") && name.EndsWith(entryName.Substring(1)))
		{
			return true;
		}
		
	 	// An empty pattern matches every entry on the current series.
	 	if(entryName == "" || entryName == null)
			return true;
		
		return name == entryName;
	}
	
	/// <summary>
	/// Among filled entries, returns the one with the lowest fill price when long and the highest
	/// when short, judged by the current position's side; it returns null when nothing is filled.
	/// </summary>
	private TradeInfo GetLastTradeFilled()
	{
		TradeInfo tradeInfo = null;
		
		int sign = CurrentPosition.MarketPosition == MarketPosition.Long ? 1 : -1;
		
		foreach(TradeInfo t in orderList.Values)
		{
			if(t.Order != null && t.Order.Filled > 0)
			{
				if(tradeInfo == null || tradeInfo.Order.AvgFillPrice * sign > t.Order.AvgFillPrice * sign)
				{
					tradeInfo = t;
				}
			}
		}
		return tradeInfo;
	}
	
	/// <summary>
	/// Runs on the first tick of a bar, or on every tick when adjustStopIntraBar is set.
	/// Historically or on bar close the just-closed bar at offset 0 supplies high and low; in real
	/// time, offset 1 reads the last completed bar.
	/// </summary>
	private void handleTrailingStop(TradeInfo tradeInfo, ref double currentStop, ref string reason)
	{
		if(FirstTickOfBar || adjustStopIntraBar)
		{
			if(useTrailingStop)
			{	
				int offset = Historical || CalculateOnBarClose? 0 : 1;
				double high = High[offset];
				double low = Low[offset];
				// Intrabar adjustment in real time uses the latest price for both high and low.
				if(adjustStopIntraBar && !Historical && !CalculateOnBarClose)
				{
					high = Close[0];
					low = Close[0];
				}
				else 
				if(Historical || CalculateOnBarClose)
				{
					// On the fill bar, a long on a down bar uses the close instead of the high,
					// since the high may have come before the fill; a short on an up bar mirrors
					// this with the low.
					if(tradeInfo.FilledBarId == currentBarCounter)
					{
						if(tradeInfo.MarketPosition == MarketPosition.Long && Close[offset] < Open[offset])
						{
							high = Close[0];
							log("handleTrailingStop Adjusted High value {0} {1} {2}", tradeInfo.FilledBarId, high, tradeInfo);
						}
						if(tradeInfo.MarketPosition == MarketPosition.Short && Close[offset] > Open[offset])
						{
							low = Close[0];
							log("handleTrailingStop Adjusted Low value {0} {1} {2}", tradeInfo.FilledBarId, low, tradeInfo);
						}
					}
				}
				
				if(tradeInfo.MarketPosition != MarketPosition.Flat)
				{
					// The base price for profit follows stopLossBasePrice: position average, the
					// first fill price recorded in OnPositionUpdate, or this entry's own average
					// fill.
					double realAvgPrice = CurrentPosition.AvgPrice;
					double avgPrice = realAvgPrice;
					if(stopLossBasePrice == StopLossBasePriceMode.Close)
					{
						avgPrice = realAvgPrice;
					}
					else if(stopLossBasePrice == StopLossBasePriceMode.InitialEntry)
					{
						avgPrice = initialEntryPrice;
					}
					else if(stopLossBasePrice == StopLossBasePriceMode.OrderAverage)
					{
						avgPrice = tradeInfo.Order.AvgFillPrice;
					}
					
					int profitHigh, profitLow;
					if(tradeInfo.MarketPosition == MarketPosition.Long)
					{
						// Profit is measured in whole ticks from the base price to the favourable
						// extreme. Base 98.00, high 100.50 and TickSize 0.25 give 10 ticks.
						profitHigh = (int)Math.Round((high - avgPrice) / TickSize);
						profitLow = (int)Math.Round((avgPrice - low) / TickSize);
					}
					else
					{
						profitHigh = (int)Math.Round((avgPrice - low) / TickSize);
						profitLow = (int)Math.Round((high - avgPrice) / TickSize);
					}
					
					int sign = tradeInfo.MarketPosition == MarketPosition.Long ? 1 : -1;
					
					CheckStop(tradeInfo, profitHigh, high, low, avgPrice, sign, ref currentStop, ref reason);
				}
			}
		}
	}
	
	/// <summary>
	/// Tries the three trailing tiers in order, each with its own profit floor and risk distance; a
	/// later tier can only tighten the stop further.
	/// </summary>
	internal virtual void CheckStop(TradeInfo tradeInfo, int profit, double high, double low, double avgPrice, int sign, ref double currentStop, ref string reason)
	{
		CheckStop(1, profitFloor1, profitRisk1, profit, tradeInfo, high, low, ref currentStop, ref reason);
		CheckStop(2, profitFloor2, profitRisk2, profit, tradeInfo, high, low, ref currentStop, ref reason);
		CheckStop(3, profitFloor3, profitRisk3, profit, tradeInfo, high, low, ref currentStop, ref reason);
	}
	
	/// <summary>
	/// Once profit reaches a tier's floor, the stop trails profitRisk ticks behind the bar extreme.
	/// Floor 10 and risk 4 with high 100.50 and TickSize 0.25 give a stop of 99.50. A zero
	/// profitRisk turns the tier off.
	/// </summary>
	private void CheckStop(int index, int floor, int profitRisk, int profit, TradeInfo tradeInfo, double high, double low, ref double currentStop, ref string reason)
	{
		if(profit >= floor && profitRisk != 0)
		{
			double adjustedStop;
			// The last level reached is remembered per side, so once tier 2 has fired, tier 1 is
			// no longer applied.
			if(tradeInfo.MarketPosition == MarketPosition.Long && (lastTrailingStopLevel_Long <= index) && profit >= floor)
			{
				// The target-capped extreme is only logged; the stop is computed from the raw
				// high.
				double highWithTarget = high;
				if(tradeInfo.TargetOrder != null)
				{
					highWithTarget = Math.Min(high, tradeInfo.TargetOrder.LimitPrice);
				}
				
				adjustedStop = RoundPrice(high - profitRisk * TickSize);
				if(currentStop < adjustedStop)
				{
					currentStop = adjustedStop;
					reason = "MoveStopLevel" + index.ToString();
					log("Move stop Level {0} High {1} TargetAdjustedHigh {2} Avg Price {3} Stop {4} Profit {5} floor {6}", index, high, highWithTarget, CurrentPosition.AvgPrice, adjustedStop, profit, floor);
				}
				
				lastTrailingStopLevel_Long = index;
			}
			else 
			if(tradeInfo.MarketPosition == MarketPosition.Short && (lastTrailingStopLevel_Short <= index) && profit >= floor)
			{
				double lowWithTarget = low;
				if(tradeInfo.TargetOrder != null)
				{
					lowWithTarget = Math.Max(low, tradeInfo.TargetOrder.LimitPrice);
				}
				adjustedStop = RoundPrice(low + profitRisk * TickSize);
				if(currentStop > adjustedStop)
				{
					currentStop = adjustedStop;
					reason = "MoveStopLevel" + index.ToString();
					log("Move stop Level {0} Low {1} TargetAdjustedLow {2} Avg Price {3} Stop {4} Profit {5}", index, low, lowWithTarget, CurrentPosition.AvgPrice, adjustedStop, profit);
				}
				lastTrailingStopLevel_Short = index;
			}
		}
	}
	
	/// <summary>
	/// For a long, the candidate is taken only when it is above the current stop and below the
	/// close; for a short, only when it is below the current stop and above the close.
	/// </summary>
	private void handleATRStop(TradeInfo tradeInfo, ref double currentStop, ref string reason)
	{
		if(useATRStop)
		{
			double AtrStop = double.NaN;		
			if(tradeInfo.MarketPosition == MarketPosition.Long)
			{
				if( currentStop < AtrStop && AtrStop < Close[0])
				{
					currentStop = AtrStop;
					reason = "ATRStop";
					log("Move stop to ATR Stop ", AtrStop);
				}
			}
			if(tradeInfo.MarketPosition == MarketPosition.Short)
			{
				if( currentStop > AtrStop && AtrStop > Close[0])
				{
					currentStop = AtrStop;
					reason = "ATRStop";
					log("Move stop to ATR Stop ", AtrStop);
				}
			}
		}
	}
	
	/// <summary>
	/// Collects dead entries for this position's instrument: flat in total, on the side opposite
	/// the position, or an exit-direction order. Removal takes two steps: the first call marks an
	/// entry pendingRemove and stamps lastPositionUpdate, and a later call removes it.
	/// </summary>
	private void cleanOrderList(IPosition Position)
	{
		List<TradeInfo> toBeRemovedEntries = new List<TradeInfo>();
		foreach(TradeInfo tradeInfo in orderList.Values)
		{
			if(tradeInfo.Order != null)
			{
				if(tradeInfo.Order.Instrument.FullName != Position.Instrument.FullName)
					continue;
				
				if(tradeInfo.TotalMarketPosition == MarketPosition.Flat)
				{
					if(!OrderIsAlive(tradeInfo.Order))
					{
						toBeRemovedEntries.Add (tradeInfo);
					}
				}
				if((tradeInfo.MarketPosition != MarketPosition.Flat) && (tradeInfo.MarketPosition != Position.MarketPosition))
				{
					if(!OrderIsAlive(tradeInfo.Order))
					{
						toBeRemovedEntries.Add (tradeInfo);
					}
				}
				// OrderAction.Sell or OrderAction.SellShort
				if(Position.MarketPosition == MarketPosition.Long && (tradeInfo.Order.OrderAction == OrderAction.Sell || tradeInfo.Order.OrderAction == OrderAction.SellShort) )
				{
					if(!OrderIsAlive(tradeInfo.Order))
					{
						toBeRemovedEntries.Add (tradeInfo);
					}
				}
				// OrderAction.Buy
				if(Position.MarketPosition == MarketPosition.Short && tradeInfo.Order.OrderAction == OrderAction.Buy )
				{
					if(!OrderIsAlive(tradeInfo.Order))
					{
						toBeRemovedEntries.Add (tradeInfo);
					}
				}
			}
		}
		
		foreach(TradeInfo info in toBeRemovedEntries)
		{
			// A marked entry is removed once tickCounter has moved more than 200 past
			// lastPositionUpdate, or more than 6 with bar-close calculation; historically it is
			// removed at once. Other entries are marked instead, and each mark restamps the shared
			// lastPositionUpdate.
			if(info.pendingRemove && ((!CalculateOnBarClose && lastPositionUpdate + 200  < tickCounter) || (CalculateOnBarClose && lastPositionUpdate + 6  < tickCounter)) || Historical)
			{
				string key = info.Name;
				orderList.Remove(key);
				if(simulatedStopOrders.ContainsKey(key))
					simulatedStopOrders.Remove(key);
			}
			else
			{
				info.pendingRemove = true;
				lastPositionUpdate = tickCounter;
			}
		}
	}
	
	/// <summary>
	/// Builds a short log text of type, prices, state, average fill and filled quantity; order
	/// types not listed get an empty type text.
	/// </summary>
	protected string OrderDesc(IOrder order)
	{
		string orderType = "";
		if(order.OrderType == OrderType.Limit)
		{
			orderType = string.Format("LMT {0}", order.LimitPrice);
		}
		else if(order.OrderType == OrderType.Market)
		{
			orderType = string.Format("MKT", order.LimitPrice);
		}
		else if(order.OrderType == OrderType.Stop)
		{
			orderType = string.Format("STP {0}", order.StopPrice);
		}
		else if(order.OrderType == OrderType.StopLimit)
		{
			orderType = string.Format("STPLMT {0} {1}", order.StopPrice, order.LimitPrice);
		}
		else if(order.OrderType == OrderType.Unknown)
		{
			orderType = string.Format("UNKNOWN", order.LimitPrice);
		}
		return string.Format("{0} {1} Avg:{2} Filled:{3}", orderType, order.OrderState, order.AvgFillPrice, order.Filled);
	}

	/// <summary>
	/// A null order, or one filled, cancelled or rejected, counts as not alive; any submitted,
	/// working or part-filled state counts as alive.
	/// </summary>
	protected bool OrderIsAlive(IOrder order)
	{
		if(order == null) return false;
		return order.OrderState == OrderState.Accepted || order.OrderState == OrderState.Initialized || order.OrderState == OrderState.PartFilled || order.OrderState == OrderState.PendingSubmit || order.OrderState == OrderState.PendingChange || order.OrderState == OrderState.Working;
	}

	#region Position update and order book code
	/// <summary>
	/// Redraws the position line, records the first entry price and bar when the side changes, and
	/// aligns expectedPosition with the platform's position.
	/// </summary>
	protected override void OnPositionUpdate(IPosition position)
	{
		base.OnPositionUpdate(position);
		if(drawPosition)
		{
			if(Position.MarketPosition == MarketPosition.Flat)
			{
				RemoveLine("draw-position");
			}
			else
			{
				log("Draw position {0} {1} {2}", position.MarketPosition, position.Quantity, FormatPrice(position.AvgPrice));
				DrawPosition(position);
			}
			
			canvas.Invalidate();
		}
		
		// Initial entry data is taken only when the side changes, so adding to a position keeps
		// the first average; going flat resets it to NaN and bar 0.
		if(this.latestPosition != position.MarketPosition)
		{
			if(position.MarketPosition != MarketPosition.Flat)
			{
				initialEntryPrice = position.AvgPrice;
				initialEntryBar = CurrentBarArray[0];
			}
			else
			{
				initialEntryBar = 0;
				initialEntryPrice = double.NaN;
			}
			this.latestPosition = position.MarketPosition;
		}
		// Stamping the tick counter here delays the second step of cleanOrderList.
		lastPositionUpdate = tickCounter;
		SetExpectedPosition(position.MarketPosition);
		log("On position update {0} {1} {2} {3} tickCounter {4} expectedPosition {5}", position.Instrument, position.MarketPosition, position.Quantity, position.AvgPrice, tickCounter, expectedPosition);
	}
	
	private void DrawPosition(IPosition position)
	{
		if(drawPosition && position.MarketPosition != MarketPosition.Flat)
		{
			AddLine(position.AvgPrice, "draw-position",
					string.Format("{0} {1} @ {2}", position.MarketPosition, position.Quantity, FormatPrice(position.AvgPrice)), position.MarketPosition == MarketPosition.Long? drawPosition_colorText_Long : drawPosition_colorText_Short,
					position.MarketPosition == MarketPosition.Long? drawPosition_colorBkText_Long : drawPosition_colorBkText_Short);
		}
	}

	/// <summary>
	/// Order roles come only from names: "stop" and "target" are found anywhere in the name,
	/// without regard to case, and the platform exit names "sell" and "buy to cover" are not
	/// entries.
	/// </summary>
	protected bool isEntry(IOrder order)
	{
		return !isStopLoss(order) && !isProfitTarget(order) && order.Name.ToLower() != "sell" && order.Name.ToLower() != "buy to cover";
	}
	
	protected bool isStopLoss(IOrder order)
	{
		return order.Name.ToLower().Contains("stop");
	}
	
	protected bool isProfitTarget(IOrder order)
	{
		return order.Name.ToLower().Contains("target");
	}
	
	protected override void OnOrderUpdate(IOrder order)
	{
		try
		{
			log("OnOrderUpdate: {0}", order);
			
			// Rejected orders return early, except market orders, which go on to the reset of the
			// expected position below. A rejected stop protecting the open side is replaced by a
			// market exit, a rejected target throws, and a rejected entry is only logged. In managed
			// mode this is done once, for the platform order, not again for its FinalOrder.
			if(order.OrderState == OrderState.Rejected && !(order is FinalOrder))
			{
				log("REJECTED ORDER!: Stop:{0} Target:{1} Order {2}", isStopLoss(order), isProfitTarget(order), order);
				
				NinjaTrader.Indicator.PlotObjects.Dot rejectedMarker = DotMarker("order.Rejected", Close[0], System.Drawing.Color.DarkMagenta);
				rejectedMarker.width = 12;

				if(isStopLoss(order))
				{
					if((order.OrderAction ==  OrderAction.Sell && Position.MarketPosition == MarketPosition.Long) || (order.OrderAction ==  OrderAction.BuyToCover && Position.MarketPosition == MarketPosition.Short))
					{
						Log(string.Format("{0} (A) Stoploss order rejected, exit with a market order {1}", Name, order), LogLevel.Warning);
						
						ExitMarket("Stoploss Rejected");
					}
					else
					{
						Log(string.Format("{0} (B) Stoploss order rejected, exit with a market order {1}", Name, order), LogLevel.Warning);
						log("{0} Stoploss order rejected, but position is {1} {2}", Name, Position.MarketPosition, order);
					}
				}
				else if(isProfitTarget(order))
				{
					// This exception is caught below, logged and thrown again, so it leaves
					// OnOrderUpdate.
					throw new Exception(string.Format("Profit Target Order Rejected {0}", order));
				}
				else
				{
					Log(string.Format("{0} (C) Entry order rejected, Ignore signal {1}", Name, order), LogLevel.Warning);
				}
				
				if(order.OrderType != OrderType.Market)
					return;
			}
			
			if(drawStopsLines != null && drawStopFilter(order.Instrument.FullName))
			{
				drawStopsLines.OnOrderUpdate(order);
			}
			if(drawRTOrders && rtData)
			{
				UpdateDrawRTOrders(order);
			}
			
			// In managed mode, platform orders are handed to ManagedOnOrderUpdate and go no
			// further; only FinalOrder updates reach the bookkeeping below.
			if(managedOrders && !(order is FinalOrder))
			{
				ManagedOnOrderUpdate(order);
				return;
			}
			
			lastPositionUpdate = tickCounter;
			
			// A market order that died unfilled never changed the position, so an expected
			// position of its own side falls back to the actual one. Buy and BuyToCover count as
			// the long side, and every other action as the short side.
			if(order.OrderState == OrderState.Cancelled || order.OrderState == OrderState.Rejected)
			{
				if(order.Filled == 0 && order.OrderType == OrderType.Market)
				{
					if(order.OrderAction == OrderAction.Buy || order.OrderAction == OrderAction.BuyToCover)
					{
						if(expectedPosition == MarketPosition.Long)
						{
							log("Market order was Cancled/Rejected, reset expectedPosition from {0} to {1}", expectedPosition, Position.MarketPosition);
							expectedPosition = Position.MarketPosition;
						}
					}
					else
					{
						if(expectedPosition == MarketPosition.Short)
						{
							log("Market order was Cancled/Rejected, reset expectedPosition from {0} to {1}", expectedPosition, Position.MarketPosition);
							expectedPosition = Position.MarketPosition;
						}
					}
				}
			}
			
			dbg = 71;
			
			string name = order.Name.ToLower();

			// Live stop and target orders are filed under their entry by token, so repeated
			// updates replace one slot. This also clears pendingRemove, which keeps cleanOrderList
			// from dropping an entry that still has protection.
			if(OrderIsAlive(order))
			{
				if(isStopLoss(order) || isProfitTarget(order))
				{
					dbg = 72;
					string entrySignal = order.FromEntrySignal;
					if(!string.IsNullOrEmpty(entrySignal))
					{
						dbg = 73;
						TradeInfo tradeInfo;
						if (orderList.TryGetValue(entrySignal, out tradeInfo))
						{
							tradeInfo.pendingRemove = false;
							dbg = 74;
							if(isStopLoss(order))
							{
								tradeInfo.StopOrders[order.Token] = order;
							}
							else
							{
								tradeInfo.TargetOrders[order.Token] = order;
							}
							dbg = 75;
						}
						else
						{
							dbg = 76;
							log("Failed to assign stop or target order to TradeInfo {0}, order {1}", entrySignal, order);								
						}
						dbg = 77;
					}
				}
			}
			dbg = 78;
		}
		catch(Exception e)
		{
			LogException("OnOrderUpdate", e);
			throw e;
		}
	}
	
	/// <summary>
	/// An empty filter lets stop lines be drawn for every symbol; otherwise only an exact full-name
	/// match passes.
	/// </summary>
	private bool drawStopFilter(string symbol)
	{
		return string.IsNullOrEmpty(drawStops_filterSymbolName) || drawStops_filterSymbolName == symbol;
	}
	#endregion

}

}
