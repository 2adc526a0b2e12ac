/*
 * Reads region option values by id through PlatformRegionOptionDAO; GetOptionString yields null
 * when Get finds no option.
 */
using System.Collections.Generic;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.DAL.Common;

namespace IS.GTNExpert.Platform.BLL
{
    public class RegionOptionBLL
    {
        private readonly PlatformRegionOptionDAO _regionOptionDAO;

        public RegionOptionBLL(List<UserRights> userRights, UnitOfWork unitOfWork)
        {
            _regionOptionDAO = new PlatformRegionOptionDAO(unitOfWork);
        }

        public string GetOptionString(long id)
        {
            return _regionOptionDAO.Get(id)?.ValueData;
        }
    }
}
