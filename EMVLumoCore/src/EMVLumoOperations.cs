using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Threading;
using System.Xml;
using fi.zenleren.EMVLumoAPI;
using fi.zenleren.EMVLumoCore;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.Stubs;

namespace fi.zenleren.EMVLumoEvents
{
    /// <summary>
    /// The terminal's other operations: loyalty and card reading, display and keypad, receipts and
    /// batches, administration and Bluetooth. Each method starts the Sagem operation of the same
    /// job and returns whether it could be sent; the results arrive as events.
    /// </summary>
    public partial class EMVLumo
    {
        #region Events
        public event GotInputHandler OnGotInput;
        public event BonusInformationReadenHandler OnBonusInformationReaden;
        public event MgStripeReadenHandler OnMgStripeReaden;
        public event TransmissionReceiptHandler OnPrintTransmissionReceipt;
        public event GenericPrintHandler OnPrintGenericReceipt;
        public event ResponseToAPIEventHandler OnResponseToAPI;
        public event FleetcardPinVerificationDoneHandler OnFleetcardPinVerificationDone;
        #endregion

        #region Fields
        private TransactionTypes m_BonusTransactionType = TransactionTypes.PURCHASE;
        private ChangeableTexts m_ChangeableTexts = new ChangeableTexts();
        private string m_PreBonusCardText = "";
        private string m_PrePaycardText = "";
        private string m_BonusOKText = "";
        private string m_BonusNOKText = "";
        private string m_FinalSumWithBonusCardText = "";
        private string m_FinalSumWithPaycardText = "";
        private bool m_MenuState = false;
        private Hashtable m_BluetoothDevicesInRange = null;
        /// <summary>Set when a bonus transaction has ended; CreateBonusTransaction waits for it.</summary>
        private ManualResetEvent m_BonusTransactionDone = new ManualResetEvent(false);
        private bool m_BonusTransactionAccepted = false;
        #endregion

        #region Properties
        public TransactionTypes BonusTransactionType
        {
            get { return m_BonusTransactionType; }
            set { m_BonusTransactionType = value; }
        }

        // The bonus and pay-card texts are DoDisplay XML, kept as given and parsed into the
        // ChangeableTexts that Sagem shows while it reads a card.
        public string PreBonusCardText
        {
            get { return m_PreBonusCardText; }
            set { m_PreBonusCardText = value; m_ChangeableTexts.PreBonusCardText = ChangeableText(value); }
        }

        public string PrePaycardText
        {
            get { return m_PrePaycardText; }
            set { m_PrePaycardText = value; m_ChangeableTexts.PrePaycardText = ChangeableText(value); }
        }

        public string BonusOKText
        {
            get { return m_BonusOKText; }
            set { m_BonusOKText = value; m_ChangeableTexts.OKText = ChangeableText(value); }
        }

        public string BonusNOKText
        {
            get { return m_BonusNOKText; }
            set { m_BonusNOKText = value; m_ChangeableTexts.NOKText = ChangeableText(value); }
        }

        public string FinalSumWithBonusCardText
        {
            get { return m_FinalSumWithBonusCardText; }
            set { m_FinalSumWithBonusCardText = value; m_ChangeableTexts.WaitingWithBonusCardText = ChangeableText(value); }
        }

        public string FinalSumWithPaycardText
        {
            get { return m_FinalSumWithPaycardText; }
            set { m_FinalSumWithPaycardText = value; m_ChangeableTexts.WaitingWithPaycardText = ChangeableText(value); }
        }

        /// <summary>
        /// True when the terminal's menu is disabled. Setting it sends the state to a connected terminal.
        /// </summary>
        public bool MenuState
        {
            get { return m_MenuState; }
            set
            {
                m_MenuState = value;
                if (m_Sagem != null) m_Sagem.EnableDisableMenu(value);
            }
        }

        /// <summary>
        /// The devices found by the last BluetoothGetDevicesInRange: address → "address,name;".
        /// Null before the first search.
        /// </summary>
        public Hashtable BluetoothDevicesInRange
        {
            get { return m_BluetoothDevicesInRange; }
        }
        #endregion

