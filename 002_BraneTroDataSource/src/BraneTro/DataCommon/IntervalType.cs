/*
 * The days a pretrade time interval applies to: one specific date, one day of the week, work days
 * or the weekend.
 */
namespace BraneTro.DataCommon
{
    public enum IntervalType
    {
        SpecificDate,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday,
        Sunday,
        WorkDays,
        Weekend,
    }
}
