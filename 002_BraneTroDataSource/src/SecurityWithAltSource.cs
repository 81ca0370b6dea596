/*
 * Presents one instrument built from two sources, a trade instrument and an optional alternative
 * one, with the alternative preferred for almost every property. Both are set after construction,
 * while the trade place and data source name come from the trade place given to the constructor.
 * FullName and Comment can be switched to prefer the trade instrument instead, and BaseSecurity
 * accepts only another wrapper of this type.
 */
using System;
using System.Diagnostics.Contracts;

namespace BraneTro.DataSource
{
    public class SecurityWithAltSource : IDataSourceSecurity, IFormattable
    {
        private readonly IDataSource m_dataSource;
        private readonly IDataSourceTradePlace m_tradePlace;
        /// <summary>
        /// Fallback source when AltSecurity is null.
        /// </summary>
        private IDataSourceSecurity m_tradeSecurity;
        private IDataSourceSecurity m_altSecurity;
        private SecurityWithAltSource m_baseSecurity;

        public SecurityWithAltSource(IDataSource ds, IDataSourceTradePlace tradePlace)
        {
            m_dataSource = ds;
            m_tradePlace = tradePlace;
        }

        public IDataSourceSecurity AltSecurity
        {
            get { return m_altSecurity; }
            set { m_altSecurity = value; }
        }

        public IDataSourceSecurity TradeSecurity
        {
            get { return m_tradeSecurity; }
            set { m_tradeSecurity = value; }
        }

        private IDataSourceSecurity Security
        {
            get
            {
                // The alternative comes first and the trade instrument second. At least one of
                // them must be set before any delegating member is used.
                IDataSourceSecurity res = m_altSecurity ?? m_tradeSecurity;
                Contract.Assert(res != null, "altSec & tradeSec are null!");
                return res;
            }
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return Security.ToString(format, formatProvider);
        }

        /// <summary>
        /// Returns an empty string instead of null.
        /// </summary>
        public string Id => Security?.Id ?? "";

        public string Name => Security.Name;

        public string FullName
        {
            get
            {
                // This flag reverses the priority, so the trade instrument's full name is used
                // whenever it is set.
                if (AlwaysUseTradeFullName)
                {
                    IDataSourceSecurity res = m_tradeSecurity ?? m_altSecurity;
                    Contract.Assert(res != null, "altSec & tradeSec are null!");
                    return res.FullName;
                }

                return Security.FullName;
            }
        }

        public string Comment
        {
            get
            {
                // Same reversal as in FullName, controlled by its own flag.
                if (AlwaysUseTradeComment)
                {
                    IDataSourceSecurity res = m_tradeSecurity ?? m_altSecurity;
                    Contract.Assert(res != null, "altSec & tradeSec are null!");
                    return res.Comment;
                }

                return Security.Comment;
            }
        }

        public string Currency => Security.Currency;

        /// <summary>
        /// Taken from the constructor, never from the wrapped instruments, so both sources share
        /// one trade place.
        /// </summary>
        public IDataSourceTradePlace TradePlace => m_tradePlace;

        public string DSName => m_tradePlace.DSName;

        public double LotSize => Security.LotSize;

        public double LotTick => Security.LotTick;

        public double Margin => Security.Margin;

        public int Decimals => Security.Decimals;

        public int BalanceDecimals => Security.BalanceDecimals;

        public double Tick => Security.Tick;

        public double GetTick(double price) => Security.GetTick(price);

        public bool Expired => Security.Expired;

        public bool IsMoney => Security.IsMoney;

        public ActiveType ActiveType => Security.ActiveType;

        public bool IsOption => Security.IsOption;

        public IDataSourceSecurity BaseSecurity
        {
            get
            {
                if (m_baseSecurity != null)
                    return m_baseSecurity;
                return null;
            }
            set
            {
                // Only another SecurityWithAltSource is accepted; any other type fails the
                // assertion, and the as cast then stores null.
                if (value != null)
                    Contract.Assert(value is SecurityWithAltSource, "Для родителя не подходит инструмент типа " + value.GetType().Name);
                m_baseSecurity = value as SecurityWithAltSource;
            }
        }

        public double Strike => Security.Strike;

        public DateTime ExpirationDate => Security.ExpirationDate;

        public double ReducedPrice(double price) => Security.ReducedPrice(price);

        public double CalculatePnL(double entryPrice, double exitPrice, double lots)
        {
            return Security.CalculatePnL(entryPrice, exitPrice, lots);
        }

        public bool AlwaysUseTradeComment { get; set; }

        public bool AlwaysUseTradeFullName { get; set; }

        public override string ToString()
        {
            return Security?.ToString() ?? "<>";
        }

        public override bool Equals(object obj)
        {
            // Equality is left to DataSourceSecurityHelper.
            return DataSourceSecurityHelper.Equals(this, obj);
        }

        public override int GetHashCode()
        {
            // Combines the Id hash with the data source name hash by XOR; a null or empty DSName
            // contributes -1.
            int dsNameHash = string.IsNullOrEmpty(DSName) ? -1 : DSName.GetHashCode();
            return Id?.GetHashCode() ^ dsNameHash ?? 0;
        }
    }
}
