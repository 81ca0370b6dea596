/*
 * Base for order records that raise change notifications through NotifyPropertyChanged. Status is
 * the single entry point for state: each change raises Status and then recomputes IsActive and
 * IsExecuted through the overridable UpdateStatusFlags. Their notifications are raised only when a
 * flag flips. Two orders are equal when their Id values are equal, whatever their other fields.
 */
using System;
using System.Xml.Serialization;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Базовый класс для представления информации об ордере
    /// </summary>
    public abstract class Order : NotifyPropertyChanged
    {
        private OrderStatus m_status;

        /// <summary>
        /// Внутренне предоставленный идентификатор,
        /// по которому выставляется заявка в торговой системе
        /// </summary>
        public TradeNumber Id
        {
            get;
            set;
        }

        /// <summary>
        /// Инструмент, котоырй используется в ордере
        /// </summary>
        public IDataSourceSecurity Security
        {
            get;
            set;
        }

        /// <summary>
        /// Имя бумаги
        /// </summary>
        public string SecurityName
        {
            get
            {
                return Security?.Name ?? string.Empty;
            }
        }

        /// <summary>
        /// Тип ордера (рыночный или лимитный)
        /// </summary>
        public OrderType OrderType
        {
            get;
            set;
        }

        /// <summary>
        /// An order whose OrderType was never set still counts as a limit order, since the default
        /// value is treated like Limit.
        /// </summary>
        public bool IsLimitOrder
        {
            get
            {
                return OrderType == default(OrderType) ||
                       OrderType == OrderType.Limit;
            }
        }

        /// <summary>
        /// Дата/время, когда ордер был добавлен в торговую систему
        /// </summary>
        [XmlAttribute]
        public DateTime Date
        {
            get;
            set;
        }

        /// <summary>
        /// Дата, когда ордер перестанет быть Order.IsActive
        /// </summary> 
        [XmlAttribute]
        public DateTime ExpirationDate
        {
            get;
            set;
        }

        /// <summary>
        /// Количество шт. бумаг в заявке
        /// </summary>
        public double Quantity
        {
            get;
            set;
        }

        /// <summary>
        /// Количество бумаг в сделках
        /// </summary>
        public double RestQuantity
        {
            get;
            set;
        }

        /// <summary>
        /// Статус заявки ТС
        /// </summary>
        public OrderStatus Status
        {
            get
            {
                return m_status;
            }

            // Assigning the current value returns before anything is raised. The flags are read
            // before UpdateStatusFlags and compared after it, so IsActive and IsExecuted
            // notifications follow the Status one and fire only on a real change. Because the
            // flags change only here, they stay false until Status is first set to something other
            // than its default.
            set
            {
                if (m_status == value) return;

                var oldStatus = m_status;
                m_status = value;
                OnPropertyChanged(nameof(Status));

                var active = IsActive;
                var executed = IsExecuted;
                UpdateStatusFlags(oldStatus, m_status);
                if (active != IsActive) OnPropertyChanged(nameof(IsActive));
                if (executed != IsExecuted) OnPropertyChanged(nameof(IsExecuted));
            }
        }

        /// <summary>
        /// Broader than IsActive: any status outside this list counts, including Executed.
        /// </summary>
        [XmlIgnore]
        public bool IsNotInactive
        {
            get
            {
                return m_status != OrderStatus.Denied &&
                       m_status != OrderStatus.Failed &&
                       m_status != OrderStatus.Refused &&
                       m_status != OrderStatus.Rejected &&
                       m_status != OrderStatus.Removed &&
                       m_status != OrderStatus.Inactive &&
                       m_status != OrderStatus.Disabled &&
                       m_status != OrderStatus.Expired;
            }
        }

        /// <summary>
        /// Overrides receive both the old and the new status; this base version looks only at the
        /// new one.
        /// </summary>
        protected virtual void UpdateStatusFlags(OrderStatus oldStatus, OrderStatus newStatus)
        {
            IsActive = CheckActive(newStatus);
            IsExecuted = CheckExecuted(newStatus);
        }

        /// <summary>
        /// Statuses still in progress, including Cancelling and PartiallyExecuted, count as active.
        /// </summary>
        public static bool CheckActive(OrderStatus status)
        {
            switch (status)
            {
                case OrderStatus.Active:
                case OrderStatus.Watching:
                case OrderStatus.Cancelling:
                case OrderStatus.PartiallyExecuted:
                case OrderStatus.Forwarding:
                case OrderStatus.Wait:
                    return true;
            }

            return false;
        }

        public static bool CheckExecuted(OrderStatus newStatus)
        {
            return newStatus == OrderStatus.Executed;
        }

        public bool IsActive
        {
            get;
            protected set;
        }

        public bool IsExecuted
        {
            get;
            protected set;
        }

        /// <summary>
        /// Only Id is compared. The == and != operators go through object.Equals, so two nulls are
        /// equal and null never equals an order.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = obj as Order;
            return (object)o != null && o.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public static bool operator ==(Order lhs, Order rhs)
        {
            return Equals(lhs, rhs);
        }

        public static bool operator !=(Order lhs, Order rhs)
        {
            return !Equals(lhs, rhs);
        }
    }
}
