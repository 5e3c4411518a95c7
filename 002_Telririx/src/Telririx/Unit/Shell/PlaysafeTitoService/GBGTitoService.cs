using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace Telririx.Unit.Shell.PlaysafeTitoService
{
    /// <summary>
    /// The SOAP 1.1 client of the Playsafe TITO web service (document/literal, wrapped; the
    /// namespace is <see cref="ServiceNamespace"/> and each operation's SOAPAction is the
    /// namespace, "/" and the operation's name). Values are in pence; a response code of 0 is
    /// success. A value and its "Specified" flag travel as two elements.
    /// </summary>
    [WebServiceBinding(Name = "GBGTitoServiceSoap", Namespace = ServiceNamespace)]
    public class GBGTitoService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Every SOAPAction and both the request and response namespaces are built from this, so it
        /// must match what the service declares.
        /// </summary>
        public const string ServiceNamespace = "urn:telririx:playsafe-tito";

        /// <summary>
        /// Registers the machine host once; the key returned signs it on from then on.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "/MachineHostInitialRegistration", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public InitialRegistrationDetails MachineHostInitialRegistration(string assetNumber, string serialNumber, string macAddress)
        {
            // Invoke finds the SOAP attribute by the method name given, so the name must match
            // this method. Element [0] of the array is the return value.
            return (InitialRegistrationDetails)Invoke("MachineHostInitialRegistration", new object[] { assetNumber, serialNumber, macAddress })[0];
        }

        /// <summary>
        /// Signs the registered host on at power-up; the session key goes with every ticket call.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "/MachineHostPowerUpRegistration", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public PowerUpRegistrationDetails MachineHostPowerUpRegistration(string assetNumber, string serialNumber, string macAddress, string initialSystemHostKey)
        {
            // initialSystemHostKey is the key returned by MachineHostInitialRegistration.
            return (PowerUpRegistrationDetails)Invoke("MachineHostPowerUpRegistration", new object[] { assetNumber, serialNumber, macAddress, initialSystemHostKey })[0];
        }

        /// <summary>
        /// ticketValue is in pence. Its flag goes as a second parameter, in the order the array
        /// gives.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "/TicketPrint", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public TicketPrintDetails TicketPrint(string sessionSystemHostKey, int ticketValue, bool ticketValueSpecified)
        {
            return (TicketPrintDetails)Invoke("TicketPrint", new object[] { sessionSystemHostKey, ticketValue, ticketValueSpecified })[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "/TicketPrintComplete", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void TicketPrintComplete(string sessionSystemHostKey, string ticketSerialNumber, out int result, out bool resultSpecified)
        {
            // Invoke gives the out values in declared order, result first and then
            // resultSpecified. Swapping the casts throws InvalidCastException.
            object[] results = Invoke("TicketPrintComplete", new object[] { sessionSystemHostKey, ticketSerialNumber });
            result = (int)results[0];
            resultSpecified = (bool)results[1];
        }

        [SoapDocumentMethod(ServiceNamespace + "/TicketPrintFailed", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void TicketPrintFailed(string sessionSystemHostKey, string ticketSerialNumber, out int result, out bool resultSpecified)
        {
            object[] results = Invoke("TicketPrintFailed", new object[] { sessionSystemHostKey, ticketSerialNumber });
            result = (int)results[0];
            resultSpecified = (bool)results[1];
        }

        [SoapDocumentMethod(ServiceNamespace + "/TicketValidate", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public TicketValidateDetails TicketValidate(string sessionSystemHostKey, string ticketSerialNumber)
        {
            return (TicketValidateDetails)Invoke("TicketValidate", new object[] { sessionSystemHostKey, ticketSerialNumber })[0];
        }

        /// <summary>
        /// The ticket was paid: the service marks it redeemed.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "/TicketValidateComplete", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void TicketValidateComplete(string sessionSystemHostKey, string ticketSerialNumber, int ticketValue, bool ticketValueSpecified, out int result, out bool resultSpecified)
        {
            // The array must follow the method's parameter order, since Invoke matches values to
            // parameters by position. An element dropped or moved sends the wrong one.
            object[] results = Invoke("TicketValidateComplete", new object[] { sessionSystemHostKey, ticketSerialNumber, ticketValue, ticketValueSpecified });
            result = (int)results[0];
            resultSpecified = (bool)results[1];
        }

        [SoapDocumentMethod(ServiceNamespace + "/TicketValidateFailed", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void TicketValidateFailed(string sessionSystemHostKey, string ticketSerialNumber, int ticketValue, bool ticketValueSpecified, out int result, out bool resultSpecified)
        {
            // result reads as the other calls' codes do: 0 is success, and anything else means the
            // service did not record it.
            object[] results = Invoke("TicketValidateFailed", new object[] { sessionSystemHostKey, ticketSerialNumber, ticketValue, ticketValueSpecified });
            result = (int)results[0];
            resultSpecified = (bool)results[1];
        }
    }
}
