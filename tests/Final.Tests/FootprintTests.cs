/*
 * Each test drives a footprint indicator through a chart host built by TestHost, fed with scripted
 * ticks given as time, trade price, bid, ask and size. Run builds a fresh host per test and
 * applies an optional setter to the indicator before adding it, so settings are in place when the
 * host starts it. The tests then read per-bar, per-price cells, bar totals and cumulative delta
 * from the model, count pixels in painted bitmaps, and click toolbar and context-menu items found
 * through ChartControlParts. No host or indicator is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NinjaTrader;
using NinjaTrader.Indicator;
using Xunit;

namespace Final.Tests
{
    public class FootprintTests
    {
        /// <summary>
        /// Every tick time is an offset from the host's start, so the offsets decide which minute
        /// bar a trade falls in.
        /// </summary>
        static readonly DateTime T0 = TestHost.Start;

        /// <summary>Three 1-minute bars: 100, 100.25 up, 100 down; 99.75 down, 100 up; 100 again at 09:32:00 sharp.</summary>
        static List<HostTick> ThreeBars()
        {
            // Bar 0 has 10 lots, bar 1 has 5 lots and bar 2 has 7 lots; the assertions below are
            // worked from these.
            return new List<HostTick>
            {
                TestHost.Tick(T0.AddSeconds(5), 100.00, 100.00, 100.25, 5),
                TestHost.Tick(T0.AddSeconds(10), 100.25, 100.00, 100.25, 3),
                TestHost.Tick(T0.AddSeconds(20), 100.00, 100.00, 100.25, 2),
                TestHost.Tick(T0.AddSeconds(65), 99.75, 99.75, 100.00, 4),
                TestHost.Tick(T0.AddSeconds(90), 100.00, 99.75, 100.00, 1),
                TestHost.Tick(T0.AddSeconds(120), 100.00, 99.75, 100.00, 7),
            };
        }

        /// <summary>
        /// The live count goes to host.Run; zero plays every tick as history, and in LiveTrades a
        /// count of 3 makes the last three ticks the ones classed by the live rule.
        /// </summary>
        static TestFootprint Run(List<HostTick> ticks, int live = 0, Action<TestFootprint> set = null)
        {
            ChartHost host = TestHost.Create();
            TestFootprint vf = new TestFootprint();
            if (set != null) set(vf);
            host.Add(vf);
            host.Run(ticks, live);
            return vf;
        }

        [Fact]
        public void History_CellsHoldEachBarsTradesByTickRule_AndCumulateAcrossBars()
        {
            TestFootprint vf = Run(ThreeBars());

            // At 100 in bar 0 the first trade's 5 lots go to the ask and the down tick back from
            // 100.25 puts 2 lots on the bid.
            Assert.Equal(new[] { 5L, 2L }, new[] { vf.Cell(0, 100.00).ask, vf.Cell(0, 100.00).bid });
            Assert.Equal(new[] { 3L, 0L }, new[] { vf.Cell(0, 100.25).ask, vf.Cell(0, 100.25).bid });
            Assert.Equal(new[] { 0L, 4L }, new[] { vf.Cell(1, 99.75).ask, vf.Cell(1, 99.75).bid });
            Assert.Equal(1L, vf.Cell(1, 100.00).ask);
            // the trade at 09:32:00 belongs to the bar closing at 09:33, and repeats the up tick
            Assert.Equal(7L, vf.Cell(2, 100.00).ask);
            // Bar 1 never traded 100.25, so no cell exists and Cell gives null rather than an
            // empty cell.
            Assert.Null(vf.Cell(1, 100.25));
            // Bar 0 volume is 5 + 3 + 2 = 10.
            Assert.Equal(10L, vf.model[0].volume);
            // Per-bar delta is ask minus bid: bar 0 gives 8 - 2 = 6, bar 1 gives 1 - 4 = -3 and
            // bar 2 gives 7, so the running totals are 6, 3 and 10.
            Assert.Equal(new[] { 6L, 3L, 10L }, Enumerable.Range(0, 3).Select(i => vf.model[i].cumulativeDelta).ToArray());

            // a bar made in a gap is chained between its neighbours
            vf.UNITTEST_UpdateHistory(4, T0.AddMinutes(5), 100, 100, 100.25, 2);
            vf.UNITTEST_UpdateHistory(3, T0.AddMinutes(4), 100, 100, 100.25, 1);
            Assert.Same(vf.model[3], vf.model[4].prevBar);
            Assert.Same(vf.model[2], vf.model[3].prevBar);
        }

        [Fact]
        public void CandleStyles_PaintTheCandleBesideTheCells()
        {
            // Each style paints its own host, with magenta up and cyan down candles, so candle
            // pixels can be told apart from cell colours.
            Func<TestFootprint.ColoredBars, Bitmap> paint = style =>
            {
                ChartHost host = TestHost.Create();
                host.Add(new TestFootprint { DrawCandleBars = style, CandleUpColor = Color.Magenta, CandleDownColor = Color.Cyan });
                host.Run(ThreeBars(), 0);
                return Paint.Chart(host);
            };
            using (Bitmap none = paint(TestFootprint.ColoredBars.None))
            using (Bitmap highLow = paint(TestFootprint.ColoredBars.HighLowPlot))
            using (Bitmap box = paint(TestFootprint.ColoredBars.BoxPlot))
            using (Bitmap hlc = paint(TestFootprint.ColoredBars.HighLowClosePlot))
            {
                // With no candle style, neither magenta nor yellow appears anywhere in the
                // picture.
                Assert.Equal(0, Paint.Count(none, Color.Magenta) + Paint.Count(none, Color.Yellow));
                Assert.True(Paint.Count(highLow, Color.Magenta) > 0, "up bar in the up colour");
                // Light gray and blue can also come from the cells, so these counts are compared
                // with the plain picture rather than with zero.
                Assert.True(Paint.Count(box, Color.LightGray) > Paint.Count(none, Color.LightGray), "box quantile marks");
                Assert.True(Paint.Count(hlc, Color.Blue) > Paint.Count(none, Color.Blue), "close to low range");
            }
        }

        [Fact]
        public void ViewMenus_SwitchTheCellRenderer()
        {
            TestFootprint vf = Run(ThreeBars());
            ChartControlParts chart = new ChartControlParts(vf);
            ToolStripSplitButton views = chart.Tool("FINAL_VALUE_MENU");
            string[] names = views.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
            Assert.Equal(new[] { "Bid x Ask", "Bid/Ask Ladder", "Delta", "Delta %", "Graduated Volume", "Delta Colored Volume", "High/Low Volume", "Volume Histogram" }, names);
            // These are the expected BarSpace values in menu order: the two bid/ask views are 96
            // wide, Delta 48, Delta % 42 and the four volume views 64.
            int[] widths = { 96, 96, 48, 42, 64, 64, 64, 64 };
            for (int i = 0; i < names.Length; i++)
            {
                // Each click must both relabel the split button with the chosen view and reset the
                // chart's bar spacing.
                views.DropDownItems[i].PerformClick();
                Assert.Equal(names[i], views.Text);
                Assert.Equal(widths[i], vf.ChartControl.BarSpace);
            }
            // The context menu's item 1 selects the ladder, and the toolbar text follows it, so
            // both menus drive one shared selection.
            ToolStripMenuItem context = chart.Context("Footprint View Type");
            context.DropDownItems[1].PerformClick();
            Assert.Equal("Bid/Ask Ladder", views.Text);
            // After the last switch the chart must still paint without throwing; the bitmap is
            // thrown away at once.
            using (Paint.Chart(vf.Host)) { }
        }

        [Fact]
        public void DefaultViewType_PicksTheFirstView()
        {
            // With BidAsk as the default, the toolbar opens labelled with the first view.
            TestFootprint vf = Run(ThreeBars(), 0, f => f.DefaultViewType = VolumeFootprintBase.ValueMode.BidAsk);
            Assert.Equal("Bid x Ask", new ChartControlParts(vf).Tool("FINAL_VALUE_MENU").Text);
        }

        [Fact]
        public void TotalsMenus_AddAndRemoveBottomRowsAndLeftColumns()
        {
            // Total bid starts hidden, so the Bid item opens unchecked and clicking it turns the
            // row on.
            TestFootprint vf = Run(ThreeBars(), 0, f => f.ShowTotalBid = false);
            ChartControlParts chart = new ChartControlParts(vf);
            ToolStripSplitButton totals = chart.Tool("FINAL_TOTAL_MENU");
            ToolStripItem bid = totals.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Bid");
            Assert.False(((ToolStripMenuItem)bid).Checked);
            // The baseline row count and bottom height are kept so the change from one click can
            // be measured.
            int rows = vf.bottomColumnsList.Count, height = vf.bottomSideHeight;

            // Showing bid totals adds one bottom row, which grows the bottom area by exactly one
            // bestRowHeight.
            bid.PerformClick();
            Assert.Equal(rows + 1, vf.bottomColumnsList.Count);
            Assert.Equal(height + vf.bestRowHeight, vf.bottomSideHeight);

            int width = vf.leftSideWidth;
            // Left Price starts shown, so this click hides it and the left area shrinks by 64
            // pixels.
            chart.Context("Totals").DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Left Price").PerformClick();
            Assert.Equal(width - 64, vf.leftSideWidth);
            // Ask starts shown, so hiding it removes one row and the count falls back to the
            // baseline; the toolbar and the context menu act on the same totals.
            chart.Context("Totals").DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Ask").PerformClick();
            Assert.Equal(rows, vf.bottomColumnsList.Count);
        }

        [Fact]
        public void PricesPerRow_MergesRows_AndBlockOrdersOnly_KeepsLargeTrades()
        {
            // 1, 2, 3 and 4 lots at 99.75, 100.00, 100.25, 100.50: two rows of two prices
            TestFootprint merged = Run(TestHost.Trades(T0.AddSeconds(5), 15, 99.75, 100.00, 100.25, 100.50, 101), 0, f => f.PricesPerRow = 2);
            Assert.Equal(new[] { 3L, 7L }, merged.model[0].cells.Select(c => c.volume).ToArray());

            // With a block size of 4, bar 0 keeps only its 5-lot trade and bar 1 keeps only its
            // 4-lot trade, so a trade equal to the size still counts.
            TestFootprint blocks = Run(ThreeBars(), 0, f => { f.ShowBlockOrderOnly = true; f.BlockTradeSize = 4; });
            Assert.Equal(5L, blocks.model[0].volume);
            Assert.Equal(4L, blocks.model[1].volume);
        }

        [Fact]
        public void LiveTrades_AreClassedByQuotesOrByTicks()
        {
            // the price rises while every trade is at the bid
            List<HostTick> ticks = new List<HostTick>
            {
                TestHost.Tick(T0.AddSeconds(5), 100.00, 100.00, 100.25, 1),
                TestHost.Tick(T0.AddSeconds(61), 100.00, 100.00, 100.25, 2),
                TestHost.Tick(T0.AddSeconds(62), 100.25, 100.25, 100.50, 3),
                TestHost.Tick(T0.AddSeconds(63), 100.50, 100.50, 100.75, 4),
            };
            // The three live ticks in bar 1 total 2 + 3 + 4 = 9 lots. Classed by quotes, each
            // price equals the bid, so all 9 are bid. Classed by ticks, the unchanged 100 keeps
            // the earlier side and the two rises are up ticks, so all 9 are ask.
            TestFootprint byQuotes = Run(ticks, 3, f => f.daltaCalculationType = DeltaCalculationType.BidAsk);
            TestFootprint byTicks = Run(ticks, 3, f => f.daltaCalculationType = DeltaCalculationType.UpDownTick);

            Assert.Equal(new[] { 0L, 9L }, new[] { byQuotes.model[1].ask, byQuotes.model[1].bid });
            Assert.Equal(new[] { 9L, 0L }, new[] { byTicks.model[1].ask, byTicks.model[1].bid });
        }

        [Fact]
        public void BlackBaseColour_ShadesTheCells()
        {
            // black has lightness 0, under the 50 its shades step away from
            TestFootprint vf = Run(ThreeBars(), 0, f => f.BaseUpColor = Color.Black);
            // Shading from a black base must still build the model and must write no error to the
            // host's output.
            Assert.Equal(10L, vf.model[0].volume);
            Assert.DoesNotContain("Error", vf.Host.Output.ToString());
        }

        [Fact]
        public void Logo_IsPaintedAfterTheChart_FramedInTheFrameColour()
        {
            // A magenta frame makes the logo's border easy to find among the chart's own colours.
            ChartHost host = TestHost.Create();
            host.Add(new TestFootprint { FrameColor = Color.Magenta });
            host.Run(ThreeBars(), 0);
            using (Bitmap bmp = Paint.Chart(host))
            {
                // the logo box, framed in the frame colour, is painted after the chart
                Assert.Equal(Color.Magenta.ToArgb(), bmp.GetPixel(7, host.Chart.ChartPanel.Top + 8).ToArgb());
                Assert.Equal(Color.Magenta.ToArgb(), bmp.GetPixel(20, host.Chart.ChartPanel.Top + 5).ToArgb());
            }
        }
    }

    /// <summary>The chart's toolbar and context menu as the footprint fills them.</summary>
    class ChartControlParts
    {
        /// <summary>
        /// The indicator gives access to its ChartControl, which holds both the toolbar and the
        /// chart panel's context menu.
        /// </summary>
        readonly IndicatorBase ind;
        public ChartControlParts(IndicatorBase ind) { this.ind = ind; }
        /// <summary>
        /// Toolbar items are looked up by Name, not by text; a name that is not there casts null to
        /// a null button.
        /// </summary>
        public ToolStripSplitButton Tool(string name) { return (ToolStripSplitButton)ind.ChartControl.ToolBar.Items[name]; }
        public ToolStripMenuItem Context(string text)
        {
            // Context items are matched on their visible text; First throws when no top-level item
            // has that text.
            return ind.ChartControl.ChartPanel.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
        }
    }
}
