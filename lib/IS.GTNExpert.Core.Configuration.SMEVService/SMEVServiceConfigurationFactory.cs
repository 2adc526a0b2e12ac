/*
 * Reads from appSettings whether the region uses each SMEV service type and returns the results as
 * display-form settings; only the car-by-owner query type is read.
 */
using System.Configuration;
using System.Linq;

namespace IS.GTNExpert.Core.Configuration.SMEVService
{
    public class SMEVServiceTypeSettings
    {
        public bool IsUsed { get; set; }
    }

    public class DisplayFormSettings
    {
        public SMEVServiceTypeSettings QueryCarByOwnerServiceType { get; set; } = new SMEVServiceTypeSettings();
    }

    /// <summary>
    /// Service types of SMEV used by a region: appSettings key "SMEVService.&lt;ServiceType&gt;" lists the region codes, comma-separated.
    /// </summary>
    public class SMEVServiceConfigurationFactory
    {
        private readonly byte _regionCode;

        public SMEVServiceConfigurationFactory(byte regionCode)
        {
            _regionCode = regionCode;
        }

        public DisplayFormSettings GetDisplayFormSettings()
        {
            return new DisplayFormSettings
            {
                QueryCarByOwnerServiceType = new SMEVServiceTypeSettings { IsUsed = IsUsed("QueryCarByOwnerServiceType") }
            };
        }

        /// <summary>
        /// Region codes are compared as trimmed decimal strings: "5, 77" matches region 77 but not
        /// 7, and "077" would not match 77. A missing key reads as empty and matches nothing.
        /// </summary>
        private bool IsUsed(string serviceType)
        {
            return (ConfigurationManager.AppSettings["SMEVService." + serviceType] ?? string.Empty)
                .Split(',').Any(x => x.Trim() == _regionCode.ToString());
        }
    }
}
