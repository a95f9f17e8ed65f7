using System;
using System.Collections;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using fi.zenleren.EMVLumoCore;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;

namespace fi.zenleren.EMVLumoEvents
{
    /// <summary>
    /// The payment terminal as the APIs see it: the connection, the settings, transactions and
    /// their events. Transactions run through Terminal on the same Sagem, so the transaction
    /// dialog and the APIs share one path. The terminal's other operations are in
    /// EMVLumoOperations.cs.
    /// </summary>
    public partial class EMVLumo
    {
        #region Enums
        /// <summary>
        /// The numbers travel on the wire (XMLCOMM, EMVLumoAx) and are parsed from settings such as "30".
        /// </summary>
        public enum TerminalDeviceTypes
        {
            NoTerminal = 0,
            SagemML30 = 30,
            DC_E280_GRPS = 280,
            MPED400 = 400,
            MPED400CE = 401,
            MPED400CESOCK = 402,
            Sagem930 = 930,
            Sagem930B = 931,
        }

        public enum TransactionTypes
        {
            PURCHASE = 0,
            REFUND = 1,
            INFORMATION_READ = 6,
        }

        /// <summary>
        /// MSD: the card is read outside the combined reader (manual input), as EMVLumoAx's ManualEntry.
        /// </summary>
        public enum CardEntryModes
        {
            CombinedReader = 0,
            MSD = 1,
        }

        /// <summary>
        /// The terminal's own state numbers (EMVLumoAx.TerminalStates).
        /// </summary>
        public enum TerminalStates
        {
            Ready = 2,
        }

        public enum TerminalStatuses
        {
            IDLE = 4,
        }

        /// <summary>
        /// What the terminal is busy with (GetLastMethodCall). After a transmission it also carries
        /// TerminalCommandResults; XMLComm reads 8194 as a bonus read inside PrepareTransaction.
        /// </summary>
        public enum MethodCalls
        {
            ListenEvent = 0,
            TransactionOnGoing = 1,
            GetNumberInput = 2,
            BeginPosting = 3,
        }

        public enum TerminalCommandResults
        {
            RESULT_TERMINAL_NOT_READY = 0x1001,
            RESULT_NO_TRANSMISSION_RECEIPT = 0x1002,
        }

        /// <summary>
        /// SU_EVT_IDL is the terminal's own idle status, passed on as it comes; the others are
        /// raised by EMVLumo, outside the device's status numbers (and not 1000, IsAlive's).
        /// </summary>
        public enum StatusUpdateStatusCodes
        {
            SU_EVT_IDL = (int)EMVLumoAPI.StatusCode.MsgIdleState,
            SU_EVT_EndDoDisplay = 2001,
            SU_ERR_GetInputCancelled = 2002,
        }

        public enum TransactionBatchMethods
        {
            SETTLEMENT = 1,
            PARTIAL_SETTLEMENT = 2,
            UTILITY = 3,
            RECONCILIATION = 4,
        }
        #endregion

        #region Events
        public event StatusUpdateEventHandler OnStatusUpdateReceived;
        public event TransactionStateEventHandler OnTransactionStateChanged;
        public event TransactionFinishedHandler OnTransactionFinished;
        public event TransactionReceiptHandler OnPrintTransactionReceipt;
        public event TerminalStateChangedHandler OnTerminalStateChanged;
        public event PINBypassRequestHandler OnBypassPINRequest;
        public event CheckSignatureHandler OnCheckSignature;
        public event CheckIdentityHandler OnCheckIdentity;
        public event ManualAuthorizationHandler OnManualAuthorizationRequest;
        public event RefundRequestHandler OnRefundRequest;
        public event VisualIdentificationHandler OnVisualIdentificationRequest;
        public event HotCardActionHandler OnHotCardAction;
        public event IsCardPresentHandler OnIsCardPresent;
        #endregion

        #region Fields
        // Shared with EMVLumoOperations.cs.
        private Sagem m_Sagem;
        private Terminal m_Terminal;
        private DataStorage m_Storage;
        private TxtLogger m_Logger;
        private MethodCalls m_LastMethodCall = MethodCalls.ListenEvent;

