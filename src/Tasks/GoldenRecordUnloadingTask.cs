/*
 * Builds a zip of CSV exports in memory, writes it to registry.zip under the application data
 * folder, posts it to a URL from region options with basic authentication, and then renames the
 * file to a dated name. CreateRegisterArchive fills the relations, vehicles and license entries
 * through generic data writers. It also collects the owner ids those writers report, which the
 * persons entry then uses. SendArchive throws on missing settings or on any response other than
 * 200 or 202, and that stops executeTask before the rename. Progress messages go through
 * saveState, and all instances share the static statistics object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.Core.Data.Service.GoldenRecordRegister;
using IS.GTNExpert.DAL.Common;
using Hangfire;
using IS.GTNExpert.Platform.Common;
using IS.GTNExpert.Platform.BLL;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.BLL.NSI.Service.GoldenRecordRegister;
using Microsoft.VisualBasic.FileIO;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;

namespace GTNExpertService.Tasks
{
    /// <summary>
    /// Задача по выгрузке архива файлов Золотой записи
    /// </summary>
    public class GoldenRecordUnloadingTask : AbstractTask
    {
        /// <summary>
        /// Статистика по задаче
        /// </summary>
        public static GoldenRecordUnloadingStatistics statistics = new GoldenRecordUnloadingStatistics();

        /// <summary>
        /// Права пользователя
        /// </summary>
        private List<UserRights> userRights;

        /// <summary>
        /// Конструктор задачи
        /// </summary>
        public GoldenRecordUnloadingTask()
        {
            // This list is the only rights set passed to RegionOptionBLL when SendArchive reads
            // the connection options.
            this.userRights = new List<UserRights>
                    {
                        new UserRights { Rights = "IN", TableName = "[dbo].[RegionOptionSet]" },
                        new UserRights { Rights = "UP", TableName = "[dbo].[RegionOptionSet]" },
                        new UserRights { Rights = "DL", TableName = "[dbo].[RegionOptionSet]" },
                    };
        }

        /// <summary>
        /// Наименование задачи
        /// </summary>
        public override string TaskName
        {
            get
            {
                return "GoldenRecordUnloading";
            }
        }

        /// <summary>
        /// Тип задачи
        /// </summary>
        protected override int taskTypeId
        {
            get
            {
                return WindowsGTNExpertServiceStateConst.GoldenRecordUnloading;
            }
        }

        /// <summary>
        /// Проверить, включена ли задача
        /// </summary>
        public override bool CheckRunningState()
        {
            // The task is enabled by option id 398.
            return Helper.LoadIsStartFromBase(398L);
        }

        /// <summary>
        /// Получить статистику
        /// </summary>
        protected override Statistica getStatistics()
        {
            return statistics;
        }

        /// <summary>
        /// Получить интервал выполнения задачи
        /// </summary>
        public override string GetCronInterval()
        {
            // Hangfire's Cron.Daily() fires once a day at hour 0, minute 0.
            return Cron.Daily();
        }

        /// <summary>
        /// Выполнить задачы
        /// </summary>
        /// <exception cref="Exception"></exception>
        protected override void executeTask()
        {
            saveState("Начало выгрузки \"Золотых записей\".");

            // Backslash separators are joined by hand here and in every path below, so the layout
            // assumes Windows-style paths.
            string path = OptionManager.GetAppDataFolder() + @"\GoldenRecordArchives";

            // The three steps must run in this order: SendArchive reads registry.zip and
            // RenameRegisterArchive moves it afterwards. An exception in sending skips the rename,
            // leaving registry.zip to be deleted by the next run.
            CreateRegisterArchive(path);
            SendArchive(path);
            RenameRegisterArchive(path);

            saveState("Выгрузка завершена.");
        }

        /// <summary>
        /// Создать архив "Золотых записей"
        /// </summary>
        /// <param name="path">Путь к архиву</param>
        private void CreateRegisterArchive(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // A registry.zip left here means an earlier run stopped before the rename, for example
            // after a rejected upload. It is removed before the new archive is built.
            if (File.Exists(path + @"\registry.zip"))
            {
                File.Delete(path + @"\registry.zip");
            }

            // The archive is assembled in a memory stream and copied to disk only after the
            // ZipArchive is disposed, because disposal writes the zip's central directory. Passing
            // leaveOpen as true keeps the memory stream usable for that copy.
            using (MemoryStream archiveMemoryStream = new MemoryStream())
            {
                using (UnitOfWork unitOfWork = new UnitOfWork(false))
                {
                    using (ZipArchive archive = new ZipArchive(archiveMemoryStream, ZipArchiveMode.Create, true, Encoding.UTF8))
                    {
                        // Gathers the distinct owner ids reported by the vehicle and license
                        // writers. It has to be complete before persons.csv is written, because
                        // AddData receives it.
                        HashSet<long> ownerIds = new HashSet<long>();

                        // Relations are written first and contribute no owner ids.
                        AddFilesToZip(archive, new RelationGoldenRecordDataWriter(unitOfWork), "relations.csv");

                        VehicleGoldenRecordDataWriter vehicleGoldenRecordDataWriter = new VehicleGoldenRecordDataWriter(unitOfWork);
                        AddFilesToZip(archive, vehicleGoldenRecordDataWriter, "vehicles.csv");
                        ownerIds.UnionWith(vehicleGoldenRecordDataWriter.OwnerIds);

                        LicenseGoldenRecordDataWriter licenseGoldenRecordDataWriter = new LicenseGoldenRecordDataWriter(unitOfWork);
                        AddFilesToZip(archive, licenseGoldenRecordDataWriter, "license.csv");
                        ownerIds.UnionWith(licenseGoldenRecordDataWriter.OwnerIds);

                        PersonGoldenRecordDataWriter personGoldenRecordDataWriter = new PersonGoldenRecordDataWriter(unitOfWork);
                        // persons.csv is written by hand rather than through AddFilesToZip,
                        // because it needs WriteData and then AddData with the collected ids on
                        // the same writer. For example, owners 5 and 7 from vehicles plus 7 and 9
                        // from licenses give the set {5, 7, 9}.
                        using (Stream unloadedArchive = archive.CreateEntry("persons.csv").Open())
                        {
                            using (StreamWriter streamWriter = new StreamWriter(unloadedArchive))
                            {
                                personGoldenRecordDataWriter.WriteData(streamWriter);
                                personGoldenRecordDataWriter.AddData(streamWriter, ownerIds);
                            }
                        }
                    }
                }

                using (FileStream fs = new FileStream(path + @"\registry.zip", FileMode.Create))
                {
                    // Writing left the position at the end of the stream, so without this rewind
                    // CopyTo would copy nothing. FileMode.Create above overwrites any existing
                    // file.
                    archiveMemoryStream.Seek(0, SeekOrigin.Begin);
                    archiveMemoryStream.CopyTo(fs);
                }

            }
        }

        /// <summary>
        /// Добавить файл в архив
        /// </summary>
        /// <typeparam name="T">Тип объекта</typeparam>
        /// <param name="zipArchive">zip-архив</param>
        /// <param name="dataWriter">Класс записи данных в поток</param>
        /// <param name="entryName">Имя файла</param>
        private void AddFilesToZip<T>(ZipArchive zipArchive, AbstractGoldenRecordDataWriter<T> dataWriter, string entryName)
            where T : class
        {
            // In ZipArchiveMode.Create only one entry may be open at a time, so these using blocks
            // close each entry's stream before the next CreateEntry call. StreamWriter's default
            // encoding is UTF-8 without a byte order mark.
            using (Stream unloadedArchive = zipArchive.CreateEntry(entryName).Open())
            {
                using (StreamWriter streamWriter = new StreamWriter(unloadedArchive))
                {
                    dataWriter.WriteData(streamWriter);
                }
            }
        }

        /// <summary>
        /// Отправить архив в Региональный сервис
        /// </summary>
        /// <param name="path">Путь к архиву</param>
        /// <exception cref="Exception"></exception>
        private void SendArchive(string path)
        {
            string url = string.Empty;
            string login = string.Empty;
            string pass = string.Empty;

            using (UnitOfWork unitOfWork = new UnitOfWork(false))
            {
                RegionOptionBLL regionOptionBLL = new RegionOptionBLL(userRights, unitOfWork);

                // The URL, login and password come from option ids 399, 400 and 401. The password
                // is decrypted only when it is non-empty, so an empty value stays empty and is
                // reported below.
                url = regionOptionBLL.GetOptionString(399L);
                login = regionOptionBLL.GetOptionString(400L);
                pass = regionOptionBLL.GetOptionString(401L);

                pass = string.IsNullOrEmpty(pass) ? pass : IS.GTNExpert.Platform.Common.Encoder.DESDecrypt(pass);
            }

            // All missing settings are gathered into one message, so a single exception names each
            // absent value. That exception leaves executeTask before the upload and the rename.
            string error = string.Empty;
            if (string.IsNullOrWhiteSpace(url))
            {
                error += "Не указан URL." + Environment.NewLine;
            }

            if (string.IsNullOrWhiteSpace(login))
            {
                error += "Не указан логин." + Environment.NewLine;
            }

            if (string.IsNullOrWhiteSpace(pass))
            {
                error += "Не указан пароль." + Environment.NewLine;
            }

            if (!string.IsNullOrWhiteSpace(error)) throw new Exception(error);

            // Basic credentials are the login and password joined by a colon, then Base64-encoded
            // on the header line. For example, login a and password b become a:b and then YTpi.
            byte[] authData = Encoding.UTF8.GetBytes(login + ":" + pass);

            using HttpClient client = new HttpClient();
            using var messageContent = new MultipartFormDataContent();

            // The whole archive is read into memory and sent as form field file, with file name
            // registry.zip and content type application/zip.
            var fileContent = new ByteArrayContent(File.ReadAllBytes(path + @"\registry.zip"));
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            messageContent.Add(fileContent, "file", "registry.zip");

            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authData));
            // DataRelevance carries the local current date in yyyy-MM-dd form.
            client.DefaultRequestHeaders.Add("DataRelevance", $"{ DateTime.Now:yyyy-MM-dd}");

            // A network failure or timeout surfaces at the first Result access as an
            // AggregateException, before any status is logged.
            var requestPost = client.PostAsync(url, messageContent);
            // Result blocks until the response arrives. Any status but 200 and 202 throws, so the
            // archive is not renamed.
            switch (requestPost.Result.StatusCode)
            {
                case HttpStatusCode.OK: // 200
                case HttpStatusCode.Accepted: //202
                    saveState("Запрос принят.");
                    break;
                case HttpStatusCode.BadRequest: // 400
                    saveState("Неверный запрос.");
                    break;
                case HttpStatusCode.Unauthorized: // 401
                    saveState("Ошибка авторизации.");
                    break;
                case HttpStatusCode.Forbidden: // 403
                    saveState("Отсутствуют права доступа.");
                    break;
                case HttpStatusCode.NotFound: // 404
                    saveState("Сервер не найден.");
                    break;
                case HttpStatusCode.MethodNotAllowed: // 405
                    saveState("Метод не поддерживается.");
                    break;
                case HttpStatusCode.InternalServerError: // 500
                    saveState("Внутренняя ошибка сервера.");
                    break;
                case HttpStatusCode.BadGateway: // 502
                    saveState("Ошибочный шлюз.");
                    break;
                case HttpStatusCode.ServiceUnavailable: // 503
                    saveState("Сервис недоступен.");
                    break;
                case HttpStatusCode.GatewayTimeout: // 504
                    saveState("Шлюз не отвечает.");
                    break;
                // 422 is matched by casting the number. Each of the three headers only has to be
                // present with at least one value; its content is not read. Each header found
                // appends one sentence to the saved message.
                case (HttpStatusCode)422: // Unprocessable Entity
                    string unprocessableEntityErrors = "Ошибка содержимого в запросе.";
                    IEnumerable<string> headerValues;
                    if (requestPost.Result.Headers.TryGetValues("WRONG_FORMAT", out headerValues) && headerValues.Any())
                    {
                        unprocessableEntityErrors += " Неверный формат файла контейнера.";
                    }

                    if (requestPost.Result.Headers.TryGetValues("WRONG_FILES", out headerValues) && headerValues.Any())
                    {
                        unprocessableEntityErrors += " В контейнере отсутствуют файлы persons.csv и relations.csv, либо есть лишние файлы.";
                    }

                    if (requestPost.Result.Headers.TryGetValues("WRONG_HEADERS", out headerValues) && headerValues.Any())
                    {
                        unprocessableEntityErrors += " Заголовок CSV-файла не соответствует требованиям.";
                    }

                    saveState(unprocessableEntityErrors);
                    break;
                // Statuses that are not listed, such as 301 or 429, throw at once without a
                // saveState call.
                default:
                    throw new Exception("Неизвестный HTTP статус.");
            }

            // For the listed error statuses, the state was saved above and the exception message
            // is read from statistics.State. So those responses also stop executeTask before the
            // rename.
            if (requestPost.Result.StatusCode != HttpStatusCode.OK && requestPost.Result.StatusCode != HttpStatusCode.Accepted)
                throw new Exception(statistics.State);
        }

        /// <summary>
        /// Переименовать зип архив. В конце закидываем дату
        /// </summary>
        /// <param name="path">Директория, где находится архив</param>
        private void RenameRegisterArchive(string path)
        {
            // Nothing happens when registry.zip is missing. The dated name uses the local date, so
            // a second successful run on the same day replaces that day's archive. The old file is
            // deleted first because FileSystem.RenameFile throws when the target name already
            // exists.
            if (File.Exists(path + @"\registry.zip"))
            {
                if (File.Exists(string.Format(@"{0}\registry_{1:yyyyMMdd}.zip", path, DateTime.Now)))
                {
                    File.Delete(string.Format(@"{0}\registry_{1:yyyyMMdd}.zip", path, DateTime.Now));
                }

                // RenameFile takes only the new file name, not a path, so the archive stays in the
                // same folder.
                FileSystem.RenameFile(path + @"\registry.zip", string.Format(@"registry_{0:yyyyMMdd}.zip", DateTime.Now));
            }
        }
    }
}
