/*
 * Installs a versioned personalization package on Windows through one long Main method that runs a
 * fixed sequence of gated steps. It first decides whether to hide its console and takes a shared
 * mutex, so only one install or uninstall runs at a time. It then checks the OS and .NET
 * Framework, confirms that every required file beside the executable exists, and checks that the
 * key executables match stored SHA-256 hashes. Next it unseals and parses the package
 * configuration, checks each listed item's hash, copies the items into a per-version folder and
 * the helpers into a shared base folder, and registers an event source, scheduled tasks and a
 * service. It finishes by writing an event that triggers the refresh task. Each step first assigns
 * exCode, which goes into every log line and is handed to exitInstaller, so the log shows which
 * step stopped the run.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Management;
using System.Text.RegularExpressions;
using System.Web;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;

namespace raldaza
{
    partial class raldaza
    {
        /// <summary>
        /// Entry point of the installer. Only args[0] is read, and only as the run-mode switch.
        /// exCode holds the numeric level that goes with every log line and is passed to
        /// exitInstaller on failure. The outer try covers everything from the variable setup
        /// onward. If an exception escapes every local catch, it is reported with whatever level
        /// was assigned last.
        /// </summary>
        static void Main(string[] args)
        {
            int exCode = 0;
            string runType = "";
            // With no arguments, args[0] throws IndexOutOfRangeException, and the catch turns that
            // into an empty run type, which falls through to the session check below. The value is
            // lower-cased and trimmed, so "/SILENT " is tested the same way as "/silent".
            try { runType = args[0].ToLower().Trim(); }
            catch { runType = ""; }

            //handle console window and switches
            exCode = 4;

            //check to see if the /silent switch was used or script has been called as system
            if (
                runType.Contains("/silent") ||
                runType.Contains("/s") ||
                runType.Contains("/q") ||
                runType.Contains("/quiet") ||

                runType.Contains("-silent") ||
                runType.Contains("-s") ||
                runType.Contains("-q") ||
                runType.Contains("-quiet") ||

                runType.Contains("silent") ||
                runType.Contains("quiet")
               )
            {  
                // Each test above is a plain substring match on the first argument, so any
                // argument that contains one of the tokens selects quiet mode. The console window
                // is hidden and runQuiet is set before any other output. The log line carries
                // level 4, the value assigned just before the tests.
                ShowWindow(GetConsoleWindow(), SW_HIDE);
                runQuiet = true;
                cLogger.WriteToFileThreadSafe("The EltaLor personalization package installation mode is silent. Level " + exCode.ToString() + ".", logToFile);
            }
            else if(isSession0())
            {
                // isSession0 is consulted only when no quiet token was given. Session 0 is the
                // non-interactive session used by services and by processes started as SYSTEM,
                // where no user could see a console. The window is therefore hidden exactly as in
                // the switch case, and runQuiet is set.
                ShowWindow(GetConsoleWindow(), SW_HIDE);
                runQuiet = true;
                cLogger.WriteToFileThreadSafe("The EltaLor personalization package installation mode is silent because it is running in Session 0. Level " + exCode.ToString() + ".", logToFile);
            }
            else
            {
                // Interactive run: the window is shown, runQuiet is cleared, and two notices tell
                // the user how the silent behaviour is reached. These are the only console lines
                // written before the mutex is taken, apart from nothing in the quiet branches.
                ShowWindow(GetConsoleWindow(), SW_SHOW);
                runQuiet = false;
                writeToConsole("This window is displayed because you initiated the installer manually from within an interactive session.", ConsoleColor.DarkYellow);
                writeToConsole("The process will run silently when invoked with the ‘-silent’ switch or when installed as SYSTEM through Microsoft Intune, SCCM, or other software deployment tools.", ConsoleColor.DarkYellow);
                cLogger.WriteToFileThreadSafe("The EltaLor personalization package installation is running in standard/visible mode. Level " + exCode.ToString() + ".", logToFile);

            }
            
            //set lock on start
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                // WaitOne above uses a zero timeout, so it returns at once: true when this process
                // now owns the mutex field, false when another holder has it. In the false case
                // this message is shown, and exitInstaller receives 0 rather than the current
                // level 4. No file, task or registry change has been made at this point.
                writeToConsole("Another Personalization package install or uninstall process is currently running. Exiting.", ConsoleColor.DarkYellow);
                cLogger.WriteToFileThreadSafe("Info: Another Personalization package install or uninstall process is currently running. Exiting. Level " + exCode.ToString() + ".", logToFile);
                exitInstaller(0);
            }

            //begin install
            exCode = 1;
            // From here exCode is raised step by step. The values are not consecutive and only
            // identify the step in the log. Level 1 marks the start, and it is also the level
            // reported if the Windows version check below fails.
            cLogger.WriteToFileThreadSafe("The EltaLor personalization package installation process has started. Level " + exCode.ToString() + ".", logToFile);
            writeToConsole("The EltaLor personalization package installation process has started.", ConsoleColor.Green);
            // logToFile is the log path passed to every cLogger call in this method. Printing it
            // lets an interactive user find the detailed lines that many console failure messages
            // refer to.
            writeToConsole("Log location ==> " + logToFile, ConsoleColor.Green);
            
            //check Win version
            if (!IsWindows10_20H2OrGreater())
            {
                // The Windows version gate comes before any change to the machine. A failure here
                // needs no clean-up and reports level 1.
                writeToConsole("To use the EltaLor personalization packages, your operating system must be Windows 10 version 20H2 or later.", ConsoleColor.DarkRed);
                cLogger.WriteToFileThreadSafe("To use the EltaLor personalization packages, your operating system must be Windows 10 version 20H2 or later. Level " + exCode.ToString() + ".", logToFile);
                exitInstaller(exCode);
            }

            //check dotnet framework version and requirements
            exCode = 2;
            // The .NET Framework check reads the file version of the executable returned by
            // getServiceInstallUtilPath, which is the same tool used later to register the
            // service. Version comparison is field by field. A file version of 4.8.4084.0 is
            // greater than Version("4.8"), whose unset build counts as -1, so it passes. A file
            // version of 4.7.3190.0 fails at the minor field and exits with level 2.
            if (!(getFileVersionOfInstallUtil(getServiceInstallUtilPath()) >= new Version("4.8")))
            {
                writeToConsole("To use the EltaLor personalization packages, .NET Framework 4.8 or later should be installed.", ConsoleColor.DarkRed);
                cLogger.WriteToFileThreadSafe("To use the EltaLor personalization packages, .NET Framework 4.8 or later should be installed. Level " + exCode.ToString() + ".", logToFile);
                exitInstaller(exCode);
            }

            //check for Group Policy conflicts
            exCode = 3;
            // A policy conflict is only a warning: the console explains that desktop backgrounds
            // will not be set, and the install carries on. GPConflictExist receives the log path,
            // and the console sends the user to the log for the details.
            if(GPConflictExist(logToFile))
            {
                writeToConsole("WARNING: Please disregard the subsequent warning if desktop background(s) are not included in this package.", ConsoleColor.DarkYellow);
                writeToConsole("WARNING: Desktop background(s) will not be set due to policy conflicts.", ConsoleColor.DarkYellow);
                writeToConsole("One or more Group Policies, Intune Policies or other Local Policies will conflict with the seamless operation of the EltaLor desktop background engine.", ConsoleColor.DarkYellow);
                writeToConsole("Please review the logs to get more details.", ConsoleColor.DarkYellow);
                cLogger.WriteToFileThreadSafe("WARNING: One or more Group Policies, Intune Policies or other Local Policies will conflict with the seamless operation of the EltaLor desktop background engine. Level " + exCode.ToString() + ".", logToFile);
            }

            //check to see how many eltalor packages are already installed : if 5 or more, exit
            exCode = 4;
            // The cap is checked before the configuration is read, so the count from
            // getEltaLorversions includes any version equal to the one about to be installed. With
            // five versions already present, even a reinstall of one of them stops here at level
            // 4.
            if (getEltaLorversions().Count >= 5)
            {
                writeToConsole("Due to performance considerations, you can only install a maximum of 5 Personalization packages on a single device.", ConsoleColor.DarkRed);
                cLogger.WriteToFileThreadSafe("Due to performance considerations, you can only install a maximum of 5 Personalization packages on a single device. Level " + exCode.ToString() + ".", logToFile);
                exitInstaller(exCode);
            }

            //ensure windows temp folder exists
            exCode = 5;
            // The machine-level TEMP is used rather than the user's, because other components look
            // under it.
            if (!Directory.Exists(Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine)))
            {
                // The folder named by the machine-scope TEMP variable is created when it is
                // absent. This is a different location from Path.GetTempPath, which follows the
                // current process's own TEMP and is the one used by the leftover clean-up below.
                Directory.CreateDirectory(Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine));
                writeToConsole("Creating Windows TEMP directory.", ConsoleColor.Green);
                cLogger.WriteToFileThreadSafe("Creating Windows TEMP directory. Level " + exCode.ToString() + ".", logToFile);
            }

            //clean up eltalor files from previous sessions
            try
            {
                // These are leftovers from a previous uninstall run, in the user's own temp folder.
                // Each failure is swallowed so a locked file never stops the install.
                if (File.Exists(Path.Combine(Path.GetTempPath(), "eltalor-can-be-deleted", "eltalor-uninstall.exe"))) { File.Delete(Path.Combine(Path.GetTempPath(), "eltalor-can-be-deleted", "eltalor-uninstall.exe")); }
                // Each leftover file is deleted only if present, and the folder goes last.
                // Directory.Delete without the recursive flag throws if anything else is still in
                // the folder. Because all deletes share one try, an exception on an early file
                // also skips the deletes after it.
                if (File.Exists(Path.Combine(Path.GetTempPath(), "eltalor-can-be-deleted", "Cassia.dll"))) { File.Delete(Path.Combine(Path.GetTempPath(), "eltalor-can-be-deleted", "Cassia.dll")); }
                if (File.Exists(Path.Combine(Path.GetTempPath(), "eltalor-can-be-deleted", "Microsoft.Win32.TaskScheduler.dll"))) { File.Delete(Path.Combine(Path.GetTempPath(), "eltalor-can-be-deleted", "Microsoft.Win32.TaskScheduler.dll")); }
                if (Directory.Exists(Path.Combine(Path.GetTempPath(), "eltalor-can-be-deleted"))) { Directory.Delete(Path.Combine(Path.GetTempPath(), "eltalor-can-be-deleted")); }
            }
            catch { }

            //create vars for source and  destination paths
            exCode = 6;
            try
            {
                writeToConsole("Initializing install variables.", ConsoleColor.Green);
                cLogger.WriteToFileThreadSafe("Initializing install variables. Level " + exCode.ToString() + ".", logToFile);

                // setuppath is the folder of the running installer, and every source path is built
                // from it. The installer therefore has to run from its unpacked package folder,
                // with the personalization_files folder, the supporting_files folder and the
                // sealed configuration file beside it.
                var setuppath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var packageSourcePath = Path.Combine(setuppath, "personalization_files");
                var processfilesPath = Path.Combine(setuppath, "supporting_files");
                var packageConfigPath = Path.Combine(setuppath, "eltalor.config");
                
                // wpBasefolder is the Program Files folder joined with EventLogSource. The same
                // value also names the event source, the registry key under SOFTWARE and the
                // folder in every task action, so changing it moves all of them together. Each
                // package version gets its own subfolder under packages.
                var wpBasefolder = Path.Combine(programFilesfolder(), EventLogSource);
                var eltaLorfolder = Path.Combine(wpBasefolder, "packages");
                // packageDestinationPath stays empty until the configuration supplies a version.
                // Every cleanUpAfterFailure call in this method comes after that assignment, so it
                // always receives a real version folder path.
                var packageDestinationPath = "";
                // Each personalization item is a seven-field tuple taken from the configuration.
                // This method reads only two fields: Item4, the file name both in
                // personalization_files and in the destination folder, and Item7.Item1, the
                // expected SHA-256 hex digest of that file.
                var personalizationItems = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                // The placeholder text is overwritten by getlicenseeobjectid once the
                // configuration has been unsealed. The value is used only by addARPEntry at the
                // very end.
                var licenseeObjectId = "No Data";

                //check and remove eltalor demo pkg if installed
                exCode = 7;
                // A legacy demo package is removed before the file checks begin. If
                // uninstallLegacyDemoMsi reports failure, the install stops at level 7 without
                // touching the program folders.
                if (legacyDemoMsiPresent())
                {
                    writeToConsole("Uninstalling legacy EltaLor demo package.", ConsoleColor.Green);
                    cLogger.WriteToFileThreadSafe("Uninstalling legacy EltaLor demo package. Level " + exCode.ToString() + ".", logToFile);
                    if(!uninstallLegacyDemoMsi())
                    {
                        writeToConsole("Could not uninstall legacy EltaLor demo package.", ConsoleColor.Red);
                        cLogger.WriteToFileThreadSafe("ERROR: Could not uninstall legacy EltaLor demo package. Level " + exCode.ToString() + ".", logToFile);
                        exitInstaller(exCode);
                    }
                }

                exCode = 12;
                writeToConsole("Verifying Personalization package file and folder structures.", ConsoleColor.Green);
                cLogger.WriteToFileThreadSafe("Verifying Personalization package file and folder structures. Level " + exCode.ToString() + ".", logToFile);

                //before proceeding further, ensure that install directories exist
                exCode = 17;
                // The presence checks run in a fixed order, and each sets its own level before
                // testing, so the first missing item decides the exit level. This first test looks
                // for the executable returned by getServiceInstallUtilPath, because the service
                // registration later runs that tool. Several of these checks share the same
                // console wording about directories, so only the level tells them apart.
                if (!File.Exists(getServiceInstallUtilPath()))
                {
                    writeToConsole("One or more directories containing vital files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more directories containing vital files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }
                // This is the sealed configuration that Decrypt256Packager reads further down. The
                // same file is later copied unchanged into the version folder.
                if (!File.Exists(packageConfigPath))
                {
                    writeToConsole("Could not locate the EltaLor personalization configuration file.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not locate the EltaLor personalization configuration file. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }
                exCode = 19;
                // Only the folder itself is checked here. The item files inside it are checked
                // after the configuration names them, each against its own hash.
                if (!Directory.Exists(packageSourcePath))
                {
                    writeToConsole("One or more directories containing vital files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more directories containing vital files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }
                exCode = 26;
                // supporting_files holds the helper executables and libraries that are checked one
                // by one below.
                if (!Directory.Exists(processfilesPath))
                {
                    writeToConsole("One or more directories containing vital files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more directories containing vital files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                //before proceeding further, ensure that install files exist
                exCode = 29;
                // From here each required helper or library is checked by name in
                // supporting_files. The exceptions are the uninstaller and the Task Scheduler
                // library, which must sit directly in setuppath. All of these checks share one
                // console message, so only the level in the log shows which file was missing.
                if (!File.Exists(Path.Combine(processfilesPath, "eltalor-set.exe")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 30;
                if (!File.Exists(Path.Combine(processfilesPath, "eltalor-set.exe.config")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }
                
                exCode = 31;
                if (!File.Exists(Path.Combine(processfilesPath, "eltalor.exe")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 35;
                if (!File.Exists(Path.Combine(processfilesPath, "eltalor.exe.manifest")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 37;
                if (!File.Exists(Path.Combine(processfilesPath, "nortanex.exe")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 39;
                if (!File.Exists(Path.Combine(processfilesPath, "nortanex.exe.manifest")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 43;
                if (!File.Exists(Path.Combine(processfilesPath, "eltalorscrnsave.scr")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 45;
                if (!File.Exists(Path.Combine(processfilesPath, "eltalorgi.exe")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 47;
                if (!File.Exists(Path.Combine(processfilesPath, "eltalorgi.exe.manifest")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 56;
                if (!File.Exists(Path.Combine(processfilesPath, "eltalorcheck.exe")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 59;
                if (!File.Exists(Path.Combine(processfilesPath, "eltalorbr.exe")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 63;
                // The uninstaller is taken from setuppath rather than supporting_files. Its hash
                // check and its later copy to the base folder use the same location.
                if (!File.Exists(Path.Combine(setuppath, "eltalor-uninstall.exe")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 66;
                // The Task Scheduler library is the one this installer references through the
                // using directive at the top. It is checked here so that it can later be copied
                // into the base folder alongside the uninstaller.
                if (!File.Exists(Path.Combine(setuppath, "Microsoft.Win32.TaskScheduler.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 68;
                // From here on the checks cover library dependencies in supporting_files.
                // Newtonsoft.Json.dll is checked once here but copied twice later: into the
                // version folder and into the base folder.
                if (!File.Exists(Path.Combine(processfilesPath, "Newtonsoft.Json.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 70;
                if (!File.Exists(Path.Combine(processfilesPath, "Azure.Core.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 71;
                if (!File.Exists(Path.Combine(processfilesPath, "Azure.Identity.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 72;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Bcl.AsyncInterfaces.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 73;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Graph.Core.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 74;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Graph.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 75;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Identity.Client.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 76;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Identity.Client.Extensions.Msal.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 77;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Abstractions.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 78;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.IdentityModel.JsonWebTokens.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 79;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Logging.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 80;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Protocols.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 81;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Protocols.OpenIdConnect.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 82;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Tokens.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 83;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Kiota.Abstractions.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 84;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Kiota.Authentication.Azure.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 85;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Kiota.Http.HttpClientLibrary.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 86;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Kiota.Serialization.Form.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 87;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Kiota.Serialization.Json.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 88;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Kiota.Serialization.Multipart.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 89;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Kiota.Serialization.Text.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 90;
                if (!File.Exists(Path.Combine(processfilesPath, "Std.UriTemplate.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 91;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Buffers.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 92;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Diagnostics.DiagnosticSource.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 93;
                if (!File.Exists(Path.Combine(processfilesPath, "System.IdentityModel.Tokens.Jwt.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 94;
                if (!File.Exists(Path.Combine(processfilesPath, "System.IO.FileSystem.AccessControl.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 95;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Memory.Data.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 96;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Memory.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 97;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Net.Http.WinHttpHandler.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 98;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Numerics.Vectors.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 99;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Runtime.CompilerServices.Unsafe.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 100;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Security.AccessControl.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 101;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Security.Cryptography.ProtectedData.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 102;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Security.Principal.Windows.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 103;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Text.Encodings.Web.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 104;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Text.Json.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 105;
                if (!File.Exists(Path.Combine(processfilesPath, "System.Threading.Tasks.Extensions.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 106;
                if (!File.Exists(Path.Combine(processfilesPath, "System.ValueTuple.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 107;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Validators.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 108;
                if (!File.Exists(Path.Combine(processfilesPath, "Microsoft.Bcl.TimeProvider.dll")))
                {
                    writeToConsole("One or more supporting files are missing.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files are missing. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                writeToConsole("Verified Personalization package file and folder structures.", ConsoleColor.Green);
                // When every presence check passes, exCode still holds 108 from the last check,
                // and that is the level recorded on this success line.
                cLogger.WriteToFileThreadSafe("Verified Personalization package file and folder structures. Level " + exCode.ToString() + ".", logToFile);

                //files integrity checks
                exCode = 110;
                writeToConsole("Executing supporting file integrity checks.", ConsoleColor.Green);
                cLogger.WriteToFileThreadSafe("Executing supporting file integrity checks. Level " + exCode.ToString() + ".", logToFile);
                
                // The digest from getChecksum and the stored constant are both lower-cased, so the
                // hex comparison ignores case. Only the seven executables and the screen saver
                // file are hashed; the libraries are checked for presence only. A mismatch stops
                // the install before any destination folder is created or changed.
                if (getChecksum(HashingAlgoTypes.SHA256, Path.Combine(processfilesPath, "eltalor.exe")).ToLower() != ELTALOR_EXE_FILE_HASH.ToLower())
                {
                    writeToConsole("One or more supporting files failed integrity checks.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files failed integrity checks. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }

                exCode = 111;
                if (getChecksum(HashingAlgoTypes.SHA256, Path.Combine(processfilesPath, "nortanex.exe")).ToLower() != NORTANEX_EXE_FILE_HASH.ToLower())
                {
                    writeToConsole("One or more supporting files failed integrity checks.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files failed integrity checks. Level " + exCode.ToString() + ".", logToFile);
                    
                    exitInstaller(exCode);
                }

                exCode = 112;
                if (getChecksum(HashingAlgoTypes.SHA256, Path.Combine(processfilesPath, "eltalorgi.exe")).ToLower() != ELTALORGI_EXE_FILE_HASH.ToLower())
                {
                    writeToConsole("One or more supporting files failed integrity checks.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files failed integrity checks. Level " + exCode.ToString() + ".", logToFile);
                    
                    exitInstaller(exCode);
                }

                exCode = 113;
                if (getChecksum(HashingAlgoTypes.SHA256, Path.Combine(processfilesPath, "eltalorcheck.exe")).ToLower() != ELTALORCHECK_EXE_FILE_HASH.ToLower())
                {
                    writeToConsole("One or more supporting files failed integrity checks.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files failed integrity checks. Level " + exCode.ToString() + ".", logToFile);
                    
                    exitInstaller(exCode);
                }

                exCode = 114;
                if (getChecksum(HashingAlgoTypes.SHA256, Path.Combine(processfilesPath, "eltalorbr.exe")).ToLower() != ELTALORBR_EXE_FILE_HASH.ToLower())
                {
                    writeToConsole("One or more supporting files failed integrity checks.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files failed integrity checks. Level " + exCode.ToString() + ".", logToFile);
                    
                    exitInstaller(exCode);
                }

                exCode = 115;
                if (getChecksum(HashingAlgoTypes.SHA256, Path.Combine(processfilesPath, "eltalor-set.exe")).ToLower() != ELTALOR_SET_EXE_FILE_HASH.ToLower())
                {
                    writeToConsole("One or more supporting files failed integrity checks.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files failed integrity checks. Level " + exCode.ToString() + ".", logToFile);
                    
                    exitInstaller(exCode);
                }

                exCode = 116;
                // The uninstaller is hashed in setuppath, where its presence check found it.
                if (getChecksum(HashingAlgoTypes.SHA256, Path.Combine(setuppath, "eltalor-uninstall.exe")).ToLower() != ELTALOR_UNINSTALL_EXE_FILE_HASH.ToLower())
                {
                    writeToConsole("One or more supporting files failed integrity checks.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files failed integrity checks. Level " + exCode.ToString() + ".", logToFile);
                    
                    exitInstaller(exCode);
                }

                exCode = 117;
                if (getChecksum(HashingAlgoTypes.SHA256, Path.Combine(processfilesPath, "eltalorscrnsave.scr")).ToLower() != ELTALORSCRNSAVE_SCR_FILE_HASH.ToLower())
                {
                    writeToConsole("One or more supporting files failed integrity checks.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files failed integrity checks. Level " + exCode.ToString() + ".", logToFile);
                    
                    exitInstaller(exCode);
                }

                //load main config file, unseal it and read the attributes
                writeToConsole("Unsealing and reading the configuration file.", ConsoleColor.Green);
                // This log line still carries level 117, because exCode is only raised when the
                // unseal step itself starts.
                cLogger.WriteToFileThreadSafe("Unsealing and reading the configuration file. Level " + exCode.ToString() + ".", logToFile);

                // The same loadXML instance reads the version, the licensee value and the item
                // list from the decrypted text.
                loadXML parseConfigXML = new loadXML();
                string unSealedXML = "";

                exCode = 301;
                // Decrypt256Packager takes the configuration path and returns the plain XML as a
                // string. Any exception becomes a level 301 exit. An empty or whitespace-only
                // result is handled the same way at level 305.
                try { unSealedXML = Decrypt256Packager(packageConfigPath); }
                catch
                {
                    writeToConsole("Could not unseal the configuration file.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not unseal the configuration file. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }
                exCode = 305;
                if (unSealedXML.Trim() == "")
                {
                    writeToConsole("Could not unseal the configuration file.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not unseal the configuration file. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }
                exCode = 307;
                Version packageconfigVersion = Version.Parse("1.1.1.1");
                exCode = 308;
                // getTopLevelAttribs must return a version string. Version.Parse throws on
                // anything else, such as an empty string or a non-numeric part, and that leads to
                // a level 308 exit.
                try { packageconfigVersion = Version.Parse(parseConfigXML.getTopLevelAttribs(unSealedXML.Trim())); }
                catch
                {
                    writeToConsole("Could not read the configuration file.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not read the configuration file. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }
                exCode = 309;
                if (packageconfigVersion == Version.Parse("1.1.1.1"))
                {
                    writeToConsole("Could not read the configuration file.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not read the configuration file. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }
                exCode = 310;
                string packageToInstall = packageconfigVersion.Major + "." + packageconfigVersion.Minor + "." + packageconfigVersion.Build.ToString().PadLeft(4, '0') + "." + packageconfigVersion.Revision.ToString().PadLeft(4, '0');
                if (packageToInstall.Trim() == "")
                {
                    writeToConsole("Could not read the configuration file.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not read the configuration file. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }
                // The licensee value is read from the trimmed XML. Unlike the item list, this call
                // has no local catch, so an exception from it reaches the outer catch with level
                // 310.
                licenseeObjectId = parseConfigXML.getlicenseeobjectid(unSealedXML.Trim());
                exCode = 313;
                // packageDestinationPath is fixed from this point on and is the path every later
                // cleanUpAfterFailure call receives.
                packageDestinationPath = Path.Combine(eltaLorfolder, packageToInstall);

                exCode = 315;
                // getPersonalizationItems receives the untrimmed XML, unlike the two calls above.
                // Any exception leads to a level 315 exit.
                try { personalizationItems = parseConfigXML.getPersonalizationItems(unSealedXML); }
                catch
                {
                    writeToConsole("Could not get the Personalization attributes from the configuration file.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not get the Personalization attributes from the configuration file. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }
                // Distinct relies on Tuple value equality, so only entries identical in all seven
                // fields, including the nested pair, collapse into one. Two entries that share a
                // file name but differ elsewhere both stay. The second File.Copy of that name
                // below would then throw, because overwriting is not allowed.
                personalizationItems = personalizationItems.Distinct().ToList();
                // Ordering by a fresh Guid for each element shuffles the list. Items are therefore
                // hashed and copied in a different order on each run.
                personalizationItems = personalizationItems.OrderBy(a => Guid.NewGuid()).ToList();
                exCode = 317;
                // An item list with no entries stops the install at level 317. The count shown
                // afterwards is the count after duplicates have been removed.
                if (personalizationItems.Count() <= 0)
                {
                    writeToConsole("Could not get the Personalization attributes from the configuration file.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not get the Personalization attributes from the configuration file. Level " + exCode.ToString() + ".", logToFile);
                    exitInstaller(exCode);
                }
                writeToConsole(personalizationItems.Count().ToString() + " Personalization item(s) were found in the configuration file.", ConsoleColor.Green);
                cLogger.WriteToFileThreadSafe(personalizationItems.Count().ToString() + " Personalization item(s) were found in the configuration file. Level " + exCode.ToString() + ".", logToFile);

                //check how many Personalization packages are installed
                exCode = 323;
                writeToConsole("Checking if there are other Personalization packages installed.", ConsoleColor.Green);
                cLogger.WriteToFileThreadSafe("Checking if there are other Personalization packages installed. Level " + exCode.ToString() + ".", logToFile);

                bool hasPreInstalledPackages = false;
                // getEltaLorversions is called again here. At this point the list holds the
                // versions that were installed before this run started.
                List<Version> deletablePackageList = getEltaLorversions();
                exCode = 325;
                // List.Remove uses Version equality, so the version being installed is dropped
                // from the list if it is present. Remove returns false without throwing when it is
                // absent. For a folder name such as "2.3.00-1.00-1", Version.Parse throws; that
                // case is logged as a warning and leaves the list unchanged.
                try { deletablePackageList.Remove(Version.Parse(packageToInstall)); }
                catch
                {
                    writeToConsole("Could not verify if there are other Personalization packages installed.", ConsoleColor.DarkYellow);
                    cLogger.WriteToFileThreadSafe("WARNING: Failed to verify if there are other Personalization packages installed. Level " + exCode.ToString() + ".", logToFile);
                }
                exCode = 327;
                // hasPreInstalledPackages is what cleanUpAfterFailure receives on the early
                // failure paths. It becomes true only when at least one other version remains
                // after the current one is removed. For example, with 1.0.0001.0000 and
                // 1.0.0002.0000 installed and 1.0.0002.0000 being installed again, one other
                // version is left and the flag is true.
                deletablePackageList = deletablePackageList.Distinct().ToList();
                if (deletablePackageList.Count >= 1)
                {
                    writeToConsole(deletablePackageList.Count.ToString() + " functional Personalization package(s) installed.", ConsoleColor.Green);
                    cLogger.WriteToFileThreadSafe(deletablePackageList.Count.ToString() + " functional Personalization package(s) installed. Level " + exCode.ToString() + ".", logToFile);

                    deletablePackageList = deletablePackageList.Distinct().ToList();
                    deletablePackageList = deletablePackageList.OrderByDescending(version => version).ToList();
                    
                    hasPreInstalledPackages = true;
                } 
                else
                {
                    writeToConsole("No other Personalization packages installed.", ConsoleColor.Green);
                    cLogger.WriteToFileThreadSafe("No other Personalization packages installed. Level " + exCode.ToString() + ".", logToFile);
                }

                //verify that all personalizationItems are present and are not tampered with
                writeToConsole("Verifying Personalization item file integrity.", ConsoleColor.Green);
                cLogger.WriteToFileThreadSafe("Verifying Personalization item file integrity. Level " + exCode.ToString() + ".", logToFile);
                exCode = 355;
                // Every item is checked before any process is stopped or any file is copied. The
                // file must exist in personalization_files, and its SHA-256 must equal
                // Item7.Item1, compared after lower-casing both. The first failure exits, so later
                // items are not examined.
                foreach (var personalizationItem in personalizationItems)
                {
                    exCode = 361;
                    if (!File.Exists(Path.Combine(packageSourcePath, personalizationItem.Item4)))
                    {
                        writeToConsole("One or more items referenced in the package are missing.", ConsoleColor.Red);
                        cLogger.WriteToFileThreadSafe("ERROR: One or more items referenced in the package are missing. Level " + exCode.ToString() + ".", logToFile);
                        exitInstaller(exCode);
                    }

                    exCode = 363;
                    if (!getChecksum(HashingAlgoTypes.SHA256, Path.Combine(packageSourcePath, personalizationItem.Item4)).ToLower().Equals(personalizationItem.Item7.Item1.ToLower()))
                    {
                        writeToConsole("One or more items referenced in the package failed the integrity check.", ConsoleColor.Red);
                        cLogger.WriteToFileThreadSafe("ERROR: One or more items referenced in the package failed the integrity check. Level " + exCode.ToString() + ".", logToFile);
                        exitInstaller(exCode);
                    }
                }

                //stop all running processes
                exCode = 400;
                // Running helper processes are stopped before the destination folders change.
                // stopAllProcesses is called again before each task registration and before the
                // service is recreated.
                stopAllProcesses();

                //create EltaLor folder structures
                //create and clean up install folders
                exCode = 401;

                writeToConsole("Copying personalization package.", ConsoleColor.Green);
                cLogger.WriteToFileThreadSafe("Copying personalization package version ==> \"" + packageToInstall + "\" to the destination application folder. Level " + exCode.ToString() + ".", logToFile);

                // Each folder is created only if it is missing, then checked again with
                // Directory.Exists. Both the exception path and the re-check go through
                // cleanUpAfterFailure with hasPreInstalledPackages, each at its own level.
                if (!Directory.Exists(wpBasefolder))
                {
                    try { Directory.CreateDirectory(wpBasefolder); }
                    catch {
                        writeToConsole("Could not create one or more program directories.", ConsoleColor.Red);
                        cLogger.WriteToFileThreadSafe("ERROR: Could not create one or more program directories. Level " + exCode.ToString() + ".", logToFile);
                        cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, hasPreInstalledPackages);
                        exitInstaller(exCode);
                    }
                }

                exCode = 403;
                if (!Directory.Exists(wpBasefolder))
                {
                    writeToConsole("Could not create one or more program directories.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create one or more program directories. Level " + exCode.ToString() + ".", logToFile);
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, hasPreInstalledPackages);
                    exitInstaller(exCode);
                }

                exCode = 407;
                if (!Directory.Exists(eltaLorfolder))
                {
                    try { Directory.CreateDirectory(eltaLorfolder); }
                    catch{
                        writeToConsole("Could not create one or more program directories.", ConsoleColor.Red);
                        cLogger.WriteToFileThreadSafe("ERROR: Could not create one or more program directories. Level " + exCode.ToString() + ".", logToFile);
                        cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath,hasPreInstalledPackages);
                        exitInstaller(exCode);
                    }
                }

                exCode = 411;
                if (!Directory.Exists(eltaLorfolder))
                {
                    writeToConsole("Could not create one or more program directories.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create one or more program directories. Level " + exCode.ToString() + ".", logToFile);
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, hasPreInstalledPackages);
                    exitInstaller(exCode);
                }
                exCode = 413;
                // This branch only reports the existing folder. The delete call below sits outside
                // it, so delFolderContentAndFolder runs whether or not the folder existed, and the
                // Directory.Exists check after it decides the outcome.
                if (Directory.Exists(packageDestinationPath))
                {
                    exCode = 415;
                    writeToConsole("The personalization package version already exists in the destination application folder.", ConsoleColor.DarkYellow);
                    cLogger.WriteToFileThreadSafe("The personalization package version already exists in the destination application folder. Level " + exCode.ToString() + ".", logToFile);
                    writeToConsole("Deleting the existing personalization package version folder.", ConsoleColor.DarkYellow);
                    cLogger.WriteToFileThreadSafe("Deleting the existing personalization package version folder. Level " + exCode.ToString() + ".", logToFile);
                }
                exCode = 417;
                delFolderContentAndFolder(packageDestinationPath);
           
                if (Directory.Exists(packageDestinationPath))
                {
                    exCode = 419;
                    writeToConsole("Could not delete the existing personalization package version folder.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("FAILED: Could not delete the existing personalization package version folder. Level " + exCode.ToString() + ".", logToFile);
                    // If the old version folder is still present, nothing has been copied yet.
                    // cleanUpAfterFailure runs with hasPreInstalledPackages, and the level is 419.
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, hasPreInstalledPackages);
                    exitInstaller(exCode);
                }

                exCode = 423;
                // The version folder is recreated empty. File.Copy below does not overwrite, and
                // an empty folder means it never meets a file left from an earlier install of the
                // same version.
                try { Directory.CreateDirectory(packageDestinationPath); }
                catch
                {
                    writeToConsole("Could not create personalization package version folder.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create personalization package version folder. Level " + exCode.ToString() + ".", logToFile);
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, hasPreInstalledPackages);
                    exitInstaller(exCode);
                }

                exCode = 427;
                if (!Directory.Exists(packageDestinationPath))
                {
                    writeToConsole("Could not create personalization package version folder.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create personalization package version folder. Level " + exCode.ToString() + ".", logToFile);
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, hasPreInstalledPackages);
                    exitInstaller(exCode);
                }

                //start copying packages over
                exCode = 432;
                // copyFailed gathers failures for this phase. Item copying stops at the first
                // failure because of the break, but the configuration copy below is still
                // attempted, and the single decision is made after it.
                bool copyFailed = false;
                foreach (var personalizationItem in personalizationItems)
                {
                    exCode = 437;
                    // Items keep their Item4 file name at the destination. File.Copy without the
                    // overwrite flag throws if the target exists, which in a freshly created
                    // folder can only happen when the list repeats a name.
                    try { File.Copy(Path.Combine(packageSourcePath, personalizationItem.Item4), Path.Combine(packageDestinationPath, personalizationItem.Item4)); }
                    catch { 
                        cLogger.WriteToFileThreadSafe("ERROR: One or more personalization files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                        copyFailed = true;
                        break;
                    }

                    exCode = 439;
                    if (!File.Exists(Path.Combine(packageDestinationPath, personalizationItem.Item4)))
                    {
                        cLogger.WriteToFileThreadSafe("ERROR: One or more personalization files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                        copyFailed = true;
                        break;
                    }
                }

                exCode = 443;
                // The sealed configuration is copied unchanged into the version folder beside the
                // items. Whether the item loop or this copy failed, the level handed to
                // exitInstaller is 444, the last value assigned before the decision.
                try { File.Copy(packageConfigPath, Path.Combine(packageDestinationPath, "eltalor.config")); }
                catch
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more personalization files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }
                exCode = 444;
                if (!File.Exists(Path.Combine(packageDestinationPath, "eltalor.config")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more personalization files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                // On this path cleanUpAfterFailure receives the flag computed from the other
                // installed versions.
                if (copyFailed)
                {
                    writeToConsole("One or more personalization files could not be copied to the destination location.", ConsoleColor.Red);
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, hasPreInstalledPackages);
                    exitInstaller(exCode);
                }

                //copy supporting files to the designated folders
                exCode = 450;
                // copyFailed is reset for the helper phase. Every helper copy is attempted even
                // after an earlier one fails. Each pair of checks logs its own level, and the
                // decision is made once, after all copies and the indexing changes.
                copyFailed = false;

                exCode = 501;
                cLogger.WriteToFileThreadSafe("Copying supporting files to the destination location. Level " + exCode.ToString() + ".", logToFile);
                
                // Only eltalor.exe, its manifest and Newtonsoft.Json go into the version folder.
                // Every other helper goes into the shared base folder and is used by all installed
                // package versions.
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalor.exe"), Path.Combine(packageDestinationPath, "eltalor.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }
                
                // A false result from copyFileIfSourceVersionIsGreaterThanDestinationVersion is
                // logged as a failure. The File.Exists check that follows is separate: it passes
                // whenever some copy of the file is at the destination, so the two checks can each
                // add a log line for the same file.
                exCode = 503;
                if (!File.Exists(Path.Combine(packageDestinationPath, "eltalor.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 510;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalor.exe.manifest"), Path.Combine(packageDestinationPath, "eltalor.exe.manifest"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }
                
                exCode = 513;
                if (!File.Exists(Path.Combine(packageDestinationPath, "eltalor.exe.manifest"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 515;
                // Newtonsoft.Json.dll goes into the version folder here, and again into the base
                // folder at level 669, so both folders carry their own copy.
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Newtonsoft.Json.dll"), Path.Combine(packageDestinationPath, "Newtonsoft.Json.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }
                
                exCode = 517;
                if (!File.Exists(Path.Combine(packageDestinationPath, "Newtonsoft.Json.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }
                
                exCode = 520;
                // From here the helpers go into wpBasefolder. The scheduled task actions and the
                // service registration both point to that folder.
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalorcheck.exe"), Path.Combine(wpBasefolder, "eltalorcheck.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }
                
                exCode = 523;
                if (!File.Exists(Path.Combine(wpBasefolder, "eltalorcheck.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 525;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalor-set.exe"), Path.Combine(wpBasefolder, "eltalor-set.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 527;
                if (!File.Exists(Path.Combine(wpBasefolder, "eltalor-set.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 528;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalor-set.exe.config"), Path.Combine(wpBasefolder, "eltalor-set.exe.config"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 529;
                if (!File.Exists(Path.Combine(wpBasefolder, "eltalor-set.exe.config"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 530;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalorbr.exe"), Path.Combine(wpBasefolder, "eltalorbr.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }
                
                exCode = 533;
                if (!File.Exists(Path.Combine(wpBasefolder, "eltalorbr.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 540;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalorgi.exe"), Path.Combine(wpBasefolder, "eltalorgi.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 543;
                if (!File.Exists(Path.Combine(wpBasefolder, "eltalorgi.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 550;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalorgi.exe.manifest"), Path.Combine(wpBasefolder, "eltalorgi.exe.manifest"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 553;
                if (!File.Exists(Path.Combine(wpBasefolder, "eltalorgi.exe.manifest"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 560;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalorscrnsave.scr"), Path.Combine(wpBasefolder, "eltalorscrnsave.scr"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 563;
                if (!File.Exists(Path.Combine(wpBasefolder, "eltalorscrnsave.scr"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 565;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "nortanex.exe"), Path.Combine(wpBasefolder, "nortanex.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 567;
                if (!File.Exists(Path.Combine(wpBasefolder, "nortanex.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 570;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "nortanex.exe.manifest"), Path.Combine(wpBasefolder, "nortanex.exe.manifest"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 573;
                if (!File.Exists(Path.Combine(wpBasefolder, "nortanex.exe.manifest"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                // This copy has no level of its own, so a failure is logged with 573, left over
                // from the step just above. The two checks that follow assign 567 and 570, which
                // the steps just above also use, so a log line at those levels can refer to either
                // file.
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(setuppath, "eltalor-uninstall.exe"), Path.Combine(wpBasefolder, "eltalor-uninstall.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }
                
                exCode = 567;
                if (!File.Exists(Path.Combine(wpBasefolder, "eltalor-uninstall.exe"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 570;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(setuppath, "Microsoft.Win32.TaskScheduler.dll"), Path.Combine(wpBasefolder, "Microsoft.Win32.TaskScheduler.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 571;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Win32.TaskScheduler.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 580;
                // Cassia.dll comes from setuppath, like the uninstaller. It is not among the
                // presence checks above, so its absence would show up only in this copy result and
                // in the File.Exists check below.
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(setuppath, "Cassia.dll"), Path.Combine(wpBasefolder, "Cassia.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 581;
                if (!File.Exists(Path.Combine(wpBasefolder, "Cassia.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 582;
                // The four libraries copied from here up to level 589 are also not among the
                // presence checks. A missing source for any of them surfaces only as a copy
                // failure at these levels.
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalorblaze.dll"), Path.Combine(wpBasefolder, "eltalorblaze.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 583;
                if (!File.Exists(Path.Combine(wpBasefolder, "eltalorblaze.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 584;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalormain.dll"), Path.Combine(wpBasefolder, "eltalormain.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 585;
                if (!File.Exists(Path.Combine(wpBasefolder, "eltalormain.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 586;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "eltalorsec.dll"), Path.Combine(wpBasefolder, "eltalorsec.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 587;
                if (!File.Exists(Path.Combine(wpBasefolder, "eltalorsec.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 588;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "wpsrenderimg.dll"), Path.Combine(wpBasefolder, "wpsrenderimg.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 589;
                if (!File.Exists(Path.Combine(wpBasefolder, "wpsrenderimg.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 590;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Azure.Core.dll"), Path.Combine(wpBasefolder, "Azure.Core.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 591;
                if (!File.Exists(Path.Combine(wpBasefolder, "Azure.Core.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 592;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Azure.Identity.dll"), Path.Combine(wpBasefolder, "Azure.Identity.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 593;
                if (!File.Exists(Path.Combine(wpBasefolder, "Azure.Identity.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 594;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Bcl.AsyncInterfaces.dll"), Path.Combine(wpBasefolder, "Microsoft.Bcl.AsyncInterfaces.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 595;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Bcl.AsyncInterfaces.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 596;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Graph.Core.dll"), Path.Combine(wpBasefolder, "Microsoft.Graph.Core.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 597;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Graph.Core.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 598;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Graph.dll"), Path.Combine(wpBasefolder, "Microsoft.Graph.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 600;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Graph.dll"))) { 
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true; 
                }

                exCode = 601;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Identity.Client.dll")   , Path.Combine(wpBasefolder, "Microsoft.Identity.Client.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 602;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Identity.Client.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 603;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Identity.Client.Extensions.Msal.dll"), Path.Combine(wpBasefolder, "Microsoft.Identity.Client.Extensions.Msal.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 604;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Identity.Client.Extensions.Msal.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 605;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Abstractions.dll"), Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Abstractions.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 606;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Abstractions.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 607;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.IdentityModel.JsonWebTokens.dll"), Path.Combine(wpBasefolder, "Microsoft.IdentityModel.JsonWebTokens.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 608;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.IdentityModel.JsonWebTokens.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 609;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Logging.dll"), Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Logging.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 610;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Logging.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 611;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Protocols.dll"), Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Protocols.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 612;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Protocols.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 613;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Protocols.OpenIdConnect.dll"), Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Protocols.OpenIdConnect.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 614;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Protocols.OpenIdConnect.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 615;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Tokens.dll"), Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Tokens.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 616;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Tokens.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 617;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Kiota.Abstractions.dll"), Path.Combine(wpBasefolder, "Microsoft.Kiota.Abstractions.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 618;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Kiota.Abstractions.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 619;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Kiota.Authentication.Azure.dll"), Path.Combine(wpBasefolder, "Microsoft.Kiota.Authentication.Azure.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 620;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Kiota.Authentication.Azure.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 621;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Kiota.Http.HttpClientLibrary.dll"), Path.Combine(wpBasefolder, "Microsoft.Kiota.Http.HttpClientLibrary.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 622;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Kiota.Http.HttpClientLibrary.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 623;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Kiota.Serialization.Form.dll"), Path.Combine(wpBasefolder, "Microsoft.Kiota.Serialization.Form.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 624;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Kiota.Serialization.Form.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 625;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Kiota.Serialization.Json.dll"), Path.Combine(wpBasefolder, "Microsoft.Kiota.Serialization.Json.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 626;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Kiota.Serialization.Json.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 627;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Kiota.Serialization.Multipart.dll"), Path.Combine(wpBasefolder, "Microsoft.Kiota.Serialization.Multipart.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 628;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Kiota.Serialization.Multipart.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 629;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Kiota.Serialization.Text.dll"), Path.Combine(wpBasefolder, "Microsoft.Kiota.Serialization.Text.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 630;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Kiota.Serialization.Text.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 631;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Std.UriTemplate.dll"), Path.Combine(wpBasefolder, "Std.UriTemplate.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 632;
                if (!File.Exists(Path.Combine(wpBasefolder, "Std.UriTemplate.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 633;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Buffers.dll"), Path.Combine(wpBasefolder, "System.Buffers.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 634;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Buffers.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 635;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Diagnostics.DiagnosticSource.dll"), Path.Combine(wpBasefolder, "System.Diagnostics.DiagnosticSource.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 636;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Diagnostics.DiagnosticSource.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 637;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.IdentityModel.Tokens.Jwt.dll"), Path.Combine(wpBasefolder, "System.IdentityModel.Tokens.Jwt.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 638;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.IdentityModel.Tokens.Jwt.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 639;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.IO.FileSystem.AccessControl.dll"), Path.Combine(wpBasefolder, "System.IO.FileSystem.AccessControl.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 640;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.IO.FileSystem.AccessControl.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 641;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Memory.Data.dll"), Path.Combine(wpBasefolder, "System.Memory.Data.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 642;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Memory.Data.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 643;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Memory.dll"), Path.Combine(wpBasefolder, "System.Memory.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 644;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Memory.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 645;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Net.Http.WinHttpHandler.dll"), Path.Combine(wpBasefolder, "System.Net.Http.WinHttpHandler.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 646;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Net.Http.WinHttpHandler.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 647;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Numerics.Vectors.dll"), Path.Combine(wpBasefolder, "System.Numerics.Vectors.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 648;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Numerics.Vectors.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 649;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Runtime.CompilerServices.Unsafe.dll"), Path.Combine(wpBasefolder, "System.Runtime.CompilerServices.Unsafe.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 650;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Runtime.CompilerServices.Unsafe.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 651;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Security.AccessControl.dll"), Path.Combine(wpBasefolder, "System.Security.AccessControl.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 652;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Security.AccessControl.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 653;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Security.Cryptography.ProtectedData.dll"), Path.Combine(wpBasefolder, "System.Security.Cryptography.ProtectedData.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 654;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Security.Cryptography.ProtectedData.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 655;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Security.Principal.Windows.dll"), Path.Combine(wpBasefolder, "System.Security.Principal.Windows.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 656;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Security.Principal.Windows.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 657;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Text.Encodings.Web.dll"), Path.Combine(wpBasefolder, "System.Text.Encodings.Web.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 658;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Text.Encodings.Web.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 659;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Text.Json.dll"), Path.Combine(wpBasefolder, "System.Text.Json.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 660;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Text.Json.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 661;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.Threading.Tasks.Extensions.dll"), Path.Combine(wpBasefolder, "System.Threading.Tasks.Extensions.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 662;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.Threading.Tasks.Extensions.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 663;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.ValueTuple.dll"), Path.Combine(wpBasefolder, "System.ValueTuple.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 664;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.ValueTuple.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 665;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.IdentityModel.Validators.dll"), Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Validators.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 666;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.IdentityModel.Validators.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 667;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Bcl.TimeProvider.dll"), Path.Combine(wpBasefolder, "Microsoft.Bcl.TimeProvider.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 668;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Bcl.TimeProvider.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 669;
                // This is the second copy of Newtonsoft.Json.dll, this time into the base folder
                // next to the helpers.
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Newtonsoft.Json.dll"), Path.Combine(wpBasefolder, "Newtonsoft.Json.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 670;
                if (!File.Exists(Path.Combine(wpBasefolder, "Newtonsoft.Json.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 671;
                // Microsoft.Bcl.Memory.dll, the two Microsoft.Extensions abstractions and
                // System.ClientModel.dll are likewise copied without an earlier presence check.
                // Their levels run from 671 to 678.
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Bcl.Memory.dll"), Path.Combine(wpBasefolder, "Microsoft.Bcl.Memory.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 672;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Bcl.Memory.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 673;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Extensions.Logging.Abstractions.dll"), Path.Combine(wpBasefolder, "Microsoft.Extensions.Logging.Abstractions.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 674;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Extensions.Logging.Abstractions.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 675;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "System.ClientModel.dll"), Path.Combine(wpBasefolder, "System.ClientModel.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 676;
                if (!File.Exists(Path.Combine(wpBasefolder, "System.ClientModel.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 677;
                if (!copyFileIfSourceVersionIsGreaterThanDestinationVersion(Path.Combine(processfilesPath, "Microsoft.Extensions.DependencyInjection.Abstractions.dll"), Path.Combine(wpBasefolder, "Microsoft.Extensions.DependencyInjection.Abstractions.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                exCode = 678;
                if (!File.Exists(Path.Combine(wpBasefolder, "Microsoft.Extensions.DependencyInjection.Abstractions.dll")))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more supporting files could not be copied to the destination location. Level " + exCode.ToString() + ".", logToFile);
                    copyFailed = true;
                }

                // Every top-level file in the base folder gets NotContentIndexed, including files
                // left from earlier installs, not only those copied in this run. The attribute is
                // ORed into the existing ones, so flags such as ReadOnly are kept. GetFiles is not
                // recursive, so the packages subfolder is handled separately below.
                try {
                    // Directory.GetFiles returns full paths.
                    foreach (var filePath in Directory.GetFiles(wpBasefolder))
                    {
                        try
                        {
                            // A file whose attributes cannot be changed is only logged as a
                            // warning. Indexing changes never fail the install, and the outer
                            // empty catch also absorbs a failure to list the folder.
                            File.SetAttributes(filePath, File.GetAttributes(filePath) | FileAttributes.NotContentIndexed);
                            cLogger.WriteToFileThreadSafe("Turned off indexing for item \"" + filePath + "\". Level " + exCode.ToString() + ".", logToFile);
                        }
                        catch {
                            cLogger.WriteToFileThreadSafe("Warning: Could not turn off indexing for item \"" + filePath + "\". Level " + exCode.ToString() + ".", logToFile);
                        }
                    }
                } catch { }

                try {
                    // The version folder gets the same treatment, which covers the items, the
                    // configuration and the three files copied into it.
                    foreach (var filePath in Directory.GetFiles(packageDestinationPath))
                    {
                        try
                        {
                            File.SetAttributes(filePath, File.GetAttributes(filePath) | FileAttributes.NotContentIndexed);
                            cLogger.WriteToFileThreadSafe("Turned off indexing for item \"" + filePath + "\". Level " + exCode.ToString() + ".", logToFile);
                        }
                        catch {
                            cLogger.WriteToFileThreadSafe("Warning: Could not turn off indexing for item \"" + filePath + "\". Level " + exCode.ToString() + ".", logToFile);
                        }
                    }
                } catch { }

                // The exit level here is whatever exCode was last assigned, which is 678, no
                // matter which copy failed. The specific levels appear in the individual log lines
                // above.
                if (copyFailed)
                {
                    writeToConsole("One or more supporting files could not be copied to the destination location.", ConsoleColor.Red);
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath,hasPreInstalledPackages);
                    exitInstaller(exCode);
                }

                //check and create eltalor event source before scheduled tasks
                exCode = 700;
                // copyFailed is reused here as the event-source failure flag.
                copyFailed = false;
                
                // The tasks below subscribe to Application-log events from provider 'eltalor'.
                // Without a registered source those events cannot be written, so the source is
                // created before the tasks.
                if (!checkEltaLorSourceExists(EventLogSource))
                {
                    exCode = 705;
                    writeToConsole("EltaLor event source does not exist. Proceeding to create the event source.", ConsoleColor.Green);
                    cLogger.WriteToFileThreadSafe("EltaLor event source does not exist. Proceeding to create the event source. Level " + exCode.ToString() + ".", logToFile);
                    // Creation counts as successful only when createEltaLorSource reports success
                    // and checkEltaLorSourceExists then finds the source. Either failure sets the
                    // flag with its own level, 710 or 715.
                    if (!createEltaLorSource(EventLogSource))
                    {
                        exCode = 710;
                        cLogger.WriteToFileThreadSafe("ERROR: Could not create EltaLor event source. Level " + exCode.ToString() + ".", logToFile);
                        copyFailed = true;
                    }
                    else if (!checkEltaLorSourceExists(EventLogSource))
                    {
                        exCode = 715;
                        cLogger.WriteToFileThreadSafe("ERROR: Could not create EltaLor event source. Level " + exCode.ToString() + ".", logToFile);
                        copyFailed = true;
                    }
                    else
                    {
                        exCode = 720;
                        copyFailed = false;
                        cLogger.WriteToFileThreadSafe("Successfully created the EltaLor event source. Level " + exCode.ToString() + ".", logToFile);
                    }
                }

                if (copyFailed)
                {
                    exCode = 721;
                    writeToConsole("EltaLor event source not found. Uninstalling all packages.", ConsoleColor.Red);
                    writeToConsole("Personalization packages will only work with an event source.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: EltaLor event source not found. Uninstalling all packages. Level " + exCode.ToString() + ".", logToFile);
                    // From here on, failure paths pass false as the last argument instead of
                    // hasPreInstalledPackages, and their console text says all packages are being
                    // uninstalled. The task and service failures below follow the same pattern.
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, false);
                    exitInstaller(exCode);
                }

                //create scheduled tasks
                cLogger.WriteToFileThreadSafe("Creating EltaLor scheduled tasks.", logToFile);
                writeToConsole("Creating EltaLor scheduled tasks.", ConsoleColor.Green);

                // createTaskFailed collects failures from all six registrations and from the
                // existence checks that follow. Every task is attempted even if an earlier one
                // threw.
                bool createTaskFailed = false;
                // Existing EltaLor tasks are removed first so no stale trigger or action
                // survives. The pause gives the scheduler time before the tasks are registered
                // again.
                removeScheduledTasks();

                System.Threading.Thread.Sleep(2000);

                // Each registration has its own try, so an exception is logged with that task's
                // level and the remaining tasks are still registered. The levels reuse numbers
                // already seen in the copy phase.
                exCode = 650;
                try
                {
                    // stopAllProcesses sits inside the same try, so an exception from it is
                    // counted as a failure of this task's registration.
                    stopAllProcesses();

                    cLogger.WriteToFileThreadSafe("Creating schedule task - EltaLor main process.", logToFile);
                    using TaskService ts = new TaskService();

                    // The task runs with least privilege (LUA) for the group given by the
                    // well-known SID S-1-5-32-545, the built-in Users group. It therefore runs in
                    // the session of a logged-on member rather than under one fixed account.
                    TaskDefinition tdA = ts.NewTask();
                    tdA.Principal.RunLevel = TaskRunLevel.LUA;
                    tdA.Principal.LogonType = TaskLogonType.Group;
                    tdA.Principal.GroupId = "S-1-5-32-545";
                    tdA.Settings.AllowDemandStart = true;
                    // An execution time limit of TimeSpan.Zero means no limit in Task Scheduler,
                    // so the task is never stopped for running too long. The same applies to each
                    // trigger's limit.
                    tdA.Settings.ExecutionTimeLimit = TimeSpan.FromDays(0);
                    tdA.Settings.DisallowStartIfOnBatteries = false;
                    tdA.Settings.RunOnlyIfIdle = false;
                    tdA.Settings.RunOnlyIfNetworkAvailable = false;
                    tdA.Settings.StopIfGoingOnBatteries = false;
                    tdA.Settings.StartWhenAvailable = true;
                    tdA.Settings.Priority = System.Diagnostics.ProcessPriorityClass.High;
                    tdA.Settings.Enabled = true;
                    // IgnoreNew drops a trigger that fires while an instance is still running, so
                    // repeated events do not start parallel copies of the helper.
                    tdA.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    tdA.Settings.AllowHardTerminate = true;
                    
                    tdA.RegistrationInfo.Description = "EltaLor main process.";

                    var eventTriggerA = new EventTrigger();
                    eventTriggerA.Enabled = true;
                    // A start boundary ten days in the past makes the trigger active as soon as
                    // the task is registered.
                    eventTriggerA.StartBoundary = DateTime.Now.AddDays(-10);
                    eventTriggerA.ExecutionTimeLimit = TimeSpan.FromDays(0);
                    // Event 3568 from source 'eltalor' starts eltalorbr.exe with "reload". Other
                    // components drive this task by writing that event ID.
                    eventTriggerA.Subscription = "<QueryList><Query Id='0'><Select Path='Application'>*[System[Provider[@Name='eltalor'] and EventID=3568]]</Select></Query></QueryList>";

                    // The path is built from programFilesfolder() and EventLogSource directly,
                    // which gives the same folder as wpBasefolder. That folder is also used as the
                    // working directory.
                    tdA.Actions.Add(new ExecAction(Path.Combine(programFilesfolder(), EventLogSource, "eltalorbr.exe"),"reload",Path.Combine(programFilesfolder(), EventLogSource)));
                    tdA.Triggers.Add(eventTriggerA);

                    // CreateOrUpdate replaces a task with the same name. The backslash places the
                    // task in a subfolder of the root task folder, which is the folder later given
                    // to DoesTaskExist. No user or password is passed, because the principal is a
                    // group.
                    ts.RootFolder.RegisterTaskDefinition(@"EltaLor\EltaLor main process", tdA, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.Group, null);
                    ts.Dispose();
                }
                catch (Exception ex)
                {
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create one or more Scheduled Tasks. Level " + exCode.ToString() + ". Error message : " + ex.Message + ".", logToFile);
                    createTaskFailed = true;
                }

                exCode = 653;
                try
                {
                    stopAllProcesses();

                    cLogger.WriteToFileThreadSafe("Creating schedule task - EltaLor lock screen process.", logToFile);
                    using TaskService ts = new TaskService();
                    
                    TaskDefinition tdA = ts.NewTask();
                    // This is the only one of the six tasks that runs as SYSTEM at the highest run
                    // level. It is registered with the ServiceAccount logon type and no password.
                    tdA.Principal.RunLevel = TaskRunLevel.Highest;
                    tdA.Principal.LogonType = TaskLogonType.ServiceAccount;
                    tdA.Principal.UserId = "SYSTEM";
                    tdA.Settings.AllowDemandStart = true;
                    tdA.Settings.ExecutionTimeLimit = TimeSpan.FromDays(0);
                    tdA.Settings.DisallowStartIfOnBatteries = false;
                    tdA.Settings.RunOnlyIfIdle = false;
                    tdA.Settings.RunOnlyIfNetworkAvailable = false;
                    tdA.Settings.StopIfGoingOnBatteries = false;
                    tdA.Settings.StartWhenAvailable = true;
                    tdA.Settings.Priority = System.Diagnostics.ProcessPriorityClass.High;
                    tdA.Settings.Enabled = true;
                    tdA.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    tdA.Settings.AllowHardTerminate = true;

                    tdA.RegistrationInfo.Description = "EltaLor lock screen process.";

                    var eventTriggerB = new EventTrigger();
                    eventTriggerB.Enabled = true;
                    eventTriggerB.StartBoundary = DateTime.Now.AddDays(-10);
                    eventTriggerB.ExecutionTimeLimit = TimeSpan.FromDays(0);
                    eventTriggerB.Subscription = "<QueryList><Query Id='0'><Select Path='Application'>*[System[Provider[@Name='eltalor'] and EventID=3562]]</Select></Query></QueryList>";
                                                 
                    // Besides its event ID, this task fires on every session unlock and every
                    // session lock. No user is set on these two triggers, so they apply to any
                    // user.
                    var eventTriggerC = new SessionStateChangeTrigger();  
                    eventTriggerC.Enabled = true;
                    eventTriggerC.StateChange = TaskSessionStateChangeType.SessionUnlock;
                    eventTriggerC.StartBoundary = DateTime.Now.AddDays(-10);
                    eventTriggerC.ExecutionTimeLimit = TimeSpan.FromDays(0);

                    var eventTriggerD = new SessionStateChangeTrigger();
                    eventTriggerD.Enabled = true;
                    eventTriggerD.StateChange = TaskSessionStateChangeType.SessionLock;
                    eventTriggerD.StartBoundary = DateTime.Now.AddDays(-10);
                    eventTriggerD.ExecutionTimeLimit = TimeSpan.FromDays(0);

                    tdA.Triggers.Add(eventTriggerB);
                    tdA.Triggers.Add(eventTriggerC);
                    tdA.Triggers.Add(eventTriggerD);
                    // The helper here gets the "lockscreen" argument and, because of the principal
                    // above, runs as SYSTEM rather than as the logged-on user.
                    tdA.Actions.Add(new ExecAction(Path.Combine(programFilesfolder(), EventLogSource, "eltalorbr.exe"),"lockscreen",Path.Combine(programFilesfolder(), EventLogSource)));

                    ts.RootFolder.RegisterTaskDefinition(@"EltaLor\EltaLor lock screen process", tdA, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount, null);
                    ts.Dispose();
                }
                catch (Exception ex)
                {
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create one or more Scheduled Tasks. Level " + exCode.ToString() + ". Error message : " + ex.Message + ".", logToFile);
                    createTaskFailed = true;
                }

                exCode = 655;
                try
                {
                    stopAllProcesses();

                    cLogger.WriteToFileThreadSafe("Creating schedule task - EltaLor refresh process.", logToFile);
                    
                    using TaskService ts = new TaskService();
                    
                    TaskDefinition tdA = ts.NewTask();
                    tdA.Principal.RunLevel = TaskRunLevel.LUA;
                    tdA.Principal.LogonType = TaskLogonType.Group;
                    tdA.Principal.GroupId = "S-1-5-32-545";
                    tdA.Settings.AllowDemandStart = true;
                    tdA.Settings.ExecutionTimeLimit = TimeSpan.FromDays(0);
                    tdA.Settings.DisallowStartIfOnBatteries = false;
                    tdA.Settings.RunOnlyIfIdle = false;
                    tdA.Settings.RunOnlyIfNetworkAvailable = false;
                    tdA.Settings.StopIfGoingOnBatteries = false;
                    tdA.Settings.StartWhenAvailable = true;
                    tdA.Settings.Priority = System.Diagnostics.ProcessPriorityClass.High;
                    tdA.Settings.Enabled = true;
                    tdA.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    tdA.Settings.AllowHardTerminate = true;
                    
                    tdA.RegistrationInfo.Description = "EltaLor refresh process.";

                    var eventTriggerA = new EventTrigger();
                    eventTriggerA.Enabled = true;
                    eventTriggerA.StartBoundary = DateTime.Now.AddDays(-10);
                    eventTriggerA.ExecutionTimeLimit = TimeSpan.FromDays(0);
                    // Event 3567 is the ID written at the end of this method to request a refresh,
                    // so this task is what makes that final request take effect.
                    eventTriggerA.Subscription = "<QueryList><Query Id='0'><Select Path='Application'>*[System[Provider[@Name='eltalor'] and EventID=3567]]</Select></Query></QueryList>";

                    tdA.Actions.Add(new ExecAction(Path.Combine(programFilesfolder(), EventLogSource, "eltalorbr.exe"),"refresh",Path.Combine(programFilesfolder(), EventLogSource)));
                    tdA.Triggers.Add(eventTriggerA);

                    ts.RootFolder.RegisterTaskDefinition(@"EltaLor\EltaLor refresh process", tdA, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.Group, null);
                    ts.Dispose();
               }
                catch (Exception ex)
                {
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create one or more Scheduled Tasks. Level " + exCode.ToString() + ". Error message : " + ex.Message + ".", logToFile);
                    createTaskFailed = true;
                }

                exCode = 660;
                try
                {
                    stopAllProcesses();

                    cLogger.WriteToFileThreadSafe("Creating schedule task - EltaLor monitor process.", logToFile);
                    
                    using TaskService ts = new TaskService();
                    
                    TaskDefinition tdA = ts.NewTask();
                    tdA.Principal.RunLevel = TaskRunLevel.LUA;
                    tdA.Principal.LogonType = TaskLogonType.Group;
                    tdA.Principal.GroupId = "S-1-5-32-545";
                    tdA.Settings.AllowDemandStart = true;
                    tdA.Settings.ExecutionTimeLimit = TimeSpan.FromDays(0);
                    tdA.Settings.DisallowStartIfOnBatteries = false;
                    tdA.Settings.RunOnlyIfIdle = false;
                    tdA.Settings.RunOnlyIfNetworkAvailable = false;
                    tdA.Settings.StopIfGoingOnBatteries = false;
                    tdA.Settings.StartWhenAvailable = true;
                    tdA.Settings.Priority = System.Diagnostics.ProcessPriorityClass.High;
                    tdA.Settings.Enabled = true;
                    tdA.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    tdA.Settings.AllowHardTerminate = true;

                    tdA.RegistrationInfo.Description = "EltaLor monitor process.";

                    // DailyTrigger(1) fires every day, and the repetition pattern repeats it every
                    // minute. A zero duration makes Task Scheduler repeat indefinitely. The first
                    // run is one minute after install. Each run passes the same argument as the
                    // event-driven main task, and IgnoreNew keeps runs from overlapping.
                    var eventTriggerA = new DailyTrigger(1);
                    eventTriggerA.Enabled = true;
                    eventTriggerA.Repetition = new RepetitionPattern(TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(0), true);
                    eventTriggerA.StartBoundary = DateTime.Now.AddMinutes(1);
                    eventTriggerA.ExecutionTimeLimit = TimeSpan.FromDays(0);

                    tdA.Actions.Add(new ExecAction(Path.Combine(programFilesfolder(), EventLogSource, "eltalorbr.exe"),"reload",Path.Combine(programFilesfolder(), EventLogSource)));
                    tdA.Triggers.Add(eventTriggerA);

                    ts.RootFolder.RegisterTaskDefinition(@"EltaLor\EltaLor monitor process", tdA, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.Group, null);
                    ts.Dispose();
                }
                catch (Exception ex)
                {
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create one or more Scheduled Tasks. Level " + exCode.ToString() + ". Error message : " + ex.Message + ".", logToFile);
                    createTaskFailed = true;
                }

                exCode = 663;
                try
                {
                    stopAllProcesses();

                    cLogger.WriteToFileThreadSafe("Creating schedule task - EltaLor unlock event process.", logToFile);
                    
                    using TaskService ts = new TaskService();
                    
                    TaskDefinition tdA = ts.NewTask();
                    tdA.Principal.RunLevel = TaskRunLevel.LUA;
                    tdA.Principal.LogonType = TaskLogonType.Group;
                    tdA.Principal.GroupId = "S-1-5-32-545";
                    tdA.Settings.AllowDemandStart = true;
                    tdA.Settings.ExecutionTimeLimit = TimeSpan.FromDays(0);
                    tdA.Settings.DisallowStartIfOnBatteries = false;
                    tdA.Settings.RunOnlyIfIdle = false;
                    tdA.Settings.RunOnlyIfNetworkAvailable = false;
                    tdA.Settings.StopIfGoingOnBatteries = false;
                    tdA.Settings.StartWhenAvailable = true;
                    tdA.Settings.Priority = System.Diagnostics.ProcessPriorityClass.High;
                    tdA.Settings.Enabled = true;
                    tdA.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    tdA.Settings.AllowHardTerminate = true;
                    
                    tdA.RegistrationInfo.Description = "EltaLor unlock event process.";

                    var eventTriggerA = new SessionStateChangeTrigger();
                    eventTriggerA.Enabled = true;
                    // Fires on every session unlock, independently of the lock screen task, which
                    // also reacts to unlocks. This one runs for the unlocking member of the Users
                    // group with the "restart" argument.
                    eventTriggerA.StateChange = TaskSessionStateChangeType.SessionUnlock;
                    eventTriggerA.StartBoundary = DateTime.Now.AddDays(-10);
                    eventTriggerA.ExecutionTimeLimit = TimeSpan.FromDays(0);

                    tdA.Actions.Add(new ExecAction(Path.Combine(programFilesfolder(), EventLogSource, "eltalorbr.exe"), "restart", Path.Combine(programFilesfolder(), EventLogSource)));
                    tdA.Triggers.Add(eventTriggerA);

                    ts.RootFolder.RegisterTaskDefinition(@"EltaLor\EltaLor unlock event process", tdA, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.Group, null);
                    ts.Dispose();
                }
                catch (Exception ex)
                {
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create one or more Scheduled Tasks. Level " + exCode.ToString() + ". Error message : " + ex.Message + ".", logToFile);
                    createTaskFailed = true;
                }

                exCode = 665;
                try
                {
                    stopAllProcesses();

                    cLogger.WriteToFileThreadSafe("Creating schedule task - EltaLor logon event process.", logToFile);
                    
                    using TaskService ts = new TaskService();
                    
                    TaskDefinition tdA = ts.NewTask();
                    tdA.Principal.RunLevel = TaskRunLevel.LUA;
                    tdA.Principal.LogonType = TaskLogonType.Group;
                    tdA.Principal.GroupId = "S-1-5-32-545";
                    tdA.Settings.AllowDemandStart = true;
                    tdA.Settings.ExecutionTimeLimit = TimeSpan.FromDays(0);
                    tdA.Settings.DisallowStartIfOnBatteries = false;
                    tdA.Settings.RunOnlyIfIdle = false;
                    tdA.Settings.RunOnlyIfNetworkAvailable = false;
                    tdA.Settings.StopIfGoingOnBatteries = false;
                    tdA.Settings.StartWhenAvailable = true;
                    tdA.Settings.Priority = System.Diagnostics.ProcessPriorityClass.High;
                    tdA.Settings.Enabled = true;
                    tdA.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    tdA.Settings.AllowHardTerminate = true;

                    tdA.RegistrationInfo.Description = "EltaLor logon event process.";
                    
                    // A logon trigger with no user set fires at every logon. Task Scheduler runs
                    // the two actions one after the other in the order added: "restart" first,
                    // then "uls".
                    var eventTriggerA = new LogonTrigger();
                    eventTriggerA.Enabled = true;
                    eventTriggerA.StartBoundary = DateTime.Now.AddDays(-10);
                    eventTriggerA.ExecutionTimeLimit = TimeSpan.FromDays(0);

                    tdA.Actions.Add(new ExecAction(Path.Combine(programFilesfolder(), EventLogSource, "eltalorbr.exe"), "restart", Path.Combine(programFilesfolder(), EventLogSource)));
                    tdA.Actions.Add(new ExecAction(Path.Combine(programFilesfolder(), EventLogSource, "eltalorbr.exe"), "uls", Path.Combine(programFilesfolder(), EventLogSource)));
                    tdA.Triggers.Add(eventTriggerA);

                    ts.RootFolder.RegisterTaskDefinition(@"EltaLor\EltaLor logon event process", tdA, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.Group, null);
                    ts.Dispose();
                }
                catch (Exception ex)
                {
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create one or more Scheduled Tasks. Level " + exCode.ToString() + ". Error message : " + ex.Message + ".", logToFile);
                    createTaskFailed = true;
                }

                exCode = 667;

                //check if the eltalor tasks have been created properly
                exCode = 670;
                // Each task is looked up by folder and name after registration. This catches a
                // registration that did not throw but left no task behind. The levels 670, 672,
                // 674, 675, 676 and 677 each map to one task.
                if(!DoesTaskExist("EltaLor","EltaLor main process"))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more Scheduled Tasks not found. Level " + exCode.ToString() + ".", logToFile);
                    createTaskFailed = true;
                }
                exCode = 672;
                if (!DoesTaskExist("EltaLor", "EltaLor lock screen process"))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more Scheduled Tasks not found. Level " + exCode.ToString() + ".", logToFile);
                    createTaskFailed = true;
                }
                exCode = 674;
                if (!DoesTaskExist("EltaLor", "EltaLor refresh process"))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more Scheduled Tasks not found. Level " + exCode.ToString() + ".", logToFile);
                    createTaskFailed = true;
                }
                exCode = 675;
                if (!DoesTaskExist("EltaLor", "EltaLor monitor process"))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more Scheduled Tasks not found. Level " + exCode.ToString() + ".", logToFile);
                    createTaskFailed = true;
                }
                exCode = 676;
                if (!DoesTaskExist("EltaLor", "EltaLor unlock event process"))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more Scheduled Tasks not found. Level " + exCode.ToString() + ".", logToFile);
                    createTaskFailed = true;
                }
                exCode = 677;
                if (!DoesTaskExist("EltaLor", "EltaLor logon event process"))
                {
                    cLogger.WriteToFileThreadSafe("ERROR: One or more Scheduled Tasks not found. Level " + exCode.ToString() + ".", logToFile);
                    createTaskFailed = true;
                }
                exCode = 678;
                // Any registration or lookup failure leads to a full removal through
                // cleanUpAfterFailure with false, and the run ends at level 680.
                if (createTaskFailed)
                {
                    exCode = 680;
                    writeToConsole("One or more Scheduled Tasks not found. Uninstalling all packages.", ConsoleColor.Red);
                    writeToConsole("Personalization packages will only work with correctly configured Scheduled Tasks.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: One or more Scheduled Tasks not found. Uninstalling all packages. Level " + exCode.ToString() + ".", logToFile);
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, false);
                    exitInstaller(exCode);
                }

                //if more than 1 user is logged on, create an extra task for each logged on user
               
                exCode = 697;
                // GetLoggedUsers returns the names of the logged-on users. With one user or none,
                // only the group tasks above are registered.
                List<string> loggedUsers = GetLoggedUsers();
                if (loggedUsers.Count > 1)
                {
                    exCode = 699;
                    writeToConsole("More that 1 user is logged in concurrently.", ConsoleColor.DarkYellow);
                    cLogger.WriteToFileThreadSafe("WARNING: More that 1 user is logged in concurrently. Level " + exCode.ToString() + ".", logToFile);
                    writeToConsole("EltaLor Windows Personalization packages are only certified for use with physical devices such as Desktops, Laptops, and Tablets, where users are not logged in concurrently (at the same time).", ConsoleColor.DarkYellow);
                    cLogger.WriteToFileThreadSafe("WARNING: EltaLor Windows Personalization packages are only certified for use with physical devices such as Desktops, Laptops, and Tablets, where users are not logged in concurrently (at the same time). Level " + exCode.ToString() + ".", logToFile);
                    writeToConsole("Once this Personalization package has been installed, if the triggers are not functioning, most problems can typically be solved by locking and unlocking the session.", ConsoleColor.DarkYellow);
                    cLogger.WriteToFileThreadSafe("WARNING: Once this Personalization package has been installed, if the triggers are not functioning, most problems can typically be solved by locking and unlocking the session. Level " + exCode.ToString() + ".", logToFile);

                    // Each per-user task uses InteractiveToken, so it runs only while that user is
                    // logged on, inside that user's session. It triggers on event 3566 and runs
                    // the "refresh" argument. This registration has no try of its own, so an
                    // exception here reaches the outer catch with level 699.
                    foreach (var username in loggedUsers)
                    {
                        using TaskService ts = new TaskService();
                        TaskDefinition tdA = ts.NewTask();
                        tdA.Principal.RunLevel = TaskRunLevel.LUA;
                        tdA.Principal.LogonType = TaskLogonType.InteractiveToken;
                        tdA.Principal.UserId = username;
                        tdA.Settings.AllowDemandStart = true;
                        tdA.Settings.ExecutionTimeLimit = TimeSpan.FromDays(0);
                        tdA.Settings.DisallowStartIfOnBatteries = false;
                        tdA.Settings.RunOnlyIfIdle = false;
                        tdA.Settings.RunOnlyIfNetworkAvailable = false;
                        tdA.Settings.StopIfGoingOnBatteries = false;
                        tdA.Settings.StartWhenAvailable = true;
                        tdA.Settings.Priority = System.Diagnostics.ProcessPriorityClass.High;
                        tdA.Settings.Enabled = true;
                        tdA.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                        tdA.Settings.AllowHardTerminate = true;
                        
                        tdA.RegistrationInfo.Description = "Used during install and uninstall of EltaLor Windows Personalization Packages";

                        var eventTriggerA = new EventTrigger();
                        eventTriggerA.Enabled = true;
                        eventTriggerA.StartBoundary = DateTime.Now.AddDays(-10);
                        eventTriggerA.ExecutionTimeLimit = TimeSpan.FromDays(0);
                        eventTriggerA.Subscription = "<QueryList><Query Id='0'><Select Path='Application'>*[System[Provider[@Name='eltalor'] and EventID=3566]]</Select></Query></QueryList>";

                        tdA.Actions.Add(new ExecAction(Path.Combine(programFilesfolder(), EventLogSource, "eltalorbr.exe"), "refresh", Path.Combine(programFilesfolder(), EventLogSource)));
                        tdA.Triggers.Add(eventTriggerA);

                        ts.RootFolder.RegisterTaskDefinition(@"EltaLor\install-uninstall-only-task-" + Regex.Replace(username, "[^a-zA-Z0-9]", ""), tdA, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.InteractiveToken, null);
                        ts.Dispose();
                    }
                }

                //create the eltalor service and ensure it can be started
                exCode = 750;
                copyFailed = false;
                writeToConsole("Creating EltaLor service for checking application integrity.", ConsoleColor.Green);
                cLogger.WriteToFileThreadSafe("Creating EltaLor service for checking application integrity. Level " + exCode.ToString() + ".", logToFile);
                
                stopAllProcesses();
                // An existing service is stopped and removed before it is registered again, with
                // two-second pauses around the removal. A removal failure is only a warning; the
                // ServiceExists check after registration is what decides.
                if (ServiceExists("eltalorcheck"))
                {
                    StopService("eltalorcheck");
                    System.Threading.Thread.Sleep(2000);

                    if (!removeEltaLorService())
                    {
                        exCode = 753;
                        writeToConsole("Could not cleanup EltaLor service.", ConsoleColor.DarkYellow);
                        cLogger.WriteToFileThreadSafe("WARNING: Could not cleanup EltaLor service. Level " + exCode.ToString() + ".", logToFile);
                    }
                }

                System.Threading.Thread.Sleep(2000);

                try {
                    Process p = new Process();
                    {
                        // The service is registered by running the tool from
                        // getServiceInstallUtilPath, with the quoted path of the base-folder
                        // executable as its only argument. The quotes keep a Program Files path
                        // containing spaces as one argument. The tool's exit code is not read;
                        // success is judged by ServiceExists after a two-second pause.
                        p.StartInfo.FileName = getServiceInstallUtilPath();
                        p.StartInfo.Arguments = "\"" + Path.Combine(wpBasefolder, "eltalorcheck.exe") + "\"";
                        p.StartInfo.WorkingDirectory = wpBasefolder;
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p.StartInfo.CreateNoWindow = true;
                    }

                    p.Start();
                    p.WaitForExit();
                    p.Close();
                }
                catch{
                    // This catch only covers a failure to start or wait for the tool. The level is
                    // logged, and the decision still comes from the ServiceExists check below.
                    exCode = 757;
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create EltaLor service. Level " + exCode.ToString() + ".", logToFile);
                }

                System.Threading.Thread.Sleep(2000);
                if (!ServiceExists("eltalorcheck"))
                {
                    exCode = 765;
                    writeToConsole("Could not create the EltaLor service. Uninstalling all packages.", ConsoleColor.Red);
                    writeToConsole("Personalization packages will only work with correctly configured EltaLor service.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: Could not create the EltaLor service. Uninstalling all packages. Level " + exCode.ToString() + ".", logToFile);
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, false);
                    exitInstaller(exCode);
                }
                
                // StartService is called, but the check that follows tests only that the service's
                // start mode is automatic. Whether the service actually started does not affect
                // the install.
                StartService("eltalorcheck");
                System.Threading.Thread.Sleep(2000);

                if (!IsServiceAutomatic("eltalorcheck"))
                {
                    exCode = 767;
                    writeToConsole("EltaLor service is not set to automatic. Uninstalling all packages.", ConsoleColor.Red);
                    writeToConsole("Personalization packages will only work with correctly configured EltaLor service.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: EltaLor service is not set to automatic. Uninstalling all packages. Level " + exCode.ToString() + ".", logToFile);
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, false);
                    exitInstaller(exCode);
                }

                //create eltalor registry object
                exCode = 750;
                try
                {
                    RegistryKey hklm = null;
                    // An 8-byte IntPtr means a 64-bit process, and a 32-bit process on 64-bit
                    // Windows has PROCESSOR_ARCHITEW6432 set. In both cases the 64-bit registry
                    // view is opened, so the key lands in the native SOFTWARE hive rather than
                    // under WOW6432Node. Only a 32-bit process on 32-bit Windows uses the default
                    // view.
                    if (8 == IntPtr.Size || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
                    {
                        hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }

                    using (RegistryKey rootKey = hklm.OpenSubKey(@"SOFTWARE\", true))
                    {
                        exCode = 755;
                        // The key named by EventLogSource is created only if it is missing, and
                        // existing values under it are left alone. Any failure, including a
                        // missing SOFTWARE key, is only a warning.
                        if (rootKey.OpenSubKey(EventLogSource) == null)
                        {
                            exCode = 760;
                            rootKey.CreateSubKey(EventLogSource);
                        }
                    }
                }
                catch{
                    writeToConsole("Could not create EltaLor Registry key.", ConsoleColor.DarkYellow);
                    cLogger.WriteToFileThreadSafe("WARNING: Could not create EltaLor Registry key. Level " + exCode.ToString() + ".", logToFile);
                }
                // These two calls run after the key step whether or not that step succeeded, and
                // they run before the legacy value clean-up.
                renameSetAsBGKey("setdesktopwallpaper.eltalor.bk", "setdesktopwallpaper");
                extendedOnlySetAsBGKey();

                //final cleanup, before the refresh step, whose branches all exit
                try
                {
                    // removedLegacyValue records whether any of the five listed values was
                    // present. Each delete has its own try, so a value that cannot be removed does
                    // not stop the others.
                    bool removedLegacyValue = false;
                    RegistryKey hklm = null;
                    if (8 == IntPtr.Size || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
                    {
                        hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }

                    // Leftover values under SOFTWARE\EltaLor are deleted. Registry value names
                    // are not case-sensitive, so "tenantid" matches "tenantId".
                    using (RegistryKey rootKey = hklm.OpenSubKey(@"SOFTWARE\EltaLor", true))
                    {
                        if (rootKey != null)
                        {
                            if (rootKey.GetValue("defaultdomain") != null)
                            {
                                try { rootKey.DeleteValue("defaultdomain"); } catch { }
                                removedLegacyValue = true;
                            }
                            if (rootKey.GetValue("thumbprint") != null)
                            {
                                try { rootKey.DeleteValue("thumbprint"); } catch { }
                                removedLegacyValue = true;
                            }
                            if (rootKey.GetValue("functionkey") != null)
                            {
                                try { rootKey.DeleteValue("functionkey"); } catch { }
                                removedLegacyValue = true;
                            }
                            if (rootKey.GetValue("tenantId") != null)
                            {
                                try { rootKey.DeleteValue("tenantid"); } catch { }
                                removedLegacyValue = true;
                            }
                            if (rootKey.GetValue("clientId") != null)
                            {
                                try { rootKey.DeleteValue("clientid"); } catch { }
                                removedLegacyValue = true;
                            }

                            // awsuversion is deleted only as a follow-up. If none of the five
                            // values above was present, it stays in place.
                            if (removedLegacyValue)
                            {
                                if (rootKey.GetValue("awsuversion") != null)
                                {
                                    try { rootKey.DeleteValue("awsuversion"); } catch { }
                                }
                            }
                        }
                    }
                } catch { }

                exCode = 801;
                // getEltaLorversions is queried once more after the install. If it finds no
                // version at all, not even the one just copied, every package is removed and the
                // run ends at level 804.
                if (getEltaLorversions().Count > 0)
                {
                    try{
                        writeToConsole("Initiating the refresh process for personalization package. Please note that this might take up to 30 seconds.", ConsoleColor.Green);
                        cLogger.WriteToFileThreadSafe("Submitting Personalization refresh request. Level " + exCode.ToString() + ".", logToFile);
                        // Writing event 3567 under the event source triggers the refresh task
                        // registered above, so the event source must exist first. An exception
                        // from WriteEntry lands in the catch below, which logs a warning and exits
                        // with 0.
                        EventLog.WriteEntry(EventLogSource, "EltaLor Personalization engine has received a refresh request.", EventLogEntryType.Information, 3567);

                        loggedUsers = GetLoggedUsers();

                        // The user list is read again, because users may have logged on or off
                        // since the tasks were created. With more than one user, event 3566 is
                        // written after ten seconds for the per-user tasks, followed by a
                        // twenty-second wait. Together these make the 30 seconds mentioned on the
                        // console.
                        if (loggedUsers.Count > 1) {

                            //provide the refresh launch in case of more that one person is logged in
                            try
                            {
                                System.Threading.Thread.Sleep(10000);
                                EventLog.WriteEntry(EventLogSource, "EltaLor Personalization engine has received a refresh request.", EventLogEntryType.Information, 3566);
                                System.Threading.Thread.Sleep(20000);
                            }
                            catch { }
                        }
                        
                        cLogger.WriteToFileThreadSafe("EltaLor Personalization engine has been refreshed. Level " + exCode.ToString() + ".", logToFile);

                        writeToConsole("The installation of the Personalization package has been successfully completed without encountering any issues. Please check the logs for more detailed information.", ConsoleColor.Green);
                        // The uninstall entry is added only after the refresh request has been
                        // written. If addARPEntry throws, the catch below reports a refresh
                        // failure and still exits with 0.
                        addARPEntry(packageToInstall,packageDestinationPath,wpBasefolder,licenseeObjectId);
                        exitInstaller(0);
                    }
                    catch {
                        exCode = 803;
                        writeToConsole("Personalization refresh request failed. Please check the logs for more detailed information.", ConsoleColor.DarkYellow);
                        cLogger.WriteToFileThreadSafe("WARNING: Personalization refresh request failed. Level " + exCode.ToString() + ".", logToFile);
                        // A failed refresh request is only a warning. Files, tasks and service
                        // stay in place, and the exit code is 0.
                        exitInstaller(0);
                    }
                }
                else
                {
                    exCode = 804;
                    writeToConsole("No functional packages identified. Uninstalling all packages if any. Please check the logs for more detailed information.", ConsoleColor.Red);
                    cLogger.WriteToFileThreadSafe("ERROR: No functional packages identified. Uninstalling all packages if any. Level " + exCode.ToString() + ".", logToFile);
                    cleanUpAfterFailure(logToFile, wpBasefolder, packageDestinationPath, false);
                    exitInstaller(exCode);
                }

                exitInstaller(0);
            }
            catch (Exception ex)
            {
                // Any exception that no local catch handles ends here and is reported with the
                // last level assigned. For example, a failed per-user task registration is
                // reported as 699. No cleanUpAfterFailure call runs on this path.
                writeToConsole("Fatal error: EltaLor Personalization package install failed with an exception.", ConsoleColor.Red);
                cLogger.WriteToFileThreadSafe("ERROR: EltaLor Personalization package install failed. Level " + exCode.ToString() + ". Error message : " + ex.Message + ".", logToFile);
                exitInstaller(exCode);
            }
        }

    }
}
