using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.Registration
{
    public class CarViewDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public CarViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public IEnumerable<CarView> GetByRegistrationEndDate(DateTime registrationEndDate, bool isDeregistered)
        {
            throw new NotImplementedException();
        }

        public List<CarView> GetForGEPSCheckupNotification()
        {
            throw new NotImplementedException();
        }

        public List<CarView> GetForGEPSCheckupExpiredNotification()
        {
            throw new NotImplementedException();
        }

        public List<CarView> GetForGEPSCheckupNotificationByDays(int daysFrom, int daysTo)
        {
            throw new NotImplementedException();
        }
    }

    public class CarDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public CarDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public Car GetById(long id)
        {
            return _unitOfWork.DbSet<Car>().FirstOrDefault(x => x.Id == id);
        }

        public CarView CheckNumbers(Car car, string fieldName, out string value)
        {
            throw new NotImplementedException();
        }
    }

    public class CarOperationDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public CarOperationDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public CarView CheckNumbers(EPGUCarRegistrationStatement statement, string fieldName, out string value, bool allInspectorates)
        {
            throw new NotImplementedException();
        }

        public CarView GetCarIdByGrzAllInspectorate(string grz, string originalGrz)
        {
            throw new NotImplementedException();
        }
    }

    public class CarDeregistrationOperationDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public CarDeregistrationOperationDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public CarDeregistrationOperation Create()
        {
            return new CarDeregistrationOperation();
        }

        public void SaveWithoutPayment(CarDeregistrationOperation operation, long inspectorId, bool withCheck, out string errMessage, long personId)
        {
            throw new NotImplementedException();
        }
    }

    public class DeregistrationReasonDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public DeregistrationReasonDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public DeregistrationReason GetById(long id)
        {
            return _unitOfWork.DbSet<DeregistrationReason>().FirstOrDefault(x => x.Id == id);
        }
    }
}
