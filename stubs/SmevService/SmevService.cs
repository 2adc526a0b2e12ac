// Stand-in for the SMEV service: answers each operation from [SmevServiceAnswerSet] (GIS GMP payments and quittances from [SmevServicePaymentSet], [SmevServiceQuittanceSet]) and keeps every call in [SmevServiceCallSet].
using System;
using System.Linq;
using System.ServiceModel;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Common.SMEVServiceReference;

namespace SmevServiceStandIn
{
    /// <summary>
    /// An answer put in for one operation: Name goes back in the ref/out parameter, Text is the result. Question_Id names the
    /// SMEVQuestion it answers; Fault makes the call fail with Text.
    /// </summary>
    public class SmevServiceAnswer
    {
        public long Id { get; set; }
        public string Operation { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public long? Question_Id { get; set; }
        public bool Fault { get; set; }
    }

    /// <summary>
    /// Each operation records its call, takes the oldest answer not yet sent for it and answers as the SMEV service does;
    /// with none it answers as the service with nothing to hand out.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, IncludeExceptionDetailInFaults = true)]
    public class SmevService : ISMEVService
    {
        public const string NoAnswers = "Нет ответов для обработки";

        private readonly string _connectionString;

        public SmevService(string connectionString)
        {
            _connectionString = connectionString;
        }

        private SmevServiceAnswer Take(string operation, string arguments)
        {
            using (var uow = new UnitOfWork(_connectionString))
            {
                uow.ExecuteCommand("INSERT INTO [dbo].[SmevServiceCallSet] (Operation, Arguments, CallDate) VALUES ({0}, {1}, {2})",
                    operation, arguments, DateTime.Now);
                var answer = uow.ExecuteQuery<SmevServiceAnswer>(
                    "SELECT TOP 1 * FROM [dbo].[SmevServiceAnswerSet] WHERE Operation = {0} AND IsSent = 0 ORDER BY Id", operation).FirstOrDefault();
                if (answer == null)
                {
                    return null;
                }
                uow.ExecuteCommand("UPDATE [dbo].[SmevServiceAnswerSet] SET IsSent = 1 WHERE Id = {0}", answer.Id);
                if (answer.Fault)
                {
                    throw new FaultException(answer.Text);
                }
                return answer;
            }
        }

        /// <summary>
        /// The answer's question gets its result; the answer's name is that of the question's type unless it names one.
        /// </summary>
        private string Answer(SmevServiceAnswer answer, out string name)
        {
            name = answer?.Name;
            if (answer == null)
            {
                return NoAnswers;
            }
            if (answer.Question_Id.HasValue)
            {
                using (var uow = new UnitOfWork(_connectionString))
                {
                    uow.ExecuteCommand("UPDATE [dbo].[SMEVQuestionSet] SET IsGotResult = 1, ResultText = {0} WHERE Id = {1}", answer.Text, answer.Question_Id);
                    name = name ?? uow.ExecuteQuery<SMEVQuestion>("SELECT * FROM [dbo].[SMEVQuestionSet] WHERE Id = {0}", answer.Question_Id).FirstOrDefault()?.Type;
                }
            }
            return answer.Text;
        }

        public string GetVersion()
        {
            return Take(nameof(GetVersion), null)?.Text ?? "3.0";
        }

        public string GetResponseSmev3(ref string nameResponse, bool incoming, long? inspectorId, long? userId, bool isISUNP)
        {
            return Answer(Take(nameof(GetResponseSmev3), $"incoming={incoming}; inspectorId={inspectorId}; userId={userId}; isISUNP={isISUNP}"), out nameResponse);
        }

        public string GetStatusRequestSmev3(ref string nameResponse, bool incoming, long? inspectorId, long? userId)
        {
            return Answer(Take(nameof(GetStatusRequestSmev3), $"incoming={incoming}; inspectorId={inspectorId}; userId={userId}"), out nameResponse);
        }

        public string GetRequestSmev3(out string pguId, long? inspectorId)
        {
            return Answer(Take(nameof(GetRequestSmev3), $"inspectorId={inspectorId}"), out pguId);
        }

        public string GetRequestRSmev3(out string transactionId, long? inspectorId)
        {
            return Answer(Take(nameof(GetRequestRSmev3), $"inspectorId={inspectorId}"), out transactionId);
        }

        public void GetStatusMQ()
        {
            Take(nameof(GetStatusMQ), null);
        }

        public void SetRegisteredStatus()
        {
            Take(nameof(SetRegisteredStatus), null);
        }

        public long? FNSRequestSmev3(bool isJuridical, long? inspectorId, long? userId, string pguId, string inn, string ogrn, string kpp)
        {
            Take(nameof(FNSRequestSmev3), $"isJuridical={isJuridical}; pguId={pguId}; inn={inn}; ogrn={ogrn}; kpp={kpp}");
            return FnsQuestion(isJuridical, inspectorId);
        }

