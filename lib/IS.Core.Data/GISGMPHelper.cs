using System;
using System.Globalization;

namespace IS.Core.Data
{
    public static class GISGMPHelper
    {
        /// <summary>
        /// Tells whether the GIS GMP exchange version stored in region option 221 belongs to one of the families named by the
        /// flags: the first is format 1.x through SMEV 2, where the answer comes in the call itself; the second is format 2.0
        /// through SMEV 3, where the answer comes later to the questions sent. An empty or unreadable version belongs to none.
        /// </summary>
        public static bool CheckVersionGisGmpFromVersionSmev(string versionSmev, bool isFirstVersion,
            bool isSecondVersion, bool isThirdVersion = false)
        {
            var parts = (versionSmev ?? string.Empty).Trim().Split('.');
            if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor))
            {
                return false;
            }
            return (isFirstVersion && major == 1) || (isSecondVersion && major == 2 && minor == 0);
        }
    }
}
