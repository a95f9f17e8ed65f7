/*
 * Opens or creates a SQLite database file named csv under the resolved storage path, building the
 * connection string first and then choosing create or open by whether the file exists.
 */
using System;
using System.IO;
using fi.zenleren.EMVLumoErrors;
using System.Data.SQLite;

sealed partial class SqliteDatabase
{
    // fields
    private ErrorMessageEventHandler errorMessageHandler;
    private SQLiteConnection connection;
    private string connectionString = String.Empty;

    // destructor
    ~SqliteDatabase()
    {
    }

    // constructor
    public SqliteDatabase(string dbpath)
    {
        string vdb = "csv";
        if (dbpath == null)
        {
            dbpath = String.Empty;
        }
        try
        {
            dbpath = ResolveStoragePath(dbpath);
            connectionString = "Data Source=" + dbpath + vdb + "; Version=3;";
            if (!File.Exists(dbpath + vdb))
            {
                CreateDatabase();
            }
            else
            {
                OpenDatabase();
            }

        }
        catch (Exception e)
        {
            // Unlike DataStore, a failure is only reported here, not rethrown, so the constructor
            // still returns an object after an error.
            ReportError("OfflineDb Instantiation", e.Message);
        }

    } // Constructor -->
}
