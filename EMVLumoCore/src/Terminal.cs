/*
 * Wraps a Sagem device for the transaction dialog. The constructor subscribes one private handler
 * to each of ten device events. Each handler raises the matching public event only when it has
 * subscribers, and passes ref arguments straight through, so a subscriber's answer goes back to
 * the device. A transaction state change is raised as is, and for Complete or ForceOnlineReversal
 * it is then also raised as TransactionFinished. The terminal state the device reports last is
 * kept in m_State. Starting and cancelling a transaction are handed on to the device unchanged.
 */
using System;
using System.Collections;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;

namespace fi.zenleren.EMVLumoCore
{
    /// <summary>
    /// A transaction on the Sagem terminal, as the transaction dialog and EMVLumo run it. The
    /// terminal's transaction events are raised with the dialog's signatures; the end of a
    /// transaction (Complete or ForceOnlineReversal) is raised as TransactionFinished.
    /// </summary>
    public class Terminal
    {
        #region Enums
        /// <summary>
        /// The terminal's transaction actions (EMVLumo.TransactionTypes' numbers).
        /// </summary>
        public enum TransactionTypes
        {
            /// <summary>
            /// StartPayment and StartPaymentH cast this value to int and pass it to the device as
            /// the transaction type, so it has to match the device's number for that action.
            /// </summary>
            CANCEL_REFUND = 1,
        }

        /// <summary>
        /// The terminal's state numbers that end a dialog (EMVLumoAx.TerminalStates).
        /// </summary>
        public enum TerminalState
        {
            NOT_INITIALIZED = 0,
            NOT_RECOVERABLE = 1,
        }

        /// <summary>
        /// ISO 4217 numeric codes.
        /// </summary>
        public enum CurrencyCodes
        {
            /// <summary>
            /// Each value is the numeric code itself, so (int)EUR is 978.
            /// </summary>
            EUR = 978,
            SEK = 752,
        }

        /// <summary>
        /// The dialog's own failure reasons; 1-999 are authorization response codes.
        /// </summary>
        public enum FailureCodes
        {
            TRANSACTION_STARTUP_FAILURE = 1001,
            EMVLUMODEMO_NET_EXCEPTION = 1002,
            EMVTAGIN_NOITAKORTTI = 1003,
            EMVTAGIN_NOITAKORTTI_RECEIPT = 1004,
            TRANSACTION_INTERRUPTED = 1005,
            TRANSACTION_ONLINE_ERROR = 1006,
        }
        #endregion

        #region Events
        /// <summary>
        /// The signature matches the device's state event, so Sagem_TransactionStateChanged can
        /// pass every argument one to one. State can be compared with the Pamauthorization
        /// constants.
        /// </summary>
        public delegate void TransactionStateEventHandler(int TransactionType, int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID);
        public delegate void TransactionReceiptHandler(int ReceiptType, string ReceiptData);
        public delegate void TransactionFinishedHandler(byte StatusCode, int Result, string TransactionReceiverAN);
        /// <summary>
        /// In the ref handlers, the subscriber writes its answer into the ref argument, and the
        /// answer goes back to the device. With no subscriber, the value stays as the device set
        /// it.
        /// </summary>
        public delegate void PINBypassRequestHandler(ref bool BypassAccepted);
        public delegate void CheckIdentityHandler();
        public delegate void ManualAuthorizationHandler(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode);
        public delegate void RefundRequestHandler(ref bool RefundAccepted, ref bool FullRefund);
        public delegate void VisualIdentificationHandler(string CardName, ref bool Accepted);
        public delegate void HotCardActionHandler(int ActionCode, string Instructions, string Question, ref int Result);
        public delegate void IsCardPresentHandler(ref bool Result);
        public delegate void TerminalStateChangedHandler(TerminalState State);

