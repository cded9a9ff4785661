/*
 * Runs an installer's upgrade steps from the command line on one UpgradeHelper and prints each
 * step's true or false result. Environment variables in the four folder arguments are expanded
 * first. The four grant steps run before the four move steps. Every step runs whether or not an
 * earlier one reported false.
 */
using System;

namespace InstallUpgradeHelper.Example
{
    /// <summary>
    /// Does what an installer's custom actions do while upgrading an older installation: grants
    /// access, then moves the ini files, custom targets, backups and database files.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Any count other than seven prints the usage and exits with 2 before any step runs.
            if (args.Length != 7)
            {
                Console.WriteLine("Usage: Example.exe applicationType previousIniFolder previousCustomTargetsFolder legacyBackupFolder legacyDataFolder databaseName serverInstance");
                return 2;
            }

            var helper = new UpgradeHelper();
            var applicationType = args[0];
            // Only the folder arguments are expanded; the application type, database name and
            // server instance go through exactly as typed.
            var previousIniFolder = helper.FindAndReplaceEnvironmentVariables(args[1]);
            var previousCustomTargetsFolder = helper.FindAndReplaceEnvironmentVariables(args[2]);
            var legacyBackupFolder = helper.FindAndReplaceEnvironmentVariables(args[3]);
            var legacyDataFolder = helper.FindAndReplaceEnvironmentVariables(args[4]);
            var databaseName = args[5];
            var serverInstance = args[6];

            Report("GrantFullAccessToCommonAppDataApplicationPath", helper.GrantFullAccessToCommonAppDataApplicationPath(applicationType));
            Report("GrantFullAccessSoftLocxLicenseLocation", helper.GrantFullAccessSoftLocxLicenseLocation());
            Report("GrantFullAccessWindowsAlraLioIniFile", helper.GrantFullAccessWindowsAlraLioIniFile());
            Report("GrantFullAccessToSQLDatabaseBackupDirectory", helper.GrantFullAccessToSQLDatabaseBackupDirectory(serverInstance));
            Report("UpgradeIniFiles", helper.UpgradeIniFiles(previousIniFolder, applicationType));
            Report("UpgradeCustomTargets", helper.UpgradeCustomTargets(previousCustomTargetsFolder, applicationType));
            Report("UpgradeDBBackupFiles", helper.UpgradeDBBackupFiles(legacyBackupFolder, serverInstance));
            Report("UpgradeDB", helper.UpgradeDB(legacyDataFolder, databaseName, serverInstance));
            // The exit code is 0 even when some steps reported false; only the printed lines show
            // failures.
            return 0;
        }

        private static void Report(string step, bool result)
        {
            Console.WriteLine("{0}: {1}", step, result);
        }
    }
}
