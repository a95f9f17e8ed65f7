using System;
using System.Collections;
using fi.zenleren.EMVLumoCore;
using baxi_dotnet;

namespace fi.zenleren
{
	/// <summary>
	/// The Baxi part of the transaction dialog, the calls EMVLumoDialogBaxi makes: the terminal's
	/// port through the baxi_dotnet library, and a purchase run as the rest of the dialog runs it,
	/// keeping the receipts, archive id and receiver its terminal events carry.
	/// </summary>
	internal partial class TransactionDialog
	{
		private BaxiCtrl m_Baxi = new BaxiCtrl();
		private string m_ReceiptDataMerchant = "";
		private string m_ReceiptDataCustomer = "";
		private string m_TransactionArchiveID = "";
		private string m_TransactionReceiverAN = "";

		/// <summary>
		/// TransactionDialogSetLanguage gives it its terminal and language before it is shown.
		/// </summary>
		public TransactionDialog()
		{
			InitializeComponent();
		}

		#region Baxi port
		public bool OpenBaxiPort()
		{
			return m_Baxi.Open();
		}

		public void CloseBaxiPort()
		{
			m_Baxi.Close();
		}

		public bool BaxiPortOpen()
		{
			return m_Baxi.IsOpen;
		}

		public bool BaxiTerminalReady()
		{
			return m_Baxi.TerminalReady();
		}

		public bool TerminalSoftwareUpdate()
		{
			return m_Baxi.SoftwareUpdate();
		}

		public void BaxiDispose()
		{
			m_Baxi.Dispose();
		}
		#endregion

		#region Transaction
		public string TransactionReceiptDataMerchant
		{
			get { return m_ReceiptDataMerchant; }
		}

		public string TransactionReceiptDataCustomer
		{
			get { return m_ReceiptDataCustomer; }
		}

		/// <summary>
		/// The archive id the terminal reported, or the one the dialog was given or asked for.
		/// </summary>
		public string ArchiveID
		{
			get { return m_TransactionArchiveID != "" ? m_TransactionArchiveID : m_ArchiveID; }
		}

		public string TransactionReceiverAN
		{
			get { return m_TransactionReceiverAN; }
		}

		/// <summary>
		/// What the other constructor does with its terminal and language.
		/// </summary>
		public void TransactionDialogSetLanguage(ref Terminal t, string UILanguageID)
		{
			m_Storage = t.DataStorage;
			m_Lang = t.Translator;
			m_LangID = UILanguageID;
			term = t;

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
		/// A purchase (or refund) without archive id, bonus, manual input or RFP.
		/// </summary>
		public void NormalTransaction(Terminal.TransactionTypes PaymentType, int Amount, int AmountOther)
		{
			Hashtable transactionHT = new Hashtable();
			NormalTransaction(PaymentType, Amount, "", AmountOther, false, false, false, ref transactionHT);
		}

		/// <summary>
		/// The layout itself is set when the dialog loads; this clears what the last transaction
		/// left and listens for the receipts, archive id and receiver of the next one.
		/// </summary>
		public void TransactionDialogLayout()
		{
			m_ReceiptDataMerchant = "";
			m_ReceiptDataCustomer = "";
			m_TransactionArchiveID = "";
			m_TransactionReceiverAN = "";
			term.OnTransactionStateChanged -= new Terminal.TransactionStateEventHandler(baxi_TransactionStateChanged);
			term.OnTransactionStateChanged += new Terminal.TransactionStateEventHandler(baxi_TransactionStateChanged);
			term.OnPrintTransactionReceipt -= new Terminal.TransactionReceiptHandler(baxi_PrintTransactionReceipt);
			term.OnPrintTransactionReceipt += new Terminal.TransactionReceiptHandler(baxi_PrintTransactionReceipt);
			term.OnTransactionFinished -= new Terminal.TransactionFinishedHandler(baxi_TransactionFinished);
			term.OnTransactionFinished += new Terminal.TransactionFinishedHandler(baxi_TransactionFinished);
		}

		private void baxi_TransactionStateChanged(int TransactionType,
			int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI,
			byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode,
			string TransactionSyncID)
		{
			if (!String.IsNullOrEmpty(ArchiveID))
				m_TransactionArchiveID = ArchiveID;
		}

		/// <summary>
		/// Receipt type 0 is the merchant's, 1 the customer's.
		/// </summary>
		private void baxi_PrintTransactionReceipt(int ReceiptType, string ReceiptData)
		{
			if (ReceiptType == 0)
				m_ReceiptDataMerchant = ReceiptData;
			else if (ReceiptType == 1)
				m_ReceiptDataCustomer = ReceiptData;
		}

		private void baxi_TransactionFinished(byte StatusCode, int Result, string TransactionReceiverAN)
		{
			m_TransactionReceiverAN = TransactionReceiverAN;
		}
		#endregion
	}
}
