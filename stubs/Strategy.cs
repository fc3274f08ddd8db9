// Stand-in for the charting platform: the strategy base with its order routing, run on a plain
// order simulation (not an exchange) fed by the host's trades. Market orders fill at the next
// trade; stop orders when a later trade reaches them; limit orders, and triggered stop-limits, when
// a later trade goes through their limit (a trade at the limit only touches it); managed stops and
// targets are placed when their entry fills; ATM strategies run on the same simulation. Each order
// change and fill is written to the host's output. Not the platform itself; only the members the
// project's code calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.Strategy
{
    /// <summary>How order quantities are set. The stand-in has fixed quantities only (DefaultQuantity), under both names the code uses.</summary>
    public enum QuantityType { Fixed, FixedUnitsQuantityTypeVal = Fixed }

    /// <summary>An ATM strategy template: stop and target in ticks from the entry fill (0: none) and the entry quantity.</summary>
    public class AtmTemplate
    {
        public int StopTicks;
        public int TargetTicks;
        public int Quantity = 1;
    }

    public abstract class StrategyBase : NinjaScriptBase
    {
        const double Eps = 1e-9;

        /// <summary>ATM strategy templates by name; the host sets them.</summary>
        public static readonly Dictionary<string, AtmTemplate> AtmTemplates = new Dictionary<string, AtmTemplate>(StringComparer.OrdinalIgnoreCase);

        readonly List<SimOrder> working = new List<SimOrder>();
        /// <summary>Managed entries with an open quantity, oldest fill first.</summary>
        readonly List<SimOrder> entries = new List<SimOrder>();
        readonly Dictionary<string, KeyValuePair<CalculationMode, double>> stopLosses = new Dictionary<string, KeyValuePair<CalculationMode, double>>();
        readonly Dictionary<string, KeyValuePair<CalculationMode, double>> profitTargets = new Dictionary<string, KeyValuePair<CalculationMode, double>>();
        readonly Dictionary<string, Position> atmPositions = new Dictionary<string, Position>();
        readonly Dictionary<string, AtmTemplate> atmStrategies = new Dictionary<string, AtmTemplate>();
        readonly Dictionary<string, DateTime> alerts = new Dictionary<string, DateTime>();
        readonly List<IndicatorBase> pendingIndicators = new List<IndicatorBase>();
        readonly Performance performance = new Performance();
        readonly Account account = new Account("Sim101");
        Position position;
        /// <summary>The last trade the simulation has seen: the market that stop orders are checked against.</summary>
        double market = double.NaN;
        /// <summary>The trades the simulation has seen; an order fills only on a trade after those seen when it was placed or changed.</summary>
        long seen;
        int orderCount;
        bool enabled = true;

        protected StrategyBase()
        {
            DefaultQuantity = 1;
            TimeInForce = TimeInForce.Gtc;
        }

        public Account Account { get { return account; } }
        public Performance Performance { get { return performance; } }
        public Position Position { get { return position ?? (position = new Position(Instrument)); } }
        /// <summary>One position per instrument; the stand-in trades the chart's instrument only.</summary>
        public Position[] Positions { get { return new[] { Position }; } }
        public int DefaultQuantity { get; set; }
        public QuantityType QuantityType { get; set; }
        public TimeInForce TimeInForce { get; set; }
        public bool Unmanaged { get; set; }

        /// <summary>A disabled strategy gets no more bar updates or market data; its orders stay in the simulation.</summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled && !value) Print(string.Format("{0} Strategy {1} disabled", Stamp, Name ?? GetType().Name));
                enabled = value;
            }
        }

        internal override bool Running { get { return enabled; } }

        protected virtual void OnOrderUpdate(IOrder order) { }
        protected virtual void OnExecution(IExecution execution) { }
        protected virtual void OnPositionUpdate(IPosition position) { }

        protected virtual void OnOrderTrace(DateTime timestamp, string message)
        {
            Print(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", timestamp, message));
        }

        /// <summary>Puts an indicator on this strategy's chart, run after each of its bar updates.</summary>
        protected void Add(IndicatorBase indicator)
        {
            if (barsList.Count == 0) pendingIndicators.Add(indicator);
            else AttachIndicator(indicator);
        }

        /// <summary>The host has set this strategy's bars: indicators added in Initialize go on them now.</summary>
        internal override void SetInput(IDataSeries input)
        {
            foreach (IndicatorBase indicator in pendingIndicators) AttachIndicator(indicator);
            pendingIndicators.Clear();
        }

        /// <summary>A Renko series; the bars are whatever the data layer builds for PeriodType.Renko.</summary>
        protected void AddRenko(string instrumentName, int brickSize, MarketDataType marketDataType)
        {
            Add(instrumentName, PeriodType.Renko, brickSize, marketDataType);
        }

        /// <summary>A line-break series; the data layer's period holds one value, the line count.</summary>
        protected void AddLineBreak(string instrumentName, PeriodType basePeriodType, int basePeriodValue, int lineBreakCount, MarketDataType marketDataType)
        {
            Add(instrumentName, PeriodType.LineBreak, lineBreakCount, marketDataType);
        }

        public double GetCurrentBid() { return Host != null && Host.LastTick != null ? Host.LastTick.Bid : double.NaN; }

        public double GetCurrentAsk() { return Host != null && Host.LastTick != null ? Host.LastTick.Ask : double.NaN; }

        /// <summary>Writes the alert to the output, once per rearmSeconds for one id.</summary>
        public void Alert(string id, Priority priority, string message, string soundLocation, int rearmSeconds, Color backColor, Color foreColor)
        {
            DateTime last;
            if (alerts.TryGetValue(id, out last) && Now < last.AddSeconds(rearmSeconds)) return;
            alerts[id] = Now;
            Print(string.Format("{0} Alert {1} {2}: {3}", Stamp, id, priority, message));
        }

        public void Log(string message, LogLevel logLevel)
        {
            Print(string.Format("{0} Log {1}: {2}", Stamp, logLevel, message));
        }

        #region Managed orders
        public IOrder EnterLong(int barsInProgressIndex, int quantity, string signalName)
        {
            return Enter(OrderAction.Buy, OrderType.Market, barsInProgressIndex, false, quantity, 0, 0, signalName);
        }

        public IOrder EnterShort(int barsInProgressIndex, int quantity, string signalName)
        {
            return Enter(OrderAction.SellShort, OrderType.Market, barsInProgressIndex, false, quantity, 0, 0, signalName);
        }

        public IOrder EnterLongLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, string signalName)
        {
            return Enter(OrderAction.Buy, OrderType.Limit, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, 0, signalName);
        }

        public IOrder EnterShortLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, string signalName)
        {
            return Enter(OrderAction.SellShort, OrderType.Limit, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, 0, signalName);
        }

        public IOrder EnterLongStop(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double stopPrice, string signalName)
        {
            return Enter(OrderAction.Buy, OrderType.Stop, barsInProgressIndex, liveUntilCancelled, quantity, 0, stopPrice, signalName);
        }

        public IOrder EnterShortStop(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double stopPrice, string signalName)
        {
            return Enter(OrderAction.SellShort, OrderType.Stop, barsInProgressIndex, liveUntilCancelled, quantity, 0, stopPrice, signalName);
        }

        public IOrder EnterLongStopLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, double stopPrice, string signalName)
        {
            return Enter(OrderAction.Buy, OrderType.StopLimit, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName);
        }

        public IOrder EnterShortStopLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, double stopPrice, string signalName)
        {
            return Enter(OrderAction.SellShort, OrderType.StopLimit, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName);
        }

        /// <summary>Closes the whole long position at market.</summary>
        public IOrder ExitLong() { return ExitLong(""); }

        public IOrder ExitShort() { return ExitShort(""); }

        /// <summary>Closes the open quantity of the long entries named fromEntrySignal (all when empty) at market.</summary>
        public IOrder ExitLong(string fromEntrySignal)
        {
            return Exit(OrderAction.Sell, OrderType.Market, BarsInProgress, false, int.MaxValue, 0, 0, "", fromEntrySignal);
        }

        public IOrder ExitShort(string fromEntrySignal)
        {
            return Exit(OrderAction.BuyToCover, OrderType.Market, BarsInProgress, false, int.MaxValue, 0, 0, "", fromEntrySignal);
        }

        public IOrder ExitLongLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, string signalName, string fromEntrySignal)
        {
            return Exit(OrderAction.Sell, OrderType.Limit, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, 0, signalName, fromEntrySignal);
        }

        public IOrder ExitShortLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, string signalName, string fromEntrySignal)
        {
            return Exit(OrderAction.BuyToCover, OrderType.Limit, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, 0, signalName, fromEntrySignal);
        }

        public IOrder ExitLongStop(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double stopPrice, string signalName, string fromEntrySignal)
        {
            return Exit(OrderAction.Sell, OrderType.Stop, barsInProgressIndex, liveUntilCancelled, quantity, 0, stopPrice, signalName, fromEntrySignal);
        }

        public IOrder ExitShortStop(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double stopPrice, string signalName, string fromEntrySignal)
        {
            return Exit(OrderAction.BuyToCover, OrderType.Stop, barsInProgressIndex, liveUntilCancelled, quantity, 0, stopPrice, signalName, fromEntrySignal);
        }

        public IOrder ExitLongStopLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, double stopPrice, string signalName, string fromEntrySignal)
        {
            return Exit(OrderAction.Sell, OrderType.StopLimit, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName, fromEntrySignal);
        }

        public IOrder ExitShortStopLimit(int barsInProgressIndex, bool liveUntilCancelled, int quantity, double limitPrice, double stopPrice, string signalName, string fromEntrySignal)
        {
            return Exit(OrderAction.BuyToCover, OrderType.StopLimit, barsInProgressIndex, liveUntilCancelled, quantity, limitPrice, stopPrice, signalName, fromEntrySignal);
        }

        /// <summary>
        /// The stop of the entries named fromEntrySignal (all when empty), placed when an entry fills;
        /// an open entry's stop moves to it now. Ticks count from the entry's fill price.
        /// </summary>
        public void SetStopLoss(string fromEntrySignal, CalculationMode mode, double value, bool simulated)
        {
            SetExit(true, fromEntrySignal ?? "", mode, value);
        }

        public void SetProfitTarget(string fromEntrySignal, CalculationMode mode, double value)
        {
            SetExit(false, fromEntrySignal ?? "", mode, value);
        }

        IOrder Enter(OrderAction action, OrderType type, int bip, bool live, int quantity, double limit, double stop, string name)
        {
            if (string.IsNullOrEmpty(name)) name = action == OrderAction.Buy ? "Buy" : "Sell short";
            return Place(action, type, bip, live, quantity, limit, stop, name, "", true);
        }

        IOrder Exit(OrderAction action, OrderType type, int bip, bool live, int quantity, double limit, double stop, string name, string fromEntry)
        {
            if (string.IsNullOrEmpty(name)) name = action == OrderAction.Sell ? "Sell" : "Buy to cover";
            int available = Available(action, fromEntry ?? "", null);
            if (available <= 0 && !Unmanaged)
                return null;
            return Place(action, type, bip, live, Math.Min(quantity, available), limit, stop, name, fromEntry ?? "", false);
        }

        /// <summary>A managed order; a working unfilled order of the same name, action and type is amended and kept for this bar instead.</summary>
        IOrder Place(OrderAction action, OrderType type, int bip, bool live, int quantity, double limit, double stop, string name, string fromEntry, bool isEntry)
        {
            if (Unmanaged)
                return null;
            foreach (SimOrder o in working)
            {
                if (o.Atm != null || o.Entry != null || o.Filled > 0 || type == OrderType.Market || o.Name != name
                    || o.OrderAction != action || o.OrderType != type || o.FromEntrySignal != fromEntry)
                    continue;
                o.TouchedBar = BarOf(bip);
                o.Expires = !live;
                o.LiveUntilCancelled = live;
                if (o.Quantity != quantity || (UsesLimit(type) && o.LimitPrice != limit) || (UsesStop(type) && o.StopPrice != stop))
                    Change(o, quantity, limit, stop);
                return o;
            }
            SimOrder order = NewOrder(action, type, quantity, limit, stop, name, "", fromEntry);
            order.Bip = bip;
            order.TouchedBar = BarOf(bip);
            order.LiveUntilCancelled = live;
            order.Expires = !live && type != OrderType.Market;
            order.IsEntry = isEntry;
            order.IsExit = !isEntry;
            Submit(order);
            return order;
        }

        void SetExit(bool stop, string fromEntry, CalculationMode mode, double value)
        {
            (stop ? stopLosses : profitTargets)[fromEntry] = new KeyValuePair<CalculationMode, double>(mode, value);
            if (Unmanaged) return;
            foreach (SimOrder entry in entries.ToArray())
            {
                if (entry.Open <= 0 || (fromEntry != "" && entry.Name != fromEntry)) continue;
                SimOrder exit = working.Find(o => o.Entry == entry && (o.OrderType == OrderType.Stop) == stop);
                double price = ExitPrice(entry, stop, mode, value);
                if (exit == null)
                {
                    SimOrder other = working.Find(o => o.Entry == entry);
                    PlaceExit(entry, stop, other != null ? other.Oco : NewToken());
                }
                else if (!double.IsNaN(price) && price != (stop ? exit.StopPrice : exit.LimitPrice))
                    Change(exit, exit.Quantity, stop ? double.NaN : price, stop ? price : double.NaN);
            }
        }

        /// <summary>The stop and target of an entry that filled, as an OCO pair for its open quantity.</summary>
        void PlaceExits(SimOrder entry)
        {
            string oco = NewToken();
            PlaceExit(entry, true, oco);
            PlaceExit(entry, false, oco);
        }

        void PlaceExit(SimOrder entry, bool stop, string oco)
        {
            KeyValuePair<CalculationMode, double> setting;
            Dictionary<string, KeyValuePair<CalculationMode, double>> settings = stop ? stopLosses : profitTargets;
            if (!settings.TryGetValue(entry.Name, out setting) && !settings.TryGetValue("", out setting)) return;
            if (working.Exists(o => o.Entry == entry && (o.OrderType == OrderType.Stop) == stop)) return;
            double price = ExitPrice(entry, stop, setting.Key, setting.Value);
            if (double.IsNaN(price)) return;
            SimOrder exit = NewOrder(entry.IsBuy ? OrderAction.Sell : OrderAction.BuyToCover, stop ? OrderType.Stop : OrderType.Limit, entry.Open,
                price, price, stop ? "Stop loss" : "Profit target", oco, entry.Name);
            exit.Entry = entry;
            exit.IsExit = true;
            exit.LiveUntilCancelled = true;
            exit.Bip = entry.Bip;
            Submit(exit);
        }

        double ExitPrice(SimOrder entry, bool stop, CalculationMode mode, double value)
        {
            if (mode == CalculationMode.Price) return value;
            double price = entry.AvgFillPrice + (entry.IsBuy ? 1 : -1) * (stop ? -1 : 1) * value * TickSize;
            return Math.Round(price / TickSize) * TickSize;
        }

        /// <summary>What an exit may close: the open quantity of its entry, of the entries of that name, or of the whole side.</summary>
        int Available(OrderAction action, string fromEntry, SimOrder entry)
        {
            bool buy = action == OrderAction.Buy || action == OrderAction.BuyToCover;
            int n = 0;
            foreach (SimOrder e in entries)
                if (e.IsBuy != buy && (entry != null ? e == entry : fromEntry == "" || e.Name == fromEntry))
                    n += e.Open;
            return n;
        }

        /// <summary>Managed bookkeeping of a fill: an entry opens its quantity, an exit closes entries oldest first.</summary>
        void Book(SimOrder o, int quantity)
        {
            if (o.IsEntry)
            {
                o.Open += quantity;
                if (!entries.Contains(o)) entries.Add(o);
                return;
            }
            foreach (SimOrder e in entries.ToArray())
            {
                if (quantity == 0) break;
                if (e.IsBuy == o.IsBuy || (o.Entry != null ? e != o.Entry : o.FromEntrySignal != "" && e.Name != o.FromEntrySignal)) continue;
                int n = Math.Min(quantity, e.Open);
                e.Open -= n;
                quantity -= n;
                if (e.Open == 0) entries.Remove(e);
            }
        }
        #endregion

        #region Unmanaged orders
        public IOrder SubmitOrder(int barsInProgressIndex, OrderAction orderAction, OrderType orderType, int quantity, double limitPrice, double stopPrice, string ocoId, string signalName)
        {
            SimOrder order = NewOrder(orderAction, orderType, quantity, limitPrice, stopPrice, signalName, ocoId, "");
            order.Bip = barsInProgressIndex;
            order.LiveUntilCancelled = true;
            Submit(order);
            return order;
        }

        /// <summary>Changes a working order; a NaN price keeps the order's price.</summary>
        public void ChangeOrder(IOrder order, int quantity, double limitPrice, double stopPrice)
        {
            SimOrder o = order as SimOrder;
            if (o != null && o.Atm == null) Change(o, quantity, limitPrice, stopPrice);
        }

        public void CancelOrder(IOrder order)
        {
            SimOrder o = order as SimOrder;
            if (o != null && o.Atm == null) Cancel(o);
        }
        #endregion

        #region ATM strategies
        public string GetAtmStrategyUniqueId()
        {
            return NewToken();
        }

        /// <summary>
        /// Places the entry of an ATM strategy from a template the host set (false for an unknown
        /// name); its stop and target follow the fill. ATM orders are not the strategy's: they
        /// reach neither its order hooks nor its position.
        /// </summary>
        public bool AtmStrategyCreate(OrderAction action, OrderType orderType, double limitPrice, double stopPrice, TimeInForce timeInForce, string orderId, string strategyTemplateName, string atmStrategyId)
        {
            AtmTemplate template;
            if (strategyTemplateName == null || !AtmTemplates.TryGetValue(strategyTemplateName, out template))
            {
                Log(string.Format("ATM strategy template '{0}' not found", strategyTemplateName), LogLevel.Error);
                return false;
            }
            atmStrategies[atmStrategyId] = template;
            atmPositions[atmStrategyId] = new Position(Instrument);
            SimOrder entry = NewOrder(action, orderType, template.Quantity, limitPrice, stopPrice, "Entry", "", "");
            entry.OrderId = orderId;
            entry.Atm = atmStrategyId;
            entry.IsEntry = true;
            entry.LiveUntilCancelled = true;
            Submit(entry);
            return true;
        }

        public void AtmStrategyCancelEntryOrder(string orderId)
        {
            foreach (SimOrder o in working.ToArray())
                if (o.Atm != null && o.IsEntry && o.OrderId == orderId) Cancel(o);
        }

        /// <summary>Cancels the ATM strategy's working orders and closes its position at market.</summary>
        public void AtmStrategyClose(string atmStrategyId)
        {
            foreach (SimOrder o in working.ToArray())
                if (o.Atm == atmStrategyId) Cancel(o);
            Position pos;
            if (!atmPositions.TryGetValue(atmStrategyId, out pos) || pos.MarketPosition == MarketPosition.Flat) return;
            SimOrder close = NewOrder(pos.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.BuyToCover, OrderType.Market, pos.Quantity, 0, 0, "Close", "", "");
            close.Atm = atmStrategyId;
            Submit(close);
        }

        void AtmAfterFill(SimOrder o, Position pos)
        {
            if (!o.IsEntry)
            {
                if (pos.MarketPosition == MarketPosition.Flat)
                    foreach (SimOrder other in working.ToArray())
                        if (other.Atm == o.Atm) Cancel(other);
                return;
            }
            AtmTemplate template = atmStrategies[o.Atm];
            string oco = NewToken();
            int dir = o.IsBuy ? 1 : -1;
            OrderAction exitAction = o.IsBuy ? OrderAction.Sell : OrderAction.BuyToCover;
            if (template.StopTicks > 0)
                SubmitAtm(NewOrder(exitAction, OrderType.Stop, o.Filled, 0, o.AvgFillPrice - dir * template.StopTicks * TickSize, "Stop1", oco, "Entry"), o.Atm);
            if (template.TargetTicks > 0)
                SubmitAtm(NewOrder(exitAction, OrderType.Limit, o.Filled, o.AvgFillPrice + dir * template.TargetTicks * TickSize, 0, "Target1", oco, "Entry"), o.Atm);
        }

        void SubmitAtm(SimOrder order, string atm)
        {
            order.Atm = atm;
            order.LiveUntilCancelled = true;
            Submit(order);
        }
        #endregion

        #region The simulation
        /// <summary>Each trade: expired managed orders are cancelled, then the working orders this trade reaches fill at its price.</summary>
        internal override void HostTick(HostTick tick)
        {
            market = tick.Last;
            seen++;
            foreach (SimOrder o in working.ToArray())
            {
                if (o.Alive && o.Expires && o.Bip < CurrentBarArray.Length && CurrentBarArray[o.Bip] > o.TouchedBar)
                    Cancel(o);
            }
            foreach (SimOrder o in working.ToArray())
            {
                if (o.Version < seen && (o.OrderState == OrderState.Working || o.OrderState == OrderState.Accepted) && Reached(o, tick.Last))
                    Fill(o, UsesLimit(o.OrderType) && !o.Marketable ? o.LimitPrice : tick.Last);
            }
        }

        static bool Reached(SimOrder o, double price)
        {
            int dir = o.IsBuy ? 1 : -1;
            switch (o.OrderType)
            {
                case OrderType.Market:
                    return true;
                case OrderType.Limit:
                    return Through(o, price);
                case OrderType.Stop:
                    return (price - o.StopPrice) * dir >= -Eps;
                case OrderType.StopLimit:
                    if (!o.Triggered && (price - o.StopPrice) * dir >= -Eps)
                    {
                        o.Triggered = true;
                        SetMarketable(o, price);
                    }
                    return o.Triggered && Through(o, price);
            }
            return false;
        }

        /// <summary>A limit (or a triggered stop-limit) placed or triggered with the market already through it fills at the trade's price.</summary>
        static void SetMarketable(SimOrder o, double market)
        {
            o.Marketable = (o.OrderType == OrderType.Limit || o.Triggered) && !double.IsNaN(market) && Through(o, market);
        }

        /// <summary>A trade through the order's limit: below a buy's, above a sell's (a trade at the limit only touches it).</summary>
        static bool Through(SimOrder o, double price)
        {
            return (price - o.LimitPrice) * (o.IsBuy ? 1 : -1) < -Eps;
        }

        void Fill(SimOrder o, double price)
        {
            bool managed = o.Atm == null && !Unmanaged;
            Position pos = o.Atm == null ? Position : atmPositions[o.Atm];
            if (managed && o.IsEntry && pos.MarketPosition == (o.IsBuy ? MarketPosition.Short : MarketPosition.Long))
            {
                // an entry against the position reverses it: the position is closed first
                SimOrder close = NewOrder(o.IsBuy ? OrderAction.BuyToCover : OrderAction.Sell, OrderType.Market, pos.Quantity, 0, 0, "Close position", "", "");
                close.IsExit = true;
                close.Bip = o.Bip;
                Submit(close);
                if (close.Alive) Fill(close, price);
            }
            if (managed && o.IsExit)
            {
                int available = Available(o.OrderAction, o.FromEntrySignal, o.Entry);
                if (available <= 0)
                {
                    Cancel(o);
                    return;
                }
                o.Quantity = Math.Min(o.Quantity, o.Filled + available);
            }
            int quantity = o.Quantity - o.Filled;
            o.AvgFillPrice = (o.AvgFillPrice * o.Filled + price * quantity) / (o.Filled + quantity);
            o.Filled += quantity;
            SimExecution execution = new SimExecution
            {
                Instrument = o.Instrument, MarketPosition = o.IsBuy ? MarketPosition.Long : MarketPosition.Short, Name = o.Name,
                Order = o, Price = price, Quantity = quantity, Time = Now
            };
            foreach (Trade trade in pos.Apply(execution))
                if (o.Atm == null) performance.AllTrades.Add(trade);
            if (managed) Book(o, quantity);
            SetState(o, OrderState.Filled);
            Print(string.Format(CultureInfo.InvariantCulture, "{0} {1}Fill '{2}' {3} {4} @ {5} -> position {6}", Stamp, Prefix(o), o.Name, o.OrderAction, quantity,
                Instrument.MasterInstrument.FormatPrice(price), pos));
            if (o.Atm == null)
            {
                OnExecution(execution);
                OnPositionUpdate(pos);
            }
            if (!string.IsNullOrEmpty(o.Oco))
                foreach (SimOrder other in working.ToArray())
                    if (other.Oco == o.Oco && other.Atm == o.Atm) Cancel(other);
            if (managed)
            {
                foreach (SimOrder exit in working.ToArray())
                    if (exit.IsExit && exit.Atm == null && Available(exit.OrderAction, exit.FromEntrySignal, exit.Entry) == 0) Cancel(exit);
                if (o.IsEntry) PlaceExits(o);
            }
            if (o.Atm != null) AtmAfterFill(o, pos);
        }

        SimOrder NewOrder(OrderAction action, OrderType type, int quantity, double limit, double stop, string name, string oco, string fromEntry)
        {
            return new SimOrder
            {
                OrderAction = action, OrderType = type, Quantity = quantity, Name = name ?? "", Oco = oco ?? "", FromEntrySignal = fromEntry ?? "",
                LimitPrice = UsesLimit(type) && !double.IsNaN(limit) ? limit : 0, StopPrice = UsesStop(type) && !double.IsNaN(stop) ? stop : 0,
                Instrument = Instrument, OrderId = (++orderCount).ToString(CultureInfo.InvariantCulture), Token = NewToken(), OrderState = OrderState.Initialized
            };
        }

        /// <summary>PendingSubmit, then Rejected for a stop on the wrong side of the market, else Accepted and Working.</summary>
        void Submit(SimOrder o)
        {
            o.Version = seen;
            SetMarketable(o, market);
            working.Add(o);
            SetState(o, OrderState.PendingSubmit);
            if (!o.Alive) return;
            if (WrongSide(o))
            {
                SetState(o, OrderState.Rejected);
                return;
            }
            SetState(o, OrderState.Accepted);
            if (o.Alive) SetState(o, OrderState.Working);
        }

        void Change(SimOrder o, int quantity, double limit, double stop)
        {
            if (!o.Alive) return;
            SetState(o, OrderState.PendingChange);
            if (!o.Alive) return;
            if (quantity > 0) o.Quantity = quantity;
            if (UsesLimit(o.OrderType) && !double.IsNaN(limit)) o.LimitPrice = limit;
            if (UsesStop(o.OrderType) && !double.IsNaN(stop)) o.StopPrice = stop;
            o.Version = seen;
            SetMarketable(o, market);
            SetState(o, WrongSide(o) ? OrderState.Rejected : OrderState.Working);
        }

        void Cancel(SimOrder o)
        {
            if (!o.Alive) return;
            SetState(o, OrderState.PendingCancel);
            if (o.Alive) SetState(o, OrderState.Cancelled);
        }

        bool WrongSide(SimOrder o)
        {
            if ((o.OrderType != OrderType.Stop && o.OrderType != OrderType.StopLimit) || o.Triggered || double.IsNaN(market)) return false;
            return o.IsBuy ? o.StopPrice < market - Eps : o.StopPrice > market + Eps;
        }

        /// <summary>A state change: written to the output and, for the strategy's own orders, raised in OnOrderUpdate.</summary>
        void SetState(SimOrder o, OrderState state)
        {
            o.OrderState = state;
            o.Time = Now;
            if (!o.Alive) working.Remove(o);
            Print(string.Format("{0} {1}{2}", Stamp, Prefix(o), o));
            if (o.Atm == null) OnOrderUpdate(o);
        }

        static bool UsesLimit(OrderType type) { return type == OrderType.Limit || type == OrderType.StopLimit; }

        static bool UsesStop(OrderType type) { return type == OrderType.Stop || type == OrderType.StopLimit; }

        int BarOf(int bip) { return bip >= 0 && bip < CurrentBarArray.Length ? CurrentBarArray[bip] : -1; }

        static string NewToken() { return Guid.NewGuid().ToString("N"); }

        static string Prefix(SimOrder o) { return o.Atm == null ? "" : "ATM " + o.Atm + " "; }

        DateTime Now { get { return Host != null && Host.LastTick != null ? Host.LastTick.Time : DateTime.MinValue; } }

        string Stamp { get { return Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); } }
        #endregion
    }
}
