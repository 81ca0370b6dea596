/*
 * Estimates the server clock as local time plus a stored offset, m_timeDiff. Initialize seeds the
 * offset from the difference between the standard zone's and the local zone's UTC offsets for
 * today, and marks the estimate as approximated. UpdateServerTime then corrects the offset from
 * observed server timestamps, at most once every 10 seconds. UpdateServerTimeNoCheck accepts a
 * timestamp with only a one-day bound, and UpdateServerTimeDiff sets the offset directly. Until an
 * offset exists, ServerTime reports DateTime.MinValue.
 */
using System;
using Microsoft.Extensions.Logging;
using BraneTro.Logging;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public class ServerTimeHelper
	{
		private const int MaxSecondsToCorrectTime = 180;
		private const int CorrectIntervalInSec = 10;

		private readonly static ILogger s_log = LoggerManager.GetLogger<ServerTimeHelper>();
		
		/// <summary>
		/// TimeSpan.MinValue marks that no offset is known yet, and ServerTime checks for it before
		/// adding the offset.
		/// </summary>
		private TimeSpan m_timeDiff = TimeSpan.MinValue;
		/// <summary>
		/// Time of the last out-of-range log, used to limit those messages to one per allowed
		/// window.
		/// </summary>
		private DateTime m_lastError;
		/// <summary>
		/// Environment.TickCount value of the last check that was let through.
		/// </summary>
		private int m_lastUpdateTicks;
		
		public virtual bool Initialize()
		{
			ResetServerTime();
			return true;
		}

		protected virtual void ResetServerTime()
		{
			try
			{
				TimeZoneInfo serverZone = GetStandardTime();
				TimeZoneInfo local = TimeZoneInfo.Local;
				DateTime today = DateTime.SpecifyKind(DateTimeUtils.Today, DateTimeKind.Unspecified);

				// Both offsets are taken for today's date, so each zone's rule in force today
				// applies; for example, a server at +3h and local time at +1h give a shift of +2h.
				TimeSpan serverOffset = serverZone.GetUtcOffset(today);
				TimeSpan localOffset = local.GetUtcOffset(today);
				m_timeDiff = serverOffset - localOffset;
				ServerTimeLocalShift = m_timeDiff;
				IsServerTimeWasAproximated = true;
			}
			catch (Exception ex)
			{
				// On failure the offset keeps its previous value, which may still be MinValue, yet
				// Initialize still returns true.
				LoggerManager.Warn(s_log, ex);
			}
		}

		protected virtual TimeZoneInfo GetStandardTime()
		{
			return DateTimeUtils.MoscowTimeZone;
		}

		public DateTime ServerTime => m_timeDiff == TimeSpan.MinValue ? DateTime.MinValue : DateTimeUtils.Now.Add(m_timeDiff);
		public TimeSpan ServerTimeLocalShift { get;  protected set; }

		/// <summary>
		/// Works without instance state: it looks the zone up by id and, if that zone isn't found,
		/// logs a warning and returns plain local time.
		/// </summary>
		public static DateTime GetMoscowTime()
		{
			DateTime serverTime = DateTimeUtils.Now;

			try
			{
				TimeZoneInfo serverStandardTime = TimeZoneInfo.FindSystemTimeZoneById("Russian Standard Time");
				TimeZoneInfo local = TimeZoneInfo.Local;
				DateTime today = DateTime.SpecifyKind(DateTimeUtils.Today, DateTimeKind.Unspecified);

				TimeSpan serverOffset = serverStandardTime.GetUtcOffset(today);
				TimeSpan localOffset = local.GetUtcOffset(today);
				TimeSpan timeDiff = serverOffset - localOffset;
				serverTime += timeDiff;
			}
			catch (TimeZoneNotFoundException exc)
			{
				LoggerManager.Warn(s_log, exc);
			}
			return serverTime;
		}

		public virtual void UpdateServerTime(DateTime serverTime)
		{
			int now = Environment.TickCount;
			// Calls made within 10 seconds of the last accepted one are ignored, judged by the
			// absolute tick difference.
			if (Math.Abs(now - m_lastUpdateTicks) < CorrectIntervalInSec * 1000)
				return;
			m_lastUpdateTicks = now;

			// The estimate is pushed 100 ms ahead, the same 100 ms added whenever the offset is
			// rebuilt, so a server timestamp less than 0.5 s away counts as in sync.
			DateTime estimated = ServerTime.AddMilliseconds(100);
			double deltaSeconds = Math.Abs((estimated - serverTime).TotalSeconds);
			if (deltaSeconds < 0.5)
				return;

			// A server timestamp ahead of the estimate is always taken, however large the gap.
			if (estimated < serverTime)
			{
				m_timeDiff = serverTime - DateTimeUtils.Now + new TimeSpan(0, 0, 0, 0, 100 /* ms */);
				IsServerTimeWasAproximated = false;
				Log($"Server time was updated up '{ServerTime}' -> '{estimated}'");
				return;
			}

			// Backward moves are bounded at 180 s, or 20 s under testing, and within that bound
			// they apply only above 2 s; a 5 s lag resets the offset, while a 1.5 s lag is
			// ignored.
			int maxSecondsToCorrectTime = TestHistoryStorage.IsTesting ? 20 : MaxSecondsToCorrectTime;

			if (deltaSeconds <= maxSecondsToCorrectTime)
			{
				if (deltaSeconds > 2.0)
				{
					m_timeDiff = serverTime - DateTimeUtils.Now + new TimeSpan(0, 0, 0, 0, 100 /* ms */);
					IsServerTimeWasAproximated = false;
					Log($"Server time was updated down '{ServerTime}' -> '{estimated}'");
				}
				return;
			}

			// Beyond the bound the offset stays unchanged and the attempt is only logged, at most
			// once per bound window.
			bool timeToAlarm = (DateTimeUtils.Now - m_lastError).TotalSeconds > maxSecondsToCorrectTime;

			if (timeToAlarm)
			{
				m_lastError = DateTimeUtils.Now;
				string dest = serverTime.ToString("dd-MM-yyyy HH:mm:ss.fff") + " kind:" + serverTime.Kind;
				string curr = estimated.ToString("dd-MM-yyyy HH:mm:ss.fff") + " kind:" + estimated.Kind;
				Log("Try to update server time from '" + curr + "' to '" + dest + "'");
			}
		}

		public bool IsServerTimeWasAproximated { get; private set; }

		/// <summary>
		/// With checkOld set, the estimate only moves forward; passing false also lets it move
		/// back.
		/// </summary>
		public virtual void UpdateServerTimeNoCheck(DateTime serverTime, bool checkOld = true)
		{
			DateTime oldTime = ServerTime;
			if (checkOld && oldTime >= serverTime)
				return;

			TimeSpan timeDiff = serverTime - DateTimeUtils.Now + new TimeSpan(0, 0, 0, 0, 100 /* ms */);
			// An offset of more than a day is rejected and logged, but the approximation flag is
			// still cleared below.
			if (Math.Abs(timeDiff.TotalDays) > 1.0)
			{
				Log($"Invalid time diff {timeDiff} from {serverTime} time");
			}
			else
			{
				m_timeDiff = timeDiff;
			}

			IsServerTimeWasAproximated = false;
			// Changes under about one second are applied without logging.
			if (Math.Abs((oldTime - serverTime).TotalSeconds) <= .99)
			{
				return;
			}
			DateTime updatedTime = ServerTime;
			string destStr = updatedTime.ToString("dd-MM-yyyy HH:mm:ss.fff zzz") + " kind:" + updatedTime.Kind;
			string currStr = oldTime.ToString("dd-MM-yyyy HH:mm:ss.fff zzz") + " kind:" + oldTime.Kind;

			Log($"Server time was updated to '{destStr}' from '{currStr}' with no check. TimeDiff: {m_timeDiff}");
		}

		/// <summary>
		/// Replaces the offset without any range check.
		/// </summary>
		public void UpdateServerTimeDiff(TimeSpan serverTimeSpan)
		{
			m_timeDiff = serverTimeSpan;
			IsServerTimeWasAproximated = false;
			DateTime serverTime = ServerTime;
			string destStr = serverTime.ToString("dd-MM-yyyy HH:mm:ss.fff zzz") + " kind:" + serverTime.Kind;
			Log($"Server time was updated to '{destStr}'; time diff is '{serverTimeSpan}'");
		}

		private void Log(string str)
		{
			// Prefixes the message with the data source name when this instance also implements
			// IDataSource.
			IDataSource ds = this as IDataSource;
			if (ds != null)
				str = "[" + ds.Name + "] " + str;
			LoggerManager.Info(s_log, str);
		}
	}
}
