/*
 * Checks the LinReg indicator against a least-squares fit worked out inside the test, with one
 * minute bar per entry of Closes.
 */
using System;
using System.Linq;
using NinjaTrader.Indicator;
using Xunit;

namespace Final.Tests
{
    public class LinRegTests
    {
        static readonly double[] Closes = { 10, 12, 11, 15, 14, 18, 17, 20, 19, 23 };

        /// <summary>The least-squares line through the last period closes, at the newest bar.</summary>
        static double Fit(int bar, int period)
        {
            double[] y = Closes.Skip(bar - period + 1).Take(period).ToArray();
            // x runs from 0 for the oldest close to period - 1 for the newest, and the line is
            // read at the newest x. For bar 3 with period 4 the closes are 10, 12, 11 and 15,
            // giving xm = 1.5, ym = 12, sxy = 7, sxx = 5 and a fit of 12 + 1.4 * 1.5 = 14.1.
            double xm = (period - 1) / 2.0, ym = y.Average(), sxy = 0, sxx = 0;
            for (int x = 0; x < period; x++) { sxy += (x - xm) * (y[x] - ym); sxx += (x - xm) * (x - xm); }
            return ym + sxy / sxx * (period - 1 - xm);
        }

        [Fact]
        public void Line_IsTheLeastSquaresFitAtTheCurrentBar()
        {
            var host = TestHost.Create();
            var linReg = host.Add(new LinReg { Period = 4 });
            host.Run(TestHost.Minutes(Closes), 0);

            Assert.Equal(Closes.Length, host.PrimaryBars.Count);
            // Bar 3 is the first bar with four closes behind it.
            for (int bar = 3; bar < Closes.Length; bar++)
                Assert.Equal(Fit(bar, 4), linReg.Value.Get(bar), 9);
        }

        [Fact]
        public void PeriodBelowTwo_RunsAsPeriodTwo()
        {
            var host = TestHost.Create();
            var linReg = host.Add(new LinReg { Period = 1 });
            host.Run(TestHost.Minutes(Closes), 0);

            // A line through two points passes through both, so with an effective period of 2 the
            // value equals the close itself.
            for (int bar = 1; bar < Closes.Length; bar++)
                Assert.Equal(Closes[bar], linReg.Value.Get(bar), 9);
        }
    }
}