        /// <summary>
        /// Each event is null while it has no subscribers, so every handler checks it before
        /// raising it.
        /// </summary>
        public event TransactionStateEventHandler OnTransactionStateChanged;
        public event TransactionReceiptHandler OnPrintTransactionReceipt;
        public event TransactionFinishedHandler OnTransactionFinished;
        public event PINBypassRequestHandler OnBypassPINRequest;
        public event CheckIdentityHandler OnCheckIdentity;
        public event ManualAuthorizationHandler OnManualAuthorization;
        public event RefundRequestHandler OnRefundRequest;
        public event VisualIdentificationHandler OnVisualIdentificationRequest;
        public event HotCardActionHandler OnHotCardAction;
        public event IsCardPresentHandler OnIsCardPresent;
        public event TerminalStateChangedHandler OnTerminalStateChanged;
        #endregion

        private Sagem m_Sagem;
        private DataStorage m_Storage;
        private Translator m_Translator;
        /// <summary>
        /// The value stays -1 until the device first reports a terminal state. Until then State
        /// returns (TerminalState)(-1), which is not one of the named members.
        /// </summary>
        private int m_State = -1;

        /// <summary>
        /// The ref parameters are only read here. Events start arriving as soon as the constructor
        /// has wired the handlers, so a subscriber attached later misses any event raised before
        /// then.
        /// </summary>
        public Terminal(ref Sagem Device, ref DataStorage Storage)
        {
            m_Sagem = Device;
            m_Storage = Storage;
            // The Translator reads from the same storage as the DataStorage property.
            m_Translator = new Translator(Storage);
            m_Sagem.OnTransactionStateChanged += Sagem_TransactionStateChanged;
            m_Sagem.OnPrintTransactionReceipt += Sagem_PrintTransactionReceipt;
            m_Sagem.OnBypassPINRequest += Sagem_BypassPINRequest;
            m_Sagem.OnCheckIdentity += Sagem_CheckIdentity;
            m_Sagem.OnManualAuthorization += Sagem_ManualAuthorization;
            m_Sagem.OnRefundRequest += Sagem_RefundRequest;
            m_Sagem.OnVisualIdentification += Sagem_VisualIdentification;
            m_Sagem.OnHotCardAction += Sagem_HotCardAction;
            m_Sagem.OnIsCardPresent += Sagem_IsCardPresent;
            m_Sagem.OnTerminalStateChanged += Sagem_TerminalStateChanged;
        }

        #region Properties
        public DataStorage DataStorage
        {
            get { return m_Storage; }
        }

        public Translator Translator
        {
            get { return m_Translator; }
        }

        public bool TerminalDeviceInSlowMode
        {
            // The value is read from the device on every get, so it follows the device's current
            // mode.
            get { return m_Sagem.SlowSendMode; }
        }

        /// <summary>
        /// The terminal's failure codes of the running or last transaction.
        /// </summary>
        public Hashtable FailureReasonInfo
        {
            // Returns whatever Hashtable the device holds at the time of the call.
            get { return m_Sagem.FailureReasonInfo; }
        }

        /// <summary>
        /// The state the terminal reported last.
        /// </summary>
        public TerminalState State
        {
            get { return (TerminalState)m_State; }
        }
        #endregion

        #region Transactions
        /// <summary>
        /// ReadBonus is turned into a ReadBonusState: true gives TryToRead and false gives
        /// DontRead. texts and TransactionHT are passed by ref, so the caller's variables hold
        /// whatever the device leaves in them. The result is the device's own success flag.
        /// </summary>
        public bool StartPayment(TransactionTypes PaymentType, int Amount, string ArchiveID, int AmountOther, bool Bonus, bool ManualInput,
            bool ReadBonus, bool PrepareTransaction, bool DebitPurchaseOnly, bool ForceOnlineAuthorization, ref ChangeableTexts texts, ref Hashtable TransactionHT)
        {
            return m_Sagem.StartTransaction((int)PaymentType, Amount, ArchiveID, AmountOther, Bonus, ManualInput,
                ReadBonus ? ReadBonusState.TryToRead : ReadBonusState.DontRead, PrepareTransaction, DebitPurchaseOnly, ForceOnlineAuthorization, ref texts, ref TransactionHT);
        }

