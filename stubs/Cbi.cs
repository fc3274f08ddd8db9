// Stand-in for the charting platform (its NinjaTrader.Cbi layer): instruments, the user data
// folder, the machine id and the UI-thread invoker. Not the platform itself; only the members the
// project's code calls.
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace NinjaTrader.Cbi
{
    public enum InstrumentType { Future, Stock, Index }

    public class MasterInstrument
    {
        public string Name { get; set; }
        public double TickSize { get; set; }
        public double PointValue { get; set; }
        public InstrumentType InstrumentType { get; set; }

        /// <summary>The price rounded to the tick size, with the tick size's decimals.</summary>
        public string FormatPrice(double price)
        {
            if (double.IsNaN(price)) return "NaN";
            int decimals = 0;
            for (double t = TickSize; decimals < 10 && Math.Abs(t - Math.Round(t)) > 1e-9; t *= 10) decimals++;
            double rounded = Math.Round(price / TickSize) * TickSize;
            return rounded.ToString("F" + decimals, CultureInfo.InvariantCulture);
        }
    }

    public class Instrument
    {
        public string FullName { get; set; }
        public MasterInstrument MasterInstrument { get; set; }

        public Instrument(string fullName, double tickSize, double pointValue, InstrumentType type)
        {
            FullName = fullName;
            MasterInstrument = new MasterInstrument { Name = fullName.Split(' ')[0], TickSize = tickSize, PointValue = pointValue, InstrumentType = type };
        }

        public override string ToString() { return FullName; }
    }

    /// <summary>Platform-wide folders.</summary>
    public static class Core
    {
        static string userDataDir;

        /// <summary>The user's data folder, ending with a separator; the host may set it.</summary>
        public static string UserDataDir
        {
            get
            {
                if (userDataDir == null)
                    UserDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Final");
                return userDataDir;
            }
            set
            {
                string dir = value.TrimEnd('/', '\\');
                Directory.CreateDirectory(Path.Combine(dir, "log"));
                userDataDir = dir + Path.DirectorySeparatorChar;
            }
        }
    }

    /// <summary>This machine's licence identity.</summary>
    public static class License
    {
        /// <summary>An id derived from the machine and user names.</summary>
        public static string MachineId
        {
            get
            {
                int hash = 17;
                foreach (char c in Environment.MachineName + "|" + Environment.UserName) hash = hash * 31 + c;
                return ((uint)hash).ToString("X8");
            }
        }
    }

    public static class Globals
    {
        /// <summary>Runs delegates on the UI thread when a window is open, else at once.</summary>
        public static ISynchronizeInvoke SynchronizeInvoke = new ImmediateInvoke();

        class ImmediateInvoke : ISynchronizeInvoke
        {
            public bool InvokeRequired { get { return false; } }
            public IAsyncResult BeginInvoke(Delegate method, object[] args) { method.DynamicInvoke(args); return null; }
            public object EndInvoke(IAsyncResult result) { return null; }
            public object Invoke(Delegate method, object[] args) { return method.DynamicInvoke(args); }
        }
    }
}

/// <summary>Globals.SynchronizeInvoke.AsyncInvoke, seen from every namespace as the platform's own member is.</summary>
public static class SynchronizeInvokeExtensions
{
    public static void AsyncInvoke(this ISynchronizeInvoke target, Delegate method, object[] args)
    {
        if (target.InvokeRequired) target.BeginInvoke(method, args);
        else target.Invoke(method, args);
    }
}
