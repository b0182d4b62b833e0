using System;
using System.Globalization;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// Dates as the licensing code counts them: whole days, a license lasting through its end day.
  /// </summary>
  public static class DateUtility
  {
    /// <summary>
    /// Stands for "no date", e.g. a term without a start date.
    /// </summary>
    public static readonly DateTime UninitializedDate = DateTime.MinValue;

    public static DateTime UtcNow()
    {
      return DateTime.UtcNow;
    }

    public static DateTime UtcToday()
    {
      return DateTime.UtcNow.Date;
    }

    /// <summary>
    /// Expired from the day after the end date on, e.g. an end of 31 March is expired on 1 April.
    /// </summary>
    public static bool IsExpired(DateTime endDate, DateTime currentDate)
    {
      return currentDate.Date > endDate.Date;
    }

    /// <summary>
    /// No end date never expires.
    /// </summary>
    public static bool IsExpired(DateTime? endDate, DateTime currentDate)
    {
      return endDate.HasValue && IsExpired(endDate.Value, currentDate);
    }

    /// <summary>
    /// Active today (UTC): started, the start day included, and not expired.
    /// </summary>
    public static bool IsActive(DateTime startDate, DateTime endDate)
    {
      DateTime now = UtcNow();
      return startDate.Date <= now.Date && !IsExpired(endDate, now);
    }

    /// <summary>
    /// The layout of dates in activation code lines, e.g. 2021-03-31; it also sorts as text.
    /// </summary>
    public static string ConvertDateToString(DateTime date)
    {
      return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
  }
}
