/*
 * Moves files left by an earlier installation into the current locations and adjusts access rights
 * there. INI files and custom target text files are copied into a per-application folder under
 * common application data, chosen from an application-type code, and are then deleted from the old
 * folder. For three of those codes, Database.ini and PressTool.ini are also edited after the move.
 * Database backup files and MDF/LDF data files go to folders reported by the SqlDatabaseHelper,
 * which is either injected or created by the parameterless constructor. Messages go through
 * LogMsg, and failures are mostly logged and returned as false rather than thrown.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace InstallUpgradeHelper
{
    public class UpgradeHelper
    {
        /// <summary>
        /// UpgradeDBBackupFiles skips a backup with exactly this name. The comparison is ordinal
        /// and case-sensitive.
        /// </summary>
        private const string DefaultDatabase = "DefaultDatabase.bak";
        /// <summary>
        /// Marker files written into the legacy data folder after UpgradeDB copies the MDF and LDF.
        /// If either marker exists, later runs skip the copy.
        /// </summary>
        private const string CtxUpgradedFile = "CTX_UPGRADED";
        private const string UpgradedFile = "UPGRADED";
        /// <summary>
        /// Supplies SQL backup and data folder paths and the MDF/LDF file names. The constructor
        /// does not check it for null.
        /// </summary>
        private readonly SqlDatabaseHelper _databaseHelper;

        public UpgradeHelper(SqlDatabaseHelper databaseHelper)
        {
            _databaseHelper = databaseHelper;
        }

        public UpgradeHelper()
            : this(new SqlDatabaseHelper())
        {
        }

        /// <summary>
        /// Expands %NAME% tokens one at a time from the left, recursing on the rebuilt string. It
        /// stops and returns the string as it stands at the first lone '%', an empty "%%" pair, or
        /// a variable that is unset or empty, so any later tokens stay unexpanded. Example: with
        /// TEMP=C:\T, "%TEMP%\a" becomes "C:\T\a", and the recursive call finds no '%' and returns
        /// it. A null path throws NullReferenceException at the first IndexOf.
        /// </summary>
        public string FindAndReplaceEnvironmentVariables(string path)
        {
            var firstIndexOfPercent = path.IndexOf('%');
            if (firstIndexOfPercent >= 0)
            {
                var secondIndexOfPercent = path.IndexOf('%', firstIndexOfPercent + 1);
                if (secondIndexOfPercent >= 0)
                {
                    // A gap of 1 means adjacent percent signs with no name between them; that case
                    // falls through and the path is returned unchanged.
                    if (secondIndexOfPercent - firstIndexOfPercent > 1)
                    {
                        var variableName = path.Substring(firstIndexOfPercent + 1, secondIndexOfPercent - firstIndexOfPercent - 1);
                        var variableValue = Environment.GetEnvironmentVariable(variableName);

                        if (string.IsNullOrEmpty(variableValue))
                        {
                            // variable wasn't found, return original string
                            return path;
                        }
                        else
                        {
                            // Joins the text before the opening '%', the value, and everything
                            // after the closing '%'. The second Substring length is the exact
                            // count of characters remaining.
                            var strippedPath = path.Substring(0, firstIndexOfPercent) + variableValue
                                + path.Substring(secondIndexOfPercent + 1, path.Length - (secondIndexOfPercent + 1));
                            // The recursive call rescans from the start, so a '%' that comes from
                            // the inserted value is treated as a token too.
                            return FindAndReplaceEnvironmentVariables(strippedPath);
                        }
                    }
                }
            }

            return path;
        }
        /// <summary>
        /// A missing old folder counts as success because there is nothing to move, but a missing
        /// destination is a failure. Each *.ini file is copied with overwrite and then deleted. The
        /// first exception ends the loop, so files handled earlier stay moved while the rest remain
        /// in the old folder.
        /// </summary>
        public bool UpgradeIniFilesForPath(string previousIniFolderPath, string newIniFileDirectory, bool isCapricorn)
        {
            if (!Directory.Exists(previousIniFolderPath))
            {
                LogMsg(string.Format("The previous installation location [{0}] no longer exists.  No ini files to update", previousIniFolderPath));
                return true;
            }

            if (!Directory.Exists(newIniFileDirectory))
            {
                LogMsg(string.Format("The current program data location [{0}] does not exist.", newIniFileDirectory));
                return false;
            }

            // This call sits outside the try, so an error listing the old folder reaches the
            // caller as an exception.
            var previousIniFilenames = Directory.GetFiles(previousIniFolderPath, "*.ini");

            try
            {
                foreach (var iniFilePath in previousIniFilenames)
                {
                    var iniFilename = Path.GetFileName(iniFilePath);
                    if (iniFilename == null)
                    {
                        LogMsg(string.Format("Could not get file name from ini file path [{0}]", iniFilePath));
                        return false;
                    }

                    var iniFileCopyPath = Path.Combine(newIniFileDirectory, iniFilename);

                    // Copying before deleting means a failed copy leaves the original in place.
                    File.Copy(iniFilePath, iniFileCopyPath, true);
                    File.Delete(iniFilePath);
                }
            }
            catch (Exception e)
            {
                LogMsg(string.Format("Exception [{0}] while moving ini files.", e.Message));
                return false;
            }

            // The edits run after the move, so they change the copies in the new directory.
            // Database.ini is updated first, and PressTool.ini is only touched if that succeeds.
            if (isCapricorn)
            {
                if (!UpdateDatabaseIniForCTXServer(newIniFileDirectory))
                {
                    // LogMsg already performed from inner function
                    return false;
                }
                if (!UpdatePressToolIniToEnableXRGA(newIniFileDirectory))
                {
                    // LogMsg already performed from inner function
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null or unknown type reaches the default branch of the path lookup and returns null,
        /// so it fails here before IsApplicationTypeCapricorn could see a null.
        /// </summary>
        public bool UpgradeIniFiles(string previousIniFolderPath, string applicationType)
        {
            var newIniFileDirectory = GetCommonAppDataPathForApplicationType(applicationType);
            if (string.IsNullOrEmpty(newIniFileDirectory))
            {
                return false;
            }

            return UpgradeIniFilesForPath(previousIniFolderPath, newIniFileDirectory, IsApplicationTypeCapricorn(applicationType));
        }

        /// <summary>
        /// Reads the whole file, replaces every case-sensitive "ATSII" with "CTX", and writes the
        /// result back over the file. The reader is disposed before the writer opens the same path.
        /// A missing Database.ini throws, is logged, and returns false.
        /// </summary>
        private bool UpdateDatabaseIniForCTXServer(string newIniFileDirectory)
        {
            try
            {
                var iniFile = Path.Combine(newIniFileDirectory, "Database.ini");
                var iniFileContents = "";
                using (var readStream = new StreamReader(iniFile))
                {
                    iniFileContents = readStream.ReadToEnd();
                }
                iniFileContents = Regex.Replace(iniFileContents, "ATSII", "CTX");
                
                using (var writeStream = new StreamWriter(iniFile))
                {
                    writeStream.Write(iniFileContents);
                }

                return true;
            }
            catch (Exception e)
            {
                LogMsg(string.Format("Exception [{0}] while updating Database.ini file.", e.Message));
                return false;
            }
        }

        private bool UpdatePressToolIniToEnableXRGA(string newIniFileDirectory)
        {
            try
            {
                var iniFile = Path.Combine(newIniFileDirectory, "PressTool.ini");

                // The value is added only when absent, so an existing CalibrationSpaceType setting
                // is left as it is.
                if (!SimpleIni.IniHasValue("measurement", "CalibrationSpaceType", iniFile))
                {
                    // Value not there - so add it.
                    SimpleIni.IniWriteValue("measurement", "CalibrationSpaceType", "0", iniFile);
                }

                return true;
            }
            catch (Exception e)
            {
                LogMsg(string.Format("Exception [{0}] while updating PressTool.ini file to enable XRGA.", e.Message));
                return false;
            }
        }

        /// <summary>
        /// Works like the INI move, but for *.txt files, and it puts them in a CustomTargets
        /// subfolder of the application folder. The old folder is checked before the type lookup,
        /// so a missing old folder returns true even for an unknown type.
        /// </summary>
        public bool UpgradeCustomTargets(string previousCustomTargetsFolderPath, string applicationType)
        {
            if (!Directory.Exists(previousCustomTargetsFolderPath))
            {
                LogMsg(string.Format("The previous installation location [{0}] no longer exists.  No CustomTarget files to update", previousCustomTargetsFolderPath));
                return true;
            }

            var newCustomTargetsFolderPath = GetCommonAppDataPathForApplicationType(applicationType);
            if (string.IsNullOrEmpty(newCustomTargetsFolderPath))
            {
                return false;
            }

            if (!Directory.Exists(newCustomTargetsFolderPath))
            {
                LogMsg(string.Format("The current program data location [{0}] does not exist.", newCustomTargetsFolderPath));
                return false;
            }

            newCustomTargetsFolderPath = Path.Combine(newCustomTargetsFolderPath, "CustomTargets");

            // Directory creation is outside the try, so a failure here propagates to the caller.
            if (!Directory.Exists(newCustomTargetsFolderPath))
            {
                Directory.CreateDirectory(newCustomTargetsFolderPath);
            }

            var previousCustomTargetsFilenames = Directory.GetFiles(previousCustomTargetsFolderPath,
                                                                    "*.txt");

            try
            {
                foreach (var filePath in previousCustomTargetsFilenames)
                {
                    var filename = Path.GetFileName(filePath);
                    if (filename == null)
                    {
                        LogMsg(string.Format("Could not get file name from custom target file path [{0}]", filePath));
                        return false;
                    }

                    var copyPath = Path.Combine(newCustomTargetsFolderPath, filename);

                    File.Copy(filePath, copyPath, true);

                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                LogMsg(string.Format("Exception [{0}] while moving Custom Target files.", e.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ordinal, case-sensitive matches against three codes. A null argument throws
        /// NullReferenceException.
        /// </summary>
        private static bool IsApplicationTypeCapricorn(string applicationType)
        {
            return applicationType.Equals("CTX") || applicationType.Equals("PDCSE") || applicationType.Equals("PDCLE");
        }

        /// <summary>
        /// Moves *.bak files, except DefaultDatabase.bak, into the SQL backup folder without ever
        /// overwriting. Per-file copy or delete failures are logged and skipped, and the method
        /// still returns true. The destination folder is not created here, so if it is absent each
        /// copy fails and is logged.
        /// </summary>
        public bool UpgradeDBBackupFiles(string legacyDBBackupFolder, string databaseInstance)
        {
            if (!Directory.Exists(legacyDBBackupFolder))
            {
                LogMsg(string.Format("The previous database backup folder [{0}] no longer exists.  No backup files to move", legacyDBBackupFolder));
                return true;
            }

            var newDBBackupFolder = _databaseHelper.GetSQLBackupFolderPath(databaseInstance);
            if (string.IsNullOrEmpty(newDBBackupFolder))
            {
                LogMsg(string.Format("Could not find backup directory for database Server={0} while attempt to upgrade database backup files.", databaseInstance));
                return false;
            }

            var previousDBBackupFilenames = Directory.GetFiles(legacyDBBackupFolder, "*.bak");

            try
            {
                foreach (var dbBackupFilePath in previousDBBackupFilenames)
                {
                    var dbBackupFileFilename = Path.GetFileName(dbBackupFilePath);
                    if (dbBackupFileFilename == null)
                    {
                        LogMsg(string.Format("Could not get backup file name from backup file path [{0}]", dbBackupFilePath));
                        return false;
                    }

                    if (!dbBackupFileFilename.Equals(DefaultDatabase))
                    {
                        var dbBackupFileCopyPath = Path.Combine(newDBBackupFolder, dbBackupFileFilename);

                        // An existing file at the destination is kept as is, and the legacy file
                        // is neither copied nor deleted.
                        if (!File.Exists(dbBackupFileCopyPath))
                        {
                            try
                            {
                                // Copy and delete failures are only logged, so one locked file
                                // does not stop the others; a file whose copy failed stays in
                                // the legacy folder.
                                File.Copy(dbBackupFilePath, dbBackupFileCopyPath, false);
                            }
                            catch (Exception e)
                            {
                                LogMsg(string.Format("Exception [{0}] while trying to move the database backup file [{1}] to location [{2}].  Another application may still be using this file.",
                                    e.Message, dbBackupFilePath, dbBackupFileCopyPath));
                                // Skips the delete so a file that failed to copy is not lost.
                                continue;
                            }

                            try
                            {
                                File.Delete(dbBackupFilePath);
                            }
                            catch (Exception e)
                            {
                                LogMsg(string.Format("Exception [{0}] while trying to delete database backup file [{1}].  Another application may still be using this file.", 
                                    e.Message, dbBackupFilePath));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only reached by errors outside the per-file try blocks, such as an invalid path
                // in Path.Combine.
                LogMsg(string.Format("Unexpected exception [{0}] while moving database backup files.", e.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the MDF and LDF once into the SQL data folder, guarded by the marker files.
        /// Unlike the other moves, the legacy files are not deleted. The only false result is an
        /// unknown data folder. A missing MDF or LDF, or a copy exception, still returns true so
        /// the upgrade continues.
        /// </summary>
        public bool UpgradeDB(string legacyDBDataFolder, string databaseName,string databaseInstance)
        {
            if (!Directory.Exists(legacyDBDataFolder))
            {
                LogMsg(string.Format("The previous database data folder [{0}] no longer exists.  No data files to move", legacyDBDataFolder));
                return true;
            }

            var currentDBDataFolder = _databaseHelper.GetSqlDataFolder(databaseInstance);
            LogMsg(string.Format("currentDataFolder={0}",currentDBDataFolder));

            if (string.IsNullOrEmpty(currentDBDataFolder))
            {
                LogMsg(string.Format("Could not find SQL data directory for database Server={0} while attempt to upgrade database data files.", databaseInstance));
                return false;
            }

            // Called outside the try, so an error creating the data folder is thrown to the
            // caller.
            CreateDirectoryIfDoesntExist(currentDBDataFolder);

            var databaseMDFFilename = _databaseHelper.GetMDFFileName(databaseName);
            var legacyDBDataFilePath = Path.Combine(legacyDBDataFolder, databaseMDFFilename);

            if (!File.Exists(legacyDBDataFilePath))
            {
                LogMsg(string.Format("Legacy Database data MDF file [{0}] does not exist.  No database data files to move", legacyDBDataFilePath));
                return true;
            }

            var databaseLDFFilename = _databaseHelper.GetLDFFileName(databaseName);
            var legacyDBDataLogFilePath = Path.Combine(legacyDBDataFolder, databaseLDFFilename);

            if (!File.Exists(legacyDBDataLogFilePath))
            {
                LogMsg(string.Format("Legacy Database data LDF file [{0}] does not exist.  No database data files to move", legacyDBDataLogFilePath));
                return true;
            }

            try
            {
                var newDBDataFilePath = Path.Combine(currentDBDataFolder, databaseMDFFilename);
                var newDBDataLogFilePath = Path.Combine(currentDBDataFolder, databaseLDFFilename);
                
                var ctxUpgradedFile = Path.Combine(legacyDBDataFolder, CtxUpgradedFile);
                var upgradedFile = Path.Combine(legacyDBDataFolder, UpgradedFile);

                // Either marker stops the copy, whichever run wrote it.
                if(File.Exists(ctxUpgradedFile) || File.Exists(upgradedFile))
                {
                    LogMsg("Database files were already moved from an earlier version in a previous installation");
                }
                else
                {
                    // Both copies overwrite. If the LDF copy throws, the MDF copy stays but no
                    // marker is written, so a later run copies both again.
                    File.Copy(legacyDBDataFilePath, newDBDataFilePath, true);
                    File.Copy(legacyDBDataLogFilePath, newDBDataLogFilePath, true);

                    // Picks CTX_UPGRADED when databaseInstance matches one of the codes
                    // IsApplicationTypeCapricorn accepts, and UPGRADED otherwise.
                    if(IsApplicationTypeCapricorn(databaseInstance))
                    {
                        // File.Create returns an open FileStream; closing it leaves an empty
                        // marker file without holding a handle.
                        File.Create(ctxUpgradedFile).Close();
                    }
                    else
                    {
                        File.Create(upgradedFile).Close();
                    }
                }

            }
            catch (Exception e)
            {
                LogMsg(string.Format("Exception [{0}] while moving database data files.  This database is probably still in use by a different installation, so unable to upgrade legacy database to new installation", e.Message));
                return true; // Returning true to let the upgrade proceed.
            }

            return true;
        }

        /// <summary>
        /// Prints to the console and appends to a fixed file path, opening and closing the file for
        /// each message. Errors are caught and printed, so callers never see an exception from
        /// logging.
        /// </summary>
        public void LogMsg(string strMessage)
        {
            try
            {
                Console.Out.WriteLine(strMessage);
                var file = new StreamWriter("C:\\InstallUpgrade.log.", true);
                file.WriteLine(strMessage);
                file.Close();
            }
            catch (Exception exc)
            {
                Console.WriteLine("Exception {0} while writing log message", exc.Message);
            }
        }

        /// <summary>
        /// An unknown type yields null, which is logged during the lookup and returns false here.
        /// </summary>
        public bool GrantFullAccessToCommonAppDataApplicationPath(string applicationType)
        {
            var path = GetCommonAppDataPathForApplicationType(applicationType);
            if (path == null)
            {
                return false;
            }

            return GrantFullAccessToPath(path);
        }

        /// <summary>
        /// Folder names are relative to the common application data folder. Example: "CTX" gives
        /// &lt;CommonAppData&gt;\AlraLio\EasyTrax. Unknown types are logged and give null.
        /// </summary>
        private string GetCommonAppDataPathForApplicationType(string applicationType)
        {
            // Seven codes, matched case-sensitively. ITX, ZONECONTROL, PDCLiteII and PDCSII get
            // folders but are not among the codes that trigger the INI edits.
            switch (applicationType)
            {
                case "ITX":
                    return Path.Combine(GetCommonAppDataDirectory(), @"AlraLio\IntelliTrax");
                case "CTX":
                    return Path.Combine(GetCommonAppDataDirectory(), @"AlraLio\EasyTrax");
				case "ZONECONTROL":
					return Path.Combine(GetCommonAppDataDirectory(), @"AlraLio\eXact InkKeyControl");
                case "PDCLE":
                    return Path.Combine(GetCommonAppDataDirectory(), @"Belrero\PDC-LE");
                case "PDCSE":
                    return Path.Combine(GetCommonAppDataDirectory(), @"Belrero\PDC-SE");
				case "PDCLiteII":
					return Path.Combine(GetCommonAppDataDirectory(), @"Belrero\PDC-LiteII");
                case "PDCSII":
                    return Path.Combine(GetCommonAppDataDirectory(), @"Belrero\PDC-SII");
                default:
                    LogMsg(string.Format("The Application Type [{0}] is not a known application type.", applicationType));
                    return null;
            }
        }

        /// <summary>
        /// Any exception from AccessControl is logged and turned into false.
        /// </summary>
        private bool GrantFullAccessToPath(string path)
        {
            try
            {
                var accessControl = new AccessControl();
                accessControl.GrantDirectoryFullAccess(path);
            }
            catch (Exception e)
            {
                LogMsg(@"Error granting full permissions to directory:  " + path + @":  " + e.Message);
                return false;
            }
            
            return true;
        }

        private static string GetCommonAppDataDirectory()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// Returns null when the windir variable is not set.
        /// </summary>
        private static string GetWindowsDirectory()
        {
            return Environment.GetEnvironmentVariable("windir");
        }

        public bool GrantFullAccessSoftLocxLicenseLocation()
        {
            // Path.Combine is outside the try, so a null Windows directory throws
            // ArgumentNullException to the caller.
            var netDetFullPath = Path.Combine(GetWindowsDirectory(), "netdet.ini");
            LogMsg("Attempting to grant full permission to file:  " + netDetFullPath);

            try
            {
                // A missing netdet.ini counts as success, with nothing to change.
                if (!File.Exists(netDetFullPath))
                {
                    return true;
                }

                var accessControl = new AccessControl();
                accessControl.GrantFileFullAccess(netDetFullPath);
            }
            catch (Exception e)
            {
                LogMsg(@"Error granting full permissions to file:  " + netDetFullPath + @":  " + e.Message);
                return false;
            }

            return true;
        }

        public bool GrantFullAccessWindowsAlraLioIniFile()
        {
            var alralioIniFullFilePath = Path.Combine(GetWindowsDirectory(), "AlraLio.ini");
            LogMsg("Attempting to grant full permission to file:  " + alralioIniFullFilePath);

            try
            {
                // A missing AlraLio.ini counts as success, with nothing to change.
                if (!File.Exists(alralioIniFullFilePath))
                {
                    return true;
                }

                var accessControl = new AccessControl();
                accessControl.GrantFileFullAccess(alralioIniFullFilePath);
            }
            catch (Exception e)
            {
                LogMsg(@"Error granting full permissions to file:  " + alralioIniFullFilePath + @":  " + e.Message);
                return false;
            }

            return true;
        }

        public bool GrantFullAccessToSQLDatabaseBackupDirectory(string serverInstance)
        {
            var fullBackupPath = _databaseHelper.GetSQLBackupFolderPath(serverInstance);

            LogMsg(string.Format("Backup folder: [{0}]", fullBackupPath));

            // The folder must exist before permissions can be set on it, so it is created first.
            CreateDirectoryIfDoesntExist(fullBackupPath);

            return GrantFullAccessToPath(fullBackupPath);
        }

        /// <summary>
        /// Has no exception handling, so callers see any failure. Directory.CreateDirectory also
        /// creates missing parent folders.
        /// </summary>
        public void CreateDirectoryIfDoesntExist(string directory)
        {
            if (!Directory.Exists(directory))
            {
                LogMsg(string.Format("Creating folder [{0}]", directory));
                Directory.CreateDirectory(directory);
            }
        }
    }
}
