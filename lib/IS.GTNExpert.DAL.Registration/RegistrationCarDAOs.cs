using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.DAL.Common;

namespace IS.GTNExpert.DAL.Registration
{
    public class CarViewDAO
    {
        /// <summary>
        /// Days before and after the end of the technical checkup in which the GEPS notices go.
        /// </summary>
        public const int GEPSNotificationPeriod = 30;

        private readonly UnitOfWork _unitOfWork;

        public CarViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Registered cars whose registration ends on the date or earlier; deregistered ones instead
        /// when isDeregistered.
        /// </summary>
        public IEnumerable<CarView> GetByRegistrationEndDate(DateTime registrationEndDate, bool isDeregistered)
        {
            return _unitOfWork.ExecuteQuery<CarView>(
                "SELECT * FROM [dbo].[CarViewSet] WHERE [RegistrationEndDate] < {0} AND " +
                (isDeregistered ? "[DeregistrationDate] IS NOT NULL" : "[DeregistrationDate] IS NULL") +
                " ORDER BY [RegistrationEndDate]", registrationEndDate.Date.AddDays(1)).ToList();
        }

        /// <summary>
        /// Registered cars whose checkup ends within GEPSNotificationPeriod days from today.
        /// </summary>
        public List<CarView> GetForGEPSCheckupNotification()
        {
            return GetForGEPS(GEPSMessageTypeConsts.Checkup, DateTime.Today, DateTime.Today.AddDays(GEPSNotificationPeriod + 1));
        }

        /// <summary>
        /// Registered cars whose checkup ended within the last GEPSNotificationPeriod days.
        /// </summary>
        public List<CarView> GetForGEPSCheckupExpiredNotification()
        {
            return GetForGEPS(GEPSMessageTypeConsts.CheckupExpired, DateTime.Today.AddDays(-GEPSNotificationPeriod), DateTime.Today);
        }

        /// <summary>
        /// Registered cars whose checkup ends after daysFrom and no later than daysTo days from
        /// today (the first notice for (period 2, period 1], the second for (0, period 2]), but for
        /// those given a notice by days while already in this window.
        /// </summary>
        public List<CarView> GetForGEPSCheckupNotificationByDays(int daysFrom, int daysTo)
        {
            DateTime from = DateTime.Today.AddDays(daysFrom + 1), to = DateTime.Today.AddDays(daysTo + 1);
            var sent = new GEPSMessageDAO(_unitOfWork).GetSentWithin(daysTo, from, to,
                GEPSMessageTypeConsts.CheckupNotification1, GEPSMessageTypeConsts.CheckupNotification2);
            return GetForGEPS(null, from, to)
                .Where(x => !sent.Any(m => m.Object_Id == x.Car_Id && m.EventDate == x.TechnicalEndCheckupDate)).ToList();
        }

        private List<CarView> GetForGEPS(string messageType, DateTime from, DateTime to)
        {
            return _unitOfWork.ExecuteQuery<CarView>(
                "SELECT v.* FROM [dbo].[CarViewSet] v WHERE v.[DeregistrationDate] IS NULL AND v.[Person_Id] IS NOT NULL " +
                "AND v.[TechnicalEndCheckupDate] >= {0} AND v.[TechnicalEndCheckupDate] < {1} " +
                "AND NOT EXISTS (SELECT 1 FROM [dbo].[GEPSMessageSet] m WHERE m.[Type] = {2} AND m.[Object_Id] = v.[Car_Id] " +
                "AND m.[EventDate] = v.[TechnicalEndCheckupDate]) ORDER BY v.[TechnicalEndCheckupDate]",
                from, to, messageType).ToList();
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

        /// <summary>
        /// The car holding the VIN or the PSM of the given car (fieldName VIN, DiscardPsmSerie or DiscardPsmNumber; a PSM
        /// is matched by serie and number together), a registered one first; value is the number searched for.
        /// </summary>
        public CarView CheckNumbers(Car car, string fieldName, out string value)
        {
            if (fieldName == "VIN")
            {
                value = car.VIN;
                return string.IsNullOrWhiteSpace(value) ? null : CarNumbers.Find(_unitOfWork, "UPPER([VIN]) = UPPER({0})", value.Trim());
            }
            if (fieldName != "DiscardPsmSerie" && fieldName != "DiscardPsmNumber")
            {
                throw new ArgumentException("Нет такого номера ТС: " + fieldName, nameof(fieldName));
            }
            value = fieldName == "DiscardPsmSerie" ? car.DiscardPsmSerie : car.DiscardPsmNumber?.ToString();
            if (!car.DiscardPsmNumber.HasValue)
            {
                return null;
            }
            return string.IsNullOrWhiteSpace(car.DiscardPsmSerie)
                ? CarNumbers.Find(_unitOfWork, "[DiscardPsmNumber] = {0}", car.DiscardPsmNumber.Value)
                : CarNumbers.Find(_unitOfWork, "[DiscardPsmNumber] = {0} AND UPPER([DiscardPsmSerie]) = UPPER({1})",
                    car.DiscardPsmNumber.Value, car.DiscardPsmSerie.Trim());
        }
    }

