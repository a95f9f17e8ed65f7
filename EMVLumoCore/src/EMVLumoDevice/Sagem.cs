/*
 * Drives a payment terminal over a serial port: public methods build command frames and queue
 * them, and the device's replies come back later as events and read-only properties. PortSender
 * writes queued frames in chunks of up to 1024 bytes and waits for a one-byte reply per chunk.
 * PortListener reads framed replies, checks their CRC and queues them. ResponseParser hands each
 * reply to a parse method that decodes tag fields, updates state and raises events, often queuing
 * an answer. Both queues are 30-slot arrays under lock(this), and two ACK state fields pass
 * control bytes between the listener and whichever thread writes next.
 */
using System;
using System.Collections;
using System.IO.Ports;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.IO;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoAPI;

namespace fi.zenleren.EMVLumoDevice
{
    /// <summary>
    /// One instance serves one terminal link. Only the two-argument constructor starts worker
    /// threads. Every public command method returns as soon as its frame is queued, so a property
    /// such as TerminalState or DeviceDate keeps its old or reset value until the matching reply
    /// has passed through the parser thread. Callers that need an answer must wait for the event or
    /// poll the property, not read it right after the call.
    /// </summary>
    public class Sagem : System.IDisposable
    {
        /// <summary>
        /// Negative members describe local communication outcomes, while the small positive ones
        /// are status values carried by a received frame. PortListener compares a response's status
        /// with RESPONSE_ASYNC_OK to decide whether to queue it. ParseReply compares it with
        /// RESPONSE_NOK_LAST for PIN bypass. GetSagemResponse sets CommDataError or CommNoData on a
        /// response that could not be read, and SendCommand starts its result at CommNoData before
        /// the queue attempt replaces it.
        /// </summary>
        public enum SagemStatus
        {
            UnknownError            = -39321,

            CommDataError           = -4,
            CommNoData              = -3,
            CommPortNotOpen         = -2,
            CommNotInitialized      = -1,

            REQUEST                 = 0x01,
            RESPONSE_OK_LAST        = 0x02,
            RESPONSE_NOK_LAST       = 0x03,
            RESPONSE_ASYNC_OK       = 0x04
        }

        public event ErrorMessageEventHandler HasErrorMessage;
        /// <summary>
        /// Every error path in this class reports through here, on whichever thread met the error:
        /// the listener, sender, parser or keep-alive thread, the connection watcher, or a caller
        /// of a public method. With no subscriber, the text goes to the debugging helper marked as
        /// unhandled, so it is not dropped. A subscriber must expect calls from several threads at
        /// once and must not assume it runs on a user-interface thread.
        /// </summary>
        void OnErrors(string functionName, string errorMessage)
        {
            if (HasErrorMessage != null)
            {
                HasErrorMessage("Sagem", functionName, errorMessage);
            }
            else
            {
                EMVLumoUtil.Debugging.BreakHere("Sagem", functionName, "[Event not handled] " + errorMessage);
            }
        }

        /// <summary>
        /// Each worker thread pairs with a bool that its loop tests on every pass. Clearing the
        /// flag ends the loop after the current pass and one sleep, and the thread then aborts
        /// itself. Dispose does not rely on the flags and aborts the threads directly. The flags
        /// are plain fields without a lock, so a change is noticed on a later pass rather than at a
        /// fixed moment.
        /// </summary>
        System.Threading.Thread m_ListenThread;
        bool m_ListeningEnabled;
        System.Threading.Thread m_ResponseParserThread;
        bool m_ResponseParsingEnabled;
        System.Threading.Thread m_SenderThread;
        bool m_SendingEnabled;
        /// <summary>
        /// Number of frames waiting in m_SendArrays. Slots 0 to count-1 are in use, and slot 0 is
        /// the oldest and the one being written. SendDataToPort appends, and PortSender shifts the
        /// array down after a successful send, both under lock(this), so the order in which frames
        /// were queued is the order in which they go out.
        /// </summary>
        int m_SendMessages;
        /// <summary>
        /// Number of parsed responses waiting in m_ReceivedArray, with slot 0 the oldest.
        /// PortListener appends through AddReceivedMessageToArray, and ResponseParser removes slot
        /// 0 after parsing it, so responses are handled strictly in arrival order, one at a time.
        /// </summary>
        int m_ReceivedMessages;
        SerialPort m_Port;
        /// <summary>
        /// The identity fields here stay null until a terminal-properties reply is parsed. m_DevSN
        /// can also be filled from the serial number inside a forwarded HTTP request, and the log
        /// file written for the device's log upload is named after it, so logs received before
        /// either source has supplied it go to a file named by the extension alone.
        /// </summary>
        string m_DevSN;
        string m_DevVersion;
        string m_MerchantID;
        string m_POSID;
        string m_TerminalID;
        /// <summary>
        /// Serial traffic logger. It is used without a null check in both the send path and the
        /// receive path, so it must be set before the first frame moves in either direction;
        /// otherwise the first send or receive throws into that path's catch.
        /// </summary>
        EMVLumoUtil.EldLogger m_Logger;
        /// <summary>
        /// Formatted text and raw tag lists of the last merchant and customer receipts. They start
        /// null, are emptied whenever a transaction or bonus transaction is about to be queued, and
        /// are refilled by ParseTransactionReceipt. Reading them before the receipt message arrives
        /// therefore gives an empty string for the current transaction.
        /// </summary>
        string m_ReceiptTagsCustomer;
        string m_ReceiptDataCustomer;
        string m_ReceiptTagsMerchant;
        string m_ReceiptDataMerchant;
        /// <summary>
        /// Track 2 text of the last stripe read. ParseMgStripeData clears it before decoding, so
        /// after a read whose reply has no track tag it is empty rather than still holding the
        /// previous card's value.
        /// </summary>
        string m_MagneticStripeTrack2;
        bool m_HTTPProxyAuthentication;
        bool m_MerchantInformationOnCustomerReceipt;
        /// <summary>
        /// Set when a transaction command is queued, and cleared by a Complete or
        /// ForceOnlineReversal state and by any port state change. SendHTTPRequest uses it to pick
        /// which of the two fixed replies to return when a forwarded request cannot be made or
        /// fails.
        /// </summary>
        bool m_RunningTransaction;
        /// <summary>
        /// m_Cancelled records that the application asked to cancel this transaction and blocks the
        /// automatic restart of a prepared transaction; only a new StartTransaction or
        /// StartTransactionH clears it. m_TryToCancel means a cancel is still owed to the device
        /// because queuing it failed. The prompt handlers and TransactionStateChanged try again,
        /// and Complete or ForceOnlineReversal drops the pending cancel.
        /// </summary>
        bool m_Cancelled;
        bool m_TryToCancel;
        /// <summary>
        /// Latched once a transaction status carries the check-identity flag, so CheckIdentity is
        /// raised only for the first such status of a transaction, while every later state event
        /// still reports true. StartTransaction and StartTransactionH reset it.
        /// </summary>
        bool m_CheckIdentity;
        bool m_SlowSendMode;
        /// <summary>
        /// One-shot flag set by ParseContinueStartup when the application id is 1. The next idle
        /// message clears it and requests terminal properties instead of reporting the idle state,
        /// so that first idle is never seen by OnTerminalStateChanged.
        /// </summary>
        bool m_WaitForIdleOnStartup;
        /// <summary>
        /// Texts handed to the restart of a prepared transaction. Only the CurrentChangeableTexts
        /// property writes this field; the ct argument of StartTransaction is not copied here, so a
        /// restart uses whatever was last set through the property.
        /// </summary>
        ChangeableTexts m_ChangeableTexts;
        /// <summary>
        /// m_SerTxAck holds the control byte the device sent back for the chunk being written.
        /// ReadAck stores it, and SendActuallyDataToPort reads it and then sets it to 0. m_SerRxAck
        /// holds the byte this side owes the device for a received chunk or frame, kept until the
        /// next writer thread sends it.
        /// </summary>
        SerialAckChars m_SerTxAck;
        SerialAckChars m_SerRxAck;
        /// <summary>
        /// Header position of the frame being received. ReadAck and GetSagemResponse share it, and
        /// both run only on the listener thread, so it needs no lock. The CRC loop also borrows it
        /// as a byte cursor and sets it back to 0 afterwards.
        /// </summary>
        int m_rxIndex;
        /// <summary>
        /// Set by ParseBonusInformation when the bonus reply carries tag 7, and reset at the start
        /// of each bonus read. Together with the bonus read state it decides whether a prepared
        /// transaction that ends in ForceOnlineReversal is started again.
        /// </summary>
        bool m_BonusReadFromChip;
        /// <summary>
        /// Set from terminal properties tag 0A and reset to false at the start of every properties
        /// parse, so it reflects the latest reply only.
        /// </summary>
        bool m_QuasiCashTerminal;
        /// <summary>
        /// ReceiptLayout 1 narrows formatted receipts to 32 columns, and any other value gives 38.
        /// The value only affects receipts formatted after it is set.
        /// </summary>
        int m_ReceiptLayout;
        PortConnectionHandler m_PortConnectionHandler;

        /// <summary>
        /// Both queues hold 30 entries. A full send queue makes SendDataToPort refuse the frame, so
        /// SendCommand and every public command method return false. A full receive queue drops the
        /// parsed response with an error, and that reply is never handled.
        /// </summary>
        byte[][] m_SendArrays = new byte[30][];
        SagemResponse[] m_ReceivedArray = new SagemResponse[30];
        /// <summary>
        /// Default model text until terminal properties are parsed. That parse first sets it to
        /// "None" and finally replaces it with model, a tab and version.
        /// </summary>
        string m_DevModel = "ML30";
        string m_DLFDownloadAddress = "";
        string m_TransactionSyncID = "";
        /// <summary>
        /// Several fields start at -1 or an empty string to mean no value received yet.
        /// GetTerminalState resets m_TerminalState to -1 and ParseMgStripeData resets the whitelist
        /// to -1, so a caller can poll for the reply by waiting until the value changes.
        /// </summary>
        int m_MagneticStripeWhiteList = -1;
        string m_LastError = "";
        /// <summary>
        /// Result of the last transaction that reached Complete, starting at -1. Other states,
        /// including ForceOnlineReversal, leave it unchanged.
        /// </summary>
        int m_TransactionResult = -1;
        string m_DateTime = "";
        /// <summary>
        /// Timeout in milliseconds for a forwarded HTTP request, 13 s by default. While the request
        /// waits, keep-alive frames go to the device every 5 s, so a full 13 s wait sends two of
        /// them.
        /// </summary>
        int m_HTTPTimeout = 13000;
        int m_TerminalState = -1;
        bool m_MerchantInformationOnMerchantReceipt = true;
        /// <summary>
        /// Failure codes reported by the device, keyed 0, 1, 2 in arrival order. Transaction status
        /// and bonus transaction messages add to it. It is cleared only when a transaction or bonus
        /// transaction command is queued successfully, so codes from the previous transaction
        /// survive a refused queue attempt.
        /// </summary>
        Hashtable m_FailureCodes = new Hashtable();
        /// <summary>
        /// When false, forwarded HTTP requests are answered at once with a fixed reply and no
        /// network call is made.
        /// </summary>
        bool m_OnlineAvailable = true;
        /// <summary>
        /// Masked PAN from transaction status tag 14 or from the last merchant receipt. Both
        /// writers overwrite it, so its value depends on which of those messages was handled last.
        /// </summary>
        string m_PAN = "";
        int m_TransactionState = -1;
        string m_LastTransactionCurrency = "";
        /// <summary>
        /// Set from the ReadBonus argument of StartTransaction, and to AlreadyRead by a bonus read
        /// that returned a PAN. The prepared-transaction restart sets it back to DontRead before
        /// queuing the new transaction.
        /// </summary>
        ReadBonusState m_BonusInformationState = ReadBonusState.DontRead;
        /// <summary>
        /// Both ACK channels start idle. The transmit side goes Pending when a chunk is written and
        /// Ready when ReadAck receives a reply byte; SendActuallyDataToPort then returns it to
        /// NoAck.
        /// </summary>
        SerialStates m_SerTxState = SerialStates.SerialChannelNoAck;
        SerialStates m_SerRxState = SerialStates.SerialChannelNoAck;
        /// <summary>
        /// Holds the seven header bytes of the frame being received. ReadAck can store the first
        /// byte, GetSagemResponse fills the rest, and the same array is reused for every frame and
        /// handed to each response as its header.
        /// </summary>
        byte[] m_rxMsgFrame = new byte[7];
        /// <summary>
        /// Results of the last batch send, keyed Result, Unsent, Lock and Report. The idle state
        /// replaces the table with a new one rather than clearing it, so a reference taken earlier
        /// keeps the older results.
        /// </summary>
        Hashtable m_SendTransmissionHT = new Hashtable();

        /// <summary>
        /// Handlers receive a Hashtable. The previous-payment parameter and receipt replies put a
        /// ResponseType key in it, while a tip amount found in a transaction status is sent as a
        /// table holding only TipAmount, so a handler must check which keys are present.
        /// </summary>
        public delegate void ResponseToAPIEventHandler(Hashtable Data);
        public event ResponseToAPIEventHandler OnResponseToAPI;

        /// <summary>
        /// Creates an instance with no port and no threads. Commands can still be queued, but
        /// nothing is sent or received, because no worker thread exists to do it.
        /// </summary>
        public Sagem()
        {
        }

        /// <summary>
        /// Only looks up the first matching port name. No threads are started, so this instance is
        /// not usable for communication.
        /// </summary>
        public Sagem(out string AutoUSBPort)
        {
            PortConnectionHandler ph = new PortConnectionHandler();
            ph.HasErrorMessage += this.HasErrorMessage;
            AutoUSBPort = ph.GetFirstSagemPort();
            ph = null;
        }

        /// <summary>
        /// Starts the listener, sender and parser threads before the port is assigned. Until
        /// CommPort is set they only see a null port and idle.
        /// </summary>
        public Sagem(ref SerialPort CommunicationPort, ref EMVLumoUtil.EldLogger Logger)
        {
            // Neither ref argument is reassigned here, so the caller's variables are left as they
            // were; only the logger and port references are stored.
            m_Logger = Logger;

            m_ListenThread = new Thread(new ThreadStart(PortListener));
            m_ListenThread.Name = "SagemPortListenerThread";
            // Each enable flag is set before Start, because a loop that saw false on its first
            // test would end at once and abort its own thread.
            m_ListeningEnabled = true;
            m_ListenThread.Start();

            m_SenderThread = new Thread(new ThreadStart(PortSender));
            m_SenderThread.Name = "SagemPortSenderThread";
            m_SendingEnabled = true;
            m_SenderThread.Start();

            m_ResponseParserThread = new Thread(new ThreadStart(ResponseParser));
            m_ResponseParserThread.Name = "SagemResponseParserThread";
            m_ResponseParsingEnabled = true;
            m_ResponseParserThread.Start();

            // The setter also sets ReceivedBytesThreshold to 1.
            CommPort = CommunicationPort;

            // The connection watcher is only created when a port was given.
            // RemovePortConnectionEvent and AddPortConnectionEvent test for the watcher, since a
            // port assigned later through CommPort gets none.
            if (m_Port != null)
            {
                // The watcher follows the port by name and reports link changes through
                // pch_PortStateChangeReceived, on its own thread. Dispose stops it, and restart
                // messages detach and reattach its handler.
                m_PortConnectionHandler = new PortConnectionHandler();
                m_PortConnectionHandler.HasErrorMessage += this.HasErrorMessage;
                m_PortConnectionHandler.PortStateChangeReceived += new PortConnectionHandler.PortStateChangedHandler(pch_PortStateChangeReceived);
                m_PortConnectionHandler.PortName = m_Port.PortName;
                m_PortConnectionHandler.Start();
            }
        }

        /// <summary>
        /// Detaches the port-state handler first, so a disconnect raised during shutdown does not
        /// reach the threads being stopped.
        /// </summary>
        public void Dispose()
        {
            RemovePortConnectionEvent();
            if (m_PortConnectionHandler != null)
            {
                m_PortConnectionHandler.Stop();
            }

            // Each worker thread is aborted, not joined. The enabled flags are cleared afterwards,
            // so they only matter if an abort does not take effect.
            if (m_ListenThread != null)
            {
                m_ListenThread.Abort();
                m_ListeningEnabled = false;
                m_ListenThread = null;
            }
            if (m_SenderThread != null)
            {
                m_SenderThread.Abort();
                m_SendingEnabled = false;
                m_SenderThread = null;
            }
            if (m_ResponseParserThread != null)
            {
                m_ResponseParserThread.Abort();
                m_ResponseParsingEnabled = false;
                m_ResponseParserThread = null;
            }
            // A forwarded HTTP request that is still in progress has its keep-alive thread aborted
            // as well, so it stops queuing keep-alive frames.
            if (m_FramedHttpRequestKeepAliveThread != null)
            {
                m_FramedHttpRequestKeepAliveThread.Abort();
                m_FramedHttpRequestKeepAliveThread = null;
            }
        }

        /// <summary>
        /// A disconnect clears the running-transaction flag, reports closure and terminal state 1,
        /// then closes the port. A reconnect only reports the port as ready.
        /// </summary>
        private void pch_PortStateChangeReceived(Boolean Disconnected)
        {
            try
            {
                // The running flag is cleared on both connect and disconnect. After either, a
                // forwarded HTTP request that fails gets the generic fixed reply, and
                // TransactionResult keeps its previous value.
                m_RunningTransaction = false;
                if (Disconnected)
                {
                    // The order is status update, closure, terminal state 1, then Close, so every
                    // handler runs before the port object is closed. Any exception in that
                    // sequence is caught below, and the steps after it are skipped.
                    StatusUpdateReceived((int)StatusCode.ConnStateDisconnected, "Port disconnected.");
                    CommClosed();
                    TerminalStateChanged(1);
                    if (m_Port != null)
                    {
                        // Once closed, BytesAvailable and the read and write helpers see a closed
                        // port and do nothing, so the listener and sender idle until the port is
                        // open again.
                        m_Port.Close();
                    }
                }
                else
                {
                    StatusUpdateReceived((int)StatusCode.ConnStateReady, "Port connected.");
                    // Nothing here reopens the port; after a reconnect it stays in whatever state
                    // the CommReturned handlers leave it.
                    CommReturned();
                }
            }
            catch (System.Exception Ex)
            {
                EMVLumoUtil.Debugging.BreakHere("Sagem", "pch_PortStateChangeReceived", Ex.Message);
            }
        }

        public delegate void GotInputHandler(string Result);
        public event GotInputHandler OnGotInput;
        /// <summary>
        /// Each raiser below ends in the same pattern: raise the event when it has subscribers,
        /// otherwise report the missing handler through OnErrors. Raisers with ref arguments leave
        /// the caller's value unchanged when no handler is attached, and the callers send that
        /// default to the device as the answer.
        /// </summary>
        protected virtual void GotInput(string Result)
        {
            if (OnGotInput != null)
            {
                OnGotInput(Result);
            }
            else
            {
                OnErrors("GotInput", "OnGotInput: No handler for event");
            }
        }

        public delegate void BonusInformationReadenHandler(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity);
        public event BonusInformationReadenHandler OnBonusInformationReaden;
        /// <summary>
        /// Raised on the parser thread. After a read, ParseBonusInformation has already updated the
        /// bonus read state and chip flag by the time handlers run, so a handler that starts a
        /// transaction sees the new state.
        /// </summary>
        protected virtual void BonusInformationReaden(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity)
        {
            if (OnBonusInformationReaden != null)
            {
                OnBonusInformationReaden(PAN, BonusType, SettlementInfo, CustomerSegment, Validity);
            }
            else
            {
                OnErrors("BonusInformationReaden", "OnBonusInformationReaden: No handler for event");
            }
        }

        public delegate void FleetcardPinVerificationDoneHandler(string track2, string cardname, int pinresponse, int pintries);
        public event FleetcardPinVerificationDoneHandler OnFleetcardPinVerificationDone;
        /// <summary>
        /// Raised only when the verification reply carried its result tag; pintries stays -1 when
        /// its own tag was missing.
        /// </summary>
        protected virtual void FleetcardPinVerificationDone(string track2, string cardname, int pinresponse, int pintries)
        {
            if (OnFleetcardPinVerificationDone != null)
            {
                OnFleetcardPinVerificationDone(track2, cardname, pinresponse, pintries);
            }
            else
            {
                OnErrors("FleetcardPinVerificationDone", "OnFleetcardPinVerificationDone: No handler for event");
            }
        }

        public delegate void HotCardActionHandler(int ActionCode, string Instructions, string Question, ref int Result);
        public event HotCardActionHandler OnHotCardAction;
        /// <summary>
        /// ParseHotCardAction passes the same variable as ActionCode and as Result, so a handler
        /// that leaves Result alone accepts the card, and any other value refuses it.
        /// </summary>
        protected virtual void HotCardAction(int ActionCode, string Instructions, string Question, ref int Result)
        {
            if (OnHotCardAction != null)
            {
                OnHotCardAction(ActionCode, Instructions, Question, ref Result);
            }
            else
            {
                OnErrors("HotCardAction", "OnHotCardAction: No handler for event");
            }
        }

        public delegate void IsCardPresentHandler(ref bool Result);
        public event IsCardPresentHandler OnIsCardPresent;
        /// <summary>
        /// Runs on the parser thread while the device waits for the answer, so a slow handler
        /// delays the device's next step and every later reply in the queue.
        /// </summary>
        protected virtual void IsCardPresent(ref bool Result)
        {
            if (OnIsCardPresent != null)
            {
                OnIsCardPresent(ref Result);
            }
            else
            {
                OnErrors("IsCardPresent", "OnIsCardPresent: No handler for event");
            }
        }

        public delegate void VisualIdentificationHandler(string CardName, ref bool Accepted);
        public event VisualIdentificationHandler OnVisualIdentification;
        protected virtual void VisualIdentification(string CardName, ref bool Accepted)
        {
            // While a cancel is requested, a visual-identification prompt is answered by trying to
            // cancel, and the handler is not raised. Accepted keeps its default of false, and that
            // is what the caller replies with.
            if (m_TryToCancel)
            {
                bool SentSucceed = InitAndSendSagemCommand(SagemMessage.SagemCommands.CancelTransaction);
                if (SentSucceed)
                {
                    m_TryToCancel = false;
                }
            }
            else if (OnVisualIdentification != null)
            {
                OnVisualIdentification(CardName, ref Accepted);
            }
            else
            {
                OnErrors("VisualIdentification", "OnVisualIdentification: No handler for event");
            }
        }

        public delegate void ManualAuthorizationHandler(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode);
        public event ManualAuthorizationHandler OnManualAuthorization;
        /// <summary>
        /// AuthorizationCode starts empty in ParseManualAuthorization, and leaving it empty refuses
        /// the authorization and leads to a forced-reversal state event.
        /// </summary>
        protected virtual void ManualAuthorization(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode)
        {
            if (OnManualAuthorization != null)
            {
                OnManualAuthorization(MerchantID, PAN, Amount, PhoneNumber, ref AuthorizationCode);
            }
            else
            {
                OnErrors("ManualAuthorization", "OnManualAuthorization: No handler for event");
            }
        }

        public delegate void CheckIdentityHandler();
        public event CheckIdentityHandler OnCheckIdentity;
        /// <summary>
        /// Called from ParseTransactionStatus at most once per transaction, guarded by
        /// m_CheckIdentity, and before the state event of the same message.
        /// </summary>
        protected virtual void CheckIdentity()
        {
            if (OnCheckIdentity != null)
            {
                OnCheckIdentity();
            }
            else
            {
                OnErrors("CheckIdentity", "OnCheckIdentity: No handler for event");
            }
        }

