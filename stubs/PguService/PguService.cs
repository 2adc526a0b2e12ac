// Stand-in for the PGU service: hands out the claims put into [PguServiceClaimSet] and keeps every call in [PguServiceCallSet].
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.EPGU.PguServiceReference;

namespace PguServiceStandIn
{
    /// <summary>
    /// A claim put in for one application type: Statement_Id is the statement the service took it into; Error instead
    /// makes it a claim not accepted, with that text; Fault makes one call for the type fail with Error.
    /// </summary>
    public class PguServiceClaim
    {
        public long Id { get; set; }
        public string Type { get; set; }
        public long? Statement_Id { get; set; }
        public string Error { get; set; }
        public bool Fault { get; set; }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, IncludeExceptionDetailInFaults = true)]
    public class PguService : IPguSendService50
    {
        private readonly string _connectionString;

        public PguService(string connectionString)
        {
            _connectionString = connectionString;
        }

        private void Record(UnitOfWork uow, string operation, string arguments)
        {
            uow.ExecuteCommand("INSERT INTO [dbo].[PguServiceCallSet] (Operation, Arguments, CallDate) VALUES ({0}, {1}, {2})",
                operation, arguments, DateTime.Now);
        }

        /// <summary>
        /// Hands out the claims of the type not handed out yet: their statements in list, the claims not accepted in
        /// countError and error; returns the number of statements.
        /// </summary>
        public int FindClaim(ref int countError, ref string error, ref List<long> list, string type, bool isTest)
        {
            using (var uow = new UnitOfWork(_connectionString))
            {
                Record(uow, nameof(FindClaim), $"type={type}; isTest={isTest}");
                var claims = uow.ExecuteQuery<PguServiceClaim>(
                    "SELECT * FROM [dbo].[PguServiceClaimSet] WHERE Type = {0} AND IsSent = 0 ORDER BY Id", type).ToList();
                var fault = claims.FirstOrDefault(x => x.Fault);
                foreach (var claim in fault == null ? claims : new List<PguServiceClaim> { fault })
                {
                    uow.ExecuteCommand("UPDATE [dbo].[PguServiceClaimSet] SET IsSent = 1 WHERE Id = {0}", claim.Id);
                }
                if (fault != null)
                {
                    throw new FaultException(fault.Error);
                }
                list = claims.Where(x => x.Statement_Id.HasValue).Select(x => x.Statement_Id.Value).ToList();
                var errors = claims.Where(x => !x.Statement_Id.HasValue).ToList();
                countError = errors.Count;
                error = errors.Count == 0 ? null : string.Join(Environment.NewLine, errors.Select(x => x.Error));
                return list.Count;
            }
        }

        public void GetStatus(List<string> claimIds)
        {
            using (var uow = new UnitOfWork(_connectionString))
            {
                Record(uow, nameof(GetStatus), string.Join(",", claimIds ?? new List<string>()));
            }
        }
    }
}