        private SerialPort m_Port;
        private string m_CommunicationPortname = "";
        private string m_DataStoragePath = "";
        private TerminalDeviceTypes m_TerminalDeviceType = TerminalDeviceTypes.NoTerminal;
        private TransactionTypes m_TransactionType = TransactionTypes.PURCHASE;
        private CardEntryModes m_CardEntryMode = CardEntryModes.CombinedReader;
        private int m_Amount;
        private int m_AmountOther;
        private string m_ArchiveID = "";
        // An absent table is no amounts.
        private Hashtable m_MultiCurrencyAmount = new Hashtable();
        private Hashtable m_MultiCurrencyAmountOther = new Hashtable();
        private bool m_DebitPurchaseOnly;
        private bool m_ForceOnlineAuthorization;
        private string m_UILanguageID = "";
        private bool m_DoPayInUse;
        private bool m_MessagesInTransactionDialog = true;
        private bool m_VikingTerminal;
        // Settings kept here until OpenConnection hands them to Sagem (its defaults).
        private int m_HTTPRequestTimeout = 13000;
        private bool m_HTTPProxyAuthentication;
        private bool m_OnlineAvailable = true;
        private bool m_MerchantInformationOnReceipt = true;
        private bool m_MerchantInformationOnCustomerReceipt;
        private int m_ReceiptLayout;

        // What the last transaction reported.
        private string m_FailureInfo = "";
        private string m_TransactionReceiverAN = "";
        private int m_IssuerCountryCode;
        private bool m_CheckIdentity;
        private bool m_CheckReceiptSignature;
        private int m_TipAmount;
        private int m_FinishedResult = -1;
        private int m_StateTransactionType;
        private int m_StateSum;
        private string m_StateTVR = "";
        private string m_StateTSI = "";
        private string m_ReceiptGeneral = "";
        private string m_ReceiptTransmission = "";
        private string m_ReceiptTransmissionTLV = "";
        private int m_TerminalState;
        private volatile bool m_DialogShown;
        private ManualResetEvent m_TransactionDone = new ManualResetEvent(false);
        private ManualResetEvent m_TerminalInfoRead = new ManualResetEvent(false);
        #endregion

        #region Constructors
        /// <summary>
        /// The DataStorage is made on DataStoragePath when it is first needed.
        /// </summary>
        public EMVLumo()
        {
            m_Logger = new TxtLogger();
        }

        /// <summary>
        /// Creates the logger when the caller has none and hands it back: every server logs through it.
        /// </summary>
        public EMVLumo(ref DataStorage Storage, ref TxtLogger txtLogger)
        {
            if (txtLogger == null)
            {
                txtLogger = new TxtLogger();
            }
            m_Logger = txtLogger;
            m_Storage = Storage;
        }
        #endregion

        #region Errors
        private void OnErrors(string functionName, string errorMessage)
        {
            m_Logger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.ErrorLog, "EMVLumo." + functionName + ": " + errorMessage);
            if (m_Storage != null)
            {
                m_Storage.ReceiveError("EMVLumo", functionName, errorMessage);
            }
        }

        private void CheckStorage()
        {
            if (m_Storage == null)
            {
                m_Storage = new DataStorage(m_DataStoragePath);
            }
        }
        #endregion

