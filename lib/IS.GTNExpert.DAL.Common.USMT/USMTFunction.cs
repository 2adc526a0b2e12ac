using System;
using System.Collections.Generic;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.DAL.Common.USMT
{
    public class USMTFunction
    {
        public string usmtDatabaseName;
        public string usmtServerName;
        public string usmtDbAdminLogin;
        public string usmtDbAdminPassword;

        public void SendMessage(long eventTypeId, string content, long messageId)
        {
            throw new NotImplementedException();
        }

        public List<Guid> ReadMessagge(out List<USMTInformationMessage> statementMessages)
        {
            throw new NotImplementedException();
        }
    }
}
