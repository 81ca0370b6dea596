/*
 * Merges price bars into coarser bars and maps merged bars back onto the source sequence.
 * Time-based merging goes through CompressTo. It checks that the target period is a whole multiple
 * of the source period, which GetInterval infers when it is not given. It then dispatches to
 * tick-count grouping, to a per-moment pass for tick or second data, or to a calendar or
 * aligned-grid pass that feeds UpdateBar. Volume and price-range merging never let a merged bar
 * cross a calendar day, and volume splitting can also cut one source bar into several. Each merged
 * bar records the first and last source index it covers, and Decompress walks source and merged
 * lists in the same order to give every source position its merged bar.
 */
namespace BraneTro.DataSource
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.Contracts;
	using System.Linq;
	using System.Runtime;

	using BraneTro.Utils;

	/// <summary>
	/// Утилиты для работы с барами.
	/// </summary>
	public static class BarUtils
	{
		/// <summary>
		/// Разделитель размера коллекций при рабате с данными тиков.
		/// </summary>
		public const int ListSizeStep = 1000;

		/// <summary>
		/// Возвращает максимальный интервал у списка баров.
		/// </summary>
		/// <param name="bars">Список баров.</param>
		/// <param name="maxBars">Максимальное количество интервалов до 
		/// считывания интервала по событиям в баре.</param>
		/// <returns>Интервал данных.</returns>
		public static Interval GetInterval(IReadOnlyList<IDateBar> bars, int maxBars = 15)
		{
			if (bars == null)
			{
				throw new ArgumentNullException("bars");
			}

			// A list whose first element is a OneTickDataBar is reported as one tick without
			// looking at any dates.
			if (bars.Count > 0 && bars.First() is OneTickDataBar)
			{
				return new Interval(1, DataIntervals.TICK);
			}

			// res starts at TimeSpan.MaxValue so the first positive gap replaces it; if no
			// positive gap is ever seen it stays MaxValue and the tick branch below is taken.
			var res = TimeSpan.MaxValue;
			var fails = 0;
			var i = 0;
			// Only the tail is sampled, walking backwards: with maxBars 15 and 100 bars the pairs
			// (98,99) down to (84,85) are compared; fewer bars simply give fewer pairs.
			while (i < maxBars && bars.Count - i > 1)
			{
				var index = bars.Count - i - 2;
				var prevBar = bars[index];
				var bar = bars[index + 1];
				var t = bar.Date - prevBar.Date;
				// Zero or negative gaps (equal or out-of-order dates) are counted as failures
				// instead of shrinking the minimum.
				if (t.Ticks <= 0)
				{
					++fails;
				}
				else
				{
					res = new TimeSpan(Math.Min(res.Ticks, t.Ticks));
				}

				i++;
			}

			// More than one bad gap, a smallest gap under one second, or no usable gap at all all
			// make the data count as ticks.
			if (fails > 1 || res.TotalSeconds < 1 || res == TimeSpan.MaxValue)
			{
				// нет корректных интервалов, тики
				return new Interval(1, DataIntervals.TICK);
			}

			// Monthly needs a smallest gap of at least 28 days and the first maxBars bars all
			// dated on the 1st; the count is rounded days over 30, so a 28-day gap gives 1 month
			// and a 91-day gap gives 3.
			if (res.TotalDays >= 28 && bars.Take(maxBars).All(x => x.Date.Day == 1))
			{
				// день кратен месяцу
				return new Interval((int)Math.Round(res.TotalDays / 30), DataIntervals.MONTHS);
			}

			// Whole weeks only: 14 days gives 2 weeks, while 10 days fails here and is reported as
			// 10 days below.
			if (res.TotalDays >= 7 && res.TotalDays % 7 == 0)
			{
				// день кратен неделе
				return new Interval((int)res.TotalDays / 7, DataIntervals.WEEKS);
			}

			// Any whole number of days is kept as days; a gap with a fractional day part falls
			// through to minutes.
			if (res.TotalDays == (int)res.TotalDays)
			{
				// именно день
				return new Interval((int)res.TotalDays, DataIntervals.DAYS);
			}

			// Minutes are not folded into hours: a 90-minute gap gives 90 MINUTE and a 1.5-day gap
			// gives 2160 MINUTE; anything with leftover seconds becomes whole seconds, truncating
			// fractions.
			if (res.TotalMinutes == (int)res.TotalMinutes)
			{
				// именно минуты
				return new Interval((int)res.TotalMinutes, DataIntervals.MINUTE);
			}

			// секунды
			return new Interval((int)res.TotalSeconds, DataIntervals.SECONDS);
		}

		/// <summary>
		/// Возвращает средний интервал в списке баров.
		/// </summary>
		/// <param name="bars">Список баров.</param>
		/// <returns>Интервал данных.</returns>
		public static TimeSpan GetMiddleInterval(IEnumerable<IDateBar> bars)
		{
			if (bars == null)
			{
				throw new ArgumentNullException("bars");
			}

			var allInterval = TimeSpan.Zero;
			var count = 0;
			// Grouping by calendar day leaves out the overnight gap between one day's last bar and
			// the next day's first, so only intraday spacing is averaged; GroupBy keeps the input
			// order inside each group.
			foreach (var gr in bars.GroupBy(item => item.Date.Date))
			{
				var groupBars = gr.ToArray();
				for (var i = 1; i < groupBars.Length; i++)
				{
					allInterval += groupBars[i].Date - groupBars[i - 1].Date;
					count++;
				}
			}

			// Mean of all intraday gaps, rounded to the nearest tick: gaps of 60 s and 120 s give
			// 90 s. An empty list, or one where every day has a single bar, gives TimeSpan.Zero.
			return count > 0 ? TimeSpan.FromTicks((long)Math.Round(allInterval.Ticks / (double)count)) : TimeSpan.Zero;
		}

		/// <summary>
		/// Сжимает в указанный интервал.
		/// </summary>
		/// <typeparam name="T">
		/// Тип бара.
		/// </typeparam>
		/// <param name="bars">
		/// Список исходных баров.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <param name="rtSkipSeconds">
		/// Количество секунд, безопасное для пропуска тиков (в конце интервала),
		/// чтобы не аллоцировать.
		/// </param>
		/// <returns>
		/// Сжатые бары.
		/// </returns>
		public static List<T> CompressTo<T>(
			IReadOnlyList<T> bars,
			Interval interval,
			int rtSkipSeconds)
			where T : class, IBaseBar
		{
			// Allowed target bases for this overload; TICK targets are rejected here, and the
			// source interval is inferred from the bars themselves.
			DataIntervals[] validBases =
			{
				DataIntervals.MONTHS,
				DataIntervals.WEEKS,
				DataIntervals.DAYS,
				DataIntervals.MINUTE,
				DataIntervals.SECONDS
			};

			if (!validBases.Contains(interval.Base))
			{
				throw new InvalidOutputDataIntervalException(interval.Base, validBases);
			}

			// только тайм-фрейм, короче только сжатие в уменьшение интервала
			Interval curInterval = GetInterval(bars);
			// rtSkipSeconds widens to double, and shift, adjustment and asjShift take their
			// default of 0.
			return CompressTo(bars, interval, curInterval, rtSkipSeconds);
		}

		/// <summary>
		/// Сжимает бары по таймфрейму.
		/// </summary>
		/// <typeparam name="T">
		/// Тип бара.
		/// </typeparam>
		/// <param name="bars">
		/// Список исходных баров.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <param name="curInterval">
		/// Текущий интервал баров.
		/// </param>
		/// <param name="rtSkipSeconds">
		/// Количество секунд, безопасное для пропуска тиков (в конце интервала),
		/// чтобы не аллоцировать.
		/// </param>
		/// <param name="shift">
		/// Сдвиг времени.
		/// </param>
		/// <param name="adjustment">
		/// Значение выравнивания.
		/// </param>
		/// <param name="asjShift">
		/// Сдвиг выравнивания.
		/// </param>
		/// <returns>
		/// Коллекция нового типа.
		/// </returns>
		public static List<T> CompressTo<T>(
			IReadOnlyList<T> bars,
			Interval interval,
			Interval curInterval,
			double rtSkipSeconds = 0,
			int shift = 0,
			int adjustment = 0,
			int asjShift = 0)
			where T : class, IBaseBar
		{
			if (bars == null)
			{
				throw new ArgumentNullException("bars");
			}

			// Both the source and the target base must be time bases or TICK; volume and
			// price-range have their own methods.
			DataIntervals[] validBar =
			{
				DataIntervals.MONTHS,
				DataIntervals.WEEKS,
				DataIntervals.DAYS,
				DataIntervals.MINUTE,
				DataIntervals.SECONDS,
				DataIntervals.TICK
			};
			if (!validBar.Contains(interval.Base) || !validBar.Contains(curInterval.Base))
			{
				throw new InvalidIntervalsException(curInterval, interval, validBar);
			}

			// The source base's numeric enum value may not be below the target's. With equal bases
			// the target value must be at least the source value and a whole multiple: 5 minutes
			// to 15 passes, 5 to 12 throws.
			if ((int)curInterval.Base < (int)interval.Base ||
				(curInterval.Base == interval.Base && (interval < curInterval || (interval.Value % curInterval.Value) > 0)))
			{
				throw new InvalidIntervalsException(curInterval, interval, validBar);
			}

			// Tick-count targets are grouped by number of ticks rather than by time.
			if (interval.Base == DataIntervals.TICK)
			{
				return CompressToTicks(bars, interval);
			}

			// Tick sources, and second sources when rtSkipSeconds is positive, take the per-moment
			// pass that also averages closes near the start of each bar; all other sources take
			// CompressFromBars.
			if (curInterval.Base == DataIntervals.TICK || (curInterval.Base == DataIntervals.SECONDS && rtSkipSeconds > 0))
			{
				// сжимаем тики или секунды в тики с исключением секунд в случае rt
				return CompressFromTicks(bars, interval, rtSkipSeconds, shift, adjustment, asjShift);
			}

			// сжимаем бары (не тики)
			return CompressFromBars(bars, interval, curInterval, shift, adjustment, asjShift);
		}

		/// <summary>
		/// Сжимает в объемный бар по указанному объему.
		/// </summary>
		/// <typeparam name="T">
		/// Тип бара.
		/// </typeparam>
		/// <param name="bars">
		/// Список исходных баров.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <param name="curInterval">
		/// Текущий интервал баров.
		/// </param>
		/// <returns>
		/// Сжатые по объему бары.
		/// </returns>
		public static List<T> CompressToVolume<T>(IReadOnlyList<T> bars, Interval interval, Interval curInterval)
		where T : class, IBaseBar
		{
			if (bars == null)
			{
				throw new ArgumentNullException("bars");
			}

			const DataIntervals Base = DataIntervals.VOLUME;
			// Both intervals must be VOLUME and the target a whole multiple, e.g. 100 to 500 gives
			// n = 5 source bars per merged bar.
			if (!(interval.Base == Base && curInterval.Base == Base) ||
				(interval.Value < curInterval.Value) || interval.Value % curInterval.Value != 0)
			{
				throw new InvalidIntervalsException(curInterval, interval, new[] { Base });
			}

			// ToList returns the same bar objects in a new list, not clones, so callers editing
			// them edit the input.
			if (interval.Value == curInterval.Value || bars.Count <= 1)
			{
				return bars.ToList();
			}

			int n = interval.Value / curInterval.Value;
			// Capacity guess: full groups plus one possible short group per distinct day.
			int newBarsCount = bars.Count / n;
			int distinctDays = bars.Select(item => item.Date.Date).Distinct().Count();
			newBarsCount += distinctDays;
			var newBars = new List<T>(newBarsCount);
			// Each outer pass opens a merged bar at i; the inner loop adds up to n-1 more bars but
			// stops at a day change. With n = 3, four bars on one day and two on the next give
			// groups [0..2], [3], [4..5].
			for (var i = 0; i < bars.Count;)
			{
				// Cloning keeps the later Add calls from changing the caller's source bar.
				var newBar = (T)bars[i].Clone();
				newBar.OriginalFirstIndex = newBar.OriginalLastIndex = i;
				var newBarDate = newBar.Date.Date;
				++i;
				for (var j = 1; j < n && i < bars.Count; ++j)
				{
					var bar = bars[i];
					var currentBarDate = bar.Date.Date;
					if (currentBarDate != newBarDate)
					{
						break;
					}

					newBar.Add(bar);
					newBar.OriginalLastIndex = i++;
				}
				
				newBars.Add(newBar);
			}

			return newBars;
		}

		/// <summary>
		/// Сжимает в бары ценового диапазона по указанному объему.
		/// </summary>
		/// <typeparam name="T">
		/// Тип бара.
		/// </typeparam>
		/// <param name="bars">
		/// Список исходных баров.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <param name="curInterval">
		/// Текущий интервал баров.
		/// </param>
		/// <param name="tick">
		/// Шаг цены.
		/// </param>
		/// <returns>
		/// Сжатые по объему бары.
		/// </returns>
		public static List<T> CompressToPriceRange<T>(IReadOnlyList<T> bars, Interval interval, Interval curInterval, double tick)
		where T : class, IBaseBar
		{
			if (bars == null)
			{
				throw new ArgumentNullException("bars");
			}

			const DataIntervals Base = DataIntervals.PRICERANGE;
			// Unlike volume, the target value here need not be a multiple of the source value.
			if (!(interval.Base == Base && curInterval.Base == Base) ||
				(interval.Value < curInterval.Value))
			{
				throw new InvalidIntervalsException(curInterval, interval, new[] { Base });
			}

			// A zero or negative price step would make the range-in-steps division meaningless, so
			// it is refused.
			if (tick <= 0)
			{
				throw new ArgumentOutOfRangeException("tick");
			}

			// Same shortcut as volume: the original bar objects come back in a new list.
			if (interval.Value == curInterval.Value || bars.Count <= 1)
			{
				return bars.ToList();
			}

			List<T> newBars = new List<T>();

			// i is not advanced by the outer loop; the inner loop leaves it on the first bar that
			// did not fit, so that bar opens the next merged bar.
			for (var i = 0; i < bars.Count;)
			{
				var newBar = (T)bars[i].Clone();
				newBar.OriginalFirstIndex = newBar.OriginalLastIndex = i;
				var newBarDate = newBar.Date.Date;
				++i;
				for (; i < bars.Count; ++i)
				{
					var bar = bars[i];
					var currentBarDate = bar.Date.Date;
					if (currentBarDate != newBarDate)
					{
						break;
					}

					var low = Math.Min(newBar.Low, bar.Low);
					var high = Math.Max(newBar.High, bar.High);
					// Range of the merged bar if this bar were added, measured in price steps.
					var barValue = (high - low) / tick;
					// With tick 0.25 and a value of 8, a combined range of 2.0 gives 8 and is
					// still merged; 2.25 gives 9 and ends the bar. The check is strict, so a range
					// exactly equal to the value is kept.
					if (barValue > interval.Value)
					{
						break;
					}

					newBar.Add(bar);
					newBar.OriginalLastIndex = i;
				}

				newBars.Add(newBar);
			}

			return newBars;
		}

		/// <summary>
		/// Сжатие в тики.
		/// </summary>
		/// <typeparam name="T">
		/// Тип данных.
		/// </typeparam>
		/// <param name="bars">
		/// Исходные данные.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <returns>
		/// Новый интервал.
		/// </returns>
		private static List<T> CompressToTicks<T>(IReadOnlyList<T> bars, Interval interval) where T : class, IBaseBar
		{
			T newBar = null;
			// Capacity is rounded up to a multiple of ListSizeStep: 25000 bars at 5 ticks give
			// ((25 / 5) + 1) * 1000 = 6000.
			List<T> newBars = new List<T>(((bars.Count / ListSizeStep) / interval.Value + 1) * ListSizeStep);
			var originalFirstIndex = 0;
			for (var i = 0; i < bars.Count; ++i)
			{
				var b = bars[i];
				var newBarCandidate = (T)b.Clone();
				// Every candidate's date is aligned with AlignTradeDate before use, so the merged
				// bar opens with its first source bar's aligned date.
				newBarCandidate.Date = interval.AlignTradeDate(b.Date);
				// A new bar starts when none exists yet or when the open bar's TicksCount equals
				// interval.Value; the finished bar is stored only then, and the last one after the
				// loop.
				if (newBar == null || newBar.TicksCount == interval.Value)
				{
					if (newBar != null)
					{
						newBars.Add(newBar);
					}

					newBar = newBarCandidate;
					newBar.OriginalFirstIndex = newBar.OriginalLastIndex = i;
				}
				else
				{
					newBar.Add(newBarCandidate);
					newBar.OriginalLastIndex = i;
				}
			}

			if (newBar != null)
			{
				newBars.Add(newBar);
			}

			return newBars;
		}

		/// <summary>
		/// Сжимает в объемный бар по указанному объему.
		/// </summary>
		/// <param name="bars">
		/// Список исходных баров.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <returns>
		/// Сжатые по объему бары.
		/// </returns>
		public static List<IDataBar> CompressToVolume(IReadOnlyList<IDataBar> bars, Interval interval)
		{
			if (bars == null)
			{
				throw new ArgumentNullException("bars");
			}

			if (interval.Base != DataIntervals.VOLUME)
			{
				throw new InvalidOutputDataIntervalException(interval.Base, new[] { DataIntervals.VOLUME });
			}

			if (bars.Count == 0)
			{
				return new List<IDataBar>();
			}

			// A single bar, or bars that all fall on one calendar day, go straight to the intraday
			// splitter.
			if (bars.Count == 1 || bars.Select(item => item.Date.Date).Distinct().Count() == 1)
			{
				return CompressIntradayToVolumes(bars, interval);
			}

			// Otherwise each day is split on its own, so no volume bar spans midnight, and days
			// are joined in first-appearance order.
			var newBars =
				bars.GroupBy(bar => bar.Date.Date).SelectMany(groupedBars => CompressIntradayToVolumes(groupedBars.ToArray(), interval)).ToList();
			double barsVolume = bars.Sum(item => item.Volume);
			double newBarsVolume = newBars.Sum(item => item.Volume);
			// Volume is only redistributed, never created or lost, so the totals must agree within
			// 1e-3.
			Contract.Assert(Math.Abs(barsVolume - newBarsVolume) < 1e-3, "Math.Abs(barsVolume - newBarsVolume) < 1e-3");
			return newBars;
		}

		/// <summary>
		/// Сжимает в объемный бар по указанному объему
		/// бары, построенные на внутридневном таймфрейме.
		/// </summary>
		/// <param name="bars">
		/// Список исходных баров.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <returns>
		/// Сжатые по объему бары.
		/// </returns>
		public static List<IDataBar> CompressIntradayToVolumes(IReadOnlyList<IDataBar> bars, Interval interval)
		{
			if (bars == null)
			{
				throw new ArgumentNullException("bars");
			}

			if (interval.Base != DataIntervals.VOLUME)
			{
				throw new InvalidOutputDataIntervalException(interval.Base, new[] { DataIntervals.VOLUME });
			}

			// The whole block's volume decides how many bars will be produced.
			double blockVolume = bars.Sum(item => item.Volume);

			// A block with zero total volume gives no bars at all.
			if (DoubleUtil.IsZero(blockVolume))
			{
				return new List<IDataBar>();
			}

			// If everything fits in one bar, that bar spans all inputs and carries the real total,
			// which may be less than interval.Value.
			if (blockVolume <= interval.Value)
			{
				return new List<IDataBar> { CreateVolumeBar(bars, blockVolume, 0, bars.Count - 1) };
			}

			int newBarsCount;

			try
			{
				// The checked cast throws OverflowException when the quotient exceeds int range;
				// that case is logged and yields an empty list. Example: 370 / 100 gives 3, and
				// the leftover 70 makes it 4.
				newBarsCount = checked((int)(blockVolume / interval.Value));
				if (!DoubleUtil.IsZero(blockVolume % interval.Value))
				{
					newBarsCount = checked(newBarsCount + 1);
				}
			}
			catch (OverflowException ex)
			{
				if (Logging.On)
				{
					Logging.Exception(Logging.DataSource, "CompressIntradayToVolumes", ex);
				}

				return new List<IDataBar>();
			}

			try
			{
				// remainder is how much of bars[index] earlier output bars have already used, so
				// bar.Volume - remainder is what is still free in it.
				var newBars = new List<IDataBar>(newBarsCount);

				// индекс бара, с которого сжимаем первую часть для нового бара
				var index = 0;

				// хвост от предыдущего бара
				var remainder = 0.0;

				// Trace with interval 100 and volumes [250, 30, 90]: bar 0 yields 100, then 100
				// (remainder 200); then 50 left plus 30 plus 90 overshoots, giving [0..2] at 100
				// with 20 of bar 2 used; finally bar 2's 70 gives the last bar.
				for (var i = 0; i < newBarsCount && index < bars.Count; ++i)
				{
					var bar = bars[index];
					var barVolume = bar.Volume - remainder;

					DataBar newBar = null;
					// The free part exactly fills one bar, so this source bar is finished and the
					// next one starts fresh.
					if (DoubleUtil.AreClose(barVolume, interval.Value))
					{
						newBar = CreateVolumeBar(bars, interval.Value, index, index);
						index++;
						remainder = 0.0;
					}
					else if (barVolume > interval.Value)
					{
						// A large bar is cut into a full slice; index stays put and remainder
						// grows, so the next pass takes the next slice of the same bar.
						newBar = CreateVolumeBar(bars, interval.Value, index, index);
						// remainder accumulates across slices of one bar: 250 gives 100, then 200,
						// after which only 50 is free.
						remainder += interval.Value;
					}
					else if (barVolume < interval.Value)
					{
						// Too little is left, so following bars are pulled in until a full bar's
						// volume is reached or the list ends.
						var loFirstIndex = index;
						while (barVolume < interval.Value && index < bars.Count - 1)
						{
							index++;
							bar = bars[index];
							barVolume += bar.Volume;
						}

						// At the end of the list a short final bar is built with the actual
						// volume; otherwise the bar is capped at exactly interval.Value.
						newBar = CreateVolumeBar(bars, barVolume < interval.Value ? barVolume : interval.Value, loFirstIndex, index);
						if (barVolume > interval.Value)
						{
							// On overshoot, remainder becomes the part of the last bar used here,
							// e.g. 90 - (170 - 100) = 20, and index stays on that bar.
							remainder = bar.Volume - (barVolume - interval.Value);
						}
						else if (DoubleUtil.AreClose(barVolume, interval.Value))
						{
							// An exact fill finishes the last pulled-in bar, so the next pass
							// starts after it.
							index++;
							remainder = 0.0;
						}
					}

					newBars.Add(newBar);
				}

				return newBars;
			}
			catch (OutOfMemoryException ex)
			{
				// An allocation failure for the result list is logged and gives an empty list
				// instead of throwing.
				if (Logging.On)
				{
					Logging.Exception(Logging.DataSource, "CompressIntradayToVolumes", ex);
				}


				return new List<IDataBar>();
			}
		}

		/// <summary>
		/// Создает объемный бар из исходных.
		/// </summary>
		/// <param name="bars">Исходные бары при нормальном времени бара в старшей части.</param>
		/// <param name="volume">Объем сжатого бара.</param>
		/// <param name="firstIndex">Индекс первого бара с учетом относительности.</param>
		/// <param name="lastIndex">Индекс последнего бара с учетом относительности.</param>
		/// <returns>Созданный бар.</returns>
		private static DataBar CreateVolumeBar(IReadOnlyList<IDataBar> bars, double volume, int firstIndex, int lastIndex)
		{
			// Open, date and FirstTradeId come from the first bar and Close and Interest from the
			// last, so a split bar appears with its full prices in every slice.
			IDataBar firstBar = bars[firstIndex];
			IDataBar lastBar = bars[lastIndex];

			// High and low cover every source bar in the range, even bars that are only partly
			// used.
			GetLowHigh(bars, firstIndex, lastIndex, out double low, out double high);
			// The volume comes from the caller rather than from summing sources, because source
			// bars may be split across several output bars.
			return new DataBar(
				firstBar.Date,
				firstBar.Open,
				high,
				low,
				lastBar.Close,
				volume,
				lastBar.Interest,
				firstBar.FirstTradeId);
		}

		/// <summary>
		/// Возвращает минимум и максимум в списке баров.
		/// </summary>
		/// <param name="bars">Бары с нормальным временем в старшем разряде.</param>
		/// <param name="firstIndex">Начальный индекс для вычислений.</param>
		/// <param name="lastIndex">Конечный индекс для вычислений.</param>
		/// <param name="low">Минимум в интервале.</param>
		/// <param name="high">Максимум в интервале.</param>
		private static void GetLowHigh(IReadOnlyList<IDataBar> bars, int firstIndex, int lastIndex, out double low, out double high)
		{
			// Starting at the opposite extremes lets the first bar set both values; an empty range
			// leaves MaxValue and MinValue unchanged.
			low = double.MaxValue;
			high = double.MinValue;

			for (var index = firstIndex; index <= lastIndex; ++index)
			{
				IDataBar bar = bars[index];
				low = Math.Min(low, bar.Low);
				high = Math.Max(high, bar.High);
			}
		}

		/// <summary>
		/// Сжимает в объемный бар по указанному объему.
		/// </summary>
		/// <param name="bar">
		/// Исходный бар.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <returns>
		/// Сжатые по объему бары.
		/// </returns>
		public static List<IDataBar> CompressToVolume(IDataBar bar, Interval interval)
		{
			if (bar == null)
			{
				throw new ArgumentNullException("bar");
			}

			if (interval.Base != DataIntervals.VOLUME)
			{
				throw new InvalidOutputDataIntervalException(interval.Base, new[] { DataIntervals.VOLUME });
			}

			// Volume 250 with interval 100 gives count 2 and mod 50, so the bars are 100, 100 and
			// 50, each copying the source bar's full OHLC.
			int count = (int)(bar.Volume / interval.Value);
			int capacity = count;
			double mod = bar.Volume % interval.Value;
			if (!DoubleUtil.IsZero(mod))
			{
				++capacity;
			}

			List<IDataBar> result = new List<IDataBar>(capacity);

			for (var i = 0; i < count; ++i)
			{
				result.Add(CreateVolumeBar(bar, interval.Value));
			}

			// The leftover bar is added only when the remainder is not zero.
			if (!DoubleUtil.IsZero(mod))
			{
				result.Add(CreateVolumeBar(bar, mod));
			}

			return result;
		}

		/// <summary>
		/// Создает объемный бар из исходного.
		/// </summary>
		/// <param name="bar">Исходный бар.</param>
		/// <param name="volume">Объем сжатого бара.</param>
		/// <returns>Созданный бар.</returns>
		private static DataBar CreateVolumeBar(IDataBar bar, double volume)
		{
			return new DataBar(bar.Date, bar.Open, bar.High, bar.Low, bar.Close, volume, bar.Interest, bar.FirstTradeId);
		}

		/// <summary>
		/// Сжимает в баров ценового диапазона с учетом дня
		/// </summary>
		/// <param name="bars">
		/// Список исходных баров.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <param name="tick">
		/// Шаг цены.
		/// </param>
		/// <returns>
		/// Сжатые по объему бары.
		/// </returns>
		public static List<IDataBar> CompressToPriceRange(IReadOnlyList<IDataBar> bars, Interval interval, double tick)
		{
			if (bars == null)
			{
				throw new ArgumentNullException("bars");
			}

			if (interval.Base != DataIntervals.PRICERANGE)
			{
				throw new InvalidOutputDataIntervalException(interval.Base, new[] { DataIntervals.PRICERANGE });
			}

			if (tick <= 0)
			{
				throw new ArgumentOutOfRangeException("tick");
			}

			// The result may have fewer bars than the input, because bars that fit are merged into
			// the open one.
			var newBars = new List<IDataBar>();

			IDataBar lastInsertedBar = null;
			for (var i = 0; i < bars.Count; i++)
			{
				var bar = bars[i];
				// No bar is open: a bar that fits within the range on its own is cloned and kept
				// open for merging; a wider bar is stored alone and leaves nothing open.
				if (lastInsertedBar == null)
				{
					var barValue = (bar.High - bar.Low) / tick;
					// LessThanOrClose also accepts ranges just above the limit by rounding error,
					// while the generic overload uses a strict greater-than test.
					if (DoubleUtil.LessThanOrClose(barValue, interval.Value))
					{
						newBars.Add(lastInsertedBar = (IDataBar)bar.Clone());
					}
					else
					{
						newBars.Add((IDataBar)bar.Clone());
					}
				}
				else
				{
					var lastBarDate = lastInsertedBar.Date.Date;
					var barDate = bar.Date.Date;
					// A day change closes the open bar, and i-- makes the loop look at the same
					// bar again with nothing open.
					if (lastBarDate != barDate)
					{
						lastInsertedBar = null;
						i--;     // костыль, чтобы перепройти этот бар
						continue;
					}

					// Range in steps if this bar joined the open one: with tick 1 and value 5,
					// lows 10, 9 and highs 12, 14 give 5, which still merges.
					var low = Math.Min(lastInsertedBar.Low, bar.Low);
					var high = Math.Max(lastInsertedBar.High, bar.High);
					var barValue = (high - low) / tick;
					if (DoubleUtil.LessThanOrClose(barValue, interval.Value))
					{
						lastInsertedBar.Add(bar);
					}
					else
					{
						// A bar that would widen the range too far closes the open bar and is then
						// processed again to start a new one.
						lastInsertedBar = null;
						i--;
						continue;
					}
				}
			}

			// Every source bar goes into exactly one output bar, so the totals must match within
			// 1e-3.
			double barsVolume = bars.Sum(item => item.Volume);
			double newBarsVolume = newBars.Sum(item => item.Volume);
			Contract.Assert(Math.Abs(barsVolume - newBarsVolume) < 1e-3, "Math.Abs(barsVolume - newBarsVolume) < 1e-3");
			return newBars;
		}

		/// <summary>
		/// Сжатие баров.
		/// </summary>
		/// <typeparam name="T">
		/// Тип бара.
		/// </typeparam>
		/// <param name="bars">
		/// Исходный список баров.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <param name="curInterval">
		/// Текущий интервал баров.
		/// </param>
		/// <param name="shift">
		/// Сдвиг для бара в мс.
		/// </param>
		/// <param name="adjustment">
		/// Выравнивание бара.
		/// </param>
		/// <param name="asjShift">
		/// Сдвиг для выравнивания.
		/// </param>
		/// <returns>
		/// Новый список баров.
		/// </returns>
		private static List<T> CompressFromBars<T>(
			IReadOnlyList<T> bars,
			Interval interval, Interval curInterval,
			int shift, int adjustment, int asjShift)
			where T : class, IBaseBar
		{
			// n, the number of source bars per new bar, sizes the list only; both minute counts
			// are clamped to at least 1 so tick sources do not divide by zero.
			int n = (int)Math.Max(1.0, interval.ToMinutes() / Math.Max(1.0, curInterval.ToMinutes()));
			var newBars = new List<T>((((bars.Count / n) / ListSizeStep) + 1) * ListSizeStep);

			// список баров нового таймфрейма

			// собираемый бар нового таймфрейма
			var nbar = (T)null;
			if (interval.Base == DataIntervals.MONTHS)
			{
				for (var i = 0; i < bars.Count; i++)
				{
					var bar = bars[i];
					// Months counted from year 1, zero-based: year Y, month M gives (Y-1)*12 +
					// M-1.
					var numberMonth = ((bar.Date.Year - 1) * 12) + bar.Date.Month - 1;
					// Rounds down to the start of an interval on a grid that starts at year 1, so
					// a 5-month interval does not restart each January.
					var numberInterval = numberMonth / interval.Value * interval.Value;
					// The grid start relative to January of the bar's year may be negative, and
					// AddMonths then moves into the previous year.
					var numberIntervalAddYear = numberInterval - ((bar.Date.Year - 1) * 12);
					var alignmentDate = new DateTime(bar.Date.Year, 1, 1).AddMonths(numberIntervalAddYear + shift);
					// The period start's ticks are the grouping key; UpdateBar closes the open bar
					// when the key changes.
					UpdateBar(bar, alignmentDate.Date.Ticks, i, ref nbar, newBars);
				}

				if (nbar != null)
				{
					newBars.Add(nbar);
				}
			}
			else
			{
				// Момент в тиках
				var longTicksValue = interval.GetShift().Ticks;
				// longTicksValue comes from interval.GetShift() and is scaled by interval.Value
				// for the period length and by shift for the offset.
				long curMoment = longTicksValue * interval.Value;
				long shiftMoment = longTicksValue * shift;

				// Смещение в тиках
				var adjValue = longTicksValue * Math.Max(interval.Value, adjustment);
				var asjShiftValue = longTicksValue * asjShift;
				for (var i = 0; i < bars.Count; ++i)
				{
					var bar = bars[i];

					// высчитываем дату для этого бара
					var higherPartOfDate = (bar.Ticks / adjValue * adjValue) + asjShiftValue;
					// With one-minute units, Value 15 and no shifts, a bar at 10:37 maps to 10:30.
					// With adjustment 60, higher is 10:00 and the moment is still 10:30; asjShift
					// 5 moves it to 10:05 + 30 = 10:35.
					var moment = higherPartOfDate + (((bar.Ticks - higherPartOfDate) / curMoment * curMoment) + shiftMoment);
					// If the offsets push the moment past the bar's own time, e.g. 10:35 for a bar
					// at 10:32, one period is stepped back to 10:20, so a bar never starts after
					// its first source bar.
					if (bar.Ticks < moment)
					{
						moment -= curMoment;
					}

					UpdateBar(bar, moment, i, ref nbar, newBars);
				}

				if (nbar != null)
				{
					newBars.Add(nbar);
				}
			}

			// Calls to CheckDataForInterval are compiled in only when DEBUG is defined.
			CheckDataForInterval(interval, shift, newBars);

			return newBars;
		}

		/// <summary>
		/// Сжимает бары в тики.
		/// </summary>
		/// <typeparam name="T">
		/// Тип бара.
		/// </typeparam>
		/// <param name="bars">
		/// Исходный список баров.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <param name="shift">
		/// Сдвиг для бара в мс.
		/// </param>
		/// <param name="adjustment">
		/// Выравнивание бара.
		/// </param>
		/// <param name="asjShift">
		/// Сдвиг для выравнивания.
		/// </param>
		/// <param name="rtSkipSeconds">
		/// Секунды, которые могут быть пропущены при аллокации.
		/// </param>
		/// <returns>
		/// Новый список баров.
		/// </returns>
		public static List<T> CompressFromTicks<T>(
			IReadOnlyList<T> bars,
			Interval interval,
			double rtSkipSeconds = 0,
			int shift = 0,
			int adjustment = 0,
			int asjShift = 0)
			where T : class, IBaseBar
		{
			// Weeks and months need calendar alignment, so they go through the bar path with a
			// tick source interval.
			if (interval.Base == DataIntervals.WEEKS || interval.Base == DataIntervals.MONTHS)
			{
				return CompressFromBars(bars, interval, Interval.TICKS, shift, adjustment, asjShift);
			}

			// Момент в тиках
			var longTicksValue = interval.GetShift().Ticks;
			// Same moment grid as CompressFromBars: period length, shift offset and an alignment
			// grid of max(Value, adjustment) units.
			long curMoment = longTicksValue * interval.Value;
			long shiftMoment = longTicksValue * shift;

			// Смещение в тиках
			// если adjustment == 0, нам не нужно его учитывать
			var adjValue = longTicksValue * Math.Max(interval.Value, adjustment);
			var asjShiftValue = longTicksValue * asjShift;

			// список баров нового таймфрейма
			// собираемый бар нового таймфрейма
			var nbar = (T)null;

			// sum and skippedCount collect closes of bars merged in the first rtSkipSeconds
			// seconds of each period, reset for every new bar.
			double sum = 0;
			var skippedCount = 0;

			// The capacity estimate expects about 60% of the periods between the first and last
			// bar to hold data; for 1000 bars or fewer a single step is used.
			var listProcessingCount = ListSizeStep;
			if (bars.Count > ListSizeStep)
			{
				DateTime minDate = bars[0].Date;
				DateTime maxDate = bars[bars.Count - 1].Date;
				// A 10-hour span with 60-second periods gives 36000 / 60 * 0.6 = 360, rounded up
				// below to a capacity of 1000. Only the first and last dates are read, so the
				// input is assumed sorted.
				listProcessingCount = Math.Max(1, (int)((maxDate - minDate).TotalSeconds / interval.Shift.TotalSeconds * 0.6));
			}

			var newBars = new List<T>(((listProcessingCount / ListSizeStep) + 1) * ListSizeStep);
			for (var i = 0; i < bars.Count; ++i)
			{
				var b = bars[i];

				// высчитываем дату для этого бара
				var higherPartOfDate = (b.Ticks / adjValue * adjValue) + asjShiftValue;
				// Same alignment as CompressFromBars: floor to the grid, add the shift, step back
				// a period if that overshoots the bar.
				var moment = higherPartOfDate + (((b.Ticks - higherPartOfDate) / curMoment * curMoment) + shiftMoment);
				if (b.Ticks < moment)
				{
					moment -= curMoment;
				}

				var cur = new DateTime(moment);

				// если нового бара вообще нет, либо текущая дата нового бара меньше старой
				if (nbar == null || nbar.Date < cur)
				{
					// текущий новый существует, то добавляем его в список нового таймфрейма
					// (текущий новый больше не будет использован)
					if (nbar != null)
					{
						// The average of the recorded closes goes to PotensialOpen only for bars
						// that are BaseBar instances; closes 10, 11 and 12 give 11.
						if (skippedCount > 0)
						{
							var barWithBorders = nbar as BaseBar;
							if (barWithBorders != null)
							{
								barWithBorders.PotensialOpen = sum / skippedCount;
							}
						}

						// Stored bars are final: later source bars always go to a newer bar.
						newBars.Add(nbar);
						sum = 0;
						skippedCount = 0;
					}

					// делаем текущий новый бар
					nbar = (T)b.Clone();

					// выравниваем дату нового бара
					nbar.Date = cur;
					// A source bar whose moment is earlier than the open bar's date matches
					// neither branch and is not added anywhere.
					nbar.OriginalFirstIndex = nbar.OriginalLastIndex = i;
				}
				else if (nbar.Date == cur)
				{
					// Only bars merged within the first rtSkipSeconds seconds after the period
					// start count; with rtSkipSeconds 0 none do. The bar that opened the period is
					// not counted.
					if ((b.Date - cur).TotalSeconds < rtSkipSeconds)
					{
						sum += b.Close;
						skippedCount++;
					}

					nbar.Add(b);
					nbar.OriginalLastIndex = i;
				}
			}

			// The last bar is stored without a PotensialOpen value.
			if (nbar != null)
			{
				// что-то осталось у нового, добавляем
				newBars.Add(nbar);
			}

			CheckDataForInterval(interval, shift, newBars);

			// EndNoGCRegion throws when no such region is active, so it is called only when the
			// latency mode shows a caller started one.
			if (GCSettings.LatencyMode == GCLatencyMode.NoGCRegion)
			{
				GC.EndNoGCRegion();
			}

			return newBars;
		}

		/// <summary>
		/// Проверяет данные в баре на соответствие интервалов
		/// </summary>
		/// <typeparam name="T">
		/// Тип бара.
		/// </typeparam>
		/// <param name="interval">
		/// Интервал.
		/// </param>
		/// <param name="shift">
		/// Сдвиг времени данного интервала.
		/// </param>
		/// <param name="newBars">
		/// Новые бары для проверки.
		/// </param>
		[Conditional("DEBUG")]
		public static void CheckDataForInterval<T>(Interval interval, int shift, IReadOnlyCollection<T> newBars) where T : class, IBaseBar
		{
			// Only pure time grids are checked: price-range and volume bases, shifts that are not
			// a multiple of Value, and periods that do not divide a day evenly return at once.
			if (interval.Base == DataIntervals.PRICERANGE ||
				interval.Base == DataIntervals.VOLUME ||
				shift % interval.Value != 0 ||
				TimeSpan.TicksPerDay % interval.Shift.Ticks != 0)
			{
				return;
			}

			if (newBars == null)
			{
				throw new ArgumentNullException("newBars");
			}

			if (newBars.Count <= 1)
			{
				return;
			}

			// Only the first ten bars are sampled, keeping debug runs cheap on long lists.
			foreach (T b in newBars.Take(10))
			{
				var alignedDate = interval.AlignDate(b.Date).AddTicks(((interval.GetShift().Ticks * shift) % interval.Value));

				if (b.Date != alignedDate)
				{
					var message =
						string.Format(
							"Invalid interval. Interval:{0}; b.Date:{1:yyyy-MM-dd HH:mm:ss.fff}; alignedDate:{2:yyyy-MM-dd HH:mm:ss.fff}",
							interval,
							b.Date,
							alignedDate);
					// Debug.Assert reports the bar and expected dates; in release builds the whole
					// method is skipped.
					Debug.Assert(b.Date == alignedDate, message);
				}
			}
		}

		/// <summary>
		/// Декомпрессит бары.
		/// </summary>
		/// <typeparam name="T">
		/// Тип исходных баров.
		/// </typeparam>
		/// <typeparam name="TK">
		/// Тип результирующего списка.
		/// </typeparam>
		/// <param name="originalBars">
		/// Исходный список баров.
		/// </param>
		/// <param name="curInterval">
		/// Текущий интервал исходного списка баров.
		/// </param>
		/// <param name="bars">
		/// Сжатый список баров.
		/// </param>
		/// <param name="interval">
		/// Новый интервал.
		/// </param>
		/// <param name="compressedBars">
		/// Исходный список баров в сжатом виде.
		/// </param>
		/// <param name="method">
		/// Метод декомпрессии.
		/// </param>
		/// <param name="mm">
		/// Менеджер памяти.
		/// </param>
		/// <returns>
		/// Декомпрессированный список баров.
		/// </returns>
		public static IList<TK> Decompress<T, TK>(
			IReadOnlyList<T> originalBars,
			Interval curInterval,
			IReadOnlyList<TK> bars,
			Interval interval,
			IReadOnlyList<T> compressedBars,
			DecompressMethod method,
			IMemoryManagement mm = null)
			where T : class, IBaseBar
		{
			if (originalBars == null)
			{
				throw new ArgumentNullException("originalBars");
			}

			if (bars == null)
			{
				throw new ArgumentNullException("bars");
			}

			// The result always has one entry per original bar, each pointing to a merged bar from
			// bars.
			var originalBarsCount = originalBars.Count;
			// Time and tick intervals map by timestamps; volume and price-range map by position
			// and date below.
			if (interval.Base.IsTicksOrMore() && curInterval.Base.IsTicksOrMore())
			{
				// Without a supplied merged list one is built with default shifts, so supplied
				// lists must be aligned the same way as bars.
				if (compressedBars == null)
				{
					// сжатый список передан не был, сформируем его
					compressedBars = CompressTo(originalBars, interval, curInterval);
				}

				// An array from the memory manager is used when given, otherwise a new one; it
				// must hold at least originalBarsCount items.
				TK[] newBars = mm != null ? mm.GetArray<TK>(originalBarsCount) : null;
				if (newBars == null)
				{
					newBars = new TK[originalBarsCount];
				}

				var shiftDelta = interval.Shift;
				long shift = 0;

				// shift controls when a source bar moves to the next merged bar. With 5-minute
				// sources and 15-minute merged bars at 10:00 and 10:15, Method2 maps 10:15 to the
				// second bar, Method1 (shift 10 minutes) only from 10:25, and Method3 (shift 15
				// minutes) only from 10:30.
				switch (method)
				{
					case DecompressMethod.Method1:
						shift = (shiftDelta - curInterval.Shift).Ticks;
						break;
					case DecompressMethod.Method2:
						break;
					case DecompressMethod.Method3:
						shift = shiftDelta.Ticks;
						break;
				}

				// j is the current merged index and starts before the first one; int64Date holds
				// the start of merged bar j+1, so the first source bar always advances j.
				int j = -1;
				// For tick targets, every method except Method2 maps to the merged bar before the
				// matched one, clamped at 0.
				var addition = (interval.Base == DataIntervals.TICK) && (method != DecompressMethod.Method2) ? -1 : 0;

				long int64Date = 0;
				for (var i = 0; i < originalBars.Count; i++)
				{
					var originalBar = originalBars[i];
					// Advances through merged bars until the next one starts later than this
					// source bar minus shift; j never passes bars.Count - 1.
					while (originalBar.Ticks >= int64Date + shift && j < bars.Count - 1)
					{
						// At the end the last merged start is read again, so remaining source bars
						// stay on the last merged bar.
						var nextBarIndex = Math.Min(++j + 1, compressedBars.Count - 1);
						int64Date = compressedBars[nextBarIndex].Ticks;
						// Month lengths differ, so for monthly bars shift is recomputed from the
						// next merged bar's date.
						if (interval.Base == DataIntervals.MONTHS)
						{
							switch (method)
							{
								case DecompressMethod.Method1:
									shift = interval.GetShift(new DateTime(int64Date)).Ticks;
									shift -= curInterval.Shift.Ticks;
									break;
								case DecompressMethod.Method3:
									shift = interval.GetShift(new DateTime(int64Date)).Ticks;
									break;
							}
						}
					}

					newBars[i] = bars[Math.Max(j + addition, 0)];
				}

				return newBars;
			}

			// Volume mapping repeats the per-day grouping of the generic CompressToVolume, so the
			// merged list must come from that grouping with the same n.
			if (interval.Base == DataIntervals.VOLUME || curInterval.Base == DataIntervals.VOLUME)
			{
				if (compressedBars == null)
				{
					throw new ArgumentNullException("compressedBars");
				}

				if (interval.Value < curInterval.Value)
				{
					throw new InvalidOperationException("interval.Value < curInterval.Value");
				}

				if (interval.Value % curInterval.Value != 0)
				{
					throw new InvalidOperationException("interval.Value % curInterval.Value != 0");
				}

				// bars and compressedBars must be parallel, one value per merged bar.
				if (bars.Count != compressedBars.Count)
				{
					throw new InvalidOperationException("bars.Count != compressedBars.Count");
				}

				// Both lists must cover the same calendar days in the same order, checked one day
				// at a time below.
				var originalDates =
					originalBars.Select(item => item.Date.Date).Distinct().ToArray();
				var compressedDates =
					compressedBars.Select(item => item.Date.Date).Distinct().ToArray();

				if (originalDates.Length != compressedDates.Length)
				{
					throw new InvalidOperationException("originalDates.Length != compressedDates.Length");
				}

				for (var i = 0; i < originalDates.Length; ++i)
				{
					if (originalDates[i] != compressedDates[i])
					{
						throw new InvalidOperationException("originalDates[i] != compressedDates[i]");
					}
				}

				// With equal values, or at most one bar, merging did nothing, so bars map one to
				// one.
				if (interval.Value == curInterval.Value || originalBars.Count <= 1)
				{
					if (originalBars.Count != bars.Count)
					{
						throw new InvalidOperationException("(interval.Value == curInterval.Value || originalBars.Count <= 1) && originalBars.Count != bars.Count");
					}

					return bars.ToList();
				}

				var n = interval.Value / curInterval.Value;

				TK[] newBars = mm != null ? mm.GetArray<TK>(originalBarsCount) : null;
				if (newBars == null)
				{
					newBars = new TK[originalBarsCount];
				}

				// sp moves to the next merged bar after each pass; each pass assigns up to n
				// source bars of that merged bar's day, stopping early at a day change just as
				// merging did.
				for (int k = 0, sp = 0; k < originalBars.Count; ++sp)
				{
					var compressedBarDate = compressedBars[sp].Date.Date;
					var ohlcBar = bars[sp];
					for (var j = 0; j < n && k < originalBars.Count; ++j)
					{
						var date = originalBars[k].Date.Date;
						if (date != compressedBarDate)
						{
							break;
						}

						newBars[k++] = ohlcBar;
					}
				}

				return newBars;
			}

			// Price-range bars vary in size, so mapping goes by comparing timestamps with the
			// merged starts instead of fixed counts.
			if (interval.Base == DataIntervals.PRICERANGE || curInterval.Base == DataIntervals.PRICERANGE)
			{
				if (compressedBars == null)
				{
					throw new ArgumentNullException("compressedBars");
				}

				if (interval.Value < curInterval.Value)
				{
					throw new InvalidOperationException("interval.Value < curInterval.Value");
				}

				if (bars.Count != compressedBars.Count)
				{
					throw new InvalidOperationException("bars.Count != compressedBars.Count");
				}

				var originalDates =
					originalBars.Select(item => item.Date.Date).Distinct().ToArray();
				var compressedDates =
					compressedBars.Select(item => item.Date.Date).Distinct().ToArray();

				if (originalDates.Length != compressedDates.Length)
				{
					throw new InvalidOperationException("originalDates.Length != compressedDates.Length");
				}

				for (var i = 0; i < originalDates.Length; ++i)
				{
					if (originalDates[i] != compressedDates[i])
					{
						throw new InvalidOperationException("originalDates[i] != compressedDates[i]");
					}
				}

				if (interval.Value == curInterval.Value || originalBars.Count <= 1)
				{
					if (originalBars.Count != bars.Count)
					{
						throw new InvalidOperationException("(interval.Value == curInterval.Value || originalBars.Count <= 1) && originalBars.Count != bars.Count");
					}

					return bars.ToList();
				}

				TK[] newBars = mm != null ? mm.GetArray<TK>(originalBarsCount) : null;
				if (newBars == null)
				{
					newBars = new TK[originalBarsCount];
				}

				// j is how many merged bars ahead the boundary is read: Method2 uses the next
				// bar's start, so each source bar gets its own merged bar; Method1 uses the one
				// after, so results lag by one merged bar. Other methods throw.
				int j;
				switch (method)
				{
					case DecompressMethod.Method1:
						j = 2;
						break;
					case DecompressMethod.Method2:
						j = 1;
						break;
					default:
						throw new NotSupportedException();
				}

				// Once sp reaches n there is no boundary left, and all remaining source bars get
				// bars[n]; with fewer merged bars than j, n is 0.
				var n = Math.Max(0, bars.Count - j);
				for (int k = 0, sp = 0; k < originalBars.Count;)
				{
					// A source bar earlier than the boundary start takes bars[sp]; otherwise sp
					// advances and the same source bar is tested again. Full timestamps are
					// compared, not just days.
					if (sp == n || originalBars[k].Date < compressedBars[sp + j].Date)
					{
						newBars[k++] = bars[sp];
					}
					else
					{
						sp++;
					}
				}

				return newBars;
			}

			throw new InvalidOperationException(string.Format("interval.Base:{0}; curInterval.Base:{1}", interval.Base, curInterval.Base));
		}

		public static int FindFirstIndexForDate(IReadOnlyList<IDataBar> bars, int startIndex)
		{
			// Finds the first index sharing bars[startIndex]'s calendar day; bars are expected to
			// be sorted by date.
			DateTime date = bars[startIndex].Date.Date;
			DateTime first = bars[0].Date.Date;
			// When the target day is also the first bar's day the answer is 0 without searching.
			if (first == date)
			{
				return 0;
			}

			var chunk = (date - first).TotalDays;
			// delta estimates bars per day plus one: startIndex 500 five days after the first bar
			// gives 101; jumps are used only while delta is at least 10.
			var delta = (int)(startIndex / chunk + 1);
			var index = startIndex;
			while (delta >= 10)
			{
				do {
					// Steps back by half of delta until it lands on another day, clamped at index
					// 0.
					index = Math.Max(0, index - (delta / 2));
				} while (bars[index].Date.Date == date);

				delta /= 2;
				// After halving, index moves forward by the new delta toward the day start,
				// narrowing the window each round.
				index += delta;
			}

			while (index > 0 && bars[index - 1].Date.Date == date) index--;
			// The linear walk back only moves while the previous bar is on the target day.
			return index;
		}

		public static int FindFirstIndexForNextDate(IReadOnlyList<IDataBar> bars, int startIndex)
		{
			// Mirror of FindFirstIndexForDate, searching forward for the first bar after
			// startIndex's day.
			DateTime date = bars[startIndex].Date.Date;
			var count = bars.Count;
			DateTime last = bars[count - 1].Date.Date;
			// When startIndex is on the last day there is no next day, and count is returned.
			if (last == date)
			{
				return count;
			}

			var chunk = (last - date).TotalDays;
			// Jump size estimates bars per day from the bars after startIndex divided by the day
			// span, plus one.
			var delta = (int)((count - startIndex) / chunk + 1);
			var index = startIndex;
			while (delta >= 10)
			{
				// Steps forward by half of delta until it lands on another day, clamped at the
				// last index.
				do { index = Math.Min(count - 1, index + (delta / 2)); } while (bars[index].Date.Date == date);

				delta /= 2;
				index -= delta;
			}

			while (index < count && bars[index].Date.Date == date) index++;
			// The forward walk stops on the first bar of a different day, or at count.
			return index;
		}

		/// <summary>
		/// Создает новый бар, собирая в него данные.
		/// </summary>
		/// <typeparam name="T">
		/// Тип бара.
		/// </typeparam>
		/// <param name="bar">
		/// Исходный бар.
		/// </param>
		/// <param name="ticks">
		/// Время новго бара.
		/// </param>
		/// <param name="i">
		/// Индекс бара в исходной коллекции.
		/// </param>
		/// <param name="nbar">
		/// Новый бар.
		/// </param>
		/// <param name="newBars">Коллекция для добавления нового бара, если бар закончен</param>
		private static void UpdateBar<T>(T bar, long ticks, int i, ref T nbar, List<T> newBars) where T : class, IBaseBar
		{
			// A different period key closes the open bar. Keys must arrive in non-decreasing
			// order: a key that returns to an earlier value starts a separate bar instead of
			// joining the old one.
			if (nbar != null && nbar.Ticks != ticks)
			{
				newBars.Add(nbar);
				nbar = null;
			}

			if (nbar == null)
			{
				// создаём новый бар для этого интервала
				nbar = (T)bar.Clone();

				// выравниваем дату нового бара
				nbar.Ticks = ticks;
				// The new bar's ticks become the period start, and both original indices point at
				// the source bar that opened it.
				nbar.OriginalFirstIndex = nbar.OriginalLastIndex = i;
				return;
			}

			// обновляем данные бара
			nbar.Add(bar);
			// Add merges the source bar's data, and the last index grows to cover it.
			nbar.OriginalLastIndex = i;
		}
	}
}
