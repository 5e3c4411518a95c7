using System.Xml;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Keeps the unit's registration with the back office: registers it, holds the record that
    /// the heartbeat reports and takes the server's updates to it.
    /// </summary>
    public interface IRegistrationManager
    {
        /// <summary>
        /// True once the unit belongs to a company.
        /// </summary>
        bool IsRegistered { get; }

        /// <summary>
        /// Why the last load or registration failed, if it did.
        /// </summary>
        string Reason { get; }

        Registration CurrentRegistration { get; }

        /// <summary>
        /// Set to send the whole record with the next heartbeat.
        /// </summary>
        bool SendData { get; set; }

        /// <summary>
        /// Registers the unit with the back office under the operator's user name and password.
        /// </summary>
        RegistrationResult Register(string username, string password, string platformID, string terminalReference);

        /// <summary>
        /// The heartbeat's Registration element.
        /// </summary>
        string SerialiseForHeartbeat();

        /// <summary>
        /// Takes a registration the server sent, if its hash holds and it names this unit.
        /// </summary>
        void ApplyRegistration(XmlNode registrationNode);
    }
}
