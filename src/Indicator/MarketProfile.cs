/*
 * Groups incoming bars into market-profile sessions and maps times to TPO letter periods. Each bar
 * or volume update goes through GetSessionToUpdate, which reuses the last session or scans the
 * known SessionData list. Failing that, it works out a new session's begin and end from fixed
 * session times, an optional hook or the NinjaTrader session template, and files it under a bucket
 * id from SessionID_NTSession. Each TPOSessionOfDay keeps a sorted list of cumulative letter end
 * offsets, which GetTPOStart uses to turn a time into a letter start, length and index. Custom
 * split times are loaded from and saved to an XML file per template, and AdjustCustomSplit uses
 * them to cut sessions short, carrying the remainder to the next session in two private fields.
 */
#pragma warning disable 1591, 1573, 0105, 0162, 0219, 0414

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using NinjaTrader.Indicator;
namespace NinjaTrader.Indicator
{
	internal class MarketProfile
	{
		/// <summary>
		/// Holds one session's time span and its letter table; the table is built once in the
		/// constructor from the session length, so later changes to the TPO sizes do not reach
		/// existing sessions.
		/// </summary>
		internal class TPOSessionOfDay
		{
			/// <summary>
			/// Keys are cumulative letter end offsets from the session begin; values are letter
			/// indices starting at 0.
			/// </summary>
			internal SortedList<TimeSpan, int> _tpoIndexList;

			internal DateTime begin;

			internal DateTime end;

			internal int sessionNo;

			internal TPOSessionOfDay(MarketProfile marketProfile, DateTime start, DateTime end, Indicator Indicator, string tpoSizeInMinutes, int sessionNo)
			{
				TimeSpan sessionLength = end - start;
				BuildLetterIndices(marketProfile, start, sessionLength, tpoSizeInMinutes, out _tpoIndexList);
				begin = start;
				this.end = end;
				this.sessionNo = sessionNo;
			}

			internal DateTime GetSessionStartDateTime(DateTime fromTime)
			{
				return begin;
			}

			internal bool inSession(DateTime time)
			{
				// Both ends are inclusive, so a time equal to the end of one session and the begin
				// of the next matches whichever was added to sessionOfDays first.
				return begin <= time && end >= time;
			}

			public override string ToString()
			{
				return $"[Session: {begin} {end}]";
			}
		}

		internal delegate bool Delegate_GetSessionBeginEnd(DateTime time, out DateTime SessionBegin, out DateTime SessionEnd);

		internal delegate int Delegate_CalcSessionEndTime(MarketProfile marketProfile, SessionData sessionData, DateTime sessionId, ref DateTime sessionOpenTime, ref DateTime sessionStartTime, ref DateTime sessionEndTime);

		internal delegate bool Delegate_BuildLetterIndices(MarketProfile marketProfile, DateTime letterStartTime, TimeSpan sessionLength, string tpoSizeInMinutes, out SortedList<TimeSpan, int> tpoIndexList);

		/// <summary>
		/// Optional hooks: when set and returning true, they supply the result and the built-in
		/// logic is skipped.
		/// </summary>
		internal Delegate_GetSessionBeginEnd _GetSessionBeginEnd;

		internal Delegate_CalcSessionEndTime _CalcSessionEndTime;

		internal Delegate_BuildLetterIndices _BuildLetterIndices;

		internal double dbg;

		internal int IBLength;

		internal Indicator Indicator;

		internal string TPOChars;

		internal string dbgName = "";

		internal global::ValueAreaCalculation VAVolumeBased_2nd = global::ValueAreaCalculation.Volume;

		internal DateTime initialRefDate = DateTime.MinValue;

		internal SortedList<TimeSpan, int> _tpoIndexList;

		internal global::ValueAreaCalculation VAVolumeBased;

		internal SessionTypeInternal sessionType;

		internal int sessionValue;

		internal double valueAreaSize;

		internal int ORPeriod;

		/// <summary>
		/// Filled by GetOrCreateSessionOfDay and CreateCustomSession and searched in insertion
		/// order.
		/// </summary>
		internal List<TPOSessionOfDay> sessionOfDays = new List<TPOSessionOfDay>();

		internal List<SessionData> sessionsData;

		internal double TickSize;

		internal DateTime sessionStartDate;

		internal bool useSessionTimes;

		internal TimeSpan sessionStartTime;

		internal TimeSpan sessionEndTime;

		private string tpoSizeInMinutes;