    internal static class CarNumbers
    {
        public static readonly string[] Parts = { "WorkNumber", "EngineNumber", "TransmissionNumber", "MainAxleNumber", "OtherAxleNumbers" };

        /// <summary>
        /// The first car of CarViewSet meeting the condition, a registered one (no DeregistrationDate) before the others.
        /// </summary>
        public static CarView Find(UnitOfWork unitOfWork, string condition, params object[] values)
        {
            return unitOfWork.ExecuteQuery<CarView>(
                "SELECT TOP 1 * FROM [dbo].[CarViewSet] WHERE " + condition + " ORDER BY [DeregistrationDate], [Id] DESC", values).FirstOrDefault();
        }
    }

    public class CarOperationDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public CarOperationDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// The car whose part number fieldName (WorkNumber, EngineNumber, TransmissionNumber, MainAxleNumber or
        /// OtherAxleNumbers) is that of the statement, a registered one first; without allInspectorates only the cars of
        /// the current inspectorate. value is the number searched for.
        /// </summary>
        public CarView CheckNumbers(EPGUCarRegistrationStatement statement, string fieldName, out string value, bool allInspectorates)
        {
            if (!CarNumbers.Parts.Contains(fieldName))
            {
                throw new ArgumentException("Нет такого номера ТС: " + fieldName, nameof(fieldName));
            }
            value = (string)typeof(EPGUCarRegistrationStatement).GetProperty(fieldName).GetValue(statement);
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            return allInspectorates || Current.Inspectorate == null
                ? CarNumbers.Find(_unitOfWork, "UPPER([" + fieldName + "]) = UPPER({0})", value.Trim())
                : CarNumbers.Find(_unitOfWork, "UPPER([" + fieldName + "]) = UPPER({0}) AND [Inspectorate_Id] = {1}", value.Trim(), Current.Inspectorate.Id);
        }

        /// <summary>
        /// The car of any inspectorate issued the plate, written as grz or as originalGrz, a registered one first.
        /// </summary>
        public CarView GetCarIdByGrzAllInspectorate(string grz, string originalGrz)
        {
            if (string.IsNullOrWhiteSpace(grz) && string.IsNullOrWhiteSpace(originalGrz))
            {
                return null;
            }
            return CarNumbers.Find(_unitOfWork, "(UPPER([IssuedGrz]) = UPPER({0}) OR UPPER([IssuedGrz]) = UPPER({1}))",
                (grz ?? originalGrz).Trim(), (originalGrz ?? grz).Trim());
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

        /// <summary>
        /// Saves the operation without a payment and ends the car's registration on its date. With
        /// checkRegistration a car already deregistered is refused; errMessage tells why nothing was
        /// saved.
        /// </summary>
        public void SaveWithoutPayment(CarDeregistrationOperation operation, long inspectorId, bool checkRegistration, out string errMessage, long personId)
        {
            errMessage = null;
            if (operation.Car == null)
            {
                errMessage = "Не найдено ТС.";
                return;
            }
            if (checkRegistration && _unitOfWork.ExecuteQuery<CarView>(
                    "SELECT [Id] FROM [dbo].[CarViewSet] WHERE [Id] = {0} AND [DeregistrationDate] IS NOT NULL", operation.Car.Id).Any())
            {
                errMessage = "ТС уже снято с регистрации.";
                return;
            }
            operation.Inspector_Id = inspectorId;
            operation.Person_Id = personId;
            _unitOfWork.ExecuteCommand(
                "INSERT INTO [dbo].[CarDeregistrationOperationSet] ([Car_Id], [DeregistrationReason_Id], [Inspector_Id], [OperationDate], " +
                "[Person_Id], [OperationType_Id], [Note]) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6})",
                operation.Car.Id, operation.DeregistrationReason?.Id, inspectorId, operation.OperationDate, personId,
                operation.OperationType_Id, operation.Note);
            _unitOfWork.ExecuteCommand("UPDATE [dbo].[CarSet] SET [DeregistrationDate] = {0} WHERE [Id] = {1}",
                operation.OperationDate, operation.Car.Id);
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
