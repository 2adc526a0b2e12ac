namespace IS.GTNExpert.Core.Data.Consts.Logs
{
    /// <summary>
    /// Limits of the Serilog rolling files: the service's own logs and the smaller per-task logs.
    /// </summary>
    public static class LogConsts
    {
        public const long FileSizeLimitBytes = 10 * 1024 * 1024;
        public const int RetainedFileCountLimit = 31;

        public const long SmallFileSizeLimitBytes = 1024 * 1024;
        public const int SmallRetainedFileCountLimit = 7;
    }
}
