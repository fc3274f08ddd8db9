#region Using declarations
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
#endregion

// This namespace holds all indicators and is required. Do not change it.
namespace NinjaTrader.Indicator
{
	/// <summary>
	/// The Linear Regression is an indicator that 'predicts' the value of a security's price.
	/// </summary>
	[Description("The Linear Regression is an indicator that 'predicts' the value of a security's price.")]
	public class LinReg : Indicator
	{
		#region Variables
		private int period = 14;
		#endregion

		/// <summary>
		/// This method is used to configure the indicator and is called once before any bar data is loaded.
		/// </summary>
		protected override void Initialize()
		{
			Add(new Plot(Color.Orange, "LinReg"));
			Overlay				= true;
		}

		/// <summary>
		/// Called on each bar update event (incoming tick)
		/// </summary>
		protected override void OnBarUpdate()
		{
			// Sum of x over 0..Period-1, not a mean: 91 for Period 14.
			double		xSum	= (double)this.Period * (this.Period - 1) * 0.5;
			// This is the least-squares denominator with its sign flipped, so slope is per bar
			// forward in time; for Period 14 it is 8281 - 14*819 = -3185.
			double		div		= ( xSum * xSum - (double)this.Period * this.Period * (this.Period - 1) * (2 * this.Period - 1) / 6.0 );
			double		xySum	= 0;
			int			x;
			for (x = 0; x < this.Period; x++)
			{	// x is the relative distance from the current bar, i.e. bar Close with Input[x]
				// On early bars, stop before reading Input before the first bar.
				if (this.CurrentBar - x < 0) break;
				xySum += x * this.Input[x];
			}
			double slope		= ( this.Period * xySum - xSum * this.SUM(Inputs[0], Period)[0] ) / div;
			double intercept	= ( this.SUM(Inputs[0], Period)[0] - slope * xSum ) / Period;
			// The intercept sits at the oldest bar, so adding slope*(Period-1) gives the line's
			// value at the current bar.
			Value.Set( intercept + slope * (Period - 1) );
		}

		#region Properties
		[Description("Numbers of bars used for calculations")]
		[GridCategory("Parameters")]
		public int Period
		{
			get { return period; }
			// A floor of 2 keeps div nonzero, since Period 1 makes it 0.
			set { period = Math.Max(2, value); }
		}
		#endregion
	}

}
