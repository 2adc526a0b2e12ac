/*
 * Sends GEPS notifications about vehicle checkups, certificates and fines through SMEVAgent and,
 * when configured, then requests SMS delivery statuses. executeTask opens one UnitOfWork, reads
 * the region's GEPS configuration and region options, and calls each enabled Find method in a
 * fixed order with that unit of work. Each Find method queries a DAO for records and sends them if
 * any were found. It then adds the sent count to the static statistics and saves a progress state
 * after each step. An exception in any step is wrapped and ends the whole run, leaving later steps
 * for the next scheduled Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.AdministrativeViolation;
using IS.GTNExpert.DAL.Certificate;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Registration;
using IS.GTNExpert.DAL.SMEV;
using IS.GTNExpert.Platform.Common;
using IS.GTNExpert.Platform.DAL.Common;

namespace GTNExpertService.Tasks
{
  public class GEPSMessageTask : AbstractTask
  {
    #region Конструкторы и переменные

    /// <summary>
    /// Static, so every instance and every run share one set of counters, which only grow. The base
    /// class also reads and writes State and Error on this same object through getStatistics.
    /// </summary>
    public static GEPSStatistics statistics = new GEPSStatistics();

    /// <summary>Конструктор</summary>
    public GEPSMessageTask()
    { }  
    
    #endregion

    #region Методы

    /// <summary>
    /// Метод поиска ТО для отправки
    /// </summary>
    /// <param name="unitOfWork"></param>
    /// <returns></returns>
    private int FindCheckup(UnitOfWork unitOfWork)
    {
      try
      {
        // Each step saves a state before querying and after sending, so the persisted state shows
        // how far the run got if a later call throws.
        saveState("Запрос информации о ТО для отправки");  

        var cars = new CarViewDAO(unitOfWork).GetForGEPSCheckupNotification();

        if (cars.Count > 0)
        {
          saveState(string.Format("Получено {0} машин. Отправка сообщений", cars.Count));
          // A new SMEVAgent with emulation off is created for each send. The count it returns, not
          // cars.Count, is added to the statistics and returned.
          var count = new SMEVAgent(isEmulation: false).GEPSSendCheckupMessage(cars);
          statistics.CheckupMessageCount += count;

          saveState(string.Format("Отправлено {0} сообщений о ТО", count));
          return count;
        }
        saveState("Машин для отправки не обнаружено");
        return 0;
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Ошибка в методе GEPSMessageTask.FindCheckup.", ex);
      }
    }

    /// <summary>
    /// Метод поиска ТО для отправки уведомления за дни 1 и 2
    /// </summary>
    /// <param name="unitOfWork"></param>
    /// <returns></returns>
    private int FindCheckupByDays(UnitOfWork unitOfWork)
    {      
      try
      {
        saveState("Запрос информации о ТО для уведомлении 1 и 2");

        var carViewDao = new CarViewDAO(unitOfWork);

        var regionOption = new RegionOptionDAO(unitOfWork);
        // A period is read only when its notification flag is set; a disabled notification gets
        // period 0, which later skips its query.
        bool CheckUpNotification1Active = regionOption.GetOptionBoolean(345);
        bool CheckUpNotification2Active = regionOption.GetOptionBoolean(347);
        int notificationDaysPeriod1 = CheckUpNotification1Active ? regionOption.GetIntOption(344) : 0; 
        int notificationDaysPeriod2 = CheckUpNotification2Active ? regionOption.GetIntOption(346) : 0;
        // When both periods are active, the first must be strictly larger: 10 and 3 pass, while 5
        // and 5 or 3 and 10 throw. This test is skipped when either period is 0, so the negative
        // checks below still catch a case such as -1 with 0.
        if (notificationDaysPeriod1 != 0 && notificationDaysPeriod2 != 0 && notificationDaysPeriod1 <= notificationDaysPeriod2)
        {
          throw new ApplicationException($"Период первого уведомления должен быть больше второго! Сейчас первое за {notificationDaysPeriod1} дн., второе за {notificationDaysPeriod2} дн.");
        }
        if (notificationDaysPeriod1 < 0)
        {
          throw new ApplicationException($"Период первого уведомления не может быть отрицательным! Сейчас первое за {notificationDaysPeriod1} дн.");
        }
        if (notificationDaysPeriod2 < 0)
        {
          throw new ApplicationException($"Период второго уведомления не может быть отрицательным! Сейчас второе за {notificationDaysPeriod2} дн.");
        }

        var carsNotification1 = new List<CarView>();
        var carsNotification2 = new List<CarView>();
        int totalCount = 0;

        if (notificationDaysPeriod1 != 0)
        {
          saveState($"Поиск машин для уведомления №1 за {notificationDaysPeriod1} дн.");
          // The second period and the first period are passed as the two bounds. With 10 and 3,
          // this query gets (3, 10) and the notification 2 query gets (0, 3); with notification 2
          // disabled, this one gets (0, 10).
          carsNotification1 = carViewDao.GetForGEPSCheckupNotificationByDays(notificationDaysPeriod2, notificationDaysPeriod1);

          if (carsNotification1.Count > 0)
          {
            saveState(string.Format("Получено {0} машин. Отправка сообщений о ТО для уведомления 1", carsNotification1.Count));
            totalCount += new SMEVAgent(isEmulation: false).GEPSSendCheckupMessageNotification1(carsNotification1);
            // totalCount is still zero before this block, so adding it adds exactly the
            // notification 1 count.
            statistics.CheckupMessageCount += totalCount;

            saveState(string.Format("Отправлено {0} сообщений о ТО для уведомления 1", totalCount));            
          }
        }
        if (notificationDaysPeriod2 != 0)
        {
          saveState($"Поиск машин для уведомления №2 за {notificationDaysPeriod2} дн.");
          carsNotification2 = carViewDao.GetForGEPSCheckupNotificationByDays(0, notificationDaysPeriod2);
          if (carsNotification2.Count > 0)
          {
            saveState(string.Format("Получено {0} машин. Отправка сообщений о ТО для уведомления 2", carsNotification2.Count));
            var count = new SMEVAgent(isEmulation: false).GEPSSendCheckupMessageNotification2(carsNotification2);
            totalCount += count;
            statistics.CheckupMessageCount += count;

            saveState(string.Format("Отправлено {0} сообщений о ТО для уведомления 2", count));            
          }
        }
        // Both lists start empty, so a disabled notification counts as having found nothing here.
        if(carsNotification1.Count == 0 && carsNotification2.Count ==0)
        {
          saveState("Машин для отправки не обнаружено");
        }        
        // The sum of both notifications goes into the run total in executeTask; the statistics
        // were already updated per notification above.
        return totalCount;
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Ошибка в методе GEPSMessageTask.FindCheckupByDays.", ex);
      }
    }

    /// <summary>
    /// Метод поиска просроченных ТО для отправки
    /// </summary>
    /// <param name="unitOfWork"></param>
    /// <returns></returns>
    private int FindCheckupExpired(UnitOfWork unitOfWork)
    {
      try
      {
        saveState("Запрос информации о просроченных ТО для отправки");        

        var cars = new CarViewDAO(unitOfWork).GetForGEPSCheckupExpiredNotification();

        if (cars.Count > 0)
        {
          saveState(string.Format("Получено {0} машин. Отправка сообщений", cars.Count));           
          var count = new SMEVAgent(isEmulation: false).GEPSSendCheckupExpiredMessage(cars);

          statistics.CheckupExpiredMessageCount += count;

          saveState(string.Format("Отправлено {0} сообщений о просроченных ТО", count));
    
          return count;
        }
        saveState("Машин для отправки не обнаружено");
        return 0;
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Ошибка в методе GEPSMessageTask.FindCheckupExpired.", ex);
      }
    }

    /// <summary>
    /// Метод поиска УТМ для отправки уведомления за дни 1 и 2
    /// </summary>
    /// <param name="unitOfWork"></param>
    /// <returns></returns>
    private int FindCertificateByDays(UnitOfWork unitOfWork)
    {      
      try
      {
        saveState("Запрос информации о УТМ для уведомлении 1 и 2");

        var dao = new CertificateIssueOperationDAO(unitOfWork);

        var regionOption = new RegionOptionDAO(unitOfWork);
        // The same rules as FindCheckupByDays apply, with options 381 and 383 as flags and 380 and
        // 382 as day periods. Sends from both notifications go into
        // CertificateBeforeExpireMessageCount, the counter FindCertificateBeforeExpire also uses.
        bool Notification1Active = regionOption.GetOptionBoolean(381);
        bool Notification2Active = regionOption.GetOptionBoolean(383);
        int notificationDaysPeriod1 = Notification1Active ? regionOption.GetIntOption(380) : 0; 
        int notificationDaysPeriod2 = Notification2Active ? regionOption.GetIntOption(382) : 0;
        if (notificationDaysPeriod1 != 0 && notificationDaysPeriod2 != 0 && notificationDaysPeriod1 <= notificationDaysPeriod2)
        {
          throw new ApplicationException($"Период первого уведомления должен быть больше второго! Сейчас первое за {notificationDaysPeriod1} дн., второе за {notificationDaysPeriod2} дн.");
        }
        if (notificationDaysPeriod1 < 0)
        {
          throw new ApplicationException($"Период первого уведомления не может быть отрицательным! Сейчас первое за {notificationDaysPeriod1} дн.");
        }
        if (notificationDaysPeriod2 < 0)
        {
          throw new ApplicationException($"Период второго уведомления не может быть отрицательным! Сейчас второе за {notificationDaysPeriod2} дн.");
        }

        var certificatesNotification1 = new List<RegisterCertificateView>();
        var certificatesNotification2 = new List<RegisterCertificateView>();
        int totalCount = 0;

        if (notificationDaysPeriod1 != 0)
        {
          saveState($"Поиск УТМ для уведомления №1 за {notificationDaysPeriod1} дн.");
          // With periods 30 and 7, this query gets (7, 30) and the notification 2 query below gets
          // (0, 7).
          certificatesNotification1 = dao.GetForGEPSCertificateNotificationByDays(notificationDaysPeriod2, notificationDaysPeriod1);

          if (certificatesNotification1.Count > 0)
          {
            saveState(string.Format("Получено {0} УТМ. Отправка сообщений о УТМ для уведомления 1", certificatesNotification1.Count));
            totalCount += new SMEVAgent(isEmulation: false).GEPSSendCertificateMessageNotification1(certificatesNotification1);
            statistics.CertificateBeforeExpireMessageCount += totalCount;

            saveState(string.Format("Отправлено {0} сообщений о УТМ для уведомления 1", totalCount));            
          }
        }
        if (notificationDaysPeriod2 != 0)
        {
          saveState($"Поиск УТМ для уведомления №2 за {notificationDaysPeriod2} дн.");
          certificatesNotification2 = dao.GetForGEPSCertificateNotificationByDays(0, notificationDaysPeriod2);
          if (certificatesNotification2.Count > 0)
          {
            saveState(string.Format("Получено {0} УТМ. Отправка сообщений о УТМ для уведомления 2", certificatesNotification2.Count));
            var count = new SMEVAgent(isEmulation: false).GEPSSendCertificateMessageNotification2(certificatesNotification2);
            totalCount += count;
            statistics.CertificateBeforeExpireMessageCount += count;

            saveState(string.Format("Отправлено {0} сообщений о УТМ для уведомления 2", count));            
          }
        }
        if(certificatesNotification1.Count == 0 && certificatesNotification2.Count ==0)
        {
          saveState("УТМ для отправки не обнаружено");
        }        
        return totalCount;
      }
      catch (Exception ex)
      {
        // Here the wrapper message comes from ExceptionHelper.GetCurrentMethodName instead of a
        // fixed text, as in the other Find methods.
        throw new ApplicationException(ExceptionHelper.GetCurrentMethodName(), ex);
      }
    }

    /// <summary>
    /// Метод поиска истекающих УТМ для отправки
    /// </summary>
    /// <param name="unitOfWork"></param>
    /// <returns></returns>
    private int FindCertificateBeforeExpire(UnitOfWork unitOfWork)
    {
      try
      {
        saveState("Запрос информации об истекающих УТМ для отправки");

        var views = new CertificateIssueOperationDAO(unitOfWork).GetForGEPSCertificateBeforeExpire();

        if (views.Count > 0)
        {
          saveState(string.Format("Получено {0} УТМ. Отправка сообщений", views.Count));           
          var count = new SMEVAgent(isEmulation: false).GEPSSendCertificateBeforeExpireMessage(views);

          statistics.CertificateBeforeExpireMessageCount += count;

          saveState(string.Format("Отправлено {0} сообщений об УТМ", count));
    
          return count;
        }
        saveState("Истекающих УТМ для отправки не обнаружено");
        return 0;
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Ошибка в методе GEPSMessageTask.FindCertificateBeforeExpire.", ex);
      }
    }

    /// <summary>
    /// Метод поиска просроченных УТМ для отправки
    /// </summary>
    /// <param name="unitOfWork"></param>
    /// <returns></returns>
    private int FindCertificateExpired(UnitOfWork unitOfWork)
    {
      try
      {
        saveState("Запрос информации о просроченных УТМ для отправки");

        var views = new CertificateIssueOperationDAO(unitOfWork).GetForGEPSCertificateExpired();

        if (views.Count > 0)
        {
          saveState(string.Format("Получено {0} УТМ. Отправка сообщений", views.Count));           
          var count = new SMEVAgent(isEmulation: false).GEPSSendCertificateExpiredMessage(views);

          // Expired certificates have their own counter, separate from the before-expire one.
          statistics.CertificateExpiredMessageCount += count;

          saveState(string.Format("Отправлено {0} сообщений об УТМ", count));
    
          return count;
        }
        saveState("Просроченных УТМ для отправки не обнаружено");
        return 0;
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Ошибка в методе GEPSMessageTask.FindCertificateExpired.", ex);
      }
    }

    /// <summary>
    /// Метод поиска неоплаченных штрафов для отправки
    /// </summary>
    /// <param name="unitOfWork"></param>
    /// <returns></returns>
    private int FindNotPaidPenalty(UnitOfWork unitOfWork)
    {
      try
      {
        saveState("Запрос информации о неоплаченных штрафах для отправки");  

        var views = new AdministrativeViolationViewDAO(unitOfWork).GetNotPaidAdmViolationForGEPS();
        
        if (views.Count > 0)
        {
          saveState(string.Format("Получено {0} штрафов. Отправка сообщений", views.Count));

          var count = new SMEVAgent(isEmulation: false).GEPSSendPenaltyNotPaidMessage(views);
          // Unpaid and paid fines keep separate counters: PenaltyNotPaidMessageCount here and
          // PenaltyPaidMessageCount in FindPaidPenalty.
          statistics.PenaltyNotPaidMessageCount += count;

          saveState(string.Format("Отправлено {0} сообщений о штрафах", count));
          return count;
        }
        saveState("Неоплаченных штрафов для отправки не обнаружено");
        return 0;
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Ошибка в методе GEPSMessageTask.FindNotPaidPenalty.", ex);
      }
    }

    /// <summary>
    /// Метод поиска оплаченных штрафов для отправки
    /// </summary>
    /// <param name="unitOfWork"></param>
    /// <returns></returns>
    private int FindPaidPenalty(UnitOfWork unitOfWork)
    {
      try
      {
        saveState("Запрос информации об оплаченных штрафах для отправки");  

        var views = new AdministrativeViolationViewDAO(unitOfWork).GetPaidAdmViolationForGEPS();
        
        if (views.Count > 0)
        {
          saveState(string.Format("Получено {0} штрафов. Отправка сообщений", views.Count));

          var count = new SMEVAgent(isEmulation: false).GEPSSendPenaltyPaidMessage(views);
          statistics.PenaltyPaidMessageCount += count;

          saveState(string.Format("Отправлено {0} сообщений о штрафах", count));
          return count;
        }
        saveState("Оплаченных штрафов для отправки не обнаружено");
        return 0;
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Ошибка в методе GEPSMessageTask.FindPaidPenalty.", ex);
      }
    }

    private void SmsStatusRequest()
    {
      try
      {
        saveState("Старт запроса статусов СМС"); 

        // This adds nothing to the statistics or the run total; the status count only appears in
        // the saved state text.
        var statusCount = new SMEVAgent(isEmulation: false).SmsRequestStatus();

        var statusMessage = statusCount > 0? $"Получено {statusCount} статусов." : "Статусы не обнаружены.";

        // The two texts are joined without a space, so 5 statuses give "Запрос статусов СМС
        // завершен.Получено 5 статусов." before saveState appends its ellipsis.
        saveState("Запрос статусов СМС завершен." + statusMessage);
      }
      catch(Exception exp)
      {
        throw new ApplicationException("Ошибка при запросе статусов СМС", exp);
      }
    }

    #endregion

    #region Переопределенные методы

    protected override Statistica getStatistics()
    {
      // Returning the static field makes every base-class state change land on the shared counters
      // object.
      return statistics;
    }

    /// <summary>
    /// Выполнение задачи
    /// </summary>
    protected override void executeTask()
    {
      saveState("Старт отправки в ГЭПС");
      int totalCount = 0;
      // All steps share this unit of work, opened without logging and disposed when the block
      // ends, including when a step throws.
      using (var unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionParams, logging: false))
      {
        var regionOption = new RegionOptionDAO(unitOfWork);

        // RegionCode.Value throws if the stored region code is null. That exception reaches
        // Execute, which records it as a task error before anything is sent.
        var gepsConfiguration = GEPSConfiguration.GetGEPSConfiguration(new DbVersionDAO(unitOfWork).Get().RegionCode.Value);

        // A step runs only when its group is in the region's GEPS configuration and its region
        // option flag is set. The Checkup group gates both this step (option 302) and the
        // expired-checkup step (option 309).
        if (gepsConfiguration.Groups.Contains(GEPSNotificationTypesEnum.Checkup) && regionOption.GetOptionBoolean(302))
        {
          totalCount += FindCheckup(unitOfWork);
        }

        if (gepsConfiguration.Groups.Contains(GEPSNotificationTypesEnum.CheckupByDays))
        {
          // The same flags, 345 and 347, are read again inside FindCheckupByDays to choose which
          // of the two notifications to send.
          if (regionOption.GetOptionBoolean(345) || regionOption.GetOptionBoolean(347))
          {
            totalCount += FindCheckupByDays(unitOfWork);
          }
        }

        if (gepsConfiguration.Groups.Contains(GEPSNotificationTypesEnum.Checkup) && regionOption.GetOptionBoolean(309))
        {
          totalCount += FindCheckupExpired(unitOfWork);
        }

        if (gepsConfiguration.Groups.Contains(GEPSNotificationTypesEnum.UTMByDays))
        {
          // The same flags, 381 and 383, are read again inside FindCertificateByDays.
          if (regionOption.GetOptionBoolean(381) || regionOption.GetOptionBoolean(383))
          {
            totalCount += FindCertificateByDays(unitOfWork);
          }
        }

        // The UTM group gates two steps with separate flags: 304 for certificates before expiry
        // and 305 for expired ones.
        if (gepsConfiguration.Groups.Contains(GEPSNotificationTypesEnum.UTM) && regionOption.GetOptionBoolean(304))
        {
          totalCount += FindCertificateBeforeExpire(unitOfWork);
        }

        if (gepsConfiguration.Groups.Contains(GEPSNotificationTypesEnum.UTM) && regionOption.GetOptionBoolean(305))
        {
          totalCount += FindCertificateExpired(unitOfWork);
        }

        // The Fines group gates two steps with separate flags: 306 for unpaid fines and 307 for
        // paid ones.
        if (gepsConfiguration.Groups.Contains(GEPSNotificationTypesEnum.Fines) && regionOption.GetOptionBoolean(306))
        {
          totalCount += FindNotPaidPenalty(unitOfWork);
        }

        if (gepsConfiguration.Groups.Contains(GEPSNotificationTypesEnum.Fines) && regionOption.GetOptionBoolean(307))
        {
          totalCount += FindPaidPenalty(unitOfWork);
        }

        // The second save replaces this one as the current state, so the run ends showing either
        // the total sent or a message that no sending was needed.
        saveState("Отправка в ГЭПС завершена");
        
        saveState(totalCount > 0 ? $"Отправлено {totalCount} сообщений." : "Отправка не требуется.");
        // Statuses are requested only after the totals are saved and only when the SMS adapter is
        // configured. A failure here comes after all sends are done, yet Execute still records the
        // run as an error.
        if(gepsConfiguration.Adapters.Contains(GEPSAdapterTypeEnum.SMS))
        {
          SmsStatusRequest();
        }
      }
    }

    /// <summary>
    /// В часах
    /// </summary>
    /// <returns></returns>
    public override string GetCronInterval()
    {
      using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionParams, logging: false))
      {
        var regionOption = new RegionOptionDAO(unitOfWork);

        // Option 299 gives the interval in hours and is read even when the daily time is active.
        var hours = regionOption.GetIntOption(299);

        var gepsCheckTimeActive = regionOption.GetOptionBoolean(361);
        var gepsCheckHour = regionOption.GetTimeOptionHour(360);
        var gepsCheckMinute = regionOption.GetTimeOptionMinute(360);

        // With option 361 set, the job runs daily at the hour and minute of time option 360, with
        // the hour converted from local time to UTC. For example, 09:30 local in a zone at +3
        // becomes Cron.Daily(6, 30). Otherwise CronBuilder.HourInterval builds the expression from
        // option 299.
        return gepsCheckTimeActive ? Hangfire.Cron.Daily(hourToUTC(gepsCheckHour), gepsCheckMinute) : CronBuilder.HourInterval(hours);
      }
    }
    
    public override bool CheckRunningState()
    {
      // Option 298 gives the enabled flag; UpdateExecutingState uses it to decide whether to save
      // the next-run countdown.
      return Helper.LoadIsStartFromBase(298);
    }

    public override string TaskName
    {
      // This name is both the Hangfire recurring job Id looked up in UpdateExecutingState and part
      // of the log path, as in logService/GEPS/TaskGEPS-{Date}.log.
      get { return "GEPS"; }
    }
    
    protected override int taskTypeId
    {
      // The base saveState passes this to Helper.WriteTextToBase together with the serialized
      // statistics.
      get { return IS.GTNExpert.Core.Data.Consts.WindowsGTNExpertServiceStateConst.GEPS; }
    }

    #endregion
  }
}
