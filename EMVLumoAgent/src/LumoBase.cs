/*
 * Keeps the agent's settings, saves them through a shared DataStorage, and starts and stops the
 * terminal connection and TCP listeners built on an EMVLumo instance. Init must run first, because
 * it creates the static storage and the Lumo object that several property setters,
 * LoadConfiguration and StartComm use. Start reads stored settings, unless Init was told to skip
 * them, and pushes them into Lumo. StartComm then opens an XMLComm or a DoPay listener, and a
 * FineDining server on a background thread when StartRFP is set. CloseComm stops both. Errors go
 * to storage, and the Windows Run key mirrors the autostart flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoEvents;
using fi.zenleren.EMVLumoUtil.Storage;
using fi.zenleren.EMVLumoUtil;

namespace fi.zenleren
{
    /// <summary>
    /// m_Storage is static, so calling Init on a second instance replaces the storage that every
    /// instance and PassErrors write to.
    /// </summary>
    public class LumoBase
    {
        #region event handling
		/// <summary>
		/// Nothing in this class raises it. The constructor subscribes PassErrors, and StartComm
		/// forwards its delegate list to the TCP listener, so listener errors end up in storage.
		/// </summary>
		public event ErrorMessageEventHandler HasErrorMessage;
		
		/// <summary>
		/// Errors raised inside this class are stored under the class name "EMVBase". Init must
		/// have set m_Storage first, or this throws NullReferenceException.
		/// </summary>
		private void OnErrors(String functionName, String errorMessage)
		{
			m_Storage.ReceiveError("EMVBase", functionName, errorMessage);
		}
		
		/// <summary>
		/// Static, so errors can be reported without an instance. It also serves as this class's
		/// own HasErrorMessage handler.
		/// </summary>
		public static void PassErrors(String className, String functionName, String errorMessage)
		{
			m_Storage.ReceiveError(className, functionName, errorMessage);
		}
		
		/// <summary>
		/// Same effect as PassErrors, reached through an instance.
		/// </summary>
		public void PassErrors2(String className, String functionName, String errorMessage)
		{
			m_Storage.ReceiveError(className, functionName, errorMessage);
		}
        #endregion

		#region get path
		/// <summary>
		/// Win32 call that turns a long path into its 8.3 short form. The short form becomes the
		/// Run key value name and the -CURRPATH argument.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		static extern uint GetShortPathName(
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
			string lpszLongPath, 
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
			System.Text.StringBuilder lpszShortPath, 
			uint cchBuffer
			);
 
		/// <summary>
		/// Converts through a 256-character buffer. The returned length is not checked, so the
		/// caller gets whatever text the call left in the buffer.
		/// </summary>
		public static string ToShortPathName(string longName)
		{
			uint bufSize = 256;
			System.Text.StringBuilder buf = new System.Text.StringBuilder((int)bufSize);
 
			GetShortPathName(longName, buf, bufSize);
			return buf.ToString();
		}
		#endregion
		
        #region storage
        /// <summary>
        /// StartComm compares this, ignoring case, with XMLCOMM, DOPAYCOMM and DOPAYCOMM WITH RFP.
        /// Any other text opens the XMLCOMM listener.
        /// </summary>
        public String TCPCommType
        {
            get { return m_CommType; }
            set { m_CommType = value; }
        }
        
        public Boolean ShowXMLMessages
        {
            get { return m_ShowXMLMessages; }
            set { m_ShowXMLMessages = value; }
        }
        
        public Boolean AutoWatchdogConnect
        {
            get { return m_AutoWatchdogConnect; }
            set { m_AutoWatchdogConnect = value; }
        }
        
        public int WatchdogPort
        {
            get { return m_WatchdogPort; }
            set { m_WatchdogPort = value; }
        }
        
        /// <summary>
        /// When true, CommPortToOpen looks the port up instead of using CommPort.
        /// </summary>
        public Boolean AutoCommPort
        {
            get { return m_AutoCommPort; }
            set { m_AutoCommPort = value; }
        }
        
        public String CommPort
        {
            get { return m_CommPortName; }
            set { m_CommPortName = value; }
        }
        
        public String DeviceType
        {
            get { return m_DeviceType; }
            set { m_DeviceType = value; }
        }
        
        public String DataStoragePath
        {
            get { return m_DataStoragePath; }
            set { m_DataStoragePath = value; }
        }
        
        public int ServerPort
        {
            get { return m_ServerPort; }
            set { m_ServerPort = value; }
        }
        public int ServerPortDoPay
        {
            get { return m_ServerPortDoPay; }
            set { m_ServerPortDoPay = value; }
        }
        
        public int ServerPortRFP
        {
            get { return m_ServerPortRFP; }
            set { m_ServerPortRFP = value; }
        }
        
        public int DisconnectTimeout
        {
            get { return m_DisconnectTimeout; }
            set { m_DisconnectTimeout = value; }
        }
        
        public Boolean MenuDisabled
        {
            get {return m_MenuDisabled; }
            set
            {
                m_MenuDisabled = value;
                // Lumo is used without a null check, so setting this before Init throws
                // NullReferenceException.
                this.Lumo.MenuState = m_MenuDisabled;
            }
        }
        
        public Boolean StartTCP
        {
            get { return m_StartTCP; }
            set { m_StartTCP = value; }
        }
        
         /// <summary>
         /// The getter returns the cached flag. The setter only calls SetRegAutoStart, which
         /// changes the flag just when the Run key update succeeds, so a read after a failed set
         /// returns the old value.
         /// </summary>
         public Boolean AutoStart
        {
            get { return m_Autostart; }
            set
            {
                SetRegAutoStart(value);
            }
        }
        
        public Boolean StartInTray
        {
            get { return m_StartInTray; }
            set { m_StartInTray = value; }
        }
        
        public Boolean ShowTestUI
        {
            get { return m_ShowTestUI; }
            set { m_ShowTestUI = value; }
        }
        
        public Boolean StartRFP
        {
            get { return m_StartRFP; }
            set { m_StartRFP = value; }
        }
        
        public Boolean IdleAfterBonus
        {
            get { return m_IdleAfterBonus; }
            set { m_IdleAfterBonus = value; }
        }

        public Boolean VikingTerminal
        {
            get { return m_VikingTerminal; }
            set { m_VikingTerminal = value; }
        }

        public String APILanguage
        {
            get { return m_APILanguage; }
            set 
            {
                // LoadConfiguration writes the field directly and skips this setter, so a stored
                // language reaches Lumo.UILanguageID only through a later set.
                m_APILanguage = value;
                if (this.Lumo != null)
                {
                    this.Lumo.UILanguageID = value;
                }
            }
        }

        public int HTTPRequestTimeout
        {
            // Once Init has created Lumo, this reports Lumo's own timeout rather than
            // m_HTTPTimeout. Before Init it returns the field, 13000 by default.
            get
            {
                if (this.Lumo != null)
                {
                    return this.Lumo.HTTPRequestTimeout;
                }
                else
                {
                    return m_HTTPTimeout;
                }
            }
            set 
            {
                m_HTTPTimeout = value;
                if (this.Lumo != null)
                {
                    this.Lumo.HTTPRequestTimeout = value;
                }
            }
        }

        public Boolean HTTPProxyAuthentication
        {
            get 
            {
                return m_HTTPProxyAuthentication;
            }
            set
            {
                // The value is kept only when Lumo exists. A set before Init is dropped, and the
                // getter keeps the previous value.
                if (this.Lumo != null)
                {
                    this.Lumo.HTTPProxyAuthentication = value;
                    m_HTTPProxyAuthentication = value;
                }
            }
        }

        /// <summary>
        /// Created by Init and passed by ref to the listener and FineDining, so they share this
        /// instance.
        /// </summary>
        public EMVLumo Lumo;
        /// <summary>
        /// Created by StartComm and released by CloseComm.
        /// </summary>
        private EMVLumoTCP Comm;
        /// <summary>
        /// Set on the background thread that StartComm starts when StartRFP is true, and stopped
        /// and cleared by CloseComm.
        /// </summary>
        private FineDining FD;
        /// <summary>
        /// Shared by every instance and by the static PassErrors. Each Init replaces it.
        /// </summary>
        private static DataStorage m_Storage;
        /// <summary>
        /// Passed by ref to EMVLumo, FineDining and the listener, so a callee can store a logger in
        /// it. The DoPay error path in StartComm logs through it.
        /// </summary>
        private TxtLogger m_TxtLogger;

        private String m_CommPortName;
        private String m_DeviceType;

        public Boolean ShowGUI;

        /// <summary>
        /// Handed to Lumo.DataStoragePath by LoadConfiguration. Program sets it to the same path
        /// given to Init, so it stays empty when Init fell back to the current directory.
        /// </summary>
        private String m_DataStoragePath = "";
        /// <summary>
        /// Default ports: ServerPort for XMLCOMM, ServerPortDoPay for the DoPay listener and
        /// ServerPortRFP for FineDining. Stored settings replace all three.
        /// </summary>
        private int m_ServerPort = 1234;
        private int m_ServerPortDoPay = 1024;
        private int m_ServerPortRFP = 1025; 
        
        /// <summary>
        /// Passed unchanged to every StartListen call. LoadConfiguration and SaveConfiguration
        /// never touch it.
        /// </summary>
        private int m_DisconnectTimeout = 200;

        private int m_HTTPTimeout = 13000;
        private Boolean m_ShowTestUI = true;
        private String m_APILanguage = "fi";
        
        int m_WatchdogPort = 4444;
        /// <summary>
        /// One message builder per instance, used only by the Response methods.
        /// </summary>
        XMLComm XMLAPI_Watchdog = new XMLComm();

        private Boolean m_HTTPProxyAuthentication = false;
        private Boolean m_MenuDisabled = false;
        private Boolean m_StartTCP = false;
        private Boolean m_Autostart = false;
        private Boolean m_StartInTray = false;
        private Boolean m_StartRFP = false;

        /// <summary>
        /// Set by Init. When true, LoadConfiguration skips every storage read and pushes only the
        /// current field values into Lumo.
        /// </summary>
        private Boolean m_DontLoadDBConfiguration = false;
        private Boolean m_AutoCommPort = false;
        private Boolean m_ShowXMLMessages = false;
        private Boolean m_AutoWatchdogConnect = false;
        
        private String m_CommType = "XMLCOMM";
        
        private Boolean m_IdleAfterBonus = false;

        private Boolean m_VikingTerminal = false;
        #endregion
		
        public LumoBase()
        {
            // Routes anything raised on HasErrorMessage into storage through PassErrors.
            this.HasErrorMessage += new ErrorMessageEventHandler(PassErrors);
        }
        /// <summary>
        /// Creates the static storage at StoragePath, or at the current directory when it is empty,
        /// and then Lumo on top of it. A LogLevel of zero or less leaves the log level as it was.
        /// </summary>
        public void Init(String StoragePath, Boolean DontLoadDBConfiguration, int LogLevel)
        {
			if (StoragePath == "")
			{
				m_Storage = new DataStorage(System.Environment.CurrentDirectory);				
			}
			else
			{
				m_Storage = new DataStorage(StoragePath);				
			}
			// Both arguments are passed by ref, so EMVLumo can replace either variable.
			// m_TxtLogger has not been set before this call.
			Lumo = new EMVLumo(ref m_Storage, ref m_TxtLogger);
			
			if (LogLevel > 0)
			{
				SetLogLevelFromCommandLineParam(LogLevel);
			}
			m_DontLoadDBConfiguration = DontLoadDBConfiguration;
        }
        
        /// <summary>
        /// Does nothing before Init, when there is no storage yet.
        /// </summary>
        public void LogAPI(String ApiType)
        {
			if (m_Storage != null)
			{
				m_Storage.SaveSettingString("EMVLumoAgent_APIType", ApiType);
			}
        }
		
		/// <summary>
		/// Reads the level as decimal digits. Thousands and above are dropped, a nonzero hundreds
		/// digit adds Error and a nonzero tens digit adds Warning. In the units digit, bit 1 adds
		/// Info and bit 2 adds Debug. Example: 1113 becomes 113, which adds Error and leaves 13.
		/// That adds Warning and leaves 3, which adds Info and then Debug. 20 gives Warning only,
		/// and 4 gives no level.
		/// </summary>
		void SetLogLevelFromCommandLineParam(int LogLevel)
		{
			TxtLogger.LogLevel newLogLevel = 0;
			if (LogLevel >= 1000)
			{
				LogLevel = LogLevel % 1000;
			}
			if (LogLevel >= 100)
			{
				newLogLevel = newLogLevel | TxtLogger.LogLevel.Error;
				LogLevel = LogLevel % 100;
			}
			if (LogLevel >= 10)
			{
				newLogLevel = newLogLevel | TxtLogger.LogLevel.Warning;
				LogLevel = LogLevel % 10;
			}
			if ((LogLevel & 1) == 1)
			{
				newLogLevel = newLogLevel | TxtLogger.LogLevel.Info;
				LogLevel = LogLevel - 1;
			}
			if ((LogLevel & 2) == 2)
			{
				newLogLevel = newLogLevel | TxtLogger.LogLevel.Debug;
				LogLevel = LogLevel - 2;
			}
			
			// Assigned through the type name, so it is a static setting and not tied to this
			// instance's logger.
			TxtLoggerSettings.LogLevel = newLogLevel;
		}
        
        /// <summary>
        /// Adds or removes this agent's entry under the machine-wide Run key. The flag and the
        /// stored setting change only after the registry call succeeds.
        /// </summary>
        private void SetRegAutoStart(Boolean value)
		{
			try
			{
				string basePath = System.IO.Directory.GetCurrentDirectory();
				string path = LumoBase.ToShortPathName(basePath);
				// Writing under HKLM normally needs administrator rights. Failing to open the key
				// ends in the outer catch and is stored through OnErrors.
				Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
				if (value == true)
				{
					// Failures of SetValue or the storage write are swallowed, so m_Autostart
					// keeps its old value.
					try
					{
						Process thisProc = Process.GetCurrentProcess();
						// The value name is the short form of the current directory. The data is
						// that directory, the process name and -CURRPATH: with the short path,
						// which Program uses to restore the working directory on start.
						rk.SetValue(path, basePath + @"\" + thisProc.ProcessName + " -CURRPATH:" + path);
						m_Autostart = true;
						m_Storage.SaveSettingString("EMVLumoAgent_Autostart", System.Convert.ToString(this.m_Autostart));				
					}
					catch (Exception ex)
					{
					}
				}
				else
				{
					try
					{
						// DeleteValue throws when the value is absent. The inner catch swallows
						// it, so disabling an entry that does not exist leaves m_Autostart
						// unchanged.
						rk.DeleteValue(path);
						m_Autostart = false;
						m_Storage.SaveSettingString("EMVLumoAgent_Autostart", System.Convert.ToString(this.m_Autostart));				
					}
					catch (Exception ex)
					{
					}
				}
				rk.Close();
			}
			catch (Exception ex)
			{
				OnErrors("SetRegAutoStart(B)", ex.Message);
			}
		}
	
		/// <summary>
		/// Reads the stored settings into the fields, then pushes data path, proxy, menu, port,
		/// device type and VikingTerminal into Lumo. Last it sets the autostart flag from the Run
		/// key. The first value that fails to convert stops the rest and is stored through
		/// OnErrors.
		/// </summary>
		public void LoadConfiguration()
        {
			// Each setting starts as the text of its current field value and is passed by ref, so
			// a key the storage leaves unchanged keeps that value.
			string strHTTPProxyAuthentication = this.m_HTTPProxyAuthentication.ToString();
			string strMenuDisabled = this.m_MenuDisabled.ToString();
			string strStartTCP = this.m_StartTCP.ToString();
			string strAutostart = this.m_Autostart.ToString();
			string strStartInTray = this.m_StartInTray.ToString();
			
			string strServerPort = this.m_ServerPort.ToString();
			string strServerPortDoPay = this.m_ServerPortDoPay.ToString();
			string strServerPortRFP = this.m_ServerPortRFP.ToString();
			
			string strAutoCommPort = this.m_AutoCommPort.ToString();
			string strShowXMLMessages = this.m_ShowXMLMessages.ToString();
			string strAutoWatchdogConnect = this.m_AutoWatchdogConnect.ToString();
			string strWatchdogPort = this.m_WatchdogPort.ToString();
			
			string strIdleAfterBonus = this.m_IdleAfterBonus.ToString();
			string strVikingTerminal = this.m_VikingTerminal.ToString();
			
			if (m_DontLoadDBConfiguration == false)
			{
				m_Storage.GetSettingString("EMVLumoAgent_StartTCP", ref strStartTCP);
				m_Storage.GetSettingString("EMVLumoAgent_MenuDisabled", ref strMenuDisabled);
				m_Storage.GetSettingString("EMVLumoAgent_HTTPProxyAuthentication", ref strHTTPProxyAuthentication);
				// These four fields are read straight into themselves, so they change even if a
				// conversion below fails.
				m_Storage.GetSettingString("EMVLumoAgent_CommType", ref m_CommType);
				m_Storage.GetSettingString("EMVLumoAgent_CommunicationPortName", ref m_CommPortName);
				m_Storage.GetSettingString("EMVLumoAgent_TerminalDeviceType", ref m_DeviceType);
				m_Storage.GetSettingString("EMVLumoAgent_Autostart", ref strAutostart);
				m_Storage.GetSettingString("EMVLumoAgent_StartInTray", ref strStartInTray);
				m_Storage.GetSettingString("EMVLumoAgent_ServerPort", ref strServerPort);
				m_Storage.GetSettingString("EMVLumoAgent_ServerPortDoPay", ref strServerPortDoPay);
				m_Storage.GetSettingString("EMVLumoAgent_ServerPortRFP", ref strServerPortRFP);
				m_Storage.GetSettingString("EMVLumoAgent_APILanguage", ref m_APILanguage);
				m_Storage.GetSettingString("EMVLumoAgent_AutoCOMPort", ref strAutoCommPort);
				m_Storage.GetSettingString("EMVLumoAgent_ShowXMLMessages", ref strShowXMLMessages);
				m_Storage.GetSettingString("EMVLumoAgent_AutoWatchdogConnect", ref strAutoWatchdogConnect);
				m_Storage.GetSettingString("EMVLumoAgent_WatchdogPort", ref strWatchdogPort);
				m_Storage.GetSettingString("EMVLumoAgent_IdleAfterBonus", ref strIdleAfterBonus);
				m_Storage.GetSettingString("EMVLumoAgent_VikingTerminal", ref strVikingTerminal);
			}
			try
			{			
				Lumo.DataStoragePath = m_DataStoragePath;
				if (m_DontLoadDBConfiguration == false)
				{
					// Convert.ToBoolean accepts "True" or "False" in any case, the form
					// SaveConfiguration writes. Other text throws into the outer catch.
					this.m_MenuDisabled = System.Convert.ToBoolean(strMenuDisabled);

					this.m_HTTPProxyAuthentication = System.Convert.ToBoolean(strHTTPProxyAuthentication);
					Lumo.HTTPProxyAuthentication = m_HTTPProxyAuthentication;

					Lumo.MenuState = m_MenuDisabled;

					m_StartTCP = System.Convert.ToBoolean(strStartTCP);
					m_Autostart = System.Convert.ToBoolean(strAutostart);
					m_StartInTray = System.Convert.ToBoolean(strStartInTray);
					
					// Convert.ToInt32 throws on non-numeric text. The catch below then logs it, and
					// every assignment after the failing one is skipped, including the comm port,
					// VikingTerminal and the Run key check.
					m_ServerPort = System.Convert.ToInt32(strServerPort);
					m_ServerPortDoPay = System.Convert.ToInt32(strServerPortDoPay);
					m_ServerPortRFP = System.Convert.ToInt32(strServerPortRFP);

					m_AutoCommPort = System.Convert.ToBoolean(strAutoCommPort);
					m_ShowXMLMessages = System.Convert.ToBoolean(strShowXMLMessages);
					m_AutoWatchdogConnect = System.Convert.ToBoolean(strAutoWatchdogConnect);
					m_WatchdogPort = System.Convert.ToInt32(strWatchdogPort);

					m_IdleAfterBonus = System.Convert.ToBoolean(strIdleAfterBonus);

					m_VikingTerminal = System.Convert.ToBoolean(strVikingTerminal);
				}
				// Port and device type are applied only when a port name is set or AutoCommPort, and
				// not on Windows CE. Enum.Parse ignores case, and a name that matches no TerminalDeviceTypes
				// member throws into the catch below.
				if ((m_AutoCommPort || m_CommPortName != null && m_CommPortName != "") && System.Environment.OSVersion.Platform != System.PlatformID.WinCE)
				{
					Lumo.CommunicationPortname = CommPortToOpen();
					Lumo.TerminalDeviceType = (EMVLumo.TerminalDeviceTypes) Enum.Parse(typeof(EMVLumo.TerminalDeviceTypes), m_DeviceType, true);				
				}
				// Applied whether or not stored settings were read.
				Lumo.VikingTerminal = m_VikingTerminal;
				// The Run key, not the stored flag, decides m_Autostart. Any nonempty value under
				// the short form of the current directory counts as enabled. This is the name
				// SetRegAutoStart writes, so it matches only from the same working directory.
				// Registry failures are swallowed and keep the earlier flag.
				try
				{
					string basePath = System.IO.Directory.GetCurrentDirectory();
					string path = LumoBase.ToShortPathName(basePath);
					Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
					string val = ((string) rk.GetValue(path, ""));
					rk.Close();
					if (val != "")
					{
						m_Autostart = true;
					}
					else
					{
						m_Autostart = false;
					}
				}
				catch (Exception ex)
				{
				}
			}
			catch (Exception ex)
			{
				OnErrors("LoadConfiguration", ex.Message);
			}
		}
		
		/// <summary>
		/// Returns "" when the path is null, empty or has invalid characters, after storing and
		/// printing the error, and "" without an error for a root, which has no parent.
		/// </summary>
		public string GetParent(string path)
		{
			try
			{
				// Example: "C:\dir\file" gives "C:\dir".
				DirectoryInfo dirInfo = Directory.GetParent(path);
				if (dirInfo != null)
					return dirInfo.FullName;
			}
			catch (ArgumentNullException ArgNullEx)
			{
				OnErrors("GetParent(A)", ArgNullEx.Message);
				Console.WriteLine("Path is a null reference.");
			}
			catch (ArgumentException ArgEx)
			{
				OnErrors("GetParent(B)", ArgEx.Message);
				Console.WriteLine("Path is an empty string, contains only white spaces, or contains invalid characters.");
			}
			return "";
		}
		
		/// <summary>
		/// Writes the same keys LoadConfiguration reads, and bools as "True" or "False".
		/// ShowTestUI, StartRFP, DisconnectTimeout and HTTPRequestTimeout are neither saved nor
		/// loaded. Needs Init first.
		/// </summary>
		public void SaveConfiguration()
		{
			m_Storage.SaveSettingString("EMVLumoAgent_StartTCP", System.Convert.ToString(m_StartTCP));
			m_Storage.SaveSettingString("EMVLumoAgent_MenuDisabled", System.Convert.ToString(m_MenuDisabled));
			m_Storage.SaveSettingString("EMVLumoAgent_HTTPProxyAuthentication", System.Convert.ToString(m_HTTPProxyAuthentication));
			m_Storage.SaveSettingString("EMVLumoAgent_CommType", m_CommType);
			m_Storage.SaveSettingString("EMVLumoAgent_CommunicationPortName", m_CommPortName);
			m_Storage.SaveSettingString("EMVLumoAgent_TerminalDeviceType", m_DeviceType);
			m_Storage.SaveSettingString("EMVLumoAgent_Autostart", System.Convert.ToString(m_Autostart));
			m_Storage.SaveSettingString("EMVLumoAgent_StartInTray", System.Convert.ToString(m_StartInTray));
			m_Storage.SaveSettingString("EMVLumoAgent_ServerPort", System.Convert.ToString(m_ServerPort));
			m_Storage.SaveSettingString("EMVLumoAgent_ServerPortDoPay", System.Convert.ToString(m_ServerPortDoPay));
			m_Storage.SaveSettingString("EMVLumoAgent_ServerPortRFP", System.Convert.ToString(m_ServerPortRFP));
			m_Storage.SaveSettingString("EMVLumoAgent_APILanguage", m_APILanguage);
			m_Storage.SaveSettingString("EMVLumoAgent_AutoCOMPort", System.Convert.ToString(m_AutoCommPort));
			m_Storage.SaveSettingString("EMVLumoAgent_ShowXMLMessages", System.Convert.ToString(m_ShowXMLMessages));
			m_Storage.SaveSettingString("EMVLumoAgent_AutoWatchdogConnect", System.Convert.ToString(m_AutoWatchdogConnect));
			m_Storage.SaveSettingString("EMVLumoAgent_WatchdogPort", System.Convert.ToString(m_WatchdogPort));
			m_Storage.SaveSettingString("EMVLumoAgent_IdleAfterBonus", System.Convert.ToString(m_IdleAfterBonus));
			m_Storage.SaveSettingString("EMVLumoAgent_VikingTerminal", System.Convert.ToString(m_VikingTerminal));

			// Lumo saves its own terminal data as well.
			Lumo.SaveTerminalInfo();
		}

        /// <summary>
        /// Returns "0" unless a value is found. Without a terminal it reads the stored merchant id.
        /// Otherwise it takes the text between the first &lt;Merchant&gt; and the first
        /// &lt;/Merchant&gt; in Lumo.DeviceInfo. Example:
        /// "&lt;Info&gt;&lt;Merchant&gt;123&lt;/Merchant&gt;&lt;/Info&gt;" gives start 6+10=16 and
        /// end 19, so it returns "123". An empty tag has end equal to start and keeps "0".
        /// </summary>
        public String FindMerchantId()
        {
            String merchantId = "0";
            
            // If no terminal connected get storage merchantid
            if (Lumo.TerminalDeviceType == EMVLumo.TerminalDeviceTypes.NoTerminal)
            {
				m_Storage.GetSettingString("EMVLumoAgent_MerchantId", ref merchantId);
            }
            else
            {
                // Check device data for merchantId
                String deviceInfoXml = Lumo.DeviceInfo;
                // Terminal is provided merchant id, use that
                int merchantStart = deviceInfoXml.IndexOf("<Merchant>") + "<Merchant>".Length;
				if (merchantStart > 0)
				{
					int merchantEnd = deviceInfoXml.IndexOf("</Merchant>");
					if (merchantEnd > merchantStart)
					{
						merchantId = deviceInfoXml.Substring(merchantStart, merchantEnd-merchantStart);
					}
				}
            }
            
            return merchantId;
        }
		
		/// <summary>
		/// In UI mode and in console mode alike, this must come before StartComm so the listener
		/// gets the loaded comm type, ports and device settings.
		/// </summary>
		public void Start()
		{
			LoadConfiguration();
		}
		
		/// <summary>
		/// With AutoCommPort the port of the first Sagem terminal that Sagem finds (over WMI; "N/A"
		/// when it finds none), else CommPort.
		/// </summary>
		private string CommPortToOpen()
		{
			string port = m_CommPortName;
			if (m_AutoCommPort)
			{
				// Only the port filled in by the out parameter is kept. The Sagem object is
				// discarded.
				new fi.zenleren.EMVLumoDevice.Sagem(out port);
			}
			return port;
		}
		
		/// <summary>
		/// Runs on the thread StartComm starts. FineDining listens on ServerPortRFP and shares
		/// storage, Lumo and logger with the main listener.
		/// </summary>
		public void StartFD()
		{
			FD = new FineDining(ref m_Storage, ref Lumo, m_ServerPortRFP, ref m_TxtLogger);
			FD.Start();
		}
		
        #region Watchdog comm
        /// <summary>
        /// The Response methods only forward to XMLAPI_Watchdog and return the text it builds.
        /// </summary>
        public string ResponseLumoAgentState(int LumoAgentState)
        {
            return XMLAPI_Watchdog.MessageLumoAgentState(LumoAgentState);
        }
        
        public string ResponseIdleMessageTime(long NoIdleMessageTime)
        {
            return XMLAPI_Watchdog.MessageIdleMessageTime(NoIdleMessageTime);
        }
        
        public string ResponseHandleCount()
        {
            return XMLAPI_Watchdog.MessageHandleCount();
        }
        
        public string ResponseThreadCount()
        {
            return XMLAPI_Watchdog.MessageThreadCount();
        }

        public string ResponseIsAlive()
        {
            return XMLAPI_Watchdog.MessageIsAlive();
        }
        #endregion

        /// <summary>
        /// Starts the FineDining thread first when StartRFP is set, then one listener chosen by
        /// TCPCommType. DOPAYCOMM WITH RFP picks the DoPay listener but does not by itself start
        /// FineDining. Only the DoPay branch catches its own errors.
        /// </summary>
        public void StartComm()
        {
			if (m_StartRFP == true)
			{
				// A background thread does not keep the process alive, and it runs in parallel
				// with the listener set up below.
				Thread t = new Thread(new ThreadStart(StartFD));
				t.IsBackground = true;
				t.Start();
			}
			Comm = new EMVLumoTCP();
			// Adds the event's current delegate list. Handlers subscribed to HasErrorMessage later
			// are not forwarded.
			Comm.HasErrorMessage += HasErrorMessage;
			// Check commType
			if (m_CommType.ToUpper() == "XMLCOMM")
			{
				Comm.StartListen(CommAPIType.XMLComm, ref m_Storage, ref Lumo, m_ServerPort, m_DisconnectTimeout, ref m_TxtLogger, IdleAfterBonus);
			}
			else if (m_CommType.ToUpper() == "DOPAYCOMM" || m_CommType.ToUpper() == "DOPAYCOMM WITH RFP")
			{
                try
                {
				    // Port and device type are pushed to Lumo here as well, because this branch
				    // opens the terminal before listening.
				    if (m_AutoCommPort || m_CommPortName != null)
				    {
					    Lumo.CommunicationPortname = CommPortToOpen();
				    }
				    if (m_DeviceType != null)
				    {
					    Lumo.TerminalDeviceType = (EMVLumo.TerminalDeviceTypes) Enum.Parse(typeof(EMVLumo.TerminalDeviceTypes), m_DeviceType, true);				
				    }
				
				    // DoPay has no request that opens the terminal, and FineDining waits for it to be ready.
				    Lumo.OpenConnection();
				    Comm.StartListen(CommAPIType.DoPayComm, ref m_Storage, ref Lumo, m_ServerPortDoPay, m_DisconnectTimeout, ref m_TxtLogger, IdleAfterBonus);
                }
                catch (Exception e)
                {
					// The error is only logged. No DoPay listener runs, and a FineDining thread
					// already started keeps running.
					m_TxtLogger.Log(TxtLogger.LogLevel.Errors, TxtLogger.LogType.FILE, "TCP StartComm(): " + e.Message + " + \r\n" + e.StackTrace);
                }
			}
			else
			{
				Comm.StartListen(CommAPIType.XMLComm, ref m_Storage, ref Lumo, m_ServerPort, m_DisconnectTimeout, ref m_TxtLogger, IdleAfterBonus);
			}
        }

		/// <summary>
		/// Each part has its own try, so a failing StopListen does not keep FineDining running. A
		/// field is cleared only after its stop succeeds, and a second call does nothing for parts
		/// already cleared.
		/// </summary>
		public void CloseComm()
		{
            try
            {
			    if (Comm != null)
			    {
				    Comm.StopListen();
				    Comm = null;
			    }
            }
            catch (Exception e)
            {
            }
            try
            {
                if (FD != null)
                {
                    FD.Stop();
                    FD = null;
                }
            }
            catch (Exception e)
            {
            }
		}
		
		/// <summary>
		/// Returns true when a listener can bind localPort on all interfaces, and false on a
		/// SocketException such as the port being in use. Port 0 lets the system pick a free port
		/// and so returns true. A port outside 0..65535 makes the TcpListener constructor throw
		/// ArgumentOutOfRangeException, which this method does not catch.
		/// </summary>
		public Boolean CheckTCPPortAvailable(int localPort)
	    {
	    	Boolean res = true;

           	TcpListener _tcpListener = null;
    		try
    		{
      			IPAddress localAddr = IPAddress.Parse("0.0.0.0");

      			_tcpListener = new TcpListener(localAddr, localPort);

      			_tcpListener.Start();

      			// Queues an accept whose callback does nothing. Only the successful Start matters
      			// for the result.
      			_tcpListener.BeginAcceptSocket(new AsyncCallback(ClientConnectedCallback), _tcpListener);  
            
            res = true;
    		}
    		catch (SocketException sockEx)  
    		{
    			res = false;  // socket exception
    		}
      		// Stopping frees the port again, so the real listener can bind it after the check.
      		_tcpListener.Stop();
      		return res;
	  	}

    	/// <summary>
    	/// Target for BeginAcceptSocket. It runs when the pending accept ends, including when Stop
    	/// closes the listener, and ignores the result.
    	/// </summary>
    	public static void ClientConnectedCallback(IAsyncResult ar)  
    	{
  		} 

    }
}
