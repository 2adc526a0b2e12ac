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

    public class SMEVServiceConfigurationFactory
    {
        public SMEVServiceConfigurationFactory(byte regionCode)
        {
        }

        public DisplayFormSettings GetDisplayFormSettings()
        {
            return new DisplayFormSettings();
        }
    }
}