        #region Connection
        /// <summary>
        /// Opens the serial port of a Sagem terminal and returns when the terminal has told its
        /// properties. Other device types have no device class: false, and FailureInfo says why.
        /// </summary>
        public bool OpenConnection()
        {
            m_FailureInfo = "";
            if (m_TerminalDeviceType != TerminalDeviceTypes.SagemML30 && m_TerminalDeviceType != TerminalDeviceTypes.Sagem930
                && m_TerminalDeviceType != TerminalDeviceTypes.Sagem930B)
            {
                m_FailureInfo = "No terminal device for the terminal type " + m_TerminalDeviceType;
                return false;
            }
            if (m_Sagem != null)
            {
                return true;
            }
            try
            {
                CheckStorage();
                // Sagem gets the port in its constructor, which makes its port watcher from it. The
                // port is opened only after the events are subscribed: Sagem listens once it is open.
                m_Port = new SerialPort(m_CommunicationPortname);
                EldLogger eldLogger = new EldLogger(ref m_Storage);
                m_Sagem = new Sagem(ref m_Port, ref eldLogger);
                m_Sagem.HTTPRequestTimeout = m_HTTPRequestTimeout;
                m_Sagem.HTTPProxyAuthentication = m_HTTPProxyAuthentication;
                m_Sagem.OnlineAvailable = m_OnlineAvailable;
                m_Sagem.MerchantInformationOnMerchantReceipt = m_MerchantInformationOnReceipt;
                m_Sagem.MerchantInformationOnCustomerReceipt = m_MerchantInformationOnCustomerReceipt;
                m_Sagem.ReceiptLayout = m_ReceiptLayout;
                m_Terminal = new Terminal(ref m_Sagem, ref m_Storage);
                InitTransactionEvents();
                InitOperationEvents();
                m_TerminalInfoRead.Reset();
                m_Port.Open();
                // A terminal that is already running sends no ContinueStartUp.
                m_Sagem.GetTerminalProperties();
                if (!m_TerminalInfoRead.WaitOne(15000, false))
                {
                    m_FailureInfo = "The terminal on " + m_CommunicationPortname + " does not answer";
                    CloseConnection();
                    return false;
                }
                // A MenuState set before the connection (the stored setting) reaches the terminal now.
                if (m_MenuState) m_Sagem.EnableDisableMenu(true);
                return true;
            }
            catch (Exception e)
            {
                m_FailureInfo = e.Message;
                OnErrors("OpenConnection", e.Message);
                CloseConnection();
                return false;
            }
        }

        public bool CloseConnection()
        {
            if (m_Sagem != null)
            {
                CloseOperationEvents();
                m_Sagem.Dispose();
                m_Sagem = null;
                m_Terminal = null;
            }
            if (m_Port != null)
            {
                m_Port.Close();
                m_Port = null;
            }
            return true;
        }

        /// <summary>
        /// Opens the connection when it is not open and asks the terminal for its properties again.
        /// </summary>
        public bool InitializeSystem()
        {
            if (m_Sagem == null)
            {
                return OpenConnection();
            }
            return m_Sagem.GetTerminalProperties();
        }

        /// <summary>
        /// Stores the terminal's identity as settings (the merchant id is the one LumoBase uses
        /// when no terminal is connected).
        /// </summary>
        public void SaveTerminalInfo()
        {
            if (m_Sagem == null || m_Sagem.DeviceSerialNumber == null)
            {
                return;
            }
            CheckStorage();
            m_Storage.SaveSettingString("EMVLumoAgent_MerchantId", m_Sagem.MerchantID);
            m_Storage.SaveSettingString("EMVLumo_TerminalSerialNumber", m_Sagem.DeviceSerialNumber);
            m_Storage.SaveSettingString("EMVLumo_TerminalModel", m_Sagem.DeviceModel);
            m_Storage.SaveSettingString("EMVLumo_TerminalID", m_Sagem.TerminalID);
        }
        #endregion

        #region Properties
        public string CommunicationPortname
        {
            get { return m_CommunicationPortname; }
            set { m_CommunicationPortname = value; }
        }

        public string DataStoragePath
        {
            get { return m_DataStoragePath; }
            set { m_DataStoragePath = value; }
        }

        public TerminalDeviceTypes TerminalDeviceType
        {
            get { return m_TerminalDeviceType; }
            set { m_TerminalDeviceType = value; }
        }

        public TransactionTypes TransactionType
        {
            get { return m_TransactionType; }
            set { m_TransactionType = value; }
        }

        public CardEntryModes CardEntryMode
        {
            get { return m_CardEntryMode; }
            set { m_CardEntryMode = value; }
        }

        /// <summary>
        /// In hundredths.
        /// </summary>
        public int Amount
        {
            get { return m_Amount; }
            set { m_Amount = value; }
        }

        public int AmountOther
        {
            get { return m_AmountOther; }
            set { m_AmountOther = value; }
        }

