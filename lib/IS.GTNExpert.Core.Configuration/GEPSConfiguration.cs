using System;
using System.Collections.Generic;
using System.Linq;

namespace IS.GTNExpert.Core.Configuration
{
    public enum GEPSNotificationTypesEnum
    {
        Checkup,
        CheckupByDays,
        UTM,
        UTMByDays,
        Fines
    }

    public enum GEPSAdapterTypeEnum
    {
        SMS
    }

    public class GEPSConfiguration
    {
        public List<GEPSNotificationTypesEnum> Groups { get; set; }

        public List<GEPSAdapterTypeEnum> Adapters { get; set; }

        public static GEPSConfiguration GetGEPSConfiguration(int regionCode)
        {
            return new GEPSConfiguration
            {
                Groups = Enum.GetValues(typeof(GEPSNotificationTypesEnum)).Cast<GEPSNotificationTypesEnum>().ToList(),
                Adapters = Enum.GetValues(typeof(GEPSAdapterTypeEnum)).Cast<GEPSAdapterTypeEnum>().ToList()
            };
        }
    }
}
