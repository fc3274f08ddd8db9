// The example host: reads a tick file, loads the named indicator or strategy through the
// platform stand-in (stubs/), runs the history, replays the last ticks as live data and shows the
// chart, or saves it as a PNG and exits.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using NinjaTrader;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Strategy;

static class Program
{
    const string Usage = "usage: Chart.exe --data FILE (--indicator NAME | --strategy NAME) [--set Property=Value]... "
        + "[--period Minute:1] [--live N] [--png FILE] [--instrument NAME] [--tick-size 0.25] [--point-value 50] "
        + "[--session 00:00-00:00] [--userdata DIR] [--atm NAME=STOPTICKS,TARGETTICKS[,QTY]]...";

    [STAThread]
    static int Main(string[] args)
    {
        Dictionary<string, string> opt = new Dictionary<string, string>();
        List<string> sets = new List<string>();
        List<string> atms = new List<string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--set") sets.Add(args[i + 1]);
            else if (args[i] == "--atm") atms.Add(args[i + 1]);
            else opt[args[i].TrimStart('-')] = args[i + 1];
        }
        string name;
        bool isStrategy = opt.TryGetValue("strategy", out name);
        if (!opt.ContainsKey("data") || (!isStrategy && !opt.TryGetValue("indicator", out name)))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        string value;
        if (opt.TryGetValue("userdata", out value)) Core.UserDataDir = value;
        foreach (string a in atms)
        {
            string[] t = a.Substring(a.IndexOf('=') + 1).Split(',');
            StrategyBase.AtmTemplates[a.Substring(0, a.IndexOf('='))] = new AtmTemplate
            {
                StopTicks = int.Parse(t[0], CultureInfo.InvariantCulture),
                TargetTicks = int.Parse(t[1], CultureInfo.InvariantCulture),
                Quantity = t.Length > 2 ? int.Parse(t[2], CultureInfo.InvariantCulture) : 1
            };
        }

        Instrument instrument = new Instrument(Get(opt, "instrument", "ES 12-26"), double.Parse(Get(opt, "tick-size", "0.25"), CultureInfo.InvariantCulture),
            double.Parse(Get(opt, "point-value", "50"), CultureInfo.InvariantCulture), InstrumentType.Future);
        string[] session = Get(opt, "session", "00:00-00:00").Split('-');
        string[] period = Get(opt, "period", "Minute:1").Split(':');
        ChartHost host = new ChartHost(instrument, new Session(TimeSpan.Parse(session[0], CultureInfo.InvariantCulture), TimeSpan.Parse(session[1], CultureInfo.InvariantCulture)),
            new Period((PeriodType)Enum.Parse(typeof(PeriodType), period[0], true), int.Parse(period[1], CultureInfo.InvariantCulture), MarketDataType.Last));

        Type type = typeof(ChartHost).Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(NinjaScriptBase).IsAssignableFrom(t)
            && (t.Name == name || t.FullName == name) && (isStrategy ? t.Namespace == "NinjaTrader.Strategy" : t.Namespace == "NinjaTrader.Indicator"));
        if (type == null)
        {
            Console.Error.WriteLine("no {0} named {1}", isStrategy ? "strategy" : "indicator", name);
            return 2;
        }
        NinjaScriptBase script = (NinjaScriptBase)Activator.CreateInstance(type);
        foreach (string s in sets)
        {
            int eq = s.IndexOf('=');
            PropertyDescriptor p = TypeDescriptor.GetProperties(script).Find(s.Substring(0, eq), true);
            if (p == null)
            {
                Console.Error.WriteLine("no property {0} on {1}", s.Substring(0, eq), name);
                return 2;
            }
            p.SetValue(script, p.Converter.ConvertFromInvariantString(s.Substring(eq + 1)));
        }

        List<HostTick> ticks = HostTick.Read(opt["data"]);
        int live = int.Parse(Get(opt, "live", "0"), CultureInfo.InvariantCulture);
        Form form = new Form { Text = name + " - " + instrument.FullName, ClientSize = new Size(1200, 700) };
        host.Chart.Dock = DockStyle.Fill;
        form.Controls.Add(host.Chart);
        form.CreateControl();
        host.Add(script);

        string png;
        if (opt.TryGetValue("png", out png))
        {
            host.Run(ticks, live);
            PrintTrades(host, script);
            using (Bitmap bmp = host.Chart.Snapshot())
                bmp.Save(png, ImageFormat.Png);
            host.Terminate();
            return 0;
        }
        IntPtr handle = form.Handle; // dialogs the scripts raise during the history wait for the window
        Globals.SynchronizeInvoke = form;
        host.History(ticks.Take(ticks.Count - Math.Min(live, ticks.Count)), live <= 0);
        Queue<HostTick> pending = new Queue<HostTick>(ticks.Skip(ticks.Count - Math.Min(live, ticks.Count)));
        Timer timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) => { if (pending.Count > 0) host.Live(pending.Dequeue()); else timer.Stop(); };
        form.Shown += (s, e) => timer.Start();
        form.FormClosed += (s, e) => { PrintTrades(host, script); host.Terminate(); };
        Application.Run(form);
        return 0;
    }

    /// <summary>A strategy's round trips: entry and exit time, side, quantity, prices and profit.</summary>
    static void PrintTrades(ChartHost host, NinjaScriptBase script)
    {
        StrategyBase strategy = script as StrategyBase;
        if (strategy == null) return;
        TradeCollection trades = strategy.Performance.AllTrades;
        MasterInstrument m = host.Instrument.MasterInstrument;
        double total = 0;
        host.Output.WriteLine("Trades: {0}", trades.Count);
        for (int i = 0; i < trades.Count; i++)
        {
            Trade t = trades[i];
            total += t.ProfitCurrency * t.Quantity;
            host.Output.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,3} {1:yyyy-MM-dd HH:mm:ss} {2:yyyy-MM-dd HH:mm:ss} {3,-5} {4,3} {5,10} {6,10} {7,10:F2}",
                i + 1, t.Entry.Time, t.Exit.Time, t.Entry.MarketPosition, t.Quantity, m.FormatPrice(t.Entry.Price), m.FormatPrice(t.Exit.Price), t.ProfitCurrency * t.Quantity));
        }
        host.Output.WriteLine(string.Format(CultureInfo.InvariantCulture, "Net profit: {0:F2}", total));
    }

    static string Get(Dictionary<string, string> opt, string key, string fallback)
    {
        string v;
        return opt.TryGetValue(key, out v) ? v : fallback;
    }
}
