// Stand-in for the charting platform: the bundled indicators the project's code calls (SUM, SMA,
// EMA, WMA, HMA, TEMA, ZLEMA), computing for real, and their factory methods on every script.
using System;
using NinjaTrader.Data;
using System.Drawing;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader
{
    public abstract partial class NinjaScriptBase
    {
        public NinjaTrader.Indicator.SUM SUM(IDataSeries input, int period) { return Child(input, "" + period, () => new NinjaTrader.Indicator.SUM { Period = period }); }
        public NinjaTrader.Indicator.SMA SMA(IDataSeries input, int period) { return Child(input, "" + period, () => new NinjaTrader.Indicator.SMA { Period = period }); }
        public NinjaTrader.Indicator.EMA EMA(IDataSeries input, int period) { return Child(input, "" + period, () => new NinjaTrader.Indicator.EMA { Period = period }); }
        public NinjaTrader.Indicator.WMA WMA(IDataSeries input, int period) { return Child(input, "" + period, () => new NinjaTrader.Indicator.WMA { Period = period }); }
        public NinjaTrader.Indicator.HMA HMA(IDataSeries input, int period) { return Child(input, "" + period, () => new NinjaTrader.Indicator.HMA { Period = period }); }
        public NinjaTrader.Indicator.TEMA TEMA(IDataSeries input, int period) { return Child(input, "" + period, () => new NinjaTrader.Indicator.TEMA { Period = period }); }
        public NinjaTrader.Indicator.ZLEMA ZLEMA(IDataSeries input, int period) { return Child(input, "" + period, () => new NinjaTrader.Indicator.ZLEMA { Period = period }); }
    }
}

namespace NinjaTrader.Indicator
{
    /// <summary>A bundled indicator with one plot over Period bars.</summary>
    public abstract class BundledIndicator : Indicator
    {
        int period = 14;
        public int Period { get { return period; } set { period = Math.Max(1, value); } }

        protected override void Initialize()
        {
            Add(new Plot(Color.Orange, GetType().Name));
            Overlay = true;
        }
    }

    /// <summary>Sum of the last Period values.</summary>
    public class SUM : BundledIndicator
    {
        protected override void OnBarUpdate()
        {
            double sum = CurrentBar == 0 ? Input[0] : Value[1] + Input[0] - (CurrentBar >= Period ? Input[Period] : 0);
            Value.Set(sum);
        }
    }

    /// <summary>Simple moving average (of the bars there are on early bars).</summary>
    public class SMA : BundledIndicator
    {
        protected override void OnBarUpdate()
        {
            Value.Set(SUM(Input, Period)[0] / Math.Min(CurrentBar + 1, Period));
        }
    }

    /// <summary>Exponential moving average with factor 2 / (Period + 1).</summary>
    public class EMA : BundledIndicator
    {
        protected override void OnBarUpdate()
        {
            double k = 2.0 / (Period + 1);
            Value.Set(CurrentBar == 0 ? Input[0] : Input[0] * k + (1 - k) * Value[1]);
        }
    }

    /// <summary>Linearly weighted moving average, the newest value weighted Period.</summary>
    public class WMA : BundledIndicator
    {
        protected override void OnBarUpdate()
        {
            int n = Math.Min(CurrentBar + 1, Period);
            double sum = 0, weights = 0;
            for (int i = 0; i < n; i++)
            {
                sum += (n - i) * Input[i];
                weights += n - i;
            }
            Value.Set(sum / weights);
        }
    }

    /// <summary>Hull moving average: WMA over Sqrt(Period) of 2 WMA(Period / 2) - WMA(Period).</summary>
    public class HMA : BundledIndicator
    {
        DataSeries diff;

        protected override void OnBarUpdate()
        {
            if (diff == null) diff = new DataSeries(this);
            diff.Set(2 * WMA(Input, Math.Max(1, Period / 2))[0] - WMA(Input, Period)[0]);
            Value.Set(WMA(diff, Math.Max(1, (int)Math.Sqrt(Period)))[0]);
        }
    }

    /// <summary>Triple exponential moving average: 3 EMA - 3 EMA(EMA) + EMA(EMA(EMA)).</summary>
    public class TEMA : BundledIndicator
    {
        protected override void OnBarUpdate()
        {
            EMA ema1 = EMA(Input, Period);
            EMA ema2 = EMA(ema1, Period);
            EMA ema3 = EMA(ema2, Period);
            Value.Set(3 * ema1[0] - 3 * ema2[0] + ema3[0]);
        }
    }

    /// <summary>Zero-lag EMA: an EMA of 2 x value - the value (Period - 1) / 2 bars ago.</summary>
    public class ZLEMA : BundledIndicator
    {
        protected override void OnBarUpdate()
        {
            int lag = (Period - 1) / 2;
            double k = 2.0 / (Period + 1);
            Value.Set(CurrentBar < Math.Max(1, lag) ? Input[0] : k * (2 * Input[0] - Input[lag]) + (1 - k) * Value[1]);
        }
    }
}
