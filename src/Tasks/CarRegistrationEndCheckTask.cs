/*
 * Runs once a day and goes through the cars that the view query returns for an end date one week
 * ahead. It skips rows with no car id and rows already deregistered by today. If a car's
 * registration end date is before today, DeregisterCar deregisters it, and on success the
 * inspectorate is told about the deregistration. Every other car gets an advance warning instead.
 * Both texts end with the same block of car details and are stored by CreateNotification. Counters
 * and the last error go into the static statistics object, which all instances share and which
 * getStatistics returns.
 */
using Hangfire;
using System;
using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.Core.Data.Service;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Registration;
using IS.GTNExpert.Platform.Core.Data.Consts;
using IS.GTNExpert.Platform.DAL.Common;

namespace GTNExpertService.Tasks
{
    /// <summary>
    /// Задача проверки регистраций ТС
    /// </summary>
    public class CarRegistrationEndCheckTask : AbstractTask
    {
        /// <summary>
        /// Статистика по проверке регистраций ТС
        /// </summary>
        public static CarRegistrationEndCheckStatistics statistics = new CarRegistrationEndCheckStatistics();

        /// <summary>
        /// Наименование задачи
        /// </summary>
        public override string TaskName
        {
            get
            {
                return "CarRegistrationEndCheck";
            }
        }

        /// <summary>
        /// Тип задачи
        /// </summary>
        protected override int taskTypeId
        {
            get
            {
                return WindowsGTNExpertServiceStateConst.CarRegistrationEndCheck;
            }
        }

        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public CarRegistrationEndCheckTask()
        {

        }

        /// <summary>
        /// Проверка включена ли задача
        /// </summary>
        /// <returns>признак включена ли задача</returns>
        public override bool CheckRunningState()
        {
            // Option id 390 is checked again inside executeTask through RegionOptionDAO.
            return Helper.LoadIsStartFromBase(390L);
        }

        /// <summary>
        /// Получение интервала выполнения задачи
        /// </summary>
        /// <returns>интервал выполнения задачи</returns>
        public override string GetCronInterval()
        {
            // Hangfire's Cron.Daily() fires once a day at hour 0, minute 0.
            return Cron.Daily();
        }

        /// <summary>
        /// Выполнение задачи
        /// </summary>
        protected override void executeTask()
        {
            saveState("Старт проверки регистраций ТС");
            using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionParams, false))
            {
                // When this option is false, the task still saves its start and end states but
                // touches no cars.
                if (new RegionOptionDAO(unitOfWork).GetOptionBoolean(390L))
                {
                    CarViewDAO carViewDAO = new CarViewDAO(unitOfWork);
                    DeregistrationReasonDAO deregistrationReasonDAO = new DeregistrationReasonDAO(unitOfWork);
                    CarDeregistrationOperationDAO deregistrationOperationDAO = new CarDeregistrationOperationDAO(unitOfWork);
                    NotificationDAO notificationDAO = new NotificationDAO(unitOfWork);
                    CarDAO carDAO = new CarDAO(unitOfWork);
                    // This is midnight of the local current date, and every comparison below uses
                    // it. The deregistration operation itself is stamped with the full
                    // DateTime.Now.
                    DateTime today = DateTime.Now.Date;
                    // The cut-off passed to the query is seven days after today, which lets the
                    // else branch below warn owners before expiry. The second argument is passed
                    // as false.
                    foreach (var car in carViewDAO.GetByRegistrationEndDate(today.AddDays(7), false))
                    {
                        string notificationText;
                        // Rows with no car id are skipped silently, because DeregisterCar needs
                        // Car_Id.Value to load the car.
                        if (car.Car_Id != null)
                        {
                            // This is a lifted comparison: a null DeregistrationDate makes the
                            // test false, so the car goes on. A deregistration date of today or
                            // earlier skips the car with no notice.
                            if (!(car.DeregistrationDate <= today))
                            {
                                // Expired means the end date is strictly before today. With today
                                // the 10th, an end date of the 9th deregisters, while the 10th or
                                // later only warns. A null end date also gives false and falls
                                // into the warning branch, with an empty date in its text.
                                if (today > car.RegistrationEndDate?.Date)
                                {
                                    // The inspector id is looked up for each car from its
                                    // inspectorate code. It is used both as the operation's
                                    // inspector and as the saving user.
                                    long inspectorId = new PlatformUSMTQueryInfo().GetUser(car.InspectorateCode);
                                    string errMessage;
                                    DeregisterCar(carDAO, deregistrationOperationDAO, deregistrationReasonDAO, inspectorId, car, out errMessage);
                                    // On failure the error replaces any earlier one in statistics
                                    // and the car gets no notification, so a run keeps only its
                                    // last error.
                                    if (!string.IsNullOrEmpty(errMessage))
                                    {
                                        statistics.Error = errMessage;
                                        continue;
                                    }
                                    notificationText = "В связи с окончанием " +
                                        car.RegistrationEndDate?.ToShortDateString() +
                                        " срока регистрации, была произведена операция автоматического снятия с регистрации ТС у владельца " + car.PersonName + ".\n";
                                }
                                else
                                {
                                    notificationText = "Окончание срока регистрации ТС!\n" +
                                                      car.RegistrationEndDate?.ToShortDateString() + " заканчивается срок регистрации ТС у владельца " + car.PersonName + ".\n";
                                }

                                // Car details are appended to both kinds of message. Missing
                                // nullable dates appear as empty text.
                                notificationText += "Сведения о ТС:\n  " +
                                    car.Mark + ", " + car.CarName +
                                    "\n  Заводской номер: " + car.WorkNumber +
                                    "\n  ГРЗ: " + car.IssuedGrz + "\n  Дата регистрации: " +
                                    car.RegistrationDate?.ToShortDateString() + "\n";

                                // This is reached from both branches, so
                                // RegistrationEndMessageCount counts warnings and deregistration
                                // notices together.
                                CreateNotification(notificationDAO, carView: car, notificationText: notificationText);
                            }
                        }
                    }
                }
            }

