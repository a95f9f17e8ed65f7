/*
 * Hosts the agent's window around one shared LumoBase. Load reads the stored settings, subscribes
 * to LumoBase's error and terminal-state events and fills the settings tab. Depending on the
 * settings, it then starts the TCP service and connects to the watchdog. The TCP service is
 * LumoBase.StartComm running on a background thread, and whether that thread is alive is the only
 * service state the window keeps. Watchdog requests arrive on a socket, are cut at NUL bytes and
 * answered from LumoBase, using the last IDLE time that the terminal-state handler recorded. A
 * test transaction runs on its own thread and posts its result back with BeginInvoke. Save copies
 * the controls into LumoBase, stores them and reloads.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoEvents;

namespace fi.zenleren
{
	/// <summary>
	/// Main window of the agent: loads the stored settings, runs the TCP service on a thread of its
	/// own, offers a test purchase, the settings, the tray icon and the watchdog connection.
	/// </summary>
	public class fMain : Form
	{
		/// <summary>
		/// The one LumoBase shared by the service thread, the test thread and the UI. EMV.Lumo is
		/// the terminal object used by the test tab and the state handler.
		/// </summary>
		private LumoBase EMV;

		/// <summary>
		/// Runs LumoBase.StartComm, which returns only after CloseComm.
		/// </summary>
		private Thread m_CommThread;
		/// <summary>
		/// Only one test transaction runs at a time, because btnTransaction stays disabled from the
		/// click until TransactionDone enables it again.
		/// </summary>
		private Thread m_TestThread;

		/// <summary>
		/// Client to the watchdog on 127.0.0.1:WatchdogPort, and the bytes received since the
		/// last NUL.
		/// </summary>
		private WinSocket m_Watchdog;
		/// <summary>
		/// Holds an unfinished request across DataArrival calls. Only WatchdogDataArrival reads or
		/// changes it.
		/// </summary>
		private string m_WatchdogBuffer = "";

		/// <summary>
		/// When the terminal last reported IDLE; until then, when the window started.
		/// </summary>
		private DateTime m_LastIdle = DateTime.Now;

		private System.ComponentModel.IContainer components;
		private TabControl tabMain;
		private TabPage tabTest;
		private TabPage tabSettings;
		private Label lblAmount;
		private TextBox txtAmount;
		private Label lblArchiveID;
		private TextBox txtArchiveID;
		private RadioButton rbPurchase;
		private RadioButton rbRefund;
		private Button btnTransaction;
		private Button btnCancel;
		private Label lblResult;
		private TextBox txtMerchantReceipt;
		private TextBox txtCustomerReceipt;
		private Label lblCommType;
		private ComboBox cbCommType;
		private Label lblServerPort;
		private NumericUpDown numServerPort;
		private Label lblServerPortDoPay;
		private NumericUpDown numServerPortDoPay;
		private Label lblServerPortRFP;
		private NumericUpDown numServerPortRFP;
		private Label lblCommPort;
		private TextBox txtCommPort;
		private Label lblDeviceType;
		private ComboBox cbDeviceType;
		private Label lblLanguage;
		private TextBox txtLanguage;
		private Label lblWatchdogPort;
		private NumericUpDown numWatchdogPort;
		private CheckBox chkAutoCommPort;
		private CheckBox chkHTTPProxy;
		private CheckBox chkMenuDisabled;
		private CheckBox chkStartTCP;
		private CheckBox chkStartInTray;
		private CheckBox chkAutoStart;
		private CheckBox chkShowXMLMessages;
		private CheckBox chkAutoWatchdogConnect;
		private CheckBox chkIdleAfterBonus;
		private CheckBox chkVikingTerminal;
		private Button btnSave;
		private Label lblService;
		private Button btnStartTCP;
		private Button btnStopTCP;
		private TextBox txtErrors;
		private NotifyIcon trayIcon;
		private ContextMenuStrip trayMenu;
		private ToolStripMenuItem mnuRestore;
		private ToolStripMenuItem mnuExit;

		/// <summary>
		/// The reference is only copied into EMV. InitializeComponent wires Load, Shown and
		/// FormClosing, so no LumoBase call is made before fMain_Load.
		/// </summary>
		public fMain(ref LumoBase lumoBase)
		{
			EMV = lumoBase;
			InitializeComponent();
		}

		#region load and close
		private void fMain_Load(object sender, EventArgs e)
		{
			// Stored settings, then the language pushed to EMVLumo: LoadConfiguration sets only
			// the field.
			EMV.Start();
			EMV.APILanguage = EMV.APILanguage;
			// Before StartComm, which copies the handlers it finds.
			EMV.HasErrorMessage += new ErrorMessageEventHandler(ShowError);
			EMV.Lumo.OnTerminalStateChanged += new TerminalStateChangedHandler(TerminalStateChanged);

			// Filled before ShowSettings, so the names are in the list when the stored DeviceType
			// is put into the box.
			cbDeviceType.Items.AddRange(Enum.GetNames(typeof(EMVLumo.TerminalDeviceTypes)));
			ShowSettings();
			if (!EMV.ShowTestUI)
			{
				// Removing the page leaves the test handlers wired, but the user can no longer
				// reach them.
				tabMain.TabPages.Remove(tabTest);
			}
			ShowMerchantId();
			// The tray icon is the only way back to a window that fMain_Shown hides, so the icon
			// is shown exactly when StartInTray is set.
			trayIcon.Visible = EMV.StartInTray;

			if (EMV.StartTCP)
			{
				StartTCPService();
			}
			else
			{
				// StartTCPService updates the label itself. This branch sets it when the service
				// is not started.
				ShowServiceState();
			}
			if (EMV.AutoWatchdogConnect)
			{
				ConnectWatchdog();
			}
		}

		/// <summary>
		/// The merchant id is the terminal's once it is open (TerminalStateChanged shows it again).
		/// </summary>
		private void ShowMerchantId()
		{
			// Shown as the merchant when FindMerchantId throws.
			string merchantId = "0";
			try
			{
				merchantId = EMV.FindMerchantId();
			}
			catch (Exception ex)
			{
				ShowError("fMain", "FindMerchantId", ex.Message);
			}
			this.Text = "EMV.Lumo Agent " + VersionInfo.BuildLabel + " - Merchant " + merchantId;
			// Cut to 63 characters, the longest text NotifyIcon.Text accepts. For example, a
			// 70-character title keeps only its first 63.
			trayIcon.Text = this.Text.Length > 63 ? this.Text.Substring(0, 63) : this.Text;
		}

		/// <summary>
		/// Hidden here rather than in Load, because Load runs before the form is first made
		/// visible.
		/// </summary>
		private void fMain_Shown(object sender, EventArgs e)
		{
			if (EMV.StartInTray)
			{
				this.Hide();
			}
		}

		private void fMain_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Makes StartComm return, so the comm thread ends.
			EMV.CloseComm();
			// The terminal's threads would keep the process running.
			EMV.Lumo.CloseConnection();
			if (m_Watchdog != null)
			{
				// Null when the watchdog was never connected.
				m_Watchdog.Close();
			}
			trayIcon.Visible = false;
		}

		private void mnuRestore_Click(object sender, EventArgs e)
		{
			this.Show();
			this.WindowState = FormWindowState.Normal;
			this.Activate();
		}

		private void mnuExit_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		private void ShowError(string className, string functionName, string errorMessage)
		{
			// ShowError is also called from the comm thread, the test thread and socket callbacks.
			// BeginInvoke queues the call on the UI thread and returns at once, so the caller
			// never waits for the window.
			if (this.InvokeRequired)
			{
				// Once the window is gone, or goes while this runs, the error only reaches the log and the storage.
				try
				{
					this.BeginInvoke(new ErrorMessageEventHandler(ShowError), className, functionName, errorMessage);
				}
				catch (InvalidOperationException)
				{
				}
				return;
			}
			// Each line is stamped, for example "14:03:07 fMain.Save: Settings saved".
			txtErrors.AppendText(DateTime.Now.ToString("HH:mm:ss") + " " + className + "." + functionName + ": " + errorMessage + "\r\n");
		}
		#endregion

		#region TCP service
		private void StartTCPService()
		{
			// Keeps a single comm thread, so a second start while the service runs does nothing.
			if (m_CommThread != null && m_CommThread.IsAlive)
			{
				return;
			}
			string commType = EMV.TCPCommType.ToUpper();
			// ToUpper lets any case match. "DOPAYCOMM" and "DOPAYCOMM WITH RFP" both use
			// ServerPortDoPay; "XMLCOMM" uses ServerPort.
			int port = commType.StartsWith("DOPAYCOMM") ? EMV.ServerPortDoPay : EMV.ServerPort;
			// On a busy port, it returns before touching m_CommThread or the label.
			if (!EMV.CheckTCPPortAvailable(port))
			{
				ShowError("fMain", "StartTCPService", "TCP port " + port + " is in use");
				return;
			}
			// RFP (FineDining) runs only beside DoPay, and only this comm type asks for it.
			EMV.StartRFP = (commType == "DOPAYCOMM WITH RFP");
			m_CommThread = new Thread(new ThreadStart(EMV.StartComm));
			m_CommThread.Name = "EMVLumoAgent_StartComm";
			// A background thread, so a StartComm still running does not keep the process alive.
			m_CommThread.IsBackground = true;
			m_CommThread.Start();
			ShowServiceState();
		}

		private void StopTCPService()
		{
			EMV.CloseComm();
			if (m_CommThread != null)
			{
				// Waits at most 3 s. If StartComm has not returned by then, the thread is still
				// alive and ShowServiceState keeps showing the service as running.
				m_CommThread.Join(3000);
			}
			ShowServiceState();
		}

		private bool TCPServiceRunning
		{
			// Running means the thread is alive, not that a flag is set. It turns false whenever
			// StartComm returns, but the label only changes at the next ShowServiceState.
			get { return m_CommThread != null && m_CommThread.IsAlive; }
		}

		private void ShowServiceState()
		{
			if (TCPServiceRunning)
			{
				string commType = EMV.TCPCommType.ToUpper();
				// For example "TCP service running: DOPAYCOMM WITH RFP, port " followed by
				// ServerPortDoPay.
				lblService.Text = "TCP service running: " + EMV.TCPCommType + ", port " + (commType.StartsWith("DOPAYCOMM") ? EMV.ServerPortDoPay : EMV.ServerPort);
			}
			else
			{
				lblService.Text = "TCP service stopped";
			}
			btnStartTCP.Enabled = !TCPServiceRunning;
			btnStopTCP.Enabled = TCPServiceRunning;
		}

		private void btnStartTCP_Click(object sender, EventArgs e)
		{
			StartTCPService();
		}

		private void btnStopTCP_Click(object sender, EventArgs e)
		{
			StopTCPService();
		}
		#endregion

		#region watchdog
		/// <summary>
		/// Called only from Load. Errors thrown by Connect are shown here, and later socket errors
		/// arrive through WatchdogError.
		/// </summary>
		private void ConnectWatchdog()
		{
			try
			{
				m_Watchdog = new WinSocket();
				m_Watchdog.RemoteIP = "127.0.0.1";
				m_Watchdog.RemotePort = EMV.WatchdogPort;
				m_Watchdog.OnDataArrival += new WinSocket.OnDataArrivalEventHandler(WatchdogDataArrival);
				m_Watchdog.OnError += new WinSocket.OnErrorEventHandler(WatchdogError);
				m_Watchdog.Connect();
			}
			catch (Exception ex)
			{
				ShowError("fMain", "ConnectWatchdog", ex.Message);
			}
		}

		private void WatchdogError(string errmsg)
		{
			ShowError("fMain", "Watchdog", errmsg);
		}

		/// <summary>
		/// XMLCOMM framing: each request is an XML message ended by NUL, whose first element in
		/// the root names the status asked; the answer is ended by NUL too.
		/// </summary>
		private void WatchdogDataArrival(int bytesize)
		{
			byte[] data = null;
			m_Watchdog.GetData(ref data, bytesize);
			m_WatchdogBuffer += Encoding.UTF8.GetString(data);
			int end;
			// Answers every complete request in the buffer. For example, "<r><IsAlive/></r>\0<r>"
			// answers the first request and keeps "<r>" for the next chunk.
			while ((end = m_WatchdogBuffer.IndexOf('\0')) >= 0)
			{
				string request = m_WatchdogBuffer.Substring(0, end);
				m_WatchdogBuffer = m_WatchdogBuffer.Substring(end + 1);
				string answer = WatchdogAnswer(request);
				// An unknown or unparsable request gets no reply at all.
				if (answer != null)
				{
					m_Watchdog.SendData(Encoding.UTF8.GetBytes(answer + "\0"));
				}
			}
		}

		private string WatchdogAnswer(string request)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(request);
				// The request is chosen by the first child of the root, whatever the root is
				// called: "<Req><IsAlive/></Req>" gives "IsAlive". A root with no children throws,
				// and the exception is reported below.
				switch (doc.DocumentElement.FirstChild.LocalName)
				{
					case "IsAlive":
						return EMV.ResponseIsAlive();
					case "HandleCount":
						return EMV.ResponseHandleCount();
					case "ThreadCount":
						return EMV.ResponseThreadCount();
					case "IdleMessageTime":
						// Milliseconds since the last IDLE report, or since the window was
						// created.
						return EMV.ResponseIdleMessageTime((long)(DateTime.Now - m_LastIdle).TotalMilliseconds);
					case "LumoAgentState":
						return EMV.ResponseLumoAgentState(TCPServiceRunning ? 1 : 0);
				}
				ShowError("fMain", "WatchdogAnswer", "Unknown request: " + request);
			}
			catch (Exception ex)
			{
				ShowError("fMain", "WatchdogAnswer", ex.Message);
			}
			return null;
		}

		private void TerminalStateChanged(int TerminalState)
		{
			// m_LastIdle is a plain field set here and read by WatchdogAnswer. ShowMerchantId
			// changes the form and tray texts, so it is posted to the UI thread.
			if (TerminalState == (int)EMVLumo.TerminalStatuses.IDLE)
			{
				m_LastIdle = DateTime.Now;
			}
			// Ready: the terminal has told its properties, the merchant id among them.
			if (TerminalState == (int)EMVLumo.TerminalStates.Ready)
			{
				this.BeginInvoke(new MethodInvoker(ShowMerchantId));
			}
		}
		#endregion

		#region test transaction
		private void btnTransaction_Click(object sender, EventArgs e)
		{
			decimal amount;
			// The comma becomes a dot, so both "12,50" and "12.50" parse. "1,234.50" turns into
			// "1.234.50" and is rejected, as is any amount of 0 or less.
			if (!decimal.TryParse(txtAmount.Text.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount) || amount <= 0)
			{
				lblResult.Text = "Give the amount in euros, e.g. 12.50";
				return;
			}
			// Converted to cents: 12.50 gives 1250. Math.Round on a decimal rounds halves to even,
			// so 0.125 gives 12.5 and then 12.
			EMV.Lumo.Amount = (int)Math.Round(amount * 100);
			EMV.Lumo.ArchiveID = txtArchiveID.Text;
			EMVLumo.TransactionTypes type = rbRefund.Checked ? EMVLumo.TransactionTypes.REFUND : EMVLumo.TransactionTypes.PURCHASE;
			lblResult.Text = "Transaction running...";
			txtMerchantReceipt.Text = "";
			txtCustomerReceipt.Text = "";
			btnTransaction.Enabled = false;
			// As a POS does over XMLCOMM: open the terminal (true when it is open), then
			// MakeTransaction, which returns when the transaction has ended.
			m_TestThread = new Thread(delegate()
			{
				bool ok = false;
				try
				{
					// MakeTransaction runs only when OpenConnection returned true. If either
					// returns false or throws, ok stays false.
					ok = EMV.Lumo.OpenConnection() && EMV.Lumo.MakeTransaction(type);
				}
				catch (Exception ex)
				{
					ShowError("fMain", "MakeTransaction", ex.Message);
				}
				// Posted to the UI thread, since TransactionDone sets controls.
				this.BeginInvoke(new MethodInvoker(delegate() { TransactionDone(ok); }));
			});
			m_TestThread.IsBackground = true;
			m_TestThread.Start();
		}

		private void TransactionDone(bool ok)
		{
			lblResult.Text = ok ? "Accepted: " + EMV.Lumo.TransactionReceiverAN : "Not accepted: " + EMV.Lumo.FailureInfo;
			// Turns "\r\n" into "\n" first, so the second Replace gives "\r\n" for both line
			// endings instead of "\r\r\n". A null receipt shows as empty.
			txtMerchantReceipt.Text = (EMV.Lumo.ReceiptMerchant ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
			txtCustomerReceipt.Text = (EMV.Lumo.ReceiptCustomer ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
			btnTransaction.Enabled = true;
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			// Runs on the UI thread while MakeTransaction blocks the test thread. It is called
			// whether or not a transaction is running.
			EMV.Lumo.CancelTransaction();
		}
		#endregion

		#region settings
		/// <summary>
		/// btnSave_Click does the reverse, property by property.
		/// </summary>
		private void ShowSettings()
		{
			cbCommType.Text = EMV.TCPCommType;
			// Each port must lie within 0..32767, the control's Minimum and the Maximum set in
			// InitializeComponent, or the Value setter throws.
			numServerPort.Value = EMV.ServerPort;
			numServerPortDoPay.Value = EMV.ServerPortDoPay;
			numServerPortRFP.Value = EMV.ServerPortRFP;
			txtCommPort.Text = EMV.CommPort;
			cbDeviceType.Text = EMV.DeviceType;
			txtLanguage.Text = EMV.APILanguage;
			numWatchdogPort.Value = EMV.WatchdogPort;
			chkAutoCommPort.Checked = EMV.AutoCommPort;
			chkHTTPProxy.Checked = EMV.HTTPProxyAuthentication;
			chkMenuDisabled.Checked = EMV.MenuDisabled;
			chkStartTCP.Checked = EMV.StartTCP;
			chkStartInTray.Checked = EMV.StartInTray;
			chkAutoStart.Checked = EMV.AutoStart;
			chkShowXMLMessages.Checked = EMV.ShowXMLMessages;
			chkAutoWatchdogConnect.Checked = EMV.AutoWatchdogConnect;
			chkIdleAfterBonus.Checked = EMV.IdleAfterBonus;
			chkVikingTerminal.Checked = EMV.VikingTerminal;
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			EMV.TCPCommType = cbCommType.Text;
			EMV.ServerPort = (int)numServerPort.Value;
			EMV.ServerPortDoPay = (int)numServerPortDoPay.Value;
			EMV.ServerPortRFP = (int)numServerPortRFP.Value;
			EMV.CommPort = txtCommPort.Text;
			EMV.DeviceType = cbDeviceType.Text;
			EMV.APILanguage = txtLanguage.Text;
			EMV.WatchdogPort = (int)numWatchdogPort.Value;
			EMV.AutoCommPort = chkAutoCommPort.Checked;
			EMV.HTTPProxyAuthentication = chkHTTPProxy.Checked;
			EMV.MenuDisabled = chkMenuDisabled.Checked;
			EMV.StartTCP = chkStartTCP.Checked;
			EMV.StartInTray = chkStartInTray.Checked;
			// The setter writes or removes the Run entry; the box then shows what it did.
			if (chkAutoStart.Checked != EMV.AutoStart)
			{
				EMV.AutoStart = chkAutoStart.Checked;
				chkAutoStart.Checked = EMV.AutoStart;
			}
			EMV.ShowXMLMessages = chkShowXMLMessages.Checked;
			EMV.AutoWatchdogConnect = chkAutoWatchdogConnect.Checked;
			EMV.IdleAfterBonus = chkIdleAfterBonus.Checked;
			EMV.VikingTerminal = chkVikingTerminal.Checked;
			EMV.SaveConfiguration();
			// LoadConfiguration is what hands the COM port, device type and VikingTerminal to
			// EMVLumo; it reads back what was just saved.
			EMV.Start();
			// Reported through ShowError, so the message appears in the error box with its time
			// stamp.
			ShowError("fMain", "Save", "Settings saved");
		}
		#endregion

		/// <summary>
		/// trayIcon and trayMenu were created on components, so disposing components disposes them
		/// too.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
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
		/// Designer-style layout: tab "Test" (shown with ShowTestUI), tab "Settings", and below
		/// them the TCP service and the messages.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.tabMain = new System.Windows.Forms.TabControl();
			this.tabTest = new System.Windows.Forms.TabPage();
			this.tabSettings = new System.Windows.Forms.TabPage();
			this.lblAmount = new System.Windows.Forms.Label();
			this.txtAmount = new System.Windows.Forms.TextBox();
			this.lblArchiveID = new System.Windows.Forms.Label();
			this.txtArchiveID = new System.Windows.Forms.TextBox();
			this.rbPurchase = new System.Windows.Forms.RadioButton();
			this.rbRefund = new System.Windows.Forms.RadioButton();
			this.btnTransaction = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.lblResult = new System.Windows.Forms.Label();
			this.txtMerchantReceipt = new System.Windows.Forms.TextBox();
			this.txtCustomerReceipt = new System.Windows.Forms.TextBox();
			this.lblCommType = new System.Windows.Forms.Label();
			this.cbCommType = new System.Windows.Forms.ComboBox();
			this.lblServerPort = new System.Windows.Forms.Label();
			this.numServerPort = new System.Windows.Forms.NumericUpDown();
			this.lblServerPortDoPay = new System.Windows.Forms.Label();
			this.numServerPortDoPay = new System.Windows.Forms.NumericUpDown();
			this.lblServerPortRFP = new System.Windows.Forms.Label();
			this.numServerPortRFP = new System.Windows.Forms.NumericUpDown();
			this.lblCommPort = new System.Windows.Forms.Label();
			this.txtCommPort = new System.Windows.Forms.TextBox();
			this.lblDeviceType = new System.Windows.Forms.Label();
			this.cbDeviceType = new System.Windows.Forms.ComboBox();
			this.lblLanguage = new System.Windows.Forms.Label();
			this.txtLanguage = new System.Windows.Forms.TextBox();
			this.lblWatchdogPort = new System.Windows.Forms.Label();
			this.numWatchdogPort = new System.Windows.Forms.NumericUpDown();
			this.chkAutoCommPort = new System.Windows.Forms.CheckBox();
			this.chkHTTPProxy = new System.Windows.Forms.CheckBox();
			this.chkMenuDisabled = new System.Windows.Forms.CheckBox();
			this.chkStartTCP = new System.Windows.Forms.CheckBox();
			this.chkStartInTray = new System.Windows.Forms.CheckBox();
			this.chkAutoStart = new System.Windows.Forms.CheckBox();
			this.chkShowXMLMessages = new System.Windows.Forms.CheckBox();
			this.chkAutoWatchdogConnect = new System.Windows.Forms.CheckBox();
			this.chkIdleAfterBonus = new System.Windows.Forms.CheckBox();
			this.chkVikingTerminal = new System.Windows.Forms.CheckBox();
			this.btnSave = new System.Windows.Forms.Button();
			this.lblService = new System.Windows.Forms.Label();
			this.btnStartTCP = new System.Windows.Forms.Button();
			this.btnStopTCP = new System.Windows.Forms.Button();
			this.txtErrors = new System.Windows.Forms.TextBox();
			this.trayIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.trayMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.mnuRestore = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuExit = new System.Windows.Forms.ToolStripMenuItem();
			this.tabMain.SuspendLayout();
			this.tabTest.SuspendLayout();
			this.tabSettings.SuspendLayout();
			this.trayMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabMain
			// 
			this.tabMain.Controls.Add(this.tabTest);
			this.tabMain.Controls.Add(this.tabSettings);
			this.tabMain.Location = new System.Drawing.Point(6, 6);
			this.tabMain.Name = "tabMain";
			this.tabMain.Size = new System.Drawing.Size(588, 330);
			// 
			// tabTest
			// 
			this.tabTest.Controls.AddRange(new System.Windows.Forms.Control[] { this.lblAmount, this.txtAmount, this.lblArchiveID, this.txtArchiveID, this.rbPurchase, this.rbRefund, this.btnTransaction, this.btnCancel, this.lblResult, this.txtMerchantReceipt, this.txtCustomerReceipt });
			this.tabTest.Name = "tabTest";
			this.tabTest.Text = "Test";
			// 
			// lblAmount
			// 
			this.lblAmount.Location = new System.Drawing.Point(8, 12);
			this.lblAmount.Name = "lblAmount";
			this.lblAmount.Size = new System.Drawing.Size(90, 20);
			this.lblAmount.Text = "Amount (EUR)";
			// 
			// txtAmount
			// 
			this.txtAmount.Location = new System.Drawing.Point(100, 9);
			this.txtAmount.Name = "txtAmount";
			this.txtAmount.Size = new System.Drawing.Size(90, 22);
			// 
			// lblArchiveID
			// 
			this.lblArchiveID.Location = new System.Drawing.Point(8, 40);
			this.lblArchiveID.Name = "lblArchiveID";
			this.lblArchiveID.Size = new System.Drawing.Size(90, 20);
			this.lblArchiveID.Text = "Archive ID";
			// 
			// txtArchiveID
			// 
			this.txtArchiveID.Location = new System.Drawing.Point(100, 37);
			this.txtArchiveID.MaxLength = 12;
			this.txtArchiveID.Name = "txtArchiveID";
			this.txtArchiveID.Size = new System.Drawing.Size(90, 22);
			// 
			// rbPurchase
			// 
			this.rbPurchase.Checked = true;
			this.rbPurchase.Location = new System.Drawing.Point(210, 9);
			this.rbPurchase.Name = "rbPurchase";
			this.rbPurchase.Size = new System.Drawing.Size(90, 22);
			this.rbPurchase.Text = "Purchase";
			// 
			// rbRefund
			// 
			this.rbRefund.Location = new System.Drawing.Point(210, 37);
			this.rbRefund.Name = "rbRefund";
			this.rbRefund.Size = new System.Drawing.Size(90, 22);
			this.rbRefund.Text = "Refund";
			// 
			// btnTransaction
			// 
			this.btnTransaction.Location = new System.Drawing.Point(320, 8);
			this.btnTransaction.Name = "btnTransaction";
			this.btnTransaction.Size = new System.Drawing.Size(110, 26);
			this.btnTransaction.Text = "Start";
			this.btnTransaction.Click += new System.EventHandler(this.btnTransaction_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(440, 8);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(110, 26);
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// lblResult
			// 
			this.lblResult.Location = new System.Drawing.Point(8, 68);
			this.lblResult.Name = "lblResult";
			this.lblResult.Size = new System.Drawing.Size(560, 20);
			// 
			// txtMerchantReceipt
			// 
			this.txtMerchantReceipt.Font = new System.Drawing.Font("Lucida Console", 8F);
			this.txtMerchantReceipt.Location = new System.Drawing.Point(8, 92);
			this.txtMerchantReceipt.Multiline = true;
			this.txtMerchantReceipt.Name = "txtMerchantReceipt";
			this.txtMerchantReceipt.ReadOnly = true;
			this.txtMerchantReceipt.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtMerchantReceipt.Size = new System.Drawing.Size(276, 200);
			// 
			// txtCustomerReceipt
			// 
			this.txtCustomerReceipt.Font = new System.Drawing.Font("Lucida Console", 8F);
			this.txtCustomerReceipt.Location = new System.Drawing.Point(292, 92);
			this.txtCustomerReceipt.Multiline = true;
			this.txtCustomerReceipt.Name = "txtCustomerReceipt";
			this.txtCustomerReceipt.ReadOnly = true;
			this.txtCustomerReceipt.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtCustomerReceipt.Size = new System.Drawing.Size(276, 200);
			// 
			// tabSettings
			// 
			this.tabSettings.Controls.AddRange(new System.Windows.Forms.Control[] { this.lblCommType, this.cbCommType, this.lblServerPort, this.numServerPort, this.lblServerPortDoPay, this.numServerPortDoPay, this.lblServerPortRFP, this.numServerPortRFP, this.lblCommPort, this.txtCommPort, this.lblDeviceType, this.cbDeviceType, this.lblLanguage, this.txtLanguage, this.lblWatchdogPort, this.numWatchdogPort });
			this.tabSettings.Controls.AddRange(new System.Windows.Forms.Control[] { this.chkAutoCommPort, this.chkHTTPProxy, this.chkMenuDisabled, this.chkStartTCP, this.chkStartInTray, this.chkAutoStart, this.chkShowXMLMessages, this.chkAutoWatchdogConnect, this.chkIdleAfterBonus, this.chkVikingTerminal, this.btnSave });
			this.tabSettings.Name = "tabSettings";
			this.tabSettings.Text = "Settings";
			// 
			// lblCommType, cbCommType
			// 
			this.lblCommType.Location = new System.Drawing.Point(8, 10);
			this.lblCommType.Size = new System.Drawing.Size(130, 20);
			this.lblCommType.Text = "TCP comm type";
			this.cbCommType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbCommType.Items.AddRange(new object[] { "XMLCOMM", "DOPAYCOMM", "DOPAYCOMM WITH RFP" });
			this.cbCommType.Location = new System.Drawing.Point(140, 7);
			this.cbCommType.Name = "cbCommType";
			this.cbCommType.Size = new System.Drawing.Size(160, 22);
			// 
			// lblServerPort, numServerPort
			// 
			this.lblServerPort.Location = new System.Drawing.Point(8, 37);
			this.lblServerPort.Size = new System.Drawing.Size(130, 20);
			this.lblServerPort.Text = "XMLCOMM port";
			this.numServerPort.Location = new System.Drawing.Point(140, 34);
			this.numServerPort.Maximum = 32767;
			this.numServerPort.Name = "numServerPort";
			this.numServerPort.Size = new System.Drawing.Size(90, 22);
			// 
			// lblServerPortDoPay, numServerPortDoPay
			// 
			this.lblServerPortDoPay.Location = new System.Drawing.Point(8, 64);
			this.lblServerPortDoPay.Size = new System.Drawing.Size(130, 20);
			this.lblServerPortDoPay.Text = "DOPAYCOMM port";
			this.numServerPortDoPay.Location = new System.Drawing.Point(140, 61);
			this.numServerPortDoPay.Maximum = 32767;
			this.numServerPortDoPay.Name = "numServerPortDoPay";
			this.numServerPortDoPay.Size = new System.Drawing.Size(90, 22);
			// 
			// lblServerPortRFP, numServerPortRFP
			// 
			this.lblServerPortRFP.Location = new System.Drawing.Point(8, 91);
			this.lblServerPortRFP.Size = new System.Drawing.Size(130, 20);
			this.lblServerPortRFP.Text = "RFP port";
			this.numServerPortRFP.Location = new System.Drawing.Point(140, 88);
			this.numServerPortRFP.Maximum = 32767;
			this.numServerPortRFP.Name = "numServerPortRFP";
			this.numServerPortRFP.Size = new System.Drawing.Size(90, 22);
			// 
			// lblCommPort, txtCommPort
			// 
			this.lblCommPort.Location = new System.Drawing.Point(8, 118);
			this.lblCommPort.Size = new System.Drawing.Size(130, 20);
			this.lblCommPort.Text = "COM port";
			this.txtCommPort.Location = new System.Drawing.Point(140, 115);
			this.txtCommPort.Name = "txtCommPort";
			this.txtCommPort.Size = new System.Drawing.Size(160, 22);
			// 
			// lblDeviceType, cbDeviceType
			// 
			this.lblDeviceType.Location = new System.Drawing.Point(8, 145);
			this.lblDeviceType.Size = new System.Drawing.Size(130, 20);
			this.lblDeviceType.Text = "Device type";
			this.cbDeviceType.Location = new System.Drawing.Point(140, 142);
			this.cbDeviceType.Name = "cbDeviceType";
			this.cbDeviceType.Size = new System.Drawing.Size(160, 22);
			// 
			// lblLanguage, txtLanguage
			// 
			this.lblLanguage.Location = new System.Drawing.Point(8, 172);
			this.lblLanguage.Size = new System.Drawing.Size(130, 20);
			this.lblLanguage.Text = "Language";
			this.txtLanguage.Location = new System.Drawing.Point(140, 169);
			this.txtLanguage.Name = "txtLanguage";
			this.txtLanguage.Size = new System.Drawing.Size(90, 22);
			// 
			// lblWatchdogPort, numWatchdogPort
			// 
			this.lblWatchdogPort.Location = new System.Drawing.Point(8, 199);
			this.lblWatchdogPort.Size = new System.Drawing.Size(130, 20);
			this.lblWatchdogPort.Text = "Watchdog port";
			this.numWatchdogPort.Location = new System.Drawing.Point(140, 196);
			this.numWatchdogPort.Maximum = 32767;
			this.numWatchdogPort.Name = "numWatchdogPort";
			this.numWatchdogPort.Size = new System.Drawing.Size(90, 22);
			// 
			// check boxes
			// 
			this.chkAutoCommPort.Location = new System.Drawing.Point(330, 7);
			this.chkAutoCommPort.Name = "chkAutoCommPort";
			this.chkAutoCommPort.Size = new System.Drawing.Size(240, 22);
			this.chkAutoCommPort.Text = "Find the COM port automatically";
			this.chkHTTPProxy.Location = new System.Drawing.Point(330, 32);
			this.chkHTTPProxy.Name = "chkHTTPProxy";
			this.chkHTTPProxy.Size = new System.Drawing.Size(240, 22);
			this.chkHTTPProxy.Text = "HTTP proxy authentication";
			this.chkMenuDisabled.Location = new System.Drawing.Point(330, 57);
			this.chkMenuDisabled.Name = "chkMenuDisabled";
			this.chkMenuDisabled.Size = new System.Drawing.Size(240, 22);
			this.chkMenuDisabled.Text = "Terminal menu disabled";
			this.chkStartTCP.Location = new System.Drawing.Point(330, 82);
			this.chkStartTCP.Name = "chkStartTCP";
			this.chkStartTCP.Size = new System.Drawing.Size(240, 22);
			this.chkStartTCP.Text = "Start the TCP service";
			this.chkStartInTray.Location = new System.Drawing.Point(330, 107);
			this.chkStartInTray.Name = "chkStartInTray";
			this.chkStartInTray.Size = new System.Drawing.Size(240, 22);
			this.chkStartInTray.Text = "Start in the tray";
			this.chkAutoStart.Location = new System.Drawing.Point(330, 132);
			this.chkAutoStart.Name = "chkAutoStart";
			this.chkAutoStart.Size = new System.Drawing.Size(240, 22);
			this.chkAutoStart.Text = "Start with the system (Run entry)";
			this.chkShowXMLMessages.Location = new System.Drawing.Point(330, 157);
			this.chkShowXMLMessages.Name = "chkShowXMLMessages";
			this.chkShowXMLMessages.Size = new System.Drawing.Size(240, 22);
			this.chkShowXMLMessages.Text = "Show XML messages";
			this.chkAutoWatchdogConnect.Location = new System.Drawing.Point(330, 182);
			this.chkAutoWatchdogConnect.Name = "chkAutoWatchdogConnect";
			this.chkAutoWatchdogConnect.Size = new System.Drawing.Size(240, 22);
			this.chkAutoWatchdogConnect.Text = "Connect to the watchdog";
			this.chkIdleAfterBonus.Location = new System.Drawing.Point(330, 207);
			this.chkIdleAfterBonus.Name = "chkIdleAfterBonus";
			this.chkIdleAfterBonus.Size = new System.Drawing.Size(240, 22);
			this.chkIdleAfterBonus.Text = "Wait for idle after a bonus read";
			this.chkVikingTerminal.Location = new System.Drawing.Point(330, 232);
			this.chkVikingTerminal.Name = "chkVikingTerminal";
			this.chkVikingTerminal.Size = new System.Drawing.Size(240, 22);
			this.chkVikingTerminal.Text = "Viking terminal";
			// 
			// btnSave
			// 
			this.btnSave.Location = new System.Drawing.Point(460, 266);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(110, 26);
			this.btnSave.Text = "Save";
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			// 
			// lblService
			// 
			this.lblService.Location = new System.Drawing.Point(8, 346);
			this.lblService.Name = "lblService";
			this.lblService.Size = new System.Drawing.Size(350, 20);
			// 
			// btnStartTCP
			// 
			this.btnStartTCP.Location = new System.Drawing.Point(364, 342);
			this.btnStartTCP.Name = "btnStartTCP";
			this.btnStartTCP.Size = new System.Drawing.Size(110, 26);
			this.btnStartTCP.Text = "Start TCP";
			this.btnStartTCP.Click += new System.EventHandler(this.btnStartTCP_Click);
			// 
			// btnStopTCP
			// 
			this.btnStopTCP.Location = new System.Drawing.Point(484, 342);
			this.btnStopTCP.Name = "btnStopTCP";
			this.btnStopTCP.Size = new System.Drawing.Size(110, 26);
			this.btnStopTCP.Text = "Stop TCP";
			this.btnStopTCP.Click += new System.EventHandler(this.btnStopTCP_Click);
			// 
			// txtErrors
			// 
			this.txtErrors.Location = new System.Drawing.Point(6, 376);
			this.txtErrors.Multiline = true;
			this.txtErrors.Name = "txtErrors";
			this.txtErrors.ReadOnly = true;
			this.txtErrors.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtErrors.Size = new System.Drawing.Size(588, 80);
			// 
			// trayIcon, trayMenu
			// 
			this.trayIcon.ContextMenuStrip = this.trayMenu;
			this.trayIcon.Icon = System.Drawing.SystemIcons.Application;
			this.trayIcon.DoubleClick += new System.EventHandler(this.mnuRestore_Click);
			this.trayMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.mnuRestore, this.mnuExit });
			this.trayMenu.Name = "trayMenu";
			this.mnuRestore.Text = "Restore";
			this.mnuRestore.Click += new System.EventHandler(this.mnuRestore_Click);
			this.mnuExit.Text = "Exit";
			this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
			// 
			// fMain
			// 
			this.ClientSize = new System.Drawing.Size(600, 462);
			this.Controls.Add(this.tabMain);
			this.Controls.Add(this.lblService);
			this.Controls.Add(this.btnStartTCP);
			this.Controls.Add(this.btnStopTCP);
			this.Controls.Add(this.txtErrors);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "fMain";
			this.Text = "EMV.Lumo Agent";
			this.Load += new System.EventHandler(this.fMain_Load);
			this.Shown += new System.EventHandler(this.fMain_Shown);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.fMain_FormClosing);
			this.tabMain.ResumeLayout(false);
			this.tabTest.ResumeLayout(false);
			this.tabSettings.ResumeLayout(false);
			this.trayMenu.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
