using System;
using System.Collections.Generic;
using System.Drawing;
using NinjaTrader;
using NinjaTrader.Indicator;

namespace Final.Tests
{
    /// <summary>The footprint behind the licence check: a test's own subclass that is licensed.</summary>
    public class TestFootprint : VolumeFootprintBase
    {
        public override bool CheckLicense() { return true; }
        protected override string LogoString { get { return "test logo"; } }
        protected override string IndicatorName { get { return "TestFootprint"; } }

        /// <summary>The cell of a bar at a price, or null.</summary>
        internal VolumeFootprintModel.Cell Cell(int bar, double price)
        {
            VolumeFootprintModel.Bar b = model[bar];
            int row = (int)Math.Round(price / (TickSize * PricesPerRow), MidpointRounding.AwayFromZero);
            return b == null || row < b.topCell || row >= b.topCell + b.cells.Count ? null : b.cells[row - b.topCell];
        }
    }

    static class Paint
    {
        /// <summary>Paints the host's chart into a bitmap.</summary>
        public static Bitmap Chart(ChartHost host)
        {
            host.Chart.Size = new Size(1000, 700);
            return host.Chart.Snapshot();
        }

        /// <summary>The pixels of a colour in an area of the bitmap (all of it by default).</summary>
        public static int Count(Bitmap bmp, Color color, Rectangle? area = null)
        {
            Rectangle r = area ?? new Rectangle(Point.Empty, bmp.Size);
            int n = 0;
            for (int x = r.Left; x < r.Right; x++)
                for (int y = r.Top; y < r.Bottom; y++)
                    if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb()) n++;
            return n;
        }
    }
}
