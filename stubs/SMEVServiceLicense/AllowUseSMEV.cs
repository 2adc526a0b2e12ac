// Stand-in for the maker's licence library SMEVServiceLicense: it decides which region may use which exchange, and grants no region.
using System.Collections.Generic;

namespace SMEVServiceLicense
{
    public static class AllowUseSMEV
    {
        public enum SendStatementType
        {
            None
        }

        public class PortalSettings
        {
            public SendStatementType SendStatementType { get; set; }
        }

        public static readonly List<byte> ListGEPS = new List<byte>();
        public static readonly List<byte> ListAllowFNS = new List<byte>();
        public static readonly List<byte> ListGASU = new List<byte>();
        public static readonly Dictionary<byte, PortalSettings> ListAllowPortal = new Dictionary<byte, PortalSettings>();
    }

    public static class AdditionalFunctionsForRegion
    {
        public static bool GetIsUseOdomp(byte regionCode)
        {
            return false;
        }
    }

    public static class GISGMPAdapterRegion
    {
        public static bool GetIsUseRnip(byte regionCode)
        {
            return false;
        }

        public static bool GetIsUseUnp(byte regionCode)
        {
            return false;
        }
    }

    public static class EPGUModule
    {
        public static readonly List<int> ListModuleChecks = new List<int>();
    }
}
