/*
 * Data access for USMT bookkeeping. The GetById DAOs read a whole table through DbSet and pick the
 * row in memory. USMTDeletedRecordsViewDAO finds uploaded records whose source rows are gone and
 * queues deletion messages for them. The certificate DAOs count unconfirmed upload-log rows, which
 * the loader checks before it switches certificate deletion on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.DAL.Common.USMT
{
    public class USMTDeletedRecordsDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public USMTDeletedRecordsDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public USMTDeletedRecords GetById(long id)
        {
            // DbSet loads and tracks every row of the table, and FirstOrDefault then runs in
            // memory. The result is null when the Id is absent. The GetById methods below follow
            // the same pattern.
            return _unitOfWork.DbSet<USMTDeletedRecords>().FirstOrDefault(x => x.Id == id);
        }
    }

    public class USMTCarRestrictionAboutRegistrationDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public USMTCarRestrictionAboutRegistrationDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public USMTCarRestrictionAboutRegistration GetById(long id)
        {
            return _unitOfWork.DbSet<USMTCarRestrictionAboutRegistration>().FirstOrDefault(x => x.Id == id);
        }
    }

    public class USMTWrittenOrStealingSpecialDocumentDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public USMTWrittenOrStealingSpecialDocumentDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public USMTWrittenOrStealingSpecialDocument GetById(long id)
        {
            return _unitOfWork.DbSet<USMTWrittenOrStealingSpecialDocument>().FirstOrDefault(x => x.Id == id);
        }
    }

    public class USMTUnavailableDocumentsDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public USMTUnavailableDocumentsDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public USMTUnavailableDocuments GetById(long id)
        {
            return _unitOfWork.DbSet<USMTUnavailableDocuments>().FirstOrDefault(x => x.Id == id);
        }
    }

    public class USMTExcludeDateFromTheRegistryDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public USMTExcludeDateFromTheRegistryDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public USMTExcludeDateFromTheRegistry GetById(long id)
        {
            return _unitOfWork.DbSet<USMTExcludeDateFromTheRegistry>().FirstOrDefault(x => x.Id == id);
        }
    }

    public class USMTDeletedRecordsViewDAO
    {
        private const long DeleteRecordEventType = 11;

        private readonly UnitOfWork _unitOfWork;

        public USMTDeletedRecordsViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Uploaded records of the chosen kinds whose rows are gone and that are not yet marked for
        /// deletion.
        /// </summary>
        public List<USMTDeletedRecordsView> GetWithFilter(DateTime? dateFrom, bool car, bool tempRegistration,
            bool admPractice, bool certificate, bool tempCertificate, bool specialDocument, bool carRestriction,
            bool writtenOrStealingSpecialDocument, bool unavailableDocuments, bool excludeDateFromTheRegistry,
            DateTime? dateTo, bool onlyNotMarked)
        {
            // Only these six flags select kinds. Results come grouped by kind in this order and,
            // within a kind, by log Id.
            var types = new List<USMTObjectType>();
            if (car) types.Add(USMTObjectType.Car);
            if (tempRegistration) types.Add(USMTObjectType.TempRegistration);
            if (admPractice) types.Add(USMTObjectType.AdmPractice);
            if (certificate) types.Add(USMTObjectType.Certificate);
            if (tempCertificate) types.Add(USMTObjectType.TempCertificate);
            if (specialDocument) types.Add(USMTObjectType.SpecialDocument);

            var result = new List<USMTDeletedRecordsView>();
            foreach (var type in types)
            {
                // The first NOT EXISTS finds records whose source row is gone. The second skips
                // records already in USMTDeletedRecordsSet, so records returned once drop out
                // after MarkForSending.
                var sql = "SELECT l.[Id], l.[ObjectType], l.[Object_Id] FROM [dbo].[USMTUploadSet] l WHERE l.[ObjectType] = {0}" +
                          " AND NOT EXISTS (SELECT 1 FROM " + type.Table + " s WHERE s.[Id] = l.[Object_Id])" +
                          " AND NOT EXISTS (SELECT 1 FROM [dbo].[USMTDeletedRecordsSet] d WHERE d.[ObjectType] = l.[ObjectType] AND d.[Object_Id] = l.[Object_Id])";
                result.AddRange(_unitOfWork.ExecuteQuery<USMTDeletedRecordsView>(sql + " ORDER BY l.[Id]", type.Name));
            }
            return result;
        }

        /// <summary>
        /// Records each deletion and queues its information message (event type 11) for USMT.
        /// </summary>
        public void MarkForSending(List<USMTDeletedRecordsView> records, string reason, BackgroundWorker worker, bool isAutomatic)
        {
            // Each record is saved in two steps. The first SaveChanges inserts the deletion and
            // writes its identity back into deleted.Id, which the message needs for
            // USMTDeletedRecords_Id.
            foreach (var record in records)
            {
                var deleted = new USMTDeletedRecords
                {
                    ObjectType = record.ObjectType,
                    Object_Id = record.Object_Id,
                    Reason = reason,
                    IsAutomatic = isAutomatic,
                    CreateDate = DateTime.Now,
                    Status = 0
                };
                _unitOfWork.Add(deleted);
                _unitOfWork.SaveChanges();
                _unitOfWork.Add(new USMTInformationMessage
                {
                    EventType_Id = DeleteRecordEventType,
                    Content = "<DeletedRecord><ObjectType>" + SecurityElement.Escape(record.ObjectType) + "</ObjectType><Id>" + record.Object_Id +
                              "</Id><Reason>" + SecurityElement.Escape(reason) + "</Reason></DeletedRecord>",
                    USMTDeletedRecords_Id = deleted.Id
                });
                _unitOfWork.SaveChanges();
                // worker may be null. Reporting only while progress reporting is on and the worker
                // is running avoids the InvalidOperationException that ReportProgress would throw.
                if (worker != null && worker.WorkerReportsProgress && worker.IsBusy)
                {
                    worker.ReportProgress((int)ProgressEnum.Added, new AbstractUSMTLoader.USMTLoaderState
                    {
                        log = string.Format("Запись помечена на удаление: {0}, Id = {1}", record.ObjectType, record.Object_Id)
                    });
                }
            }
        }
    }

    public class USMTCertificateDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public USMTCertificateDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public int RecordsWithoutConfirmation()
        {
            // The loader turns certificate deletion on only when both this count and the
            // temporary-certificate count are zero.
            return USMTUploadLog.WithoutConfirmation(_unitOfWork, USMTObjectType.Certificate);
        }
    }

    public class USMTTempCertificateDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public USMTTempCertificateDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public int RecordsWithoutConfirmation()
        {
            return USMTUploadLog.WithoutConfirmation(_unitOfWork, USMTObjectType.TempCertificate);
        }
    }

    /// <summary>
    /// USMTUploadSet: one row a record sent to USMT, confirmed once USMT has taken it.
    /// </summary>
    internal static class USMTUploadLog
    {
        /// <summary>
        /// Upload inserts log rows with IsConfirmed 0 and sets them to 1 after USMT has taken them,
        /// so this count is the number of records still waiting.
        /// </summary>
        public static int WithoutConfirmation(UnitOfWork unitOfWork, USMTObjectType type)
        {
            return unitOfWork.ExecuteQuery<CountResult>(
                "SELECT COUNT(*) AS [Value] FROM [dbo].[USMTUploadSet] WHERE [ObjectType] = {0} AND [IsConfirmed] = 0", type.Name).Single().Value;
        }
    }
}