		internal string customSplitFileName = "";

		internal List<CustomSessionSplit> customSplitData;

		/// <summary>
		/// Cached last result of GetSessionToUpdate, checked before the full list scan.
		/// </summary>
		internal int lastCompleteSession = -1;

		internal bool tickCountMode;

		internal string CustomSessionSplit_FileTemplate = "templates\\TPOChart\\{0} {1} {2}.xml";

		internal object cargo;

		internal Action<MarketProfile> onNewSession;

		internal Action<MarketProfile> batchUpdateCompleted;

		internal bool isTickBased = true;

		internal bool POCbasedOnVAMid;

		internal Bars _NTSessionManagement;

		internal SessionData lastUsedSessionData;

		/// <summary>
		/// Pending split state shared between AdjustCustomSplit and GetSessionToUpdate;
		/// DateTime.MaxValue means nothing is pending.
		/// </summary>
		private DateTime customSplit_NextSessionBegin = DateTime.MaxValue;

		private DateTime customSplit_NextSessionEnd = DateTime.MaxValue;

		internal Bars NTSessionManagement
		{
			get
			{
				return _NTSessionManagement;
			}
			set
			{
				_NTSessionManagement = value;
				PeriodType id = _NTSessionManagement.Period.Id;
				// Only these period types clear the flag, and nothing sets it back to true;
				// GetSessionToUpdate reads it to skip time-based bars stamped exactly at the
				// session begin.
				if (id == PeriodType.Day || id == PeriodType.Minute || id == PeriodType.Week || id == PeriodType.Second)
				{
					isTickBased = false;
				}
			}
		}

		public void log(string msg, params object[] args)
		{
			Indicator.log(msg, args);
		}

		internal MarketProfile(Indicator Indicator, double tickSize, bool useSessionTimes, TimeSpan sessionStartTime, TimeSpan sessionEndTime, string TPOChars, string tpoSizeInMinutes, global::ValueAreaCalculation VAVolumeBased, SessionTypeInternal sessionType, int sessionValue, double valueAreaSize, int InitialBalanceTime, int openRangeTime)
		{
			sessionsData = new List<SessionData>();
			IBLength = InitialBalanceTime;
			ORPeriod = openRangeTime;
			this.Indicator = Indicator;
			TickSize = tickSize;
			this.useSessionTimes = useSessionTimes;
			this.sessionStartTime = sessionStartTime;
			this.sessionEndTime = sessionEndTime;
			this.tpoSizeInMinutes = tpoSizeInMinutes;
			this.TPOChars = TPOChars;
			SortedList<TimeSpan, int> tpoIndexList;
			TimeSpan sessionLength = new TimeSpan(24, 0, 0);
			BuildLetterIndices(this, DateTime.MinValue, sessionLength, tpoSizeInMinutes, out tpoIndexList);
			this.VAVolumeBased = VAVolumeBased;
			this.sessionType = sessionType;
			// Clamped to at least 1 because SessionID_NTSession divides elapsed time by it; 0 or
			// negative input becomes 1.
			this.sessionValue = Math.Max(1, sessionValue);
			this.valueAreaSize = valueAreaSize;
		}

