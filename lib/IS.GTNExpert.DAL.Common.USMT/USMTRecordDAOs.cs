using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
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
        private readonly UnitOfWork _unitOfWork;

        public USMTDeletedRecordsViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public List<USMTDeletedRecordsView> GetWithFilter(DateTime? dateFrom, bool car, bool tempRegistration,
            bool admPractice, bool certificate, bool tempCertificate, bool specialDocument, bool carRestriction,
            bool writtenOrStealingSpecialDocument, bool unavailableDocuments, bool excludeDateFromTheRegistry,
            DateTime? dateTo, bool onlyNotMarked)
        {
            throw new NotImplementedException();
        }

        public void MarkForSending(List<USMTDeletedRecordsView> records, string reason, BackgroundWorker worker, bool isAutomatic)
        {
            throw new NotImplementedException();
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
            throw new NotImplementedException();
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
            throw new NotImplementedException();
        }
    }
}
