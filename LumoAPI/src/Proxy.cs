/*
 * Declares the contract that COM clients see: a dual interface of properties and methods, a
 * dispatch-only event interface, and the public enums both use. The internal enums below are not
 * COM-visible; XmlFormatter turns their member names into XML element names through ToString, so
 * renaming a member changes the text sent on the wire. The Guid and DispId values fix the
 * identities that registered and late-bound clients rely on, so changing them breaks those
 * clients.
 */
using System;
using System.Runtime.InteropServices;

namespace LumoAPI
{
    /// <summary>
    /// With no InterfaceType attribute, the interface is exposed as dual, so clients can call it
    /// through its vtable or through IDispatch by DispId.
    /// </summary>
    [Guid("4358EA91-28B7-4197-B88A-6E1C9F15D4A2")]
    [ComVisible(true)]
    public interface ILumoAPI
    {
        [DispId(1)]
        string ArchiveID { get; set; }

        [DispId(2)]
        int Amount { get; set; }

        [DispId(3)]
        int AmountOther { get; set; }

        [DispId(4)]
        bool DebitPurchaseOnly { get; set; }

        /// <summary>
        /// Properties with only a getter are read-only to COM clients.
        /// </summary>
        [DispId(5)]
        int IssuerCountryCode { get; }

        [DispId(6)]
        string PAN { get; }

        [DispId(7)]
        int TransactionResult { get; }

        [DispId(8)]
        string FailureInfo { get; }

        [DispId(9)]
        TransactionTypes TransactionType { get; set; }

        [DispId(10)]
        TransactionTypes BonusTransactionType { get; set; }

        [DispId(11)]
        string TransactionReceiverAN { get; }

        [DispId(12)]
        string ReceiptMerchant { get; }

        [DispId(13)]
        string ReceiptCustomer { get; }

        [DispId(14)]
        string ReceiptTransmission { get; }

        [DispId(15)]
        string ReceiptGeneral { get; }

        [DispId(16)]
        bool OnlineAvailable { get; set; }

        [DispId(17)]
        CardEntryModes CardEntryMode { get; set; }

        [DispId(18)]
        bool MerchantInformationOnReceipt { get; set; }

        [DispId(19)]
        bool CheckReceiptSignature { get; }

        [DispId(20)]
        string Track2Data { get; }

        /// <summary>
        /// The parameter shares its name with the TransactionType property but is a separate value
        /// passed with the call.
        /// </summary>
        [DispId(21)]
        bool MakeTransaction(TransactionTypes TransactionType);

        [DispId(22)]
        bool StartTransaction();

        [DispId(23)]
        bool CancelTransaction();

        [DispId(24)]
        bool CancelReadBonusInformation();

        [DispId(25)]
        bool CancelReadMagStripe();

        [DispId(26)]
        bool CreateBonusTransaction(string BonusPAN, int BonusType, int BonusAmount, string BonusValidity);

        /// <summary>
        /// Unlike the other methods, this returns text rather than a success flag.
        /// </summary>
        [DispId(27)]
        string GetPreviousReceipts(string ArchiveID, bool GetReceiptInfo);

        [DispId(28)]
        bool GetTransactionReceipt();

        [DispId(29)]
        bool PrepareTransaction(bool ReadBonusInformation);

        [DispId(30)]
        bool PrintMerchantInfo();

        [DispId(31)]
        bool PrintPreviousReceipt();

        [DispId(32)]
        bool ReadBonusInformation();

        [DispId(33)]
        bool SendTransactionsBatch(TransactionBatchMethods BatchMethod);

        [DispId(34)]
        bool ReadMagStripe();

        /// <summary>
        /// Takes the host name and port together with a flag whose effect is set by the
        /// implementing class.
        /// </summary>
        [DispId(35)]
        bool Initialize(string Hostname, int Port, bool SocketAutoConnect);

        [DispId(36)]
        string LoggingFolder { get; set; }

