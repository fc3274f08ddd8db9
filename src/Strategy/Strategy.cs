#region Using declarations
using System;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Indicator;
#endregion

// This namespace holds all strategies and is required. Do not change it.
namespace NinjaTrader.Strategy
{
    /// <summary>
    /// The vendor's helper layer shared by all strategies, on the platform's strategy base.
    /// </summary>
    public partial class Strategy : StrategyBase
    {
        /// <summary>Writes a line to the output window, prefixed with the strategy's name.</summary>
        public virtual void log(string msg, params object[] args)
        {
            Print(string.Format("{0}: {1}", Name, args.Length == 0 ? msg : string.Format(msg, args)));
        }

        protected void trace(string msg)
        {
            log("TRACE: {0}", msg);
        }

        /// <summary>An error: to the output window and the platform's log.</summary>
        protected void error(string msg)
        {
            log("ERROR: {0}", msg);
            Log(msg, LogLevel.Error);
        }

        internal void LogException(string where, Exception ex)
        {
            log("Exception in {0}: {1}", where, ex);
            Final.Logger.LogException(Name, where, ex);
        }

        /// <summary>The price rounded to the tick size; NaN stays NaN.</summary>
        internal double RoundPrice(double price)
        {
            return Math.Round(price / TickSize) * TickSize;
        }

        internal string FormatPrice(double price)
        {
            return Instrument.MasterInstrument.FormatPrice(price);
        }

        /// <summary>Compares two prices: 0 when they are within half a tick, else the sign of a - b.</summary>
        internal int Compare(double a, double b)
        {
            if (Math.Abs(a - b) < TickSize / 2) return 0;
            return a > b ? 1 : -1;
        }

        /// <summary>The lows for a long side (dir &gt; 0), else the highs.</summary>
        internal IDataSeries LowHigh(int dir)
        {
            return dir > 0 ? Low : High;
        }

        /// <summary>The Linear Regression of input over period bars, run on the input's bars in step with this strategy.</summary>
        public LinReg LinReg(IDataSeries input, int period)
        {
            return Child(input, period.ToString(), () => new LinReg { Period = period });
        }
    }
}
