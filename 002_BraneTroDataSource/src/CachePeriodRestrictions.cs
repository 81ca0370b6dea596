/*
 * Holds how many days canceled orders, executed orders and trades are kept, plus a switch for
 * using these limits, as a bindable object that reports changes and validation errors. Every
 * setter raises PropertyChanged even when the value is unchanged. Validation through the string
 * indexer checks that the trades period does not exceed the executed-orders period and keeps a set
 * of failing properties, which Error joins into one string. ShortValue carries a compact text form
 * that only CopyFrom refreshes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Класс для хранения значений сроков хранения данных.
    /// </summary>
    public sealed class CachePeriodRestrictions : UncheckedViewModelBase, ICloneable, IDataErrorInfo
    {
        private bool m_isUseCachePeriodRestrictions;
        private int m_canceledOrdersStoragePeriod;
        private int m_executedOrdersStoragePeriod;
        private int m_tradesStoragePeriod;

        /// <summary>
        /// Значение обратной связи для bindings.
        /// </summary>
        private string m_shortValue;

        /// <summary>
        /// Names of properties whose last check through the indexer failed; the set changes only
        /// when the indexer is read.
        /// </summary>
        private readonly HashSet<string> m_errors;

        /// <summary>
        /// Initialize object "CachePeriodRestrictions" with default values.
        /// </summary>
        public CachePeriodRestrictions()
        {
            m_errors = new HashSet<string>();

            // Limits are off by default, and each period starts at 365 days.
            IsUseCachePeriodRestrictions = false;
            CanceledOrdersStoragePeriod = 365;
            ExecutedOrdersStoragePeriod = 365;
            TradesStoragePeriod = 365;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="s">Source.</param>
        public CachePeriodRestrictions(CachePeriodRestrictions s)
        {
            // Copies the switch and the three periods but not ShortValue, which stays null until
            // CopyFrom runs or a caller sets it.
            m_errors = new HashSet<string>();

            IsUseCachePeriodRestrictions = s.IsUseCachePeriodRestrictions;
            CanceledOrdersStoragePeriod = s.CanceledOrdersStoragePeriod;
            ExecutedOrdersStoragePeriod = s.ExecutedOrdersStoragePeriod;
            TradesStoragePeriod = s.TradesStoragePeriod;
        }

        /// <summary>
        /// Copy all values from source.
        /// </summary>
        /// <param name="s">Source.</param>
        public void CopyFrom(CachePeriodRestrictions s)
        {
            IsUseCachePeriodRestrictions = s.IsUseCachePeriodRestrictions;
            CanceledOrdersStoragePeriod = s.CanceledOrdersStoragePeriod;
            ExecutedOrdersStoragePeriod = s.ExecutedOrdersStoragePeriod;
            TradesStoragePeriod = s.TradesStoragePeriod;

            // With the default values this gives 365;365;365; the on/off switch is not part of the
            // text.
            ShortValue = ToString();
        }

        /// <summary>
        /// Using cache period restrictions.
        /// </summary>
        public bool IsUseCachePeriodRestrictions
        {
            get
            {
                return this.m_isUseCachePeriodRestrictions;
            }
            set
            {
                this.m_isUseCachePeriodRestrictions = value;
                this.OnPropertyChanged(@"IsUseCachePeriodRestrictions");
            }
        }

        /// <summary>
        /// Canceled Orders Storage Period (in days).
        /// </summary>
        public int CanceledOrdersStoragePeriod
        {
            get
            {
                return this.m_canceledOrdersStoragePeriod;
            }
            set
            {
                this.m_canceledOrdersStoragePeriod = value;
                this.OnPropertyChanged(@"CanceledOrdersStoragePeriod");
            }
        }

        /// <summary>
        /// Executed Orders Storage Period (in days).
        /// </summary>
        public int ExecutedOrdersStoragePeriod
        {
            get
            {
                return this.m_executedOrdersStoragePeriod;
            }
            set
            {
                this.m_executedOrdersStoragePeriod = value;
                this.OnPropertyChanged(@"ExecutedOrdersStoragePeriod");
                // Also raised for the trades period because validation compares the two, so a
                // bound view re-checks the other field's error as well.
                this.OnPropertyChanged(@"TradesStoragePeriod");
            }
        }

        /// <summary>
        /// Trades Storage Period (in days).
        /// </summary>
        public int TradesStoragePeriod
        {
            get { return this.m_tradesStoragePeriod; }
            set
            {
                this.m_tradesStoragePeriod = value;
                this.OnPropertyChanged(@"TradesStoragePeriod");
                // Mirrors the executed-orders setter: the other compared property is announced so
                // its error is re-evaluated.
                this.OnPropertyChanged(@"ExecutedOrdersStoragePeriod");
            }
        }

        /// <summary>
        /// Значение обратной связи для bindings.
        /// </summary>
        public string ShortValue
        {
            get { return this.m_shortValue; }
            set
            {
                this.m_shortValue = value;
                this.OnPropertyChanged("ShortValue");
            }
        }

        #region IDataErrorInfo Members

        /// <summary>
        /// Gets an error message indicating what is wrong with this object.
        /// </summary>
        /// <returns>>An error message indicating what is wrong with this object. The default is an empty string ("").</returns>
        public string Error
        {
            // Joins the names of the properties in error, not their messages; for example, with
            // both periods failing, the two names come back separated by a comma.
            get { return string.Join(", ", this.m_errors.ToArray()); }
        }

        /// <summary>
        /// Gets the error message for the property with the given name.
        /// </summary>
        /// <param name="columnName"></param>
        public string this[string columnName]
        {
            get
            {
                var result = string.Empty;

                // Both compared properties get the same message. For example, trades at 400 days
                // against executed orders at 365 marks both as failing once each has been checked;
                // equal values pass.
                if (columnName.Equals("TradesStoragePeriod") ||
                    columnName.Equals("ExecutedOrdersStoragePeriod"))
                {
                    // Trades period should be less or equale then Executed Orders period !!!
                    if (TradesStoragePeriod > ExecutedOrdersStoragePeriod)
                    {
                        result = RM.GetString("CachePeriod.TradesStoragePeriod.Validate");
                    }
                }

                // Any other property name gives an empty result and removes that name from the
                // error set.
                if (!string.IsNullOrEmpty(result))
                {
                    this.m_errors.Add(columnName);
                }
                else
                {
                    if (this.m_errors.Contains(columnName))
                        this.m_errors.Remove(columnName);
                }
                return result;
            }
        }

        #endregion

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return String.Format(@"{0};{1};{2}",
                CanceledOrdersStoragePeriod,
                ExecutedOrdersStoragePeriod,
                TradesStoragePeriod);
        }

        #region ICloneable Members
        /// <summary>
        /// Through the copy constructor, so the clone has its own error set and no subscribers of
        /// its source.
        /// </summary>
        public Object Clone()
        {
            return new CachePeriodRestrictions(this) { ShortValue = ShortValue };
        }
        #endregion ICloneable Members
    }
}