        [DispId(37)]
        string DeviceInfo { get; }

        /// <summary>
        /// Setter-only properties are write-only for COM clients, which cannot read the value back.
        /// </summary>
        [DispId(38)]
        bool MessagesInTransactionDialog { set; }

        [DispId(39)]
        bool Connect();

        [DispId(40)]
        bool Disconnect();

        [DispId(41)]
        int DisconnectTimeout { set; }
    }

    /// <summary>
    /// Dispatch-only, so clients reach these members only by DispId through IDispatch. The DispIds
    /// run from 1 to 19 with no gaps.
    /// </summary>
    [Guid("94EAC479-E2B5-418A-8CF8-D616204C2CF0")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ILumoAPIEvents
    {
        [DispId(1)]
        void OnBonusInformationReaden(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity);

        /// <summary>
        /// A ref parameter lets the handler write its answer back for the caller to read after the
        /// call returns.
        /// </summary>
        [DispId(2)]
        void OnBypassPINRequest(ref bool BypassAccepted);

        [DispId(3)]
        void OnVisualIdentificationRequest(string CardName, ref bool Accepted);

        [DispId(4)]
        void OnPrintGenericReceipt(string ReceiptData);

        /// <summary>
        /// Both flags are ref, so one handler call returns two answers.
        /// </summary>
        [DispId(5)]
        void OnRefundRequest(ref bool RefundAccepted, ref bool FullRefund);

        [DispId(6)]
        void OnPrintTransmissionReceipt(string ReceiptData);

        [DispId(7)]
        void OnManualAuthorizationRequest(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode);

        [DispId(8)]
        void OnCheckSignature();

        [DispId(9)]
        void OnCheckIdentity();

        [DispId(10)]
        void OnTransactionFinished(byte StatusCode, int Result, string TransactionReceiverAN);

        [DispId(11)]
        void OnPrintTransactionReceipt(int ReceiptType, string ReceiptData);

        [DispId(12)]
        void OnTransactionStateChanged(int TransactionType, int Amount, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, string IssuerCountryCode, string TransactionSyncId);

        [DispId(13)]
        void OnStatusUpdateReceived(int StatusCode, string StatusInfo);

        /// <summary>
        /// The handler returns its choice through the ref Result integer.
        /// </summary>
        [DispId(14)]
        void OnHotCardAction(int ActionCode, string Instructions, string Question, ref int Result);

        [DispId(15)]
        void OnIsCardPresent(ref bool Result);

        [DispId(16)]
        void OnTerminalStateChanged(int TerminalState);

        [DispId(17)]
        void OnGenericEvent(string Message);

        [DispId(18)]
        void OnMgStripeReaden(string Track2);

        /// <summary>
        /// An object parameter is marshalled to COM as a VARIANT, so its type is set by the caller.
        /// </summary>
        [DispId(19)]
        void OnGotInput(object Result);
    }

    /// <summary>
    /// Without explicit values the members number from zero in declaration order, so CombinedReader
    /// is 0 and ManualEntry is 1; reordering or inserting members changes the numbers that COM
    /// clients pass.
    /// </summary>
    [ComVisible(true)]
    public enum CardEntryModes
    {
        CombinedReader,
        ManualEntry,
    }

    [ComVisible(true)]
    public enum TransactionBatchMethods
    {
        /// <summary>
        /// The only member, NONE, has the value 0.
        /// </summary>
        NONE
    }

    /// <summary>
    /// The values are explicit and not in declaration order; SagemML30 is 30 though it is listed
    /// third, and NONE is 0.
    /// </summary>
    [ComVisible(true)]
    public enum TerminalDeviceTypes
    {
        NONE = 0,
        MPED400 = 400,
        SagemML30 = 30,
        Sagem930 = 930,
        Sagem930B = 931,
        MPED400CE = 401,
        MPED400CESOCK = 402,
    }

    /// <summary>
    /// The values run from 0 for NotInitialized to 7 for ProcessingTransaction, in declaration
    /// order.
    /// </summary>
    [ComVisible(true)]
    public enum TerminalStates
    {
        NotInitialized,
        TerminalRebooting,
        TerminalReady,
        TerminalSendingTransactions,
        TerminalInIdleState,
        TerminalSendingTransactionsDone,
        TerminalInitialized,
        ProcessingTransaction,
    }

    /// <summary>
    /// The values skip 4, 5 and 7, so code must not treat them as a contiguous range.
    /// </summary>
    [ComVisible(true)]
    public enum TransactionTypes
    {
        Purchase = 0,
        CancelOrRefund = 1,
        CashWithdrawal = 2,
        Cashback = 3,
        Bonus = 6,
        SendTransactions = 8,
    }

    /// <summary>
    /// Each member name becomes the element name of a method message built by GetMethodMessage.
    /// </summary>
    enum LumoMethod
    {
        MakeTransaction,
        StartTransaction,
        PrepareTransaction,
        ReadBonusInformation,
        CancelTransaction,
        SendTransactionsBatch,
        ReadMagStripe,
        CreateBonusTransaction,
        CancelReadBonusInformation,
        CancelReadMagStripe,
        PrintPreviousReceipt,
        PrintMerchantInfo,
        GetPreviousReceipts,
        GetTransactionReceipt,
        Disconnect
    }

    /// <summary>
    /// GetSetPropertyMessage and GetGetPropertyMessage prefix these names with "Set" or "Get" to
    /// form the element name.
    /// </summary>
    enum LumoProperty
    {
        Amount,
        ArchiveID,
        ReceiptCustomer,
        ReceiptMerchant,
        CardEntryMode,
        TransactionType,
        BonusTransactionType,
        AmountOther,
        ReceiptTransmission,
        TransactionReceiverAN,
        TransactionResult,
        PAN,
        Track2Data,
        DebitPurchaseOnly,
        CheckIdentity,
        CheckReceiptSignature,
        ReceiptGeneral,
        OnlineAvailable,
        MerchantInformationOnReceipt,
        FailureInfo,
        IssuerCountryCode,
        TCPDisconnect,
        DeviceInfo,
        MessagesInTransactionDialog,
        DisconnectTimeout
    }

    /// <summary>
    /// Each member name becomes the element name of a message built by GetEventMessage.
    /// </summary>
    enum LumoEvent
    {
        StatusUpdate,
        BonusInformationReaden,
        TransactionStateChanged,
        BypassPINRequest,
        TransactionFinished,
        PrintTransactionReceipt,
        CheckIdentity,
        VisualIdentification,
        CheckSignature,
        IsCardPresent,
        HotCardAction,
        ManualAuthorization,
        PrintTransmissionReceipt,
        RefundRequest,
        MgStripeRead,
        GotInput,
        PrintGenericReceipt,
        TerminalStateChanged,
        GenericEvent
    }

    /// <summary>
    /// Used as dictionary keys for method and event messages; each key's name becomes the name of a
    /// child element.
    /// </summary>
    enum LumoParameter 
    {
        TransactionType,
        ReadBonusInformation,
        StatusCode,
        StatusInfo,
        Result,
        PAN,
        BonusType,
        SettlementInfo,
        CustomerSegment,
        Validity,
        Sum,
        ArchiveID,
        InputType,
        TVR,
        TSI,
        State,
        TransactionReceiverAN,
        CheckIdentity,
        BypassAccepted,
        ReceiptType,
        ReceiptData,
        CardName,
        Accepted,
        Track2,
        RefundAccepted,
        FullRefund,
        MerchantID,
        Amount,
        PhoneNumber,
        AuthorizationCode,
        ActionCode,
        Instructions,
        Question,
        IssuerCountryCode,
        TransactionSyncID,
        BonusPAN,
        BonusAmount,
        BonusValidity,
        GetReceiptInfo,
        Message,
        TerminalState,
        BatchMethod
    }
}
