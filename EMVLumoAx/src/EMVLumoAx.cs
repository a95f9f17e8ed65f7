/*
 * Exposes a COM-callable object that wraps one EMVLumoEvents.EMVLumo instance (m_Lumo) and
 * forwards property reads and writes, terminal operations and callback events between a COM client
 * and that instance. Each property keeps a private cached copy, so a value set while m_Lumo is
 * null is kept, and most getters refresh that copy from m_Lumo whenever it exists. Every public
 * method except CloseConnection first calls InitLumoComponent. That call creates m_Lumo if needed,
 * pushes seven cached settings into it and subscribes the private relay methods to its events
 * once. Only after that does the method call the matching m_Lumo member, and a failure there
 * yields false, zero or an empty string. Events from m_Lumo reach the client through relay methods
 * that raise this class's public events, which COM sees through the __EMVLumoAx source interface.
 */
namespace fi.zenleren
{
	/// <summary>
	/// The nested source interface is named by its runtime name, with "+" between outer and inner
	/// type, so COM clients receive this class's events as the dispatch methods of __EMVLumoAx. For
	/// that routing to work, each public event must keep the same name and signature as its method
	/// there.
	/// </summary>
	[System.Runtime.InteropServices.ComSourceInterfaces("fi.zenleren.EMVLumoAx+__EMVLumoAx")]
	[Microsoft.VisualBasic.ComClass("c2f399c5-249c-4574-8658-c18796d5283c", "d8f90f89-0498-493d-b887-7e4b270f4402", "42a7a3cd-9ff7-40db-bda3-7439476ba48b")]
	[System.Runtime.InteropServices.Guid("c2f399c5-249c-4574-8658-c18796d5283c")]
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	public class EMVLumoAx : EMVLumoAx._EMVLumoAx
	{
		/// <summary>
		/// Delegate types for the public events. Each signature mirrors the method of the same name
		/// in __EMVLumoAx, and ref parameters carry the subscriber's answer back through the relay
		/// methods to m_Lumo.
		/// </summary>
		public delegate void BonusInformationReadenHandler(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity);
		/// <summary>
		/// Whatever a subscriber writes to BypassAccepted flows back to m_Lumo, because the
		/// BypassPINRequest relay passes the same ref on. With no subscriber, the value m_Lumo
		/// supplied is left unchanged.
		/// </summary>
		public delegate void BypassPINRequestHandler(ref bool BypassAccepted);
		/// <summary>
		/// These numeric values are cast straight to EMVLumo.CardEntryModes, so they must
		/// stay numerically aligned with that enum.
		/// </summary>
		public enum CardEntryModes
		{
			/// <summary>
			/// CombinedReader is the default that the constructor puts in m_CardEntryMode.
			/// InitLumoComponent then pushes it into m_Lumo before every operation until
			/// CardEntryMode is set to something else.
			/// </summary>
			CombinedReader = 0,
			ManualEntry = 1,
		}

		public delegate void CheckIdentityHandler();
		public delegate void CheckSignatureHandler();
		public delegate void GenericEventHandler(string Message);
		public delegate void GotInputHandler(object Result);
		/// <summary>
		/// Result is by ref, so the subscriber's chosen integer is returned to m_Lumo through
		/// HotCardAction.
		/// </summary>
		public delegate void HotCardActionHandler(int ActionCode, string Instructions, string Question, ref int Result);
		public delegate void IsCardPresentHandler(ref bool Result);
		public delegate void ManualAuthorizationRequestHandler(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode);
		public delegate void MgStripeReadenHandler(string Track2);
		public delegate void PrintGenericReceiptHandler(string ReceiptData);
		public delegate void PrintTransactionReceiptHandler(int ReceiptType, string ReceiptData);
		public delegate void PrintTransmissionReceiptHandler(string ReceiptData);
		public delegate void RefundRequestHandler(ref bool RefundAccepted, ref bool FullRefund);
		public delegate void StatusUpdateReceivedHandler(int StatusCode, string StatusInfo);
		/// <summary>
		/// These values are cast numerically, in both directions, to EMVLumo.TerminalDeviceTypes in
		/// TerminalDeviceType and InitLumoComponent. They are not contiguous: for example,
		/// MPED400CE is 401 and SagemML30 is 30. A number that has no member here still casts, but
		/// it has no name on this side.
		/// </summary>
		public enum TerminalDeviceTypes
		{
			NONE = 0,
			MPED400 = 400,
			MPED400CE = 401,
			MPED400CESOCK = 402,
			SagemML30 = 30,
			Sagem930 = 930,
			Sagem930B = 931,
		}
		public delegate void TerminalStateChangedHandler(int TerminalState);
		/// <summary>
		/// Values of this type come from casting m_Lumo.TerminalState in the TerminalState and
		/// TerminalType getters, so the numbers must line up with that property's values.
		/// </summary>
		public enum TerminalStates
		{
			NotInitialized = 0,
			TerminalRebooting = 1,
			TerminalReady = 2,
			TerminalSendingTransactions = 3,
			TerminalInIdleState = 4,
			TerminalSendingTransactionsDone = 5,
			TerminalInitialized = 6,
			ProcessingTransaction = 7,
		}
		/// <summary>
		/// NONE is the only member, and SendTransactionsBatch casts it numerically to
		/// EMVLumo.TransactionBatchMethods.
		/// </summary>
		public enum TransactionBatchMethods
		{
			NONE = 0,
		}
		public delegate void TransactionFinishedHandler(byte StatusCode, int Result, string TransactionReceiverAN);
		/// <summary>
		/// IssuerCountryCode is a string here even though m_Lumo supplies an int. The
		/// TransactionStateChanged relay converts it before raising the event.
		/// </summary>
		public delegate void TransactionStateChangedHandler(int TransactionType, int Amount, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, string IssuerCountryCode, string TransactionSyncId);
		/// <summary>
		/// Cast by numeric value to EMVLumo.TransactionTypes in both directions. The gaps
		/// at 4, 5 and 7 must stay as they are.
		/// </summary>
		public enum TransactionTypes
		{
			Purchase = 0,
			CancelOrRefund = 1,
			CashWithdrawal = 2,
			Cashback = 3,
			Bonus = 6,
			SendTransactions = 8,
		}
		public delegate void VisualIdentificationRequestHandler(string CardName, ref bool Accepted);
		/// <summary>
		/// No InterfaceType is given, so COM treats this interface as dual. The DispIds below are
		/// fixed, and late-bound clients call by these numbers, so renumbering or reusing one
		/// breaks existing callers.
		/// </summary>
		[System.Runtime.InteropServices.Guid("d8f90f89-0498-493d-b887-7e4b270f4402")]
		[System.Runtime.InteropServices.ComVisible(true)]
		public interface _EMVLumoAx
		{
			/// <summary>
			/// Each property repeats its DispId on both the getter and the setter so that COM uses
			/// one id for reading and writing it.
			/// </summary>
			[System.Runtime.InteropServices.DispId(1)]
			TerminalDeviceTypes TerminalDeviceType
			{
				[System.Runtime.InteropServices.DispId(1)]
				get;
				[System.Runtime.InteropServices.DispId(1)]
				set;
			}
			[System.Runtime.InteropServices.DispId(2)]
			string ArchiveID
			{
				[System.Runtime.InteropServices.DispId(2)]
				get;
				[System.Runtime.InteropServices.DispId(2)]
				set;
			}
			[System.Runtime.InteropServices.DispId(3)]
			int Amount
			{
				[System.Runtime.InteropServices.DispId(3)]
				get;
				[System.Runtime.InteropServices.DispId(3)]
				set;
			}
			[System.Runtime.InteropServices.DispId(4)]
			int AmountOther
			{
				[System.Runtime.InteropServices.DispId(4)]
				get;
				[System.Runtime.InteropServices.DispId(4)]
				set;
			}
			[System.Runtime.InteropServices.DispId(5)]
			string CommunicationPortname
			{
				[System.Runtime.InteropServices.DispId(5)]
				get;
				[System.Runtime.InteropServices.DispId(5)]
				set;
			}
			[System.Runtime.InteropServices.DispId(6)]
			string DataStroragePath
			{
				[System.Runtime.InteropServices.DispId(6)]
				get;
				[System.Runtime.InteropServices.DispId(6)]
				set;
			}
			[System.Runtime.InteropServices.DispId(7)]
			bool DebitPurchaseOnly
			{
				[System.Runtime.InteropServices.DispId(7)]
				get;
				[System.Runtime.InteropServices.DispId(7)]
				set;
			}
			[System.Runtime.InteropServices.DispId(8)]
			string DeviceInfo
			{
				[System.Runtime.InteropServices.DispId(8)]
				get;
			}
			[System.Runtime.InteropServices.DispId(9)]
			bool HTTPProxyAuthentication
			{
				[System.Runtime.InteropServices.DispId(9)]
				get;
				[System.Runtime.InteropServices.DispId(9)]
				set;
			}
			[System.Runtime.InteropServices.DispId(10)]
			int IssuerCountryCode
			{
				[System.Runtime.InteropServices.DispId(10)]
				get;
			}
			[System.Runtime.InteropServices.DispId(11)]
			string LastTransactionCurrency
			{
				[System.Runtime.InteropServices.DispId(11)]
				get;
			}
			[System.Runtime.InteropServices.DispId(12)]
			System.Collections.Hashtable MultiCurrencyAmount
			{
				[System.Runtime.InteropServices.DispId(12)]
				get;
				[System.Runtime.InteropServices.DispId(12)]
				set;
			}
			[System.Runtime.InteropServices.DispId(13)]
			System.Collections.Hashtable MultiCurrencyAmountOther
			{
				[System.Runtime.InteropServices.DispId(13)]
				get;
				[System.Runtime.InteropServices.DispId(13)]
				set;
			}
			[System.Runtime.InteropServices.DispId(14)]
			string PAN
			{
				[System.Runtime.InteropServices.DispId(14)]
				get;
			}
			[System.Runtime.InteropServices.DispId(15)]
			string ReceiptTransmissionTLV
			{
				[System.Runtime.InteropServices.DispId(15)]
				get;
			}
			[System.Runtime.InteropServices.DispId(16)]
			int TransactionResult
			{
				[System.Runtime.InteropServices.DispId(16)]
				get;
			}
			[System.Runtime.InteropServices.DispId(17)]
			string FailureInfo
			{
				[System.Runtime.InteropServices.DispId(17)]
				get;
			}
			[System.Runtime.InteropServices.DispId(18)]
			bool MenuState
			{
				[System.Runtime.InteropServices.DispId(18)]
				get;
				[System.Runtime.InteropServices.DispId(18)]
				set;
			}
			[System.Runtime.InteropServices.DispId(19)]
			TransactionTypes TransactionType
			{
				[System.Runtime.InteropServices.DispId(19)]
				get;
				[System.Runtime.InteropServices.DispId(19)]
				set;
			}
			[System.Runtime.InteropServices.DispId(20)]
			TransactionTypes BonusTransactionType
			{
				[System.Runtime.InteropServices.DispId(20)]
				get;
				[System.Runtime.InteropServices.DispId(20)]
				set;
			}
			[System.Runtime.InteropServices.DispId(21)]
			string TransactionReceiverAN
			{
				[System.Runtime.InteropServices.DispId(21)]
				get;
			}
			[System.Runtime.InteropServices.DispId(22)]
			string ReceiptMerchant
			{
				[System.Runtime.InteropServices.DispId(22)]
				get;
			}
			[System.Runtime.InteropServices.DispId(23)]
			string ReceiptCustomer
			{
				[System.Runtime.InteropServices.DispId(23)]
				get;
			}
			[System.Runtime.InteropServices.DispId(24)]
			string ReceiptTransmission
			{
				[System.Runtime.InteropServices.DispId(24)]
				get;
			}
			[System.Runtime.InteropServices.DispId(25)]
			string ReceiptGeneral
			{
				[System.Runtime.InteropServices.DispId(25)]
				get;
			}
			[System.Runtime.InteropServices.DispId(26)]
			string UILanguageID
			{
				[System.Runtime.InteropServices.DispId(26)]
				get;
				[System.Runtime.InteropServices.DispId(26)]
				set;
			}
			[System.Runtime.InteropServices.DispId(27)]
			bool OnlineAvailable
			{
				[System.Runtime.InteropServices.DispId(27)]
				get;
				[System.Runtime.InteropServices.DispId(27)]
				set;
			}
			[System.Runtime.InteropServices.DispId(28)]
			string BluetoothDevicesInRange
			{
				[System.Runtime.InteropServices.DispId(28)]
				get;
			}
			[System.Runtime.InteropServices.DispId(29)]
			CardEntryModes CardEntryMode
			{
				[System.Runtime.InteropServices.DispId(29)]
				get;
				[System.Runtime.InteropServices.DispId(29)]
				set;
			}
			[System.Runtime.InteropServices.DispId(30)]
			bool MerchantInformationOnReceipt
			{
				[System.Runtime.InteropServices.DispId(30)]
				get;
				[System.Runtime.InteropServices.DispId(30)]
				set;
			}
			[System.Runtime.InteropServices.DispId(31)]
			TerminalStates TerminalType
			{
				[System.Runtime.InteropServices.DispId(31)]
				get;
			}
			[System.Runtime.InteropServices.DispId(32)]
			TerminalStates TerminalState
			{
				[System.Runtime.InteropServices.DispId(32)]
				get;
			}
			[System.Runtime.InteropServices.DispId(33)]
			bool CheckReceiptSignature
			{
				[System.Runtime.InteropServices.DispId(33)]
				get;
			}
			[System.Runtime.InteropServices.DispId(34)]
			string Track2Data
			{
				[System.Runtime.InteropServices.DispId(34)]
				get;
			}
			/// <summary>
			/// The default values become optional parameters for COM clients. Calling with no
			/// arguments passes 0, true and false.
			/// </summary>
			[System.Runtime.InteropServices.DispId(35)]
			int BluetoothGetDevicesInRange(int MaxCountOfDevices = 0, bool IncludeAuthenticated = true, bool IncludeRemembered = false);
			[System.Runtime.InteropServices.DispId(36)]
			bool BluetoothPairRequest(string DeviceAddress, string PIN);
			[System.Runtime.InteropServices.DispId(37)]
			void BluetoothRemoveDevice(string DeviceAddress);
			[System.Runtime.InteropServices.DispId(38)]
			bool OpenConnection();
			[System.Runtime.InteropServices.DispId(39)]
			bool CloseConnection();
			[System.Runtime.InteropServices.DispId(40)]
			bool LoadParameters();
			[System.Runtime.InteropServices.DispId(41)]
			bool InitializeSystem();
			[System.Runtime.InteropServices.DispId(42)]
			bool MakeTransaction(TransactionTypes TransactionType);
			[System.Runtime.InteropServices.DispId(43)]
			bool StartTransaction();
			[System.Runtime.InteropServices.DispId(44)]
			bool CancelTransaction();
			[System.Runtime.InteropServices.DispId(45)]
			bool CancelReadBonusInformation();
			[System.Runtime.InteropServices.DispId(46)]
			bool CancelReadMagStripe();
			[System.Runtime.InteropServices.DispId(47)]
			bool CheckUpdate();
			[System.Runtime.InteropServices.DispId(48)]
			bool CreateBonusTransaction(string BonusPAN, int BonusType, int BonusAmount, string BonusValidity);
			[System.Runtime.InteropServices.DispId(49)]
			bool DoDisplay(string XMLText);
			[System.Runtime.InteropServices.DispId(50)]
			bool DoDisplayMenu(string Title, int Timeout, string Itemlist);
			[System.Runtime.InteropServices.DispId(51)]
			bool DoPrint(string Text);
			[System.Runtime.InteropServices.DispId(52)]
			bool EnableDisableMenu(bool Disable);
			[System.Runtime.InteropServices.DispId(53)]
			bool GetAmountInput(int Line1, int Line2, int Line3, int Nextscreen, int Timeout);
			[System.Runtime.InteropServices.DispId(54)]
			bool GetButton(int Timeout);
			[System.Runtime.InteropServices.DispId(55)]
			bool GetNumberInput(int Line1, int Line2, int Line3, int Nextscreen, int Timeout, bool Active);
			[System.Runtime.InteropServices.DispId(56)]
			string GetPreviousReceipts(string ArchiveID, bool GetReceiptInfo);
			[System.Runtime.InteropServices.DispId(57)]
			bool GetTransactionReceipt();
			[System.Runtime.InteropServices.DispId(58)]
			string GetTerminalSerialNumber();
			[System.Runtime.InteropServices.DispId(59)]
			bool MakeMultiCurrencyTransaction(TransactionTypes TransactionType);
			[System.Runtime.InteropServices.DispId(60)]
			bool PrepareTransaction(bool ReadBonusInformation);
			[System.Runtime.InteropServices.DispId(61)]
			bool PrintMerchantInfo();
			[System.Runtime.InteropServices.DispId(62)]
			bool PrintPreviousReceipt();
			[System.Runtime.InteropServices.DispId(63)]
			bool ReadBonusInformation();
			[System.Runtime.InteropServices.DispId(64)]
			bool RestartTerminal();
			[System.Runtime.InteropServices.DispId(65)]
			bool StartMultiCurrencyTransaction();
			[System.Runtime.InteropServices.DispId(66)]
			bool SetDefaultLanguage(string Language);
			[System.Runtime.InteropServices.DispId(67)]
			bool SendTransactionsBatch(TransactionBatchMethods BatchMethod);
			[System.Runtime.InteropServices.DispId(68)]
			bool ReadMagStipe();
		}
		/// <summary>
		/// The events interface is IDispatch-only, so a client's sink receives each event as a call
		/// by the DispId listed here. Its method names must match the public events of the outer
		/// class.
		/// </summary>
		[System.Runtime.InteropServices.Guid("42a7a3cd-9ff7-40db-bda3-7439476ba48b")]
		[System.Runtime.InteropServices.ComVisible(true)]
		[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
		public interface __EMVLumoAx
		{
			[System.Runtime.InteropServices.DispId(1)]
			void OnBonusInformationReaden(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity);
			[System.Runtime.InteropServices.DispId(2)]
			void OnBypassPINRequest(ref bool BypassAccepted);
			[System.Runtime.InteropServices.DispId(3)]
			void OnVisualIdentificationRequest(string CardName, ref bool Accepted);
			[System.Runtime.InteropServices.DispId(4)]
			void OnPrintGenericReceipt(string ReceiptData);
			[System.Runtime.InteropServices.DispId(5)]
			void OnRefundRequest(ref bool RefundAccepted, ref bool FullRefund);
			[System.Runtime.InteropServices.DispId(6)]
			void OnPrintTransmissionReceipt(string ReceiptData);
			[System.Runtime.InteropServices.DispId(7)]
			void OnManualAuthorizationRequest(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode);
			[System.Runtime.InteropServices.DispId(8)]
			void OnCheckSignature();
			[System.Runtime.InteropServices.DispId(9)]
			void OnCheckIdentity();
			[System.Runtime.InteropServices.DispId(10)]
			void OnTransactionFinished(byte StatusCode, int Result, string TransactionReceiverAN);
			[System.Runtime.InteropServices.DispId(11)]
			void OnPrintTransactionReceipt(int ReceiptType, string ReceiptData);
			/// <summary>
			/// IssuerCountryCode arrives as text here, matching TransactionStateChangedHandler and
			/// not the int that m_Lumo raises.
			/// </summary>
			[System.Runtime.InteropServices.DispId(12)]
			void OnTransactionStateChanged(int TransactionType, int Amount, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, string IssuerCountryCode, string TransactionSyncId);
			[System.Runtime.InteropServices.DispId(13)]
			void OnStatusUpdateReceived(int StatusCode, string StatusInfo);
			[System.Runtime.InteropServices.DispId(14)]
			void OnHotCardAction(int ActionCode, string Instructions, string Question, ref int Result);
			[System.Runtime.InteropServices.DispId(15)]
			void OnIsCardPresent(ref bool Result);
			[System.Runtime.InteropServices.DispId(16)]
			void OnTerminalStateChanged(int TerminalState);
			[System.Runtime.InteropServices.DispId(17)]
			void OnGenericEvent(string Message);
			[System.Runtime.InteropServices.DispId(18)]
			void OnMgStripeReaden(string Track2);
			[System.Runtime.InteropServices.DispId(19)]
			void OnGotInput(object Result);
		}
		/// <summary>
		/// The public events that COM clients subscribe to through __EMVLumoAx. In this class they
		/// are raised only by the private relay methods, and only after InitTransactionEvents(true)
		/// has attached those relays to m_Lumo.
		/// </summary>
		public event BonusInformationReadenHandler OnBonusInformationReaden;
		public event BypassPINRequestHandler OnBypassPINRequest;
		public event VisualIdentificationRequestHandler OnVisualIdentificationRequest;
		public event PrintGenericReceiptHandler OnPrintGenericReceipt;
		public event RefundRequestHandler OnRefundRequest;
		public event PrintTransmissionReceiptHandler OnPrintTransmissionReceipt;
		public event ManualAuthorizationRequestHandler OnManualAuthorizationRequest;
		public event CheckSignatureHandler OnCheckSignature;
		public event CheckIdentityHandler OnCheckIdentity;
		public event TransactionFinishedHandler OnTransactionFinished;
		public event PrintTransactionReceiptHandler OnPrintTransactionReceipt;
		public event TransactionStateChangedHandler OnTransactionStateChanged;
		public event StatusUpdateReceivedHandler OnStatusUpdateReceived;
		public event HotCardActionHandler OnHotCardAction;
		public event IsCardPresentHandler OnIsCardPresent;
		public event TerminalStateChangedHandler OnTerminalStateChanged;
		public event GenericEventHandler OnGenericEvent;
		public event MgStripeReadenHandler OnMgStripeReaden;
		public event GotInputHandler OnGotInput;
		/// <summary>
		/// The wrapped component. The constructor creates it, and InitLumoComponent creates a new
		/// one only if it is null at that point; every forwarded call goes through it.
		/// </summary>
		private EMVLumoEvents.EMVLumo m_Lumo;
		/// <summary>
		/// Passed by ref to the EMVLumo constructor inside InitLumoComponent when that method has
		/// to create m_Lumo.
		/// </summary>
		private fi.zenleren.EMVLumoUtil.Storage.DataStorage m_Storage;
		/// <summary>
		/// True while the relay methods are subscribed to m_Lumo's events. It stops repeated
		/// InitLumoComponent calls from subscribing again, which would raise each event more than
		/// once.
		/// </summary>
		private bool m_EventHandlersAdded;
		/// <summary>
		/// Cached copies of the property values. Setters write here first and then forward, and
		/// InitLumoComponent re-sends m_Amount, m_AmountOther, m_ArchiveID, m_CommPortname,
		/// m_TerminalDevType, m_DataStoragePath and m_CardEntryMode to m_Lumo before each
		/// operation.
		/// </summary>
		private int m_Amount;
		private int m_AmountOther;
		private string m_ArchiveID;
		private string m_CommPortname;
		private TerminalDeviceTypes m_TerminalDevType;
		private bool m_OnlineAvailable;
		private bool m_MerchantInformationOnReceipt;
		private string m_DataStoragePath;
		private bool m_DebitPurchaseOnly;
		private string m_DeviceInfo;
		private string m_FailureInfo;
		private bool m_HTTPProxyAuthentication;
		private int m_IssuerCountryCode;
		private string m_LastTransactionCurrency;
		private System.Collections.Hashtable m_MultiCurrencyAmount;
		private System.Collections.Hashtable m_MultiCurrencyAmountOther;
		private string m_PAN;
		private string m_ReceiptTransmissionTLV;
		private int m_TransactionResult;
		private string m_ReceiptMerchant;
		private string m_ReceiptCustomer;
		private string m_ReceiptTransmission;
		private string m_ReceiptGeneral;
		private string m_UILangID;
		private CardEntryModes m_CardEntryMode;
		private TerminalStates m_TerminalState;
		private bool m_MenuState;
		private bool m_CheckReceiptSignature;
		/// <summary>
		/// String forms of the COM GUIDs; they must match the ComClass and Guid attributes above.
		/// </summary>
		public const string ClassId = "c2f399c5-249c-4574-8658-c18796d5283c";
		public const string InterfaceId = "d8f90f89-0498-493d-b887-7e4b270f4402";
		public const string EventsId = "42a7a3cd-9ff7-40db-bda3-7439476ba48b";
		/// <summary>
		/// Sets the defaults, creates m_Lumo with its parameterless constructor, then calls
		/// InitTransactionEvents(false), which detaches relays that are not yet attached and leaves
		/// the flag false. The first InitLumoComponent call does the real subscribing. The "fi"
		/// default is only cached here and not pushed into m_Lumo, so while m_Lumo exists the
		/// UILanguageID getter returns m_Lumo's own value instead.
		/// </summary>
		public EMVLumoAx()
		{
			m_EventHandlersAdded = false;
			m_UILangID = "fi";
			m_CardEntryMode = CardEntryModes.CombinedReader;
			m_Lumo = new EMVLumoEvents.EMVLumo();
			InitTransactionEvents(false);
		}
		/// <summary>
		/// Most properties follow this pattern. The getter copies the live value from m_Lumo into
		/// the cache and returns it, and the setter writes the cache first and then m_Lumo. A value
		/// set while m_Lumo is null is therefore kept and applied later.
		/// </summary>
		public TerminalDeviceTypes TerminalDeviceType
		{
			get
			{
				if ((m_Lumo != null))
				{
					// The value is cast by number, so any device type number set inside m_Lumo
					// comes back as the enum member with that same value.
					m_TerminalDevType = (TerminalDeviceTypes)m_Lumo.TerminalDeviceType;
				}
				return m_TerminalDevType;
			}
			set
			{
				m_TerminalDevType = value;
				if ((m_Lumo != null))
				{
					m_Lumo.TerminalDeviceType = (EMVLumoEvents.EMVLumo.TerminalDeviceTypes)m_TerminalDevType;
				}
			}
		}
		public string ArchiveID
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_ArchiveID = m_Lumo.ArchiveID;
				}
				return m_ArchiveID;
			}
			set
			{
				m_ArchiveID = value;
				if ((m_Lumo != null))
				{
					m_Lumo.ArchiveID = value;
				}
			}
		}
		/// <summary>
		/// For example, setting Amount = 1500 stores 1500 in m_Amount and in m_Lumo.Amount. A later
		/// StartTransaction re-sends 1500 through InitLumoComponent, unless a read of this getter
		/// has first picked up a newer value from m_Lumo into m_Amount.
		/// </summary>
		public int Amount
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_Amount = m_Lumo.Amount;
				}
				return m_Amount;
			}
			set
			{
				m_Amount = value;
				if ((m_Lumo != null))
				{
					m_Lumo.Amount = value;
				}
			}
		}
		public int AmountOther
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_AmountOther = m_Lumo.AmountOther;
				}
				return m_AmountOther;
			}
			set
			{
				m_AmountOther = value;
				if ((m_Lumo != null))
				{
					m_Lumo.AmountOther = value;
				}
			}
		}
		public string CommunicationPortname
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_CommPortname = m_Lumo.CommunicationPortname;
				}
				return m_CommPortname;
			}
			set
			{
				m_CommPortname = value;
				if ((m_Lumo != null))
				{
					m_Lumo.CommunicationPortname = m_CommPortname;
				}
			}
		}
		/// <summary>
		/// The property name is used as it stands. It forwards to m_Lumo.DataStoragePath and is one
		/// of the values InitLumoComponent re-pushes.
		/// </summary>
		public string DataStroragePath
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_DataStoragePath = m_Lumo.DataStoragePath;
				}
				return m_DataStoragePath;
			}
			set
			{
				m_DataStoragePath = value;
				if ((m_Lumo != null))
				{
					m_Lumo.DataStoragePath = value;
				}
			}
		}
		/// <summary>
		/// DebitPurchaseOnly is not among the values InitLumoComponent re-pushes. It reaches m_Lumo
		/// only through this setter, and the same holds for HTTPProxyAuthentication, the
		/// MultiCurrency tables, MenuState and UILanguageID.
		/// </summary>
		public bool DebitPurchaseOnly
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_DebitPurchaseOnly = m_Lumo.DebitPurchaseOnly;
				}
				return m_DebitPurchaseOnly;
			}
			set
			{
				m_DebitPurchaseOnly = value;
				if ((m_Lumo != null))
				{
					m_Lumo.DebitPurchaseOnly = value;
				}
			}
		}
		/// <summary>
		/// This is read-only. When m_Lumo is null, it returns the value cached by the last read,
		/// which stays null if it was never read.
		/// </summary>
		public string DeviceInfo
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_DeviceInfo = m_Lumo.DeviceInfo;
				}
				return m_DeviceInfo;
			}
		}
		public bool HTTPProxyAuthentication
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_HTTPProxyAuthentication = m_Lumo.HTTPProxyAuthentication;
				}
				return m_HTTPProxyAuthentication;
			}
			set
			{
				m_HTTPProxyAuthentication = value;
				if ((m_Lumo != null))
				{
					m_Lumo.HTTPProxyAuthentication = value;
				}
			}
		}
		public int IssuerCountryCode
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_IssuerCountryCode = m_Lumo.IssuerCountryCode;
				}
				return m_IssuerCountryCode;
			}
		}
		public string LastTransactionCurrency
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_LastTransactionCurrency = m_Lumo.LastTransactionCurrency;
				}
				return m_LastTransactionCurrency;
			}
		}
		/// <summary>
		/// This class assigns the Hashtable reference without copying it. Changing entries in a
		/// table obtained here changes the same object this class last received.
		/// </summary>
		public System.Collections.Hashtable MultiCurrencyAmount
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_MultiCurrencyAmount = m_Lumo.MultiCurrencyAmount;
				}
				return m_MultiCurrencyAmount;
			}
			set
			{
				m_MultiCurrencyAmount = value;
				if ((m_Lumo != null))
				{
					m_Lumo.MultiCurrencyAmount = value;
				}
			}
		}
		public System.Collections.Hashtable MultiCurrencyAmountOther
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_MultiCurrencyAmountOther = m_Lumo.MultiCurrencyAmountOther;
				}
				return m_MultiCurrencyAmountOther;
			}
			set
			{
				m_MultiCurrencyAmountOther = value;
				if ((m_Lumo != null))
				{
					m_Lumo.MultiCurrencyAmountOther = value;
				}
			}
		}
		public string PAN
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_PAN = m_Lumo.PAN;
				}
				return m_PAN;
			}
		}
		public string ReceiptTransmissionTLV
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_ReceiptTransmissionTLV = m_Lumo.ReceiptTransmissionTLV;
				}
				return m_ReceiptTransmissionTLV;
			}
		}
		public int TransactionResult
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_TransactionResult = m_Lumo.TransactionResult;
				}
				return m_TransactionResult;
			}
		}
		public string FailureInfo
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_FailureInfo = m_Lumo.FailureInfo;
				}
				return m_FailureInfo;
			}
		}
		public bool MenuState
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_MenuState = m_Lumo.MenuState;
				}
				return m_MenuState;
			}
			set
			{
				m_MenuState = value;
				if ((m_Lumo != null))
				{
					m_Lumo.MenuState = value;
				}
			}
		}
		/// <summary>
		/// Unlike most properties, both accessors go straight to m_Lumo with a numeric cast and
		/// keep no cached copy here, so the value is not re-pushed by InitLumoComponent.
		/// </summary>
		public TransactionTypes TransactionType
		{
			get
			{
				return (TransactionTypes)m_Lumo.TransactionType;
			}
			set
			{
				m_Lumo.TransactionType = (EMVLumoEvents.EMVLumo.TransactionTypes)value;
			}
		}
		public TransactionTypes BonusTransactionType
		{
			get
			{
				return (TransactionTypes)m_Lumo.BonusTransactionType;
			}
			set
			{
				m_Lumo.BonusTransactionType = (EMVLumoEvents.EMVLumo.TransactionTypes)value;
			}
		}
		/// <summary>
		/// The receipt and receiver getters keep no cached copy. They return "" whenever m_Lumo is
		/// null and otherwise return m_Lumo's current value.
		/// </summary>
		public string TransactionReceiverAN
		{
			get
			{
				string functionReturnValue = "";
				if ((m_Lumo != null))
				{
					functionReturnValue = m_Lumo.TransactionReceiverAN;
				}
				return functionReturnValue;
			}
		}
		public string ReceiptMerchant
		{
			get
			{
				string functionReturnValue = "";
				if ((m_Lumo != null))
				{
					functionReturnValue = m_Lumo.ReceiptMerchant;
				}
				return functionReturnValue;
			}
		}
		public string ReceiptCustomer
		{
			get
			{
				string functionReturnValue = "";
				if ((m_Lumo != null))
				{
					functionReturnValue = m_Lumo.ReceiptCustomer;
				}
				return functionReturnValue;
			}
		}
		public string ReceiptTransmission
		{
			get
			{
				string functionReturnValue = "";
				if ((m_Lumo != null))
				{
					functionReturnValue = m_Lumo.ReceiptTransmission;
				}
				return functionReturnValue;
			}
		}
		public string ReceiptGeneral
		{
			get
			{
				string functionReturnValue = "";
				if ((m_Lumo != null))
				{
					functionReturnValue = m_Lumo.ReceiptGeneral;
				}
				return functionReturnValue;
			}
		}
		public string UILanguageID
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_UILangID = m_Lumo.UILanguageID;
				}
				return m_UILangID;
			}
			set
			{
				m_UILangID = value;
				if ((m_Lumo != null))
				{
					m_Lumo.UILanguageID = value;
				}
			}
		}
		/// <summary>
		/// The getter writes the cached m_OnlineAvailable into m_Lumo and returns it, instead of
		/// reading from m_Lumo. The value last set through this wrapper, false by default,
		/// therefore overrides anything m_Lumo changed on its own.
		/// </summary>
		public bool OnlineAvailable
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_Lumo.OnlineAvailable = m_OnlineAvailable;
				}
				return m_OnlineAvailable;
			}
			set
			{
				m_OnlineAvailable = value;
				if ((m_Lumo != null))
				{
					m_Lumo.OnlineAvailable = value;
				}
			}
		}
		public string BluetoothDevicesInRange
		{
			get
			{
				return "";
			}
		}
		/// <summary>
		/// Like OnlineAvailable, the getter pushes the cached mode into m_Lumo and returns it, so
		/// the wrapper's value is the one that wins. The casts rely on the numeric alignment stated
		/// on CardEntryModes.
		/// </summary>
		public CardEntryModes CardEntryMode
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_Lumo.CardEntryMode = (EMVLumoEvents.EMVLumo.CardEntryModes)m_CardEntryMode;
				}
				return m_CardEntryMode;
			}
			set
			{
				m_CardEntryMode = value;
				if ((m_Lumo != null))
				{
					m_Lumo.CardEntryMode = (EMVLumoEvents.EMVLumo.CardEntryModes)value;
				}
			}
		}
		/// <summary>
		/// The getter pushes m_MerchantInformationOnReceipt into m_Lumo and returns it, so the
		/// value set through this wrapper, false by default, overrides m_Lumo's.
		/// </summary>
		public bool MerchantInformationOnReceipt
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_Lumo.MerchantInformationOnReceipt = m_MerchantInformationOnReceipt;
				}
				return m_MerchantInformationOnReceipt;
			}
			set
			{
				m_MerchantInformationOnReceipt = value;
				if ((m_Lumo != null))
				{
					m_Lumo.MerchantInformationOnReceipt = value;
				}
			}
		}
		/// <summary>
		/// Reads m_Lumo.TerminalState exactly as the TerminalState property does and shares the
		/// m_TerminalState cache with it.
		/// </summary>
		public TerminalStates TerminalType
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_TerminalState = (TerminalStates)m_Lumo.TerminalState;
				}
				return m_TerminalState;
			}
		}
		public TerminalStates TerminalState
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_TerminalState = (TerminalStates)m_Lumo.TerminalState;
				}
				return m_TerminalState;
			}
		}
		public bool CheckReceiptSignature
		{
			get
			{
				if ((m_Lumo != null))
				{
					m_CheckReceiptSignature = m_Lumo.CheckReceiptSignature;
				}
				return m_CheckReceiptSignature;
			}
		}
		/// <summary>
		/// No cached copy is kept. The getter returns "" when m_Lumo is null and m_Lumo's current
		/// track data otherwise.
		/// </summary>
		public string Track2Data
		{
			get
			{
				if ((m_Lumo != null))
				{
					return m_Lumo.Track2Data;
				}
				return "";
			}
		}
		/// <summary>
		/// Returns 0 without calling m_Lumo when InitLumoComponent fails; otherwise it returns
		/// m_Lumo's result for the same arguments.
		/// </summary>
		public int BluetoothGetDevicesInRange(int MaxCountOfDevices = 0, bool IncludeAuthenticated = true, bool IncludeRemembered = false)
		{
			int functionReturnValue = 0;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.BluetoothGetDevicesInRange(MaxCountOfDevices, IncludeAuthenticated, IncludeRemembered);
			}
			return functionReturnValue;
		}
		public bool BluetoothPairRequest(string DeviceAddress, string PIN)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.BluetoothPairRequest(DeviceAddress, PIN);
			}
			return functionReturnValue;
		}
		public void BluetoothRemoveDevice(string DeviceAddress)
		{
			if ((InitLumoComponent()))
			{
				m_Lumo.BluetoothRemoveDevice(DeviceAddress);
			}
		}
		/// <summary>
		/// Prepares m_Lumo before an operation. It creates m_Lumo if it is null, copies seven
		/// cached settings into it and makes sure the relay methods are subscribed. It returns true
		/// only if all of that ran without throwing.
		/// </summary>
		private bool InitLumoComponent()
		{
			// A new TxtLogger is built on every call but is handed to m_Lumo only when m_Lumo has
			// to be constructed here.
			EMVLumoUtil.TxtLogger logger;
			bool functionReturnValue = false;
			logger = new EMVLumoUtil.TxtLogger();
			try
			{
				// The constructor already creates m_Lumo, so this branch runs only if m_Lumo is
				// null at this point. It then uses the constructor that takes the storage and
				// logger by ref.
				if ((m_Lumo == null))
				{
					m_Lumo = new EMVLumoEvents.EMVLumo(ref m_Storage, ref logger);
				}
				// Cached values overwrite m_Lumo's on every call. Anything m_Lumo changed
				// internally since the last getter read, such as Amount, is replaced by the cached
				// copy.
				m_Lumo.CommunicationPortname = m_CommPortname;
				m_Lumo.TerminalDeviceType = (EMVLumoEvents.EMVLumo.TerminalDeviceTypes)m_TerminalDevType;
				m_Lumo.Amount = m_Amount;
				m_Lumo.ArchiveID = m_ArchiveID;
				m_Lumo.AmountOther = m_AmountOther;
				m_Lumo.DataStoragePath = m_DataStoragePath;
				m_Lumo.CardEntryMode = (EMVLumoEvents.EMVLumo.CardEntryModes)m_CardEntryMode;
				// Subscribes the relays only the first time, because m_EventHandlersAdded is true
				// afterwards.
				InitTransactionEvents(true);
				functionReturnValue = true;
			}
			catch (System.Exception ex)
			{
				// The exception is discarded, so callers see only false and skip their m_Lumo
				// call. Settings pushed before the failing line stay in m_Lumo.
				functionReturnValue = false;
			}
			return functionReturnValue;
		}
		/// <summary>
		/// Like the operations below, this returns false without touching m_Lumo when
		/// InitLumoComponent fails, and m_Lumo's own result otherwise.
		/// </summary>
		public bool OpenConnection()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.OpenConnection();
			}
			return functionReturnValue;
		}
		/// <summary>
		/// Skips InitLumoComponent, so closing neither re-pushes cached settings nor attaches
		/// relays. It returns false when m_Lumo is null, and otherwise whatever m_Lumo reports.
		/// </summary>
		public bool CloseConnection()
		{
			bool functionReturnValue = false;
			if ((m_Lumo != null))
			{
				functionReturnValue = m_Lumo.CloseConnection();
			}
			return functionReturnValue;
		}
		public bool LoadParameters()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.LoadParameters();
			}
			return functionReturnValue;
		}
		public bool InitializeSystem()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.InitializeSystem();
			}
			return functionReturnValue;
		}
		/// <summary>
		/// The TransactionType parameter hides the property of the same name and is cast
		/// numerically to EMVLumo.TransactionTypes. m_Lumo.TransactionType is set only through the
		/// property, not here.
		/// </summary>
		public bool MakeTransaction(TransactionTypes TransactionType)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				// Turns on visual styles for Windows Forms windows created afterwards in this
				// process. It runs before m_Lumo starts the transaction, so any window m_Lumo
				// opens during it uses them.
				System.Windows.Forms.Application.EnableVisualStyles();
				functionReturnValue = m_Lumo.MakeTransaction((EMVLumoEvents.EMVLumo.TransactionTypes)TransactionType);
			}
			return functionReturnValue;
		}
		public bool StartTransaction()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.StartTransaction();
			}
			return functionReturnValue;
		}
		/// <summary>
		/// Cancelling still goes through InitLumoComponent, so cached values such as m_Amount are
		/// pushed into m_Lumo before the cancel call.
		/// </summary>
		public bool CancelTransaction()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.CancelTransaction();
			}
			return functionReturnValue;
		}
		public bool CancelReadBonusInformation()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.CancelReadBonusInformation();
			}
			return functionReturnValue;
		}
		public bool CancelReadMagStripe()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.CancelReadMagStripe();
			}
			return functionReturnValue;
		}
		public bool CheckUpdate()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.CheckUpdate();
			}
			return functionReturnValue;
		}
		public bool CreateBonusTransaction(string BonusPAN, int BonusType, int BonusAmount, string BonusValidity)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.CreateBonusTransaction(BonusPAN, BonusType, BonusAmount, BonusValidity);
			}
			return functionReturnValue;
		}
		public bool DoDisplay(string XMLText)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.DoDisplay(XMLText);
			}
			return functionReturnValue;
		}
		public bool DoDisplayMenu(string Title, int Timeout, string Itemlist)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.DoDisplayMenu(Title, Timeout, Itemlist);
			}
			return functionReturnValue;
		}
		public bool DoPrint(string Text)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.DoPrint(Text);
			}
			return functionReturnValue;
		}
		public bool EnableDisableMenu(bool Disable)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.EnableDisableMenu(Disable);
			}
			return functionReturnValue;
		}
		public bool GetAmountInput(int Line1, int Line2, int Line3, int Nextscreen, int Timeout)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.GetAmountInput(Line1, Line2, Line3, Nextscreen, Timeout);
			}
			return functionReturnValue;
		}
		public bool GetButton(int Timeout)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.GetButton(Timeout);
			}
			return functionReturnValue;
		}
		public bool GetNumberInput(int Line1, int Line2, int Line3, int Nextscreen, int Timeout, bool Active)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.GetNumberInput(Line1, Line2, Line3, Nextscreen, Timeout, Active);
			}
			return functionReturnValue;
		}
		/// <summary>
		/// The ArchiveID parameter hides the property and goes straight to m_Lumo.
		/// InitLumoComponent has already pushed the cached m_ArchiveID before this call. It returns
		/// "" when initialisation fails.
		/// </summary>
		public string GetPreviousReceipts(string ArchiveID, bool GetReceiptInfo)
		{
			string functionReturnValue = "";
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.GetPreviousReceipts(ArchiveID, GetReceiptInfo);
			}
			return functionReturnValue;
		}
		public bool GetTransactionReceipt()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.GetTransactionReceipt();
			}
			return functionReturnValue;
		}
		public string GetTerminalSerialNumber()
		{
			string functionReturnValue = "";
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.GetTerminalSerialNumber();
			}
			return functionReturnValue;
		}
		/// <summary>
		/// Any per-currency amounts come from whatever MultiCurrencyAmount and
		/// MultiCurrencyAmountOther last set in m_Lumo, because InitLumoComponent does not re-push
		/// those tables.
		/// </summary>
		public bool MakeMultiCurrencyTransaction(TransactionTypes TransactionType)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.MakeMultiCurrencyTransaction((EMVLumoEvents.EMVLumo.TransactionTypes)TransactionType);
			}
			return functionReturnValue;
		}
		public bool PrepareTransaction(bool ReadBonusInformation)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.PrepareTransaction(ReadBonusInformation);
			}
			return functionReturnValue;
		}
		public bool PrintMerchantInfo()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.PrintMerchantInfo();
			}
			return functionReturnValue;
		}
		public bool PrintPreviousReceipt()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.PrintPreviousReceipt();
			}
			return functionReturnValue;
		}
		public bool ReadBonusInformation()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.ReadBonusInformation();
			}
			return functionReturnValue;
		}
		public bool RestartTerminal()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.RestartTerminal();
			}
			return functionReturnValue;
		}
		public bool StartMultiCurrencyTransaction()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.StartMultiCurrencyTransaction();
			}
			return functionReturnValue;
		}
		public bool SetDefaultLanguage(string Language)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.SetDefaultLanguage(Language);
			}
			return functionReturnValue;
		}
		/// <summary>
		/// With NONE as the only member, the value sent to m_Lumo is 0 unless a caller passes
		/// another number cast to this type.
		/// </summary>
		public bool SendTransactionsBatch(TransactionBatchMethods BatchMethod)
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.SendTransactionsBatch((EMVLumoEvents.EMVLumo.TransactionBatchMethods)BatchMethod);
			}
			return functionReturnValue;
		}
		/// <summary>
		/// COM clients see this name under DispId 68, and it forwards to m_Lumo.ReadMagStripe.
		/// Renaming it changes the name late-bound clients call.
		/// </summary>
		public bool ReadMagStipe()
		{
			bool functionReturnValue = false;
			if ((InitLumoComponent()))
			{
				functionReturnValue = m_Lumo.ReadMagStripe();
			}
			return functionReturnValue;
		}
		/// <summary>
		/// Each relay copies the event delegate to a local before the null test, so an unsubscribe
		/// between the test and the call cannot leave it invoking null. Ref arguments pass through,
		/// so the subscriber's answer returns to m_Lumo.
		/// </summary>
		private void BypassPINRequest(ref bool BypassAccepted)
		{
			BypassPINRequestHandler handler = OnBypassPINRequest;
			if ((handler != null))
			{
				handler(ref BypassAccepted);
			}
		}
		private void VisualIdentificationRequest(string CardName, ref bool Accepted)
		{
			VisualIdentificationRequestHandler handler = OnVisualIdentificationRequest;
			if ((handler != null))
			{
				handler(CardName, ref Accepted);
			}
		}
		private void PrintGenericReceipt(string ReceiptData)
		{
			PrintGenericReceiptHandler handler = OnPrintGenericReceipt;
			if ((handler != null))
			{
				handler(ReceiptData);
			}
		}
		/// <summary>
		/// Both flags are by ref, so the subscriber decides whether the refund is accepted and
		/// whether it is full. With no subscriber, m_Lumo's initial values are returned unchanged.
		/// </summary>
		private void RefundRequest(ref bool RefundAccepted, ref bool FullRefund)
		{
			RefundRequestHandler handler = OnRefundRequest;
			if ((handler != null))
			{
				handler(ref RefundAccepted, ref FullRefund);
			}
		}
		private void PrintTransmissionReceipt(string ReceiptData)
		{
			PrintTransmissionReceiptHandler handler = OnPrintTransmissionReceipt;
			if ((handler != null))
			{
				handler(ReceiptData);
			}
		}
		/// <summary>
		/// AuthorizationCode is by ref, so the code the subscriber writes is returned to m_Lumo.
		/// With no subscriber, the string m_Lumo passed in is left as it was.
		/// </summary>
		private void ManualAuthorizationRequest(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode)
		{
			ManualAuthorizationRequestHandler handler = OnManualAuthorizationRequest;
			if ((handler != null))
			{
				handler(MerchantID, PAN, Amount, PhoneNumber, ref AuthorizationCode);
			}
		}
		private void CheckSignature()
		{
			CheckSignatureHandler handler = OnCheckSignature;
			if ((handler != null))
			{
				handler();
			}
		}
		private void CheckIdentity()
		{
			CheckIdentityHandler handler = OnCheckIdentity;
			if ((handler != null))
			{
				handler();
			}
		}
		private void TransactionFinished(byte StatusCode, int Result, string TransactionReceiverAN)
		{
			TransactionFinishedHandler handler = OnTransactionFinished;
			if ((handler != null))
			{
				handler(StatusCode, Result, TransactionReceiverAN);
			}
		}
		private void PrintTransactionReceipt(int ReceiptType, string ReceiptData)
		{
			PrintTransactionReceiptHandler handler = OnPrintTransactionReceipt;
			if ((handler != null))
			{
				handler(ReceiptType, ReceiptData);
			}
		}
		/// <summary>
		/// m_Lumo supplies IssuerCountryCode as an int, while the public event takes a string.
		/// System.Convert.ToString turns, for example, 100 into "100" before the event is raised.
		/// </summary>
		private void TransactionStateChanged(int TransactionType, int Amount, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID)
		{
			TransactionStateChangedHandler handler = OnTransactionStateChanged;
			if ((handler != null))
			{
				handler(TransactionType, Amount, ArchiveID, Result, InputType, TVR, TSI, State, TransactionReceiverAN, CheckIdentity, System.Convert.ToString(IssuerCountryCode), TransactionSyncID);
			}
		}
		private void StatusUpdateReceived(int StatusCode, string StatusInfo)
		{
			StatusUpdateReceivedHandler handler = OnStatusUpdateReceived;
			if ((handler != null))
			{
				handler(StatusCode, StatusInfo);
			}
		}
		private void HotCardAction(int ActionCode, string Instructions, string Question, ref int Result)
		{
			HotCardActionHandler handler = OnHotCardAction;
			if ((handler != null))
			{
				handler(ActionCode, Instructions, Question, ref Result);
			}
		}
		/// <summary>
		/// With no subscriber, Result keeps the value m_Lumo passed in, because nothing writes to
		/// it.
		/// </summary>
		private void IsCardPresent(ref bool Result)
		{
			IsCardPresentHandler handler = OnIsCardPresent;
			if ((handler != null))
			{
				handler(ref Result);
			}
		}
		private void TerminalStateChanged(int TerminalState)
		{
			TerminalStateChangedHandler handler = OnTerminalStateChanged;
			if ((handler != null))
			{
				handler(TerminalState);
			}
		}
		private void MgStripeReaden(string Track2)
		{
			MgStripeReadenHandler handler = OnMgStripeReaden;
			if ((handler != null))
			{
				handler(Track2);
			}
		}
		/// <summary>
		/// m_Lumo delivers the input as a string, and it is passed to the public event as an
		/// object.
		/// </summary>
		private void GotInput(string Result)
		{
			GotInputHandler handler = OnGotInput;
			if ((handler != null))
			{
				handler(Result);
			}
		}
		private void BonusInformationReaden(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity)
		{
			BonusInformationReadenHandler handler = OnBonusInformationReaden;
			if ((handler != null))
			{
				handler(PAN, BonusType, SettlementInfo, CustomerSegment, Validity);
			}
		}
		/// <summary>
		/// Attaches (AddHandlers true) or detaches (false) every relay method on m_Lumo's events in
		/// one step, keeping m_EventHandlersAdded in line so that later calls know the current
		/// state.
		/// </summary>
		private void InitTransactionEvents(bool AddHandlers = true)
		{
			// With no m_Lumo there is nothing to attach to, so the flag is left untouched.
			if ((m_Lumo == null))
			{
				return;
			}
			if (AddHandlers)
			{
				// The guard makes repeated calls from InitLumoComponent harmless; without it, each
				// operation would add another copy of every relay.
				if (!m_EventHandlersAdded)
				{
					m_Lumo.OnBypassPINRequest += BypassPINRequest;
					m_Lumo.OnCheckSignature += CheckSignature;
					m_Lumo.OnCheckIdentity += CheckIdentity;
					m_Lumo.OnManualAuthorizationRequest += ManualAuthorizationRequest;
					m_Lumo.OnMgStripeReaden += MgStripeReaden;
					m_Lumo.OnPrintGenericReceipt += PrintGenericReceipt;
					m_Lumo.OnPrintTransactionReceipt += PrintTransactionReceipt;
					m_Lumo.OnPrintTransmissionReceipt += PrintTransmissionReceipt;
					m_Lumo.OnRefundRequest += RefundRequest;
					m_Lumo.OnStatusUpdateReceived += StatusUpdateReceived;
					m_Lumo.OnTransactionFinished += TransactionFinished;
					m_Lumo.OnTransactionStateChanged += TransactionStateChanged;
					m_Lumo.OnVisualIdentificationRequest += VisualIdentificationRequest;
					m_Lumo.OnHotCardAction += HotCardAction;
					m_Lumo.OnIsCardPresent += IsCardPresent;
					m_Lumo.OnTerminalStateChanged += TerminalStateChanged;
					m_Lumo.OnGotInput += GotInput;
					m_Lumo.OnBonusInformationReaden += BonusInformationReaden;
					m_EventHandlersAdded = true;
				}
			}
			else
			{
				// Detaching is not guarded by the flag. The constructor relies on this to start
				// from a known unsubscribed state and the flag set to false.
				m_Lumo.OnBypassPINRequest -= BypassPINRequest;
				m_Lumo.OnCheckSignature -= CheckSignature;
				m_Lumo.OnCheckIdentity -= CheckIdentity;
				m_Lumo.OnManualAuthorizationRequest -= ManualAuthorizationRequest;
				m_Lumo.OnMgStripeReaden -= MgStripeReaden;
				m_Lumo.OnPrintGenericReceipt -= PrintGenericReceipt;
				m_Lumo.OnPrintTransactionReceipt -= PrintTransactionReceipt;
				m_Lumo.OnPrintTransmissionReceipt -= PrintTransmissionReceipt;
				m_Lumo.OnRefundRequest -= RefundRequest;
				m_Lumo.OnStatusUpdateReceived -= StatusUpdateReceived;
				m_Lumo.OnTransactionFinished -= TransactionFinished;
				m_Lumo.OnTransactionStateChanged -= TransactionStateChanged;
				m_Lumo.OnVisualIdentificationRequest -= VisualIdentificationRequest;
				m_Lumo.OnHotCardAction -= HotCardAction;
				m_Lumo.OnIsCardPresent -= IsCardPresent;
				m_Lumo.OnTerminalStateChanged -= TerminalStateChanged;
				m_Lumo.OnGotInput -= GotInput;
				m_Lumo.OnBonusInformationReaden -= BonusInformationReaden;
				m_EventHandlersAdded = false;
			}
		}
	}
}
