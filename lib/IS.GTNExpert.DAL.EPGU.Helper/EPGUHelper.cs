using System;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.DAL.EPGU.Helper
{
    public static class EPGUHelper
    {
        public static void SetUSMTEPGUStatement(UnitOfWork unitOfWork, USMTInformationMessage message)
        {
            throw new NotImplementedException();
        }
    }
}
