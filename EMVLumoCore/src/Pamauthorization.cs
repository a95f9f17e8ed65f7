/*
 * Byte constants for the transaction states that the transaction dialog shows. A constant either
 * takes its value from TransactionStates, cast to byte, or uses a fixed number from 101 upward.
 * The State byte that Terminal forwards in TransactionStateChanged can be compared with these
 * constants. Because they are const, each value is compiled into the code that uses it, so
 * changing a value means recompiling those callers.
 */
using fi.zenleren.EMVLumoAPI;

namespace fi.zenleren.EMVLumoCore
{
    /// <summary>
    /// The transaction states the transaction dialog shows. Those the terminal reports (the State
    /// of TransactionStateChanged) have the device's numbers; the others, which this terminal
    /// never reports, are numbered from 101 so they stay apart.
    /// </summary>
    public class Pamauthorization
    {
        public const byte TRANSACTION_STATE_INSERT_CARD = (byte)TransactionStates.Initiated;
        /// <summary>
        /// The fixed numbers run from 101 to 123 in the order they are declared, so the next new
        /// state of this kind would take 124.
        /// </summary>
        public const byte TRANSACTION_STATE_WAITING_CANCELLED = 101;
        public const byte TRANSACTION_STATE_SELECT_LANG = (byte)TransactionStates.LanguageSelection;
        public const byte TRANSACTION_STATE_SELECT_APP = 102;
        public const byte PUNIKKI_STATUS_READING_CARD = (byte)TransactionStates.ReadingCardData;
        public const byte TRANSACTION_STATE_ENTER_TIP = 103;
        public const byte TRANSACTION_STATE_ENTER_TIP_COMPLETED = 104;
        public const byte PUNIKKI_STATUS_ENTERING_PIN = (byte)TransactionStates.EnteringPIN;
        public const byte PUNIKKI_STATUS_INCORRECT_PIN = 105;
        public const byte PUNIKKI_STATUS_LASTTRY_PIN = (byte)TransactionStates.LastPINRetryEntered;
        public const byte PUNIKKI_STATUS_PIN_LOCKED = 106;
        public const byte PUNIKKI_STATUS_PIN_COMPLETED = 107;
        public const byte TRANSACTION_STATE_AUTHORIZE = 108;
        public const byte PUNIKKI_STATUS_AUTHORIZING = 109;
        public const byte PUNIKKI_STATUS_CLESS_FALLBACK_AUTHORIZING = 110;
        /// <summary>
        /// This is the ForceOnlineReversal number. Terminal treats it, together with Complete, as
        /// the end of a transaction and also raises TransactionFinished for it, so a dialog sees
        /// this state followed by a finish.
        /// </summary>
        public const byte TRANSACTION_STATE_CANCELLING_AUTHORIZATION = (byte)TransactionStates.ForceOnlineReversal;
        public const byte PUNIKKI_STATUS_CANCELLING_AUTHORIZATION = 111;
        public const byte PUNIKKI_STATUS_CLESS_FALLBACK_CANCELLING_AUTHORIZATION = 112;
        public const byte PUNIKKI_STATUS_AUTHORIZATION_COMPLETED = 113;
        public const byte TRANSACTION_STATE_PRINTING_RECEIPTS = 114;
        /// <summary>
        /// Complete is the other state that makes Terminal raise TransactionFinished after
        /// TransactionStateChanged.
        /// </summary>
        public const byte TRANSACTION_STATE_COMPLETE = (byte)TransactionStates.Complete;
        public const byte TRANSACTION_STATE_COMPLETE_CARD_REMOVED = 115;
        public const byte TRANSACTION_STATE_INTERRUPTED = (byte)TransactionStates.TransactionCancelled;
        public const byte PUNIKKI_STATUS_CLESS_FALLBACK_TO_CONTACT = 116;
        public const byte TRANSACTION_STATE_CANCELLED_BEFORE = 117;
        public const byte TRANSACTION_STATE_CHKSUM_MISMATCH = 118;
        public const byte TRANSACTION_STATE_DONT_SEND_SUMS_YET = 119;
        public const byte TRANSACTION_STATE_SEUKOMIS = 120;
        /// <summary>
        /// A forced acceptance that is not allowed is shown with the device's TransactionRejected
        /// number.
        /// </summary>
        public const byte TRANSACTION_STATE_FORCED_ACCEPTANCE_NOT_ALLOWED = (byte)TransactionStates.TransactionRejected;
        public const byte TRANSACTION_STATE_CLESS_FALLBACK_TO_CONTACT = 121;
        public const byte TRANSACTION_STATE_SENDING_BATCHES = 122;
        public const byte TRANSACTION_STATE_SENDING_BATCHES_DONE = 123;
    }
}
