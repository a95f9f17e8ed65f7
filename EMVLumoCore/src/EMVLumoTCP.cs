/*
 * Picks one of two protocol handlers by CommAPIType, starts it listening on the given port, and
 * later stops it. Only for the XML handler does it subscribe that handler's methods to EMVLumo's
 * payment events, so transaction progress reaches the XML client, and it removes them on stop.
 * Error events from either handler are forwarded to whatever HasErrorMessage held when listening
 * started.
 */
using System;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil.Storage;
using fi.zenleren.EMVLumoEvents;
using fi.zenleren.EMVLumoUtil;


namespace fi.zenleren
{
    public class EMVLumoTCP
    {
        #region Events
        /* Event declarations */
        public event ErrorMessageEventHandler HasErrorMessage;

        /* Error handling */
        private void OnErrors(string functionName, string errorMessage)
        {
            // Reports to subscribers with this class name as the source, falling back to the
            // debugging hook.
            if (HasErrorMessage != null)
                HasErrorMessage("EMVLumoTCP", functionName, errorMessage);
            else
                Debugging.BreakHere("EMVLumoTCP", functionName, ("[Event not handled] " + errorMessage));
        }
        #endregion

        /// <summary>
        /// Remembered so that StopListen closes the same kind of handler StartListen created.
        /// </summary>
        private CommAPIType m_CommType;
        private EMVLumo m_Lumo;

        /// <summary>
        /// Only the field matching m_CommType is created; the other stays null.
        /// </summary>
        private XMLComm XMLAPI = null;
        private DoPayComm DoPayCommAPI = null;

        #region Public Methods

        // Start listen
        public void StartListen(CommAPIType CommType, ref DataStorage Storage, ref EMVLumo Lumo, int Port, int DisconnectTimeout, ref TxtLogger txtLogger, Boolean IdleAfterBonus)
        {
            // Any other CommType value creates no handler, yet m_CommType and m_Lumo are still
            // stored.
            m_CommType = CommType;
            
            this.m_Lumo = Lumo;

            // Select communication protocol
            if (CommType == CommAPIType.XMLComm)
            {
                this.XMLAPI = new XMLComm(ref Storage, ref Lumo, Port, DisconnectTimeout, ref txtLogger);
                // This copies the subscriber list as it stands now. Handlers added to this class
                // later never reach XMLAPI, and if none exist yet nothing is added, so XMLAPI uses
                // its own fallback.
                XMLAPI.HasErrorMessage +=this.HasErrorMessage;

                // Events are wired before StartListen so the handler is already subscribed by the
                // time it can take a client.
                this.InitPaymentEvents();

                XMLAPI.StartListen();

                return;
            }
            else if (CommType == CommAPIType.DoPayComm)
            {
                this.DoPayCommAPI = new DoPayComm(ref Storage, ref Lumo, Port, ref txtLogger, IdleAfterBonus);
                DoPayCommAPI.HasErrorMessage += this.HasErrorMessage;

                DoPayCommAPI.StartListen();
                
                return;
            }
        }

        public void StopListen()
        {
            // m_Lumo is set only by StartListen, so StopListen does nothing when listening never
            // started.
            if (m_Lumo != null)
            {
                if (m_CommType == CommAPIType.XMLComm)
                {
                    // The events are removed before Close so the closed handler no longer gets
                    // EMVLumo callbacks. This must use the same XMLAPI instance the subscriptions
                    // were made with, or the old methods would stay attached.
                    this.RemovePaymentEvents();

                    XMLAPI.Close();
                }
                else if (m_CommType == CommAPIType.DoPayComm)
                {
                    DoPayCommAPI.CloseListen();
                }
            }
        }

        #endregion

