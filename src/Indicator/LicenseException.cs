/*
 * Defines an exception that carries only a message, which it passes unchanged to the base
 * Exception.
 */
#region Using declarations
using System;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

#endregion

namespace NinjaTrader.Indicator {
    public class LicenseException : Exception {
        public LicenseException(string msg)
            : base(msg) {
        }
    }
}
