/*
 * Declares what an implementer provides: a PlotObjects instance, mouse-click recording by bar
 * number and price, string-named button operations and a paint-bar color.
 */
using System.Drawing;
using NinjaTrader.Indicator.Internals;

namespace NinjaTrader.Indicator
{
    internal interface IPlotObject
    {
        void SetIndCom();
        PlotObjects PlotObject { get; }
        void ClearMouseClicks();
        void SetMouseClick(int barNo, double price);
        void ButtonOp(string op);
        Color GetPaintBarColor();
    }
}