        #region Sagem events
        partial void InitOperationEvents()
        {
            m_Sagem.CurrentChangeableTexts = m_ChangeableTexts;
            m_Sagem.OnGotInput += Sagem_GotInput;
            m_Sagem.OnBonusInformationReaden += Sagem_BonusInformationReaden;
            m_Sagem.OnMgStripeReaden += Sagem_MgStripeReaden;
            m_Sagem.OnPrintTransmissionReceipt += Sagem_PrintTransmissionReceipt;
            m_Sagem.OnPrintGenericReceipt += Sagem_PrintGenericReceipt;
            m_Sagem.OnResponseToAPI += Sagem_ResponseToAPI;
            m_Sagem.OnFleetcardPinVerificationDone += Sagem_FleetcardPinVerificationDone;
            m_Sagem.OnStatusUpdateReceived += Sagem_OperationStatus;
            m_Terminal.OnTransactionStateChanged += Terminal_OperationTransactionState;
        }

        partial void CloseOperationEvents()
        {
            m_Sagem.OnGotInput -= Sagem_GotInput;
            m_Sagem.OnBonusInformationReaden -= Sagem_BonusInformationReaden;
            m_Sagem.OnMgStripeReaden -= Sagem_MgStripeReaden;
            m_Sagem.OnPrintTransmissionReceipt -= Sagem_PrintTransmissionReceipt;
            m_Sagem.OnPrintGenericReceipt -= Sagem_PrintGenericReceipt;
            m_Sagem.OnResponseToAPI -= Sagem_ResponseToAPI;
            m_Sagem.OnFleetcardPinVerificationDone -= Sagem_FleetcardPinVerificationDone;
            m_Sagem.OnStatusUpdateReceived -= Sagem_OperationStatus;
            m_Terminal.OnTransactionStateChanged -= Terminal_OperationTransactionState;
        }

        private void Sagem_GotInput(string Result)
        {
            m_LastMethodCall = MethodCalls.ListenEvent;
            if (OnGotInput != null) OnGotInput(Result);
        }

        private void Sagem_BonusInformationReaden(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity)
        {
            if (OnBonusInformationReaden != null) OnBonusInformationReaden(PAN, BonusType, SettlementInfo, CustomerSegment, Validity);
        }

        private void Sagem_MgStripeReaden(string Track2)
        {
            if (OnMgStripeReaden != null) OnMgStripeReaden(Track2);
        }

        private void Sagem_PrintTransmissionReceipt(byte[] rcptData)
        {
            if (OnPrintTransmissionReceipt != null) OnPrintTransmissionReceipt(Encoding.GetEncoding(28591).GetString(rcptData));
        }

        private void Sagem_PrintGenericReceipt(string ReceiptData)
        {
            if (OnPrintGenericReceipt != null) OnPrintGenericReceipt(ReceiptData);
        }

        /// <summary>
        /// Passes on the answers that carry a ResponseType (the previous payment's parameters and
        /// receipt); the parameters are marked as GetTransactionParameters' answer.
        /// </summary>
        private void Sagem_ResponseToAPI(Hashtable Data)
        {
            if (!Data.ContainsKey("ResponseType")) return;
            if ((string)Data["ResponseType"] == ResponseTypes.PreviousReceiptParameters.ToString()) Data["MethodName"] = "GetTransactionParameters";
            if (OnResponseToAPI != null) OnResponseToAPI(Data);
        }

        private void Sagem_FleetcardPinVerificationDone(string track2, string cardname, int pinresponse, int pintries)
        {
            if (OnFleetcardPinVerificationDone != null) OnFleetcardPinVerificationDone(track2, cardname, pinresponse, pintries);
        }

        /// <summary>
        /// The terminal's reply to DoDisplay means the text is shown: FineDining waits for
        /// SU_EVT_EndDoDisplay. The end of a transmission is told through GetLastMethodCall, which
        /// DoPay polls; a transmission receipt comes before it.
        /// </summary>
        private void Sagem_OperationStatus(int StatusCode, string StatusInfo)
        {
            if (StatusCode == (int)EMVLumoAPI.StatusCode.MsgDoDisplay)
            {
                if (OnStatusUpdateReceived != null) OnStatusUpdateReceived((int)StatusUpdateStatusCodes.SU_EVT_EndDoDisplay, StatusInfo);
            }
            else if (StatusCode == (int)EMVLumoAPI.StatusCode.SendingTransmissionEnd)
            {
                m_LastMethodCall = (MethodCalls)TerminalCommandResults.RESULT_NO_TRANSMISSION_RECEIPT;
            }
        }

