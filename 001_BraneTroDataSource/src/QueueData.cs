/*
 * Holds one price level of an order book: the price, total buy and sell quantities, the user's own
 * quantities and the add or remove operation. Identity is the Id alone, so Equals, the operators
 * and GetHashCode ignore price and quantities. Ids come either from the caller or from a
 * process-wide counter shared by all rows.
 */
using System;

namespace BraneTro.DataSource
{
    [Serializable]
    public class QueueData : IEquatable<QueueData>, ICloneable
    {
        /// <summary>
        /// The last id handed out; it is read and incremented only under s_idLocker, so concurrent
        /// constructions get distinct ids.
        /// </summary>
        private static long s_id;

        /// <summary>
        /// Passes id 0 to the other constructor and then replaces it with the next counter value,
        /// so the first automatic id is 1.
        /// </summary>
        public QueueData(IDataSourceSecurity sec, DateTime lastUpdate, double price,
            double? buyQty, double? sellQty)
            : this(0, sec, lastUpdate, price, buyQty, sellQty)
        {
            lock (s_idLocker)
            {
                Id = ++s_id;
            }
        }

        public QueueData(long id, IDataSourceSecurity sec, DateTime lastUpdate, double price,
            double? buyQty, double? sellQty)
        {
            Id = id;
            Security = sec;
            LastUpdate = lastUpdate;
            Price = price;
            QuantityBuy = buyQty;
            QuantitySell = sellQty;
            // Own quantities start at 0 rather than null, while the market quantities may stay
            // null.
            MyQuantityBuy = 0;
            MyQuantitySell = 0;
        }

        public long Id
        {
            get;
            private set;
        }

        public IDataSourceSecurity Security
        {
            get;
            private set;
        }

        /// <summary>
        /// Время последнего изменения.
        /// Используется в TimelineDataSource.
        /// </summary>
        public DateTime LastUpdate
        {
            get;
            set;
        }

        /// <summary>
        /// Значение текущей цены
        /// </summary>
        public double Price
        {
            get;
            set;
        }

        /// <summary>
        /// Значение количества в очереди на покупку по данной цене
        /// </summary>
        public double? QuantityBuy
        {
            get;
            set;
        }

        /// <summary>
        /// Значение количества в очереди на продажу по данной цене
        /// </summary>
        public double? QuantitySell
        {
            get;
            set;
        }

        /// <summary>
        /// Кумулятивный процент
        /// </summary>
        public double CumulativePercent
        {
            get;
            set;
        }

        /// <summary>
        /// Количество в очереди на покупку по данной цене принадлежащих данному кливу
        /// </summary>
        public double? MyQuantityBuy
        {
            get;
            set;
        }

        /// <summary>
        /// Количество в очереди на продажу по данной цене принадлежащих данному кливу
        /// </summary>
        public double? MyQuantitySell
        {
            get;
            set;
        }

        /// <summary>
        /// Операция добавления/удаления записи стакана
        /// </summary>
        public QueueDataOperation Operation
        {
            get;
            set;
        }

        /// <summary>
        /// Static initialisers run before any constructor, so this lock object exists before the
        /// first id is taken, even though it is declared below its use.
        /// </summary>
        private static readonly object s_idLocker = new object();

        public override bool Equals(object other)
        {
            bool ret = false;
            var data = other as QueueData;
            if (data != null)
                ret = Equals(data);

            return ret;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Shallow copy with the same Id, so the clone equals the original and hashes alike.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// other must not be null; the object overload and the operators screen out null before
        /// calling this.
        /// </summary>
        public bool Equals(QueueData other)
        {
            return Id == other.Id;
        }

        public static bool operator ==(QueueData lhs, QueueData rhs)
        {
            return Equals(lhs, rhs);
        }

        public static bool operator !=(QueueData lhs, QueueData rhs)
        {
            return !Equals(lhs, rhs);
        }
    }
}
