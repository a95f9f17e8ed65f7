/*
 * Exposes a payment terminal service to COM clients over a network connection made from a host
 * name and port. Property reads and method calls are turned into XML messages by XmlFormatter,
 * sent over LumoConnection, and the calling thread blocks until _connection_MessageReceived parses
 * the matching reply, stores its value in a private cache field and sets the per-name
 * AutoResetEvent. The same receive path turns unsolicited event nodes into .NET events; for six of
 * them the values that subscribers write into ref arguments are sent straight back to the service.
 * Initialize has to run first, because it creates the connection that GetProperty, SetProperty and
 * CallMethod depend on. Parse failures are recorded per reply name, so the waiting request throws
 * instead of returning a stale value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
using System.Threading;

namespace LumoAPI
{
    /// <summary>
    /// COM-visible facade over the terminal service; events reach COM clients through
    /// ILumoAPIEvents. Every property read and method call waits on the signal of its own reply
    /// name, so a reply wakes only a request that asked for it.
    /// </summary>
    [Guid("C2D10EE1-A63D-3A3F-87DE-9EC93FBFF0C6")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(ILumoAPIEvents))]
    [ComVisible(true)]
    public class LumoAPI : ILumoAPI
    {
        #region Private members

        // Lumo connection.
        private LumoConnection _connection;

        // Lumo properties.
        private int _amount;
        /// <summary>
        /// Cache fields for property values. They are written only by _connection_MessageReceived
        /// when a "Get" reply arrives, and read by the public getters once GetProperty has
        /// returned. A value stays in place until the next reply of the same name replaces it.
        /// </summary>
        private int _amountOther;
        private string _archiveID;
        private CardEntryModes _cardEntryMode;
        private string _transactionReceiverAN;
        private string _receiptMerchant;
        private string _receiptTransmission;
        private string _receiptCustomer;
        private TransactionTypes _transactionType;
        private TransactionTypes _bonusTransactionType;
        private string _track2Data;
        private bool _checkReceiptSignature;
        private bool _debitPurchaseOnly;
        private string _failureInfo;
        private bool _merchantInformationOnReceipt;
        private bool _onlineAvailable;
        private string _PAN;
        private string _receiptGeneral;
        private int _issuerCountryCode;
        private int _transactionResult;
        private bool _checkIdentity;
        private string _deviceInfo;

        // Lumo methods.
        private bool _cancelReadBonusInformationResult;
        /// <summary>
        /// Results of method calls. The reply handler writes them, and the public method with the
        /// matching name returns them after CallMethod has woken. When CallMethod throws, the
        /// public method never reaches its return, so no old value leaks out that way.
        /// </summary>
        private bool _cancelReadMagStripeResult;
        private bool _cancelTransactionResult;
        private bool _sendTransactionsBatchResult;
        private bool _readMagStripeResult;
        private bool _readBonusInformationResult;
        private bool _printPreviousReceiptResult;
        private bool _printMerchantInfoResult;
        private bool _prepareTransactionResult;
        private string _getPreviousReceiptsResult;
        private bool _getTransactionReceiptResult;
        private bool _startTransactionResult;
        private bool _makeTransactionResult;
        private bool _createBonusTransactionResult;

        /// <summary>
        /// Copied from Initialize. When true, GetProperty, SetProperty and CallMethod each call
        /// _connection.Connect() before sending. When false, no connect is attempted before a send,
        /// so the connection opened by Connect() is used.
        /// </summary>
        private bool _socketAutoConnect;

        // Events.
        public delegate void BonusInformationReadenHandler(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity);
        /// <summary>
        /// Used by HandleBypassPINRequest, which passes in false, so the answer is false unless a
        /// subscriber changes it.
        /// </summary>
        public delegate void BypassPINRequestHandler(ref bool BypassAccepted);
        public delegate void CheckIdentityHandler();
        public delegate void CheckSignatureHandler();
        public delegate void GenericEventHandler(string Message);
        /// <summary>
        /// Result is declared as object for COM, but HandleGotInput always passes the string taken
        /// from the node's Result element.
        /// </summary>
        public delegate void GotInputHandler(object Result);
        /// <summary>
        /// HandleHotCardAction passes Result in as 0 and sends whatever integer the subscriber
        /// leaves in it.
        /// </summary>
        public delegate void HotCardActionHandler(int ActionCode, string Instructions, string Question, ref int Result);
        public delegate void IsCardPresentHandler(ref bool Result);
        /// <summary>
        /// All values arrive as the raw text of the event node, Amount included. AuthorizationCode
        /// starts empty and is sent back as typed by the subscriber.
        /// </summary>
        public delegate void ManualAuthorizationRequestHandler(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode);
        public delegate void MgStripeReadenHandler(string Track2);
        public delegate void PrintGenericReceiptHandler(string ReceiptData);
        public delegate void PrintTransactionReceiptHandler(int ReceiptType, string ReceiptData);
        public delegate void PrintTransmissionReceiptHandler(string ReceiptData);
        /// <summary>
        /// Both flags start false, so with no subscriber the service is told that the refund is
        /// neither accepted nor full.
        /// </summary>
        public delegate void RefundRequestHandler(ref bool RefundAccepted, ref bool FullRefund);
        public delegate void StatusUpdateReceivedHandler(int StatusCode, string StatusInfo);
        public delegate void TerminalStateChangedHandler(int TerminalState);
        /// <summary>
        /// StatusCode is parsed with Byte.Parse, so the service's value has to fit 0 to 255 or the
        /// event is not raised.
        /// </summary>
        public delegate void TransactionFinishedHandler(byte StatusCode, int Result, string TransactionReceiverAN);
        /// <summary>
        /// IssuerCountryCode is passed as the node's text here, while the IssuerCountryCode
        /// property parses its reply as an int.
        /// </summary>
        public delegate void TransactionStateChangedHandler(int TransactionType, int Amount, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, string IssuerCountryCode, string TransactionSyncId);
        public delegate void VisualIdentificationRequestHandler(string CardName, ref bool Accepted);

        /// <summary>
        /// Backing invocation lists of the events; each is null while nobody has subscribed. The
        /// Handle methods check for null before invoking and log when there are no listeners.
        /// </summary>
        private BonusInformationReadenHandler OnBonusInformationReadenEvent;
        private BypassPINRequestHandler OnBypassPINRequestEvent;
        private CheckIdentityHandler OnCheckIdentityEvent;
        private CheckSignatureHandler OnCheckSignatureEvent;
        private GenericEventHandler OnGenericEventEvent;
        private GotInputHandler OnGotInputEvent;
        private HotCardActionHandler OnHotCardActionEvent;
        private IsCardPresentHandler OnIsCardPresentEvent;
        private ManualAuthorizationRequestHandler OnManualAuthorizationRequestEvent;
        private MgStripeReadenHandler OnMgStripeReadenEvent;
        private PrintGenericReceiptHandler OnPrintGenericReceiptEvent;
        private PrintTransactionReceiptHandler OnPrintTransactionReceiptEvent;
        private PrintTransmissionReceiptHandler OnPrintTransmissionReceiptEvent;
        private RefundRequestHandler OnRefundRequestEvent;
        private StatusUpdateReceivedHandler OnStatusUpdateReceivedEvent;
        private TerminalStateChangedHandler OnTerminalStateChangedEvent;
        private TransactionFinishedHandler OnTransactionFinishedEvent;
        private TransactionStateChangedHandler OnTransactionStateChangedEvent;
        private VisualIdentificationRequestHandler OnVisualIdentificationRequestEvent;

        /// <summary>
        /// Raised by HandleBonusInformationReaden; any value missing from the event node arrives as
        /// an empty string, or as 0 for BonusType.
        /// </summary>
        public event BonusInformationReadenHandler OnBonusInformationReaden
        {
            add
            {
                // Lock-free add: take a snapshot of the current list, build a new combined list
                // from it, and publish it only if the field still holds the snapshot.
                BonusInformationReadenHandler obj = this.OnBonusInformationReadenEvent;
                BonusInformationReadenHandler objA;
                do
                {
                    // objA is the snapshot that this attempt builds on; obj holds whatever
                    // CompareExchange found in the field.
                    objA = obj;
                    BonusInformationReadenHandler updated =
                        (BonusInformationReadenHandler)Delegate.Combine(objA, value);
                    // CompareExchange writes updated only when the field still equals objA, and in
                    // every case returns the value it found. If another thread subscribed in
                    // between, obj is that newer list, the loop repeats on top of it, and neither
                    // handler is lost.
                    obj = System.Threading.Interlocked.CompareExchange<BonusInformationReadenHandler>(
                        ref OnBonusInformationReadenEvent, updated, objA);
                } while (obj != objA);
            }
            // Same retry loop as add. Delegate.Remove takes out the last occurrence of value; it
            // returns the list unchanged when value is absent, and null when the last handler
            // goes.
            remove
            {
                BonusInformationReadenHandler obj = this.OnBonusInformationReadenEvent;
                BonusInformationReadenHandler objA;
                do
                {
                    objA = obj;
                    BonusInformationReadenHandler updated =
                        (BonusInformationReadenHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<BonusInformationReadenHandler>(
                        ref OnBonusInformationReadenEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleBypassPINRequest. Every handler in the list receives the same ref
        /// variable, so each one sees what the previous one set, and the final value is sent back.
        /// </summary>
        public event BypassPINRequestHandler OnBypassPINRequest
        {
            add
            {
                // Same compare-and-swap loop as OnBonusInformationReaden: the loop ends only when
                // the exchange found the snapshot it built on.
                BypassPINRequestHandler obj = this.OnBypassPINRequestEvent;
                BypassPINRequestHandler objA;
                do
                {
                    objA = obj;
                    BypassPINRequestHandler updated =
                        (BypassPINRequestHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<BypassPINRequestHandler>(
                        ref OnBypassPINRequestEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                // Removing a handler that was never added leaves the list unchanged; the exchange
                // still succeeds and the loop exits after one pass.
                BypassPINRequestHandler obj = this.OnBypassPINRequestEvent;
                BypassPINRequestHandler objA;
                do
                {
                    objA = obj;
                    BypassPINRequestHandler updated =
                        (BypassPINRequestHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<BypassPINRequestHandler>(
                        ref OnBypassPINRequestEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleCheckIdentity with no arguments; nothing is sent back to the service.
        /// </summary>
        public event CheckIdentityHandler OnCheckIdentity
        {
            add
            {
                // Delegate.Combine with a null snapshot returns value itself, so the first
                // subscriber turns the null field into a single-handler list.
                CheckIdentityHandler obj = this.OnCheckIdentityEvent;
                CheckIdentityHandler objA;
                do
                {
                    objA = obj;
                    CheckIdentityHandler updated =
                        (CheckIdentityHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<CheckIdentityHandler>(ref OnCheckIdentityEvent,
                        updated, objA);
                } while (obj != objA);
            }
            remove
            {
                CheckIdentityHandler obj = this.OnCheckIdentityEvent;
                CheckIdentityHandler objA;
                do
                {
                    objA = obj;
                    CheckIdentityHandler updated = (CheckIdentityHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<CheckIdentityHandler>(ref OnCheckIdentityEvent,
                        updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleCheckSignature with no arguments and no reply.
        /// </summary>
        public event CheckSignatureHandler OnCheckSignature
        {
            add
            {
                CheckSignatureHandler obj = this.OnCheckSignatureEvent;
                CheckSignatureHandler objA;
                do
                {
                    objA = obj;
                    CheckSignatureHandler updated = (CheckSignatureHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<CheckSignatureHandler>(
                        ref OnCheckSignatureEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                CheckSignatureHandler obj = this.OnCheckSignatureEvent;
                CheckSignatureHandler objA;
                do
                {
                    objA = obj;
                    CheckSignatureHandler updated = (CheckSignatureHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<CheckSignatureHandler>(
                        ref OnCheckSignatureEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleGenericEvent with the text of the Message element, or an empty string
        /// when the node has none.
        /// </summary>
        public event GenericEventHandler OnGenericEvent
        {
            add
            {
                GenericEventHandler obj = this.OnGenericEventEvent;
                GenericEventHandler objA;
                do
                {
                    objA = obj;
                    GenericEventHandler updated = (GenericEventHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<GenericEventHandler>(
                        ref OnGenericEventEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                GenericEventHandler obj = this.OnGenericEventEvent;
                GenericEventHandler objA;
                do
                {
                    objA = obj;
                    GenericEventHandler updated = (GenericEventHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<GenericEventHandler>(ref OnGenericEventEvent,
                        updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleGotInput.
        /// </summary>
        public event GotInputHandler OnGotInput
        {
            add
            {
                GotInputHandler obj = this.OnGotInputEvent;
                GotInputHandler objA;
                do
                {
                    objA = obj;
                    GotInputHandler updated = (GotInputHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<GotInputHandler>(ref OnGotInputEvent, updated,
                        objA);
                } while (obj != objA);
            }
            remove
            {
                GotInputHandler obj = this.OnGotInputEvent;
                GotInputHandler objA;
                do
                {
                    objA = obj;
                    GotInputHandler updated = (GotInputHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<GotInputHandler>(ref OnGotInputEvent, updated,
                        objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleHotCardAction. The integer left in Result is sent back under the
        /// HotCardAction event name.
        /// </summary>
        public event HotCardActionHandler OnHotCardAction
        {
            add
            {
                HotCardActionHandler obj = this.OnHotCardActionEvent;
                HotCardActionHandler objA;
                do
                {
                    objA = obj;
                    HotCardActionHandler updated = (HotCardActionHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<HotCardActionHandler>(ref OnHotCardActionEvent,
                        updated, objA);
                } while (obj != objA);
            }
            remove
            {
                HotCardActionHandler obj = this.OnHotCardActionEvent;
                HotCardActionHandler objA;
                do
                {
                    objA = obj;
                    HotCardActionHandler updated = (HotCardActionHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<HotCardActionHandler>(ref OnHotCardActionEvent,
                        updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleIsCardPresent. The bool left in Result, false by default, is sent back
        /// as the answer.
        /// </summary>
        public event IsCardPresentHandler OnIsCardPresent
        {
            add
            {
                IsCardPresentHandler obj = this.OnIsCardPresentEvent;
                IsCardPresentHandler objA;
                do
                {
                    objA = obj;
                    IsCardPresentHandler updated = (IsCardPresentHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<IsCardPresentHandler>(ref OnIsCardPresentEvent,
                        updated, objA);
                } while (obj != objA);
            }
            remove
            {
                IsCardPresentHandler obj = this.OnIsCardPresentEvent;
                IsCardPresentHandler objA;
                do
                {
                    objA = obj;
                    IsCardPresentHandler updated = (IsCardPresentHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<IsCardPresentHandler>(ref OnIsCardPresentEvent,
                        updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleManualAuthorizationRequest. The AuthorizationCode string that the
        /// subscribers leave behind becomes the reply.
        /// </summary>
        public event ManualAuthorizationRequestHandler OnManualAuthorizationRequest
        {
            add
            {
                ManualAuthorizationRequestHandler obj = this.OnManualAuthorizationRequestEvent;
                ManualAuthorizationRequestHandler objA;
                do
                {
                    objA = obj;
                    ManualAuthorizationRequestHandler updated =
                        (ManualAuthorizationRequestHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<ManualAuthorizationRequestHandler>(
                        ref OnManualAuthorizationRequestEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                ManualAuthorizationRequestHandler obj = this.OnManualAuthorizationRequestEvent;
                ManualAuthorizationRequestHandler objA;
                do
                {
                    objA = obj;
                    ManualAuthorizationRequestHandler updated =
                        (ManualAuthorizationRequestHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<ManualAuthorizationRequestHandler>(
                        ref OnManualAuthorizationRequestEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleMgStripeRead with the Track2 element's text.
        /// </summary>
        public event MgStripeReadenHandler OnMgStripeReaden
        {
            add
            {
                MgStripeReadenHandler obj = this.OnMgStripeReadenEvent;
                MgStripeReadenHandler objA;
                do
                {
                    objA = obj;
                    MgStripeReadenHandler updated = (MgStripeReadenHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<MgStripeReadenHandler>(
                        ref OnMgStripeReadenEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                MgStripeReadenHandler obj = this.OnMgStripeReadenEvent;
                MgStripeReadenHandler objA;
                do
                {
                    objA = obj;
                    MgStripeReadenHandler updated = (MgStripeReadenHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<MgStripeReadenHandler>(
                        ref OnMgStripeReadenEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandlePrintGenericReceipt with the ReceiptData text.
        /// </summary>
        public event PrintGenericReceiptHandler OnPrintGenericReceipt
        {
            add
            {
                PrintGenericReceiptHandler obj = this.OnPrintGenericReceiptEvent;
                PrintGenericReceiptHandler objA;
                do
                {
                    objA = obj;
                    PrintGenericReceiptHandler updated =
                        (PrintGenericReceiptHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<PrintGenericReceiptHandler>(
                        ref OnPrintGenericReceiptEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                PrintGenericReceiptHandler obj = this.OnPrintGenericReceiptEvent;
                PrintGenericReceiptHandler objA;
                do
                {
                    objA = obj;
                    PrintGenericReceiptHandler updated = (PrintGenericReceiptHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<PrintGenericReceiptHandler>(
                        ref OnPrintGenericReceiptEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandlePrintTransactionReceipt; ReceiptType defaults to 0 when the node omits
        /// it.
        /// </summary>
        public event PrintTransactionReceiptHandler OnPrintTransactionReceipt
        {
            add
            {
                PrintTransactionReceiptHandler obj = this.OnPrintTransactionReceiptEvent;
                PrintTransactionReceiptHandler objA;
                do
                {
                    objA = obj;
                    PrintTransactionReceiptHandler updated =
                        (PrintTransactionReceiptHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<PrintTransactionReceiptHandler>(
                        ref OnPrintTransactionReceiptEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                PrintTransactionReceiptHandler obj = this.OnPrintTransactionReceiptEvent;
                PrintTransactionReceiptHandler objA;
                do
                {
                    objA = obj;
                    PrintTransactionReceiptHandler updated =
                        (PrintTransactionReceiptHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<PrintTransactionReceiptHandler>(
                        ref OnPrintTransactionReceiptEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandlePrintTransmissionReceipt with the ReceiptData text.
        /// </summary>
        public event PrintTransmissionReceiptHandler OnPrintTransmissionReceipt
        {
            add
            {
                PrintTransmissionReceiptHandler obj = this.OnPrintTransmissionReceiptEvent;
                PrintTransmissionReceiptHandler objA;
                do
                {
                    objA = obj;
                    PrintTransmissionReceiptHandler updated =
                        (PrintTransmissionReceiptHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<PrintTransmissionReceiptHandler>(
                        ref OnPrintTransmissionReceiptEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                PrintTransmissionReceiptHandler obj = this.OnPrintTransmissionReceiptEvent;
                PrintTransmissionReceiptHandler objA;
                do
                {
                    objA = obj;
                    PrintTransmissionReceiptHandler updated =
                        (PrintTransmissionReceiptHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<PrintTransmissionReceiptHandler>(
                        ref OnPrintTransmissionReceiptEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleRefundRequest. The two ref flags become the RefundAccepted and
        /// FullRefund parameters of the reply.
        /// </summary>
        public event RefundRequestHandler OnRefundRequest
        {
            add
            {
                RefundRequestHandler obj = this.OnRefundRequestEvent;
                RefundRequestHandler objA;
                do
                {
                    objA = obj;
                    RefundRequestHandler updated = (RefundRequestHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<RefundRequestHandler>(ref OnRefundRequestEvent,
                        updated, objA);
                } while (obj != objA);
            }
            remove
            {
                RefundRequestHandler obj = this.OnRefundRequestEvent;
                RefundRequestHandler objA;
                do
                {
                    objA = obj;
                    RefundRequestHandler updated = (RefundRequestHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<RefundRequestHandler>(ref OnRefundRequestEvent,
                        updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleStatusUpdate with the parsed StatusCode and the StatusInfo text.
        /// </summary>
        public event StatusUpdateReceivedHandler OnStatusUpdateReceived
        {
            add
            {
                StatusUpdateReceivedHandler obj = this.OnStatusUpdateReceivedEvent;
                StatusUpdateReceivedHandler objA;
                do
                {
                    objA = obj;
                    StatusUpdateReceivedHandler updated = (StatusUpdateReceivedHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<StatusUpdateReceivedHandler>(
                        ref OnStatusUpdateReceivedEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                StatusUpdateReceivedHandler obj = this.OnStatusUpdateReceivedEvent;
                StatusUpdateReceivedHandler objA;
                do
                {
                    objA = obj;
                    StatusUpdateReceivedHandler updated = (StatusUpdateReceivedHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<StatusUpdateReceivedHandler>(
                        ref OnStatusUpdateReceivedEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleTerminalStateChanged with the parsed TerminalState value, or 0 if the
        /// node has none.
        /// </summary>
        public event TerminalStateChangedHandler OnTerminalStateChanged
        {
            add
            {
                TerminalStateChangedHandler obj = this.OnTerminalStateChangedEvent;
                TerminalStateChangedHandler objA;
                do
                {
                    objA = obj;
                    TerminalStateChangedHandler updated = (TerminalStateChangedHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<TerminalStateChangedHandler>(
                        ref OnTerminalStateChangedEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                TerminalStateChangedHandler obj = this.OnTerminalStateChangedEvent;
                TerminalStateChangedHandler objA;
                do
                {
                    objA = obj;
                    TerminalStateChangedHandler updated = (TerminalStateChangedHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<TerminalStateChangedHandler>(
                        ref OnTerminalStateChangedEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleTransactionFinished.
        /// </summary>
        public event TransactionFinishedHandler OnTransactionFinished
        {
            add
            {
                TransactionFinishedHandler obj = this.OnTransactionFinishedEvent;
                TransactionFinishedHandler objA;
                do
                {
                    objA = obj;
                    TransactionFinishedHandler updated = (TransactionFinishedHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<TransactionFinishedHandler>(
                        ref OnTransactionFinishedEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                TransactionFinishedHandler obj = this.OnTransactionFinishedEvent;
                TransactionFinishedHandler objA;
                do
                {
                    objA = obj;
                    TransactionFinishedHandler updated = (TransactionFinishedHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<TransactionFinishedHandler>(
                        ref OnTransactionFinishedEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleTransactionStateChanged. The event's Amount argument is taken from the
        /// node's Sum element.
        /// </summary>
        public event TransactionStateChangedHandler OnTransactionStateChanged
        {
            add
            {
                TransactionStateChangedHandler obj = this.OnTransactionStateChangedEvent;
                TransactionStateChangedHandler objA;
                do
                {
                    objA = obj;
                    TransactionStateChangedHandler updated = (TransactionStateChangedHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<TransactionStateChangedHandler>(
                        ref OnTransactionStateChangedEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                TransactionStateChangedHandler obj = this.OnTransactionStateChangedEvent;
                TransactionStateChangedHandler objA;
                do
                {
                    objA = obj;
                    TransactionStateChangedHandler updated = (TransactionStateChangedHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<TransactionStateChangedHandler>(
                        ref OnTransactionStateChangedEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// Raised by HandleVisualIdentification. Accepted starts false and is sent back under the
        /// VisualIdentification event name.
        /// </summary>
        public event VisualIdentificationRequestHandler OnVisualIdentificationRequest
        {
            add
            {
                VisualIdentificationRequestHandler obj = this.OnVisualIdentificationRequestEvent;
                VisualIdentificationRequestHandler objA;
                do
                {
                    objA = obj;
                    VisualIdentificationRequestHandler updated =
                        (VisualIdentificationRequestHandler)Delegate.Combine(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<VisualIdentificationRequestHandler>(
                        ref OnVisualIdentificationRequestEvent, updated, objA);
                } while (obj != objA);
            }
            remove
            {
                VisualIdentificationRequestHandler obj = this.OnVisualIdentificationRequestEvent;
                VisualIdentificationRequestHandler objA;
                do
                {
                    objA = obj;
                    VisualIdentificationRequestHandler updated =
                        (VisualIdentificationRequestHandler)Delegate.Remove(objA, value);
                    obj = System.Threading.Interlocked.CompareExchange<VisualIdentificationRequestHandler>(
                        ref OnVisualIdentificationRequestEvent, updated, objA);
                } while (obj != objA);
            }
        }

        /// <summary>
        /// One signal per reply name (GetAmount, MakeTransaction, ...), set by that reply. As an
        /// AutoResetEvent each releases exactly one waiter and then resets itself, so each reply
        /// wakes one GetProperty or CallMethod that asked for it.
        /// </summary>
        private Dictionary<string, AutoResetEvent> _replyReceived = new Dictionary<string, AutoResetEvent>();
        /// <summary>
        /// Why a reply's value could not be read, by reply name; its waiter throws it.
        /// </summary>
        private Dictionary<string, string> _replyErrors = new Dictionary<string, string>();
        /// <summary>
        /// Milliseconds; 10000 is 10 seconds. GetProperty and Disconnect use this limit. CallMethod
        /// waits without a limit while the connection is open.
        /// </summary>
        private int _messageTimeout = 10000;
        /// <summary>
        /// Set by _connection_ConnectionClosed and waited on by Disconnect. Because it auto-resets,
        /// one close releases one Disconnect wait.
        /// </summary>
        private AutoResetEvent _connectionClosed = new AutoResetEvent(false);

        #endregion

        #region Constructor

        /// <summary>
        /// Creates no connection. Until Initialize succeeds, every call that talks to the service
        /// throws or returns false with "LumoAPI not initialized!" in the log, while LoggingFolder
        /// already works.
        /// </summary>
        public LumoAPI()
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// The getter is a full round trip that blocks up to _messageTimeout. The setter only sends
        /// a Set message and does not wait for any reply.
        /// </summary>
        public int Amount
        {
            get { GetProperty(LumoProperty.Amount); return _amount; }
            set { SetProperty(LumoProperty.Amount, value); }
        }

        /// <summary>
        /// Read through the "GetAmountOther" reply, which is parsed with Int32.Parse.
        /// </summary>
        public int AmountOther
        {
            get { GetProperty(LumoProperty.AmountOther); return _amountOther; }
            set { SetProperty(LumoProperty.AmountOther, value); }
        }

        /// <summary>
        /// Stored and returned as the raw text of the reply's Result element; an empty string when
        /// that element is missing.
        /// </summary>
        public string ArchiveID
        {
            get { GetProperty(LumoProperty.ArchiveID); return _archiveID; }
            set { SetProperty(LumoProperty.ArchiveID, value); }
        }

        /// <summary>
        /// The setter sends the enum's numeric value; the getter casts the parsed int back. A
        /// number that matches no enum member still casts without error.
        /// </summary>
        public TransactionTypes BonusTransactionType
        {
            get { GetProperty(LumoProperty.BonusTransactionType); return _bonusTransactionType; }
            set { SetProperty(LumoProperty.BonusTransactionType, (int)value); }
        }

        /// <summary>
        /// Same int round trip as BonusTransactionType, but through the CardEntryModes enum.
        /// </summary>
        public CardEntryModes CardEntryMode
        {
            get { GetProperty(LumoProperty.CardEntryMode); return _cardEntryMode; }
            set { SetProperty(LumoProperty.CardEntryMode, (int)value); }
        }

        /// <summary>
        /// Read-only. Boolean.Parse on the reply accepts "True" or "False" in any case; any other
        /// text makes the getter throw.
        /// </summary>
        public bool CheckReceiptSignature
        {
            get { GetProperty(LumoProperty.CheckReceiptSignature); return _checkReceiptSignature; }
        }

        /// <summary>
        /// Read-only, refreshed from the service on every read.
        /// </summary>
        public bool CheckIdentity
        {
            get { GetProperty(LumoProperty.CheckIdentity); return _checkIdentity; }
        }

        /// <summary>
        /// The setter passes the bool as an object to XmlFormatter, which decides how it is
        /// written.
        /// </summary>
        public bool DebitPurchaseOnly
        {
            get { GetProperty(LumoProperty.DebitPurchaseOnly); return _debitPurchaseOnly; }
            set { SetProperty(LumoProperty.DebitPurchaseOnly, value); }
        }

        /// <summary>
        /// Read-only and parsed as an int, while the TransactionStateChanged event delivers the
        /// same name as a string.
        /// </summary>
        public int IssuerCountryCode
        {
            get { GetProperty(LumoProperty.IssuerCountryCode); return _issuerCountryCode; }
        }

        /// <summary>
        /// Read and write; the getter parses the reply with Boolean.Parse.
        /// </summary>
        public bool MerchantInformationOnReceipt
        {
            get { GetProperty(LumoProperty.MerchantInformationOnReceipt); return _merchantInformationOnReceipt; }
            set { SetProperty(LumoProperty.MerchantInformationOnReceipt, value); }
        }

        /// <summary>
        /// Read and write; the getter parses the reply with Boolean.Parse.
        /// </summary>
        public bool OnlineAvailable
        {
            get { GetProperty(LumoProperty.OnlineAvailable); return _onlineAvailable; }
            set { SetProperty(LumoProperty.OnlineAvailable, value); }
        }

        /// <summary>
        /// Read-only. The value passes through the log only as the name "PAN", not as the number.
        /// </summary>
        public string PAN
        {
            get { GetProperty(LumoProperty.PAN); return _PAN; }
        }

        /// <summary>
        /// Read-only receipt text, empty when the reply has no Result element.
        /// </summary>
        public string ReceiptCustomer
        {
            get { GetProperty(LumoProperty.ReceiptCustomer); return _receiptCustomer; }
        }

        public string ReceiptGeneral
        {
            get { GetProperty(LumoProperty.ReceiptGeneral); return _receiptGeneral; }
        }

        public string ReceiptMerchant
        {
            get { GetProperty(LumoProperty.ReceiptMerchant); return _receiptMerchant; }
        }

        public string ReceiptTransmission
        {
            get { GetProperty(LumoProperty.ReceiptTransmission); return _receiptTransmission; }
        }

        /// <summary>
        /// Read-only; the reply text is stored in _track2Data without any parsing.
        /// </summary>
        public string Track2Data
        {
            get { GetProperty(LumoProperty.Track2Data); return _track2Data; }
        }

        public string TransactionReceiverAN
        {
            get { GetProperty(LumoProperty.TransactionReceiverAN); return _transactionReceiverAN; }
        }

        /// <summary>
        /// Read-only; parsed with Int32.Parse, so a reply that is not a number makes the getter
        /// throw.
        /// </summary>
        public int TransactionResult
        {
            get { GetProperty(LumoProperty.TransactionResult); return _transactionResult; }
        }

        /// <summary>
        /// Sent as the numeric enum value and read back through an int cast.
        /// </summary>
        public TransactionTypes TransactionType
        {
            get { GetProperty(LumoProperty.TransactionType); return _transactionType; }
            set { SetProperty(LumoProperty.TransactionType, (int)value); }
        }

        /// <summary>
        /// Read-only text from the "GetFailureInfo" reply.
        /// </summary>
        public string FailureInfo
        {
            get { GetProperty(LumoProperty.FailureInfo); return _failureInfo; }
        }

        /// <summary>
        /// Goes straight to the Logger singleton and never touches the connection, so it can be set
        /// before Initialize.
        /// </summary>
        public string LoggingFolder
        {
            get { return Logger.Instance.LoggingFolder; }
            set { Logger.Instance.LoggingFolder = value; }
        }

        /// <summary>
        /// Read-only text from the "GetDeviceInfo" reply.
        /// </summary>
        public string DeviceInfo
        {
            get { GetProperty(LumoProperty.DeviceInfo); return _deviceInfo; }
        }

        /// <summary>
        /// Write-only: the value is sent to the service and there is no getter to read it back.
        /// </summary>
        public bool MessagesInTransactionDialog
        {
            set { SetProperty(LumoProperty.MessagesInTransactionDialog, value); }
        }

        /// <summary>
        /// Write-only and sent to the service. It does not change _messageTimeout, which Disconnect
        /// and GetProperty use on this side.
        /// </summary>
        public int DisconnectTimeout
        {
            set { SetProperty(LumoProperty.DisconnectTimeout, value); }
        }

        #endregion

        #region Public methods

        #region General

        /// <summary>
        /// Initializes Lumo connection.
        /// </summary>
        /// <param name="Hostname">Hostname where Lumo will be connected</param>
        /// <param name="Port">Port where connection will be connected</param>
        /// <param name="SocketAutoConnect">True = Opens and Closes connection automatically</param>
        /// <returns>True if initialization successful</returns>
        public bool Initialize(string Hostname, int Port, bool SocketAutoConnect)
        {
            // Order matters: the old connection is shut down, a new one is created and subscribed
            // before Connect, and TCPDisconnect is sent once connected.
            Logger.Instance.WriteLog("Initializing.");

            // Set variable.
            _socketAutoConnect = SocketAutoConnect;

            // Stays false when Connect fails or when sending TCPDisconnect throws.
            bool ret = false;

            // Clean up if already initialized.
            if (_connection != null)
            {
                // Sends the Disconnect message and waits up to _messageTimeout for the close
                // before disposing. Its result is ignored, so re-initializing goes on even if the
                // close never came.
                Disconnect();
                _connection.Dispose();
                // The new delegate instances equal the subscribed ones, since they share target
                // and method, so -= removes the old subscription. Without it, the disposed
                // connection could still call into this object.
                _connection.MessageReceived -= new LumoConnection.MessageReceivedEventHandler(_connection_MessageReceived);
                _connection.ConnectionClosed -= new LumoConnection.ConnectionClosedEventHandler(_connection_ConnectionClosed);
            }

            // Create new Lumo connection.
            _connection = new LumoConnection(Hostname, Port);
            // Subscribed before Connect, so a message that arrives right after connecting already
            // reaches _connection_MessageReceived.
            _connection.MessageReceived += new LumoConnection.MessageReceivedEventHandler(_connection_MessageReceived);
            _connection.ConnectionClosed += new LumoConnection.ConnectionClosedEventHandler(_connection_ConnectionClosed);

            // Connect.
            if (_connection.Connect())
            {
                // SetProperty throws if the send fails. The catch logs it and Initialize returns
                // false, but _connection keeps the new, connected object.
                try
                {
                    // Set close on timeout feature.
                    SetProperty(LumoProperty.TCPDisconnect, _socketAutoConnect);

                    // Return success to subscriber.
                    ret = true;

                    // Disconnect.
                    if (!_socketAutoConnect)
                    {
                        // With auto-connect off the connection is closed again right after setup.
                        // The result of Disconnect is ignored, so Initialize still reports
                        // success.
                        Disconnect();
                    }

                    Logger.Instance.WriteLog("Initialized successfully.");
                }
                catch (Exception exc)
                {
                    // The exception only appears in the log; the caller sees false.
                    Logger.Instance.WriteLog("Exception in initialization: " + exc.Message);
                }
            }
            else
            {
                // Connect failed: the object is disposed and unhooked, and _connection is set to
                // null, so later calls report "LumoAPI not initialized!" instead of using a dead
                // connection.
                _connection.Dispose();
                _connection.MessageReceived -= new LumoConnection.MessageReceivedEventHandler(_connection_MessageReceived);
                _connection.ConnectionClosed -= new LumoConnection.ConnectionClosedEventHandler(_connection_ConnectionClosed);
                _connection = null;
            }

            // true only when Connect succeeded and the TCPDisconnect message was sent.
            return ret;
        }

        /// <summary>
        /// Connects LumoAPI
        /// </summary>
        /// <returns>True if connection successful</returns>
        public bool Connect()
        {
            // Unlike GetProperty and SetProperty, this never throws; every failure comes back as
            // false plus a log line.
            Logger.Instance.WriteLog("Connecting.");

            bool ret = false;
            if (_connection != null)
            {
                // Uses the host and port fixed by Initialize; a new endpoint needs another
                // Initialize.
                ret = _connection.Connect();
                if (ret)
                {
                    Logger.Instance.WriteLog("Connected to Lumo successfully.");
                }
                else
                {
                    Logger.Instance.WriteLog("Connection to Lumo failed!");
                }
            }
            else
            {
                Logger.Instance.WriteLog("LumoAPI not initialized!");
            }

            return ret;
        }

        /// <summary>
        /// Disconnects from LumoAPI.
        /// </summary>
        /// <returns>True if disconnecting was succesful</returns>
        public bool Disconnect()
        {
            // Returns false without throwing when there is no connection or the Disconnect message
            // cannot be sent.
            Logger.Instance.WriteLog("Disconnecting.");

            bool ret = false;
            if (_connection != null)
            {
                // A close that came before this call (a timeout close) must not count as this one.
                _connectionClosed.Reset();
                // This method does not close the connection itself. It asks the service with a
                // Disconnect message that has no parameters and then waits for the
                // ConnectionClosed event.
                if (_connection.SendMessage(XmlFormatter.GetMethodMessage(LumoMethod.Disconnect, null)))
                {
                    // True only if the close arrives within _messageTimeout (10000 ms). If it
                    // comes later it still sets _connectionClosed, and the next Disconnect clears
                    // it through Reset.
                    ret = _connectionClosed.WaitOne(_messageTimeout);
                    if (ret)
                    {
                        Logger.Instance.WriteLog("Disconnected from Lumo successfully.");
                    }
                    else
                    {
                        Logger.Instance.WriteLog("Disconnection failed!");
                    }
                }
                else
                {
                    Logger.Instance.WriteLog("Not connected to Lumo!");
                }
            }
            else
            {
                Logger.Instance.WriteLog("LumoAPI not initialized!");
            }

            return ret;
        }

        #endregion General

        #region Methods

        /// <summary>
        /// Cancels Bonus Information Read Method
        /// </summary>
        /// <returns>Result reported by Lumo</returns>
        public bool CancelReadBonusInformation()
        {
            // CallMethod throws on every failure path, so reaching the return means the reply for
            // CancelReadBonusInformation was parsed and stored.
            CallMethod(LumoMethod.CancelReadBonusInformation, null);
            return _cancelReadBonusInformationResult;
        }

        /// <summary>
        /// Cancel Magnetic Stripe read method
        /// </summary>
        /// <returns>Result reported by Lumo</returns>
        public bool CancelReadMagStripe()
        {
            // Returns the bool parsed from the CancelReadMagStripe reply.
            CallMethod(LumoMethod.CancelReadMagStripe, null);
            return _cancelReadMagStripeResult;
        }

        /// <summary>
        /// Cancels Transaction method
        /// </summary>
        /// <returns>Result reported by Lumo</returns>
        public bool CancelTransaction()
        {
            // Blocks until the CancelTransaction reply comes. That reply has its own signal, so it
            // does not wake a MakeTransaction call waiting in another thread.
            CallMethod(LumoMethod.CancelTransaction, null);
            return _cancelTransactionResult;
        }

        /// <summary>
        /// Creates user-generated bonus transaction.
        /// </summary>
        /// <param name="BonusPAN">PAN attached to the bonus</param>
        /// <param name="BonusType">Type of the bonus</param>
        /// <param name="BonusAmount">Amount of the bonus</param>
        /// <param name="BonusValidity">User-generated bonus validity</param>
        /// <returns>Result reported by Lumo</returns>
        public bool CreateBonusTransaction(string BonusPAN, int BonusType, int BonusAmount, string BonusValidity)
        {
            // The numbers are sent as their ToString text. CallMethod masks BonusPAN as "***" in
            // the log, but the message itself carries it in full.
            Dictionary<LumoParameter, string> methodParams = new Dictionary<LumoParameter, string> { 
                { LumoParameter.BonusPAN, BonusPAN }, 
                { LumoParameter.BonusType, BonusType.ToString() }, 
                { LumoParameter.BonusAmount, BonusAmount.ToString() }, 
                { LumoParameter.BonusValidity, BonusValidity } };
            // The wait has no overall limit while the connection stays open; see CallMethod.
            CallMethod(LumoMethod.CreateBonusTransaction, methodParams);

            // False comes from the service's reply; failures to reach it throw instead.
            return _createBonusTransactionResult;
        }

        /// <summary>
        /// Ask previous receipts from archive
        /// </summary>
        /// <param name="ArchiveID">Archive ID of the receipts</param>
        /// <param name="GetReceiptInfo">Whether ReceiptInfo should be delivered also, or not</param>
        /// <returns>Previous receipts</returns>
        public string GetPreviousReceipts(string ArchiveID, bool GetReceiptInfo)
        {
            // GetReceiptInfo is sent as "True" or "False", the text bool.ToString produces.
            Dictionary<LumoParameter, string> methodParams = new Dictionary<LumoParameter, string> { 
                { LumoParameter.ArchiveID, ArchiveID }, 
                { LumoParameter.GetReceiptInfo, GetReceiptInfo.ToString() } 
            };
            // Keyed by the method name, so this wakes only on the GetPreviousReceipts reply.
            CallMethod(LumoMethod.GetPreviousReceipts, methodParams);

            // Not parsed: the raw Result text, or an empty string if the reply has no Result
            // element.
            return _getPreviousReceiptsResult;
        }

        /// <summary>
        /// Ask transaction receipt from archive
        /// </summary>
        /// <returns>False if receipt not exists</returns>
        public bool GetTransactionReceipt()
        {
            // Returns the bool parsed from the GetTransactionReceipt reply.
            CallMethod(LumoMethod.GetTransactionReceipt, null);
            return _getTransactionReceiptResult;
        }

        /// <summary>
        /// Start transaction of the given type in terminal
        /// </summary>
        /// <param name="TransactionType">Type of the transaction(purchase, payment, refund ...)</param>
        /// <returns>Result reported by Lumo</returns>
        public bool MakeTransaction(TransactionTypes TransactionType)
        {
            // The enum goes out as its number, for example a member whose value is 1 is sent as
            // "1", not as its name.
            Dictionary<LumoParameter, string> methodParams = new Dictionary<LumoParameter, string> { 
                { LumoParameter.TransactionType, ((int)TransactionType).ToString() } };
            // A transaction can take long; this call keeps waiting while the connection stays
            // open.
            CallMethod(LumoMethod.MakeTransaction, methodParams);

            return _makeTransactionResult;
        }

        /// <summary>
        /// Start prepare transaction
        /// </summary>
        /// <param name="ReadBonusInformation">Whether ReadBonusInformation should be executed after prepare transaction</param>
        /// <returns>Result reported by Lumo</returns>
        public bool PrepareTransaction(bool ReadBonusInformation)
        {
            // The flag is sent as the text "True" or "False".
            Dictionary<LumoParameter, string> methodParams = new Dictionary<LumoParameter, string> { 
                { LumoParameter.ReadBonusInformation, ReadBonusInformation.ToString() } };
            // Returns once the PrepareTransaction reply comes, not when any later events fire.
            CallMethod(LumoMethod.PrepareTransaction, methodParams);

            return _prepareTransactionResult;
        }

        /// <summary>
        /// Prints merchant info to merchant and customer receipt(s)
        /// </summary>
        /// <returns>False, if print fails</returns>
        public bool PrintMerchantInfo()
        {
            // Returns the bool parsed from the PrintMerchantInfo reply.
            CallMethod(LumoMethod.PrintMerchantInfo, null);
            return _printMerchantInfoResult;
        }

        /// <summary>
        /// Reprint previous(latest) transaction receipt
        /// </summary>
        /// <returns>False, if reprint failed</returns>
        public bool PrintPreviousReceipt()
        {
            // Returns the bool parsed from the PrintPreviousReceipt reply.
            CallMethod(LumoMethod.PrintPreviousReceipt, null);
            return _printPreviousReceiptResult;
        }

        /// <summary>
        /// Read bonus info from PAN
        /// </summary>
        /// <returns>False, if bonus information not fetched</returns>
        public bool ReadBonusInformation()
        {
            // The bonus data itself arrives later through OnBonusInformationReaden; this only
            // returns the reply's bool.
            CallMethod(LumoMethod.ReadBonusInformation, null);
            return _readBonusInformationResult;
        }

        /// <summary>
        /// Magnetic Stripe read method
        /// </summary>
        /// <returns>Result reported by Lumo</returns>
        public bool ReadMagStripe()
        {
            // Track data arrives through OnMgStripeReaden; this returns the reply's bool.
            CallMethod(LumoMethod.ReadMagStripe, null);
            return _readMagStripeResult;
        }

        /// <summary>
        /// Starts batch transmission process
        /// </summary>
        /// <param name="BatchMethod">Batch transmission method</param>
        /// <returns>False, if transmission not allowed</returns>
        public bool SendTransactionsBatch(TransactionBatchMethods BatchMethod)
        {
            // BatchMethod is sent as its numeric value.
            Dictionary<LumoParameter, string> methodParams = new Dictionary<LumoParameter, string> {
                { LumoParameter.BatchMethod, ((int)BatchMethod).ToString() } };
            CallMethod(LumoMethod.SendTransactionsBatch, methodParams);
            return _sendTransactionsBatchResult;
        }

        /// <summary>
        /// Starts transaction
        /// </summary>
        /// <returns>Result reported by Lumo</returns>
        public bool StartTransaction()
        {
            // Returns the bool parsed from the StartTransaction reply.
            CallMethod(LumoMethod.StartTransaction, null);
            return _startTransactionResult;
        }
        #endregion Methods

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Message receiving handler.
        /// </summary>
        /// <param name="message">Received message</param>
        private void _connection_MessageReceived(string message)
        {
            // Any exception while parsing or handling is swallowed. The rest of the message is
            // then skipped; a reply's waiter is woken with the error.
            string name = null;
            // Runs on whatever thread LumoConnection raises MessageReceived on, so the cache
            // fields and signals are touched from outside the calling thread.
            try
            {
                // A message that is not well-formed XML throws here, before name is set, so no
                // waiter is woken: GetProperty times out, and CallMethod keeps waiting while the
                // connection is open.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(message);

                // Every root element in the namespace is scanned, and each of its children is
                // handled in document order, so one message can carry several replies or events.
                XmlNodeList nodes = doc.GetElementsByTagName(Constant.RootElement, Constant.NameSpace);
                foreach (XmlNode node in nodes)
                {
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        // Recorded before handling, so the catch knows which reply or event
                        // failed.
                        name = childNode.Name;
                        Logger.Instance.WriteLog("Message received: " + childNode.Name);

                        // Handle events.
                        if (childNode.Name == LumoEvent.StatusUpdate.ToString())
                        {
                            HandleStatusUpdate(childNode);
                        }
                        else if (childNode.Name == LumoEvent.BonusInformationReaden.ToString())
                        {
                            HandleBonusInformationReaden(childNode);
                        }
                        else if (childNode.Name == LumoEvent.MgStripeRead.ToString())
                        {
                            HandleMgStripeRead(childNode);
                        }
                        else if (childNode.Name == LumoEvent.TransactionStateChanged.ToString())
                        {
                            HandleTransactionStateChanged(childNode);
                        }
                        else if (childNode.Name == LumoEvent.BypassPINRequest.ToString())
                        {
                            // The subscriber runs on this thread. Its answer is built and sent
                            // before the next child node is looked at.
                            _connection.SendMessage(HandleBypassPINRequest(childNode));
                        }
                        else if (childNode.Name == LumoEvent.TransactionFinished.ToString())
                        {
                            HandleTransactionFinished(childNode);
                        }
                        else if (childNode.Name == LumoEvent.PrintTransactionReceipt.ToString())
                        {
                            HandlePrintTransactionReceipt(childNode);
                        }
                        else if (childNode.Name == LumoEvent.CheckIdentity.ToString())
                        {
                            HandleCheckIdentity(childNode);
                        }
                        else if (childNode.Name == LumoEvent.VisualIdentification.ToString())
                        {
                            // The answer carries the Accepted flag from the subscriber, or false.
                            _connection.SendMessage(HandleVisualIdentification(childNode));
                        }
                        else if (childNode.Name == LumoEvent.CheckSignature.ToString())
                        {
                            HandleCheckSignature(childNode);
                        }
                        else if (childNode.Name == LumoEvent.IsCardPresent.ToString())
                        {
                            // The answer carries the bool the subscriber set, or false.
                            _connection.SendMessage(HandleIsCardPresent(childNode));
                        }
                        else if (childNode.Name == LumoEvent.HotCardAction.ToString())
                        {
                            // The answer carries the integer the subscriber set, or 0.
                            _connection.SendMessage(HandleHotCardAction(childNode));
                        }
                        else if (childNode.Name == LumoEvent.ManualAuthorization.ToString())
                        {
                            // The answer carries the authorization code the subscriber typed, or
                            // an empty string.
                            _connection.SendMessage(HandleManualAuthorizationRequest(childNode));
                        }
                        else if (childNode.Name == LumoEvent.PrintTransmissionReceipt.ToString())
                        {
                            HandlePrintTransmissionReceipt(childNode);
                        }
                        else if (childNode.Name == LumoEvent.RefundRequest.ToString())
                        {
                            // HandleRefundRequest always builds an answer, even with no
                            // subscriber.
                            _connection.SendMessage(HandleRefundRequest(childNode));
                        }
                        else if (childNode.Name == LumoEvent.GotInput.ToString())
                        {
                            HandleGotInput(childNode);
                        }
                        else if (childNode.Name == LumoEvent.PrintGenericReceipt.ToString())
                        {
                            HandlePrintGenericReceipt(childNode);
                        }
                        else if (childNode.Name == LumoEvent.TerminalStateChanged.ToString())
                        {
                            HandleTerminalStateChanged(childNode);
                        }
                        else if (childNode.Name == LumoEvent.GenericEvent.ToString())
                        {
                            // A name that matches no branch falls through every test and is
                            // ignored without a log line other than "Message received".
                            HandleGenericEvent(childNode);
                        }
                        // Handle properties.
                        else if (childNode.Name == "Get" + LumoProperty.Amount)
                        {
                            // Int32.Parse throws on a missing or non-numeric Result. For example,
                            // a "GetAmount" reply whose Result is "abc" gives a FormatException;
                            // the catch stores its message under "GetAmount" and sets the signal,
                            // and GetProperty then throws "Invalid response from Lumo: ...".
                            _amount = Int32.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            // Set comes after the field is written, so the woken GetProperty's
                            // getter reads the new value.
                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.AmountOther)
                        {
                            _amountOther = Int32.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.ArchiveID)
                        {
                            // String values cannot fail to parse; a missing Result just stores an
                            // empty string.
                            _archiveID = GetParameterValue(LumoParameter.Result, childNode);

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.CardEntryMode)
                        {
                            // The parsed int is cast to the enum without checking that it names a
                            // member.
                            _cardEntryMode = (CardEntryModes)Int32.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.FailureInfo)
                        {
                            _failureInfo = GetParameterValue(LumoParameter.Result, childNode);

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.MerchantInformationOnReceipt)
                        {
                            // Boolean.Parse accepts "true" or "false" in any case, trimmed; "1" or
                            // an empty value throws and goes to the catch.
                            _merchantInformationOnReceipt = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.OnlineAvailable)
                        {
                            _onlineAvailable = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.ReceiptCustomer)
                        {
                            _receiptCustomer = GetParameterValue(LumoParameter.Result, childNode);

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.ReceiptGeneral)
                        {
                            _receiptGeneral = GetParameterValue(LumoParameter.Result, childNode);

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.ReceiptMerchant)
                        {
                            _receiptMerchant = GetParameterValue(LumoParameter.Result, childNode);

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.ReceiptTransmission)
                        {
                            _receiptTransmission = GetParameterValue(LumoParameter.Result, childNode);

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.TransactionReceiverAN)
                        {
                            _transactionReceiverAN = GetParameterValue(LumoParameter.Result, childNode);

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.TransactionResult)
                        {
                            // Any integer is accepted and stored as is.
                            _transactionResult = Int32.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.TransactionType)
                        {
                            _transactionType = (TransactionTypes)Int32.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.BonusTransactionType)
                        {
                            _bonusTransactionType = (TransactionTypes)Int32.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.CheckIdentity)
                        {
                            _checkIdentity = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.CheckReceiptSignature)
                        {
                            _checkReceiptSignature = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.PAN)
                        {
                            // Stored as the raw text; no format is checked.
                            _PAN = GetParameterValue(LumoParameter.Result, childNode);

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.Track2Data)
                        {
                            _track2Data = GetParameterValue(LumoParameter.Result, childNode);

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.DebitPurchaseOnly)
                        {
                            _debitPurchaseOnly = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.IssuerCountryCode)
                        {
                            // Parsed as an int here, unlike the string carried in the
                            // TransactionStateChanged event.
                            _issuerCountryCode = Int32.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == "Get" + LumoProperty.DeviceInfo)
                        {
                            _deviceInfo = GetParameterValue(LumoParameter.Result, childNode);

                            ReplySignal(childNode.Name).Set();
                        }
                        // Handle method results.
                        else if (childNode.Name == LumoMethod.ReadBonusInformation.ToString())
                        {
                            _readBonusInformationResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.CancelReadBonusInformation.ToString())
                        {
                            _cancelReadBonusInformationResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.ReadMagStripe.ToString())
                        {
                            _readMagStripeResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.CancelReadMagStripe.ToString())
                        {
                            _cancelReadMagStripeResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.MakeTransaction.ToString())
                        {
                            // This reply is what releases MakeTransaction's open-ended wait.
                            _makeTransactionResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.CancelTransaction.ToString())
                        {
                            _cancelTransactionResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.CreateBonusTransaction.ToString())
                        {
                            _createBonusTransactionResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.PrepareTransaction.ToString())
                        {
                            _prepareTransactionResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.SendTransactionsBatch.ToString())
                        {
                            _sendTransactionsBatchResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.PrintMerchantInfo.ToString())
                        {
                            _printMerchantInfoResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.PrintPreviousReceipt.ToString())
                        {
                            _printPreviousReceiptResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.GetPreviousReceipts.ToString())
                        {
                            // Kept as text, so a missing Result yields an empty string instead of
                            // an error.
                            _getPreviousReceiptsResult = GetParameterValue(LumoParameter.Result, childNode);

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.GetTransactionReceipt.ToString())
                        {
                            _getTransactionReceiptResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                        else if (childNode.Name == LumoMethod.StartTransaction.ToString())
                        {
                            _startTransactionResult = Boolean.Parse(GetParameterValue(LumoParameter.Result, childNode));

                            ReplySignal(childNode.Name).Set();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // name is null only if the failure came before the first child node, such as an
                // XML parse error; then nothing is signalled.
                if (name != null)
                {
                    // Locked because ExpectReply and CheckReply use the same dictionary from the
                    // calling threads.
                    lock (_replyErrors)
                    {
                        // A later failure for the same name overwrites the earlier text. If the
                        // failing node was an event, the entry is kept under the event's name,
                        // which no request waits for.
                        _replyErrors[name] = exc.Message;
                    }
                    // The error is stored before the signal is set, so the woken waiter finds it
                    // in CheckReply and throws instead of returning the old cached value.
                    ReplySignal(name).Set();
                }
            }
        }

        /// <summary>
        /// The signal of the reply with this name, made on first use.
        /// </summary>
        private AutoResetEvent ReplySignal(string name)
        {
            // Locked because the receive thread and calling threads can both ask for a name first.
            // Entries are never removed; there is one per distinct name.
            lock (_replyReceived)
            {
                if (!_replyReceived.ContainsKey(name))
                {
                    _replyReceived.Add(name, new AutoResetEvent(false));
                }
                // The same AutoResetEvent is returned for a name every time, so signalling and
                // waiting meet on one object.
                return _replyReceived[name];
            }
        }

        /// <summary>
        /// Clears what an earlier reply of this name left (one that came after its request timed
        /// out) before a new request for it is sent, and returns the reply's signal.
        /// </summary>
        private AutoResetEvent ExpectReply(string name)
        {
            // Drops an error left by a reply that came after its request had already given up.
            lock (_replyErrors)
            {
                _replyErrors.Remove(name);
            }
            AutoResetEvent signal = ReplySignal(name);
            // Example: a GetAmount times out and its reply comes later and sets the signal.
            // Without this Reset, the next GetAmount would wake at once and return the old value.
            // It is called before the message is sent, so the new reply cannot be cleared by it.
            signal.Reset();
            return signal;
        }

        /// <summary>
        /// Throws when the awaited reply came but its value could not be read.
        /// </summary>
        private void CheckReply(string name)
        {
            // Called only after the wait succeeded, on the calling thread.
            string error;
            lock (_replyErrors)
            {
                if (!_replyErrors.TryGetValue(name, out error))
                {
                    return;
                }
                // Removed so that each recorded error is thrown once.
                _replyErrors.Remove(name);
            }
            // The exception is thrown after the reply's signal has been consumed, so the public
            // getter or method does not return.
            Logger.Instance.WriteLog("Invalid response from Lumo: " + error);
            throw new Exception("Invalid response from Lumo: " + error);
        }

        /// <summary>
        /// Connection closed handler.
        /// </summary>
        private void _connection_ConnectionClosed()
        {
            // Wakes a pending Disconnect. A close that happens without a Disconnect leaves the
            // event set until the next Disconnect clears it.
            _connectionClosed.Set();

            // Logged after the signal is set, so a waiting Disconnect may already have woken.
            Logger.Instance.WriteLog("Connection closed.");
        }

        /// <summary>
        /// Handler of Generic event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandleGenericEvent(XmlNode node)
        {
            if (node != null)
            {
                // Stays empty when the node has no Message element. When several match, the last
                // one wins, because the loop does not stop at the first.
                string message = string.Empty;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.Message.ToString())
                    {
                        message = childNode.InnerText;
                    }
                }

                // The subscriber runs synchronously. An exception it throws goes to the catch in
                // _connection_MessageReceived, and the rest of that message is skipped.
                if (OnGenericEventEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnGenericEvent. Message: " + message);
                    OnGenericEventEvent(message);
                    Logger.Instance.WriteLog("OnGenericEvent handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnGenericEvent.");
                }
            }
        }

        /// <summary>
        /// Handler of Terminal State Changed event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandleTerminalStateChanged(XmlNode node)
        {
            if (node != null)
            {
                // Reported as 0 when the node carries no TerminalState element.
                int terminalState = 0;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.TerminalState.ToString())
                    {
                        // Non-numeric text throws, the event is not raised, and the remaining
                        // child nodes of the message are skipped.
                        terminalState = Int32.Parse(childNode.InnerText);
                    }
                }

                if (OnTerminalStateChangedEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnTerminalStateChanged. Terminal state: " + terminalState);
                    OnTerminalStateChangedEvent(terminalState);
                    Logger.Instance.WriteLog("OnTerminalStateChanged handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnTerminalStateChanged.");
                }
            }
        }

        /// <summary>
        /// Handler of Print Generic Receipt event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandlePrintGenericReceipt(XmlNode node)
        {
            if (node != null)
            {
                // Empty when the node carries no ReceiptData element.
                string receiptData = string.Empty;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.ReceiptData.ToString())
                    {
                        receiptData = childNode.InnerText;
                    }
                }

                if (OnPrintGenericReceiptEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnPrintGenericReceipt. Receipt data: " + receiptData);
                    OnPrintGenericReceiptEvent(receiptData);
                    Logger.Instance.WriteLog("OnPrintGenericReceipt handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnPrintGenericReceipt.");
                }
            }
        }

        /// <summary>
        /// Handler of Got Input event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandleGotInput(XmlNode node)
        {
            if (node != null)
            {
                // The Result text is passed as it is and boxed into the object parameter.
                string result = string.Empty;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.Result.ToString())
                    {
                        result = childNode.InnerText;
                    }
                }

                if (OnGotInputEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnGotInput. Result: " + result);
                    OnGotInputEvent(result);
                    Logger.Instance.WriteLog("OnGotInput handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnGotInput.");
                }
            }
        }

        /// <summary>
        /// Handler of Mg Stripe Readen event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandleMgStripeRead(XmlNode node)
        {
            if (node != null)
            {
                // Empty when the Track2 element is missing.
                string track2 = string.Empty;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.Track2.ToString())
                    {
                        track2 = childNode.InnerText;
                    }
                }

                if (OnMgStripeReadenEvent != null)
                {
                    // The track data is left out of this log line, while the receipt handlers log
                    // their full receipt text.
                    Logger.Instance.WriteLog("Firing OnMgStripeReaden.");
                    OnMgStripeReadenEvent(track2);
                    Logger.Instance.WriteLog("OnMgStripeReaden handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnMgStripeReaden.");
                }
            }
        }

        /// <summary>
        /// Handler of Refund Request event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private string HandleRefundRequest(XmlNode node)
        {
            // The event node is not read: only the subscriber's answer goes into the reply. With
            // no subscriber, both flags stay false.
            bool refundAccepted = false;
            bool fullRefund = false;

            if (OnRefundRequestEvent != null)
            {
                Logger.Instance.WriteLog("Firing OnRefundRequest.");
                OnRefundRequestEvent(ref refundAccepted, ref fullRefund);
                Logger.Instance.WriteLog("OnRefundRequest handled. Refund accepted: " + refundAccepted + ", Full refund: " + fullRefund);
            }
            else
            {
                Logger.Instance.WriteLog("No registered listeners for OnRefundRequest.");
            }

            // Written as "True" or "False" through bool.ToString.
            Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string> { 
                { LumoParameter.RefundAccepted, refundAccepted.ToString() }, 
                { LumoParameter.FullRefund, fullRefund.ToString() } 
            };

            // Unlike most other answer handlers, this returns a message even when node is null.
            return XmlFormatter.GetEventMessage(LumoEvent.RefundRequest, parameters);
        }

        /// <summary>
        /// Handler of Print Transmission Receipt event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandlePrintTransmissionReceipt(XmlNode node)
        {
            if (node != null)
            {
                string receiptData = string.Empty;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.ReceiptData.ToString())
                    {
                        receiptData = childNode.InnerText;
                    }
                }

                if (OnPrintTransmissionReceiptEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnPrintTransmissionReceipt. Receipt data: " + receiptData);
                    OnPrintTransmissionReceiptEvent(receiptData);
                    Logger.Instance.WriteLog("OnPrintTransmissionReceipt handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnPrintTransmissionReceipt.");
                }
            }
        }

        /// <summary>
        /// Handler of Manual Authorization Request event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private string HandleManualAuthorizationRequest(XmlNode node)
        {
            // Stays empty when node is null, and that empty string is what the caller then passes
            // to SendMessage.
            string response = string.Empty;

            if (node != null)
            {
                string merchantId = string.Empty;
                string pan = string.Empty;
                string amount = string.Empty;
                string phoneNumber = string.Empty;
                // Stays empty when no one subscribes, so an empty code is sent.
                string authorizationCode = string.Empty;

                // Unknown child elements are ignored, and a repeated element overwrites the
                // previous value.
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.MerchantID.ToString())
                    {
                        merchantId = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.PAN.ToString())
                    {
                        pan = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.Amount.ToString())
                    {
                        amount = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.PhoneNumber.ToString())
                    {
                        phoneNumber = childNode.InnerText;
                    }
                }

                if (OnManualAuthorizationRequestEvent != null)
                {
                    // The PAN is passed to subscribers but left out of this log line.
                    Logger.Instance.WriteLog("Firing OnManualAuthorizationRequest. Merchand ID: " + merchantId + ", Amount: " + amount + ", Phone number: " + phoneNumber);
                    OnManualAuthorizationRequestEvent(merchantId, pan, amount, phoneNumber, ref authorizationCode);
                    Logger.Instance.WriteLog("OnManualAuthorizationRequest handled. Authorization code: " + authorizationCode);
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnManualAuthorizationRequest.");
                }

                Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string> { { LumoParameter.AuthorizationCode, authorizationCode } };
                response = XmlFormatter.GetEventMessage(LumoEvent.ManualAuthorization, parameters);
            }

            return response;
        }

        /// <summary>
        /// Handler of Hot Card Action event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private string HandleHotCardAction(XmlNode node)
        {
            string response = string.Empty;

            if (node != null)
            {
                int actionCode = 0;
                string instructions = string.Empty;
                string question = string.Empty;
                // Sent as "0" when no subscriber changes it.
                int result = 0;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.ActionCode.ToString())
                    {
                        // A non-numeric ActionCode throws, so no answer is sent for this event.
                        actionCode = Int32.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.Instructions.ToString())
                    {
                        instructions = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.Question.ToString())
                    {
                        question = childNode.InnerText;
                    }
                }

                if (OnHotCardActionEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnHotCardAction. Action code: " + actionCode + ", Instructions: " +
                        instructions + ", Question: " + question);
                    OnHotCardActionEvent(actionCode, instructions, question, ref result);
                    Logger.Instance.WriteLog("OnHotCardAction handled. Result: " + result);
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnHotCardAction.");
                }

                Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string> { { LumoParameter.Result, result.ToString() } };
                response = XmlFormatter.GetEventMessage(LumoEvent.HotCardAction, parameters);
            }

            return response;
        }

        /// <summary>
        /// Handler of Is Card Present event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private string HandleIsCardPresent(XmlNode node)
        {
            string response = string.Empty;

            if (node != null)
            {
                // Nothing is read from the node; the answer comes only from the subscribers, or
                // false.
                bool result = false;

                if (OnIsCardPresentEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnIsCardPresent.");
                    OnIsCardPresentEvent(ref result);
                    Logger.Instance.WriteLog("OnIsCardPresent handled. Result: " + result);
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnIsCardPresent.");
                }

                Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string> { { LumoParameter.Result, result.ToString() } };
                // The answer reuses the IsCardPresent event name, with a single Result parameter.
                response = XmlFormatter.GetEventMessage(LumoEvent.IsCardPresent, parameters);
            }

            return response;
        }

        /// <summary>
        /// Handler of Check Signature event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandleCheckSignature(XmlNode node)
        {
            if (node != null)
            {
                // No data is read or sent; this only notifies subscribers.
                if (OnCheckSignatureEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnCheckSignature.");
                    OnCheckSignatureEvent();
                    Logger.Instance.WriteLog("OnCheckSignature handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnCheckSignature.");
                }
            }
        }

        /// <summary>
        /// Handler of Visual Identification event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private string HandleVisualIdentification(XmlNode node)
        {
            string response = string.Empty;

            if (node != null)
            {
                string cardName = string.Empty;
                // Stays false unless a subscriber accepts.
                bool accepted = false;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.CardName.ToString())
                    {
                        cardName = childNode.InnerText;
                    }
                }

                if (OnVisualIdentificationRequestEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnVisualIdentificationRequest. Card name: " + cardName);
                    OnVisualIdentificationRequestEvent(cardName, ref accepted);
                    Logger.Instance.WriteLog("OnVisualIdentificationRequest handled. Accepted: " + accepted);
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnVisualIdentificationRequest.");
                }

                Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string> { { LumoParameter.Accepted, accepted.ToString() } };
                response = XmlFormatter.GetEventMessage(LumoEvent.VisualIdentification, parameters);
            }

            return response;
        }

        /// <summary>
        /// Handler of Check Identity event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandleCheckIdentity(XmlNode node)
        {
            if (node != null)
            {
                // No data is read or sent; this only notifies subscribers.
                if (OnCheckIdentityEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnCheckIdentity.");
                    OnCheckIdentityEvent();
                    Logger.Instance.WriteLog("OnCheckIdentity handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnCheckIdentity.");
                }
            }
        }

        /// <summary>
        /// Handler of Print Transaction Receipt event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandlePrintTransactionReceipt(XmlNode node)
        {
            if (node != null)
            {
                // Reported as 0 when no ReceiptType element is present.
                int receiptType = 0;
                string receiptData = string.Empty;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.ReceiptType.ToString())
                    {
                        receiptType = Int32.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.ReceiptData.ToString())
                    {
                        receiptData = childNode.InnerText;
                    }
                }

                if (OnPrintTransactionReceiptEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnPrintTransactionReceipt. Receipt type: " + receiptType + ", Receipt data: " + receiptData);
                    OnPrintTransactionReceiptEvent(receiptType, receiptData);
                    Logger.Instance.WriteLog("OnPrintTransactionReceipt handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnPrintTransactionReceipt.");
                }
            }
        }

        /// <summary>
        /// Handler of Transaction Finished event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandleTransactionFinished(XmlNode node)
        {
            if (node != null)
            {
                byte statusCode = 0;
                int result = 0;
                string transactionReceiverAN = string.Empty;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.StatusCode.ToString())
                    {
                        // Byte.Parse allows 0 to 255; a larger value throws OverflowException and
                        // the event is not raised.
                        statusCode = Byte.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.Result.ToString())
                    {
                        // Missing elements keep their defaults: 0, 0 and an empty string.
                        result = Int32.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.TransactionReceiverAN.ToString())
                    {
                        transactionReceiverAN = childNode.InnerText;
                    }
                }

                if (OnTransactionFinishedEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnTransactionFinished. Status code: " + statusCode + ", Result: " + result +
                        ", Transaction receiver AN: " + transactionReceiverAN);
                    OnTransactionFinishedEvent(statusCode, result, transactionReceiverAN);
                    Logger.Instance.WriteLog("OnTransactionFinished handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnTransactionFinished.");
                }
            }
        }

        /// <summary>
        /// Handler of Bypass PIN Request event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private string HandleBypassPINRequest(XmlNode node)
        {
            // The node is not read; with no subscriber the reply refuses the bypass.
            bool bypassAccepted = false;

            if (OnBypassPINRequestEvent != null)
            {
                Logger.Instance.WriteLog("Firing OnBypassPINRequest.");
                OnBypassPINRequestEvent(ref bypassAccepted);
                Logger.Instance.WriteLog("OnBypassPINRequest handled. Bypass accepted: " + bypassAccepted);
            }
            else
            {
                Logger.Instance.WriteLog("No registered listeners for OnBypassPINRequest.");
            }

            // Sent as "True" or "False" under the BypassAccepted parameter.
            Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string> { { LumoParameter.BypassAccepted, bypassAccepted.ToString() } };
            return XmlFormatter.GetEventMessage(LumoEvent.BypassPINRequest, parameters);
        }

        /// <summary>
        /// Handler of Transaction State Changed event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandleTransactionStateChanged(XmlNode node)
        {
            if (node != null)
            {
                // Each value keeps its default when its element is missing; only the elements
                // present are parsed.
                int transactionType = 0;
                int amount = 0;
                string archiveId = string.Empty;
                int result = 0;
                int inputType = 0;
                string tvr = string.Empty;
                string tsi = string.Empty;
                byte state = 0;
                string transactionReceiverAN = string.Empty;
                bool checkIdentity = false;
                string issuerCountryCode = string.Empty;
                string transactionSyncId = string.Empty;
                
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.TransactionType.ToString())
                    {
                        transactionType = Int32.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.Sum.ToString())
                    {
                        // The Sum element supplies the event's amount argument.
                        amount = Int32.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.ArchiveID.ToString())
                    {
                        archiveId = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.Result.ToString())
                    {
                        result = Int32.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.InputType.ToString())
                    {
                        inputType = Int32.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.TVR.ToString())
                    {
                        tvr = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.TSI.ToString())
                    {
                        tsi = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.State.ToString())
                    {
                        // Byte.Parse, so a State above 255 throws and the whole event is dropped.
                        state = Byte.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.TransactionReceiverAN.ToString())
                    {
                        transactionReceiverAN = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.CheckIdentity.ToString())
                    {
                        // Boolean.Parse, so only "true" or "false" in any case is accepted.
                        checkIdentity = Boolean.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.IssuerCountryCode.ToString())
                    {
                        // Kept as text, with no int parsing as the property does.
                        issuerCountryCode = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.TransactionSyncID.ToString())
                    {
                        transactionSyncId = childNode.InnerText;
                    }
                }

                if (OnTransactionStateChangedEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnTransactionStateChanged. Transaction type: " + transactionType + ", Amount: " + amount +
                        ", ArchiveID: " + archiveId + ", Result: " + result + ", Input type: " + inputType + ", TVR: " + tvr +
                        ", TSI: " + tsi + ", State: " + state + ", Transaction receiver AN: " + transactionReceiverAN +
                        ", Check identity: " + checkIdentity + ", Issuer country code: " + issuerCountryCode + ", Transaction sync ID: " + transactionSyncId);
                    // All twelve values are passed in one call. A subscriber's exception goes to
                    // the receive handler's catch.
                    OnTransactionStateChangedEvent(transactionType, amount, archiveId, result, inputType, tvr, tsi, state, transactionReceiverAN,
                        checkIdentity, issuerCountryCode, transactionSyncId);
                    Logger.Instance.WriteLog("OnTransactionStateChanged handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnTransactionStateChanged.");
                }
            }
        }

        /// <summary>
        /// Handler of Bonus Information Readen event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandleBonusInformationReaden(XmlNode node)
        {
            // Numeric fields parse with Int32.Parse; text fields default to an empty string.
            if (node != null)
            {
                string pan = string.Empty;
                int bonusType = 0;
                string settlementInfo = string.Empty;
                string customerSegment = string.Empty;
                string validity = string.Empty;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.PAN.ToString())
                    {
                        pan = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.BonusType.ToString())
                    {
                        bonusType = Int32.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.SettlementInfo.ToString())
                    {
                        settlementInfo = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.CustomerSegment.ToString())
                    {
                        customerSegment = childNode.InnerText;
                    }
                    else if (childNode.Name == LumoParameter.Validity.ToString())
                    {
                        validity = childNode.InnerText;
                    }
                }

                if (OnBonusInformationReadenEvent != null)
                {
                    // The PAN is left out of this log line but is passed to subscribers.
                    Logger.Instance.WriteLog("Firing OnBonusInformationReaden. Bonus type: " + bonusType +
                        ", Settlement info: " + settlementInfo + ", Customer segment: " + customerSegment +
                        ", Validity: " + validity);
                    OnBonusInformationReadenEvent(pan, bonusType, settlementInfo, customerSegment, validity);
                    Logger.Instance.WriteLog("OnBonusInformationReaden handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnBonusInformationReaden.");
                }
            }
        }

        /// <summary>
        /// Handler of Status Update event.
        /// </summary>
        /// <param name="node">Node containing the event data</param>
        private void HandleStatusUpdate(XmlNode node)
        {
            if (node != null)
            {
                // StatusCode defaults to 0 and StatusInfo to an empty string.
                int statusCode = 0;
                string statusInfo = string.Empty;

                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == LumoParameter.StatusCode.ToString())
                    {
                        // Non-numeric text throws, and the event is not raised.
                        statusCode = Int32.Parse(childNode.InnerText);
                    }
                    else if (childNode.Name == LumoParameter.StatusInfo.ToString())
                    {
                        statusInfo = childNode.InnerText;
                    }
                }

                if (OnStatusUpdateReceivedEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnStatusUpdateReceived. Status code: " + statusCode + ", Status info: " + statusInfo);
                    OnStatusUpdateReceivedEvent(statusCode, statusInfo);
                    Logger.Instance.WriteLog("OnStatusUpdateReceived handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnStatusUpdateReceived.");
                }
            }
        }

        /// <summary>
        /// Returns the text of the first child element named after the parameter, or an empty
        /// string when there is none or node is null. Callers that parse numbers or bools turn that
        /// empty string into an exception.
        /// </summary>
        private string GetParameterValue(LumoParameter parameter, XmlNode node)
        {
            string ret = string.Empty;
            if (node != null)
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == parameter.ToString())
                    {
                        ret = childNode.InnerText;

                        // Stops at the first match, unlike the event handlers, whose loops let a
                        // later duplicate win.
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Sends a Get request and blocks until its reply signals _replyReceived. The cached
        /// field is filled by _connection_MessageReceived. Throws if not initialized, not
        /// connected, on a 10-second timeout, or when the reply's value cannot be read.
        /// </summary>
        private void GetProperty(LumoProperty property)
        {
            // Order: build the message, arm the reply signal, connect if auto-connect is on, send,
            // wait, then check for a recorded error.
            Logger.Instance.WriteLog("Getting property: " + property);

            if (_connection != null)
            {
                string getMessage = XmlFormatter.GetGetPropertyMessage(property);
                // The key is "Get" plus the property name, the same text the receive handler
                // matches, for example "GetAmount".
                AutoResetEvent reply = ExpectReply("Get" + property);

                // Short-circuit: when auto-connect is off, Connect is not called and the current
                // connection is used.
                if (_socketAutoConnect == false || _connection.Connect())
                {
                    if (_connection.SendMessage(getMessage))
                    {
                        Logger.Instance.WriteLog("Message send: " + getMessage);

                        // Waits at most _messageTimeout, 10000 ms. If the reply comes later, it
                        // still updates the cache field, and the next request of this name resets
                        // the signal.
                        bool messageReceived = reply.WaitOne(_messageTimeout);
                        if (!messageReceived)
                        {
                            Logger.Instance.WriteLog("Timeout expired while waiting response from Lumo!");
                            throw new Exception("Timeout expired while waiting response from Lumo!");
                        }
                        // Throws if the reply was received but its Result could not be parsed.
                        CheckReply("Get" + property);
                    }
                    else
                    {
                        Logger.Instance.WriteLog("Not connected to Lumo!");
                        throw new Exception("Not connected to Lumo!");
                    }
                }
                else
                {
                    Logger.Instance.WriteLog("Not connected to Lumo!");
                    throw new Exception("Not connected to Lumo!");
                }
            }
            else
            {
                Logger.Instance.WriteLog("LumoAPI not initialized!");
                throw new Exception("LumoAPI not initialized!");
            }
        }

        /// <summary>
        /// Fire-and-forget: the message is sent and no reply is awaited, so a rejected value shows
        /// up only through a later getter or event.
        /// </summary>
        private void SetProperty(LumoProperty property, object value)
        {
            Logger.Instance.WriteLog("Setting property: " + property + " = " + value);

            if (_connection != null)
            {
                // value is passed as an object; how bools and ints are written is left to
                // XmlFormatter.
                string setMessage = XmlFormatter.GetSetPropertyMessage(property, value);

                // As in GetProperty, Connect is tried only in auto-connect mode.
                if (_socketAutoConnect == false || _connection.Connect())
                {
                    if (_connection.SendMessage(setMessage))
                    {
                        Logger.Instance.WriteLog("Message send: " + setMessage);
                    }
                    else
                    {
                        Logger.Instance.WriteLog("Not connected to Lumo!");
                        throw new Exception("Not connected to Lumo!");
                    }
                }
                else
                {
                    Logger.Instance.WriteLog("Not connected to Lumo!");
                    throw new Exception("Not connected to Lumo!");
                }
            }
            else
            {
                Logger.Instance.WriteLog("LumoAPI not initialized!");
                throw new Exception("LumoAPI not initialized!");
            }
        }

        /// <summary>
        /// Sends a method call and waits for the reply that stores the result field. Unlike
        /// GetProperty, this wait has no timeout while the connection stays open.
        /// </summary>
        private void CallMethod(LumoMethod method, Dictionary<LumoParameter, string> parameters)
        {
            // Builds a log text such as "TransactionType = 1" or "BonusPAN = ***, BonusType = 2",
            // with pairs joined by ", ".
            string parameterString = string.Empty;
            if (parameters != null)
            {
                foreach (KeyValuePair<LumoParameter, string> parameter in parameters)
                {
                    if (!string.IsNullOrEmpty(parameterString))
                    {
                        parameterString += ", ";
                    }
                    // Only BonusPAN is masked; every other parameter value is logged as is.
                    parameterString += parameter.Key + " = " + (parameter.Key == LumoParameter.BonusPAN ? "***" : parameter.Value);
                }
            }

            Logger.Instance.WriteLog("Calling method: " + method + ". Parameters: " + parameterString);

            // Send method message.
            if (_connection != null)
            {
                // The full parameters, BonusPAN unmasked, go into the message.
                string methodMessage = XmlFormatter.GetMethodMessage(method, parameters);
                // Keyed by the plain method name, matching the method-result branches of the
                // receive handler.
                AutoResetEvent reply = ExpectReply(method.ToString());

                if (_socketAutoConnect == false || _connection.Connect())
                {
                    if (_connection.SendMessage(methodMessage))
                    {
                        // Only the method name is logged here, not the message text that
                        // GetProperty and SetProperty log.
                        Logger.Instance.WriteLog("Message send: " + method);

                        // Released by this method's reply. A transaction can take minutes, so
                        // the wait goes on while the connection is open; once it has closed and no
                        // reply came within _messageTimeout, none will come.
                        while (!reply.WaitOne(_messageTimeout))
                        {
                            // Checked only after each full wait of _messageTimeout. If the link
                            // drops three seconds into a wait, the exception comes at the end of
                            // that ten-second wait.
                            if (!_connection.Connected)
                            {
                                Logger.Instance.WriteLog("Connection to Lumo closed while waiting response!");
                                throw new Exception("Connection to Lumo closed while waiting response!");
                            }
                        }
                        // Throws if the reply's Result could not be parsed, so the public method
                        // does not return a stale result.
                        CheckReply(method.ToString());
                    }
                    else
                    {
                        Logger.Instance.WriteLog("Not connected to Lumo!");
                        throw new Exception("Not connected to Lumo!");
                    }
                }
                else
                {
                    Logger.Instance.WriteLog("Not connected to Lumo!");
                    throw new Exception("Not connected to Lumo!");
                }
            }
            else
            {
                // The log text differs from the exception text here; the exception matches the
                // other paths.
                Logger.Instance.WriteLog("Connection to Lumo not initialized!");
                throw new Exception("LumoAPI not initialized!");
            }
        }

        #endregion Private methods
    }
}
