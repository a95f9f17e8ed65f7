/*
 * Wraps one shared TransactionDialog form and forwards port and terminal calls to it, creating the
 * form when the field is null. A transaction sets the dialog's error handler, language, texts and
 * layout in that order, shows it modally, then copies its acceptance flag, receipts, archive ID
 * and receiver value into fields read through properties. Failures in the open, close and
 * transaction paths are logged and reported, TopMost is cleared, and the exception is rethrown.
 */
using System;
using System.Windows.Forms;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoCore;
using System.Collections;
using baxi_dotnet;

namespace fi.zenleren
{
    public class EMVLumoDialogBaxi
    {
        /// <summary>
        /// These fields start as empty strings, so the properties return "" rather than null before
        /// any transaction has run.
        /// </summary>
        private string m_TransactionReceiptDataMerchant = "";
        private string m_TransactionReceiptDataCustomer = "";
        private string m_TransmissionReceiptData = "";
        private string m_GenericPrintData = "";
        private string m_ArchiveID = "";
        private string m_TransactionReceiverAN = "";
        private int m_TransactionResult = -1;
        /// <summary>
        /// Backing delegate for HasErrorMessage. OnErrors tests it for null to choose between
        /// raising the event and breaking into the debugger, and TransactionDialog hands it to the
        /// dialog.
        /// </summary>
        private fi.zenleren.EMVLumoErrors.ErrorMessageEventHandler HasErrorMessageEventHandler = null;
        /// <summary>
        /// Created on the first error inside OnErrors, so no logger exists until something fails.
        /// </summary>
        private TxtLogger m_TxtLogger;

        /// <summary>
        /// The one dialog shared by every method. The constructor creates it, and the port methods
        /// recreate it only when it is null.
        /// </summary>
        private TransactionDialog dlg;

        public event ErrorMessageEventHandler HasErrorMessage
        {
            add { HasErrorMessageEventHandler += value; }
            remove { HasErrorMessageEventHandler -= value; }
        }

        /// <summary>
        /// Writes an Error-level log line of the form name + "(): " + message, for example
        /// "TransactionDialog(): Port busy". It then raises HasErrorMessage with the source
        /// "EMVLumoDialog", or calls Debugging.BreakHere with a "[Event not handled]" prefix when
        /// nobody subscribed.
        /// </summary>
        private void OnErrors(string functionName, string errorMessage)
        {
            //Edit errors to logger file.
            if (m_TxtLogger == null)
            {
                m_TxtLogger = new TxtLogger();
            }

            m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.UnexpectedException, functionName + "(): " + errorMessage);

            if (HasErrorMessageEventHandler != null)
                HasErrorMessageEventHandler("EMVLumoDialog", functionName, errorMessage);
            else
                Debugging.BreakHere("EMVLumoDialog", functionName, "[Event not handled] " + errorMessage);
        }


        public string TransactionReceiptDataMerchant
        {
            get
            {
                return m_TransactionReceiptDataMerchant;
            }
        }

        public string TransactionReceiptDataCustomer
        {
            get
            {
                return m_TransactionReceiptDataCustomer;
            }
        }

        public string TransmissionReceiptData
        {
            get
            {
                return m_TransmissionReceiptData;
            }
        }

        public string GenericPrintData
        {
            get
            {
                return m_GenericPrintData;
            }
        }

        public string ArchiveID
        {
            get
            {
                return m_ArchiveID;
            }
        }

        public string TransactionReceiverAN
        {
            get
            {
                return m_TransactionReceiverAN;
            }
        }
        public int TransactionResult
        {
            get
            {
                return m_TransactionResult;
            }
        }

        /// <summary>
        /// Creates the dialog at construction, because TransactionDialog uses dlg without a null
        /// check.
        /// </summary>
        public EMVLumoDialogBaxi()
        {
            if (dlg == null)
            {
                dlg = new TransactionDialog();
            }
        }

