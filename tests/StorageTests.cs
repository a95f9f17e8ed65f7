/*
 * Checks DataStorage against a temporary folder of its own and checks TxtLogger's level filter.
 * Most facts write through one DataStorage and read or act through a new one on the same folder,
 * so a passing result shows the data reached the disk and not just an object's memory. Dispose
 * removes the folder only if some fact created it.
 */
using System;
using System.Data.SQLite;
using System.IO;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;
using Xunit;

namespace LumoTests
{
    /// <summary>
    /// DataStorage as LumoBase and the servers use it (a folder of its own), and TxtLogger.
    /// </summary>
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, so facts never see each other's databases.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(m_Folder))
                Directory.Delete(m_Folder, true);
        }

        [Fact]
        public void SavedSettingIsReadBackThroughANewStorage()
        {
            // Written by one instance and read back by a second, separate one.
            Assert.True(new DataStorage(m_Folder).SaveSettingString("EMVLumoAgent_ServerPort", "1234"));
            string value = "0";
            Assert.True(new DataStorage(m_Folder).GetSettingString("EMVLumoAgent_ServerPort", ref value));
            Assert.Equal("1234", value);
        }

        [Fact]
        public void SettingNeverStoredLeavesTheValue()
        {
            string value = "60000";
            // A miss returns false and leaves the ref argument as it was, so the caller's default
            // survives.
            Assert.False(new DataStorage(m_Folder).GetSettingString("EMVLumo_OldTCP_ServerPort", ref value));
            Assert.Equal("60000", value);
        }

        [Fact]
        public void ReceivedErrorIsStoredInTheErrorDatabase()
        {
            DataStorage storage = new DataStorage(m_Folder);
            // The stores open on first use, as when LumoBase reads its settings before an error.
            string value = "";
            storage.GetSettingString("BoxRS232", ref value);
            storage.ReceiveError("LumoBase", "Init", "port missing");
            // Opens the error database file, named "csv", directly with System.Data.SQLite,
            // bypassing DataStorage.
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + Path.Combine(m_Folder, "csv")))
            {
                db.Open();
                // The SQL joins class, function and message with single spaces, so the three
                // arguments above produce exactly the expected string.
                Assert.Equal("LumoBase Init port missing", new SQLiteCommand("SELECT ClassName || ' ' || FunctionName || ' ' || ErrorMessage FROM Errors", db).ExecuteScalar());
            }
        }

        [Fact]
        public void ScriptAndVacuumRunOnANewStorage()
        {
            Assert.True(new DataStorage(m_Folder).RunScript("CREATE TABLE Extra (Id INTEGER)"));
            Assert.True(new DataStorage(m_Folder).VacuumDB());
        }

        [Fact]
        public void LoggerWritesOnlyLevelsThatAreOn()
        {
            // LogLevel is static and shared by every logger, so it is saved here and put back
            // before the asserts.
            TxtLogger.LogLevel was = TxtLoggerSettings.LogLevel;
            TxtLoggerSettings.LogLevel = TxtLogger.LogLevel.Error;
            string id = Guid.NewGuid().ToString("N");
            // A Guid in each message keeps this run's lines apart from earlier ones in the shared
            // daily file.
            new TxtLogger().Log(TxtLogger.LogLevel.LEVEL_ERROR, TxtLogger.LogType.FILE, "on " + id);
            new TxtLogger().Log(TxtLogger.LogLevel.Debug, TxtLogger.LogType.FILE, "off " + id);
            TxtLoggerSettings.LogLevel = was;
            // The log file sits in the current working directory and is named after today's date
            // in yyyy_MM_dd form.
            string log = File.ReadAllText("EMVLumo-" + DateTime.Now.ToString("yyyy_MM_dd") + ".log");
            // The level and type names come before the message text in a written line.
            Assert.Contains("ERROR FILE on " + id, log);
            Assert.DoesNotContain("off " + id, log);
        }
    }
}