        /// <summary>
        /// Releases CreateBonusTransaction when its transaction ends, and keeps the receipts of a
        /// completed transaction under the archive id the terminal reported, for GetPreviousReceipts.
        /// </summary>
        private void Terminal_OperationTransactionState(int TransactionType, int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID)
        {
            if (TransactionType == (int)EMVLumoAPI.TransactionTypes.BonusTransaction)
            {
                m_BonusTransactionAccepted = State == (byte)TransactionStates.Complete;
                m_BonusTransactionDone.Set();
            }
            if (State != (byte)TransactionStates.Complete || ArchiveID == "" || m_Storage == null) return;
            if (m_Sagem.ReceiptDataMerchant != "") m_Storage.SaveReceipt((int)ReceiptLanguages.MerchantSwedish, ArchiveID, m_Sagem.ReceiptDataMerchant);
            if (m_Sagem.ReceiptDataCustomer != "") m_Storage.SaveReceipt((int)ReceiptLanguages.CustomerSwedish, ArchiveID, m_Sagem.ReceiptDataCustomer);
        }
        #endregion

        #region Loyalty and card reading
        /// <summary>
        /// Starts a transaction that the terminal prepares (reads the card, and the bonus card when
        /// asked) before the amount is known.
        /// </summary>
        public bool PrepareTransaction(bool ReadBonusInformation)
        {
            if (!BeginTransaction("PrepareTransaction")) return false;
            Hashtable transactionHT = new Hashtable();
            bool result = EndStart(m_Terminal.StartPayment((Terminal.TransactionTypes)m_TransactionType, m_Amount, m_ArchiveID, m_AmountOther,
                false, m_CardEntryMode == CardEntryModes.MSD, ReadBonusInformation, true, m_DebitPurchaseOnly, m_ForceOnlineAuthorization,
                ref m_ChangeableTexts, ref transactionHT));
            // XMLComm keeps the socket open after the bonus card is read while this is the last call.
            if (result && ReadBonusInformation) m_LastMethodCall = (MethodCalls)8194;
            return result;
        }

        public bool ReadBonusInformation()
        {
            if (!Connected("ReadBonusInformation")) return false;
            return m_Sagem.ReadBonusInformation(false, m_CardEntryMode == CardEntryModes.MSD, ref m_ChangeableTexts);
        }

        public bool CancelReadBonusInformation()
        {
            if (!Connected("CancelReadBonusInformation")) return false;
            return m_Sagem.ReadBonusInformation(true, false, ref m_ChangeableTexts);
        }

        /// <summary>
        /// Makes a bonus transaction of BonusTransactionType with ArchiveID and CardEntryMode, and
        /// returns when the terminal has ended it (DoPay reads the receipts right after): true when accepted.
        /// </summary>
        public bool CreateBonusTransaction(string BonusPAN, int BonusType, int BonusAmount, string BonusValidity)
        {
            if (!Connected("CreateBonusTransaction")) return false;
            m_BonusTransactionDone.Reset();
            if (!m_Sagem.CreateBonusTransaction((int)m_BonusTransactionType, (int)m_CardEntryMode, m_ArchiveID, BonusPAN, BonusType, BonusAmount, BonusValidity)) return false;
            m_BonusTransactionDone.WaitOne();
            return m_BonusTransactionAccepted;
        }

        public bool ReadMagStripe()
        {
            if (!Connected("ReadMagStripe")) return false;
            return m_Sagem.ReadMagneticStripe(false, m_CardEntryMode == CardEntryModes.MSD, ref m_ChangeableTexts);
        }

        public bool CancelReadMagStripe()
        {
            if (!Connected("CancelReadMagStripe")) return false;
            return m_Sagem.ReadMagneticStripe(true, false, ref m_ChangeableTexts);
        }
        #endregion

        #region Display and keypad
        /// <summary>
        /// Shows a DoDisplay XML text on the terminal; SU_EVT_EndDoDisplay follows when it is shown.
        /// </summary>
        public bool DoDisplay(string XMLText)
        {
            if (!Connected("DoDisplay")) return false;
            EMVLumoUtil.DoDisplay display = ParseDisplayXml(XMLText);
            if (display == null) return false;
            return m_Sagem.DoDisplay(ref display);
        }

