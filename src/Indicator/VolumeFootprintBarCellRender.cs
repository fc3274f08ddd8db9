/*
 * Cell renderers for the totals rows of a volume footprint chart. Each subclass of BaseCellRender
 * takes one number from a cell or bar in GetValue. Its Draw passes that number, a colouring value,
 * a scale maximum and a pair of brush arrays to the shared base Draw, or calls Draw_NAN when
 * GetValue returned int.MinValue as a "no value" marker. Scales come from the session's per-bar
 * totals, from the model's cumulative totals, or from a fixed 1000 for the ratio column, and the
 * title and date renderers only fill, frame and print text. Every renderer sets its frame pen to
 * the indicator's totalsGridPen.
 */
using System;
using System.Drawing;
using NinjaTrader.Strategy;

namespace NinjaTrader.Indicator
{
    /// <summary>
    /// Shows a cell's delta as a share of its volume, held as a long in hundredths of a percent so
    /// the integer value keeps two decimals.
    /// </summary>
    internal class BarDeltaPCTCellRender : BaseCellRender
    {
        internal BarDeltaPCTCellRender(VolumeFootprintBase ind, int width)
            : base(ind, StringAlignment.Far, width)
        {
            framePen = ind.totalsGridPen; 
        }

        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar,
            VolumeFootprintModel.Cell cell, Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            // Colouring uses the raw delta, not the percentage, scaled by the session's largest
            // bar delta, so the shade follows delta size while the text shows the ratio.
            Draw(graphics, rect, rectF, value, cell.Delta, session.barsTotalsMax.delta,
                downColorArray, upColorArray);
        }
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            // Zero volume gives 0 instead of dividing by zero. Example: delta -30 on volume 120
            // gives -30*10000/120 = -2500, which Format prints as "-25.0%". Math.Round rounds
            // exact halves to the even neighbour.
            if (cell.volume > 0)
                return (long)Math.Round(cell.Delta * 10000.0 / cell.volume);
            return 0;
        }
        protected override string Format(long value)
        {
            // The value is in hundredths of a percent, so 100.0*value/10000 equals value/100; 2537
            // prints as "25.4%", with the second decimal rounded away by F1.
            return string.Format("{0:F1}%", 100.0 * value / 10000);
        }
    }

    internal class BarBidCellRender : BaseCellRender
    {
        internal BarBidCellRender(VolumeFootprintBase ind, int width)
            : base(ind, StringAlignment.Far, width)
        { 
            framePen = ind.totalsGridPen; 
        }
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        { 
            return cell.bid; 
        }
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, 
            VolumeFootprintModel.Cell cell, Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            // The bid count is printed, but the shading follows the cell's delta against the
            // session's largest bar delta, the same as the delta-percent column.
            Draw(graphics, rect, rectF, value, cell.Delta, session.barsTotalsMax.delta,
                downColorArray, upColorArray);
        }
    }

    internal class BarAskCellRender : BaseCellRender
    {
        internal BarAskCellRender(VolumeFootprintBase ind, int width)
            : base(ind, StringAlignment.Far, width)
        {
            framePen = ind.totalsGridPen;
        }
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return cell.ask;
        }
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, 
            VolumeFootprintModel.Cell cell, Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            // As with the bid column, the ask count is printed but the shading follows delta.
            Draw(graphics, rect, rectF, value, cell.Delta, session.barsTotalsMax.delta,
                downColorArray, upColorArray);
        }
    }

    internal class BarVolumeCellRender : BaseCellRender
    {
        /// <summary>
        /// Single-hue brush array built once from BaseVolumeColor and passed as both the down and
        /// the up array, because volume has no sign.
        /// </summary>
        private SolidBrush[] volumeColorArray;

        internal BarVolumeCellRender(VolumeFootprintBase ind, int width)
            : base(ind, StringAlignment.Far, width)
        {
            framePen = ind.totalsGridPen; 
            volumeColorArray = BuildColorArray(255, ind.BaseVolumeColor);
        }
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return cell.volume;
        }
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar,
            VolumeFootprintModel.Cell cell, Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            // Scaled against the session's largest bar volume.
            Draw(graphics, rect, rectF, value, cell.volume, session.barsTotalsMax.volume,
                volumeColorArray, volumeColorArray);
        }
    }

    internal class BarCumulativeDelta : BaseCellRender
    {
        internal BarCumulativeDelta(VolumeFootprintBase ind, int width)
            : base(ind, StringAlignment.Far, width)
        {
            framePen = ind.totalsGridPen; 
        }
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            // The cell passed in must really be a Bar, otherwise the cast throws
            // InvalidCastException.
            return ind.model.CumulativeDelta((VolumeFootprintModel.Bar)cell);
        }
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, 
            VolumeFootprintModel.Cell cell, Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            // The int.MinValue sentinel is caught before drawing, so it is never scaled or printed
            // as a number.
            if (value == int.MinValue)
            {
                Draw_NAN(graphics, rect, rectF);
                return;
            }

            // The value is both the text and the shading value, scaled against
            // model.cumulative.delta rather than a session total.
            Draw(graphics, rect, rectF, value, value, model.cumulative.delta,
                downColorArray, upColorArray);
        }
    }

    internal class BarMinDelta : BaseCellRender
    {
        internal BarMinDelta(VolumeFootprintBase ind, int width)
            : base(ind, StringAlignment.Far, width)
        {
            framePen = ind.totalsGridPen;
        }
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            // Same Bar cast requirement as the cumulative columns; int.MinValue here also draws as
            // no value.
            return ((VolumeFootprintModel.Bar)cell).min_delta;
        }
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, 
            VolumeFootprintModel.Cell cell, Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            if (value == int.MinValue)
            {
                Draw_NAN(graphics, rect, rectF);
                return;
            }

            // Both the min-delta and the max-delta columns share one symmetric scale: the larger
            // magnitude of the session's lowest and highest bar delta. Example: a session min of
            // -300 and max of 120 give a scale of 300 for both signs.
            Draw(graphics, rect, rectF, value, value, 
                Math.Max(Math.Abs(session.barsTotalsMin_delta), Math.Abs(session.barsTotalsMax_delta)), 
                downColorArray, upColorArray);
        }
    }

    internal class BarMaxDelta : BaseCellRender
    {
        internal BarMaxDelta(VolumeFootprintBase ind, int width)
            : base(ind, StringAlignment.Far, width)
        {
            framePen = ind.totalsGridPen;
        }
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return ((VolumeFootprintModel.Bar)cell).max_delta;
        }
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, 
            VolumeFootprintModel.Cell cell, Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            if (value == int.MinValue)
            {
                Draw_NAN(graphics, rect, rectF);
                return;
            }

            // Uses the same scale as the min-delta column, so the two columns shade comparably.
            Draw(graphics, rect, rectF, value, value, 
                Math.Max(Math.Abs(session.barsTotalsMin_delta), Math.Abs(session.barsTotalsMax_delta)), 
                downColorArray, upColorArray);
        }
    }

    internal class BarCumulativeVolume : BaseCellRender
    {
        private SolidBrush[] volumeColorArray;

        internal BarCumulativeVolume(VolumeFootprintBase ind, int width)
            : base(ind, StringAlignment.Far, width)
        {
            framePen = ind.totalsGridPen; 
            volumeColorArray = BuildColorArray(255, ind.BaseVolumeColor);
        }
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return ind.model.CumulativeVolume((VolumeFootprintModel.Bar)cell);
        }
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, 
            VolumeFootprintModel.Cell cell, Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            // Scaled against model.cumulative.volume, with the single volume brush array used for
            // both sides.
            Draw(graphics, rect, rectF, value, value, model.cumulative.volume, 
                volumeColorArray, volumeColorArray);
        }
    }

    /// <summary>
    /// Ratio of cumulative delta to cumulative volume in tenths of a percent, or int.MinValue when
    /// it cannot be computed.
    /// </summary>
    internal class BarCumulativeDeltaVolumeRatio : BaseCellRender
    {
        internal BarCumulativeDeltaVolumeRatio(VolumeFootprintBase ind, int width)
            : base(ind, StringAlignment.Far, width)
        {
            framePen = ind.totalsGridPen; 
        }
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            var cumulativeVolume = ind.model.CumulativeVolume((VolumeFootprintModel.Bar)cell);
            var cumulativeDelta = ind.model.CumulativeDelta((VolumeFootprintModel.Bar)cell);
            if (cumulativeVolume > 0 && cumulativeDelta != int.MinValue)
                return (1000 * cumulativeDelta / cumulativeVolume);
            return int.MinValue;
        }
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar,
            VolumeFootprintModel.Cell cell, Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            if (value != int.MinValue)
            {
                Brush brush = this.textBrush;
                // ColorRelation picks the fill brush against a full scale of 1000, meaning 100%.
                // It gets the text brush by ref, so the label is drawn with whatever brush
                // ColorRelation leaves in it.
                graphics.FillRectangle(ColorRelation((int)value, 1000,
                    downColorArray, upColorArray, ref brush), rect);
                graphics.DrawRectangle(framePen, rect);
                // Dividing by 10.0 turns tenths of a percent into percent, e.g. 257 becomes
                // "25.7%".
                graphics.DrawString((value / 10.0).ToString("F1") + "%", textFont, brush, rectF, stringFormat);
            }
            else
                Draw_NAN(graphics, rect, rectF);
        }
    }

    /// <summary>
    /// Caption cell that prints fixed text on the totals background; it does not override GetValue.
    /// </summary>
    internal class TitleCellRender : BaseCellRender
    {
        private Brush emptyBrush; 
        private string text;
        internal TitleCellRender(VolumeFootprintBase ind, string text, int width)
            : base(ind, StringAlignment.Far, width)
        {
            framePen = ind.totalsGridPen; 
            emptyBrush = ind.totalsBackground;
            // Replaces the Far alignment handed to the base constructor, so captions are
            // left-aligned.
            stringFormat.Alignment = StringAlignment.Near; 
            this.text = text;
        }
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, 
            VolumeFootprintModel.Cell cell, Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            graphics.FillRectangle(emptyBrush, rect);
            graphics.DrawRectangle(framePen, rect);
            // Moves the text 2 pixels right and narrows it by the same amount so it sits inside
            // the frame; RectangleF is a struct passed by value, so the caller's rectangle is
            // unchanged.
            rectF.X += 2;
            rectF.Width -= 2;
            graphics.DrawString(text, textFont,textBrush, rectF, stringFormat);
        }
    }

    internal class BarDateCellRender : BaseCellRender
    {
        Brush emptyBrush; 
        internal BarDateCellRender(VolumeFootprintBase ind, int width)
            : base(ind, StringAlignment.Far, width)
        { 
            framePen = ind.totalsGridPen; 
            emptyBrush = ind.totalsBackground;
        }

        /// <summary>
        /// Constant 0, because Draw reads the time straight from the bar and ignores value.
        /// </summary>
        public override long GetValue(VolumeFootprintModel.Cell cell, int tick)
        {
            return 0;
        }
        public override void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, 
            VolumeFootprintModel.Cell cell, Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            var brush=this.textBrush;
            graphics.FillRectangle(emptyBrush, rect);
            graphics.DrawRectangle(framePen, rect);
            // The cell must be a Bar for the cast; the time is printed with its default ToString
            // formatting.
            graphics.DrawString(((VolumeFootprintModel.Bar)cell).time.ToString(), textFont, brush, rectF, stringFormat);
        }
    }
}
