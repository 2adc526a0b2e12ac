/*
 * Supplies the fixed event source and log names for the service's Windows event log.
 */
namespace GTNExpertService
{
    public static class EventLogConsts
    {
        public static string Source
        {
            get { return "GTNExpertServiceSource"; }
        }

        public static string Log
        {
            get { return "GTNExpertServiceLog"; }
        }
    }
}
