/*
 * Builds a volume footprint by sorting each trade into bid or ask and adding it to per-price-row
 * cells, kept for bars that mirror the chart bars, for each trading-day session and for one
 * rolling action bar. Historical ticks enter through UpdateHist, which searches for a chart bar
 * whose range and volume can hold the tick. Live ticks enter through UpdateRTData with a known bar
 * index. Both lock the model and call UpdateTick, which classifies the trade and updates the bar
 * cell, the cumulative maxima, the action bar and the session totals. CalcDelta later derives a
 * volume limit from the spread of cell volumes, so that outsized cells are left out of the
 * limit-aware maxima, and it rebuilds the session totals while dirty flags are set. CleanHistory
 * clears bars whose rows no longer match their chart bar.
 */
using System;
using System.Collections.Generic;
using NinjaTrader.Data;

namespace NinjaTrader.Indicator {
    internal class VolumeFootprintModel {
        /// <summary>
        /// Cell.Update adds Bid trades to bid and Ask trades to ask. A None trade only adds to
        /// volume.
        /// </summary>
        public enum TradeClass {
            None,
            Bid,
            Ask
        }
        internal long dbgDelta;
        /// <summary>
        /// Model bars keyed by chart bar index. They are created on demand by GetBarByIdx, which
        /// links each new bar to the nearest lower index already present.
        /// </summary>
        private readonly Dictionary<int, Bar> bars = new Dictionary<int, Bar>();
        private double tickSize;
        private Bars basedBars;
        /// <summary>
        /// lastBid and lastAsk hold the latest quotes as row indexes. Every GetTradeClass call
        /// overwrites them.
        /// </summary>
        internal int lastBid;
        internal int lastAsk;
        /// <summary>
        /// Row of the last classified trade. The tick rule and the BidAsk fallback compare the next
        /// trade against it.
        /// </summary>
        private int lastPrice;
        private TradeClass lastTradeClass;
        private bool tickDir;
        /// <summary>
        /// Tick-rule direction. It keeps its previous value when the price is unchanged, so a run
        /// of equal prices inherits the last move.
        /// </summary>
        private bool downTick;
        private Bar currentBar;
        private DateTime currentBarStartTime;
        private SessionBar currentSession;
        private readonly Indicator ind;
        private readonly int pricesPerRow;

        /// <summary>
        /// distributionDirty starts true, so the first CalcDelta derives a volume limit and builds
        /// the sessions. deltaDirty becomes true once any bar's stored max delta may be too high.
        /// </summary>
        internal bool deltaDirty;
        internal bool distributionDirty = true;

        /// <summary>
        /// Cached bounds of the chart session that holds the last time passed to SessionID. Both
        /// start at MinValue, so the first call always performs a lookup.
        /// </summary>
        private DateTime _sessionBegin = DateTime.MinValue;
        private DateTime _sessionEnd = DateTime.MinValue;
        internal Dictionary<DateTime, SessionBar> sessionTotals = new Dictionary<DateTime, SessionBar>();
        /// <summary>
        /// Session touched by the latest update. GetSessionBar returns it for DateTime.MaxValue,
        /// which is the action bar's Time.
        /// </summary>
        private SessionBar actionBarSession;
        internal MaxCollection maxSessions;
        internal MaxCollection cumulative;
        internal int cumulative_VolumeDeltaRatio;
        /// <summary>
        /// Starts at long.MaxValue, so every cell stays under the limit until CalcDelta sets one.
        /// </summary>
        internal long volumeLimit = long.MaxValue;
        private DeltaCalculationType deltaCalculationType;
        private DateTime hist_lastTime = DateTime.MinValue;
        private int hist_lastIdx = 1;
        /// <summary>
        /// Time-of-day window used by InSession. It is separate from the chart session used by
        /// SessionID.
        /// </summary>
        private readonly TimeSpan sessionBegin;
        private readonly TimeSpan sessionEnd;
        internal ActionBar actionBar;
        /// <summary>
        /// Nonzero only for volume chart bars. In that case UpdateHist fills each bar to this size
        /// and spills the rest of a tick into the following bars.
        /// </summary>
        private long volumeBar;
        internal bool histDbg = true;
        internal long maxVolumeCell;
        /// <summary>
        /// Trades smaller than this still update the classification state in GetTradeClass but add
        /// no volume.
        /// </summary>
        private long minTradeSize;
        private DateTime _sessionId;
        internal int ambiguousCount = 0;
        private bool historical;
        internal bool needSync = true;

        internal VolumeFootprintModel(Indicator ind, double tickSize, int pricesPerRow, Bars basedBars, TimeSpan sessionBegin,
            TimeSpan sessionEnd, DeltaCalculationType deltaCalculationType, ActionBarType actionBarType, int maxContinuationBarSize,
            int minTradeSize)
        {
            this.tickSize = tickSize;
            this.basedBars = basedBars;
            this.ind = ind;
            maxSessions = new MaxCollection();
            cumulative = new MaxCollection();
            this.pricesPerRow = pricesPerRow;
            this.sessionBegin = sessionBegin;
            this.sessionEnd = sessionEnd;
            this.deltaCalculationType = deltaCalculationType;
            // Action bar rows have the same height as model rows. It is given tickSize *
            // pricesPerRow so its UnTick can turn a row index back into a price.
            actionBar = new ActionBar(actionBarType, maxContinuationBarSize, tickSize * pricesPerRow);
            this.minTradeSize = minTradeSize;
            if (basedBars.Period.Id == PeriodType.Volume) {
                volumeBar = basedBars.Period.Value;
            }
        }