        /// <summary>
        /// Given by the caller; a finished transaction sets the archive id the terminal reported.
        /// </summary>
        public string ArchiveID
        {
            get { return m_ArchiveID; }
            set { m_ArchiveID = value; }
        }

        public Hashtable MultiCurrencyAmount
        {
            get { return m_MultiCurrencyAmount; }
            set { m_MultiCurrencyAmount = value ?? new Hashtable(); }
        }

        public Hashtable MultiCurrencyAmountOther
        {
            get { return m_MultiCurrencyAmountOther; }
            set { m_MultiCurrencyAmountOther = value ?? new Hashtable(); }
        }

        public bool DebitPurchaseOnly
        {
            get { return m_DebitPurchaseOnly; }
            set { m_DebitPurchaseOnly = value; }
        }

        public bool ForceOnlineAuthorization
        {
            get { return m_ForceOnlineAuthorization; }
            set { m_ForceOnlineAuthorization = value; }
        }

        public string UILanguageID
        {
            get { return m_UILanguageID; }
            set { m_UILanguageID = value; }
        }

        /// <summary>
        /// DoPay's transactions are made in the transaction dialog.
        /// </summary>
        public bool DoPayInUse
        {
            get { return m_DoPayInUse; }
            set { m_DoPayInUse = value; }
        }

        /// <summary>
        /// MakeTransaction shows the transaction dialog, where the cashier answers the terminal's
        /// questions. True until a caller turns it off.
        /// </summary>
        public bool MessagesInTransactionDialog
        {
            get { return m_MessagesInTransactionDialog; }
            set { m_MessagesInTransactionDialog = value; }
        }

        public bool VikingTerminal
        {
            get { return m_VikingTerminal; }
            set { m_VikingTerminal = value; }
        }

        public int HTTPRequestTimeout
        {
            get { return m_HTTPRequestTimeout; }
            set { m_HTTPRequestTimeout = value; if (m_Sagem != null) m_Sagem.HTTPRequestTimeout = value; }
        }

        public bool HTTPProxyAuthentication
        {
            get { return m_HTTPProxyAuthentication; }
            set { m_HTTPProxyAuthentication = value; if (m_Sagem != null) m_Sagem.HTTPProxyAuthentication = value; }
        }

        public bool OnlineAvailable
        {
            get { return m_OnlineAvailable; }
            set { m_OnlineAvailable = value; if (m_Sagem != null) m_Sagem.OnlineAvailable = value; }
        }

        /// <summary>
        /// Merchant information on the merchant's receipt.
        /// </summary>
        public bool MerchantInformationOnReceipt
        {
            get { return m_MerchantInformationOnReceipt; }
            set { m_MerchantInformationOnReceipt = value; if (m_Sagem != null) m_Sagem.MerchantInformationOnMerchantReceipt = value; }
        }

        public bool MerchantInformationOnCustomerReceipt
        {
            get { return m_MerchantInformationOnCustomerReceipt; }
            set { m_MerchantInformationOnCustomerReceipt = value; if (m_Sagem != null) m_Sagem.MerchantInformationOnCustomerReceipt = value; }
        }

        /// <summary>
        /// 0: 38 columns, 1: 32 columns.
        /// </summary>
        public int ReceiptLayout
        {
            get { return m_ReceiptLayout; }
            set { m_ReceiptLayout = value; if (m_Sagem != null) m_Sagem.ReceiptLayout = value; }
        }

        /// <summary>
        /// The terminal's identity as XML; the merchant id is in &lt;Merchant&gt;.
        /// </summary>
        public string DeviceInfo
        {
            get
            {
                if (m_Sagem == null)
                {
                    return "";
                }
                return "<DeviceInfo><Model>" + m_Sagem.DeviceModel + "</Model><SerialNumber>" + m_Sagem.DeviceSerialNumber
                    + "</SerialNumber><Version>" + m_Sagem.DeviceVersion + "</Version><Merchant>" + m_Sagem.MerchantID
                    + "</Merchant><POSID>" + m_Sagem.POSID + "</POSID><TerminalID>" + m_Sagem.TerminalID + "</TerminalID></DeviceInfo>";
            }
        }