        public long? FNSRequest(bool isJuridical, long? inspectorId, long? userId, string pguId, string inn, string ogrn, string ogrnip)
        {
            Take(nameof(FNSRequest), $"isJuridical={isJuridical}; pguId={pguId}; inn={inn}; ogrn={ogrn}; ogrnip={ogrnip}");
            return FnsQuestion(isJuridical, inspectorId);
        }

        /// <summary>
        /// The request to the FNS register (EGRUL or EGRIP) becomes a question waiting for its answer; its id goes back. A
        /// Fault answer fails the call instead.
        /// </summary>
        private long FnsQuestion(bool isJuridical, long? inspectorId)
        {
            var question = new SMEVQuestion
            {
                Type = isJuridical ? SMEVQuestionTypeConsts.FNSULQuarySmev3 : SMEVQuestionTypeConsts.FNSIPQuarySmev3,
                QueryDate = DateTime.Now,
                Inspector_Id = inspectorId,
                ShortResultText = "Запрос отправлен"
            };
            using (var uow = new UnitOfWork(_connectionString))
            {
                uow.Add(question);
                uow.SaveChanges();
            }
            return question.Id;
        }

        /// <summary>
        /// The request becomes an MVD question whose id goes back: an answer's Text is its result, a Fault answer an error kept
        /// without a result; with none the question waits for its answer.
        /// </summary>
        public long RequestAdministrativeViolation(bool incoming, long? inspectorId, long? userId, long? certificateIssueId, string pguId,
            DateTime? birthDate, string tc, string surName, string firstName, string middleName, string docSeria, string regNumber,
            string docType)
        {
            SmevServiceAnswer answer = null;
            string error = null;
            try
            {
                answer = Take(nameof(RequestAdministrativeViolation), $"inspectorId={inspectorId}; pguId={pguId}; birthDate={birthDate:yyyy-MM-dd}; " +
                    $"tc={tc}; surName={surName}; firstName={firstName}; middleName={middleName}; docSeria={docSeria}");
            }
            catch (FaultException e)
            {
                error = e.Message;
            }
            var question = new SMEVQuestion
            {
                Type = SMEVQuestionTypeConsts.MVDQuarySmev3,
                QueryDate = DateTime.Now,
                Inspector_Id = inspectorId,
                IsGotResult = answer != null,
                ResultText = error ?? answer?.Text,
                ShortResultText = error != null ? "Ошибка: " + error : answer?.Text ?? "Запрос отправлен"
            };
            using (var uow = new UnitOfWork(_connectionString))
            {
                uow.Add(question);
                uow.SaveChanges();
            }
            return question.Id;
        }

        public GISGMPPayment[] RequestPaymentsByPeriod(DateTime? dateFrom, DateTime dateTo, long? inspectorId, bool isAuto)
        {
            Take(nameof(RequestPaymentsByPeriod), $"dateFrom={dateFrom:s}; dateTo={dateTo:s}; isAuto={isAuto}");
            using (var uow = new UnitOfWork(_connectionString))
            {
                return uow.ExecuteQuery<GISGMPPayment>("SELECT * FROM [dbo].[SmevServicePaymentSet] WHERE PaymentDate >= {0} AND PaymentDate < {1} ORDER BY Id",
                    dateFrom ?? DateTime.MinValue, dateTo).ToArray();
            }
        }

        public GISGMPQuittance[] RequestQuittancesByPeriod(DateTime? dateFrom, DateTime dateTo, long? inspectorId, bool isAuto)
        {
            Take(nameof(RequestQuittancesByPeriod), $"dateFrom={dateFrom:s}; dateTo={dateTo:s}; isAuto={isAuto}");
            using (var uow = new UnitOfWork(_connectionString))
            {
                return uow.ExecuteQuery<GISGMPQuittance>("SELECT * FROM [dbo].[SmevServiceQuittanceSet] WHERE CreationDate >= {0} AND CreationDate < {1} ORDER BY Id",
                    dateFrom ?? DateTime.MinValue, dateTo).ToArray();
            }
        }

        public GisGmpInfo GetGisGmpInfo()
        {
            return new GisGmpInfo { CertDate = Take(nameof(GetGisGmpInfo), null)?.Text };
        }

        public string SendCharge(long chargeId, string supplierBillId, string pguId, decimal totalAmount, long? inspectorId)
        {
            return Take(nameof(SendCharge), $"chargeId={chargeId}; supplierBillId={supplierBillId}; pguId={pguId}; totalAmount={totalAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}")?.Text
                   ?? "Начисление принято";
        }
    }
}