        private int Tick(double price)
        {
            // Converts a price to a row index, where a row is pricesPerRow ticks high. With
            // tickSize 0.25 and 2 prices per row, 100.25 / 0.5 = 200.5, which is rounded away from
            // zero to 201, so each row holds pricesPerRow prices.
            return (int)Math.Round(price / (tickSize * pricesPerRow), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Looks up the chart bar index for the time, returns it through idx so the caller can scan
        /// forward from it, and makes the matching model bar current. The bar's start time is the
        /// previous chart bar's Time; index 0 has no previous bar, so it gets MinValue.
        /// </summary>
        private Bar MapTimeToBar(DateTime time, ref int idx)
        {
            idx = basedBars.GetBar(time);
            currentBar = GetBarByIdx(idx, time);
            if (idx > 0) {
                currentBarStartTime = basedBars.Get(idx -1).Time;
            }
            else
                currentBarStartTime = DateTime.MinValue;
            return currentBar;
        }

        /// <summary>
        /// Returns the stored bar or creates and links a new one. For example, if bars 3 and 5
        /// exist, creating 4 links 4 to 3, then relinks 5 to 4 so that bar 5's cumulative values
        /// are recomputed from bar 4.
        /// </summary>
        private Bar GetBarByIdx(int idx, DateTime defaultTime) {
            Bar ret = null;
            if (!bars.ContainsKey(idx))
            {
                var ts = basedBars.Get(idx).Time;
                if (basedBars.Count <= idx)
                {
                     // default is one tick ahead
                    ts = defaultTime;
                }
                ret = new Bar(ts, idx);
                // Walks down from idx - 1 and links to the first existing bar. If none exists,
                // prevBar stays null and the cumulative values start at zero.
                for (int i = 1; idx-i >= 0; i++)
                {
                    if (bars.ContainsKey(idx - i))
                    {
                        ret.SetPrevBar(bars[idx - i], this);
                        break;
                    }
                    else
                    {
                        Indicator.msglog("vf", "Not Set prv bar {0}", ret.prevBar == null);
                    }
                }
                // SetPrevBar throws when prevBar is already set, so the old link must be cleared
                // first.
                if (bars.ContainsKey(idx + 1)) {
                    // The following bar was linked across the gap: it drops that link for this bar.
                    bars[idx + 1].prevBar = null;
                    bars[idx + 1].SetPrevBar(ret, this);
                }

                bars.Add(idx, ret);
            }
            else {
                ret = bars[idx];
            }
            return ret;
        }

        /// <summary>
        /// Keeps reusing currentSession while the trading day is unchanged. On a new day it finds
        /// or creates that day's SessionBar, with index 0.
        /// </summary>
        private SessionBar MapTimeToSessionBar(DateTime time)
        {
            var sb = SessionID(time);
            if (currentSession == null || sb != currentSession.time)
            {
                if (!sessionTotals.ContainsKey(sb))
                {
                    currentSession = new SessionBar(sb, 0);
                    sessionTotals.Add(sb, currentSession);
                }
                else
                {
                    currentSession = sessionTotals[sb];
                }
            }
            return currentSession;
        }

        /// <summary>
        /// Read-only lookup. Unlike GetBarByIdx, it returns null instead of creating a bar.
        /// </summary>
        internal Bar this[int index]
        {
            get
            {
                if (bars.ContainsKey(index))
                    return bars[index];
                return null;
            }
        }

        /// <summary>
        /// Only looks up a session and never creates one, so it returns null for a day that has no
        /// ticks yet.
        /// </summary>
        internal SessionBar GetSessionBar(DateTime time)
        {
            if (time == DateTime.MaxValue) { return actionBarSession;  }
            DateTime sb = SessionID(time);
            return (sessionTotals.ContainsKey(sb)) ? sessionTotals[sb] : null;
        }

        /// <summary>
        /// Asks the chart session only when the time falls outside the cached begin/end. Any time
        /// inside the same session costs just two comparisons and returns the cached trading day.
        /// </summary>
        private DateTime SessionID(DateTime time)
        {
            if (time < _sessionBegin || time > _sessionEnd)
            {
                basedBars.Session.GetNextBeginEnd(time, ref _sessionBegin, ref _sessionEnd);
                _sessionId = basedBars.GetTradingDayFromLocal(time);
            }
            return _sessionId;
        }

        /// <summary>
        /// A model bar whose volume or low/high rows differ from its chart bar is cleared, unless a
        /// real-time update touched it. For example, a chart bar with volume 500 spanning rows
        /// 400..410 clears a model bar whose rows span 401..410. Kept bars then feed the new cell
        /// maximum, and their cumulative values are rebuilt in ascending index order. Each prevBar
        /// has a lower index, so it is refreshed before the bar that reads it.
        /// </summary>
        internal void CleanHistory() {
            long maxVolume = 0;
            for (var bi = 0; bi < basedBars.Count; bi++) {
                var b0 = basedBars.Get(bi);
                var bar = this[bi];
                if (bar != null) {
                    if (b0 == null || !bar.hasData(b0.Volume, Tick(b0.Low), Tick(b0.High))) {
                        if (!bar.updatedInRealTime) {
                            bar.Clear();
                            // A cleared bar already copied its prevBar's cumulative values in
                            // Clear and has no cells, so it skips the rest.
                            continue;
                        }
                    }
                    foreach (Cell cell in bar.cells) {
                        maxVolume = Math.Max(cell.volume, maxVolume);
                    }

                    if (bar.prevBar != null) {
                        // A bar on a new trading day restarts its cumulative values from its own
                        // totals.
                        if (SessionID(bar.prevBar.time) == SessionID(bar.time)) {
                            bar.cumulativeDelta = bar.prevBar.cumulativeDelta + bar.Delta;
                            bar.cumulativeVolume = bar.prevBar.cumulativeVolume + bar.volume;
                        }
                        else {
                            bar.cumulativeDelta = bar.Delta;
                            bar.cumulativeVolume = bar.volume;
                        }
                    }
                }
            }
            Indicator.msglog("vf", "Set distributionDirty (1)");
            distributionDirty = true;
            // Assigned rather than combined with Math.Max, so the maximum can fall after bars are
            // cleared.
            maxVolumeCell = maxVolume;
        }
        /// <summary>
        /// Picks one of three placement strategies by chart type. If no fitting bar is found, the
        /// tick is dropped, but currentBar still moves to the last bar examined.
        /// </summary>
        internal void UpdateHist(DateTime time, double price, long volume, double bid, double ask)
        {
            // Shares the same lock as UpdateRTData, so historical and live ticks never interleave
            // inside UpdateTick.
            lock (this) {
                // Marks the ticks as historical, so GetTradeClass uses the tick rule and NaN quotes are
                // accepted in UpdateTick.
                historical = true;
                int idx = 0;
                var bar = MapTimeToBar(time, ref idx);
                currentBar = bar;
                // With volumeBar 1000 and the bar already holding 900, a tick of 250 puts 100 into
                // this bar and 150 into the next one. A full bar gives v0 = 0 and is passed over.
                if (volumeBar > 0) {
                    while (volume > 0) {
                        bar = GetBarByIdx(idx, time);
                        var v0 = Math.Min(volume, volumeBar - bar.volume);
                        if (v0 > 0) {
                            UpdateTick(bar, time, price, v0, bid, ask, idx);
                        }
                        idx++;
                        volume -= v0;
                    }
                    currentBar = bar;
                }
                else if (basedBars.Period.Id == PeriodType.Final1) {
                    IBar b = null;
                    bool found = false;
                    while (idx < basedBars.Count) {
                        if (idx > 0 && basedBars.Get(idx - 1).Time > time.AddSeconds(1)) {
                            // tick not found since data not available or just lost, let drop this tick
                            ind.log("{0} lost historical tick price:{1} v:{2}", time, price, volume);
                            break;
                        }
                        b = basedBars.Get(idx);
                        
                        // A tick stamped exactly at a bar's time, at a price equal to the next
                        // bar's open, could belong to either bar. An ambiguousCount of -1 makes it
                        // skip once to the next bar, and MaxValue then stops further skips.
                        if (needSync && histDbg && time == b.Time && idx + 1 < basedBars.Count) {
                            var next = basedBars.Get(idx + 1);
                            if (next.Open == price) {
                                ind.log("{0} Location is ambigiuos can be this or next bar ambigiousCount: {1}", time, ambiguousCount);
                                if (ambiguousCount == -1) {
                                    ambiguousCount = int.MaxValue;
                                    ind.log("SKIP to next bar, maybe to find better place");
                                    idx++;
                                    continue;
                                }
                                ambiguousCount++;
                            }
                        }
                        bar = GetBarByIdx(idx, time);
                        // Fits only if the price lies within the chart bar's range and the volume
                        // does not push the model bar past the chart bar's volume.
                        if (price >= b.Low && price <= b.High && b.Volume >= (bar.volume + volume))
                        {
                            bool ok = true;
                            if (bar.volume == 0 && price != b.Open)
                            {
                                ind.log("{0} reversal bar dont start at open price:{1} v:{2} idx {3} open {4} barTotalVolume {5} barTime {6}", time, price, volume, idx, b.Open, bar.volume, bar.time);
                                ok = false;
                            }
                            if (ok)
                            {
                                found = true;
                                break;
                            }
                        }
                        idx++;
                        if (histDbg) {
                            ind.log("bar does not fit or full, skip to next bar");
                        }
                    }
                    if (found) {
                        // safe tick with global save pos
                        hist_lastTime = time;
                        hist_lastIdx = idx;
                        UpdateTick(bar, time, price, volume, bid, ask, idx);
                        // Only logs. A bar that just reached its chart volume at a price other
                        // than the close is reported, not corrected.
                        if (bar.volume == b.Volume && price != b.Close)
                        {
                            ind.log("{0} reversal bar dont end close price:{1} v:{2} idx {3} open {4}", time, price, volume, idx, b.Close);
                        }
                    }
                    currentBar = bar;
                }
                else {
                    // Other chart types try each bar whose start (the previous bar's Time) is not
                    // after the tick. The first bar that fits gets the whole tick.
                    while (idx < basedBars.Count && (idx <= 0 || basedBars.Get(idx - 1).Time <= time)) {
                        IBar next = basedBars.Get(idx);
                        bar = GetBarByIdx(idx, time);
                        if (price >= next.Low && price <= next.High && next.Volume >= (bar.volume + volume)) {
                            hist_lastTime = time;
                            hist_lastIdx = idx;
                            UpdateTick(bar, time, price, volume, bid, ask, idx);
                            if (histDbg)
                            {
                                ind.log("{0} Update tick idx:{1} price {2} volume {3} barTotalVolume {4}", next.Time, idx, price, volume, bar.volume);
                            }
                            break;
                        }
                        idx++;
                    }
                    currentBar = bar;
                }
                // Reset so later live ticks use the bid/ask classification again.
                historical = false;
            }
        }

        /// <summary>
        /// The caller supplies the bar index. isRealTime marks the bar so that CleanHistory keeps
        /// it. The returned value is the bar's total volume after the tick.
        /// </summary>
        internal long UpdateRTData(int idx, DateTime time, double price, int volume, double bid, double ask, bool isRealTime) {
            lock (this) {
                var bar = GetBarByIdx(idx, time);
                bar.updatedInRealTime = isRealTime;
                historical = !isRealTime;
                UpdateTick(bar, time, price, volume, bid, ask, idx);
                historical = false;
                return bar.volume;
            }
        }

        /// <summary>
        /// Arguments are row indexes. In BidAsk mode for live ticks, a trade at or below the bid is
        /// Bid and one at or above the ask is Ask. With quotes at rows 200/202, a trade at 201, or
        /// missing or crossed quotes, falls back to comparing with lastPrice, repeating the last
        /// class when the price is unchanged.
        /// </summary>
        private TradeClass GetTradeClass(int price, int bidPrice, int askPrice) {
            TradeClass ret = TradeClass.None;
            // The tick direction is updated on every call, even in BidAsk mode, so the tick rule
            // has current state when historical ticks arrive.
            if (price > lastPrice)
                downTick = false;
            else if (price < lastPrice)
                downTick = true;
            lastAsk = askPrice;
            lastBid = bidPrice;
            if (deltaCalculationType == DeltaCalculationType.BidAsk && !historical) {
                ret = TradeClass.None;
                if (bidPrice != 0 && askPrice != 0 && bidPrice < askPrice && (price <= bidPrice || price >= askPrice)) {
                    if (price <= bidPrice) {
                        ret = TradeClass.Bid;
                    }
                    else if (price >= askPrice) ret = TradeClass.Ask;
                }
                else {
                    if (price == lastPrice)
                        ret = lastTradeClass;
                    else if (price > lastPrice)
                        ret = TradeClass.Ask;
                    else
                        ret = TradeClass.Bid;
                }
            }
            else {
                // Tick rule: a down move gives Bid and anything else gives Ask. Before any down
                // move, downTick is false, so the first trades count as Ask.
                ret = downTick ? TradeClass.Bid : TradeClass.Ask;
            }

            lastPrice = price;
            lastTradeClass = ret;
            return ret;
        }

        private void UpdateTick(Bar bar, DateTime time, double price, long volume, double bid, double ask, int barIdx) {
            // Live ticks without both quotes are dropped before GetTradeClass, so they do not move
            // lastPrice or the tick direction.
            if (!historical && (double.IsNaN(bid) || double.IsNaN(ask))) {
                return;
            }

            int prc = Tick(price);
            // Reading the cell expands the bar's rows before the size check, so even a filtered
            // small trade can add an empty row.
            Cell cell = bar[prc];
            TradeClass tradeClass = GetTradeClass(Tick(price), Tick(bid), Tick(ask));
            // The classification already ran, so filtered trades still move lastPrice and the tick
            // direction.
            if (volume < minTradeSize) return;
            bar.Update(volume, tradeClass, cell, volumeLimit);
            maxVolumeCell = Math.Max(maxVolumeCell, cell.volume);

            dbgDelta = bar.Delta;
            // A cell at or above the limit does not raise the limit-aware maxima. It flags the bar
            // and the distribution for the next CalcDelta.
            if (cell.volume < volumeLimit) {
                bar.maxDeltaLimit = Math.Max(cell.Delta, bar.maxDeltaLimit);
                bar.maxVolumeLimit = Math.Max(cell.volume, bar.maxVolumeLimit);
            } else {
                Indicator.msglog("vf","Skip value, cell.volume {0} < volumeLimit {1}   {2} {3}", cell.volume, volumeLimit, time, price);
                Indicator.msglog("vf", "Set distributionDirty (2)");
                distributionDirty = true;
                bar.deltaDirty = true;
            }
            deltaDirty = deltaDirty || bar.deltaDirty;

            // Running maxima over every update: the largest absolute cumulative delta and the
            // largest cumulative volume reached by any bar.
            cumulative.delta = Math.Max(cumulative.delta, Math.Abs(CumulativeDelta(bar)));
            cumulative.volume = Math.Max(cumulative.volume, CumulativeVolume(bar));

            actionBar.ActionBarUpdate(time, volume, tradeClass, bar, prc, volumeLimit);

            var inSession = InSession(time);
            var session = MapTimeToSessionBar(time);
            // The session receives every trade. SessionBarUpdate decides whether the in-session
            // totals and the limit rows take it.
            session.SessionBarUpdate(inSession, prc, volume, tradeClass, bar, cell, volumeLimit);
            actionBarSession = session;
        }

        /// <summary>
        /// The start is excluded and the end included. If begin is after end, the window wraps
        /// midnight: with 22:00 to 06:00, both 23:00 and 05:00 are in and 12:00 is out. Equal
        /// bounds count every time as in session.
        /// </summary>
        private bool InSession(DateTime time)
        {
            bool ret = true;
            if (sessionBegin < sessionEnd)
                ret = time.TimeOfDay > sessionBegin && time.TimeOfDay <= sessionEnd;
            else if (sessionBegin > sessionEnd)
                ret = time.TimeOfDay > sessionBegin || time.TimeOfDay <= sessionEnd;

            return ret;
        }

        /// <summary>
        /// Builds a histogram of cell volumes in tenths of maxVolumeCell. If the top two buckets
        /// hold fewer than 1% of the cells, the limit moves down to the first tenth, scanning from
        /// the top, where a bucket or the one below it holds at least 1%. For example, with max
        /// 1000, 300 cells, one cell in bucket 10 and five in bucket 6, the scan stops at bucket 7
        /// and the limit becomes ceil(1000 * 0.8) + 1 = 801.
        /// </summary>
        internal void CalcDelta() {
            if (distributionDirty && maxVolumeCell > 0) {
                long cellCount = 0;
                var cellDistribution = new int[11];
                foreach (var b in bars.Values) {
                    foreach (Cell c in b.cells) {
                        // The index stays within 0..10 only while maxVolumeCell is at least every
                        // cell's volume.
                        var i = (c.volume * 10) / maxVolumeCell;
                        cellDistribution[i] = cellDistribution[i] + 1;
                        cellCount++;
                    }
                }
                var newVolumeLimit = maxVolumeCell;
                if ((cellDistribution[10] + cellDistribution[9]) * 100 < cellCount) {
                    long extremeCount = 0;
                    int bucket = 10;
                    // If no bucket down to 2 qualifies, the loop ends at bucket 1 and the limit
                    // becomes two tenths of the maximum.
                    for (; bucket > 1; bucket--) {
                        if (cellDistribution[bucket] * 100 >= cellCount || cellDistribution[bucket -1] * 100 >= cellCount || extremeCount * 100 >= cellCount * 3) {
                            break;
                        }
                    }
                    if (bucket == 10) {
                        newVolumeLimit = maxVolumeCell;
                    } else {
                        bucket = Math.Min(10, bucket + 1);
                        newVolumeLimit = (int)Math.Ceiling(maxVolumeCell * (double)bucket / 10.0);
                    }
                }
                // Plus one because cells count only while strictly below volumeLimit, so a cell
                // exactly at the chosen level stays included.
                volumeLimit = newVolumeLimit + 1;
                var dbg = "";
                foreach(var i in cellDistribution) {
                    dbg += i.ToString() + ", ";
                }
            }
            // The session totals cannot be adjusted in place, so they are discarded and rebuilt
            // from every bar with the current limit.
            if (deltaDirty || distributionDirty) {
                sessionTotals.Clear();
                currentSession = null;
                maxSessions = new MaxCollection();
                foreach (Bar bar in bars.Values) {
                    // A bar recomputes its own maxima only if it is flagged or the limit may have
                    // changed.
                    if (bar.deltaDirty || distributionDirty) {
                        bar.CalcDelta(volumeLimit);
                    }
                    var inSession = InSession(bar.time);
                    var session = MapTimeToSessionBar(bar.time);
                    actionBarSession = session;

                    session.cellsMax.delta = Math.Max(Math.Abs(bar.maxDeltaLimit), session.cellsMax.delta);
                    session.cellsMax.volume = Math.Max(Math.Abs(bar.maxVolumeLimit), session.cellsMax.volume);
                    session.barsTotalsMin_delta = Math.Min(session.barsTotalsMin_delta, bar.min_delta);
                    session.barsTotalsMax_delta = Math.Max(session.barsTotalsMax_delta, bar.max_delta);
                    var tick = bar.topCell;
                    var end = tick + bar.cells.Count;
                    // Walks every row of the bar from the lowest row upward. Reading session[tick]
                    // creates the session's rows as needed.
                    for (; tick < end; tick++) {
                        Cell c = bar[tick];
                        Cell sCell = session[tick];
                        // Only in-session bars add to the session's full cells. The limit rows
                        // take every bar cell under the limit, whatever the time of day.
                        if (inSession) {
                            sCell.UpdateCell(c);
                        }
                        Cell cell = session.GetLimitCell(tick);
                        if (cell != null && c.volume < volumeLimit) {
                            cell.UpdateCell(c);
                            maxSessions.Update(cell);
                            session.max.Update(cell);
                            session.cellsMax.Update(c);
                            session.barsTotalsMax.Update(bar);
                        }
                    }
                }

                deltaDirty = false;
                Indicator.msglog("vf", "Set distributionDirty = False (0)");
                distributionDirty = false;
            }
            // The action bar is recomputed separately, because the session rebuild above does not
            // touch it.
            if (actionBar.deltaDirty) {
                actionBar.CalcDelta(volumeLimit);
            }
        }

        /// <summary>
        /// Returns the value kept up to date by Bar.Update, SetPrevBar and CleanHistory. Nothing is
        /// summed here.
        /// </summary>
        internal long CumulativeDelta(Bar bar)
        {
            return bar.cumulativeDelta;
        }
        internal long CumulativeVolume(Bar bar)
        {
            return bar.cumulativeVolume;
        }

        /// <summary>
        /// Counters for one price row. Delta is ask minus bid. None trades add only to volume, so
        /// volume can exceed ask + bid.
        /// </summary>
        internal class Cell {
            internal long volume;
            internal long ask;
            internal long bid;
            internal long Delta {
                get {
                    return ask - bid;
                }
            }

            internal void Update(long volume, TradeClass tradeClass)
            {
                if (tradeClass == TradeClass.Bid) {
                    bid += volume;
                }
                else if (tradeClass == TradeClass.Ask) {
                    ask +=volume;
                }
                this.volume += volume;
            }

            /// <summary>
            /// Adds another cell's counters. CalcDelta uses it to fold bar cells into session
            /// cells.
            /// </summary>
            internal void UpdateCell(Cell cell) {
                bid += cell.bid;
                ask += cell.ask;
                volume += cell.volume;
            }
        }

        /// <summary>
        /// Running maxima. Delta is stored as an absolute value. The values only grow, so callers
        /// reset them by replacing the instance.
        /// </summary>
        internal class MaxCollection {
            internal long ask;
            internal long bid;
            internal long delta;
            internal long volume;

            internal void Update(Cell cell) {
                ask = Math.Max(cell.ask, ask);
                bid = Math.Max(cell.bid, bid);
                volume = Math.Max(cell.volume, volume);
                delta = Math.Max(Math.Abs(cell.Delta), delta);
            }
            
        }

        /// <summary>
        /// The inherited Cell fields hold the bar totals. cells lists rows upward from topCell,
        /// which is the lowest row index and stays int.MaxValue until the first row exists.
        /// </summary>
        internal class Bar : Cell
        {
            internal DateTime time;
            internal int index;
            internal MaxCollection max;
            internal long cumulativeVolume;
            internal long cumulativeDelta;
            internal bool deltaDirty;
            internal List<Cell> cells = new List<Cell>();
            internal int topCell = int.MaxValue;

            internal bool volumeStdDirty;
            internal double stdVolume;
            internal Bar prevBar;
            internal long maxDeltaLimit;
            internal long maxVolumeLimit;
            internal long min_delta;
            internal long max_delta;
            internal bool updatedInRealTime;
            internal Bar(DateTime time, int index)
            {
                this.time = time;
                this.index = index;
                this.max = new MaxCollection();
                cumulativeVolume = 0;
                cumulativeDelta = 0;
            }

            /// <summary>
            /// Keeps the cell's old delta to notice when the cell holding the bar's max delta
            /// shrinks. For example, with a max of 50 from a +50 cell, a 20-lot bid trade leaves
            /// that cell at 30, but max.delta stays 50, so deltaDirty requests a full recompute.
            /// cumulativeDelta adds the cell's delta change, which equals the bar's delta change.
            /// </summary>
            internal void Update(long volume, TradeClass tradeClass, Cell cell, long volumeLimit) {
                volumeStdDirty = true;
                long delta = cell.Delta;

                cell.Update(volume, tradeClass);
                Update(volume, tradeClass);
                if (Math.Abs(cell.Delta) < Math.Abs(delta) && max.delta == Math.Abs(delta)) {
                    deltaDirty = true;
                }
                max.Update(cell);
                // Lowest and highest running bar delta seen, both measured from the starting value
                // of 0.
                min_delta = Math.Min(Delta, min_delta);
                max_delta = Math.Max(Delta, max_delta);
                cumulativeVolume += volume;
                cumulativeDelta += (cell.Delta - delta);
                
            }

            /// <summary>
            /// Computes the sample standard deviation of row volumes in one pass, only when the
            /// rows changed. It returns 1 above mean plus one deviation, -1 below mean minus one,
            /// and 0 otherwise. For example, with a mean of 20 and a deviation of 10, a 35 cell
            /// gives 1 and a 5 cell gives -1.
            /// </summary>
            internal int IsExtremeCell(Cell cell) {
                if (volumeStdDirty) {
                    stdVolume = 0;
                    double mean = 0;
                    int n = 0;
                    double M2 = 0;
                    long v0 = 0;
                    foreach (Cell cell0 in cells) {
                        n++;
                        var delta = cell0.volume - mean;
                        mean += delta / n;
                        M2 += delta * (cell0.volume - mean);
                        v0 +=  cell0.volume;
                    }
                    stdVolume = Math.Sqrt(M2 / (n - 1));
                    volumeStdDirty = false;
                }

                var avgVol = (double)volume / cells.Count;
                if (cell.volume > (avgVol + stdVolume)) return 1;
                if (cell.volume < (avgVol - stdVolume)) return -1;
                return 0;
            }

            /// <summary>
            /// Throws if a link already exists, so callers must clear prevBar before relinking. On
            /// the same trading day, cumulative values continue from prevBar; otherwise they
            /// restart at this bar's totals.
            /// </summary>
            internal void SetPrevBar(Bar prevBar, VolumeFootprintModel model) {
                if (this.prevBar != null) {
                    throw new Exception("PrevClose bar already set");
                }
                this.prevBar = prevBar;
                if (model.SessionID(prevBar.time) == model.SessionID(time)) {
                    cumulativeVolume = prevBar.cumulativeVolume + volume;
                    cumulativeDelta = prevBar.cumulativeDelta + Delta;
                }
                else {
                    Indicator.msglog("vf", "Set new Acc Delta");
                    cumulativeVolume = volume;
                    cumulativeDelta = Delta;
                }
            }

            /// <summary>
            /// max.delta covers every row, while the limit maxima only cover rows under
            /// volumeLimit. With a limit of 801, a 1000-volume row sets max.delta but not
            /// maxVolumeLimit.
            /// </summary>
            internal void CalcDelta(long volumeLimit)
            {
                long delta = 0;
                long delta_ok = 0;
                long vol_ok = 0;
                foreach (Cell cell in cells)
                {
                    delta = Math.Max(Math.Abs(cell.Delta), delta);
                    if (cell.volume < volumeLimit)
                    {
                        delta_ok = Math.Max(Math.Abs(cell.Delta), delta_ok);
                        vol_ok = Math.Max(Math.Abs(cell.volume), vol_ok);
                    }
                }
                this.max.delta = delta;
                this.maxDeltaLimit = delta_ok;
                this.maxVolumeLimit = vol_ok;
                deltaDirty = false;
            }

            /// <summary>
            /// Compares against stored maxima, which are exact only after CalcDelta has cleared
            /// deltaDirty.
            /// </summary>
            internal bool isMaxVolume(Cell cell) {
                return cell.volume == this.max.volume;
            }
            internal bool isMaxDelta(Cell cell) {
                return Math.Abs(cell.Delta) == this.max.delta;
            }

            /// <summary>
            /// Reading any row outside the current range creates it and every empty row in between.
            /// For example, with rows 100..102, reading 98 inserts two cells at the front and sets
            /// topCell to 98.
            /// </summary>
            internal Cell this[int tick] {
                get {
                    if (tick < topCell || tick >= topCell + cells.Count) {
                        Expand(tick);
                    }
                    return cells[tick - topCell];
                }
            }

            protected virtual void Expand(int tick) {
                if (cells.Count == 0) {
                    topCell = tick;
                    cells.Add(new Cell());
                    return;
                }
                while (tick < topCell) {
                    topCell -= 1;
                    cells.Insert(0, new Cell());
                }
                while (tick >= topCell + cells.Count) {
                    cells.Add(new Cell());
                }
            }

            /// <summary>
            /// True only when the volume and both the low and high rows match the chart bar's
            /// values.
            /// </summary>
            internal bool hasData(long volume, int low, int high) {
                return (this.volume == volume && topCell == low && ((topCell + cells.Count - 1) == high));
            }

            /// <summary>
            /// Keeps the prevBar's cumulative values so that bars after it still chain correctly.
            /// It sets deltaDirty so the next CalcDelta recomputes the bar.
            /// </summary>
            internal void Clear() {
                Indicator.msglog("bar", "Clean hostor bar {0}", time);
                volume = 0;
                ask = 0;
                bid = 0;
                cells.Clear();
                topCell = int.MaxValue;
                max = new MaxCollection();
                if (prevBar != null) {
                    this.cumulativeVolume = prevBar.cumulativeVolume;
                    this.cumulativeDelta = prevBar.cumulativeDelta;
                }
                else {
                    this.cumulativeVolume = 0;
                    this.cumulativeDelta = 0;
                }
                stdVolume = 0;
                maxDeltaLimit = 0;
                maxVolumeLimit = 0;
                min_delta = 0;
                max_delta = 0;
                deltaDirty = true;
            }
        }

        /// <summary>
        /// Adds a second set of rows, limitCells, that only counts trades whose bar cell was under
        /// the volume limit. Its own limitTopCell marks the lowest of those rows.
        /// </summary>
        internal class SessionBar : Bar {
            internal List<Cell> limitCells = new List<Cell>();
            private int limitTopCell = int.MaxValue;
            internal MaxCollection cellsMax;
            internal MaxCollection barsTotalsMax;
            internal long barsTotalsMin_delta;
            internal long barsTotalsMax_delta;

            internal SessionBar(DateTime time, int index)
                : base(time, index) {
                this.cellsMax = new MaxCollection();
                this.barsTotalsMax = new MaxCollection();
            }

            /// <summary>
            /// The full rows take the trade only inside the session window. The limit rows and the
            /// limit maxima take it whenever the bar's cell is still under the limit after this
            /// trade.
            /// </summary>
            internal void SessionBarUpdate(bool inSession, int tick, long volume, TradeClass tradeClass, Bar bar, Cell cell, long volumeLimit) {
                Cell sCell = this[tick];
                if (inSession) {
                    Update(volume, tradeClass, sCell, volumeLimit);
                }
                if (cell.volume < volumeLimit) {
                    
                    Cell lCell = this.GetLimitCell(tick);
                    if (lCell != null) {
                        lCell.Update(volume, tradeClass);
                        max.Update(lCell);
                    }
                }
                if (cell.volume < volumeLimit) {
                    this.cellsMax.Update(cell);
                    this.barsTotalsMax.Update(bar);
                    this.barsTotalsMin_delta = Math.Min(this.barsTotalsMin_delta, bar.min_delta);
                    this.barsTotalsMax_delta = Math.Max(this.barsTotalsMax_delta, bar.max_delta);
                }
            }

            /// <summary>
            /// Grows the limit rows alongside the main rows, so both start at the same tick and
            /// grow toward the same ticks.
            /// </summary>
            protected override void Expand(int tick) {
                base.Expand(tick);
                if (limitCells.Count == 0) {
                    limitTopCell = tick;
                    limitCells.Add(new Cell());
                    return;
                }
                while (tick < limitTopCell) {
                    limitTopCell -= 1;
                    limitCells.Insert(0, new Cell());
                }
                while (tick >= limitTopCell + limitCells.Count) {
                    limitCells.Add(new Cell());
                }
            }
            /// <summary>
            /// Returns null outside the current range and never expands.
            /// </summary>
            internal Cell GetLimitCell(int tick)
            {
                return (tick >= limitTopCell && tick < limitTopCell + limitCells.Count) ?  limitCells[tick - limitTopCell] : null;
            }
        }

        /// <summary>
        /// One rolling bar with time MaxValue and index -1, exposed as IBar by turning row indexes
        /// into prices. In Pullback mode it restarts when a trade leaves the last bar's range. In
        /// the other modes its range is capped at maxBarSize rows, and open moves to the edge
        /// opposite the growth.
        /// </summary>
        internal class ActionBar : Bar, IBar {
            private readonly int maxBarSize;
            private int close;
            private int open;
            private readonly double tickSize;
            private readonly ActionBarType actionBarType;
            private int lastLow = int.MinValue;
            private int lastHigh = int.MaxValue;
            private int debugEvent;
            private DateTime lastUpdate = DateTime.MinValue;

            internal ActionBar(ActionBarType actionBarType, int maxBarSize, double tickSize)
                : base(DateTime.MaxValue, -1) {
                this.actionBarType = actionBarType;
                this.maxBarSize = maxBarSize;
                this.tickSize = tickSize;
            }

            internal void ActionBarUpdate(DateTime time, long volume, TradeClass tradeClass, Bar lastBar, int tick, long volumeLimit) {
                // Ticks older than the last update are ignored.
                if (time < lastUpdate) {
                    return;
                }
                if (actionBarType == ActionBarType.Pullback) {
                    // lastLow and lastHigh start at the extreme int values, so the first tick
                    // never resets the bar on price.
                    if (tick < lastLow || tick > lastHigh || 
                        this.topCell < lastBar.topCell || this.topCell + this.cells.Count - 1 > lastBar.topCell + lastBar.cells.Count - 1) {
                        Reset();
                    }
                }
                Cell cell = this[tick];
                Update(volume, tradeClass, cell, volumeLimit);
                // The model bar's range is taken after this trade, and the next trade is compared
                // against it.
                lastLow = lastBar.topCell;
                lastHigh = lastBar.topCell + lastBar.cells.Count - 1;

                min_delta = int.MinValue;
                max_delta = int.MinValue;
                close = tick;
                lastUpdate = time;
            }

            private void Reset() {
                // The rows and their totals are cleared. The next Expand then starts a new range
                // and sets open.
                cells.Clear();
                Recalc();
            }

            /// <summary>
            /// The first row sets open. Outside Pullback mode, with maxBarSize 3 and rows 10..12, a
            /// tick at 13 drops row 10 and sets open to 11. Totals are then recomputed, because
            /// dropped rows take their volume with them.
            /// </summary>
            protected override void Expand(int tick) {
                if (cells.Count == 0) {
                    topCell = tick;
                    cells.Add(new Cell());
                    open = tick;
                    return;
                }
                while (tick < topCell) {
                    topCell -= 1;
                    cells.Insert(0, new Cell());
                    if (actionBarType != ActionBarType.Pullback) {
                        if (cells.Count > maxBarSize) {
                            cells.RemoveAt(cells.Count - 1);
                        }
                        open = topCell + cells.Count - 1;
                    }
                }
                while (tick >= topCell + cells.Count) {
                    cells.Add(new Cell());
                    if (actionBarType != ActionBarType.Pullback) {
                        if (cells.Count > maxBarSize) {
                            cells.RemoveAt(0);
                            topCell += 1;
                        }
                        open = topCell;
                    }
                }
                Recalc();
            }

            /// <summary>
            /// Rebuilds the totals and maxima from the remaining rows. The cumulative values equal
            /// the bar's own totals, because the action bar has no prevBar chain.
            /// </summary>
            private void Recalc() {
                volume = 0;
                ask = 0;
                bid = 0;
                max = new MaxCollection();
                foreach (Cell cell in cells) {
                    volume += cell.volume;
                    ask += cell.ask;
                    bid += cell.bid;
                    max.Update(cell);
                }
                
                cumulativeVolume = volume;
                cumulativeDelta = Delta;
                deltaDirty = false;
                volumeStdDirty = true;
            }

            /// <summary>
            /// Multiplies by the row height passed in the constructor. For example, row 201 with a
            /// 0.5 row height gives 100.5.
            /// </summary>
            private double UnTick(int tick) {
                return tick * tickSize;
            }

            public double Close {
                get { return UnTick(close); }
            }

            public double High {
                get { return UnTick(topCell + cells.Count - 1); }
            }

            public double Low {
                get { return UnTick(topCell); }
            }

            public double Open {
                get { return UnTick(open); }
            }

            /// <summary>
            /// Always MaxValue. GetSessionBar treats that time as a request for the session of the
            /// latest update.
            /// </summary>
            public DateTime Time {
                get { return DateTime.MaxValue; }
            }

            public long Volume {
                get { return volume; }
            }

            public bool FirstBarOfSession {
                get { return false; }
            }
        }
    }
}
