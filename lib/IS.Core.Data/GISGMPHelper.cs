using System;

namespace IS.Core.Data
{
    public static class GISGMPHelper
    {
        /// <summary>
        /// Tells whether the GIS GMP exchange version stored in region option 221 belongs to one of
        /// the families named by the flags. The callers read the first flag as "a request may go out
        /// at once" and the second as "a request waits for the answers to the earlier SMEV
        /// questions" (Service1.7.cs QueryGisGmp, Service1.9.cs SendGisGmpCharges). Which version
        /// strings make up each family is not known here.
        /// </summary>
        public static bool CheckVersionGisGmpFromVersionSmev(string versionSmev, bool isFirstVersion,
            bool isSecondVersion, bool isThirdVersion = false)
        {
            throw new NotImplementedException(
                "ГИС ГМП: неизвестно, какие значения версии (опция 221) относятся к каждому признаку.");
        }
    }
}
