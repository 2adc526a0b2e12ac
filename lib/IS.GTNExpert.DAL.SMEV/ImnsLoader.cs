/*
 * Builds one XML file listing the cars registered up to endDate, stores it with links to those
 * cars, and later hands it to the SMEV log. Load reads the matching cars and writes a header from
 * imns and the inspectorate and signer properties. It adds one СвСМ element per car via Car, saves
 * a SendFileImns, then saves one SendItemImns per car pointing at that file. Send finds the stored
 * file by the name Load returned and writes its Xml through SMEVAgent.WriteLog. The public
 * properties must be set before Load, since it and Car read them directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.SMEV
{
    /// <summary>
    /// Header data for the file: ImnsCode goes into the file name and Документ's КодНО, and СвНО
    /// uses ImnsSubdivisionCode, falling back to ImnsCode when that is null.
    /// </summary>
    public class Imns
    {
        public string ImnsCode { get; set; }
        public string ImnsName { get; set; }
        public string ImnsSubdivisionCode { get; set; }
    }

    public enum ФайлТипИнф
    {
        Весь
    }

    public class ImnsLoader
    {
        public Imns imns { get; set; }
        public string informationType { get; set; }
        /// <summary>
        /// Only the date part counts: 2024-03-15 14:30 selects cars registered before 2024-03-16
        /// 00:00 and is written as ДатаДок 15.03.2024.
        /// </summary>
        public DateTime endDate { get; set; }
        public bool trailers { get; set; }
        public bool isLogTxt { get; set; }
        public bool isAuto { get; set; }
        public bool IsCorrectingPower { get; set; }
        /// <summary>
        /// With this set, Car strips every space from the issued plate number.
        /// </summary>
        public bool deleteSpaceGRZ { get; set; }
        /// <summary>
        /// With this set, Car writes a fixed placeholder for a blank works number instead of an
        /// empty attribute.
        /// </summary>
        public bool fillIdenNomWithDefaultValue { get; set; }
        public string inspectorateINN { get; set; }
        public string inspectorateKPP { get; set; }
        public string inspectorateLongPrintName { get; set; }
        public string inspectorateOGRN { get; set; }
        public string inspectorSurname { get; set; }
        public string inspectorFirstname { get; set; }
        public string inspectorMiddlename { get; set; }
        public string inspectorFullName { get; set; }

        /// <summary>
        /// The file was handed to SMEV.
        /// </summary>
        public const int StatusSent = 1;

        /// <summary>
        /// Builds the file of the cars registered by endDate, keeps it in SendFileImns with one
        /// SendItemImns a car and returns its name; none when there is no car.
        /// </summary>
        public List<string> Load(UnitOfWork unitOfWork, long? inspectorId)
        {
            // The Car_Id order fixes the order of the СвСМ elements and of the stored items.
            var cars = unitOfWork.ExecuteQuery<CarView>(
                "SELECT * FROM [dbo].[CarViewSet] WHERE [RegistrationDate] IS NOT NULL AND [RegistrationDate] < {0} ORDER BY [Car_Id]",
                endDate.Date.AddDays(1)).ToList();
            var fileNames = new List<string>();
            // With no car, nothing is stored and the returned list stays empty.
            if (cars.Count == 0)
            {
                return fileNames;
            }
            // The current date and a 32-hex-digit GUID keep names distinct even for files built on
            // the same day; Send later looks the file up by this name.
            var file = new SendFileImns
            {
                FileName = $"ON_SVSM_{imns.ImnsCode}_{inspectorateINN}{inspectorateKPP}_{DateTime.Now:yyyyMMdd}_{Guid.NewGuid():N}",
                CreateDate = DateTime.Now,
                Inspector_Id = inspectorId
            };
            // Null header values become empty attributes rather than being dropped, and the XML is
            // stored unformatted on one line.
            file.Xml = new XElement("Файл",
                new XAttribute("ИдФайл", file.FileName), new XAttribute("ТипИнф", informationType),
                new XElement("Документ",
                    new XAttribute("КодНО", imns.ImnsCode), new XAttribute("ДатаДок", endDate.ToString("dd.MM.yyyy")),
                    new XElement("СвНО", new XAttribute("КодНО", imns.ImnsSubdivisionCode ?? imns.ImnsCode), new XAttribute("НаимНО", imns.ImnsName ?? "")),
                    new XElement("СвОрг", new XAttribute("НаимОрг", inspectorateLongPrintName ?? ""), new XAttribute("ИННЮЛ", inspectorateINN ?? ""),
                        new XAttribute("КПП", inspectorateKPP ?? ""), new XAttribute("ОГРН", inspectorateOGRN ?? "")),
                    new XElement("Подписант", new XAttribute("Фамилия", inspectorSurname ?? ""), new XAttribute("Имя", inspectorFirstname ?? ""),
                        new XAttribute("Отчество", inspectorMiddlename ?? "")),
                    cars.Select(Car))).ToString(SaveOptions.DisableFormatting);
            // The file is saved before its items so that file.Id is available for SendFileImns_Id.
            unitOfWork.Add(file);
            unitOfWork.SaveChanges();
            foreach (var car in cars)
            {
                // Each car must have a Car_Id; one item is added per selected car.
                unitOfWork.Add(new SendItemImns { SendFileImns_Id = file.Id, Car_Id = car.Car_Id.Value });
            }
            unitOfWork.SaveChanges();
            fileNames.Add(file.FileName);
            return fileNames;
        }

        /// <summary>
        /// Hands the file to the SMEV traffic for FNS and returns its status.
        /// </summary>
        public int Send(string fileName, UnitOfWork unitOfWork)
        {
            var file = new SendFileImnsDAO(unitOfWork).GetByFileName(fileName);
            SMEVAgent.WriteLog(unitOfWork, "Imns", XElement.Parse(file.Xml));
            // StatusSent is returned whenever the lookup, parse and log write do not throw.
            return StatusSent;
        }

        private XElement Car(CarView car)
        {
            // With deleteSpaceGRZ, "А 123 ВС" becomes "А123ВС"; a null plate stays null and later
            // becomes "".
            var grz = deleteSpaceGRZ ? car.IssuedGrz?.Replace(" ", "") : car.IssuedGrz;
            // The placeholder is used only when both conditions hold; otherwise WorkNumber is kept
            // as is, even if whitespace.
            var idenNom = string.IsNullOrWhiteSpace(car.WorkNumber) && fillIdenNomWithDefaultValue ? "ОТСУТСТВУЕТ" : car.WorkNumber;
            // Марка joins Mark and CarName and trims the result, so a null Mark with CarName "X"
            // gives "X".
            return new XElement("СвСМ",
                new XAttribute("ГРЗ", grz ?? ""), new XAttribute("ИденНом", idenNom ?? ""),
                new XAttribute("Марка", (car.Mark + " " + car.CarName).Trim()), new XAttribute("Владелец", car.PersonName ?? ""),
                new XAttribute("ДатаРег", car.RegistrationDate?.ToString("dd.MM.yyyy") ?? ""),
                new XAttribute("ДатаСнятРег", car.DeregistrationDate?.ToString("dd.MM.yyyy") ?? ""));
        }
    }
}
