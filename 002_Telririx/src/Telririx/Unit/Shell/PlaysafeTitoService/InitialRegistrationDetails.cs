using System.Xml.Serialization;

namespace Telririx.Unit.Shell.PlaysafeTitoService
{
    /// <summary>
    /// MachineHostInitialRegistration's answer: the key that signs the host on.
    /// </summary>
    public class InitialRegistrationDetails
    {
        public int ResponseCode { get; set; }
        [XmlIgnore]
        public bool ResponseCodeSpecified { get; set; }
        public string InitialSystemHostKey { get; set; }
    }
}
