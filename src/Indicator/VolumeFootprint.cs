/*
 * Registers a chart indicator under a fixed description and display name. It adds nothing to the
 * behaviour inherited from VolumeFootprintBase except the license check and the logo and indicator
 * name strings.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Strategy;

namespace NinjaTrader.Indicator {
    [Description("Market Balance")]
    [Gui.Design.DisplayName(" Market Balance")]
    public class VolumeFootprint : VolumeFootprintBase {

        public override bool CheckLicense() {
            // Passes product and contact details plus a final numeric argument to the base
            // overload and returns its result unchanged.
            return CheckLicense("Final", "MarketBalance", "support@vendor.example", "http://www.vendor.example/", 1);
        }

        private string logoString = "©2010 Final Market Balance";
        protected override string LogoString { get { return logoString; } }
        protected override string IndicatorName { get { return " MarketBalance"; } }
    }
}
