using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;

namespace IS.GTNExpert.DAL.Common
{
    public class GEPSMessageDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public GEPSMessageDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Notices of the kinds on the dates from..to (to excluded) that went when the date was at
        /// most the given days ahead.
        /// </summary>
        public List<GEPSMessage> GetSentWithin(int days, DateTime from, DateTime to, params string[] types)
        {
            return _unitOfWork.ExecuteQuery<GEPSMessage>(
                    "SELECT * FROM [dbo].[GEPSMessageSet] WHERE [EventDate] >= {0} AND [EventDate] < {1}", from, to)
                .Where(x => types.Contains(x.Type) && (x.EventDate.Value.Date - x.SendDate.Date).TotalDays <= days)
                .ToList();
        }
    }
}
