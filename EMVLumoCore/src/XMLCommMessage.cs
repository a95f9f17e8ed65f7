/*
 * Serializes results, errors and event notifications into small XML messages held in memory, then
 * hands them out as a string. Every public method writes one complete document into the shared
 * writer: an XML declaration, a root EMVLumo element in a fixed namespace, an element named after
 * the call or event, and child elements carrying the values. Most getters and commands pass
 * through the private NormalMethodCall overloads, which turn the value into text and wrap it in a
 * Result element. Event-style methods such as TransactionStateChanged build their own list of
 * children. ToString flushes the writer and decodes whatever bytes the stream holds at that
 * moment.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections;
using System.IO;
using fi.zenleren;

namespace fi.zenleren
{
	/// <summary>
	/// Nothing in this class resets, rewinds or disposes the stream. Every byte written since
	/// construction therefore remains part of each later ToString result.
	/// </summary>
	internal class XMLCommMessage
	{
		/// <summary>
		/// Backing store for the message bytes. It grows as the writer emits data, and its Length,
		/// not the size of its internal buffer, marks where the written data ends.
		/// </summary>
		private MemoryStream m_stream;
		/// <summary>
		/// Writes into m_stream with UTF-8 encoding, so the declaration written by
		/// WriteStartDocument names utf-8. Its output passes through a buffered stream writer,
		/// which is why ToString flushes before reading the stream.
		/// </summary>
		private XmlTextWriter m_writer;
		/// <summary>
		/// Declared as the default namespace on every root element. Child elements are written
		/// without a namespace of their own, so they carry no xmlns attribute and fall inside this
		/// default namespace.
		/// </summary>
		private static string m_NAMESPACE = "http://www.paymentterminal.example/EMVLumo";

		/// <summary>
		/// The writer is bound to this stream for the object's whole life, so one instance writes
		/// into one buffer only.
		/// </summary>
		public XMLCommMessage()
		{
			m_stream = new MemoryStream();
			m_writer = new XmlTextWriter(m_stream, System.Text.Encoding.UTF8);
		}

		/// <summary>
		/// Public entry for boolean results. Convert.ToString turns true into "True" and false into
		/// "False", and that text becomes the content of the Result element.
		/// </summary>
		public void NormalMethodCall(string MethodName, System.Boolean Result)
		{
			this.NormalMethodCall(MethodName, System.Convert.ToString(Result));
		}

		/// <summary>
		/// Public entry for integer results. For example, 250 becomes the text "250" inside Result.
		/// </summary>
		public void NormalMethodCall(string MethodName, System.Int32 Value)
		{
			this.NormalMethodCall(MethodName, System.Convert.ToString(Value));
		}

		/// <summary>
		/// Core of the result messages. For MethodName "GetAmount" and Result "100", it writes the
		/// declaration, then an EMVLumo root carrying the namespace, containing GetAmount,
		/// containing Result with the text 100. MethodName becomes an element name exactly as
		/// given, so it has to be a valid XML name. Each start call is closed by an end call in
		/// reverse order, so a change to the nesting must keep the WriteEndElement calls paired.
		/// </summary>
		private void NormalMethodCall(string MethodName, string Result)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement(MethodName);
			m_writer.WriteStartElement("Result");
			m_writer.WriteString(Result);
			m_writer.WriteEndElement(); // Result
			m_writer.WriteEndElement(); // MethodName
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// Failure counterpart of the result messages. The envelope is the same, but Result is
		/// always the text "False", and an Error element written after it carries Errorname.
		/// </summary>
		public void ErrorResult(string MethodName, string Errorname)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement(MethodName);

			m_writer.WriteStartElement("Result");
			// Convert.ToString(false) yields "False", the same text a false boolean result
			// produces through NormalMethodCall. Success and failure messages therefore share one
			// Result format.
			m_writer.WriteString(System.Convert.ToString(false));
			m_writer.WriteEndElement(); // Result

			m_writer.WriteStartElement("Error");
			m_writer.WriteString(Errorname);
			m_writer.WriteEndElement(); // Error

			m_writer.WriteEndElement(); // MethodName
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// Variant with no Result child: the method element is written with no content under the
		/// root. IsAlive is the method in this class that uses it.
		/// </summary>
		private void NormalMethodCall(string MethodName)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement(MethodName);
			m_writer.WriteEndElement(); // MethodName
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

        /// <summary>
        /// Each hashtable entry becomes one child of Result, with the key as the element name and
        /// the value as text. Keys must be strings; values are written with Convert.ToString, so the
        /// int amounts work too. Hashtable order is not defined, so the children can come out in
        /// any order. An empty table gives an empty Result.
        /// </summary>
        private void NormalMethodCall(string MethodName, Hashtable Result)
        {
            m_writer.WriteStartDocument();
            m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
            m_writer.WriteStartElement(MethodName);
            m_writer.WriteStartElement("Result");

            // A key that is not a string makes the cast below throw InvalidCastException partway
            // through. By then the envelope and Result start tags are already in the stream.
            foreach (DictionaryEntry entry in Result)
            {
                m_writer.WriteStartElement((string)entry.Key);
                // Convert.ToString on a null object returns an empty string, so a null value
                // produces an empty element rather than an error.
                m_writer.WriteString(System.Convert.ToString(entry.Value));
                m_writer.WriteEndElement(); // individual item
            }

            m_writer.WriteEndElement(); // Result
            m_writer.WriteEndElement(); // MethodName
            m_writer.WriteEndElement();  // EMVLumo
            m_writer.WriteEndDocument();
        }

		/// <summary>
		/// The element written here is ReceiptLayout, without the Get prefix used by the other
		/// getters, so anything matching on element names has to expect that name.
		/// </summary>
		public void GetReceiptLayout(Int32 Result)
		{
			this.NormalMethodCall("ReceiptLayout", System.Convert.ToString(Result));
		}

		/// <summary>
		/// The int is converted before the call, so it goes straight to the private string
		/// overload. GetAmountOther, GetTipAmount and the other Int32 getters below follow the same
		/// pattern.
		/// </summary>
		public void GetAmount(Int32 Result)
		{
			this.NormalMethodCall("GetAmount", System.Convert.ToString(Result));
		}

        /// <summary>
        /// Routes to the Hashtable overload, so each table entry becomes its own child element of
        /// Result. The order of those children follows hashtable enumeration.
        /// </summary>
        public void GetMultiCurrencyAmount(Hashtable MultiCurrencyAmount)
        {
            this.NormalMethodCall("GetMultiCurrencyAmount", MultiCurrencyAmount);
        }
		/// <summary>
		/// Same shape as GetMultiCurrencyAmount, under a different element name.
		/// </summary>
		public void GetMultiCurrencyAmountOther(Hashtable MultiCurrencyAmountOther)
		{
			this.NormalMethodCall("GetMultiCurrencyAmountOther", MultiCurrencyAmountOther);
		}
		public void GetAmountOther(Int32 Result)
		{
			this.NormalMethodCall("GetAmountOther", System.Convert.ToString(Result));
		}

		public void GetTipAmount(Int32 Result)
		{
			this.NormalMethodCall("GetTipAmount", System.Convert.ToString(Result));
		}
		
		/// <summary>
		/// String results are passed through unchanged. The writer escapes characters such as &lt;
		/// and &amp; when it writes the text node.
		/// </summary>
		public void GetArchiveID(String Result)
		{
			this.NormalMethodCall("GetArchiveID", Result);
		}

		public void GetIssuerCountryCode(Int32 Result)
		{
			this.NormalMethodCall("GetIssuerCountryCode", System.Convert.ToString(Result));
		}

		/// <summary>
		/// This takes a string, while BluetoothGetDevicesInRange further down takes an Int32. The
		/// two write different element names.
		/// </summary>
		public void GetBluetoothDevicesInRange(String Result)
		{
			this.NormalMethodCall("GetBluetoothDevicesInRange", Result);
		}
		
		public void GetCardEntryMode(Int32 Result)
		{
			this.NormalMethodCall("GetCardEntryMode", System.Convert.ToString(Result));
		}

		public void GetCommunicationPortname(string Result)
		{
			this.NormalMethodCall("GetCommunicationPortname", Result);
		}

		public void GetDataStoragePath(string Result)
		{
			this.NormalMethodCall("GetDataStoragePath", Result);
		}

		public void GetDeviceInfo(string Result)
		{
			this.NormalMethodCall("GetDeviceInfo", Result);
		}

		public void GetFailureInfo(String Result)
		{
			this.NormalMethodCall("GetFailureInfo", Result);
		}

		/// <summary>
		/// Boolean getters from here on convert with Convert.ToString, producing "True" or "False"
		/// in Result.
		/// </summary>
		public void GetOnlineAvailable(System.Boolean Result)
		{
			this.NormalMethodCall("GetOnlineAvailable", System.Convert.ToString(Result));		
		}

		public void GetForceOnlineAuthorization(System.Boolean Result)
		{
			this.NormalMethodCall("GetForceOnlineAuthorization", System.Convert.ToString(Result));		
		}

		public void GetHTTPProxyAuthentication(System.Boolean Result)
		{
			this.NormalMethodCall("GetHTTPProxyAuthentication", System.Convert.ToString(Result));		
		}

		public void GetMenuState(System.Boolean Result)
		{
			this.NormalMethodCall("GetMenuState", System.Convert.ToString(Result));		
		}
	
		public void GetMerchantInformationOnReceipt(System.Boolean Result)
		{
			this.NormalMethodCall("GetMerchantInformationOnReceipt", System.Convert.ToString(Result));		
		}
		
		public void GetMerchantInformationOnMerchantReceipt(System.Boolean Result)
		{
			this.NormalMethodCall("GetMerchantInformationOnMerchantReceipt", System.Convert.ToString(Result));		
		}

		public void GetMerchantInformationOnCustomerReceipt(System.Boolean Result)
		{
			this.NormalMethodCall("GetMerchantInformationOnCustomerReceipt", System.Convert.ToString(Result));		
		}

		/// <summary>
		/// Result is already a string, so Convert.ToString returns it unchanged. The output matches
		/// that of the plain string getters.
		/// </summary>
		public void GetPAN(String Result)
		{
			this.NormalMethodCall("GetPAN", System.Convert.ToString(Result));		
		}
		
		public void GetReceiptCustomer(string Result)
		{
			this.NormalMethodCall("GetReceiptCustomer", Result);		
		}

		public void GetReceiptGeneral(string Result)
		{
			this.NormalMethodCall("GetReceiptGeneral", Result);		
		}

		public void GetReceiptMerchant(string Result)
		{
			this.NormalMethodCall("GetReceiptMerchant", Result);		
		}

		public void GetReceiptTransmission(string Result)
		{
			this.NormalMethodCall("GetReceiptTransmission", Result);		
		}

		public void GetTerminalDeviceType(Int32 Result)
		{
			this.NormalMethodCall("GetTerminalDeviceType", System.Convert.ToString(Result));		
		}

		public void GetTerminalState(Int32 Result)
		{
			this.NormalMethodCall("GetTerminalState", System.Convert.ToString(Result));		
		}

		public void GetTransactionReceiverAN(string Result)
		{
			this.NormalMethodCall("GetTransactionReceiverAN", Result);		
		}

		public void GetTransactionResult(Int32 Result)
		{
			this.NormalMethodCall("GetTransactionResult", System.Convert.ToString(Result));		
		}

		/// <summary>
		/// bool.ToString gives the same "True"/"False" text as the Convert.ToString used elsewhere,
		/// so the output format is the same as for the other boolean getters.
		/// </summary>
		public void GetCheckIdentity(bool Result)
		{
			this.NormalMethodCall("GetCheckIdentity", Result.ToString());		
		}

		public void GetQuasiCashTerminal(System.Boolean Result)
		{
			this.NormalMethodCall("GetQuasiCashTerminal", System.Convert.ToString(Result));		
		}

		public void GetTransactionType(Int32 Result)
		{
			this.NormalMethodCall("GetTransactionType", System.Convert.ToString(Result));		
		}

		public void GetBonusTransactionType(Int32 Result)
		{
			this.NormalMethodCall("GetBonusTransactionType", System.Convert.ToString(Result));		
		}
		
		public void GetUILanguageID(String Result)
		{
			this.NormalMethodCall("GetUILanguageID", Result);		
		}

		public void GetTrack2Data(string Result)
		{
			this.NormalMethodCall("GetTrack2Data", Result);		
		}

		public void GetTCPDisconnect(bool Result)
		{
			this.NormalMethodCall("GetTCPDisconnect", System.Convert.ToString(Result));
		}

		public void GetCheckReceiptSignature(System.Boolean Result)
		{
			this.NormalMethodCall("GetCheckReceiptSignature", System.Convert.ToString(Result));		
		}

		/// <summary>
		/// Command acknowledgements from here on are boolean results, wrapped the same way as the
		/// getters, each under its own method-named element.
		/// </summary>
		public void InitializeSystem(System.Boolean Result)
		{
			this.NormalMethodCall("InitializeSystem", System.Convert.ToString(Result));		
		}

		public void StartTransaction(System.Boolean Result)
		{
			this.NormalMethodCall("StartTransaction", System.Convert.ToString(Result));		
		}

		public void CancelTransaction(System.Boolean Result)
		{
			this.NormalMethodCall("CancelTransaction", System.Convert.ToString(Result));		
		}
		public void SendTransactionsBatch(System.Boolean Result)
		{
			this.NormalMethodCall("SendTransactionsBatch", System.Convert.ToString(Result));		
		}

		public void FleetcardPINVerification(System.Boolean Result)
		{
			this.NormalMethodCall("FleetcardPINVerification", System.Convert.ToString(Result));		
		}

		public void OpenConnection(System.Boolean Result)
		{
			this.NormalMethodCall("OpenConnection", System.Convert.ToString(Result));		
		}

		public void MakeTransaction(System.Boolean Result)
		{
			this.NormalMethodCall("MakeTransaction", System.Convert.ToString(Result));		
		}

		public void StartMultiCurrencyTransaction(System.Boolean Result)
		{
			this.NormalMethodCall("StartMultiCurrencyTransaction", System.Convert.ToString(Result));		
		}
		public void MakeMultiCurrencyTransaction(System.Boolean Result)
		{
			this.NormalMethodCall("MakeMultiCurrencyTransaction", System.Convert.ToString(Result));		
		}
		public void PrepareTransaction(System.Boolean Result)
		{
			this.NormalMethodCall("PrepareTransaction", System.Convert.ToString(Result));		
		}

		public void CloseConnection(System.Boolean Result)
		{
			this.NormalMethodCall("CloseConnection", System.Convert.ToString(Result));		
		}

		public void BluetoothPairRequest(System.Boolean Result)
		{
			this.NormalMethodCall("BluetoothPairRequest", System.Convert.ToString(Result));		
		}

		/// <summary>
		/// Unlike GetBluetoothDevicesInRange, this reports an Int32, written as decimal text.
		/// </summary>
		public void BluetoothGetDevicesInRange(Int32 Result)
		{
			this.NormalMethodCall("BluetoothGetDevicesInRange", System.Convert.ToString(Result));		
		}

		public void EnableDisableMenu(System.Boolean Result)
		{
			this.NormalMethodCall("EnableDisableMenu", System.Convert.ToString(Result));		
		}

		public void LoadParameters(System.Boolean Result)
		{
			this.NormalMethodCall("LoadParameters", System.Convert.ToString(Result));		
		}

		public void DoDisplay(System.Boolean Result)
		{
			this.NormalMethodCall("DoDisplay", System.Convert.ToString(Result));		
		}

		public void SetDefaultLanguage(System.Boolean Result)
		{
			this.NormalMethodCall("SetDefaultLanguage", System.Convert.ToString(Result));		
		}

		public void GetPreviousReceipts(String Result)
		{
			this.NormalMethodCall("GetPreviousReceipts", Result);		
		}

		public void PrintPreviousReceipt(System.Boolean Result)
		{
			this.NormalMethodCall("PrintPreviousReceipt", System.Convert.ToString(Result));		
		}

		public void PrintMerchantInfo(System.Boolean Result)
		{
			this.NormalMethodCall("PrintMerchantInfo", System.Convert.ToString(Result));		
		}

		public void ReadBonusInformation(System.Boolean Result)
		{
			this.NormalMethodCall("ReadBonusInformation", System.Convert.ToString(Result));		
		}

		public void CancelReadMagStripe(System.Boolean Result)
		{
			this.NormalMethodCall("CancelReadMagStripe", System.Convert.ToString(Result));		
		}
		
		public void CancelReadBonusInformation(System.Boolean Result)
		{
			this.NormalMethodCall("CancelReadBonusInformation", System.Convert.ToString(Result));		
		}

		public void DoDisplayMenu(System.Boolean Result)
		{
			this.NormalMethodCall("DoDisplayMenu", System.Convert.ToString(Result));		
		}

		public void DoPrint(System.Boolean Result)
		{
			this.NormalMethodCall("DoPrint", System.Convert.ToString(Result));		
		}

		/// <summary>
		/// Uses the overload without a Result, so the message is only an empty IsAlive element
		/// inside the root.
		/// </summary>
		public void IsAlive()
		{
			this.NormalMethodCall("IsAlive");		
		}

		public void GetButton(System.Boolean Result)
		{
			this.NormalMethodCall("GetButton", System.Convert.ToString(Result));		
		}

		public void GetNumberInput(System.Boolean Result)
		{
			this.NormalMethodCall("GetNumberInput", System.Convert.ToString(Result));		
		}

		public void GetAmountInput(System.Boolean Result)
		{
			this.NormalMethodCall("GetAmountInput", System.Convert.ToString(Result));		
		}

		public void CheckUpdate(System.Boolean Result)
		{
			this.NormalMethodCall("CheckUpdate", System.Convert.ToString(Result));		
		}

		public void ReadMagStripe(System.Boolean Result)
		{
			this.NormalMethodCall("ReadMagStripe", System.Convert.ToString(Result));		
		}

		/// <summary>
		/// Status notification with two children, StatusCode followed by StatusInfo, instead of a
		/// Result. The Int64 and Int32 overloads write identical structure and differ only in the
		/// range of the code. For example, 5000000000 fits only this overload.
		/// </summary>
		public void StatusUpdate(System.Int64 StatusCode, string StatusInfo)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE); 
			m_writer.WriteStartElement("StatusUpdate");

			m_writer.WriteStartElement("StatusCode");
			m_writer.WriteString(System.Convert.ToString(StatusCode));
			m_writer.WriteEndElement(); // StatusCode
			
			m_writer.WriteStartElement("StatusInfo");
			m_writer.WriteString(StatusInfo);
			m_writer.WriteEndElement(); // StatusInfo

			m_writer.WriteEndElement(); // StatusUpdate	
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// An int argument binds here by overload resolution. For the same number, the output is
		/// identical to the Int64 version.
		/// </summary>
		public void StatusUpdate(System.Int32 StatusCode, string StatusInfo)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("StatusUpdate");

			m_writer.WriteStartElement("StatusCode");
			m_writer.WriteString(System.Convert.ToString(StatusCode));
			m_writer.WriteEndElement(); // StatusCode
			
			m_writer.WriteStartElement("StatusInfo");
			m_writer.WriteString(StatusInfo);
			m_writer.WriteEndElement(); // StatusInfo

			m_writer.WriteEndElement(); // StatusUpdate	
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// The element is VisualIdentification, even though the method name ends in Request, and
		/// CardName is its only child.
		/// </summary>
		public void VisualIdentificationRequest(string CardName)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("VisualIdentification");

			m_writer.WriteStartElement("CardName");
			m_writer.WriteString(CardName);
			m_writer.WriteEndElement(); // CardName

			m_writer.WriteEndElement(); // VisualIdentification
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}
		/// <summary>
		/// All four values are strings, written in the fixed order MerchantID, PAN, Amount,
		/// PhoneNumber. Amount is written exactly as passed, with no numeric formatting here.
		/// </summary>
		public void ManualAuthorization(string MerchantID, string PAN, string Amount, string PhoneNumber)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("ManualAuthorization");

			m_writer.WriteStartElement("MerchantID");
			m_writer.WriteString(MerchantID);
			m_writer.WriteEndElement(); // MerchantID
			
			m_writer.WriteStartElement("PAN");
			m_writer.WriteString(PAN);
			m_writer.WriteEndElement(); // PAN

			m_writer.WriteStartElement("Amount");
			m_writer.WriteString(Amount);
			m_writer.WriteEndElement(); // Amount

			m_writer.WriteStartElement("PhoneNumber");
			m_writer.WriteString(PhoneNumber);
			m_writer.WriteEndElement(); // PhoneNumber

			m_writer.WriteEndElement(); // ManualAuthorization	
			m_writer.WriteEndElement(); // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// The element name repeats the method name. BonusType is the only numeric field and goes
		/// out as decimal text. The children follow the order PAN, BonusType, SettlementInfo,
		/// CustomerSegment, Validity.
		/// </summary>
		public void BonusInformationReaden(string PAN, System.Int32 BonusType, string SettlementInfo, string CustomerSegment, string Validity)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("BonusInformationReaden");

			m_writer.WriteStartElement("PAN");
			m_writer.WriteString(PAN);
			m_writer.WriteEndElement(); // PAN

			m_writer.WriteStartElement("BonusType");
			m_writer.WriteString(System.Convert.ToString(BonusType));
			m_writer.WriteEndElement(); // BonusType

			m_writer.WriteStartElement("SettlementInfo");
			m_writer.WriteString(SettlementInfo);
			m_writer.WriteEndElement(); //SettlementInfo

			m_writer.WriteStartElement("CustomerSegment");
			m_writer.WriteString(CustomerSegment);
			m_writer.WriteEndElement(); //CustomerSegment

			m_writer.WriteStartElement("Validity");
			m_writer.WriteString(Validity);
			m_writer.WriteEndElement(); //Validity

			m_writer.WriteEndElement(); // BonusInformationReaden
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// The element names differ in casing from the parameters: track2 is written as Track2,
		/// cardname as Cardname, and the two ints as PinResponse and PinTries in decimal text.
		/// </summary>
		public void FleetcardPinVerificationDone(string track2, string cardname, int pinresponse, int pintries)
		{
			m_writer.WriteStartDocument();
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("FleetcardPinVerificationDone");

			m_writer.WriteStartElement("Track2");
			m_writer.WriteString(track2);
			m_writer.WriteEndElement();

			m_writer.WriteStartElement("Cardname");
			m_writer.WriteString(cardname);
			m_writer.WriteEndElement();

			m_writer.WriteStartElement("PinResponse");
			m_writer.WriteString(System.Convert.ToString(pinresponse));
			m_writer.WriteEndElement();

			m_writer.WriteStartElement("PinTries");
			m_writer.WriteString(System.Convert.ToString(pintries));
			m_writer.WriteEndElement();

			m_writer.WriteEndElement(); // FleetcardPinVerificationDone
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// Same shape as a string result message, but written directly rather than through
		/// NormalMethodCall, under the element GotInput.
		/// </summary>
		public void GotInput(string Result)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE); 
			m_writer.WriteStartElement("GotInput");
			
			m_writer.WriteStartElement("Result");
			m_writer.WriteString(Result);
			m_writer.WriteEndElement(); // Result
			
			m_writer.WriteEndElement(); // GotInput	
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// ActionCode goes out as decimal text, followed by Instructions and then Question, both as
		/// given.
		/// </summary>
		public void HotCardAction(System.Int32 ActionCode, string Instructions, string Question)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE); 
			m_writer.WriteStartElement("HotCardAction");
			
			m_writer.WriteStartElement("ActionCode");
			m_writer.WriteString(System.Convert.ToString(ActionCode));
			m_writer.WriteEndElement(); // ActionCode

			m_writer.WriteStartElement("Instructions");
			m_writer.WriteString(Instructions);
			m_writer.WriteEndElement(); // Instructions

			m_writer.WriteStartElement("Question");
			m_writer.WriteString(Question);
			m_writer.WriteEndElement(); // Question

			m_writer.WriteEndElement(); // HotCardAction	
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}


		/// <summary>
		/// CheckSignature, CheckIdentity, RefundRequest, IsCardPresent and BypassPINRequest each
		/// write only an empty element of that name under the root. This is the same structure that
		/// NormalMethodCall(string) produces.
		/// </summary>
		public void CheckSignature()
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE); 
			m_writer.WriteStartElement("CheckSignature");
			
			m_writer.WriteEndElement(); // CheckSignature
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// Writes an empty CheckIdentity element. GetCheckIdentity above writes a different
		/// element, one that carries a boolean Result.
		/// </summary>
		public void CheckIdentity()
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE); 
			m_writer.WriteStartElement("CheckIdentity");
			
			m_writer.WriteEndElement(); // CheckIdentity
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		public void RefundRequest()
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE); 
			m_writer.WriteStartElement("RefundRequest");
			
			m_writer.WriteEndElement(); // RefundRequest
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		public void IsCardPresent()
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE); 
			m_writer.WriteStartElement("IsCardPresent");
			
			m_writer.WriteEndElement(); // IsCardPresent
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		public void BypassPINRequest()
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE); 
			m_writer.WriteStartElement("BypassPINRequest");
			
			m_writer.WriteEndElement(); // BypassPINRequest	
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// ReceiptData goes into a single text node. The writer escapes characters such as &lt; and
		/// &amp;, so receipt text containing them still yields well-formed XML.
		/// </summary>
		public void PrintGenericReceipt(string ReceiptData)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("PrintGenericReceipt");

			m_writer.WriteStartElement("ReceiptData");
			m_writer.WriteString(ReceiptData);
			m_writer.WriteEndElement(); // ReceiptData

			m_writer.WriteEndElement(); // PrintGenericReceipt
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// ReceiptType is written as decimal text before ReceiptData; for example, 2 becomes "2".
		/// </summary>
		public void PrintTransactionReceipt(Int32 ReceiptType, string ReceiptData)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("PrintTransactionReceipt");

			m_writer.WriteStartElement("ReceiptType");
			m_writer.WriteString(System.Convert.ToString(ReceiptType));
			m_writer.WriteEndElement(); // ReceiptType
			
			m_writer.WriteStartElement("ReceiptData");
			m_writer.WriteString(ReceiptData);
			m_writer.WriteEndElement(); // ReceiptData

			m_writer.WriteEndElement(); // PrintTransactionReceipt
			m_writer.WriteEndElement(); // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// Same single-child layout as PrintGenericReceipt, under the element
		/// PrintTransmissionReceipt.
		/// </summary>
		public void PrintTransmissionReceipt(string ReceiptData)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("PrintTransmissionReceipt");

			m_writer.WriteStartElement("ReceiptData");
			m_writer.WriteString(ReceiptData);
			m_writer.WriteEndElement(); // ReceiptData
			
			m_writer.WriteEndElement(); // PrintTransmissionReceipt	
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// The element written is MgStripeRead, not MagStripeRead, with Track2 as its only child,
		/// so a parser has to match that exact spelling.
		/// </summary>
		public void MagStripeRead(string Track2)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE); 
			m_writer.WriteStartElement("MgStripeRead");

			m_writer.WriteStartElement("Track2");
			m_writer.WriteString(Track2);
			m_writer.WriteEndElement(); // Track2

			m_writer.WriteEndElement(); // MgStripeRead	
			m_writer.WriteEndElement(); // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// Transaction update with eleven children that are always present, in a fixed order,
		/// followed by up to three optional ones. Numeric and boolean arguments are converted to
		/// text. For example, Sum 1250 becomes "1250", CheckIdentity true becomes "True", and
		/// State, a byte, becomes its decimal value such as "3".
		/// </summary>
		public void TransactionStateChanged
			(
			System.Int32 TransactionType, 
			System.Int32 Sum, 
			string ArchiveID, 
			System.Int32 Result, 
			System.Int32 InputType, 
			string TVR, 
			string TSI, 
			System.Byte State, 
			string TransactionReceiverAN, 
			System.Boolean CheckIdentity, 
			System.Int32 IssuerCountryCode, 
			System.String TransactionSyncID,
			System.String PAN,
			System.String transactionCurrency
			)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("TransactionStateChanged");

			m_writer.WriteStartElement("TransactionType");
			m_writer.WriteString(System.Convert.ToString(TransactionType));
			m_writer.WriteEndElement(); // TransactionType

			m_writer.WriteStartElement("Sum");
			m_writer.WriteString(System.Convert.ToString(Sum));
			m_writer.WriteEndElement(); // Sum

			// ArchiveID, TVR, TSI and TransactionReceiverAN are strings written as given, without
			// conversion.
			m_writer.WriteStartElement("ArchiveID");
			m_writer.WriteString(ArchiveID);
			m_writer.WriteEndElement(); // ArchiveID

			m_writer.WriteStartElement("Result");
			m_writer.WriteString(System.Convert.ToString(Result));
			m_writer.WriteEndElement(); // Result

			m_writer.WriteStartElement("InputType");
			m_writer.WriteString(System.Convert.ToString(InputType));
			m_writer.WriteEndElement(); // InputType

			m_writer.WriteStartElement("TVR");
			m_writer.WriteString(TVR);
			m_writer.WriteEndElement(); // TVR

			m_writer.WriteStartElement("TSI");
			m_writer.WriteString(TSI);
			m_writer.WriteEndElement(); // TSI

			m_writer.WriteStartElement("State");
			m_writer.WriteString(System.Convert.ToString(State));
			m_writer.WriteEndElement(); // State

			m_writer.WriteStartElement("TransactionReceiverAN");
			m_writer.WriteString(TransactionReceiverAN);
			m_writer.WriteEndElement(); // TransactionReceiverAN

			m_writer.WriteStartElement("CheckIdentity");
			m_writer.WriteString(System.Convert.ToString(CheckIdentity));
			m_writer.WriteEndElement(); // CheckIdentity

			m_writer.WriteStartElement("IssuerCountryCode");
			m_writer.WriteString(System.Convert.ToString(IssuerCountryCode));
			m_writer.WriteEndElement(); // IssuerCountryCode
			
			// Only an exact empty string drops the element. A null is not equal to "", so a null
			// argument still gets an element written. When present, the optional elements keep the
			// order TransactionSyncID, PAN, TransactionCurrency.
			if (TransactionSyncID != "")
			{
				m_writer.WriteStartElement("TransactionSyncID");
				m_writer.WriteString(System.Convert.ToString(TransactionSyncID));
				m_writer.WriteEndElement(); // TransactionSyncID
			}
			
			if (PAN != "")
			{
				m_writer.WriteStartElement("PAN");
				m_writer.WriteString(PAN);
				m_writer.WriteEndElement(); // PAN
			}
			
			// The parameter is transactionCurrency, but the element is written as
			// TransactionCurrency.
			if (transactionCurrency != "")
			{
				m_writer.WriteStartElement("TransactionCurrency");
				m_writer.WriteString(transactionCurrency);
				m_writer.WriteEndElement(); // TransactionCurrency
			}

			m_writer.WriteEndElement(); // TransactionStateChanged	
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// StatusCode is a byte here, so it appears as decimal text between 0 and 255, followed by
		/// Result and TransactionReceiverAN.
		/// </summary>
		public void TransactionFinished
			(
			System.Byte StatusCode, 
			System.Int32 Result, 
			string TransactionReceiverAN
			)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("TransactionFinished");

			m_writer.WriteStartElement("StatusCode");
			m_writer.WriteString(System.Convert.ToString(StatusCode));
			m_writer.WriteEndElement(); // StatusCode

			m_writer.WriteStartElement("Result");
			m_writer.WriteString(System.Convert.ToString(Result));
			m_writer.WriteEndElement(); // Result

			m_writer.WriteStartElement("TransactionReceiverAN");
			m_writer.WriteString(TransactionReceiverAN);
			m_writer.WriteEndElement(); // TransactionReceiverAN

			m_writer.WriteEndElement(); // TransactionFinished
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// Single-child event; TerminalState is written as decimal text.
		/// </summary>
		public void TerminalStateChanged
			(
			System.Int32 TerminalState
			)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("TerminalStateChanged");

			m_writer.WriteStartElement("TerminalState");
			m_writer.WriteString(System.Convert.ToString(TerminalState));
			m_writer.WriteEndElement(); // TerminalState

			m_writer.WriteEndElement(); // TerminalStateChanged
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// The element name comes from the table itself: the ResponseType entry names the element,
		/// and every other entry becomes a child. For example, a table with ResponseType "Foo" and
		/// A = 1 gives a Foo element containing an A element with the text 1, under the root. Child
		/// order follows hashtable enumeration.
		/// </summary>
		public void SendResponse(Hashtable ht)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			// The ResponseType value is cast to string, so a value of any other type throws
			// InvalidCastException before any child is written.
			m_writer.WriteStartElement((string)ht["ResponseType"]);

            foreach (DictionaryEntry entry in ht)
            {
                // Skipping ResponseType keeps the name from also appearing as a child. Keys are
                // turned into text with ToString here, unlike the Hashtable overload of
                // NormalMethodCall, which casts them.
                if (entry.Key.ToString() != "ResponseType")
                {
                    m_writer.WriteStartElement(entry.Key.ToString());
                    // Values use ToString directly, so a null value throws NullReferenceException.
                    // NormalMethodCall(string, Hashtable) instead writes an empty element for a
                    // null value, through Convert.ToString.
                    m_writer.WriteString(entry.Value.ToString());
                    m_writer.WriteEndElement(); // individual item
                }
            }
            
			m_writer.WriteEndElement(); // ResponseType
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// The element is InvalidRequest, not InvalidMessage, and the text goes in a Message child.
		/// </summary>
		public void InvalidMessage(String message)
		{
			m_writer.WriteStartDocument(); 
			m_writer.WriteStartElement("EMVLumo", m_NAMESPACE);
			m_writer.WriteStartElement("InvalidRequest");

			m_writer.WriteStartElement("Message");
			m_writer.WriteString(message);
			m_writer.WriteEndElement(); // Message

			m_writer.WriteEndElement(); // InvalidRequest
			m_writer.WriteEndElement();  // EMVLumo
			m_writer.WriteEndDocument();
		}

		/// <summary>
		/// Flush first pushes the writer's buffered output into m_stream; without it, the string
		/// could miss the tail of the message.
		/// </summary>
		public override string ToString()
		{
			m_writer.Flush();
			UTF8Encoding encoder = new UTF8Encoding();
			// GetBuffer returns the whole internal array, which is usually larger than the data,
			// so only the first Length bytes are decoded. Convert.ToInt32 throws OverflowException
			// if Length ever exceeds int.MaxValue.
			byte[] buffer = m_stream.GetBuffer();
			Int32 length = Convert.ToInt32(m_stream.Length);
			return encoder.GetString(buffer,0,length);
		}
		/// <summary>
		/// Boolean result wrapper like those above: the value becomes "True" or "False" in Result.
		/// </summary>
		public void CreateBonusTransaction(System.Boolean Result)
		{
			this.NormalMethodCall("CreateBonusTransaction", System.Convert.ToString(Result));
		}
		public void GetDebitPurchaseOnly(System.Boolean Result)
		{
			this.NormalMethodCall("GetDebitPurchaseOnly", System.Convert.ToString(Result));
		}
		/// <summary>
		/// These text getters pass the string straight to NormalMethodCall, and each writes its own
		/// method-named element with the text in Result.
		/// </summary>
		public void GetPreBonusCardText(String Result)
		{
			this.NormalMethodCall("GetPreBonusCardText", Result);
		}
		public void GetPrePaycardText(String Result)
		{
			this.NormalMethodCall("GetPrePaycardText", Result);
		}
		public void GetBonusOKText(String Result)
		{
			this.NormalMethodCall("GetBonusOKText", Result);
		}
		public void GetBonusNOKText(String Result)
		{
			this.NormalMethodCall("GetBonusNOKText", Result);
		}
		public void GetFinalSumWithBonusCardText(String Result)
		{
			this.NormalMethodCall("GetFinalSumWithBonusCardText", Result);
		}
		public void GetFinalSumWithPaycardText(String Result)
		{
			this.NormalMethodCall("GetFinalSumWithPaycardText", Result);
		}
		
		/// <summary>
		/// The string goes into Result unchanged apart from XML escaping. Nothing here encodes or
		/// checks its contents.
		/// </summary>
		public void GetReceiptTransmissionTLV(String Result)
		{
			this.NormalMethodCall("GetReceiptTransmissionTLV", Result);
		}
	}
}
