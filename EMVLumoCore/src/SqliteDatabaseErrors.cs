/*
 * Writes error records to a SQLite table named Errors over one shared connection. CreateDatabase
 * opens the connection and makes sure the table exists, so SaveError and VacuumDB need it to have
 * run first. SaveError and VacuumDB take the same per-instance lock, so inserts and a vacuum never
 * run at the same time on that connection. VacuumDB passes its failures to the OnErrorMessage
 * subscribers, or to Debugging.BreakHere when there are none. SaveError always sends its failures
 * to Debugging.BreakHere.
 */
using System;
using System.IO;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;
using System.Data.SQLite;

/// <summary>
/// The error database: one table of errors, written one call at a time.
/// </summary>
sealed partial class SqliteDatabase
{
    /// <summary>
    /// This lock belongs to the instance, so two SqliteDatabase objects do not block each other.
    /// </summary>
    private readonly object m_Lock = new object();

    /// <summary>
    /// Subscribers are kept in errorMessageHandler, and ReportError is what calls them.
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
        // Only an exact empty string is replaced. A null path reaches CreateDirectory, which
        // throws ArgumentNullException.
        if (dbpath == String.Empty)
            dbpath = Environment.CurrentDirectory;
        // If the folder already exists, this call leaves it as it is.
        Directory.CreateDirectory(dbpath);
        // Trailing slashes of either kind are trimmed before one platform separator is added. On
        // Windows, "C:\db\" and "C:\db" both become "C:\db\".
        return dbpath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
    }

    private void CreateDatabase()
    {
        // The connection has to be open before the CREATE command runs on it.
        OpenDatabase();
        // IF NOT EXISTS makes repeated calls harmless. Callers supply only three columns: SQLite
        // assigns RowID and fills Created with CURRENT_TIMESTAMP, which is in UTC.
        new SQLiteCommand("CREATE TABLE IF NOT EXISTS Errors (RowID INTEGER PRIMARY KEY AUTOINCREMENT, Created DATETIME DEFAULT CURRENT_TIMESTAMP, ClassName TEXT, FunctionName TEXT, ErrorMessage TEXT)", connection).ExecuteNonQuery();
    }

    private void OpenDatabase()
    {
        // Each call builds a new connection from connectionString and stores it in the field that
        // every command uses.
        connection = new SQLiteConnection(connectionString);
        connection.Open();
    }

    private void ReportError(string functionName, string errorMessage)
    {
        // When there are no subscribers, the message goes to Debugging.BreakHere, tagged with this
        // class name.
        if (errorMessageHandler != null)
            errorMessageHandler("SqliteDatabase", functionName, errorMessage);
        else
            Debugging.BreakHere("SqliteDatabase", functionName, errorMessage);
    }
    #endregion

    /// <summary>
    /// Stores one error; false when the database is not open or the insert fails.
    /// </summary>
    public bool SaveError(string className, string functionName, string errorMessage)
    {
        lock (m_Lock)
        {
            try
            {
                // The values are bound as parameters and never written into the SQL text, so
                // quotes in a message cannot change the statement.
                SQLiteCommand command = new SQLiteCommand("INSERT INTO Errors (ClassName, FunctionName, ErrorMessage) VALUES (@p0, @p1, @p2)", connection);
                command.Parameters.AddWithValue("@p0", className);
                command.Parameters.AddWithValue("@p1", functionName);
                command.Parameters.AddWithValue("@p2", errorMessage);
                // ExecuteNonQuery returns the number of rows changed. Inserting one row gives 1,
                // so the method returns true.
                return command.ExecuteNonQuery() > 0;
            }
            catch (Exception e)
            {
                // SaveError failures go only to Debugging.BreakHere and never reach OnErrorMessage
                // subscribers.
                Debugging.BreakHere("SqliteDatabase", "SaveError", e.Message);
                return false;
            }
        }
    }

    public bool VacuumDB()
    {
        // Holding the same lock as SaveError means no insert can run while VACUUM rebuilds the
        // database file.
        lock (m_Lock)
        {
            try
            {
                new SQLiteCommand("VACUUM", connection).ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                // Unlike SaveError, a failure here is passed on through ReportError, so
                // subscribers can see it.
                ReportError("VacuumDB", e.Message);
                return false;
            }
        }
    }
}
