// Setup's helpers that the uninstaller (003) runs the other way; linked into that project, so the
// task, service, process, package-folder and registry names stay the ones setup writes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace raldaza
{
    partial class raldaza
    {
        /// <summary>
        /// The same name is the folder under Program Files and the Task Scheduler folder
        /// removeScheduledTasks clears, so changing it moves both.
        /// </summary>
        internal const string EventLogSource = "eltalor";
        /// <summary>
        /// Relative to HKLM; renameSetAsBGKey and extendedOnlySetAsBGKey both work on the image
        /// shell verbs below it.
        /// </summary>
        internal const string SetAsBGShellKey = @"SOFTWARE\Classes\SystemFileAssociations\image\shell";

        //Function for multiple operating systems
        internal static string programFilesfolder()
        {
            // A 64-bit process, or a 32-bit one under WOW64 where PROCESSOR_ARCHITEW6432 is set,
            // gets ProgramFiles(x86); only a 32-bit process on 32-bit Windows gets ProgramFiles.
            if (8 == IntPtr.Size || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            else
            {
                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }

        internal static RegistryKey localMachine()
        {
            // Under the same test the 64-bit view is opened, so a 32-bit process on 64-bit Windows
            // reads and writes the native keys rather than the WOW6432Node ones; the caller owns
            // the returned key.
            if (8 == IntPtr.Size || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
            {
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
        }

        /// <summary>
        /// The installed package versions: the folders under programFilesfolder()\eltalor\packages
        /// whose name is a version and that hold eltalor.exe and eltalor.config.
        /// </summary>
        internal static List<Version> getEltaLorversions()
        {
            List<Version> eltaLorVersions = new List<Version>();
            try
            {
                foreach (var subdirectory in new DirectoryInfo(Path.Combine(programFilesfolder(), EventLogSource, "packages")).GetDirectories())
                {
                    // Both files must exist and the name must parse as a version: "2.1.0" counts,
                    // "backup" is skipped. A missing packages folder throws and gives an empty
                    // list.
                    if (File.Exists(Path.Combine(subdirectory.FullName, "eltalor.exe")) && File.Exists(Path.Combine(subdirectory.FullName, "eltalor.config")) && Version.TryParse(subdirectory.Name.Trim(), out Version myEltaLor))
                    {
                        eltaLorVersions.Add(myEltaLor);
                    }
                }
            }
            catch { }
            // Distinct compares parsed versions, so folders "2.1.0" and "02.1.0" count once.
            return eltaLorVersions.Distinct().ToList();
        }

        /// <summary>The Add/Remove Programs key of one package version.</summary>
        internal static string getARPKeyPath(string version)
        {
            return @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EltaLor-" + version;
        }

        internal static void stopAllProcesses()
        {
            // Names go without .exe, as GetProcessesByName expects; each kill waits at most five
            // seconds, and failures are skipped so the other processes and the service stop are
            // still tried.
            foreach (string processName in new[] { "eltalor", "eltalorbr", "eltalorgi", "eltalor-set", "nortanex", "eltalorscrnsave" })
            {
                try
                {
                    foreach (Process process in Process.GetProcessesByName(processName))
                    {
                        try { process.Kill(); process.WaitForExit(5000); } catch { }
                    }
                }
                catch { }
            }
            StopService("eltalorcheck");
        }

        internal static bool DoesTaskExist(string folder, string name)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    // The path is folder\name; GetTask returns null when no task is there, and any
                    // scheduler error also counts as absent.
                    return ts.GetTask(folder + "\\" + name) != null;
                }
            }
            catch { return false; }
        }

        /// <summary>Deletes every task in the \EltaLor\ folder; false when they cannot be reached.</summary>
        internal static bool removeScheduledTasks()
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    TaskFolder folder = ts.GetFolder(EventLogSource);
                    if (folder != null)
                    {
                        // Names are copied into a list first so deleting does not change the
                        // collection being enumerated; the false flag makes an already gone task
                        // no error. The folder itself is left.
                        foreach (string taskName in folder.Tasks.Select(t => t.Name).ToList())
                        {
                            folder.DeleteTask(taskName, false);
                        }
                    }
                }
                return true;
            }
            catch { return false; }
        }

        internal static bool ServiceExists(string serviceName)
        {
            // Names compare ignoring case; if the service list cannot be read, the service counts
            // as missing.
            try { return ServiceController.GetServices().Any(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase)); }
            catch { return false; }
        }

        internal static void StopService(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    // An already stopped service is left alone; stop errors, a missing service and
                    // the 30-second timeout are all ignored.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch { }
        }

        internal static string getServiceInstallUtilPath()
        {
            // InstallUtil is taken from the runtime directory of the framework this process runs
            // on.
            return Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "InstallUtil.exe");
        }

        /// <summary>Unregisters the eltalorcheck service with InstallUtil /u; true when it is gone.</summary>
        internal static bool removeEltaLorService()
        {
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = getServiceInstallUtilPath();
                    p.StartInfo.Arguments = "/u \"" + Path.Combine(programFilesfolder(), EventLogSource, "eltalorcheck.exe") + "\"";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();
                    p.WaitForExit();
                }
            }
            catch { }
            // The result comes from checking the service list afterwards, not from InstallUtil's
            // exit code.
            return !ServiceExists("eltalorcheck");
        }
    }
}
