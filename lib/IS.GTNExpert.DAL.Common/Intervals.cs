namespace IS.GTNExpert.DAL.Common
{
    /// <summary>
    /// Timer periods in milliseconds (System.Threading.Timer.Change).
    /// </summary>
    public static class Intervals
    {
        public const int OneMinute = 60 * 1000;
        public const int FiveMinutes = 5 * OneMinute;
        public const int OneHour = 60 * OneMinute;
        public const int FiveHours = 5 * OneHour;
        public const int OneDay = 24 * OneHour;
    }

    /// <summary>
    /// Special codes that the USMT loader reports as ProgressPercentage beside real percentages
    /// (0-100), so they lie above 100.
    /// </summary>
    public enum ProgressEnum
    {
        /// <summary>The next exchange date changed (USMTLoaderState.NextExchangeDate).</summary>
        UpdatedSubscrTime = 101,

        /// <summary>The exchange stopped on an error (USMTLoaderState.log).</summary>
        EndOnError = 102,

        /// <summary>A line was added to the log (USMTLoaderState.log).</summary>
        Added = 103
    }
}
