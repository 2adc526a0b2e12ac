using System;

namespace IS.GTNExpert.Platform.Common
{
    public static class DateHelper
    {
        /// <summary>
        /// The earliest date the program uses, the default for "never done".
        /// </summary>
        public static readonly DateTime GtnBeginDate = new DateTime(1900, 1, 1);

        /// <summary>
        /// 00:00 of the date's day.
        /// </summary>
        public static DateTime StartOfDay(this DateTime date)
        {
            return date.Date;
        }

        /// <summary>
        /// The last moment (tick) of the date's day.
        /// </summary>
        public static DateTime EndOfDay(this DateTime date)
        {
            return date.Date.AddDays(1).AddTicks(-1);
        }

        /// <summary>
        /// The first day of the quarter after the date's one: 2024-05-17 gives 2024-07-01, 2024-11-02
        /// gives 2025-01-01.
        /// </summary>
        public static DateTime? GetStartDateNextQuarterly(DateTime date)
        {
            var quarterStart = new DateTime(date.Year, (date.Month - 1) / 3 * 3 + 1, 1);
            return quarterStart.AddMonths(3);
        }

        /// <summary>
        /// The word "день" in the form that follows the number: 1 день, 2 дня, 5 дней, 11 дней,
        /// 21 день.
        /// </summary>
        public static string GetStringCountDay(int count)
        {
            int lastTwo = Math.Abs(count) % 100;
            int last = lastTwo % 10;

            if (lastTwo >= 11 && lastTwo <= 14)
                return "дней";
            if (last == 1)
                return "день";
            if (last >= 2 && last <= 4)
                return "дня";
            return "дней";
        }
    }
}
