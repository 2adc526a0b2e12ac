/*
 * A WCF client for the SMEV service. ISMEVService declares the remote operations, and
 * SMEVServiceClient implements each of them by passing the call unchanged to the channel that
 * ClientBase builds from configuration. GisGmpInfo is the data contract that one operation
 * returns. The client keeps no state beyond what ClientBase holds, so opening, closing and fault
 * handling follow ClientBase rules.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using IS.GTNExpert.Core.Data;

namespace IS.GTNExpert.DAL.Common.SMEVServiceReference
{
    /// <summary>
    /// CertDate travels as a string, so any parsing of it falls to the caller.
    /// </summary>
    [DataContract]
    public class GisGmpInfo
    {
        [DataMember]
        public string CertDate { get; set; }
    }

    /// <summary>
    /// ConfigurationName must match the contract attribute of the client endpoint in the
    /// application's configuration, or ClientBase cannot find the endpoint.
    /// </summary>
    [ServiceContract(ConfigurationName = "SMEVServiceReference.ISMEVService")]
    public interface ISMEVService
    {
        [OperationContract]
        string GetVersion();

        /// <summary>
        /// nameResponse is passed by ref, so the service reads the caller's value and can return a
        /// changed one in the same call.
        /// </summary>
        [OperationContract]
        string GetResponseSmev3(ref string nameResponse, bool incoming, long? inspectorId, long? userId, bool isISUNP);

        [OperationContract]
        string GetStatusRequestSmev3(ref string nameResponse, bool incoming, long? inspectorId, long? userId);

        /// <summary>
        /// pguId and transactionId are out parameters that the service fills alongside the returned
        /// string.
        /// </summary>
        [OperationContract]
        string GetRequestSmev3(out string pguId, long? inspectorId);

        [OperationContract]
        string GetRequestRSmev3(out string transactionId, long? inspectorId);

        /// <summary>
        /// These void operations are not marked IsOneWay, so they are request-reply. The call still
        /// waits for the service to finish and can still throw its faults.
        /// </summary>
        [OperationContract]
        void GetStatusMQ();

        [OperationContract]
        void SetRegisteredStatus();

        [OperationContract]
        long? FNSRequestSmev3(bool isJuridical, long? inspectorId, long? userId, string pguId, string inn, string ogrn, string kpp);

        [OperationContract]
        long? FNSRequest(bool isJuridical, long? inspectorId, long? userId, string pguId, string inn, string ogrn, string ogrnip);

        [OperationContract]
        long RequestAdministrativeViolation(bool incoming, long? inspectorId, long? userId, long? certificateIssueId, string pguId,
            DateTime? birthDate, string tc, string surName, string firstName, string middleName, string docSeria, string regNumber,
            string docType);

        /// <summary>
        /// dateFrom may be null while dateTo may not. The returned arrays use the Core.Data payment
        /// and quittance types, so both sides of the contract share those classes.
        /// </summary>
        [OperationContract]
        GISGMPPayment[] RequestPaymentsByPeriod(DateTime? dateFrom, DateTime dateTo, long? inspectorId, bool isAuto);

        [OperationContract]
        GISGMPQuittance[] RequestQuittancesByPeriod(DateTime? dateFrom, DateTime dateTo, long? inspectorId, bool isAuto);

        [OperationContract]
        GisGmpInfo GetGisGmpInfo();

        [OperationContract]
        string SendCharge(long chargeId, string supplierBillId, string pguId, decimal totalAmount, long? inspectorId);
    }

    public class SMEVServiceClient : ClientBase<ISMEVService>, ISMEVService
    {
        /// <summary>
        /// With no arguments, ClientBase takes the endpoint configured for this contract from the
        /// configuration file.
        /// </summary>
        public SMEVServiceClient()
        {
        }

        /// <summary>
        /// This picks the named endpoint from configuration and replaces its address with
        /// remoteAddress.
        /// </summary>
        public SMEVServiceClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public string GetVersion()
        {
            // ClientBase creates the channel on first use. A faulted channel stays faulted, so
            // after a communication error the client has to be aborted and a new one created.
            return Channel.GetVersion();
        }

        public string GetResponseSmev3(ref string nameResponse, bool incoming, long? inspectorId, long? userId, bool isISUNP)
        {
            return Channel.GetResponseSmev3(ref nameResponse, incoming, inspectorId, userId, isISUNP);
        }

        public string GetStatusRequestSmev3(ref string nameResponse, bool incoming, long? inspectorId, long? userId)
        {
            return Channel.GetStatusRequestSmev3(ref nameResponse, incoming, inspectorId, userId);
        }

        public string GetRequestSmev3(out string pguId, long? inspectorId)
        {
            return Channel.GetRequestSmev3(out pguId, inspectorId);
        }

        public string GetRequestRSmev3(out string transactionId, long? inspectorId)
        {
            return Channel.GetRequestRSmev3(out transactionId, inspectorId);
        }

        public void GetStatusMQ()
        {
            Channel.GetStatusMQ();
        }

        public void SetRegisteredStatus()
        {
            Channel.SetRegisteredStatus();
        }

        public long? FNSRequestSmev3(bool isJuridical, long? inspectorId, long? userId, string pguId, string inn, string ogrn, string kpp)
        {
            return Channel.FNSRequestSmev3(isJuridical, inspectorId, userId, pguId, inn, ogrn, kpp);
        }

        public long? FNSRequest(bool isJuridical, long? inspectorId, long? userId, string pguId, string inn, string ogrn, string ogrnip)
        {
            return Channel.FNSRequest(isJuridical, inspectorId, userId, pguId, inn, ogrn, ogrnip);
        }

        public long RequestAdministrativeViolation(bool incoming, long? inspectorId, long? userId, long? certificateIssueId, string pguId,
            DateTime? birthDate, string tc, string surName, string firstName, string middleName, string docSeria, string regNumber,
            string docType)
        {
            return Channel.RequestAdministrativeViolation(incoming, inspectorId, userId, certificateIssueId, pguId, birthDate, tc,
                surName, firstName, middleName, docSeria, regNumber, docType);
        }

        public GISGMPPayment[] RequestPaymentsByPeriod(DateTime? dateFrom, DateTime dateTo, long? inspectorId, bool isAuto)
        {
            return Channel.RequestPaymentsByPeriod(dateFrom, dateTo, inspectorId, isAuto);
        }

        public GISGMPQuittance[] RequestQuittancesByPeriod(DateTime? dateFrom, DateTime dateTo, long? inspectorId, bool isAuto)
        {
            return Channel.RequestQuittancesByPeriod(dateFrom, dateTo, inspectorId, isAuto);
        }

        public GisGmpInfo GetGisGmpInfo()
        {
            return Channel.GetGisGmpInfo();
        }

        public string SendCharge(long chargeId, string supplierBillId, string pguId, decimal totalAmount, long? inspectorId)
        {
            return Channel.SendCharge(chargeId, supplierBillId, pguId, totalAmount, inspectorId);
        }
    }
}
