/*
 * Runs one card payment on a Terminal inside a modal dialog. The caller constructs the dialog,
 * stores the parameters with NormalTransaction or MultiCurrencyTransaction, then shows it; Load
 * lays out the amount, subscribes the terminal handlers and starts Pay on a background thread
 * through RestartPayment. Terminal callbacks update labels through setters that re-post themselves
 * with BeginInvoke when InvokeRequired, and the question callbacks block in waitForInput, pumping
 * messages until a yes/no press or Enter in codeBox clears m_WaitForInput. Changing the reader
 * mode cancels and restarts the payment, and m_ChangedReaderMode makes term_TransactionFinished
 * ignore the finish that the cancel produces. A real finish builds the result text, sets Finished
 * and Accepted, and calls CloseWindow, whose timer tick unsubscribes the handlers and closes;
 * OnFormClosing turns any earlier close request into a cancel request instead.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Threading;
using System.Reflection;
using fi.zenleren.EMVLumoCore;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;

namespace fi.zenleren
{
	/// <summary>
	/// Transaction dialog.
	/// </summary>
	internal partial class TransactionDialog : Form
	{
		/// <summary>
		/// Terminal whose events this dialog subscribes to and whose StartPayment, StartPaymentH
		/// and CancelTransaction it calls; the payment thread and the UI thread both use it.
		/// </summary>
		private Terminal term;
		
		/// <summary>
		/// Data storage of the terminal.
		/// </summary>
		private DataStorage m_Storage;
		
		/// <summary>
		/// Answer of the last yes/no question.
		/// </summary>
		private bool m_Result;
		
		// Transaction parameters
		private Terminal.TransactionTypes m_PaymentType;
		/// <summary>
		/// Amount in hundredths: setInitialLayout puts the decimal point before the last two
		/// digits, so 1234 shows as 12.34.
		/// </summary>
		private int m_Amount;
		/// <summary>
		/// Reference of the transaction to refund. For CANCEL_REFUND, Load asks the operator for it
		/// when it is null or empty and the transaction is not RFP.
		/// </summary>
		private string m_ArchiveID;
		/// <summary>
		/// Passed on only in the single-currency path, as the AmountOther argument of StartPayment.
		/// </summary>
		private int m_AmountOther;

		/// <summary>
		/// Multicurrency amounts.
		/// </summary>
		private Hashtable m_MulticurrencyAmount;
		
		/// <summary>
		/// Multicurrency amounts for currency conversation.
		/// </summary>
		private Hashtable m_MulticurrencyAmountOther;
		
		/// <summary>
		/// Multicurrency transaction.
		/// </summary>
		private bool m_MulticurrencyTransaction;
		
		/// <summary>
		/// Toggle debit purchases
		/// </summary>
		private bool m_DebitPurchaseOnly;
		/// <summary>
		/// Passed unchanged to StartPayment or StartPaymentH.
		/// </summary>
		private bool m_Bonus;
		/// <summary>
		/// Chooses the card-number prompt in GetStateText and is passed to the payment start;
		/// changeReaderMode rewrites it before each restart.
		/// </summary>
		private bool m_ManualInput;
		
		// Dialog's internal state
		
		/// <summary>
		/// Transaction state.
		/// </summary>
		private int m_State = -1;
		
		/// <summary>
		/// True by default, which hides the status and log buttons; setInitialLayout reads it
		/// during Load, so it must be set through DisableEventLog before the form is shown.
		/// </summary>
		private bool m_DisableEventLog = true;
		
		/// <summary>
		/// Transaction data.
		/// </summary>
		private Hashtable m_TransactionHT;
		
		/// <summary>
		/// Transaction cancelled.
		/// </summary>
		private bool m_Cancelled;
		/// <summary>
		/// Trimmed codeBox text copied by ManualAuthorizationDoneCallbackFunction;
		/// term_ManualAuthorization and GetArchiveID read it after the operator confirms.
		/// </summary>
		private string m_AuthorizationCode;
		/// <summary>
		/// StatusCode of the last finish; 0xFF when the dialog reported the failure itself.
		/// </summary>
		private int m_TransactionResult;
		/// <summary>
		/// Pixels the notification label was grown by the last ManualAuthorizationCallbackFunction;
		/// the Done callback subtracts the same amount.
		/// </summary>
		private int m_NotificationResize;
		/// <summary>
		/// Saved when the keypad opens so that closing the keypad gives pnlStatus its old width
		/// back.
		/// </summary>
		private int m_StatusPanelOrigWidth;	// width of pnlStatus
		
		// Timers
		private static int ACTIVATEWINDOWTICKS = 2000;
		/// <summary>
		/// Milliseconds after a restart before the watchdog reports a startup failure if no
		/// transaction state has arrived yet.
		/// </summary>
		private static int EVENTCHANGETICKS = 20000;
		/// <summary>
		/// Milliseconds between CloseWindow and the actual close when not in RFP, leaving the
		/// result readable; RFP uses 1 ms.
		/// </summary>
		private static int CLOSEWINDOWTIMEOUT = 4000;
		/// <summary>
		/// Upper bound in milliseconds for the polling loop in CancelTransaction.
		/// </summary>
		private static int CANCELTIMEOUT = 10000;
		
		// Card reader modes
		private const int READER_MODE_NORMAL = 0;
		/// <summary>
		/// Reader mode values that changeReaderMode maps to m_ManualInput false and true.
		/// </summary>
		private const int READER_MODE_MANUAL = 1;
		
		/// <summary>
		/// These are Windows Forms timers, so their Tick handlers run on the UI thread and may
		/// touch controls directly.
		/// </summary>
		private System.Windows.Forms.Timer m_CloseWindowTimer = new System.Windows.Forms.Timer();
		private System.Windows.Forms.Timer m_ActivateWindowTimer = new System.Windows.Forms.Timer();
		private System.Windows.Forms.Timer m_EventChangeWindowTimer = new System.Windows.Forms.Timer();
		
		/// <summary>
		/// RFP transaction
		/// </summary>
		private bool m_RFP;
		
		/// <summary>
		/// User interface language.
		/// </summary>
		private string m_LangID;
		
		/// <summary>
		/// Translator object.
		/// </summary>
		private fi.zenleren.EMVLumoUtil.Translator m_Lang;
		
		/// <summary>
		/// Wait for input.
		/// </summary>
		private bool m_WaitForInput;
		
		/// <summary>
		/// Set by changeReaderMode before it cancels, so the finish event caused by that cancel is
		/// ignored; term_TransactionFinished clears it when it ignores that event.
		/// </summary>
		private bool m_ChangedReaderMode;
		/// <summary>
		/// Set by CloseWindow; TransactionDialog_FormClosing refuses every close before it is set.
		/// </summary>
		private bool m_CloseWindowStarted;
		/// <summary>
		/// Set only by a finish that is not ignored; until then OnFormClosing refuses closes and
		/// requests a cancel instead.
		/// </summary>
		private bool m_EndOfTransaction;

		/// <summary>
		/// Component container disposed in Dispose when it is not null.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox statusBox;
		private System.Windows.Forms.Button yesButton;
		private System.Windows.Forms.Button noButton;
		private System.Windows.Forms.Label lblAmount;
		private System.Windows.Forms.Label lblCurrency;
		private System.Windows.Forms.Label statusLabel;
		private System.Windows.Forms.Button btnStatus;
		private System.Windows.Forms.Button btnLog;
		private System.Windows.Forms.Panel pnlStatus;
        private Panel panel1;
		private Label lblInfo;
		private PictureBox picLogo;
		private RadioButton radioButtonManual;
		private RadioButton radioButtonHybrid;
		private Panel pnlInputType;
		private Label notificationLabel;
		private Panel pnlYesNo;
		private Label lblReaderMode;
		/// <summary>
		/// Single text input shared by the manual authorization and archive id prompts; MaxLength
		/// is 6 by default and 12 while GetArchiveID runs.
		/// </summary>
		private TextBox codeBox;
		private Button btnCancel;
		private Panel pnlAmount;
		private Button btnClear;
		private Button btn0;
		private Button btn9;
		private Button btn8;
		private Button btn7;
		/// <summary>
		/// Keypad buttons; each one's Tag holds its digit, which its click handler appends to
		/// codeBox.
		/// </summary>
		private Button bnt6;
		private Button bnt5;
		private Button bnt4;
		private Button bnt3;
		private Button btn2;
		private Button btn1;
		private Button btnKeyb;
		
        /// <summary>
        /// Thread that runs the payment process.
        /// </summary>
        private System.Threading.Thread m_PaymentThread;

        // Escape keypress trap
        private bool m_EscPressed;

        /// <summary>
        /// Is the transaction finished (let the window close).
        /// </summary>
        public bool Finished;
        
        /// <summary>
        /// Is the transaction accepted (result, not if the transaction is finished).
        /// </summary>
        public bool Accepted;
        
        /// <summary>
        /// Customer receipt.
        /// </summary>
        private bool m_GotCustomerReceipt;
        
        /// <summary>
        /// Custom error handling
        /// </summary>
        public event fi.zenleren.EMVLumoErrors.ErrorMessageEventHandler HasErrorMessage;
		
        /// <summary>
        /// Routes an error to HasErrorMessage with "TransactionDialog" as the source; without a
        /// subscriber it goes to Debugging.BreakHere with an "[Event not handled]" prefix. Every
        /// catch block in the dialog reports through here.
        /// </summary>
        private void OnErrors(string functionName, string errorMessage)
        {
            if (HasErrorMessage != null)
            {
                this.HasErrorMessage("TransactionDialog", functionName, errorMessage);
            }
            else
            {
                Debugging.BreakHere("TransactionDialog", functionName, "[Event not handled] " + errorMessage);
            }
        }
        
		/// <summary>
		/// DisableEventLog
		/// </summary>
		public bool DisableEventLog
		{
			// Only read in setInitialLayout, so changing it after Load does not show or hide the
			// buttons.
			set { m_DisableEventLog = value; }
			get { return m_DisableEventLog; }
		}
		/// <summary>
		/// TransactionResult
		/// </summary>
		public int TransactionResult
		{
			// StatusCode byte of the last term_TransactionFinished; 0xFF when the failure came
			// from the dialog itself.
			get { return m_TransactionResult; }
		}
		
        /// <summary>
        /// Failure reasons found by the dialog itself. Key = Index, Value = Terminal.FailureCodes.
        /// </summary>
        private Hashtable m_FailureReason = new Hashtable();
        
        /// <summary>
        /// Keypress lock.
        /// </summary>
        private Object escLock = new Object();
        
        /// <summary>
        /// Constructs a new instance of transaction dialog.
        /// </summary>
        /// <param name="t">Terminal object</param>
        /// <param name="UILanguageID">User interface language</param>
		public TransactionDialog(ref Terminal t, string UILanguageID)
		{
			// The storage, translator and terminal come from the passed Terminal; only term and
			// m_Lang are used in the dialog's own code.
			m_Storage = t.DataStorage;
			m_Lang  = t.Translator;
			m_LangID = UILanguageID;
			term = t;
			// Must run before the text assignments below, because the controls are created inside
			// it.
			InitializeComponent();
			
            // Minimize, if we are in RFP
            if (m_RFP)
                WindowState = FormWindowState.Minimized;

            // GetTranslation takes the language id, the section, the key and the text used when
            // the key has no translation.
            btnCancel.Text = m_Lang.GetTranslation(m_LangID, 
                "TransactionDialog", "CancelTransaction", "Keskeytä");
            
            radioButtonManual.Text = m_Lang.GetTranslation(m_LangID, 
                "TransactionDialog", "CardEntryManual", "Näppäilemällä");
            
            radioButtonHybrid.Text = m_Lang.GetTranslation(m_LangID, 
                "TransactionDialog", "CardEntryHybrid", "Yhdistelmälukija");
            
            lblReaderMode.Text = m_Lang.GetTranslation(m_LangID, 
                "TransactionDialog", "ChooseCardEntryMode", "Valitse kortin lukutapa");
		}
		
		/// <summary>
		/// Stores the single-currency parameters that setInitialLayout and Pay read, so it must be
		/// called before the form loads. TransactionHT is kept by reference and passed to
		/// StartPayment.
		/// </summary>
		public void NormalTransaction(Terminal.TransactionTypes PaymentType, int Amount, 
			string ArchiveID, int AmountOther, bool Bonus, bool ManualInput, bool DebitPurchaseOnly, ref Hashtable TransactionHT)
		{
			m_PaymentType = PaymentType;
			m_Amount = Amount;
			m_ArchiveID = ArchiveID;
			m_AmountOther = AmountOther;
			m_Bonus = Bonus;
			m_ManualInput = ManualInput;
			m_DebitPurchaseOnly = DebitPurchaseOnly;
			// False selects StartPayment in Pay and the one-line amount layout in
			// setInitialLayout.
			m_MulticurrencyTransaction = false;
			m_TransactionHT = TransactionHT;
			
            // The optional UseRFP entry must hold a boxed bool; any other type makes this cast
            // throw.
            if (TransactionHT.ContainsKey("UseRFP"))
                m_RFP = (bool)TransactionHT["UseRFP"];
			
            // Minimize, if we are in RFP
            if (m_RFP)
                WindowState = FormWindowState.Minimized;
		}
		
		/// <summary>
		/// MulticurrencyAmount maps currency codes (978, "978" or "EUR") to int amounts in
		/// hundredths. Only codes defined in CurrencyCodes are shown.
		/// </summary>
		public void MultiCurrencyTransaction(Terminal.TransactionTypes PaymentType, 
			Hashtable MulticurrencyAmount, string ArchiveID, Hashtable MulticurrencyAmountOther, 
			bool Bonus, bool ManualInput, bool DebitPurchaseOnly, bool RFP)
		{
			// Stores the multicurrency parameters; the same amount table feeds both the amount
			// label and StartPaymentH. Like NormalTransaction, it must be called before the form
			// loads.
			m_PaymentType = PaymentType;
			m_MulticurrencyAmount = MulticurrencyAmount;
			m_ArchiveID = ArchiveID;
			m_MulticurrencyAmountOther = MulticurrencyAmountOther;
			m_Bonus = Bonus;
			m_ManualInput = ManualInput;
			m_DebitPurchaseOnly = DebitPurchaseOnly;
			m_MulticurrencyTransaction = true;
			m_RFP = RFP;
			
            // Minimize, if we are in RFP
            if (m_RFP)
                WindowState = FormWindowState.Minimized;
		}

		/// <summary>
		/// Called once from Load. Positions the prompt controls, writes the amount, translates the
		/// status texts, centres the form on the primary screen and, outside RFP, starts keeping
		/// the window on top.
		/// </summary>
		private void setInitialLayout()
		{
            lblInfo.Font = new Font(lblInfo.Font.Name, 14f, lblInfo.Font.Style);

            btnCancel.Visible = true;
            
            // codeBox and pnlYesNo are centred horizontally on the input-type panel's row;
            // SetReaderButtons hides that panel while a prompt is shown.
            codeBox.Top = pnlInputType.Top + 10;
            codeBox.Left = this.Width / 2 - (codeBox.Width / 2);
            
            pnlYesNo.Top = pnlInputType.Top;
            pnlYesNo.Left = (this.Width / 2) - (pnlYesNo.Width / 2);
            
            if (m_MulticurrencyTransaction)
            {
                lblAmount.Font = new Font("Tahoma", 16F, FontStyle.Bold);
                lblAmount.Size = new Size(lblAmount.Size.Width + 82, lblAmount.Size.Height + 24); // two lines above pnlStatus
                lblAmount.Top =  10;
                lblAmount.TextAlign = ContentAlignment.TopRight;
                

                
                // Each multicurrency line carries its own currency name, so the single currency
                // label is not needed.
                lblCurrency.Hide();
                try
                {
                    lblAmount.Text = "";
                    // Each defined currency adds one line; a key "EUR" with value 1250 gives "
                    // 12.50 EUR" followed by a newline.
                    foreach (DictionaryEntry de in m_MulticurrencyAmount)
                    {
                        // The key is read as text, so a number, its digits and the name all
                        // parse. The value is unboxed as int; any other boxed type throws
                        // InvalidCastException, which is caught below, leaving the label with the
                        // lines built so far.
                        Terminal.CurrencyCodes code;
                        bool parsed = Enum.TryParse(de.Key.ToString(), true, out code);
                        string currency = code.ToString();
                        string value = "";
                        // TryParse above also accepts undefined numeric codes. Only currencies
                        // defined in CurrencyCodes get a line.
                        if (parsed && Enum.IsDefined(typeof(Terminal.CurrencyCodes), code))
                        {
                         
                            // Padding to three digits leaves at least one digit before the point:
                            // 5 becomes "005", which shows as 0.05.
                            value = ((int)de.Value).ToString().PadLeft(3, '0');
                            lblAmount.Text = lblAmount.Text
                                 + " " + value.Substring(0, value.Length - 2)
                                 + "." + value.Substring(value.Length - 2, 2)
                                 + " " + currency;
                            lblAmount.Text += Environment.NewLine;
                            
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    OnErrors("setInitialLayout", ex.Message);
                }
            }
            else
            {
                // Same formatting as the multicurrency lines: 1234 gives "12.34" and 7 gives
                // "007", shown as 0.07.
                string value = m_Amount.ToString().PadLeft(3, '0');
                lblAmount.Text = value.Substring(0, value.Length - 2) + "." + value.Substring(value.Length - 2, 2);
            }
            

            lblReaderMode.Font = new Font(lblReaderMode.Font.FontFamily, 11f, lblReaderMode.Font.Style);

			notificationLabel.Padding = new Padding(0, 1, 0, 0);

			// Shows statusLabel and hides the log box, with the status button in bold.
			setInfoMode(true);
			if (m_PaymentType == Terminal.TransactionTypes.CANCEL_REFUND)
				statusLabel.Text = m_Lang.GetTranslation(m_LangID, 
					"TransactionDialog", "StatusLabel.CANCEL_REFUND", "Hyvitys / " +
					"Peruutus");
			else
				statusLabel.Text = m_Lang.GetTranslation(m_LangID,
					"TransactionDialog", "StatusLabel.WELCOME", "Tervetuloa");
			btnStatus.Text = m_Lang.GetTranslation(m_LangID,
				"TransactionDialog", "StatusButtonText", "Tapahtuman tila");
			btnLog.Text = m_Lang.GetTranslation(m_LangID,
				"TransactionDialog", "StatusLogText", "Tapahtumaloki");
			// With the event log disabled, the operator cannot switch to the log view.
			if (m_DisableEventLog)
			{
				btnStatus.Visible = false;
				btnLog.Visible = false;
			}
			// Centres the form on the primary screen from its current size.
			this.Left = Screen.PrimaryScreen.Bounds.Width / 2 - this.Width / 2;
			this.Top = Screen.PrimaryScreen.Bounds.Height / 2 - this.Height / 2;
			statusLabel.Width = statusBox.Width;
			
            if (m_ManualInput)
            {
                // Load starts the payment in manual mode after this, so the handler, which cancels
                // and restarts the payment, does not run for it.
                radioButtonManual.CheckedChanged -= new System.EventHandler(this.radioButtonManual_CheckedChanged);
                radioButtonManual.Checked = true;
                radioButtonManual.CheckedChanged += new System.EventHandler(this.radioButtonManual_CheckedChanged);
            }
			
            // Outside RFP the window is made topmost and re-activated every ACTIVATEWINDOWTICKS (2
            // s) until CloseWindowTimerProcessor stops the timer.
            if (!m_RFP)
            {
                Activate();
                m_ActivateWindowTimer.Tick += new EventHandler(ActivateWindowTimerProcessor);
                m_ActivateWindowTimer.Interval = ACTIVATEWINDOWTICKS;
                TopMost = true;
                m_ActivateWindowTimer.Start();
            }
		}

		/// <summary>
		/// Change view if nothing has been done.
		/// </summary>
		/// <param name="myObject"></param>
		/// <param name="myEventArgs"></param>
		private void EventChangeWindowTimerProcessor(System.Object myObject, System.EventArgs myEventArgs)
		{
            // Acts only while m_State is still the -1 that RestartPayment set, meaning no
            // transaction state has arrived within EVENTCHANGETICKS. The timer stops first, so a
            // failure is reported once per restart.
            if (m_State == -1)
            {
                m_EventChangeWindowTimer.Stop();
                try
                {
                    // Using the current count as the key gives sequential keys 0, 1, 2, which
                    // term_TransactionFinished copies after the terminal's own reasons.
                    m_FailureReason.Add(m_FailureReason.Count, Terminal.FailureCodes.TRANSACTION_STARTUP_FAILURE);

                    // Can't return 1999 TRANSACTION_ABORTED by cancel, 
                    // cause the transaction is not yet been started to process.
                    term.CancelTransaction();

                    // Status 0xFF with Result 1 takes the declined path and closes the window.
                    term_TransactionFinished(0xFF, 1, "");
                }
                catch (Exception ex)
                {
                    // If the cancel or the finish throws, the error is reported and the dialog
                    // stays open.
                    OnErrors("EventChangeWindowTimer", ex.Message);
                }
            }	
		}
		
		private void ActivateWindowTimerProcessor(System.Object myObject, System.EventArgs myEventArgs)
		{
            // Runs every two seconds while the activation timer is on.
            TopMost = true;
            this.Focus();
            Activate();
		}
		
		/// <summary>
		/// Transaction dialog is being displayed.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void TransactionDialog_Load(object sender, System.EventArgs e)
		{
			// Layout comes first because it reads the transaction fields, and the handlers are
			// subscribed before any payment thread starts, so no early terminal event is missed.
			setInitialLayout();
			InitPaymentEvents();
            // Appends the executing assembly's four-part version to the window title.
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            this.Text += " " + version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;
            
			// Show the logo instead of the info text if not running on Windows CE.
			if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                lblInfo.Visible = false;
                picLogo.Visible = true;
            }
            
            // Ask for the archive id of a refund if it was not given.
            if (m_PaymentType == Terminal.TransactionTypes.CANCEL_REFUND)
            {
                // GetArchiveID blocks here until the operator confirms an entry, so Pay later sees
                // the entered m_ArchiveID.
                if (m_ArchiveID == "" || m_ArchiveID == null)
                {
					if (!m_RFP)
                        GetArchiveID();
                }
            }
            
            // Starts the payment thread and arms the startup watchdog.
            RestartPayment();
		}
		
		/// <summary>
		/// Stop payment process thread and create new one, start it.
		/// </summary>
		private void RestartPayment()
		{
            // The wait cursor covers the swap to a new payment thread.
            this.Cursor = Cursors.WaitCursor;
            if (m_PaymentThread != null)
            {
                // Aborts the previous payment thread so that a single Pay runs at a time, using
                // the current fields.
                m_PaymentThread.Abort();
            }
            m_PaymentThread = new Thread(new ThreadStart(this.Pay));

            // A background thread does not keep the process alive after the dialog closes.
            m_PaymentThread.IsBackground = true;
            
            m_PaymentThread.Start();
            // Reader choice stays hidden until a state event re-enables it at INSERT_CARD or
            // fallback.
            SetReaderButtons(false);
            
            this.Cursor = Cursors.Default;

			if (!term.TerminalDeviceInSlowMode)
			{
				// With slow device we use a different timer.
				// This is a workaround until we can do non-blocking smartcard I/O (i.e. not use SCCommand).
				m_State = -1;
				if (m_EventChangeWindowTimer.Enabled)
				    m_EventChangeWindowTimer.Stop();
				// Removing the handler before adding it keeps a single subscription across many
				// restarts; removing a handler that is not subscribed does nothing.
				m_EventChangeWindowTimer.Tick -= new EventHandler(EventChangeWindowTimerProcessor);
				m_EventChangeWindowTimer.Tick += new EventHandler(EventChangeWindowTimerProcessor);
				m_EventChangeWindowTimer.Interval = EVENTCHANGETICKS;
                m_EventChangeWindowTimer.Start();
			}
		}

		/// <summary>
		/// Do the payment in a different thread.
		/// </summary>
		private void Pay()
		{
            // Runs on the payment thread. A false start and any exception both end in
            // term_TransactionFinished on this thread, each with its own failure code.
            try
            {
                // Also set here because the thread may start after earlier state events have
                // changed m_State.
                m_State = -1;

                bool result = false;

                // Multicurrency payments use StartPaymentH with the amount tables; single-currency
                // payments use StartPayment with m_Amount and the caller's transaction table.
                if (m_MulticurrencyTransaction)
                {
                    result = term.StartPaymentH(m_PaymentType, m_MulticurrencyAmount, m_ArchiveID,
                        m_MulticurrencyAmountOther, m_Bonus, m_ManualInput, m_DebitPurchaseOnly, false);
                }
                else
                {
                    ChangeableTexts texts = new ChangeableTexts();
                    result = term.StartPayment(m_PaymentType, m_Amount, m_ArchiveID, m_AmountOther,
                                    m_Bonus, m_ManualInput, false, false, m_DebitPurchaseOnly, false, ref texts, ref m_TransactionHT);
                }

                // A false result from the terminal means the payment never started, so the dialog
                // reports the failure and closes itself.
                if (result == false)
                {
                    m_FailureReason.Add(m_FailureReason.Count, Terminal.FailureCodes.TRANSACTION_STARTUP_FAILURE);
                    term_TransactionFinished(0xFF, 1, "");
                }
            }
            catch (Exception ex)
            {
                OnErrors("Pay", ex.Message);
                // Recorded after OnErrors so the exception also appears in the failure list shown
                // to the operator.
                m_FailureReason.Add(m_FailureReason.Count, Terminal.FailureCodes.EMVLUMODEMO_NET_EXCEPTION);
                term_TransactionFinished(0xFF, 1, "");
            }
		}
		
		#region Delegates
		// This delegate enables asynchronous calls for setting
		// the yes/no buttons as invisible. How this is used?
	    // After user action the buttons need to be set invisible
	    // but the button click event thread cannot do this itself.
	    // So this is used to create another thread to set the
	    // buttons invisible. This is necessary since .NET framework
	    // doesn't allow updating Win32 UI stuff from a thread that
	    // didn't create the UI thread. This way races can also be
	    // avoided since our events can execute in a different thread
	    // than the UI thread.
		private delegate void SetYesNoButtonsCallback();
		/// <summary>
		/// Each delegate matches the signature of the method it re-enters on the UI thread through
		/// Invoke or BeginInvoke.
		/// </summary>
		private delegate void CheckIdentityCallback();
		private delegate void ManualAuthorizationCallback();
		private delegate void ManualAuthorizationDoneCallback();
		private delegate void SetControlBoxCallback(bool Enabled);
		private delegate void SetReaderButtonsCallback(bool enable);
		private delegate void CloseWindowCallback();

		private delegate void hideElementsCallback();
		private delegate void setStatusLabelCallback(string text);
		private delegate void setNotificationLabelCallback(string text);
		private delegate void addStatusBoxTextCallback(string text);
		#endregion

		/// <summary>
		/// Set yes, no buttons and the notification label to visible.
		/// </summary>
		private void SetYesNoButtons()
		{
			// From another thread the call is only posted with BeginInvoke and returns before the
			// buttons appear; callers then set the question text and wait.
			try
			{
				if (this.InvokeRequired)
				{
					SetYesNoButtonsCallback d = new SetYesNoButtonsCallback(SetYesNoButtons);
					this.BeginInvoke(d);
				}
				else
				{
					this.Focus();

					

					pnlYesNo.Visible = true;

					// Yes is centred at one third of the form width and No at two thirds; a width
					// of 450 puts their centres at 150 and 300.
					noButton.Left = (this.Width / 3) * 2 - (noButton.Width / 2);
					noButton.Visible = true;
					noButton.Text = m_Lang.GetTranslation(m_LangID, 
						"TransactionDialog", "Button.NO", "&Ei");

					yesButton.Left = this.Width / 3 - (yesButton.Width / 2);
					yesButton.Visible = true;
					yesButton.Text = m_Lang.GetTranslation(m_LangID, 
						"TransactionDialog", "Button.YES", "&Kyllä");
					
					// Focus goes to Yes after both buttons are visible and labelled.
					yesButton.Focus();
				}
			} 
			catch (Exception ex)
			{
                OnErrors("SetYesNoButtons", ex.Message);
			}
			Application.DoEvents();
		}

		/// <summary>
		/// Maps a transaction state byte to translated text. Unknown values give the untranslated
		/// "State unknown N", for example "State unknown 255".
		/// </summary>
		private string GetStateText(byte State)
		{
			string text = "";
			// Tapahtumatilat
			switch(State)
			{
				case Pamauthorization.TRANSACTION_STATE_INSERT_CARD :
					// The insert-card state asks for a typed card number instead when manual input
					// is selected.
					if (m_ManualInput)
						 text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_ENTER_CARDNUMBER",
							 "Anna kortinnumero maksupäätteelle");
					else
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_INSERT_CARD",
							"Syötä kortti");
					break;
				case Pamauthorization.TRANSACTION_STATE_WAITING_CANCELLED :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_SEARCHING_FOR_CANCELLING_TRANSACTION",
							"Etsitään tapahtumaa");
					break;
				case Pamauthorization.TRANSACTION_STATE_SELECT_LANG:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_SELECT_LANGUAGE",
							"Valitse kieli");
					break;
				case Pamauthorization.TRANSACTION_STATE_SELECT_APP :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_SELECT_APP",
							"Sovellusvalinta");
					break;
				case Pamauthorization.PUNIKKI_STATUS_READING_CARD :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_READING_CARD",
							"Luetaan korttia");
					break;
				case Pamauthorization.TRANSACTION_STATE_ENTER_TIP :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_ENTER_TIP",
							"Palvelurahan kysely");
					break;
				case Pamauthorization.TRANSACTION_STATE_ENTER_TIP_COMPLETED:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_ENTER_TIP_COMPLETED",
							"Palveluraha valmis");
					break;
				case Pamauthorization.PUNIKKI_STATUS_ENTERING_PIN :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_ENTER_PIN",
							"Anna tunnusluku");
					break;
				case Pamauthorization.PUNIKKI_STATUS_INCORRECT_PIN:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_INCORRECT_PIN",
							"PIN väärin");
					break;
				case Pamauthorization.PUNIKKI_STATUS_LASTTRY_PIN:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_LAST_PIN_TRY", 
							"Viimeinen PIN yritys");
					break;
				case Pamauthorization.PUNIKKI_STATUS_PIN_LOCKED:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_PIN_LOCKED",
							"PIN lukittu");
					break;
				case Pamauthorization.PUNIKKI_STATUS_PIN_COMPLETED:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_PIN_ENTRY_COMPLETED",
							"Pin syötetty");
					break;
				case Pamauthorization.TRANSACTION_STATE_AUTHORIZE:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_AUTHORIZING",
							"Varmennetaan tapahtumaa...");
					break;
				case Pamauthorization.PUNIKKI_STATUS_AUTHORIZING:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_AUTHORIZING_2", 
							"Varmennetaan tapahtumaa...(2)");
					break;
				case Pamauthorization.PUNIKKI_STATUS_CLESS_FALLBACK_AUTHORIZING:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_AUTHORIZING_3", 
							"Varmennetaan tapahtumaa...(3)");
					break;
				case Pamauthorization.TRANSACTION_STATE_CANCELLING_AUTHORIZATION:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_CANCELLING_AUTHORIZATION",
							"Peruutetaan varmennus...");
					break;
				case Pamauthorization.PUNIKKI_STATUS_CANCELLING_AUTHORIZATION:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_CANCELLING_AUTHORIZATION_2", 
							"Peruutetaan varmennus...(2)");
					break;
				case Pamauthorization.PUNIKKI_STATUS_CLESS_FALLBACK_CANCELLING_AUTHORIZATION:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_CANCELLING_AUTHORIZATION_3", 
							"Peruutetaan varmennus...(3)");
					break;
				// This key has an empty fallback, so the line is blank unless a translation
				// supplies text.
				case Pamauthorization.PUNIKKI_STATUS_AUTHORIZATION_COMPLETED :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_AUTHORIZED", 
							"");
					break;
				case Pamauthorization.TRANSACTION_STATE_PRINTING_RECEIPTS :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_PRINTING_RECEIPTS",
							"Tulostetaan kuitteja...");
					break;
				case Pamauthorization.TRANSACTION_STATE_COMPLETE:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_COMPLETED",
							"Tapahtuma valmis.");
					break;
				case Pamauthorization.TRANSACTION_STATE_COMPLETE_CARD_REMOVED:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_COMPLETED_AND_CARD_REMOVED",
							"Kortti poistettu.");
					break;
				case Pamauthorization.TRANSACTION_STATE_INTERRUPTED:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_INTERRUPTED", 
							"Tapahtuma keskeytetty");
					break;
				case Pamauthorization.PUNIKKI_STATUS_CLESS_FALLBACK_TO_CONTACT :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_FALLBACK", 
							"Lue mg-raita");
					break;
				case Pamauthorization.TRANSACTION_STATE_CANCELLED_BEFORE:
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_TRANSACTION_ALREADY_CANCELLED", 
							"Tapahtuma on jo peruutettu");
					break;
				case Pamauthorization.TRANSACTION_STATE_CHKSUM_MISMATCH :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_CHECKSUM_MISMATCH",
							"Tarkiste ei täsmää");
					break;
				case Pamauthorization.TRANSACTION_STATE_DONT_SEND_SUMS_YET :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_DO_NOT_SEND_SUMS_YET", 
							"Summaa ei voida ottaa vielä vastaan");
					break;
				case Pamauthorization.TRANSACTION_STATE_SEUKOMIS :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_READY_RECEIVE_SUM", 
							"Valmis vastaanottamaan summan");
					break;
				case Pamauthorization.TRANSACTION_STATE_FORCED_ACCEPTANCE_NOT_ALLOWED :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_FORCED_ACCEPTANCE_NOT_ALLOWED", 
							"Varmennuksen ohitus ei ole sallittu");
					break;
				case Pamauthorization.TRANSACTION_STATE_CLESS_FALLBACK_TO_CONTACT :
						text = m_Lang.GetTranslation(m_LangID, 
							"TransactionDialog", "STATE_CLESS_FALLBACK_TO_CONTACT", 
							"Käytä kontaktilukijaa");
					break;
                case Pamauthorization.TRANSACTION_STATE_SENDING_BATCHES :
                        text = m_Lang.GetTranslation(m_LangID, 
                            "TransactionDialog", "STATE_SENDING_BATCHES", 
                            "Lähetetään tapahtumia...");
                    break;
                case Pamauthorization.TRANSACTION_STATE_SENDING_BATCHES_DONE :
                        text = m_Lang.GetTranslation(m_LangID, 
                            "TransactionDialog", "STATE_SENDING_BATCHES_DONE", 
                            "Tapahtumat lähetetty");
                    break;
				default :
					// Values outside the listed state constants still produce visible text rather
					// than an empty label.
					text = "State unknown " + State;
					break;
			}// switch
			return text;
		}
		
		private void InitPaymentEvents()
		{
			// Eleven handlers are subscribed here; RemovePaymentEvents removes the same eleven.
			// Removal works with new delegate instances because delegates compare by target and
			// method.
			term.OnTransactionStateChanged += new Terminal.TransactionStateEventHandler(term_TransactionStateChanged);
			term.OnPrintTransactionReceipt += new Terminal.TransactionReceiptHandler(term_PrintTransactionReceipt);
			term.OnTransactionFinished += new Terminal.TransactionFinishedHandler(term_TransactionFinished);
			term.OnBypassPINRequest += new Terminal.PINBypassRequestHandler(term_BypassPINRequest);
			term.OnCheckIdentity += new Terminal.CheckIdentityHandler(term_CheckIdentity);
			term.OnManualAuthorization += new Terminal.ManualAuthorizationHandler(term_ManualAuthorization);
			term.OnRefundRequest += new Terminal.RefundRequestHandler(term_RefundRequest);
			term.OnVisualIdentificationRequest += new Terminal.VisualIdentificationHandler(term_VisualIdentification);
			term.OnHotCardAction += new Terminal.HotCardActionHandler(term_HotCardAction);
			term.OnIsCardPresent +=new Terminal.IsCardPresentHandler(term_IsCardPresent);
			term.OnTerminalStateChanged += new Terminal.TerminalStateChangedHandler(term_OnTerminalStateChanged);
		}

		#region OnTerminalStateChanged
		/// <summary>
		/// Terminal state changed event.
		/// </summary>
		/// <param name="State"></param>
		private void term_OnTerminalStateChanged(Terminal.TerminalState State)
		{
			// Only NOT_RECOVERABLE and NOT_INITIALIZED end the dialog, as a startup failure; other
			// terminal states are ignored.
			if (State == Terminal.TerminalState.NOT_RECOVERABLE 
				|| State == Terminal.TerminalState.NOT_INITIALIZED)
			{
				// Close window, if terminal is in this unrecoverable state.
				try
				{
                    m_FailureReason.Add(m_FailureReason.Count, Terminal.FailureCodes.TRANSACTION_STARTUP_FAILURE);
                    term_TransactionFinished(0xFF, 1, "");
                }
                catch (Exception ex)
                {
                    OnErrors("TerminalStateChanged", ex.Message);
				}
			}
		}
		#endregion
		
        // Removes all event listeners, so that the ones that were used for this card payment, cannot be consumed anymore.

        private void RemovePaymentEvents()
        {
            // Called only from CloseWindowTimerProcessor right before Close, so no terminal event
            // reaches the closed form through these handlers.
            term.OnTransactionStateChanged -= new Terminal.TransactionStateEventHandler(term_TransactionStateChanged);
            term.OnPrintTransactionReceipt -= new Terminal.TransactionReceiptHandler(term_PrintTransactionReceipt);
            term.OnTransactionFinished -= new Terminal.TransactionFinishedHandler(term_TransactionFinished);
            term.OnBypassPINRequest -= new Terminal.PINBypassRequestHandler(term_BypassPINRequest);
            term.OnCheckIdentity -= new Terminal.CheckIdentityHandler(term_CheckIdentity);
            term.OnManualAuthorization -= new Terminal.ManualAuthorizationHandler(term_ManualAuthorization);
            term.OnRefundRequest -= new Terminal.RefundRequestHandler(term_RefundRequest);
            term.OnVisualIdentificationRequest -= new Terminal.VisualIdentificationHandler(term_VisualIdentification);
            term.OnHotCardAction -= new Terminal.HotCardActionHandler(term_HotCardAction);
            term.OnIsCardPresent -= new Terminal.IsCardPresentHandler(term_IsCardPresent);
			term.OnTerminalStateChanged -= new Terminal.TerminalStateChangedHandler(term_OnTerminalStateChanged);
		}
		
		/// <summary>
		/// Get current date time.
		/// </summary>
		/// <param name="DateType">Date and time.</param>
		/// <returns>String representation of date and time.</returns>
		private string DateTimeNow(int DateType)
		{
			// DateType 0 gives 14 digits in yyyyMMddHHmmss order; any other value gives the
			// 8-digit yyyyMMdd part. Each field reads DateTime.Now separately.
			string dateTime = "";
			
			dateTime += System.DateTime.Now.Year.ToString();
			dateTime += System.DateTime.Now.Month.ToString().PadLeft(2, '0');
			dateTime += System.DateTime.Now.Day.ToString().PadLeft(2, '0');
			if (DateType == 0)
			{
				dateTime += System.DateTime.Now.Hour.ToString().PadLeft(2, '0');
				dateTime += System.DateTime.Now.Minute.ToString().PadLeft(2, '0');
				dateTime += System.DateTime.Now.Second.ToString().PadLeft(2, '0');
			}
			return dateTime;
		}
		
		/// <summary>
		/// Close the window.
		/// </summary>
		private void CloseWindow()
		{
			// Reached from the payment thread, the watchdog and terminal callbacks; off the UI
			// thread it only posts itself with BeginInvoke.
			try
			{
				if (this.InvokeRequired)
				{
					CloseWindowCallback d = new CloseWindowCallback(CloseWindow);
					this.BeginInvoke(d, new object[] { });
				}
				else
				{
					// Lets TransactionDialog_FormClosing accept the close that the timer will
					// request.
					m_CloseWindowStarted = true;
					Cursor.Current = Cursors.WaitCursor;
					// An accepted RFP payment waits here, pumping messages every 100 ms, until
					// term_PrintTransactionReceipt reports the customer receipt (type 1).
					if (m_RFP && Accepted)
					{
						// Normally too quick
						while (!m_GotCustomerReceipt)
						{
							Application.DoEvents();
							System.Threading.Thread.Sleep(100);
						}
					}
					Application.DoEvents();
					
					// The close happens on the timer tick, not here, so the result stays on screen
					// for CLOSEWINDOWTIMEOUT outside RFP.
					m_CloseWindowTimer.Tick += new EventHandler(CloseWindowTimerProcessor);
					if (m_RFP)
                        m_CloseWindowTimer.Interval = 1;
					else
                        m_CloseWindowTimer.Interval = CLOSEWINDOWTIMEOUT;

					m_CloseWindowTimer.Start();
					
					// Stopping the watchdog keeps it from reporting a startup failure after the
					// transaction has ended.
					m_EventChangeWindowTimer.Stop();
				}
			}
            catch (Exception ex)
            {
                OnErrors("CloseWindow", ex.Message);
            }
			Application.DoEvents();
		}
		
		private void CloseWindowTimerProcessor(System.Object myObject, System.EventArgs myEventArgs)
		{
			// Stops itself first so the close runs once, and stops the activation timer so it no
			// longer pulls the window to the front.
			m_CloseWindowTimer.Stop();
			m_ActivateWindowTimer.Stop();
			Cursor.Current = Cursors.Default;
			RemovePaymentEvents();

			// Close raises the closing events, which accept the close because m_CloseWindowStarted
			// and m_EndOfTransaction are set by now.
			Close();
		}
		
		#region hideElements
		/// <summary>
		/// Hide elements.
		/// </summary>
		private void hideElements()
		{
			try
			{
				// Clears every prompt control after a question; the reader buttons are not
				// restored here but by the next INSERT_CARD or fallback state.
				if (pnlYesNo.InvokeRequired)
				{
					hideElementsCallback d = new hideElementsCallback(hideElements);
					this.BeginInvoke(d);
				}
				else
				{
					pnlYesNo.Visible = false;
					notificationLabel.Visible = false;
					noButton.Visible = false;
					yesButton.Visible = false;
					btnKeyb.Visible = false;
					codeBox.Visible = false;
				}
			} 
			catch (Exception ex)
			{
                OnErrors("hideElements", ex.Message);
			}
			Application.DoEvents();
		}
		#endregion
		#region setStatusLabel
		/// <summary>
		/// Set status label text.
		/// </summary>
		/// <param name="text">Text content.</param>
		private void setStatusLabel(string text)
		{
			try
			{
				// From another thread the text is posted with BeginInvoke and the call returns
				// before the label changes.
				if (statusLabel.InvokeRequired)
				{
					setStatusLabelCallback d = new setStatusLabelCallback(setStatusLabel);
					this.BeginInvoke(d, new object[] { text});
				}
				else
				{
					statusLabel.Text = text;
				}
			} 
			catch (Exception ex)
			{
				// The failing text is included so the error report shows what was being displayed.
				OnErrors("setStatusLabel", "Text:" + text.ToString() + " ex:" + ex.Message);
			}
			Application.DoEvents();
		}
		#endregion
		#region setNotificationLabel
		/// <summary>
		/// Set notification label text.
		/// </summary>
		/// <param name="text"></param>
		private void setNotificationLabel(string text)
		{
			try
			{
				if (notificationLabel.InvokeRequired)
				{
					setNotificationLabelCallback d = new setNotificationLabelCallback(setNotificationLabel);
					this.BeginInvoke(d, new object[] { text});
				}
				else
				{
					// Setting any notification also makes the label visible; hideElements hides it
					// again.
					notificationLabel.Visible = true;
					notificationLabel.Text = text;
				}
			} 
			catch (Exception ex)
			{
				OnErrors("setNotificationLabel", "Text:" + text.ToString() + " Ex:"
                        + ex.Message);
			}
			Application.DoEvents();
		}
		#endregion
		#region addStatusBoxText
		/// <summary>
		/// Add text to the status box.
		/// </summary>
		/// <param name="text"></param>
		private void addStatusBoxText(string text)
		{
			try
			{
				if (statusBox.InvokeRequired)
				{
					addStatusBoxTextCallback d = new addStatusBoxTextCallback(addStatusBoxText);
					this.BeginInvoke(d, new object[] { text});
				}
				else
				{
					// Appends one CRLF-terminated line, then moves the caret to the end and
					// scrolls so the newest line stays visible.
					statusBox.Text = statusBox.Text + text + "\r\n";
					statusBox.SelectionStart = statusBox.Text.Length;
					statusBox.ScrollToCaret();
					statusBox.Refresh();
				}
			} 
			catch (Exception ex)
			{
				OnErrors("addStatusBoxText", "Text:" + text.ToString() + " Ex:"
                        + ex.Message);
			}
			Application.DoEvents();
		}
		#endregion
		
		/// <summary>
		/// Same pattern as the other question callbacks: hide the reader choice, log, show yes/no,
		/// set the text, block in waitForInput, copy the answer and hide the prompt. The terminal's
		/// calling thread stays blocked until the operator answers.
		/// </summary>
		private void term_HotCardAction(int ActionCode, string Instructions, string Question, ref int Result)
		{
			// Present hotcard question
			SetReaderButtons(false);
			addStatusBoxText("Hotcard Action");
			SetYesNoButtons();
			// Instructions and question go on separate lines of the notification label.
			setNotificationLabel(Instructions + "\n"  + Question);
			waitForInput();
			// Yes proceeds with the terminal's proposed action, no refuses it.
			Result = m_Result ? ActionCode : -1;
			
			hideElements();
		}
		
		/// <summary>
		/// Accepted here is the ref parameter returned to the terminal, not the public Accepted
		/// field of the form.
		/// </summary>
		private void term_VisualIdentification(string CardName, ref bool Accepted)
		{
			SetReaderButtons(false);
			addStatusBoxText("Card visual identification");
			SetYesNoButtons();
			setNotificationLabel(m_Lang.GetTranslation(m_LangID, 
				"TransactionDialog", "ConfirmCardVisualIdenfication", "Onko kortti varmasti") 
				+ " " + CardName + " ?");
			waitForInput();
			Accepted = m_Result;
			hideElements();
		}
		
		/// <summary>
		/// Yes reports the card as present and No as absent, through the ref parameter.
		/// </summary>
		private void term_IsCardPresent(ref bool Result)
		{
			SetReaderButtons(false);
			addStatusBoxText("Is card present");
			SetYesNoButtons();
			setNotificationLabel(m_Lang.GetTranslation(m_LangID, 
				"TransactionDialog", "ConfirmIsCardPresent", "Onko kortti läsnä ?"));
			waitForInput();
			
			Result = m_Result;
			hideElements();
		}
		
		/// <summary>
		/// Change UI to ask an authorization ID/code.
		/// </summary>
		private void ManualAuthorizationCallbackFunction()
		{
            // Must run on the UI thread; both callers reach it through Invoke and wait until the
            // layout is done.
            addStatusBoxText(m_Lang.GetTranslation(m_LangID, 
                "TransactionDialog", "MANUAL_AUTH_CALL", "Soittovarmennus"));

            // The notification label grows upward by this amount.
            // ManualAuthorizationDoneCallbackFunction subtracts the same amount, so the two calls
            // must always come in pairs or the label drifts.
            m_NotificationResize = notificationLabel.Top - pnlStatus.Top - statusLabel.Top;
			// With the designer positions, 188 - 78 - 40 = 70, so the label grows by 70 pixels
			// upward, from top 188 to top 118.
			notificationLabel.Height += m_NotificationResize;
			notificationLabel.Top -= m_NotificationResize;
			notificationLabel.TextAlign = ContentAlignment.MiddleLeft;
			
            pnlYesNo.Visible = true;
            noButton.Visible = true;
			btnKeyb.Visible = true;
			
			// The No button becomes the OK confirm button; pressing it ends the wait, and callers
			// then read codeBox, not m_Result.
			noButton.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "Button.READY", "OK");
			noButton.Focus();
			
			// codeBox sits at one third of the width, OK at two thirds, and the keypad button 67
			// pixels from the right edge.
			codeBox.Left = this.Width / 3 - (codeBox.Width / 2);
			noButton.Left = (this.Width / 3) * 2 - (noButton.Width / 2);
			btnKeyb.Left = (this.Width - 67);
			// Each prompt starts empty, not with the digits of the previous one.
			codeBox.Text = "";
			codeBox.Visible = true;
			codeBox.BringToFront();
			// Pumps pending messages so codeBox is shown before it takes focus.
			Application.DoEvents();
			codeBox.Focus();
		}

		/// <summary>
		/// Change UI back to original.
		/// </summary>
		private void ManualAuthorizationDoneCallbackFunction()
		{
			// Closes the keypad first so the notification label gets its full width back before
			// its height is restored.
			if (pnlAmount.Visible)
				ToggleVirtualKeyboard();
			notificationLabel.Height -= m_NotificationResize;
			notificationLabel.Top += m_NotificationResize;
			notificationLabel.TextAlign = ContentAlignment.TopCenter;
			// An empty or all-space entry becomes an empty code.
			m_AuthorizationCode = codeBox.Text.Trim();
			Application.DoEvents();
		}
		
		/// <summary>
		/// Ask for reference (archive) id.
		/// </summary>
		private void GetArchiveID()
		{
            // For the longer archive id, codeBox is widened by 30 pixels to the left and accepts
            // 12 characters; all three changes are undone at the end.
            int origLen = codeBox.MaxLength;
            codeBox.Left -= 30;
            codeBox.Width += 30;
            codeBox.MaxLength = 12;

            // GetArchiveID runs from Load before the form is shown. Mono counts the form visible
            // already during Load, so Show alone does not map it: Hide, then Show makes it visible
            // so the operator can type. Invoke from the UI thread runs the callback directly.
            this.Hide();
            this.Show();
            setStatusLabel(m_Lang.GetTranslation(m_LangID, "TransactionDialog", "ARCHIVE_ID", "Arkistoviite"));
            ManualAuthorizationCallback d = new ManualAuthorizationCallback(ManualAuthorizationCallbackFunction);
            this.Invoke(d);
            // Leading newlines move the prompt down inside the enlarged notification label.
            setNotificationLabel("\n\n\n\n\n" + m_Lang.GetTranslation(m_LangID, 
                "TransactionDialog", "GET_ARCHIVE_ID", "Anna arkistoviite"));
            // Runs on the UI thread during Load, so Load, and with it the payment start, waits
            // until the operator confirms.
            waitForInput();
            // Closing the keypad here means the Done callback finds it already hidden.
            if (pnlAmount.Visible)
            ToggleVirtualKeyboard();
            ManualAuthorizationDoneCallback d2 = new ManualAuthorizationDoneCallback(ManualAuthorizationDoneCallbackFunction);
            this.Invoke(d2);
            // The entered text becomes the refund's archive id used when Pay starts.
            m_ArchiveID = m_AuthorizationCode;
            hideElements();
            codeBox.Left += 30;
            codeBox.Width -= 30;
            codeBox.MaxLength = origLen;

        }

        #region Manual Authorization
		/// <summary>
		/// Manual authorization.
		/// </summary>
		/// <param name="MerchantID">Merchant ID.</param>
		/// <param name="PAN">Card number.</param>
		/// <param name="Amount">Amount.</param>
		/// <param name="PhoneNumber">Phonenumber.</param>
		/// <param name="AuthorizationCode">Authorization code.</param>
		private void term_ManualAuthorization(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode)
		{
			setStatusLabel(m_Lang.GetTranslation(m_LangID, "TransactionDialog", "MANUAL_AUTH_CALL", "Soittovarmennus"));
			// Each caption is padded with 20 spaces and then cut to exactly 20 characters, so the
			// values line up in the monospaced notification font; for example, a 14-character
			// caption gets 6 trailing spaces.
			string MANUAL_AUTH_CALL_NUMBER = m_Lang.GetTranslation(m_LangID, 
                "TransactionDialog", "MANUAL_AUTH_CALL_NUMBER", "Soita numeroon")
                + "                    ";

			string MANUAL_AUTH_MERCHANT_ID = m_Lang.GetTranslation(m_LangID, 
                "TransactionDialog", "MANUAL_AUTH_MERCHANT_ID", "Anna liiketunnus") 
                + "                    ";

			string MANUAL_AUTH_CARD_NBR = m_Lang.GetTranslation(m_LangID, 
                "TransactionDialog", "MANUAL_AUTH_CARD_NBR", "Anna kortin nro") 
                + "                    ";

			string MANUAL_AUTH_AMOUNT = m_Lang.GetTranslation(m_LangID, 
                "TransactionDialog", "MANUAL_AUTH_AMOUNT", "Anna maksusumma")
                + "                    ";

			string MANUAL_AUTH_CODE = m_Lang.GetTranslation(m_LangID, 
                "TransactionDialog", "MANUAL_AUTH_CODE", "Anna saatu varmennustunnus")
                + "                    ";
			
            MANUAL_AUTH_CALL_NUMBER = MANUAL_AUTH_CALL_NUMBER.Substring(0, 20);
            MANUAL_AUTH_MERCHANT_ID = MANUAL_AUTH_MERCHANT_ID.Substring(0, 20);
            MANUAL_AUTH_CARD_NBR = MANUAL_AUTH_CARD_NBR.Substring(0, 20);
            MANUAL_AUTH_AMOUNT = MANUAL_AUTH_AMOUNT.Substring(0, 20);
            MANUAL_AUTH_CODE = MANUAL_AUTH_CODE.Substring(0, 20);

			ManualAuthorizationCallback d = new ManualAuthorizationCallback(ManualAuthorizationCallbackFunction);
			// Invoke blocks this thread until the UI thread has laid out the code prompt.
			this.Invoke(d);
			ManualAuthorizationDoneCallback d2;

			// Shows phone number, merchant id, card number and amount one per line, with a blank
			// line before the code request.
			setNotificationLabel(MANUAL_AUTH_CALL_NUMBER + PhoneNumber + "\n"
				+ MANUAL_AUTH_MERCHANT_ID + MerchantID + "\n"
				+ MANUAL_AUTH_CARD_NBR + PAN + "\n"
				+ MANUAL_AUTH_AMOUNT + Amount + "\n\n"
				+ MANUAL_AUTH_CODE);
			
			waitForInput();
			d2 = new ManualAuthorizationDoneCallback(ManualAuthorizationDoneCallbackFunction);
			this.Invoke(d2);
			// A missing code becomes empty, and anything longer than 6 characters is cut, so
			// "1234567" is returned as "123456".
			AuthorizationCode = m_AuthorizationCode ?? "";
            if (AuthorizationCode.Length > 6)
                AuthorizationCode = AuthorizationCode.Substring(0, 6);
			hideElements();

		}
		#endregion
		#region CheckIdentity
		/// <summary>
		/// Callback to set buttons visible
		/// </summary>
		private void CheckIdentityCallbackFunction()
		{
            // Only the OK (No) button and the keypad button are shown; Yes stays hidden because
            // the operator only confirms.
            pnlYesNo.Visible = true; 
            noButton.Visible = true;
            btnKeyb.Visible = true;

			noButton.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "Button.OK", "OK");
			Application.DoEvents();
			noButton.Focus();
		}
		#endregion
		#region SetReaderButtons
		/// <summary>
		/// Allow or disallow user to change reader mode.
		/// </summary>
		/// <param name="enable"></param>
		private void SetReaderButtons(bool enable)
		{
			try
			{
				// Setting visible controls (statusLabel etc)
				// is not thread-safe in .NET.
				// Do the same as in setStatusLabel(string text)
				if (this.InvokeRequired)
				{
					SetReaderButtonsCallback d = new SetReaderButtonsCallback(SetReaderButtons);
					this.BeginInvoke(d, new object[]{enable});
				}
				else
				{
					// The radio buttons, the input-type panel and the form's control box are
					// turned on or off together; disabling leaves the cancel button as it is.
					radioButtonHybrid.Enabled = enable;
					radioButtonManual.Enabled = enable;
					pnlInputType.Visible = enable;
					ControlBox = enable;
					if (enable)
					{
						btnCancel.Visible = true;
					}
				}
			} 
			catch (Exception ex)
			{
				OnErrors("SetReaderButtons", "enable:" + enable.ToString() + " Ex:"
                        + ex.Message);
			}
			Application.DoEvents();
		}
		#endregion
		#region term_CheckIdentity
		/// <summary>
		/// Callback for check identity event.
		/// </summary>
		private void term_CheckIdentity()
		{
			// In RFP no identity prompt is shown and the callback returns at once.
			if (!m_RFP)
			{
                CheckIdentityCallback d = new CheckIdentityCallback(CheckIdentityCallbackFunction);
				this.Invoke(d);
	
				setNotificationLabel(m_Lang.GetTranslation(m_LangID, 
					"TransactionDialog", "IdentityCheckRequest", "Tarkista henkilöllisyys!"));
				waitForInput();
				hideElements();
			}
		}
		#endregion
		
		private void term_TransactionStateChanged(int TransactionType,
			int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI,
			byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode,
			string TransactionSyncID)
		{
            try
            {
                // The watchdog and the CancelTransaction loop both read this value.
                m_State = State;
                
                // Any state other than INTERRUPTED or COMPLETE clears m_Cancelled, which ends the
                // wait in CancelTransaction.
                if (State != Pamauthorization.TRANSACTION_STATE_INTERRUPTED 
                    && State != Pamauthorization.TRANSACTION_STATE_COMPLETE)
                {
                    m_Cancelled = false;
                }

                // The operator may switch reader mode only while a card is awaited or after a
                // contactless fallback.
                if (State == Pamauthorization.TRANSACTION_STATE_INSERT_CARD 
                    || State == Pamauthorization.PUNIKKI_STATUS_CLESS_FALLBACK_TO_CONTACT)
                {
                    SetReaderButtons(true);
                }
                else
                {
                    SetReaderButtons(false);
                }

                string text = GetStateText(State);
                    
                // The log records the state text without the result prefix.
                addStatusBoxText("State changed " + text);

                // Once a receipt or the finish has set Finished, state texts get the accepted or
                // declined line above them.
                if (Finished)
                    if (Accepted)
                        text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", 
                            "TRANSACTION_ACCEPTED", "Tapahtuma hyväksytty") + "\r\n" + text;
                    else
                        text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", 
                            "TRANSACTION_DECLINED", "Kortti ei kelpaa") + "\r\n" + text;
                    
                setStatusLabel(text);
            }
            catch (Exception ex)
            {
                OnErrors("term_TransactionStateChanged", ex.Message);
            }
		}
		
		/// <summary>
		/// Refund request.
		/// </summary>
		/// <param name="RefundAccepted"></param>
		/// <param name="FullRefund"></param>
		private void term_RefundRequest(ref bool RefundAccepted, ref bool FullRefund)
		{
			// Asks twice: whether to refund without a matching archive id, then whether it is a
			// full refund. FullRefund is written only when the refund is accepted.
			SetYesNoButtons();
			setNotificationLabel(m_Lang.GetTranslation(m_LangID, 
				"TransactionDialog", "ArchiveIDNotFoundAcceptAnywway", "Tapahtumaa ei l" +
				"öytynyt arkistoviitteellä. \n Sallitaanko hyvitys siitä huolimatta?"));
			waitForInput();
			if (m_Result)
			{
				RefundAccepted = true;
				setNotificationLabel(m_Lang.GetTranslation(m_LangID, 
					"TransactionDialog", "IsAmountSameAsOriginal", "Onko hyvitys sama kuin al" +
					"kuperäinen summa?"));
				waitForInput();
				if (m_Result)
				{
					FullRefund = true;
				}
				else
				{
					FullRefund = false;
				}
			}
			else
			{
				RefundAccepted = false;
			}
			hideElements();
		}

		/// <summary>
		/// PIN bypass request.
		/// </summary>
		/// <param name="BypassAccepted"></param>
		private void term_BypassPINRequest(ref bool BypassAccepted)
		{
			// Yes allows the PIN bypass and No refuses it.
			SetYesNoButtons();
			setNotificationLabel(m_Lang.GetTranslation(m_LangID, 
				"TransactionDialog", "BypassPINConfirmation", "Sallitaanko PIN ohitus?"));
			waitForInput();
			if (m_Result)
			{
				BypassAccepted = true;
			}
			else
			{
				BypassAccepted = false;
			}
			hideElements();
		}

		/// <summary>
		/// Loop and sleep until input (yes/no button)
		/// </summary>
		private void waitForInput()
		{
            // Runs on the calling thread, pumping messages every 100 ms. The yes and no handlers
            // clear the flag, and so does Enter in codeBox when the text is not blank.
            m_WaitForInput = true;

            while (m_WaitForInput)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
            }
		}
		
		/// <summary>
		/// Starts comparing shapes
		/// </summary>
		private void StartComparing()
		{
		}
		
		/// <summary>
		/// Callback from payment. Could be transaction receipt, customer receipt or EFT receipt.
		/// </summary>
		/// <param name="ReceiptType">Type of receipt.</param>
		/// <param name="ReceiptData">Content.</param>
		private void term_PrintTransactionReceipt(int ReceiptType, string ReceiptData)
		{
			// Every receipt is written to the log, and any receipt marks the transaction as
			// finished for the state texts.
			addStatusBoxText(ReceiptData);
            Finished = true;
			Application.DoEvents();
			
			// Don't close RFP window, let it timeout so that signing ui stays up in D200
			if (m_RFP && ReceiptType == 1)
			{
				m_GotCustomerReceipt = true;
			}
		}

		/// <summary>
		/// Transaction finished. (Response from cpc only.)
		/// </summary>
		/// <param name="StatusCode">Status code.</param>
		/// <param name="Result">Transaction result.</param>
		/// <param name="TransactionReceiverAN">Settlement id.</param>
		private void term_TransactionFinished(byte StatusCode, int Result,
			string TransactionReceiverAN)
		{
			// Called by the terminal and by the dialog itself with 0xFF and Result 1. Builds the
			// result text, ignores the finish caused by a reader-mode restart, and otherwise marks
			// the end and closes.
			m_TransactionResult = StatusCode;

			string statusText = "";
			// Result 0 gives the accepted text; any other Result gets the declined text plus the
			// failure reasons.
			if (Result == 0)
			{
				statusText = m_Lang.GetTranslation(m_LangID, 
					"TransactionDialog", "TRANSACTION_ACCEPTED", "Tapahtuma hyväksytty");
			}
			else
			{
				statusText = m_Lang.GetTranslation(m_LangID, 
					"TransactionDialog", "TRANSACTION_DECLINED", "Kortti ei kelpaa");
				
				// Get transaction failed reason from terminal and add it to 
				// temporary Hashtable we already have.
				Hashtable failureReasonInfo = term.FailureReasonInfo;
				// The dialog's own reasons are added after the terminal's, with keys continuing
				// from its count.
				foreach (DictionaryEntry de in m_FailureReason)
				{
					failureReasonInfo.Add(failureReasonInfo.Count, de.Value);
				}
				// Create description of failure.
                if (failureReasonInfo.Count > 0)
                {
					bool hasAuthorizationCode = false;
					bool isInterrupted = false;
					bool hasOnlineError = false;
					foreach (DictionaryEntry de in failureReasonInfo)
					{
						// The if/else order sets priority: an interruption beats an online error,
						// which beats an authorization code in the 1-999 range.
						if ((int)de.Value == (int)Terminal.FailureCodes.EMVTAGIN_NOITAKORTTI
						 || (int)de.Value == (int)Terminal.FailureCodes.EMVTAGIN_NOITAKORTTI_RECEIPT
						 || (int)de.Value == (int)Terminal.FailureCodes.TRANSACTION_INTERRUPTED)
						{
							isInterrupted = true;
						}
						else if ((int)de.Value == (int)Terminal.FailureCodes.TRANSACTION_ONLINE_ERROR)
						{
							hasOnlineError = true;
						}
						else if ((int)de.Value > 0
						 && (int)de.Value < 1000)
						{
							hasAuthorizationCode = true;
						}
					}
					if (isInterrupted)
					{
						statusText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", 
							"TRANSACTION_STATE_INTERRUPTED", "Tapahtuma keskeytetty");
					}
					else if (hasOnlineError)
					{
						statusText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", 
							"AUTHORIZATION_NO_ONLINE_CONNECTION", "Ei yhteyttä varmennuspalveluun");
					}
					else if (hasAuthorizationCode)
					{
						statusText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", 
							"COMMON_AUTHORIZATION_DECLINE", "Ei myyntilupaa");
					}
					
					// After the headline, each failure reason gets its own line.
					statusText += "\r\n";
					foreach (DictionaryEntry de in failureReasonInfo)
					{
						int code = (int)de.Value;
						string reasonText = "";
						if (Enum.IsDefined(typeof(Terminal.FailureCodes), Convert.ToInt32(de.Value)))
						{
							
							reasonText = ((Terminal.FailureCodes)Enum.Parse(typeof(Terminal.FailureCodes), de.Value.ToString(), true)).ToString() + "\r\n";
						}
						else
						{
							reasonText = "Virhe " + code + "\r\n";
						}
						
						// For example, code 51 gives key "AUTHORIZATION_RESPONSE_51" with fallback
						// "Varmennus vastaus 51", and a code 5000 outside FailureCodes gives key
						// "5000" with fallback "Virhe 5000".
						string reasonKey = "";
						// code is tested twice. The 1–999 range wins over a FailureCodes member
						// with the same value.
						if (code > 0 && code < 1000)
						{
							// 1-999 Authorization Response Code (Based on external provider error code, 
							// hex values of their 3 first characters of error message converted to int).
							reasonKey = "AUTHORIZATION_RESPONSE_" + code;
							reasonText = "Varmennus vastaus " + code;
						}
						else if (Enum.IsDefined(typeof(Terminal.FailureCodes), Convert.ToInt32(de.Value)))
						{
							reasonKey = ((Terminal.FailureCodes)Enum.Parse(typeof(Terminal.FailureCodes), de.Value.ToString(), true)).ToString();
							reasonText = reasonKey;
						}
						else
						{
							reasonKey = code.ToString();
							reasonText = "Virhe " + reasonKey;
						}
							
						if (m_Lang != null)
						{
							// The reason lookup uses the lowercased language id, unlike the other
							// lookups in this dialog.
							statusText = statusText + m_Lang.GetTranslation(m_LangID.ToLower(), "TransactionDialog", reasonKey, reasonText) + "\r\n";
						}
						else
						{
							statusText += reasonText;
						}
					}
				}

			}
            
            try
            {
                addStatusBoxText("Transaction finished with status "
                    + Convert.ToString(StatusCode, 16) + " and result " +
                    Result + " and SettlementID: " +
                    TransactionReceiverAN);
                setStatusLabel(statusText);
            }
            catch (Exception ex)
            {
                OnErrors("term_TransactionFinished", ex.Message);
            }
            
            // The finish caused by a reader-mode cancel only updates the texts; the restarted
            // payment goes on and the window stays open.
            if (m_ChangedReaderMode)
            {
                m_ChangedReaderMode = false;
                return;
            }

            // Set after the swallowed event above, so a close stays blocked while the restarted
            // payment runs.
            m_EndOfTransaction = true;
            Finished = true;
            // Result 1, which the dialog's own failures pass, marks the transaction declined;
            // otherwise it is marked accepted.
            if (Result == 1)
            {
                addStatusBoxText("DECLINED");
                Accepted = false;
            }
            else
            {
                addStatusBoxText("ACCEPTED");
                Accepted = true;
            }

            // Starts the delayed close; the window does not close before this point.
            CloseWindow();
		}

		/// <summary>
		/// OK button is pressed.
		/// </summary>
		private void yesButton_Click(object sender, System.EventArgs e)
		{
			// The answer is stored before the flag is cleared so that waitForInput's caller reads
			// it. The designer wires this to MouseDown, so it fires when the button is pressed.
			m_Result = true;
			m_WaitForInput = false;
		}

		/// <summary>
		/// 'No' button is pressed.
		/// </summary>
		private void noButton_Click(object sender, System.EventArgs e)
		{
			// Also serves as the OK confirm for the code prompts, whose callers ignore m_Result.
			m_Result = false;
			m_WaitForInput = false;
		}
		
		/// <summary> 
		/// Transaction dialog has been displayed.
		/// </summary>
		private void TransactionDialog_Shown(object sender, EventArgs e)
		{
			// Subscribes the handlers and starts a Pay thread directly, without arming the startup
			// watchdog that RestartPayment uses.
			m_EndOfTransaction = false;
			InitPaymentEvents();
			
			m_PaymentThread = new Thread(new ThreadStart(this.Pay));

            m_PaymentThread.IsBackground = true;

            m_PaymentThread.Start();
		}
		
		private void btnStatus_Click(object sender, System.EventArgs e)
		{
			setInfoMode(true);
		}
		
		/// <summary>
		/// Highlight selection.
		/// </summary>
		/// <param name="ShowStatus">Highlight log or status field respectively.</param>
		private void setInfoMode(bool ShowStatus)
		{
			// Both fonts are made from btnLog's font, so the two buttons differ only in weight.
			Font normalFont = new Font(btnLog.Font.Name, btnLog.Font.Size, FontStyle.Regular);
			Font highlightFont = new Font(btnLog.Font.Name, btnLog.Font.Size, FontStyle.Bold);

			if (ShowStatus)
			{
				btnLog.Font = normalFont;
				btnStatus.Font = highlightFont;
			}
			else
			{
				btnLog.Font = highlightFont;
				btnStatus.Font = normalFont;				
			}
			
			// Exactly one of the log box and the status label is visible at a time.
			statusBox.Visible = !ShowStatus;
			statusLabel.Visible = ShowStatus;
		}
		
		private void btnLog_Click(object sender, System.EventArgs e)
		{
			setInfoMode(false);
		}

		private void radioButtonManual_CheckedChanged(object sender, EventArgs e)
		{
            // Selecting the hybrid button unchecks this one and raises this event too, so this one
            // handler switches both ways.
            if (radioButtonManual.Checked)
            {
                changeReaderMode(READER_MODE_MANUAL);
            }
            else
            {
               changeReaderMode(READER_MODE_NORMAL);
            }
		}

		/// <summary>
		/// Change contactless/contact reader mode.
		/// </summary>
		private void changeReaderMode(int readerMode)
		{
			// The controls stay disabled while the cancel runs. The flag is set before the cancel
			// so that the finish event it causes is ignored.
			btnCancel.Enabled = false;
			m_ChangedReaderMode = true;
			radioButtonHybrid.Enabled = false;
			radioButtonManual.Enabled = false;
			Application.DoEvents();
			// Blocks for at most CANCELTIMEOUT (10 s) while pumping messages.
			CancelTransaction();
			btnCancel.Enabled = true;
			radioButtonHybrid.Enabled = true;
			radioButtonManual.Enabled = true;

			// Values other than the two modes leave m_ManualInput unchanged, but the payment still
			// restarts.
			switch (readerMode)
			{
				case READER_MODE_NORMAL:
					m_ManualInput = false;
					break;
				case READER_MODE_MANUAL:
					m_ManualInput = true;
					break;
			}
			
			RestartPayment();
		}
		
		private bool CancelTransaction()
		{
			// After the cancel request, polls every 100 ms until a state event clears m_Cancelled,
			// the state reaches INTERRUPTED, or 10 s pass. It returns the terminal's answer, not
			// the outcome of the wait.
			bool result = term.CancelTransaction();

			m_Cancelled = true;
			DateTime limit = DateTime.Now.AddMilliseconds(CANCELTIMEOUT);
			while (m_Cancelled && limit > DateTime.Now)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(100);
				
				if (m_State == Pamauthorization.TRANSACTION_STATE_INTERRUPTED)
					break;
			}

			return result;
		}
		
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Before the end of the transaction, a close request is refused and turned into the
			// same cancel as the cancel button.
			if (!m_EndOfTransaction)
			{
				btnCancel_Click(null, e);
				e.Cancel = true;
			}
		}
		
		private void TransactionDialog_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Closes are refused until CloseWindow has started, and afterwards allowed only once
			// Finished is set.
			if (!m_CloseWindowStarted)
			{
                e.Cancel = true;
            
				return;
			}
			
			if (Finished)
			{
				e.Cancel = false;
			}
			else
			{
				e.Cancel = true;
			}
			
			// An unfinished transaction shows the cancelling text and the terminal state.
			if (!Finished)
			{
				string status = m_Lang.GetTranslation(m_LangID, 
					"TransactionDialog", "FormCancellingTransaction", "Keskeytetään tapahtumaa!");
				
				addStatusBoxText(status + " /" + term.State.ToString());
				setStatusLabel(status);
			}
			
			if (!e.Cancel && !Finished)
			{
				Application.DoEvents();
				CancelTransaction();
				Application.DoEvents();
			}
		}
		
		private void codeBox_KeyUp(object sender, KeyEventArgs e)
		{
			// Enter confirms the code only when the text is not blank; m_Result is not changed.
			if (e.KeyCode == Keys.Return)
			{
				if (codeBox.Text.Trim() != "")
				{
					m_WaitForInput = false;
				}
			}
		}
		
		private void btnCancel_Click(object sender, EventArgs e)
		{
			// m_EscPressed is shared with the Escape key handler and is not reset, so only the
			// first cancel request of the dialog, from either source, reaches the terminal.
			btnCancel.Enabled = false;
			if (!m_EscPressed)
			{
                m_EscPressed = true;
				string status = m_Lang.GetTranslation(m_LangID, 
					"TransactionDialog", "FormCancellingTransaction", "Keskeytetään tapahtumaa!");

                // Kirjataan tapahtumalokiin.
                status = status + "\r\n" + GetStateText((byte)m_State);

				addStatusBoxText(status + " /" + term.State.ToString());
				setStatusLabel(status);
				
				CancelTransaction();

			}
				
		}

        /// <summary>
        /// Escape key cancels the transaction.
        /// </summary>
		private void TransactionDialog_KeyUp(object sender, KeyEventArgs e)
		{
            // The lock ensures a single Escape press sets the flag and starts the cancel.
            lock (escLock)
            {
                if (e.KeyCode == Keys.Escape &&	!m_EscPressed)
                {
                    m_EscPressed = true;

                    // Disable cancel button to prevent multiple cancels
                    btnCancel.Enabled = false;
					string status = m_Lang.GetTranslation(m_LangID, 
						"TransactionDialog", "FormCancellingTransaction", "Keskeytetään tapahtumaa!");
					
					addStatusBoxText(status + " /" + term.State.ToString());
					setStatusLabel(status);
					
					CancelTransaction();
                }
            }
		}
		
		private void btn1_Click(object sender, EventArgs e)
		{
			// The digit comes from the button's Tag, so all the digit handlers share the same
			// body.
			appendDigit(((Button)sender).Tag.ToString());
		}

		private void btn2_Click(object sender, EventArgs e)
		{
			appendDigit(((Button)sender).Tag.ToString());
		}

		private void bnt3_Click(object sender, EventArgs e)
		{
			appendDigit(((Button)sender).Tag.ToString());
		}

		private void bnt4_Click(object sender, EventArgs e)
		{
			appendDigit(((Button)sender).Tag.ToString());
		}

		private void bnt5_Click(object sender, EventArgs e)
		{
			appendDigit(((Button)sender).Tag.ToString());
		}

		private void bnt6_Click(object sender, EventArgs e)
		{
			appendDigit(((Button)sender).Tag.ToString());
		}

		private void btn7_Click(object sender, EventArgs e)
		{
			appendDigit(((Button)sender).Tag.ToString());
		}

		private void btn8_Click(object sender, EventArgs e)
		{
			appendDigit(((Button)sender).Tag.ToString());
		}

		private void btn9_Click(object sender, EventArgs e)
		{
			appendDigit(((Button)sender).Tag.ToString());
		}

		private void btn0_Click(object sender, EventArgs e)
		{
			appendDigit(((Button)sender).Tag.ToString());
		}

		private void btnClear_Click(object sender, EventArgs e)
		{
			// Removes the last character and does nothing when the box is empty.
			if (codeBox.Text.Length > 0)
				codeBox.Text = codeBox.Text.Substring(0, codeBox.Text.Length-1);
		}
			
		private void appendDigit(string value)
		{
			// The typed digits go straight into codeBox, as if typed on the keyboard.
			codeBox.Text += value;
		}
		
		private void ToggleVirtualKeyboard()
		{
			// Opening saves pnlStatus's width, then narrows it by the keypad width (147 with the
			// designer size, so 447 becomes 300), narrows the notification label by 140 and
			// shrinks its font by 2 points. Closing undoes these changes.
			if (pnlAmount.Visible)
			{
				pnlAmount.Visible = false;
				pnlStatus.Size = new Size(m_StatusPanelOrigWidth, pnlStatus.Height);
				notificationLabel.Size = new Size(statusLabel.Width, notificationLabel.Height);
				notificationLabel.Font = new Font(notificationLabel.Font.Name, notificationLabel.Font.Size + 2, notificationLabel.Font.Style);
			}
			else
			{
				m_StatusPanelOrigWidth = pnlStatus.Width;
				pnlAmount.Visible = true;
				pnlStatus.Size = new Size(m_StatusPanelOrigWidth - pnlAmount.Width, pnlStatus.Height);
				notificationLabel.Size = new Size(notificationLabel.Width - pnlAmount.Width + 7, notificationLabel.Height);
				notificationLabel.Font = new Font(notificationLabel.Font.Name, notificationLabel.Font.Size - 2, notificationLabel.Font.Style);
			}
		}

		private void btnKeyb_Click(object sender, System.EventArgs e)
		{
			ToggleVirtualKeyboard();
		}

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
		protected override void Dispose(bool disposing)
		{
            // Only managed components are disposed when disposing; the base class releases the
            // window itself.
            if (disposing)
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
			base.Dispose(disposing);
		}
		
		/// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( TransactionDialog ) );
			this.statusBox = new System.Windows.Forms.TextBox();
			this.yesButton = new System.Windows.Forms.Button();
			this.noButton = new System.Windows.Forms.Button();
			this.lblCurrency = new System.Windows.Forms.Label();
			this.lblAmount = new System.Windows.Forms.Label();
			this.statusLabel = new System.Windows.Forms.Label();
			this.btnStatus = new System.Windows.Forms.Button();
			this.btnLog = new System.Windows.Forms.Button();
			this.pnlStatus = new System.Windows.Forms.Panel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.pnlAmount = new System.Windows.Forms.Panel();
            this.btnClear = new System.Windows.Forms.Button();
            this.btn8 = new System.Windows.Forms.Button();
            this.btn1 = new System.Windows.Forms.Button();
            this.btn0 = new System.Windows.Forms.Button();
            this.btn9 = new System.Windows.Forms.Button();
            this.btn7 = new System.Windows.Forms.Button();
            this.bnt6 = new System.Windows.Forms.Button();
            this.bnt5 = new System.Windows.Forms.Button();
            this.bnt4 = new System.Windows.Forms.Button();
            this.bnt3 = new System.Windows.Forms.Button();
            this.btn2 = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.lblInfo = new System.Windows.Forms.Label();
            this.radioButtonManual = new System.Windows.Forms.RadioButton();
            this.radioButtonHybrid = new System.Windows.Forms.RadioButton();
            this.pnlInputType = new System.Windows.Forms.Panel();
            this.lblReaderMode = new System.Windows.Forms.Label();
            this.notificationLabel = new System.Windows.Forms.Label();
            this.pnlYesNo = new System.Windows.Forms.Panel();
            this.btnKeyb = new System.Windows.Forms.Button();
            this.codeBox = new System.Windows.Forms.TextBox();
            this.pnlStatus.SuspendLayout();
            this.pnlAmount.SuspendLayout();
            this.panel1.SuspendLayout();
            this.pnlInputType.SuspendLayout();
            this.pnlYesNo.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusBox
            // 
            this.statusBox.Location = new System.Drawing.Point(6, 39);
            this.statusBox.Multiline = true;
            this.statusBox.Name = "statusBox";
            this.statusBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.statusBox.Size = new System.Drawing.Size(433, 80);
            this.statusBox.Visible = false;
            // 
            // yesButton
            // 
            this.yesButton.Location = new System.Drawing.Point(3, 9);
            this.yesButton.Name = "yesButton";
            this.yesButton.Size = new System.Drawing.Size(79, 33);
            this.yesButton.Visible = false;
            this.yesButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.yesButton_Click);
            // 
            // noButton
            // 
            this.noButton.Location = new System.Drawing.Point(100, 9);
            this.noButton.Name = "noButton";
            this.noButton.Size = new System.Drawing.Size(79, 33);
            this.noButton.Visible = false;
            this.noButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.noButton_Click);
            // 
            // lblCurrency
            // 
            this.lblCurrency.Font = new System.Drawing.Font("Tahoma", 22F, System.Drawing.FontStyle.Bold);
            this.lblCurrency.Location = new System.Drawing.Point(355, 20);
            this.lblCurrency.Name = "lblCurrency";
            this.lblCurrency.Size = new System.Drawing.Size(86, 41);
            this.lblCurrency.Text = "EUR";
            this.lblCurrency.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblAmount
            // 
            this.lblAmount.Font = new System.Drawing.Font("Tahoma", 22F, System.Drawing.FontStyle.Bold);
            this.lblAmount.Location = new System.Drawing.Point(174, 20);
            this.lblAmount.Name = "lblAmount";
            this.lblAmount.Size = new System.Drawing.Size(195, 41);
            this.lblAmount.Text = "0.00";
            this.lblAmount.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // statusLabel
            // 
            this.statusLabel.BackColor = System.Drawing.Color.LightSteelBlue;
            this.statusLabel.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Bold);
            this.statusLabel.Location = new System.Drawing.Point(7, 40);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(432, 70);
            this.statusLabel.Text = "EMVLumo\r\nEMVLumo\r\nEMVLumo";
            this.statusLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // btnStatus
            // 
            this.btnStatus.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
            this.btnStatus.Location = new System.Drawing.Point(6, 3);
            this.btnStatus.Name = "btnStatus";
            this.btnStatus.Size = new System.Drawing.Size(143, 33);
            this.btnStatus.TabIndex = 2;
            this.btnStatus.Text = "Tapahtuman tila";
            this.btnStatus.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnStatus_Click);
            // 
            // btnLog
            // 
            this.btnLog.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
            this.btnLog.Location = new System.Drawing.Point(155, 3);
            this.btnLog.Name = "btnLog";
            this.btnLog.Size = new System.Drawing.Size(143, 33);
            this.btnLog.TabIndex = 1;
            this.btnLog.Text = "Tapahtumaloki";
            this.btnLog.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnLog_Click);
            // 
            // pnlStatus
            // 
            this.pnlStatus.Controls.Add(this.btnCancel);
            this.pnlStatus.Controls.Add(this.btnLog);
            this.pnlStatus.Controls.Add(this.btnStatus);
            this.pnlStatus.Controls.Add(this.statusLabel);
            this.pnlStatus.Controls.Add(this.statusBox);
            this.pnlStatus.Location = new System.Drawing.Point(4, 78);
            this.pnlStatus.Name = "pnlStatus";
            this.pnlStatus.Size = new System.Drawing.Size(447, 124);
            // 
            // btnCancel
            // 
            this.btnCancel.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
            this.btnCancel.Location = new System.Drawing.Point(304, 3);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(143, 33);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Visible = false;
            this.btnCancel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnCancel_Click);
            // 
            // pnlAmount
            // 
            this.pnlAmount.Controls.Add(this.btnClear);
            this.pnlAmount.Controls.Add(this.btn8);
            this.pnlAmount.Controls.Add(this.btn1);
            this.pnlAmount.Controls.Add(this.btn0);
            this.pnlAmount.Controls.Add(this.btn9);
            this.pnlAmount.Controls.Add(this.btn7);
            this.pnlAmount.Controls.Add(this.bnt6);
            this.pnlAmount.Controls.Add(this.bnt5);
            this.pnlAmount.Controls.Add(this.bnt4);
            this.pnlAmount.Controls.Add(this.bnt3);
            this.pnlAmount.Controls.Add(this.btn2);
            this.pnlAmount.Location = new System.Drawing.Point(309, 59);
            this.pnlAmount.Name = "pnlAmount";
            this.pnlAmount.Size = new System.Drawing.Size(147, 192);
            this.pnlAmount.Visible = false;
            // 
            // btnClear
            // 
            this.btnClear.Location = new System.Drawing.Point(50, 146);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(45, 45);
            this.btnClear.TabIndex = 0;
            this.btnClear.Tag = "C";
            this.btnClear.Text = "C";
            this.btnClear.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnClear_Click);
            // 
            // btn8
            // 
            this.btn8.Location = new System.Drawing.Point(50, 3);
            this.btn8.Name = "btn8";
            this.btn8.Size = new System.Drawing.Size(45, 45);
            this.btn8.TabIndex = 1;
            this.btn8.Tag = "8";
            this.btn8.Text = "8";
            this.btn8.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btn8_Click);
            // 
            // btn1
            // 
            this.btn1.Location = new System.Drawing.Point(3, 98);
            this.btn1.Name = "btn1";
            this.btn1.Size = new System.Drawing.Size(45, 45);
            this.btn1.TabIndex = 2;
            this.btn1.Tag = "1";
            this.btn1.Text = "1";
            this.btn1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btn1_Click);
            // 
            // btn0
            // 
            this.btn0.Location = new System.Drawing.Point(3, 146);
            this.btn0.Name = "btn0";
            this.btn0.Size = new System.Drawing.Size(45, 45);
            this.btn0.TabIndex = 3;
            this.btn0.Tag = "0";
            this.btn0.Text = "0";
            this.btn0.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btn0_Click);
            // 
            // btn9
            // 
            this.btn9.Location = new System.Drawing.Point(98, 3);
            this.btn9.Name = "btn9";
            this.btn9.Size = new System.Drawing.Size(45, 45);
            this.btn9.TabIndex = 4;
            this.btn9.Tag = "9";
            this.btn9.Text = "9";
            this.btn9.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btn9_Click);
            // 
            // btn7
            // 
            this.btn7.Location = new System.Drawing.Point(3, 3);
            this.btn7.Name = "btn7";
            this.btn7.Size = new System.Drawing.Size(45, 45);
            this.btn7.TabIndex = 5;
            this.btn7.Tag = "7";
            this.btn7.Text = "7";
            this.btn7.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btn7_Click);
            // 
            // bnt6
            // 
            this.bnt6.Location = new System.Drawing.Point(98, 50);
            this.bnt6.Name = "bnt6";
            this.bnt6.Size = new System.Drawing.Size(45, 45);
            this.bnt6.TabIndex = 6;
            this.bnt6.Tag = "6";
            this.bnt6.Text = "6";
            this.bnt6.MouseDown += new System.Windows.Forms.MouseEventHandler(this.bnt6_Click);
            // 
            // bnt5
            // 
            this.bnt5.Location = new System.Drawing.Point(50, 50);
            this.bnt5.Name = "bnt5";
            this.bnt5.Size = new System.Drawing.Size(45, 45);
            this.bnt5.TabIndex = 7;
            this.bnt5.Tag = "5";
            this.bnt5.Text = "5";
            this.bnt5.MouseDown += new System.Windows.Forms.MouseEventHandler(this.bnt5_Click);
            // 
            // bnt4
            // 
            this.bnt4.Location = new System.Drawing.Point(3, 50);
            this.bnt4.Name = "bnt4";
            this.bnt4.Size = new System.Drawing.Size(45, 45);
            this.bnt4.TabIndex = 8;
            this.bnt4.Tag = "4";
            this.bnt4.Text = "4";
            this.bnt4.MouseDown += new System.Windows.Forms.MouseEventHandler(this.bnt4_Click);
            // 
            // bnt3
            // 
            this.bnt3.Location = new System.Drawing.Point(98, 98);
            this.bnt3.Name = "bnt3";
            this.bnt3.Size = new System.Drawing.Size(45, 45);
            this.bnt3.TabIndex = 9;
            this.bnt3.Tag = "3";
            this.bnt3.Text = "3";
            this.bnt3.MouseDown += new System.Windows.Forms.MouseEventHandler(this.bnt3_Click);
            // 
            // btn2
            // 
            this.btn2.Location = new System.Drawing.Point(50, 98);
            this.btn2.Name = "btn2";
            this.btn2.Size = new System.Drawing.Size(45, 45);
            this.btn2.TabIndex = 10;
            this.btn2.Tag = "2";
            this.btn2.Text = "2";
            this.btn2.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btn2_Click);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.Controls.Add(this.pnlAmount);
            this.panel1.Controls.Add(this.lblAmount);
            this.panel1.Controls.Add(this.picLogo);
            this.panel1.Controls.Add(this.lblInfo);
            this.panel1.Controls.Add(this.lblCurrency);
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(459, 310);
            // 
            // picLogo
            // 
            this.picLogo.Image = ( (System.Drawing.Image)( resources.GetObject( "picLogo.Image" ) ) );
            this.picLogo.Location = new System.Drawing.Point(30, 4);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(72, 72);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            // 
            // lblInfo
            // 
            this.lblInfo.Font = new System.Drawing.Font("Arial Black", 20F, System.Drawing.FontStyle.Bold);
            this.lblInfo.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.lblInfo.Location = new System.Drawing.Point(2, 20);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(195, 41);
            this.lblInfo.Text = "Korttimaksu";
            // 
            // radioButtonManual
            // 
            this.radioButtonManual.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.radioButtonManual.Location = new System.Drawing.Point(206, 27);
            this.radioButtonManual.Name = "radioButtonManual";
            this.radioButtonManual.Size = new System.Drawing.Size(193, 24);
            this.radioButtonManual.TabIndex = 1;
            this.radioButtonManual.CheckedChanged += new System.EventHandler(this.radioButtonManual_CheckedChanged);
            // 
            // radioButtonHybrid
            // 
            this.radioButtonHybrid.Checked = true;
            this.radioButtonHybrid.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.radioButtonHybrid.Location = new System.Drawing.Point(206, 4);
            this.radioButtonHybrid.Name = "radioButtonHybrid";
            this.radioButtonHybrid.Size = new System.Drawing.Size(193, 24);
            this.radioButtonHybrid.TabIndex = 0;
            this.radioButtonHybrid.TabStop = true;
            // 
            // pnlInputType
            // 
            this.pnlInputType.Controls.Add(this.lblReaderMode);
            this.pnlInputType.Controls.Add(this.radioButtonManual);
            this.pnlInputType.Controls.Add(this.radioButtonHybrid);
            this.pnlInputType.Location = new System.Drawing.Point(5, 253);
            this.pnlInputType.Name = "pnlInputType";
            this.pnlInputType.Size = new System.Drawing.Size(450, 54);
            // 
            // lblReaderMode
            // 
            this.lblReaderMode.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
            this.lblReaderMode.Location = new System.Drawing.Point(5, 15);
            this.lblReaderMode.Name = "lblReaderMode";
            this.lblReaderMode.Size = new System.Drawing.Size(200, 20);
            this.lblReaderMode.Text = "Valitse kortin lukutapa";
            // 
            // notificationLabel
            // 
            this.notificationLabel.BackColor = System.Drawing.Color.LightYellow;
            this.notificationLabel.Font = new System.Drawing.Font("Lucida Console", 11F, System.Drawing.FontStyle.Bold);
            this.notificationLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.notificationLabel.Location = new System.Drawing.Point(11, 188);
            this.notificationLabel.Name = "notificationLabel";
            this.notificationLabel.Size = new System.Drawing.Size(433, 53);
            this.notificationLabel.Text = "EMVLumo\r\nEMVLumo";
            this.notificationLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.notificationLabel.Visible = false;
            // 
            // pnlYesNo
            // 
            this.pnlYesNo.Controls.Add(this.btnKeyb);
            this.pnlYesNo.Controls.Add(this.yesButton);
            this.pnlYesNo.Controls.Add(this.noButton);
            this.pnlYesNo.Location = new System.Drawing.Point(4, 215);
            this.pnlYesNo.Name = "pnlYesNo";
            this.pnlYesNo.Size = new System.Drawing.Size(439, 50);
            this.pnlYesNo.Visible = false;
            // 
            // btnKeyb
            // 
            this.btnKeyb.Location = new System.Drawing.Point(409, 12);
            this.btnKeyb.Name = "btnKeyb";
            this.btnKeyb.Size = new System.Drawing.Size(27, 27);
            this.btnKeyb.TabIndex = 6;
            this.btnKeyb.Visible = false;
            this.btnKeyb.Image = ( (System.Drawing.Image)( resources.GetObject( "btnKeyb.Image" ) ) );
            this.btnKeyb.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnKeyb_Click);
            // 
            // codeBox
            // 
            this.codeBox.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.codeBox.Location = new System.Drawing.Point(349, 244);
            this.codeBox.MaxLength = 6;
            this.codeBox.Name = "codeBox";
            this.codeBox.Size = new System.Drawing.Size(110, 27);
            this.codeBox.TabIndex = 8;
            this.codeBox.Visible = false;
            this.codeBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.codeBox_KeyUp);
            // 
            // TransactionDialog
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(459, 310);
            this.ControlBox = false;
            this.Controls.Add(this.notificationLabel);
            this.Controls.Add(this.pnlStatus);
            this.Controls.Add(this.codeBox);
            this.Controls.Add(this.pnlYesNo);
            this.Controls.Add(this.pnlInputType);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TransactionDialog";
            this.Text = "Lumo - Northpay";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.TransactionDialog_Load);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.TransactionDialog_KeyUp);
            this.pnlStatus.ResumeLayout(false);
            this.pnlAmount.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.pnlInputType.ResumeLayout(false);
            this.pnlYesNo.ResumeLayout(false);
            this.ResumeLayout(false);

		}
	}
}
