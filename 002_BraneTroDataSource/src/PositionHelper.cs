/*
 * Tracks one security's position: its size, its average entry price, realized profit, commission
 * and turnover, plus daily counters that restart when a trade falls on a new day. Every trade
 * enters through ProcessTrade. A trade that flips the sign is split into a close and a reopen, so
 * ProcessTradeInternal only ever reduces or extends one side. Realized profit comes from the
 * security's CalculatePnL against BalancePrice. GetCurrentProfit adds unrealized PnL at the latest
 * price and scales the total by step price per tick.
 */
namespace BraneTro.DataSource
{
	using System;
	using System.Diagnostics;

	using Microsoft.Extensions.Logging;

	using BraneTro.Logging;
	using BraneTro.Utils;

	/// <summary>
	/// Класс для определения прибыли по инструменту.
	/// </summary>
	public class PositionHelper
    {
        protected static readonly ILogger s_log = LoggerManager.GetLogger<PositionHelper>();

        private readonly IDataSourceSecurity m_security;

        private DateTime m_lastTradeDate;

        /// <summary>
        /// Конструктор класса <see cref="PositionHelper"/>.
        /// </summary>
        /// <param name="b">Информация об остатке на счёте.</param>
        /// <param name="fi">Информация о позиции на счёте.</param>
        public PositionHelper(BalanceInfo b, FinInfo fi) : this(fi.Security)
        {
            // A missing balance object or a null IncomeRest both give zero; the current position
            // starts equal to this balance, turned from pieces into lots like the trades.
            var income = b != null ? (b.IncomeRest ?? 0) / m_security.LotSize : 0;

            Income = Current = income;
            IncomePrice = fi.OpenPrice == null ? 0 : (double)fi.OpenPrice;
            // The open price becomes the entry price only when a non-zero balance exists; with no
            // position, BalancePrice stays 0.
            BalancePrice = DoubleUtil.IsZero(income) ? 0 : IncomePrice;
        }

        protected PositionHelper(IDataSourceSecurity security)
        {
            m_security = security;
            Debug.Assert(m_security != null);
        }

        /// <summary>
        /// Цена входа в позицию, с учётом остатка.
        /// </summary>
        public double BalancePrice { get; private set; }

        /// <summary>
        /// Цена остатка на счёте.
        /// </summary>
        public double IncomePrice { get; }

        /// <summary>
        /// Прибыль.
        /// </summary>
        public double Profit { get; private set; }

        /// <summary>
        /// Ежедневная прибыль.
        /// </summary>
        public double DailyProfit { get; private set; }

        /// <summary>
        /// Комиссия.
        /// </summary>
        public double Commission { get; private set; }

        /// <summary>
        /// Ежедневная комиссия.
        /// </summary>
        public double DailyCommission { get; private set; }

        /// <summary>
        /// Оборот.
        /// </summary>
        public double Turnover { get; private set; }

        /// <summary>
        /// Остаток.
        /// </summary>
        public double Income { get; private set; }

        /// <summary>
        /// Текущая позиция.
        /// </summary>
        public double Current { get; private set; }

        /// <summary>
        /// Последняя цена.
        /// </summary>
        public double LastPrice { get; private set; }

        /// <summary>
        /// Получить прибыль
        /// </summary>
        /// <param name="fi">позиция</param>
        /// <returns>текущая прибыль</returns>
        public double GetCurrentProfit(FinInfo fi)
        {
            // A missing last price counts as 0.
            var lastPrice = fi.LastPrice.GetValueOrDefault();
            var currentProfit = m_security.CalculatePnL(BalancePrice, lastPrice, Current);

            var koeff = 1d;
            if (fi.StepPrice.HasValue)
            {
                // Scales by step price over tick size. For example, StepPrice 10 with a tick of
                // 0.5 gives a factor of 20. Without StepPrice the factor stays 1.
                koeff = (double)fi.StepPrice / fi.Security.GetTick(lastPrice);
            }

            return (Profit + currentProfit) * koeff;
        }

        /// <summary>
        /// Отработать торговую сделку.
        /// </summary>
        /// <param name="date">дата</param>
        /// <param name="price">цена входа</param>
        /// <param name="qty">количество</param>
        /// <param name="commission">комиссия</param>
        public void ProcessTrade(DateTime date, double price, double qty, double commission)
        {
            var prevCurrent = Current;
            var newCurrent = prevCurrent + qty;
            // A flip example: Current 5 and qty -8 become a close of -5 and then an open of -3 at
            // the same price. A trade that ends exactly at zero also takes this path, with a
            // zero-quantity second step. The commission is counted once, with the close.
            if (!DoubleUtil.IsZero(prevCurrent) && !(newCurrent * prevCurrent > 0))
            {
                // сделка привела к перевороту позиции
                // в  таком случае закроем позицию, после этого переоткроем на новую сумму
                ProcessTradeInternal(date, price, -prevCurrent, commission);
                ProcessTradeInternal(date, price, qty + prevCurrent, 0);
            }
            else
            {
                ProcessTradeInternal(date, price, qty, commission);
            }
        }

        private void ProcessTradeInternal(DateTime date, double price, double qty, double commission)
        {
            LastPrice = price;

            CheckNewDay(date);

            var newCurrent = Current + qty;

            // если позиция сокращается (до закрытия в ноль включительно)
            if ((Current < 0 && newCurrent > Current) || (Current > 0 && newCurrent < Current))
            {
                var deltaProfit = m_security.CalculatePnL(BalancePrice, price, -qty);
                Profit += deltaProfit;
                DailyProfit += deltaProfit;
            }

            if (DoubleUtil.IsZero(newCurrent))
            {
                BalancePrice = 0d;
            }
            else if (Math.Abs(newCurrent) > Math.Abs(Current))
            {
                // Weighted average on increases only: 2 at 100 plus 3 at 110 gives (200 + 330) / 5
                // = 106. Reductions keep the old BalancePrice.
                BalancePrice = (Math.Abs(Current * BalancePrice) + Math.Abs(qty * price)) / (Math.Abs(Current) + Math.Abs(qty));
            }

            Current += qty;

            // Sums traded quantities whatever their side, so opposite trades on the same day add up.
            Turnover += Math.Abs(qty);

            Commission += commission;
            DailyCommission += commission;
        }

        public void CheckNewDay(DateTime date)
        {
            // Only the day of year is compared, so the same calendar day in different years counts
            // as no change. The default start date has day of year 1.
            if (m_lastTradeDate.DayOfYear != date.DayOfYear)
            {
                // The position at the first trade of a new day becomes the new Income.
                Income = Current;
                DailyCommission = 0;
                DailyProfit = 0;
                Turnover = 0;
            }

            m_lastTradeDate = date;
        }
    }
}
