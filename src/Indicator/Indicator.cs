#region Using declarations
using System;
using System.IO;
using NinjaTrader.Data;
#endregion

// This namespace holds all indicators and is required. Do not change it.
namespace NinjaTrader.Indicator
{
    /// <summary>
    /// The vendor's helper layer shared by all indicators, on the platform's indicator base.
    /// </summary>
    public partial class Indicator : IndicatorBase
    {
        /// <summary>
        /// The Linear Regression of input over period bars, run on the input's bars in step with
        /// this indicator.
        /// </summary>
        public LinReg LinReg(IDataSeries input, int period)
        {
            return Child(input, period.ToString(), () => new LinReg { Period = period });
        }

        /// <summary>The platform the indicators run on (the licence client reads it).</summary>
        public static string Platform;

        /// <summary>
        /// Asks the licence client, made once with its key store in the user data folder, whether
        /// this indicator may run; a chart reload repaints this chart.
        /// </summary>
        public bool CheckLicense(string vendorCode, string moduleName, string email, string web, double version)
        {
            if (Final.FinalLicenseClient.finalLicenseClient == null)
                Final.FinalLicenseClient.finalLicenseClient = new Final.FinalLicenseClient(Path.Combine(NinjaTrader.Cbi.Core.UserDataDir, "FinalLicense.keys"), NinjaTrader.Cbi.License.MachineId);
            string errorMessage;
            string saleComments;
            return Final.FinalLicenseClient.finalLicenseClient.CheckLicense(vendorCode, moduleName, "Indicator", Name, email, web, version, out errorMessage, out saleComments,
                delegate { if (ChartControl != null) ChartControl.ChartPanel.Invalidate(); });
        }
    }
}