        public bool StartPaymentH(TransactionTypes PaymentType, Hashtable MulticurrencyAmount, string ArchiveID, Hashtable MulticurrencyAmountOther,
            bool Bonus, bool ManualInput, bool DebitPurchaseOnly, bool ForceOnlineAuthorization)
        {
            // The device's current texts are copied into a local variable because
            // StartTransactionH needs a ref argument. If the device replaces them, the replacement
            // goes only into this local variable.
            ChangeableTexts texts = m_Sagem.CurrentChangeableTexts;
            // This form never reads a bonus and never prepares the transaction: it passes DontRead
            // and false.
            return m_Sagem.StartTransactionH((int)PaymentType, MulticurrencyAmount, ArchiveID, MulticurrencyAmountOther, Bonus, ManualInput,
                ReadBonusState.DontRead, false, DebitPurchaseOnly, ForceOnlineAuthorization, ref texts);
        }

        public bool CancelTransaction()
        {
            return m_Sagem.CancelTransaction();
        }
        #endregion

        #region Sagem events
        private void Sagem_TransactionStateChanged(int TransactionType, int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID)
        {
            if (OnTransactionStateChanged != null)
            {
                OnTransactionStateChanged(TransactionType, Sum, ArchiveID, Result, InputType, TVR, TSI, State, TransactionReceiverAN, CheckIdentity, IssuerCountryCode, TransactionSyncID);
            }
            // For example, State = Complete raises TransactionStateChanged and then
            // TransactionFinished, while State = ReadingCardData raises only the first.
            // TransactionFinished is raised even when TransactionStateChanged has no subscribers.
            if ((State == (byte)EMVLumoAPI.TransactionStates.Complete || State == (byte)EMVLumoAPI.TransactionStates.ForceOnlineReversal)
                && OnTransactionFinished != null)
            {
                // The finish reports the same State byte, so a subscriber can tell a completed
                // transaction from a ForceOnlineReversal.
                OnTransactionFinished(State, Result, TransactionReceiverAN);
            }
        }

        private void Sagem_PrintTransactionReceipt(int ReceiptType, string ReceiptData)
        {
            if (OnPrintTransactionReceipt != null)
            {
                OnPrintTransactionReceipt(ReceiptType, ReceiptData);
            }
        }

        private void Sagem_BypassPINRequest(ref bool BypassAccepted)
        {
            if (OnBypassPINRequest != null)
            {
                // With no subscriber, BypassAccepted goes back to the device unchanged.
                OnBypassPINRequest(ref BypassAccepted);
            }
        }

        private void Sagem_CheckIdentity()
        {
            if (OnCheckIdentity != null)
            {
                OnCheckIdentity();
            }
        }

        private void Sagem_ManualAuthorization(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode)
        {
            if (OnManualAuthorization != null)
            {
                // A subscriber sets AuthorizationCode. With no subscriber, the device gets back
                // the code it passed in.
                OnManualAuthorization(MerchantID, PAN, Amount, PhoneNumber, ref AuthorizationCode);
            }
        }

        private void Sagem_RefundRequest(ref bool RefundAccepted, ref bool FullRefund)
        {
            if (OnRefundRequest != null)
            {
                // Both flags are returned to the device as the subscriber leaves them.
                OnRefundRequest(ref RefundAccepted, ref FullRefund);
            }
        }

        private void Sagem_VisualIdentification(string CardName, ref bool Accepted)
        {
            if (OnVisualIdentificationRequest != null)
            {
                OnVisualIdentificationRequest(CardName, ref Accepted);
            }
        }

        private void Sagem_HotCardAction(int ActionCode, string Instructions, string Question, ref int Result)
        {
            if (OnHotCardAction != null)
            {
                // A subscriber reports its choice in Result, which is an int here rather than a
                // flag.
                OnHotCardAction(ActionCode, Instructions, Question, ref Result);
            }
        }

        private void Sagem_IsCardPresent(ref bool Result)
        {
            if (OnIsCardPresent != null)
            {
                OnIsCardPresent(ref Result);
            }
        }

        private void Sagem_TerminalStateChanged(int State)
        {
            // The state is stored before the event is raised, so a subscriber that reads State
            // inside its handler already sees the new value.
            m_State = State;
            if (OnTerminalStateChanged != null)
            {
                // Casting an int to the enum never fails, so a number with no named member is
                // passed on as an unnamed TerminalState value.
                OnTerminalStateChanged((TerminalState)State);
            }
        }
        #endregion
    }
}
