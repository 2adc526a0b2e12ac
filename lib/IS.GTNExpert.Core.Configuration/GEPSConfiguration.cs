using System;
using System.Collections.Generic;
using System.Configuration;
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

    /// <summary>
    /// The GEPS notices a region sends and the adapters it uses: appSettings key "GEPS.&lt;member&gt;"
    /// (a member of either enum) lists the region codes, comma-separated.
    /// </summary>
    public class GEPSConfiguration
    {
        public List<GEPSNotificationTypesEnum> Groups { get; set; }

        public List<GEPSAdapterTypeEnum> Adapters { get; set; }

        public static GEPSConfiguration GetGEPSConfiguration(int regionCode)
        {
            return new GEPSConfiguration
            {
                Groups = ForRegion<GEPSNotificationTypesEnum>(regionCode),
                Adapters = ForRegion<GEPSAdapterTypeEnum>(regionCode)
            };
        }

        private static List<T> ForRegion<T>(int regionCode)
        {
            return Enum.GetValues(typeof(T)).Cast<T>()
                .Where(x => (ConfigurationManager.AppSettings["GEPS." + x] ?? string.Empty).Split(',').Any(r => r.Trim() == regionCode.ToString()))
                .ToList();
        }
    }
}
