/*
 * Keeps the agent's data in an SQLite database behind one shared connection. Every public call
 * goes through Run, which holds m_Lock and turns an exception into ReportError plus a failure
 * value. Queries go through Cmd, which binds positional @p0, @p1… parameters on the shared
 * connection and, when one is open, the current transaction. Read and Load methods fill in-memory
 * DataTables; Ensure methods hand out those same live tables, Copy methods hand out snapshots, and
 * Update writes changed rows back. Tables are created by Schema, and bulk mode opens one
 * transaction shared by all later commands.
 */
using System;
using System.Data;
using System.IO;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;
using System.Data.SQLite;

/// <summary>
/// The tables and queries of the main database. One connection serves every thread, one call at a time.
/// Receipts serve as the print requests.
/// </summary>
sealed partial class DataStore
{
    #region fields
    /// <summary>
    /// Guards the connection, command, transaction and in-memory tables. Run and the Copy methods
    /// take it.
    /// </summary>
    private readonly object m_Lock = new object();
    /// <summary>
    /// Each table's name matches its database table, which Update relies on. Ensure methods return
    /// these same instances, so a caller that keeps one sees its rows cleared and refilled by the
    /// next Fill.
    /// </summary>
    private DataTable settingsTable = new DataTable("Settings");
    private DataTable translationsTable = new DataTable("Translations");
    private DataTable splitSaleTable = new DataTable("SplitSale");
    private DataTable hotcardsTable = new DataTable("Hotcards");
    private DataTable messagesTable = new DataTable("TransactionMessages");
    private DataTable transactionsTable = new DataTable("Transactions");
    /// <summary>
    /// Replaced by a new DataTable on every ReadPrintRequests, because its columns depend on
    /// getReceiptInfo.
    /// </summary>
    private DataTable printRequestsTable = new DataTable("Receipts");
    private DataTable transactionDataTable = new DataTable("TransactionData");
    /// <summary>
    /// Every statement is CREATE TABLE IF NOT EXISTS, so running Schema on an existing file keeps
    /// its data. NewCounterValue relies on CounterValue defaulting to 0, and Created defaults to
    /// SQLite's CURRENT_TIMESTAMP.
    /// </summary>
    private const string Schema =
        "CREATE TABLE IF NOT EXISTS Settings (SettingID TEXT PRIMARY KEY NOT NULL, SettingValue TEXT);" +
        "CREATE TABLE IF NOT EXISTS Translations (LanguageCode TEXT NOT NULL, TranslationID TEXT NOT NULL, LanguageText TEXT, PRIMARY KEY (LanguageCode, TranslationID));" +
        "CREATE TABLE IF NOT EXISTS Counters (CounterName TEXT PRIMARY KEY NOT NULL, CounterValue INTEGER NOT NULL DEFAULT 0);" +
        "CREATE TABLE IF NOT EXISTS ParameterStore (MID TEXT NOT NULL, ParamName TEXT NOT NULL, ParamDate DATETIME, ParamData BLOB, PRIMARY KEY (MID, ParamName));" +
        "CREATE TABLE IF NOT EXISTS TransactionMessages (RowID INTEGER PRIMARY KEY AUTOINCREMENT, ArchiveID TEXT, MessageType TEXT, MessageData TEXT, ActionCode TEXT, Amount INTEGER, Compare TEXT, Delivered INTEGER NOT NULL DEFAULT 0, Created DATETIME DEFAULT CURRENT_TIMESTAMP);" +
        "CREATE TABLE IF NOT EXISTS Transactions (RowID INTEGER PRIMARY KEY AUTOINCREMENT, DeviceSN TEXT, DeviceType TEXT, AppVerInfo TEXT, TransactionType INTEGER, ArchiveID TEXT, Amount INTEGER, AmountOther INTEGER, SettlementID TEXT, TerminalID TEXT, ReceiptDataMerchant TEXT, ReceiptDataCustomer TEXT, ReceiptTagsMerchant TEXT, ReceiptTagsCustomer TEXT, Result INTEGER, TVR TEXT, TSI TEXT, Created DATETIME DEFAULT CURRENT_TIMESTAMP);" +
        "CREATE TABLE IF NOT EXISTS Receipts (RowID INTEGER PRIMARY KEY AUTOINCREMENT, ReceiptType INTEGER, ArchiveID TEXT, ReceiptData TEXT, Created DATETIME DEFAULT CURRENT_TIMESTAMP);" +
        "CREATE TABLE IF NOT EXISTS TransactionData (TranID TEXT PRIMARY KEY NOT NULL, Created DATETIME DEFAULT CURRENT_TIMESTAMP);" +
        "CREATE TABLE IF NOT EXISTS Hotcards (HotcardRange TEXT PRIMARY KEY NOT NULL);" +
        "CREATE TABLE IF NOT EXISTS SplitSale (RowID INTEGER PRIMARY KEY AUTOINCREMENT, ArchiveID TEXT, Amount INTEGER);";
    #endregion

