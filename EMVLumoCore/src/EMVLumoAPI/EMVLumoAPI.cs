/*
 * Defines the numbers that pass between EMVLumo and the terminal layer: status codes, terminal and
 * transaction states, transaction types, reboot reasons and result codes. The values travel as int
 * or byte and are compared with casts in EMVLumo's handlers, so each member's number matters.
 * Several enums give only a first value and let later members count up by one from it.
 */
namespace fi.zenleren.EMVLumoAPI
{
    /// <summary>
    /// Codes Sagem raises with StatusUpdateReceived: connection 100s, messages 200s, transmission
    /// progress 300s, errors 400s. NotPermitted is the device's failure code.
    /// </summary>
    public enum StatusCode
    {
        /// <summary>
        /// ConnStateDisconnected is 101. Each group restarts its count at its own hundred, so
        /// inserting a member inside a group renumbers every member after it in that group.
        /// </summary>
        ConnStateReady = 100, ConnStateDisconnected,

        /// <summary>
        /// Counting from 200, MsgDoDisplay is 203. Sagem_OperationStatus compares against this
        /// value to raise SU_EVT_EndDoDisplay.
        /// </summary>
        MsgCancelTransaction = 200, MsgContinueStartup, MsgCreateBonusTransaction, MsgDoDisplay,
        MsgDoDisplayMenu, MsgDoPrint, MsgEnableDisableMenu, MsgFramedHTTPReplySentOk,
        MsgFramedHTTPRequest, MsgFramedHTTPRequestReply, MsgFramedHTTPRequestSent,
        MsgGenericPrintRequest, MsgGetAmountInput, MsgGetButton, MsgGetNumberInput, MsgHotCardAction,
        MsgIdleState, MsgIsCardPresent, MsgMagneticStripeCommand, MsgMagneticStripeReaden,
        MsgMakeUpdateCheck, MsgManualAuthorization, MsgMerchantInfoReceipt, MsgOtherUnknownAction,
        MsgPINBypassRequest, MsgPreviousReceipt, MsgPrintTransactionReceipt,
        MsgPrintTransmissionReceipt, MsgReadBonusInformation, MsgRefundRequest, MsgReportCurrentTime,
        MsgRestarting, MsgRestartingTerminal, MsgSendTransactionReceipt, MsgSetDefaultLanguage,
        MsgTerminalProperties, MsgTerminalState, MsgTransactionState,
        MsgVisualCardIdentificationcommand,

        /// <summary>
        /// Counting from 300, SendingTransmissionEnd is 315. Sagem_OperationStatus matches it to
        /// set the last method call to RESULT_NO_TRANSMISSION_RECEIPT.
        /// </summary>
        SendingTransmissionBegin = 300, SendingTransmissionGenertingSettlementBatch,
        SendingTransmissionGenerateTransmissionBatch, SendingTransmissionSendingBatch,
        SendingTransmissionBatchSent, SendingTransmissionLockingBatches,
        SendingTransmissionLockingBatchesRetry, SendingTransmissionLockingBatchesFailed,
        SendingTransmissionLockingBatchesDone, SendingTransmissionLockingBatchesNoMasterTerminal,
        SendingTransmissionDownloadingReport, SendingTransmissionRptNoNewAvailable,
        SendingTransmissionRptReceived, SendingTransmissionRptFailed,
        SendingTransmissionGeneratingReport, SendingTransmissionEnd, SendingTransmissionOther,
        SendingTransmissionFramedHttpRequestKeepAlive,

        /// <summary>
        /// SerialCRCError works out to 401 and Exception to 402.
        /// </summary>
        CommErrorCommTimeoutRx = 400, SerialCRCError, Exception,

        NotPermitted = 500
    }

    /// <summary>
    /// Raised as int and passed straight to the APIs, so these take EMVLumoAx.TerminalStates'
    /// numbers: the terminal information after start-up means Ready.
    /// </summary>
    public enum TerminalStates
    {
        /// <summary>
        /// No member has the value 0, so a default TerminalStates value names no state.
        /// </summary>
        InformationState = 2, MACinitiationState = 3, IdleState = 4, PresentationState = 5
    }

    /// <summary>
    /// The device's transaction states (tag 7 of MakeTransaction).
    /// </summary>
    public enum TransactionStates
    {
        /// <summary>
        /// Counting from 0, Complete is 8 and ForceOnlineReversal is 9.
        /// </summary>
        None = 0, Initiated, ReadingCardData, EnteringPIN, LastPINRetryEntered, LanguageSelection,
        TransactionCancelled, TransactionRejected, Complete, ForceOnlineReversal
    }

    /// <summary>
    /// EMVLumoAx.TransactionTypes' numbers.
    /// </summary>
    public enum TransactionTypes
    {
        /// <summary>
        /// Only 0 and 6 are named. Terminal_OperationTransactionState compares TransactionType with
        /// 6 to record the bonus result and release a waiting CreateBonusTransaction.
        /// </summary>
        Pay = 0, BonusTransaction = 6
    }

    public enum ReceiptLanguages
    {
        MerchantSwedish = 0, CustomerSwedish = 1, Generic = 2
    }

    public enum ResponseTypes
    {
        PreviousReceipt, PreviousReceiptParameters
    }

    /// <summary>
    /// The character code of the first byte of RestartingTerminal's tag 0.
    /// </summary>
    public enum RebootReason
    {
        /// <summary>
        /// Values run from 1 to 6, so a code of 0 or one above 6 matches no member.
        /// </summary>
        StartUpToNormal = 1, StartUpToBatchSend, RestartingDeviceAfterXSeconds, MenuCommandRestartDevice,
        DownloadingOfParametersFailed, DoDownloadAndInstall
    }

    public enum SendPutStatus
    {
        NoUnsentTransactions = 0, PutSucceed, PutSucceedPartial, PutFailed
    }

    public enum SendAuthResponseResult
    {
        SendAuthRespOk = 0
    }

    public enum ApplicationReplyState
    {
        ProceedToMain = 0
    }

    public enum AuthorizationResults
    {
        /// <summary>
        /// Both values are explicit, so the declared order does not change them: OnlineAuthorized
        /// is 0.
        /// </summary>
        AuthorizationFailed = 1, OnlineAuthorized = 0
    }

    public enum BonusTypes
    {
        UnknownBonus = -1
    }

    public enum EntryModes
    {
        UnknownEntry = -1
    }
}
