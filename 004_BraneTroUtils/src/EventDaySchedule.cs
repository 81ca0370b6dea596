/*
 * One weekday's entry in a restart schedule: a fixed day index and up to three start times, each
 * with its own enabled flag. Every setter raises PropertyChanged with its property name, which
 * EventWeekSchedule relays, and GetNearestStart picks the earliest enabled start later than a
 * given time of day. Equality and the hash use the six flag and time fields but not the day index,
 * so identical settings on different days compare equal.
 */
namespace BraneTro.Utils
{
  using System;
  using System.Diagnostics.Contracts;

  /// <summary>
  /// Описание расписания работы торговой системы для одного дня
  /// </summary>
  public sealed class EventDaySchedule : NotifyPropertyChanged, ICloneable, IEquatable<EventDaySchedule>
  {
    #region Fields
    /// <summary>
    /// Set once in the constructor; drives DayOfWeek and the day name and takes no part in
    /// equality.
    /// </summary>
    private readonly Int32 m_index;
    private Boolean m_enabled;
    private TimeSpan m_start;
    private Boolean m_enabled2;
    private TimeSpan m_start2;
    private Boolean m_enabled3;
    private TimeSpan m_start3;
    #endregion // Fields

    #region .ctor
    /// <summary>Конструктор</summary>
    public EventDaySchedule(Int32 index, Boolean isEnabled, TimeSpan startTime)
    {
      m_index = index;
      m_enabled = isEnabled;
      // All three slots get the same time, but only the first takes the enabled flag; slots 2 and
      // 3 start disabled.
      m_start = m_start2 = m_start3 = startTime;
    }

    /// <summary>Конструктор копирования</summary>
    public EventDaySchedule(EventDaySchedule eds)
    {
      m_index = eds.m_index;
      m_enabled = eds.m_enabled;
      m_start = eds.m_start;
      m_enabled2 = eds.m_enabled2;
      m_start2 = eds.m_start2;
      m_enabled3 = eds.m_enabled3;
      m_start3 = eds.m_start3;
    }
    #endregion // .ctor

    #region Public properties
    /// <summary>Индекс дня недели</summary>
    public Int32 DayOfWeekIndex
    {
      get { return m_index; }
    }

    /// <summary>День недели</summary>
    public DateTime DayOfWeek
    {
      get
      {
        DateTime date = DateTime.MinValue; // 1.01.0001 - понедельник
        // Adding the index to that date lands on the matching weekday, so index 6 gives a Sunday.
        return date.AddDays(m_index);
      }
    }

    /// <summary>Длинное наименование дня недели</summary>
    public string LongDayOfWeek
    {
      get { return DayOfWeek.ToString("dddd", RM.CurrentCulture); }
    }

    public bool IsCompositeEnabled
    {
      get { return IsEnabled || IsEnabled2 || IsEnabled3; }
    }

    /// <summary>
    /// Получает ближайшее время запланированного запуска после текущего момента времени.
    /// </summary>
    /// <param name="curTime">Текущее время</param>
    /// <returns>Время следующего запуска.</returns>
    public TimeSpan GetNearestStart(TimeSpan curTime)
    {
      // Each enabled slot strictly after curTime competes and the smallest wins: with Start 09:00,
      // Start2 06:00, Start3 12:00 all enabled and curTime 07:00, the first test takes 09:00, the
      // second rejects 06:00 as past, the third rejects 12:00 as later, giving 09:00. A slot equal
      // to curTime is skipped; when none qualifies the result is TimeSpan.MinValue.
      bool isFound = false;
      var result = TimeSpan.MaxValue;

      if (IsEnabled && curTime < Start)
      {
        isFound = true;
        result = Start;
      }

      if (IsEnabled2 && curTime < Start2 && Start2 < result)
      {
        isFound = true;
        result = Start2;
      }

      if (IsEnabled3 && curTime < Start3 && Start3 < result)
      {
        isFound = true;
        result = Start3;
      }

      return isFound ? result : TimeSpan.MinValue;
    }

