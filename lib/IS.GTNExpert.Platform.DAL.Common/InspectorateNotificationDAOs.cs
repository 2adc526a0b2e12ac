/*
 * Data access over a UnitOfWork given to each DAO's constructor, so several DAOs built on one unit
 * share its tracked entities and its SaveChanges. Inspectorates and inspectors are read by code,
 * id or flag; InspectorDAO.GetById fills a missing Inspectorate through InspectorateDAO on the
 * same unit. NotificationDAO adds notifications to an inspectorate, an inspector or every admin,
 * and, as an ICleanableDAO, counts and deletes them by age. NetMachineDAO records which Windows
 * machine and user hold a network number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.Platform.DAL.Common
{
    public class InspectorateDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public InspectorateDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// The zero inspectorate is the one whose Code is 0; null when there is none.
        /// </summary>
        public Inspectorate GetZeroInspectorate()
        {
            return GetByCode(0);
        }

        public Inspectorate GetZeroInspectorate(byte regionCode)
        {
            return GetByCode(0);
        }

        public IEnumerable<Inspectorate> GetAll()
        {
            return _unitOfWork.DbSet<Inspectorate>().ToList();
        }

        public Inspectorate GetByCode(int code)
        {
            // No ordering is given, so with several rows of one code the database picks which
            // comes back; null when none matches.
            return _unitOfWork.DbSet<Inspectorate>().FirstOrDefault(x => x.Code == code);
        }

        public Inspectorate GetById(long id)
        {
            return _unitOfWork.DbSet<Inspectorate>().FirstOrDefault(x => x.Id == id);
        }
    }

    public class InspectorDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public InspectorDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public Inspector GetById(long id)
        {
            Inspector inspector = _unitOfWork.DbSet<Inspector>().FirstOrDefault(x => x.Id == id);
            // Inspectorate is loaded separately only when it came back null while Inspectorate_Id
            // is set, so a missing inspectorate row leaves it null.
            if (inspector != null && inspector.Inspectorate == null && inspector.Inspectorate_Id.HasValue)
            {
                inspector.Inspectorate = new InspectorateDAO(_unitOfWork).GetById(inspector.Inspectorate_Id.Value);
            }
            return inspector;
        }

        public IEnumerable<Inspector> GetByInspectorateId(long inspectorateId)
        {
            // Inspectors whose Inspectorate_Id is null never match.
            return _unitOfWork.DbSet<Inspector>().Where(x => x.Inspectorate_Id == inspectorateId).ToList();
        }

        /// <summary>
        /// The administrators of the PGU exchange (IsPguAdmin).
        /// </summary>
        public IEnumerable<Inspector> GetPguAdmin()
        {
            return _unitOfWork.DbSet<Inspector>().Where(x => x.IsPguAdmin).ToList();
        }
    }

    public class NotificationDAO : ICleanableDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public NotificationDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// With checkDuplicate nothing is added when the inspectorate already has a notification with this text.
        /// </summary>
        public void AddNotificationForInspectorate(long inspectorateId, string text, int notificationType,
            int notificationTypeForGrouping, bool saveChanges = true, int priority = 0, bool checkDuplicate = false)
        {
            // The check runs only with checkDuplicate and looks for the same inspectorate and the
            // same Text in the table.
            if (checkDuplicate && _unitOfWork.ExecuteQuery<Notification>(
                    "SELECT TOP 1 [Id] FROM [dbo].[NotificationSet] WHERE [Inspectorate_Id] = {0} AND [Text] = {1}", inspectorateId, text).Any())
            {
                return;
            }
            // No inspector is set, so the notification belongs to the inspectorate as a whole; it
            // is stamped with the current local time.
            Add(inspectorateId, null, text, notificationType, notificationTypeForGrouping, DateTime.Now, saveChanges);
        }

        public void AddNotification(long? inspectorateId, string text, int notificationType,
            int notificationTypeForGrouping, DateTime creationDate, long inspectorId)
        {
            // Unlike the other adders this one always saves at once and takes the creation date
            // from the caller.
            Add(inspectorateId, inspectorId, text, notificationType, notificationTypeForGrouping, creationDate, true);
        }

        /// <summary>
        /// One notification to each administrator.
        /// </summary>
        public void AddNotificationForAdmins(string text, int notificationTypeForGrouping, bool saveChanges,
            int priority, int notificationType)
        {
            // Admins are chosen by the IsAdmin column, not IsPguAdmin, and read fully by ToList
            // before adding; each Add passes false so all notifications are saved together by one
            // SaveChanges below, or by the caller when saveChanges is false.
            foreach (var admin in _unitOfWork.ExecuteQuery<Inspector>("SELECT * FROM [dbo].[InspectorSet] WHERE [IsAdmin] = 1 ORDER BY [Id]").ToList())
            {
                Add(admin.Inspectorate_Id, admin.Id, text, notificationType, notificationTypeForGrouping, DateTime.Now, false);
            }
            if (saveChanges)
            {
                _unitOfWork.SaveChanges();
            }
        }

        private void Add(long? inspectorateId, long? inspectorId, string text, int notificationType,
            int notificationTypeForGrouping, DateTime creationDate, bool saveChanges)
        {
            _unitOfWork.Add(new Notification
            {
                Inspectorate_Id = inspectorateId,
                Inspector_Id = inspectorId,
                Text = text,
                NotificationType_Id = notificationType,
                NotificationTypeForGrouping_Id = notificationTypeForGrouping,
                CreationDate = creationDate
            });
            if (saveChanges)
            {
                _unitOfWork.SaveChanges();
            }
        }

        public long GetCount()
        {
            return _unitOfWork.DbSet<Notification>().LongCount();
        }

        public long DeleteOutdatedEntities(long age)
        {
            // age is in days: with age 30 every notification created more than 30 days before now
            // is deleted, and age 0 removes all created before this moment. Returns what
            // ExecuteCommand returns.
            return _unitOfWork.ExecuteCommand("DELETE FROM [dbo].[NotificationSet] WHERE [CreationDate] < {0}",
                DateTime.Now.AddDays(-age));
        }
    }

    public class NetMachineDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public NetMachineDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public void CheckMachineName(int netNumber, long inspectorateId, bool register, long userId)
        {
            var machine = _unitOfWork.DbSet<NetMachine>().FirstOrDefault(x => x.NetNumber == netNumber && x.Inspectorate_Id == inspectorateId);
            // A missing machine is created only when register is true; an existing one is always
            // stamped with this computer's name and userId and saved, even when register is false.
            if (machine == null)
            {
                if (!register)
                {
                    return;
                }
                machine = new NetMachine { NetNumber = netNumber, Inspectorate_Id = inspectorateId };
                _unitOfWork.Add(machine);
            }
            machine.MachineName = Environment.MachineName;
            machine.User_Id = userId;
            _unitOfWork.SaveChanges();
        }
    }
}