        public bool DoDisplayMenu(string Title, int Timeout, string Itemlist)
        {
            if (!Connected("DoDisplayMenu")) return false;
            return m_Sagem.DoDisplayMenu(Title, Timeout, Itemlist);
        }

        /// <summary>
        /// Asks the user for a number; GotInput gives it, and until then GetLastMethodCall is GetNumberInput.
        /// </summary>
        public bool GetNumberInput(int Line1, int Line2, int Line3, int Nextscreen, int Timeout, bool Active)
        {
            if (!Connected("GetNumberInput")) return false;
            m_LastMethodCall = MethodCalls.GetNumberInput;
            bool result = m_Sagem.GetNumberInput(Line1, Line2, Line3, Nextscreen, Timeout, Active);
            if (!result) m_LastMethodCall = MethodCalls.ListenEvent;
            return result;
        }

        public bool GetAmountInput(int Line1, int Line2, int Line3, int Nextscreen, int Timeout)
        {
            if (!Connected("GetAmountInput")) return false;
            return m_Sagem.GetAmountInput(Line1, Line2, Line3, Nextscreen, Timeout);
        }

        public bool GetButton(int Timeout)
        {
            if (!Connected("GetButton")) return false;
            return m_Sagem.GetButton(Timeout);
        }

        public bool DoPrint(string Text)
        {
            if (!Connected("DoPrint")) return false;
            return m_Sagem.DoPrint(Text);
        }

        public bool EnableDisableMenu(bool Disable)
        {
            if (!Connected("EnableDisableMenu")) return false;
            bool result = m_Sagem.EnableDisableMenu(Disable);
            if (result) m_MenuState = Disable;
            return result;
        }

        public MethodCalls GetLastMethodCall()
        {
            return m_LastMethodCall;
        }

        /// <summary>
        /// A changeable text: its DoDisplay, or an empty one when the text is not DoDisplay XML.
        /// </summary>
        private EMVLumoUtil.DoDisplay ChangeableText(string XMLText)
        {
            return ParseDisplayXml(XMLText) ?? new EMVLumoUtil.DoDisplay();
        }

        /// <summary>
        /// Reads a DoDisplay XML text (Clear, Active and RowText items of Row, Inverse, Alignment and
        /// Text) into DoDisplay. Null, with the error told, when the text is not such XML.
        /// </summary>
        private EMVLumoUtil.DoDisplay ParseDisplayXml(string XMLText)
        {
            EMVLumoUtil.DoDisplay display = new EMVLumoUtil.DoDisplay();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(XMLText);
                XmlElement root = doc.DocumentElement;
                display.ClearScreen = root["Clear"] != null && Convert.ToBoolean(root["Clear"].InnerText.Trim());
                display.Active = root["Active"] != null && Convert.ToBoolean(root["Active"].InnerText.Trim());
                foreach (XmlElement row in root.GetElementsByTagName("RowText"))
                {
                    DisplayRow item = new DisplayRow();
                    item.Row = row["Row"] != null ? Convert.ToInt32(row["Row"].InnerText.Trim()) : display.Rows.Count + 1;
                    item.Inverse = row["Inverse"] != null && Convert.ToBoolean(row["Inverse"].InnerText.Trim());
                    if (row["Alignment"] != null) item.Alignment = row["Alignment"].InnerText.Trim();
                    if (row["Text"] != null) item.Text = row["Text"].InnerText;
                    display.Rows.Add(item);
                }
            }
            catch (Exception e)
            {
                OnErrors("ParseDisplayXml", e.Message);
                return null;
            }
            return display;
        }
        #endregion

        #region Receipts and batches
        public bool GetTransactionReceipt()
        {
            if (!Connected("GetTransactionReceipt")) return false;
            return m_Sagem.GetTransactionReceipt();
        }

        public bool PrintPreviousReceipt()
        {
            if (!Connected("PrintPreviousReceipt")) return false;
            return m_Sagem.PrintPreviousReceipt();
        }

        public bool PrintMerchantInfo()
        {
            if (!Connected("PrintMerchantInfo")) return false;
            return m_Sagem.PrintMerchantInfo();
        }

