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
            // The resolved path is joined directly to "csv" with no separator.
            dbpath = bc(dbpath);
            connectionString = "Data Source=" + dbpath + vdb + "; Version=3;";
            if (!File.Exists(dbpath + vdb))
            {
                be();
            }
            else
            {
                bc();
            }

        }
        catch (Exception e)
        {
            // Failures are only reported here and not rethrown, so construction succeeds even when
            // opening fails.
            bc("OfflineDb Instantiation", e.Message);
        }

    } // Constructor -->
}
