// Stand-in for the maker's licence library TFLicenceGeneralTools (not available here).
// - GetMachineCode: a code computed from this machine's name.
// - CheckLicenseModule: stands in for the licence server and always refuses.
// - clsTcp.clsClient.ExecuteNonQuery: runs the given T-SQL on MariaDB (sql_mode=MSSQL) through MySqlConnector.
using System;
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;

namespace TFLicenceGeneralTools
{
    public static class clsCheck
    {
        public static string GetMachineCode(string strConnectionString, bool bRefresh)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
                return BitConverter.ToString(hash, 0, 10).Replace("-", "");
            }
        }

        public static void CheckLicenseModule(string strConnectionString, string strModule, out bool bExists, out string strExpireDate,
            out int iNumber, out bool bIsValid, out int iRemainDays, out string strRetMessage)
        {
            bExists = false;
            strExpireDate = "";
            iNumber = 0;
            bIsValid = false;
            iRemainDays = -1;
            strRetMessage = "Licence stand-in: no licence server here, module " + strModule + " refused";
        }
    }

    public static class clsTcp
    {
        public static class clsClient
        {
            // 0 on success; otherwise 1 and the error in strErrorMessage
            public static int ExecuteNonQuery(string strConnectionString, string strQuery, ref string strErrorMessage)
            {
                try
                {
                    using (var connection = new MySqlConnection(strConnectionString))
                    {
                        connection.Open();
                        using (var command = new MySqlCommand("SET SESSION sql_mode = 'MSSQL'", connection))
                            command.ExecuteNonQuery();
                        using (var command = new MySqlCommand(strQuery, connection))
                            command.ExecuteNonQuery();
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    strErrorMessage = ex.Message;
                    return 1;
                }
            }
        }
    }
}
