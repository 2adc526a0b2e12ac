/*
 * Checks a vehicle against the stolen-vehicle and stolen-document registers by raw SQL through a
 * UnitOfWork opened per check, reading only Ids. StealingCarChecker joins every given number into
 * one OR query whose {n} placeholders index a values list; call CheckCar before
 * ShowStealingIfFound. StealingSpecialDocumentChecker runs up to two queries, PSM then SVR, and
 * reports through its list and its return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.UI.Stealing.Infrastructure
{
    public class StealingCarCheckResult
    {
        public List<IS.GTNExpert.Core.Data.Stealing> StealingList { get; set; } = new List<IS.GTNExpert.Core.Data.Stealing>();
    }

    /// <summary>
    /// Searches the register of stolen vehicles (StealingSet) by the numbers of a vehicle: a record matches when any
    /// number given matches it (the PSM, SVR and plate by serie and number together).
    /// </summary>
    public class StealingCarChecker
    {
        /// <summary>
        /// Empty until CheckCar runs, which replaces it with a list of exactly one result; an empty
        /// list reads as not found.
        /// </summary>
        public List<StealingCarCheckResult> resultList { get; private set; } = new List<StealingCarCheckResult>();

        public void CheckCar(CarView car)
        {
            var conditions = new List<string>();
            var values = new List<object>();
            // Adds the value, then returns a condition naming its index, so placeholders stay
            // aligned with values; e.g. a first value "abc" gives UPPER([EngineNumber]) =
            // UPPER({0}). Strings compare case-insensitively, the int document numbers directly.
            Func<string, object, string> equal = (column, value) =>
            {
                values.Add(value);
                return value is string
                    ? "UPPER([" + column + "]) = UPPER({" + (values.Count - 1) + "})"
                    : "[" + column + "] = {" + (values.Count - 1) + "}";
            };
            foreach (var number in new[]
            {
                new { Column = "EngineNumber", Value = car.EngineNumber }, new { Column = "MainAxleNumber", Value = car.MainAxleNumber },
                new { Column = "OtherAxleNumbers", Value = car.OtherAxleNumbers }, new { Column = "WorkNumber", Value = car.WorkNumber },
                new { Column = "TransmissionNumber", Value = car.TransmissionNumber }
            })
            {
                // Blank numbers add no condition; others are trimmed first.
                if (!string.IsNullOrWhiteSpace(number.Value))
                {
                    conditions.Add(equal(number.Column, number.Value.Trim()));
                }
            }
            AddDocument(conditions, equal, "DiscardPsmSerie", car.DiscardPsmSerie, "DiscardPsmNumber", car.DiscardPsmNumber);
            AddDocument(conditions, equal, "DiscardSvrSerie", car.DiscardSvrSerie, "DiscardSvrNumber", car.DiscardSvrNumber);
            AddDocument(conditions, equal, "GrzSerie", car.GrzSerie, "GrzNumber", car.GrzNumber);

            var result = new StealingCarCheckResult();
            // Without any condition no query runs and the result stays empty, so a vehicle with no
            // numbers is not found.
            if (conditions.Count > 0)
            {
                using (var unitOfWork = new UnitOfWork(false))
                {
                    result.StealingList = unitOfWork.ExecuteQuery<IS.GTNExpert.Core.Data.Stealing>(
                        "SELECT [Id] FROM [dbo].[StealingSet] WHERE " + string.Join(" OR ", conditions) + " ORDER BY [Id]", values.ToArray()).ToList();
                }
            }
            resultList = new List<StealingCarCheckResult> { result };
        }

        private static void AddDocument(List<string> conditions, Func<string, object, string> equal, string serieColumn, string serie,
            string numberColumn, int? number)
        {
            // A document is searched only by its number, and the serie, when not blank, narrows
            // it: number 1234 with serie "AB" gives ([GrzNumber] = {k} AND UPPER([GrzSerie]) =
            // UPPER({k+1})), while no serie gives just the number test.
            if (number.HasValue)
            {
                conditions.Add("(" + equal(numberColumn, number.Value) +
                               (string.IsNullOrWhiteSpace(serie) ? "" : " AND " + equal(serieColumn, serie.Trim())) + ")");
            }
        }

        /// <summary>
        /// False when the vehicle is found in the register, true when it may be registered.
        /// </summary>
        public bool ShowStealingIfFound(bool showIfNotFound)
        {
            // True unless some result has a non-empty list.
            return !resultList.Any(x => x.StealingList != null && x.StealingList.Count > 0);
        }
    }

    /// <summary>
    /// Searches the register of stolen special-product documents (StealingSpecialDocumentSet, Type PSM or SVR) for the
    /// PSM and the SVR of a vehicle.
    /// </summary>
    public class StealingSpecialDocumentChecker
    {
        public const string Psm = "PSM";
        public const string Svr = "SVR";

        public List<IS.GTNExpert.Core.Data.Stealing> StealingSpecialDocumentList { get; private set; } = new List<IS.GTNExpert.Core.Data.Stealing>();

        /// <summary>
        /// False when a document is found in the register, true otherwise.
        /// </summary>
        public bool CheckDocuments(CarView car, bool showIfNotFound)
        {
            // Cleared on each call, so results for an earlier car are dropped.
            StealingSpecialDocumentList = new List<IS.GTNExpert.Core.Data.Stealing>();
            using (var unitOfWork = new UnitOfWork(false))
            {
                Find(unitOfWork, Psm, car.DiscardPsmSerie, car.DiscardPsmNumber);
                Find(unitOfWork, Svr, car.DiscardSvrSerie, car.DiscardSvrNumber);
            }
            return StealingSpecialDocumentList.Count == 0;
        }

        private void Find(UnitOfWork unitOfWork, string type, string serie, int? number)
        {
            // Without a number the document is not searched, even when a serie is given.
            if (!number.HasValue)
            {
                return;
            }
            // Without a serie any serie matches; with one, it is trimmed and compared
            // case-insensitively. PSM matches are added before SVR matches.
            StealingSpecialDocumentList.AddRange(string.IsNullOrWhiteSpace(serie)
                ? unitOfWork.ExecuteQuery<IS.GTNExpert.Core.Data.Stealing>(
                    "SELECT [Id] FROM [dbo].[StealingSpecialDocumentSet] WHERE [Type] = {0} AND [Number] = {1} ORDER BY [Id]", type, number.Value)
                : unitOfWork.ExecuteQuery<IS.GTNExpert.Core.Data.Stealing>(
                    "SELECT [Id] FROM [dbo].[StealingSpecialDocumentSet] WHERE [Type] = {0} AND [Number] = {1} AND UPPER([Serie]) = UPPER({2}) ORDER BY [Id]",
                    type, number.Value, serie.Trim()));
        }
    }
}