        /// <summary>
        /// Returns the dialog's own open result. On an exception it logs and reports it, and clears
        /// TopMost so the form does not stay above other windows. It then rethrows so the caller
        /// still sees the failure.
        /// </summary>
        public bool OpenBaxiPort()
        {
            try
            {
                if (dlg == null)
                {
                    dlg = new TransactionDialog();
                }
                return dlg.OpenBaxiPort();
            }
            catch (Exception e)
            {
                OnErrors("TransactionDialog", e.Message);
                if (dlg != null)
                {
                    dlg.TopMost = false;
                }
                throw;
            }
        }

        /// <summary>
        /// Uses the same error path as OpenBaxiPort: report, clear TopMost, rethrow.
        /// </summary>
        public void CloseBaxiPort()
        {
            try
            {
                if (dlg == null)
                {
                    dlg = new TransactionDialog();
                }
                dlg.CloseBaxiPort();
            }
            catch (Exception e)
            {
                OnErrors("TransactionDialog", e.Message);
                if (dlg != null)
                {
                    dlg.TopMost = false;
                }
                throw;
            }
        }

        /// <summary>
        /// Unlike open and close, any exception here reaches the caller without logging or an
        /// event.
        /// </summary>
        public bool BaxiPortOpen()
        {
            if (dlg == null)
            {
                dlg = new TransactionDialog();
            }
            return dlg.BaxiPortOpen();
        }

        public bool BaxiTerminalReady()
        {
            if (dlg == null)
            {
                dlg = new TransactionDialog();
            }
            return dlg.BaxiTerminalReady();
        }
        public bool TerminalSoftwareUpdate()
        {
            if (dlg == null)
            {
                dlg = new TransactionDialog();
            }
            return dlg.TerminalSoftwareUpdate();
        }
        /// <summary>
        /// Calls BaxiDispose before disposing the form, so the dialog's port handling is released
        /// while the form still exists.
        /// </summary>
        public void BaxiDialogDispose()
        {
            if (dlg != null)
            {
                dlg.BaxiDispose();
                dlg.Dispose();
            }
        }

        /// <summary>
        /// The dialog steps must run in order: attach the handler, set the language, load the
        /// transaction texts, lay out, then show. Layout depends on the localized texts.
        /// </summary>
        public bool TransactionDialog(ref Terminal terminal, Terminal.TransactionTypes PaymentType, int Amount,
        string ArchiveID, int AmountOther,
        bool Bonus, bool ManualInput, string UILanguageID,
        bool DebitPurchaseOnly, ref Hashtable TransactionHT,
        bool VikingTerminal)
        {
            bool result = false;
            
            try
            {
                // The handler set is removed before it is added, so repeated transactions on one
                // instance with the same subscribers raise dlg errors once. It is copied at this
                // moment, so subscribers added later are not forwarded.
                dlg.HasErrorMessage -= HasErrorMessageEventHandler;
                dlg.HasErrorMessage += HasErrorMessageEventHandler;

                //Localize Dialog
                dlg.TransactionDialogSetLanguage(ref terminal, UILanguageID);

                //Load Dialogtexts for specific transaction
                dlg.NormalTransaction(PaymentType, Amount, AmountOther);

                //Dialog localization done, layout the dialog.
                dlg.TransactionDialogLayout();

                System.Threading.Thread.Sleep(25);

                dlg.ShowDialog();
                System.Threading.Thread.Sleep(25);

                // The returned result comes from Accepted, not from the ShowDialog return value.
                result = dlg.Accepted;

                // These values are copied after the modal dialog closes, whether Accepted is true
                // or false. If an exception is thrown earlier, the values from the previous
                // transaction remain.
                m_TransactionReceiptDataMerchant = dlg.TransactionReceiptDataMerchant;
                m_TransactionReceiptDataCustomer = dlg.TransactionReceiptDataCustomer;
                m_ArchiveID = dlg.ArchiveID;
                m_TransactionReceiverAN = dlg.TransactionReceiverAN;
            }
            catch (Exception e)
            {
                // Same reporting as the port methods. TopMost is cleared so a failed modal form
                // does not block other windows before the exception is rethrown.
                OnErrors("TransactionDialog", e.Message);
                if (dlg != null)
                {
                    dlg.TopMost = false;
                }
                throw;
            }
            return result;
        }
    }
}
