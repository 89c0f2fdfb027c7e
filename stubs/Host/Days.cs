// Stand-in of the host's SDK: days and their start shift, and small helpers.
using System.Globalization;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>How long after midnight a day starts.</summary>
    public readonly record struct DayStartShift(TimeSpan Shift)
    {
        public static implicit operator TimeSpan(DayStartShift shift) => shift.Shift;
    }

    public static class DayStartShiftExtensions
    {
        /// <summary>The time shifted by the day start shift (a day's midnight becomes its start).</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time + dayStartShift;

        /// <summary>The date of the day that holds the time, days starting at the shift.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;
    }

    public static class DateTimeHelper
    {
        /// <summary>The calendar date of a time.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>Days are numbered consecutively (DateOnly.DayNumber). A day ends one tick before the next begins.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int day, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(int day, TimeSpan dayStartShift) => AsStartDateTime(day + 1, dayStartShift).AddTicks(-1);
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public static class DayStartShiftSetting
    {
        /// <summary>The "DayStartShift" setting (a TimeSpan, e.g. 04:00), none by default.</summary>
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
            new(TimeSpan.Parse(settings.Get<string>("DayStartShift") ?? "0", CultureInfo.InvariantCulture));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#RRGGBB" as 0xRRGGBB.</summary>
        public static int ToRgb(string color) => int.Parse(color.TrimStart('#')[^6..], NumberStyles.HexNumber);

        /// <summary>"#RRGGBB" as 0xFFRRGGBB.</summary>
        public static int ToArgb(string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportDescriptions
    {
        public static string GetPluginTooltipDescription(this string displayName, string? description) => Describe(displayName, description);

        public static string GetPluginDetailsDescription(this string displayName, string? description) => Describe(displayName, description);

        private static string Describe(string displayName, string? description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + "\n" + description;
    }
}
