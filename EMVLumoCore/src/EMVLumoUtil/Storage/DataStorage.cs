/*
 * Routes every storage request through two lazily made stores: a DataStore for settings,
 * translations, transactions, messages, receipts, parameters and hotcards, and a SqliteDatabase
 * for error records. Most public methods call EnsureStorage, check the store type, forward to
 * DataStore and pass its result back. Errors go round a loop: both stores raise OnErrorMessage
 * into LogError, which uses SaveError to write to the error database and append to a text file.
 * Several save methods reload an empty cached table from the store before saving into it. Debug
 * text and serial bytes are only relayed to subscribers through the two events.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using fi.zenleren.EMVLumoErrors;

namespace fi.zenleren.EMVLumoUtil.Storage
{
    /// <summary>
    /// Front end over the SQLite-backed DataStore and the separate error database. Both are created
    /// lazily on first use, and every call returns a neutral value (false, null, -1 or MinValue)
    /// when they cannot be created.
    /// </summary>
    public class DataStorage
    {
        /// <summary>
        /// No method here handles File. EnsureStorage creates stores only for SQLite, so with File
        /// every call returns its neutral value.
        /// </summary>
        public enum StorageTypes
        {
            File,
            SQLite
        }

        /// <summary>
        /// Backing delegate for OnDebugMessageReceived. It stays null while nobody is subscribed,
        /// and ReceiveError and PassDebugMessage check for that before raising it.
        /// </summary>
        private DebugMessageEventHandler DebugMessageEvent;
        private string EldFile = string.Empty;
        /// <summary>
        /// The error database, created by EnsureStorage on the same storage path as the main store.
        /// </summary>
        private SqliteDatabase errorStorage;
        /// <summary>
        /// Backing delegate for OnSerialDataReceived, raised only by PassSerialData.
        /// </summary>
        private LoggedSerialDataEventHandler LoggedSerialDataEvent;
        private string mstrStoragePath = string.Empty;
        /// <summary>
        /// Set for the duration of one LogError call, so error reports raised while saving an error
        /// are held back.
        /// </summary>
        private bool isLogging;
        /// <summary>
        /// Null until the first SaveError. After that it holds the full path of the working
        /// directory, or is empty when that directory could not be found.
        /// </summary>
        private string dumpFolder;
        /// <summary>
        /// Both fields start as SQLite. StorageType gates the main store's methods, and
        /// StorageTypeError gates the error store in SaveError and VacuumDB.
        /// </summary>
        private StorageTypes StorageType = StorageTypes.SQLite;
        private StorageTypes StorageTypeError = StorageTypes.SQLite;
        private DataStore storage;


        /// <summary>
        /// Only records the path. No store is opened until the first call that needs one.
        /// </summary>
        public DataStorage(string StoragePath)
        {
            mstrStoragePath = StoragePath;
        }

        /// <summary>
        /// Lock-free add and remove: the compare-exchange is retried until no other thread has
        /// swapped the delegate in between.
        /// </summary>
        public event DebugMessageEventHandler OnDebugMessageReceived
        {
            add
            {
                var debugMessageEventHandler = DebugMessageEvent;
                DebugMessageEventHandler debugMessageEventHandler2;
                do
                {
                    debugMessageEventHandler2 = debugMessageEventHandler;
                    debugMessageEventHandler = Interlocked.CompareExchange(ref DebugMessageEvent,
                        (DebugMessageEventHandler)Delegate.Combine(debugMessageEventHandler2, value),
                        debugMessageEventHandler2);
                } while ((object)debugMessageEventHandler != debugMessageEventHandler2);
            }
            remove
            {
                var debugMessageEventHandler = DebugMessageEvent;
                DebugMessageEventHandler debugMessageEventHandler2;
                do
                {
                    debugMessageEventHandler2 = debugMessageEventHandler;
                    debugMessageEventHandler = Interlocked.CompareExchange(ref DebugMessageEvent,
                        (DebugMessageEventHandler)Delegate.Remove(debugMessageEventHandler2, value),
                        debugMessageEventHandler2);
                } while ((object)debugMessageEventHandler != debugMessageEventHandler2);
            }
        }

        /// <summary>
        /// Uses the same compare-exchange loop as OnDebugMessageReceived, applied to the
        /// serial-data delegate.
        /// </summary>
        public event LoggedSerialDataEventHandler OnSerialDataReceived
        {
            add
            {
                var loggedSerialDataEventHandler = LoggedSerialDataEvent;
                LoggedSerialDataEventHandler loggedSerialDataEventHandler2;
                do
                {
                    loggedSerialDataEventHandler2 = loggedSerialDataEventHandler;
                    loggedSerialDataEventHandler = Interlocked.CompareExchange(ref LoggedSerialDataEvent,
                        (LoggedSerialDataEventHandler)Delegate.Combine(loggedSerialDataEventHandler2, value),
                        loggedSerialDataEventHandler2);
                } while ((object)loggedSerialDataEventHandler != loggedSerialDataEventHandler2);
            }
            remove
            {
                var loggedSerialDataEventHandler = LoggedSerialDataEvent;
                LoggedSerialDataEventHandler loggedSerialDataEventHandler2;
                do
                {
                    loggedSerialDataEventHandler2 = loggedSerialDataEventHandler;
                    loggedSerialDataEventHandler = Interlocked.CompareExchange(ref LoggedSerialDataEvent,
                        (LoggedSerialDataEventHandler)Delegate.Remove(loggedSerialDataEventHandler2, value),
                        loggedSerialDataEventHandler2);
                } while ((object)loggedSerialDataEventHandler != loggedSerialDataEventHandler2);
            }
        }

        /// <summary>
        /// Routes this class's own failures into LogError under the class name "DataStorage".
        /// </summary>
        private void BreakHere(string functionName, string message)
        {
            LogError("DataStorage", functionName, message);
        }

        /// <summary>
        /// Reentrancy guard: the stores report their errors back here, so a failure while saving an
        /// error would otherwise recurse. A second caller waits 50 ms once and drops its message if
        /// logging is still busy. The flag is not atomic, so two threads can both get through.
        /// </summary>
        public void LogError(string className, string functionName, string errorMessage)
        {
            if (isLogging)
            {
                Thread.Sleep(50);
                if (isLogging)
                {
                    return;
                }
            }
            isLogging = true;
            try
            {
                // LogError does not create the stores itself. Until some other call has run
                // EnsureStorage, errorStorage stays null and nothing reaches the database or the
                // file.
                if (errorStorage == null)
                {
                    // Without the error database the message goes only to Debugging and is never
                    // written to the text file.
                    Debugging.BreakHere(className, functionName, "There is no ERROREXTENSION_FILE object : " + errorMessage);
                }
                else if (!SaveError(className, functionName, errorMessage))
                {
                    // SaveError returns false when the database save fails even if the text file
                    // was written, so this fallback can fire for a message that did reach the
                    // file.
                    Debugging.BreakHere(className, functionName, "Storing of error message failed : " + errorMessage);
                }
            }
            finally
            {
                // Clearing the flag in finally keeps a throwing save from leaving it set. A stuck
                // flag would make every later error wait 50 ms and then be dropped.
                isLogging = false;
            }
        }

        /// <summary>
        /// Raises the debug event before logging, so subscribers see the message even when LogError
        /// is busy and drops it.
        /// </summary>
        public void ReceiveError(string className, string functionName, string errorMessage)
        {
            if (DebugMessageEvent != null)
            {
                DebugMessageEvent("ReceiveError : " + className + ":" + functionName + "- " + errorMessage);
            }
            LogError(className, functionName, errorMessage);
        }

        /// <summary>
        /// The stores take the path only when they are created. Changing it afterwards does not
        /// move stores that already exist.
        /// </summary>
        public string StoragePath
        {
            get { return mstrStoragePath; }
            set { mstrStoragePath = value; }
        }

        /// <summary>
        /// Read by EnsureStorage only when the main store is first created.
        /// </summary>
        public string EldFileName
        {
            get { return EldFile; }
            set { EldFile = value; }
        }

        /// <summary>
        /// Creates both stores on the first call and subscribes them to LogError. If creation
        /// throws, the store fields that were already assigned keep their values and later calls
        /// try again to create only the missing ones.
        /// </summary>
        private bool EnsureStorage()
        {
            var ready = false;
            try
            {
                if (StorageType == StorageTypes.SQLite)
                {
                    if (storage == null)
                    {
                        if (EldFile != string.Empty)
                        {
                            storage = new DataStore(mstrStoragePath, EldFile);
                        }
                        else
                        {
                            storage = new DataStore(mstrStoragePath, string.Empty);
                        }
                        // Each store is subscribed once, right when it is made, so its errors
                        // reach LogError from then on without duplicate handlers.
                        storage.OnErrorMessage += LogError;
                    }
                    if (errorStorage == null)
                    {
                        errorStorage = new SqliteDatabase(mstrStoragePath);
                        errorStorage.OnErrorMessage += LogError;
                    }
                    // ready becomes true only after both stores exist. An exception in either
                    // constructor skips this line and leaves it false.
                    ready = true;
                }
            }
            catch (Exception exception)
            {
                BreakHere("EnsureStorage", exception.Message);
                ready = false;
            }
            return ready;
        }

        /// <summary>
        /// -1 stands for an unavailable store. Otherwise the store's value is passed back
        /// unchanged.
        /// </summary>
        public int NewCounterValue(string CounterName)
        {
            var counterValue = -1;
            if (EnsureStorage())
            {
                counterValue = storage.NewCounterValue(CounterName);
            }
            return counterValue;
        }

        /// <summary>
        /// Loads translations through the store and returns its cached table only when that load
        /// reports success, and null otherwise.
        /// </summary>
        public DataTable GetTranslations
        {
            get
            {
                if (EnsureStorage())
                {
                    if ((StorageType == StorageTypes.SQLite) && storage.GetTranslations())
                    {
                        return storage.EnsureTranslationsLoaded();
                    }
                    return null;
                }
                return null;
            }
        }

        public string GetTranslation(string LanguageCode, string TranslationID)
        {
            // Returns a one-character string holding NUL when the store is unavailable, not an
            // empty string.
            var translation = '\0'.ToString();
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                translation = storage.GetTranslation(LanguageCode, TranslationID);
            }
            return translation;
        }

        /// <summary>
        /// When the store is unavailable, this also returns the NUL string, not DefaultText.
        /// </summary>
        public string GetTranslation(string LanguageCode, string TranslationID, string DefaultText)
        {
            var translation = '\0'.ToString();
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                translation = storage.GetTranslation(LanguageCode, TranslationID, DefaultText);
            }
            return translation;
        }

        public bool SaveTranslation(string LanguageCode, string TranslationID, string LanguageText)
        {
            var saved = false;
            if (EnsureStorage())
            {
                // An empty translations table is reloaded from the database before saving, so the
                // save merges into the stored rows.
                if (storage.EnsureTranslationsLoaded().Rows.Count == 0)
                {
                    storage.GetTranslations();
                }
                if (StorageType == StorageTypes.SQLite)
                {
                    saved = storage.SaveTranslation(LanguageCode, TranslationID, LanguageText);
                }
            }
            return saved;
        }

        /// <summary>
        /// When the store is unavailable, SettingValue is left as the caller passed it, and false
        /// is returned.
        /// </summary>
        public bool GetSetting(string SettingID, ref object SettingValue)
        {
            var found = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                found = storage.GetSetting(SettingID, ref SettingValue);
            }
            return found;
        }

        /// <summary>
        /// Same as GetSetting, through the store's string overload.
        /// </summary>
        public bool GetSettingString(string SettingID, ref string SettingValue)
        {
            var found = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                found = storage.GetSetting(SettingID, ref SettingValue);
            }
            return found;
        }

        public bool SaveSettingString(string SettingID, string SettingValue)
        {
            var saved = false;
            if (EnsureStorage())
            {
                // Uses the same reload-before-save order as SaveTranslation, applied to the
                // settings table.
                if (storage.EnsureSettingsTableLoaded().Rows.Count == 0)
                {
                    storage.LoadSettingsTable();
                }
                if (StorageType == StorageTypes.SQLite)
                {
                    saved = storage.SaveSetting(SettingID, SettingValue);
                }
            }
            return saved;
        }

        /// <summary>
        /// Parameter store entries are keyed by the pair of MID and parameter name, here and in the
        /// three methods below.
        /// </summary>
        public bool SetParameterStoreParamDate(DateTime newTime, string MID, string ParamName)
        {
            var saved = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                saved = storage.SetParameterStoreParamDate(newTime, MID, ParamName);
            }
            return saved;
        }

        public DateTime GetParameterStoreParamDate(string MID, string ParamName)
        {
            // When the store is unavailable, DateTime.MinValue stands for "no date".
            var date = DateTime.MinValue;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                date = storage.GetParameterStoreParamDate(MID, ParamName);
            }
            return date;
        }

        public byte[] GetParameterStoreParamData(string MID, string ParamName)
        {
            byte[] buffer = null;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                buffer = storage.GetParameterStoreParamData(MID, ParamName);
            }
            return buffer;
        }

        public bool UpdateParameterStore(string MID, string ParamName, byte[] ParamData)
        {
            var updated = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                updated = storage.UpdateParameterStore(MID, ParamName, ParamData);
            }
            return updated;
        }

        /// <summary>
        /// Persists translations through the store's shared LoadSaveData path, by table name.
        /// SaveSplitSale makes the same call with "SPLITSALE".
        /// </summary>
        public bool SaveTranslations()
        {
            var saved = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                saved = storage.LoadSaveData("TRANSLATIONS", true);
            }
            return saved;
        }

        public bool SaveSplitSale()
        {
            var saved = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                saved = storage.LoadSaveData("SPLITSALE", true);
            }
            return saved;
        }

        /// <summary>
        /// The hotcard range array goes to a separate LoadSaveData overload.
        /// </summary>
        public bool SaveHotcardRows(string[] HotcardRange)
        {
            var saved = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                saved = storage.LoadSaveData(HotcardRange);
            }
            return saved;
        }

        /// <summary>
        /// Both overloads feed one store method. This one sends the action code with amount 0 and
        /// an empty compare string, and the other sends a null action code with the given amount
        /// and compare text.
        /// </summary>
        public bool SaveMessage(string ArchiveID, string MessageType, string MessageData, string ActionCode)
        {
            var saved = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                saved = storage.SaveTransactionMessage(ArchiveID, MessageType, MessageData, ActionCode, 0, string.Empty);
            }
            return saved;
        }

        public bool SaveMessage(string ArchiveID, string MessageType, string MessageData, int Amount, string Compare)
        {
            var saved = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                saved = storage.SaveTransactionMessage(ArchiveID, MessageType, MessageData, null, Amount, Compare);
            }
            return saved;
        }

        public bool SetSettlementRowStateDelivered(int RowID)
        {
            var marked = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                marked = storage.SetSettlementRowStateDelivered(RowID);
            }
            return marked;
        }

        /// <summary>
        /// Only makes sure the stores exist and always returns -1. No rows are removed.
        /// </summary>
        public int RemoveDeliveredRows()
        {
            EnsureStorage();
            return -1;
        }

        /// <summary>
        /// Passes all sixteen values straight through to the store in the same order.
        /// </summary>
        public bool SaveTransaction(string DeviceSN, string DeviceType, string AppVerInfo, int TransactionType,
            string ArchiveID, int Amount, int AmountOther, string SettlementID, string TerminalID,
            string ReceiptDataMerchant, string ReceiptDataCustomer, string ReceiptTagsMerchant,
            string ReceiptTagsCustomer, int Result, string TVR, string TSI)
        {
            var saved = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                saved = storage.SaveTransaction(DeviceSN, DeviceType, AppVerInfo, TransactionType, ArchiveID, Amount,
                    AmountOther, SettlementID, TerminalID, ReceiptDataMerchant, ReceiptDataCustomer,
                    ReceiptTagsMerchant, ReceiptTagsCustomer, Result, TVR, TSI);
            }
            return saved;
        }

        public bool SaveError(string className, string functionName, string errorMessage)
        {
            var saved = false;
            try
            {
                // Only the database save sets the return value. The text file below is written
                // whether or not that save succeeded, and also when the error store is not SQLite.
                if (EnsureStorage() && (StorageTypeError == StorageTypes.SQLite))
                {
                    saved = errorStorage.SaveError(className, functionName, errorMessage);
                }
                // The dump directory is resolved once, from the current working directory. An
                // empty value turns file logging off for the lifetime of this object.
                if (dumpFolder == null)
                {
                    dumpFolder = "./";
                    var info = new DirectoryInfo(dumpFolder);
                    if (info.Exists)
                    {
                        dumpFolder = info.FullName;
                    }
                    else
                    {
                        dumpFolder = string.Empty;
                    }
                }
                if (dumpFolder != string.Empty)
                {
                    // Errors are appended as ASCII, one line each, so non-ASCII characters become
                    // '?'. The stream is closed even if Write throws.
                    using (var stream = new FileStream(string.Concat(dumpFolder, @"\MESSAGELOG.txt"), FileMode.Append,
                        FileAccess.Write))
                    {
                        // Example: class "A", function "B" and message "x" give the line "A::B =>
                        // x" followed by CR LF.
                        var line = string.Concat(className, "::", functionName, " => ", errorMessage, "\r\n");
                        var bytes = Encoding.ASCII.GetBytes(line);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                // This reports through LogError, which the reentrancy guard stops from looping
                // back here.
                BreakHere("ErrorHandler", "Error opening dump file - " + exception.Message);
                // A file error makes the result false even when the database save above succeeded.
                saved = false;
            }
            return saved;
        }

        public bool SaveReceipt(int ReceiptType, string ArchiveID, string ReceiptData)
        {
            var saved = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                saved = storage.SaveReceipt(ReceiptType, ArchiveID, ReceiptData);
            }
            return saved;
        }

        public void BeginBulkMode()
        {
            if (EnsureStorage())
            {
                // BeginBulkMode creates the stores if needed, while EndBulkMode never does, so
                // only a begin can bring the stores into being.
                storage.BeginBulkMode();
            }
        }

        /// <summary>
        /// Ends bulk mode on the store; before any call has made the store there is nothing to end.
        /// </summary>
        public void EndBulkMode()
        {
            if (storage != null)
            {
                storage.EndBulkMode();
            }
        }

        /// <summary>
        /// Pair this with CommitSQLTransaction. Both are skipped without any signal when the stores
        /// cannot be made.
        /// </summary>
        public void BeginSQLTransaction()
        {
            if (EnsureStorage())
            {
                storage.BeginSQLTransaction();
            }
        }

        public void CommitSQLTransaction()
        {
            if (EnsureStorage())
            {
                storage.CommitSQLTransaction();
            }
        }

        public bool SaveTransactionData(string TranID)
        {
            var saved = false;
            if (EnsureStorage())
            {
                // Uses the same reload-before-save order as SaveTranslation, applied to the
                // transaction data table.
                if (storage.EnsureTransactionDataLoaded().Rows.Count == 0)
                {
                    storage.ReadTransactionData();
                }
                if (StorageType == StorageTypes.SQLite)
                {
                    saved = storage.SaveTransactionData(TranID);
                }
            }
            return saved;
        }

        /// <summary>
        /// Forwards directly, without the empty-table reload that SaveTransactionData does first.
        /// </summary>
        public bool ReallySaveTransactionData()
        {
            var saved = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                saved = storage.ReallySaveTransactionData();
            }
            return saved;
        }

        public bool DeleteTransactionData(string TranID)
        {
            var deleted = false;
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                deleted = storage.DeleteTransactionData(TranID);
            }
            return deleted;
        }

        /// <summary>
        /// Reloads the settings from the store on every call, then returns the cached table.
        /// </summary>
        public DataTable GetSettings()
        {
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
            {
                storage.LoadSettingsTable();
                return storage.EnsureSettingsTableLoaded();
            }
            return null;
        }

        public DataTable GetSplitSale()
        {
            if (EnsureStorage())
            {
                // Returns the cached table only when the store's split-sale load reports success,
                // and null otherwise.
                if ((StorageType == StorageTypes.SQLite) && storage.SplitSaleLoaded())
                {
                    return storage.EnsureSplitSaleLoaded();
                }
                return null;
            }
            return null;
        }

        public DataTable GetHotcards(string HotcardRange)
        {
            if (EnsureStorage())
            {
                // Returns the cached hotcard table only when the store loaded the given range, and
                // null otherwise.
                if ((StorageType == StorageTypes.SQLite) && storage.HotcardsLoaded(HotcardRange))
                {
                    return storage.EnsureHotcardsLoaded();
                }
                return null;
            }
            return null;
        }

        public DataTable TransactionMessageForCancellation(string FilingCode)
        {
            DataTable table = null;
            // Returns null when the store is unavailable or the read reports failure. Otherwise it
            // returns what CopyTransctionMessagesTable gives after the read.
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite) &&
                storage.ReadMessageForCancellation(FilingCode))
            {
                table = storage.CopyTransctionMessagesTable();
            }
            return table;
        }

        public DataTable TransactionMessages()
        {
            DataTable table = null;
            // Same shape as TransactionMessageForCancellation, but it reads every message waiting
            // to be sent.
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite) && storage.ReadAllMessagesToSend())
            {
                table = storage.CopyTransctionMessagesTable();
            }
            return table;
        }

        public DataTable Transactions(string ArchiveId)
        {
            DataTable table = null;
            // Reads the transactions for the archive id, then returns the transactions table copy,
            // or null when the read fails.
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite) && storage.ReadTransactions(ArchiveId))
            {
                table = storage.CopyTransactionsTable();
            }
            return table;
        }

        public DataTable PrintRequests(string ArchiveID, bool GetReceiptInfo)
        {
            DataTable table = null;
            // GetReceiptInfo is passed through to the read. The result is null when the store is
            // unavailable or the read fails.
            if (EnsureStorage() && (StorageType == StorageTypes.SQLite) &&
                storage.ReadPrintRequests(ArchiveID, GetReceiptInfo))
            {
                table = storage.CopyPrintRequestsTable();
            }
            return table;
        }

        /// <summary>
        /// Makes the stores if needed and vacuums each SQLite one, the main and the error
        /// database; true when all of them were vacuumed.
        /// </summary>
        public bool VacuumDB()
        {
            try
            {
                if (EnsureStorage())
                {
                    var vacuumed = true;
                    if (StorageType == StorageTypes.SQLite)
                    {
                        vacuumed = storage.VacuumDB();
                    }
                    if (StorageTypeError == StorageTypes.SQLite)
                    {
                        // Calling errorStorage.VacuumDB() first makes the error database vacuum
                        // even after the main one failed. With the operands reversed, && would
                        // skip that call.
                        vacuumed = errorStorage.VacuumDB() && vacuumed;
                    }
                    // Example: if the main vacuum fails and the error vacuum succeeds, the result
                    // is false.
                    return vacuumed;
                }
            }
            catch (Exception exception)
            {
                // An exception from either vacuum ends here, and the method returns false.
                BreakHere("VacuumDB", exception.Message);
            }
            return false;
        }

        public bool RunScript(string script)
        {
            try
            {
                // Exceptions from running the script are logged through LogError and turned into
                // false.
                if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
                {
                    return storage.RunScript(script);
                }
            }
            catch (Exception exception)
            {
                BreakHere("RunScript", exception.Message);
            }
            return false;
        }

        public bool RunScript(string[] scripts)
        {
            try
            {
                // Same as the single-script overload, with the whole array passed to the store in
                // one call.
                if (EnsureStorage() && (StorageType == StorageTypes.SQLite))
                {
                    return storage.RunScript(scripts);
                }
            }
            catch (Exception exception)
            {
                BreakHere("RunScript", exception.Message);
            }
            return false;
        }

        public void PassDebugMessage(string message)
        {
            // Only relays the text to subscribers. Nothing is stored or logged.
            if (DebugMessageEvent != null)
            {
                DebugMessageEvent(message);
            }
        }

        public void PassSerialData(byte[] data)
        {
            // Only relays the bytes to subscribers. Nothing is stored.
            if (LoggedSerialDataEvent != null)
            {
                LoggedSerialDataEvent(data);
            }
        }
    }
}
