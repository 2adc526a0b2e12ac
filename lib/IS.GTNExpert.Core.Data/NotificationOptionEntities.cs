/*
 * Plain data classes for notifications, options and option types. They carry no logic and only
 * hold values keyed by numeric ids.
 */
using System;

namespace IS.GTNExpert.Core.Data
{
    public class Notification
    {
        public long Id { get; set; }
        public long? Inspectorate_Id { get; set; }
        public long? Inspector_Id { get; set; }
        public string Text { get; set; }
        public int NotificationType_Id { get; set; }
        public int NotificationTypeForGrouping_Id { get; set; }
        public DateTime CreationDate { get; set; }
    }

    public class Option
    {
        public long Id { get; set; }
        /// <summary>
        /// This is nullable, so an option row can exist with no inspectorate set.
        /// </summary>
        public long? Inspectorate_Id { get; set; }
        public long OptionType_Id { get; set; }
        public string ValueData { get; set; }
    }

    public class OptionType
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