        /// <summary>
        /// The state the terminal reported last (Ready once it has told its properties).
        /// </summary>
        public TerminalStates TerminalState
        {
            get { return (TerminalStates)m_TerminalState; }
        }

        /// <summary>
        /// Why the last connection or transaction failed; empty when it did not.
        /// </summary>
        public string FailureInfo
        {
            get { return m_FailureInfo; }
        }

        /// <summary>
        /// The terminal's result of the last finished transaction, -1 before one.
        /// </summary>
        public int TransactionResult
        {
            get { return m_Sagem == null ? -1 : m_Sagem.TransactionResult; }
        }

        public string TransactionReceiverAN
        {
            get { return m_TransactionReceiverAN; }
        }

        public string ReceiptMerchant
        {
            get { return m_Sagem == null || m_Sagem.ReceiptDataMerchant == null ? "" : m_Sagem.ReceiptDataMerchant; }
        }

        public string ReceiptCustomer
        {
            get { return m_Sagem == null || m_Sagem.ReceiptDataCustomer == null ? "" : m_Sagem.ReceiptDataCustomer; }
        }

        public string ReceiptGeneral
        {
            get { return m_ReceiptGeneral; }
        }

        public string ReceiptTransmission
        {
            get { return m_ReceiptTransmission; }
        }

        /// <summary>
        /// The transmission receipt as the terminal sent it, in hex.
        /// </summary>
        public string ReceiptTransmissionTLV
        {
            get { return m_ReceiptTransmissionTLV; }
        }

        public string PAN
        {
            get { return m_Sagem == null ? "" : m_Sagem.PAN; }
        }

        public string LastTransactionCurrency
        {
            get { return m_Sagem == null ? "" : m_Sagem.LastTransactionCurrency; }
        }

        public string Track2Data
        {
            get { return m_Sagem == null ? "" : m_Sagem.MagneticStripeTrack2; }
        }

        public bool QuasiCashTerminal
        {
            get { return m_Sagem != null && m_Sagem.QuasiCashTerminal; }
        }

        public int IssuerCountryCode
        {
            get { return m_IssuerCountryCode; }
        }

        public bool CheckIdentity
        {
            get { return m_CheckIdentity; }
        }

        public bool CheckReceiptSignature
        {
            get { return m_CheckReceiptSignature; }
        }

        public int TipAmount
        {
            get { return m_TipAmount; }
        }
        #endregion

        #region Transactions
        /// <summary>
        /// Makes a transaction of Amount (in the transaction dialog when DoPayInUse or
        /// MessagesInTransactionDialog) and returns when it has ended: true when it was accepted.
        /// </summary>
        public bool MakeTransaction(TransactionTypes TransactionType)
        {
            return Make(TransactionType, false);
        }

        /// <summary>
        /// As MakeTransaction, with MultiCurrencyAmount and MultiCurrencyAmountOther.
        /// </summary>
        public bool MakeMultiCurrencyTransaction(TransactionTypes TransactionType)
        {
            return Make(TransactionType, true);
        }

        private bool Make(TransactionTypes TransactionType, bool multiCurrency)
        {
            m_TransactionType = TransactionType;
            if (m_DoPayInUse || m_MessagesInTransactionDialog)
            {
                return ShowTransactionDialog(multiCurrency);
            }
            if (!(multiCurrency ? StartMultiCurrencyTransaction() : StartTransaction()))
            {
                return false;
            }
            m_TransactionDone.WaitOne();
            return m_FinishedResult == (int)EMVLumoAPI.AuthorizationResults.OnlineAuthorized;
        }

        /// <summary>
        /// Starts a transaction of TransactionType and Amount; its events tell how it goes.
        /// </summary>
        public bool StartTransaction()
        {
            if (!BeginTransaction("StartTransaction"))
            {
                return false;
            }
            Hashtable transactionHT = new Hashtable();
            return EndStart(m_Terminal.StartPayment((Terminal.TransactionTypes)m_TransactionType, m_Amount, m_ArchiveID, m_AmountOther,
                false, m_CardEntryMode == CardEntryModes.MSD, false, false, m_DebitPurchaseOnly, m_ForceOnlineAuthorization,
                ref m_ChangeableTexts, ref transactionHT));
        }