    /// <summary>Признак доступности отсчета</summary>
    public Boolean IsEnabled
    {
      get { return m_enabled; }
      set
      {
        m_enabled = value;
        OnPropertyChanged("IsEnabled");
      }
    }

    /// <summary>Время старта отсчета</summary>
    public TimeSpan Start
    {
      get { return m_start; }
      set
      {
        m_start = value;
        OnPropertyChanged("Start");
      }
    }

    /// <summary>Признак доступности отсчета</summary>
    public Boolean IsEnabled2
    {
      get { return m_enabled2; }
      set
      {
        m_enabled2 = value;
        OnPropertyChanged("IsEnabled2");
      }
    }

    /// <summary>Время старта отсчета</summary>
    public TimeSpan Start2
    {
      get { return m_start2; }
      set
      {
        m_start2 = value;
        OnPropertyChanged("Start2");
      }
    }

    /// <summary>Признак доступности отсчета</summary>
    public Boolean IsEnabled3
    {
      get { return m_enabled3; }
      set
      {
        m_enabled3 = value;
        OnPropertyChanged("IsEnabled3");
      }
    }

    /// <summary>Время старта отсчета</summary>
    public TimeSpan Start3
    {
      get { return m_start3; }
      set
      {
        m_start3 = value;
        OnPropertyChanged("Start3");
      }
    }

    #endregion // Public properties

    #region ICloneable Members
    /// <summary>Реализация контракта ICloneable</summary>
    public object Clone()
    {
      // The copy constructor copies every field, the day index included, but not the subscribers
      // of PropertyChanged.
      return new EventDaySchedule(this);
    }
    #endregion // ICloneable Members

    #region IEquatable<EventDaySchedule> Members

    public static bool operator ==(EventDaySchedule schedule1, EventDaySchedule schedule2)
    {
      // Static object.Equals treats two nulls as equal, a single null as unequal, and otherwise
      // calls the left operand's Equals(object).
      return Equals(schedule1, schedule2);
    }

    public static bool operator !=(EventDaySchedule schedule1, EventDaySchedule schedule2)
    {
      return !(schedule1 == schedule2);
    }

    /// <summary>
    /// Реализация контракта IEquatable.
    /// </summary>
    public bool Equals(EventDaySchedule other)
    {
      // The overloaded == ends in object.Equals(other, null), which returns false for a non-null
      // other without coming back here.
      if (other == null)
        return false;
      if (ReferenceEquals(this, other))
        return true;
      return m_enabled.Equals(other.m_enabled)
        && m_start.Equals(other.m_start)
        && m_enabled2.Equals(other.m_enabled2)
        && m_start2.Equals(other.m_start2)
        && m_enabled3.Equals(other.m_enabled3)
        && m_start3.Equals(other.m_start3);
    }

    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;

      if (ReferenceEquals(this, obj))
        return true;

      return obj is EventDaySchedule && Equals((EventDaySchedule)obj);
    }

    public override int GetHashCode()
    {
      int hashCode = m_enabled.GetHashCode();
      // Multiply-and-xor over the same six fields Equals compares, so equal schedules hash
      // equally; the hash changes whenever a setter changes one of these fields.
      hashCode = (hashCode * 397) ^ m_start.GetHashCode();
      hashCode = (hashCode * 397) ^ m_enabled2.GetHashCode();
      hashCode = (hashCode * 397) ^ m_start2.GetHashCode();
      hashCode = (hashCode * 397) ^ m_enabled3.GetHashCode();
      hashCode = (hashCode * 397) ^ m_start3.GetHashCode();
      return hashCode;
    }
    #endregion // IEquatable<EventDaySchedule> Members

    public override string ToString()
    {
      if (IsCompositeEnabled)
      {
        // The first enabled slot is shown: its ticks become a time on 1 January 0001, printed in
        // the current culture's short time pattern.
        var dateTime = new DateTime((IsEnabled ? Start : IsEnabled2 ? Start2 : Start3).Ticks);
        return $"{dateTime:t}";
      }

      return "Not used";
    }
  }
}
