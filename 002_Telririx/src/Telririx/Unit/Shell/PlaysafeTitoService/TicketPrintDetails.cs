using System;
using System.Xml.Serialization;

namespace Telririx.Unit.Shell.PlaysafeTitoService
{
    /// <summary>
    /// TicketPrint's answer: the ticket's serial number, value in pence, time and expiry period.
    /// </summary>
    public class TicketPrintDetails
    {
        public int ResponseCode { get; set; }
        [XmlIgnore]
        public bool ResponseCodeSpecified { get; set; }
        public string TicketSerialNumber { get; set; }
        public int TicketValue { get; set; }
        public DateTime TicketDateTime { get; set; }
        public int ExpiryPeriod { get; set; }
    }
}