            saveState("Проверка регистраций ТС завершена");
        }

        /// <summary>
        /// Получить статистичку по регистрации
        /// </summary>
        protected override Statistica getStatistics()
        {
            return statistics;
        }

        /// <summary>
        /// Создать уведомление
        /// </summary>
        /// <param name="notificationDAO">объект DAO</param>
        /// <param name="carView">информация о регистрации ТС</param>
        /// <param name="notificationText">текст уведомления</param>
        private static void CreateNotification(NotificationDAO notificationDAO, CarView carView, string notificationText)
        {
            // Inspectorate_Id.Value throws InvalidOperationException when the view has no
            // inspectorate. That exception leaves executeTask, so the remaining cars of the run
            // are not processed.
            notificationDAO.AddNotificationForInspectorate(carView.Inspectorate_Id.Value, notificationText, NotificationTypeConst.NotificationInformation, NotificationTypeForGroupingConst.Other, true, 0, false);
            statistics.RegistrationEndMessageCount += 1;
        }

        /// <summary>
        /// Снять ТС с регистрации
        /// </summary>
        /// <param name="carDAO">объект DAO</param>
        /// <param name="deregDAO">объект DAO</param>
        /// <param name="deregReasonDAO">объект DAO</param>
        /// <param name="inspectorId">идентификатор пользователя</param>
        /// <param name="car">информация о регистрации ТС</param>
        /// <param name="errMessage">текст ошибки</param>
        private static void DeregisterCar(CarDAO carDAO, CarDeregistrationOperationDAO deregDAO, DeregistrationReasonDAO deregReasonDAO, long inspectorId, CarView car, out string errMessage)
        {
            // The operation is filled from the car view. The car entity is loaded by its id, the
            // reason is DeregistrationReasonConsts.Expired, and the operation type is the literal
            // 14.
            var operation = deregDAO.Create();
            operation.Car = carDAO.GetById(car.Car_Id.Value);
            operation.DeregistrationReason = deregReasonDAO.GetById(DeregistrationReasonConsts.Expired);
            operation.Inspector_Id = inspectorId;
            operation.OperationDate = DateTime.Now;
            operation.Person_Id = car.Person_Id;
            operation.OperationType_Id = 14;
            operation.Note = "Автоматическая операция снятия ТС с регистрации";
            // Person_Id.Value throws when the owner is missing; the counter below is incremented
            // only after a save call that returns without an error.
            deregDAO.SaveWithoutPayment(operation, inspectorId, false, out errMessage, car.Person_Id.Value);
            if (string.IsNullOrEmpty(errMessage))
            {
                statistics.DeregisteredCarCount += 1;
            }
        }
    }
}
