/*
 * Builds and maintains one market-profile session: a price-keyed table of rows holding volume and
 * TPO letters, a list of time-bucketed TPO bars, the session window and the levels derived from
 * them. The constructor fixes the window through CalcSessionEndTime. Update and UpdateVP then feed
 * each bar inside that window into the rows and into the current TPO bar returned by CheckTPOBar.
 * Calc runs only while calcedTPO is false; it walks every row from minPrice to maxPrice to find
 * the widest row and the value areas, then calls CalcIB for the initial balance and statistics.
 * SplitSession and MergeToRight reshape the owning profile's sessionsData list and then ask the
 * profile to save its custom sessions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;

// This namespace holds all indicators and is required. Do not change it.
namespace NinjaTrader.Indicator
{
    /// <summary>
    /// Per-session state shared with the owning MarketProfile; most fields are internal so the
    /// profile reads them directly once Calc has filled them.
    /// </summary>
    internal class SessionData 
    {	
		/// <summary>
		/// prevLow, prevHigh, prevVolume and prevBar record what Update last spread across the
		/// rows, so a repeat update of the same small bar can subtract exactly that amount before
		/// adding the new one.
		/// </summary>
		private double prevLow=0;
		private double prevHigh=0;
		private long prevVolume=0;
		private int prevBar=0;
		internal bool calcedTPO = false;
		/// <summary>
		/// Keys are tick-rounded prices and values are TickData rows; reads go through the indexer,
		/// which creates any missing row.
		/// </summary>
		internal SortedList data;
        internal int barStart;
        internal double IBH;
        internal double IBL;
        internal double sessionLow;
        internal double sessionHigh;
        internal double last;
        internal int barEnd;
        internal MarketProfile marketProfile;
        /// <summary>
        /// maxPrice and minPrice start at opposite extremes so the first bar sets both; afterwards
        /// they only widen.
        /// </summary>
        internal double maxPrice;
        internal double minPrice;
        /// <summary>
        /// Set when the range grows, a TPO bar is added or a TPO bar reports a change; nothing in
        /// this class sets it back to false.
        /// </summary>
        internal bool priceRangeOrTPOChanged = true;
        /// <summary>
        /// NaN means no bar has arrived yet; the first bar inside the window supplies the open.
        /// </summary>
        internal double open = Double.NaN;
        internal double ORH;
        internal double ORL;
        internal double POC;
        internal SessionData VPOC;
        internal SessionData VVAH;
        internal SessionData VVAL;
        internal SessionData VMid;
        internal SessionData prevSession;
        internal SessionData p2_session;
        internal System.DateTime sessionId;
        internal int barNo;
        internal int lastBarNo;
        internal System.DateTime sessionOpenTime;
        internal System.DateTime sessionStartTime;
        internal System.DateTime sessionEndTime;
        internal int sessionWidth;
        internal List<TPOBar> tpoBars;
        internal double VAH;
        internal double VAL;
        internal double volume_VAH;
        internal double volume_VAL;
        internal double volume_POC;
        internal SessionData volume_VPOC;
        internal SessionData volume_VVAH;
        internal SessionData volume_VVAL;
        internal double vwap_VAH;
        internal double vwap_VAL;
        internal double vwap_POC;
        internal int Width;
        internal int X;
        internal Object plotObject = null;
        private bool splitLetters = false;
		private bool splitModeIOAMT = false;
        private string name;

        /// <summary>
        /// Per-price volumes added by the last UpdateVP call, kept so the next call for the same
        /// small bar can remove them before adding the new figures.
        /// </summary>
        private System.Collections.Generic.Dictionary<double, long> prevVolumes = new Dictionary<double, long>();
        internal long stat_totalVolume;
        internal int stat_totalTPOCount;
        internal int stat_TPOBelowPOC;
        internal int stat_TPOAbovePOC;
        internal int stat_VA_TPOBelowPOC;
        internal int stat_VA_TPOAbovePOC;
        internal long stat_VA_VolumeBelowPOC;
        internal long stat_VA_VolumeAbovePOC;
        internal int stat_RF;
        internal double stat_Range;
        internal bool customSessionTimes = false;
        internal DateTime Sunset;
        internal DateTime Sunrise;
        internal int sessionNo;

        /// <summary>
        /// The window that is finally kept has sessionId as both open and start, and the end
        /// returned by CalcSessionEndTime. That call is seeded with sessionBeginTime and
        /// sessionEndTime, and its adjusted open time also drives the name. sessionNo above zero
        /// marks a split session.
        /// </summary>
        internal SessionData(MarketProfile marketProfile, int barStart, int barEnd, System.DateTime sessionId, System.DateTime sessionBeginTime, System.DateTime sessionEndTime, System.DateTime debugTime, int sessionNo)
        {
			marketProfile.log("New Session data {0} {1} {2} {3}", barStart, barEnd, sessionId, sessionEndTime);
			data = new SortedList();
            calcedTPO = false;
            this.barStart = barStart;
            this.barEnd = barEnd;
            this.maxPrice = System.Double.MinValue;
            this.minPrice = System.Double.MaxValue;
            this.priceRangeOrTPOChanged = true;
            this.open = System.Double.NaN;
            this.tpoBars = new List<TPOBar>();
            this.barNo = barStart;
            this.marketProfile = marketProfile;
            this.sessionId = sessionId;

            {
                if (marketProfile.NTSessionManagement == null)
                {
                    // Without the platform's session manager, the open is the configured start
                    // time on sessionId's date, moved back one day if that would lie after
                    // sessionId. The end is moved forward one day if it would not come after the
                    // open.
                    sessionOpenTime = sessionId.Date.Add(marketProfile.sessionStartTime);
                    if (sessionOpenTime > sessionId)
                    {
                        sessionOpenTime = sessionOpenTime.AddDays(-1);
                    }

                    sessionStartTime = sessionOpenTime;

                    this.sessionEndTime = sessionId.Date.Add(marketProfile.sessionEndTime);
                    if (this.sessionEndTime <= sessionOpenTime)
                    {
                        this.sessionEndTime = this.sessionEndTime.AddDays(1);
                    }
                }
                else
                {
                    sessionOpenTime = sessionId;
                    sessionStartTime = sessionId;
                    this.sessionEndTime = sessionEndTime;
                }

                System.DateTime sessionOpenTime1 = sessionBeginTime;
                System.DateTime sessionStartTime1 = sessionBeginTime;
                System.DateTime sessionEndTime1 = sessionEndTime;

                // The refs let CalcSessionEndTime snap the seeded times onto the configured
                // Minutes, Seconds, Day, Week, Month or Year grid.
                CalcSessionEndTime(marketProfile, this, sessionId, ref sessionOpenTime1, ref sessionStartTime1, ref sessionEndTime1);

                sessionOpenTime = sessionId;
                sessionStartTime = sessionId;
                this.sessionEndTime = sessionEndTime1;

                sessionEndTime = sessionEndTime1;

                // Inverse extremes, so the first bar inside the opening-range period sets both ORL
                // and ORH.
                ORL = System.Double.MaxValue;
                ORH = System.Double.MinValue;

                // Split sessions are labelled by their clock time. Otherwise the label depends on
                // the open time and the session type.
                if (sessionNo > 0)
                {
                    name = sessionOpenTime1.ToString("HH:mm");
                }
                else if (sessionOpenTime1.TimeOfDay > new TimeSpan(20,0,0))
                {
                    // An open after 20:00 belongs to the next trading day; for example, a 22:00
                    // open is labelled with the following day's MM/dd.
                    name = sessionId.AddDays(1).ToString("MM/dd");
                }
                else if (marketProfile.sessionType == SessionTypeInternal.Week)
                {
                    name = sessionId.ToString("MM/dd/yy");
                }
                else if (marketProfile.sessionType == SessionTypeInternal.Month)
                {
                    name = sessionId.ToString("MM/yy");
                }
                else if (marketProfile.sessionType == SessionTypeInternal.Year)
                {
                    name = sessionId.ToString("yyyy");
                }
                else if (marketProfile.sessionType == SessionTypeInternal.Seconds)
                {
                    name = sessionOpenTime1.ToString("HH:mm:ss");
                }
                else
                {
                    name = sessionId.ToString("MM/dd");
                }
            }
        }

        /// <summary>
        /// VAH stays finite only once Calc has produced it, and sessionLow leaves MaxValue only
        /// after CalcIB has seen at least one TPO bar.
        /// </summary>
        internal bool isValid()
        {
            return !Double.IsInfinity(VAH) && sessionLow != System.Double.MaxValue;
        }
		/// <summary>
		/// Rewrites the three ref times to the grid slot that holds sessionId and returns the slot
		/// number. The number is the slot index for Minutes and Seconds, -1 for a DaysBack session
		/// after the reference date, and 0 for every other case. The ref times arrive holding the
		/// seeded open and end.
		/// </summary>
		internal static int CalcSessionEndTime(MarketProfile marketProfile, SessionData sessionData, System.DateTime sessionId, ref System.DateTime sessionOpenTime, ref System.DateTime sessionStartTime, ref System.DateTime sessionEndTime)
		{
            if (marketProfile._CalcSessionEndTime != null)
            {
                // A custom hook takes over whenever it returns a value of zero or more; a negative
                // return falls through to the built-in rules.
                int ret = marketProfile._CalcSessionEndTime(marketProfile, sessionData, sessionId, ref sessionOpenTime, ref sessionStartTime, ref sessionEndTime);
                if (ret >= 0)
                {
                    return ret;
                }
            }

			var dayOpenTime = sessionOpenTime;
			var openTimeOfDay = sessionOpenTime.TimeOfDay;
			var closeTimeOfDay = sessionEndTime.TimeOfDay;
            int sessionOpenNo = 0;

			// Counts whole slots since the day's open. Example: open 09:30, sessionId 10:47,
			// sessionValue 30. The interval is 77 minutes, floor(77/30) is 2, so the slot runs
			// from 10:30 to 11:00.
			if (marketProfile.sessionType == SessionTypeInternal.Minutes)
			{
				var interval = sessionId.Subtract(dayOpenTime);
                sessionOpenNo = (int)Math.Floor(interval.TotalMinutes / marketProfile.sessionValue);
                var numberOfMinutes = sessionOpenNo * marketProfile.sessionValue;

				sessionOpenTime = sessionOpenTime.AddMinutes(numberOfMinutes);
				sessionStartTime = sessionOpenTime;
				// The slot end is used only when it comes before the seeded end, so the last slot
				// of a day is cut at the day's close.
				if (sessionStartTime.AddMinutes(marketProfile.sessionValue) < sessionEndTime)
				{
					sessionEndTime = sessionStartTime.AddMinutes(marketProfile.sessionValue);
				}
			}if (marketProfile.sessionType == SessionTypeInternal.Seconds)
			{
				// Same slot arithmetic as the Minutes case, in seconds.
				var interval = sessionId.Subtract(dayOpenTime);
                sessionOpenNo = (int)Math.Floor(interval.TotalSeconds / marketProfile.sessionValue);
                var seconds = sessionOpenNo * marketProfile.sessionValue;

				sessionOpenTime = sessionOpenTime.AddSeconds(seconds);
				sessionStartTime = sessionOpenTime;
				if (sessionStartTime.AddSeconds(marketProfile.sessionValue) < sessionEndTime)
				{
					sessionEndTime = sessionStartTime.AddSeconds(marketProfile.sessionValue);
				}
			}
			else if (marketProfile.sessionType == SessionTypeInternal.Day || marketProfile.sessionType == SessionTypeInternal.DaysBack)
			{
		        // Both cases step from an anchor in sessionValue-day strides. If sessionId lies
		        // before the anchor, the loop does not run and the session starts at the anchor.
		        var now = System.DateTime.Now;
		        System.DateTime ds = now.Date;
			    if (marketProfile.sessionType == SessionTypeInternal.DaysBack)
			    {
			        // The reference date is fixed once, the first time any DaysBack session is
			        // computed, so later sessions share the same anchor.
			        if (marketProfile.initialRefDate == System.DateTime.MinValue)
			        {
                        marketProfile.initialRefDate = System.DateTime.Now.Date;
                        marketProfile.log("Set global reference date to {0} {1}", marketProfile.initialRefDate, marketProfile.sessionType);
			        }
                    // The anchor is sessionValue - 1 days before the reference day, so the final
                    // stride covers the reference day plus the days before it; for example,
                    // sessionValue 5 starts four days back.
                    ds = marketProfile.initialRefDate.AddDays(-(marketProfile.sessionValue - 1));
			    }
			    else if (marketProfile.sessionType == SessionTypeInternal.Day)
			    {
				    ds = new DateTime(sessionId.Year, 1, 1);
				}

				// Anchors sit at the session's opening time of day, not at midnight.
				ds = ds.Add(openTimeOfDay);
				// This steps from the anchor in sessionValue-day strides and stops on the last
				// boundary that is not after sessionId.
				while (ds <= sessionId)
				{
					// DaysBack sessions that lie after the reference day return -1.
					if (marketProfile.sessionType == SessionTypeInternal.DaysBack && sessionId.Date > marketProfile.initialRefDate)
				    {
				        sessionOpenNo = -1;
				        break;
				    }
				    // Example: sessionValue 3, anchor on day 0 at 18:00, sessionId on day 7 at
				    // 10:00. The loop steps to day 3 and then day 6, and stops because day 9 at
				    // 18:00 is after sessionId. The session runs from day 6 at 18:00 to day 9 at
				    // 18:00.
				    if (ds.AddDays(marketProfile.sessionValue) <= sessionId)
					{
						ds = ds.AddDays(marketProfile.sessionValue);
					}
					else if (ds > sessionId)
					{
						ds = ds.AddDays(-marketProfile.sessionValue);
					}
					else if (ds.AddDays(marketProfile.sessionValue) <= sessionId)
					{
						ds = ds.AddDays(marketProfile.sessionValue);
					}
					else
					{
						break;
					}
				}

				sessionOpenTime = ds;
				sessionStartTime = ds;
				sessionEndTime = ds.AddDays(marketProfile.sessionValue);
				// For single-day sessions using configured times, the end is the configured close
				// on the start date, or on the next date when the close is not after the start;
				// for example, a 18:00 start with a 17:00 close ends at 17:00 the next day.
				if (marketProfile.useSessionTimes 
					&& marketProfile.sessionType == SessionTypeInternal.Day
					&& marketProfile.sessionValue == 1)
				{
					sessionEndTime = ds.Date.Add(marketProfile.sessionEndTime);
					if (sessionEndTime <= sessionStartTime)
					{
						sessionEndTime = sessionEndTime.AddDays(1);
					}
				}

				if (marketProfile.sessionType == SessionTypeInternal.Day)
				{
					// Pulls the end back one day at a time until the day before it falls in the
					// opening year, so a stride anchored late in the year stops at most one day
					// into the next year. The next year's strides restart from its own first of
					// January.
					while (sessionEndTime.AddDays(-1).Year > sessionOpenTime.Year)
					{
						sessionEndTime = sessionEndTime.AddDays(-1);
					}
				}

                if (marketProfile.NTSessionManagement != null)
                {
                    System.DateTime nts;
                    System.DateTime nte;

                    // The second call starts ten minutes after the end found by the first, so nts
                    // is the begin of a later trading session. If that begin falls strictly inside
                    // a one-day profile, the profile ends there.
                    marketProfile.NTSessionManagement.Session.GetNextBeginEnd(sessionStartTime.AddMinutes(10), out nts, out nte);
                    marketProfile.NTSessionManagement.Session.GetNextBeginEnd(nte.AddMinutes(10), out nts, out nte);

                    if (sessionEndTime > nts && nts > sessionStartTime && marketProfile.sessionValue == 1)
                    {
                        marketProfile.log("Adjust session end time from {0} tp {1}", sessionEndTime, nts);
                        sessionEndTime = nts;
                    }
                }
			}
			else if (marketProfile.sessionType == SessionTypeInternal.Week)
			{
			    // Weekly sessions start on the Sunday of sessionId's week and last 7 *
			    // sessionValue days; for example, sessionValue 2 gives 14 days.
			    sessionId = MarketProfile.StartOfWeek(sessionId, DayOfWeek.Sunday);
				sessionOpenTime = sessionId;
				sessionEndTime = sessionOpenTime.AddDays(7 * (marketProfile.sessionValue - 1) + 7);
			}
			else if (marketProfile.sessionType == SessionTypeInternal.Month)
			{
				DateTime ds = System.DateTime.Now;
				// Month strides start on the first of January of sessionId's year and advance
				// sessionValue months while the next boundary is not after sessionId.
				ds = new DateTime(sessionId.Year, 1, 1);

				while (ds <= sessionId)           
				{
					if (ds.AddMonths(marketProfile.sessionValue) <= sessionId)
					{
						ds = ds.AddMonths(marketProfile.sessionValue);
					}
					else if (ds > sessionId)
					{
						ds = ds.AddMonths(-marketProfile.sessionValue);
					}
					else if (ds.AddMonths(marketProfile.sessionValue) <= sessionId)
					{
						ds = ds.AddMonths(marketProfile.sessionValue);
					}
					else
					{
						break;
					}
				}

				sessionId = ds;
				sessionOpenTime = sessionId;
				sessionEndTime = ds.AddMonths(marketProfile.sessionValue - 1);
				// The target month wraps into 1..12, and the walk starts in the session's last month,
				// so twelve months or more still move. Example: November (11) + 3 = 14 becomes 2, so
				// the walk runs from Jan 1 to Feb 1 and the end becomes Jan 31 23:59:59.
				int targetMonth = ds.Month + marketProfile.sessionValue;
				targetMonth = (targetMonth - 1) % 12 + 1;
				while (targetMonth != sessionEndTime.Month)
				{
					sessionEndTime = sessionEndTime.AddDays(1);
				}
				var ts = new TimeSpan(0, 0, 0, 1);
				sessionEndTime = sessionEndTime.Subtract(ts);
			}
			else if (marketProfile.sessionType == SessionTypeInternal.Year)
			{
				// The year session runs from the first of January to one tick before the next year
				// begins.
				sessionId = new DateTime(sessionId.Year, 1, 1);
				sessionOpenTime = sessionId;
				sessionEndTime = new DateTime(sessionId.Year + 1, 1, 1).AddTicks(-1);
			}

            return sessionOpenNo;
		}

        /// <summary>
        /// Forwards to the owning profile's log so session messages share its output.
        /// </summary>
        public void log(String msg, params Object[] args)
        {
            marketProfile.log(msg, args);
        }

        /// <summary>
        /// Empties the rows and TPO bars and resets the range, open, opening range and V* links so
        /// the session can be rebuilt from fresh updates. The window, bar numbers, name and
        /// statistics are not changed.
        /// </summary>
        internal void Clear()
        {
            data.Clear();
            calcedTPO = false;
            maxPrice = System.Double.MinValue;
            minPrice = System.Double.MaxValue;
            open = System.Double.NaN;
            tpoBars.Clear();
            ORL = System.Double.MaxValue;
            ORH = System.Double.MinValue;
            VPOC = null;
            VVAH = null;
            VVAL = null;
        }

        /// <summary>
        /// Recomputes only when an update, a new TPO bar or a SplitLetters change has cleared
        /// calcedTPO. Reading rows through the indexer inside the loop creates empty rows for any
        /// gaps in the range.
        /// </summary>
        internal void Calc()
        {
            if (!calcedTPO)
            {
                stat_totalVolume = 0;
                int maxTPOCount = 0;
                int totalTPOCount = 0;
                double maxTPOCountPrice = 0;
                // The range midpoint, rounded to the tick grid, is used to break ties between
                // equally wide rows.
                double middlePrice = marketProfile.RoundPrice((this.maxPrice + this.minPrice) / 2);


                // incPrice rounds after each step, so the loop hits exact grid keys and does not
                // drift off them through floating-point sums.
                for (double priceId = this.minPrice; priceId <= this.maxPrice; priceId = incPrice(priceId))
                {
                    TickData t = this[priceId];
                    stat_totalVolume += t.volume;

                    int letterCount = 0;
                    letterCount = t.TPOBars.Count;
                    t.tpoCount = letterCount;
                    totalTPOCount += letterCount;

                    // A tie goes to the row nearer the midpoint. Example: range 100 to 104 gives a
                    // midpoint of 102; if rows 100 and 103 both hold five letters, 103 wins. With
                    // equal distances, the row found first (the lower one) stays.
                    if (letterCount > maxTPOCount || 
                        (
                            letterCount == maxTPOCount
                            &&		Math.Abs(maxTPOCountPrice - middlePrice) > Math.Abs(priceId - middlePrice)
						)
                       )
                    {
                        maxTPOCount = letterCount;
                        maxTPOCountPrice = priceId;
                    }
                }

                // With split letters, the width is the number of TPO columns; otherwise it is the
                // widest row's letter count.
                if (SplitLetters)
                {
                    sessionWidth = TotalTPOSpace();
                }
                else
                {
                    sessionWidth = maxTPOCount;
                }

                double valueAreaVAH;
                double valueAreaVAL;
                double valueAreaPOC;
                // The VWAP area is always computed. The second-choice method fills the volume_*
                // fields. The primary method runs again only when it differs, so the out values
                // hold the primary result in both cases.
                Calc_VA(ValueAreaCalculation.VWAP, maxTPOCountPrice, totalTPOCount, out valueAreaVAH, out valueAreaVAL, out valueAreaPOC);
                vwap_VAL = valueAreaVAL;
                vwap_VAH = valueAreaVAH;
                vwap_POC = valueAreaPOC;

                Calc_VA(marketProfile.VAVolumeBased_2nd, maxTPOCountPrice, totalTPOCount, out valueAreaVAH, out valueAreaVAL, out valueAreaPOC);
                volume_VAL = valueAreaVAL;
                volume_VAH = valueAreaVAH;
                volume_POC = valueAreaPOC;

                if (marketProfile.VAVolumeBased != marketProfile.VAVolumeBased_2nd)
                {
                    Calc_VA(marketProfile.VAVolumeBased, maxTPOCountPrice, totalTPOCount, out valueAreaVAH, out valueAreaVAL, out valueAreaPOC);
                }

                VAL = valueAreaVAL;
                VAH = valueAreaVAH;
                // POC is either the middle of the value area or the POC returned by the primary
                // method.
                POC = marketProfile.POCbasedOnVAMid ? marketProfile.RoundPrice((valueAreaVAH + valueAreaVAL) / 2) : valueAreaPOC;

                // CalcIB must follow the assignments above because its above-POC and below-POC
                // statistics read POC, VAL and VAH.
                double ib = CalcIB();

                calcedTPO = true;
            }
        }

        /// <summary>
        /// Logs each row's volume with a running total from minPrice upward, for tracing the
        /// distribution.
        /// </summary>
        internal void DumpVolume(string prefix)
        {
			log("{0} Start Dump {1} {2} {3}", prefix, this.POC, this.VAH, this.VAL);
			long total = 0;
			for (double priceId = this.minPrice; priceId <= this.maxPrice; priceId = incPrice(priceId))
			{
                TickData t = this[priceId];
				total += t.volume;
				log("{0} {1} Volume: {2} Total: {3}", prefix, priceId, t.volume, total);
			}
        }
        /// <summary>
        /// Produces one value area by the chosen method. VWAP and TPO areas are computed here;
        /// volume areas are delegated to CalcVA_Volume. All three start at a POC and widen until
        /// valueAreaSize percent of the total is enclosed.
        /// </summary>
        private void Calc_VA(ValueAreaCalculation valueAreaCalculation, double maxTPOCountPrice, int totalTPOCount,
            out double vah,
            out double val,
            out double poc
            )
        {
            double middlePrice = marketProfile.RoundPrice((this.maxPrice + this.minPrice) / 2);

			double currentPriceId = minPrice;
			double tickSize = this.marketProfile.TickSize;
			if (valueAreaCalculation == ValueAreaCalculation.VWAP)
			{
				// Computes the volume-weighted mean price over every row.
				long totalVolume = 0;
				double vwap = 0;
				while (currentPriceId <= this.maxPrice)
				{
                    TickData t = this[currentPriceId];
					totalVolume += t.volume;
					vwap += currentPriceId * t.volume;

					currentPriceId = incPrice(currentPriceId);
				}
				
                vwap = vwap / totalVolume;
                // The mean is clamped to the range and rounded to the grid. With no volume at all,
                // the range midpoint serves as the centre.
                if (totalVolume > 0)
                {
					vwap = marketProfile.RoundPrice(Math.Max(Math.Min(vwap, this.maxPrice), this.minPrice));
                }
                else
                {
                    vwap = marketProfile.RoundPrice((this.maxPrice + this.minPrice) / 2);
                }
                poc = vwap;
                vah = poc;
				val = poc;
				long runningTotalVolume = this[poc].volume;

                // Widens one tick up and one tick down on every pass, adding both rows. rowVolume
                // gives 0 outside the range, and the clamps below pull the edges back inside.
                // Example: total 1000 at valueAreaSize 70 stops once 700 is enclosed. With zero
                // volume the loop does not run.
                while (runningTotalVolume < totalVolume * marketProfile.valueAreaSize / 100d)
                {
                    vah = incPrice(vah);
                    runningTotalVolume += rowVolume(vah);
                    val = decPrice(val);
                    runningTotalVolume += rowVolume(val);
                }

				vah = marketProfile.RoundPrice(Math.Min(vah, this.maxPrice));
				val = marketProfile.RoundPrice(Math.Max(val, this.minPrice));

			}
            else if (valueAreaCalculation == ValueAreaCalculation.Volume)
			{
				CalcVA_Volume(out vah, out val, out poc);
			}
			else
			{
                // tpocMaxLower is the widest row's price reflected to the upper side of the
                // midpoint, and tpocMaxHigher to the lower side; one of them is maxTPOCountPrice
                // itself. Example: midpoint 102 and widest row 100 give 104 and 100.
                double tpocMaxLower = marketProfile.RoundPrice(middlePrice + Math.Abs(middlePrice - maxTPOCountPrice));
                double tpocMaxHigher = marketProfile.RoundPrice(middlePrice - Math.Abs(middlePrice - maxTPOCountPrice));
                // If there are an equal number of TPOs above and below the Max TPO Count Price 
                // then the POC is taken is taken from between the two points at the side with the highest signal strength
				if (tpocMaxLower >= this.minPrice &&
					tpocMaxLower <= this.maxPrice &&
					tpocMaxHigher >= this.minPrice &&
					tpocMaxHigher <= this.maxPrice &&
					tpocMaxHigher != tpocMaxLower)
				{
                    TickData tLower = this[tpocMaxLower];
                    TickData tHigher = this[tpocMaxHigher];
					// Only a genuine tie between the mirrored rows triggers the count. Letters
					// strictly above the upper row are compared with letters strictly below the
					// lower row. More above picks the upper row; an equal or smaller count keeps
					// the lower row.
					if (tLower.tpoCount == tHigher.tpoCount)
					{
						currentPriceId = minPrice;
						int TPOsAbove = 0;
						int TPOsBelow = 0;
						while (currentPriceId <= this.maxPrice)
						{
							TickData t = this[currentPriceId];
							if (currentPriceId > tpocMaxLower)
							{
								TPOsAbove += t.tpoCount;
							}
							else if (currentPriceId < tpocMaxHigher)
							{
								TPOsBelow += t.tpoCount;
							}
							currentPriceId = incPrice(currentPriceId);
						}
						if (TPOsAbove == TPOsBelow)
						{
							maxTPOCountPrice = tpocMaxHigher;
						}
						else if (TPOsAbove > TPOsBelow)
						{
							maxTPOCountPrice = tpocMaxLower;
						}
						else
						{
							maxTPOCountPrice = tpocMaxHigher;
						}
					}
				}
				
				poc = maxTPOCountPrice;
				vah = poc;
				val = poc;
				// Widens two ticks per pass toward the side whose next two rows hold more letters,
				// with ties going up. Once vah reaches maxPrice, every further pass goes down.
				// Example: 40 letters at valueAreaSize 70 needs at least 28 enclosed.
				int runningTotalTPO = this[poc].tpoCount;
				while (runningTotalTPO < totalTPOCount * marketProfile.valueAreaSize / 100d)
				{
					if (rowLength(vah + tickSize)  + rowLength(vah + tickSize * 2) >= rowLength(val - tickSize)  + rowLength(val - tickSize * 2)
						&& vah < maxPrice)
					{
						runningTotalTPO += rowLength(vah + tickSize) + rowLength(vah + tickSize * 2);
						vah = Math.Min(maxPrice, marketProfile.RoundPrice(vah + tickSize * 2));
					}
					else
					{
						runningTotalTPO += rowLength(val - tickSize) + rowLength(val - tickSize * 2);
						val = marketProfile.RoundPrice(val - tickSize * 2);
					}
				}
			}
        }
		
		/// <summary>
		/// Fills the above- and below-POC letter and volume statistics, the up/down score of
		/// successive TPO bars, the range, the session high and low, and the initial balance.
		/// </summary>
		private double CalcIB()
        {
            double barPrice;
            
			double IBLTemp = System.Double.MaxValue;
            double IBHTemp = System.Double.MinValue;
			double sessionHighTemp = System.Double.MinValue;
			double sessionLowTemp = System.Double.MaxValue;

            int IBLength = this.marketProfile.IBLength;

			stat_totalTPOCount = 0;
			stat_TPOBelowPOC = 0;
			stat_TPOAbovePOC = 0;
			stat_VA_TPOBelowPOC = 0;
			stat_VA_TPOAbovePOC = 0;
			stat_VA_VolumeBelowPOC = 0;
			stat_VA_VolumeAbovePOC = 0;

			for (barPrice = this.minPrice; barPrice <= this.maxPrice; barPrice = incPrice(barPrice))
			{
                TickData t = this[barPrice];
				stat_totalTPOCount += t.tpoCount;
				// Half-tick margins absorb floating-point error, so the POC row counts as neither
				// above nor below it. The VAL and VAH rows themselves are also left out of the
				// value-area statistics.
				if (barPrice - this.POC < -marketProfile.TickSize / 2)
				{
					stat_TPOBelowPOC += t.tpoCount;
					if (barPrice - this.VAL > marketProfile.TickSize / 2)
					{
						stat_VA_TPOBelowPOC += t.tpoCount;
						stat_VA_VolumeBelowPOC += t.volume;
					}
				} 
				else if (barPrice - this.POC > marketProfile.TickSize / 2)
				{
					stat_TPOAbovePOC += t.tpoCount;
					if (barPrice - this.VAH < -marketProfile.TickSize / 2)
					{
						stat_VA_TPOAbovePOC += t.tpoCount;
						stat_VA_VolumeAbovePOC += t.volume;
					}
				}
			}
			
			// Each consecutive pair of TPO bars adds +1 for a higher high and -1 for a lower high,
			// and does the same for lows. Example: a bar with both a higher high and a higher low
			// than the one before adds 2.
			stat_RF = 0;
			TPOBar prevBar = null;
			foreach (TPOBar tpoBar in tpoBars)
			{
				if (prevBar != null)
				{
					if (tpoBar.high > prevBar.high)
					{
						stat_RF++;
					}
					else if (tpoBar.high < prevBar.high)
					{
						stat_RF--;
					}

					if (tpoBar.low > prevBar.low)
					{
						stat_RF++;
					}
					else if (tpoBar.low < prevBar.low)
					{
						stat_RF--;
					}
				}
                // Session high and low come from the TPO bars, not from the tick-rounded row
                // range.
                sessionLowTemp = Math.Min(sessionLowTemp, tpoBar.low);
                sessionHighTemp = Math.Max(sessionHighTemp, tpoBar.high);
				prevBar = tpoBar;
			}

            stat_Range = marketProfile.RoundPrice(this.maxPrice- this.minPrice); 

            // The initial balance spans the first IBLength TPO bars, or all of them when there are
            // fewer. With no bars, IBL stays MaxValue and IBH stays MinValue.
            for (int IBMinIndex = 0; IBMinIndex < IBLength; IBMinIndex++)
            {
                {
                    if (this.tpoBars.Count > IBMinIndex)
                    { 
                        TPOBar tpoBar = this.tpoBars[IBMinIndex];
                        IBLTemp = Math.Min(IBLTemp, tpoBar.low);
                        IBHTemp = Math.Max(IBHTemp, tpoBar.high);
                    }
                }
            }

            this.IBH = IBHTemp;
            this.IBL = IBLTemp;
            this.sessionHigh = sessionHighTemp;
            this.sessionLow = sessionLowTemp;

            return barPrice;
        }

        /// <summary>
        /// Uses the highest-volume row as the POC; a tie keeps the lower row, because the
        /// comparison is strictly greater. The area then widens one tick at a time toward the
        /// larger neighbouring row, with ties going up.
        /// </summary>
        private void CalcVA_Volume(out double vah, out double val, out double poc)
        {

			long totalVolume = 0;

			double currentPriceId = minPrice;
			double POCPriceId = 0;
			double tickSize = this.marketProfile.TickSize;
			long POCVolume = 0;
			while (currentPriceId <= maxPrice)
			{
                TickData t = this[currentPriceId];
				if (t.volume > POCVolume)
				{
					POCPriceId = t.price;
					POCVolume = t.volume;
				}
				totalVolume += t.volume;
				currentPriceId = incPrice(currentPriceId);
			}

			poc = POCPriceId;
			vah = poc;
			val = poc;
			long runningTotalVolume = this[POCPriceId].volume;
			while (runningTotalVolume < totalVolume * marketProfile.valueAreaSize / 100d)
			{
				if (rowVolume(vah + tickSize) >= rowVolume(val - tickSize) && vah < maxPrice)
				{
					runningTotalVolume += rowVolume(vah + tickSize);
					vah = Math.Min(maxPrice, marketProfile.RoundPrice(vah + tickSize));
				}
				else
				{
					// Stops once the lower edge reaches minPrice, because from there no more
					// volume can be added and the loop would never reach its target.
					if (val <= this.minPrice)
					{
						break;
					}

					runningTotalVolume += rowVolume(val - tickSize);
					val = marketProfile.RoundPrice(val - tickSize);
				}
			}

			vah = marketProfile.RoundPrice(Math.Min(vah, this.maxPrice));
			val = marketProfile.RoundPrice(Math.Max(val, this.minPrice));
        }

		/// <summary>
		/// Finishes the session's figures before notifying listeners that a session has ended, so
		/// they read final values.
		/// </summary>
		internal void Close()
		{
            // Make sure session is calculated
			Calc();
		
			// Create data for session
            if (marketProfile.onNewSession != null)
            {
				marketProfile.onNewSession(marketProfile);
            }
		}

        internal int GetTPOLetterIndex(TPOBar tpoBar)
        {
			return tpoBar.tpoLetterIndex;
        }

        internal string GetTPOLetter(TPOBar tpoBar)
        {
            int startIndex = GetTPOLetterIndex(tpoBar);
            // The index wraps modulo the alphabet length; for example, with 26 characters, index
            // 27 yields the second character.
            return marketProfile.TPOChars.Substring(startIndex % marketProfile.TPOChars.Length, 1);
        }
		internal double incPrice(double price)
		{
			// Rounding after each step keeps the price an exact key of the SortedList, so row
			// lookups match.
			return marketProfile.RoundPrice(price + marketProfile.TickSize);
		}
		internal double decPrice(double price)
		{
			return marketProfile.RoundPrice(price - marketProfile.TickSize);
		}
        /// <summary>
        /// Prices outside the range return 0 without calling the indexer, so looking past the edges
        /// never creates rows.
        /// </summary>
        private int rowLength(double price)
        {
			price = marketProfile.RoundPrice(price);
			if (price >= minPrice && price <= maxPrice)
			{
                return this[price].tpoCount;
			}
			else
			{
				return 0;
			}
        }
		private long rowVolume(double price)
		{
			price = marketProfile.RoundPrice(price);
			if (price >= minPrice && price <= maxPrice)
			{
                return this[price].volume;
			}
			else
			{
				return 0;
			}
		}

        internal int TPOIndex(TPOBar tpo)
        {
            return tpo.index;
        }

        internal int TotalTPOSpace()
        {
            // Needs at least one TPO bar; the last bar's index plus one gives the number of
            // columns.
            return this.TPOIndex(tpoBars[tpoBars.Count - 1]) + 1;
        }

  
		private double DoubleRound(double val)
		{
			return Math.Round(val, 7);
		}

        private double TickFloor(double price)
        {
            // Rounding the quotient to 7 places first stops a value such as 400.9999999 from
            // flooring to 400. Example: tick 0.25 and price 100.30 give 401.2, which floors to
            // 100.25 and ceils to 100.5.
            return marketProfile.RoundPrice(Math.Floor(this.DoubleRound(price / marketProfile.TickSize)) * marketProfile.TickSize);
        }

        private double TickCeiling(double price)
        {
            return marketProfile.RoundPrice(Math.Ceiling(this.DoubleRound(price / marketProfile.TickSize)) * marketProfile.TickSize);
        }

        /// <summary>
        /// Feeds one bar given as per-price volumes. Bars outside the session window are ignored.
        /// The range, open, last, opening range, TPO bar and rows are updated together, and
        /// calcedTPO is cleared so the next Calc reflects the new data.
        /// </summary>
        internal void UpdateVP(int barNo, int smallBarNo,
                                System.DateTime time,
                                Dictionary<double, long> volumes, 
                                bool tickUpdate)
        {
			try
			{
				// The window is inclusive at both ends.
				if (time >= this.sessionStartTime && time <= this.sessionEndTime)
				{
					double minPriceHere = Double.MaxValue;
					double maxPriceHere = Double.MinValue;

					foreach (double priceId in volumes.Keys)
					{
						double price = priceId;
						minPriceHere = Math.Min(price, minPriceHere);
						maxPriceHere = Math.Max(price, maxPriceHere);
					}

					double barOpen = minPriceHere;
					double barClose = maxPriceHere;
					// Range edges are snapped outward to the tick grid before widening minPrice
					// and maxPrice.
					double barLow = this.TickFloor(minPriceHere);
					double barHigh = this.TickCeiling(maxPriceHere);

					if (this.maxPrice < barHigh)
					{
						this.maxPrice = barHigh;
						this.priceRangeOrTPOChanged = true;
					}
					if (this.minPrice > barLow)
					{
						this.minPrice = barLow;
						this.priceRangeOrTPOChanged = true;
					}

					if (Double.IsNaN(this.open))
					{
						this.open = barOpen;
					}

					this.last = barClose;

					// Update the TPO
					TPOBar tpoBar = this.CheckTPOBar(barNo, time);


					// Update the OR
					if (time > this.sessionOpenTime && time <= this.sessionOpenTime.AddMinutes(this.marketProfile.ORPeriod))
					{
						// Only bars strictly after the open and within ORPeriod minutes of it
						// count toward the opening range.
						this.ORL = Math.Min(this.ORL, barLow);
						this.ORH = Math.Max(this.ORH, barHigh);
					}

					if (tpoBar != null)
					{
						// Update the existing TPO bar
						if (this.prevBar == smallBarNo)
						{
							// A repeat call for the same small bar first takes back the volumes it
							// added last time, so live updates replace a bar's figures instead of
							// piling them up.
							foreach (KeyValuePair<double, long> kvp in this.prevVolumes)
							{
								double priceId = kvp.Key;
								long volume = kvp.Value;
								this[priceId].Update("-" + this.marketProfile.dbgName + this.Name,
													smallBarNo, 
													- volume,
													tpoBar);
							}
						}

						this.prevVolumes.Clear();
						foreach (KeyValuePair<double, long> kvp in volumes)
						{
							double priceId = kvp.Key;
							long volume = kvp.Value;
							this[priceId].Update("+" + this.marketProfile.dbgName + "-" + this.sessionId,
												smallBarNo,
												 volume,
												tpoBar);
							// Records what was just added so the next call for this small bar can
							// reverse it.
							this.prevVolumes[priceId] = volume;
						}
						this.prevBar = smallBarNo;
						// The TPO bar gets the raw low and high as well as the snapped ones.
						bool changed = tpoBar.Update(barOpen, barLow, barHigh, barClose, minPriceHere, maxPriceHere);
						calcedTPO = false;
						// Keeps the flag true once set and otherwise takes the TPO bar's change
						// result, the same as a logical OR.
						priceRangeOrTPOChanged = priceRangeOrTPOChanged ? priceRangeOrTPOChanged : changed;

						lastBarNo = barNo;
					}
				}
			}
			catch (Exception ex)
			{
				log("Update Failed; {0} {1} {2}", time, this.sessionStartTime, this.sessionEndTime);
				Indicator.msglog("TPO", "Exception in MarketData.Update {0} {1}", ex.ToString(), 0);
				throw;
			}
        }

        /// <summary>
        /// Feeds one OHLC bar. Its volume is spread evenly over every tick row from the snapped low
        /// to the snapped high. A repeat call for the same small bar first subtracts the previous
        /// spread with the same arithmetic.
        /// </summary>
        internal void Update(int barNo, int smallBarNo,
                                System.DateTime time,
                                double open, double low, double high, double close,
                                long volume,
                                bool tickUpdate)
        {
			try
			{
				// Does the session contain this bar?
				if (time >= this.sessionStartTime && time <= this.sessionEndTime)
				{
					// Snapping low down and high up ensures the rows cover the whole bar.
					double barLow = this.TickFloor(low);
					double barHigh = this.TickCeiling(high);

					if (this.maxPrice < barHigh)
					{
						this.maxPrice = barHigh;
						this.priceRangeOrTPOChanged = true;
					}
					if (this.minPrice > barLow)
					{
						this.minPrice = barLow;
						this.priceRangeOrTPOChanged = true;
					}

					if (Double.IsNaN(this.open))
					{
						this.open = open;
					}

					this.last = close;

					// Update the TPO
					TPOBar tpoBar = this.CheckTPOBar(barNo, time);

					// Update the OR
					if (time > this.sessionOpenTime && time <= this.sessionOpenTime.AddMinutes(this.marketProfile.ORPeriod))
					{
						this.ORL = Math.Min(this.ORL, barLow);
						this.ORH = Math.Max(this.ORH, barHigh);
					}

					if (tpoBar != null)
					{
						bool tickCountMode = marketProfile.tickCountMode;
						// Update the existing TPO bar
                        if (this.prevVolume > 0 && this.prevBar == smallBarNo)
						{
							// prevVolume > 0 ensures there is a recorded spread to take back;
							// tickCount + 1 is the number of rows it covered.
							int tickCount = marketProfile.PriceToTicks(this.prevHigh - this.prevLow);
							long prevVolumePerTick = prevVolume / (tickCount + 1);
						
							if (tickCountMode)
							{
								prevVolumePerTick = 1;
							}
						
							for (double priceId = this.prevLow; priceId <= this.prevHigh; priceId = incPrice(priceId))
							{
								if (priceId == this.prevHigh && !tickCountMode)
								{
									// The top row takes the remainder, so the subtracted amounts
									// sum exactly to prevVolume.
									prevVolumePerTick = this.prevVolume - prevVolumePerTick * tickCount;
								}
                                this[priceId].Update("-" + this.marketProfile.dbgName,
														smallBarNo,
														-prevVolumePerTick,
														tpoBar);
							}
						}

						if (volume > 0)
						{	
							int tickCount = marketProfile.PriceToTicks(barHigh - barLow);
							// Example: volume 10 over three rows (tickCount 2) gives 3 per row,
							// and the top row gets 10 - 3*2 = 4, so 3 + 3 + 4 adds up to 10. In
							// tick-count mode, each row gets 1 instead.
							long volumePerTick = volume / (tickCount + 1);
						
							if (tickCountMode)
							{
								volumePerTick = 1;
							}

							for (double priceId = barLow; priceId <= barHigh; priceId = incPrice(priceId))
							{
								if (priceId == barHigh && !tickCountMode)
								{
									volumePerTick = volume - volumePerTick * tickCount;
								}

                                this[priceId].Update("+" + this.marketProfile.dbgName + "-" + this.sessionId,
														smallBarNo,
														volumePerTick,
                                                        tpoBar);
							}

							// The spread is recorded only when volume is positive, so a
							// zero-volume bar leaves the previous record in place.
							this.prevLow = barLow;
							this.prevHigh = barHigh;
							this.prevVolume = volume;
							this.prevBar = smallBarNo;
						}

						bool changed = tpoBar.Update(open, barLow, barHigh, close, low, high);
						calcedTPO = false;
						priceRangeOrTPOChanged = priceRangeOrTPOChanged ? priceRangeOrTPOChanged : changed;
						lastBarNo = barNo;
					}
				}
			}
			catch (Exception ex)
			{
				// Logs the bar time and window, then rethrows, so the caller still sees the
				// failure.
				log("Update Failed; {0} {1} {2}", time, this.sessionStartTime, this.sessionEndTime);
				Indicator.msglog("TPO", "Exception in MarketData.Update {0} {1}", ex.ToString(), 0);
				throw;
			}
        }


        private void DumpTPOBar()
        {
            log("DumpTPOBar");
            double p = 1699;
            {
                // Reads the SortedList directly rather than through the indexer, so a missing row
                // yields null and is not created.
                TickData v = (TickData)data[p];
                if (v != null)
                {
                    log("DumpTPOBar: {0} {1}", this.marketProfile.dbgName + "-" + this.sessionId, v.volume);
                }
            }
        }

		/// <summary>
		/// These six levels extend the initial balance by half, one and two times its height.
		/// Example: IBH 110 and IBL 100 give 115, 120 and 130 above, and 95, 90 and 80 below.
		/// </summary>
		internal double IBH150
		{
			get
			{
				return this.IBH + (this.IBH - this.IBL) / 2;
			}
		}
		internal double IBH200
		{
			get
			{
				return this.IBH + (this.IBH - this.IBL) / 1;
			}
		}
		internal double IBH300
		{
			get
			{
				return this.IBH + (this.IBH - this.IBL) * 2;
			}
		}
		internal double IBL150
		{
			get
			{
				return this.IBL - (this.IBH - this.IBL) / 2;
			}
		}
		internal double IBL200
		{
			get
			{
				return this.IBL - (this.IBH - this.IBL) / 1;
			}
		}
		internal double IBL300
		{
			get
			{
				return this.IBL - (this.IBH - this.IBL) * 2;
			}
		}
        /// <summary>
        /// A missing price returns a new empty row that is stored at once. Any read therefore
        /// creates the row, which is why range walks can use this accessor without null checks.
        /// </summary>
        internal TickData this[double price]
        {
            get
            {
                TickData t = (TickData)this.data[price];

                if (t == null)
                {
                    t = new TickData(price);
                    data[price] = t;
                }
                return t;
            }
            set
            {
                data[price] = value;
            }
        }

		/// <summary>
		/// Reuses the latest TPO bar until time passes its end, then opens the next period from
		/// GetTPOStart. A MinValue start means the time has no TPO period, and the caller then
		/// skips the row and TPO updates.
		/// </summary>
		private TPOBar CheckTPOBar(int barNo, System.DateTime time)
		{					
			TPOBar tpoBar = null;

			if (tpoBars.Count > 0)
			{
				tpoBar = tpoBars[tpoBars.Count - 1];
			}

			if (tpoBar == null || tpoBar.EndTime < time)
			{
				System.TimeSpan tpoTimeSpan;
                int indexOfTPO;
				System.DateTime barBeginTime = marketProfile.GetTPOStart(time, out tpoTimeSpan, out indexOfTPO);

				if (barBeginTime > System.DateTime.MinValue)
				{
					// A new bar's index is its position in the list, so indexes run 0, 1, 2 and so
					// on, with no gaps.
					this.tpoBars.Add(new TPOBar(this.tpoBars.Count, barNo, barBeginTime, tpoTimeSpan, indexOfTPO));
                    tpoBar = this.tpoBars[this.tpoBars.Count - 1];
					this.calcedTPO = false;
					this.priceRangeOrTPOChanged = true;
				}
				else
				{
					tpoBar = null;
				}
			}
			return tpoBar;
		}

        internal string Name
		{
            get
			{
				return this.name;
			}
            set
			{
				this.name = value;
			}
        }


        public bool SplitModeIOAMT
		{
			get
			{
				return splitModeIOAMT;
			}
			set
			{
				splitModeIOAMT = value;
			}
		}

        internal bool SplitLetters
		{
            get
			{
				return this.splitLetters;
			}
            set
			{
				// Changing the mode clears calcedTPO because sessionWidth depends on it.
				this.splitLetters = value;
				this.calcedTPO = false;
			}
		}

        /// <summary>
        /// Cuts this session at the given TPO bar's start time. The part from that time to the old
        /// end becomes a new session inserted right after this one in the profile's list. A bar
        /// that starts the session, or a null bar, causes no split, but custom sessions are saved
        /// either way.
        /// </summary>
        internal void SplitSession(TPOBar tpoBar)
        {
            if (tpoBar != null && this.sessionStartTime != tpoBar.startTime)
            {
                this.customSessionTimes = true;
                Indicator.msglog("TPO", "SplitSession {0} :{1} {2}", this.sessionId, this.sessionStartTime, tpoBar.startTime);
                SessionData newSession = new SessionData(marketProfile, tpoBar.barNo, this.barEnd, tpoBar.startTime, this.sessionStartTime, this.sessionEndTime, tpoBar.startTime, 1);

                newSession.sessionStartTime = tpoBar.StartTime;
                newSession.sessionOpenTime = tpoBar.StartTime;
                newSession.sessionEndTime = this.sessionEndTime;
                newSession.customSessionTimes = true;
                newSession.Name = this.marketProfile.SetSplitSessionName(newSession);

                this.sessionEndTime = tpoBar.StartTime;

                // This session now ends on the bar just before the one that opens the new session.
                this.barEnd = tpoBar.barNo - 1;

                int sessionIndex = marketProfile.sessionsData.IndexOf(this);

                if (sessionIndex == marketProfile.sessionsData.Count - 1)
                {
					if (marketProfile.sessionsData.Count > 0)
					{
		                // When this session is last in the list, that last element is this
		                // session, so both branches link the new session back to this one.
		                newSession.prevSession = marketProfile.sessionsData[marketProfile.sessionsData.Count - 1];
					}

					marketProfile.sessionsData.Add(newSession);
                }
                else
                {
                    newSession.prevSession = marketProfile.sessionsData[sessionIndex];

                    marketProfile.sessionsData.Insert(sessionIndex + 1, newSession);
                }

            }
            marketProfile.SaveCustomSessions();
        }

        /// <summary>
        /// Takes over the next session's end time and last bar, removes that session from the list
        /// and renames this one. When this is the last session, nothing merges, but custom sessions
        /// are still saved.
        /// </summary>
        internal void MergeToRight()
        {
            int sessionIndex = marketProfile.sessionsData.IndexOf(this);
            if (sessionIndex < marketProfile.sessionsData.Count - 1)
            {
                SessionData sdToMergeWith = marketProfile.sessionsData[sessionIndex + 1];

                this.sessionEndTime = sdToMergeWith.sessionEndTime;
                this.barEnd = sdToMergeWith.barEnd;
                this.Name = this.marketProfile.SetSplitSessionName(this);
                marketProfile.sessionsData.Remove(sdToMergeWith);
                foreach (SessionData sd in marketProfile.sessionsData)
                {
                    marketProfile.log("Session After Merge: Name:{0} Start:{1} End:{2} ID:{3}", sd.Name, sd.sessionStartTime, sd.sessionEndTime, sd.sessionId);
                }
                this.customSessionTimes = true;
            }
            marketProfile.SaveCustomSessions();
        }

		public int TotalPriceLines
		{
			get
			{
				// Counts tick steps between the range edges, rounded to absorb floating-point
				// error; for example, 100 to 101 with tick 0.25 gives 4, spanning five rows.
				return (int)Math.Round((this.maxPrice - this.minPrice) / this.marketProfile.TickSize);
			}
		}

		public override string ToString()
		{
			return String.Format("[{0}]", this.Name);
		}
	}
}
