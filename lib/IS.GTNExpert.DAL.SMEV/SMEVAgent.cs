using System;
using System.Collections.Generic;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Platform.Common.Delegates;

namespace IS.GTNExpert.DAL.SMEV
{
    public class SMEVAgent
    {
        private readonly bool _isEmulation;

        public SMEVAgent(bool isEmulation)
        {
            _isEmulation = isEmulation;
        }

        public int SendOdopmData()
        {
            throw new NotImplementedException();
        }

        public int SmevSendStatements(DateTime lastSendDate)
        {
            throw new NotImplementedException();
        }

        public int GEPSSendCheckupMessage(IEnumerable<CarView> cars)
        {
            throw new NotImplementedException();
        }

        public int GEPSSendCheckupMessageNotification1(IEnumerable<CarView> cars)
        {
            throw new NotImplementedException();
        }

        public int GEPSSendCheckupMessageNotification2(IEnumerable<CarView> cars)
        {
            throw new NotImplementedException();
        }

        public int GEPSSendCheckupExpiredMessage(IEnumerable<CarView> cars)
        {
            throw new NotImplementedException();
        }

        public int GEPSSendCertificateMessageNotification1(IEnumerable<RegisterCertificateView> certificates)
        {
            throw new NotImplementedException();
        }

        public int GEPSSendCertificateMessageNotification2(IEnumerable<RegisterCertificateView> certificates)
        {
            throw new NotImplementedException();
        }

        public int GEPSSendCertificateBeforeExpireMessage(IEnumerable<RegisterCertificateView> certificates)
        {
            throw new NotImplementedException();
        }

        public int GEPSSendCertificateExpiredMessage(IEnumerable<RegisterCertificateView> certificates)
        {
            throw new NotImplementedException();
        }

        public int GEPSSendPenaltyNotPaidMessage(IEnumerable<AdministrativeViolationView> violations)
        {
            throw new NotImplementedException();
        }

        public int GEPSSendPenaltyPaidMessage(IEnumerable<AdministrativeViolationView> violations)
        {
            throw new NotImplementedException();
        }

        public int SmsRequestStatus()
        {
            throw new NotImplementedException();
        }

        public int Smev29Request(string url)
        {
            throw new NotImplementedException();
        }

        public void SendGasu(long serviceTypeId)
        {
            throw new NotImplementedException();
        }

        public bool CheckServiceVersion(ref SMEVQuestion answer)
        {
            throw new NotImplementedException();
        }

        public bool AddCharge(GISGMPCharge charge, CreateEpguStatus8WithSend setStatusWaitForPayment)
        {
            throw new NotImplementedException();
        }
    }
}
