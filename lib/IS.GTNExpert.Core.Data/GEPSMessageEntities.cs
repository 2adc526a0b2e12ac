using System;

namespace IS.GTNExpert.Core.Data
{
    /// <summary>
    /// A notice handed to GEPS: of what kind, on which object (car, certificate, fine) and date,
    /// the SMEV request that carries it and the delivery status the answer brought.
    /// </summary>
    public class GEPSMessage
    {
        public long Id { get; set; }
        public string Type { get; set; }
        public long Object_Id { get; set; }
        public DateTime? EventDate { get; set; }
        public long? SMEVQuestion_Id { get; set; }
        public DateTime SendDate { get; set; }
        public string Status { get; set; }
    }
}
