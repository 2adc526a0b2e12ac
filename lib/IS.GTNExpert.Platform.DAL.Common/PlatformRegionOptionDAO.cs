/*
 * Small lookups on a shared UnitOfWork: a region option by Id and the database version row, plus
 * the contract NotificationDAO fulfils for counting and purging.
 */
using System;
using System.Linq;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.Platform.DAL.Common
{
    public class PlatformRegionOptionDAO
    {
        public readonly UnitOfWork _unitOfWork;

        public PlatformRegionOptionDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public RegionOption Get(long id)
        {
            return _unitOfWork.DbSet<RegionOption>().FirstOrDefault(x => x.Id == id);
        }
    }

    public class DbVersionDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public DbVersionDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public DbVersion Get()
        {
            // Takes the first DbVersion row with no ordering; null for an empty table.
            return _unitOfWork.DbSet<DbVersion>().FirstOrDefault();
        }
    }

    public interface ICleanableDAO
    {
        long GetCount();

        /// <summary>
        /// NotificationDAO treats age as a number of days before now.
        /// </summary>
        long DeleteOutdatedEntities(long age);
    }
}
