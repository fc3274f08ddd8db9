/*
 * Wraps the strategy's order calls so that each entry, exit and cancel either goes straight to the
 * built-in NinjaTrader methods or, when managedOrders is set, through ManagedOrders. ManagedOrders
 * keeps its own dictionary, managedOrderList, of FinalOrder wrappers keyed by signal name. Exit
 * fills are credited to their entries through the covered counters, and the linked stops and
 * targets are then resized or cancelled to match what is still open. ManagedOnBarUpdate expires
 * unfilled short-lived orders and drops finished ones, and ManagedOnOrderUpdate(IOrder) keeps the
 * bookkeeping current, so the dictionary is only accurate if both run on every bar and every order
 * event. Helpers for a license string check, chart alerts, price series selection and adding bar
 * series sit alongside.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using System.Windows.Forms;
using NinjaTrader.Strategy;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web;
#endregion

using System.ComponentModel.Design;

namespace NinjaTrader.Strategy
{
	/// <summary>
	/// Provides a strategy template that implements best practice programming techniques for submitting strategy orders.
	/// </summary>
	public abstract partial class FinalStrategy : Strategy
	{

        /// <summary>
        /// Parses a license string of semicolon-separated key=value entries and returns false if
        /// any qnt, account or symbol entry rejects the current setup. The result is cached in
        /// license_lastResult and license_lastComment, so parsing runs again only when a new
        /// non-empty string arrives. A null, empty or repeated string returns the cached value.
        /// Because result starts from that cached value, a new string in which no entry fails keeps
        /// the previous outcome.
        /// </summary>
        protected bool CheckLicenseLimit(string msg)
        {
            // проверка только если сделали проверку строки с обозначением своего счета
            bool result = license_lastResult;
            int value  = 1;

            // Example: " Qnt=2; Symbol=ES " is trimmed, stripped of spaces and lowercased to
            // "qnt=2;symbol=es", then split into "qnt=2" and "symbol=es". A trailing ";" adds an
            // empty entry, which is logged but matches no key.
            if(!string.IsNullOrEmpty(msg) && license_lastComment != msg)
            {

                string comment = msg;
                comment = comment.Trim();
                comment = comment.Replace(" ", "");
                comment = comment.ToLower();

                string[] arr = comment.Split(';');
                // Lowercased so that it can be compared directly with the lowercased license
                // entries.
                string symbol = Instrument.MasterInstrument.Name.ToLower();

                foreach (string c in arr)
                {
                    // Keys other than qnt, account and symbol, such as stockf in the sample
                    // strings, are only logged and never affect the result.
                    log("SaleComment: {0}", c);

                    // количество позиций
                    if (c.StartsWith("qnt="))
                    {
                        // stockf=100; symbol=brh6; account=SIM; qnt=1;

                        string qnt = c.Replace("qnt=", "");
                        // An unparsable limit skips the entry, so it passes rather than fails.
                        if (!int.TryParse(qnt,out value))
                        {
                            continue;
                        }

                        int totalQnt = TotalQnt();

                        // With a fixed quantity type the configured DefaultQuantity is checked
                        // instead of TotalQnt(). Example: qnt=1 with DefaultQuantity 2 gives 2 >
                        // 1, so the check fails.
                        if (QuantityType == QuantityType.Fixed)
                        {
                            totalQnt = DefaultQuantity;
                        }
                        
                        // A strategy quantity equal to the limit still passes.
                        if (totalQnt <= value)
                        {
                            continue;
                    }

                        // The first failing entry logs the error to both the strategy's own log
                        // and the platform log, then stops parsing; later entries are not
                        // examined.
                        string errString = string.Format("ERROR: Strategy {0} License Violation Error: License Limit Qnt = {1}, Strategy Qnt = {2}", Name, value, totalQnt);
                        log("{0}", errString);
                        Log(errString, LogLevel.Error);  

                        result = false;
                        break;
                    }

                    // счет на который работает данный эксперт
                    if (c.StartsWith("account="))
                    {
                        // stockf=100; symbol=brh6; account=SIM; qnt=1;
                        string account = c.Replace("account=", "");
                        // Several accounts may be listed separated by commas. The check is a
                        // substring match, so "sim" accepts any account whose lowercased name
                        // contains "sim".
                        string[] arr2 = account.Split(',');

                        bool ok = false;
                        foreach (string r in arr2)
                        {
                            if (Account.Name.ToLower().Contains(r))
                            {
                                ok = true;
                                break;
                            }
                        }

                        if (ok)
                        {
                            continue;
                        }

                        string errString = string.Format("ERROR: Strategy {0} License Violation Error: License Account = [{1}], Strategy Account = [{2}]",
                        Name, account, Account.Name);
                        log("{0}", errString);
                        Log(errString, LogLevel.Error);  
                        result = false;
                        break;
                    }

                    // инструмент, на котором работает данный эксперт
                    if (c.StartsWith("symbol="))
                    {
                        // stockf=100; symbol=brh6; account=SIM; qnt=1;
                        string s = c.Replace("symbol=", "");
                        // Unlike the account check, each listed symbol must equal the lowercased
                        // master instrument name exactly, for example "es" but not "es 03-16".
                        string[] arr2 = s.Split(',');

                        bool ok = false;
                        foreach (string r in arr2)
                        {
                            if (symbol == r)
                            {
                                ok = true;
                                break;
                            }
                        }

                        if (ok)
                        {
                            continue;
                    }

                        string errString = string.Format("ERROR: Strategy {0} License Violation Error: License Limit Symbol = [{1}], Strategy Symbol = [{2}]",
                        Name, s, symbol);
                        log("{0}", errString);
                        Log(errString, LogLevel.Error);   
                    
                        result = false;
                        break;
                    }

    }

                // The outcome and the raw, unnormalised string are cached together. A string that
                // differs only in spacing or case is therefore parsed again.
                license_lastResult = result;        
                license_lastComment = msg;

                log("Check License Limit: [{0}] -> {1}", msg, result);
            }

            return result;

        }

        /// <summary>
        /// Does nothing when sign is 0. A positive sign draws an up arrow and a negative sign a
        /// down arrow at the current bar's high or low. The sound or popup alert fires at most once
        /// per bar and only in real time, not on historical bars.
        /// </summary>
        protected void Alert(int sign, string msg, bool enableAlerts, bool showArrow, string alertFileName)
        {
            if (sign !=0)
            if (showArrow)
            {
                // The tag is built from CurrentBar, so a second call on the same bar replaces the
                // drawing instead of adding another one.
                canvas.po.DrawEntry(CurrentBar.ToString() + "Alert", "", 0, double.NaN, sign > 0, this.High[0], this.Low[0]);
            }

            if (sign !=0)
            if (enableAlerts && alert_alertBar != CurrentBar && !Historical)
            {
                // Rearm time is 10 seconds, with white background and black text. alert_alertBar
                // records the bar so that repeated calls within one bar stay silent.
                base.Alert(GetType().Name, Priority.High, msg, alertFileName,10, Color.White, Color.Black);
                alert_alertBar = CurrentBar;
            }
        }


        /// <summary>
        /// Returns the price series for bars index bip that matches priceType. Any value without
        /// its own branch, such as PriceType.Open, falls through to BarsArray[bip].
        /// </summary>
        public IDataSeries GetPriceType(int bip, PriceType priceType) 
        {

            if (priceType == PriceType.Close)
            {
                return Closes[bip];
            }
            if (priceType == PriceType.Typical)
            {
                return Typicals[bip];
            }
            if (priceType == PriceType.High)
            {
                return Highs[bip];
            }
            if (priceType == PriceType.Low)
            {
                return Lows[bip];
            }
            if (priceType == PriceType.Median)
            {
                return Medians[bip];
            }
            if (priceType == PriceType.Weighted)
            {
                return Weighteds[bip];
            }

            return BarsArray[bip];
        }


        /// <summary>
        /// Shortcut for series that are not line break charts. The Minute, 0, 0 arguments are
        /// ignored unless periodType is LineBreak.
        /// </summary>
        protected void AddBars(PeriodType periodType, int period)
        {
            AddBars(periodType, period, PeriodType.Minute, 0 ,0);
        }

        protected void AddBars(PeriodType periodType, int period, 
            PeriodType LineBreak_ChartType, 
            int LineBreak_ChartValue,
            int LineBreak_LineBreak)
        {
            log("Add Bars: {0} {1}", periodType, period);

            // Renko and line break series need their own Add methods on the instrument's full name
            // with Last data. Any other type goes through the plain Add(periodType, period). Each
            // added series takes the next BarsInProgress index in call order.
            if(periodType == PeriodType.Renko)
            {
                AddRenko(Instrument.FullName, period, MarketDataType.Last);
            }
            else if(periodType == PeriodType.LineBreak)
            {
                AddLineBreak(Instrument.FullName, LineBreak_ChartType, LineBreak_ChartValue, LineBreak_LineBreak, MarketDataType.Last);
            }
            else
            {
                Add(periodType, period);
            }
        }

        /// <summary>
        /// Zeroes every element in place. An empty array is left as it is, and a null array throws
        /// NullReferenceException when its Length is read.
        /// </summary>
        protected void ResetArray(ref int[] array)
        {
            for (int c = 0; c < array.Length; c++)
                array[c] = 0;
        }

        #region self self_EnterLong implementations


        // simple orders


        public IOrder self_EnterLong(int barsInProgressIndex, int quantity, string signalName)
        {
            // In managed mode a sign of +1 marks a long entry and exitOrder false marks an entry.
            // Both prices are NaN, so ManagedOrders builds a market order. The class field
            // liveUntilCancelled is used because this overload has no such parameter.
            if (managedOrders)
            {
                // fromEntrySignal is null here, so an empty signalName becomes "Long" inside
                // ManagedOrders.
                return ManagedOrders(1, false, barsInProgressIndex, liveUntilCancelled, quantity, double.NaN, double.NaN, signalName, null);
            }
            else
            {
                return base.EnterLong(barsInProgressIndex, quantity, signalName);
            }
        }

        public IOrder self_EnterShort(int barsInProgressIndex, int quantity, string signalName)
        {
            if (managedOrders)
            {
                return ManagedOrders(-1, false, barsInProgressIndex, liveUntilCancelled, quantity, double.NaN, double.NaN, signalName, null);
            }
            else
            {
                return base.EnterShort(barsInProgressIndex, quantity, signalName);
            }
        }


        public IOrder self_EnterLongLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, string signalName)
        {
            if (managedOrders)
            {
                // Only the limit price is given, so a Limit order results.
                return ManagedOrders(1, false, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, double.NaN, signalName, null);
            }
            else
            {
                return base.EnterLongLimit(barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, signalName);
            }
        }

        public IOrder self_EnterShortLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, string signalName)
        {
            if (managedOrders)
            {
                return ManagedOrders(-1, false, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, double.NaN, signalName, null);
            }
            else
            {
                return base.EnterShortLimit(barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, signalName);
            }

        }

        public IOrder self_EnterLongStop(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double stopPrice, string signalName)
        {
            if (managedOrders)
            {
                return ManagedOrders(1, false, barsInProgressIndex, liveUntilCancelled, quantity, double.NaN, stopPrice, signalName, null);
            }
            else
            {
                return base.EnterLongStop(barsInProgressIndex, liveUntilCancelled, quantity, stopPrice, signalName);
            }

        }

        public IOrder self_EnterShortStop(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double stopPrice, string signalName)
        {
            if (managedOrders)
            {
                return ManagedOrders(-1, false, barsInProgressIndex, liveUntilCancelled, quantity, double.NaN, stopPrice, signalName, null);
            }
            else
            {
                return base.EnterShortStop(barsInProgressIndex, liveUntilCancelled, quantity, stopPrice, signalName);
            }
        }


        protected IOrder self_EnterShortStopLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, double stopPrice, string signalName)
        {
            if (managedOrders)
            {
                return ManagedOrders(-1, false, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName, null);
            }
            else
            {
                return base.EnterShortStopLimit(barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName);
            }

        }

        protected IOrder self_EnterLongStopLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, double stopPrice, string signalName)
        {
            if (managedOrders)
            {
                return ManagedOrders(1, false, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName, null);
            }
            else
            {
                return base.EnterLongStopLimit(barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName);
            }

        }


        #endregion



        #region self self_EnterShort implementations


        // simple orders


        protected IOrder self_ExitLong()
        {
            if (managedOrders)
            {
                // int.MaxValue asks for everything. ManagedOrders cuts it down to
                // Position.Quantity when the position is long, or to 0 otherwise. The empty
                // fromEntrySignal gives the default signal name "Exit" and sends the order on
                // shortExecutionBIP.
                return ManagedOrders(1, true, shortExecutionBIP, false, int.MaxValue, double.NaN, double.NaN, "", "");
            }
            else
            {
                return base.ExitLong();
            }

        }

        protected IOrder self_ExitShort()
        {
            if (managedOrders)
            {
                // Mirror of self_ExitLong(): a sign of -1 with exitOrder true yields BuyToCover,
                // sent on longExecutionBIP and capped at the short position size.
                return ManagedOrders(-1, true, longExecutionBIP, false, int.MaxValue, double.NaN, double.NaN, "", "");
            }
            else
            {
                return base.ExitShort();
            }

        }

        protected IOrder self_ExitLong(string fromEntrySignal)
        {
            // int.MaxValue is capped in ManagedOrders at the named entry's filled minus covered
            // quantity. If no entry has that name the cap is 0 and nothing is submitted.
            return self_ExitLong(fromEntrySignal, int.MaxValue);
        }

        protected IOrder self_ExitLong(string fromEntrySignal, int quantity)
        {
            if (managedOrders)
            {
                return ManagedOrders(1, true, shortExecutionBIP, false, quantity, double.NaN, double.NaN, "", fromEntrySignal);
            }
            else
            {
                return base.ExitLong(fromEntrySignal);
            }

        }

        protected IOrder self_ExitShort(string fromEntrySignal)
        {
            return self_ExitShort(fromEntrySignal, int.MaxValue);
        }

        protected IOrder self_ExitShort(string fromEntrySignal, int quantity)
        {
            if (managedOrders)
            {
                return ManagedOrders(-1, true, longExecutionBIP, false, quantity, double.NaN, double.NaN, "", fromEntrySignal);
            }
            else
            {
                return base.ExitShort(fromEntrySignal);
            }

        }

        protected IOrder self_ExitLongStopLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, double stopPrice, string signalName, string fromEntrySignal)
        {
            if (managedOrders)
            {
                return ManagedOrders(1, true, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName, fromEntrySignal);
            }
            else
            {
                return base.ExitLongStopLimit(barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName, fromEntrySignal);
            }

        }


        protected IOrder self_ExitShortStopLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, double stopPrice, string signalName, string fromEntrySignal)
        {
            if (managedOrders)
            {
                return ManagedOrders(-1, true, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName, fromEntrySignal);
            }
            else
            {
                return base.ExitShortStopLimit(barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName, fromEntrySignal);
            }

        }


        protected IOrder self_ExitLongStop(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double stopPrice, string signalName, string fromEntrySignal)
        {
            if (managedOrders)
            {
                return ManagedOrders(1, true, barsInProgressIndex, liveUntilCancelled, quantity, double.NaN, stopPrice, signalName, fromEntrySignal);
            }
            else
            {
                return base.ExitLongStop(barsInProgressIndex, liveUntilCancelled, quantity, stopPrice, signalName, fromEntrySignal);
            }

        }


        protected IOrder self_ExitShortStop(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double stopPrice, string signalName, string fromEntrySignal)
        {
            if (managedOrders)
            {
                return ManagedOrders(-1, true, barsInProgressIndex, liveUntilCancelled, quantity, double.NaN, stopPrice, signalName, fromEntrySignal);
            }
            else
            {
                return base.ExitShortStop(barsInProgressIndex, liveUntilCancelled, quantity, stopPrice, signalName, fromEntrySignal);
            }


        }


        protected IOrder self_ExitLongLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, string signalName, string fromEntrySignal)
        {
            if (managedOrders)
            {
                return ManagedOrders(1, true, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, double.NaN, signalName, fromEntrySignal);
            }
            else
            {
                return base.ExitLongLimit(barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, signalName, fromEntrySignal);
            }

        }

        protected IOrder self_ExitShortLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, string signalName, string fromEntrySignal)
        {
            if (managedOrders)
            {
                return ManagedOrders(-1, true, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, double.NaN, signalName, fromEntrySignal);
            }
            else
            {
                return base.ExitShortLimit(barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, signalName, fromEntrySignal);
            }

        }
        #endregion
        

        #region self self_CancelOrder implementation


        /// <summary>
        /// In managed mode the order must be a FinalOrder, because ManagedCancelOrder casts it and
        /// would throw InvalidCastException on any other IOrder.
        /// </summary>
        protected void self_CancelOrder(IOrder order)
        {
            if (managedOrders)
            {
                ManagedCancelOrder(order);
            }
            else
            {
                base.CancelOrder(order);
            }
        }

        #endregion

        /// <summary>
        /// A GUID in "N" format gives 32 hex digits without hyphens, uppercased here. ManagedOrders
        /// uses it as an OCO group id.
        /// </summary>
        public string NewOrderId()
        {
            return Guid.NewGuid().ToString("N").ToUpper();
        }

        /// <summary>
        /// Single path for every managed entry and exit. It derives the action and order type, caps
        /// exit sizes and fills in a default signal name. It then either amends the working order
        /// already stored under that name or submits a new one and stores its FinalOrder wrapper.
        /// The wrapper is returned, or null when nothing exists or could be submitted.
        /// </summary>
        protected IOrder ManagedOrders(int sign, bool exitOrder, int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, double stopPrice, string signalName, string fromEntrySignal)
        {

            // checkCancelBIP, when non-negative, overrides the series on which expiry is tracked.
            // The order is still submitted on barsInProgressIndex, but SubmittedOnBarNo and the
            // ManagedOnBarUpdate expiry use checkBIP.
            int checkBIP = barsInProgressIndex;
            if (checkCancelBIP >= 0)
            {
                checkBIP = checkCancelBIP;
            }
            



#region Get Action for New Order
            // sign > 0 means the long side: Buy to enter, Sell to exit. Otherwise it is the short
            // side: SellShort to enter, BuyToCover to exit.
            OrderAction orderAction = exitOrder ? (sign > 0 ? OrderAction.Sell : OrderAction.BuyToCover) : (sign > 0 ? OrderAction.Buy : OrderAction.SellShort);
#endregion

#region Get OrderType for New Order

            // NaN means "no price". No prices gives Market, a stop price only gives Stop, a limit
            // price only gives Limit, and both give StopLimit.
            OrderType orderType =
                double.IsNaN(limitPrice) ?
                        double.IsNaN(stopPrice) ? OrderType.Market : OrderType.Stop
                 :
                        double.IsNaN(stopPrice) ? OrderType.Limit : OrderType.StopLimit;

#endregion

#region Get Quantity for EXIT Order

            // EntryOrder stays null unless this is an exit tied to a stored entry. Later it
            // decides OCO grouping and the suppression branch below.
            FinalOrder EntryOrder = null;
            if (exitOrder)
            {
                int maxExitQnt = 0;
                if (!string.IsNullOrEmpty(fromEntrySignal))
                {
                    // Example: entry filled 3, of which 1 is already covered by earlier exits,
                    // leaves maxExitQnt = 2. A request for int.MaxValue becomes 2.
                    if (managedOrderList.TryGetValue(fromEntrySignal, out EntryOrder))
                    {
                        maxExitQnt = EntryOrder.Filled - EntryOrder.covered;
                    }
                }
                else if (((orderAction == OrderAction.Sell) && Position.MarketPosition == MarketPosition.Long) || ((orderAction == OrderAction.BuyToCover) && Position.MarketPosition == MarketPosition.Short))
                {
                    // Without a named entry, the whole position may be closed, but only when the
                    // exit side matches the current position. A Sell while flat or short gets a
                    // cap of 0.
                    maxExitQnt = Position.Quantity;
                }
                // A cap of 0 makes quantity 0. The create block below then submits nothing.
                quantity = Math.Min(quantity, maxExitQnt);
            }
#endregion

#region Get Signal Name for new Order

            // Default names follow a prefix-plus-entry pattern. Exiting entry "Long" becomes
            // "ExitLong", and an entry with a null fromEntrySignal becomes just "Long" or "Short".
            if (string.IsNullOrEmpty(signalName))
            {
                if (exitOrder)
                {
                    signalName = "Exit" + fromEntrySignal;
                }
                else
                {
                    signalName = (sign > 0 ? "Long" : "Short") + fromEntrySignal;
                }
            }
#endregion


#region Modify EXISTING Order

            IOrder ResNewOrder = null;
            FinalOrder order = null;
            bool NeedCreateNewOrder = true;
            // The signal name is the dictionary key, so a repeat call with the same name amends or
            // suppresses rather than duplicating orders.
            if (managedOrderList.TryGetValue(signalName, out order))
            {

                // Only an order that is still unfilled, not finished and not a market order can be
                // amended in place. Market orders and orders with any fill fall through.
                if (quantity > 0 && order.Filled == 0
                && order.OrderState != OrderState.Cancelled
                && order.OrderState != OrderState.PendingCancel
                && order.OrderState != OrderState.Filled
                && order.OrderState != OrderState.Rejected
                && order.OrderType != OrderType.Market)
                {
                    // нужно кол-получить кол-во на которое можно менять заявку
                    if (quantity != order.Quantity
                    || limitPrice != order.LimitPrice || stopPrice != order.StopPrice)
                    {
                        // Quantity and both prices are sent together. A changed price alone still
                        // resubmits the current quantity.
                        ChangeOrder(order.ntOrder, quantity, limitPrice, stopPrice);
                    }
                    NeedCreateNewOrder = false;
                }
                else if (exitOrder && quantity > 0 
                    && order.OrderState != OrderState.Cancelled
                    && order.OrderState != OrderState.PendingCancel
                    && order.OrderState != OrderState.Rejected
                    && EntryOrder != null
                    && fromEntrySignal == order.FromEntrySignal)
                {
                    // An exit for the same entry already exists under this name and has fills, so
                    // no second order is sent. With quantity 0 the create block is skipped, and
                    // the existing order is returned and re-stamped below.
                    quantity = 0;
                }
            }
#endregion

#region CREATE new Order
            if (NeedCreateNewOrder)
            {
                
                // submit new

                string ocoID = "";
                // All exits for one entry share the entry's ocoId, created on first use, so its
                // stop and target form one OCO group and a fill on one cancels the other.
                if (exitOrder && EntryOrder != null)
                {
                    if (EntryOrder.ocoId == null)
                    {
                        EntryOrder.ocoId = NewOrderId();
                    }
                    ocoID = EntryOrder.ocoId;
                }
                else if (AllowTwoSideTrade && !exitOrder && !string.IsNullOrEmpty(EntryOcoID))
                {
                    // With two-sided trading, entries join the EntryOcoID group, so a long and a
                    // short entry can be placed as one OCO pair.
                    ocoID = EntryOcoID;
                }


                // A non-positive quantity submits nothing, leaving ResNewOrder null.
                if (quantity > 0)
                ResNewOrder = SubmitOrder(barsInProgressIndex, orderAction, orderType, quantity, limitPrice, stopPrice, ocoID, signalName);

                
                if (ResNewOrder != null)
                {
                    order = new FinalOrder(ResNewOrder);
                    order.liveUntilCancelled = liveUntilCancelled;
                    order.barsInProgressIndex = checkBIP;
                    order.fromEntrySignal = fromEntrySignal;
                    // Stored under the derived signal name, replacing any earlier record with that
                    // name, such as a filled or cancelled order that fell through the amend test.
                    managedOrderList[signalName] = order;
                }
            }	// create new order
            #endregion

            // The existing or new order is stamped with the current bar of checkBIP. This restarts
            // its one-bar lifetime in ManagedOnBarUpdate, even when it was only amended or left
            // alone.
            if (order != null)
            {
                order.SubmittedOnBarNo = CurrentBarArray[checkBIP];
            }


            return order;

        }

        /// <summary>
        /// Cancels a stored order if it is still live and removes its record from managedOrderList
        /// in every case. An unfilled entry also takes down the exits attached to it.
        /// </summary>
        private void ManagedCancelOrder(IOrder order)
        {
            FinalOrder order2 = (FinalOrder)order;
            // Only live states are sent to CancelOrder. Filled, cancelled or rejected orders skip
            // the cancel and are only removed below.
            if (order2.ntOrder.OrderState == OrderState.Working
                || order2.ntOrder.OrderState == OrderState.Initialized
                || order2.ntOrder.OrderState == OrderState.PartFilled
                || order2.ntOrder.OrderState == OrderState.PendingChange
                || order2.ntOrder.OrderState == OrderState.PendingSubmit
                || order2.ntOrder.OrderState == OrderState.PendingSubmit
                || order2.ntOrder.OrderState == OrderState.Accepted)
            {
                CancelOrder(order2.ntOrder);


                // An entry with no fills has nothing to protect. Its exits, found by
                // FromEntrySignal equal to the entry's name, are cancelled too, except part-filled
                // ones.
                if (order.Filled == 0)
                {
                    if (order.OrderAction == OrderAction.Buy || order.OrderAction == OrderAction.SellShort)
                    {
                        // Matches are collected first because the recursive call removes entries
                        // from managedOrderList, and changing a Dictionary while enumerating it
                        // throws.
                        List<FinalOrder> cancelThisOrders = new List<FinalOrder>();
                        foreach (FinalOrder orderToCancel in managedOrderList.Values)
                        {
                            if (orderToCancel.FromEntrySignal == order2.Name)
                                if (orderToCancel.OrderState != OrderState.PartFilled)
                                    cancelThisOrders.Add(orderToCancel);
                        }

                        // The collected orders are exits, with Sell or BuyToCover actions, so each
                        // recursive call cancels only itself and goes no deeper.
                        foreach (IOrder orderToCancel in cancelThisOrders)
                        {
                            ManagedCancelOrder(orderToCancel);
                        }
                    }
                }
            }
            // удаляем в любом случае, чтобы не было проблем
            managedOrderList.Remove(order2.Name);

        }




        /// <summary>
        /// Runs only in managed mode. It cancels short-lived orders that went a bar unfilled and
        /// removes finished orders from the dictionary so that their signal names can be used
        /// again.
        /// </summary>
        private void ManagedOnBarUpdate()
        {
            if (managedOrders)
            {
                #region cancel  not working managedOrderList!!!
                // Collected first and cancelled after the loop, because ManagedCancelOrder removes
                // entries from the dictionary being enumerated.
                List<FinalOrder> cancelThisOrders = new List<FinalOrder>();
                foreach (FinalOrder order in managedOrderList.Values)
                {
                    // The expiry test applies only to orders tracked on the series now updating.
                    // For those, CurrentBar and SubmittedOnBarNo, taken from
                    // CurrentBarArray[checkBIP], count bars of the same series.
                    OrderState s = order.OrderState;

                    // заявки не являющиеся стоп-заявками
                    if (!order.LiveUntilCancelled && order.barsInProgressIndex == BarsInProgress
                        && order.SubmittedOnBarNo != CurrentBar
                        && order.Filled == 0 && (s == OrderState.Working || s == OrderState.Accepted))
                    {
                        // Example: an order without liveUntilCancelled, submitted on bar 100 and
                        // still Working and unfilled on bar 101, is cancelled here.
                        cancelThisOrders.Add(order);
                    }
                    else if (
                        (order.OrderState == OrderState.Filled && order.Filled - order.covered == 0)
                         ||
                        (order.OrderState == OrderState.Cancelled) // очищаем память чтобы использовать позднее
                        )
                    {
                        // A filled order whose fills are all matched by covered, or any cancelled
                        // order, is only removed. Its state skips the CancelOrder call in
                        // ManagedCancelOrder.
                        cancelThisOrders.Add(order);
                    }
                }

                // Cancel  not working managedOrderList



                foreach (FinalOrder order in cancelThisOrders)
                {
                    ManagedCancelOrder(order);
                }
                #endregion

            }

        }


        /// <summary>
        /// Given an entry order, brings its linked exits in line with the part still open (Filled
        /// minus covered). Exits larger than that are resized, or cancelled when nothing is left
        /// open.
        /// </summary>
        private void ManagedUpdateStopAndTargetQnt(FinalOrder order)
        {
            log("DBG: ManagedUpdateStopAndTargetQnt: {0}", order);

            #region update qnt or change stop and target   // only apply for entry managedOrderList

            if (true)
            {
                List<FinalOrder> cancelThisOrders = new List<FinalOrder>();
                List<FinalOrder> changeThisOrders = new List<FinalOrder>();

                foreach (FinalOrder order2 in managedOrderList.Values)
                {
                    // Only exits whose unfilled remainder exceeds the open amount are touched.
                    // Example: entry filled 3 with 1 covered leaves 2 open, so a stop of 3 with 0
                    // filled is resized, but a stop of 2 is left alone.
                    if (order2.FromEntrySignal == order.Name
                        // Остаток позиции
                        && (order2.Quantity - order2.Filled) > (order.Filled - order.covered))
                    {
                        // Nothing left open means the protective orders have no position behind
                        // them.
                        if (order.Filled - order.covered == 0)
                        {
                            cancelThisOrders.Add(order2);
                        }
                        else
                        {
                            changeThisOrders.Add(order2);
                        }
                    }




                }

                foreach (FinalOrder order2 in changeThisOrders)
                {
                    // Re-enters ManagedOrders with the exit's own name and prices. Found by name,
                    // the order takes the amend path, with the new size equal to open minus
                    // already filled. Example: open 2, filled 0 gives 2. The Sell action maps back
                    // to sign 1 so that the action is unchanged.
                    ManagedOrders(order2.OrderAction == OrderAction.Sell ? 1 : -1, true, order2.barsInProgressIndex, order2.LiveUntilCancelled,
                      (order.Filled - order.covered) - order2.Filled,
                      order2.LimitPrice,
                      order2.StopPrice,
                      order2.Name, order2.FromEntrySignal);
                }

                // Cancels run after the resize loop, over a list built before any change, since
                // both paths modify managedOrderList.
                foreach (FinalOrder order2 in cancelThisOrders)
                {
                    ManagedCancelOrder(order2);
                    // управляем ордерами с помощью ManagedUpdateQnt -> ManagedOrders
                }

            }


            #endregion

        }

        /// <summary>
        /// For an exit order, credits its fills that are not yet counted (Filled minus covered)
        /// against open entries by raising covered on both sides. Affected entries then get their
        /// other exits resized. Entry orders pass through untouched.
        /// </summary>
        private void ManagedOnOrderUpdate(FinalOrder order)
        {
            #region balance and update Entry and Exit order // only applay for FILLED and PendingReplace

            // if quantity still avalible SUBMIT another order - it is a REVERSE!
            // this part created for barsInProgressIndex > 0 when we use lightning fast switching between o and 1 barsInProgressIndex 
            // also this part must be work when QuantityType = Fixed! because NTOrder.Filled  can be < needed Order Quantity !!! 

            // може быть кривая заявка которая осталась на уровне 1 контракта 
            // нужно создавать отдельную обработку

            if (true)
            {
                // Entries are gathered here and resized only after crediting ends, so the
                // enumeration below is not disturbed by dictionary changes.
                List<FinalOrder> changeThisOrders = new List<FinalOrder>();
                if (order.OrderAction == OrderAction.BuyToCover || order.OrderAction == OrderAction.Sell)
                {
                    // Example: an exit filled 2 with 0 covered has 2 contracts still to credit to
                    // entries.
                    int qntForEntry = order.Filled - order.covered;
                    if (qntForEntry > 0)
                    {
                        // A named entry takes the credit alone, up to its open amount. Any excess
                        // is left over and logged below.
                        if (!string.IsNullOrEmpty(order.fromEntrySignal))
                        {
                            FinalOrder entryOrder;
                            if (managedOrderList.TryGetValue(order.fromEntrySignal, out entryOrder))
                            {
                                // exec can be 0 when the entry is already fully covered. The entry
                                // is then still queued for the resize check.
                                int exec = Math.Min(qntForEntry, entryOrder.Filled - entryOrder.covered);
                                entryOrder.covered += exec;
                                order.covered += exec;
                                qntForEntry -= exec;
                                // Exits in an OCO group skip the resize because their sibling is
                                // cancelled by the OCO link. Only exits without an ocoId trigger
                                // ManagedUpdateStopAndTargetQnt.
                                if (string.IsNullOrEmpty(order.ocoId))
                                {
                                    changeThisOrders.Add(entryOrder);
                                }
                            }
                        }
                        else
                        {
                            // Without a named entry, the fills are spread over entries of the
                            // opposite side in dictionary enumeration order. Example: entries A (1
                            // open) and B (3 open) with 2 to credit: A takes 1 and B takes 1, then
                            // the loop stops.
                            foreach (FinalOrder entryOrder in managedOrderList.Values)
                            {
                                // Sell closes Buy entries and BuyToCover closes SellShort entries.
                                // Exits of either side are skipped.
                                if (order.OrderAction == OrderAction.BuyToCover && entryOrder.OrderAction == OrderAction.SellShort
                                || order.OrderAction == OrderAction.Sell && entryOrder.OrderAction == OrderAction.Buy)
                                {
                                    int exec = Math.Min(qntForEntry, entryOrder.Filled - entryOrder.covered);
                                    entryOrder.covered += exec;
                                    order.covered += exec;
                                    qntForEntry -= exec;
                                    if (string.IsNullOrEmpty(order.ocoId))
                                    {
                                        changeThisOrders.Add(entryOrder);
                                    }

                                    if (qntForEntry == 0)
                                        break;// next order;

                                }

                            }
                        }


                    }

                    // A positive remainder means no stored entry could absorb these fills. They
                    // are only logged, and order.covered stays below Filled.
                    if (qntForEntry > 0) // еще осталось - что то странное? 
                    {
                        log("ManagedOrders: Failed to Updated covered order left {0} {1}", qntForEntry, order);
                    }

                    // Each listed entry now has a smaller open amount, so its linked exits are
                    // resized or cancelled to match.
                    foreach (FinalOrder order2 in changeThisOrders)
                    {
                        #region update qnt or change stop and target   // only apply for entry managedOrderList

                        ManagedUpdateStopAndTargetQnt(order2);
                        #endregion
                    }

                }
            }

            #endregion
        }

        /// <summary>
        /// Maps a raw platform order to its FinalOrder wrapper by reference equality on ntOrder.
        /// Platform orders not stored in managedOrderList are ignored, so neither bookkeeping nor
        /// OnOrderUpdate sees them.
        /// </summary>
        private void ManagedOnOrderUpdate(IOrder order)
        {
            FinalOrder foundorder = null;
            // Linear scan over every stored order on each update. The dictionary is keyed by
            // signal name, not by the platform order.
            foreach (FinalOrder managedOrder in managedOrderList.Values)
            {
                if (managedOrder.ntOrder == order)
                {
                    foundorder = managedOrder;
                    break;
                }
            }
            if (foundorder == null)
            {
                return;
            }

            // Bookkeeping runs first, so OnOrderUpdate already sees updated covered counts and any
            // resized or cancelled exits.
            ManagedOnOrderUpdate(foundorder);

            OnOrderUpdate(foundorder);

        }


        /// <summary>
        /// Switches between the self-managed path and the platform's built-in order handling.
        /// </summary>
        protected bool Managed
        {
            get
            {
                return managedOrders;
            }
            set
            {
                managedOrders = value;
                // Unmanaged is set to the same value, so that in managed mode the platform's own
                // order handling is turned off while this class handles orders itself.
                this.Unmanaged = managedOrders; ;
                if (managedOrders)
                {
                    // Turning managed mode on also turns on managedStopAndTarget. Turning it off
                    // leaves that flag as it was.
                    managedStopAndTarget = managedOrders;
                }

                log("ManagedOrders: Set = {0}", managedOrders);
            }
        }



        internal void CollectOrderChanges()
        {


        }


        private void ValidateOrderPrice(int sign, EEntryOrderType EntryOrderType, ref double stopPrice, ref double limitPrice)
        {
            #region Check orders rules!!!


            #endregion
        }

        protected void ValidateStoplossPrice(int sign, double entryPrice, ref double stopLossPrice)
        {
            #region Check Stoploss!!

           
            #endregion
        }

        protected void ValidateEntryPrice(int sign, ref double entryPrice)
        {
        }
    }
}