        public bool StartMultiCurrencyTransaction()
        {
            if (!BeginTransaction("StartMultiCurrencyTransaction"))
            {
                return false;
            }
            return EndStart(m_Terminal.StartPaymentH((Terminal.TransactionTypes)m_TransactionType, m_MultiCurrencyAmount, m_ArchiveID,
                m_MultiCurrencyAmountOther, false, m_CardEntryMode == CardEntryModes.MSD, m_DebitPurchaseOnly, m_ForceOnlineAuthorization));
        }

        public bool CancelTransaction()
        {
            if (m_Terminal == null)
            {
                m_FailureInfo = "No connection to the terminal";
                return false;
            }
            return m_Terminal.CancelTransaction();
        }

        /// <summary>
        /// Clears what the previous transaction reported; false when there is no terminal.
        /// </summary>
        private bool BeginTransaction(string functionName)
        {
            m_FailureInfo = "";
            m_FinishedResult = -1;
            m_TipAmount = 0;
            m_CheckIdentity = false;
            m_CheckReceiptSignature = false;
            m_TransactionReceiverAN = "";
            m_TransactionDone.Reset();
            // DoPay sets only the port and the device type: the terminal is opened when first needed.
            if (m_Terminal == null && !OpenConnection())
            {
                OnErrors(functionName, m_FailureInfo);
                return false;
            }
            m_LastMethodCall = MethodCalls.TransactionOnGoing;
            return true;
        }

        private bool EndStart(bool started)
        {
            if (!started)
            {
                m_LastMethodCall = MethodCalls.ListenEvent;
                m_FailureInfo = "The transaction could not be sent to the terminal";
            }
            return started;
        }

        /// <summary>
        /// Shows the transaction dialog modally on the calling thread when it runs a message loop,
        /// else on a thread of its own (MakeTransaction may come from a TCP server's thread), and
        /// waits for it to close.
        /// </summary>
        private bool ShowTransactionDialog(bool multiCurrency)
        {
            if (!BeginTransaction("ShowTransactionDialog"))
            {
                return false;
            }
            if (Application.MessageLoop)
            {
                RunTransactionDialog(multiCurrency);
            }
            else
            {
                Thread dialogThread = new Thread(delegate () { RunTransactionDialog(multiCurrency); });
                dialogThread.SetApartmentState(ApartmentState.STA);
                dialogThread.Start();
                dialogThread.Join();
            }
            if (!m_TransactionDone.WaitOne(0, false))
            {
                m_LastMethodCall = MethodCalls.ListenEvent;
                m_FailureInfo = FailureText(1);
                return false;
            }
            return m_FinishedResult == (int)EMVLumoAPI.AuthorizationResults.OnlineAuthorized;
        }

        private void RunTransactionDialog(bool multiCurrency)
        {
            m_DialogShown = true;
            try
            {
                TransactionDialog dlg = new TransactionDialog(ref m_Terminal, m_UILanguageID);
                dlg.HasErrorMessage += m_Storage.ReceiveError;
                if (multiCurrency)
                {
                    dlg.MultiCurrencyTransaction((Terminal.TransactionTypes)m_TransactionType, m_MultiCurrencyAmount, m_ArchiveID,
                        m_MultiCurrencyAmountOther, false, m_CardEntryMode == CardEntryModes.MSD, m_DebitPurchaseOnly, false);
                }
                else
                {
                    Hashtable transactionHT = new Hashtable();
                    dlg.NormalTransaction((Terminal.TransactionTypes)m_TransactionType, m_Amount, m_ArchiveID, m_AmountOther,
                        false, m_CardEntryMode == CardEntryModes.MSD, m_DebitPurchaseOnly, ref transactionHT);
                }
                dlg.ShowDialog();
                dlg.Dispose();
            }
            catch (Exception e)
            {
                OnErrors("RunTransactionDialog", e.Message);
            }
            finally
            {
                m_DialogShown = false;
            }
        }

