// Stand-in for the charting platform (its NinjaTrader.Cbi order layer): orders, executions,
// positions, round-trip trades, the account and the enums a strategy names. Not the platform
// itself; only the members the project's code calls. The order simulation that drives these is
// the strategy base (stubs/Strategy.cs).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NinjaTrader.Cbi
{
    public enum MarketPosition { Flat, Long, Short }

    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }

    public enum OrderType { Limit, Market, Stop, StopLimit, Unknown }

    public enum OrderState { Accepted, Cancelled, Filled, Initialized, PartFilled, PendingCancel, PendingChange, PendingReplace, PendingSubmit, Rejected, Unknown, Working }

    public enum CalculationMode { Price, Ticks }

    public enum LogLevel { Warning, Error }

    public enum Priority { High }

    public enum PerformanceUnit { Currency }

    public enum TimeInForce { Day, Gtc }

    public interface IOrder
    {
        double AvgFillPrice { get; }
        int Filled { get; }
        string FromEntrySignal { get; }
        Instrument Instrument { get; }
        double LimitPrice { get; }
        bool LiveUntilCancelled { get; }
        string Name { get; }
        string Oco { get; }
        OrderAction OrderAction { get; }
        string OrderId { get; }
        OrderState OrderState { get; }
        OrderType OrderType { get; }
        int Quantity { get; }
        double StopPrice { get; }
        DateTime Time { get; }
        /// <summary>A key unique to the order for the whole run.</summary>
        string Token { get; }
    }

    public interface IExecution
    {
        Instrument Instrument { get; }
        /// <summary>Long for a buy, Short for a sell.</summary>
        MarketPosition MarketPosition { get; }
        string Name { get; }
        IOrder Order { get; }
        double Price { get; }
        int Quantity { get; }
        DateTime Time { get; }
    }

    public interface IPosition
    {
        double AvgPrice { get; }
        Instrument Instrument { get; }
        MarketPosition MarketPosition { get; }
        int Quantity { get; }
    }

    /// <summary>An order of the simulation; unused prices are 0.</summary>
    internal class SimOrder : IOrder
    {
        public double AvgFillPrice { get; internal set; }
        public int Filled { get; internal set; }
        public string FromEntrySignal { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public double LimitPrice { get; internal set; }
        public bool LiveUntilCancelled { get; internal set; }
        public string Name { get; internal set; }
        public string Oco { get; internal set; }
        public OrderAction OrderAction { get; internal set; }
        public string OrderId { get; internal set; }
        public OrderState OrderState { get; internal set; }
        public OrderType OrderType { get; internal set; }
        public int Quantity { get; internal set; }
        public double StopPrice { get; internal set; }
        public DateTime Time { get; internal set; }
        public string Token { get; internal set; }

        /// <summary>The trades the simulation had seen when it was submitted or changed: only later trades fill it.</summary>
        internal long Version;
        /// <summary>A stop-limit whose stop a trade has reached: it works as a limit.</summary>
        internal bool Triggered;
        /// <summary>A limit already through the market when placed (or, for a stop-limit, when triggered): it fills at the trade's price, not its own.</summary>
        internal bool Marketable;
        /// <summary>The bar series the order was submitted on, and its bar when last submitted.</summary>
        internal int Bip, TouchedBar;
        /// <summary>Managed orders not live until cancelled: cancelled once a later bar passes without resubmission.</summary>
        internal bool Expires;
        /// <summary>Managed entries: the filled quantity not yet closed.</summary>
        internal bool IsEntry;
        internal int Open;
        /// <summary>Managed exits placed by SetStopLoss / SetProfitTarget: the entry they protect.</summary>
        internal SimOrder Entry;
        internal bool IsExit;
        /// <summary>Orders of an ATM strategy: its id.</summary>
        internal string Atm;

        internal bool IsBuy { get { return OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover; } }

        internal bool Alive
        {
            get { return OrderState != OrderState.Filled && OrderState != OrderState.Cancelled && OrderState != OrderState.Rejected; }
        }

        public override string ToString()
        {
            MasterInstrument m = Instrument.MasterInstrument;
            return string.Format(CultureInfo.InvariantCulture, "Order '{0}' id={1} {2} {3} qty={4} limit={5} stop={6} {7} filled={8} avg={9} oco='{10}' fromEntry='{11}'",
                Name, OrderId, OrderAction, OrderType, Quantity, m.FormatPrice(LimitPrice), m.FormatPrice(StopPrice), OrderState, Filled,
                m.FormatPrice(AvgFillPrice), Oco, FromEntrySignal);
        }
    }

    internal class SimExecution : IExecution
    {
        public Instrument Instrument { get; internal set; }
        public MarketPosition MarketPosition { get; internal set; }
        public string Name { get; internal set; }
        public IOrder Order { get; internal set; }
        public double Price { get; internal set; }
        public int Quantity { get; internal set; }
        public DateTime Time { get; internal set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Execution '{0}' {1} {2} @ {3} {4:yyyy-MM-dd HH:mm:ss}",
                Name, MarketPosition, Quantity, Instrument.MasterInstrument.FormatPrice(Price), Time);
        }
    }

    /// <summary>A position in one instrument, netted from fills; its open fills are kept for FIFO round trips.</summary>
    public class Position : IPosition
    {
        readonly List<KeyValuePair<IExecution, int>> lots = new List<KeyValuePair<IExecution, int>>();

        internal Position(Instrument instrument)
        {
            Instrument = instrument;
        }

        public double AvgPrice { get; private set; }
        public Instrument Instrument { get; private set; }
        public MarketPosition MarketPosition { get; private set; }
        public int Quantity { get; private set; }

        int Sign { get { return MarketPosition == MarketPosition.Long ? 1 : MarketPosition == MarketPosition.Short ? -1 : 0; } }

        /// <summary>The open profit at price, in currency.</summary>
        public double GetProfitLoss(double price, PerformanceUnit unit)
        {
            return (price - AvgPrice) * Sign * Quantity * Instrument.MasterInstrument.PointValue;
        }

        /// <summary>Applies a fill; returns the round trips it closes, oldest open fill first.</summary>
        internal List<Trade> Apply(IExecution execution)
        {
            List<Trade> closed = new List<Trade>();
            int sign = execution.MarketPosition == MarketPosition.Long ? 1 : -1;
            int left = execution.Quantity;
            while (left > 0 && Sign == -sign)
            {
                KeyValuePair<IExecution, int> lot = lots[0];
                int qty = Math.Min(left, lot.Value);
                double points = (execution.Price - lot.Key.Price) * -sign;
                closed.Add(new Trade(lot.Key, execution, qty, points, points * Instrument.MasterInstrument.PointValue));
                left -= qty;
                Quantity -= qty;
                if (qty == lot.Value) lots.RemoveAt(0);
                else lots[0] = new KeyValuePair<IExecution, int>(lot.Key, lot.Value - qty);
                if (Quantity == 0)
                {
                    MarketPosition = MarketPosition.Flat;
                    AvgPrice = 0;
                }
            }
            if (left > 0)
            {
                AvgPrice = (AvgPrice * Quantity + execution.Price * left) / (Quantity + left);
                Quantity += left;
                MarketPosition = execution.MarketPosition;
                lots.Add(new KeyValuePair<IExecution, int>(execution, left));
            }
            return closed;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} @ {2}", MarketPosition, Quantity, Instrument.MasterInstrument.FormatPrice(AvgPrice));
        }
    }

    /// <summary>One round trip: an entry fill matched with an exit fill for Quantity; profits are per unit.</summary>
    public class Trade
    {
        internal Trade(IExecution entry, IExecution exit, int quantity, double profitPoints, double profitCurrency)
        {
            Entry = entry;
            Exit = exit;
            Quantity = quantity;
            ProfitPoints = profitPoints;
            ProfitCurrency = profitCurrency;
        }

        public IExecution Entry { get; private set; }
        public IExecution Exit { get; private set; }
        public int Quantity { get; private set; }
        public double ProfitPoints { get; private set; }
        public double ProfitCurrency { get; private set; }
    }

    public class TradeCollection
    {
        readonly List<Trade> trades = new List<Trade>();
        public int Count { get { return trades.Count; } }
        public Trade this[int index] { get { return trades[index]; } }
        internal void Add(Trade trade) { trades.Add(trade); }
    }

    public class Performance
    {
        readonly TradeCollection allTrades = new TradeCollection();
        public TradeCollection AllTrades { get { return allTrades; } }
    }

    public class Account
    {
        internal Account(string name) { Name = name; }
        public string Name { get; private set; }
    }
}