        /// <summary>
        /// The receipts saved for an archive id, as &lt;Receipts&gt; with one &lt;Receipt&gt; per
        /// saved receipt and an element per stored column; the receipt texts only when
        /// GetReceiptInfo is true. Empty when storage has none.
        /// </summary>
        public string GetPreviousReceipts(string ArchiveID, bool GetReceiptInfo)
        {
            DataTable table = m_Storage == null ? null : m_Storage.PrintRequests(ArchiveID, GetReceiptInfo);
            if (table == null || table.Rows.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartElement("Receipts");
                foreach (DataRow row in table.Rows)
                {
                    writer.WriteStartElement("Receipt");
                    foreach (DataColumn column in table.Columns)
                        writer.WriteElementString(column.ColumnName, Convert.ToString(row[column]));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sends the stored transactions to the host with the batch method. A transmission receipt
        /// comes as OnPrintTransmissionReceipt; the end of the transmission sets GetLastMethodCall
        /// to RESULT_NO_TRANSMISSION_RECEIPT, after the receipt when one came. FailureInfo is the batch's.
        /// </summary>
        public bool SendTransactionsBatch(TransactionBatchMethods BatchMethod)
        {
            if (!Connected("SendTransactionsBatch"))
            {
                m_LastMethodCall = (MethodCalls)TerminalCommandResults.RESULT_TERMINAL_NOT_READY;
                return false;
            }
            m_FailureInfo = "";
            m_LastMethodCall = MethodCalls.ListenEvent;
            return m_Sagem.SendTransactions((int)BatchMethod);
        }

        /// <summary>
        /// Asks for the previous payment's parameters; they come as OnResponseToAPI.
        /// </summary>
        public bool GetTransactionParameters()
        {
            if (!Connected("GetTransactionParameters")) return false;
            return m_Sagem.GetTransactionParameters();
        }
        #endregion

        #region Administration
        /// <summary>
        /// Reads the terminal's parameters again (serial number, version, merchant and terminal ids).
        /// </summary>
        public bool LoadParameters()
        {
            if (!Connected("LoadParameters")) return false;
            return m_Sagem.GetTerminalProperties();
        }

        public bool CheckUpdate()
        {
            if (!Connected("CheckUpdate")) return false;
            return m_Sagem.MakeUpdateCheck();
        }

        public bool RestartTerminal()
        {
            if (!Connected("RestartTerminal")) return false;
            return m_Sagem.RestartTerminal();
        }

        public bool SetDefaultLanguage(string Language)
        {
            if (!Connected("SetDefaultLanguage")) return false;
            return m_Sagem.SetDefaultLanguage(Language);
        }

        /// <summary>
        /// The serial number the terminal gave at start-up; empty without a connection.
        /// </summary>
        public string GetTerminalSerialNumber()
        {
            if (!Connected("GetTerminalSerialNumber")) return "";
            return m_Sagem.DeviceSerialNumber;
        }

        /// <summary>
        /// Has the terminal verify a fleet card's PIN; OnFleetcardPinVerificationDone gives the answer.
        /// </summary>
        public bool FleetcardPINVerification(int Amount, int PinTries, string CardName, int Language, int Timeout, int TransactionResult)
        {
            if (!Connected("FleetcardPINVerification")) return false;
            return m_Sagem.SagemFleetcardPinVerification(Amount, PinTries, CardName, Language, Timeout, TransactionResult);
        }

        private bool Connected(string functionName)
        {
            if (m_Sagem != null || OpenConnection()) return true;
            OnErrors(functionName, m_FailureInfo);
            return false;
        }
        #endregion

        #region Bluetooth
        /// <summary>
        /// Searches the devices in range (at most MaxCountOfDevices; paired ones only when asked)
        /// into BluetoothDevicesInRange and returns their count.
        /// </summary>
        public int BluetoothGetDevicesInRange(int MaxCountOfDevices, bool IncludeAuthenticated, bool IncludeRemembered)
        {
            Hashtable devices = new Hashtable();
            foreach (BluetoothRadio.Device device in BluetoothRadio.DiscoverDevices(MaxCountOfDevices, IncludeAuthenticated, IncludeRemembered, true))
                devices[device.Address] = device.Address + "," + device.Name + ";";
            m_BluetoothDevicesInRange = devices;
            return devices.Count;
        }

        public bool BluetoothPairRequest(string DeviceAddress, string PIN)
        {
            return BluetoothRadio.PairRequest(DeviceAddress, PIN);
        }

        public void BluetoothRemoveDevice(string DeviceAddress)
        {
            BluetoothRadio.RemoveDevice(DeviceAddress);
        }
        #endregion
    }
}
