/*
 * Provides extension methods that let string, date, enum and collection helpers read as calls on
 * the value itself. Most forward directly to string, Enum, Regex or DateTime members.
 * ProcessExceptionDetails hands off to Utility, while EmptyStringIfNull and AddStringIfNotNull are
 * built on DefaultStringIfNullOrEmpty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Scheduler.Helper
{
    public static class VariableExtension
    {
        public static T ParseToEnum<T>(this string enumName)
        {
            // Enum.Parse here is case-sensitive and throws on a null, empty or unknown name, or
            // when T is not an enum type. A numeric string such as "7" parses even if no member
            // has that value.
            return (T)Enum.Parse(typeof(T), enumName);
        }

        public static string GetDefaultString(this DateTime dateTime)
        {
            // Drops the time of day and zero-pads month and day, so the third of March ends in
            // -03-03.
            return dateTime.ToString("yyyy-MM-dd");
        }

        /// <summary>
        ///     WhichWeek: 0 = this week, -1 = last week, 1 = next week
        ///     dayOfWeek: Monday ~ Sunday
        /// </summary>
        public static DateTime GetDayOfGivenWeek(this DateTime dateTime, DayOfWeek dayOfWeek = DayOfWeek.Monday, int WhichWeek = 0)
        {
            // Sunday counts as 0, so asking for Monday from a Sunday moves forward: Sunday 7th,
            // Monday, week 0 gives 0*7 + 1 - 0 = +1, the 8th.
            var changeDay = WhichWeek * 7 + (int)dayOfWeek - (int)dateTime.DayOfWeek;
            // Weeks run Sunday to Saturday. From a Saturday, Monday in week 0 is 1 - 6 = -5, five
            // days back, and WhichWeek -1 moves another 7 days back. Time of day is kept.
            return dateTime.AddDays(changeDay);
        }


        /// <summary>
        ///     Extension string function
        /// </summary>
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNotNullOrWhiteSpace(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        public static string EmptyStringIfNull(this string value)
        {
            return value.DefaultStringIfNullOrEmpty("");
        }

        public static string DefaultStringIfNullOrEmpty(this string value, string defVal)
        {
            return string.IsNullOrEmpty(value) ? defVal : value;
        }

        public static string AddStringIfNotNull(this string value, string frontVal = null, string backVal = null)
        {
            // A null or empty value comes back unchanged, so null stays null. Otherwise a null
            // front or back counts as empty: "x" with front "(" and no back gives "(x".
            if (string.IsNullOrEmpty(value)) return value;
            return frontVal.EmptyStringIfNull() + value + backVal.EmptyStringIfNull();
        }

        public static string ProcessExceptionDetails(this Exception e)
        {
            return Utility.ProcessExceptionDetails(e);
        }

        public static string ToSubStr(this DayOfWeek day)
        {
            // Monday becomes MON; ToUpper uses the current culture.
            return day.ToString().Substring(0, 3).ToUpper();
        }

        public static bool IsWeekend(this DateTime date)
        {
            return date.DayOfWeek == DayOfWeek.Saturday ||
                   date.DayOfWeek == DayOfWeek.Sunday;
        }

        public static string Join(this IEnumerable<string> strings, string separator)
        {
            // A null element becomes an empty entry, so "a" and null joined with "," give "a,".
            return string.Join(separator, strings);
        }
        /// <summary>
        ///     "sampleStationABC" => "sample Station ABC"
        /// </summary>
        public static string AddSpaceInFrontCapital(this string value)
        {
            // Only a lowercase ASCII letter directly followed by an uppercase one gets a space, so
            // capital runs stay together; "HTTPServer" comes back unchanged.
            return Regex.Replace(value, "([a-z])([A-Z])", "$1 $2");
        }

        public static string GetJoinString(this IEnumerable<string> value, string joinSeparator = ",")
        {
            return string.Join(joinSeparator, value);
        }

        /// <summary>
        /// All three overloads default to a comma with no space: 1, 2 and 3 give "1,2,3".
        /// </summary>
        public static string GetJoinString(this IEnumerable<long> value, string joinSeparator = ",")
        {
            return string.Join(joinSeparator, value);
        }

        public static string GetJoinString(this IEnumerable<int> value, string joinSeparator = ",")
        {
            return string.Join(joinSeparator, value);
        }
    }
}
