/*
 * Data-only request and response shapes for PIN checks, deposits and withdrawals, plus a generic
 * envelope. The envelope pairs a method name with a string payload, or a numeric response code
 * with text and a payload. None of the classes holds logic. Decimal amounts and balances and the
 * string transaction ids are filled and read by whatever serializes them. The two XmlAttribute
 * markers decide how the envelope appears in XML.
 */
using System;
using System.Xml.Serialization;

namespace Telririx.Domain.Dtos
{
    [Serializable]
    public class WithdrawFundsResponse
    {
        public bool Success { get; set; }
        public string ResultText { get; set; }
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public string TransactionId { get; set; }
    }

    [Serializable]
    public class WithdrawFundsRequest
    {
        public string Pin { get; set; }
        public decimal Amount { get; set; }
        public string UnitId { get; set; }
    }

    [Serializable]
    public class ValidatePinResponse
    {
        public bool Success { get; set; }
        public string ResultText { get; set; }
        public decimal Balance { get; set; }
    }

    [Serializable]
    public class ValidatePinRequest
    {
        public string Pin { get; set; }
        public string UnitId { get; set; }
    }

    [Serializable]
    public class DepositFundsRequest
    {
        public string Action { get; set; }

        public string Pin { get; set; }
        public decimal Amount { get; set; }
        public string UnitId { get; set; }
    }

    [Serializable]
    public class DepositFundsResponse
    {
        public string Pin { get; set; }
        public decimal Balance { get; set; }
        public DateTime WhenDeposited { get; set; }
        public string TransactionId { get; set; }
    }

    [Serializable]
    public class UifRequest
    {
        /// <summary>
        /// XmlSerializer writes this as a methodName attribute on the root element, while Payload
        /// stays a child element holding plain text.
        /// </summary>
        [XmlAttribute("methodName")]
        public string MethodName { get; set; }
        public string Payload { get; set; }
    }
    [Serializable]
    public class UifResponse
    {
        /// <summary>
        /// ResponseCode is written as a responseCode attribute, with ResponseText and Payload as
        /// child elements.
        /// </summary>
        [XmlAttribute("responseCode")]
        public int ResponseCode { get; set; }
        public string ResponseText { get; set; }
        public string Payload { get; set; }
    }
}
