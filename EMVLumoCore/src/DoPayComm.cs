/*
 * Runs a blocking TCP request loop that takes tagged text messages from a client and drives the
 * EMVLumo terminal API to carry out payments, loyalty (bonus) card reads, bonus transactions,
 * batch operations and receipt retrieval. Each reply is one <EmvCard> envelope. StartListen
 * receives a message, hands it to CheckData and then closes the connection. CheckData answers
 * single control bytes as pings and otherwise dispatches on the DoPay tag value. Terminal
 * callbacks are subscribed only around the call that needs them; they store receipt or card data
 * in fields and signal AutoResetEvents, which the waiting code polls or blocks on.
 * m_BonusInformation outlives a single request, so a type 7 card read can feed a later type 6
 * bonus transaction.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Threading;

using fi.zenleren;
using fi.zenleren.EMVLumoEvents;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;

namespace fi.zenleren
{
    /// <summary>
    /// Loyalty card data. BonusInformationReaden fills it from the terminal callback, or CheckData
    /// fills it from parsed track 2 stripe data. CheckData reads it when building a bonus
    /// transaction and its reply.
    /// </summary>
    public class BonusInformation
    {
        /// <summary>
        /// Set to the integer value of m_Lumo.BonusTransactionType just before
        /// CreateBonusTransaction is called.
        /// </summary>
        public int TransactionType;
        public string PAN;
        public int BonusType;
        public string SettlementInfo;
        public string CustomerSegment;
        public string Validity;

        public BonusInformation()
        {
        }
    }

    /// <summary>
    /// An amount with its currency, parsed by XMLCurrency from a tag such as &lt;AddAmount
    /// CurrencyCode="USD"&gt;500&lt;/AddAmount&gt;. An instance returned by XMLCurrency never has a
    /// zero Amount.
    /// </summary>
    public class AddAmount
    {
        public int Amount;
        public string CurrencyCode = "";

        public AddAmount()
        {
        }
    }

    /// <summary>
    /// Bridges the TCP client protocol to one EMVLumo instance. Requests are handled one at a time
    /// on the thread that calls StartListen.
    /// </summary>
    public class DoPayComm
    {
        /// <summary>
        /// StartListen adds the delegate value current at that moment to the server's event, so
        /// handlers attached here later do not reach the server's errors.
        /// </summary>
        public event EMVLumoErrors.ErrorMessageEventHandler HasErrorMessage;
        /// <summary>
        /// Raises HasErrorMessage with "DoPayComm" as the source. With no subscriber, the message
        /// goes to Debugging.BreakHere with an "[Event not handled]" prefix.
        /// </summary>
        private void OnErrors(string functionName, string errorMessage)
        {
            if (HasErrorMessage != null)
            {
                HasErrorMessage("DoPayComm", functionName, errorMessage);
            }
            else
            {
                Debugging.BreakHere("DoPayComm", functionName, "[Event not handled] " + errorMessage);
            }
        }

        #region Member variables
        /// <summary>
        /// Persists across requests. Case 7 creates a fresh instance for the callback to fill. A
        /// parsed stripe in case 6 replaces it. Case 3 and a successful case 6 reply set it to
        /// null.
        /// </summary>
        private BonusInformation m_BonusInformation = null;
        private DoPayCommTCP m_Server;
        /// <summary>
        /// Loop condition of StartListen; CloseListen clears it.
        /// </summary>
        private bool m_Running = true;
        /// <summary>
        /// False until the first transaction request passes the tag parsing in CheckData; it is
        /// never set back to false in this class. It switches ping replies to their active forms.
        /// </summary>
        private bool m_PingActive = false;
        /// <summary>
        /// Normally the instance passed to the constructor. InitEMVLumo builds its own only when
        /// this is null.
        /// </summary>
        private EMVLumo m_Lumo = null;
        /// <summary>
        /// Used, together with m_DeviceType, only when InitEMVLumo has to create the EMVLumo
        /// instance itself.
        /// </summary>
        string m_ComPortName = "COM9";
        EMVLumo.TerminalDeviceTypes m_DeviceType = EMVLumo.TerminalDeviceTypes.DC_E280_GRPS;

        private DataStorage m_Storage = null;

        private TxtLogger m_TxtLogger;

        /// <summary>
        /// The four receipt strings are written by the print callbacks and read by ReceiptHandler
        /// and the batch loop in CheckData. ReceiptHandler clears them before each receipt request.
        /// </summary>
        private string m_LastGenericReceipt = "";
        private string m_LastTransmissionReceipt = "";
        private string m_LastCustomerReceipt = "";
        private string m_LastMerchantReceipt = "";

        /// <summary>
        /// Set by each receipt callback after it stores its text and type. Because it is an
        /// AutoResetEvent, one wait consumes one signal.
        /// </summary>
        private AutoResetEvent m_ReceiptEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set both by BonusInformationReaden and by TerminalStateChanged when the terminal goes
        /// idle. A successful wait therefore does not prove that card data arrived, which is why
        /// WaitForBonus checks the PAN.
        /// </summary>
        private AutoResetEvent m_BonusInformationEvent = new AutoResetEvent(false);

        /// <summary>
        /// Records which receipt callback ran last. The batch loop in CheckData polls it and
        /// ReceiptHandler branches on it.
        /// </summary>
        private enum ReceiptTypeEvent
        {
            Transaction,
            Generic,
            Transmission,
            None
        }
        private ReceiptTypeEvent m_LastReceiptType = ReceiptTypeEvent.None;

        /// <summary>
        /// True only when the "TemporaryFix_IssuerCode" setting reads exactly "1". It makes
        /// successful replies append m_Lumo.LastTransactionCurrency to the GetInfo text.
        /// </summary>
        private bool TempFix_IssuerCode = false;
        /// <summary>
        /// When true, a successful bonus card read also waits up to 20 s for the terminal to report
        /// idle before replying.
        /// </summary>
        private bool m_IdleAfterBonus = false;

        private AutoResetEvent m_TransactionFinishEvent = new AutoResetEvent(false);
        private AutoResetEvent m_TerminalInIdleStateEvent = new AutoResetEvent(false);
        #endregion

        #region Public methods
        /// <summary>
        /// Stores the storage and logger references, reads the issuer-code setting and creates the
        /// TCP server on Port. No listening starts until StartListen is called.
        /// </summary>
        public DoPayComm(ref DataStorage stor, ref EMVLumo LumoAPI, int Port, ref TxtLogger txtLogger, bool IdleAfterBonus)
        {
            m_Storage = stor;
            m_TxtLogger = txtLogger;
            m_IdleAfterBonus = IdleAfterBonus;

            string issuerCodeFix = "";
            // GetSettingString writes through the ref argument. A missing setting or any value
            // other than "1" leaves the flag false.
            stor.GetSettingString("TemporaryFix_IssuerCode", ref issuerCodeFix);
            if (issuerCodeFix == "1")
            {
                TempFix_IssuerCode = true;
            }

            m_Lumo = LumoAPI;

            m_Server = new DoPayCommTCP(ref stor, Port, ref m_TxtLogger);
        }

        /// <summary>
        /// Blocks the calling thread until CloseListen clears m_Running. Each pass calls Listen,
        /// pauses 50 ms and calls Receive. Only non-empty data is processed, and the connection is
        /// closed after each handled message, so each connection carries one request.
        /// </summary>
        public void StartListen()
        {
            // Captures the current delegate value; see HasErrorMessage.
            m_Server.HasErrorMessage += HasErrorMessage;

            while (m_Running)
            {
                m_Server.Listen();
                Thread.Sleep(50);

                string data = m_Server.Receive();
                if (data != null && data != "")
                {
                    try
                    {
                        CheckData(data);
                    }
                    catch (Exception ex)
                    {
                        // Any exception escaping CheckData, for example Convert.ToInt32 on
                        // non-numeric SetAmount text, is reported. The client then gets DoPay
                        // False with the exception message in GetInfo.
                        OnErrors("StartListen", ex.Message);
                        m_Server.Send("<EmvCard><DoPay>False</DoPay><GetInfo>" + ex.Message + "</GetInfo></EmvCard>");
                    }
                    m_Server.Close();
                }
            }
        }

        /// <summary>
        /// The loop in StartListen exits when its current pass finishes. CloseAll shuts down the
        /// server's connections.
        /// </summary>
        public void CloseListen()
        {
            m_Running = false;
            m_Server.CloseAll();
        }

        /// <summary>
        /// Expects non-empty data, since it reads the first character; StartListen filters out
        /// empty messages. A first character of \0 or \x01 is a ping. Otherwise the method parses
        /// tags, runs the requested operation and sends exactly one &lt;EmvCard&gt; reply, either
        /// through an early return or through the common tail at the end.
        /// </summary>
        public void CheckData(string data)
        {
            bool bonusTransaction = false;
            bool bonusRead = false;
            bool quasiCash = false;

            string returnData = "";

            string failureReason = "Unknown failure";
            string archiveID = "";
            bool transactionOK = false;
            string tagValue = "";

            // Set for every message, pings included.
            m_Lumo.DoPayInUse = true;
            // A \0 ping is echoed as "\0" until a transaction request has been seen, and answered
            // with "\x01" afterwards.
            if (data.Substring(0, 1).Equals(Convert.ToString('\0')))
            {
                if (m_PingActive == false)
                {
                    m_Server.Send("\0");
                }
                else
                {
                    m_Server.Send(System.Convert.ToString('\x01'));
                }
            }
            else if (data.Substring(0, 1).Equals(Convert.ToString('\x01')))
            {
                if (m_PingActive == false)
                {
                    m_Server.Send("Reply Listen\0");
                }
                else
                {
                    m_Server.Send("Reply Active" + Convert.ToString('\x01'));
                }
            }
            else
            {
                InitEMVLumo();

                returnData += "<EmvCard>";

                // XML returns "" for a missing tag and also for an empty one, so
                // <GetLastReceipt></GetLastReceipt> is ignored. Receipt requests return before any
                // amount parsing and leave m_PingActive unchanged.
                if (XML("GetLastReceipt", data) != "")
                {
                    ReceiptHandler(false, ref returnData);

                    m_Server.Send(returnData);
                    return;
                }
                if (XML("GetMerchantInfo", data) != "")
                {
                    ReceiptHandler(true, ref returnData);

                    m_Server.Send(returnData);
                    return;
                }

                // Only the type 6 bonus branch uses the stripe text.
                string stripeData = XML("Stripe", data);

                // XML matches only the bare <SetAmount> form. A <SetAmount
                // CurrencyCode="EUR">1250</SetAmount> tag therefore gives "" here and Amount 0,
                // while XMLCurrency still picks it up below; <SetAmount>1250</SetAmount> gives
                // Amount 1250.
                tagValue = XML("SetAmount", data);
                if (tagValue != "") 
                {
                    m_Lumo.Amount = Convert.ToInt32(tagValue);
                }
                else 
                { 
                    m_Lumo.Amount = 0; 
                }

                // The tag name is matched exactly as written here. An absent tag gives an empty
                // archive ID, which case 6 reads as a purchase.
                archiveID = XML("SetArchieve", data);
                m_Lumo.ArchiveID = archiveID;

                tagValue = XML("DebitPurchaseOnly", data);
                if (tagValue != "")
                {
                    // Convert.ToBoolean accepts "True" or "False" in any letter case; other text
                    // throws, and StartListen handles the exception.
                    m_Lumo.DebitPurchaseOnly = Convert.ToBoolean(tagValue);
                }
                else
                {
                    m_Lumo.DebitPurchaseOnly = false;
                }
                

                // From here on, pings get their active replies.
                m_PingActive = true;
                EMVLumo.TransactionTypes transType = EMVLumo.TransactionTypes.PURCHASE;

                tagValue = XML("DoPay", data);
                int TransactionType;
                // A missing DoPay tag yields 0, which falls to the default branch and is rejected.
                if (tagValue != "") { TransactionType = Convert.ToInt32(tagValue); }
                else { TransactionType = 0; }
                switch (TransactionType)
                {
                    case 1:
                        transType = EMVLumo.TransactionTypes.PURCHASE;
                        break;
                    // A refund also discards any loyalty data stored by an earlier card read.
                    case 3:
                        transType = EMVLumo.TransactionTypes.REFUND;
                        m_BonusInformation = null;
                        break;
                    case 6:
                        // A non-empty archive ID makes the bonus a refund; otherwise it is a
                        // purchase. The terminal's own transaction type becomes INFORMATION_READ.
                        if (archiveID != "")
                        { m_Lumo.BonusTransactionType = EMVLumo.TransactionTypes.REFUND; }
                        else 
                        { m_Lumo.BonusTransactionType = EMVLumo.TransactionTypes.PURCHASE; }
                        transType = EMVLumo.TransactionTypes.INFORMATION_READ;
                        m_Lumo.TransactionType =  EMVLumo.TransactionTypes.INFORMATION_READ;
                        bonusTransaction = true;
                        break;
                    case 7:
                        // A fresh object is created so the bonus callback writes into it rather
                        // than into data left from an earlier request.
                        bonusRead = true;
                        m_BonusInformation = new BonusInformation();
                        break;
                    // Batch operations. They send their own reply and return, skipping the common
                    // tail. Only 98 and 99 subscribe the receipt callbacks, so for 96 and 97 the
                    // Transmission state cannot be reached and the loop ends through a method-call
                    // result or the timeout.
                    case 96:
                    case 97:
                    case 98:
                    case 99:
                        m_LastReceiptType = ReceiptTypeEvent.None;
                        if (TransactionType == 98 || TransactionType == 99)
                        {
                            InitReceiptEvents();
                        }

                        switch (TransactionType)
                        {
                            case 96:
                                transactionOK = m_Lumo.SendTransactionsBatch(EMVLumo.TransactionBatchMethods.SETTLEMENT);
                                break;
                            case 97:
                                transactionOK = m_Lumo.SendTransactionsBatch(EMVLumo.TransactionBatchMethods.PARTIAL_SETTLEMENT);
                                break;
                            case 98:
                                transactionOK = m_Lumo.SendTransactionsBatch(EMVLumo.TransactionBatchMethods.UTILITY);
                                break;
                            case 99:
                                transactionOK = m_Lumo.SendTransactionsBatch(EMVLumo.TransactionBatchMethods.RECONCILIATION);
                                break;
                            default:
                                m_TxtLogger.Log(TxtLogger.LogLevel.ERROR, TxtLogger.LogType.FILE, "Unknown transaction type: " + TransactionType.ToString());
                                OnErrors("CheckData", "Unknown transaction type: " + TransactionType.ToString());
                                break;
                        }

                        // Polls every 100 ms for up to 30000 ms. The checks run in this order:
                        // transmission receipt arrived, terminal not ready, no transmission
                        // receipt, timeout.
                        if (transactionOK)
                        {
                            TimeOuts timeout = new TimeOuts(30000);

                            while (true)
                            {
                                if (m_LastReceiptType == ReceiptTypeEvent.Transmission)
                                {
                                    string GetInfo = m_Lumo.FailureInfo;

                                    // An empty FailureInfo counts as success, and the transmission
                                    // receipt text is returned with it.
                                    if (GetInfo == "") 
                                    {
                                        returnData += "<DoPay>True</DoPay>" +
                                            "<Transmission>" + m_LastTransmissionReceipt + "</Transmission>";
                                    }
                                    else
                                    {
                                        returnData += "<DoPay>False</DoPay><GetInfo>" + GetInfo + "</GetInfo>";
                                    }
                                    break;
                                }
                                else if ((int)m_Lumo.GetLastMethodCall() == (int)EMVLumo.TerminalCommandResults.RESULT_TERMINAL_NOT_READY)
                                {
                                    returnData += "<DoPay>False</DoPay><GetInfo>Terminal not ready</GetInfo>";
                                    break;
                                }
                                else if ((int)m_Lumo.GetLastMethodCall() == (int)EMVLumo.TerminalCommandResults.RESULT_NO_TRANSMISSION_RECEIPT)
                                {
                                    // For 96 and 97 a missing transmission receipt is success
                                    // unless FailureInfo says otherwise. For 98 and 99 it is a
                                    // failure.
                                    if (TransactionType == 96 || TransactionType == 97)
                                    {
                                        string GetInfo = m_Lumo.FailureInfo;

                                        if (GetInfo == "")
                                        {
                                            returnData += "<DoPay>True</DoPay>";
                                        }
                                        else
                                        {
                                            returnData += "<DoPay>False</DoPay><GetInfo>" + GetInfo + "</GetInfo>";
                                        }
                                    }
                                    else
                                    {
                                        returnData += "<DoPay>False</DoPay><GetInfo>No new transmission receipt available</GetInfo>";
                                    }
                                    break;
                                }
                                else if (timeout.HasTimedOut())
                                {
                                    returnData += "<DoPay>False</DoPay><GetInfo>Batch lock timeout</GetInfo>";
                                    break;
                                }
                                else
                                {
                                    Thread.Sleep(100);
                                }
                            }
                        }
                        else
                        {
                            returnData += "<DoPay>False</DoPay><GetInfo>Batch lock returned false</GetInfo>";
                        }
                        // Removing handlers that were never added, as for 96 and 97, has no
                        // effect.
                        RemoveReceiptEvents();
                        returnData += "</EmvCard>";

                        m_Server.Send(returnData);
                        return;
                    default:
                        // Any DoPay value other than 1, 3, 6, 7 and 96 to 99 is logged, reported
                        // with the full message, and answered with DoPay False.
                        m_TxtLogger.Log(TxtLogger.LogLevel.ERROR, TxtLogger.LogType.FILE, "TransactionType (" + TransactionType.ToString() + ") is not recognized.");
                        OnErrors("CheckData(DoPay)", "TransactionType (" + TransactionType.ToString() + ") is not recognized. DoPay message: " + data.ToString());
                        m_Server.Send(returnData + "<DoPay>False</DoPay><GetInfo>TransactionType (" + TransactionType.ToString() + ") is not recognized.</GetInfo></EmvCard>");
                        return;
                }

                if (bonusRead)
                {
                    // Reset discards any signal left from an earlier state change or read before
                    // the read starts. The state callback is subscribed too, because an idle
                    // report also ends the wait.
                    InitBonusEvent();
                    m_BonusInformationEvent.Reset();
                    InitTerminalInIdleStateEvent();

                    if(m_Lumo.ReadBonusInformation())
                    {
                        // WaitForBonus is true only if a non-empty PAN arrived within 30 s. The
                        // idle wait's result is ignored; it only delays the reply.
                        transactionOK = WaitForBonus();
                        if(m_IdleAfterBonus)
                        {
                            WaitForTransactionInIdleState();
                        }
                    }
                    RemoveBonusEvent();
                    RemoveTerminalInIdleStateEvent();
                }
                else if (bonusTransaction)
                {
                    // A stripe that parses replaces any card data stored by an earlier type 7
                    // read. A stripe that fails to parse keeps the earlier data.
                    if (stripeData != "")
                    {
                        Track2 track2 = new Track2();
                        if (track2.Parse(stripeData))
                        {
                            m_BonusInformation = new BonusInformation();
                            m_BonusInformation.BonusType = 0;
                            m_BonusInformation.CustomerSegment = "";
                            m_BonusInformation.PAN = track2.PAN;
                            m_BonusInformation.Validity = track2.Validity;

                            track2.Dispose();
                            track2 = null;
                        }
                    }

                    // There are three outcomes. With no loyalty data at all, an ordinary
                    // MakeTransaction runs with the INFORMATION_READ type. With loyalty data but
                    // an empty PAN or a zero amount, the request fails with a reason, the PAN
                    // being checked first. Otherwise a bonus transaction is created.
                    if (m_BonusInformation == null || string.IsNullOrEmpty(m_BonusInformation.PAN) || m_Lumo.Amount == 0)
                    {
                        if (m_BonusInformation == null)
                        {
                            transactionOK = m_Lumo.MakeTransaction(transType);
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(m_BonusInformation.PAN)) { failureReason = "Loaylty card number missing"; }
                            else if (m_Lumo.Amount == 0) { failureReason = "Amount missing"; }
                            transactionOK = false;
                        }
                    }
                    else
                    {
                        InitTransactionFinishedEvent();
                        InitReceiptEvents();
                        // The card entry mode is switched to MSD only for the
                        // CreateBonusTransaction call and restored right after. The finish and
                        // receipt callbacks are likewise subscribed only for that call.
                        EMVLumo.CardEntryModes cardEntryMode = m_Lumo.CardEntryMode;
                        m_Lumo.CardEntryMode = EMVLumo.CardEntryModes.MSD;
                        m_BonusInformation.TransactionType = (int)m_Lumo.BonusTransactionType;
                        transactionOK = m_Lumo.CreateBonusTransaction(m_BonusInformation.PAN, m_BonusInformation.BonusType, m_Lumo.Amount, m_BonusInformation.Validity);
                        m_Lumo.CardEntryMode = cardEntryMode;
                        RemoveReceiptEvents();
                        RemoveTransactionFinishedEvent();
                    }
                }
                else
                {
                    // Multicurrency
                    AddAmount addAmount = XMLCurrency("AddAmount", "CurrencyCode", data);
                    // XMLCurrency returns null when a tag lacks the CurrencyCode attribute or its
                    // amount is empty or zero. Plain <SetAmount>1250</SetAmount> therefore yields
                    // null here.
                    AddAmount setAmount = XMLCurrency("SetAmount", "CurrencyCode", data);

                    // The single-amount path is taken only when neither tag carries a currency and
                    // the terminal is not a quasi-cash terminal.
                    if (setAmount == null && addAmount == null && !m_Lumo.QuasiCashTerminal)
                    {
                        // Normal transaction
                        transactionOK = m_Lumo.MakeTransaction(transType);
                    }
                    else
                    {
                        // Multicurrency transaction
                        try
                        {
                            // Marks the reply to include GetCurrency.
                            quasiCash = true;
                            // Keys are currency codes. Hashtable.Add throws on a duplicate key, so
                            // SetAmount and AddAmount both in EUR end in the catch below as a
                            // failure.
                            Hashtable amounts = new Hashtable();
                            
                            if (setAmount == null)
                            {
                                // Example: a quasi-cash terminal with only AddAmount USD 500 gives
                                // {USD: 500}. A normal terminal with Amount 1000 and AddAmount USD
                                // 500 gives {EUR: 1000, USD: 500}. A quasi-cash terminal with
                                // neither tag gives {EUR: Amount}.
                                if (m_Lumo.QuasiCashTerminal && addAmount != null)
                                {
                                    amounts.Add(addAmount.CurrencyCode, addAmount.Amount);
                                }
                                else
                                {
                                    amounts.Add("EUR", m_Lumo.Amount);
                                    if (addAmount != null)
                                    {
                                        amounts.Add(addAmount.CurrencyCode, addAmount.Amount);
                                    }
                                }
                            }
                            else
                            {
                                amounts.Add(setAmount.CurrencyCode, setAmount.Amount);
                                if (addAmount != null)
                                {
                                    amounts.Add(addAmount.CurrencyCode, addAmount.Amount);
                                }
                            }
                            
                            m_Lumo.MultiCurrencyAmount = amounts;
                            m_Lumo.MultiCurrencyAmountOther = null;

                            transactionOK = m_Lumo.MakeMultiCurrencyTransaction(transType);
                        }
                        catch (Exception ex)
                        {
                            // Covers both the table building and the multicurrency call; any
                            // exception becomes a failed transaction.
                            m_TxtLogger.Log(TxtLogger.LogLevel.ERROR_PROBLEM, TxtLogger.LogType.FILE, "CheckData(): " + ex.Message);
                            OnErrors("CheckData", ex.Message);
                            transactionOK = false;
                        }
                    }
                }

                // Processes pending Windows messages on this thread, then pauses 250 ms before the
                // result properties are read.
                Application.DoEvents();
                System.Threading.Thread.Sleep(250);

                if (transactionOK)
                {
                    System.Threading.Thread.Sleep(500);

                    returnData += "<DoPay>True</DoPay>";
                    // Bonus read reply: the settlement info goes in GetInfo, and the PAN goes in
                    // LoyaltyAccount. With ReturnMembershipType "1" the PAN is joined to the
                    // segment, for example PAN "123" and segment "A" give "123/A".
                    if (bonusRead)
                    {
                        if (TempFix_IssuerCode)
                        {
                            returnData += "<GetInfo>" + m_BonusInformation.SettlementInfo + m_Lumo.LastTransactionCurrency + "</GetInfo>";
                        }
                        else
                        {
                            returnData += "<GetInfo>" + m_BonusInformation.SettlementInfo + "</GetInfo>";
                        }
                        tagValue = XML("ReturnMembershipType", data);
                        if (tagValue == "1") 
                        {
                            returnData += "<GetOption><LoyaltyAccount>" + 
                                m_BonusInformation.PAN + "/" + 
                                m_BonusInformation.CustomerSegment + 
                                "</LoyaltyAccount></GetOption>";
                        }
                        else 
                        {
                            returnData += "<GetOption><LoyaltyAccount>" + 
                                m_BonusInformation.PAN + 
                                "</LoyaltyAccount></GetOption>"; 
                        }
                    }
                    else
                    {
                        // Clears the loyalty data after a successful bonus transaction, so a later
                        // type 6 request cannot reuse the same card.
                        if (bonusTransaction)
                        {
                            if (m_BonusInformation != null && m_BonusInformation.PAN != null) 
                            { 
                                returnData += "<GetOption><LoyaltyAccount>" + 
                                    m_BonusInformation.PAN + 
                                    "</LoyaltyAccount></GetOption>"; 
                            }
                            m_BonusInformation = null;
                        }

                        if (TempFix_IssuerCode)
                        {
                            returnData += "<GetInfo>" + m_Lumo.TransactionReceiverAN + m_Lumo.LastTransactionCurrency + "</GetInfo>";
                        }
                        else
                        {
                            returnData += "<GetInfo>" + m_Lumo.TransactionReceiverAN + "</GetInfo>";
                        }

                        // Its result is ignored. If it times out, the receipt properties read
                        // below may still be empty.
                        WaitForReceipt();
                        // GetTipAmount appears only for a positive tip, and GetCurrency only on
                        // the multicurrency path.
                        returnData += 
                            "<GetArchieve>" + m_Lumo.ArchiveID + "</GetArchieve>" +
                            ((m_Lumo.TipAmount > 0) ? "<GetTipAmount>" + m_Lumo.TipAmount + "</GetTipAmount>" : "") +
                            ((quasiCash) ? "<GetCurrency>" + m_Lumo.LastTransactionCurrency + "</GetCurrency>" : "") +
                            "<Signature>" + m_Lumo.ReceiptMerchant + "</Signature>" +
                            "<GetReceipt>" + m_Lumo.ReceiptCustomer + "</GetReceipt>";
                        
                        // The QuasiCash flag goes inside an existing GetOption, for example
                        // <GetOption><LoyaltyAccount>x</LoyaltyAccount><QuasiCash>True</QuasiCash></GetOption>.
                        // Without one, a new GetOption is added.
                        if (m_Lumo.QuasiCashTerminal)
                        {
                            if (returnData.IndexOf("</GetOption>") != -1) 
                            { 
                                returnData = returnData.Replace("</GetOption>", "<QuasiCash>True</QuasiCash></GetOption>"); 
                            }
                            else 
                            { 
                                returnData += "<GetOption><QuasiCash>True</QuasiCash></GetOption>"; 
                            }
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(500);

                    returnData += "<DoPay>False</DoPay>";
                    // A bonus transaction prefers the terminal's FailureInfo and falls back to the
                    // local reason: "Unknown failure" or the missing-field text. Other
                    // transactions pass FailureInfo through even when it is empty.
                    if (bonusTransaction)
                    {
                        if (m_Lumo.FailureInfo != "") 
                        { 
                            failureReason = m_Lumo.FailureInfo; 
                        }
                        returnData += "<GetInfo>" + failureReason + "</GetInfo>";
                    }
                    else
                    {
                        returnData += "<GetInfo>" + m_Lumo.FailureInfo + "</GetInfo>";
                    }

                    // On failure, receipts are included only if at least one of them has text.
                    if (m_Lumo.ReceiptMerchant.Length > 0 || m_Lumo.ReceiptCustomer.Length > 0)
                    {
                        returnData += "<Signature>" + m_Lumo.ReceiptMerchant + "</Signature>";
                        returnData += "<GetReceipt>" + m_Lumo.ReceiptCustomer + "</GetReceipt>";
                    }
                }

                returnData += "</EmvCard>";
                m_Server.Send(returnData);
            }
        }

        /// <summary>
        /// Polls every 5 ms with a 5000 ms limit and returns as soon as a customer receipt appears.
        /// If a merchant receipt appears first, the limit is changed to 2000 ms and the method
        /// returns true when that runs out. It returns false only when neither receipt appears in
        /// time.
        /// </summary>
        private bool WaitForReceipt()
        {
            TimeOuts timeout = new TimeOuts(5000);

            bool Customer = false;

            while (true)
            {
                if (m_Lumo.ReceiptCustomer.Length != 0)
                {
                    Customer = true;
                    break;
                }
                else if (m_Lumo.ReceiptMerchant.Length != 0 && !Customer)
                {
                    Customer = true;
                    timeout.SetMilliSeconds(2000);
                }
                else if (timeout.HasTimedOut())
                {
                    break;
                }

                Thread.Sleep(5);
            }

            return Customer;
        }

        /// <summary>
        /// True if the terminal reported idle within 20 s.
        /// </summary>
        bool WaitForTransactionInIdleState()
        {
            return m_TerminalInIdleStateEvent.WaitOne(20000, false);
        }

        /// <summary>
        /// True if the transaction-finished event was signalled within 20 s.
        /// </summary>
        private bool WaitForTransactionFinished()
        {
            return m_TransactionFinishEvent.WaitOne(20000, false);
        }

        /// <summary>
        /// Creates an EMVLumo instance, and empty-path storage if needed, only when none exists. It
        /// returns true in every case.
        /// </summary>
        private bool InitEMVLumo()
        {
            if (m_Lumo == null)
            {
                if (m_Storage == null)
                {
                    m_Storage = new DataStorage("");
                }

                m_Lumo = new EMVLumo(ref m_Storage, ref m_TxtLogger);
                m_Lumo.CommunicationPortname = m_ComPortName;
                m_Lumo.TerminalDeviceType = m_DeviceType;
            }
            return true;
        }

        /// <summary>
        /// Case-insensitive search for the first &lt;TAG&gt; and the first &lt;/TAG&gt;, returning
        /// the text between them. It returns "" when either tag is missing or the closing tag comes
        /// first. A tag with attributes does not match. Example: "&lt;DoPay&gt;1&lt;/DoPay&gt;"
        /// finds the start tag at 0 and the end tag at 8, so Substring(7, 1) gives "1".
        /// </summary>
        private string XML(string TagName, string data)
        {
            string StartTag = "<" + TagName.ToUpper() + ">";
            string EndTag = "</" + TagName.ToUpper() + ">";

            int TagStart = data.ToUpper().IndexOf(StartTag);

            if (TagStart == -1) { return ""; }

            int TagEnd = data.ToUpper().IndexOf(EndTag);

            if (TagEnd == -1) { return ""; }
            if (TagEnd < TagStart) { return ""; }

            return data.Substring(TagStart + StartTag.Length, TagEnd - TagStart - StartTag.Length);
        }
        
        /// <summary>
        /// The start tag is searched without its "&gt;", so attributes are allowed. Example:
        /// &lt;AddAmount CurrencyCode="USD"&gt;500&lt;/AddAmount&gt; yields CurrencyCode "USD" from
        /// the text between the "=" and the "&gt;", with quotes and spaces trimmed, and Amount 500
        /// from the text before the end tag. Any missing piece, an empty amount or a zero amount
        /// returns null. Parse errors are reported and also return null.
        /// </summary>
        private AddAmount XMLCurrency(string TagName, string PropertyName, string data)
        {
            try
            {
                string StartTag = "<" + TagName.ToUpper();
                string EndTag = "</" + TagName.ToUpper() + ">";

                int TagStart = data.ToUpper().IndexOf(StartTag);

                if (TagStart == -1) { return null; }

                int TagEnd = data.ToUpper().IndexOf(EndTag);

                if (TagEnd == -1) { return null; }
                if (TagEnd < TagStart) { return null; }

                int Start = data.ToUpper().IndexOf(PropertyName.ToUpper(), TagStart);
                
                if (Start == -1) { return null; }

                int tagClose = data.ToUpper().IndexOf('>', Start);

                if (Start > tagClose || tagClose == -1) { return null; }

                int equalsPos = data.ToUpper().IndexOf('=', Start);

                if (equalsPos > tagClose || equalsPos == -1) { return null; }

                string Currency = (data.Substring(equalsPos + 1, tagClose - equalsPos - 1)).Trim('\"',' ');
                string Amount = data.Substring(tagClose + 1, TagEnd - tagClose - 1);

                if (Amount != "")
                {
                    int intAmount = Convert.ToInt32(Amount);
                    if (intAmount != 0)
                    {
                        AddAmount result = new AddAmount();
                        result.CurrencyCode = Currency;
                        result.Amount = intAmount;
                        return result;
                    }
                }
            }
            catch (Exception ex) { OnErrors("XMLCurrency", ex.Message); }

            return null;
        }

        /// <summary>
        /// DateType 0 gives the year, then two-digit month, day, hour, minute and second. Any other
        /// value stops after year and month, so the files named with it change once a month.
        /// </summary>
        private string DateTimeNow(int DateType)
        {
            string DateTimeNow = "";
            DateTimeNow += DateTime.Now.Year.ToString();
            DateTimeNow += DateTime.Now.Month.ToString().PadLeft(2, '0');
            
            if (DateType == 0)
            {
                DateTimeNow += DateTime.Now.Day.ToString().PadLeft(2, '0');
                DateTimeNow += DateTime.Now.Hour.ToString().PadLeft(2, '0');
                DateTimeNow += DateTime.Now.Minute.ToString().PadLeft(2, '0');
                DateTimeNow += DateTime.Now.Second.ToString().PadLeft(2, '0');
            }

            return DateTimeNow;
        }

        /// <summary>
        /// Terminal callback. It appends the text to a monthly file in the working directory; a
        /// file error is reported but the receipt is still recorded. Text is stored before the type
        /// and the signal, so a woken waiter sees the new text.
        /// </summary>
        private void PrintGenericReceipt(string ReceiptData)
        {
            try
            {
                System.IO.File.AppendAllText("GenericPrintRequests_" + DateTimeNow(-1) + ".txt", ReceiptData);
            }
            catch (Exception ex) { OnErrors("PrintGenericReceipt", ex.Message); }

            m_LastGenericReceipt = ReceiptData;
            m_LastReceiptType = ReceiptTypeEvent.Generic;
            m_ReceiptEvent.Set();
        }

        /// <summary>
        /// Signals the transaction-finished event, as TransactionFinishedEvent does.
        /// </summary>
        private void TransactionFinished(byte StatusCode, int Result, string TransactionReceiverAN) 
        {
            m_TransactionFinishEvent.Set();
        }

        /// <summary>
        /// Writes into m_BonusInformation, so the object must exist while this handler is
        /// subscribed; case 7 creates it before subscribing. The PAN is stored before the event is
        /// set, so WaitForBonus can check it.
        /// </summary>
        private void BonusInformationReaden(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity)
        {
            m_BonusInformation.PAN = PAN;
            m_BonusInformation.BonusType = BonusType;
            m_BonusInformation.SettlementInfo = SettlementInfo;
            m_BonusInformation.CustomerSegment = CustomerSegment;
            m_BonusInformation.Validity = Validity;

            m_BonusInformationEvent.Set();
        }

        /// <summary>
        /// ReceiptType 0 is the merchant copy, which is stored without signalling. Any other value
        /// is the customer copy, which sets the Transaction type and signals. A merchant copy
        /// therefore appears in ReceiptHandler's reply only if it arrives before the customer copy.
        /// </summary>
        private void PrintTransactionReceipt(int ReceiptType, string ReceiptData)
        {
            if (ReceiptType == 0) { m_LastMerchantReceipt = ReceiptData; }
            else
            {
                m_LastCustomerReceipt = ReceiptData;
                m_LastReceiptType = ReceiptTypeEvent.Transaction;
                m_ReceiptEvent.Set();
            }
        }

        /// <summary>
        /// Same pattern as PrintGenericReceipt, appending to a monthly TransmissionReceipt file.
        /// </summary>
        private void PrintTransmissionReceipt(string ReceiptData)
        {
            try
            {
                System.IO.File.AppendAllText("TransmissionReceipt_" + DateTimeNow(1) + ".txt", ReceiptData);
            }
            catch (Exception ex) { OnErrors("PrintTransmissionReceipt", ex.Message); }

            m_LastTransmissionReceipt = ReceiptData;
            m_LastReceiptType = ReceiptTypeEvent.Transmission;
            m_ReceiptEvent.Set();
        }

        /// <summary>
        /// Waits up to 30 s. Because an idle state change also sets the event, the result is true
        /// only if a non-empty PAN was stored.
        /// </summary>
        private bool WaitForBonus()
        {
            if (!m_BonusInformationEvent.WaitOne(30000, false)) { return false; }

            if (m_BonusInformation.PAN != "" && m_BonusInformation.PAN != null) { return true; }
            return false;
        }

        /// <summary>
        /// True if any receipt callback signalled within 5 s.
        /// </summary>
        private bool WaitForReceiptEvent()
        {
            if (m_ReceiptEvent.WaitOne(5000, false))
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Events
        void TransactionFinishedEvent(byte StatusCode, int Result, string TransactionReceiverAN)
        {
            m_TransactionFinishEvent.Set();
        }

        /// <summary>
        /// Only the IDLE state acts. It releases both the idle wait and the bonus wait, so a bonus
        /// read that ends without card data does not hang for the full 30 s.
        /// </summary>
        void TerminalStateChanged(int TerminalState)
        {
            if (TerminalState == (int)EMVLumo.TerminalStatuses.IDLE)
            {
                m_TerminalInIdleStateEvent.Set();
                m_BonusInformationEvent.Set();
            }
        }
        #endregion

        #region Init and remove events
        /// <summary>
        /// Each Init method is paired with its Remove method within the same request. Removing a
        /// new delegate with the same target and method detaches the one added earlier; calling
        /// Init twice would deliver each callback twice.
        /// </summary>
        void InitTransactionFinishedEvent()
        {
            m_Lumo.OnTransactionFinished += new fi.zenleren.EMVLumoEvents.TransactionFinishedHandler(TransactionFinishedEvent);
        }
        
        void RemoveTransactionFinishedEvent()
        {
            m_Lumo.OnTransactionFinished -= new fi.zenleren.EMVLumoEvents.TransactionFinishedHandler(TransactionFinishedEvent);
        }

        void InitTerminalInIdleStateEvent()
        {
            m_Lumo.OnTerminalStateChanged += new EMVLumoEvents.TerminalStateChangedHandler(TerminalStateChanged);
        }
        
        void RemoveTerminalInIdleStateEvent()
        {
            m_Lumo.OnTerminalStateChanged -= new EMVLumoEvents.TerminalStateChangedHandler(TerminalStateChanged);
        }

        private void InitBonusEvent()
        {
            m_Lumo.OnBonusInformationReaden += new BonusInformationReadenHandler(BonusInformationReaden);
        }

        private void RemoveBonusEvent()
        {
            m_Lumo.OnBonusInformationReaden -= new BonusInformationReadenHandler(BonusInformationReaden);
        }

        /// <summary>
        /// Subscribes all three receipt callbacks, which share m_ReceiptEvent and
        /// m_LastReceiptType.
        /// </summary>
        private void InitReceiptEvents()
        {
            m_Lumo.OnPrintTransactionReceipt += new TransactionReceiptHandler(PrintTransactionReceipt);
            m_Lumo.OnPrintTransmissionReceipt += new TransmissionReceiptHandler(PrintTransmissionReceipt);
            m_Lumo.OnPrintGenericReceipt += new GenericPrintHandler(PrintGenericReceipt);
        }
        
        void RemoveReceiptEvents()
        {
            m_Lumo.OnPrintTransactionReceipt -= new TransactionReceiptHandler(PrintTransactionReceipt);
            m_Lumo.OnPrintTransmissionReceipt -= new TransmissionReceiptHandler(PrintTransmissionReceipt);
            m_Lumo.OnPrintGenericReceipt -= new GenericPrintHandler(PrintGenericReceipt);

        }
        #endregion

        /// <summary>
        /// Clears the cached receipts and the receipt type and resets the event, so only receipts
        /// produced for this request count. It subscribes the callbacks, asks the terminal for
        /// merchant info or the last transaction receipt, and waits up to 5 s for the first receipt
        /// signal. It then appends content by receipt type and closes the envelope; the caller
        /// sends the result.
        /// </summary>
        private void ReceiptHandler(bool MerchantInfo, ref string returnData)
        {
            m_LastCustomerReceipt = "";
            m_LastGenericReceipt = "";
            m_LastMerchantReceipt = "";
            m_LastTransmissionReceipt = "";
            m_LastReceiptType = ReceiptTypeEvent.None;
            m_ReceiptEvent.Reset();
            
            InitReceiptEvents();

            if(MerchantInfo)
            {
                m_Lumo.PrintMerchantInfo();
            }
            else
            {
                m_Lumo.GetTransactionReceipt();
            }

            if(WaitForReceiptEvent())
            {
                if (m_LastReceiptType == ReceiptTypeEvent.Transmission)
                {
                    returnData += "<Transmission>" + m_LastTransmissionReceipt + "</Transmission>";
                }
                else if (m_LastReceiptType == ReceiptTypeEvent.Generic)
                {
                    returnData += "<Generic>" + m_LastGenericReceipt + "</Generic>";
                }
                else if (m_LastReceiptType == ReceiptTypeEvent.Transaction)
                {
                    returnData += "<Customer>" + m_LastCustomerReceipt + "</Customer>";
                    returnData += "<Merchant>" + m_LastMerchantReceipt + "</Merchant>";
                }
                else
                {
                    // Reached when the event was signalled but no receipt type was recorded.
                    returnData += "<Error>Failed to get any receipt</Error>";
                }
            }
            else
            {
                returnData += "<Error>Failed to get receipt</Error>";
            }

            returnData += "</EmvCard>";
            RemoveReceiptEvents();
        }
    }
}
