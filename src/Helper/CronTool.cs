/*
 * Builds Quartz-style cron strings with seven space-separated fields: second, minute, hour, day of
 * month, month, day of week and year. Each builder fills those fields through string.Format. It
 * puts "?" in whichever of day of month or day of week is left unset, because that format takes a
 * value in only one of them. SetHour and SetMinute rewrite one field of an existing string by
 * splitting on single spaces, so they expect strings laid out like the builders' output.
 */
using Scheduler.DatabaseModel;
using Scheduler.EnumModel;
using Scheduler.Model;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.Http;
using EmailQueueModel = Scheduler.Model.EmailQueueModel;
using System.Reflection.Emit;
using System.Xml.Serialization;
using Scheduler.Service;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using System.Runtime.Remoting.Messaging;
using NodaTime.TimeZones;
using Quartz;

namespace Scheduler.Helper
{
    #region CronMaker

    // class for tool to make cron query string
    public class CronTool
        {
            public static string AtHourEveryDay(int hour)
            {
                return string.Format("0 0 {0} 1/1 * ? *", hour);
            }

            public static string AtTimeEveryDay(int hour, int minute = 0, int second = 0)
            {
                return string.Format("{0} {1} {2} 1/1 * ? *", second, minute, hour);
            }

            public static string EveryMinute(int minute, int startMin = 0)
            {
                // EveryMinute(15, 5) gives "0 5/15 * 1/1 * ? *", which fires at second 0 of
                // minutes 5, 20, 35 and 50 of every hour.
                return string.Format("0 {0}/{1} * 1/1 * ? *", startMin, minute);
            }

            public static string EverySecond(int second, int startSec = 0)
            {
                return string.Format("{0}/{1} * * 1/1 * ? *", startSec, second);
            }

            public static string EveryHour(int hour, int startHour = 0)
            {
                return string.Format("0 0 {0}/{1} 1/1 * ? *", startHour, hour);
            }

            public static string AtTimeEveryHour(int minute, int second = 0)
            {
                return string.Format("{0} {1} * 1/1 * ? *", second, minute);
            }

            public static string AtTimeEveryWeek(DayOfWeek dayOfWeek, int hour, int minute = 0, int second = 0)
            {
                // ToSubStr on the DayOfWeek fills the day-of-week field, so day of month is "?".
                return string.Format("{0} {1} {2} ? * {3} *", second, minute, hour, dayOfWeek.ToSubStr());
            }

            public static string AtHourDailyOfWeek(DayOfWeek dayOfWeekFrom, DayOfWeek dayOfWeekTo, int hour)
            {
                return string.Format("0 0 {0} ? * {1}-{2} *", hour, dayOfWeekFrom.ToSubStr(), dayOfWeekTo.ToSubStr());
            }
            
            public static string AtDateTimeEveryMonth(int dayOfMonth, int hour = 0, int minute = 0, int second = 0)
            {
                // AtDateTimeEveryMonth(1, 2) gives "0 0 2 1 1/1 ? *", 02:00 on the 1st.
                return string.Format("{0} {1} {2} {3} 1/1 ? *", second, minute, hour, dayOfMonth);
            }

            public static string AtDateTimeEveryMonth(DayOfWeek dayOfWeek, int seqOfDayOfWeek = 0, int hour = 0, int minute = 0,int second =0,int EveryXMonth =1)
            {
                // A seqOfDayOfWeek from 1 to 5 appends "#n", meaning the nth such weekday of the
                // month; any other value leaves the plain weekday, which fires on every one.
                // EveryXMonth 3 gives month field "1/3", every third month starting from January.
                return string.Format("{0} {1} {2} ? 1/{3} {4}{5} *", second, minute, hour, EveryXMonth, dayOfWeek.ToSubStr(), seqOfDayOfWeek > 0 && seqOfDayOfWeek <= 5 ? "#" + seqOfDayOfWeek : "");
            }

            public static string SetHour(string query, int hour)
            {
                string[] queryArr = query.Split(' ');
                // Index 2 is the hour field; a query with fewer than three fields makes this throw
                // IndexOutOfRangeException.
                queryArr[2] = hour.ToString();
                return queryArr.Join(" ");
            }

            public static string SetMinute(string query, int minute)
            {
                string[] queryArr = query.Split(' ');
                queryArr[1] = minute.ToString();
                return queryArr.Join(" ");
            }
    }
    #endregion
}
