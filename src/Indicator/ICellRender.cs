using System.Drawing;
using NinjaTrader.Data;
using NinjaTrader.Indicator.VSA2;

namespace NinjaTrader.Indicator
{
    /// <summary>
    /// Renders one volume footprint cell; each draw call gets the session, bar and cell, plus the
    /// target Graphics with integer and float bounds and the value to draw.
    /// </summary>
    internal interface ICellRender
    {
        int Width { get; }

        /// <summary>
        /// Gets the value to draw for the given cell at the given tick.
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="tick"></param>
        /// <returns></returns>
        long GetValue(VolumeFootprintModel.Cell cell, int tick);

        void Draw(VolumeFootprintModel.SessionBar session,
                  VolumeFootprintModel.Bar bar,
                  VolumeFootprintModel.Cell cell,
                  Graphics graphics,
                  Rectangle rect,
                  RectangleF rectF,
                  long value);

        void Draw_RightSplit(VolumeFootprintModel.SessionBar session,
          VolumeFootprintModel.Bar bar,
          VolumeFootprintModel.Cell cell,
          Graphics graphics,
          Rectangle rect,
          RectangleF rectF,
          long value);

        /// <summary>
        /// A second drawing pass, which unlike Draw also takes a rightSide flag.
        /// </summary>
        void DrawPass2(VolumeFootprintModel.SessionBar session,
                       VolumeFootprintModel.Bar bar,
                       VolumeFootprintModel.Cell cell,
                       bool rightSide,
                       Graphics graphics,
                       Rectangle rect,
                       RectangleF rectF,
                       long value);

        bool SplitMode { get; }
    }
}
