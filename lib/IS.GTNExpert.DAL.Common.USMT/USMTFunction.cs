using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.DAL.Common;

namespace IS.GTNExpert.DAL.Common.USMT
{
    /// <summary>
    /// The information messages exchanged with the USMT database: InformationMessage takes the
    /// region's messages, InformationMessageAnswer holds USMT's answers to them.
    /// </summary>
    public class USMTFunction
    {
        public string usmtDatabaseName;
        public string usmtServerName;
        public string usmtDbAdminLogin;
        public string usmtDbAdminPassword;

        private class Answer
        {
            public Guid Id { get; set; }
            public long RegionMessage_Id { get; set; }
            public string Content { get; set; }
            public bool IsFound { get; set; }
        }

        private UnitOfWork CreateUsmtUnitOfWork()
        {
            return new UnitOfWork(usmtServerName, usmtDatabaseName, usmtDbAdminLogin, usmtDbAdminPassword);
        }

        /// <summary>
        /// Writes the message to USMT once: a message USMT already holds is not written again.
        /// </summary>
        public void SendMessage(long eventTypeId, string content, long messageId)
        {
            using (var usmt = CreateUsmtUnitOfWork())
            {
                usmt.ExecuteCommand(
                    "INSERT INTO [dbo].[InformationMessage] ([RegionCode], [RegionMessage_Id], [EventType_Id], [Content], [ReceiveDate]) " +
                    "SELECT {0}, {1}, {2}, {3}, {4} WHERE NOT EXISTS (SELECT 1 FROM [dbo].[InformationMessage] WHERE [RegionCode] = {0} AND [RegionMessage_Id] = {1})",
                    (int)Current.RegionCode, messageId, eventTypeId, content, DateTime.Now);
            }
        }

        /// <summary>
        /// Takes the region's unread answers: each is stored on the message it answers and marked
        /// read in USMT. Returns the ids of the answers read; statementMessages gets the answered
        /// messages of EPGU statements.
        /// </summary>
        public List<Guid> ReadMessagge(out List<USMTInformationMessage> statementMessages)
        {
            var read = new List<Guid>();
            statementMessages = new List<USMTInformationMessage>();
            using (var usmt = CreateUsmtUnitOfWork())
            using (var unitOfWork = new UnitOfWork(false))
            {
                var answers = usmt.ExecuteQuery<Answer>(
                    "SELECT [Id], [RegionMessage_Id], [Content], [IsFound] FROM [dbo].[InformationMessageAnswer] WHERE [RegionCode] = {0} AND [IsRead] = 0",
                    (int)Current.RegionCode).ToList();
                if (answers.Count == 0)
                {
                    return read;
                }
                var messages = unitOfWork.DbSet<USMTInformationMessage>().ToDictionary(x => x.Id);
                foreach (var answer in answers)
                {
                    USMTInformationMessage message;
                    if (messages.TryGetValue(answer.RegionMessage_Id, out message))
                    {
                        message.Answer = answer.Content;
                        message.IsFound = answer.IsFound;
                        unitOfWork.SaveChanges();
                        if (message.PguId != null)
                        {
                            statementMessages.Add(message);
                        }
                    }
                    usmt.ExecuteCommand("UPDATE [dbo].[InformationMessageAnswer] SET [IsRead] = 1 WHERE [Id] = {0}", answer.Id);
                    read.Add(answer.Id);
                }
            }
            return read;
        }
    }
}
