/*
 * Opens or creates a SQLite configuration database, and holds the connection, command, transaction
 * and in-memory DataTables for configuration, key-revocation and skimming data. The constructor
 * fills in a default file name and resolves the storage directory. It then creates the file if it
 * is missing and opens it otherwise, and any failure is reported through ReportError and rethrown.
 * The finalizer disposes the five config tables and the revoked-certificate import table.
 */
using System;
using System.Data;
using System.IO;
using fi.zenleren.EMVLumoErrors;
using System.Data.SQLite;

sealed partial class DataStore
{
    // fields
    private ErrorMessageEventHandler errorMessageHandler;
    private SQLiteConnection connection;
    private SQLiteCommand command;
    private SQLiteTransaction transaction;
    private string connectionString = String.Empty;
    private DataTable keyRevocationImportTable = new DataTable("KeyRevocationImportTransaction");
    private DataTable configsEvTable = new DataTable("ESiCCJ_ConfigsEV");
    private DataTable configsEvCapkTable = new DataTable("ESiCCJ_ConfigsEV_Capk");
    private DataTable configsEmvTable = new DataTable("ESiCCJ_ConfigsEMV");
    private DataTable configsEmvCapkTable = new DataTable("ESiCCJ_ConfigsEMV_Capk");
    private DataTable configsEmvAidTable = new DataTable("ESiCCJ_ConfigsEMV_Aid");
    private DataTable skimmingTable = new DataTable("ESiCCJ_Skimming");
    private DataTable revokedCapkTable = new DataTable("ESiCCJ_Revoked_Capk");
    private DataTable revokedCertificateImportTable = new DataTable("ESiCCJ_RevokedCertificateImport");
    private string auxiliaryText = "";

    // constructor
    public DataStore(string dbpath, string dbname)
    {
        // A null or empty name falls back to the default, so with dbname null and an empty
        // resolved path the connection string is "Data Source=ESiCC2_Config.dbc; Version=3;".
        if (dbname == String.Empty || dbname == null)
        {
            dbname = "ESiCC2_Config.dbc";
        }
        if (dbpath == null)
        {
            dbpath = String.Empty;
        }
        try
        {
            // The resolved path is joined to the file name by plain concatenation, so a non-empty
            // directory must already end with a separator. The same joined string decides, through
            // File.Exists, whether to create or open.
            dbpath = ResolveStoragePath(dbpath);
            connectionString = "Data Source=" + dbpath + dbname + "; Version=3;";
            if (!File.Exists(dbpath + dbname))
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
            ReportError("OfflineDb Instantiation", e.Message);
            throw e;
        }
    }

    // destructor
    ~DataStore()
    {
        // disposeTables
        if (configsEvTable != null)
            configsEvTable.Dispose();
        configsEvTable = null;
        if (configsEvCapkTable != null)
            configsEvCapkTable.Dispose();
        configsEvCapkTable = null;
        if (configsEmvTable != null)
            configsEmvTable.Dispose();
        configsEmvTable = null;
        if (configsEmvCapkTable != null)
            configsEmvCapkTable.Dispose();
        configsEmvCapkTable = null;
        if (configsEmvAidTable != null)
            configsEmvAidTable.Dispose();
        configsEmvAidTable = null;
        if (revokedCertificateImportTable != null)
            revokedCertificateImportTable.Dispose();
        revokedCertificateImportTable = null;

    }
}
