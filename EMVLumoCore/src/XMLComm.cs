/*
 * Connects a TCP client that speaks XML to an EMVLumo payment API object, in both directions.
 * StartListen runs a receive loop: each text message gets a new EMVParser, which turns it into a
 * Hashtable, and the table goes in turn to CheckSetProperties, CheckGetProperties and
 * CheckMethods. Those handlers set or read properties on m_Lumo or call its methods, and send
 * XMLCommMessage replies through XMLCommTCP. The public callbacks push events to the client, and
 * those that need an answer pause the receive loop through SyncronousSendMode and read the reply
 * themselves in GetReturnValues. The shared m_Disconnect and KeepSocketOpen flags decide when the
 * connection is dropped, either after a reply or after the callback that ends a longer operation.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using fi.zenleren.EMVLumoUtil.Storage;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoEvents;

//Version 1.0.0.1
namespace fi.zenleren
{
	public class XMLComm
	{
		/// <summary>
		/// Every reply and event goes out through this server's Send. StartListen and
		/// GetReturnValues both read its Receive and treat an empty string as "nothing waiting
		/// yet".
		/// </summary>
		private XMLCommTCP m_Server;
		/// <summary>
		/// StartListen and GetReturnValues each replace this with a new parser for every message,
		/// so it holds only the most recent parse.
		/// </summary>
		private EMVParser m_parser;
		/// <summary>
		/// First half of the pause handshake. SyncronousSendMode(true) raises this flag and spins
		/// until StartListen clears it, which shows the loop is parked and no longer reading the
		/// socket.
		/// </summary>
		private bool m_StoppingCheckEvents = false;
		/// <summary>
		/// Second half of the pause handshake: SyncronousSendMode(false) sets it to release a
		/// parked StartListen, and the loop resets it to false as it leaves the wait.
		/// </summary>
		private bool m_ContinueCheckEvents = false;
		/// <summary>
		/// True while the listen thread is inside m_Lumo.MakeTransaction or
		/// MakeMultiCurrencyTransaction. StartListen clears it at the start of every round.
		/// </summary>
		private bool m_InSyncTransaction = false;
		private DataStorage m_Storage;
		private EMVLumo m_Lumo;
		private TxtLogger m_TxtLogger;
		/// <summary>
		/// Pending-receipt flags, set when the client asks for a receipt whose text is still empty.
		/// CheckGetProperties and TryGetValue send the receipt once m_Lumo has text for it, then
		/// clear the flag.
		/// </summary>
		private bool m_ResendCustomerReceipt;
		private bool m_ResendMerchantReceipt;

		#region HasError
		public event fi.zenleren.EMVLumoErrors.ErrorMessageEventHandler HasErrorMessage;
		/// <summary>
		/// Reports with source "XMLComm". With no subscriber, the text goes to Debugging.BreakHere
		/// with a prefix marking it as not handled.
		/// </summary>
		private void OnErrors(string functionName, string errorMessage)
		{
			if (HasErrorMessage != null)
			{
				HasErrorMessage("XMLComm", functionName, errorMessage);
			}
			else
			{
				Debugging.BreakHere("XMLComm", functionName, "[Event not handled] " + errorMessage);
			}
		}
		#endregion

		/// <summary>
		/// Close clears this, and StartListen then leaves at the top of its next round.
		/// </summary>
		private bool m_Running = true;
		/// <summary>
		/// Starts true, so the connection is dropped after a reply or after a session-ending
		/// callback. The client sets it with SetTCPDisconnect and reads it with GetTCPDisconnect,
		/// and MakeTransaction turns it off while its call runs.
		/// </summary>
		private bool m_Disconnect = true;

		/// <summary>
		/// Builds and starts the TCP server at once, before StartListen runs. The storage and
		/// logger are shared with that server, and m_Lumo is the object every request acts on.
		/// </summary>
		public XMLComm(ref DataStorage Storage, ref EMVLumo LumoAPI, int Port, int DisconnectTimeout, ref TxtLogger txtLogger)
		{
			m_Lumo = LumoAPI;
			m_Storage = Storage;
			m_TxtLogger = txtLogger;
			//listen and handle tcp-connection
			m_Server = new XMLCommTCP(ref m_Storage, Port, DisconnectTimeout, ref m_TxtLogger);
			m_Server.Start();
		}

		/// <summary>
		/// Leaves every field at its default, m_Server included. Only the Message* builders, which
		/// never touch the server, work on such an instance.
		/// </summary>
		public XMLComm()
		{

		}

		/// <summary>
		/// The Message* builders return the XML text of a status update and do not send it, leaving
		/// delivery to the caller.
		/// </summary>
		public string MessageLumoAgentState(int LumoAgentState)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.StatusUpdate(LumoAgentState, "LumoAgentState");
			return message.ToString();
		}

		public string MessageIdleMessageTime(long NoIdleMessageTime)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.StatusUpdate(NoIdleMessageTime, "IdleMessageTime");
			return message.ToString();
		}

		/// <summary>
		/// The handle count is read from a Process object taken at the moment of the call.
		/// </summary>
		public string MessageHandleCount()
		{
			XMLCommMessage message = new XMLCommMessage();
			Process currentProcess = Process.GetCurrentProcess();
			message.StatusUpdate(currentProcess.HandleCount, "HandleCount");
			return message.ToString();
		}

		public string MessageThreadCount()
		{
			XMLCommMessage message = new XMLCommMessage();
			Process currentProcess = Process.GetCurrentProcess();
			message.StatusUpdate(currentProcess.Threads.Count, "ThreadCount");
			return message.ToString();
		}

		/// <summary>
		/// The payload is DateTime.Now.Ticks: local time in 100-nanosecond units counted from the
		/// start of year 1.
		/// </summary>
		public string MessageIsAlive()
		{
			XMLCommMessage message = new XMLCommMessage();
			message.StatusUpdate(DateTime.Now.Ticks, "IsAlive");
			return message.ToString();
		}

		/// <summary>
		/// Only stops StartListen at the top of its next round. A loop parked in the pause wait
		/// does not check m_Running until SyncronousSendMode(false) releases it.
		/// </summary>
		public void Close()
		{
			m_Running = false;
			//close tcp-connection
			m_Server.Close();
		}

		/// <summary>
		/// With true, the caller spins until the listen loop clears m_StoppingCheckEvents. It must
		/// therefore run on a thread other than StartListen's, unless m_InSyncTransaction is set;
		/// called on the listen thread it would wait forever.
		/// </summary>
		public void SyncronousSendMode(bool modeIsOn)
		{
			// The listen loop inside MakeTransaction (it clears the flag at its next round) reads nothing: the question handler reads the answer alone
			if (m_InSyncTransaction)
				return;
			if (modeIsOn)
			{
				m_StoppingCheckEvents = true;
				// Returns only after the loop has parked, so the caller's Send and the reply read
				// in GetReturnValues do not race StartListen for the client's answer.
				while (m_StoppingCheckEvents)
				{
					System.Threading.Thread.Sleep(1);
				}
			}
			else
			{
				// Releases the parked loop and returns without waiting for it to resume.
				m_ContinueCheckEvents = true;
			}
		}

		/// <summary>
		/// Second handler in StartListen's order. It answers a known Get* name with one reply
		/// carrying the current m_Lumo value, m_Disconnect or the server's DisconnectTimeout, and
		/// returns false for other names so they fall through to CheckMethods. GetPreviousReceipts,
		/// GetButton and GetNumberInput are not in this list, so CheckMethods handles them.
		/// </summary>
		private bool CheckGetProperties(ref System.Collections.Hashtable HT)
		{
			string methodName = null;
			bool MethodMatch = true;
			XMLCommMessage message = new XMLCommMessage();
			try
			{
				// The Hashtable indexer returns null for a missing key instead of throwing. A
				// request without MethodName therefore leaves methodName null, sends nothing and
				// returns true, so StartListen does not go on to CheckMethods.
				methodName = (string)HT["MethodName"];
			}
			catch (Exception e)
			{
				methodName = null;
				OnErrors("CheckGetProperties", e.Message);
				// The cast throws only when MethodName holds a non-string. The client then gets an
				// "Unknown XML call" error, and the true result keeps the request from reaching
				// CheckMethods.
				message.ErrorResult("Unknown XML call", e.Message);
				m_Server.Send(message);
			}
			if (methodName != null)
			{
				if (methodName.Equals("GetReceiptLayout"))
				{
					//Send
					message.GetReceiptLayout(m_Lumo.ReceiptLayout);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetAmount"))
				{
					//Send
					message.GetAmount(m_Lumo.Amount);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetMerchantInformationOnReceipt"))
				{
					//Send
					message.GetMerchantInformationOnReceipt(m_Lumo.MerchantInformationOnReceipt);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetMerchantInformationOnMerchantReceipt"))
				{
					//Send
					message.GetMerchantInformationOnMerchantReceipt(m_Lumo.MerchantInformationOnReceipt);
					// Reads MerchantInformationOnReceipt, the same property that
					// GetMerchantInformationOnReceipt returns.
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetMerchantInformationOnCustomerReceipt"))
				{
					//Send
					message.GetMerchantInformationOnCustomerReceipt(m_Lumo.MerchantInformationOnCustomerReceipt);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetAmountOther"))
				{
					//Send
					message.GetAmountOther(m_Lumo.AmountOther);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetTipAmount"))
				{
					//Send
					message.GetTipAmount(m_Lumo.TipAmount);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetArchiveID"))
				{
					//Send
					message.GetArchiveID(m_Lumo.ArchiveID);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetIssuerCountryCode"))
				{
					//Send
					message.GetIssuerCountryCode(m_Lumo.IssuerCountryCode);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetBluetoothDevicesInRange"))
				{
					// Values are appended in the dictionary's enumeration order with no separator:
					// values "A;" and "B;" give "A;B;". A null collection gives an empty string.
					string deviceList = "";
					if (m_Lumo.BluetoothDevicesInRange == null)
					{
						deviceList = "";
					}
					else
					{
						foreach (System.Collections.DictionaryEntry device in m_Lumo.BluetoothDevicesInRange)
						{
							deviceList += device.Value;
						}
					}
					//Send
					message.GetBluetoothDevicesInRange(deviceList);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetCardEntryMode"))
				{
					//Send
					message.GetCardEntryMode((int)m_Lumo.CardEntryMode);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetCheckIdentity"))
				{
					//Send
					message.GetCheckIdentity(m_Lumo.CheckIdentity);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetDeviceInfo"))
				{
					//Send
					message.GetDeviceInfo(m_Lumo.DeviceInfo);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetFailureInfo"))
				{
					if (m_Lumo.FailureInfo != null)
						message.GetFailureInfo(m_Lumo.FailureInfo);
					else message.GetFailureInfo("");
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetCommunicationPortname"))
				{
					//Send
					message.GetCommunicationPortname(m_Lumo.CommunicationPortname);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetDataStoragePath"))
				{
					//Send
					message.GetDataStoragePath(m_Lumo.DataStoragePath);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetOnlineAvailable"))
				{
					//Send
					message.GetOnlineAvailable(m_Lumo.OnlineAvailable);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetReceiptCustomer"))
				{
					// An empty customer receipt is not sent here. The flag defers it to the wait
					// below or, when the connection is kept, to later TryGetValue calls that poll
					// for it.
					if (m_Lumo.ReceiptCustomer.Length > 0)
					{
						//Send
						message.GetReceiptCustomer(m_Lumo.ReceiptCustomer);
						m_Server.Send(message);
						m_ResendCustomerReceipt = false;
					}
					else
					{
						m_ResendCustomerReceipt = true;
					}
				}
				else if (methodName.Equals("GetReceiptGeneral"))
				{
					//Send
					message.GetReceiptGeneral(m_Lumo.ReceiptGeneral);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetReceiptMerchant"))
				{
					// Same deferral as the customer receipt, tracked with its own flag.
					if (m_Lumo.ReceiptMerchant.Length > 0)
					{
						//Send
						message.GetReceiptMerchant(m_Lumo.ReceiptMerchant);
						m_Server.Send(message);
						m_ResendMerchantReceipt = false;
					}
					else
					{
						m_ResendMerchantReceipt = true;
					}
				}
				else if (methodName.Equals("GetReceiptTransmission"))
				{
					//Send
					message.GetReceiptTransmission(m_Lumo.ReceiptTransmission);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetTerminalDeviceType"))
				{
					//Send
					message.GetTerminalDeviceType((int)m_Lumo.TerminalDeviceType);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetTransactionReceiverAN"))
				{
					//Send
					message.GetTransactionReceiverAN(m_Lumo.TransactionReceiverAN);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetTransactionResult"))
				{
					//Send
					message.GetTransactionResult(m_Lumo.TransactionResult);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetTransactionType"))
				{
					//Send
					message.GetTransactionType((int)m_Lumo.TransactionType);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetBonusTransactionType"))
				{
					//Send
					message.GetBonusTransactionType((int)m_Lumo.BonusTransactionType);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetUILanguageID"))
				{
					//Send
					message.GetUILanguageID(m_Lumo.UILanguageID);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetTCPDisconnect"))
				{
					//Send
					message.GetTCPDisconnect(m_Disconnect);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetTerminalState"))
				{
					//Send
					message.GetTerminalState((int)m_Lumo.TerminalState);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetCheckReceiptSignature"))
				{
					//Send
					message.GetCheckReceiptSignature(m_Lumo.CheckReceiptSignature);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetPAN"))
				{
					//Send
					message.GetPAN(m_Lumo.PAN);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetHTTPProxyAuthentication"))
				{
					//Send
					try
					{
						// If the getter throws, the reply becomes an error result, which is still
						// sent.
						message.GetHTTPProxyAuthentication(m_Lumo.HTTPProxyAuthentication);
					}
					catch (Exception e)
					{
						OnErrors("CheckGetProperties(B)", e.Message);
						message.ErrorResult("GetHTTPProxyAuthentication", e.Message);
					}
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetMenuState"))
				{
					//Send
					message.GetMenuState(m_Lumo.MenuState);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetTrack2Data"))
				{
					//Send
					message.GetTrack2Data(m_Lumo.Track2Data);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetMultiCurrencyAmount"))
				{
					//Send
					message.GetMultiCurrencyAmount(m_Lumo.MultiCurrencyAmount);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetMultiCurrencyAmountOther"))
				{
					//Send
					message.GetMultiCurrencyAmountOther(m_Lumo.MultiCurrencyAmountOther);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetForceOnlineAuthorization"))
				{
					//Send
					message.GetForceOnlineAuthorization(m_Lumo.ForceOnlineAuthorization);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetDebitPurchaseOnly"))
				{
					//Send
					message.GetDebitPurchaseOnly(m_Lumo.DebitPurchaseOnly);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetPreBonusCardText"))
				{
					//Send
					message.GetPreBonusCardText(m_Lumo.PreBonusCardText);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetPrePaycardText"))
				{
					//Send
					message.GetPrePaycardText(m_Lumo.PrePaycardText);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetBonusOKText"))
				{
					//Send
					message.GetBonusOKText(m_Lumo.BonusOKText);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetBonusNOKText"))
				{
					//Send
					message.GetBonusNOKText(m_Lumo.BonusNOKText);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetFinalSumWithBonusCardText"))
				{
					//Send
					message.GetFinalSumWithBonusCardText(m_Lumo.FinalSumWithBonusCardText);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetFinalSumWithPaycardText"))
				{
					//Send
					message.GetFinalSumWithPaycardText(m_Lumo.FinalSumWithPaycardText);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetReceiptTransmissionTLV")) {
					//Send
					message.GetReceiptTransmissionTLV(m_Lumo.ReceiptTransmissionTLV);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetQuasiCashTerminal")) {
					//Send
					message.GetQuasiCashTerminal(m_Lumo.QuasiCashTerminal);
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetDisconnectTimeout"))
				{
					//Send
					message.NormalMethodCall("GetDisconnectTimeout", m_Server.DisconnectTimeout);
					m_Server.Send(message);
				}
				else
				{
					// Nothing is sent for an unknown name, and the false result lets CheckMethods
					// try it.
					MethodMatch = false;
				}
			}
			// Runs only for a matched name. With no pending receipt the loop is skipped and the
			// disconnect is immediate; otherwise an empty receipt gets up to the TimeOuts span
			// built from 2 * 1000 to fill in, checked every 50 ms.
			if (MethodMatch && m_Disconnect)
			{
				// Wait until the customer or merchant receipt has been sent, then disconnect
				TimeOuts timeout = new TimeOuts(2 * 1000);
				while (m_ResendCustomerReceipt || m_ResendMerchantReceipt)  
				{
					if (m_ResendCustomerReceipt)
					{
						if (m_Lumo.ReceiptCustomer.Length > 0)
						{
							//Send
							message.GetReceiptCustomer(m_Lumo.ReceiptCustomer);
							m_Server.Send(message);
							m_ResendCustomerReceipt = false;
						}
					}

					if (m_ResendMerchantReceipt)
					{
						if (m_Lumo.ReceiptMerchant.Length > 0)
						{
							//Send
							message.GetReceiptMerchant(m_Lumo.ReceiptMerchant);
							m_Server.Send(message);
							m_ResendMerchantReceipt = false;
						}
					}
					System.Threading.Thread.Sleep(50);
					if (timeout.HasTimedOut())
						break;
				}

				// A receipt still empty after the wait is sent anyway, and an error is reported,
				// so every requested receipt gets a reply before the disconnect.
				if (m_ResendCustomerReceipt)
				{
					//Send
					message.GetReceiptCustomer(m_Lumo.ReceiptCustomer);
					m_Server.Send(message);
					m_ResendCustomerReceipt = false;

					if (m_Lumo.ReceiptCustomer.Length <= 0)
					{
						OnErrors("CheckGetProperties", "Customer receipt was empty");
					}
				}
				if (m_ResendMerchantReceipt)
				{
					//Send
					message.GetReceiptMerchant(m_Lumo.ReceiptMerchant);
					m_Server.Send(message);
					m_ResendMerchantReceipt = false;
					if (m_Lumo.ReceiptMerchant.Length <= 0)
					{
						OnErrors("CheckGetProperties", "Merchant receipt was empty");
					}
				}
				m_Server.Disconnect();
			}
			return MethodMatch;
		}

		/// <summary>
		/// Returns the value as a string, or an empty string for a missing key or any failure. A
		/// missing key also acts as a poll point: any pending receipt that now has text is sent,
		/// then the thread sleeps 5 ms, so every absent field costs that delay.
		/// </summary>
		private string TryGetValue(ref System.Collections.Hashtable HT, string Key)
		{
			try
			{
				if (HT.ContainsKey(Key))
				{
					// A non-string value makes this cast throw; the catch reports it and the
					// method returns an empty string.
					return (string)HT[Key];
				}
				else
				{
					if (m_ResendCustomerReceipt)
					{
						if (m_Lumo.ReceiptCustomer.Length > 0)
						{
							XMLCommMessage message = new XMLCommMessage();
							//Send
							message.GetReceiptCustomer(m_Lumo.ReceiptCustomer);
							m_Server.Send(message);
							m_ResendCustomerReceipt = false;
						}
					}
					if (m_ResendMerchantReceipt)
					{
						if (m_Lumo.ReceiptMerchant.Length > 0)
						{
							XMLCommMessage message = new XMLCommMessage();
							//Send
							message.GetReceiptMerchant(m_Lumo.ReceiptMerchant);
							m_Server.Send(message);
							m_ResendMerchantReceipt = false;
						}
					}
					System.Threading.Thread.Sleep(5);
				}
			}
			catch (Exception e)
			{
				OnErrors("TryGetValue", e.Message);
			}
			return "";
		}

		/// <summary>
		/// Copies every entry except MethodName and converts each value with Convert.ToInt32, so
		/// {MethodName: SetMultiCurrencyAmount, A: "1250"} becomes {A: 1250}. There is no catch
		/// here: a non-numeric value throws up to StartListen, which sends an invalid-message
		/// reply, and the m_Lumo property is never assigned.
		/// </summary>
		private System.Collections.Hashtable TryGetHashTable(ref System.Collections.Hashtable HT, string StartKey)
		{
			//Remove MethodName
			System.Collections.Hashtable newHT = new System.Collections.Hashtable();
			foreach (System.Collections.DictionaryEntry entry in HT)
			{
				if (entry.Key.ToString() != "MethodName")
				{
					newHT.Add(entry.Key, Convert.ToInt32(entry.Value));
				}
			}
			return newHT;
		}

		/// <summary>
		/// Reports an error and returns 0 when the text is not an Int32, including values out of
		/// range. TryGetValue's empty string for a missing field takes this path, so "42" gives 42
		/// while an absent field gives 0 plus an error event.
		/// </summary>
		private int TryConvertToInt32(string value)
		{
			try
			{
				return Convert.ToInt32(value);
			}
			catch (Exception e)
			{
				OnErrors("TryConvertToInt32", e.Message);
			}
			return 0;
		}

		/// <summary>
		/// Convert.ToBoolean accepts only "True" or "False", ignoring case and surrounding white
		/// space. Anything else, "1" or an empty string included, is reported and read as false.
		/// </summary>
		private bool TryConvertToBoolean(string value)
		{
			try
			{
				return Convert.ToBoolean(value);
			}
			catch (Exception e)
			{
				OnErrors("TryConvertToBoolean", e.Message);
			}
			return (false);
		}

		/// <summary>
		/// First handler in StartListen's order. It stores one Value field into m_Lumo, the server
		/// timeout or m_Disconnect, sends no reply, and returns false for unknown names. The
		/// disconnect check runs after the set, so SetTCPDisconnect with "false" keeps the very
		/// connection it arrived on, while "true" drops it.
		/// </summary>
		private bool CheckSetProperties(ref System.Collections.Hashtable HT)
		{
			string methodName = null;
			bool MethodMatch = true;
			try
			{
				// A missing MethodName comes back as an empty string, which matches no branch, so
				// the request moves on to CheckGetProperties.
				methodName = TryGetValue(ref HT, "MethodName");
			}
			catch (Exception e)
			{
				methodName = null;
				OnErrors("CheckSetProperties", e.Message);
				XMLCommMessage message = new XMLCommMessage();
				message.ErrorResult("Unknown XML call", e.Message);
				m_Server.Send(message);
			}
			if (methodName != null)
			{
				if (methodName.Equals("SetCommunicationPortname"))
					m_Lumo.CommunicationPortname = TryGetValue(ref HT, "Value");
				else if (methodName.Equals("SetHTTPProxyAuthentication"))
					m_Lumo.HTTPProxyAuthentication = TryConvertToBoolean(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetMenuState"))
					m_Lumo.MenuState = TryConvertToBoolean(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetMerchantInformationOnReceipt"))
					m_Lumo.MerchantInformationOnReceipt = TryConvertToBoolean(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetMerchantInformationOnMerchantReceipt"))
					m_Lumo.MerchantInformationOnReceipt = TryConvertToBoolean(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetMerchantInformationOnCustomerReceipt"))
					m_Lumo.MerchantInformationOnCustomerReceipt = TryConvertToBoolean(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetAmount"))
					m_Lumo.Amount = TryConvertToInt32(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetAmountOther"))
					m_Lumo.AmountOther = TryConvertToInt32(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetArchiveID"))
					m_Lumo.ArchiveID = TryGetValue(ref HT, "Value");
				else if (methodName.Equals("SetDataStoragePath"))
					m_Lumo.DataStoragePath = TryGetValue(ref HT, "Value");
				else if (methodName.Equals("SetOnlineAvailable"))
					m_Lumo.OnlineAvailable = TryConvertToBoolean(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetCardEntryMode"))
				{
					int mode = TryConvertToInt32(TryGetValue(ref HT, "Value"));
					// The integer is cast to the enum with no range check, so any number is
					// stored. A missing or bad Value becomes 0; the same holds for the other enum
					// setters below.
					m_Lumo.CardEntryMode = (EMVLumo.CardEntryModes)mode;
				}
				else if (methodName.Equals("SetTerminalDeviceType"))
				{
					int type = TryConvertToInt32(TryGetValue(ref HT, "Value"));
					m_Lumo.TerminalDeviceType = (EMVLumo.TerminalDeviceTypes)type;
				}
				else if (methodName.Equals("SetTransactionType"))
				{
					int type = TryConvertToInt32(TryGetValue(ref HT, "Value"));
					m_Lumo.TransactionType = (EMVLumo.TransactionTypes)type;
				}
				else if (methodName.Equals("SetBonusTransactionType"))
				{
					int type = TryConvertToInt32(TryGetValue(ref HT, "Value"));
					m_Lumo.BonusTransactionType = (EMVLumo.TransactionTypes)type;
				}
				else if (methodName.Equals("SetUILanguageID"))
					m_Lumo.UILanguageID = TryGetValue(ref HT, "Value");
				else if (methodName.Equals("SetTCPDisconnect"))
					m_Disconnect = TryConvertToBoolean(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetMultiCurrencyAmount"))
					m_Lumo.MultiCurrencyAmount = TryGetHashTable(ref HT, "SetMultiCurrencyAmount");
				else if (methodName.Equals("SetMultiCurrencyAmountOther"))
					m_Lumo.MultiCurrencyAmountOther = TryGetHashTable(ref HT, "SetMultiCurrencyAmountOther");
				else if (methodName.Equals("SetReceiptLayout"))
					m_Lumo.ReceiptLayout = TryConvertToInt32(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetDebitPurchaseOnly"))
					m_Lumo.DebitPurchaseOnly = TryConvertToBoolean(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetForceOnlineAuthorization"))
					m_Lumo.ForceOnlineAuthorization = TryConvertToBoolean(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetPreBonusCardText"))
					m_Lumo.PreBonusCardText = TryGetValue(ref HT, "Value");
				else if (methodName.Equals("SetPrePaycardText"))
					m_Lumo.PrePaycardText = TryGetValue(ref HT, "Value");
				else if (methodName.Equals("SetBonusOKText"))
					m_Lumo.BonusOKText = TryGetValue(ref HT, "Value");
				else if (methodName.Equals("SetBonusNOKText"))
					m_Lumo.BonusNOKText = TryGetValue(ref HT, "Value");
				else if (methodName.Equals("SetFinalSumWithBonusCardText"))
					m_Lumo.FinalSumWithBonusCardText = TryGetValue(ref HT, "Value");
				else if (methodName.Equals("SetFinalSumWithPaycardText"))
					m_Lumo.FinalSumWithPaycardText = TryGetValue(ref HT, "Value");
				else if (methodName.Equals("SetMessagesInTransactionDialog"))
					m_Lumo.MessagesInTransactionDialog = TryConvertToBoolean(TryGetValue(ref HT, "Value"));
				else if (methodName.Equals("SetDisconnectTimeout"))
					m_Server.DisconnectTimeout = TryConvertToInt32(TryGetValue(ref HT, "Value"));
				else
					MethodMatch = false;
			}
			if (MethodMatch && m_Disconnect)
			{
				m_Server.Disconnect();
			}
			return MethodMatch;
		}

		/// <summary>
		/// Last handler: runs an m_Lumo operation and sends its result. Unknown names get an
		/// "Unrecognized method" error reply, and methodMatched never changes, so every request
		/// reaching this returns true. Operations that set KeepSocketOpen keep it on success and
		/// restore the saved value on failure; callbacks such as GotInput, MgStripeReaden or
		/// TerminalStateChanged clear it later.
		/// </summary>
		private bool CheckMethods(ref System.Collections.Hashtable HT)
		{
			string methodName = null;
			bool methodMatched = true;
			XMLCommMessage message = new XMLCommMessage();
			// Saved so a failed operation can put the flag back as it was before this request.
			bool keepSocketOpenOld = m_Server.KeepSocketOpen;
			try
			{
				methodName = TryGetValue(ref HT, "MethodName");
			}
			catch (Exception e)
			{
				methodName = null;
				OnErrors("CheckMethods(A)", e.Message);
				message.ErrorResult("Unknown XML call", e.Message);
				m_Server.Send(message);
			}
			if (methodName != null)
			{
				if (methodName.Equals("InitializeSystem"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.InitializeSystem();
					message.InitializeSystem(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("StartTransaction"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.StartTransaction();
					message.StartTransaction(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("StartMultiCurrencyTransaction"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.StartMultiCurrencyTransaction();
					message.StartMultiCurrencyTransaction(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("CancelTransaction"))
				{
					bool result = m_Lumo.CancelTransaction();
					message.CancelTransaction(result);
					//Send
					m_Server.Send(message);
				}
				else if (methodName.Equals("MakeTransaction"))
				{
					// A missing TransactionType reads as null, which Convert.ToInt32 turns into 0.
					// A non-numeric value throws up to StartListen before any flag has been
					// changed.
					EMVLumo.TransactionTypes type = (EMVLumo.TransactionTypes)Convert.ToInt32((string)HT["TransactionType"]);
					bool tempDisconnect = m_Disconnect;
					// With m_Disconnect off, callbacks raised during the call, such as
					// TerminalStateChanged or GotInput, do not drop the connection
					// mid-transaction. The saved value is restored after the reply.
					m_Disconnect = false;
					m_Server.KeepSocketOpen = true;
					// The listen thread stays blocked inside this call and can never clear
					// m_StoppingCheckEvents. Without this flag, a question callback raised during
					// the transaction would spin in SyncronousSendMode forever.
					m_InSyncTransaction = true;
					bool result = m_Lumo.MakeTransaction(type);
					message.MakeTransaction(result);
					//Send
					m_Server.Send(message);
					// Cleared whatever the result. The disconnect check at the end of the method
					// then uses the restored m_Disconnect.
					m_Server.KeepSocketOpen = false;
					m_Disconnect = tempDisconnect;
				}
				else if (methodName.Equals("PrepareTransaction"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.PrepareTransaction(TryConvertToBoolean(TryGetValue(ref HT, "ReadBonusInformation")));
					message.PrepareTransaction(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("MakeMultiCurrencyTransaction"))
				{
					EMVLumo.TransactionTypes type = (EMVLumo.TransactionTypes)Convert.ToInt32((string)HT["TransactionType"]);
					bool tempDisconnect = m_Disconnect;
					m_Disconnect = false;
					m_Server.KeepSocketOpen = true;
					m_InSyncTransaction = true;
					bool result = m_Lumo.MakeMultiCurrencyTransaction(type);
					message.MakeMultiCurrencyTransaction(result);
					//Send
					m_Server.Send(message);
					m_Server.KeepSocketOpen = false;
					m_Disconnect = tempDisconnect;
				}
				else if (methodName.Equals("FleetcardPINVerification"))
				{
					bool result = false;
					m_Server.KeepSocketOpen = true;
					int amount = 0;
					int pinTries = 0;
					string cardName = "";
					int language = 0;
					int timeout = 0;
					int transactionResult = -1;

					// Accepts two request forms. With FleetcardResult, only that value and an
					// optional Language are read; otherwise, when Amount is present, every
					// optional field is read. For example, FleetcardResult "2" alone calls
					// FleetcardPINVerification(0, 0, "", 0, 0, 2), and a request with neither key
					// passes transactionResult -1.
					if (HT.ContainsKey("FleetcardResult")) {
						transactionResult = Convert.ToInt32((string)HT["FleetcardResult"]);
						if (HT.ContainsKey("Language"))
							language = Convert.ToInt32((string)HT["Language"]);
					}
					else if (HT.ContainsKey("Amount"))
					{
						amount = Convert.ToInt32((string)HT["Amount"]);
						if (HT.ContainsKey("PinTries"))
							pinTries = Convert.ToInt32((string)HT["PinTries"]);
						if (HT.ContainsKey("CardName"))
							cardName = (string)HT["CardName"];
						if (HT.ContainsKey("Language"))
							language = Convert.ToInt32((string)HT["Language"]);
						if (HT.ContainsKey("Timeout"))
							timeout = Convert.ToInt32((string)HT["Timeout"]);
						if (HT.ContainsKey("TransactionResult"))
							transactionResult = Convert.ToInt32((string)HT["TransactionResult"]);
					}

					result = m_Lumo.FleetcardPINVerification(amount, pinTries, cardName, language, timeout, transactionResult);
					message.FleetcardPINVerification(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}

				}
				else if (methodName.Equals("BluetoothRemoveDevice"))
				{
					string deviceAddress = (string)HT["DeviceAddress"];
					try
					{
						m_Lumo.BluetoothRemoveDevice(deviceAddress);
						message.NormalMethodCall("BluetoothRemoveDevice", true);
						//Send
						m_Server.Send(message);
					}
					catch (Exception e)
					{
						OnErrors("CheckMethods(B)", e.Message);
						message.ErrorResult("BluetoothRemoveDevice", e.Message);
						//Send
						m_Server.Send(message);
					}
				}
				else if (methodName.Equals("BluetoothPairRequest"))
				{
					string deviceAddress = (string)HT["DeviceAddress"];
					string pin = (string)HT["PIN"];
					bool result = false;
					try
					{
						result = m_Lumo.BluetoothPairRequest(deviceAddress, pin);
						message.BluetoothPairRequest(result);
					}
					catch (Exception e)
					{
						OnErrors("CheckMethods(C)", e.Message);
						message.ErrorResult("BluetoothPairRequest", e.Message);
					}
					//Send
					m_Server.Send(message);
				}
				else if (methodName.Equals("BluetoothGetDevicesInRange"))
				{
					// The conversions run inside the try, so a bad number or flag becomes an error
					// reply instead of reaching StartListen's catch. A missing field converts to 0
					// or false.
					string MaxCountOfDevices = (string)HT["MaxCountOfDevices"];
					string IncludeAuthenticated = (string)HT["IncludeAuthenticated"];
					string IncludeRemembered = (string)HT["IncludeRemembered"];
					int result = 0;
					try
					{
						result = m_Lumo.BluetoothGetDevicesInRange(Convert.ToInt32(MaxCountOfDevices), Convert.ToBoolean(IncludeAuthenticated), Convert.ToBoolean(IncludeRemembered));
						message.BluetoothGetDevicesInRange(result);
					}
					catch (Exception e)
					{
						OnErrors("CheckMethods(D)", e.Message);
						message.ErrorResult("BluetoothGetDevicesInRange", e.Message);
					}
					//Send
					m_Server.Send(message);
				}
				else if (methodName.Equals("OpenConnection"))
				{
					bool result = m_Lumo.OpenConnection();
					message.NormalMethodCall(methodName, result);
					//Send
					m_Server.Send(message);
				}
				else if (methodName.Equals("CloseConnection"))
				{
					bool result = m_Lumo.CloseConnection();
					message.CloseConnection(result);
					//Send
					m_Server.Send(message);
				}
				else if (methodName.Equals("SendTransactionsBatch"))
				{
					m_Server.KeepSocketOpen = true;
					string method = (string)HT["BatchMethod"];
					// A missing BatchMethod converts to 0. A non-numeric one throws to
					// StartListen's catch.
					bool result = m_Lumo.SendTransactionsBatch((EMVLumo.TransactionBatchMethods)Convert.ToInt32(method));
					message.SendTransactionsBatch(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("EnableDisableMenu"))
				{
					string disable = (string)HT["Disable"];
					bool result = m_Lumo.EnableDisableMenu(Convert.ToBoolean(disable));
					message.EnableDisableMenu(result);
					//Send
					m_Server.Send(message);
				}
				else if (methodName.Equals("LoadParameters"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.LoadParameters();
					message.LoadParameters(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("DoDisplay"))
				{
					string xmlText = (string)HT["XMLText"];
					bool result = m_Lumo.DoDisplay(xmlText);
					message.DoDisplay(result);
					//Send
					m_Server.Send(message);
				}
				else if (methodName.Equals("SetDefaultLanguage"))
				{
					string language = (string)HT["Language"];
					bool result = m_Lumo.SetDefaultLanguage(language);
					message.SetDefaultLanguage(result);
					//Send
					m_Server.Send(message);
				}
				else if (methodName.Equals("GetPreviousReceipts"))
				{
					// The indexer returns null rather than throwing, so it is the null check that
					// turns an absent ArchiveID into an empty string. A missing GetReceiptInfo
					// converts to false.
					string archiveID = "";
					try {
						archiveID = (string)HT["ArchiveID"];
					}
					catch (Exception e)
					{
						OnErrors("CheckMethods(E)", e.Message);
						archiveID = "";
					}
					if (archiveID == null)
						archiveID = "";
					string getReceiptInfo = (string)HT["GetReceiptInfo"];
					bool booleanGetReceiptInfo = Convert.ToBoolean(getReceiptInfo);
					string result = m_Lumo.GetPreviousReceipts(archiveID, booleanGetReceiptInfo);
					message.GetPreviousReceipts(result);
					//Send
					m_Server.Send(message);
				}
				else if (methodName.Equals("PrintPreviousReceipt"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.PrintPreviousReceipt();
					message.PrintPreviousReceipt(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("PrintMerchantInfo"))
				{
					bool result = m_Lumo.PrintMerchantInfo();
					message.PrintMerchantInfo(result);
					//Send
					m_Server.Send(message);
					// Returns early, which skips the m_Disconnect check at the end of the method.
					return true;
				}
				else if (methodName.Equals("ReadMagStripe"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.ReadMagStripe();
					message.ReadMagStripe(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("ReadBonusInformation"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.ReadBonusInformation();
					message.ReadBonusInformation(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("CheckUpdate"))
				{
					bool result = m_Lumo.CheckUpdate();
					message.CheckUpdate(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("GetButton"))
				{
					m_Server.KeepSocketOpen = true;
					// A missing Timeout is reported as an error and passed on as 0.
					int buttonTimeout = TryConvertToInt32(TryGetValue(ref HT, "Timeout"));
					bool result = m_Lumo.GetButton(buttonTimeout);
					message.GetButton(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("CancelReadMagStripe"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.CancelReadMagStripe();
					message.CancelReadMagStripe(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("CancelReadBonusInformation"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.CancelReadBonusInformation();
					message.CancelReadBonusInformation(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("GetNumberInput"))
				{
					m_Server.KeepSocketOpen = true;
					int line1 = TryConvertToInt32(TryGetValue(ref HT, "Line1"));
					int line2 = TryConvertToInt32(TryGetValue(ref HT, "Line2"));
					int line3 = TryConvertToInt32(TryGetValue(ref HT, "Line3"));
					int nextscreen = TryConvertToInt32(TryGetValue(ref HT, "Nextscreen"));
					int timeout = TryConvertToInt32(TryGetValue(ref HT, "Timeout"));
					// The last argument is always false for requests coming from the client.
					bool result = m_Lumo.GetNumberInput(line1, line2, line3, nextscreen, timeout, false);
					message.GetNumberInput(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("GetAmountInput"))
				{
					m_Server.KeepSocketOpen = true;
					int line1 = TryConvertToInt32(TryGetValue(ref HT, "Line1"));
					int line2 = TryConvertToInt32(TryGetValue(ref HT, "Line2"));
					int line3 = TryConvertToInt32(TryGetValue(ref HT, "Line3"));
					int nextscreen = TryConvertToInt32(TryGetValue(ref HT, "Nextscreen"));
					int timeout = TryConvertToInt32(TryGetValue(ref HT, "Timeout"));
					bool result = m_Lumo.GetAmountInput(line1, line2, line3, nextscreen, timeout);
					message.GetAmountInput(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("DoDisplayMenu"))
				{
					m_Server.KeepSocketOpen = true;
					string title = TryGetValue(ref HT, "Title");
					int timeout = TryConvertToInt32(TryGetValue(ref HT, "Timeout"));
					string itemlist = TryGetValue(ref HT, "Itemlist");
					bool result = m_Lumo.DoDisplayMenu(title, timeout, itemlist);
					message.DoDisplayMenu(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("DoPrint"))
				{
					string text = TryGetValue(ref HT, "Text");
					bool result = m_Lumo.DoPrint(text);
					message.DoPrint(result);
					//Send
					m_Server.Send(message);
				}
				else if (methodName.Equals("IsAlive"))
				{
					message.IsAlive();
					//Send
					m_Server.Send(message);
				}
				else if (methodName.Equals("CreateBonusTransaction"))
				{
					m_Server.KeepSocketOpen = true;
					string bonusPAN = TryGetValue(ref HT, "BonusPAN");
					int bonusType = TryConvertToInt32(TryGetValue(ref HT, "BonusType"));
					int bonusAmount = TryConvertToInt32(TryGetValue(ref HT, "BonusAmount"));
					string bonusValidity = TryGetValue(ref HT, "BonusValidity");
					// ManualEntry is read twice: into this local and, when the key is present,
					// into m_Lumo.CardEntryMode. Every optional key is applied to m_Lumo before
					// CreateBonusTransaction is called.
					int ManualEntry = TryConvertToInt32(TryGetValue(ref HT, "ManualEntry"));
					if (HT.ContainsKey("BonusTransactionType"))
					{
						m_Lumo.BonusTransactionType = (EMVLumo.TransactionTypes)TryConvertToInt32(TryGetValue(ref HT, "BonusTransactionType"));
					}
					if (HT.ContainsKey("ManualEntry"))
					{
						m_Lumo.CardEntryMode = (EMVLumo.CardEntryModes)TryConvertToInt32(TryGetValue(ref HT, "ManualEntry"));
					}
					if (HT.ContainsKey("ArchiveCode"))
					{
						m_Lumo.ArchiveID = TryGetValue(ref HT, "ArchiveCode");
					}
					bool result = m_Lumo.CreateBonusTransaction(bonusPAN, bonusType, bonusAmount, bonusValidity);
					message.CreateBonusTransaction(result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("Disconnect"))
				{
					// Cleared before Disconnect, the same order every session-ending callback
					// uses.
					m_Server.KeepSocketOpen = false;
					m_Server.Disconnect();
				}
				else if (methodName.Equals("GetTransactionReceipt"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.GetTransactionReceipt();
					message.NormalMethodCall(methodName, result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else if (methodName.Equals("GetTransactionParameters"))
				{
					m_Server.KeepSocketOpen = true;
					bool result = m_Lumo.GetTransactionParameters();
					message.NormalMethodCall(methodName, result);
					//Send
					m_Server.Send(message);
					if (result == false)
					{
						m_Server.KeepSocketOpen = keepSocketOpenOld;
					}
				}
				else
				{
					OnErrors("CheckMethods(C)", "Unrecognized method");
					message.ErrorResult(methodName, "Unrecognized method");
					//Send
					m_Server.Send(message);
				}
			}
			// Runs for every request, matched or not, except PrintMerchantInfo, which returns
			// early.
			if (m_Disconnect)
			{
				m_Server.Disconnect();
			}
			return methodMatched;
		}

		/// <summary>
		/// Blocks the calling thread until Close. Each round clears m_InSyncTransaction, honours a
		/// pause request, then polls the server. When text arrives it is parsed and offered to the
		/// three handlers in order, and if parsing or a handler throws, an invalid-message reply
		/// echoing the raw text is sent. Subscribe to HasErrorMessage before calling this, because
		/// the delegate is copied into the server and into each parser.
		/// </summary>
		public void StartListen()
		{
			// Adds the delegate as it stands now. A null event adds nothing, and later
			// subscriptions to this class's event do not reach the server.
			m_Server.HasErrorMessage += HasErrorMessage;
			string StringMessage = "";
			while (m_Running)
			{
				m_InSyncTransaction = false;
				// Clearing m_StoppingCheckEvents inside the wait tells SyncronousSendMode the loop
				// has stopped reading. The loop stays parked until GetReturnValues sets
				// m_ContinueCheckEvents.
				if (m_StoppingCheckEvents)
				{
					while (m_ContinueCheckEvents == false)
					{
						m_StoppingCheckEvents = false;
						System.Threading.Thread.Sleep(5);
					}
					m_ContinueCheckEvents = false;
				}
				StringMessage = m_Server.Receive();
				if (StringMessage != "")
				{
					m_Lumo.DoPayInUse = false;
					// Each message gets its own parser, wired to the error subscribers current at
					// that moment.
					m_parser = new EMVParser(ref m_Storage, ref m_TxtLogger);
					m_parser.HasErrorMessage += HasErrorMessage;
					try
					{
						if (m_parser.Validate(StringMessage))
						{
							System.Collections.Hashtable HT = m_parser.GetParameters();
							// A name is handled by the first group that knows it.
							// SetDefaultLanguage starts with Set but is not in CheckSetProperties,
							// so it falls through to CheckMethods.
							if (CheckSetProperties(ref HT) == true)
							{
							}
							else if (CheckGetProperties(ref HT) == true)
							{
							}
							else if (CheckMethods(ref HT) == true)
							{
							}
							else
							{
								//Unknown XML call
								XMLCommMessage message = new XMLCommMessage();
								message.InvalidMessage("Parser: " + StringMessage);
								//Send
								m_Server.Send(message);
							}
						}
						else
						{
							// A failed validation goes into the same catch as handler exceptions,
							// so both are reported, logged to file and answered with the raw text.
							throw new Exception("Received XML message parsering failed.");
						}
					}
					catch (Exception e)
					{
						OnErrors("StartListen", e.Message);
						m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_ERROR, TxtLogger.LogType.FILE, "XML message parsering failed: " + e.Message);
						XMLCommMessage message = new XMLCommMessage();
						message.InvalidMessage("Parser: " + StringMessage);
						//Send
						m_Server.Send(message);
					}
				}
				else
				{
					System.Threading.Thread.Sleep(5);
				}
			}
		}

		public void StatusUpdateReceived(int StatusCode, string StatusInfo)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.StatusUpdate(StatusCode, StatusInfo);
			//Send
			m_Server.Send(message);
		}

		/// <summary>
		/// Question callbacks follow one pattern: park the listen loop, send the question, then
		/// block in GetReturnValues until a reply with the same MethodName arrives. The pause comes
		/// before Send so StartListen cannot take the answer. A missing Accepted converts to false;
		/// a value Convert.ToBoolean rejects is reported and leaves Accepted as the caller passed
		/// it.
		/// </summary>
		public void VisualIdentificationRequest(string CardName, ref bool Accepted)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.VisualIdentificationRequest(CardName);
			SyncronousSendMode(true);
			m_Server.Send(message);
			try
			{
				System.Collections.Hashtable HT = GetReturnValues("VisualIdentification");
				Accepted = Convert.ToBoolean((string)HT["Accepted"]);
			}
			catch (Exception e)
			{
				OnErrors("VisualIdentificationRequest", e.Message);
			}
		}

		public void HotCardAction(int ActionCode, string Instructions, string Question, ref int Result)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.HotCardAction(ActionCode, Instructions, Question);
			SyncronousSendMode(true);
			m_Server.Send(message);
			try
			{
				System.Collections.Hashtable HT = GetReturnValues("HotCardAction");
				// A missing Result converts to 0. A non-numeric one is reported and leaves Result
				// unchanged.
				Result = Convert.ToInt32((string)HT["Result"]);
			}
			catch (Exception e)
			{
				OnErrors("HotCardAction", e.Message);
			}
		}

		public void ManualAuthorization(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.ManualAuthorization(MerchantID, PAN, Amount, PhoneNumber);
			SyncronousSendMode(true);
			m_Server.Send(message);
			try
			{
				System.Collections.Hashtable HT = GetReturnValues("ManualAuthorization");
				AuthorizationCode = (string)HT["AuthorizationCode"];
				// An absent code gives an empty string rather than null.
				if (AuthorizationCode == null) AuthorizationCode = "";
			}
			catch (Exception e)
			{
				OnErrors("ManualAuthorization", e.Message);
			}
		}

		public void CheckSignature()
		{
			XMLCommMessage message = new XMLCommMessage();
			message.CheckSignature();
			//No Sync because doesn't send return parameters
			m_Server.Send(message);
		}

		public void CheckIdentity()
		{
			XMLCommMessage message = new XMLCommMessage();
			message.CheckIdentity();
			//No Sync because doesn't send return parameters
			m_Server.Send(message);
		}

		public void RefundRequest(ref bool RefundAccepted, ref bool FullRefund)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.RefundRequest();
			SyncronousSendMode(true);
			m_Server.Send(message);
			try
			{
				System.Collections.Hashtable HT = GetReturnValues("RefundRequest");
				// These convert object values, so a missing key gives false. If the second
				// conversion throws, RefundAccepted has already been updated and FullRefund keeps
				// the value passed in.
				RefundAccepted = Convert.ToBoolean(HT["RefundAccepted"]);
				FullRefund = Convert.ToBoolean(HT["FullRefund"]);
			}
			catch (Exception e)
			{
				OnErrors("RefundRequest", e.Message);
			}
		}

		public void BypassPINRequest(ref bool BypassAccepted)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.BypassPINRequest();
			SyncronousSendMode(true);
			m_Server.Send(message);
			try
			{
				System.Collections.Hashtable HT = GetReturnValues("BypassPINRequest");
				BypassAccepted = Convert.ToBoolean(HT["BypassAccepted"]);
			}
			catch (Exception e)
			{
				OnErrors("BypassPINRequest", e.Message);
			}
		}

		public void PrintGenericReceipt(string ReceiptData)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.PrintGenericReceipt(ReceiptData);
			//Send
			m_Server.Send(message);
		}

		public void PrintTransactionReceipt(int ReceiptType, string ReceiptData)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.PrintTransactionReceipt(ReceiptType, ReceiptData);
			//Send
			m_Server.Send(message);
		}

		public void PrintTransmissionReceipt(string ReceiptData)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.PrintTransmissionReceipt(ReceiptData);
			//Send
			m_Server.Send(message);
		}

		/// <summary>
		/// Sends the track data, then drops the connection when m_Disconnect is on, clearing
		/// KeepSocketOpen as ReadMagStripe left it set.
		/// </summary>
		public void MgStripeReaden(string Track2)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.MagStripeRead(Track2);
			//Send
			m_Server.Send(message);
			if (m_Disconnect)
			{
				m_Server.KeepSocketOpen = false;
				m_Server.Disconnect();
			}
		}

		public void IsCardPresent(ref bool Result)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.IsCardPresent();
			SyncronousSendMode(true);
			m_Server.Send(message);
			try
			{
				System.Collections.Hashtable HT = GetReturnValues("IsCardPresent");
				Result = Convert.ToBoolean(HT["Result"]);
			}
			catch (Exception e)
			{
				OnErrors("IsCardPresent", e.Message);
			}
		}

		public void TransactionStateChanged(int TransactionType, int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID)
		{
			XMLCommMessage message = new XMLCommMessage();
			// PAN and LastTransactionCurrency are read from m_Lumo at send time, not taken from
			// the callback arguments.
			message.TransactionStateChanged(TransactionType, Sum, ArchiveID, Result, InputType, TVR, TSI, State, TransactionReceiverAN, CheckIdentity, IssuerCountryCode, TransactionSyncID, m_Lumo.PAN, m_Lumo.LastTransactionCurrency);
			//Send
			m_Server.Send(message);
		}

		public void TransactionFinished(byte StatusCode, int Result, string TransactionReceiverAN)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.TransactionFinished(StatusCode, Result, TransactionReceiverAN);
			//Send
			m_Server.Send(message);
		}

		public void TerminalStateChanged(int TerminalState)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.TerminalStateChanged(TerminalState);
			//Send
			m_Server.Send(message);
			// Only a change to IDLE ends the session; every other state is sent and the connection
			// stays.
			if (m_Disconnect && TerminalState == (int)EMVLumo.TerminalStatuses.IDLE)
			{
				m_Server.KeepSocketOpen = false;
				m_Server.Disconnect();
			}
		}

		public void BonusInformationReaden(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.BonusInformationReaden(PAN, BonusType, SettlementInfo, CustomerSegment, Validity);
			//Send
			m_Server.Send(message);
			// The connection is kept when GetLastMethodCall returns 8194; for any other value it
			// is dropped like the other session-ending callbacks.
			if (m_Disconnect && ((int)m_Lumo.GetLastMethodCall() != 8194))
			{
				m_Server.KeepSocketOpen = false;
				m_Server.Disconnect();
			}
		}

		public void FleetcardPinVerificationDone(string track2, string cardname, int pinresponse, int pintries)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.FleetcardPinVerificationDone(track2, cardname, pinresponse, pintries);
			//Send
			m_Server.Send(message);
			if (m_Disconnect) 
			{
				m_Server.KeepSocketOpen = false;
				m_Server.Disconnect();
			}
		}

		public void GotInput(string Result)
		{
			XMLCommMessage message = new XMLCommMessage();
			message.GotInput(Result);
			//Send
			m_Server.Send(message);
			if (m_Disconnect)
			{
				m_Server.KeepSocketOpen = false;
				m_Server.Disconnect();
			}
		}

		/// <summary>
		/// Reads straight from the server, with no timeout, until a message whose MethodName equals
		/// the expected name arrives. Any other message read meanwhile, new requests included, is
		/// dropped without a reply, and the Validate result is not checked. On exit it releases the
		/// listen loop, a call that returns at once inside a MakeTransaction.
		/// </summary>
		private System.Collections.Hashtable GetReturnValues(string MethodName)
		{
			string socketMessage = "";
			System.Collections.Hashtable HT;

			while (true)
			{
				socketMessage = m_Server.Receive();
				if (socketMessage != "")
				{
					m_parser = new EMVParser(ref m_Storage, ref m_TxtLogger);
					m_parser.HasErrorMessage += HasErrorMessage;
					m_parser.Validate(socketMessage);
					HT = m_parser.GetParameters();

					string returnName = "";
					try
					{
						returnName = (string)HT["MethodName"];
						if (MethodName != returnName)
						{
							// Restarts the loop, dropping this message. A missing MethodName
							// compares as null and is dropped the same way.
							continue;
						}
					}
					catch (Exception e)
					{
						// A non-string MethodName is reported, and the loop then ends with this
						// message's table as the reply.
						OnErrors("GetReturnValues", e.Message);
					}
					break;
				}
				else
				{
					System.Threading.Thread.Sleep(5);
				}
			}
			SyncronousSendMode(false);
			return HT;
		}

		/// <summary>
		/// A null table is ignored. Only a GetTransactionParameters response ends the session here:
		/// CheckMethods' GetTransactionParameters left KeepSocketOpen set on success, and this
		/// clears it and disconnects when m_Disconnect is on.
		/// </summary>
		public void ResponseToAPI(System.Collections.Hashtable Data)
		{
			if (Data != null)
			{
				XMLCommMessage message = new XMLCommMessage();
				message.SendResponse(Data);
				//Send
				m_Server.Send(message);
				if (m_Disconnect)
				{
					if (Data.ContainsKey("MethodName") && (string)(Data["MethodName"]) == "GetTransactionParameters")
					{
						m_Server.KeepSocketOpen = false;
						m_Server.Disconnect();
					}
				}
			}
		}
	}
}
