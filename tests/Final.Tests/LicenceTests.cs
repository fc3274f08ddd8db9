/*
 * The licence tests run against a server that refuses every connection. Each test points
 * Core.UserDataDir at a new temporary folder and clears the static FinalLicenseClient instance, so
 * no saved key or cached answer from another test is reused. A refused check must answer false,
 * show one error dialog even when repeated, and keep its answer both in memory and in a key file.
 * A footprint indicator that is refused must build no model and add no toolbar menu. Open error
 * dialogs are closed in finally so the next test's dialog count starts from zero.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Indicator;
using Xunit;

namespace Final.Tests
{
    /// <summary>The licence check against the licence server's stand-in, which refuses every call.</summary>
    public class LicenceTests
    {
        static string NewUserDataDir()
        {
            // The "N" format gives a 32-digit hex name, so each run gets a folder of its own.
            string dir = Path.Combine(Path.GetTempPath(), "final-licence-" + Guid.NewGuid().ToString("N"));
            Core.UserDataDir = dir;
            return dir;
        }

        static LicenseMessageDialog[] ErrorDialogs()
        {
            // The exact type test leaves out forms derived from LicenseMessageDialog, so only
            // plain error dialogs are counted.
            return Application.OpenForms.OfType<LicenseMessageDialog>().Where(f => f.GetType() == typeof(LicenseMessageDialog)).ToArray();
        }

        [Fact]
        public void RefusedServer_AnswersFalse_ShowsTheErrorOnce_SavesTheAnswer()
        {
            string dir = NewUserDataDir();
            FinalLicenseClient.finalLicenseClient = null;
            Indicator indicator = new Indicator { Name = " MarketBalance" };
            try
            {
                Assert.False(indicator.CheckLicense("Final", "MarketBalance", "support@vendor.example", "http://www.vendor.example/", 1));

                // The in-memory answers are read through reflection from a private field, and the
                // key used is the vendor and product joined and upper-cased.
                IDictionary results = (IDictionary)typeof(FinalLicenseClient).GetField("licenseResults", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(FinalLicenseClient.finalLicenseClient);
                LicenseInfo info = (LicenseInfo)results["FINALMARKETBALANCE"];
                Assert.Equal(LicenseStatus.Error, info.licenseStatus);
                Assert.StartsWith("Unable to connect to the License Server", info.internalError);
                LicenseMessageDialog dialog = Assert.Single(ErrorDialogs());
                Assert.Contains("Unable to connect to the remote server", dialog.Controls["messageLabel"].Text);

                // A second refused check still answers false but opens no second dialog.
                Assert.False(indicator.CheckLicense("Final", "MarketBalance", "support@vendor.example", "http://www.vendor.example/", 1));
                Assert.Single(ErrorDialogs());

                string sessionKey, args;
                // The answer is also written to FinalLicense.keys under the new data folder, as a
                // non-empty session key and args stored under vendor_product.
                Assert.True(new KeyStore(Path.Combine(dir, "FinalLicense.keys")).Get("Final_MarketBalance", out sessionKey, out args));
                Assert.NotEmpty(sessionKey);
                Assert.NotEmpty(args);
            }
            finally
            {
                foreach (Form f in ErrorDialogs()) f.Close();
            }
        }

        [Fact]
        public void VolumeFootprint_Refused_TellsTheUserAndDrawsNothing()
        {
            NewUserDataDir();
            FinalLicenseClient.finalLicenseClient = null;
            NinjaTrader.ChartHost host = TestHost.Create();
            VolumeFootprint vf = host.Add(new VolumeFootprint());
            try
            {
                host.Run(TestHost.Minutes(100, 100.25, 100), 0);

                Assert.Single(ErrorDialogs());
                // Once refused, the indicator leaves its model null and never adds its view menu.
                Assert.Null(vf.model);
                Assert.Null(host.Chart.ToolBar.Items["FINAL_VALUE_MENU"]);
            }
            finally
            {
                foreach (Form f in ErrorDialogs()) f.Close();
            }
        }
    }
}
