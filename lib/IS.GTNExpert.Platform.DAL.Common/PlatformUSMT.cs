/*
 * Queues a PSM query for USMT as a saved information message, and finds an inspector id for an
 * inspectorate code in a UnitOfWork of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.Platform.DAL.Common
{
    public class PlatformUSMTInformationMessageDAO
    {
        protected readonly UnitOfWork _unitOfWork;

        public PlatformUSMTInformationMessageDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public const long QueryPsmEventType = 12;

        /// <summary>
        /// Queues a query to USMT about the PSM (docNumber: serie, number, the serie's first part or null): an unsent
        /// message, answered to the statement with pguId.
        /// </summary>
        public USMTInformationMessage CreateQueryPSM(List<string> docNumber, DateTime issueDate, long? inspectorId, string pguId)
        {
            // Missing docNumber items give empty Serie or Number elements, while a null third item
            // or a null inspectorId drops that element since XElement skips null content; for
            // example two items give Serie and Number but no Series. The date is written as
            // yyyy-MM-dd.
            var content = new XElement("QueryPSM",
                new XElement("Serie", docNumber.ElementAtOrDefault(0)),
                new XElement("Number", docNumber.ElementAtOrDefault(1)),
                docNumber.ElementAtOrDefault(2) == null ? null : new XElement("Series", docNumber[2]),
                new XElement("IssueDate", issueDate.ToString("yyyy-MM-dd")),
                inspectorId == null ? null : new XElement("Inspector_Id", inspectorId),
                new XElement("PguId", pguId));
            var message = new USMTInformationMessage { EventType_Id = QueryPsmEventType, Content = content.ToString(), PguId = pguId };
            _unitOfWork.Add(message);
            // Saved at once; IsSent stays false, so the message is queued as unsent.
            _unitOfWork.SaveChanges();
            return message;
        }
    }

    public class PlatformUSMTQueryInfo
    {
        public long GetUser(int inspectorateCode)
        {
            using (var unitOfWork = new UnitOfWork(false))
            {
                var inspectorate = new InspectorateDAO(unitOfWork).GetByCode(inspectorateCode);
                // Takes the first inspector of that inspectorate in list order and returns 0 when
                // the code or the inspectorate has none.
                var inspector = inspectorate == null ? null : new InspectorDAO(unitOfWork).GetByInspectorateId(inspectorate.Id).FirstOrDefault();
                return inspector?.Id ?? 0;
            }
        }
    }
}
