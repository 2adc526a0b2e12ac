/*
 * Tests the service's mail to RPGU applicants and its appointment-slot import, driving the private
 * Logger of Service1 through reflection against a local SMTP server and slots API that log what
 * they receive to files. Each test seeds statements in the database, sets options through
 * OptionManager, invokes a Logger method, then checks the received letter files, the EPGUMailSet
 * rows, the stored slot times and the state XML. The mail test runs the send twice to show that
 * the EPGUMailSet rows stop repeat letters. The slots test must stop the logger's timers and
 * switch UseSlots off again in its finally block, since those options are saved and outlive the
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using Xunit;

namespace GTNExpertService.Tests
{
    /// <summary>
    /// Letters to RPGU applicants through the SMTP stand-in (stubs/Smtp) and appointment slots from the slots API stand-in
    /// (stubs/Slots); tests/run.sh starts both and names their folders in SMTP_DIR and SLOTS_DIR.
    /// </summary>
    public class MailSlotsTests
    {
        /// <summary>
        /// Only used to read the private slotsStatistics field; GetMethod calls below use the
        /// default lookup.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Type.GetMethod(string) only finds public methods, so SendMailRPGU and StartGetSlots must
        /// be public on this non-public nested type or the lookup returns null and Invoke throws.
        /// </summary>
        private static readonly Type LoggerType = typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic);
        /// <summary>
        /// Both folders come from the environment; if a variable is unset the value is null and
        /// every Path.Combine on it throws ArgumentNullException.
        /// </summary>
        private static readonly string SmtpDir = Environment.GetEnvironmentVariable("SMTP_DIR");
        private static readonly string SlotsDir = Environment.GetEnvironmentVariable("SLOTS_DIR");

        /// <summary>
        /// The region and options have to be loaded before the logger is created, so it is built
        /// against region 50's settings.
        /// </summary>
        private static object NewLogger()
        {
            Database.SetRegion(50, null);
            OptionManager.Load();
            return Timers.NewLogger();
        }

        /// <summary>
        /// The server's account file always accepts the same user and password, so the password
        /// argument alone decides whether login succeeds: the refused-letter test passes a
        /// different one to get a rejection.
        /// </summary>
        private static void SetSmtp(string password)
        {
            File.WriteAllText(Path.Combine(SmtpDir, "accounts.txt"), "rpgu:secret\n");
            OptionManager.IsStartSendMail = true;
            OptionManager.SMTPServerRPGU = OptionManager.SMTPHostRPGU = "127.0.0.1";
            OptionManager.SMTPPortRPGU = 2525;
            OptionManager.SMTPEmailRPGU = "rpgu@gtn.test";
            OptionManager.SMTPUserRPGU = "rpgu";
            OptionManager.SMTPPasswordRPGU = password;
            // After saving, the in-memory flag and host are cleared before LoadSendMail, so the
            // later IsStartSendMail assertion proves LoadSendMail rereads the saved values rather
            // than keeping the fields set above.
            OptionManager.Save();
            OptionManager.IsStartSendMail = false;
            OptionManager.SMTPHostRPGU = null;
            OptionManager.LoadSendMail();
        }

        private static void SendMail(object logger)
        {
            // Each send gets its own unit of work, disposed when the run returns.
            using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
            {
                LoggerType.GetMethod("SendMailRPGU").Invoke(logger, new object[] { uow });
            }
        }

        private static void Statement(string pguId, string claim, string email, DateTime? slot, Guid? institution = null)
        {
            // A C# null is passed as DBNull.Value so the column gets SQL NULL; the slots test
            // relies on this for an empty email and slot.
            Database.Execute("INSERT INTO EPGUCarRegistrationStatementSet (PguId, CustomClaimNumber, EmailContactDetails, SlotDatetime, Institution_Guid) VALUES (@p0, @p1, @p2, @p3, @p4)",
                pguId, claim, (object)email ?? DBNull.Value, (object)slot ?? DBNull.Value, (object)institution ?? DBNull.Value);
        }

        /// <summary>
        /// The letters the SMTP stand-in received for an address, as it read them: headers, a blank line, the text.
        /// </summary>
        private static string[] Letters(string address)
        {
            // Files are sorted by name and matched on a whole To line, with the newline on both
            // sides, so one address cannot match a longer address that merely contains it.
            return Directory.GetFiles(Path.Combine(SmtpDir, "received"), "*.txt").OrderBy(x => x).Select(File.ReadAllText)
                .Where(x => x.Contains("\nTo: " + address + "\n")).ToArray();
        }

        private static long Mails(string pguId, string type)
        {
            // COUNT(*) comes back boxed, so Convert.ToInt64 turns it into the long the assertions
            // compare with.
            return Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM EPGUMailSet WHERE PguId = @p0 AND Type = @p1", pguId, type));
        }

        [Fact]
        public void ApplicantsGetOneLetterAtEachAddressWithTheDateAndAreNotMailedAgain()
        {
            var logger = NewLogger();
            Database.SetOption(232, "0");
            Database.SetOption(233, "Ждём Вас на осмотр {ДАТА}.");
            // The run takes place with no row for option 234.
            Database.Execute("DELETE FROM RegionOptionSet WHERE Id = 234");
            // A checkup two days ahead at 09:05 must come back in the letter as the date followed
            // by "в 09 часов 05 минут", filling the {ДАТА} placeholder of the template above.
            var checkup = DateTime.Today.AddDays(2).AddHours(9).AddMinutes(5);
            var exam = DateTime.Today.AddDays(3);
            var institution = Guid.NewGuid();
            Statement("mail-mfc", "50-0001", "mfc@mail.test", null);
            // Status 43 with a physical email set is expected to give a letter at both the contact
            // and the physical address; status 44 on the next statement gives none.
            Database.Execute("UPDATE EPGUCarRegistrationStatementSet SET Status = 43, PhysicalEmail = 'mfc-physical@mail.test' WHERE PguId = 'mail-mfc'");
            Statement("mail-mfc-done", "50-0002", "mfc-done@mail.test", null);
            Database.Execute("UPDATE EPGUCarRegistrationStatementSet SET Status = 44 WHERE PguId = 'mail-mfc-done'");
            Statement("mail-checkup", "50-0003", "checkup@mail.test", checkup);
            Statement("mail-checkup-past", "50-0004", "checkup-past@mail.test", DateTime.Now.AddDays(-1));
            Database.Execute("INSERT INTO ExamSet (ExamDate, Institution_Guid) VALUES (@p0, @p1)", exam, institution);
            // Only the slot on the same day as the ExamSet row for that institution gets an exam
            // letter; the slot a day later, same institution, gets none.
            Statement("mail-exam", "50-0005", "exam@mail.test", exam.AddHours(10).AddMinutes(30), institution);
            Statement("mail-exam-other-day", "50-0006", "exam-other@mail.test", exam.AddDays(1).AddHours(10), institution);
            SetSmtp("secret");
            Assert.True(OptionManager.IsStartSendMail);

            SendMail(logger);

            // Computed after the send; the MFC letter's deadline is expected to be tomorrow's
            // date.
            var tomorrow = DateTime.Now.AddDays(1).ToString("dd.MM.yyyy");
            foreach (var address in new[] { "mfc@mail.test", "mfc-physical@mail.test" })
            {
                var letter = Assert.Single(Letters(address));
                Assert.Contains("From: rpgu@gtn.test\n", letter);
                Assert.Contains("Subject: Уведомление по заявлению 50-0001\n\nНеобходимо представить оригиналы документов в МФЦ до " + tomorrow +
                                ". Подробнее смотрите в личном кабинете на портале.", letter);
            }
            Assert.EndsWith($"\n\nЖдём Вас на осмотр {checkup:dd.MM.yyyy} в 09 часов 05 минут.\n", Assert.Single(Letters("checkup@mail.test")));
            Assert.EndsWith($"\n\nВам назначен экзамен на {exam:dd.MM.yyyy} в 10 часов 30 минут. Подробнее смотрите в личном кабинете на портале.\n",
                Assert.Single(Letters("exam@mail.test")));
            Assert.Empty(Letters("mfc-done@mail.test").Concat(Letters("checkup-past@mail.test")).Concat(Letters("exam-other@mail.test")));
            // The MFC statement has one EPGUMailSet row although two letters went out, so a row is
            // kept per statement and type, not per address.
            Assert.Equal(new[] { 1L, 1L, 1L }, new[] { Mails("mail-mfc", "MFC"), Mails("mail-checkup", "Checkup"), Mails("mail-exam", "Exam") });
            // Polls until the saved state XML reports a finished run with a TotalCount of 1.
            Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.SendMailRPGU).Contains("<State>Выполнено. Запрос через ") &&
                          Database.State(WindowsGTNExpertServiceStateConst.SendMailRPGU).Contains("<TotalCount>1</TotalCount>"));

            // A second run must add no letter at any address, because the EPGUMailSet rows already
            // exist.
            SendMail(logger);
            Assert.Single(Letters("mfc@mail.test"));
            Assert.Single(Letters("checkup@mail.test"));
            Assert.Single(Letters("exam@mail.test"));
        }

        [Fact]
        public void ALetterRefusedByTheServerIsNotMarkedSentAndGoesOutOnTheNextRun()
        {
            var logger = NewLogger();
            Database.SetOption(233, "0");
            // A checkup five days ahead is due a letter.
            Statement("mail-refused", "50-0007", "refused@mail.test", DateTime.Now.AddDays(5));

            // With the wrong password the server refuses the login; no letter arrives and no
            // EPGUMailSet row is written, so the row is only stored after a successful send.
            SetSmtp("wrong");
            SendMail(logger);
            Assert.Empty(Letters("refused@mail.test"));
            Assert.Equal(0, Mails("mail-refused", "Checkup"));

            SetSmtp("secret");
            SendMail(logger);
            Assert.Single(Letters("refused@mail.test"));
            Assert.Equal(1, Mails("mail-refused", "Checkup"));
        }

        [Fact]
        public void BookedSlotOfTheInspectoratesDepartmentIsStoredOnceAndCounted()
        {
            var logger = NewLogger();
            // The slots API accepts this user and password pair, matching LoginSlots and
            // PasswordSlots set below.
            File.WriteAllText(Path.Combine(SlotsDir, "accounts.txt"), "slots:очередь-2\n");
            var inspectorate = Database.Insert("INSERT INTO InspectorateSet (Code, Name) VALUES (81, 'Инспекция 81')");
            // Option type 218 on the inspectorate names its department; only appointments whose
            // slot department matches it are stored.
            Database.Execute("INSERT INTO OptionSet (Inspectorate_Id, OptionType_Id, ValueData) VALUES (@p0, 218, 'dep-81')", inspectorate);
            // The start is local time today+4 at 11:00 converted to Unix seconds, and the stored
            // SlotDatetime must equal that same local time again.
            var start = new DateTimeOffset(DateTime.Today.AddDays(4).AddHours(11)).ToUnixTimeSeconds();
            // Three cases: booked 3 days ago in the inspectorate's department, 2 days ago in
            // another department, and 40 days ago, outside the 30-day PeriodDays window.
            foreach (var (pguId, days, department) in new[] { ("slot-booked", -3, "dep-81"), ("slot-other", -2, "dep-99"), ("slot-old", -40, "dep-81") })
            {
                Database.Execute("INSERT INTO EPGUStatementViewSet (PguId, Inspectorate, ServiceGroup, StatementDate) VALUES (@p0, 81, 1, @p1)", pguId, DateTime.Now.AddDays(days));
                Statement(pguId, pguId, null, null);
                File.WriteAllText(Path.Combine(SlotsDir, "appointments", pguId + ".json"),
                    $"[{{\"id\":\"{Guid.NewGuid()}\",\"status\":\"booked\",\"orderId\":\"{pguId}\",\"slot\":{{\"department\":\"{department}\",\"start\":{start},\"duration\":15}}}}]");
            }
            OptionManager.UseSlots = true;
            OptionManager.PeriodQuerySlots = 1;
            OptionManager.PeriodDays = 30;
            OptionManager.UrlSlots = "http://127.0.0.1:8395";
            OptionManager.LoginSlots = "slots";
            OptionManager.PasswordSlots = "очередь-2";
            OptionManager.Save();
            // Reads the private field afresh on each call, so every check sees the logger's
            // current statistics object.
            var statistics = (Func<SlotsStatistics>)(() => (SlotsStatistics)LoggerType.GetField("slotsStatistics", Members).GetValue(logger));
            try
            {
                LoggerType.GetMethod("StartGetSlots").Invoke(logger, null);
                // Two statements fall inside the window and are queried; the 40-day-old one is
                // never requested.
                Timers.WaitFor(() => statistics().TotalCount >= 2);
            }
            finally
            {
                // Stopping the timers and saving UseSlots off keeps later tests from importing
                // slots in the background.
                Timers.Stop(logger);
                OptionManager.UseSlots = false;
                OptionManager.Save();
            }

            Assert.Equal(0, statistics().TotalErrorCount);
            // Only the booked, matching-department appointment is stored; the other department's
            // and the old statement's SlotDatetime stay NULL.
            Assert.Equal(1, statistics().CountRecordSlots);
            Assert.Equal(DateTime.Today.AddDays(4).AddHours(11), Convert.ToDateTime(Database.Scalar("SELECT SlotDatetime FROM EPGUCarRegistrationStatementSet WHERE PguId = 'slot-booked'")));
            Assert.Equal(DBNull.Value, Database.Scalar("SELECT SlotDatetime FROM EPGUCarRegistrationStatementSet WHERE PguId = 'slot-other'"));
            Assert.Equal(DBNull.Value, Database.Scalar("SELECT SlotDatetime FROM EPGUCarRegistrationStatementSet WHERE PguId = 'slot-old'"));
            var requests = File.ReadAllText(Path.Combine(SlotsDir, "requests.txt"));
            Assert.Contains("GET /login?username=slots&password=", requests);
            // The appointments request carries the session cookie obtained from the login request.
            Assert.Contains("GET /equeue/appointments?orderid=slot-booked Cookie: SESSION=", requests);
            Assert.DoesNotContain("orderid=slot-old", requests);
            Assert.Contains("<CountRecordSlots>1</CountRecordSlots>", Database.State(WindowsGTNExpertServiceStateConst.Slots));
        }
    }
}