		private TPOSessionOfDay GetSessionOfDay(DateTime time)
		{
			using (List<TPOSessionOfDay>.Enumerator enumerator = sessionOfDays.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					TPOSessionOfDay current = enumerator.Current;
					if (current.inSession(time))
					{
						return current;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the start of the letter period containing time. With a 09:30 begin and 30-minute
		/// letters, 10:05 passes the 30 key (10:00) and stops at the 60 key (10:30), giving start
		/// 10:00, size 30 minutes and index 1. A time exactly on a letter end, such as 10:00,
		/// belongs to the earlier letter.
		/// </summary>
		internal DateTime GetTPOStart(DateTime time, out TimeSpan tpoSize, out int tpoLetterIndex)
		{
			TPOSessionOfDay sessionOfDay = GetSessionOfDay(time);
			// No session covers the time: the caller gets DateTime.MinValue, index -1 and a zero
			// size.
			if (sessionOfDay == null)
			{
				tpoLetterIndex = -1;
				tpoSize = TimeSpan.Zero;
				return DateTime.MinValue;
			}
			DateTime sessionStart = sessionOfDay.GetSessionStartDateTime(time);
			TimeSpan letterStart = TimeSpan.Zero;
			tpoLetterIndex = 0;
			using (IEnumerator<TimeSpan> enumerator = sessionOfDay._tpoIndexList.Keys.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					TimeSpan letterEnd = enumerator.Current;
					if (sessionStart.Add(letterEnd) >= time)
					{
						tpoSize = letterEnd - letterStart;
						tpoLetterIndex = sessionOfDay._tpoIndexList[letterEnd];
						return sessionStart.Add(letterStart);
					}
					letterStart = letterEnd;
					tpoLetterIndex++;
				}
			}
			// Reached only when time lies past the last letter end of the session that contains
			// it.
			throw new Exception(string.Format("GetTPOStart Failed to find {0} {1} Session:{2} startTime {3}", time, time.DayOfWeek, sessionOfDay, sessionStart));
		}

		/// <summary>
		/// Letter ends are cumulative sums of the comma-separated minute sizes, and the last size
		/// repeats until the session length is covered. For sizes "30,30,15" and a 90-minute
		/// session the keys are 30, 60, 75 and 90 with indices 0 to 3. A non-numeric entry makes
		/// Convert.ToInt32 throw, and a zero size that repeats an end already present makes
		/// SortedList.Add throw.
		/// </summary>
		internal static void BuildLetterIndices(MarketProfile marketProfile, DateTime letterStartTime, TimeSpan sessionLength, string tpoSizeInMinutes, out SortedList<TimeSpan, int> tpoIndexList)
		{
			if (marketProfile._BuildLetterIndices != null && marketProfile._BuildLetterIndices(marketProfile, letterStartTime, sessionLength, tpoSizeInMinutes, out tpoIndexList))
			{
				return;
			}
			TimeSpan letterEnd = TimeSpan.Zero;
			tpoIndexList = new SortedList<TimeSpan, int>();
			string[] sizes = tpoSizeInMinutes.Split(',');
			int letterIndex = 0;
			TimeSpan letterSize = TimeSpan.Zero;
			foreach (string value in sizes)
			{
				letterSize = new TimeSpan(0, Convert.ToInt32(value), 0);
				letterEnd = letterEnd.Add(letterSize);
				tpoIndexList.Add(letterEnd, letterIndex);
				letterIndex++;
				// Sizes listed beyond the session length are ignored once the session is covered.
				if (letterEnd >= sessionLength)
				{
					break;
				}
			}
			// The final letter may run past sessionLength, since the loop stops only after an end
			// reaches or passes it.
			while (letterEnd < sessionLength)
			{
				letterEnd = letterEnd.Add(letterSize);
				tpoIndexList.Add(letterEnd, letterIndex);
				letterIndex++;
			}
		}

		/// <summary>
		/// Records the session with sessionNo 0 and uses the start as its id and open time. The
		/// customSessionTimes flag makes SaveCustomSessions write it out.
		/// </summary>
		internal SessionData CreateCustomSession(int barStart, int barEnd, DateTime timeStart, DateTime timeEnd)
		{
			// The TPOSessionOfDay is added unconditionally, so calling this twice for the same
			// span leaves two entries and GetSessionOfDay returns the first.
			TPOSessionOfDay item = new TPOSessionOfDay(this, timeStart, timeEnd, Indicator, tpoSizeInMinutes, 0);
			sessionOfDays.Add(item);
			SessionData sessionData = new SessionData(this, barStart, barEnd, timeStart, timeStart, timeEnd, timeStart, 0);
			sessionData.priceRangeOrTPOChanged = true;
			sessionData.customSessionTimes = true;
			// Links sessions in creation order; the first session keeps a null prevSession.
			if (sessionsData.Count > 0)
			{
				sessionData.prevSession = sessionsData[sessionsData.Count - 1];
			}
			sessionsData.Add(sessionData);
			log("CreateCustomSession {0} {1} {2} {3}", timeStart, timeEnd, sessionData.Name, timeEnd);
			return sessionData;
		}

		/// <summary>
		/// Only the SessionData list is emptied; sessionOfDays, lastUsedSessionData and the pending
		/// split fields stay as they were.
		/// </summary>
		internal void Clear()
		{
			sessionsData.Clear();
		}

		internal void VPUpdate(DateTime time, int barNo, Dictionary<double, long> volumes)
		{
			// The same bar number is passed for both bar arguments, and the session is closed
			// after every volume update.
			SessionData sessionToUpdate = GetSessionToUpdate(barNo, barNo, time);
			if (sessionToUpdate != null)
			{
				sessionToUpdate.UpdateVP(barNo, barNo, time, volumes, false);
				sessionToUpdate.Close();
			}
		}

		internal void BarUpdate(int barNo, int smallBarNo, DateTime time, double open, double low, double high, double close, long volume, bool tickUpdate, bool needSessionUpdate)
		{
			SessionData sessionToUpdate = GetSessionToUpdate(barNo, smallBarNo, time);
			if (sessionToUpdate != null)
			{
				sessionToUpdate.Update(barNo, smallBarNo, time, open, low, high, close, volume, tickUpdate);
				if (needSessionUpdate)
				{
					// Close runs only when the caller asks for it, so several bar updates can be
					// applied before closing.
					sessionToUpdate.Close();
				}
			}
		}

		internal SessionData GetSessionToUpdate(int barNo, int smallBarNo, DateTime time)
		{
			SessionData sessionData = lastUsedSessionData;
			dbg = 10.5;
			bool found = false;
			// The cache check treats the session start as inclusive, while the scan below treats
			// it as exclusive; a time exactly on a start is found in the scan only by the session
			// that ends there.
			if (sessionData != null && time >= sessionData.sessionStartTime && time <= sessionData.sessionEndTime)
			{
				found = true;
				dbg = 10.6;
			}
			else
			{
				dbg = 10.7;
				foreach (SessionData session in sessionsData)
				{
					if (time > session.sessionStartTime && time <= session.sessionEndTime)
					{
						sessionData = session;
						found = true;
						break;
					}
				}
				dbg = 10.8;
			}
			// Custom sessions exist only through CreateCustomSession, so a time outside all of
			// them is not assigned.
			if (!found && sessionType == SessionTypeInternal.Custom)
			{
				return null;
			}
			if (!found || time > customSplit_NextSessionEnd)
			{
				dbg = 10.9;
				DateTime SessionBegin;
				DateTime SessionEnd;
				// Fixed daily times: with start 18:00 and end 17:00, the end is moved to the next
				// day; a time of 02:00 lies before 18:00, so both shift back one day, giving 18:00
				// the previous day to 17:00. A time of 17:30 then lies past that end and returns
				// null, as it falls in the gap between sessions.
				if (useSessionTimes)
				{
					dbg = 10.11;
					SessionBegin = time.Date.Add(sessionStartTime);
					SessionEnd = time.Date.Add(sessionEndTime);
					if (SessionEnd <= SessionBegin)
					{
						SessionEnd = SessionEnd.AddDays(1.0);
					}
					if (time < SessionBegin)
					{
						SessionBegin = SessionBegin.AddDays(-1.0);
						SessionEnd = SessionEnd.AddDays(-1.0);
					}
					if (time > SessionEnd)
					{
						return null;
					}
					if (!isTickBased && time == SessionBegin)
					{
						return null;
					}
					dbg = 10.12;
				}
				else
				{
					GetSessionBeginEnd(time, out SessionBegin, out SessionEnd);
				}
				dbg = 10.15;
				DateTime sessionId = SessionID_NTSession(time, SessionBegin, SessionEnd);
				// A new SessionData is created only when no existing session matched; the previous
				// one is closed first so it is finished before the next begins.
				if (sessionData == null || sessionData.sessionId != sessionId || sessionId < customSplit_NextSessionEnd)
				{
					if (sessionData != null)
					{
						sessionData.Close();
					}
					// Sessions that share an id, such as several minute buckets inside one day
					// session, reuse the same TPOSessionOfDay and letter table.
					TPOSessionOfDay sessionOfDay = GetOrCreateSessionOfDay(barNo, time, SessionBegin, SessionEnd, sessionId);
					if (!found)
					{
						// The end bar is given as -1 here, while CreateCustomSession passes a real
						// end bar.
						sessionData = new SessionData(this, barNo, -1, sessionId, sessionOfDay.begin, sessionOfDay.end, time, sessionOfDay.sessionNo);
						AdjustCustomSplit(sessionData);
						if (sessionsData.Count > 0)
						{
							sessionData.prevSession = sessionsData[sessionsData.Count - 1];
						}
						sessionsData.Add(sessionData);
					}
				}
			}
			dbg = 10.16;
			lastUsedSessionData = sessionData;
			dbg = 10.18;
			return sessionData;
		}

		private void GetSessionBeginEnd(DateTime time, out DateTime SessionBegin, out DateTime SessionEnd)
		{
			SessionBegin = DateTime.MinValue;
			SessionEnd = DateTime.MinValue;
			// SessionBegin and SessionEnd must be assigned before they are passed by ref to
			// GetNextBeginEnd, hence the MinValue defaults.
			if (_GetSessionBeginEnd != null && _GetSessionBeginEnd(time, out SessionBegin, out SessionEnd))
			{
				return;
			}
			dbg = 10.13;
			NTSessionManagement.Session.GetNextBeginEnd(time, ref SessionBegin, ref SessionEnd);
			// When the template returns a session already over, it is asked again starting from
			// that end, and the retry is logged.
			if (SessionEnd < time)
			{
				DateTime dateTime = SessionEnd;
				NTSessionManagement.Session.GetNextBeginEnd(dateTime, ref SessionBegin, ref SessionEnd);
				log("GetNextBeginEnd error, try to search the next wesssion, Time {0} fake Time {1} Session Begin {2} End {3}", time, dateTime, SessionBegin, SessionEnd);
			}
		}

		/// <summary>
		/// Week, month and year sessions are named by their date with a two-digit year; every other
		/// type adds the start time to month and day.
		/// </summary>
		internal string SetSplitSessionName(SessionData data)
		{
			if (sessionType != SessionTypeInternal.Week && sessionType != SessionTypeInternal.Month)
			{
				if (sessionType != SessionTypeInternal.Year)
				{
					return data.sessionStartTime.ToString("MM/dd HH:mm");
				}
				return data.sessionStartTime.ToString("MM/dd/yy");
			}
			return data.sessionStartTime.ToString("MM/dd/yy");
		}

		/// <summary>
		/// Cuts a new session at overlapping custom splits. For a 09:30 to 16:00 session and a
		/// split from 09:30 to 11:00, the session ends at 11:00 and 11:00 becomes the pending next
		/// begin. The next bar at 11:05 matches no session, so a new one is created and its open
		/// and start are moved forward to 11:00.
		/// </summary>
		private void AdjustCustomSplit(SessionData data)
		{
			customSplit_NextSessionEnd = DateTime.MaxValue;
			if (customSplitData == null)
			{
				return;
			}
			// Consumes the remainder left by the previous split, moving this session's open and
			// start forward and renaming it.
			if (data.sessionOpenTime < customSplit_NextSessionBegin && customSplit_NextSessionBegin != DateTime.MaxValue)
			{
				data.sessionOpenTime = customSplit_NextSessionBegin;
				data.sessionStartTime = customSplit_NextSessionBegin;
				data.Name = SetSplitSessionName(data);
				log("Adjust session start time {0}", data.sessionStartTime);
				customSplit_NextSessionBegin = DateTime.MaxValue;
			}
			foreach (CustomSessionSplit split in customSplitData)
			{
				// Overlap test: the split starts before the session ends and ends after it starts.
				if (!(split.Begin < data.sessionEndTime) || !(split.End > data.sessionStartTime))
				{
					continue;
				}
				log("Found overlap sessions Custom {0} Session {1} {2}", split, data.sessionStartTime, data.sessionEndTime);
				if (split.Begin <= data.sessionStartTime)
				{
					log("Set session End time to {0}", split.End);
					customSplit_NextSessionBegin = split.End;
					customSplit_NextSessionEnd = data.sessionEndTime;
					data.sessionEndTime = split.End;
					data.customSessionTimes = true;
				}
				else if (split.Begin > data.sessionStartTime && split.Begin < data.sessionEndTime)
				{
					log("Set session End time to {0}", split.Begin);
					data.sessionEndTime = split.Begin;
					data.customSessionTimes = true;
					customSplit_NextSessionBegin = DateTime.MaxValue;
					customSplit_NextSessionEnd = DateTime.MaxValue;
				}
			}
		}

		private TPOSessionOfDay GetOrCreateSessionOfDay(int barNo, DateTime time, DateTime SessionBegin, DateTime SessionEnd, DateTime sessionTime)
		{
			// The 1 ms offset keeps a session whose inclusive end equals this id from matching,
			// since inSession accepts both ends.
			TPOSessionOfDay sessionOfDay = GetSessionOfDay(sessionTime.AddMilliseconds(1.0));
			if (sessionOfDay == null)
			{
				DateTime sessionOpenTime = SessionBegin;
				DateTime sessionStartTime = SessionBegin;
				DateTime sessionEndTime = SessionEnd;
				// CalcSessionEndTime may adjust the open, start and end by ref, and returns the
				// session number stored on the new TPOSessionOfDay.
				int sessionNo = SessionData.CalcSessionEndTime(this, null, sessionTime, ref sessionOpenTime, ref sessionStartTime, ref sessionEndTime);
				sessionOfDay = new TPOSessionOfDay(this, sessionOpenTime, sessionEndTime, Indicator, tpoSizeInMinutes, sessionNo);
				sessionOfDays.Add(sessionOfDay);
			}
			return sessionOfDay;
		}

		internal int PriceToTicks(double price)
		{
			// Convert.ToInt32 rounds to the nearest integer, with ties going to the even one: with
			// a 0.25 tick, 100.5 becomes 402. A zero tick size gives infinity or NaN, which makes
			// it throw OverflowException.
			return Convert.ToInt32(price / TickSize);
		}

		/// <summary>
		/// Rounds the magnitude to the nearest tick multiple, then to 7 decimals to remove
		/// floating-point noise, and restores the sign. With a 0.25 tick, -100.13 gives 400.52
		/// ticks, rounded to 401, which is 100.25, returned as -100.25.
		/// </summary>
		internal double RoundPrice(double price)
		{
			double tickSize = TickSize;
			if (tickSize == 0.0)
			{
				return price;
			}
			int sign = ((price < 0.0) ? (-1) : 1);
			return sign * Math.Round(Math.Round(Math.Abs(price) / tickSize) * tickSize, 7);
		}

		internal DateTime Deprecated_SessionID(DateTime time)
		{
			DateTime date;
			// A time exactly at sessionStartTime counts toward the previous day.
			if (time.TimeOfDay > sessionStartTime)
			{
				date = time.Date;
			}
			else
			{
				date = time.Date.AddDays(-1.0);
			}
			int slot = 0;
			if (sessionType == SessionTypeInternal.Minutes)
			{
				TimeSpan elapsed = time.Subtract(date.Add(sessionStartTime));
				slot = (int)Math.Floor(elapsed.TotalMinutes / sessionValue);
				if (slot > 0 && slot * sessionValue == elapsed.TotalMinutes)
				{
					slot--;
				}
				date = date.AddMinutes(slot * sessionValue).Add(sessionStartTime);
			}
			date = date.AddMinutes(slot * sessionValue).Add(sessionStartTime);
			if (sessionType == SessionTypeInternal.Seconds)
			{
				TimeSpan elapsed = time.Subtract(date.Add(sessionStartTime));
				slot = (int)Math.Floor(elapsed.TotalSeconds / sessionValue);
				if (slot > 0 && slot * sessionValue == elapsed.TotalSeconds)
				{
					slot--;
				}
				date = date.AddSeconds(slot * sessionValue).Add(sessionStartTime);
			}
			else if (sessionType == SessionTypeInternal.Week)
			{
				// Walks back at most six days to the Sunday on or before the date.
				while (date.DayOfWeek != DayOfWeek.Sunday)
				{
					date = date.AddDays(-1.0);
				}
			}
			else if (sessionType == SessionTypeInternal.Month)
			{
				date = new DateTime(date.Year, date.Month, 1, date.Hour, date.Minute, date.Second);
			}
			else if (sessionType == SessionTypeInternal.Year)
			{
				date = new DateTime(date.Year, 1, 1);
			}
			return date;
		}

		/// <summary>
		/// Assigns a session id by bucket. With 30-minute sessions from 09:30, 10:01 gives slot 1
		/// and id 10:00, while exactly 10:00 gives slot 1, which is then reduced to 0, giving id
		/// 09:30; a bucket owns its end, not its start. Week, month and year ids come from the day
		/// session end date, so an overnight session belongs to the period in which it ends. Other
		/// types use the day session start.
		/// </summary>
		internal DateTime SessionID_NTSession(DateTime time, DateTime daySessionStart, DateTime daySessionEnd)
		{
			DateTime sessionId = daySessionStart;
			int slot = 0;
			if (sessionType == SessionTypeInternal.Minutes)
			{
				TimeSpan elapsed = time.Subtract(sessionId);
				slot = (int)Math.Floor(elapsed.TotalMinutes / sessionValue);
				if (slot > 0 && slot * sessionValue == elapsed.TotalMinutes)
				{
					slot--;
				}
				sessionId = sessionId.AddMinutes(slot * sessionValue);
			}
			else if (sessionType == SessionTypeInternal.Seconds)
			{
				TimeSpan elapsed = time.Subtract(sessionId);
				slot = (int)Math.Floor(elapsed.TotalSeconds / sessionValue);
				if (slot > 0 && slot * sessionValue == elapsed.TotalSeconds)
				{
					slot--;
				}
				sessionId = sessionId.AddSeconds(slot * sessionValue);
			}
			else if (sessionType == SessionTypeInternal.Week)
			{
				sessionId = StartOfWeek(daySessionEnd, DayOfWeek.Sunday);
				WeekNumber_Entire4DayWeekRule(daySessionEnd);
			}
			else if (sessionType == SessionTypeInternal.Month)
			{
				sessionId = new DateTime(daySessionEnd.Year, daySessionEnd.Month, 1, 0, 0, 0);
			}
			else if (sessionType == SessionTypeInternal.Year)
			{
				sessionId = new DateTime(daySessionEnd.Year, 1, 1, 0, 0, 0);
			}
			return sessionId;
		}

		public static DateTime StartOfWeek(DateTime dt, DayOfWeek startOfWeek)
		{
			// Days since the chosen start day, wrapped into 0 to 6; a Wednesday with a Sunday
			// start goes back 3 days, and a Sunday stays on itself. The time of day is dropped.
			int daysBack = dt.DayOfWeek - startOfWeek;
			if (daysBack < 0)
			{
				daysBack += 7;
			}
			return dt.AddDays(-1 * daysBack).Date;
		}

		/// <summary>
		/// Numbers the week with Monday as day 1 and Sunday as day 7; the partial first week counts
		/// as week 1 only if it holds at least four days. If Jan 1 is a Friday, the first week
		/// holds 3 days, so Jan 2 gives week 0 and is counted as the last week of the previous year
		/// through the recursive call. A week above 52 wraps to 1 unless Jan 1 or Dec 31 falls on a
		/// Thursday.
		/// </summary>
		private int WeekNumber_Entire4DayWeekRule(DateTime date)
		{
			bool has53Weeks = false;
			int dayOfYear = date.DayOfYear;
			int jan1Day = (int)new DateTime(date.Year, 1, 1).DayOfWeek;
			int dec31Day = (int)new DateTime(date.Year, 12, 31).DayOfWeek;
			if (jan1Day == 0)
			{
				jan1Day = 7;
			}
			if (dec31Day == 0)
			{
				dec31Day = 7;
			}
			int firstWeekDays = 8 - jan1Day;
			if (jan1Day == 4 || dec31Day == 4)
			{
				has53Weeks = true;
			}
			int week = (int)Math.Ceiling((dayOfYear - firstWeekDays) / 7.0);
			if (firstWeekDays >= 4)
			{
				week++;
			}
			if (week > 52 && !has53Weeks)
			{
				week = 1;
			}
			if (week == 0)
			{
				week = WeekNumber_Entire4DayWeekRule(new DateTime(date.Year - 1, 12, 31));
			}
			return week;
		}

		internal double TickToPrice(int tick)
		{
			// Inverse of PriceToTicks: 402 ticks at 0.25 gives 100.5.
			return tick * TickSize;
		}

		/// <summary>
		/// Custom gives 13 fixed colours, AllLettersSameColor gives one brush of oneColor, and
		/// ValueArea gives an empty list. Any other schema gives 16 brushes in colour blocks. No
		/// reference to the brushes is kept, so disposing them is up to the caller.
		/// </summary>
		internal static List<SolidBrush> FillTPOBrush(LettersColorSchema lettersColorSchema, Color oneColor)
		{
			List<SolidBrush> list = new List<SolidBrush>();
			if (lettersColorSchema == LettersColorSchema.Custom)
			{
				list.Add(new SolidBrush(Color.Black));
				list.Add(new SolidBrush(Color.FromArgb(0, 138, 138)));
				list.Add(new SolidBrush(Color.DarkRed));
				list.Add(new SolidBrush(Color.DarkBlue));
				list.Add(new SolidBrush(Color.FromArgb(240, 120, 0)));
				list.Add(new SolidBrush(Color.FromArgb(128, 0, 128)));
				list.Add(new SolidBrush(Color.FromArgb(184, 134, 11)));
				list.Add(new SolidBrush(Color.FromArgb(105, 105, 105)));
				list.Add(new SolidBrush(Color.Red));
				list.Add(new SolidBrush(Color.FromArgb(128, 128, 0)));
				list.Add(new SolidBrush(Color.Blue));
				list.Add(new SolidBrush(Color.Brown));
				list.Add(new SolidBrush(Color.FromArgb(0, 149, 0)));
			}
			else if (lettersColorSchema == LettersColorSchema.AllLettersSameColor)
			{
				list.Add(new SolidBrush(oneColor));
			}
			else if (lettersColorSchema != LettersColorSchema.ValueArea)
			{
				list.Add(new SolidBrush(Color.Blue));
				list.Add(new SolidBrush(Color.Blue));
				list.Add(new SolidBrush(Color.Blue));
				list.Add(new SolidBrush(Color.Blue));
				list.Add(new SolidBrush(Color.Blue));
				list.Add(new SolidBrush(Color.Red));
				list.Add(new SolidBrush(Color.Red));
				list.Add(new SolidBrush(Color.Red));
				list.Add(new SolidBrush(Color.Purple));
				list.Add(new SolidBrush(Color.Green));
				list.Add(new SolidBrush(Color.Green));
				list.Add(new SolidBrush(Color.Green));
				list.Add(new SolidBrush(Color.Green));
				list.Add(new SolidBrush(Color.Green));
				list.Add(new SolidBrush(Color.Orange));
				list.Add(new SolidBrush(Color.Orange));
			}
			return list;
		}

		internal void SaveCustomSessions()
		{
			// Does nothing until SetCustomSessionSplit has set a file name.
			if (!string.IsNullOrEmpty(customSplitFileName))
			{
				SaveCustomSessions(customSplitFileName);
			}
		}

		/// <summary>
		/// Only sessions flagged customSessionTimes are written, with their open time as the split
		/// begin. The file is overwritten, and customSplitData is replaced only after serialisation
		/// succeeds.
		/// </summary>
		private void SaveCustomSessions(string fileName)
		{
			log("SaveCustomSessions: {0}", fileName);
			List<CustomSessionSplit> list = new List<CustomSessionSplit>();
			foreach (SessionData session in sessionsData)
			{
				if (session.customSessionTimes)
				{
					list.Add(new CustomSessionSplit(session.Name, session.sessionOpenTime, session.sessionEndTime));
					log("Save Custom Sessions: {0} {1} {2}", session.Name, session.sessionOpenTime, session.sessionEndTime);
				}
			}
			StreamWriter streamWriter = null;
			try
			{
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<CustomSessionSplit>));
				streamWriter = new StreamWriter(fileName, append: false);
				xmlSerializer.Serialize(streamWriter, list);
				customSplitData = list;
			}
			catch (Exception ex)
			{
				// Errors are passed to the indicator's exception log and the writer is still
				// closed in finally.
				Indicator.LogException("Serialize", ex);
			}
			finally
			{
				if (streamWriter != null)
				{
					streamWriter.Close();
				}
			}
		}

