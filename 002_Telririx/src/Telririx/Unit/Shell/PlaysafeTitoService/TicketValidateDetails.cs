using System;
using System.Xml.Serialization;

namespace Telririx.Unit.Shell.PlaysafeTitoService
{
    /// <summary>
    /// TicketValidate's answer: the ticket's value in pence and when it was printed.
    /// </summary>
    public class TicketValidateDetails
    {
        public int ResponseCode { get; set; }
        [XmlIgnore]
        public bool ResponseCodeSpecified { get; set; }
        public int TicketValue { get; set; }
        public DateTime TicketDateTime { get; set; }
    }
}
