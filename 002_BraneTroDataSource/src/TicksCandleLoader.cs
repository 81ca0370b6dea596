/*
 * Builds candles of the loader's interval from trades. A history request starts a background job
 * that fetches trades in windows of days ending at the requested end date. The window steps back
 * until trades appear, the start date is passed or about 1000 days are covered. The trades are
 * compressed from tick bars into candles and handed to HandleCandles. A new request is needed
 * whenever the last stored bar's day of year differs from the server time's.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraneTro.DataSource;
using BraneTro.DataCommon;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public class TicksCandleLoader : BaseCandleLoader
	{
		public TicksCandleLoader(string cacheName, SecDataHelper secData, Interval interval)
			: base(secData, interval, false)
		{
			CacheName = cacheName;
		}

		protected override string CacheName { get; }
		protected override string WritableName => m_secData.Security.Id;
		protected override bool IsReadyForLoadFromServer => true;
		protected override int SecondsBetweenResets => 10 * 60;

		protected override void SendHistoricDataCommand(DateTime dateTo, DateTime dateFrom, int count, bool reset)
		{
			base.SendHistoricDataCommand(dateTo, dateFrom, count, reset);

			m_isStopLoading = false;
			AppUtils.QueueUserWorkItem(() =>
			{
				Stopwatch swWork = new Stopwatch();
				swWork.Start();
				DateTime to = dateTo;
				// The window is at least 3 days or one day per processor, whichever is larger;
				// daily candles use 21 days and weekly candles 90.
				int days = Math.Max(3, Environment.ProcessorCount);
				if (Interval.Base == DataIntervals.DAYS)
					days = 21;
				if (Interval.Base == DataIntervals.WEEKS)
					days = 90;

				IReadOnlyList<IDataBar> ticks;
				do
				{
					// Only the latest non-empty window survives the loop, because earlier empty
					// results are overwritten rather than merged.
					ticks = GetTrades(to, dateFrom, days);
					to = to.AddDays(-days);
				} while (ticks.Count == 0 && to > dateFrom && (dateTo - to).TotalDays <= 1000);
				if (ticks.Count > 150000)
				{
					NotificationUtils.CheckMemoryAndAlert(m_secData.DataSource, "TicksCandleLoader");
				}
				List<DataBar> bars = BarUtils.CompressTo(ticks, m_interval, Interval.TICKS)
					.Cast<DataBar>().ToList();
				bool hasData = ticks.Count > 0;
				swWork.Stop();
				// A job that finished in under 10 ms is held for 10 ms before its candles are
				// handed off.
				if (swWork.ElapsedMilliseconds < 10)
				{
					Thread.Sleep(10);
				}
				HandleCandles(bars, hasData, !hasData, true);
			}, TaskCreationOptions.LongRunning);
		}

		protected override bool CheckNewRequestNeeded()
		{
			if ((m_data.Count == 0))
				return true;

			var checkDay = m_data.Last().As<DateBar>().Date.DayOfYear;
			var connectable = m_secData.DataSource as IConnectable;
			// Falls back to today's local date when the data source isn't IConnectable.
			var serverTime = connectable?.ServerTime ?? DateTimeUtils.Today;
			return (checkDay != serverTime.DayOfYear);
		}

		protected override bool IsConnected(IConnectable connectable)
		{
			return true;
		}

		private IReadOnlyList<IDataBar> GetTrades(DateTime dateTo, DateTime dateFrom, int days)
		{
			// Clamps the window to at most `days` days before dateTo; for example, dateTo on the
			// 10th with days = 3 gives a start on the 7th.
			if ((dateTo - dateFrom).TotalDays > days)
			{
				dateFrom = dateTo.AddDays(-days);
			}
			IEnumerable<ITrade> trades = m_secData.GetTrades(dateFrom, dateTo);
			// An aggregation list is returned as is, while any other trade sequence is turned into
			// one-tick bars.
			if (trades is TradesAggregationList result)
				return result;

			return trades.Select(trade => trade.ToOneTickBar()).ToList();
		}
	}
}