        public delegate void CheckSignatureHandler();
        public event CheckSignatureHandler OnCheckSignature;
        /// <summary>
        /// Raised while a receipt is being formatted, so it fires before the print event for that
        /// same receipt.
        /// </summary>
        protected virtual void CheckSignature()
        {
            if (OnCheckSignature != null)
            {
                OnCheckSignature();
            }
            else
            {
                OnErrors("CheckSignature", "OnCheckSignature: No handler for event");
            }
        }

        public delegate void MgStripeReadenHandler(string Track2);
        public event MgStripeReadenHandler OnMgStripeReaden;
        /// <summary>
        /// An empty Track2 means the device is asking for a stripe read. A non-empty one is a
        /// completed read, already stored in MagneticStripeTrack2 before the event.
        /// </summary>
        protected virtual void MgStripeReaden(string Track2)
        {
            if (OnMgStripeReaden != null)
            {
                OnMgStripeReaden(Track2);
            }
            else
            {
                OnErrors("MgStripeReaden", "OnMgStripeReaden: No handler for event");
            }
        }

        public delegate void PINBypassRequestHandler(ref bool BypassAccepted);
        public event PINBypassRequestHandler OnBypassPINRequest;
        protected virtual void BypassPINRequest(ref bool BypassAccepted)
        {
            // Same cancel rule as VisualIdentification: the bypass request is not shown while a
            // cancel is pending, and BypassAccepted stays false.
            if (m_TryToCancel)
            {
                bool SentSucceed = InitAndSendSagemCommand(SagemMessage.SagemCommands.CancelTransaction);
                if (SentSucceed)
                {
                    m_TryToCancel = false;
                }
            }
            else if (OnBypassPINRequest != null)
            {
                OnBypassPINRequest(ref BypassAccepted);
            }
            else
            {
                OnErrors("BypassPINRequest", "OnBypassPINRequest: No handler for event");
            }
        }

        public delegate void RefundRequestHandler(ref bool RefundAccepted, ref bool FullRefund);
        public event RefundRequestHandler OnRefundRequest;
        protected virtual void RefundRequest(ref bool RefundAccepted, ref bool FullRefund)
        {
            if (OnRefundRequest != null)
            {
                OnRefundRequest(ref RefundAccepted, ref FullRefund);
            }
            else
            {
                OnErrors("RefundRequest", "OnRefundRequest: No handler for event");
            }
        }

        public delegate void TransactionStateEventHandler(int TransactionType, int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID);
        public event TransactionStateEventHandler OnTransactionStateChanged;
        /// <summary>
        /// Records the state, sends any deferred cancel, and updates the running flags before
        /// raising the event. Handlers therefore see m_RunningTransaction already cleared on
        /// Complete or ForceOnlineReversal.
        /// </summary>
        protected virtual void TransactionStateChanged(int TransactionType, int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID)
        {
            // The state is stored before the cancel test, which reads this field rather than the
            // State argument.
            m_TransactionState = State;
            if (m_TryToCancel)
            {
                // A deferred cancel is only sent in these early or idle states. In later states it
                // stays pending until a state from this list arrives or the transaction ends.
                if (m_TransactionState == (int)TransactionStates.Initiated ||
                    m_TransactionState == (int)TransactionStates.ReadingCardData ||
                    m_TransactionState == (int)TransactionStates.EnteringPIN ||
                    m_TransactionState == (int)TransactionStates.LastPINRetryEntered ||
                    m_TransactionState == (int)TransactionStates.LanguageSelection ||
                    m_TransactionState == (int)TransactionStates.None ||
                    m_TransactionState == (int)TransactionStates.TransactionCancelled)
                {
                    bool SentSucceed = InitAndSendSagemCommand(SagemMessage.SagemCommands.CancelTransaction);
                    if (SentSucceed)
                    {
                        m_TryToCancel = false;
                    }
                }
            }
            // ForceOnlineReversal is reported to handlers with Result forced to 1, whatever the
            // device sent.
            if (State == (int)TransactionStates.ForceOnlineReversal)
            {
                Result = 1;
                m_RunningTransaction = false;
                m_TryToCancel = false;
            }
            // Only Complete stores the result in TransactionResult. Other states leave the
            // previous value.
            if (State == (int)TransactionStates.Complete)
            {
                m_TransactionResult = Result;
                m_RunningTransaction = false;
                m_TryToCancel = false;
            }
            // Handlers receive the adjusted Result and run on the parser thread, so a handler that
            // blocks also holds up every later device message.
            if (OnTransactionStateChanged != null)
            {
                OnTransactionStateChanged(TransactionType, Sum, ArchiveID, Result, InputType, TVR, TSI, State, TransactionReceiverAN, CheckIdentity, IssuerCountryCode, TransactionSyncID);
            }
            else
            {
                OnErrors("TransactionStateChanged", "OnTransactionStateChanged: No handler for event");
            }
        }

        public delegate void GenericPrintHandler(string ReceiptData);
        public event GenericPrintHandler OnPrintGenericReceipt;
        /// <summary>
        /// Receives the whole generic print as one string with CRLF line breaks.
        /// </summary>
        protected virtual void PrintGenericReceipt(string ReceiptData)
        {
            if (OnPrintGenericReceipt != null)
            {
                OnPrintGenericReceipt(ReceiptData);
            }
            else
            {
                OnErrors("PrintGenericReceipt", "OnPrintGenericReceipt: No handler for event");
            }
        }

        public delegate void TransactionReceiptHandler(int ReceiptType, string ReceiptData);
        public event TransactionReceiptHandler OnPrintTransactionReceipt;
        /// <summary>
        /// ReceiptType is the ReceiptLanguages value chosen from tag 0062, or 255 when that tag is
        /// missing or holds an unknown value.
        /// </summary>
        protected virtual void PrintTransactionReceipt(int ReceiptType, string ReceiptData)
        {
            if (OnPrintTransactionReceipt != null)
            {
                OnPrintTransactionReceipt(ReceiptType, ReceiptData);
            }
            else
            {
                OnErrors("PrintTransactionReceipt", "OnPrintTransactionReceipt: No handler for event");
            }
        }

        public delegate void RawReceiptHandler(byte[] rcptData);
        public event RawReceiptHandler OnPrintTransmissionReceipt;
        /// <summary>
        /// Receives the receipt bytes unformatted, copied out of the message.
        /// </summary>
        protected virtual void PrintTransmissionReceipt(byte[] ReceiptData)
        {
            if (OnPrintTransmissionReceipt != null)
            {
                OnPrintTransmissionReceipt(ReceiptData);
            }
            else
            {
                OnErrors("PrintTransmissionReceipt", "OnPrintTransmissionReceipt: No handler for event");
            }
        }

        public delegate void StatusUpdateEventHandler(int StatusCode, string StatusInfo);
        public event StatusUpdateEventHandler OnStatusUpdateReceived;
        /// <summary>
        /// Called very often, from the parser, listener, watcher and keep-alive threads, and from
        /// public calls, so a handler must cope with concurrent calls.
        /// </summary>
        protected virtual void StatusUpdateReceived(int StatusCode, string StatusInfo)
        {
            if (OnStatusUpdateReceived != null)
            {
                OnStatusUpdateReceived(StatusCode, StatusInfo);
            }
            else
            {
                OnErrors("StatusUpdateReceived", "OnStatusUpdateReceived: No handler for event");
            }
        }

        public delegate void CommClosedHandler();
        public event CommClosedHandler OnCommClosed;
        /// <summary>
        /// Raised on a disconnect, on restart messages, and when the listener or sender gets an
        /// exception while checking the port; the latter can repeat every 10 ms for as long as the
        /// exception keeps occurring.
        /// </summary>
        protected virtual void CommClosed()
        {
            if (OnCommClosed != null)
            {
                OnCommClosed();
            }
            else
            {
                OnErrors("CommClosed", "OnCommClosed: No handler for event");
            }
        }

        public delegate void CommReturnedHandler();
        public event CommReturnedHandler OnCommReturned;
        protected virtual void CommReturned()
        {
            if (OnCommReturned != null)
            {
                OnCommReturned();
            }
            else
            {
                OnErrors("CommReturned", "OnCommReturned: No handler for event");
            }
        }

        public delegate void TerminalStateHandler(int State);
        public event TerminalStateHandler OnTerminalStateChanged;
        /// <summary>
        /// Handlers are raised first and the transmission table is replaced afterwards, so an
        /// idle-state handler still sees the previous transmission results.
        /// </summary>
        protected virtual void TerminalStateChanged(int Status)
        {
            if (OnTerminalStateChanged != null)
            {
                OnTerminalStateChanged(Status);
            }
            else
            {
                OnErrors("TerminalStateChanged", "OnTerminalStateChanged: No handler for event");
            }
            // The idle state starts a new transmission result set, so the SendTransmissionHT
            // results come from the latest transmission only.
            if (Status == (int)TerminalStates.IdleState)
            {
                m_SendTransmissionHT = new Hashtable();
            }
        }
        protected virtual void ResponseToAPI(Hashtable ht)
        {
            if (OnResponseToAPI != null)
            {
                OnResponseToAPI(ht);
            }
            else
            {
                OnErrors("ResponseToAPI", "OnResponseToAPI: No handler for event");
            }
        }
        /// <summary>
        /// Polls the port every 10 ms and hands complete frames to the parser queue. Bytes are only
        /// read as a frame when ReadAck did not take them as a transmit ACK.
        /// </summary>
        public void PortListener()
        {
            Boolean Found = false;
            int available = 0;

            while (m_ListeningEnabled)
            {
                try
                {
                    // BytesAvailable returns 0 for a null or closed port, so the loop idles until
                    // a port is usable. Only an exception from the port itself is reported, and it
                    // is also raised as a closure.
                    available = BytesAvailable();
                }
                catch (System.Exception ex)
                {
                    OnErrors("PortListener", ex.Message);
                    available = 0;
                    CommClosed();
                }
                // ReadAck is evaluated only when bytes are waiting. While a transmit waits for its
                // reply, the first byte goes to ReadAck; if it was taken as the reply, nothing is
                // parsed this pass. A false result means no transmit was waiting, or the byte
                // began a frame.
                if ( (available > 0) && (ReadAck() == false) )
                {
                    SagemResponse SagemRsp;
                    // Blocks this thread until one full frame has been read, its CRC checked and
                    // the EOT handed over, or until a timeout discards the input. During that time
                    // no other byte is read on this thread, apart from ACKs consumed inside the
                    // read.
                    Found = GetSagemResponse(out SagemRsp);
                    if (Found)
                    {
                        // Asynchronous OK replies are dropped, except for MakeTransaction and
                        // SendTransactions, which carry progress data.
                        if (SagemRsp.CommandStatus != Sagem.SagemStatus.RESPONSE_ASYNC_OK
                            ||  SagemRsp.CommandType == SagemMessage.SagemCommands.MakeTransaction
                            ||  SagemRsp.CommandType == SagemMessage.SagemCommands.SendTransactions)
                        {
                            AddReceivedMessageToArray(SagemRsp);
                        }
                    }
                }
                // Polling every 10 ms keeps the delay before a frame or reply byte is noticed to
                // roughly that length.
                Thread.Sleep(10);
            }
            // Reached only after ListeningEnabled has been set false. The thread aborts itself
            // here, so the loop cannot be resumed.
            m_ListeningEnabled = false;
            m_ListenThread.Abort();
        }
        #region "Response message parser functions"
        /// <summary>
        /// Parses queued responses one at a time on its own thread. The event handlers therefore
        /// run off the listener thread and can send replies without stalling reception.
        /// </summary>
        public void ResponseParser()
        {
            while (m_ResponseParsingEnabled)
            {
                if (m_ReceivedMessages > 0)
                {
                    // Slot 0 is parsed outside the lock. Only the shift is locked, and
                    // AddReceivedMessageToArray only appends, so slot 0 is not overwritten while
                    // it is parsed. A message whose parsing throws is reported and dropped, so
                    // the parser thread goes on with the next one.
                    try
                    {
                        ParseReply(m_ReceivedArray[0]);
                    }
                    catch (System.Exception ex)
                    {
                        OnErrors("ResponseParser", ex.Message);
                    }
                    lock (this)
                    {
                        for (int i = 0; i < (m_ReceivedMessages - 1); i++)
                        {
                            m_ReceivedArray[i] = m_ReceivedArray[i + 1];
                        }
                        m_ReceivedMessages--;
                    }
                }
                else
                {
                    // With nothing queued, the parser sleeps 100 ms, so a reply that arrives into
                    // an empty queue can wait up to that long before its events fire.
                    Thread.Sleep(100);
                }
            }
            m_ResponseParsingEnabled = false;
            m_ResponseParserThread.Abort();
        }
        #endregion

        #region "Port sender functions"
        /// <summary>
        /// Sends the oldest queued frame, and only removes it after a successful write. A failed
        /// frame stays at slot 0 and is retried on the next pass every 10 ms until it goes through.
        /// </summary>
        public void PortSender()
        {
            int TransmitStatus;
            Boolean PortIsOk = false;

            while (m_SendingEnabled)
            {
                // PortIsOk is reset on every pass, so a port that closes or goes null stops
                // sending on the next pass and leaves queued frames in place.
                PortIsOk = false;
                try
                {
                    if ((m_Port != null) && m_Port.IsOpen)
                    {
                        PortIsOk = true;
                    }
                }
                catch (System.Exception ex)
                {
                    OnErrors("PortSender", ex.Message);
                    CommClosed();
                }
                if (PortIsOk)
                {
                    // Only one frame is sent per pass, so with several queued, each further frame
                    // waits at least one more 10 ms sleep.
                    if (m_SendMessages > 0)
                    {
                        // Blocks until every chunk of the frame is answered or one fails. Each
                        // chunk waits up to 2 s for its reply byte, so a frame of three chunks can
                        // hold this thread for about 6 s before the next frame.
                        TransmitStatus = SendActuallyDataToPort(m_SendArrays[0]);
                        if (TransmitStatus == 0)
                        {
                            lock (this)
                            {
                                // TransmitStatus is reused here as the index of the shift.
                                TransmitStatus = 0;

                                // Shifts the remaining frames down one slot under the same lock
                                // that SendDataToPort uses, so the queue order is kept.
                                for (; TransmitStatus < (m_SendMessages - 1); TransmitStatus++)
                                {
                                    m_SendArrays[TransmitStatus] = m_SendArrays[TransmitStatus + 1];
                                }
                                m_SendMessages--;
                            }
                        }
                    }
                    else
                    {
                        // Writes a pending receive-side ACK only when the send queue is empty.
                        // While frames are being sent, SendActuallyDataToPort writes it from
                        // inside its wait loop.
                        if (m_SerRxState == SerialStates.SerialChannelAckPending)
                        {
                            byte[] ackbuf = new byte[1];
                            // The byte chosen by SendSerialAck is written, and setting AckReady
                            // tells the waiting listener thread that its ACK has gone out.
                            ackbuf[0] = Convert.ToByte(m_SerRxAck);
                            WriteBytesToInterface(ref ackbuf, 0, 1);
                            m_SerRxState = SerialStates.SerialChannelAckReady;
                        }
                    }
                }
                Thread.Sleep(10);
            }
            m_SendingEnabled = false;
            m_SenderThread.Abort();
        }

        /// <summary>
        /// Appends to the fixed 30-slot receive queue. When it is full the response is dropped and
        /// -1 is returned.
        /// </summary>
        private int AddReceivedMessageToArray(SagemResponse msg)
        {
            // The count is tested outside the lock. PortListener is the only caller and the parser
            // only lowers the count, so the count cannot grow between this test and the store.
            if (m_ReceivedMessages < m_ReceivedArray.Length)
            {
                lock (this)
                {
                    m_ReceivedArray[m_ReceivedMessages] = msg;
                    ++m_ReceivedMessages;
                }
            }
            else
            {
                OnErrors("AddReceivedMessageToArray", "run out of received messages space");
                return -1;
            }
            return 0;
        }
        #endregion

        #region "Port related properties"
        public SerialPort CommPort
        {
            set
            {
                // Replacing the port does not close the old one and does not move the connection
                // watcher to the new port name.
                m_Port = value;
                if (m_Port != null)
                {
                    // Mono has no ReceivedBytesThreshold (NotImplementedException); the listener polls BytesToRead.
                    try { m_Port.ReceivedBytesThreshold = 1; } catch (NotImplementedException) { }
                }
            }

            get
            {
                return m_Port;
            }
        }
        /// <summary>
        /// Setting false ends the listener loop on its next pass, after which that thread aborts
        /// itself; setting true later does not start a new listener.
        /// </summary>
        public Boolean ListeningEnabled
        {
            set
            {
                m_ListeningEnabled = value;
            }
        }
        #endregion

        #region "Device related properties"
        /// <summary>
        /// After terminal properties are parsed this holds model, a tab and version, not the bare
        /// model. A value set here is overwritten by the next properties reply.
        /// </summary>
        public string DeviceModel
        {
            set
            {
                m_DevModel = value;
            }
            get
            {
                return m_DevModel;
            }
        }
        /// <summary>
        /// Null until terminal properties or a forwarded HTTP request have supplied it.
        /// </summary>
        public string DeviceSerialNumber
        {
            get
            {
                return m_DevSN;
            }
        }
        /// <summary>
        /// Six decoded numbers joined without separators; empty while a date request is pending.
        /// </summary>
        public string DeviceDate
        {
            get
            {
                return m_DateTime;
            }
        }
        public string DeviceVersion
        {
            get
            {
                return m_DevVersion;
            }
        }
        public string MerchantID
        {
            get
            {
                return m_MerchantID;
            }
        }
        public string POSID
        {
            get
            {
                return m_POSID;
            }
        }
        public string TerminalID
        {
            get
            {
                return m_TerminalID;
            }
        }
        /// <summary>
        /// The last byte of the state reply's tag 0, or -1 while a GetTerminalState request is
        /// unanswered.
        /// </summary>
        public int TerminalState
        {
            get
            {
                return m_TerminalState;
            }
        }
        public string ReceiptTagsCustomer
        {
            get
            {
                return m_ReceiptTagsCustomer;
            }
        }
        public string ReceiptDataCustomer
        {
            get
            {
                return m_ReceiptDataCustomer;
            }
        }
        public string ReceiptTagsMerchant
        {
            get
            {
                return m_ReceiptTagsMerchant;
            }
        }
        public string ReceiptDataMerchant
        {
            get
            {
                return m_ReceiptDataMerchant;
            }
        }
        /// <summary>
        /// Returns the live table. It is replaced whenever the idle state is reported, so a
        /// reference kept from earlier stops receiving updates at that point.
        /// </summary>
        public Hashtable SendTransmissionHT
        {
            get
            {
                return m_SendTransmissionHT;
            }
        }
        public string MagneticStripeTrack2
        {
            get
            {
                return m_MagneticStripeTrack2;
            }
        }
        /// <summary>
        /// The whitelist value from stripe tag 3, or -1 when the last read had no such tag.
        /// </summary>
        public int MagneticStripeWhiteList
        {
            get
            {
                return m_MagneticStripeWhiteList;
            }
        }
        /// <summary>
        /// The Result of the last Complete state. For bonus transactions this is the authorization
        /// result tag, not the result tag.
        /// </summary>
        public int TransactionResult
        {
            get
            {
                return m_TransactionResult;
            }
        }
        /// <summary>
        /// Applied in milliseconds as HttpWebRequest.Timeout on each forwarded request.
        /// </summary>
        public int HTTPRequestTimeout
        {
            get
            {
                return m_HTTPTimeout;
            }
            set
            {
                m_HTTPTimeout = value;
            }
        }
        /// <summary>
        /// When true, forwarded requests give the process default credentials to the proxy; the
        /// target server gets none.
        /// </summary>
        public Boolean HTTPProxyAuthentication
        {
            get
            {
                return m_HTTPProxyAuthentication;
            }
            set
            {
                m_HTTPProxyAuthentication = value;
            }
        }
        public Boolean MerchantInformationOnMerchantReceipt
        {
            get
            {
                return m_MerchantInformationOnMerchantReceipt;
            }
            set
            {
                m_MerchantInformationOnMerchantReceipt = value;
            }
        }
        public Boolean MerchantInformationOnCustomerReceipt
        {
            get
            {
                return m_MerchantInformationOnCustomerReceipt;
            }
            set
            {
                m_MerchantInformationOnCustomerReceipt = value;
            }
        }
        /// <summary>
        /// The live failure-code table, keyed by insertion index. It is cleared when the next
        /// transaction is queued, so copy it if it must outlive that.
        /// </summary>
        public Hashtable FailureReasonInfo
        {
            get
            {
                return m_FailureCodes;
            }
        }
        public Boolean OnlineAvailable
        {
            get
            {
                return m_OnlineAvailable;
            }
            set
            {
                m_OnlineAvailable = value;
            }
        }
        public String PAN
        {
            get
            {
                return m_PAN;
            }
        }
        public String LastTransactionCurrency
        {
            get
            {
                return m_LastTransactionCurrency;
            }
        }
        public Boolean SlowSendMode
        {
            get
            {
                return m_SlowSendMode;
            }
            set
            {
                m_SlowSendMode = value;
            }
        }
        public string DLFDownloadAddress
        {
            get
            {
                return m_DLFDownloadAddress;
            }
        }
        public ChangeableTexts CurrentChangeableTexts
        {
            set
            {
                m_ChangeableTexts = value;
            }
            get
            {
                return m_ChangeableTexts;
            }
        }
        /// <summary>
        /// Frames still in the send queue, including the one being written, which stays at slot 0
        /// until it has been acknowledged.
        /// </summary>
        public Int32 AmountOfSerialMessages
        {
            get
            {
                return m_SendMessages;
            }
        }
        public Boolean QuasiCashTerminal
        {
            get
            {
                return m_QuasiCashTerminal;
            }
        }
        public int ReceiptLayout
        {
            get
            {
                return m_ReceiptLayout;
            }
            set
            {
                m_ReceiptLayout = value;
            }
        }
        #endregion

