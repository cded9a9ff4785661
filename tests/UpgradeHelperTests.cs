/*
 * Exercises UpgradeHelper against real folders, the machine registry and process environment
 * variables. xUnit builds a new instance per test, so the constructor runs before every test. It
 * registers the instance's name-to-id mapping plus its BackupDirectory and DefaultData values
 * under the key SqlDatabaseHelper reads, points windir at a temp folder and creates the
 * application folder; Dispose removes all of it. Each test then lays out files, calls one step and
 * checks where files landed and what they contain.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace InstallUpgradeHelper.Tests
{
    /// <summary>
    /// Each test gets the instance IUHTEST in Mono's registry, the CTX application's folder under
    /// CommonApplicationData and a windir of its own; all are removed afterwards.
    /// </summary>
    public class UpgradeHelperTests : IDisposable
    {
        private const string Instance = "IUHTEST";
        /// <summary>
        /// The mapped id names the registry key holding the instance's values, so it must match
        /// what ReadInstanceValue looks up for Instance.
        /// </summary>
        private const string InstanceId = "MSSQL10_50.IUHTEST";
        /// <summary>
        /// Must equal SqlDatabaseHelper's SqlServerKey, or the helper would not find the values
        /// written here.
        /// </summary>
        private const string SqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server";

        /// <summary>
        /// A fresh GUID in "N" form, 32 hex digits with no hyphens, keeps each test's temp tree
        /// apart from other runs.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "iuh-" + Guid.NewGuid().ToString("N"));
        private readonly string _appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"AlraLio\EasyTrax");
        private readonly string _previous;
        private readonly string _backup;
        private readonly string _data;
        private readonly UpgradeHelper _helper = new UpgradeHelper();

        public UpgradeHelperTests()
        {
            // Only the previous folder exists up front; _backup and _data are just paths, so each
            // test decides whether they exist.
            _previous = Directory.CreateDirectory(Path.Combine(_root, "previous")).FullName;
            _backup = Path.Combine(_root, "backup");
            _data = Path.Combine(_root, "data");
            Directory.CreateDirectory(_appFolder);
            // Gives this process a windir of its own under _root, so %windir% lookups resolve into
            // the temp tree.
            Environment.SetEnvironmentVariable("windir", Directory.CreateDirectory(Path.Combine(_root, "windows")).FullName);
            SetSqlServerValue(@"Instance Names\SQL", Instance, InstanceId);
            SetSqlServerValue(InstanceId + @"\MSSQLServer", "BackupDirectory", _backup);
            // With DefaultData present, GetSqlDataFolder returns _data; the data-root test deletes
            // this value to force the fallback.
            SetSqlServerValue(InstanceId + @"\MSSQLServer", "DefaultData", _data);
        }

        public void Dispose()
        {
            // Other instances may share this key, so only this test's value is removed; false
            // means a missing value throws nothing.
            using (var names = Registry.LocalMachine.OpenSubKey(SqlServerKey + @"\Instance Names\SQL", true))
            {
                names.DeleteValue(Instance, false);
            }
            // False again tolerates a tree that a test already removed in part.
            Registry.LocalMachine.DeleteSubKeyTree(SqlServerKey + @"\" + InstanceId, false);
            Directory.Delete(_appFolder, true);
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// CreateSubKey opens or creates every key along the path.
        /// </summary>
        private static void SetSqlServerValue(string keyPath, string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(SqlServerKey + @"\" + keyPath))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Creates the folder first and returns the file's full path; contents default to "x".
        /// </summary>
        private string WriteFile(string folder, string name, string contents = "x")
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, contents);
            return path;
        }

        [Fact]
        public void FindAndReplaceEnvironmentVariables_ExpandsNamesAgainAfterEachValue()
        {
            // Expanding "%IUH_OUTER%/ini" gives "%IUH_INNER%/data/ini", and only a second pass
            // yields "/legacy/data/ini".
            Environment.SetEnvironmentVariable("IUH_OUTER", "%IUH_INNER%/data");
            Environment.SetEnvironmentVariable("IUH_INNER", "/legacy");

            Assert.Equal("/legacy/data/ini", _helper.FindAndReplaceEnvironmentVariables("%IUH_OUTER%/ini"));
        }

        [Fact]
        public void FindAndReplaceEnvironmentVariables_LeavesUnknownAndEmptyNames()
        {
            // An unset name keeps its percent signs, and neither "%%" nor a lone "%c" is treated
            // as a name.
            Assert.Equal("%IUH_UNSET%/ini", _helper.FindAndReplaceEnvironmentVariables("%IUH_UNSET%/ini"));
            Assert.Equal("/a%%b/%c", _helper.FindAndReplaceEnvironmentVariables("/a%%b/%c"));
        }

        [Fact]
        public void UpgradeIniFiles_MovesIniFilesAndEditsThemForCapricorn()
        {
            WriteFile(_previous, "Database.ini", "[Server]\nName=ATSII\n");
            WriteFile(_previous, "PressTool.ini", "[measurement]\nUnits=mm\n\n[other]\nA=1\n");
            WriteFile(_previous, "notes.txt");

            Assert.True(_helper.UpgradeIniFiles(_previous, "CTX"));

            // Only .ini files leave the previous folder; notes.txt stays.
            Assert.Equal(new[] { Path.Combine(_previous, "notes.txt") }, Directory.GetFiles(_previous));
            // Name is rewritten to the application type, and the "\n" endings come back unchanged.
            Assert.Equal("[Server]\nName=CTX\n", File.ReadAllText(Path.Combine(_appFolder, "Database.ini")));
            // Per FindKey, the last non-blank line of [measurement] is index 1, so sectionEnd is 2
            // and the new key goes before the blank line.
            Assert.Equal(new[] { "[measurement]", "Units=mm", "CalibrationSpaceType=0", "", "[other]", "A=1" },
                File.ReadAllLines(Path.Combine(_appFolder, "PressTool.ini")));
        }

        [Fact]
        public void UpgradeIniFiles_AddsMeasurementSectionToMissingPressToolIniAndKeepsExistingValue()
        {
            WriteFile(_previous, "Database.ini", "[Server]\n");
            Assert.True(_helper.UpgradeIniFiles(_previous, "CTX"));
            // Without a PressTool.ini, the section and key are appended to a new file.
            Assert.Equal(new[] { "[measurement]", "CalibrationSpaceType=0" }, File.ReadAllLines(Path.Combine(_appFolder, "PressTool.ini")));

            WriteFile(_previous, "Database.ini", "[Server]\n");
            WriteFile(_previous, "PressTool.ini", "[Measurement]\n calibrationspacetype = 2\n");
            Assert.True(_helper.UpgradeIniFiles(_previous, "CTX"));
            // Section and key match ignoring case and surrounding spaces, so the value 2 stays and
            // the file is untouched.
            Assert.Equal("[Measurement]\n calibrationspacetype = 2\n", File.ReadAllText(Path.Combine(_appFolder, "PressTool.ini")));
        }

        [Fact]
        public void UpgradeIniFiles_FailsForCapricornWithoutDatabaseIni()
        {
            WriteFile(_previous, "PressTool.ini");

            // For CTX, a missing Database.ini makes the step fail.
            Assert.False(_helper.UpgradeIniFiles(_previous, "CTX"));
        }

        [Fact]
        public void UpgradeCustomTargets_MovesTextFilesIntoCustomTargets()
        {
            WriteFile(_previous, "target.txt", "T");
            WriteFile(_previous, "settings.ini");

            Assert.True(_helper.UpgradeCustomTargets(_previous, "CTX"));

            Assert.Equal("T", File.ReadAllText(Path.Combine(_appFolder, "CustomTargets", "target.txt")));
            // Only .txt files move; the .ini file stays behind.
            Assert.Equal(new[] { Path.Combine(_previous, "settings.ini") }, Directory.GetFiles(_previous));
        }

        [Fact]
        public void Upgrades_SucceedWithoutPreviousFolderAndFailWithoutNewFolderOrKnownType()
        {
            var missing = Path.Combine(_root, "missing");

            // A missing previous folder counts as nothing to do; a missing destination is a
            // failure.
            Assert.True(_helper.UpgradeIniFilesForPath(missing, _appFolder, false));
            Assert.False(_helper.UpgradeIniFilesForPath(_previous, missing, false));
            Assert.False(_helper.UpgradeIniFiles(_previous, "XTX"));
            Assert.True(_helper.UpgradeCustomTargets(missing, "CTX"));
            Assert.False(_helper.UpgradeCustomTargets(_previous, "XTX"));
            // Besides the unknown XTX, PDCSII is also rejected for custom targets.
            Assert.False(_helper.UpgradeCustomTargets(_previous, "PDCSII"));
        }

        [Fact]
        public void UpgradeDBBackupFiles_MovesBackupsIntoTheInstancesBackupFolder()
        {
            var legacy = Path.Combine(_root, "legacyBackup");
            WriteFile(legacy, "Site.bak", "B");
            Directory.CreateDirectory(_backup);

            // ".\IUHTEST" works because only the part after the last backslash names the instance.
            Assert.True(_helper.UpgradeDBBackupFiles(legacy, @".\" + Instance));

            Assert.Equal("B", File.ReadAllText(Path.Combine(_backup, "Site.bak")));
            Assert.Empty(Directory.GetFiles(legacy));
        }

        [Fact]
        public void UpgradeDBBackupFiles_LeavesDefaultDatabaseAndBackupsAlreadyMoved()
        {
            var legacy = Path.Combine(_root, "legacyBackup");
            WriteFile(legacy, "DefaultDatabase.bak", "old default");
            WriteFile(legacy, "Site.bak", "old");
            WriteFile(_backup, "Site.bak", "new");

            Assert.True(_helper.UpgradeDBBackupFiles(legacy, Instance));

            // DefaultDatabase.bak is never moved, and a backup already at the destination is
            // neither overwritten nor moved, so both legacy files remain.
            Assert.Equal(2, Directory.GetFiles(legacy).Length);
            Assert.Equal("new", File.ReadAllText(Path.Combine(_backup, "Site.bak")));
            Assert.False(File.Exists(Path.Combine(_backup, "DefaultDatabase.bak")));
        }

        [Fact]
        public void UpgradeDBBackupFiles_KeepsLegacyBackupWhenBackupFolderIsMissing()
        {
            var legacy = Path.Combine(_root, "legacyBackup");
            var backup = WriteFile(legacy, "Site.bak");

            // A missing backup folder still reports success and leaves the legacy file where it
            // was.
            Assert.True(_helper.UpgradeDBBackupFiles(legacy, Instance));

            Assert.True(File.Exists(backup));
        }

        [Fact]
        public void UpgradeDB_CopiesDataFilesAndWritesMarker()
        {
            var legacy = Path.Combine(_root, "legacyData");
            WriteFile(legacy, "Site.mdf", "M");
            WriteFile(legacy, "Site_log.ldf", "L");

            // Data files are copied, not moved, and an UPGRADED marker is written into the legacy
            // folder.
            Assert.True(_helper.UpgradeDB(legacy, "Site", @"(local)\" + Instance));

            Assert.Equal("M", File.ReadAllText(Path.Combine(_data, "Site.mdf")));
            Assert.Equal("L", File.ReadAllText(Path.Combine(_data, "Site_log.ldf")));
            Assert.True(File.Exists(Path.Combine(legacy, "UPGRADED")));
            Assert.True(File.Exists(Path.Combine(legacy, "Site.mdf")));
        }

        [Fact]
        public void UpgradeDB_UsesDataRootWithoutDefaultDataAndSkipsCopyAfterMarker()
        {
            // Removing MSSQLServer drops DefaultData, so the data folder falls back to SQLDataRoot
            // plus DATA.
            Registry.LocalMachine.DeleteSubKeyTree(SqlServerKey + @"\" + InstanceId + @"\MSSQLServer");
            SetSqlServerValue(InstanceId + @"\Setup", "SQLDataRoot", Path.Combine(_root, "server"));
            var legacy = Path.Combine(_root, "legacyData");
            WriteFile(legacy, "Site.mdf");
            WriteFile(legacy, "Site_log.ldf");
            // With the CTX_UPGRADED marker present, no data files are copied.
            WriteFile(legacy, "CTX_UPGRADED");

            Assert.True(_helper.UpgradeDB(legacy, "Site", Instance));

            Assert.Empty(Directory.GetFiles(Path.Combine(_root, "server", "DATA")));
        }

        [Fact]
        public void UpgradeDatabaseFiles_FailForInstanceNotInRegistry()
        {
            var legacy = Directory.CreateDirectory(Path.Combine(_root, "legacy")).FullName;

            // An instance without a registry mapping makes both database steps fail.
            Assert.False(_helper.UpgradeDBBackupFiles(legacy, @".\IUHMISSING"));
            Assert.False(_helper.UpgradeDB(legacy, "Site", @".\IUHMISSING"));
        }

        [Fact]
        public void Grants_RunWhatTheyCanHere()
        {
            Assert.False(_helper.GrantFullAccessToCommonAppDataApplicationPath("XTX"));
            Assert.True(_helper.GrantFullAccessSoftLocxLicenseLocation());
            Assert.True(_helper.GrantFullAccessWindowsAlraLioIniFile());

            // The result is not asserted; only the backup folder's creation is checked.
            _helper.GrantFullAccessToSQLDatabaseBackupDirectory(Instance);
            Assert.True(Directory.Exists(_backup));
        }

        [Fact]
        public void CreateDirectoryIfDoesntExist_CreatesFolderAndLogsIt()
        {
            // Both levels are missing, so the helper must create nested folders.
            var folder = Path.Combine(_root, "a", "b");

            _helper.CreateDirectoryIfDoesntExist(folder);

            Assert.True(Directory.Exists(folder));
            Assert.Contains("Creating folder [" + folder + "]", File.ReadAllText(@"C:\InstallUpgrade.log."));
        }

        [Fact]
        public void GetLicenseStatus_ReachesTheNativeLibrary()
        {
            // Passes when the call throws nothing; its result is not checked.
            new Xdbmgr().GetLicenseStatus("IUH");
        }
    }
}
