/*
 * Writes the golden-record register export as semicolon-separated text, with one writer a table:
 * owner-to-vehicle relations, current vehicles, licenses and persons. Each writer's WriteData
 * prints its header, then runs its query and prints one row an item, calling OnWritten after each
 * row. The vehicle and license writers gather the owner ids of the rows they print. The person
 * writer remembers the ids it printed, and AddData then appends persons from a given id set that
 * are not yet written. So AddData must run after the person writer's WriteData and after the other
 * writers have filled their OwnerIds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IS.GTNExpert.Core.Data.Service.GoldenRecordRegister;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.BLL.NSI.Service.GoldenRecordRegister
{
    public abstract class AbstractGoldenRecordDataWriter<T> where T : class
    {
        /// <summary>
        /// Field delimiter of every row; FormatValue quotes any value that contains it.
        /// </summary>
        protected const string Separator = ";";

        /// <summary>
        /// The cars (CarSet) that were registered to an owner.
        /// </summary>
        protected const string RegisteredToOwner = "[Person_Id] IS NOT NULL AND [RegistrationDate] IS NOT NULL";

        protected readonly UnitOfWork _unitOfWork;

        protected AbstractGoldenRecordDataWriter(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        protected abstract string[] Header { get; }

        protected abstract IEnumerable<T> GetData();

        protected abstract object[] GetValues(T item);

        protected virtual void OnWritten(T item)
        {
        }

        /// <summary>
        /// The header row goes through FormatValue too, so header names follow the same quoting
        /// rule as data.
        /// </summary>
        public virtual void WriteData(StreamWriter streamWriter)
        {
            WriteRow(streamWriter, Header);
            WriteItems(streamWriter, GetData());
        }

        /// <summary>
        /// Shared by WriteData and PersonGoldenRecordDataWriter.AddData; OnWritten runs only after
        /// an item's row is written, so id collections hold only printed rows.
        /// </summary>
        protected void WriteItems(StreamWriter streamWriter, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                WriteRow(streamWriter, GetValues(item));
                OnWritten(item);
            }
        }

        protected static void WriteRow(StreamWriter streamWriter, IEnumerable<object> values)
        {
            streamWriter.WriteLine(string.Join(Separator, values.Select(FormatValue)));
        }

        /// <summary>
        /// Null gives an empty field, and a DateTime, including a non-null boxed DateTime?, keeps
        /// only its date as yyyy-MM-dd. Anything else uses the invariant culture, so a decimal 12.5
        /// prints as 12.5 on any machine culture.
        /// </summary>
        protected static string FormatValue(object value)
        {
            string text;
            if (value == null)
            {
                text = string.Empty;
            }
            else if (value is DateTime)
            {
                text = ((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else
            {
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            // A field holding the separator, a quote or a line break is wrapped in quotes with
            // inner quotes doubled: a"b;c becomes "a""b;c", so the row keeps its column count.
            if (text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0)
            {
                text = "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            return text;
        }
    }

    public class RelationGoldenRecordDataWriter : AbstractGoldenRecordDataWriter<RelationGoldenRecord>
    {
        public RelationGoldenRecordDataWriter(UnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        protected override string[] Header
        {
            get { return new[] { "Owner_Id", "Vehicle_Id", "DateFrom", "DateTo" }; }
        }

        protected override IEnumerable<RelationGoldenRecord> GetData()
        {
            // Owner_Id is read as a non-null long because RegisteredToOwner drops rows without
            // Person_Id; deregistered cars stay in, with DateTo set.
            return _unitOfWork.ExecuteQuery<RelationGoldenRecord>(
                "SELECT [Person_Id] AS [Owner_Id], [Id] AS [Vehicle_Id], [RegistrationDate] AS [DateFrom], [DeregistrationDate] AS [DateTo] " +
                "FROM [dbo].[CarSet] WHERE " + RegisteredToOwner + " ORDER BY [Id]");
        }

        protected override object[] GetValues(RelationGoldenRecord item)
        {
            return new object[] { item.Owner_Id, item.Vehicle_Id, item.DateFrom, item.DateTo };
        }
    }

    public class VehicleGoldenRecordDataWriter : AbstractGoldenRecordDataWriter<VehicleGoldenRecord>
    {
        private readonly HashSet<long> _ownerIds = new HashSet<long>();

        public VehicleGoldenRecordDataWriter(UnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public IEnumerable<long> OwnerIds
        {
            get { return _ownerIds; }
        }

        protected override string[] Header
        {
            get { return new[] { "Id", "Mark", "Name", "WorkNumber", "Grz", "RegistrationDate", "Owner_Id" }; }
        }

        protected override IEnumerable<VehicleGoldenRecord> GetData()
        {
            // Only cars registered and not deregistered; Person_Id may be null here, so such rows
            // print an empty Owner_Id.
            return _unitOfWork.ExecuteQuery<VehicleGoldenRecord>(
                "SELECT [Id], [Mark], [CarName], [WorkNumber], [IssuedGrz] AS [Grz], [RegistrationDate], [Person_Id] AS [Owner_Id] " +
                "FROM [dbo].[CarSet] WHERE [RegistrationDate] IS NOT NULL AND [DeregistrationDate] IS NULL ORDER BY [Id]");
        }

        protected override object[] GetValues(VehicleGoldenRecord item)
        {
            return new object[] { item.Id, item.Mark, item.CarName, item.WorkNumber, item.Grz, item.RegistrationDate, item.Owner_Id };
        }

        /// <summary>
        /// Rows without an owner add nothing, and the set keeps one entry for an owner of several
        /// cars.
        /// </summary>
        protected override void OnWritten(VehicleGoldenRecord item)
        {
            if (item.Owner_Id.HasValue)
            {
                _ownerIds.Add(item.Owner_Id.Value);
            }
        }
    }

    public class LicenseGoldenRecordDataWriter : AbstractGoldenRecordDataWriter<LicenseGoldenRecord>
    {
        private readonly HashSet<long> _ownerIds = new HashSet<long>();

        public LicenseGoldenRecordDataWriter(UnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public IEnumerable<long> OwnerIds
        {
            get { return _ownerIds; }
        }

        protected override string[] Header
        {
            get { return new[] { "Id", "Serie", "Number", "Categories", "IssueDate", "EndDate", "Owner_Id" }; }
        }

        protected override IEnumerable<LicenseGoldenRecord> GetData()
        {
            // Every row of the view is read with no filter, so owners gathered here may be missing
            // from the person writer's own query; AddData covers them.
            return _unitOfWork.ExecuteQuery<LicenseGoldenRecord>(
                "SELECT [Id], [Serie], [Number], [Categories], [IssueDate], [EndDate], [Person_Id] AS [Owner_Id] " +
                "FROM [dbo].[vwRegisterCertificate] ORDER BY [Id]");
        }

        protected override object[] GetValues(LicenseGoldenRecord item)
        {
            return new object[] { item.Id, item.Serie, item.Number, item.Categories, item.IssueDate, item.EndDate, item.Owner_Id };
        }

        protected override void OnWritten(LicenseGoldenRecord item)
        {
            if (item.Owner_Id.HasValue)
            {
                _ownerIds.Add(item.Owner_Id.Value);
            }
        }
    }

    public class PersonGoldenRecordDataWriter : AbstractGoldenRecordDataWriter<PersonGoldenRecord>
    {
        /// <summary>
        /// Ids printed by WriteData and by AddData, so a later AddData with overlapping ids prints
        /// no person twice.
        /// </summary>
        private readonly HashSet<long> _writtenIds = new HashSet<long>();

        public PersonGoldenRecordDataWriter(UnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        protected override string[] Header
        {
            get { return new[] { "Id", "Name", "BirthDate", "Snils" }; }
        }

        /// <summary>
        /// The owners of the relations.
        /// </summary>
        protected override IEnumerable<PersonGoldenRecord> GetData()
        {
            // The IN subquery yields each owner once, even one with several registered cars.
            return _unitOfWork.ExecuteQuery<PersonGoldenRecord>(
                "SELECT [Id], [Name], [BirthDate], [Snils] FROM [dbo].[PersonSet] WHERE [Id] IN " +
                "(SELECT [Person_Id] FROM [dbo].[CarSet] WHERE " + RegisteredToOwner + ") ORDER BY [Id]");
        }

        protected IEnumerable<PersonGoldenRecord> GetByIds(IEnumerable<long> ids)
        {
            // Ids are queried in batches of 500: 1200 ids give three queries, for items 0–499,
            // 500–999 and 1000–1199. Each id is passed as an argument and referenced as {0}, {1},
            // … in the IN list. As an iterator, the method runs its queries only as the caller
            // enumerates it. Rows are sorted by Id within a batch only.
            var all = ids.ToList();
            for (var i = 0; i < all.Count; i += 500)
            {
                var part = all.Skip(i).Take(500).Cast<object>().ToArray();
                foreach (var person in _unitOfWork.ExecuteQuery<PersonGoldenRecord>(
                    "SELECT [Id], [Name], [BirthDate], [Snils] FROM [dbo].[PersonSet] WHERE [Id] IN (" +
                    string.Join(", ", part.Select((x, n) => "{" + n + "}")) + ") ORDER BY [Id]", part))
                {
                    yield return person;
                }
            }
        }

        protected override object[] GetValues(PersonGoldenRecord item)
        {
            return new object[] { item.Id, item.Name, item.BirthDate, item.Snils };
        }

        protected override void OnWritten(PersonGoldenRecord item)
        {
            _writtenIds.Add(item.Id);
        }

        public void AddData(StreamWriter streamWriter, HashSet<long> ownerIds)
        {
            // Ids already printed are filtered out, and an empty result writes nothing; WriteItems
            // records each new id through OnWritten.
            List<long> missingIds = ownerIds.Where(id => !_writtenIds.Contains(id)).ToList();
            if (missingIds.Count > 0)
            {
                WriteItems(streamWriter, GetByIds(missingIds));
            }
        }
    }
}
