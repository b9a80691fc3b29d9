namespace BelraLia.Shared
{
    public static class QuartzCron
    {
        // Every minute
        public static string EveryMinute => "0 * * ? * *";

        // Every 5 minutes
        public static string Every5Minutes => "0 */5 * ? * *";

        // Every 10 minutes
        public static string Every10Minutes => "0 */10 * ? * *";

        // Every 15 minutes
        public static string Every15Minutes => "0 */15 * ? * *";

        // Every 30 minutes
        public static string Every30Minutes => "0 */30 * ? * *";

        // Every hour
        public static string EveryHour => "0 0 * ? * *";

        // Daily at midnight
        public static string EveryDayMidnight => "0 0 0 ? * *";

        // Daily at 8:00 AM
        public static string EveryDay8AM => "0 0 8 ? * *";

        // Every Sunday at midnight
        public static string EverySundayMidnight => "0 0 0 ? * SUN";

        // Every weekday at 6:00 PM
        public static string EveryWeekday6PM => "0 0 18 ? * MON-FRI";
    }
}