        /// <summary>
        /// The terminal's failure reasons, else the result.
        /// </summary>
        private string FailureText(int Result)
        {
            string text = "";
            if (m_Sagem != null)
            {
                for (int i = 0; i < m_Sagem.FailureReasonInfo.Count; i++)
                {
                    text += (text == "" ? "" : ", ") + m_Sagem.FailureReasonInfo[i];
                }
            }
            return text != "" ? text : "Transaction failed, result " + Result;
        }
        #endregion

        #region Terminal events
        private void InitTransactionEvents()
        {
            m_Sagem.HasErrorMessage += m_Storage.ReceiveError;
            m_Sagem.OnStatusUpdateReceived += Sagem_StatusUpdateReceived;
            m_Sagem.OnTerminalStateChanged += Sagem_TerminalStateChanged;
            m_Sagem.OnCheckSignature += Sagem_CheckSignature;
            m_Sagem.OnResponseToAPI += Sagem_TipAmount;
            m_Sagem.OnPrintTransmissionReceipt += Sagem_KeepTransmissionReceipt;
            m_Sagem.OnPrintGenericReceipt += Sagem_KeepGenericReceipt;
            m_Terminal.OnTransactionStateChanged += Terminal_TransactionStateChanged;
            m_Terminal.OnTransactionFinished += Terminal_TransactionFinished;
            m_Terminal.OnPrintTransactionReceipt += Terminal_PrintTransactionReceipt;
            m_Terminal.OnCheckIdentity += Terminal_CheckIdentity;
            m_Terminal.OnBypassPINRequest += Terminal_BypassPINRequest;
            m_Terminal.OnVisualIdentificationRequest += Terminal_VisualIdentificationRequest;
            m_Terminal.OnRefundRequest += Terminal_RefundRequest;
            m_Terminal.OnIsCardPresent += Terminal_IsCardPresent;
            m_Terminal.OnHotCardAction += Terminal_HotCardAction;
            m_Terminal.OnManualAuthorization += Terminal_ManualAuthorization;
        }

        /// <summary>
        /// Answers the terminal's ContinueStartUp, which Sagem leaves to its owner.
        /// </summary>
        private void Sagem_StatusUpdateReceived(int StatusCode, string StatusInfo)
        {
            if (StatusCode == (int)EMVLumoAPI.StatusCode.MsgContinueStartup)
            {
                m_Sagem.ContinueStartUp();
            }
            if (OnStatusUpdateReceived != null)
            {
                OnStatusUpdateReceived(StatusCode, StatusInfo);
            }
        }

        /// <summary>
        /// The terminal has told its properties once it reports InformationState. A restart (1)
        /// ends a transaction that is waited for.
        /// </summary>
        private void Sagem_TerminalStateChanged(int State)
        {
            m_TerminalState = State;
            if (State == (int)EMVLumoAPI.TerminalStates.InformationState)
            {
                m_TerminalInfoRead.Set();
            }
            if (State == 1 && m_LastMethodCall == MethodCalls.TransactionOnGoing)
            {
                m_LastMethodCall = MethodCalls.ListenEvent;
                m_TransactionDone.Set();
            }
            if (OnTerminalStateChanged != null)
            {
                OnTerminalStateChanged(State);
            }
        }

        private void Sagem_CheckSignature()
        {
            m_CheckReceiptSignature = true;
            if (OnCheckSignature != null)
            {
                OnCheckSignature();
            }
        }

        private void Sagem_TipAmount(Hashtable Data)
        {
            if (Data.ContainsKey("TipAmount"))
            {
                m_TipAmount = (int)Data["TipAmount"];
            }
        }

        private void Sagem_KeepTransmissionReceipt(byte[] rcptData)
        {
            m_ReceiptTransmission = System.Text.Encoding.GetEncoding(28591).GetString(rcptData);
            m_ReceiptTransmissionTLV = BitConverter.ToString(rcptData).Replace("-", "");
        }

        private void Sagem_KeepGenericReceipt(string ReceiptData)
        {
            m_ReceiptGeneral = ReceiptData;
        }

