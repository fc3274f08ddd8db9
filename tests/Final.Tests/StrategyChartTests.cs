/*
 * These tests check what a scripted strategy draws on its chart and what its order drawers record.
 * DrawingStrategy gives the stop, target and entry pens colours of their own so their pixels can
 * be counted, and it can swap in the DrawStops segment drawer. Run plays closes as minute ticks
 * through StrategyRun.RunTicks, then fixes the chart size so pixel positions can be checked;
 * AtPrice counts one colour in a three-row band around a price. Other tests drive DrawStops and
 * DrawStops2 directly on a PlotObjects with no chart, calling SetCurrenBar first so new objects
 * are stamped with that bar, and find results by their tag strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NinjaTrader;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Indicator;
using NinjaTrader.Strategy;
using Xunit;

namespace Final.Tests
{
    /// <summary>The scripted sample with line colours of its own, and the segment drawer (DrawStops) when asked.</summary>
    public class DrawingStrategy : ScriptedStrategy
    {
        /// <summary>
        /// Each colour is mixed from its own RGB values so that it does not collide with the
        /// chart's named colours in the pixel counts.
        /// </summary>
        public static readonly Color StopColor = Color.FromArgb(200, 0, 200), TargetColor = Color.FromArgb(0, 160, 160), EntryColor = Color.FromArgb(160, 120, 0);
        public bool Segments;

        protected override void Initialize()
        {
            // The 2-pixel pens are assigned after base.Initialize has run.
            base.Initialize();
            drawStopsLines_stopLine = new Pen(StopColor, 2);
            drawStopsLines_targetLine = new Pen(TargetColor, 2);
            drawStopsLines_entryLine = new Pen(EntryColor, 2);
        }

        protected override IDrawStop CreateDrawStop()
        {
            // With Segments set, orders are drawn by DrawStops on the canvas's plot objects;
            // otherwise the base class picks the drawer.
            return Segments ? new DrawStops(canvas.po) : base.CreateDrawStop();
        }
    }

    public class StrategyChartTests
    {
        /// <summary>Bars at 97 and 104, then at 100; long on bar 10 filled at 100: stop 98, target 103; at 101 break-even (offset 2) moves the stop to 100.50.</summary>
        static readonly double[] Closes = new[] { 97.0, 104 }.Concat(Enumerable.Repeat(100.0, 10)).Concat(new[] { 100.5, 101, 101.5, 101.5, 101.5, 101.5 }).ToArray();

        /// <summary>
        /// With twoTrades, each minute tick is followed 30 seconds later by a 1-lot trade at close
        /// + 0.25, the ask. Walking the list backwards keeps inserts from shifting ticks not yet
        /// visited.
        /// </summary>
        static T Run<T>(T s, double[] closes, int live, bool twoTrades = false) where T : ScriptedStrategy
        {
            List<HostTick> ticks = TestHost.Minutes(closes);
            if (twoTrades)
                for (int i = ticks.Count - 1; i >= 0; i--)
                    ticks.Insert(i + 1, TestHost.Tick(ticks[i].Time.AddSeconds(30), closes[i] + 0.25, closes[i], closes[i] + 0.25, 1));
            StrategyRun.RunTicks(s, ticks, live);
            s.Host.Chart.Size = new Size(1000, 700);
            return s;
        }

        /// <summary>Pixels of a colour in the rows around a price's y on the chart.</summary>
        static int AtPrice(ScriptedStrategy s, Bitmap bmp, double price, Color color)
        {
            // GetYByValue is relative to the chart panel, so the panel's top is added to get
            // bitmap rows; the band y - 1 to y + 1 absorbs rounding.
            int y = s.ChartControl.ChartPanel.Top + s.ChartControl.GetYByValue(price);
            return Paint.Count(bmp, color, new Rectangle(0, y - 1, bmp.Width, 3));
        }

        static ChartTraderLine OrderLine(ScriptedStrategy s, string price)
        {
            // Order lines are tagged by their price formatted with two decimals, as in "98.00".
            return (ChartTraderLine)s.canvas.po.GetDrawObject("TAG:RT_ORDER:" + price);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void J17_StopTargetEntryLinesFollowTheOrders_MarkersAtFills_PositionLine_Message(bool segments)
        {
            DrawingStrategy s = Run(new DrawingStrategy
            {
                Segments = segments, Signals = bar => bar == 10 ? 1 : 0, BreakEven = true, BreakEvenLevel = 4, BreakEvenOffset = 2,
                DrawStops = true, DrawExecutions = true, DrawPosition = true,
            }, Closes, 0, true);
            using (Bitmap bmp = s.ChartControl.Snapshot())
            {
                int bar = s.ChartControl.BarSpace;
                // Lengths are in bar widths: the first stop and the moved stop must each span more
                // than two bars, and the target and entry more than four.
                Assert.True(AtPrice(s, bmp, 98, DrawingStrategy.StopColor) > 2 * bar, "the first stop");
                Assert.True(AtPrice(s, bmp, 100.5, DrawingStrategy.StopColor) > 2 * bar, "the stop moved by break-even");
                Assert.True(AtPrice(s, bmp, 103, DrawingStrategy.TargetColor) > 4 * bar, "the target");
                Assert.True(AtPrice(s, bmp, 100, DrawingStrategy.EntryColor) > 4 * bar, "the entry");
                // The entry marker is sought in a 9 by 10 pixel box centred on bar 10's x and just
                // above the 100.25 level.
                int x = s.ChartControl.GetXByBarIdx(s.ChartControl.Bars, 10), y = s.ChartControl.ChartPanel.Top + s.ChartControl.GetYByValue(100.25);
                Assert.True(Paint.Count(bmp, Color.Blue, new Rectangle(x - 4, y - 12, 9, 10)) > 5, "the entry marker over the bar");
            }
            // The marker tag is Execution, then the bar, then L for long; a long entry shows its
            // name and then "1 @ 100.00".
            Assert.Equal("Long1\n1 @ 100.00", ((PlotObjects.Signal)s.canvas.po.GetDrawObject("Execution10L")).text);
            Assert.Equal("Long 1 @ 100.00", ((PlotObjects.Text)s.canvas.po.GetDrawObject("TEXT:draw-position")).text.Trim());
            Assert.Equal("Long 1 @ 100.00  P&L today 0.00  total 0.00", ((PlotObjects.Text)s.canvas.po.GetDrawObject("_message_0")).text);
        }

        [Fact]
        public void OrderLines_NetTheWorkingOrdersPerPrice_InTheColoursOfTheirType()
        {
            ScriptedStrategy s = Run(new ScriptedStrategy
            {
                Signals = bar => bar == 3 ? 1 : 0, Target1Qnt = 1, Target2Qnt = 1, Target1 = 4, Target2 = 12, DrawOrders = true,
            }, new double[] { 97, 104, 100, 100, 100, 100.5 }, 4);
            // Working sell orders carry negative quantities, and the two 1-lot stops at 98 net to
            // -2 on one line. The targets 4 and 12 land at 101 and 103 from a fill at 100, which
            // fits a tick of 0.25.
            Assert.Equal(new[] { -2, -1, -1 }, new[] { "98.00", "101.00", "103.00" }.Select(p => OrderLine(s, p).ChartTraderOrderInfo.qnt));
            Assert.Equal(new[] { ChartTraderOrderType.Stoploss, ChartTraderOrderType.Stoploss }, OrderLine(s, "98.00").ChartTraderOrderInfo.list.Select(i => i.orderType).ToArray());
            using (Bitmap bmp = s.ChartControl.Snapshot())
            {
                // the labels: the type's colour on black
                Rectangle stop = Label(s, "98.00"), target = Label(s, "103.00");
                // The label is filled black, and the pixel just inside its right edge must be
                // background.
                Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(stop.Right - 3, stop.Top + stop.Height / 2).ToArgb());
                Assert.True(Paint.Count(bmp, Color.Red, stop) > 0 && Paint.Count(bmp, Color.Lime, target) > 0);
            }

            // A live trade at 101.25 fills the 101 target: its line goes away and the stop line at
            // 98 drops to one lot.
            s.Host.Live(TestHost.Tick(TestHost.Start.AddMinutes(6), 101.25, 101.25, 101.5, 1));
            Assert.Null(OrderLine(s, "101.00"));
            Assert.Equal(-1, OrderLine(s, "98.00").ChartTraderOrderInfo.qnt);
        }

        static Rectangle Label(ScriptedStrategy s, string price)
        {
            Rectangle r = ((ChartTraderText)s.canvas.po.GetDrawObject("TEXT:RT_ORDER:" + price)).plottingBounds;
            r.Offset(0, s.ChartControl.ChartPanel.Top);
            return r;
        }

        [Fact]
        public void DrawStops2_HashLines_ExtendOnTheNextBar_NewOnAPriceChangeOrAfterAGap()
        {
            // Tags are the start bar followed by the order id, so "57" is the line begun on bar 5
            // for order 7.
            PlotObjects po = new PlotObjects(null, null);
            DrawStops2 drawer = new DrawStops2(po);
            Position flat = new Position(new Instrument("ES 12-26", 0.25, 50, InstrumentType.Future));
            SimOrder stop = new SimOrder { Name = "Stop loss", OrderId = "7", OrderType = OrderType.Stop, OrderState = OrderState.Working, StopPrice = 99 };
            Action<int> bar = b =>
            {
                po.SetCurrenBar(b);
                drawer.Update(100, 99.5, flat, b);
                drawer.drawExecution(true);
            };
            po.SetCurrenBar(5);
            drawer.OnOrderUpdate(stop);
            // Bar 6 extends the bar 5 line, so no "67" line is made.
            bar(5); bar(6);
            // part filled, the rest keeps working
            stop.OrderState = OrderState.PartFilled;
            drawer.OnOrderUpdate(stop);
            bar(7);
            // A new stop price makes bar 8 start a fresh line, "87" at 99.5.
            stop.StopPrice = 99.5;
            bar(8);
            // Bar 9 is skipped, so bar 10 starts a fresh line "107" even though the price has not
            // changed.
            bar(10);

            PlotObjects.HashLine first = (PlotObjects.HashLine)po.GetDrawObject("57");
            Assert.Equal(new[] { 5.0, 9, 99 }, new double[] { first.StartBar, first.EndBars, first.Price });
            Assert.Null(po.GetDrawObject("67"));
            Assert.Equal(99.5, ((PlotObjects.HashLine)po.GetDrawObject("87")).Price);
            Assert.Equal(10, ((PlotObjects.HashLine)po.GetDrawObject("107")).StartBar);
        }

        [Fact]
        public void DrawStops_TargetLineFromALimitExitOnly_DrawnAgainForTheNextTradeAtTheSamePrice()
        {
            PlotObjects po = new PlotObjects(null, null);
            DrawStops drawer = new DrawStops(po);
            SimOrder entry = new SimOrder { Name = "Long1", OrderType = OrderType.Market, OrderState = OrderState.Filled, AvgFillPrice = 100 };
            SimOrder target = new SimOrder { Name = "Profit target", OrderType = OrderType.Limit, OrderState = OrderState.Working, LimitPrice = 101 };
            drawer.OnOrderUpdate(entry);
            drawer.OnOrderUpdate(new SimOrder { Name = "Stop loss", OrderType = OrderType.Stop, OrderState = OrderState.Working, StopPrice = 98 });
            // A working stop with no limit exit draws no target line.
            Assert.Null(po.GetDrawObject("Target0"));
            drawer.OnOrderUpdate(target);
            po.SetCurrenBar(5);
            drawer.Update(101, 99, new Position(new Instrument("ES 12-26", 0.25, 50, InstrumentType.Future)), 5);
            // After the bar 5 update, the same entry and target at 101 draw a new target line
            // tagged with bar 5.
            drawer.OnOrderUpdate(entry);
            drawer.OnOrderUpdate(target);
            Assert.Equal(101, ((PlotObjects.Line)po.GetDrawObject("Target5")).y1);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Markers_ADefaultShortEntryKeepsItsName_TheNextExitTakesTheNameSet(bool segments)
        {
            PlotObjects po = new PlotObjects(null, null);
            IDrawStop drawer = segments ? (IDrawStop)new DrawStops(po) : new DrawStops2(po);
            Instrument es = new Instrument("ES 12-26", 0.25, 50, InstrumentType.Future);
            // The name set here is used by the next exit, not by the entry that comes first.
            drawer.SetNextTradeName("Target");
            drawer.OnExecution(new SimExecution { Name = "Sell short", MarketPosition = MarketPosition.Short, Quantity = 1, Price = 100, Instrument = es });
            drawer.OnExecution(new SimExecution { Name = "Buy to cover", MarketPosition = MarketPosition.Long, Quantity = 1, Price = 99, Instrument = es });
            PlotObjects.Signal entry = (PlotObjects.Signal)po.GetDrawObject("Execution0S"), exit = (PlotObjects.Signal)po.GetDrawObject("Execution0L");
            // A short entry puts its size and price first and its own name second; the exit's
            // marker leads with the name set before it. Entry markers are blue and exit markers
            // gold.
            Assert.Equal(new[] { "1 @ 100.00\nSell short", "Target\n1 @ 99.00" }, new[] { entry.text, exit.text });
            Assert.Equal(new[] { Color.Blue, Color.Gold }, new[] { entry.color, exit.color });
        }

        [Fact]
        public void J11_ClickedBarShowsItsDataBox_CanvasColoursPaintTheBars()
        {
            // the second signal, while long, is ignored: the data box of bar 12 holds why
            ScriptedStrategy s = Run(new ScriptedStrategy { Signals = bar => bar == 10 || bar == 12 ? 1 : 0, DataBox = true, ColorBars = true }, Closes, 0);
            ChartControl chart = s.ChartControl;
            Func<int, int> box = bar =>
            {
                // A left click at a bar's x selects that bar for the data box, and the box's area
                // is measured as its ControlLight pixels.
                chart.ChartPanel.RaiseMouseDown(new MouseEventArgs(MouseButtons.Left, 1, chart.GetXByBarIdx(chart.Bars, bar), 100, 0));
                using (Bitmap bmp = chart.Snapshot())
                    return Paint.Count(bmp, Color.FromKnownColor(KnownColor.ControlLight));
            };
            using (Bitmap bmp = chart.Snapshot())
            {
                int y = chart.ChartPanel.Top + chart.PlotBounds.Top + 200;
                // Bar 11, inside the trade, is shaded honeydew, while bar 9, before the entry,
                // stays white.
                Assert.Equal(Color.Honeydew.ToArgb(), bmp.GetPixel(chart.GetXByBarIdx(chart.Bars, 11) + 3, y).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(chart.GetXByBarIdx(chart.Bars, 9) + 3, y).ToArgb());
                Assert.Equal(new[] { 10, 12 }, s.canvas.BarColors.Where(c => c.Value.ToArgb() == Color.Blue.ToArgb()).Select(c => c.Key));
                // Bar 12's box must exceed bar 11's by more than 1000 pixels.
                Assert.True(box(12) > box(11) + 1000, "the data box of bar 12");
            }
            // hidden (as a Ctrl+click leaves it), it stays hidden through the next bar
            s.canvas.showDataBox = false;
            // Skipping the closes already played leaves only the two new minute ticks, which are
            // fed live.
            foreach (HostTick tick in TestHost.Minutes(Closes.Concat(new[] { 101.5, 101.5 }).ToArray()).Skip(Closes.Length))
                s.Host.Live(tick);
            // Equal counts show that no box is drawn for either bar once it is hidden.
            Assert.Equal(box(11), box(12));
        }

        [Fact]
        public void J18_ClosePositionButtonOnTheToolbar_FlattensThePosition_RemovedAtTermination()
        {
            // With a live count of 2 the position opened at bar 1 is still held when the button is
            // clicked.
            ScriptedStrategy s = Run(new ScriptedStrategy { Signals = bar => bar == 1 ? 1 : 0 }, Closes, 2);
            ToolStrip toolbar = s.ChartControl.ToolBar;
            ToolStripItem button = toolbar.Items.Cast<ToolStripItem>().Single(i => i.Text == "Close position");
            Assert.Equal(MarketPosition.Long, s.Position.MarketPosition);

            // The click only sends the close; the position goes flat when the next live tick
            // arrives.
            button.PerformClick();
            s.Host.Live(TestHost.Tick(TestHost.Start.AddMinutes(18), 101.25, 101.25, 101.5, 1));
            Assert.Equal(MarketPosition.Flat, s.Position.MarketPosition);

            s.Host.Terminate();
            // Terminating removes the strategy's button and leaves only the chart's own item.
            Assert.Equal(new[] { "Chart" }, toolbar.Items.Cast<ToolStripItem>().Select(i => i.Text));
        }
    }
}
