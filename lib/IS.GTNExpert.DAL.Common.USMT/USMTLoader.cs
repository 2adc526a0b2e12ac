/*
 * Uploads local records to the USMT database on a timer, driven by a BackgroundWorker. Start waits
 * for the due time and checks for cancellation once a second, then runs Exchange. Exchange counts
 * the unconfirmed records of each selected kind, reads them in Id order with Select and passes
 * them in packages to Upload. Upload logs each package locally, replaces the USMT copies of those
 * records and marks the records confirmed. Progress and log lines reach the worker's
 * ProgressChanged handlers as USMTLoaderState objects. Percentages run from 0 to 100, and
 * ProgressEnum codes above 100 carry special events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using IS.GTNExpert.Platform.Common;
using IS.GTNExpert.Platform.DAL.Common;

namespace IS.GTNExpert.DAL.Common.USMT
{
    /// <summary>
    /// Holds the USMT connection settings and the reporting helper for loaders that Start runs on a
    /// BackgroundWorker thread.
    /// </summary>
    public abstract class AbstractUSMTLoader
    {
        /// <summary>
        /// The userState of every progress report. caption is the status text, log is one log line,
        /// and NextExchangeDate is filled only together with ProgressEnum.UpdatedSubscrTime.
        /// </summary>
        public class USMTLoaderState
        {
            public string caption;
            public string log;
            public DateTime? NextExchangeDate;
        }

        /// <summary>
        /// These fields are read each time CreateUsmtUnitOfWork runs, so they must be set before
        /// Start is called.
        /// </summary>
        public string usmtDatabaseName;
        public string usmtServerName;
        public string usmtDbAdminLogin;
        public string usmtDbAdminPassword;
        /// <summary>
        /// When true, Exchange adds one log line for each record it uploads, on top of the
        /// per-package and per-kind lines.
        /// </summary>
        public bool recordLogging;

        /// <summary>
        /// Runs on the worker thread. Implementations set e.Cancel when they stop because of
        /// cancellation.
        /// </summary>
        public abstract void Start(BackgroundWorker worker, DoWorkEventArgs e);

        /// <summary>
        /// progress is either a percentage or a ProgressEnum code. The worker must have
        /// WorkerReportsProgress set, or ReportProgress throws InvalidOperationException.
        /// </summary>
        protected static void Report(BackgroundWorker worker, int progress, string caption = null, string log = null, DateTime? nextExchangeDate = null)
        {
            worker.ReportProgress(progress, new USMTLoaderState { caption = caption, log = log, NextExchangeDate = nextExchangeDate });
        }

        /// <summary>
        /// Each call opens a new USMT unit of work, and the caller disposes it.
        /// </summary>
        protected UnitOfWork CreateUsmtUnitOfWork()
        {
            return new UnitOfWork(usmtServerName, usmtDatabaseName, usmtDbAdminLogin, usmtDbAdminPassword);
        }
    }

    /// <summary>
    /// Uploads the records of the chosen kinds to the USMT database from StartDate on, then again
    /// every periodInSeconds, until the worker is cancelled. With cbIgnoreErrors a package that
    /// fails is logged and left for the next exchange; any other failure, or USMT out of reach,
    /// ends the exchange with EndOnError and the exception.
    /// </summary>
    public class USMTLoader : AbstractUSMTLoader
    {
        public bool cbCar;
        public bool cbTempReg;
        public bool cbCertificate;
        public bool cbAdmPractice;
        public bool cbSpecialDocument;
        public bool cbIgnoreErrors;
        public bool cbClearErrors;
        public bool fromExpert;
        public bool loadOld;
        public bool doBackup;
        public bool usmtTest;
        public string backupPath;
        /// <summary>
        /// Number of rows passed to one Upload call. Values below 1 are treated as 1.
        /// </summary>
        public int packageSize;
        /// <summary>
        /// Number of rows one Select reads. Zero or a negative value falls back to the package
        /// size.
        /// </summary>
        public int selectSize;
        /// <summary>
        /// Gap between the end of one exchange and the start of the next. Values below 1 become one
        /// second.
        /// </summary>
        public int periodInSeconds;
        /// <summary>
        /// Due time of the first exchange. Null, or a time already passed, runs the first exchange
        /// at once.
        /// </summary>
        public DateTime? StartDate;

        /// <summary>
        /// Start clears this flag before each exchange and again when it switches certificate
        /// deletion on.
        /// </summary>
        public volatile bool isEndDelete;
        public volatile bool isDeleteCertificate;
        /// <summary>
        /// When this is above zero after an exchange and no certificate of either kind is waiting
        /// for confirmation, Start resets it to zero and sets isDeleteCertificate.
        /// </summary>
        public int countCertificateDelete;

        /// <summary>
        /// Id of the RegionOptionSet row that receives the Name of each kind after its records are
        /// sent.
        /// </summary>
        private const long LastUploadOptionId = 229;

        public override void Start(BackgroundWorker worker, DoWorkEventArgs e)
        {
            try
            {
                DateTime next = StartDate ?? DateTime.Now;
                while (true)
                {
                    // Sleeping in one-second steps, not for the whole period, means a cancellation
                    // request is noticed within about a second.
                    while (DateTime.Now < next)
                    {
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        Thread.Sleep(1000);
                    }
                    isEndDelete = false;
                    // Exchange returns false only when the worker is cancelled, so the run ends as
                    // cancelled and not as failed.
                    if (!Exchange(worker))
                    {
                        e.Cancel = true;
                        return;
                    }
                    // The next exchange is timed from the end of this one. With a period of 3600
                    // and an exchange that takes 600 seconds, exchanges start 4200 seconds apart.
                    next = DateTime.Now.AddSeconds(Math.Max(periodInSeconds, 1));
                    // The first report hands over the new date under code 101. The second sets the
                    // bar to 100 and the caption.
                    Report(worker, (int)ProgressEnum.UpdatedSubscrTime, nextExchangeDate: next);
                    Report(worker, 100, string.Format("Обмен завершен. Следующий обмен {0:dd.MM.yyyy в HH:mm:ss}", next));
                    // Because && short-circuits, CertificatesConfirmed opens its extra connection
                    // only when deletions are pending.
                    if (countCertificateDelete > 0 && CertificatesConfirmed())
                    {
                        countCertificateDelete = 0;
                        isDeleteCertificate = true;
                        isEndDelete = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception reaches this handler except package failures that cbIgnoreErrors
                // swallows. The rethrow keeps the stack trace and lets RunWorkerCompleted see the
                // error.
                Report(worker, (int)ProgressEnum.EndOnError, log: ExceptionHelper.GetFullMessage(ex));
                throw;
            }
        }

        /// <summary>
        /// The order of this list is the upload order. The certificate flag adds two kinds:
        /// permanent and temporary certificates.
        /// </summary>
        private List<USMTObjectType> SelectedTypes()
        {
            var types = new List<USMTObjectType>();
            if (cbCar) types.Add(USMTObjectType.Car);
            if (cbTempReg) types.Add(USMTObjectType.TempRegistration);
            if (cbAdmPractice) types.Add(USMTObjectType.AdmPractice);
            if (cbCertificate)
            {
                types.Add(USMTObjectType.Certificate);
                types.Add(USMTObjectType.TempCertificate);
            }
            if (cbSpecialDocument) types.Add(USMTObjectType.SpecialDocument);
            return types;
        }

        /// <summary>
        /// Counts the local USMTUploadSet rows for both certificate kinds whose IsConfirmed is 0.
        /// </summary>
        private bool CertificatesConfirmed()
        {
            using (var unitOfWork = new UnitOfWork(false))
            {
                return new USMTCertificateDAO(unitOfWork).RecordsWithoutConfirmation() == 0 &&
                       new USMTTempCertificateDAO(unitOfWork).RecordsWithoutConfirmation() == 0;
            }
        }

        /// <summary>
        /// One exchange; false when it was cancelled.
        /// </summary>
        private bool Exchange(BackgroundWorker worker)
        {
            var types = SelectedTypes();
            using (var unitOfWork = new UnitOfWork(false))
            using (var usmt = CreateUsmtUnitOfWork())
            {
                // Counts every row this region holds in USMT. The value is used only in the
                // opening log line.
                int held = usmt.ExecuteQuery<CountResult>("SELECT COUNT(*) AS [Value] FROM [dbo].[UploadedRecord] WHERE [RegionCode] = {0}", (int)Current.RegionCode).Single().Value;
                // The total is counted once, before uploading starts. Records that appear during
                // the exchange can push done past total, which is why the percentage below is
                // capped at 100.
                int total = types.Sum(t => Count(unitOfWork, t));
                int done = 0;
                Report(worker, (int)ProgressEnum.Added, log: string.Format("Начат обмен с ФГИС УСМТ. Записей региона в ФГИС УСМТ: {0}, к передаче: {1}", held, total));
                Report(worker, 0, "Идет обмен с ФГИС УСМТ");
                foreach (var type in types)
                {
                    // sent counts only packages that uploaded. lastId pages through the table by
                    // key.
                    int sent = 0;
                    long lastId = 0;
                    List<Row> rows;
                    // Paging on Id > lastId matters under cbIgnoreErrors: a failed package stays
                    // unconfirmed and would otherwise be read again and again in the same
                    // exchange.
                    while ((rows = Select(unitOfWork, type, lastId)).Count > 0)
                    {
                        // lastId moves forward before anything is uploaded, so the next read skips
                        // these rows even if every package fails.
                        lastId = rows.Last().Id;
                        // For example, 250 rows with packageSize 100 give packages of 100, 100 and
                        // 50 rows.
                        for (int i = 0; i < rows.Count; i += Math.Max(packageSize, 1))
                        {
                            // Cancellation is checked only between packages, so a package that has
                            // started always finishes.
                            if (worker.CancellationPending)
                            {
                                return false;
                            }
                            var package = rows.Skip(i).Take(Math.Max(packageSize, 1)).ToList();
                            try
                            {
                                Upload(unitOfWork, usmt, type, package);
                                sent += package.Count;
                                if (recordLogging)
                                {
                                    foreach (var row in package)
                                    {
                                        Report(worker, (int)ProgressEnum.Added, log: string.Format("{0}: передана запись Id = {1}", type.Caption, row.Id));
                                    }
                                }
                            }
                            catch (Exception ex) when (cbIgnoreErrors)
                            {
                                // The exception filter catches only when cbIgnoreErrors is set,
                                // and otherwise the failure goes up to Start. A caught package
                                // stays unconfirmed, so the next exchange picks it up again.
                                Report(worker, (int)ProgressEnum.Added, log: string.Format("{0}: ошибка передачи пакета (Id {1} - {2}): {3}",
                                    type.Caption, package.First().Id, package.Last().Id, ExceptionHelper.GetFullMessage(ex)));
                            }
                            // Failed packages count toward done as well, so the bar measures rows
                            // processed, not rows sent.
                            done += package.Count;
                            // With integer division, total 400 and done 150 give 37. The zero
                            // check avoids dividing by zero when nothing is waiting.
                            Report(worker, total == 0 ? 100 : Math.Min(100, done * 100 / total), string.Format("{0}: передано {1}", type.Caption, sent));
                        }
                    }
                    if (sent > 0)
                    {
                        // The option is overwritten for each kind that sent something. After the
                        // loop it holds the last such kind in SelectedTypes order.
                        unitOfWork.ExecuteCommand("UPDATE [dbo].[RegionOptionSet] SET [ValueData] = {0} WHERE [Id] = {1}", type.Name, LastUploadOptionId);
                    }
                    Report(worker, (int)ProgressEnum.Added, log: string.Format("{0}: передано записей {1}", type.Caption, sent));
                }
            }
            return true;
        }

        /// <summary>
        /// Id drives paging and confirmation. Data is the record as XML.
        /// </summary>
        private class Row
        {
            public long Id;
            public string Data;
        }

        private const string NotConfirmed = " NOT EXISTS (SELECT 1 FROM [dbo].[USMTUploadSet] l WHERE l.[ObjectType] = @p0 AND l.[Object_Id] = s.[Id] AND l.[IsConfirmed] = 1)";

        private static int Count(UnitOfWork unitOfWork, USMTObjectType type)
        {
            // The {0} placeholder becomes @p0 in CreateCommand, which is the parameter
            // NotConfirmed refers to.
            return unitOfWork.ExecuteQuery<CountResult>("SELECT COUNT(*) AS [Value] FROM " + type.Table + " s WHERE" + NotConfirmed, type.Name).Single().Value;
        }

        /// <summary>
        /// The next selectSize records after lastId that USMT has not confirmed, each as XML of
        /// its columns.
        /// </summary>
        private List<Row> Select(UnitOfWork unitOfWork, USMTObjectType type, long lastId)
        {
            var rows = new List<Row>();
            var element = type.Name;
            // Uses its own SqlDataReader because it needs every column of any table by name, which
            // the typed UnitOfWork queries do not give.
            using (var connection = new SqlConnection(unitOfWork.ConnectionString))
            using (var command = new SqlCommand("SELECT TOP (@p1) * FROM " + type.Table + " s WHERE s.[Id] > @p2 AND" + NotConfirmed + " ORDER BY s.[Id]", connection))
            {
                command.Parameters.AddWithValue("@p0", type.Name);
                command.Parameters.AddWithValue("@p1", selectSize > 0 ? selectSize : Math.Max(packageSize, 1));
                command.Parameters.AddWithValue("@p2", lastId);
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The kind's Name becomes the root element, and each non-null column
                        // becomes a child element. Null columns are left out, so a missing element
                        // stands for null.
                        var data = new StringBuilder("<" + element + ">");
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (reader.IsDBNull(i))
                                continue;
                            var value = reader.GetValue(i);
                            // Dates use the sortable "s" pattern with a T separator. Invariant
                            // culture makes decimals use a dot. Escape replaces <, >, &, quotes
                            // and apostrophes.
                            var text = value is DateTime ? ((DateTime)value).ToString("s", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                            data.AppendFormat("<{0}>{1}</{0}>", reader.GetName(i), SecurityElement.Escape(text));
                        }
                        // Every source table must have an Id column, because it is read by name
                        // here.
                        rows.Add(new Row { Id = Convert.ToInt64(reader["Id"]), Data = data.Append("</" + element + ">").ToString() });
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Logs the package as sent, writes it to USMT in place of what USMT held for these records
        /// and marks it confirmed; a failure leaves it unconfirmed for the next exchange.
        /// </summary>
        private static void Upload(UnitOfWork unitOfWork, UnitOfWork usmt, USMTObjectType type, List<Row> package)
        {
            // The same timestamp is written to the local log, to the USMT copy and to the
            // confirmation.
            var now = DateTime.Now;
            // Argument layout: {0} is the kind, {1} is the time, and the row Ids follow from {2}.
            var args = new List<object> { type.Name, now };
            var log = new StringBuilder();
            foreach (var row in package)
            {
                // The tripled braces make AppendFormat emit "{n}", where n is the index the Id is
                // about to take, so the first row gets {2}. The NOT EXISTS keeps a record that is
                // sent again to a single log row.
                log.AppendFormat("INSERT INTO [dbo].[USMTUploadSet] ([ObjectType], [Object_Id], [UploadDate], [IsConfirmed]) SELECT {{0}}, {{{0}}}, {{1}}, 0 " +
                                 "WHERE NOT EXISTS (SELECT 1 FROM [dbo].[USMTUploadSet] WHERE [ObjectType] = {{0}} AND [Object_Id] = {{{0}}});", args.Count);
                args.Add(row.Id);
            }
            unitOfWork.ExecuteCommand(log.ToString(), args.ToArray());

            // USMT argument layout: {0} region, {1} kind, {2} time, then Id and Data pairs at 3+2i
            // and 4+2i. A package of two gives Ids {3} and {5} and data {4} and {6}.
            var ids = string.Join(", ", package.Select((r, i) => "{" + (3 + 2 * i) + "}"));
            var usmtArgs = new List<object> { (int)Current.RegionCode, type.Name, now };
            foreach (var row in package)
            {
                usmtArgs.Add(row.Id);
                usmtArgs.Add(row.Data);
            }
            // Deleting before inserting means a record that is sent again replaces its earlier
            // USMT copy instead of adding a duplicate.
            usmt.ExecuteCommand("DELETE FROM [dbo].[UploadedRecord] WHERE [RegionCode] = {0} AND [ObjectType] = {1} AND [Object_Id] IN (" + ids + ");" +
                                "INSERT INTO [dbo].[UploadedRecord] ([RegionCode], [ObjectType], [Object_Id], [Data], [UploadDate]) VALUES " +
                                string.Join(", ", package.Select((r, i) => "({0}, {1}, {" + (3 + 2 * i) + "}, {" + (4 + 2 * i) + "}, {2})")),
                usmtArgs.ToArray());

            // Runs only after the USMT command has succeeded, reusing the local arguments where
            // the Ids sit at 2+i. If anything above fails, IsConfirmed stays 0 and NotConfirmed
            // selects the record again.
            unitOfWork.ExecuteCommand("UPDATE [dbo].[USMTUploadSet] SET [IsConfirmed] = 1, [UploadDate] = {1} WHERE [ObjectType] = {0} AND [Object_Id] IN (" +
                                      string.Join(", ", package.Select((r, i) => "{" + (2 + i) + "}")) + ")", args.ToArray());
        }
    }
}
