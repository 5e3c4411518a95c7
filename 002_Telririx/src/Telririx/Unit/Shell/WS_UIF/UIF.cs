using System;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace Telririx.Unit.Shell.WS_UIF
{
    /// <summary>
    /// The SOAP 1.1 client of the back office's UIF web service (document/literal, wrapped; the
    /// namespace is <see cref="ServiceNamespace"/> and each operation's SOAPAction is the
    /// namespace, "/" and the operation's name). The replies typed XmlNode are the operation's
    /// result element, holding a methodResult ("OK" or the error) and a methodPayload.
    /// </summary>
    [WebServiceBinding(Name = "UIFSoap", Namespace = ServiceNamespace)]
    public class UIF : SoapHttpClientProtocol
    {
        public const string ServiceNamespace = "urn:telririx:uif";

        private SendOrPostCallback heartbeatOperationCompleted;
        private SendOrPostCallback jobUpdateOperationCompleted;

        public event HeartbeatCompletedEventHandler HeartbeatCompleted;

        public event JobUpdateCompletedEventHandler JobUpdateCompleted;

        /// <summary>
        /// Sends the unit's report (data, a Data element) and returns the server's answer. The
        /// unit sends 0 for both reserved values.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "/Heartbeat", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode Heartbeat(string authKey, string unitId, int reserved1, int reserved2, string data)
        {
            object[] results = Invoke("Heartbeat", new object[] { authKey, unitId, reserved1, reserved2, data });
            return (XmlNode)results[0];
        }

        /// <summary>
        /// Heartbeat without waiting: the answer, or the failure, comes in HeartbeatCompleted.
        /// </summary>
        public void HeartbeatAsync(string authKey, string unitId, int reserved1, int reserved2, string data)
        {
            if (heartbeatOperationCompleted == null)
                heartbeatOperationCompleted = new SendOrPostCallback(OnHeartbeatOperationCompleted);
            InvokeAsync("Heartbeat", new object[] { authKey, unitId, reserved1, reserved2, data }, heartbeatOperationCompleted, null);
        }

        private void OnHeartbeatOperationCompleted(object arg)
        {
            InvokeCompletedEventArgs args = (InvokeCompletedEventArgs)arg;
            if (HeartbeatCompleted != null)
                HeartbeatCompleted(this, new HeartbeatCompletedEventArgs(args.Results, args.Error, args.Cancelled, args.UserState));
        }

        /// <summary>
        /// Reports a job's state, status code and status text.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "/JobUpdate", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode JobUpdate(string authKey, string unitId, int jobId, JobState jobState, int jobStatusCode, string jobStatusInfo)
        {
            object[] results = Invoke("JobUpdate", new object[] { authKey, unitId, jobId, jobState, jobStatusCode, jobStatusInfo });
            return (XmlNode)results[0];
        }

        /// <summary>
        /// JobUpdate without waiting: the answer comes in JobUpdateCompleted.
        /// </summary>
        public void JobUpdateAsync(string authKey, string unitId, int jobId, JobState jobState, int jobStatusCode, string jobStatusInfo)
        {
            if (jobUpdateOperationCompleted == null)
                jobUpdateOperationCompleted = new SendOrPostCallback(OnJobUpdateOperationCompleted);
            InvokeAsync("JobUpdate", new object[] { authKey, unitId, jobId, jobState, jobStatusCode, jobStatusInfo }, jobUpdateOperationCompleted, null);
        }

        private void OnJobUpdateOperationCompleted(object arg)
        {
            InvokeCompletedEventArgs args = (InvokeCompletedEventArgs)arg;
            if (JobUpdateCompleted != null)
                JobUpdateCompleted(this, new JobUpdateCompletedEventArgs(args.Error, args.Cancelled, args.UserState));
        }

        /// <summary>
        /// A serialized UifRequest in, a serialized UifResponse out.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "/XmlMethod", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string XmlMethod(string authKey, string unitId, string request)
        {
            object[] results = Invoke("XmlMethod", new object[] { authKey, unitId, request });
            return (string)results[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "/SignIn", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode SignIn(string authKey, string unitId)
        {
            object[] results = Invoke("SignIn", new object[] { authKey, unitId });
            return (XmlNode)results[0];
        }

        /// <summary>
        /// Registers the unit unitId under the operator's user name and password; the payload's
        /// Register element holds the company, unit and asset the server gave it.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "/Register", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode Register(string authKey, string unitId, string username, string password, string platformId, string terminalReference)
        {
            object[] results = Invoke("Register", new object[] { authKey, unitId, username, password, platformId, terminalReference });
            return (XmlNode)results[0];
        }

        /// <summary>
        /// Register, naming the company to register with (nil: the one the user belongs to).
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "/Register2", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode Register2(string authKey, string unitId, string username, string password, string platformId, string terminalReference, [XmlElement(IsNullable = true)] int? companyId)
        {
            object[] results = Invoke("Register2", new object[] { authKey, unitId, username, password, platformId, terminalReference, companyId });
            return (XmlNode)results[0];
        }
    }
}
