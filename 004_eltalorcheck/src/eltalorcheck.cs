/*
 * A Windows service, registered through InstallUtil, that checks on start whether the EltaLor
 * files are present under the Program Files folder and logs each missing one to a temp log.
 * OnStart calls checkInstallation, which collects missing paths into a list, logs them and returns
 * the list. The service itself ignores that list. programFilesfolder picks the (x86) folder in
 * 64-bit or WOW64 processes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;

namespace eltalorcheck
{
    /// <summary>
    /// The service setup registers for checking application integrity: when it starts, it logs
    /// each installed EltaLor file that is missing, or that all are in place.
    /// </summary>
    public class eltalorcheck : ServiceBase
    {
        private static string logToFile = Path.Combine(Path.GetTempPath(), "eltalorcheck.log");

        public eltalorcheck()
        {
            ServiceName = "eltalorcheck";
        }

        protected override void OnStart(string[] args)
        {
            // The check runs synchronously inside OnStart, so the start completes only after it
            // finishes; the returned list is discarded.
            checkInstallation();
        }

        /// <summary>
        /// Returns the missing pieces of the install under programFilesfolder()\eltalor: the
        /// programs setup copies there, and eltalor.exe and eltalor.config in each package folder.
        /// </summary>
        public static List<string> checkInstallation()
        {
            // fLevel marks the phase in the log: 1 fixed programs, 2 package folders, 3 reporting.
            int fLevel = 1;
            List<string> missing = new List<string>();
            try
            {
                string wpBasefolder = Path.Combine(programFilesfolder(), "eltalor");
                cLogger.WriteToFileThreadSafe("Checking the EltaLor installation in " + wpBasefolder + ". Level " + fLevel.ToString() + ".", logToFile);
                foreach (string program in new[] { "nortanex.exe", "eltalor-set.exe", "eltalorbr.exe", "eltalorgi.exe", "eltalorscrnsave.scr", "eltalor-uninstall.exe" })
                {
                    if (!File.Exists(Path.Combine(wpBasefolder, program))) { missing.Add(Path.Combine(wpBasefolder, program)); }
                }
                fLevel = 2;
                string packagesFolder = Path.Combine(wpBasefolder, "packages");
                if (!Directory.Exists(packagesFolder))
                {
                    missing.Add(packagesFolder);
                }
                else
                {
                    // Only direct subfolders of packages count as versions; an empty packages
                    // folder adds nothing.
                    foreach (string versionFolder in Directory.GetDirectories(packagesFolder))
                    {
                        foreach (string packageFile in new[] { "eltalor.exe", "eltalor.config" })
                        {
                            // e.g. packages\1.2.0003.0045 lacking eltalor.config adds that one
                            // full path to the list.
                            if (!File.Exists(Path.Combine(versionFolder, packageFile))) { missing.Add(Path.Combine(versionFolder, packageFile)); }
                        }
                    }
                }
                fLevel = 3;
                foreach (string piece in missing)
                {
                    cLogger.WriteToFileThreadSafe("ERROR: EltaLor file missing: " + piece + ". Level " + fLevel.ToString() + ".", logToFile);
                }
                // The all-clear line is written only when nothing at all was missing.
                if (missing.Count == 0)
                {
                    cLogger.WriteToFileThreadSafe("All EltaLor files are in place. Level " + fLevel.ToString() + ".", logToFile);
                }
            }
            catch (Exception ex)
            {
                // On an exception the message itself goes into the list, so a caller can get an
                // entry that is not a path.
                missing.Add(ex.Message);
                cLogger.WriteToFileThreadSafe("ERROR: Could not check the EltaLor installation. Level " + fLevel.ToString() + ". Error message :" + ex.Message, logToFile);
            }
            return missing;
        }

        //Function for multiple operating systems
        private static string programFilesfolder()
        {
            // A 64-bit process, or a 32-bit one on 64-bit Windows (PROCESSOR_ARCHITEW6432 set),
            // gets the (x86) folder; otherwise the plain Program Files folder.
            if (8 == IntPtr.Size || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            else
            {
                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }
    }

    /// <summary>
    /// What InstallUtil reads to register the service: LocalSystem, started automatically.
    /// </summary>
    [RunInstaller(true)]
    public class eltalorcheckInstaller : Installer
    {
        public eltalorcheckInstaller()
        {
            // LocalSystem with automatic start, so the check runs at each system startup without a
            // signed-in user.
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = "eltalorcheck", StartType = ServiceStartMode.Automatic });
        }
    }
}
