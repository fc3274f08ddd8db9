#region Using declarations

using System.Drawing;
using System.Windows.Forms;
using NinjaTrader.Gui.Chart;

#endregion

namespace NinjaTrader.Indicator
{
    /// <summary>
    /// This interface provides common drawing to the 'VolInvHist' style indicators.
    /// 
    /// This interface is window agnostic, drawing methods should draw on the
    /// provided graphics object.
    /// </summary>
    public interface IPlotHelper
    {
        /// <summary>
        /// Draws the surface of the indicator. The callers' responsibility is to create the
        /// prerequisite graphics and rectangle object.
        /// </summary>
        /// <param name="graphics">Graphics object to draw on.</param>
        /// <param name="bounds">Area to draw on.</param>
        /// <param name="min">Minimum Y value.</param>
        /// <param name="max">Maximum Y value.</param>
        void Plot(Graphics graphics, Rectangle bounds, double min, double max);

        /// <summary>
        /// Calculates the maximum and minimum Y values of all the plots. This function is typically
        /// called, and the values cached, before a call to the Plot() method.
        /// </summary>
        /// <param name="chartControl">Window / visible area of the chart. <see cref="ChartControl"/></param>
        /// <param name="min">Minimum Y value for all the plots.</param>
        /// <param name="max">Maximum Y value for all the plots.</param>
        void GetMinMaxValues(ChartControl chartControl, ref double min, ref double max);

        /// <summary>
        /// SolneDexIndicator will be providing itself for this method. Any custom indicator calling into this library should pass itself in as the first parameter.
        /// </summary>
        /// <param name="ind">SolneDexIndicator</param>
        void SetIndicator(Indicator ind);
    }

    /// <summary>
    /// This interface extends the basic 'VolInvHist' style functionality to include mouse interaction.
    /// This interface is still window agnostic.
    /// <see cref="IPlotHelper"/>
    /// </summary>
    public interface IPlotHelperMouse : IPlotHelper
    {
        /// <summary>
        /// Callback for clicking within the visible indicator.
        /// </summary>
        /// <param name="sender">Implementing object. This can be safely cast to its actual class.</param>
        /// <param name="e">Event arguements permitted by the window itself.</param>
        void OnMouseDown(object sender, MouseEventArgs e);
    }
}
