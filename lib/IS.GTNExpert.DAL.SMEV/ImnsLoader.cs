using System;

namespace IS.GTNExpert.DAL.SMEV
{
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
        public DateTime endDate { get; set; }
        public bool trailers { get; set; }
        public bool isLogTxt { get; set; }
        public bool isAuto { get; set; }
        public bool IsCorrectingPower { get; set; }
        public bool deleteSpaceGRZ { get; set; }
        public bool fillIdenNomWithDefaultValue { get; set; }
        public string inspectorateINN { get; set; }
        public string inspectorateKPP { get; set; }
        public string inspectorateLongPrintName { get; set; }
        public string inspectorateOGRN { get; set; }
        public string inspectorSurname { get; set; }
        public string inspectorFirstname { get; set; }
        public string inspectorMiddlename { get; set; }
        public string inspectorFullName { get; set; }
    }
}
