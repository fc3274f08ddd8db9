/*
 * Holds one pending trade: an entry order with the stop and target orders attached to it, fallback
 * stop and target prices, bookkeeping indices and free-form user fields. Stop and target orders
 * live in name-keyed dictionaries, and StopOrder and TargetOrder expose only the first entry of
 * each. The price properties prefer live order prices over the stored ones unless that order was
 * cancelled. The position properties derive direction and net exposure from the fill counts of the
 * entry, stop and target orders.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Indicator;

namespace NinjaTrader.Strategy {
    /// <summary>
    /// Represents pending trade : order + target + stop.
    /// </summary>
    internal class TradeInfo {
        private IOrder order;
        private string name;
        private int qnt;
        private bool movedToBE;
        internal int level;
        internal int barNo;
        internal int orderIndex;
        internal int BarsInProgress;
        internal bool pendingRemove;
        internal int FilledBarId;
        internal CalculationMode stop_calculationMode;
        internal CalculationMode target_calculationMode;
        internal double stop_limitValue;
        internal double EntryLimitPrice;
        internal double EntryStopPrice;
        internal bool userData2;
        internal bool userData3;
        internal bool userData5;
        internal bool userData6;
        internal string additionalInfo;
        internal int nativeId;
        private double stopPrice;
        private double targetPrice;
        internal bool manual_target_moved;
        internal bool manual_stoploss_moved;

        /// <summary>
        /// Returns the first value enumerated from StopOrders, or null when the dictionary is null
        /// or empty; with several stops, the one returned depends on dictionary enumeration order.
        /// </summary>
        public IOrder StopOrder { get {
            if (StopOrders != null)
                foreach (IOrder item in StopOrders.Values)
                    return item;
            return null;
        } }
        public IOrder TargetOrder { get {
            if (TargetOrders != null)
                foreach (IOrder item in TargetOrders.Values)
                    return item;
            return null;
        } }
        internal Dictionary<String, IOrder> StopOrders = new Dictionary<string, IOrder>();
        internal Dictionary<String, IOrder> TargetOrders = new Dictionary<string, IOrder>();

        /// <summary>
        /// Returns order's name (if referencing a valid order).
        /// </summary>
        public string Name { get { return order != null ? order.Name : name; } set { this.name = value; } }

        public int Qnt { get { return qnt; } set { this.qnt = value; } }

        internal bool MovedToBE { get { return movedToBE; } set { this.movedToBE = value; } }
        internal IOrder Order { get { return order; } set { this.order = value; } }
        /// <summary>
        /// While a stop order exists and is not cancelled, its live StopPrice wins. The setter only
        /// changes the stored fallback, so a new value shows only once the stop order is gone or
        /// cancelled.
        /// </summary>
        internal double StopPrice { get { return StopOrder != null && StopOrder.OrderState != OrderState.Cancelled ? StopOrder.StopPrice : stopPrice; } set { this.stopPrice = value; } }
        /// <summary>
        /// Same rule as StopPrice, reading the target order's LimitPrice instead.
        /// </summary>
        internal double TargetPrice { get { return TargetOrder != null && TargetOrder.OrderState != OrderState.Cancelled ? TargetOrder.LimitPrice : targetPrice; } set { this.targetPrice = value; } }
        internal MarketPosition expectedMarketPosition = MarketPosition.Flat;
        /// <summary>
        /// NaN marks stop and target values that have not been set yet; ToString prints them as
        /// they are.
        /// </summary>
        internal double stop_value = double.NaN;
        internal double target_value = double.NaN;
        internal double userData1 = double.NaN;
        internal double userData4 = double.NaN;

        /// <summary>
        /// The entry order may be null; Name, ToString and both position properties handle that
        /// case.
        /// </summary>
        internal TradeInfo(IOrder order, double stopPrice, double targetPrice, int barNo, int executionBIP, string additionalInfo, int index) {
            this.order = order;
            this.stopPrice = stopPrice;
            this.targetPrice = targetPrice;
            this.barNo = barNo;
            this.BarsInProgress = executionBIP;
            this.additionalInfo = additionalInfo;
            this.orderIndex = index;
        }

        /// <summary>
        /// Net open quantity is entry fills minus stop and target fills. For example, 3 filled, 1
        /// stopped and 2 targeted gives 0, so Flat; any other net takes its direction from
        /// MarketPosition.
        /// </summary>
        internal MarketPosition TotalMarketPosition { get {
            if (order != null) {
                int net = order.Filled;
                if (StopOrder != null)
                    net -= StopOrder.Filled;
                if (TargetOrder != null)
                    net -= TargetOrder.Filled;
                if (net == 0)
                    return MarketPosition.Flat;

                return MarketPosition;
            }
            // With no entry order nothing is open, as MarketPosition reports.
            return MarketPosition.Flat;
        } }
        internal MarketPosition MarketPosition { get {
            // Direction comes from the entry order's action once it has any fill; actions other
            // than Buy, Sell or SellShort fall through to Flat.
            if (order != null && order.Filled > 0) {
                if (order.OrderAction == OrderAction.Buy)
                    return MarketPosition.Long;
                if (order.OrderAction == OrderAction.Sell || order.OrderAction == OrderAction.SellShort)
                    return MarketPosition.Short;
            }
            return MarketPosition.Flat;
        } }
        public override string ToString() {
            return string.Format("[TradeInfo {0} tiStop:{1} tiTarget:{2}]", order != null ? order.ToString() : "NULL", stop_value, target_value);
        }
    }
}