    /// <summary>
    /// Stores subscribers in errorMessageHandler, which ReportError calls.
    /// </summary>
    public event ErrorMessageEventHandler OnErrorMessage
    {
        add { errorMessageHandler += value; }
        remove { errorMessageHandler -= value; }
    }

    #region helpers
    /// <summary>
    /// The storage folder ending with a separator; an empty path means the current directory.
    /// </summary>
    private string ResolveStoragePath(string dbpath)
    {
        // Only the exact empty string falls back to the current directory. A null path reaches
        // Directory.CreateDirectory, which throws.
        if (dbpath == String.Empty)
            dbpath = Environment.CurrentDirectory;
        // Does nothing when the folder already exists.
        Directory.CreateDirectory(dbpath);
        // Trailing separators of either kind are trimmed and one is added: "C:\data" and
        // "C:\data/" both give "C:\data\" on Windows.
        return dbpath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// New file: open (which creates it) and create the tables.
    /// </summary>
    private void CreateDatabase()
    {
        // Opening the connection creates the file, and Exec then needs the open connection.
        OpenDatabase();
        // One command carries all of Schema's statements.
        Exec(Schema);
    }

    private void OpenDatabase()
    {
        connection = new SQLiteConnection(connectionString);
        connection.Open();
    }

    private void ReportError(string functionName, string errorMessage)
    {
        // Without a subscriber, the error goes to Debugging.BreakHere instead.
        if (errorMessageHandler != null)
            errorMessageHandler("DataStore", functionName, errorMessage);
        else
            Debugging.BreakHere("DataStore", functionName, errorMessage);
    }

    private SQLiteCommand Cmd(string sql, object[] values)
    {
        // Replaces the command field on every call. The command joins the open transaction, if
        // any. Values bind by position: ("a", "b") binds "a" to @p0 and "b" to @p1.
        command = new SQLiteCommand(sql, connection, transaction);
        for (int i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        return command;
    }

    private int Exec(string sql, params object[] values)
    {
        return Cmd(sql, values).ExecuteNonQuery();
    }

    private object Scalar(string sql, params object[] values)
    {
        object value = Cmd(sql, values).ExecuteScalar();
        // Both "no row" and a NULL column come back as null, so callers cannot tell them apart.
        return value == DBNull.Value ? null : value;
    }

    private bool Fill(DataTable table, string sql, params object[] values)
    {
        // Cleared first, so rows from the previous query do not remain. Fill always returns true,
        // and failures reach Run as exceptions.
        table.Clear();
        new SQLiteDataAdapter(Cmd(sql, values)).Fill(table);
        return true;
    }

    /// <summary>
    /// Writes the changed rows of an in-memory table back to its database table.
    /// </summary>
    private bool Update(DataTable table)
    {
        // SQLiteCommandBuilder attaches itself to the adapter and builds INSERT, UPDATE and DELETE
        // statements from this SELECT. That is why the instance is not kept, and why the table
        // needs a primary key.
        SQLiteDataAdapter adapter = new SQLiteDataAdapter(Cmd("SELECT * FROM " + table.TableName, new object[0]));
        new SQLiteCommandBuilder(adapter);
        adapter.Update(table);
        return true;
    }

    /// <summary>
    /// Runs work under the lock; an exception is reported and gives the failed value.
    /// </summary>
    private T Run<T>(string functionName, T failed, Func<T> work)
    {
        // The lock is reentrant, so DeleteTransactionData and SplitSaleLoaded can nest Run calls
        // on the same thread.
        lock (m_Lock)
        {
            try
            {
                return work();
            }
            catch (Exception e)
            {
                // The exception stops here. For example, GetSetting on a missing table reports the
                // error and returns false.
                ReportError(functionName, e.Message);
                return failed;
            }
        }
    }
    #endregion

    #region settings
    public bool LoadSettingsTable()
    {
        return Run("LoadSettingsTable", false, () => Fill(settingsTable, "SELECT * FROM Settings"));
    }

    /// <summary>
    /// Returns the table as last filled, which is empty until LoadSettingsTable has run.
    /// </summary>
    public DataTable EnsureSettingsTableLoaded()
    {
        return settingsTable;
    }

    /// <summary>
    /// A setting not stored (or stored as NULL) leaves the value as it was.
    /// </summary>
    public bool GetSetting(string id, ref object value)
    {
        // A database error also gives null, so it returns false just like a missing setting.
        object stored = Run<object>("GetSetting", null, () => Scalar("SELECT SettingValue FROM Settings WHERE SettingID = @p0", id));
        if (stored == null)
            return false;
        value = stored;
        return true;
    }

    public bool GetSetting(string id, ref string value)
    {
        object stored = null;
        if (!GetSetting(id, ref stored))
            return false;
        // Any stored type becomes text, for example the integer 5 becomes "5".
        value = Convert.ToString(stored);
        return true;
    }

    public bool SaveSetting(string id, string value)
    {
        // SettingID is the primary key, so an existing row is replaced. A null value stores NULL,
        // which GetSetting treats as absent.
        return Run("SaveSetting", false, () => Exec("INSERT OR REPLACE INTO Settings VALUES (@p0, @p1)", id, value) > 0);
    }
    #endregion

    #region translations
    public bool GetTranslations()
    {
        return Run("GetTranslations", false, () => Fill(translationsTable, "SELECT * FROM Translations"));
    }

    public DataTable EnsureTranslationsLoaded()
    {
        return translationsTable;
    }

    public string GetTranslation(string lang, string id)
    {
        return GetTranslation(lang, id, String.Empty);
    }

    public string GetTranslation(string lang, string id, string defaultText)
    {
        object text = Run<object>("GetTranslation", null, () => Scalar("SELECT LanguageText FROM Translations WHERE LanguageCode = @p0 AND TranslationID = @p1", lang, id));
        // No row, a NULL text and a database error all give defaultText, which the shorter
        // overload sets to String.Empty.
        return text == null ? defaultText : Convert.ToString(text);
    }

    public bool SaveTranslation(string lang, string id, string text)
    {
        return Run("SaveTranslation", false, () => Exec("INSERT OR REPLACE INTO Translations VALUES (@p0, @p1, @p2)", lang, id, text) > 0);
    }

    /// <summary>
    /// Loads ("TRANSLATIONS" or "SPLITSALE") from the database, or saves its changed rows to it.
    /// </summary>
    public bool LoadSaveData(string tableName, bool save)
    {
        // Any name other than exactly "TRANSLATIONS" selects the split sale table.
        DataTable table = tableName == "TRANSLATIONS" ? translationsTable : splitSaleTable;
        // Saving writes only rows added, changed or deleted since the last Fill.
        return Run("LoadSaveData", false, () => save ? Update(table) : Fill(table, "SELECT * FROM " + table.TableName));
    }
    #endregion

    #region counters and parameter store
    public int NewCounterValue(string counterName)
    {
        return Run("NewCounterValue", -1, () =>
        {
            // The first call inserts the counter with its default of 0 and then increments it, so
            // it returns 1; the next call returns 2. Holding the lock keeps calls through this
            // object from interleaving. An error returns -1.
            Exec("INSERT OR IGNORE INTO Counters (CounterName) VALUES (@p0); UPDATE Counters SET CounterValue = CounterValue + 1 WHERE CounterName = @p0", counterName);
            return Convert.ToInt32(Scalar("SELECT CounterValue FROM Counters WHERE CounterName = @p0", counterName));
        });
    }

    public bool SetParameterStoreParamDate(DateTime newTime, string mid, string paramName)
    {
        // Changes only ParamDate. An existing ParamData is kept, and a new row gets ParamData
        // NULL. UpdateParameterStore does the reverse.
        return Run("SetParameterStoreParamDate", false, () => Exec("INSERT INTO ParameterStore (MID, ParamName, ParamDate) VALUES (@p0, @p1, @p2) ON CONFLICT (MID, ParamName) DO UPDATE SET ParamDate = excluded.ParamDate", mid, paramName, newTime) > 0);
    }

    public DateTime GetParameterStoreParamDate(string mid, string paramName)
    {
        object date = Run<object>("GetParameterStoreParamDate", null, () => Scalar("SELECT ParamDate FROM ParameterStore WHERE MID = @p0 AND ParamName = @p1", mid, paramName));
        // A missing date or a read error gives DateTime.MinValue.
        return date == null ? DateTime.MinValue : Convert.ToDateTime(date);
    }

    public byte[] GetParameterStoreParamData(string mid, string paramName)
    {
        // Null for no row, a NULL or non-BLOB value, or an error.
        return Run("GetParameterStoreParamData", null, () => Scalar("SELECT ParamData FROM ParameterStore WHERE MID = @p0 AND ParamName = @p1", mid, paramName) as byte[]);
    }

    public bool UpdateParameterStore(string mid, string paramName, byte[] data)
    {
        return Run("UpdateParameterStore", false, () => Exec("INSERT INTO ParameterStore (MID, ParamName, ParamData) VALUES (@p0, @p1, @p2) ON CONFLICT (MID, ParamName) DO UPDATE SET ParamData = excluded.ParamData", mid, paramName, data) > 0);
    }
    #endregion

    #region hotcards and split sale
    /// <summary>
    /// Only inserts ranges; an existing range is replaced. A failure partway keeps the earlier
    /// inserts unless bulk mode is open, and a null array is reported and returns false.
    /// </summary>
    public bool LoadSaveData(string[] hotcardRange)
    {
        return Run("LoadSaveData", false, () =>
        {
            foreach (string range in hotcardRange)
                Exec("INSERT OR REPLACE INTO Hotcards VALUES (@p0)", range);
            return true;
        });
    }

    public bool HotcardsLoaded(string hotcardRange)
    {
        // True means the query ran, not that the range was found. EnsureHotcardsLoaded then holds
        // 0 or 1 rows.
        return Run("HotcardsLoaded", false, () => Fill(hotcardsTable, "SELECT * FROM Hotcards WHERE HotcardRange = @p0", hotcardRange));
    }

    public DataTable EnsureHotcardsLoaded()
    {
        return hotcardsTable;
    }

    public bool SplitSaleLoaded()
    {
        return LoadSaveData("SPLITSALE", false);
    }

    public DataTable EnsureSplitSaleLoaded()
    {
        return splitSaleTable;
    }
    #endregion

    #region messages, transactions and receipts
    public bool SaveTransactionMessage(string archiveId, string messageType, string messageData, string actionCode, int amount, string compare)
    {
        return Run("SaveTransactionMessage", false, () => Exec("INSERT INTO TransactionMessages (ArchiveID, MessageType, MessageData, ActionCode, Amount, Compare) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", archiveId, messageType, messageData, actionCode, amount, compare) > 0);
    }

    public bool SetSettlementRowStateDelivered(int rowId)
    {
        // Marks one row as delivered, which drops it from ReadAllMessagesToSend. Returns false
        // when no row has that RowID.
        return Run("SetSettlementRowStateDelivered", false, () => Exec("UPDATE TransactionMessages SET Delivered = 1 WHERE RowID = @p0", rowId) > 0);
    }

    public bool ReadMessageForCancellation(string filingCode)
    {
        // Both read methods fill the same messagesTable, so the later call replaces the earlier
        // call's rows.
        return Run("ReadMessageForCancellation", false, () => Fill(messagesTable, "SELECT * FROM TransactionMessages WHERE ArchiveID = @p0 ORDER BY RowID", filingCode));
    }

    public bool ReadAllMessagesToSend()
    {
        return Run("ReadAllMessagesToSend", false, () => Fill(messagesTable, "SELECT * FROM TransactionMessages WHERE Delivered = 0 ORDER BY RowID"));
    }

    public DataTable CopyTransctionMessagesTable()
    {
        // A snapshot that later Fills do not change.
        lock (m_Lock) return messagesTable.Copy();
    }

    public bool SaveTransaction(string deviceSN, string deviceType, string appVerInfo, int transactionType, string archiveId, int amount, int amountOther, string settlementId, string terminalId, string receiptDataMerchant, string receiptDataCustomer, string receiptTagsMerchant, string receiptTagsCustomer, int result, string tvr, string tsi)
    {
        // The 16 values bind to @p0..@p15 in column order. RowID and Created are set by the
        // database.
        return Run("SaveTransaction", false, () => Exec("INSERT INTO Transactions (DeviceSN, DeviceType, AppVerInfo, TransactionType, ArchiveID, Amount, AmountOther, SettlementID, TerminalID, ReceiptDataMerchant, ReceiptDataCustomer, ReceiptTagsMerchant, ReceiptTagsCustomer, Result, TVR, TSI) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15)",
            deviceSN, deviceType, appVerInfo, transactionType, archiveId, amount, amountOther, settlementId, terminalId, receiptDataMerchant, receiptDataCustomer, receiptTagsMerchant, receiptTagsCustomer, result, tvr, tsi) > 0);
    }

    public bool ReadTransactions(string archiveId)
    {
        return Run("ReadTransactions", false, () => Fill(transactionsTable, "SELECT * FROM Transactions WHERE ArchiveID = @p0 ORDER BY RowID", archiveId));
    }

    public DataTable CopyTransactionsTable()
    {
        lock (m_Lock) return transactionsTable.Copy();
    }

    public bool SaveReceipt(int receiptType, string archiveId, string receiptData)
    {
        return Run("SaveReceipt", false, () => Exec("INSERT INTO Receipts (ReceiptType, ArchiveID, ReceiptData) VALUES (@p0, @p1, @p2)", receiptType, archiveId, receiptData) > 0);
    }

    /// <summary>
    /// The receipts of an archive id, with their text when getReceiptInfo is set.
    /// </summary>
    public bool ReadPrintRequests(string archiveId, bool getReceiptInfo)
    {
        // The assignment runs under the lock. Callers that kept the earlier table keep its old
        // rows.
        return Run("ReadPrintRequests", false, () => Fill(printRequestsTable = new DataTable("Receipts"), "SELECT RowID, ReceiptType, ArchiveID, Created" + (getReceiptInfo ? ", ReceiptData" : "") + " FROM Receipts WHERE ArchiveID = @p0 ORDER BY RowID", archiveId));
    }

    public DataTable CopyPrintRequestsTable()
    {
        lock (m_Lock) return printRequestsTable.Copy();
    }
    #endregion

    #region transaction data
    public DataTable EnsureTransactionDataLoaded()
    {
        return transactionDataTable;
    }

    public bool ReadTransactionData()
    {
        return Run("ReadTransactionData", false, () => Fill(transactionDataTable, "SELECT * FROM TransactionData"));
    }

    /// <summary>
    /// Adds the id in memory; ReallySaveTransactionData writes it.
    /// </summary>
    public bool SaveTransactionData(string tranId)
    {
        return Run("SaveTransactionData", false, () =>
        {
            bool known = false;
            // The RowState test comes first because reading a field of a Deleted row throws, and
            // && skips that read. The check covers only what is in memory.
            foreach (DataRow row in transactionDataTable.Rows) known |= row.RowState != DataRowState.Deleted && tranId.Equals(row["TranID"]);
            if (!known)
                transactionDataTable.Rows.Add(tranId, DateTime.Now);
            return true;
        });
    }

    public bool ReallySaveTransactionData()
    {
        // Inserts the rows added by SaveTransactionData. Their Created time is the local time
        // taken in memory, not the database default.
        return Run("ReallySaveTransactionData", false, () => Update(transactionDataTable));
    }

    public bool DeleteTransactionData(string tranId)
    {
        return Run("DeleteTransactionData", false, () =>
        {
            Exec("DELETE FROM TransactionData WHERE TranID = @p0", tranId);
            // The refill also discards ids added in memory but not yet written.
            return ReadTransactionData();
        });
    }
    #endregion

    #region transactions, bulk mode and scripts
    public void BeginSQLTransaction()
    {
        // Every later command joins this transaction through Cmd, whichever thread issues it,
        // until CommitSQLTransaction clears it.
        lock (m_Lock) transaction = connection.BeginTransaction();
    }

    public void CommitSQLTransaction()
    {
        lock (m_Lock)
        {
            // Needs an earlier BeginSQLTransaction, and this call is not wrapped in Run.
            transaction.Commit();
            transaction = null;
        }
    }

    /// <summary>
    /// Bulk mode keeps one transaction open over many writes.
    /// </summary>
    public void BeginBulkMode()
    {
        // Writes on other threads between Begin and End join the same transaction too, because it
        // is a shared field.
        BeginSQLTransaction();
    }

    public void EndBulkMode()
    {
        CommitSQLTransaction();
    }

    public bool VacuumDB()
    {
        // SQLite refuses VACUUM inside an open transaction, so during bulk mode this call is
        // reported and returns false.
        return RunScript("VACUUM");
    }

    public bool RunScript(string script)
    {
        return RunScript(new string[] { script });
    }

    public bool RunScript(string[] scripts)
    {
        return Run("RunScript", false, () =>
        {
            // Scripts run in order, and the first failure stops the rest. Outside a transaction,
            // the scripts that already ran stay applied.
            foreach (string script in scripts)
                Exec(script);
            return true;
        });
    }
    #endregion
}
