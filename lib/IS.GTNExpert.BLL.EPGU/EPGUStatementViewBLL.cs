using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.BLL.EPGU
{
    public class EPGUStatementViewBLL
    {
        /// <summary>
        /// Statuses that end an EPGU application: 3 — услуга оказана, 4 — отказ, 10 — заявление отменено.
        /// </summary>
        public static readonly int[] EndStatuses = { 3, 4, 10 };

        private readonly UnitOfWork _unitOfWork;

        public EPGUStatementViewBLL(List<UserRights> userRights, UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public EPGUStatementView GetByPguId(string pguId)
        {
            return new EPGUStatementViewDAO(_unitOfWork).GetByPguId(pguId);
        }

        /// <summary>
        /// Whether the application's last status ends it, so that no other status may follow; an application that is not
        /// there counts as ended. The service shows no message whatever isShowMessage says.
        /// </summary>
        public bool CheckEndStatus(EPGUStatementView statementView, byte regionCode, bool isShowMessage)
        {
            if (statementView == null)
            {
                return true;
            }
            var status = _unitOfWork.ExecuteQuery<EPGUStatementStatus>(
                "SELECT TOP 1 * FROM [dbo].[EPGUStatementStatusSet] WHERE [PguId] = {0} ORDER BY [StatusChangeDate] DESC, [Id] DESC",
                statementView.PguId).FirstOrDefault();
            return status?.Status != null && EndStatuses.Contains(status.Status.Value);
        }
    }
}
