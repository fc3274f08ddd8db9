/*
 * Tests a footprint indicator on a hosted chart. Each test builds its own ChartHost, adds a
 * TestFootprint set up through a callback, and replays ticks as history or live. It then checks
 * the indicator's model, its market profile sessions or the painted bitmap. Run, UpThenNewLow,
 * Painted and RightOfLastBar are the shared helpers. Pixel checks compare two paintings of charts
 * built the same way, so they depend on painting being repeatable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NinjaTrader;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Indicator;
using Xunit;

namespace Final.Tests
{
    /// <summary>The footprint's action bar, value area, POC and TPO letters, and live updates.</summary>
    public class FootprintLiveTests
    {
        /// <summary>
        /// Three consecutive calendar days from the host's start date, used as session anchors and
        /// expected session times.
        /// </summary>
        static readonly DateTime D1 = TestHost.Start.Date, D2 = D1.AddDays(1), D3 = D1.AddDays(2);

        /// <summary>
        /// Runs set before host.Add, so every setting is in place before the indicator is attached
        /// and any tick is replayed; live is passed to host.Run unchanged.
        /// </summary>
        static TestFootprint Run(ChartHost host, List<HostTick> ticks, int live, Action<TestFootprint> set = null)
        {
            TestFootprint vf = new TestFootprint();
            if (set != null) set(vf);
            host.Add(vf);
            host.Run(ticks, live);
            return vf;
        }

        /// <summary>One bar's trade at 100, then a bar rising to 100.50, falling back and making a new low at 99.75.</summary>
        static List<HostTick> UpThenNewLow()
        {
            List<HostTick> ticks = TestHost.Trades(TestHost.Start.AddSeconds(5), 1, 100);
            // In the second bar the high is 100.50, and after falling back through 100.25 and 100
            // the last trade makes a new low below the first bar's 100.
            ticks.AddRange(TestHost.Trades(TestHost.Start.AddSeconds(70), 1, 100, 100.25, 100.50, 100.25, 100, 99.75));
            return ticks;
        }

        /// <summary>The chart painted once its range has settled, as ARGB values row by row.</summary>
        static int[] Painted(TestFootprint vf, out int width)
        {
            // The first painting is thrown away, and only the second, painted after the range has
            // settled, is read.
            Paint.Chart(vf.Host).Dispose();
            using (Bitmap bmp = Paint.Chart(vf.Host))
            {
                // Locking as 32bppArgb makes each pixel one int. Each row is then width*4 bytes,
                // so the copy from Scan0 reads the rows back to back.
                BitmapData data = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                int[] pixels = new int[bmp.Width * bmp.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                bmp.UnlockBits(data);
                width = bmp.Width;
                return pixels;
            }
        }

        /// <summary>The painted pixels right of the last bar, where the action bar goes, the chart's right margin widened for it.</summary>
        static int[] RightOfLastBar(TestFootprint vf)
        {
            ChartControl chart = vf.ChartControl;
            // The margin is widened before painting, so the region right of the last bar is wide
            // enough to hold the action bar.
            chart.BarMarginRight = 150;
            int width;
            int[] pixels = Painted(vf, out width);
            // The first column past the last bar's right half, for example CanvasRight 800, margin
            // 150 and BarSpace 10 give 800-150+5+1 = 656, and columns 656 to 799 are kept.
            int x0 = chart.CanvasRight - chart.BarMarginRight + chart.BarSpace / 2 + 1;
            // i % width is the pixel's column, so every row is kept but cut to those columns, in
            // order.
            return pixels.Where((p, i) => i % width >= x0 && i % width < chart.CanvasRight).ToArray();
        }

        [Fact]
        public void ActionBar_IsPaintedRightOfTheLastBar_InTheViewItsMenusPick()
        {
            // Each call builds a fresh host, so run(false) paints the same ticks without an action
            // bar and serves as the baseline.
            Func<bool, TestFootprint> run = show => Run(TestHost.Create(), UpThenNewLow(), 5,
                f => { f.ShowActionBar = show; f.DefaultPriceActionViewType = VolumeFootprintBase.ValueMode.BidAsk; });
            TestFootprint vf = run(true);
            ChartControlParts chart = new ChartControlParts(vf);
            ToolStripSplitButton menu = chart.Tool("FINAL_PRICE_ACTION_VALUE_MENU");
            Assert.Equal(new[] { "Action Bar View Type...", "Bid x Ask" }, new[] { menu.ToolTipText, menu.Text });
            int[] bidAsk = RightOfLastBar(vf);
            // A difference from the chart without an action bar shows that something is painted
            // there.
            Assert.False(bidAsk.SequenceEqual(RightOfLastBar(run(false))), "the action bar is painted");

            menu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Volume Histogram").PerformClick();
            Assert.Equal("Volume Histogram", menu.Text);
            Assert.False(bidAsk.SequenceEqual(RightOfLastBar(vf)), "painted as a histogram");
            chart.Context("Action Bar View Type").DropDownItems[0].PerformClick();
            Assert.Equal("Bid x Ask", menu.Text);
            // An exact pixel match after switching back shows that the view alone decides what the
            // action bar paints.
            Assert.True(bidAsk.SequenceEqual(RightOfLastBar(vf)), "painted as Bid x Ask again");

            // the footprint's own view leaves a different action bar view alone, and carries an equal one along
            ToolStripSplitButton views = chart.Tool("FINAL_VALUE_MENU");
            views.DropDownItems[3].PerformClick();
            Assert.Equal(new[] { "Delta %", "Bid x Ask" }, new[] { views.Text, menu.Text });
            // Puts the action bar in the same view the footprint shows, so the footprint's next
            // change carries the action bar along to Bid/Ask Ladder.
            menu.DropDownItems[3].PerformClick();
            views.DropDownItems[1].PerformClick();
            Assert.Equal(new[] { "Bid/Ask Ladder", "Bid/Ask Ladder" }, new[] { views.Text, menu.Text });
        }

        [Theory]
        [InlineData(ActionBarType.Pullback, 99.75, 99.75, 6L)]
        [InlineData(ActionBarType.Continuation, 99.75, 100.25, 19L)]
        public void ActionBar_PullbackRestartsAtANewExtreme_ContinuationKeepsItsLastRows(ActionBarType type, double low, double high, long volume)
        {
            // Pullback restarts at the new low, leaving one row at 99.75. Continuation with size 3
            // keeps the last three rows traded, 100.25, 100 and 99.75.
            TestFootprint vf = Run(TestHost.Create(), UpThenNewLow(), 5, f => { f.PActionBarType = type; f.ActionBar_ContinuationBarSize = 3; });
            VolumeFootprintModel.ActionBar bar = vf.model.actionBar;
            Assert.Equal(new[] { low, high }, new[] { bar.Low, bar.High });
            Assert.Equal(volume, bar.Volume);
            // The bar's totals must equal the sums over its cells, for both volume and bid.
            Assert.Equal(bar.cells.Sum(c => c.volume), bar.Volume);
            Assert.Equal(bar.cells.Sum(c => c.bid), bar.bid);
        }

        [Fact]
        public void ValueArea_IsPaintedPerSession_WithItsLetters()
        {
            // Two days with the same three-price pattern, one day higher, each inside a
            // 09:30-16:00 session.
            List<HostTick> ticks = TestHost.Trades(D1.AddHours(9.5).AddSeconds(10), 1200, 100, 100.25, 100.50);
            ticks.AddRange(TestHost.Trades(D2.AddHours(9.5).AddSeconds(10), 1200, 101, 101.25, 101.50));
            Func<bool, TestFootprint> run = plot => Run(TestHost.Create(PeriodType.Minute, 1, "09:30", "16:00"), ticks, 0,
                f => { f.plotValueArea = plot; f.POCColor = Color.Magenta; f.VAColor = Color.Cyan; f.BarsRequired = 0; });
            TestFootprint vf = run(true);

            List<SessionData> sessions = vf.marketProfile.sessionsData;
            Assert.Equal(new[] { D1.AddHours(9.5), D2.AddHours(9.5) }, sessions.Select(s => s.sessionStartTime));
            // Per session POC, VAH and VAL: the middle price is the POC, and the value area spans
            // all three rows.
            Assert.Equal(new[] { 100.25, 100.50, 100.00, 101.25, 101.50, 101.00 }, sessions.SelectMany(s => new[] { s.POC, s.VAH, s.VAL }));
            Bars bars = vf.Host.PrimaryBars;
            // The TPO index restarts at 0 with each session's first bar.
            Assert.Equal(new[] { 0, 0, 1, 0, 0, 1 }, Enumerable.Range(0, bars.Count).Select(i => vf.GetTPOSessionIndex(bars.Get(i).Time)));

            // the lines are the colours at alpha 96: on white, magenta for the POC and cyan for VAH/VAL
            Func<TestFootprint, int[]> tints = f =>
            {
                int width;
                Color[] pixels = Painted(f, out width).Select(Color.FromArgb).ToArray();
                // The first count is magenta-like pixels and the second cyan-like ones. Magenta at
                // alpha 96 over white has green 255*(1-96/255) = 159, which is below 200.
                return new[] { pixels.Count(c => c.R > 200 && c.G < 200 && c.B > 200), pixels.Count(c => c.R < 200 && c.G > 200 && c.B > 200) };
            };
            Assert.True(tints(vf).All(n => n > 0), "POC and value area lines");
            // With the value area off neither tint appears, so nothing else on the chart produces
            // them.
            Assert.Equal(new[] { 0, 0 }, tints(run(false)));
        }

        [Fact]
        public void TpoLetters_CountThePeriodsFromEachSessionsBegin()
        {
            // Ticks at 09:30:30, 10:29:30, 10:30:30 and 11:00:30, then 09:39:30 on the next day.
            List<HostTick> ticks = new[] { D1.AddHours(9.5), D1.AddMinutes(629), D1.AddHours(10.5), D1.AddHours(11), D2.AddMinutes(579) }
                .Select(t => TestHost.Tick(t.AddSeconds(30), 100, 100, 100.25, 1)).ToList();
            // The first TPO period is 60 minutes and later ones 30. Letters come from "abc".
            TestFootprint vf = Run(TestHost.Create(PeriodType.Minute, 1, "09:30", "16:00"), ticks, 0, f => { f.TPOSizeInMinutes = "60,30"; f.TPOChars = "abc"; });

            // bars ending 09:31 and 10:30 in the first hour, 10:31 and 11:01 in the half hours after; the next day starts again
            Bars bars = vf.Host.PrimaryBars;
            Assert.Equal(new[] { 0, 0, 1, 2, 0 }, Enumerable.Range(0, bars.Count).Select(i => vf.GetTPOSessionIndex(bars.Get(i).Time)));
            // A time before the session's 09:30 open has no TPO period and gives -1.
            Assert.Equal(-1, vf.GetTPOSessionIndex(D1.AddHours(9)));
            // Three periods on the first day give "abc", and the second day's single period gives
            // "a".
            Assert.Equal(new[] { "abc", "a" }, vf.marketProfile.sessionsData.Select(s => string.Concat(s.tpoBars.Select(s.GetTPOLetter))));
        }

        [Theory]
        [InlineData(ValueAreaCalculation.VWAP, 100.50, 101.00, 100.00)]
        [InlineData(ValueAreaCalculation.Volume, 100.75, 101.00, 100.25)]
        [InlineData(ValueAreaCalculation.TPO, 100.50, 101.00, 100.50)]
        public void ValueArea_GrowsFromThePocByItsCalculation(ValueAreaCalculation calculation, double poc, double vah, double val)
        {
            // volume by row 30, 5, 20, 40, 5 (VWAP 100.4625); TPO periods by row A, AB, ABC, BCD, D
            var periods = new[]
            {
                new { At = 9.5, Trades = new[] { 100.00, 30, 100.25, 2, 100.50, 5 } },
                new { At = 10.0, Trades = new[] { 100.25, 3, 100.50, 5, 100.75, 10 } },
                new { At = 10.5, Trades = new[] { 100.50, 10, 100.75, 10 } },
                new { At = 11.0, Trades = new[] { 100.75, 20, 101.00, 5 } },
            };
            // Each price/volume pair becomes one tick five minutes into its period, one second
            // apart. The bid is the price and the ask is 0.25 above it.
            List<HostTick> ticks = periods.SelectMany(p => Enumerable.Range(0, p.Trades.Length / 2)
                .Select(i => TestHost.Tick(D1.AddHours(p.At).AddMinutes(5).AddSeconds(i), p.Trades[2 * i], p.Trades[2 * i], p.Trades[2 * i] + 0.25, (long)p.Trades[2 * i + 1]))).ToList();
            // With Volume the POC is the 40 row at 100.75. Rows 100.25 to 101.00 hold 5+20+40+5 =
            // 70 of the 100 traded, which is exactly the 70% asked. With VWAP the POC is 100.50,
            // the row nearest 100.4625.
            TestFootprint vf = Run(TestHost.Create(), ticks, 0, f => { f.VolumeBasedValueArea = calculation; f.ValueAreaSize = 70; });

            SessionData session = Assert.Single(vf.marketProfile.sessionsData);
            Assert.Equal(new[] { poc, vah, val }, new[] { session.POC, session.VAH, session.VAL });
        }

        [Theory]
        [InlineData(SessionTypeInternal.Month, 1, "2026-03-15 10:00", "2026-03-01", "2026-03-31 23:59:59", 0)]
        [InlineData(SessionTypeInternal.Month, 12, "2026-01-01", "2026-01-01", "2026-12-31 23:59:59", 0)]
        [InlineData(SessionTypeInternal.Day, 3, "2026-01-05 09:30", "2026-01-04 09:30", "2026-01-07 09:30", 0)]
        [InlineData(SessionTypeInternal.DaysBack, 3, "2026-12-10 09:30", "2026-12-08 09:30", "2026-12-11 09:30", 0)]
        public void SessionBounds_HoldTheSessionId(SessionTypeInternal type, int value, string id, string open, string end, int no)
        {
            // days back count from Dec 10: the 8th, 9th and 10th
            MarketProfile profile = new MarketProfile(null, 0.25, false, TimeSpan.Zero, TimeSpan.Zero, "abc", "30", ValueAreaCalculation.Volume, type, value, 70, 2, 2) { initialRefDate = new DateTime(2026, 12, 10) };
            // Open, start and end are all seeded with the session id, with the end 6.5 hours
            // later. CalcSessionEndTime rewrites open and end by ref. For Month with value 12 from
            // January 1 the session runs to the end of December. For Day with value 3 from January
            // 5 09:30 it opens on January 4 and ends on January 7.
            DateTime sessionId = DateTime.Parse(id), sessionOpen = sessionId, sessionStart = sessionId, sessionEnd = sessionId.AddHours(6.5);
            // The returned value is 0 in every listed case.
            Assert.Equal(no, SessionData.CalcSessionEndTime(profile, null, sessionId, ref sessionOpen, ref sessionStart, ref sessionEnd));
            Assert.Equal(new[] { DateTime.Parse(open), DateTime.Parse(end) }, new[] { sessionOpen, sessionEnd });
        }

        [Fact]
        public void OvernightSession_EndsWithTheBarClosingAtItsEnd_AndItsProfileRunsFromItsBegin()
        {
            // an 18:00-17:00 session: the bar ending 17:00 is its last, the bar ending 18:01 the next one's first
            List<HostTick> ticks = new[] { D1.AddMinutes(1019.5), D1.AddMinutes(1080.5), D2.AddMinutes(0.5), D2.AddMinutes(1019.5), D2.AddMinutes(1080.5) }
                .Select(t => TestHost.Tick(t, 100, 100, 100.25, 2)).ToList();
            // Ticks at 16:59:30 and 18:00:30 on D1, then 00:00:30, 16:59:30 and 18:00:30 on D2, 2
            // contracts each.
            TestFootprint vf = Run(TestHost.Create(PeriodType.Minute, 1, "18:00", "17:00"), ticks, 0);
            Bars bars = vf.Host.PrimaryBars;

            // the session of each bar, looked up from the right as the chart paints: the trading day its session ends on
            Assert.Equal(new[] { D3, D2, D2, D2, D1 }, Enumerable.Range(0, bars.Count).Reverse().Select(i => vf.model.GetSessionBar(bars.Get(i).Time).time));
            // Cumulative volume restarts at each bar ending 18:01 and otherwise adds 2 per bar.
            Assert.Equal(new[] { 2L, 2L, 4L, 6L, 2L }, Enumerable.Range(0, bars.Count).Select(i => vf.model[i].cumulativeVolume));
            // The first session began at 18:00 the evening before D1, so the 16:59:30 bar belongs
            // to it.
            Assert.Equal(new[] { D1.AddHours(-6), D1.AddHours(18), D2.AddHours(18) }, vf.marketProfile.sessionsData.Select(s => s.sessionStartTime));
            Assert.Equal(new[] { D1.AddHours(18), D2.AddHours(18), D3.AddHours(18) }, vf.marketProfile.sessionsData.Select(s => s.sessionEndTime));
            // These indices fit 30-minute periods: the bar ending 00:01 is just over six hours, 12
            // periods, after 18:00, and the bar ending 17:00 falls in period 45.
            Assert.Equal(new[] { 45, 0, 12, 45, 0 }, Enumerable.Range(0, bars.Count).Select(i => vf.GetTPOSessionIndex(bars.Get(i).Time)));
        }

        [Fact]
        public void LiveTicks_UpdateTheFormingBarAndTheActionBar_AsTheyArrive()
        {
            ChartHost host = TestHost.Create();
            // BidAsk delta sorts live trades by whether they print at the bid or the ask.
            TestFootprint vf = host.Add(new TestFootprint { daltaCalculationType = DeltaCalculationType.BidAsk });
            host.History(TestHost.Trades(TestHost.Start.AddSeconds(5), 60, 100, 100), false);
            int width;
            int[] painted = Painted(vf, out width);

            // at the ask, at the bid (where the history's tick rule put 2 at the ask), then at the bid of a new bar
            HostTick[] live = { TestHost.Tick(TestHost.Start.AddSeconds(70), 100.25, 100, 100.25, 4), TestHost.Tick(TestHost.Start.AddSeconds(75), 100, 100, 100.25, 3),
                TestHost.Tick(TestHost.Start.AddSeconds(125), 99.75, 99.75, 100, 2) };
            // Second tick: 3 at the bid joins the 2 at the ask from history, giving volume 4+3 = 7
            // and a low of 100.00. Third tick: a new bar whose action bar starts again at 2 with a
            // low of 99.75.
            var expected = new[] { new { Bar = 1, Price = 100.25, Ask = 4L, Bid = 0L, Low = 100.25, Volume = 4L },
                new { Bar = 1, Price = 100.00, Ask = 2L, Bid = 3L, Low = 100.00, Volume = 7L }, new { Bar = 2, Price = 99.75, Ask = 0L, Bid = 2L, Low = 99.75, Volume = 2L } };
            for (int i = 0; i < live.Length; i++)
            {
                host.Live(live[i]);
                VolumeFootprintModel.Cell cell = vf.Cell(expected[i].Bar, expected[i].Price);
                Assert.Equal(new[] { expected[i].Ask, expected[i].Bid }, new[] { cell.ask, cell.bid });
                // The bar the tick landed in is flagged as updated in real time.
                Assert.True(vf.model[expected[i].Bar].updatedInRealTime);
                Assert.Equal(new[] { expected[i].Low, expected[i].Volume }, new[] { vf.model.actionBar.Low, vf.model.actionBar.Volume });
                int[] now = Painted(vf, out width);
                // Every live tick must change the painted chart, so each painting is compared with
                // the one before it.
                Assert.False(now.SequenceEqual(painted), "repainted with the tick");
                painted = now;
            }
        }
    }
}