        /// <summary>
        /// Subscribes twenty XMLAPI methods, one per EMVLumo event. Each line has a counterpart in
        /// RemovePaymentEvents, so an event added here must also be removed there.
        /// </summary>
        private void InitPaymentEvents()
        {
            m_Lumo.OnStatusUpdateReceived += XMLAPI.StatusUpdateReceived;
            m_Lumo.OnTransactionStateChanged += XMLAPI.TransactionStateChanged;
            m_Lumo.OnPrintTransactionReceipt += XMLAPI.PrintTransactionReceipt;
            m_Lumo.OnTransactionFinished += XMLAPI.TransactionFinished;
            m_Lumo.OnMgStripeReaden += XMLAPI.MgStripeReaden;
            m_Lumo.OnBypassPINRequest += XMLAPI.BypassPINRequest;
            m_Lumo.OnCheckSignature += XMLAPI.CheckSignature;
            m_Lumo.OnCheckIdentity += XMLAPI.CheckIdentity;
            m_Lumo.OnManualAuthorizationRequest += XMLAPI.ManualAuthorization;
            m_Lumo.OnPrintTransmissionReceipt += XMLAPI.PrintTransmissionReceipt;
            m_Lumo.OnRefundRequest += XMLAPI.RefundRequest;
            m_Lumo.OnPrintGenericReceipt += XMLAPI.PrintGenericReceipt;
            m_Lumo.OnVisualIdentificationRequest += XMLAPI.VisualIdentificationRequest;
            m_Lumo.OnHotCardAction += XMLAPI.HotCardAction;
            m_Lumo.OnIsCardPresent += XMLAPI.IsCardPresent;
            m_Lumo.OnTerminalStateChanged += XMLAPI.TerminalStateChanged;
            m_Lumo.OnBonusInformationReaden += XMLAPI.BonusInformationReaden;
            m_Lumo.OnFleetcardPinVerificationDone += XMLAPI.FleetcardPinVerificationDone;
            m_Lumo.OnGotInput += XMLAPI.GotInput;
            m_Lumo.OnResponseToAPI += XMLAPI.ResponseToAPI; 
        }

        /// <summary>
        /// Mirrors InitPaymentEvents line for line. Removing a method that was never subscribed has
        /// no effect on the event.
        /// </summary>
        private void RemovePaymentEvents()
        {
            m_Lumo.OnStatusUpdateReceived -= XMLAPI.StatusUpdateReceived;
            m_Lumo.OnTransactionStateChanged -= XMLAPI.TransactionStateChanged;
            m_Lumo.OnPrintTransactionReceipt -= XMLAPI.PrintTransactionReceipt;
            m_Lumo.OnTransactionFinished -= XMLAPI.TransactionFinished;
            m_Lumo.OnMgStripeReaden -= XMLAPI.MgStripeReaden;
            m_Lumo.OnBypassPINRequest -= XMLAPI.BypassPINRequest;
            m_Lumo.OnCheckSignature -= XMLAPI.CheckSignature;
            m_Lumo.OnCheckIdentity -= XMLAPI.CheckIdentity;
            m_Lumo.OnManualAuthorizationRequest -= XMLAPI.ManualAuthorization;
            m_Lumo.OnPrintTransmissionReceipt -= XMLAPI.PrintTransmissionReceipt;
            m_Lumo.OnRefundRequest -= XMLAPI.RefundRequest;
            m_Lumo.OnPrintGenericReceipt -= XMLAPI.PrintGenericReceipt;
            m_Lumo.OnVisualIdentificationRequest -= XMLAPI.VisualIdentificationRequest;
            m_Lumo.OnHotCardAction -= XMLAPI.HotCardAction;
            m_Lumo.OnIsCardPresent -= XMLAPI.IsCardPresent;
            m_Lumo.OnTerminalStateChanged -= XMLAPI.TerminalStateChanged;
            m_Lumo.OnBonusInformationReaden -= XMLAPI.BonusInformationReaden;
            m_Lumo.OnFleetcardPinVerificationDone -= XMLAPI.FleetcardPinVerificationDone;
            m_Lumo.OnGotInput -= XMLAPI.GotInput;
            m_Lumo.OnResponseToAPI -= XMLAPI.ResponseToAPI;
        }
    }
}