        private void Terminal_TransactionStateChanged(int TransactionType, int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID)
        {
            m_StateTransactionType = TransactionType;
            m_StateSum = Sum;
            m_StateTVR = TVR;
            m_StateTSI = TSI;
            m_IssuerCountryCode = IssuerCountryCode;
            m_CheckIdentity = CheckIdentity;
            if (ArchiveID != null && ArchiveID != "")
            {
                m_ArchiveID = ArchiveID;
            }
            if (OnTransactionStateChanged != null)
            {
                OnTransactionStateChanged(TransactionType, Sum, ArchiveID, Result, InputType, TVR, TSI, State, TransactionReceiverAN, CheckIdentity, IssuerCountryCode, TransactionSyncID);
            }
        }

        /// <summary>
        /// Saves the transaction, tells the caller and releases a MakeTransaction that waits.
        /// </summary>
        private void Terminal_TransactionFinished(byte StatusCode, int Result, string TransactionReceiverAN)
        {
            m_FinishedResult = Result;
            m_TransactionReceiverAN = TransactionReceiverAN;
            m_FailureInfo = Result == (int)EMVLumoAPI.AuthorizationResults.OnlineAuthorized ? "" : FailureText(Result);
            m_LastMethodCall = MethodCalls.ListenEvent;
            try
            {
                m_Storage.SaveTransaction(m_Sagem.DeviceSerialNumber, m_TerminalDeviceType.ToString(), m_Sagem.DeviceVersion, m_StateTransactionType,
                    m_ArchiveID, m_StateSum, m_AmountOther, TransactionReceiverAN, m_Sagem.TerminalID, ReceiptMerchant, ReceiptCustomer,
                    m_Sagem.ReceiptTagsMerchant, m_Sagem.ReceiptTagsCustomer, Result, m_StateTVR, m_StateTSI);
            }
            catch (Exception e)
            {
                OnErrors("TransactionFinished", e.Message);
            }
            try
            {
                if (OnTransactionFinished != null)
                {
                    OnTransactionFinished(StatusCode, Result, TransactionReceiverAN);
                }
            }
            finally
            {
                m_TransactionDone.Set();
            }
        }

        private void Terminal_PrintTransactionReceipt(int ReceiptType, string ReceiptData)
        {
            if (OnPrintTransactionReceipt != null)
            {
                OnPrintTransactionReceipt(ReceiptType, ReceiptData);
            }
        }

        private void Terminal_CheckIdentity()
        {
            if (OnCheckIdentity != null)
            {
                OnCheckIdentity();
            }
        }

        // The terminal's questions go to the caller, except while the transaction dialog is shown:
        // there the cashier answers them.
        private void Terminal_BypassPINRequest(ref bool BypassAccepted)
        {
            if (!m_DialogShown && OnBypassPINRequest != null)
            {
                OnBypassPINRequest(ref BypassAccepted);
            }
        }

        private void Terminal_VisualIdentificationRequest(string CardName, ref bool Accepted)
        {
            if (!m_DialogShown && OnVisualIdentificationRequest != null)
            {
                OnVisualIdentificationRequest(CardName, ref Accepted);
            }
        }

        private void Terminal_RefundRequest(ref bool RefundAccepted, ref bool FullRefund)
        {
            if (!m_DialogShown && OnRefundRequest != null)
            {
                OnRefundRequest(ref RefundAccepted, ref FullRefund);
            }
        }

        private void Terminal_IsCardPresent(ref bool Result)
        {
            if (!m_DialogShown && OnIsCardPresent != null)
            {
                OnIsCardPresent(ref Result);
            }
        }

        private void Terminal_HotCardAction(int ActionCode, string Instructions, string Question, ref int Result)
        {
            if (!m_DialogShown && OnHotCardAction != null)
            {
                OnHotCardAction(ActionCode, Instructions, Question, ref Result);
            }
        }

        private void Terminal_ManualAuthorization(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode)
        {
            if (!m_DialogShown && OnManualAuthorizationRequest != null)
            {
                OnManualAuthorizationRequest(MerchantID, PAN, Amount, PhoneNumber, ref AuthorizationCode);
            }
        }

        partial void InitOperationEvents();
        partial void CloseOperationEvents();
        #endregion
    }
}
