/*
 * Weekly restart schedule of seven EventDaySchedule entries plus a master enabled flag, saved as a
 * Restart XML element with one Day child per entry. Any change on a day is raised again as a
 * change of Days. Date lookups map the date's weekday through GetDayOfWeekIndex to an entry, and
 * ToString looks for the next day with a start still ahead and formats it. Equality compares the
 * flag and the seven days in order.
 */
namespace BraneTro.Utils
{
  using System;
  using System.Diagnostics.Contracts;
  using System.Globalization;
  using System.Linq;
  using System.Xml;
  using System.Xml.Serialization;

  /// <summary>
  /// Описание расписания работы торговой системы для недели
  /// </summary>
  [XmlRoot("Restart")]
  public sealed class EventWeekSchedule : NotifyPropertyChanged, ICloneable, IEquatable<EventWeekSchedule>, IXmlSerializable
  {
    #region Fields
    private Boolean m_enabled;
    private readonly EventDaySchedule[] m_day;
    /// <summary>
    /// Default start of 01:00 for every slot of every day.
    /// </summary>
    private readonly TimeSpan m_startTime = new TimeSpan(1, 0, 0);
    #endregion

    #region Constructors
    public EventWeekSchedule()
    {
      // Only the entry at index 6 starts enabled, so a new schedule has IsDefined true but
      // IsEnabled false.
      m_day = new[]
        {
          new EventDaySchedule(0, false, m_startTime),
          new EventDaySchedule(1, false, m_startTime),
          new EventDaySchedule(2, false, m_startTime),
          new EventDaySchedule(3, false, m_startTime),
          new EventDaySchedule(4, false, m_startTime),
          new EventDaySchedule(5, false, m_startTime),
          new EventDaySchedule(6, true, m_startTime)
        };
      SubscribePropertyChanged();
    }
    /// <summary>Конструктор копирования</summary>
    public EventWeekSchedule(EventWeekSchedule ws)
    {
      m_enabled = ws.m_enabled;
      // Always seven slots; each source day is copied through its copy constructor, so edits to
      // the copy do not reach the source.
      m_day = new EventDaySchedule[7];
      for (var i = 0; i < ws.m_day.Length; i++)
      {
        var day = ws.m_day[i];
        m_day[i] = new EventDaySchedule(day);
      }
      // Subscribes to the new day objects, not the source's, so the copy raises its own Days
      // notifications.
      SubscribePropertyChanged();
    }

    private void SubscribePropertyChanged()
    {
      foreach (var day in m_day)
      {
        day.PropertyChanged += ScheduleOnPropertyChanged;
      }
    }

    private void ScheduleOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
    {
      // A change to any day property, whatever its name, is reported as a change of Days.
      OnPropertyChanged("Days");
    }
    #endregion

    #region Public Properties
    /// <summary>Массив описаний для каждого дня недели</summary>
    public EventDaySchedule[] Days
    {
      get { return m_day; }
    }

