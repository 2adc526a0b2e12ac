/*
 * Queries the attractions of one inspectorate by one of several date columns, either before a date
 * or within a range. Two private helpers build the SQL with the column name spliced in and the
 * values passed as {n} arguments. Results are ordered by person name, then by that date.
 */
using System;
using System.Collections.Generic;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.Attraction
{
    public class AttractionViewDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public AttractionViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public IEnumerable<AttractionView> GetByTechnicalEndCheckupDate(long inspectorateId, DateTime date)
        {
            return GetBefore("TechnicalEndCheckupDate", inspectorateId, date);
        }

        /// <summary>
        /// Аттракционы инспекции со сроком в промежутке с dateFrom по dateTo (конец промежутка идёт первым).
        /// </summary>
        public IEnumerable<AttractionView> GetByTechnicalEndCheckupDate(long inspectorateId, DateTime dateTo, DateTime dateFrom)
        {
            return GetBetween("TechnicalEndCheckupDate", inspectorateId, dateFrom, dateTo);
        }

        public IEnumerable<AttractionView> GetByDateEndRegistration(long inspectorateId, DateTime date)
        {
            return GetBefore("DateEndRegistration", inspectorateId, date);
        }

        /// <summary>
        /// This range overload takes dateTo before dateFrom, as the TechnicalEndCheckupDate one
        /// does. Swapped arguments give an empty result, since no date is both at or after a later
        /// bound and at or before an earlier one.
        /// </summary>
        public IEnumerable<AttractionView> GetByDateEndRegistration(long inspectorateId, DateTime dateTo, DateTime dateFrom)
        {
            return GetBetween("DateEndRegistration", inspectorateId, dateFrom, dateTo);
        }

        public IEnumerable<AttractionView> GetByDateEndPlacement(long inspectorateId, DateTime date)
        {
            return GetBefore("DateEndPlacement", inspectorateId, date);
        }

        public IEnumerable<AttractionView> GetByDateEndCurrentCertificate(long inspectorateId, DateTime date)
        {
            return GetBefore("CurrentCertificateEndDate", inspectorateId, date);
        }

        public IEnumerable<AttractionView> GetByDateSuspension(long inspectorateId, DateTime date)
        {
            return GetBefore("DateSuspension", inspectorateId, date);
        }

        /// <summary>
        /// This is strictly earlier than date, so a row dated exactly on date is left out, while
        /// GetBetween includes both bounds. A row whose column is NULL matches neither helper,
        /// because SQL comparisons with NULL are not true.
        /// </summary>
        private IEnumerable<AttractionView> GetBefore(string column, long inspectorateId, DateTime date)
        {
            // The column name spliced in here only ever comes from the constant strings in this
            // class's public methods.
            return _unitOfWork.ExecuteQuery<AttractionView>(
                "SELECT * FROM [dbo].[AttractionViewSet] WHERE [Inspectorate_Id] = {0} AND [" + column + "] < {1} " +
                "ORDER BY [PersonName], [" + column + "]", inspectorateId, date);
        }

        private IEnumerable<AttractionView> GetBetween(string column, long inspectorateId, DateTime dateFrom, DateTime dateTo)
        {
            return _unitOfWork.ExecuteQuery<AttractionView>(
                "SELECT * FROM [dbo].[AttractionViewSet] WHERE [Inspectorate_Id] = {0} AND [" + column + "] >= {1} AND [" + column + "] <= {2} " +
                "ORDER BY [PersonName], [" + column + "]", inspectorateId, dateFrom, dateTo);
        }
    }
}
