using System.IO;
using Microsoft.Win32;

namespace InstallUpgradeHelper
{
    /// <summary>
    /// Reads a SQL Server instance's folders from HKEY_LOCAL_MACHINE, in the 64-bit registry view
    /// first and then in the 32-bit view. Missing instances or values give null.
    /// </summary>
    public class SqlDatabaseHelper
    {
        private const string SqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server";

        public string GetSQLBackupFolderPath(string databaseInstance)
        {
            return ReadInstanceValue(databaseInstance, "MSSQLServer", "BackupDirectory");
        }

        public string GetSqlDataFolder(string databaseInstance)
        {
            var dataFolder = ReadInstanceValue(databaseInstance, "MSSQLServer", "DefaultData");
            if (!string.IsNullOrEmpty(dataFolder))
            {
                return dataFolder;
            }

            // Without DefaultData the server keeps its databases in DATA under its data root.
            var dataRoot = ReadInstanceValue(databaseInstance, "Setup", "SQLDataRoot");
            return string.IsNullOrEmpty(dataRoot) ? null : Path.Combine(dataRoot, "DATA");
        }

        public string GetMDFFileName(string databaseName)
        {
            return databaseName + ".mdf";
        }

        public string GetLDFFileName(string databaseName)
        {
            return databaseName + "_log.ldf";
        }

        /// <summary>
        /// The instance name is the part after the last '\' ("(local)\CTX" gives CTX); its id, such
        /// as MSSQL10_50.CTX, names the key that holds the value under subKeyName.
        /// </summary>
        private static string ReadInstanceValue(string databaseInstance, string subKeyName, string valueName)
        {
            var instanceName = databaseInstance.Substring(databaseInstance.LastIndexOf('\\') + 1);

            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    var instanceId = ReadValue(localMachine, SqlServerKey + @"\Instance Names\SQL", instanceName);
                    if (string.IsNullOrEmpty(instanceId))
                    {
                        continue;
                    }

                    var value = ReadValue(localMachine, SqlServerKey + @"\" + instanceId + @"\" + subKeyName, valueName);
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        private static string ReadValue(RegistryKey baseKey, string keyPath, string valueName)
        {
            using (var key = baseKey.OpenSubKey(keyPath))
            {
                return key == null ? null : key.GetValue(valueName) as string;
            }
        }
    }
}
