/*
 * Candle loader that, before the base date check, moves a requested time earlier than 10:00
 * forward to 10:00 of the same day.
 */
using System;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Базовый класс для загрузки свечей с российской биржы.
    /// </summary>
    public abstract class BaseRussianCandleLoader : BaseCandleLoader
    {
        /// <summary>
        /// Инициализирует новый экземлпяр класса по заданным параметрам.
        /// </summary>
        /// <param name="secData">Данные бумаги.</param>
        /// <param name="interval">Интервалы.</param>
        /// <param name="useCacheReset">Использовать ли сброс кеша?</param>
        protected BaseRussianCandleLoader(SecDataHelper secData, Interval interval, bool useCacheReset)
            : base(secData, interval, useCacheReset)
        {
        }

        /// <summary>
        /// Загрузка из источника с сервиса по необходимой дате.
        /// </summary>
        protected override bool CheckNeedDate()
        {
            // For example, 08:45 becomes 10:00 on that date while 10:30 is kept as is; minutes and
            // seconds are dropped only when the hour is moved, and the base check then works with
            // the adjusted date.
            if (m_needDate.Hour < 10)
                m_needDate = new DateTime(m_needDate.Year, m_needDate.Month, m_needDate.Day, 10, 0, 0);
            return base.CheckNeedDate();
        }
    }
}
