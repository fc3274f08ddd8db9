using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Strategy;

namespace NinjaTrader.Indicator {
    /// <summary>
    /// Tick data collected at a single price level: number of bars that traded there,
    /// accumulated volume and the TPO bars that touched the price.
    /// </summary>
    internal class TickData {
        private int lastBarIdx = -1;
        internal int colOffset;
        internal double price;
        internal int ticks;
        internal int tpoCount;
        internal long volume;
        internal Dictionary<TPOBar, TPOBar> TPOBars = new Dictionary<TPOBar, TPOBar>();

        /// <summary>
        /// resets the counters to the starting point.
        /// </summary>
        /// <param name="price"></param>
        internal TickData(double price) {
            tpoCount = 0;
            ticks = 0;
            volume = 0;
            this.price = price;
        }

        /// <summary>
        /// Updates the tick volume.
        /// </summary>
        /// <param name="logPrefix">passing the log prefix</param>
        /// <param name="barIdx">passing barindex currently elaborated</param>
        /// <param name="volume">passing tick volume</param>
        /// <param name="tpoBar">passing active reference of TPO bar</param>
        internal void Update(string logPrefix, int barIdx, long volume, TPOBar tpoBar) {
            // Ticks counts distinct bars rather than calls: repeated updates for the same barIdx
            // add volume but leave ticks unchanged.
            if (lastBarIdx != barIdx) {
                ticks++;
                lastBarIdx = barIdx;
            }

            this.volume += volume;
            // The dictionary works as a set: storing a bar under itself keeps each TPO bar once,
            // however often it touches this price.
            TPOBars[tpoBar] = tpoBar;
        }
    }

    /// <summary>
    /// Internal class for the tpo data representation
    /// </summary>
    internal class TPOBar {
        internal double high;
        internal double last;
        internal double open;
        internal double low;
        internal double rawhigh;
        internal double rawlow;
        internal DateTime startTime;
        internal int barNo;
        internal int index;
        internal TimeSpan tpoSize;
        internal int tpoLetterIndex;

        internal TPOBar(int index, int barNo, DateTime time, TimeSpan tpoSize, int tpoLetterIndex) {
            this.index = index;
            this.barNo = barNo;
            this.startTime = time;
            // Low and high start at opposite extremes so the first Update replaces both, and NaN
            // in open marks that no tick has been seen yet.
            this.low = double.MaxValue;
            this.high = double.MinValue;
            this.open = double.NaN;
            this.last = double.MinValue;
            this.rawlow = double.MaxValue;
            this.rawhigh = double.MinValue;
            this.tpoSize = tpoSize;
            this.tpoLetterIndex = tpoLetterIndex;
        }

        /// <summary>
        /// This function updates the TPO bar with the current tick
        /// </summary>
        /// <param name="open">open price of the current tick</param>
        /// <param name="low">low price of the current tick</param>
        /// <param name="high">high price of the current tick</param>
        /// <param name="close">close price of the current tick</param>
        /// <param name="rawLow">low price of the raw tick</param>
        /// <param name="rawHigh">high price of the raw tick</param>
        internal bool Update(double open, double low, double high, double close, double rawLow, double rawHigh) {
            // Only the first tick sets open, and later ticks never overwrite it.
            if (double.IsNaN(this.open))
                this.open = open;

            // The parameters are reused to hold the merged extremes, so they can be compared with
            // the old fields before those are overwritten.
            low = Math.Min(this.low, low);
            high = Math.Max(this.high, high);

            rawlow = Math.Min(this.rawlow, rawLow);
            rawhigh = Math.Max(this.rawhigh, rawHigh);

            // True only when the range widened. This must be computed before the fields are
            // assigned, or it would always be false.
            bool ret = low != this.low || high != this.high;
            this.low = low;
            this.high = high;
            this.last = close;
            return ret;
        }

        /// <summary>
        /// Boundaries of the tpo bar segment.
        /// </summary>
        internal DateTime StartTime { get { return startTime; } }

        /// <summary>
        /// The segment ends one tpoSize after its start, so 09:30 plus a 30-minute size gives
        /// 10:00.
        /// </summary>
        internal DateTime EndTime { get { return startTime.Add(tpoSize); } }
    }

    /// <summary>
    /// A named session window (e.g. RTH, ETH or a custom one) defined by its begin and end time.
    /// </summary>
    public class CustomSessionSplit {
        private string name;
        private DateTime begin;
        private DateTime end;

        /// <summary>
        /// A public parameterless constructor plus public setters let serializers such as
        /// XmlSerializer build instances.
        /// </summary>
        public CustomSessionSplit() {

        }

        public CustomSessionSplit(string name, DateTime begin, DateTime end) {
            this.name = name;
            this.begin = begin;
            this.end = end;
        }

        public override string ToString() {
            return string.Format("[{0} {1} {2}]", Name, Begin, End);
        }

        public string Name { get { return name; } set { name = value; } }

        public DateTime Begin { get { return begin; } set { begin = value; } }

        public DateTime End { get { return end; } set { end = value; } }
    }
}
