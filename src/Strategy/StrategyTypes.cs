#region Using declarations
using System;
using System.Collections.Generic;
using System.Drawing;
using NinjaTrader.Cbi;
#endregion


namespace NinjaTrader.MyScript { }

// This namespace holds all strategies and is required. Do not change it.
namespace NinjaTrader.Strategy
{
    /// <summary>The order type of an entry; Default is the market entry under its other name.</summary>
    public enum EEntryOrderType
    {
        Market,
        Default = Market,
        MarketAllBar,
        Limit,
        StopMarket,
        StopLimit
    }

    /// <summary>The sides the strategy may enter.</summary>
    public enum TradeBiasFilter
    {
        Both,
        Long,
        Short
    }

    /// <summary>The price the trailing stop levels are measured from.</summary>
    public enum StopLossBasePriceMode
    {
        Close,
        InitialEntry,
        OrderAverage
    }

    /// <summary>The moving averages getMA makes.</summary>
    public enum MAType
    {
        SMA,
        EMA,
        HMA,
        WMA,
        LinReg,
        TEMA,
        ZLEMA
    }

    /// <summary>The kind of a working order drawn as a real-time order line.</summary>
    public enum ChartTraderOrderType
    {
        Entry,
        Stoploss,
        Target
    }

    /// <summary>An order of a trade drawn at a price.</summary>
    internal class ChartTraderOrder
    {
        internal TradeInfo tradeInfo;
        internal ChartTraderOrderType orderType;
    }

    /// <summary>The working orders at one price: their net quantity and each order's trade and kind.</summary>
    internal class ChartTraderOrderInfo
    {
        internal int qnt;
        internal double price;
        internal List<ChartTraderOrder> list = new List<ChartTraderOrder>();

        internal ChartTraderOrderInfo(int qnt, TradeInfo tradeInfo, ChartTraderOrderType orderType, double price)
        {
            this.qnt = qnt;
            this.price = price;
            list.Add(new ChartTraderOrder { tradeInfo = tradeInfo, orderType = orderType });
        }

        public override string ToString()
        {
            return string.Format("{0} @ {1} ({2} orders)", qnt, price, list.Count);
        }
    }

    /// <summary>A toolbar button's action; the sender is the button.</summary>
    public delegate void CustomEvent(object sender);

    /// <summary>Runs a button's action for its strategy, logging what the action throws.</summary>
    public class EventHandlerWrapper
    {
        readonly FinalStrategy strategy;
        readonly CustomEvent handler;

        public EventHandlerWrapper(FinalStrategy strategy, CustomEvent handler)
        {
            this.strategy = strategy;
            this.handler = handler;
        }

        public void Trigger(object sender, EventArgs e)
        {
            try
            {
                handler(sender);
            }
            catch (Exception ex)
            {
                strategy.LogException("Button", ex);
            }
        }
    }

    /// <summary>An opening range: the high and low between TimeBegin and TimeEnd of each session, drawn when ShowGraphics.</summary>
    public class OpenRange
    {
        public string Id = "OR";
        public TimeSpan TimeBegin;
        public TimeSpan TimeEnd;
        /// <summary>The range of the current window; Double.MinValue while it is not formed.</summary>
        public double High = double.MinValue;
        public double Low = double.MaxValue;
        public double PrevHigh = double.NaN;
        public double PrevLow = double.NaN;
        public bool ShowGraphics = true;
        public Color AreaColor = Color.FromArgb(40, Color.SteelBlue);
        public Color HighLine = Color.Green;
        public Color LowLine = Color.Red;
        public int SessionStartBar;
        public DateTime lastSessionORBegin = DateTime.MinValue;

        /// <summary>Raised when a new window begins.</summary>
        public event EventHandler RangeReset;

        public OpenRange(string id, TimeSpan timeBegin, TimeSpan timeEnd)
        {
            Id = id;
            TimeBegin = timeBegin;
            TimeEnd = timeEnd;
        }

        public void CallRangeReset()
        {
            if (RangeReset != null) RangeReset(this, EventArgs.Empty);
        }
    }

    /// <summary>A fill to mark on the chart: its bar, label, price and side.</summary>
    public class ExecutionEvent
    {
        public int barNo;
        public string text;
        public string tag;
        public double price;
        public bool isLong;
        public Color color = Color.Blue;
        /// <summary>Draws the marker on the far side of the bar (above a long's high, below a short's low).</summary>
        public bool reversePosition = true;

        public ExecutionEvent(int barNo, string text, double price, bool isLong, int poCurrentBar)
        {
            this.barNo = barNo;
            this.text = text;
            this.price = price;
            this.isLong = isLong;
            // fills of one side on one bar share a marker: the latest label replaces the last
            tag = string.Format("Execution{0}{1}", barNo, isLong ? "L" : "S");
        }
    }
}
