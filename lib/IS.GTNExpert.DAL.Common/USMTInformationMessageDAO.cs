/*
 * Reads information messages not yet sent and queues person queries for the USMT exchange. A query
 * is built as an XML string and saved at once through the base class's unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.DAL.Common;

namespace IS.GTNExpert.DAL.Common
{
    public class USMTInformationMessageDAO : PlatformUSMTInformationMessageDAO
    {
        public USMTInformationMessageDAO(UnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public List<USMTInformationMessage> GetAllNotSent()
        {
            // Loads every message and filters in memory.
            return _unitOfWork.DbSet<USMTInformationMessage>().Where(x => !x.IsSent).ToList();
        }

        public List<USMTInformationMessage> GetAllNotSent(long exceptEventTypeId)
        {
            return _unitOfWork.DbSet<USMTInformationMessage>()
                .Where(x => !x.IsSent && x.EventType_Id != exceptEventTypeId)
                .ToList();
        }

        private const long QueryPersonEventType = 13;

        /// <summary>
        /// Each position matches an index of fioDul. The null entry marks the slot that is skipped.
        /// </summary>
        private static readonly string[] QueryPersonFields = { "Surname", "Firstname", "Middlename", null, "DocumentSerie", "DocumentNumber" };

        /// <summary>
        /// Queues a USMT query on a person: fioDul holds surname, first name, middle name, an unused place, the document's series
        /// and number, a null where a value is not known. The answer comes back to the message by the USMT exchange.
        /// </summary>
        public USMTInformationMessage CreateQueryPerson(List<string> fioDul, DateTime birthDate, DateTime? issueDate,
            bool withIssueDate, string pguId, long? inspectorId, long? personId, long? carId, string note)
        {
            var content = new StringBuilder("<QueryPerson>");
            // Items past the sixth are ignored, and a shorter list simply leaves out the remaining
            // elements. For example, a six-item list whose second item is null writes no Firstname
            // element.
            for (var i = 0; i < fioDul.Count && i < QueryPersonFields.Length; i++)
            {
                if (QueryPersonFields[i] != null && fioDul[i] != null)
                    content.Append("<" + QueryPersonFields[i] + ">" + SecurityElement.Escape(fioDul[i]) + "</" + QueryPersonFields[i] + ">");
            }
            content.Append("<BirthDate>" + birthDate.ToString("yyyy-MM-dd") + "</BirthDate>");
            // The issue date is written only when the flag is set and the date is present.
            if (withIssueDate && issueDate.HasValue)
                content.Append("<DocumentIssueDate>" + issueDate.Value.ToString("yyyy-MM-dd") + "</DocumentIssueDate>");
            content.Append("</QueryPerson>");

            var message = new USMTInformationMessage { EventType_Id = QueryPersonEventType, Content = content.ToString(), PguId = pguId };
            _unitOfWork.Add(message);
            // Saving at once lets Insert fill message.Id before the message is returned.
            _unitOfWork.SaveChanges();
            return message;
        }
    }
}
