#region Using declarations
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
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
        /// <summary>The last step reached, written with an exception to find where it happened.</summary>
        internal double dbg;
        readonly List<ToolStripItem> menuItems = new List<ToolStripItem>();
        static readonly Dictionary<string, double> tsdbgValues = new Dictionary<string, double>();

        /// <summary>Writes a line to the output window, prefixed with the indicator's name.</summary>
        internal void log(string fmt, params object[] args)
        {
            Print(string.Format("{0}: {1}", Name, args.Length == 0 ? fmt : string.Format(fmt, args)));
        }

        /// <summary>A debug message of a category, to the trace listeners.</summary>
        internal static void msglog(string category, string fmt, params object[] args)
        {
            Trace.WriteLine(string.Format(fmt, args), category);
        }

        internal void LogException(string where, Exception ex)
        {
            log("Exception in {0} (dbg {1}): {2}", where, dbg, ex);
            Final.Logger.LogException(Name, where, ex);
        }

        internal void tsdbg(string id, double value)
        {
            lock (tsdbgValues) tsdbgValues[id] = value;
            Trace.WriteLine(string.Format("{0}={1}", id, value), "tsdbg");
        }

        internal void tsdbgs(string id, string value)
        {
            Trace.WriteLine(string.Format("{0}={1}", id, value), "tsdbg");
        }

        /// <summary>The value last recorded under id, if any.</summary>
        internal bool tsdbg_get(string id, ref double value)
        {
            lock (tsdbgValues) return tsdbgValues.TryGetValue(id, out value);
        }

        /// <summary>Inserts an item at pos of the chart's context menu; "-" inserts a separator.</summary>
        internal ToolStripItem AddMenuItem(int pos, string text, EventHandler handler)
        {
            ToolStripItem item = text == "-" ? (ToolStripItem)new ToolStripSeparator() : new ToolStripMenuItem(text, null, handler);
            ContextMenuStrip menu = ChartControl.ChartPanel.ContextMenuStrip;
            menu.Items.Insert(Math.Min(pos, menu.Items.Count), item);
            menuItems.Add(item);
            return item;
        }

        /// <summary>Removes the context menu items this indicator added.</summary>
        internal void RemoveMenuItems()
        {
            foreach (ToolStripItem item in menuItems)
                ChartControl.ChartPanel.ContextMenuStrip.Items.Remove(item);
            menuItems.Clear();
        }

        internal int GetBarIdxByX(int x)
        {
            return ChartControl.GetBarIdxByX(x);
        }

        internal string FormatPrice(double price)
        {
            return Instrument.MasterInstrument.FormatPrice(price);
        }

        /// <summary>The price rounded to the tick size; NaN stays NaN.</summary>
        internal double RoundPrice(double price)
        {
            return Math.Round(price / TickSize) * TickSize;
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
