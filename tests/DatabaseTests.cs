/*
 * Tests Program.LogUpdateToDatabase against the database named in Config/NorvivexServer.xml. Each
 * test gets a fresh Sandbox with an emptied update-log table and one licence row holding this
 * machine's code, plus a uniquely named log file, and Program pointed at the sandbox. The cases
 * are a normal insert, a missing licence row, a missing config file and an unreachable server.
 * They check the row contents or the lines in the log file.
 */
using System;
using System.Globalization;
using System.IO;
using MSILog;
using Xunit;

namespace VellaZa.Tests
{
    // LogUpdateToDatabase against MariaDB, with the shipped Config/NorvivexServer.xml
    public class DatabaseTests : IDisposable
    {
        private readonly Sandbox m_Box = new Sandbox();
        /// <summary>
        /// The GUID keeps each test's log file separate, so the Log checks see only this test's
        /// lines.
        /// </summary>
        private readonly string m_strLogName = "VellaZa-" + Guid.NewGuid().ToString("N");

        public DatabaseTests()
        {
            m_Box.AddDatabase();
            Program.m_Log = new clsLog(m_strLogName);
            // Program.currentDir and Program.m_Log are static, so each test points them at its own
            // sandbox and log before calling Program.
            Program.currentDir = m_Box.Install + "/";
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(Path.GetTempPath(), m_strLogName + ".log"));
            m_Box.Dispose();
        }

        private string Log => File.ReadAllText(Path.Combine(Path.GetTempPath(), m_strLogName + ".log"));

        [Fact]
        public void LogUpdate_InsertsRowForThisMachine()
        {
            var pc = new PersianCalendar();
            DateTime now = DateTime.Now;

            Assert.True(Program.LogUpdateToDatabase());

            Assert.Equal(1L, Sandbox.Sql("SELECT COUNT(*) FROM TF_AutoUpdateLog"));
            // Date holds the Persian calendar date as yyyymmdd. For example, 1404/5/12 gives
            // 1404*10000 + 5*100 + 12 = 14040512.
            Assert.Equal(pc.GetYear(now) * 10000 + pc.GetMonth(now) * 100 + pc.GetDayOfMonth(now), Sandbox.Sql("SELECT `Date` FROM TF_AutoUpdateLog"));
            int time = (int)Sandbox.Sql("SELECT `Time` FROM TF_AutoUpdateLog");
            // Time is read as hhmmss, so 103015 becomes 10:30:15. The stored time may be up to one
            // second before the moment taken before the call, because seconds are truncated, and
            // up to 60 seconds after it.
            Assert.InRange((new TimeSpan(time / 10000, time / 100 % 100, time % 100) - now.TimeOfDay).TotalSeconds, -1, 60);
            // The row must point at the id of the licence row that AddDatabase created from this
            // machine's code.
            Assert.Equal(Sandbox.Sql("SELECT TF_Id FROM TF_Licence"), Sandbox.Sql("SELECT MachineCodePointer FROM TF_AutoUpdateLog"));
            // Adding 0 turns the two flag columns into numbers. Both are expected to be 0,
            // followed by this machine's name.
            Assert.Equal("0 0 " + Environment.MachineName, Sandbox.Sql("SELECT CONCAT(isServer + 0, ' ', isRecorder + 0, ' ', PC_Name) FROM TF_AutoUpdateLog"));
        }

        [Fact]
        public void LogUpdate_WithoutLicenceRow_InsertsNothing()
        {
            Sandbox.Sql("DELETE FROM TF_Licence");
            Program.LogUpdateToDatabase();
            Assert.Equal(0L, Sandbox.Sql("SELECT COUNT(*) FROM TF_AutoUpdateLog"));
        }

        [Fact]
        public void LogUpdate_WithoutConfig_ReturnsFalse()
        {
            File.Delete(Path.Combine(m_Box.Install, "Config", "NorvivexServer.xml"));
            Assert.False(Program.LogUpdateToDatabase());
            Assert.Contains("NorvivexServer.xml file not found", Log);
            Assert.Contains("Failed to log update to TF_AutoUpdateLog table", Log);
        }

        [Fact]
        public void LogUpdate_ServerDown_ReturnsFalse()
        {
            string config = Path.Combine(m_Box.Install, "Config", "NorvivexServer.xml");
            // Port 1 makes the connection fail, so the call must return false, log the connect
            // error and insert no row.
            File.WriteAllText(config, File.ReadAllText(config).Replace("Port=3306", "Port=1"));
            Assert.False(Program.LogUpdateToDatabase());
            Assert.Contains("Failed to log update to TF_AutoUpdateLog table: Unable to connect", Log);
            Assert.Equal(0L, Sandbox.Sql("SELECT COUNT(*) FROM TF_AutoUpdateLog"));
        }
    }
}
