#region Using declarations
using System;
using NinjaTrader.Cbi;
#endregion

// This namespace holds all strategies and is required. Do not change it.
namespace NinjaTrader.Strategy
{
    /// <summary>
    /// An order of the framework's own order manager: the platform order with the manager's
    /// bookkeeping (the quantity its exits have covered, its series and bar, its OCO id). Its
    /// signal link and lifetime are the manager's, the rest is the platform order's.
    /// </summary>
    public class FinalOrder : IOrder
    {
        internal IOrder ntOrder;
        internal int covered;
        internal int barsInProgressIndex;
        internal int SubmittedOnBarNo;
        internal bool liveUntilCancelled;
        internal string fromEntrySignal;
        internal string ocoId;

        public FinalOrder(IOrder ntOrder)
        {
            this.ntOrder = ntOrder;
        }

        public double AvgFillPrice { get { return ntOrder.AvgFillPrice; } }
        public int Filled { get { return ntOrder.Filled; } }
        public string FromEntrySignal { get { return fromEntrySignal; } }
        public Instrument Instrument { get { return ntOrder.Instrument; } }
        public double LimitPrice { get { return ntOrder.LimitPrice; } }
        public bool LiveUntilCancelled { get { return liveUntilCancelled; } }
        public string Name { get { return ntOrder.Name; } }
        public string Oco { get { return ntOrder.Oco; } }
        public OrderAction OrderAction { get { return ntOrder.OrderAction; } }
        public string OrderId { get { return ntOrder.OrderId; } }
        public OrderState OrderState { get { return ntOrder.OrderState; } }
        public OrderType OrderType { get { return ntOrder.OrderType; } }
        public int Quantity { get { return ntOrder.Quantity; } }
        public double StopPrice { get { return ntOrder.StopPrice; } }
        public DateTime Time { get { return ntOrder.Time; } }
        public string Token { get { return ntOrder.Token; } }

        public override string ToString()
        {
            return string.Format("{0} covered={1} bip={2} bar={3}", ntOrder, covered, barsInProgressIndex, SubmittedOnBarNo);
        }
    }
}
