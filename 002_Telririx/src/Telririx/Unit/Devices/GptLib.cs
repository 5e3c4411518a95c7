/*
 * P/Invoke bindings to two native libraries: the Telririx.Unit.GptLib wrapper, reached through the
 * underscore-prefixed imports, and gptGmIntegrationDll, reached through the gm-prefixed imports.
 * Instance wrappers allocate StringBuilder buffers sized from the constants and call the native
 * entry point. Only when the returned status is 0 do they log the outputs and copy them into the
 * managed result classes. Almost every native call also takes pendingRequestType by reference, so
 * the caller gets back whichever request type the library reports after that call. LogMessage has
 * an empty body, so every logging call builds its string and then discards it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Telririx.Unit.Devices
{
    public class GptLib {
        /// <summary>
        /// Buffer sizes in characters. The wrappers allocate one more than each constant as the
        /// StringBuilder capacity, to leave room for a terminating null.
        /// </summary>
        public const Int32 GPT_GMI_BT_MAC_ADDRESS_BUFFER_SZ = 18;
        public const Int32 GPT_GMI_QR_CODE_URL_BUFFER_SZ = 100;
        public const Int32 GPT_GMI_REGISTER_DETAILS_BUFFER_SZ = 2048;
        public const Int32 GPT_GMI_REGISTER_MESSAGE_BUFFER_SZ = 4096;
        public const Int32 GPT_GMI_REGISTER_COMPLETION_DETAILS_BUFFER_SZ = 2048;

        /// <summary>
        /// Passed straight through Initialise to the native library; the numeric values are sent as
        /// they stand.
        /// </summary>
        public enum GPT_GMI_LOG_LEVEL
        {
            GPT_GMI_LOG_LEVEL_DEBUG = 1,
            GPT_GMI_LOG_LEVEL_ERROR = 2,
            GPT_GMI_LOG_LEVEL_OFF = 3
        }

        /// <summary>
        /// Tag for LogMessage; GptLib is its only value.
        /// </summary>
        private enum MessageSource
        {
            GptLib
        }

        /// <summary>
        /// Zero means success and the failure codes start at 1000. The wrappers test for 0 alone to
        /// decide whether to copy outputs.
        /// </summary>
        public enum GPT_GMI_STATUS
        {
            GPT_GMI_STATUS_SUCCESS = 0,
            GPT_GMI_STATUS_FAIL = 1000,
            GPT_GMI_STATUS_WRONG_SIZE = 1001,
            GPT_GMI_STATUS_NO_CONNECTION = 1002,
            GPT_GMI_STATUS_DEPOSIT_FAILED = 1003,
            GPT_GMI_STATUS_PAYOUT_ALL_FAILED = 1004,
            GPT_GMI_STATUS_INVALID_VALUE = 1005,
            GPT_GMI_STATUS_WRONG_REQUEST_TYPE = 1006,
            GPT_GMI_STATUS_SECURE_STORAGE_FAILED = 1007,
            GPT_GMI_STATUS_SECURE_RETRIEVAL_FAILED = 1008,
            GPT_GMI_STATUS_FUNDS_BALANCE_FAILED = 1009,
            GPT_GMI_STATUS_METER_REQUEST_FAILED = 1010
        }

        /// <summary>
        /// Marshalled as its underlying int, so each value must stay equal to the native one.
        /// REQUEST_NONE is 0, and the last two values are named as responses rather than requests.
        /// </summary>
        public enum GPT_GMI_REQUEST_TYPE
        {
            GPT_GMI_REQUEST_NONE = 0,
            GPT_GMI_REQUEST_DEPOSIT = 1,
            GPT_GMI_REQUEST_ELECTRONIC_FUNDS_BALANCE = 2,
            GPT_GMI_REQUEST_ELECTRONIC_FUNDS_PAYOUT_ALL = 3,
            GPT_GMI_REQUEST_ELECTRONIC_FUNDS_METER_VALUES = 4,
            GPT_GMI_REQUEST_STORE_VALUE_SECURELY = 5,
            GPT_GMI_REQUEST_RETRIEVE_SECURELY_STORED_VALUE = 6,
            GPT_GMI_REQUEST_PLAYER_CONNECTED = 7,
            GPT_GMI_REQUEST_PLAYER_DISCONNECTED = 8,
            GPT_GMI_REQUEST_FUND_TYPE = 9,
            GPT_GMI_RESPONSE_REGISTER_MESSAGE = 10,
            GPT_GMI_RESPONSE_REGISTER_COMPLETION_MESSAGE = 11
        }

        /// <summary>
        /// Sent to gmFundTypeRequest as its integer value, 0 or 1.
        /// </summary>
        public enum GPT_GMI_FUND_TYPE
        {
            GPT_GMI_FUND_TYPE_CASH = 0,
            GPT_GMI_FUND_TYPE_ELECTRONIC = 1
        }

        /// <summary>
        /// Filled by GetGptSystemStatus only when the native status is 0; on a failure, the fields
        /// keep whatever the caller's object already held.
        /// </summary>
        public class GptSystemStatus
        {
            public String BluetoothMacAddress;
            public String QrCodeUrl;
            public Boolean IsGptRegistered;
            public GPT_GMI_REQUEST_TYPE PendingRequestType;
        }

        /// <summary>
        /// Filled by GetGptRegisterResponse, with the same rule that a nonzero status leaves it
        /// untouched.
        /// </summary>
        public class GptRegisterResponse
        {
            public String RegisterDetailsBuffer;
            public String RegisterMessageBuffer;
            public GPT_GMI_REQUEST_TYPE PendingRequestType;
        }

        /// <summary>
        /// Filled by GetGptRegisterCompletionResponse on status 0 only.
        /// </summary>
        public class GptRegisterCompletionResponse
        {
            public String RegisterCompletionDetailsBuffer;
            public GPT_GMI_REQUEST_TYPE PendingRequestType;
        }

        /// <summary>
        /// Has the default sequential layout. The ByValArray attribute marshals ItemBuffer inline
        /// as 16 single bytes right after the identifier, rather than as a pointer.
        /// </summary>
        public struct SecureStoreItem16
        {
            public Int32 ItemIdentifier;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            public Byte[] ItemBuffer;

            /// <summary>
            /// Copies exactly 16 bytes, so Array.Copy throws ArgumentNullException on a null source
            /// and ArgumentException on a source shorter than 16. Any bytes past the sixteenth are
            /// dropped.
            /// </summary>
            public SecureStoreItem16(Int32 itemIdentifier, Byte[] itemBuffer)
            {
                this.ItemIdentifier = itemIdentifier;
                this.ItemBuffer = new Byte[16];
                Array.Copy(itemBuffer, this.ItemBuffer, 16);
            }

            /// <summary>
            /// Formats as the identifier, a colon and each byte as two hex digits followed by a
            /// space. For example, identifier 7 with a buffer starting 0A FF gives "7: 0A FF ..."
            /// with a trailing space. ItemBuffer must be set, because its Length is read.
            /// </summary>
            public override String ToString()
            {
                var s = new StringBuilder();
                for (var i = 0; i < this.ItemBuffer.Length; i++)
                    s.Append($"{this.ItemBuffer[i]:X2} ");
                return $"{this.ItemIdentifier}: {s}";
            }
        }

        /// <summary>
        /// Out parameter of gmGetGptComponentVersions, which fills all three fields.
        /// </summary>
        public struct GptVersionNumbers
        {
            public Int32 gptSubsystemVersionNumber;
            public Int32 gptIntegrationApiVersionNumber;
            public Int32 gptIntegrationDllVersionNumber;
        }

        /// <summary>
        /// Three meter deltas, passed by read-only reference to the meter, deposit and payout
        /// calls.
        /// </summary>
        public struct ElectronicFundsMeterValues
        {
            public Int32 appPaymentMeterDelta;
            public Int32 appCreditMeterDelta;
            public Int32 appPlayVtpMeterDelta;
        }

        /// <summary>
        /// The underscore imports bind to differently named entry points in the Telririx wrapper
        /// DLL through EntryPoint.
        /// </summary>
        [DllImport("Telririx.Unit.GptLib.dll", EntryPoint = "GptLibInitialise", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS _Initialise(String staticDirectory, String dynamicDirectory, String tempDirectory, GPT_GMI_LOG_LEVEL logLevel);

        /// <summary>
        /// Each StringBuilder is passed as a writable buffer with the builder's capacity, and its
        /// contents are read back after the call. The registered flag and request type are plain
        /// Int32 here, unlike the enum used by the other imports, so GetGptSystemStatus converts
        /// them itself.
        /// </summary>
        [DllImport("Telririx.Unit.GptLib.dll", EntryPoint = "GptLibGetStatus", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS _GetStatus(StringBuilder bluetoothMacAddress,
                                                       StringBuilder qrCodeUrl,
                                                       ref Int32 isGptRegistered,
                                                       ref Int32 pendingRequestType);

        /// <summary>
        /// Fills only the pending request type; there is no payload.
        /// </summary>
        [DllImport("Telririx.Unit.GptLib.dll", EntryPoint = "GptLibGetPendingGptRequest", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS _GetPendingGptRequest(ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        /// <summary>
        /// Wrapper-DLL deposit request. The gm-prefixed gmGetGptDepositRequest with the same shape
        /// is bound separately to the integration DLL.
        /// </summary>
        [DllImport("Telririx.Unit.GptLib.dll", EntryPoint = "GptLibGetGptDepositRequest", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS _GetGptDepositRequest(ref Int32 depositAmount,
                                                                  ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        /// <summary>
        /// Two buffers are filled in one call; GetGptRegisterResponse sizes them from the register
        /// constants.
        /// </summary>
        [DllImport("Telririx.Unit.GptLib.dll", EntryPoint = "GptLibGetRegisterResponse", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS _GetGptRegisterResponse(StringBuilder registerDetailsBuffer,
                                                                    StringBuilder registerMessageBuffer,
                                                                    ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        [DllImport("Telririx.Unit.GptLib.dll", EntryPoint = "GptLibGetRegisterCompletionResponse", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS _GetGptRegisterCompletionResponse(StringBuilder registerCompletionDetailsBuffer,
                                                                              ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        /// <summary>
        /// The gm imports use their own names as entry points in gptGmIntegrationDll. The trailing
        /// comments give the native C parameter types.
        /// </summary>
        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmGetGptComponentVersions(
            ref GptVersionNumbers gptVersionNumbers,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        /// <summary>
        /// The three tokens are passed as read-only strings.
        /// </summary>
        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmRegister(
            String manufacturerAssetToken, // char* manufacturerAssetToken,
            String machineTypeToken, // char* machineTypeToken,
            String operatorToken, // char* operatorToken,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmRegisterCompletion(
            String registerCompletionMessage, // char* registerCompletionMessage,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmFundTypeRequest(
            GPT_GMI_FUND_TYPE fundType, // GPT_GMI_FUND_TYPE fundType,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        /// <summary>
        /// The struct goes in by reference, so the library fills the identifier and the 16-byte
        /// buffer, and the marshaller copies them back into the caller's variable.
        /// </summary>
        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmGetGptSecureStorage16Request(
            ref SecureStoreItem16 itemDetails, // SecureStoreItem16* itemDetails,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        /// <summary>
        /// Reports the outcome of a storage request by identifier, with a status drawn from
        /// GPT_GMI_STATUS.
        /// </summary>
        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmReportGptSecureStorage16Request(
            Int32 itemIdentifier, // Int32 itemIdentifier,
            GPT_GMI_STATUS storageRequestStatus, // GPT_GMI_STATUS storageRequestStatus,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmGetGptSecureRetrieval16Request(
            ref Int32 itemIdentifier, // Int32* itemIdentifier,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        /// <summary>
        /// The in modifier passes the struct by read-only reference, matching the native pointer
        /// parameter.
        /// </summary>
        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmReportGptSecureRetrieval16Request(
            in SecureStoreItem16 itemDetails, // SecureStoreItem16* itemDetails,
            GPT_GMI_STATUS retrievalRequestStatus, // GPT_GMI_STATUS retrievalRequestStatus,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmAcknowledgePlayerConnected(
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmReportElectronicFundsMeterValues(
            in ElectronicFundsMeterValues electronicFundsMeterValues, // ElectronicFundsMeterValues* electronicFundsMeterValues,
            GPT_GMI_STATUS meterValueRequestStatus, // GPT_GMI_STATUS meterValueRequestStatus,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        /// <summary>
        /// playInProgress crosses the boundary as a single byte rather than as a Boolean.
        /// </summary>
        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmReportElectronicFundsBalance(
            Int32 electronicFundsBalanceAmount, // Int32 electronicFundsBalanceAmount,
            Byte playInProgress, // Byte playInProgress,
            GPT_GMI_STATUS balanceRequestStatus, // GPT_GMI_STATUS balanceRequestStatus,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmGetGptDepositRequest(
            ref Int32 depositAmount, // Int32* depositAmount,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        /// <summary>
        /// A deposit report carries the amount, the meter deltas, the resulting balance and the
        /// outcome status together.
        /// </summary>
        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmReportGptDepositRequest(
            Int32 depositAmount, // Int32 depositAmount,
            in ElectronicFundsMeterValues electronicFundsMeterValues, // ElectronicFundsMeterValues* electronicFundsMeterValues,
            Int32 electronicFundsBalanceAmount, // Int32 electronicFundsBalanceAmount,
            GPT_GMI_STATUS depositRequestStatus, // GPT_GMI_STATUS depositRequestStatus,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmAcknowledgePlayerDisconnected(
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmReportGptPayoutAllRequest(
            Int32 payoutAmount, // Int32 payoutAmount,
            GPT_GMI_STATUS payoutRequestStatus, // GPT_GMI_STATUS payoutRequestStatus,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        /// <summary>
        /// A payout request sends the amount with the meter deltas and balance; it takes no status
        /// argument.
        /// </summary>
        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmPayoutRequest(
            Int32 payoutAmount, // Int32 payoutAmount,
            in ElectronicFundsMeterValues electronicFundsMeterValues, // ElectronicFundsMeterValues* electronicFundsMeterValues,
            Int32 electronicFundsBalanceAmount, // Int32 electronicFundsBalanceAmount,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        [DllImport("gptGmIntegrationDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern GPT_GMI_STATUS gmResetRequest(
            ref GPT_GMI_REQUEST_TYPE pendingRequestType);

        /// <summary>
        /// Sets ItemIdentifier to -1 instead of the default 0. ItemBuffer stays null, so ToString
        /// and _gmReportGptSecureRetrieval16Request need a buffer assigned before they are used.
        /// </summary>
        public static SecureStoreItem16 CreateSecureStoreItem16()
        {
            var newItem = new SecureStoreItem16();
            newItem.ItemIdentifier = -1;
            return newItem;
        }

        /// <summary>
        /// Logs the identifier and then each of the 16 bytes before forwarding to the native
        /// report. The loop indexes ItemBuffer directly, so a buffer that is null or shorter than
        /// 16 throws before the native call is made.
        /// </summary>
        public GPT_GMI_STATUS _gmReportGptSecureRetrieval16Request(
            SecureStoreItem16 itemDetails,
            GPT_GMI_STATUS retrievalRequestStatus,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            this.LogMessage(MessageSource.GptLib, $"itemIdentifier {itemDetails.ItemIdentifier}");
            for (var i = 0; i < 16; i++)
                this.LogMessage(MessageSource.GptLib, $"itemBuffer[{i}]: 0x{itemDetails.ItemBuffer[i]:X2}");
            return gmReportGptSecureRetrieval16Request(itemDetails, retrievalRequestStatus, ref pendingRequestType);
        }

        /// <summary>
        /// Logs the three deltas in field order and then forwards the struct unchanged.
        /// </summary>
        public GPT_GMI_STATUS _gmReportElectronicFundsMeterValues(
            ElectronicFundsMeterValues electronicFundsMeterValues,
            GPT_GMI_STATUS meterValueRequestStatus,
            ref GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            this.LogMessage(MessageSource.GptLib, $"electronicFundsMeterValue.appPaymentMeterDelta {electronicFundsMeterValues.appPaymentMeterDelta}");
            this.LogMessage(MessageSource.GptLib, $"electronicFundsMeterValue.appCreditMeterDelta {electronicFundsMeterValues.appCreditMeterDelta}");
            this.LogMessage(MessageSource.GptLib, $"electronicFundsMeterValue.appPlayVtpMeterDelta {electronicFundsMeterValues.appPlayVtpMeterDelta}");
            return gmReportElectronicFundsMeterValues(electronicFundsMeterValues, meterValueRequestStatus, ref pendingRequestType);

        }

        /// <summary>
        /// Thin pass-through. The directories and log level reach the wrapper DLL exactly as given.
        /// </summary>
        public GPT_GMI_STATUS Initialise(String staticDirectory, String dynamicDirectory, String tempDirectory, GPT_GMI_LOG_LEVEL logLevel)
        {
            return _Initialise(staticDirectory, dynamicDirectory, tempDirectory, logLevel);
        }

        /// <summary>
        /// Collects the native outputs in locals and writes them into gptSystemStatus only on
        /// success. isGptRegistered becomes true only for values above 0, so a native 1 gives true
        /// and 0 or a negative gives false. The int request type is cast to the enum without a
        /// range check.
        /// </summary>
        public GPT_GMI_STATUS GetGptSystemStatus(ref GptSystemStatus gptSystemStatus)
        {
            var btMacAddress = new StringBuilder(GPT_GMI_BT_MAC_ADDRESS_BUFFER_SZ + 1);
            var qrCodeUrl = new StringBuilder(GPT_GMI_QR_CODE_URL_BUFFER_SZ + 1);
            var isSystemRegistered = 0;
            var pendingRequestType = 0;

            var status = _GetStatus(btMacAddress, qrCodeUrl, ref isSystemRegistered, ref pendingRequestType);

            // Comparing the enum with the literal 0 compiles because the constant 0 converts
            // implicitly to any enum type, and it equals GPT_GMI_STATUS_SUCCESS.
            if (status == 0)
            {
                this.LogMessage(MessageSource.GptLib, $"bluetoothMacAddress: {btMacAddress}");
                this.LogMessage(MessageSource.GptLib, $"qrCodeUrl: {qrCodeUrl}");
                this.LogMessage(MessageSource.GptLib, $"isGptRegistered: {isSystemRegistered}");
                this.LogMessage(MessageSource.GptLib, $"pendingRequestType: {pendingRequestType}");
                gptSystemStatus.BluetoothMacAddress = btMacAddress.ToString();
                gptSystemStatus.QrCodeUrl = qrCodeUrl.ToString();
                gptSystemStatus.IsGptRegistered = (isSystemRegistered > 0);
                gptSystemStatus.PendingRequestType = (GPT_GMI_REQUEST_TYPE)pendingRequestType;
            }
            return status;
        }

        /// <summary>
        /// The request type comes back both through the ref parameter and as a copy in the response
        /// object. The ref parameter receives whatever the native call wrote even when the status
        /// is a failure.
        /// </summary>
        public GPT_GMI_STATUS GetGptRegisterResponse(ref GptRegisterResponse gptRegisterResponse, ref GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            var registerDetailsBuffer = new StringBuilder(GPT_GMI_REGISTER_DETAILS_BUFFER_SZ + 1);
            var registerMessageBuffer = new StringBuilder(GPT_GMI_REGISTER_MESSAGE_BUFFER_SZ + 1);

            var status = _GetGptRegisterResponse(registerDetailsBuffer, registerMessageBuffer, ref pendingRequestType);

            if (status == 0)
            {
                this.LogMessage(MessageSource.GptLib, $"registerDetailsBuffer: {registerDetailsBuffer}");
                this.LogMessage(MessageSource.GptLib, $"registerMessageBuffer: {registerMessageBuffer}");
                this.LogMessage(MessageSource.GptLib, $"pendingRequestType: {pendingRequestType}");
                gptRegisterResponse.RegisterDetailsBuffer = registerDetailsBuffer.ToString();
                gptRegisterResponse.RegisterMessageBuffer = registerMessageBuffer.ToString();
                gptRegisterResponse.PendingRequestType = pendingRequestType;
            }
            return status;
        }

        /// <summary>
        /// Same pattern as GetGptRegisterResponse with a single buffer of completion details, sized
        /// 2048 plus 1.
        /// </summary>
        public GPT_GMI_STATUS GetGptRegisterCompletionResponse(ref GptRegisterCompletionResponse gptRegisterCompletionResponse, ref GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            var registerCompletionDetailsBuffer = new StringBuilder(GPT_GMI_REGISTER_COMPLETION_DETAILS_BUFFER_SZ + 1);

            var status = _GetGptRegisterCompletionResponse(registerCompletionDetailsBuffer, ref pendingRequestType);

            if (status == 0)
            {
                this.LogMessage(MessageSource.GptLib, $"registerCompletionDetailsBuffer: {registerCompletionDetailsBuffer}");
                this.LogMessage(MessageSource.GptLib, $"pendingRequestType: {pendingRequestType}");
                gptRegisterCompletionResponse.RegisterCompletionDetailsBuffer = registerCompletionDetailsBuffer.ToString();
                gptRegisterCompletionResponse.PendingRequestType = pendingRequestType;
            }
            return status;
        }

        /// <summary>
        /// Direct pass-through to the wrapper entry point, with no logging.
        /// </summary>
        public GPT_GMI_STATUS GetPendingGptRequest(ref GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            return _GetPendingGptRequest(ref pendingRequestType);
        }

        /// <summary>
        /// Goes through the Telririx wrapper entry point, not gmGetGptDepositRequest in the
        /// integration library.
        /// </summary>
        public GPT_GMI_STATUS OldGetGptDepositRequest(ref Int32 depositAmount, ref GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            return _GetGptDepositRequest(ref depositAmount, ref pendingRequestType);
        }

        /// <summary>
        /// The body is empty, so every message built by the wrappers is discarded.
        /// </summary>
        private void LogMessage(MessageSource messageSource, String description)
        {
        }
    }
}
