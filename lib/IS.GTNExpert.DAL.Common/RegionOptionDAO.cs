/*
 * Reads region options stored as text, through the base class's Get, and returns them as int,
 * bool, date or time parts. Each reader falls back to a default when the option is missing or
 * cannot be parsed.
 */
using System;
using IS.GTNExpert.Platform.DAL.Common;

namespace IS.GTNExpert.DAL.Common
{
    public class RegionOptionDAO : PlatformRegionOptionDAO
    {
        public RegionOptionDAO(UnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public int GetIntOption(long id)
        {
            int value;
            // A missing row or non-numeric text gives 0, so a stored 0 cannot be told apart from a
            // missing option.
            return int.TryParse(Get(id)?.ValueData, out value) ? value : 0;
        }

        public bool GetOptionBoolean(long id)
        {
            // Only the exact text "1" counts as true; "true" or "01" give false.
            return Get(id)?.ValueData == "1";
        }

        public DateTime? GetDateTimeOption(long id)
        {
            DateTime value;
            return DateTime.TryParse(Get(id)?.ValueData, out value) ? value : (DateTime?)null;
        }

        public int GetTimeOptionHour(long id)
        {
            var time = GetDateTimeOption(id);
            // For a stored "14:30", TryParse gives today's date at that time, so this returns 14
            // and the minute reader returns 30.
            return time.HasValue ? time.Value.Hour : 0;
        }

        public int GetTimeOptionMinute(long id)
        {
            var time = GetDateTimeOption(id);
            return time.HasValue ? time.Value.Minute : 0;
        }
    }
}