        /// <summary>
        /// Fixed reply bytes handed back to the device when a forwarded request cannot be made or
        /// fails while a transaction is running. The arrays are static and returned by reference,
        /// so they must not be changed.
        /// </summary>
        static byte[] m_HTTPErrorResponse = new byte[]{
            0x48, 0x54, 0x54, 0x50, 0x2F, 0x31, 0x2E, 0x31, 0x20, 0x32, 0x30, 0x30, 0x20, 0x4F, 0x4B, 0x0D, 
            0x0A, 0x43, 0x6F, 0x6E, 0x6E, 0x65, 0x63, 0x74, 0x69, 0x6F, 0x6E, 0x3A, 0x20, 0x63, 0x6C, 0x6F, 
            0x73, 0x65, 0x0D, 0x0A, 0x43, 0x6F, 0x6E, 0x74, 0x65, 0x6E, 0x74, 0x2D, 0x4C, 0x65, 0x6E, 0x67, 
            0x74, 0x68, 0x3A, 0x20, 0x38, 0x0D, 0x0A, 0x43, 0x6F, 0x6E, 0x74, 0x65, 0x6E, 0x74, 0x2D, 0x54, 
            0x79, 0x70, 0x65, 0x3A, 0x20, 0x74, 0x65, 0x78, 0x74, 0x2F, 0x68, 0x74, 0x6D, 0x6C, 0x0D, 0x0A, 
            0x44, 0x61, 0x74, 0x65, 0x3A, 0x20, 0x46, 0x72, 0x69, 0x2C, 0x20, 0x30, 0x31, 0x20, 0x4F, 0x63, 
            0x74, 0x20, 0x32, 0x30, 0x31, 0x30, 0x20, 0x30, 0x37, 0x3A, 0x35, 0x33, 0x3A, 0x30, 0x36, 0x20, 
            0x47, 0x4D, 0x54, 0x0D, 0x0A, 0x53, 0x65, 0x72, 0x76, 0x65, 0x72, 0x3A, 0x20, 0x0D, 0x0A, 0x0D, 
            0x0A, 0x31, 0x31, 0x0D, 0x0A, 0x0D, 0x0A, 0x0D, 0x0A
        };
        /// <summary>
        /// The fixed reply used in the same cases when no transaction is running.
        /// </summary>
        static byte[] m_HTTPGenericErrorResponse = new byte[]{
            0x48, 0x54, 0x54, 0x50, 0x2F, 0x31, 0x2E, 0x31, 0x20, 0x32, 0x30, 0x30, 0x20, 0x4F, 0x4B, 0x0D, 
            0x0A, 0x43, 0x6F, 0x6E, 0x6E, 0x65, 0x63, 0x74, 0x69, 0x6F, 0x6E, 0x3A, 0x20, 0x63, 0x6C, 0x6F, 
            0x73, 0x65, 0x0D, 0x0A, 0x43, 0x6F, 0x6E, 0x74, 0x65, 0x6E, 0x74, 0x2D, 0x4C, 0x65, 0x6E, 0x67, 
            0x74, 0x68, 0x3A, 0x20, 0x30, 0x0D, 0x0A, 0x43, 0x6F, 0x6E, 0x74, 0x65, 0x6E, 0x74, 0x2D, 0x54, 
            0x79, 0x70, 0x65, 0x3A, 0x20, 0x74, 0x65, 0x78, 0x74, 0x2F, 0x68, 0x74, 0x6D, 0x6C, 0x3B, 0x20, 
            0x63, 0x68, 0x61, 0x72, 0x73, 0x65, 0x74, 0x3D, 0x49, 0x53, 0x4F, 0x2D, 0x38, 0x38, 0x35, 0x39, 
            0x2D, 0x31, 0x35, 0x0D, 0x0A, 0x44, 0x61, 0x74, 0x65, 0x3A, 0x20, 0x54, 0x68, 0x75, 0x2C, 0x20, 
            0x31, 0x38, 0x20, 0x4E, 0x6F, 0x76, 0x20, 0x32, 0x30, 0x31, 0x30, 0x20, 0x30, 0x39, 0x3A, 0x32, 
            0x37, 0x3A, 0x32, 0x37, 0x20, 0x47, 0x4D, 0x54, 0x0D, 0x0A, 0x53, 0x65, 0x72, 0x76, 0x65, 0x72, 
            0x3A, 0x20, 0x41, 0x70, 0x61, 0x63, 0x68, 0x65, 0x0D, 0x0A, 0x0D, 0x0A
        };

        #region "Port communication functions"
        /// <summary>
        /// Control bytes exchanged after each chunk or frame. ReadAck casts any received byte to
        /// this type, so a value outside these three reaches the unrecognized-reply branch of
        /// SendActuallyDataToPort.
        /// </summary>
        private enum SerialAckChars
        {
            SerialACK = 0x06,
            SerialEOT = 0x04,
            SerialCAN = 0x18
        }
        /// <summary>
        /// Shared by both ACK channels. NoAck is idle, Pending means a byte is awaited or owed, and
        /// Ready means it has arrived or has been written.
        /// </summary>
        private enum SerialStates
        {
            SerialChannelNoAck        = 0x700,
            SerialChannelAckPending   = 0x701,
            SerialChannelAckReady     = 0x702,
            SerialChannelAckTimeout   = 0x703,
        }
        /// <summary>
        /// Period in milliseconds between keep-alive frames for a forwarded HTTP request.
        /// </summary>
        private const int m_FramedHttpRequestKeepAliveDelay = 5000;
        private System.Threading.Thread m_FramedHttpRequestKeepAliveThread;
        /// <summary>
        /// Both serial timeouts are 2 s. The receive timeout restarts with every byte or block that
        /// arrives, so a slow but steady frame does not time out.
        /// </summary>
        private const int m_SerialRecTimeout = 2000;
        private const int m_SerialAckTimeout = 2000;
        /// <summary>
        /// Frames are written and acknowledged in blocks of this size in both directions.
        /// </summary>
        private const int m_chunkSize = 1024;

        /// <summary>
        /// Runs until aborted, sending a keep-alive every 5 s while a forwarded HTTP request is
        /// waiting.
        /// </summary>
        private void FramedHttpRequestKeepAliveFn()
        {
            // The first keep-alive goes out 5 s after start, so a request answered sooner sends
            // none. Abort ends the thread even during a sleep, so the loop needs no exit
            // condition.
            while (true)
            {
                Thread.Sleep(m_FramedHttpRequestKeepAliveDelay);
                StatusUpdateReceived((int)StatusCode.SendingTransmissionFramedHttpRequestKeepAlive, "FRAMED_HTTP_REQUEST SENT KEEP-ALIVE");
                SendFramedHttpResponseKeepAlive();
            }
        }

        private void RemovePortConnectionEvent()
        {
            if (m_PortConnectionHandler != null)
            {
                // A new delegate over the same target and method compares equal to the one that
                // was added, so this removes the earlier subscription; removing when none is
                // attached does nothing.
                m_PortConnectionHandler.PortStateChangeReceived -= new PortConnectionHandler.PortStateChangedHandler(pch_PortStateChangeReceived);
            }
        }

        private void AddPortConnectionEvent()
        {
            if (m_PortConnectionHandler != null)
            {
                // Adding while a subscription is still attached would make the handler run twice
                // per change, so each call here is paired with an earlier removal.
                m_PortConnectionHandler.PortStateChangeReceived += new PortConnectionHandler.PortStateChangedHandler(pch_PortStateChangeReceived);
            }
        }

        // uses byte array
        private int SendDataToPort(byte[] Data)
        {
            // Returns 0 when the frame was queued or dropped as a duplicate, and -1 when all 30
            // slots are taken.
            if (m_SendMessages < m_SendArrays.Length)
            {
                int i;
                Boolean sameFound;
                lock (this)
                {
                    sameFound = false;
                    // Compares byte by byte with every waiting frame, slot 0 included, which may
                    // be the frame being written. Two identical frames queued back to back give
                    // one send, while an identical frame queued after the first was sent is queued
                    // again.
                    for (i = 0; i < m_SendMessages; i++)
                    {
                        if (Data.Length == m_SendArrays[i].Length)
                        {
                            int j = 0;
                            for (; j < Data.Length; j++)
                            {
                                if (Data[j] != m_SendArrays[i][j]) { break; }
                            }
                            if (j == Data.Length)
                            { sameFound = true; OnErrors("SendDataToPort", "duplicate send request, skipped"); break; }
                        }
                    }
                    if (!sameFound)
                    {
                        // The array is stored by reference, so the caller must not change it after
                        // queuing.
                        m_SendArrays[m_SendMessages] = Data;
                        ++m_SendMessages;
                    }
                }
            }
            else
            {
                OnErrors("SendDataToPort", "run out of send messages space");
                return -1;
            }
            return 0;
        }

        // uses byte array
        private int SendActuallyDataToPort(byte[] Data)
        {
            // Returns 0 when every chunk was answered with ACK, or with EOT on the last chunk; -1
            // on a timeout, CAN, early EOT or unknown reply; and -2 on other exceptions.
            int MsgError = 0;
            int bytesToSend = Data.Length;
            int sendLength;
            // The 4 s given here is replaced by the 2 s ACK timeout before each wait.
            TimeOuts timeout = new TimeOuts(4000);

            try
            {
                if (m_Port != null)
                {
                    // A single write can block up to 9 s. A write that times out throws
                    // TimeoutException, which is caught below and returns -1.
                    m_Port.WriteTimeout = 9000;
                }

                // Byte 7 is the first payload byte. When it is 0, only the payload is logged: the
                // 7-byte header and 2-byte CRC are cut off, so a 20-byte frame logs 11 bytes.
                if (Data[7] == 0)
                {
                    byte[] tmpData = new byte[Data.Length - 9];
                    Array.Copy(Data, 7, tmpData, 0, tmpData.Length);
                    m_Logger.LogSerial(true, false, tmpData);
                }
                else
                {
                    m_Logger.LogSerial(true, true, Data);
                }

                // Chunks are written from offset Data.Length - bytesToSend. A 2500-byte frame goes
                // out as 1024, 1024 and 452 bytes, each followed by its own wait for a reply byte.
                while (bytesToSend > 0)
                {
                    if (bytesToSend > m_chunkSize)
                        sendLength = m_chunkSize;
                    else
                        sendLength = bytesToSend;

                    // The pending state must be set before the write, because the listener thread
                    // can see the reply byte as soon as it arrives and calls ReadAck only while
                    // this state is pending.
                    m_SerTxState = SerialStates.SerialChannelAckPending;
                    WriteBytesToInterface(ref Data, Data.Length - bytesToSend, sendLength);

                    timeout.SetMilliSeconds(m_SerialAckTimeout);
                    // ReadAck, on the listener thread, moves the state to Ready; this loop polls
                    // it every 10 ms.
                    while (m_SerTxState == SerialStates.SerialChannelAckPending)
                    {
                        Thread.Sleep(10);
                        // While this thread is blocked waiting for its own ACK, it also writes any
                        // ACK the receive side has queued. Otherwise both sides could wait on each
                        // other during a chunked inbound frame.
                        if (m_SerRxState == SerialStates.SerialChannelAckPending)
                        {
                            byte[] ackbuf = new byte[1];
                            ackbuf[0] = Convert.ToByte(m_SerRxAck);
                            WriteBytesToInterface(ref ackbuf, 0, 1);
                            m_SerRxState = SerialStates.SerialChannelAckReady;
                        }
                        if (timeout.HasTimedOut())
                        {
                            OnErrors("SendActuallyDataToPort", "ACK timeout");
                            // A timed-out frame returns -1 and stays at the head of the queue, so
                            // PortSender writes it again from its first chunk.
                            DiscardOutputData();
                            m_SerTxState = SerialStates.SerialChannelNoAck;
                            return -1;
                        }
                    }
                    m_SerTxState = SerialStates.SerialChannelNoAck;
                    // CAN rejects the frame, which is written again from the start on a later
                    // pass.
                    if (m_SerTxAck == SerialAckChars.SerialCAN)
                    {
                        OnErrors("SendActuallyDataToPort", "Received CAN");
                        DiscardOutputData();
                        return -1;
                    }
                    else
                    {
                        // EOT with bytes still unsent means the device closed the frame early, so
                        // the rest is not sent.
                        if (m_SerTxAck == SerialAckChars.SerialEOT)
                        {
                            bytesToSend = bytesToSend - sendLength;
                            if (bytesToSend != 0)
                            {
                                OnErrors("SendActuallyDataToPort", "data left after EOT");
                                DiscardOutputData();
                                return -1;
                            }
                        }
                        else if (m_SerTxAck == SerialAckChars.SerialACK)
                        {
                            bytesToSend = bytesToSend - sendLength;
                        }
                        else
                        {
                            // An unrecognized reply returns without discarding output, unlike the
                            // other failures.
                            OnErrors("SendActuallyDataToPort", "Ack not recognized");
                            return -1;
                        }
                    }
                    // The reply byte is cleared so the next chunk cannot reuse this one.
                    m_SerTxAck = 0;
                }
                MsgError = 0;
            }
            catch (TimeoutException ex)
            {
                OnErrors("SendActuallyDataToPort(TimeoutEx)", ex.Message);
                MsgError = -1;
            }
            catch (Exception ex)
            {
                OnErrors("SendActuallyDataToPort(Exception)", ex.Message);
                MsgError = -2;
                // Only this branch keeps the full exception text in m_LastError.
                m_LastError = ex.ToString();
            }
            return MsgError;
        }
        #endregion


        #region "Communication message parser functions"

