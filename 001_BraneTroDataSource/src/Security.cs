/*
 * Describes a traded instrument with names, currency, trading place, lot and price step, margin
 * and option data, and raises change notification only for Expired. Equality is delegated to
 * DataSourceSecurityHelper, while the hash mixes Id with the data source name taken from
 * TradePlace. Several members are virtual, so subclasses can vary the tick by price, reduce prices
 * or change profit and loss. The static MakeSecurityStub methods build placeholders from an id
 * alone, optionally deriving a trading place from the text after the last colon.
 */
using System;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Базовое описание ценной бумаги
    /// </summary>
    public class Security : NotifyPropertyChanged, IDataSourceSecurity, IFormattable
    {
        private bool m_expired;
        private DateTime m_expirationDate;

        public string Id
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string FullName
        {
            get;
            set;
        }

        public string Comment
        {
            get;
            set;
        }

        public string Currency
        {
            get;
            set;
        }

        public IDataSourceTradePlace TradePlace
        {
            get;
            set;
        }

        /// <summary>
        /// Taken from TradePlace on each read; null when no trading place is set.
        /// </summary>
        public string DSName
        {
            get
            {
                return TradePlace?.DSName;
            }
        }

        /// <summary>
        /// Лотность, целое
        /// </summary>
        public double LotSize
        {
            get;
            set;
        }

        /// <summary>
        /// Шаг лота, действующий в настоящие даты, по умолчанию=LotSize.
        /// </summary>
        public double LotTick
        {
            get;
            set;
        }

        /// <summary>
        /// Гарантийное обеспечение.
        /// Стоимость фьючерса, если бы он торговался по рыночной цене.
        /// </summary>
        public double Margin
        {
            get;
            set;
        }

        /// <summary>
        /// Минимальное изменение цены
        /// </summary>
        public int Decimals
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to Decimals; subclasses may use another precision for balances.
        /// </summary>
        public virtual int BalanceDecimals => Decimals;

        /// <summary>
        /// Шаг цены
        /// </summary>
        public double Tick
        {
            get;
            set;
        }

        /// <summary>
        /// Шаг цены
        /// </summary>
        /// <param name="price"></param>
        /// <returns></returns>
        public virtual double GetTick(double price)
        {
            // Fixed step whatever the price; subclasses can vary it by price level.
            return Tick;
        }

        public virtual double ReducedPrice(double price) => price;

        /// <summary>
        /// Бумага не торгуется на бирже (Экспирация)
        /// </summary>
        public bool Expired
        {
            get
            {
                return m_expired;
            }
            // Raises the notification on every assignment, even when the value does not change.
            set
            {
                m_expired = value;
                OnPropertyChanged(nameof(Expired));
            }
        }

        /// <summary>
        /// Величина проскальзывания. В тиках.
        /// </summary>
        public int Slip
        {
            get;
            set;
        }

        /// <summary>
        /// Является ли денежным инструментом (Валюта/Коммунальные платежи)
        /// </summary>
        public bool IsMoney
        {
            get;
            set;
        }

        /// <summary>
        /// Price move times lots times LotSize: entry 100, exit 105, 2 lots and LotSize 10 give
        /// 100. Negative lots reverse the sign.
        /// </summary>
        public virtual double CalculatePnL(double entryPrice, double exitPrice, double lots)
        {
            return (exitPrice - entryPrice) * lots * LotSize;
        }

        public ActiveType ActiveType
        {
            get;
            set;
        }

        public bool IsOption
        {
            get
            {
                return ActiveTypeHelper.IsOption(ActiveType);
            }
        }

        #region Фьючерсы

        protected string TradePlaceId
        {
            get
            {
                return DataSourceSecurityHelper.TradePlaceId(this);
            }
        }

        protected string TradePlaceName
        {
            get
            {
                return DataSourceSecurityHelper.TradePlaceName(this);
            }
        }

        #endregion

        #region Опционы

        public IDataSourceSecurity BaseSecurity
        {
            get;
            set;
        }

        public double Strike
        {
            get;
            set;
        }

        /// <summary>
        /// An unset date, DateTime.MinValue, reads as DateTime.MaxValue, so an instrument with no
        /// known expiry looks as if it never expires.
        /// </summary>
        public DateTime ExpirationDate
        {
            get
            {
                if (m_expirationDate == DateTime.MinValue)
                    return DateTime.MaxValue;
                return m_expirationDate;
            }
            set
            {
                m_expirationDate = value;
            }
        }

        #endregion

        #region Embedded

        /// <summary>
        /// Format "L" adds the data source name; any other format, including null, gives the name
        /// and trading place only. formatProvider is not used.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            switch (format)
            {
                case "L":
                    return $"{Name}:{TradePlaceName}:{DSName}";
                default:
                    return $"{Name}:{TradePlaceName}";
            }
        }

        public override string ToString()
        {
            return $"{Name}:{TradePlaceName}";
        }

        /// <summary>
        /// Сравнение только по Id и TradePlace.Id
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            return DataSourceSecurityHelper.Equals(this, obj);
        }

        /// <summary>
        /// Сравнение только по Id и TradePlace.Id
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static bool operator ==(Security s1, IDataSourceSecurity s2)
        {
            return Equals(s1, s2);
        }

        /// <summary>
        /// Сравнение только по Id и TradePlace.Id
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static bool operator !=(Security s1, IDataSourceSecurity s2)
        {
            return !Equals(s1, s2);
        }

        /// <summary>
        /// XORs the Id hash with the DSName hash, using -1 when DSName is null or empty; a null Id
        /// makes the whole result 0.
        /// </summary>
        public override int GetHashCode()
        {
            var dsNameHash = string.IsNullOrEmpty(DSName) ? -1 : DSName.GetHashCode();
            return (Id?.GetHashCode() ^ dsNameHash) ?? 0;
        }
        #endregion

        /// <summary>
        /// Defaults are a lot size, lot step and margin of 1, empty strings for the texts, not
        /// expired and no expiry; Decimals, Tick and Slip stay 0.
        /// </summary>
        public Security()
        {
            LotSize = LotTick = Margin = 1.0;
            Name = FullName = Currency = Comment = "";
            Expired = false;
            ExpirationDate = DateTime.MaxValue;
        }

        /// <summary>
        /// Placeholder for when only an id is known. The id fills Id, Name and FullName, null
        /// becomes empty, and there is no trading place.
        /// </summary>
        public static Security MakeSecurityStub(string id)
        {
            id = id ?? string.Empty;
            return new Security
            {
                Id = id,
                Name = id,
                FullName = id,
                ActiveType = ActiveType.Unknown
            };
        }

        /// <summary>
        /// Takes the text after the last colon as the trading place name, so "X:SEC:PLACE" gives
        /// "PLACE". An id without a colon, or one ending in a colon, falls back to "unknown". That
        /// name fills both name arguments of the TradePlace built for ds.
        /// </summary>
        public static Security MakeSecurityStub(string id, IDataSource ds)
        {
            id = id ?? string.Empty;
            var placeId = "unknown";

            // The [DataSource]:SecID:PlaceID
            var p = id.LastIndexOf(':');
            if (p != -1 && p < id.Length - 1)
            {
                placeId = id.Substring(p + 1);
            }

            return new Security
            {
                Id = id,
                Name = id,
                FullName = id,
                TradePlace = new TradePlace(ds, placeId, placeId, false),
                ActiveType = ActiveType.Unknown
            };
        }

        /// <summary>
        /// Same parsing as the overload above, but the TradePlace is built from a data source name
        /// given as text.
        /// </summary>
        public static Security MakeSecurityStub(string id, string dsname)
        {
            id = id ?? string.Empty;
            var placeId = "unknown";

            // The [DataSource]:SecID:PlaceID
            var p = id.LastIndexOf(':');
            if (p != -1 && p < id.Length - 1)
            {
                placeId = id.Substring(p + 1);
            }

            return new Security
            {
                Id = id,
                Name = id,
                FullName = id,
                TradePlace = new TradePlace(dsname, placeId, placeId, false),
                ActiveType = ActiveType.Unknown
            };
        }
    }
}
