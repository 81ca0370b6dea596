/*
 * Root of the bar hierarchy, holding only a timestamp. Store writes the date as 8-byte ticks and
 * Restore reads them back first, so each derived bar appends its own fields after these and must
 * read them in the same order.
 */
using System;
using System.Globalization;
using System.IO;

namespace BraneTro.DataSource
{
    [Serializable]
    public class DateBar : IDateBar
    {
        #region Fields

        private DateTime m_date;

        #endregion

        #region Ctor
        public DateBar(DateTime date)
        {
            Date = date;
        }

        public DateBar(DateBar bar)
        {
            m_date = bar.Date;
        }
        #endregion

        #region IDateBar Members
        public DateTime Date
        {
            get { return m_date; }
            set { m_date = value; }
        }
        #endregion

        #region Storing Members

        /// <summary>
        /// A DateTime rebuilt from raw ticks has Unspecified kind, so Restore loses the original
        /// Kind.
        /// </summary>
        public long Ticks
        {
            get { return m_date.Ticks; }
            set { m_date = new DateTime(value); }
        }

        #endregion

        #region Clonable members

        public virtual object Clone()
        {
            return new DateBar(this);
        }

        #endregion

        #region Object Members

        /// <summary>
        /// Invariant culture gives the same text on every machine locale.
        /// </summary>
        public override string ToString()
        {
            return Date.ToString(CultureInfo.InvariantCulture);
        }

        #endregion


        #region Stored Members

        public virtual void Store(BinaryWriter stream)
        {
            stream.Write(m_date.Ticks);
        }

        public virtual void Restore(BinaryReader stream, int version)
        {
            // version is unused at this level because the date layout is the same in every cache
            // version.
            Ticks = stream.ReadInt64();
        }

        #endregion
    }
}
