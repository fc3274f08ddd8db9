#region Using declarations
using System;
using NinjaTrader.Data;
#endregion

// This namespace holds all indicators and is required. Do not change it.
namespace NinjaTrader.Indicator
{
    /// <summary>
    /// The vendor's helper layer shared by all indicators, on the platform's indicator base.
    /// </summary>
    public partial class Indicator : IndicatorBase
    {
        /// <summary>
        /// The Linear Regression of input over period bars, run on the input's bars in step with
        /// this indicator.
        /// </summary>
        public LinReg LinReg(IDataSeries input, int period)
        {
            return Child(input, period.ToString(), () => new LinReg { Period = period });
        }
    }
}
