using System;
using System.Collections.Generic;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.BLL.EPGU
{
    public class EPGUStatementViewBLL
    {
        private readonly List<UserRights> _userRights;
        private readonly UnitOfWork _unitOfWork;

        public EPGUStatementViewBLL(List<UserRights> userRights, UnitOfWork unitOfWork)
        {
            _userRights = userRights;
            _unitOfWork = unitOfWork;
        }

        public EPGUStatementView GetByPguId(string pguId)
        {
            return new EPGUStatementViewDAO(_unitOfWork).GetByPguId(pguId);
        }

        public bool CheckEndStatus(EPGUStatementView statementView, byte regionCode, bool isShowMessage)
        {
            throw new NotImplementedException();
        }
    }
}
