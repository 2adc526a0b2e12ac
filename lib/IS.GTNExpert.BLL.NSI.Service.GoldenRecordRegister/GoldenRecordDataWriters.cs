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
        protected const string Separator = ";";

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

        public virtual void WriteData(StreamWriter streamWriter)
        {
            WriteRow(streamWriter, Header);
            WriteItems(streamWriter, GetData());
        }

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

        protected static string FormatValue(object value)
        {
            string text;
            if (value == null)
            {
                text = string.Empty;
            }
            else if (value is DateTime)
            {
                text = ((DateTime)value).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
            else
            {
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }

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
            get { return new[] { "Owner_Id", "Vehicle_Id" }; }
        }

        protected override IEnumerable<RelationGoldenRecord> GetData()
        {
            throw new NotImplementedException();
        }

        protected override object[] GetValues(RelationGoldenRecord item)
        {
            return new object[] { item.Owner_Id, item.Vehicle_Id };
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
            get { return new[] { "Id", "Owner_Id" }; }
        }

        protected override IEnumerable<VehicleGoldenRecord> GetData()
        {
            throw new NotImplementedException();
        }

        protected override object[] GetValues(VehicleGoldenRecord item)
        {
            return new object[] { item.Id, item.Owner_Id };
        }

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
            get { return new[] { "Id", "Owner_Id" }; }
        }

        protected override IEnumerable<LicenseGoldenRecord> GetData()
        {
            throw new NotImplementedException();
        }

        protected override object[] GetValues(LicenseGoldenRecord item)
        {
            return new object[] { item.Id, item.Owner_Id };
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
        private readonly HashSet<long> _writtenIds = new HashSet<long>();

        public PersonGoldenRecordDataWriter(UnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        protected override string[] Header
        {
            get { return new[] { "Id" }; }
        }

        protected override IEnumerable<PersonGoldenRecord> GetData()
        {
            throw new NotImplementedException();
        }

        protected IEnumerable<PersonGoldenRecord> GetByIds(IEnumerable<long> ids)
        {
            throw new NotImplementedException();
        }

        protected override object[] GetValues(PersonGoldenRecord item)
        {
            return new object[] { item.Id };
        }

        protected override void OnWritten(PersonGoldenRecord item)
        {
            _writtenIds.Add(item.Id);
        }

        public void AddData(StreamWriter streamWriter, HashSet<long> ownerIds)
        {
            List<long> missingIds = ownerIds.Where(id => !_writtenIds.Contains(id)).ToList();
            if (missingIds.Count > 0)
            {
                WriteItems(streamWriter, GetByIds(missingIds));
            }
        }
    }
}