        private string ConvertRebootReason(int index)
        {
            // Maps a reboot reason code to fixed text; codes outside RebootReason get the default
            // text.
            switch (index)
            {
                case ((int)RebootReason.StartUpToNormal):
                    return "Starting up to normal mode";
                case ((int)RebootReason.StartUpToBatchSend):
                    return "Starting up to batch send mode";
                case ((int)RebootReason.RestartingDeviceAfterXSeconds):
                    return "Restarting device after X seconds";
                case ((int)RebootReason.MenuCommandRestartDevice):
                    return "Menu command: RESTART DEVICE";
                case ((int)RebootReason.DownloadingOfParametersFailed):
                    return "Downloading of parameters failed";
                case ((int)RebootReason.DoDownloadAndInstall):
                    return "Do download and install";
                default:
                    return "Reboot reason undefined";
            }
        }
        /// <summary>
        /// Routes one device message to its parser or handler. Returns false only where a parser
        /// reports failure. Most cases return true even if their handler did nothing.
        /// </summary>
        private Boolean ParseReply(SagemResponse responseMsg)
        {
            // Parsed stays true unless the previous-payment-parameter or log-storing case sets it;
            // ResponseParser does not use the value.
            Boolean Parsed = true;
            int AmountOfErrorInfo = 0;
            switch (responseMsg.CommandType)
            {
                case SagemMessage.SagemCommands.GenericPrintRequest:
                    StatusUpdateReceived((int)StatusCode.MsgGenericPrintRequest, "CMD GENERIC_PRINT_REQUEST");
                    // The generic print text is formatted and handed to PrintGenericReceipt in one
                    // event.
                    ParseGenericPrint(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.PrintTransactionReceipt:
                    StatusUpdateReceived((int)StatusCode.MsgPrintTransactionReceipt, "CMD PRINT_TRANSACTION_RECEIPT");
                    ParseTransactionReceipt(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.PrintTransmissionReceipt:
                    StatusUpdateReceived((int)StatusCode.MsgPrintTransmissionReceipt, "CMD PRINT_TRANSMISSION_RECEIPT");
                    ParseTransmissionReceipt(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.MakeTransaction:
                    StatusUpdateReceived((int)StatusCode.MsgTransactionState, "CMD MAKE_TRANSACTION");
                    // Transaction progress arrives here, including the asynchronous OK replies
                    // that PortListener keeps for this command.
                    ParseTransactionStatus(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.RequestPINBypass:
                    // A NOK-last reply only closes a bypass request, so the user is not asked
                    // again.
                    if (responseMsg.CommandStatus != Sagem.SagemStatus.RESPONSE_NOK_LAST)
                    {
                        StatusUpdateReceived((int)StatusCode.MsgPINBypassRequest, "CMD REQUEST_PIN_BYPASS");
                        Boolean bypassState = false; // default answer is disable bypass pin request
                        BypassPINRequest(ref bypassState);
                        // The answer is queued as a reply frame and goes out only when PortSender
                        // reaches it.
                        ParseAndReplyBypassResult(bypassState);
                    }
                    else
                    {
                        StatusUpdateReceived((int)StatusCode.MsgPINBypassRequest, "CMD REQUEST_PIN_BYPASS (RESPONSE_NOK_LAST)");
                    }
                    break;
                case SagemMessage.SagemCommands.RequestMagStripe:
                    // An empty payload is the device's request to read the stripe. A payload
                    // carries the result of that read.
                    if (responseMsg.CommandData.Length == 0)
                    {
                        StatusUpdateReceived((int)StatusCode.MsgMagneticStripeCommand, "CMD REQUEST_READ_MAG_STRIPE");
                        // An empty Track2 tells the handler that the device is asking for a stripe
                        // read.
                        MgStripeReaden("");
                    }
                    else
                    {
                        StatusUpdateReceived((int)StatusCode.MsgMagneticStripeReaden, "MAG_STRIPE_READEN");
                        ParseMgStripeData(responseMsg.CommandData);
                    }
                    break;
                case SagemMessage.SagemCommands.SendTransactions:
                    // The status text is the summary built by ParseSendTransactions, which also
                    // updates SendTransmissionHT.
                    StatusUpdateReceived((int)StatusCode.MsgSendTransactionReceipt, "CMD SEND_TRANSACTIONS " + ParseSendTransactions(responseMsg.CommandData));
                    break;
                case SagemMessage.SagemCommands.ReportCurrentTime:
                    StatusUpdateReceived((int)StatusCode.MsgReportCurrentTime, "CMD REPORT_CURRENT_TIME");
                    ParseCurrentTimeData(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.ContinueStartUp:
                    // ContinueStartUp and GetTerminalProperties raise their own status updates
                    // inside their parse methods, so none is raised here.
                    ParseContinueStartup(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.RestartingTerminal:
                    // The port-state handler is detached while the restart is reported, so the
                    // expected link drop is not reported a second time as a disconnect. The
                    // elapsed time covers only the event handlers.
                    StatusUpdateReceived((int)StatusCode.MsgRestarting, "CMD REBOOTING (" + ParseRebootReason(responseMsg.CommandData) + ")");
                    RemovePortConnectionEvent();
                    DateTime shutdownStart = DateTime.Now;
                    // State 1 is the same value the disconnect path reports.
                    TerminalStateChanged(1);
                    CommClosed();
                    AddPortConnectionEvent();
                    TimeSpan TimeDiff = DateTime.Now - shutdownStart;
                    StatusUpdateReceived((int)StatusCode.MsgRestarting, "CMD REBOOTING DONE " + TimeDiff.ToString());
                    break;
                case SagemMessage.SagemCommands.ManualAuthorization:
                    StatusUpdateReceived((int)StatusCode.MsgManualAuthorization, "CMD MANUAL_AUTH");
                    ParseManualAuthorization(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.AcceptRefund:
                    StatusUpdateReceived((int)StatusCode.MsgRefundRequest, "CMD ACCEPT_REFUND");
                    // If no handler is attached the refund is declined, and a full refund is the
                    // default scope.
                    Boolean refundAccept = false; // default refund not accepted
                    Boolean fullRefundAccept = true; // default full refund
                    RefundRequest(ref refundAccept, ref fullRefundAccept);
                    ParseAndReplyRefundResult(refundAccept, fullRefundAccept);
                    break;
                case SagemMessage.SagemCommands.GetTerminalProperties:
                    ParseTerminalProperties(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.CardVisualIdentification:
                    StatusUpdateReceived((int)StatusCode.MsgVisualCardIdentificationcommand, "CMD CARD_VISUAL_IDENTIFICATION");
                    Boolean checkCardState = false;
                    string cardName = ParseVisualCardName(responseMsg.CommandData);
                    VisualIdentification(cardName, ref checkCardState);
                    ParseAndReplyVisualIdentificationResult(checkCardState);
                    break;
                case SagemMessage.SagemCommands.GetTerminalState:
                    StatusUpdateReceived((int)StatusCode.MsgTerminalState, "CMD GET_TERMINAL_STATE");
                    ParseTerminalState(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.RestartTerminal:
                    // This is the device's answer to RestartTerminal. It runs the same close
                    // sequence as a reboot notice, but reports the status only afterwards and does
                    // not time it.
                    RemovePortConnectionEvent();
                    TerminalStateChanged(1);
                    CommClosed();
                    AddPortConnectionEvent();
                    StatusUpdateReceived((int)StatusCode.MsgRestartingTerminal, "CMD RESTART_TERMINAL");
                    break;
                case SagemMessage.SagemCommands.CancelTransaction:
                    // The cancel reply is only reported. The cancel flags are left as they are,
                    // and the transaction state messages decide the outcome.
                    StatusUpdateReceived((int)StatusCode.MsgCancelTransaction, "CMD CANCEL_TRANSACTION");
                    break;
                case SagemMessage.SagemCommands.EnableDisableMenu:
                    StatusUpdateReceived((int)StatusCode.MsgEnableDisableMenu, "CMD ENABLE_DISABLE_MENU");
                    break;
                case SagemMessage.SagemCommands.SetDefaultLanguage:
                    // ParseDoPrint is reused here because both replies carry their text in tag 0.
                    StatusUpdateReceived((int)StatusCode.MsgSetDefaultLanguage, "CMD SET_DEFAULT_LANGUAGE (" + ParseDoPrint(responseMsg.CommandData) + ")");
                    break;
                case SagemMessage.SagemCommands.GetNumberInput:
                    // Number and amount input share one parser, which tells them apart only by the
                    // status code and name passed in.
                    ParseGetXInput(responseMsg.CommandData, "GET_NUMBER_INPUT", (int)StatusCode.MsgGetNumberInput);
                    break;
                case SagemMessage.SagemCommands.GetAmountInput:
                    ParseGetXInput(responseMsg.CommandData, "GET_AMOUNT_INPUT", (int)StatusCode.MsgGetAmountInput);
                    break;
                case SagemMessage.SagemCommands.GetButton:
                    StatusUpdateReceived((int)StatusCode.MsgGetButton, "CMD GET_BUTTON " + ParseGetButton(responseMsg.CommandData));
                    break;
                case SagemMessage.SagemCommands.DoDisplay:
                    StatusUpdateReceived((int)StatusCode.MsgDoDisplay, "CMD DO_DISPLAY " + ParseDoDisplay(responseMsg.CommandData));
                    break;
                case SagemMessage.SagemCommands.DoDisplayMenu:
                    StatusUpdateReceived((int)StatusCode.MsgDoDisplayMenu, "CMD DO_DISPLAY_MENU Result(" + ParseDoDisplayMenu(responseMsg.CommandData) + ")");
                    break;
                case SagemMessage.SagemCommands.DoPrint:
                    StatusUpdateReceived((int)StatusCode.MsgDoPrint, "CMD DO_PRINT (" + ParseDoPrint(responseMsg.CommandData) + ")");
                    break;
                case SagemMessage.SagemCommands.HotCardAction:
                    StatusUpdateReceived((int)StatusCode.MsgHotCardAction, "CMD HOTCARD_ACTION");
                    ParseHotCardAction(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.IsCardPresent:
                    StatusUpdateReceived((int)StatusCode.MsgIsCardPresent, "CMD IS_CARD_PRESENT");
                    Boolean checkCardPresentState = false; // default answer no card present
                    IsCardPresent(ref checkCardPresentState);
                    ParseAndReplyIsCardPresentResult(checkCardPresentState);
                    break;
                case SagemMessage.SagemCommands.SendingTransmissionData:
                    // The progress code is the last byte of the first status tag. Codes 0x00 and
                    // 0xF0 also move the terminal state, and the others are status text only.
                    int transmissionResult = ParseSendingTransmissionData(responseMsg.CommandData);
                    switch (transmissionResult)
                    {
                        case 0x00:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionBegin, "CMD SENDING_TRANSMISSION_START");
                            TerminalStateChanged((int)TerminalStates.MACinitiationState);
                            break;
                        case 0x10:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionGenertingSettlementBatch, "CMD GENERATING_SETTLEMENT_BATCHES");
                            break;
                        case 0x20:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionGenerateTransmissionBatch, "CMD GENERATING_TRANSMISSION_BATCHES");
                            break;
                        case 0x30:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionSendingBatch, "CMD SENDING_BATCHES");
                            break;
                        case 0x40:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionBatchSent, "CMD SENDING_BATCHES_DONE");
                            break;
                        case 0x50:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionLockingBatches, "CMD LOCKING_BATCHES");
                            break;
                        case 0x51:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionLockingBatchesRetry, "CMD LOCKING_BATCHES RETRY");
                            break;
                        case 0x52:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionLockingBatchesFailed, "CMD LOCKING_BATCHES FAILED");
                            break;
                        case 0x53:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionLockingBatchesDone, "CMD LOCKING_BATCHES DONE(OK)");
                            break;
                        case 0x54:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionLockingBatchesNoMasterTerminal, "CMD LOCKING_BATCHES NO MASTER TERMINAL");
                            break;
                        case 0x60:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionDownloadingReport, "CMD DOWNLOADING_REPORT");
                            break;
                        case 0x61:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionRptNoNewAvailable, "CMD REPORT NO NEW AVAILABLE");
                            break;
                        case 0x62:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionRptReceived, "CMD REPORT RECEIVED");
                            break;
                        case 0x63:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionRptFailed, "CMD DOWNLOADING_REPORT FAILED");
                            break;
                        case 0x70:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionGeneratingReport, "CMD GENERATING_TRANSMISSION_REPORT");
                            break;
                        case 0xF0:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionEnd, "CMD SENDING_TRANSMISSION_END");
                            TerminalStateChanged((int)TerminalStates.PresentationState);
                            break;
                        default:
                            StatusUpdateReceived((int)StatusCode.SendingTransmissionOther, "CMD SENDIND_TRANSMISSION_DATA ? " + transmissionResult.ToString());
                            break;
                    }
                    break;
                case SagemMessage.SagemCommands.PrintPreviousReceipt:
                    StatusUpdateReceived((int)StatusCode.MsgPreviousReceipt, "CMD PRINT_PREVIOUS_RECEIPT");
                    break;
                case SagemMessage.SagemCommands.PrintMerchantInfo:
                    StatusUpdateReceived((int)StatusCode.MsgMerchantInfoReceipt, "CMD PRINT_MERCHANT_INFO");
                    break;
                case SagemMessage.SagemCommands.MakeUpdateCheck:
                    StatusUpdateReceived((int)StatusCode.MsgMakeUpdateCheck, "CMD MAKE_UPDATE_CHECK");
                    break;
                case SagemMessage.SagemCommands.ReadBonusInformation:
                    if (responseMsg.CommandData.Length == 0)
                    {
                        // An empty bonus payload is the device asking for bonus data; the handler
                        // gets empty fields and UnknownBonus.
                        StatusUpdateReceived((int)StatusCode.MsgReadBonusInformation, "CMD READ_BONUS_INFORMATION");
                        BonusInformationReaden("", (int)BonusTypes.UnknownBonus, "", "", "");
                    }
                    else
                    {
                        StatusUpdateReceived((int)StatusCode.MsgReadBonusInformation, "CMD READ_BONUS_INFORMATION " + ParseBonusInformation(responseMsg.CommandData));
                    }
                    break;
                case SagemMessage.SagemCommands.CreateBonusTransaction:
                    StatusUpdateReceived((int)StatusCode.MsgCreateBonusTransaction, "CMD CREATE_BONUS_TRANSACTION " + ParseCreateBonusTransaction(responseMsg.CommandData));
                    break;
                case SagemMessage.SagemCommands.IdleState:
                    StatusUpdateReceived((int)StatusCode.MsgIdleState, "CMD IDLE_STATE_WELCOME");
                    // On the first idle after a startup with AppId 1, terminal properties are
                    // requested instead of reporting idle. The 2-second pause happens before that
                    // request on the parser thread, so other responses wait.
                    if (m_WaitForIdleOnStartup)
                    {
                        m_WaitForIdleOnStartup = false;
                        Thread.Sleep(2000);
                        GetTerminalProperties();
                    }
                    else
                    {
                        TerminalStateChanged((int)TerminalStates.IdleState);
                    }
                    break;
                case SagemMessage.SagemCommands.PrintPreviousPaymentReceipt:
                    if (responseMsg.CommandData.Length > 0)
                    {
                        // A previous payment receipt goes through the same parser as a live one,
                        // so it replaces the stored merchant or customer receipt and raises the
                        // print event. An empty payload is ignored.
                        ParseTransactionReceipt(responseMsg.CommandData);
                    }
                    break;
                case SagemMessage.SagemCommands.GetPreviousPaymentParameters:
                    // ParsePreviousPaymentParameters returns false for an empty payload or a parse
                    // failure.
                    Parsed = ParsePreviousPaymentParameters(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.Framed_HTTP_Request:
                    StatusUpdateReceived((int)StatusCode.MsgFramedHTTPRequest, "CMD FRAMED_HTTP_REQUEST");
                    string Host = "";
                    string Port = "";
                    string Body = "";
                    bool UseSSL = false;
                    byte[] httpResponse = null;
                    // The keep-alive thread runs only while the blocking HTTP call is in progress.
                    // It is aborted before the real answer is queued, so no keep-alive frame is
                    // queued after the answer.
                    if (ParseHTTPRequest(responseMsg.CommandData, out Host, out Port, out Body, out UseSSL))
                    {
                        // A new keep-alive thread is created for each request, and the field keeps
                        // only the latest one for Dispose.
                        m_FramedHttpRequestKeepAliveThread = new
                            Thread(new ThreadStart(FramedHttpRequestKeepAliveFn));
                        m_FramedHttpRequestKeepAliveThread.Name = "FramedHttpRequestKeepAliveThread";
                        m_FramedHttpRequestKeepAliveThread.Start();

                        StatusUpdateReceived((int)StatusCode.MsgFramedHTTPRequestSent, "FRAMED_HTTP_REQUEST SENT: " + Host);
                        // SendHTTPRequest returns either the rebuilt reply, a one-byte array or a
                        // fixed reply, never null, so Length can be read. The call blocks the
                        // parser thread for up to the HTTP timeout.
                        httpResponse = SendHTTPRequest(Host, Port, Body, UseSSL);
                        StatusUpdateReceived((int)StatusCode.MsgFramedHTTPRequestReply, "FRAMED_HTTP_REQUEST REPLY RECEIVED (" + httpResponse.Length + ")");

                        m_FramedHttpRequestKeepAliveThread.Abort();
                        SendFramedHttpResponse(httpResponse);

                        // AmountOfErrorInfo is never changed from 0 in this method, so the second
                        // message is the one sent.
                        if (AmountOfErrorInfo != 0)
                        {
                            StatusUpdateReceived((int)StatusCode.MsgFramedHTTPReplySentOk, "FRAMED_HTTP_REQUEST REPLY TO DEVICE DONE (" + AmountOfErrorInfo + ") (" + m_LastError + ")");
                        }
                        else
                        {
                            StatusUpdateReceived((int)StatusCode.MsgFramedHTTPReplySentOk, "FRAMED_HTTP_REQUEST REPLY TO DEVICE DONE (" + AmountOfErrorInfo + ")");
                        }
                    }
                    break;
                case SagemMessage.SagemCommands.Send_Logs:
                    // The log payload is appended to a file named after the serial number.
                    Parsed = StoreTeliumLogs(responseMsg.CommandData);
                    break;
                case SagemMessage.SagemCommands.PinVerification:
                    ParseFleetcardPinVerification(responseMsg.CommandData);
                    break;
                default:
                    // Unknown commands are reported with their header bytes, command type, command
                    // id, transaction id and status, as hex and text.
                    string frameInfo = System.BitConverter.ToString(responseMsg.SerialFrame);
                    frameInfo += responseMsg.CommandType.ToString();
                    frameInfo += System.BitConverter.ToString(responseMsg.CommandID);
                    frameInfo += System.BitConverter.ToString(responseMsg.TransactionID);
                    frameInfo += responseMsg.CommandStatus.ToString();
                    StatusUpdateReceived((int)StatusCode.MsgOtherUnknownAction, "CMD Other type of action: " + frameInfo);
                    break;
            }
            return Parsed;
        }
        /// <summary>
        /// Keeps a code at most once. Keys are 0, 1, 2... in insertion order, so FailureReasonInfo
        /// can be read by index.
        /// </summary>
        private void AddFailureCode(int FailureCodeToAdd)
        {
            if (!(m_FailureCodes.ContainsValue(FailureCodeToAdd)))
            {
                // Keys come from Count, so after Clear the numbering starts again at 0. Codes 5,
                // 7, 5 give keys 0 and 1, holding 5 and 7.
                m_FailureCodes.Add(m_FailureCodes.Count, FailureCodeToAdd);
            }
        }
        /// <summary>
        /// AppId is taken from the last byte of tag 0. Value 1 sets the one-time flag that turns
        /// the next idle message into a properties request.
        /// </summary>
        private void ParseContinueStartup(byte[] Data)
        {
            // An empty payload returns without any status update.
            if (Data.Length == 0)
            {
                return;
            }
            Int32 AppId = -1;
            try
            {
                Hashtable dtags = CommonFunctions.TLVTags(Data);
                foreach (DictionaryEntry entry in dtags)
                {
                    switch (entry.Key.ToString())
                    {
                        case "00-00-00-00":
                            byte[] data = (byte[])entry.Value;
                            // The application id is the last byte of the 4-byte value; the first
                            // three bytes are ignored.
                            AppId = Convert.ToInt32(data[3]);
                            if (AppId == 1)
                            {
                                // The flag is only set here, never cleared, so it stays set from
                                // an earlier startup until an idle message consumes it.
                                m_WaitForIdleOnStartup = true;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (System.Exception Ex)
            {
                OnErrors("ParseContinueStartup", Ex.Message);
            }
            // AppId stays -1 when tag 0 was missing or parsing threw before it was read.
            if (AppId == -1)
            {
                StatusUpdateReceived((int)StatusCode.MsgContinueStartup, "CMD CONTINUE_STARTUP AppId (None)");
            }
            else
            {
                StatusUpdateReceived((int)StatusCode.MsgContinueStartup, "CMD CONTINUE_STARTUP AppId (" + AppId.ToString() + ")");
            }
        }
        private string ParseGetButton(byte[] Data)
        {
            Int32 Timeout = -1;
            Int32 Result = -1;
            try
            {
                Hashtable dtags = CommonFunctions.TLVTags(Data);
                foreach (DictionaryEntry entry in dtags)
                {
                    switch (entry.Key.ToString())
                    {
                        case "00-00-00-00":
                            {
                                byte[] data = (byte[])entry.Value;
                                // Integers in these TLV values are big-endian. Reversing the 4
                                // bytes gives the host value, e.g. 00 00 00 1E gives 30.
                                // Array.Reverse changes the stored tag value in place.
                                Array.Reverse(data);
                                Timeout = BitConverter.ToInt32(data, 0);
                            }
                            break;
                        case "00-00-00-01":
                            {
                                byte[] data = (byte[])entry.Value;
                                Array.Reverse(data);
                                Result = BitConverter.ToInt32(data, 0);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (System.Exception Ex)
            {
                OnErrors("ParseGetButton", Ex.Message);
            }
            // GotInput is raised even when a tag was missing or parsing threw, in which case it
            // receives -1.
            GotInput(Convert.ToString(Result));
            return "Timeout (" + Timeout + ") Result (" + Result + ")";
        }
        /// <summary>
        /// Shared by number and amount input replies. Tags 0..4 are big-endian ints used only in
        /// the status text, and tag 5 is the entered text, one char per byte, which is passed on to
        /// GotInput.
        /// </summary>
        private void ParseGetXInput(byte[] Data, string CommandType, int CommandValue)
        {
            // This parser has no try block, so a malformed value throws to ResponseParser, which
            // reports it; neither the status update nor GotInput is raised then.
            Hashtable dtags = CommonFunctions.TLVTags(Data);
            byte[] data;
            Int32 Line1 = -1;
            Int32 Line2 = -1;
            Int32 Line3 = -1;
            Int32 NextScreen = -1;
            Int32 Timeout = -1;
            string GetResult = "";
            foreach (DictionaryEntry entry in dtags)
            {
                switch (entry.Key.ToString())
                {
                    case "00-00-00-00":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        Line1 = BitConverter.ToInt32(data, 0);
                        break;
                    case "00-00-00-01":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        Line2 = BitConverter.ToInt32(data, 0);
                        break;
                    case "00-00-00-02":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        Line3 = BitConverter.ToInt32(data, 0);
                        break;
                    case "00-00-00-03":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        NextScreen = BitConverter.ToInt32(data, 0);
                        break;
                    case "00-00-00-04":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        Timeout = BitConverter.ToInt32(data, 0);
                        break;
                    case "00-00-00-05":
                        {
                            data = (byte[])entry.Value;
                            for (int i = 0; i < data.Length; i++)
                            {
                                // Each byte becomes the char with the same code, so text encoded
                                // with several bytes per character is not decoded.
                                GetResult += Convert.ToChar(data[i]);
                            }
                            break;
                        }
                    default:
                        break;
                }
            }
            StatusUpdateReceived(CommandValue, "CMD " + CommandType + " Line1 (" + Line1 + ") Line2 (" + Line2 + ") Line3 (" + Line3 + ") Next (" + NextScreen + ") Timeout (" + Timeout + ") Result (" + GetResult + ")");
            GotInput(GetResult);
        }
        private string ParseCreateBonusTransaction(byte[] Data)
        {
            Hashtable tags = CommonFunctions.TLVTags(Data);
            byte[] data;
            string PAN = "";
            int BonusType = -1;
            int BonusAmount = -1;
            string BonusValidity = "";
            string ArchiveCode = "";
            int AuthorizationResult = -1;
            int Result = -1;
            // The state defaults to Complete, so the event reports a completed transaction unless
            // the rejection check below changes it.
            int TransactionState = (int)TransactionStates.Complete;

            foreach (DictionaryEntry entry in tags)
            {
                switch (entry.Key.ToString())
                {
                    case "00-00-00-00":
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            PAN += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-01":
                        data = (byte[])entry.Value;
                        // The bonus type is the last byte of its 4-byte value.
                        BonusType = Convert.ToInt32(data[3]);
                        break;
                    case "00-00-00-02":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        BonusAmount = BitConverter.ToInt32(data, 0);
                        break;
                    case "00-00-00-03":
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            BonusValidity += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-04":
                        // This value is read without reversing, unlike the other integer tags
                        // here.
                        AuthorizationResult = BitConverter.ToInt32(((byte[])entry.Value), 0);  
                        break;
                    case "00-00-00-05":
                        data = (byte[])entry.Value;
                        // Reversing the whole list reverses the byte order within each 4-byte code
                        // and also the order of the codes, e.g. two codes A,B are added as B,A.
                        Array.Reverse(data);
                        for (int i = 0; i < data.Length; i += 4)
                        {
                            // Codes go into the same table the transaction status uses, and codes
                            // already present are skipped.
                            AddFailureCode(BitConverter.ToInt32(data, i));
                        }
                        break;
                    case "00-00-00-06":
                        ArchiveCode = "";
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            ArchiveCode += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-07":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        Result = BitConverter.ToInt32(data, 0);
                        break;
                    default:
                        break;
                }
            }
            // Result 1 with a NotPermitted failure code is reported as a rejection. Otherwise the
            // bonus transaction is reported as Complete.
            if (Result == 1)
            {
                // The check scans every stored code, including codes added earlier in the same
                // transaction, not only those from this message.
                foreach (DictionaryEntry entry in m_FailureCodes)
                {
                    if (entry.Value.Equals((int)StatusCode.NotPermitted))
                    {
                        TransactionState = (int)TransactionStates.TransactionRejected;
                        break;
                    }
                }
            }
            // AuthorizationResult is passed as Result, so TransactionStateChanged stores it as
            // TransactionResult when the state is Complete; the tag 7 Result only chooses the
            // state. Bonus transactions report no entry mode, TVR, TSI or sync id.
            TransactionStateChanged((int)TransactionTypes.BonusTransaction, BonusAmount, ArchiveCode, AuthorizationResult, (int)EntryModes.UnknownEntry, "", "", (byte)TransactionState, "", false, -1, "");
            return "PAN (" + PAN + ") BonusType (" + BonusType + ") BonusAmount (" + BonusAmount + ") ArchiveID (" + ArchiveCode + ") BonusValidity (" + BonusValidity + ") Result (" + AuthorizationResult + ")";
        }
        private string ParseBonusInformation(byte[] Data)
        {
            Hashtable tags = CommonFunctions.TLVTags(Data);
            byte[] data;
            string PAN = "";
            int BonusType = -1;
            string SettlementInfo = "";
            int MgStripeManualInput = -1;
            string CustomerSegment = "";
            string Validity = "";
            Int32 ManualInput = -1;
            // The chip flag is reset on every read, so only the latest read decides it.
            m_BonusReadFromChip = false;
            foreach (DictionaryEntry entry in tags)
            {
                switch (entry.Key.ToString())
                {
                    case "00-00-00-00":
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            PAN += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-01":
                        {
                            data = (byte[])entry.Value;
                            BonusType = Convert.ToInt32(data[3]);
                        }
                        break;
                    case "00-00-00-02":
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            SettlementInfo += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-03":
                        data = (byte[])entry.Value;
                        MgStripeManualInput = Convert.ToInt32(data[3]);
                        break;
                    case "00-00-00-04":
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            CustomerSegment += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-05":
                        data = (byte[])entry.Value;
                        // The 4-byte validity is reordered by swapping its halves: bytes 2,3 then
                        // 0,1. Any other length leaves Validity empty.
                        if (data.Length == 4)
                        {
                            Validity += Convert.ToChar(data[2]);
                            Validity += Convert.ToChar(data[3]);
                            Validity += Convert.ToChar(data[0]);
                            Validity += Convert.ToChar(data[1]);
                        }
                        break;
                    case "00-00-00-06":
                        data = (byte[])entry.Value;
                        ManualInput = Convert.ToInt32(data[3]);
                        break;
                    // Tag 7 only needs to be present. Its value is not read.
                    case "00-00-00-07":
                        m_BonusReadFromChip = true;
                        break;
                    default:
                        break;
                }
            }
            // Only a read with a PAN marks bonus data as already read. That flag lets
            // ParseTransactionStatus restart a prepared transaction.
            if (PAN != "")
            {
                m_BonusInformationState = ReadBonusState.AlreadyRead;
            }
            // The event fires even with an empty PAN, after the read state above has been updated.
            BonusInformationReaden(PAN, BonusType, SettlementInfo, CustomerSegment, Validity);
            return "PAN (" + PAN + ") BonusType (" + BonusType + ") SettlementInfo (" + SettlementInfo + ") Cancel (" + MgStripeManualInput + ") CustomerSegment (" + CustomerSegment + ") Validity (" + Validity + ") ManualInput (" + ManualInput + ")";
        }
        private void ParseFleetcardPinVerification(byte[] Data)
        {
            Hashtable tags = CommonFunctions.TLVTags(Data);
            string track2 = "";
            string cardname = "";
            Int32 pinResult = -1;
            Int32 pintries = -1;
            byte[] data;
            foreach (DictionaryEntry entry in tags)
            {
                switch (entry.Key.ToString())
                {
                    // Tag 0 is not read. Tags 1 and 2 are text, and tags 3 and 4 are big-endian
                    // integers.
                    case "00-00-00-01":
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            track2 += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-02":
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            cardname += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-03":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        pinResult = BitConverter.ToInt32(data, 0);
                        break;
                    case "00-00-00-04":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        pintries = BitConverter.ToInt32(data, 0);
                        break;
                    default:
                        break;
                }
            }
            // No event fires without the result tag, so a reply lacking it produces no callback.
            if (pinResult != -1)
            {
                FleetcardPinVerificationDone(track2, cardname, pinResult, pintries);
            }
        }
        /// <summary>
        /// Every tag value is first turned into a one-char-per-byte string. The binary tags 8 and
        /// 0A read valueField directly instead.
        /// </summary>
        private void ParseTerminalProperties(byte[] Data)
        {
            // Reset first, so a reply without tag 0A reports a normal terminal.
            m_QuasiCashTerminal = false;

            try
            {
                Hashtable tags = CommonFunctions.TLVTags(Data);
                // The model is set to "None" first, so a reply without tag 2 does not keep the
                // model reported earlier.
                m_DevModel = "None";
                foreach (DictionaryEntry entry in tags)
                {
                    // Every tag, binary ones included, is turned into text; only the cases that
                    // use value read it.
                    string value = "";
                    byte[] valueField = (byte[])entry.Value;
                    for (int i = 0; i < valueField.Length; i++)
                    {
                        value += Convert.ToChar(valueField[i]);
                    }
                    switch (entry.Key.ToString())
                    {
                        case "00-00-00-00":
                            {
                                m_DevSN = value;
                            }
                            break;
                        case "00-00-00-01":
                            {
                                m_DevVersion = value;
                            }
                            break;
                        case "00-00-00-02":
                            {
                                m_DevModel = value;
                            }
                            break;
                        case "00-00-00-03":
                            {
                                m_MerchantID = value;
                            }
                            break;
                        case "00-00-00-04":
                            {
                                m_POSID = value;
                            }
                            break;
                        case "00-00-00-05":
                            {
                                m_TerminalID = value;
                            }
                            break;
                        case "00-00-00-06":
                            {
                                m_DLFDownloadAddress = value;
                            }
                            break;
                        case "00-00-00-07":
                            {
                                m_TransactionSyncID = value;
                            }
                            break;
                        case "00-00-00-08":
                            {
                                // The tag needs at least 4 bytes; a shorter value throws and ends
                                // the parse through the catch below.
                                int logLevel = 0;
                                // The log level is built from digit characters: byte 1 sets bit 2,
                                // byte 2 sets bit 1, a byte 3 of '1' or more sets bit 8, and '2'
                                // or more also sets bit 4. For example "x112" gives 2|1|8|4 = 15.
                                if (valueField[1] == (byte)'1') logLevel |= 2;
                                if (valueField[2] == (byte)'1') logLevel |= 1;
                                if (valueField[3] >= (byte)'1') logLevel |= 8;
                                if (valueField[3] >= (byte)'2') logLevel |= 4;
                                TxtLoggerSettings.LogLevel = (TxtLogger.LogLevel)logLevel;
                            }
                            break;
                        case "00-00-00-09":
                            {
                                // The rolling day count is parsed from decimal text, so "30" gives
                                // 30. Text that is not a number throws, the tags still unread are
                                // skipped, and DeviceModel gets no version suffix.
                                TxtLoggerSettings.LogRollingDayCount = Convert.ToInt16(value);
                            }
                            break;
                        case "00-00-00-0A":
                            {
                                // Any non-zero last byte means a quasi-cash terminal.
                                m_QuasiCashTerminal = Convert.ToBoolean(valueField[3]);
                            }
                            break;
                        default:
                            break;
                    }
                }
                // DeviceModel ends up as model, a tab, then version. If the model tag was missing
                // this gives "None" plus the tab and version.
                m_DevModel = m_DevModel + "\t" + m_DevVersion;
            }
            catch (System.Exception Ex)
            {
                OnErrors("ParseTerminalProperties", Ex.Message);
            }
            // The status text shows DeviceModel after the tab and version were added.
            string cmdInfo = "CMD GET_TERMINAL_PROPERTIES DevModel (" + m_DevModel + ")";
            if (m_QuasiCashTerminal)
            {
                cmdInfo += " QuasiCashTerminal (True)";
            }
            StatusUpdateReceived((int)StatusCode.MsgTerminalProperties, cmdInfo);
            // InformationState is reported even when parsing threw part way.
            TerminalStateChanged((int)TerminalStates.InformationState);
        }
        /// <summary>
        /// Builds a result table for OnResponseToAPI. The flag tags use the last byte, where 1
        /// means true. Empty data sends a "No Parameters Available!" reply and returns false.
        /// </summary>
        private Boolean ParsePreviousPaymentParameters(byte[] Data)
        {
            Boolean Ret = false;
            if (Data.Length == 0)
            {
                // The empty case still sends a table to the API, with a Message key in place of
                // the fields.
                Hashtable ht = new Hashtable();
                ht.Add("ResponseType", ResponseTypes.PreviousReceiptParameters.ToString());
                ht.Add("Message", "No Parameters Available!");
                ResponseToAPI(ht);
                return false;
            }

            try
            {
                Hashtable tags = CommonFunctions.TLVTags(Data);
                Hashtable ht = new Hashtable();
                ht.Add("ResponseType", ResponseTypes.PreviousReceiptParameters.ToString());
                foreach (DictionaryEntry entry in tags)
                {
                    string value = "";
                    byte[] valueField = (byte[])entry.Value;

                    switch (entry.Key.ToString())
                    {
                        case "00-00-00-00":
                            for (int i = 0; i < valueField.Length; i++)
                            {
                                value += Convert.ToChar(valueField[i]);
                            }
                            ht.Add("ArchiveID", value);
                            break;
                        case "00-00-00-01":
                            for (int i = 0; i < valueField.Length; i++)
                            {
                                value += Convert.ToChar(valueField[i]);
                            }
                            ht.Add("TerminalSN", value);
                            break;
                        case "00-00-00-02":
                            for (int i = 0; i < valueField.Length; i++)
                            {
                                value += Convert.ToChar(valueField[i]);
                            }
                            ht.Add("MaskedPAN", value);
                            break;
                        case "00-00-00-03":
                            // Flag tags use the last byte of the 4-byte value; any value other
                            // than 1 is false.
                            if (Convert.ToInt32(valueField[3]) == 1)
                            {
                                ht.Add("CheckSignature", true);
                            }
                            else
                            {
                                ht.Add("CheckSignature", false);
                            }
                            break;
                        case "00-00-00-04":
                            if (Convert.ToInt32(valueField[3]) == 1)
                            {
                                ht.Add("CheckIdentity", true);
                            }
                            else
                            {
                                ht.Add("CheckIdentity", false);
                            }
                            break;
                        case "00-00-00-05":
                            for (int i = 0; i < valueField.Length; i++)
                            {
                                value += Convert.ToChar(valueField[i]);
                            }
                            ht.Add("BatchID", value);
                            break;
                        case "00-00-00-06":
                            for (int i = 0; i < valueField.Length; i++)
                            {
                                value += Convert.ToChar(valueField[i]);
                            }
                            ht.Add("TransactionSyncID", value);
                            break;
                        default:
                            // Unknown tags are reported but do not stop the parse.
                            OnErrors("ParsePreviousPaymentParameters", "Key: " + entry.Key.ToString() + " was not recognized");
                            break;
                    }
                }
                // The table goes out on the parser thread before this method returns true.
                ResponseToAPI(ht);
                Ret = true;
            }
            catch (System.Exception Ex)
            {
                OnErrors("ParsePreviousPaymentParameters", Ex.Message);
            }
            return Ret;
        }
        /// <summary>
        /// Formats a receipt like ParseTransactionReceipt, but sends the result to ResponseToAPI
        /// instead of the print event. An empty payload sends a placeholder text and returns false.
        /// </summary>
        private Boolean ParsePreviousPaymentReceipt(byte[] Data)
        {
            Boolean Ret = false;
            if (Data.Length == 0)
            {
                Hashtable ht = new Hashtable();
                ht.Add("ResponseType", ResponseTypes.PreviousReceipt.ToString());
                ht.Add("ReceiptData", "No Receipts Available!");
                ResponseToAPI(ht);
                return false;
            }
            try
            {
                SortedList tagsSorted = TLVTagsForReceipt(Data);
                Hashtable ht = new Hashtable();
                byte ReceiptType = 0xFF;
                string fr = "";
                string raw = "";
                // Receipt type "0" is the merchant copy and "1" the customer copy. Anything else
                // stays 0xFF and is formatted without the header blocks.
                if (tagsSorted.ContainsKey("0062"))
                {
                    string receiptType = tagsSorted["0062"].ToString();
                    if (receiptType == "0")
                    {
                        ReceiptType = 0x00;
                    }
                    else if (receiptType == "1")
                    {
                        ReceiptType = 0x01;
                    }
                    ht.Add("ReceiptType", receiptType);
                }
                ht.Add("ResponseType", ResponseTypes.PreviousReceipt.ToString());
                foreach (DictionaryEntry tag in tagsSorted)
                {
                    raw += (tag.Key.ToString() + "\t" + tag.Value.ToString() + "\n");
                }
                fr = FormatReceiptData(tagsSorted, ReceiptType);
                switch (ReceiptType)
                {
                    case ((int)ReceiptLanguages.MerchantSwedish):
                        m_ReceiptDataMerchant = fr;
                        m_ReceiptTagsMerchant = raw;
                        break;
                    case ((int)ReceiptLanguages.CustomerSwedish):
                        m_ReceiptDataCustomer = fr;
                        m_ReceiptTagsCustomer = raw;
                        break;
                }
                ht.Add("ReceiptData", fr);
                ResponseToAPI(ht);
                Ret = true;
            }
            catch (System.Exception Ex)
            {
                OnErrors("ParsePreviousPaymentParameters", Ex.Message);
            }
            return Ret;
        }
        private void ParseTerminalState(byte[] Data)
        {
            Hashtable dtags = CommonFunctions.TLVTags(Data);
            byte[] data;
            foreach (DictionaryEntry entry in dtags)
            {
                switch (entry.Key.ToString())
                {
                    case "00-00-00-00":
                        data = (byte[])entry.Value;
                        // The state is the last byte of the 4-byte value. No event is raised;
                        // callers read TerminalState after the reply.
                        m_TerminalState = Convert.ToInt32(data[3]);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// The send and report result codes are read without byte reversal, while the
        /// unsent-transaction result is reversed. Each result overwrites its key in
        /// SendTransmissionHT.
        /// </summary>
        private string ParseSendTransactions(byte[] Data)
        {
            Hashtable dtags = CommonFunctions.TLVTags(Data);

            string retStr = "";
            foreach (DictionaryEntry entry in dtags)
            {
                switch (entry.Key.ToString())
                {
                    case "00-00-00-00": // Result of sending transactions
                        byte[] putData = (byte[])entry.Value;
                        int putSucceed = BitConverter.ToInt32(putData, 0);
                        if (putSucceed == (int)SendPutStatus.NoUnsentTransactions)
                        {
                            retStr += "No unsent transactions";
                        }
                        else
                        {
                            if (putSucceed == (int)SendPutStatus.PutSucceed) retStr += "Everything ok";
                            else if (putSucceed == (int)SendPutStatus.PutSucceedPartial) retStr += "Partial send failure";
                            else if (putSucceed == (int)SendPutStatus.PutFailed) retStr += "All sends fail";
                            else retStr += "Unknown result (" + putSucceed.ToString() + ")";
                        }
                        // Each result overwrites its own key, so SendTransmissionHT holds the
                        // latest value per key since the last idle state.
                        if (m_SendTransmissionHT.ContainsKey("Result"))
                        {
                            m_SendTransmissionHT["Result"] = putSucceed;
                        }
                        else
                        {
                            m_SendTransmissionHT.Add("Result", putSucceed);
                        }
                        break;
                    case "00-00-00-10": // Result of sending unsent transactions
                        byte[] sendData = (byte[])entry.Value;
                        Array.Reverse(sendData);
                        Int32 sendResult = BitConverter.ToInt32(sendData, 0);
                        retStr += "Sending unsent transactions ";
                        if (sendResult == (int)SendAuthResponseResult.SendAuthRespOk)
                        {
                            retStr += "succeed";
                        }
                        else
                        {
                            retStr += "failed (" + sendResult.ToString() + ")";
                            // Failures are also reported through OnErrors, under the name passed
                            // there.
                            OnErrors("ParseSendindTransmissionData", "Sending unsent transactions failed (error " + sendResult.ToString() + ")");
                        }
                        if (m_SendTransmissionHT.ContainsKey("Unsent"))
                        {
                            m_SendTransmissionHT["Unsent"] = sendResult;
                        }
                        else
                        {
                            m_SendTransmissionHT.Add("Unsent", sendResult);
                        }
                        break;
                    case "00-00-00-11": // Result of batch locking
                        byte[] lockData = (byte[])entry.Value;
                        Int32 lockResult = BitConverter.ToInt32(lockData, 0);
                        retStr += "Locking batches ";
                        // Lock result 0 is success. Negative values and a few listed codes get
                        // their own error text, and any other code is reported by number.
                        if (lockResult == 0)
                        {
                            retStr += "succeed";
                        }
                        else
                        {
                            retStr += "failed (" + lockResult.ToString() + ")";
                            if (lockResult < 0)
                            {
                                OnErrors("ParseSendindTransmissionData", "Locking batches failed (connection error)");
                            }
                            else if (lockResult == 3)
                            {
                                OnErrors("ParseSendindTransmissionData", "Locking batches failed (server busy)");
                            }
                            else if (lockResult == 100)
                            {
                                OnErrors("ParseSendindTransmissionData", "Locking batches failed (invalid request)");
                            }
                            else if (lockResult == 101)
                            {
                                OnErrors("ParseSendindTransmissionData", "Locking batches failed (timestamp error)");
                            }
                            else if (lockResult == 102)
                            {
                                OnErrors("ParseSendindTransmissionData", "Locking batches failed (auth error)");
                            }
                            else if (lockResult == 900)
                            {
                                OnErrors("ParseSendindTransmissionData", "Locking batches failed (system error)");
                            }
                            else
                            {
                                OnErrors("ParseSendindTransmissionData", "Locking batches failed (error " + lockResult.ToString() + ")");
                            }
                        }
                        if (m_SendTransmissionHT.ContainsKey("Lock"))
                        {
                            m_SendTransmissionHT["Lock"] = lockResult;
                        }
                        else
                        {
                            m_SendTransmissionHT.Add("Lock", lockResult);
                        }
                        break;
                    case "00-00-00-12": // Result of getting transmission report
                        byte[] reportData = (byte[])entry.Value;
                        int reportResult = BitConverter.ToInt32(reportData, 0);
                        retStr += "Transmission report ";
                        // Report result 0 means no new report and 1 means received; anything else
                        // is a failure, reported by number or by one of the listed texts.
                        if (reportResult == 0)
                        {
                            retStr += "no new report available";
                        }
                        else if (reportResult == 1)
                        {
                            retStr += "received";
                        }
                        else
                        {
                            retStr += "failed (" + reportResult.ToString() + ")";
                            if (reportResult < 0)
                            {
                                OnErrors("ParseSendindTransmissionData", "Transmission report (connection error)");
                            }
                            else if (reportResult == 2)
                            {
                                OnErrors("ParseSendindTransmissionData", "Transmission report failed (invalid request)");
                            }
                            else if (reportResult == 900)
                            {
                                OnErrors("ParseSendindTransmissionData", "Transmission report failed (system error)");
                            }
                            else
                            {
                                OnErrors("ParseSendindTransmissionData", "Transmission report failed (error " + reportResult.ToString() + ")");
                            }
                        }
                        if (m_SendTransmissionHT.ContainsKey("Report"))
                        {
                            m_SendTransmissionHT["Report"] = reportResult;
                        }
                        else
                        {
                            m_SendTransmissionHT.Add("Report", reportResult);
                        }
                        break;
                    default:
                        break;
                }
            }
            return retStr;
        }
        private string ParseVisualCardName(byte[] Data)
        {
            Hashtable dtags = CommonFunctions.TLVTags(Data);
            string cardname = "";
            foreach (DictionaryEntry entry in dtags)
            {
                string key = entry.Key.ToString();
                byte[] valueField = (byte[])entry.Value;
                string value = "";
                for (int i = 0; i < valueField.Length; i++)
                {
                    value += Convert.ToChar(valueField[i]);
                }
                switch (key)
                {
                    case "00-00-00-00":
                        // Trimmed so that spaces around the card name do not reach the handler.
                        cardname = value.Trim();
                        break;
                    default:
                        break;
                }
            }
            return cardname;
        }
        private void ParseManualAuthorization(byte[] Data)
        {
            Hashtable dtags = CommonFunctions.TLVTags(Data);
            string MerchantID = "";
            string PAN = "";
            string Amount = "";
            string PhoneNumber = "";
            string AuthorizationCode = "";
            string key;
            byte[] valueField;
            string value;
            foreach (DictionaryEntry entry in dtags)
            {
                key = entry.Key.ToString();
                valueField = (byte[])entry.Value;     
                value = "";
                for (int i = 0; i < valueField.Length; i++)
                {
                    value += Convert.ToChar(valueField[i]);
                }

                switch (key)
                {
                    case "00-00-00-00":
                        MerchantID = value;
                        break;
                    case "00-00-00-01":
                        PAN = value;
                        break;
                    case "00-00-00-02":
                        Amount = value;
                        break;
                    case "00-00-00-03":
                        PhoneNumber = value;
                        break;
                    default:
                        break;
                }
            }
            // The reply is queued before the forced-reversal state below is raised, so the
            // device's answer does not wait on those handlers.
            ManualAuthorization(MerchantID, PAN, Amount, PhoneNumber, ref AuthorizationCode);
            ParseAndReplyManualAuthorization(AuthorizationCode);
            // An empty authorization code is sent to the device as a refusal and reported locally
            // as a forced online reversal.
            if (AuthorizationCode == "")
            {
                TransactionStateChanged((int)TransactionTypes.Pay, 0, "", (int)AuthorizationResults.OnlineAuthorized, 0, "", "", (byte)TransactionStates.ForceOnlineReversal, "", false, -1, m_TransactionSyncID);
            }
        }
        private void ParseAndReplyManualAuthorization(string AuthorizationCode)
        {
            SagemMessage msg = new SagemMessage();
            // A null or empty code sends the command with no code, which is the refusal form; any
            // other text is sent as the authorization code.
            if (AuthorizationCode == null || AuthorizationCode == "")
            {
                msg.InitMessageStructure(SagemMessage.SagemCommands.ManualAuthorization);
            }
            else
            {
                msg.InitMessageStructure(SagemMessage.SagemCommands.ManualAuthorization, AuthorizationCode);
            }
            SendCommand(msg);
        }
        private void ParseHotCardAction(byte[] Data)
        {
            Hashtable dtags = CommonFunctions.TLVTags(Data);

            // ActionResult starts as ProceedToMain and is passed both as the action code and as
            // the by-ref answer. With no handler the card use is accepted.
            int ActionResult = (int)ApplicationReplyState.ProceedToMain; // default allow process to be continued
            string Instructions = "";
            string Question = "";
            foreach (DictionaryEntry entry in dtags)
            {
                string key = entry.Key.ToString();
                byte[] valueField = (byte[])entry.Value;
                string value = "";
                for (int i = 0; i < valueField.Length; i++)
                {
                    value += Convert.ToChar(valueField[i]);
                }

                switch (key)
                {
                    // Tag 0 is accepted but not used; the action code passed on is the default,
                    // not a value from the device.
                    case "00-00-00-00":
                        break;
                    case "00-00-00-01":
                        Instructions = value;
                        break;
                    case "00-00-00-02":
                        Question = value;
                        break;
                    default:
                        break;
                }
            }
            HotCardAction(ActionResult, Instructions, Question, ref ActionResult);
            ParseAndReplyHotCardAction(ActionResult);
        }
        private void ParseAndReplyHotCardAction(int ActionResult)
        {
            SagemMessage msg = new SagemMessage();
            Boolean AcceptUsage = false;
            // Any value other than ProceedToMain becomes a refusal.
            if (ActionResult == (int)ApplicationReplyState.ProceedToMain)
            {
                AcceptUsage = true;
            }
            msg.InitMessageStructure(SagemMessage.SagemCommands.HotCardAction, AcceptUsage);
            SendCommand(msg);
        }
        private string ParseDoDisplayMenu(byte[] Data)
        {
            Hashtable dtags = CommonFunctions.TLVTags(Data);
            Int32 Result = -1;
            foreach (DictionaryEntry entry in dtags)
            {
                switch (entry.Key.ToString())
                {
                    // Only tag 3 is read: the last byte is the chosen item, and -1 means no
                    // selection was reported.
                    case "00-00-00-03":
                        byte[] tmpdata = (byte[])entry.Value;
                        Result = tmpdata[3];
                        break;
                    default:
                        break;
                }
            }
            GotInput(Convert.ToString(Result));
            return Result.ToString();
        }
        /// <summary>
        /// Clears the previous track 2 and whitelist value first. The event is raised only for a
        /// non-empty track 2.
        /// </summary>
        private void ParseMgStripeData(byte[] Data)
        {
            m_MagneticStripeTrack2 = "";
            m_MagneticStripeWhiteList = -1;
            Hashtable dtags = CommonFunctions.TLVTags(Data);
            byte[] data;
            foreach (DictionaryEntry entry in dtags)
            {
                switch (entry.Key.ToString())
                {
                    case "00-00-00-00":
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            m_MagneticStripeTrack2 += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-03":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        m_MagneticStripeWhiteList = BitConverter.ToInt32(data, 0);
                        break;
                    default:
                        break;
                }
            }
            if (m_MagneticStripeTrack2.Length > 0)
            {
                MgStripeReaden(m_MagneticStripeTrack2);
            }
        }
        /// <summary>
        /// Returns the last byte of the first tag 0 or 7 found, or -1 when neither tag is present.
        /// </summary>
        private int ParseSendingTransmissionData(byte[] Data)
        {
            Hashtable dtags = CommonFunctions.TLVTags(Data);
            foreach (DictionaryEntry entry in dtags)
            {
                switch (entry.Key.ToString())
                {
                    case "00-00-00-00":
                        byte[] tmpdata = (byte[])entry.Value;
                        return tmpdata[3];
                    case "00-00-00-07":
                        byte[] tmpdata2 = (byte[])entry.Value;
                        return tmpdata2[3];
                    default:
                        break;
                }
            }
            return -1;
        }
        private void ParseCurrentTimeData(byte[] Data)
        {
            Hashtable dtags = CommonFunctions.TLVTags(Data);
            var YearMonthDayHourMinSec = new string[6];

            // Cleared first, so a reply that throws leaves DeviceDate empty rather than stale.
            m_DateTime = "";
            foreach (DictionaryEntry entry in dtags)
            {
                switch (entry.Key.ToString())
                {
                    case "00-00-00-00":
                        byte[] data = (byte[])entry.Value;
                        Array.Reverse(data);
                        // Each part is a big-endian 4-byte integer decoded to decimal text, so 00
                        // 00 00 0C gives "12".
                        YearMonthDayHourMinSec[0] = BitConverter.ToInt32(data, 0).ToString();
                        break;
                    case "00-00-00-01":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        YearMonthDayHourMinSec[1] = BitConverter.ToInt32(data, 0).ToString();
                        break;
                    case "00-00-00-02":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        YearMonthDayHourMinSec[2] = BitConverter.ToInt32(data, 0).ToString();
                        break;
                    case "00-00-00-03":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        YearMonthDayHourMinSec[3] = BitConverter.ToInt32(data, 0).ToString();
                        break;
                    case "00-00-00-04":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        YearMonthDayHourMinSec[4] = BitConverter.ToInt32(data, 0).ToString();
                        break;
                    case "00-00-00-05":
                        data = (byte[])entry.Value;
                        Array.Reverse(data);
                        YearMonthDayHourMinSec[5] = BitConverter.ToInt32(data, 0).ToString();
                        break;
                    default:
                        break;
                }

            }
            // The six parts are joined without separators, and a missing part is an empty string.
            // Unpadded numbers can run together, e.g. 2024,5,3 gives "202453".
            m_DateTime = YearMonthDayHourMinSec[0] + YearMonthDayHourMinSec[1] + YearMonthDayHourMinSec[2]
                                          + YearMonthDayHourMinSec[3] + YearMonthDayHourMinSec[4] + YearMonthDayHourMinSec[5];
        }

        private void ParseAndReplyVisualIdentificationResult(Boolean CardMatchState)
        {
            // Each reply helper builds one answer frame and queues it. SendCommand's result is not
            // passed back, so a full queue only shows up as an error report.
            SagemMessage msg = new SagemMessage();
            msg.InitMessageStructure(SagemMessage.SagemCommands.CardVisualIdentification, CardMatchState);
            SendCommand(msg);
        }
        private void ParseAndReplyIsCardPresentResult(Boolean IsCardPresent)
        {
            SagemMessage msg = new SagemMessage();
            msg.InitMessageStructure(SagemMessage.SagemCommands.IsCardPresent, IsCardPresent);
            SendCommand(msg);
        }
        private void ParseAndReplyBypassResult(Boolean BypassState)
        {
            SagemMessage msg = new SagemMessage();
            msg.InitMessageStructure(SagemMessage.SagemCommands.RequestPINBypass, BypassState);
            SendCommand(msg);
        }
        private void ParseAndReplyRefundResult(Boolean RefundAcceptedState, Boolean FullRefund)
        {
            SagemMessage msg = new SagemMessage();
            msg.InitMessageStructure(SagemMessage.SagemCommands.AcceptRefund, RefundAcceptedState, FullRefund);
            SendCommand(msg);
        }

        private Int32 ParseTransactionStatus(byte[] Data)
        {
            Hashtable dtags = CommonFunctions.TLVTags(Data);
            // The defaults are a Pay transaction that failed authorization with unknown entry and
            // state 0, so a status missing those tags is still reported with these values.
            Int32 TransactionType = (int)TransactionTypes.Pay;
            Int32 Sum = 0;
            string ArchiveCode = "";
            Int32 AuthorizationResult = (int)AuthorizationResults.AuthorizationFailed;
            Int32 InputMethod = (int)EntryModes.UnknownEntry;
            string TVR = "";
            string TSI = "";
            string TransactionReceiverAN = "";
            byte TransactionState = 0;
            byte[] data;
            bool Bonus = false;
            bool ManualInput = false;
            bool PrepareTransaction = false;
            bool DebitOnlyPurchase = false;
            bool ForceOnlineAuthorization = false;
            Int32 IssuerCountryCode = -1;

            foreach (DictionaryEntry entry in dtags)
            {
                switch (entry.Key.ToString())
                {
                    case "00-00-00-00":
                        // Integer tags are reversed in place from big-endian before conversion.
                        Array.Reverse((byte[])entry.Value);
                        TransactionType = BitConverter.ToInt32(((byte[])entry.Value), 0);
                        break;
                    case "00-00-00-01":
                        Array.Reverse((byte[])entry.Value);
                        Sum = BitConverter.ToInt32(((byte[])entry.Value), 0);
                        break;
                    case "00-00-00-02":
                        ArchiveCode = "";
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            ArchiveCode += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-03":
                        Array.Reverse((byte[])entry.Value);
                        AuthorizationResult = BitConverter.ToInt32(((byte[])entry.Value), 0);
                        break;
                    case "00-00-00-04":
                        Array.Reverse((byte[])entry.Value);
                        InputMethod = BitConverter.ToInt32(((byte[])entry.Value), 0);
                        break;
                    case "00-00-00-05":
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            TVR += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-06":
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            TSI += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-07":
                        data = (byte[])entry.Value;
                        // The state is the last byte of the value.
                        TransactionState = data[3];
                        break;
                    case "00-00-00-08":
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            TransactionReceiverAN += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-09": // new-transaction-check-identity: yes/no
                        data = (byte[])entry.Value;
                        // The identity flag counts only when the last byte is 1. CheckIdentity is
                        // raised on the first such status, before the state event of this message.
                        if (data[3] == 1)
                        {
                            if (!m_CheckIdentity)
                            {
                                CheckIdentity();
                            }
                            m_CheckIdentity = true;
                        }
                        break;
                    case "00-00-00-10":
                        // Tags 10, 0F and 11 are flags by presence alone; their values are not
                        // read.
                        DebitOnlyPurchase = true;
                        break;
                    case "00-00-00-0B":
                        data = (byte[])entry.Value;
                        // The bonus and manual input flags need a last byte of 1.
                        if (data[3] != 1)
                        {
                            break;
                        }
                        Bonus = true;
                        break;
                    case "00-00-00-0C":
                        data = (byte[])entry.Value;
                        if (data[3] != 1)
                        {
                            break;
                        }
                        ManualInput = true;
                        break;
                    case "00-00-00-0D":
                        data = (byte[])entry.Value;
                        // Failure codes are decoded the same way as for bonus transactions.
                        Array.Reverse(data);
                        for (int i = 0; i < data.Length; i += 4)
                        {
                            AddFailureCode(BitConverter.ToInt32(data, i));
                        }
                        break;
                    case "00-00-00-0F":
                        PrepareTransaction = true;
                        break;
                    case "00-00-00-11":
                        ForceOnlineAuthorization = true;
                        break;
                    case "00-00-00-12":
                        Array.Reverse((byte[])entry.Value);
                        IssuerCountryCode = BitConverter.ToInt32(((byte[])entry.Value), 0);
                        break;
                    case "00-00-00-13":
                        // Text tags are rebuilt from empty, so each status with the tag replaces
                        // the previous value.
                        m_TransactionSyncID = "";
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            m_TransactionSyncID += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-14":
                        m_PAN = "";
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            m_PAN += Convert.ToChar(data[i]);
                        }
                        break;
                    case "00-00-00-15":
                        m_LastTransactionCurrency = "";
                        data = (byte[])entry.Value;
                        for (int i = 0; i < data.Length; i++)
                        {
                            m_LastTransactionCurrency += Convert.ToChar(data[i]);
                        }
                        break;
                    // A tip amount is sent to the API at once, while the loop is still running and
                    // before the state event.
                    case "00-00-00-1B":
                        Array.Reverse((byte[])entry.Value);
                        Hashtable ht = new Hashtable();
                        ht.Add("TipAmount", BitConverter.ToInt32(((byte[])entry.Value), 0));
                        ResponseToAPI(ht);
                        break;
                    default:
                        break;
                }
            }
            // A prepared transaction that reached ForceOnlineReversal after an on-chip bonus read
            // is started again instead of reported. The bonus flags are cleared first, so this
            // happens only once per read.
            if (PrepareTransaction
                && (TransactionState == (int)TransactionStates.ForceOnlineReversal)
                && (!m_Cancelled)
                && (m_BonusInformationState == ReadBonusState.AlreadyRead)
                && (m_BonusReadFromChip))
            {
                m_BonusInformationState = ReadBonusState.DontRead;
                m_BonusReadFromChip = false;
                // The restart reuses the reported transaction type with empty amount tables and an
                // empty archive id, and queues a new transaction command. No state event is raised
                // for this message.
                StartTransactionH(TransactionType, new Hashtable(), "", new Hashtable(), Bonus, ManualInput, ReadBonusState.AlreadyRead, PrepareTransaction, DebitOnlyPurchase, ForceOnlineAuthorization, ref m_ChangeableTexts);
            }
            else
            {
                // All decoded fields go out in one state event; the identity flag and the sync id
                // are the values kept across messages.
                TransactionStateChanged(TransactionType, Sum, ArchiveCode, AuthorizationResult, InputMethod, TVR, TSI, TransactionState, TransactionReceiverAN, m_CheckIdentity, IssuerCountryCode, m_TransactionSyncID);
            }
            return 0;
        }
        /// <summary>
        /// Searches the failure codes by value.
        /// </summary>
        private Boolean FindErrorCode(int ErrorCode)
        {
            Boolean isFound = false;
            foreach (int value in m_FailureCodes)
            {
                if (value == ErrorCode)
                {
                    isFound = true;
                }
            }
            return isFound;
        }
        /// <summary>
        /// Generic prints are formatted as plain text lines with no header blocks, because the
        /// Generic type matches neither receipt flag.
        /// </summary>
        private Boolean ParseGenericPrint(byte[] Data)
        {
            Boolean Ret = false;
            byte ReceiptType = (int)ReceiptLanguages.Generic;
            string fr = ""; // formatted receipt
            string raw = "";
            // The whole print payload becomes one text tag.
            SortedList tagsSorted = TLVTagsForGenericPrint(Data);
            foreach (DictionaryEntry tag in tagsSorted)
            {
                raw += (tag.Key.ToString() + "\t" + tag.Value.ToString() + "\r\n");
            }
            fr = FormatReceiptData(tagsSorted, ReceiptType);
            PrintGenericReceipt(fr);
            Ret = true;
            return Ret;
        }
        /// <summary>
        /// Layout: a 4-byte tag, a big-endian 4-byte length, then that many receipt bytes from
        /// offset 8. The raw bytes are passed on without formatting.
        /// </summary>
        private Boolean ParseTransmissionReceipt(byte[] Data)
        {
            Boolean Ret = false;
            byte[] receipt = null;
            byte[] tag = new byte[4];
            Int32 length = 0;
            Int32 pos = 0;
            Array.Copy(Data, pos, tag, 0, 4);
            byte[] lengthBytes = new byte[4];
            // The length bytes are reversed into little-endian order, so 00 00 01 2C gives 300. A
            // length larger than the data throws to the parser thread's catch, and no event is
            // raised.
            lengthBytes[0] = Data[pos + 7];
            lengthBytes[1] = Data[pos + 6];
            lengthBytes[2] = Data[pos + 5];
            lengthBytes[3] = Data[pos + 4];
            length = BitConverter.ToInt32(lengthBytes, 0);
            receipt = new byte[length];
            Array.Copy(Data, 8, receipt, 0, length);
            PrintTransmissionReceipt(receipt);
            return Ret;
        }
        /// <summary>
        /// Stores the formatted text and raw tag list as the merchant or customer copy by tag 0062,
        /// then raises the print event. Unknown types are printed but not stored.
        /// </summary>
        private Boolean ParseTransactionReceipt(byte[] Data)
        {
            Boolean Ret = false;
            byte ReceiptType = 0xFF;
            string fr = ""; // formatted receipt
            string raw = "";
            SortedList tagsSorted = TLVTagsForReceipt(Data);
            if (tagsSorted.ContainsKey("0062"))
            {
                string receiptType = tagsSorted["0062"].ToString();
                switch (receiptType)
                {
                    // Only "0" and "1" are known. Any other value or a missing tag leaves 0xFF,
                    // which is formatted without header blocks and stored nowhere.
                    case "0": ReceiptType = (int)ReceiptLanguages.MerchantSwedish; break;
                    case "1": ReceiptType = (int)ReceiptLanguages.CustomerSwedish; break;
                }
            }
            foreach (DictionaryEntry tag in tagsSorted)
            {
                raw += (tag.Key.ToString() + "\t" + tag.Value.ToString() + "\n");
            }
            fr = FormatReceiptData(tagsSorted, ReceiptType);
            switch (ReceiptType)
            {
                case ((int)ReceiptLanguages.MerchantSwedish):
                    m_ReceiptDataMerchant = fr;
                    m_ReceiptTagsMerchant = raw;
                    break;
                case ((int)ReceiptLanguages.CustomerSwedish):
                    m_ReceiptDataCustomer = fr;
                    m_ReceiptTagsCustomer = raw;
                    break;
            }
            // An unknown type reaches the handler as 255.
            PrintTransactionReceipt(Convert.ToInt32(ReceiptType), fr);
            return Ret;
        }
        /// <summary>
        /// Puts both parts on one line if they fit, otherwise breaks before string2. With a limit
        /// of 32, "Merchant:" plus a 30-char id becomes two lines.
        /// </summary>
        private string LineLengthCheck(string string1, string string2, int lineLength)
        {
            string returnstr = string1 + string2;
            if (returnstr.Length > lineLength)
            {
                returnstr = string1 + "\r\n" + string2;
            }
            returnstr += "\r\n";
            return returnstr;
        }

		/// <summary>
		/// Right-aligns string2 within lineLength. Nothing is truncated, so a too-long string1
		/// pushes the line past the width.
		/// </summary>
		private string AlignLeftAndRight(string string1, string string2, int lineLength)
		{
			// At width 38, "Total:" and "12,50" give the left part padded to 33 columns, then the
			// 5 chars. If string2 is longer than lineLength, PadRight gets a negative width and
			// throws.
			return string1.PadRight(lineLength - string2.Length) + string2 + "\r\n";
		}

        /// <summary>
        /// Builds printable text. The width is 38 columns, or 32 when ReceiptLayout is 1. The
        /// header and footer blocks appear only on merchant or customer copies when the matching
        /// MerchantInformation flag is set.
        /// </summary>
        private string FormatReceiptData(SortedList Tags, byte ReceiptType)
        {
            string fr = "";
            string extraData = "";

            int LineLength = 38;
            // Any ReceiptLayout other than 1 keeps 38 columns.
            if (ReceiptLayout == 1) LineLength = 32;

            // && binds tighter than ||, so each receipt type is paired with its own flag.
            if (ReceiptType == (int)ReceiptLanguages.CustomerSwedish && m_MerchantInformationOnCustomerReceipt ||
                ReceiptType == (int)ReceiptLanguages.MerchantSwedish && m_MerchantInformationOnMerchantReceipt)
            {
                // Agents whole header at top
                foreach (string name in new string[] { "006C", "006D", "0065", "0066", "0067", "0068", "0069", "006A", "006B" })
                {
                    string data = "";
                    if (Tags.Contains(name))
                        data = Tags[name].ToString().Trim();
                    else
                    {
                        // Five header names fall back to other tags when missing, so 0065 uses
                        // 0000 when present; the other four names have no fallback.
                        switch (name)
                        {
                            case "0065": if (Tags.Contains("0000")) data = Tags["0000"].ToString().Trim(); break;
                            case "0067": if (Tags.Contains("0001")) data = Tags["0001"].ToString().Trim(); break;
                            case "0069": if (Tags.Contains("0002")) data = Tags["0002"].ToString().Trim(); break;
                            case "006A": if (Tags.Contains("0003")) data = Tags["0003"].ToString().Trim(); break;
                            case "006B": if (Tags.Contains("0004")) data = Tags["0004"].ToString().Trim(); break;
                        }
                    }

                    if (data != "")
                    {
                        // Left padding is half the width minus half the text, e.g. width 38 and 10
                        // chars give 19-5 = 14 spaces. Text of 40 or more chars at width 38 makes
                        // the count negative and throws.
                        string centered = new string(' ', LineLength / 2 - data.Length / 2);
                        centered += data;
                        // PadRight fills each centered line to the full width.
                        fr += centered.PadRight(LineLength, ' ');
                        fr += "\r\n";
                    }
                }
            }

            if (ReceiptType == (int)ReceiptLanguages.Generic)
            {
                foreach (DictionaryEntry tag in Tags)
                {
                    // Generic text keeps its own line breaks, turned into CRLF.
                    fr += tag.Value.ToString().Replace("\n", "\r\n") + "\r\n";
                }
            }
            else
            {
                // SortedList enumerates by key, so receipt lines come out in tag order, not in the
                // order the device sent them.
                foreach (DictionaryEntry tag in Tags)
                {
                    string printTag = tag.Key.ToString();
                    // Only the last four characters of the key are matched, so the numbered
                    // "003E-nn" keys do not match any case here.
                    printTag = printTag.Substring(printTag.Length - 4, 4);
                    string value = tag.Value.ToString();
                    switch (printTag)
                    {
                        // These label tags index their value tag directly. If a value tag is
                        // missing, the exception leaves the caller with the error, and no partial
                        // receipt is returned.
                        case "0005": fr += LineLengthCheck((value + ":").PadRight(8), Tags["0006"].ToString(), LineLength); break; // Merchant id
                        case "0007": fr += LineLengthCheck((value + ":").PadRight(8), Tags["0008"].ToString(), LineLength); break; // Terminal id
                        case "0009": fr += LineLengthCheck((value + ":").PadRight(8), Tags["000A"].ToString(), LineLength); break; // POS id
                        case "000B": if (!Tags.ContainsKey("000C")) { break; } fr += LineLengthCheck((value + ":").PadRight(8), Tags["000C"].ToString(), LineLength); break; // Transaction sync id
                        // With tag 001B the PAN line carries that tag right-aligned; otherwise the
                        // PAN can wrap to a line of its own.
                        case "000D": if (Tags.Contains("001B")) { fr += AlignLeftAndRight((value + ":").PadRight(8) + Tags["000E"].ToString(), Tags["001B"].ToString(), LineLength); } else { fr += LineLengthCheck((value + ":").PadRight(8), Tags["000E"].ToString(), LineLength); } break; // Masked PAN
                        // This line needs tags 0010, 0017 and 0018 all present.
                        case "000F": fr += AlignLeftAndRight((value + ":").PadRight(8) + Tags["0010"].ToString(), (Tags["0017"].ToString() + ": " + Tags["0018"].ToString()), LineLength); break; // Transaction status messages coded, Last retry 
                        // The right-hand part is optional and stays empty unless both 0013 and
                        // 0014 exist.
                        case "0011": extraData = ""; if (Tags.Contains("0013") && Tags.Contains("0014")) { extraData = Tags["0013"].ToString() + ": " + Tags["0014"].ToString(); } fr += AlignLeftAndRight((value + ":").PadRight(8) + Tags["0012"].ToString(), extraData, LineLength); break;
                        case "0015": fr += AlignLeftAndRight((value + ":").PadRight(8) + Tags["0016"].ToString(), (Tags["0019"].ToString() + ": " + Tags["001A"].ToString()), LineLength); break; // Amount
                        // Lines built this way are not wrapped, so a long value can run past the
                        // width.
                        case "0022": fr += (value + ":").PadRight(8) + Tags["0023"].ToString() + "\r\n"; break; // match indication
                        case "0024": if (!Tags.ContainsKey("0024") || !Tags.ContainsKey("0025")) { break; } fr += (Tags["0024"].ToString() + ":").PadRight(8) + Tags["0025"].ToString().ToUpper() + "\r\n"; break; // locally approved
                        // Tag 0075 is printed as a line of its own.
                        case "0075": if (Tags.ContainsKey("0075")) { fr += Tags["0075"].ToString() + "\r\n"; } break;
                    }
                }

                // Each total block is set off by a dashed line across the full width.
                if (Tags.ContainsKey("0077")) { fr += "".PadLeft(LineLength, '-') + "\r\n"; fr += AlignLeftAndRight(Tags["0077"].ToString() + ":", Tags["0078"].ToString(), LineLength); } // Total amount due
                if (Tags.ContainsKey("0071")) { fr += "".PadLeft(LineLength, '-') + "\r\n"; fr += AlignLeftAndRight(Tags["0071"].ToString() + ":", Tags["0072"].ToString(), LineLength); } // Get receipt available number of days
                // Tag 007A takes the place of 001E when both exist; both show the amount from
                // 001F.
                if (Tags.ContainsKey("007A"))
                {
                    fr += "".PadLeft(LineLength, '-') + "\r\n";
                    fr += AlignLeftAndRight(Tags["007A"].ToString() + ":", Tags["001F"].ToString(), LineLength);
                    fr += "".PadLeft(LineLength, '-') + "\r\n";
                }
                else if (Tags.ContainsKey("001E"))
                {
                    fr += "".PadLeft(LineLength, '-') + "\r\n";
                    fr += AlignLeftAndRight(Tags["001E"].ToString() + ":", Tags["001F"].ToString(), LineLength);
                    fr += "".PadLeft(LineLength, '-') + "\r\n";
                }
                if (Tags.ContainsKey("0058")) { fr += "\r\n" + "".PadLeft(LineLength, '_') + "\r\n"; fr += Tags["0058"].ToString(); fr += "\r\n"; } // Accept text/Question
                // Only the presence of the signature tag raises CheckSignature, and that happens
                // while formatting.
                if (Tags.ContainsKey("002B")) { CheckSignature(); fr += "\r\n" + "".PadLeft(LineLength, '_') + "\r\n"; fr += Tags["002B"].ToString(); fr += "\r\n"; } // Customer signature confirmation text/Question
                // The signature block needs tags 002A, 0027, 0028 and 0029 whenever 0026 is
                // present.
                if (Tags.ContainsKey("0026"))
                {
                    fr += "\r\n" + Tags["0026"].ToString();
                    if (LineLength == 38)
                    {
                        // The signature line is right-aligned to 25 columns on the wide layout and
                        // 23 on the narrow one.
                        fr += (Tags["002A"].ToString() + "________").PadLeft((25), ' ') + "\r\n";
                    }
                    else
                    {
                        fr += (Tags["002A"].ToString() + "________").PadLeft((23), ' ') + "\r\n";
                    }
                    fr += Tags["0027"].ToString() + " ";
                    fr += Tags["0028"].ToString() + " ";
                    fr += Tags["0029"].ToString() + " ";
                    fr += "\r\n\r\n";
                }

                // Verification
                extraData = "";
                // Tag 0021 is optional, while 001D must be present on every non-generic receipt.
                if (Tags.ContainsKey("0021")) extraData = Tags["0021"].ToString();

                // On the wide layout the verification text and tag 001D share one line. On the
                // narrow layout they go on separate lines.
                if (LineLength == 38)
                {
                    fr += AlignLeftAndRight(extraData, Tags["001D"].ToString(), LineLength);
                }
                else
                {
                    fr += Tags["001D"].ToString() + "\r\n";
                    // On the narrow layout the verification text is printed only when its first
                    // char is not NUL.
                    if (extraData.Length > 0 && extraData[0] != 0) fr += Tags["0021"].ToString() + "\r\n";
                }

                // Receipt holder needs masked pan and last transaction currency for onboard bonuses
                if (ReceiptType == (int)ReceiptLanguages.MerchantSwedish && Tags.ContainsKey("000E")) // masked pan
                {
                    // Only a merchant copy with tag 000E sets the PAN; any other non-generic
                    // receipt clears it, so the last receipt formatted decides PAN.
                    m_PAN = Tags["000E"].ToString();
                }
                else
                {
                    m_PAN = "";
                }

                if (ReceiptType == (int)ReceiptLanguages.MerchantSwedish && Tags.ContainsKey("001F")) // amount
                {
                    try
                    {
                        // The currency is the text after the first space of the amount, e.g.
                        // "12,50 EUR" gives "EUR".
                        int indexOfFirstSpace = Tags["001F"].ToString().IndexOf(' ');
                        if (indexOfFirstSpace != -1) {
                            // With no space in the amount, the currency keeps its previous value.
                            m_LastTransactionCurrency = Tags["001F"].ToString().Substring(indexOfFirstSpace + 1);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        OnErrors("FormatReceiptData", ex.Message);
                    }
                }
            }

            // Agents whole header at bottom
            if (ReceiptType == (int)ReceiptLanguages.CustomerSwedish && m_MerchantInformationOnCustomerReceipt ||
                ReceiptType == (int)ReceiptLanguages.MerchantSwedish && m_MerchantInformationOnMerchantReceipt)
            {
                // The three footer tags are centered the same way as the top header and have no
                // fallbacks.
                foreach (string name in new string[] { "006E", "006F", "0070" })
                {
                    if (Tags.Contains(name))
                    {                        
                        string data = Tags[name].ToString().Trim();
                        string centered = new string(' ', LineLength / 2 - data.Length / 2);
                        centered += data;
                        fr += centered.PadRight(LineLength, ' ');
                        fr += "\r\n";
                    }
                }
             }
            return fr;
        }
        /// <summary>
        /// Returns true only if a host tag was present. The port is big-endian and decoded to its
        /// decimal text. A value of 0 in tag 2 means use SSL.
        /// </summary>
        private Boolean ParseHTTPRequest(byte[] Data, out string Host, out string Port, out string Body, out bool UseSSL)
        {
            Boolean Ret = false;
            Host = "";
            Port = "";
            Body = "";
            UseSSL = false;
            Hashtable tags = CommonFunctions.TLVTags(Data);
            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            foreach (DictionaryEntry tag in tags)
            {
                string key = tag.Key.ToString();
                byte[] valueField = (byte[])tag.Value;
                switch (key)
                {
                    case "00-00-00-00":
                        // Host and body are decoded as ASCII.
                        Host = ascii.GetString(valueField, 0, valueField.Length);
                        Ret = true;
                        break;
                    case "00-00-00-01":
                        // The four bytes are reversed into little-endian order, so 00 00 1F 90
                        // gives "8080".
                        Port = BitConverter.ToInt32(new byte[] { valueField[3], valueField[2], valueField[1], valueField[0] }, 0).ToString();
                        break;
                    case "00-00-00-02":
                        // Any non-zero value means plain HTTP.
                        UseSSL = (BitConverter.ToInt32(new byte[] { valueField[3], valueField[2], valueField[1], valueField[0] }, 0) == 0);
                        break;
                    case "00-00-00-03":
                        Body = ascii.GetString(valueField, 0, valueField.Length);
                        break;
                    default:
                        break;
                }
            }
            return Ret;
        }
        private string ParseRebootReason(byte[] Data)
        {
            string msg = "";
            System.Text.Encoding iso;
            try
            {
                // If this encoding is not available on the platform, ASCII is used instead.
                iso = System.Text.Encoding.GetEncoding(28605);
            }
            catch
            {
                iso = System.Text.Encoding.ASCII;
            }

            Hashtable tags = CommonFunctions.TLVTags(Data);
            foreach (DictionaryEntry tag in tags)
            {
                string key = tag.Key.ToString();
                byte[] valueField = (byte[])tag.Value;
                switch (key)
                {
                    case "00-00-00-00":
                        msg = iso.GetString(valueField, 0, valueField.Length);
                        // The first character's code is the reason index, so the text is mapped by
                        // its first byte only.
                        msg = ConvertRebootReason(msg[0]);
                        break;
                    default:
                        break;
                }
            }
            return msg;
        }

        private string ParseDoPrint(byte[] Data)
        {
            // Returns the text of tag 0, or an empty string when it is missing.
            string msg = "";
            Hashtable tags = CommonFunctions.TLVTags(Data);
            System.Text.Encoding iso;
            try
            {
                iso = System.Text.Encoding.GetEncoding(28605);
            }
            catch
            {
                iso = System.Text.Encoding.ASCII;
            }

            foreach (DictionaryEntry tag in tags)
            {
                string key = tag.Key.ToString();
                byte[] valueField = (byte[])tag.Value;
                switch (key)
                {
                    case "00-00-00-00":
                        msg = iso.GetString(valueField, 0, valueField.Length);
                        break;
                    default:
                        break;
                }
            }
            return msg;
        }

        /// <summary>
        /// Tag 0 layout: byte 0 is the clear flag, bytes 1..4 a big-endian size, then rows of
        /// number, bitmask, length and text starting at byte 5. The loop stops once the offset
        /// reaches size.
        /// </summary>
        private string ParseDoDisplay(byte[] Data)
        {
            // msg starts null. Appending to null gives the text alone, and a reply with no known
            // tags returns null.
            string msg = null;
            Hashtable tags = CommonFunctions.TLVTags(Data);
            System.Text.Encoding iso;
            try
            {
                iso = System.Text.Encoding.GetEncoding(28605);
            }
            catch
            {
                iso = System.Text.Encoding.ASCII;
            }

            foreach (DictionaryEntry tag in tags)
            {
                string key = tag.Key.ToString();
                byte[] valueField = (byte[])tag.Value;
                switch (key)
                {
                    case "00-00-00-00":
                        {
                            // The reported Clear value is the inverse of byte 0.
                            bool clear = !Convert.ToBoolean(valueField[0]);
                            msg += "Clear (" + clear + ") ";
                            // Bytes 1 to 4 hold the size high byte first, and are read in reverse
                            // into little-endian order.
                            int size = BitConverter.ToInt32(new byte[] { valueField[4], valueField[3], valueField[2], valueField[1] }, 0);
                            int i = 5;
                            while (size != 0)
                            {
                                byte rowno = valueField[i];
                                byte rowmask = valueField[i + 1];
                                byte rowlen = valueField[i + 2];
                                string text = iso.GetString(valueField, i + 3, rowlen);
                                msg += "Row " + rowno + " Bitmask " + rowmask + " \"" + text + "\" ";
                                // Each row takes 3 bytes plus its text, so a 5-char row moves i on
                                // by 8. i counts from the start of the value, header bytes
                                // included, when it is compared with size.
                                i += rowlen + 3;
                                if (i >= size)
                                {
                                    break;
                                }
                            }
                        }
                        break;
                    case "00-00-00-01":
                        {                            
                            // Active is true for any non-zero last byte of tag 1.
                            bool active = Convert.ToBoolean(valueField[3]);
                            msg += "Active (" + active + ") ";
                        }
                        break;
                    default:
                        break;
                }
            }
            return msg;
        }

        /// <summary>
        /// Appends the bytes after an 8-byte prefix to a file named after the serial number in the
        /// working directory.
        /// </summary>
        private Boolean StoreTeliumLogs(byte[] Data)
        {
            // The file is opened for appending, so each upload adds to the previous ones. The
            // first 8 bytes are skipped, and a payload shorter than that throws to the parser
            // thread.
            using (FileStream fs = new FileStream( DeviceSerialNumber + ".tel", FileMode.Append))
            {
                fs.Write(Data, 8, Data.Length - 8);
            }
            return true;
        }

        /// <summary>
        /// The outer 4-byte tag and big-endian length wrap the inner list. Each inner entry has a
        /// 4-char ASCII tag, a 4-char hex length (e.g. "001A" is 26 bytes) and that many value
        /// bytes.
        /// </summary>
        private SortedList TLVTagsForReceipt(byte[] Data)
        {
            SortedList TagValueNodes = new SortedList();
            int pos = 0;
            try
            {
                string sRequestTag = "";
                byte[] bRequestValueAndTags = null;
                byte[] bTagLen = new byte[4];
                int lTagLen = 0;
                // Tag
                Array.Copy(Data, pos, bTagLen, 0, 4);
                sRequestTag = BitConverter.ToString(bTagLen);
                byte[] lt = new byte[4];
                lt[0] = Data[pos + 7];
                lt[1] = Data[pos + 6];
                lt[2] = Data[pos + 5];
                lt[3] = Data[pos + 4];
                lTagLen = BitConverter.ToInt32(lt, 0);
                bRequestValueAndTags = new byte[lTagLen];
                // The outer value is copied out, and the inner loop parses it starting again from
                // position 0.
                Array.Copy(Data, 8, bRequestValueAndTags, 0, lTagLen);

                int recLineNo = 0; // "-" separated suffix no
                do
                {
                    string sRespTag = "";
                    string sRespHexLen = "";
                    lTagLen = 0;
                    byte[] bRespValue = null;
                    Array.Copy(bRequestValueAndTags, pos, bTagLen, 0, 4);
                    sRespTag = Convert.ToString(Convert.ToChar(bTagLen[0]));
                    sRespTag += Convert.ToString(Convert.ToChar(bTagLen[1]));
                    sRespTag += Convert.ToString(Convert.ToChar(bTagLen[2]));
                    sRespTag += Convert.ToString(Convert.ToChar(bTagLen[3]));
                    sRespHexLen = Convert.ToString(Convert.ToChar(bRequestValueAndTags[pos + 4]));
                    sRespHexLen += Convert.ToString(Convert.ToChar(bRequestValueAndTags[pos + 5]));
                    sRespHexLen += Convert.ToString(Convert.ToChar(bRequestValueAndTags[pos + 6]));
                    sRespHexLen += Convert.ToString(Convert.ToChar(bRequestValueAndTags[pos + 7]));
                    // The inner length is four hex chars, so "0010" is 16 bytes.
                    lTagLen = Convert.ToInt32(sRespHexLen, 16);
                    bRespValue = new byte[lTagLen];
                    Array.Copy(bRequestValueAndTags, pos + 8, bRespValue, 0, lTagLen);
                    // Each entry takes 8 bytes plus its value.
                    pos += lTagLen + 8;
                    try
                    {
                        string strTagValue = "";
                        foreach (byte o in bRespValue)
                        {
                            // Values become one char per byte.
                            strTagValue += Convert.ToString(Convert.ToChar(o));
                        }
                        // Tag 003E can repeat. Numbering each copy "003E-00", "003E-01"... keeps
                        // the SortedList keys unique and in arrival order. Any other repeated tag
                        // throws on Add and is skipped with an error.
                        if (sRespTag == "003E")
                        {
                            sRespTag = sRespTag + "-" + recLineNo.ToString().PadLeft(2, '0');
                            recLineNo++;
                        }
                        TagValueNodes.Add(sRespTag, strTagValue);
                    }
                    catch (System.Exception ex)
                    {
                        OnErrors("TLVTagsForReceipt(A)", ex.Message);
                        Console.WriteLine("TLVTagsForReceipt add error: " + ex.Message);
                    }
                } while (pos < bRequestValueAndTags.Length);
            }
            catch (System.Exception ex)
            {
                // A bad length throws here, and the tags parsed so far are still returned.
                OnErrors("TLVTagsForReceipt(B)", ex.Message);
            }
            return TagValueNodes;
        }
        
        /// <summary>
        /// Takes the whole outer value as one text tag, keyed by the outer tag bytes as hex, e.g.
        /// "00-00-00-00".
        /// </summary>
        private SortedList TLVTagsForGenericPrint(byte[] Data)
        {
            SortedList TagValueNodes = new SortedList();
            int pos = 0;
            try
            {
                string sRequestTag = "";
                byte[] bRequestValueAndTags = null;
                byte[] bTagLen = new byte[4];
                int lTagLen = 0;
                // Tag
                Array.Copy(Data, pos, bTagLen, 0, 4);
                sRequestTag = BitConverter.ToString(bTagLen);
                byte[] lt = new byte[4];

                lt[0] = Data[pos + 7];
                lt[1] = Data[pos + 6];
                lt[2] = Data[pos + 5];
                lt[3] = Data[pos + 4];
                lTagLen = BitConverter.ToInt32(lt, 0);
                bRequestValueAndTags = new byte[lTagLen];
                Array.Copy(Data, 8, bRequestValueAndTags, 0, lTagLen);
                try
                {
                    string strTagValue = "";
                    foreach (byte o in bRequestValueAndTags)
                    {
                        strTagValue += Convert.ToString(Convert.ToChar(o));
                    }
                    // The list holds a single entry, or none if the outer header could not be
                    // read.
                    TagValueNodes.Add(sRequestTag, strTagValue);
                }
                catch (System.Exception ex)
                {
                    OnErrors("TLVTagsForGenericPrint(A)", ex.Message);
                }
            }
            catch (System.Exception ex)
            {
                OnErrors("TLVTagsForGenericPrint(B)", ex.Message);
            }
            return TagValueNodes;
        }
        /// <summary>
        /// Takes the serial number from "&amp;mid=" up to the next space, and keeps only its last
        /// 20 characters.
        /// </summary>
        private void ParseSerialNbrFromHTTPRequest(string Req)
        {
            if (CommonFunctions.StringContains(Req, "time.php?devtimezone="))
            {
                int pos = Req.IndexOf("&mid=");
                // pos > 0 also rules out a marker at the very start of the text.
                if (pos > 0)
                {
                    // "...&mid=ABC123 HTTP/1.1" gives "ABC123".
                    m_DevSN = Req.Substring(pos + 5);
                    pos = m_DevSN.IndexOf(" ");
                    m_DevSN = m_DevSN.Substring(0, pos);
                    if (m_DevSN.Length >= 20)
                    {
                        m_DevSN = m_DevSN.Substring(m_DevSN.Length - 20, 20);
                    }
                }
            }

        }

        /// <summary>
        /// Forwards the device's raw HTTP request and returns the reply as raw bytes: a rebuilt
        /// status line and headers, then the body. When offline or on failure, one of two fixed
        /// replies is returned, chosen by whether a transaction is running.
        /// </summary>
        private byte[] SendHTTPRequest(string RequestURL, string RequestPort, string RequestBody, bool UseSSL)
        {
            // The offline check comes first, so nothing is parsed and no serial number is taken
            // from the request.
            if (!m_OnlineAvailable)
            {
                if (m_RunningTransaction)
                {
                    return m_HTTPErrorResponse;
                }
                else
                {
                    return m_HTTPGenericErrorResponse;
                }
            }

            byte[] body = null;
            // The serial number is taken from the raw request before it is trimmed.
            ParseSerialNbrFromHTTPRequest(RequestBody);
            string reqtype = "POST";
            // Anything that does not start with GET is sent as POST.
            if (RequestBody.StartsWith("GET"))
                reqtype = "GET";

            // Removes the method name plus two more characters, e.g. "POST /" or "GET /", so uri
            // starts with the path.
            RequestBody = RequestBody.Substring(reqtype.Length + 2);

            string uri = null;
            string[] requestInfo = { "", "", "", "" };
            int requestBodyLength = 0;
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            byte[] data = null;

            HttpWebResponse response = null;
            HttpWebRequest request = null;

            try
            {
                if (reqtype == "GET")
                {
                    // A GET keeps the request line and drops its last 13 characters.
                    uri = RequestBody.Substring(0, RequestBody.Length - 13);
                }
                else
                {
                    // For POST the headers end at the first blank line; the first header line
                    // holds the request line, and the text after the blank line is the form body.
                    int headerLength = RequestBody.IndexOf("\r\n\r\n");
                    string headers = RequestBody.Substring(0, headerLength);
                    requestInfo = CommonFunctions.StringSplit(headers, new char[] { '\r', '\n' });
                    uri = RequestBody.Substring((headerLength + 4));
                    // ContentLength is the text length, which equals the ASCII byte count.
                    requestBodyLength = uri.Length;
                    data = encoding.GetBytes(uri);
                    // The URI is the first header line with its last 9 characters removed, plus
                    // "?". The form body after the blank line is sent as the request body.
                    uri = requestInfo[0].Substring(0, requestInfo[0].Length - 9) + "?";
                }
                  
                // Sets the process-wide callback, so it applies to every HTTPS request in the
                // process. Only certificates with no policy errors are accepted.
                ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback(ValidateCertificate);

                // Ports 80 without SSL and 443 with SSL are left out of the URL. Any other port is
                // written explicitly.
                if (RequestPort == null || RequestPort == "")
                {
                    OnErrors("SendHTTPRequest", "Port was not given. Using port defaults. SSL: " + UseSSL);
                    if (UseSSL)
                    {
                        request = (HttpWebRequest)WebRequest.Create("https://" + RequestURL + "/" + uri);
                    }
                    else
                    {
                        request = (HttpWebRequest)WebRequest.Create("http://" + RequestURL + "/" + uri);
                    }
                }
                else if (RequestPort == "80" && UseSSL == false)
                {
                    request = (HttpWebRequest)WebRequest.Create("http://" + RequestURL + "/" + uri);
                }
                else if (RequestPort == "443" && UseSSL != false)
                {
                    request = (HttpWebRequest)WebRequest.Create("https://" + RequestURL + "/" + uri);
                }
                else if (UseSSL)
                {
                    request = (HttpWebRequest)WebRequest.Create("https://" + RequestURL + ":" + RequestPort.ToString() + "/" + uri);
                }
                else
                {
                    request = (HttpWebRequest)WebRequest.Create("http://" + RequestURL + ":" + RequestPort.ToString() + "/" + uri);
                }

                if (m_HTTPProxyAuthentication)
                {
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                // The timeout covers getting the request stream and the response.
                request.Timeout = m_HTTPTimeout;
                request.Method = reqtype;                
                request.KeepAlive = true;
                request.ProtocolVersion = System.Net.HttpVersion.Version11;

                if (reqtype == "POST")
                {
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = requestBodyLength;
                    // The form body is written before GetResponse is called.
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Close();
                    }
                }
                // GetResponse throws WebException for error status codes, so those reach the catch
                // and get a fixed reply.
                response = (HttpWebResponse)request.GetResponse();
                string headerForm = "";
                byte[] reply = new byte[1];
                // A status other than 200 returns the initial 1-byte array, not an HTTP reply.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    short ret = Convert.ToInt16(response.StatusCode);
                    // The status line is rebuilt from the response, such as "HTTP/1.1 200 OK", and
                    // followed by the received headers.
                    headerForm = "HTTP/" + response.ProtocolVersion.ToString() + " " + ret.ToString() + " ";
                    headerForm += response.StatusDescription + "\r\n";
                    // WebHeaderCollection.ToString gives one header per line and ends with an
                    // empty line.
                    headerForm += response.Headers.ToString();
                    Encoding iso;
                    try
                    {
                        // The header text is encoded with this encoding, or with ASCII if it is
                        // unavailable.
                        iso = System.Text.Encoding.GetEncoding("ISO-8859-15");
                    }
                    catch
                    {
                        iso = System.Text.Encoding.ASCII;
                    }
                    using (Stream strdata = response.GetResponseStream())
                    using (var memoryStream = new MemoryStream())
                    {
                        int count = 0;
                        byte[] buf = new byte[8192];
                        // The body is read in 8 KB blocks until Read returns 0.
                        do
                        {
                            count = strdata.Read(buf, 0, buf.Length);
                            memoryStream.Write(buf, 0, count);
                        } while (count != 0);
                        body = memoryStream.ToArray();
                    }
                    // Header text ends with a blank line. Without Content-Length, one CRLF is
                    // removed so the added header still ends with exactly one blank line.
                    if (!CommonFunctions.StringContains(headerForm, "Content-Length:"))
                    {
                        int trimmedLength = headerForm.Length - 2;
                        headerForm = headerForm.Substring(0, trimmedLength);
                        // A 120-byte body adds "Content-Length: 120" before the final blank line.
                        headerForm = headerForm + "Content-Length: " + body.Length + "\r\n\r\n";
                    }
                    byte[] headerBytes = iso.GetBytes(headerForm);
                    ArrayEx.Resize<byte>(ref reply, body.Length + headerBytes.Length);
                    System.Array.Copy(headerBytes, reply, headerBytes.Length);
                    System.Array.Copy(body, 0, reply, headerBytes.Length, body.Length);
                }
                return reply;
            }
            catch (System.Exception Ex)
            {
                string ExceptionMsg = Ex.Message;
                // For an error status, the server's reply body is added to the reported message.
                if (Ex is WebException)
                {
                    WebException webEx = (WebException)Ex;
                    if (webEx.Response != null)
                    {
                        System.IO.StreamReader reader = new System.IO.StreamReader(webEx.Response.GetResponseStream());
                        ExceptionMsg = ExceptionMsg + ": " + reader.ReadToEnd();
                        reader.Close();
                    }
                }
                OnErrors("SendHTTPRequest", ExceptionMsg);
                StatusUpdateReceived((int)StatusCode.Exception, "SendHTTPRequest: Exception: (" + ExceptionMsg + ")");
                // The fixed reply depends on the running flag at the time of the failure.
                if (m_RunningTransaction)
                {
                    return m_HTTPErrorResponse;
                }
                else
                {
                    return m_HTTPGenericErrorResponse;
                }
            }
            finally
            {
                if (response != null)
                {
                    // for connection closing
                    response.Close();
                    response = null;
                }
                request = null;
            }
        }

        private bool ValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Any chain or name error rejects the certificate.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Builds the frame and queues it. True means queued, not delivered.
        /// </summary>
        private Boolean SendCommand(SagemMessage SgmMsg)
        {
            Boolean SendOk = false;
            int SendSucceed = (int)Sagem.SagemStatus.CommNoData;
            byte[] serialMessage;
            // lock(this) is re-entrant, so SendDataToPort can take the same lock inside it.
            lock (this)
            {
                serialMessage = SgmMsg.RawMessage();
                SendSucceed = SendDataToPort(serialMessage);
            }
            if (SendSucceed == 0)
            {
                SendOk = true;
            }
            else
            {
                // A refused frame is reported with its command and the return code.
                OnErrors("SendCommand()", "Command (" + SgmMsg.SagemCommand + ") failed. Reply: (" + SendSucceed.ToString() + ")");
            }
            return SendOk;
        }
        /// <summary>
        /// Reads one frame from the port: a 7-byte header, DataLength payload bytes, then a 2-byte
        /// CRC. Returns true only when the CRC matches and the payload is non-empty. On every
        /// failure path the input buffer is discarded, so a partial frame is never parsed later.
        /// </summary>
        private Boolean GetSagemResponse(out SagemResponse SagemRsp)
        {
            Boolean NewMessage = false;
            Boolean retval = false;
            SagemRsp = new SagemResponse();
            int headerErrors = 0;
            int rxBufAmount = 0;

            // With nothing to read, this returns false at once without touching the header state.
            if (BytesAvailable() == 0)
            {
                return false;
            }

            if (m_Port != null)
            {
                // A read that finds no data within 4 s throws TimeoutException, which is caught
                // below.
                m_Port.ReadTimeout = 4000;
            }

            // The first header wait is 4 s, and each byte then restarts it at 2 s.
            TimeOuts timeout = new TimeOuts(4000);

            try
            {
                do
                {
                    if (BytesAvailable() > 0)
                    {
                        byte[] _oneByte = new byte[1];
                        // Header bytes are read one at a time.
                        rxBufAmount = ReadBytesFromInterface(ref _oneByte, 0, 1);
                        if (rxBufAmount <= 0) // no reply
                        {
                            continue;
                        }
                        timeout.SetMilliSeconds(m_SerialRecTimeout);

                        // m_rxIndex is a field, not a local, because ReadAck can consume the
                        // leading 'S' while waiting for a transmit ACK. It then leaves m_rxIndex
                        // at 1, and this switch resumes from the second header byte.
                        switch (m_rxIndex)
                        {
                            case 0:
                                if (_oneByte[0] == 'S')
                                {
                                    m_rxIndex++;
                                }
                                else
                                {
                                    // Only the first bad header byte in a call is reported. After
                                    // that the rest of the available bytes are scanned for the
                                    // next 'S', so one garbage burst does not flood the error
                                    // handler.
                                    if (headerErrors == 0)
                                    {
                                        OnErrors("GetSagemResponse", "error in header 1st byte:" + _oneByte[0]);
                                        headerErrors = 1;

                                        while (BytesAvailable() > 0)
                                        {
                                            rxBufAmount = ReadBytesFromInterface(ref _oneByte, 0, 1);

                                            if (_oneByte[0] == 'S')
                                            {
                                                m_rxIndex++;
                                                break;
                                            }
                                            else
                                            {
                                                // m_rxIndex stays 0 for each byte that is not 'S'.
                                                m_rxIndex = 0;
                                                continue;
                                            }
                                        }
                                    }
                                }
                                break;
                            case 1:
                                if (_oneByte[0] == 'W')
                                {
                                    m_rxIndex++;
                                }
                                else
                                {
                                    if (headerErrors == 0)
                                    {
                                        OnErrors("GetSagemResponse", "error in header 2nd byte:" + _oneByte[0]);
                                        headerErrors = 1;
                                    }
                                    m_rxIndex = 0;
                                }
                                break;
                            case 2:
                                // The third header byte must be the protocol version 2. Any other
                                // value restarts header matching from the first byte.
                                if (_oneByte[0] == 2)
                                {
                                    m_rxIndex++;
                                }
                                else
                                {
                                    if (headerErrors == 0)
                                    {
                                        OnErrors("GetSagemResponse", "error in version:" + _oneByte[0]);
                                        headerErrors = 1;
                                    }
                                    m_rxIndex = 0;
                                }
                                break;
                            // Header bytes 3..6 are not checked here. They carry the big-endian
                            // payload length that is decoded below once byte 6 arrives.
                            case 3:
                            case 4:
                            case 5:
                                m_rxIndex++;
                                break;
                            case 6:
                                m_rxIndex++;
                                NewMessage = true;
                                break;
                            default:
                                OnErrors("GetSagemResponse", "error in index");
                                m_rxIndex = 0;
                                break;
                        }
                        // Stores the byte at m_rxIndex - 1, so after the switch advanced the
                        // index, frame slot N holds header byte N. If the index was reset to 0,
                        // nothing is stored.
                        if (m_rxIndex > 0) // not -1
                        {
                            m_rxMsgFrame[m_rxIndex - 1] = _oneByte[0];
                        }
                        if (NewMessage)
                        {
                            headerErrors = 0;
                            // The length is sent most significant byte first. On little-endian
                            // hosts the bytes are reversed before conversion, e.g. 00 00 04 10
                            // gives 1040.
                            if (BitConverter.IsLittleEndian)
                            {
                                SagemRsp.DataLength = BitConverter.ToInt32(new byte[] { m_rxMsgFrame[6], m_rxMsgFrame[5], m_rxMsgFrame[4], m_rxMsgFrame[3] }, 0);
                            }
                            else
                            {
                                SagemRsp.DataLength = BitConverter.ToInt32(m_rxMsgFrame, 3);
                            }
                            SagemRsp.SerialFrame = m_rxMsgFrame;
                            // The header is complete: a failure further on must not leave the index
                            // at 7 for the next frame.
                            m_rxIndex = 0;
                            break;
                        }
                    }
                    else
                    {
                        Thread.Sleep(20);
                    }
                } while (timeout.HasTimedOut() == false);
                if (!NewMessage)
                {
                    OnErrors("GetSagemResponse", "Reading timeout in HEADER");
                    m_rxIndex = 0;
                    return false;
                }

                var sagemData = new byte[SagemRsp.DataLength];
                int readLeft = SagemRsp.DataLength;
                // The receiver ACKs every m_chunkSize bytes counted from the start of the frame,
                // and the 7 header bytes already count toward the first chunk. With 1024 that
                // leaves 1017 payload bytes before the first ACK, then 1024 per later chunk.
                int readChunk = m_chunkSize - SagemRsp.SerialFrame.Length;
                int readAmount;
                while (NewMessage)
                {
                    if (readLeft < readChunk)
                        readAmount = readLeft;
                    else
                        readAmount = readChunk;

                    if (BytesAvailable() > 0)
                    {
                        // If an ACK for the sender is still waiting on the line, it is consumed
                        // first, so it is not read as payload.
                        if (m_SerRxState == SerialStates.SerialChannelAckPending)
                        {
                            ReadAck();
                        }
                        else
                        {
                            // Payload bytes land at offset DataLength - readLeft, so partial reads
                            // fill the buffer in order.
                            rxBufAmount = ReadBytesFromInterface(ref sagemData, (SagemRsp.DataLength - readLeft), readAmount);
                            if (rxBufAmount > 0)
                            {
                                timeout.SetMilliSeconds(m_SerialRecTimeout);
                                readLeft -= rxBufAmount;
                                readChunk -= rxBufAmount;

                                // A full chunk must be acknowledged before the device sends more.
                                // If the ACK cannot be handed to the sender thread in time, the
                                // frame is abandoned.
                                if (readChunk == 0)
                                {
                                    if(!SendSerialAck(SerialAckChars.SerialACK))
                                    {
                                        OnErrors("GetSagemResponse", "Couldn't send ACK in DATA");
                                        DiscardInputData();
                                        return false;
                                    }
                                    readChunk = m_chunkSize;
                                }
                                if (readLeft == 0) // all work done
                                {
                                    NewMessage = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(20);
                    }
                    if (timeout.HasTimedOut() == true)
                    {
                        OnErrors("GetSagemResponse", "Reading timeout in DATA");
                        DiscardInputData();
                        return false;
                    }
                }
            
                // readChunk carries over from the payload loop, so the 2 CRC bytes can also
                // complete a chunk and trigger an ACK before the final EOT.
                var crc = new byte[2];
                NewMessage = true;
                readLeft = 2;
                while (NewMessage)
                {
                    if (readLeft < readChunk)
                        readAmount = readLeft;
                    else
                        readAmount = readChunk;

                    if (BytesAvailable() > 0)
                    {
                        if (m_SerRxState == SerialStates.SerialChannelAckPending)
                        {
                            ReadAck();
                        }
                        else
                        {
                            rxBufAmount = ReadBytesFromInterface(ref crc, (2 - readLeft), readAmount);
                            if (rxBufAmount > 0)
                            {
                                timeout.SetMilliSeconds(m_SerialRecTimeout);
                                readLeft -= rxBufAmount;
                                readChunk -= rxBufAmount;

                                if (readChunk == 0)
                                {
                                    if(!SendSerialAck(SerialAckChars.SerialACK))
                                    {
                                        OnErrors("GetSagemResponse", "Couldn't send ACK in DATA");
                                        DiscardInputData();
                                        return false;
                                    }
                                    readChunk = m_chunkSize;
                                }
                                if (readLeft == 0)
                                {
                                    NewMessage = false;
                                    SagemRsp.SerialCrc = crc;
                                }
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(50);
                    }
                    if (timeout.HasTimedOut() == true)
                    {
                        OnErrors("GetSagemResponse", "Reading timeout in CRC");           
                        DiscardInputData();
                        return false;
                    }
                }
                
                // A zero-length payload is treated as an error, not as an empty command.
                if (sagemData.Length > 0)
                {
                    // The CRC covers header and payload: 7 header bytes plus data, with 2 trailing
                    // slots for the received CRC that are left out of the calculation.
                    byte[] concHeaderData = new byte[sagemData.Length + 9];

                    Array.Copy(m_rxMsgFrame, 0, concHeaderData, 0, 7);
                    Array.Copy(sagemData, 0, concHeaderData, 7, sagemData.Length);
                    Array.Copy(crc, 0, concHeaderData, concHeaderData.Length - 2, 2);

                    // m_rxIndex is reused as the byte cursor of the CRC loop. It is reset to 0
                    // afterwards, ready for the next header.
                    m_rxIndex = 0;
                    // This is the CRC-16 with polynomial 0x1021 and initial value 0xFFFF,
                    // processed most significant bit first. Only the low byte of each 16-bit read
                    // is used, so it steps one byte at a time.
                    ushort crcCalc = 0xffff;
                    while (m_rxIndex < concHeaderData.Length - 2)
                    {
                        ushort tmpCrc = BitConverter.ToUInt16(concHeaderData, m_rxIndex++);
                        tmpCrc &= 0xff;
                        tmpCrc <<= 8;
                        crcCalc ^= tmpCrc;
                        for (var i = 0; i < 8; i++)
                        {
                            if ((crcCalc & 0x8000) == 0x8000)
                            {
                                crcCalc <<= 1;
                                crcCalc ^= 0x1021;
                            }
                            else
                            {
                                crcCalc <<= 1;
                            }
                        }
                    }
                    m_rxIndex = 0;
                    ushort serialCrcFromDevice = 0;

                    // The device sends the CRC high byte first. The two bytes are swapped on
                    // little-endian hosts to match crcCalc.
                    if (System.BitConverter.IsLittleEndian)
                    {
                        serialCrcFromDevice = BitConverter.ToUInt16(new byte[]{crc[1],crc[0]}, 0);
                    }
                    else
                    {
                        serialCrcFromDevice = BitConverter.ToUInt16(crc, 0);
                    }

                    if (crcCalc != serialCrcFromDevice)
                    {
                        OnErrors("GetSagemResponse(F)", "bad CRC");
                        StatusUpdateReceived((int)StatusCode.SerialCRCError, "Rx BAD CRC ");
                        // A bad CRC is answered with CAN, so the device does not treat the frame
                        // as delivered.
                        if (!SendSerialAck(SerialAckChars.SerialCAN))
                        {
                            OnErrors("GetSagemResponse", "Couldn't send CAN ack");
                        }
                        DiscardInputData();
                        return false;
                    }
                    // Only the payload is logged, not the header or the CRC.
                    m_Logger.LogSerial(false, false, sagemData);
                    // EOT after a good CRC closes the frame. It is sent after logging and before
                    // parsing, so a slow parser does not delay the device.
                    if (!SendSerialAck(SerialAckChars.SerialEOT))
                    {
                        OnErrors("GetSagemResponse(F)", "Couldn't send EOT ack");
                    }
    
                    SagemRsp.Data = sagemData;
                    
                    // The first 11 payload bytes are a command prefix that
                    // SagemResponse.ParseMessage reads from Data. CommandData is the rest. A
                    // payload shorter than 11 bytes throws here and ends in the generic exception
                    // branch.
                    byte[] commandData = new byte[sagemData.Length - 11];
                    Array.Copy(sagemData, 11, commandData, 0, sagemData.Length - 11);
                    SagemRsp.CommandData = commandData;
                    SagemRsp.ParseMessage();

                    retval = true;
                }
                else
                {
                    retval = false;
                    SagemRsp.CommandStatus = Sagem.SagemStatus.CommDataError;
                    OnErrors("GetSagemResponse(G)", "No data in sagem response");
                    StatusUpdateReceived((int)StatusCode.Exception, "GetSagemResponse: sagemData.Length <= 2");
                }
            }
            catch (TimeoutException ex)
            {
                // TimeoutException comes from a port read or write that ran past its timeout.
                OnErrors("GetSagemResponse(TimeoutEx)", ex.Message);
                StatusUpdateReceived((int)StatusCode.CommErrorCommTimeoutRx, "GetSagemResponse: TimeoutException");
                SagemRsp.CommandStatus = Sagem.SagemStatus.CommNoData;
                retval = false;
            }
            catch (Exception ex)
            {
                OnErrors("GetSagemResponse(Exception)", ex.Message);
                StatusUpdateReceived((int)Sagem.SagemStatus.CommDataError, "GetSagemResponse: Exception: " + ex.ToString());
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// Hands an ACK byte to whichever thread writes next, and waits up to m_SerialRecTimeout
        /// for it to be written. The states go NoAck -&gt; AckPending (this method) -&gt; AckReady
        /// (writer) -&gt; NoAck (this method). The write is left to PortSender or
        /// SendActuallyDataToPort, so only those threads write to the port.
        /// </summary>
        private Boolean SendSerialAck(SerialAckChars ack)
        {
            // Waits up to 2 s in total, including any time spent behind an earlier pending ACK.
            TimeOuts timeout = new TimeOuts(m_SerialRecTimeout);
            do
            {
                // The first pass queues the ACK. Later passes only wait. If another ACK is already
                // pending on entry, this one is not queued until that one completes.
                if (m_SerRxState == SerialStates.SerialChannelNoAck)
                {
                    m_SerRxAck = ack;
                    m_SerRxState = SerialStates.SerialChannelAckPending;
                }
                else if (m_SerRxState == SerialStates.SerialChannelAckPending)
                {
                    Thread.Sleep(10);
                }
                else if (m_SerRxState == SerialStates.SerialChannelAckReady)
                {
                    m_SerRxState = SerialStates.SerialChannelNoAck;
                    return true;
                }
            } while (timeout.HasTimedOut() == false);
            OnErrors("SendSerialAck", "Ack sending timeout");
            return false;
        }

        /// <summary>
        /// Called while a transmit is waiting for its ACK. Returns true when a byte was taken as
        /// that ACK, false when nothing was pending or the byte started an inbound frame.
        /// </summary>
        private Boolean ReadAck()
        {
            if (m_SerTxState == SerialStates.SerialChannelAckPending)
            {
                byte[] ackbuf = new byte[1];
                if (ReadBytesFromInterface(ref ackbuf, 0, 1) == 1)
                {
                    // An 'S' arriving while no frame is in progress is the start of a device
                    // frame, not an ACK. It is stored as header byte 0 so GetSagemResponse
                    // continues from byte 1, and the transmit keeps waiting.
                    if (ackbuf[0] == 'S' && m_rxIndex == 0)
                    {
                        m_rxIndex = 1;
                        m_rxMsgFrame[0] = ackbuf[0];
                        return false;
                    }
                    else
                    {
                        m_SerTxAck = (SerialAckChars)ackbuf[0];
                        m_SerTxState = SerialStates.SerialChannelAckReady;
                    }
                }
                else
                {
                    // A failed read counts as a reply of 0, which the sender treats as
                    // unrecognized.
                    OnErrors("GetAck", "reading ack failed");
                    m_SerTxAck = 0;
                    m_SerTxState = SerialStates.SerialChannelAckReady;
                }
                return true;
            }
            return false;
        }

        private Int32 BytesAvailable()
        {
            Int32 bytesAvail = 0;
            // A null or closed port reads as 0 bytes, which every caller treats as nothing to do.
            if ((m_Port != null) && m_Port.IsOpen)
            {
                bytesAvail = m_Port.BytesToRead;
            }
            return bytesAvail;
        }

        private Int32 ReadBytesFromInterface(ref byte[] buffer, Int32 offset, Int32 count)
        {
            Int32 readBytes = 0;
            if ((m_Port != null) && m_Port.IsOpen)
            {
                // SerialPort.Read returns once at least one byte is available, which may be fewer
                // than count, so callers use the number returned.
                readBytes = m_Port.Read(buffer, offset, count);
            }
            return readBytes;
        }

        private Int32 WriteBytesToInterface(ref byte[] buffer, Int32 offset, Int32 count)
        {
            Int32 writeCount = 0;
            if ((m_Port != null) && m_Port.IsOpen)
            {
                // Returns count after a write, and 0 when the port is null or closed.
                m_Port.Write(buffer, offset, count);
                writeCount = count;
            }
            return writeCount;
        }

        private void DiscardInputData()
        {
            if ((m_Port != null) && m_Port.IsOpen)
            {
                // Drops everything already received, including the start of any next frame.
                m_Port.DiscardInBuffer();
            }
        }

        private void DiscardOutputData()
        {
            if ((m_Port != null) && m_Port.IsOpen)
            {
                m_Port.DiscardOutBuffer();
            }
        }
        #endregion

        #region "Common functions"

        /// <summary>
        /// Clears the stored receipts before sending. The running flag and failure codes are only
        /// reset if the command could be queued.
        /// </summary>
        public Boolean CreateBonusTransaction(Int32 TransactionType, Int32 ManualEntry, string ArchiveCode, string PAN, Int32 BonusType, Int32 BonusAmount, string BonusValidity)
        {
            Boolean SendOk = false;
            // The receipts are cleared before queuing, even if queuing then fails.
            m_ReceiptDataCustomer = "";
            m_ReceiptTagsCustomer = "";
            m_ReceiptDataMerchant = "";
            m_ReceiptTagsMerchant = "";
            SagemMessage msg = new SagemMessage();
            msg.InitMessageStructure(SagemMessage.SagemCommands.CreateBonusTransaction, TransactionType, ManualEntry, ArchiveCode, PAN, BonusType, BonusAmount, BonusValidity);
            SendOk = SendCommand(msg);
            if (SendOk)
            {
                m_RunningTransaction = true;
                m_FailureCodes.Clear();
            }
            return SendOk;
        }

        public Boolean CreateBonusTransaction(Int32 TransactionType, string PAN, Int32 BonusType, Hashtable BonusAmount, string BonusValidity)
        {
            Boolean SendOk = false;
            m_ReceiptDataCustomer = "";
            m_ReceiptTagsCustomer = "";
            m_ReceiptDataMerchant = "";
            m_ReceiptTagsMerchant = "";
            SagemMessage msg = new SagemMessage();
            // This overload builds the command from the PAN, the bonus type, an amount table and
            // the validity.
            msg.InitMessageStructure(SagemMessage.SagemCommands.CreateBonusTransaction, PAN, BonusType, BonusAmount, BonusValidity);
            SendOk = SendCommand(msg);
            if (SendOk)
            {
                m_RunningTransaction = true;
                m_FailureCodes.Clear();
            }
            return SendOk;
        }
        public Boolean StartTransaction(Int32 Action,
                                             Int32 Amount,
                                             string ArchiveID,
                                             Int32 AmountOther,
                                             Boolean Bonus,
                                             Boolean ManualInput,
                                             ReadBonusState ReadBonus,
                                             Boolean PrepareTransaction,
                                             Boolean DebitOnlyPurchase,
                                             Boolean ForceOnlineAuthorization,
                                             ref ChangeableTexts ct,
                                             ref Hashtable TransactionHT)
        {
            // Resets the cancel, receipt and identity state for the new transaction before queuing
            // it. The bonus read state is set even if queuing fails.
            Boolean SendOk = false;
            m_Cancelled = false;
            m_TryToCancel = false;
            m_ReceiptDataCustomer = "";
            m_ReceiptTagsCustomer = "";
            m_ReceiptDataMerchant = "";
            m_ReceiptTagsMerchant = "";
            m_CheckIdentity = false;
            m_BonusInformationState = ReadBonus;
            SagemMessage msg = new SagemMessage();
            // ct and TransactionHT go to the message builder by ref, so the builder can replace
            // them in the caller's variables.
            msg.InitMessageStructure (SagemMessage.SagemCommands.MakeTransaction,
                                          Action,
                                          Amount,
                                          AmountOther,
                                          ArchiveID,
                                          Bonus,
                                          ManualInput,
                                          ReadBonus,
                                          PrepareTransaction,
                                          DebitOnlyPurchase,
                                          ForceOnlineAuthorization,
                                          ref ct,
                                          ref TransactionHT);
            // A queued transaction sets the running flag and clears the failure codes; the first
            // status reply then arrives through ParseTransactionStatus.
            SendOk = SendCommand(msg);
            if (SendOk)
            {
                m_RunningTransaction = true;
                m_FailureCodes.Clear();
            }
            return SendOk;
        }

        /// <summary>
        /// Unlike StartTransaction, this leaves the bonus read state unchanged.
        /// ParseTransactionStatus relies on that when it restarts a prepared transaction.
        /// </summary>
        public Boolean StartTransactionH(
                                             Int32 Action,
                                             Hashtable Amount,
                                             string ArchiveID,
                                             Hashtable AmountOther,
                                             Boolean Bonus,
                                             Boolean ManualInput,
                                             ReadBonusState ReadBonus,
                                             Boolean PrepareTransaction,
                                             Boolean DebitOnlyPurchase,
                                             Boolean ForceOnlineAuthorization,
                                             ref ChangeableTexts ct)
        {
            Boolean SendOk = false;
            m_Cancelled = false;
            m_TryToCancel = false;
            m_ReceiptDataCustomer = "";
            m_ReceiptTagsCustomer = "";
            m_ReceiptDataMerchant = "";
            m_ReceiptTagsMerchant = "";
            m_CheckIdentity = false;
            SagemMessage msg = new SagemMessage();
            msg.InitMessageStructure(SagemMessage.SagemCommands.MakeTransaction, 
                                          Action,
                                          Amount,
                                          AmountOther,
                                          ArchiveID,
                                          Bonus,
                                          ManualInput,
                                          ReadBonus,
                                          PrepareTransaction,
                                          DebitOnlyPurchase,
                                          ForceOnlineAuthorization,
                                          ref ct);
            SendOk = SendCommand(msg);
            if (SendOk)
            {
                m_RunningTransaction = true;
                m_FailureCodes.Clear();
            }
            return SendOk;
        }

        public Boolean MakeUpdateCheck()
        {
            // These commands carry no arguments, and the device's replies to them are only
            // reported as status.
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.MakeUpdateCheck);
        }
        public Boolean PrintPreviousReceipt()
        {
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.PrintPreviousReceipt);
        }
        public Boolean PrintMerchantInfo()
        {
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.PrintMerchantInfo);
        }
        public Boolean GetTransactionParameters()
        {
            // The reply arrives through OnResponseToAPI as a table of previous payment fields.
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.GetPreviousPaymentParameters);
        }
        public Boolean GetTransactionReceipt()
        {
            // The reply goes through the normal receipt parser and print event, and replaces the
            // stored receipt.
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.PrintPreviousPaymentReceipt);
        }
        public Boolean SendTransactions(Int32 BatchMethod)
        {
            SagemMessage msg = new SagemMessage();
            // The results arrive as SendTransactions replies and fill SendTransmissionHT.
            msg.InitMessageStructure(SagemMessage.SagemCommands.SendTransactions, BatchMethod);
            return SendCommand(msg);
        }
        public Boolean SagemFleetcardPinVerification(Int32 Amount, Int32 PinTries, string CardName, Int32 Language, Int32 Timeout, Int32 Result)
        {
            SagemMessage msg = new SagemMessage();
            // The result arrives as a PinVerification message and raises
            // OnFleetcardPinVerificationDone.
            msg.InitPinVerificationMessageStructure(Amount, PinTries, CardName, Language, Timeout, Result);
            return SendCommand(msg);
        }
        public Boolean ReadBonusInformation(Boolean Cancel, Boolean ManualInput, ref ChangeableTexts ct)
        {
            SagemMessage msg = new SagemMessage();
            // The read result arrives as a ReadBonusInformation reply.
            msg.InitMessageStructure(SagemMessage.SagemCommands.ReadBonusInformation, Cancel, ManualInput, ref ct);
            return SendCommand(msg);
        }
        public Boolean ReadMagneticStripe(Boolean Cancel, Boolean ManualInput, ref ChangeableTexts ct)
        {
            SagemMessage msg = new SagemMessage();
            // The read result arrives as a RequestMagStripe reply carrying track data.
            msg.InitMessageStructure(SagemMessage.SagemCommands.RequestMagStripe, Cancel, ManualInput, ref ct);
            return SendCommand(msg);
        }
        public Boolean ContinueStartUp()
        {
            // The device answers with a ContinueStartUp reply, whose application id can set up a
            // properties request on the next idle.
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.ContinueStartUp);
        }
        /// <summary>
        /// The stored date is cleared, so DeviceDate stays empty until the reply is parsed.
        /// </summary>
        public Boolean GetDeviceDate()
        {
            m_DateTime = "";
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.ReportCurrentTime);
        }
        public Boolean GetTerminalProperties()
        {
            // The reply fills the device identity fields and reports InformationState.
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.GetTerminalProperties);
        }

        /// <summary>
        /// The state is reset to -1 so a caller can tell when the reply has arrived.
        /// </summary>
        public Boolean GetTerminalState()
        {
            m_TerminalState = -1;
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.GetTerminalState);
        }
        /// <summary>
        /// Sets m_TryToCancel before sending. If the command cannot be queued, the flag stays set,
        /// and the next prompt or early state change sends the cancel.
        /// </summary>
        public Boolean CancelTransaction()
        {
            Boolean retval = false;
            m_Cancelled = true;
            m_TryToCancel = true;
            retval = InitAndSendSagemCommand(SagemMessage.SagemCommands.CancelTransaction);
            if (retval)
            {
                m_TryToCancel = false;
            }
            return retval;
        }
        public Boolean EnableDisableMenu(Boolean value)
        {
            SagemMessage msg = new SagemMessage();
            msg.InitMessageStructure(SagemMessage.SagemCommands.EnableDisableMenu, value);
            return SendCommand(msg);
        }
        public Boolean DoDisplay(ref EMVLumoUtil.DoDisplay dp)
        {
            SagemMessage msg = new SagemMessage();
            // The display settings are read from dp, and the reply is reported as text built by
            // ParseDoDisplay.
            msg.InitMessageStructure(SagemMessage.SagemCommands.DoDisplay, dp.ClearScreen, dp.Active, dp.GetRows());
            return SendCommand(msg);
        }
        public Boolean RestartTerminal()
        {
            // The reply runs the same closure and terminal state 1 sequence as a disconnect, with
            // the watcher's handler detached.
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.RestartTerminal);
        }
        private Boolean GetXInput(SagemMessage.SagemCommands cmd, Int32 Line1, Int32 Line2, Int32 Line3, Int32 NextScreen, Int32 InputTimeout, Boolean Active)
        {
            SagemMessage msg = new SagemMessage();
            // Number and amount input share one message layout.
            msg.InitMessageStructure(cmd, Line1, Line2, Line3, NextScreen, InputTimeout, Active);
            return SendCommand(msg);
        }
        public Boolean GetNumberInput(Int32 Line1, Int32 Line2, Int32 Line3, Int32 NextScreen, Int32 InputTimeout, Boolean Active)
        {
            return GetXInput(SagemMessage.SagemCommands.GetNumberInput, Line1, Line2, Line3, NextScreen, InputTimeout, Active);
        }
        public Boolean GetAmountInput(Int32 Line1, Int32 Line2, Int32 Line3, Int32 NextScreen, Int32 InputTimeout)
        {
            // Amount input is always sent with Active false.
            return GetXInput(SagemMessage.SagemCommands.GetAmountInput, Line1, Line2, Line3, NextScreen, InputTimeout, false);
        }
        public Boolean DoPrint(string Text)
        {
            SagemMessage msg = new SagemMessage();
            // The device's reply is reported as its tag 0 text.
            msg.InitMessageStructure(SagemMessage.SagemCommands.DoPrint, Text); 
            return SendCommand(msg);
        }
        public Boolean DoDisplayMenu(string Title, Int32 Timeout, string ItemList)
        {
            SagemMessage msg = new SagemMessage();
            // The chosen item comes back through GotInput.
            msg.InitMessageStructure(SagemMessage.SagemCommands.DoDisplayMenu, Title, Timeout, ItemList);
            return SendCommand(msg);
        }
        public Boolean GetButton(Int32 Timeout)
        {
            SagemMessage msg = new SagemMessage();
            // The pressed button comes back through GotInput.
            msg.InitMessageStructure(SagemMessage.SagemCommands.GetButton, Timeout);
            return SendCommand(msg);
        }
        public Boolean SetDefaultLanguage(string Language)
        {
            SagemMessage msg = new SagemMessage();
            msg.InitMessageStructure(SagemMessage.SagemCommands.SetDefaultLanguage, Language);
            return SendCommand(msg);
        }
        private Boolean InitAndSendSagemCommand(SagemMessage.SagemCommands Cmd)
        {
            SagemMessage msg = new SagemMessage();
            msg.InitMessageStructure(Cmd);
            return SendCommand(msg);
        }
        /// <summary>
        /// Queues the forwarded HTTP reply in the same command the device used for the request.
        /// </summary>
        public Boolean SendFramedHttpResponse(byte[] httpResponse)
        {
            SagemMessage msg = new SagemMessage();
            msg.InitMessageStructure(SagemMessage.SagemCommands.Framed_HTTP_Request, httpResponse);
            return SendCommand(msg);
        }
        /// <summary>
        /// A keep-alive is the HTTP command with a boolean argument and no body. Identical
        /// keep-alives still waiting in the queue are merged by SendDataToPort.
        /// </summary>
        public Boolean SendFramedHttpResponseKeepAlive()
        {
            SagemMessage msg = new SagemMessage();
            msg.InitMessageStructure(SagemMessage.SagemCommands.Framed_HTTP_Request, true);
            return SendCommand(msg);
        }

        public void ClearTransactionData() {
            // Only the PAN and the currency are cleared; receipts and results stay.
            m_PAN = "";
            m_LastTransactionCurrency = "";
        }
        #endregion

    }
}