    public bool IsDefined
    {
      // True when any day has at least one enabled slot, whatever IsEnabled is.
      get { return m_day.Any(sch => sch.IsCompositeEnabled); }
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

    /// <summary>Возвращает описание для текущего дня</summary>
    public EventDaySchedule Current
    {
      // Uses the local clock and returns null under the same conditions as GetScheduleForDate.
      get { return GetScheduleForDate(DateTime.Now); }
    }
    #endregion // Public Properties

    #region Public methods
    public EventDaySchedule GetScheduleForDate(DateTime date)
    {
      // Null when the master flag is off or no day has an enabled slot; the entry returned may
      // itself have no enabled slot.
      if (!(IsEnabled && IsDefined))
      {
        return null;
      }
      var day = date.DayOfWeek;
      var index = day.GetDayOfWeekIndex();
      return m_day[index];
    }

    public static string DayScheduleToString(EventDaySchedule daySchedule, TimeSpan? after = null)
    {
      // Without after, MinValue yields the day's earliest enabled slot; with it, the first slot
      // later than after. A day with none yields
      // TimeSpan.MinValue, whose negative ticks make the DateTime constructor throw
      // ArgumentOutOfRangeException, so callers pass only days with an enabled slot.
      // default(DateTime) plus the index is the same date as the day's DayOfWeek property.
      var dateTime = new DateTime(daySchedule.GetNearestStart(after ?? TimeSpan.MinValue).Ticks);
      var day = FormatUtils.ConvertDayOfWeekToString(default(DateTime).AddDays(daySchedule.DayOfWeekIndex));
      return $"{day} {dateTime:t}";
    }

    public static bool IsWillStart(EventDaySchedule sch)
    {
      // Time of day from the local clock; true when any enabled slot of sch is later than now,
      // whichever weekday sch belongs to.
      TimeSpan curTime = DateTime.Now - DateTime.Today;
      TimeSpan start = sch.GetNearestStart(curTime);
      return start != TimeSpan.MinValue;
    }

    #endregion // Public methods

    #region Helper methods
    private int GetNearestScheduleIndex()
    {
      // Today's entry counts only if a slot is still ahead; otherwise steps forward a day at a
      // time to the first entry with an enabled slot, without checking times. Example: on a
      // Wednesday at 10:00 with only a Wednesday 09:00 slot, today fails, six days are skipped and
      // the seventh step lands on Wednesday again. IsDefined ensures an enabled entry exists
      // before the loop; -1 when none does.
      if (IsDefined)
      {
        DateTime currentDate = DateTime.Now;
        DayOfWeek day = currentDate.DayOfWeek;

        int index = day.GetDayOfWeekIndex();
        EventDaySchedule daySchedule = m_day[index];
        if (daySchedule.IsCompositeEnabled && IsWillStart(daySchedule))
        {
          return index;
        }
        do
        {
          currentDate = currentDate.AddDays(1);
          day = currentDate.DayOfWeek;
          index = day.GetDayOfWeekIndex();
          daySchedule = m_day[index];
        }
        while (!daySchedule.IsCompositeEnabled);

        return index;
      }
      return -1;
    }
    #endregion // Helper methods

    #region ICloneable
    /// <summary>Реализация контракта ICloneable</summary>
    public object Clone()
    {
      // Goes through the copy constructor, so every day is copied into a new object.
      return new EventWeekSchedule(this);
    }
    #endregion // ICloneable Members

    #region IXmlSerializable Members

    public System.Xml.Schema.XmlSchema GetSchema()
    {
      return null;
    }

    public void ReadXml(XmlReader reader)
    {
      // The reader starts on the Restart element; missing or unparsable attributes give false for
      // flags and leave times unchanged.
      string str = reader.GetAttribute("IsEnabled");
      IsEnabled = ParseBool(str);
      // Moves to the first Day element anywhere after the current position.
      reader.ReadToFollowing("Day");
      while (reader.IsStartElement("Day"))
      {
        str = reader.GetAttribute("Index");
        int index;
        if (int.TryParse(str, out index))
        {
          // Non-numeric or out-of-range indices are skipped, and days absent from the XML keep
          // their current values.
          if (index >= 0 && index <= 6)
          {
            EventDaySchedule day = m_day[index];
            str = reader.GetAttribute("Enable");
            day.IsEnabled = ParseBool(str);
            str = reader.GetAttribute("Start");
            TimeSpan time;
            if (TimeSpan.TryParse(str, out time))
              day.Start = time;

            str = reader.GetAttribute("Enable2");
            day.IsEnabled2 = ParseBool(str);
            str = reader.GetAttribute("Start2");
            if (TimeSpan.TryParse(str, out time))
              day.Start2 = time;

            str = reader.GetAttribute("Enable3");
            day.IsEnabled3 = ParseBool(str);
            str = reader.GetAttribute("Start3");
            if (TimeSpan.TryParse(str, out time))
              day.Start3 = time;
          }
        }
        // Day elements written by WriteXml are empty, so one Read moves past the element, and
        // IsStartElement skips white space before testing the next node.
        reader.Read();
      }
      // Consumes the node after the last Day, normally the closing Restart tag.
      reader.Read();
    }

    private static bool ParseBool(string svalue)
    {
      bool value;
      // bool.TryParse accepts True or False in any case, as written by bool.ToString; anything
      // else, null included, becomes false.
      if (bool.TryParse(svalue, out value))
        return value;
      return false;
    }

    public void WriteXml(XmlWriter writer)
    {
      // XmlSerializer writes the Restart element itself around this call; only its attributes and
      // the Day children are written here.
      writer.WriteAttributeString("IsEnabled", IsEnabled.ToString());
      for (int index = 0; index < m_day.Length; index++)
      {
        var day = m_day[index];
        writer.WriteStartElement("Day");
        writer.WriteAttributeString("Index", index.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("Enable", day.IsEnabled.ToString());
        // TimeSpan.ToString uses the constant format, such as 01:00:00, which TimeSpan.TryParse in
        // ReadXml reads back.
        writer.WriteAttributeString("Start", day.Start.ToString());
        writer.WriteAttributeString("Enable2", day.IsEnabled2.ToString());
        writer.WriteAttributeString("Start2", day.Start2.ToString());
        writer.WriteAttributeString("Enable3", day.IsEnabled3.ToString());
        writer.WriteAttributeString("Start3", day.Start3.ToString());
        writer.WriteEndElement();
      }
    }
    #endregion // IXmlSerializable Members

    #region IEquatable<EventWeekSchedule> Members
    public static bool operator ==(EventWeekSchedule schedule1, EventWeekSchedule schedule2)
    {
      return Equals(schedule1, schedule2);
    }

    public static bool operator !=(EventWeekSchedule schedule1, EventWeekSchedule schedule2)
    {
      return !(schedule1 == schedule2);
    }

    /// <summary>
    /// Реализация контракта IEquatable.
    /// </summary>
    public bool Equals(EventWeekSchedule other)
    {
      if (other == null)
        return false;
      if (ReferenceEquals(this, other))
        return true;
      // SequenceEqual uses EventDaySchedule.Equals, so days are compared by flags and times in
      // index order.
      return m_enabled.Equals(other.m_enabled)
        && m_day.SequenceEqual(other.m_day);
    }

    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;

      if (ReferenceEquals(this, obj))
        return true;

      var other = obj as EventWeekSchedule;
      return other != null && Equals(other);
    }

    public override int GetHashCode()
    {
      return m_day.Aggregate(m_enabled.GetHashCode(), (hashCode, day) => (hashCode * 397) ^ day.GetHashCode());
    }
    #endregion // IEquatable<EventWeekSchedule> Members

    public override string ToString()
    {
      if (IsEnabled)
      {
        // -1 only when no day has an enabled slot.
        int nearestIndex = GetNearestScheduleIndex();
        if (nearestIndex != -1)
        {
          var scheduleForDate = m_day[nearestIndex];
          // Today's entry shows the slot still ahead, not the day's earliest one, which has passed.
          TimeSpan curTime = DateTime.Now - DateTime.Today;
          bool isToday = nearestIndex == DateTime.Now.DayOfWeek.GetDayOfWeekIndex() && scheduleForDate.GetNearestStart(curTime) != TimeSpan.MinValue;
          return DayScheduleToString(scheduleForDate, isToday ? curTime : (TimeSpan?)null);
        }

        return RM.GetStringOrId("Not defined");
      }

      return RM.GetStringOrId("Not used");
    }
  }
}
