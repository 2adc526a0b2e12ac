using System;
using System.Collections.Generic;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.Attraction
{
    public class AttractionViewDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public AttractionViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public IEnumerable<AttractionView> GetByTechnicalEndCheckupDate(long inspectorateId, DateTime date)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<AttractionView> GetByTechnicalEndCheckupDate(long inspectorateId, DateTime dateTo, DateTime dateFrom)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<AttractionView> GetByDateEndRegistration(long inspectorateId, DateTime date)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<AttractionView> GetByDateEndRegistration(long inspectorateId, DateTime dateTo, DateTime dateFrom)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<AttractionView> GetByDateEndPlacement(long inspectorateId, DateTime date)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<AttractionView> GetByDateEndCurrentCertificate(long inspectorateId, DateTime date)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<AttractionView> GetByDateSuspension(long inspectorateId, DateTime date)
        {
            throw new NotImplementedException();
        }
    }
}
