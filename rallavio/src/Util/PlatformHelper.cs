/*
 * Small static helpers for platform-dependent values, finding today among event days, time formats
 * and event sort order.
 */
namespace rallavio.Util;

public static class PlatformHelper
{
    /// <summary>
    /// Returns the android argument; the values passed for every other platform are not read.
    /// </summary>
    public static T OnPlatform<T>(T iOS = default, T android = default, T windows = default, T ios = default, T uwp = default) => android;

    public static void OnPlatform(Action iOS, Action android, Action windows) => android();
}

public static class DateUtil
{
    public static DateTime GetCurrentDayWithOffset(Dictionary<DateTime, List<EventSchedule>> programByDay)
    {
        foreach (var day in programByDay.Keys)
        {
            // Each day's first schedule supplies the UTC offset. For example, 23:30 UTC with an
            // offset of +02:00 falls on the next day, so that day matches.
            if (day == (DateTime.UtcNow + programByDay[day].FirstOrDefault().start_local.Offset).Date)
                return day;
        }
        // MaxValue is returned when no key is today.
        return DateTime.MaxValue;
    }

    public static string GetStartAndEndDateTimeFormatStringForEventSingleTimezone() => "{0:HH:mm} - {1:HH:mm} ({2:HH:mm} - {3:HH:mm})";

    /// <summary>
    /// Counts whole seconds since UnixEpoch; the cast drops any fraction.
    /// </summary>
    public static long ToUnixTime(DateTime date) => (long)(date - DateTime.UnixEpoch).TotalSeconds;
}

public static class SortUtil
{
    public static int DateComparison(Event a, Event b) => a.start.CompareTo(b.start);

    /// <summary>
    /// Swapped operands put later starts first.
    /// </summary>
    public static int ReverseDateComparison(Event a, Event b) => b.start.CompareTo(a.start);
}
