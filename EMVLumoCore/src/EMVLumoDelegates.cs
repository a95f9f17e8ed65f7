/*
 * Declares the signatures of EMVLumo's public events. Results arrive as plain ints, strings and
 * bytes, and the ref parameters carry a handler's answer back to the raiser.
 */
using System.Collections;

namespace fi.zenleren.EMVLumoEvents
{
    // The events of EMVLumo. The handlers of EMVLumoAx and the TCP APIs fix the signatures.
    public delegate void StatusUpdateEventHandler(int StatusCode, string StatusInfo);
    /// <summary>
    /// Terminal_OperationTransactionState has this signature and treats TransactionType 6 as a
    /// bonus transaction.
    /// </summary>
    public delegate void TransactionStateEventHandler(int TransactionType, int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID);
    public delegate void TransactionFinishedHandler(byte StatusCode, int Result, string TransactionReceiverAN);
    public delegate void TransactionReceiptHandler(int ReceiptType, string ReceiptData);
    /// <summary>
    /// ReceiptData is already text, because EMVLumo decodes the terminal's bytes with code page
    /// 28591 (ISO-8859-1).
    /// </summary>
    public delegate void TransmissionReceiptHandler(string ReceiptData);
    public delegate void GenericPrintHandler(string ReceiptData);
    public delegate void TerminalStateChangedHandler(int TerminalState);
    /// <summary>
    /// With several subscribers, each one sees the value the previous one left, and the raiser
    /// reads the last.
    /// </summary>
    public delegate void PINBypassRequestHandler(ref bool BypassAccepted);
    public delegate void CheckSignatureHandler();
    public delegate void CheckIdentityHandler();
    public delegate void ManualAuthorizationHandler(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode);
    public delegate void RefundRequestHandler(ref bool RefundAccepted, ref bool FullRefund);
    public delegate void VisualIdentificationHandler(string CardName, ref bool Accepted);
    public delegate void HotCardActionHandler(int ActionCode, string Instructions, string Question, ref int Result);
    public delegate void IsCardPresentHandler(ref bool Result);
    public delegate void MgStripeReadenHandler(string Track2);
    public delegate void GotInputHandler(string Result);
    public delegate void BonusInformationReadenHandler(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity);
    /// <summary>
    /// Sagem_ResponseToAPI writes MethodName into this same table before raising the event, so all
    /// subscribers share one Hashtable.
    /// </summary>
    public delegate void ResponseToAPIEventHandler(Hashtable Data);
    public delegate void FleetcardPinVerificationDoneHandler(string track2, string cardname, int pinresponse, int pintries);
}