		private void LoadCustomSessions(string fileName)
		{
			log("LoadCustomSessions: {0}", fileName);
			FileStream fileStream = null;
			try
			{
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<CustomSessionSplit>));
				FileInfo fileInfo = new FileInfo(fileName);
				// A missing file, or any exception while reading, leaves customSplitData as it
				// was; while it is null, AdjustCustomSplit applies no splits.
				if (fileInfo.Exists)
				{
					fileStream = fileInfo.OpenRead();
					List<CustomSessionSplit> list = (List<CustomSessionSplit>)xmlSerializer.Deserialize(fileStream);
					customSplitData = list;
					foreach (CustomSessionSplit item in list)
					{
						log("Load custom session: {0}", item);
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (fileStream != null)
				{
					fileStream.Close();
				}
			}
		}

		/// <summary>
		/// Each template, session type and session value gets its own file. Template "T1" with
		/// 30-minute sessions reads "templates\TPOChart\T1 Minutes 30.xml" under the user data
		/// directory, which is created first so a later save can write there.
		/// </summary>
		internal void SetCustomSessionSplit(string templateName)
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(NinjaTrader.Cbi.Core.UserDataDir + string.Format("templates\\TPOChart"));
			if (!directoryInfo.Exists)
			{
				directoryInfo.Create();
			}
			customSplitFileName = NinjaTrader.Cbi.Core.UserDataDir + string.Format(CustomSessionSplit_FileTemplate, templateName, sessionType, sessionValue);
			LoadCustomSessions(customSplitFileName);
		}
	}
}
