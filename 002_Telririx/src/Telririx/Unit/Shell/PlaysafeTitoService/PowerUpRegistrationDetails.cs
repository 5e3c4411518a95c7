using System.Xml.Serialization;

namespace Telririx.Unit.Shell.PlaysafeTitoService
{
    /// <summary>
    /// MachineHostPowerUpRegistration's answer: the session's key.
    /// </summary>
    public class PowerUpRegistrationDetails
    {
        public int ResponseCode { get; set; }
        /// <summary>
        /// The serializer still sets this when a ResponseCode element arrives. False means no code
        /// came.
        /// </summary>
        [XmlIgnore]
        public bool ResponseCodeSpecified { get; set; }
        public string SessionSystemHostKey { get; set; }
    }
}
