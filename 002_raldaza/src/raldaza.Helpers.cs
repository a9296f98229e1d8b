/*
 * Supports the installer with single-instance control, console and exit handling, environment
 * checks and install or rollback steps. One global named mutex and the runQuiet flag are shared
 * state: writeToConsole stays silent when runQuiet is set, and exitInstaller releases the mutex
 * before ending the process. Version-aware file copying, service start and query, event log source
 * setup, listing logged-on users through the Terminal Services API, removing a legacy demo MSI,
 * editing the image shell verbs and writing Add/Remove Programs entries all reach HKLM through the
 * 64-bit-aware localMachine view. cleanUpAfterFailure undoes an install with the stop, task and
 * service removal helpers and drops the Add/Remove entry of each package folder it removes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace raldaza
{
    partial class raldaza
    {
        /// <summary>
        /// The Global\ prefix makes the name visible across all sessions; requesting initial
        /// ownership only grants it when the mutex does not exist yet, which is why the release in
        /// exitInstaller is guarded.
        /// </summary>
        private static Mutex mutex = new Mutex(true, @"Global\eltalor1A2b3C4d5E6f7G8h9I0jK1l2M3n4O5p6Q7r8S9t0U1v2W3x4Y5z6A7b8C9d0E1f2G3h4I5j6K7l8M9n0");
        /// <summary>
        /// When true, writeToConsole prints nothing; log file writes are unaffected.
        /// </summary>
        private static bool runQuiet = false;
        /// <summary>
        /// One fixed log in the temp folder; addARPEntry writes to it, while methods with their own
        /// logToFile parameter use that instead.
        /// </summary>
        private static string logToFile = Path.Combine(Path.GetTempPath(), "eltalor-install.log");

        /// <summary>
        /// ShowWindow command values: 0 hides a window and 5 shows it at its current size and
        /// position.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        /// <summary>
        /// Returns the handle of the console window attached to this process, or zero when there is
        /// none, for use with ShowWindow.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// With no CharSet given these bind to the ANSI entry points, matching the LPStr field
        /// below and PtrToStringAnsi.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        /// <summary>
        /// Both WTS calls above return buffers allocated by Windows that must be freed here, not by
        /// the marshaller.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Mirrors the native session record, so field order and types must stay as they are for
        /// the pointer stepping in GetLoggedUsers to land on each entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public int State;
        }

        /// <summary>
        /// Each member's name is passed to HashAlgorithm.Create, so renaming one changes which
        /// algorithm, if any, is found.
        /// </summary>
        enum HashingAlgoTypes
        {
            MD5,
            SHA1,
            SHA256,
            SHA384,
            SHA512
        }

        static string getChecksum(HashingAlgoTypes hashingAlgoType, string filename)
        {
            try
            {
                using (HashAlgorithm hashAlgo = HashAlgorithm.Create(hashingAlgoType.ToString()))
                using (var stream = File.OpenRead(filename))
                {
                    // BitConverter gives uppercase pairs like 0A-FF and removing the dashes yields
                    // 0AFF. A missing or locked file or an unknown algorithm name ends in the
                    // catch and returns an empty string, which callers must treat as no checksum.
                    return BitConverter.ToString(hashAlgo.ComputeHash(stream)).Replace("-", "");
                }
            }
            catch
            {
                return "";
            }
        }

        private static void writeToConsole(string text, ConsoleColor colour)
        {
            if (!runQuiet)
            {
                Console.ForegroundColor = colour;
                Console.WriteLine(text);
                // The colour is reset after every line so later console output is not left
                // coloured.
                Console.ResetColor();
            }
        }

        private static void exitInstaller(int exitCode)
        {
            // ReleaseMutex throws when this thread does not own the mutex; that is ignored so the
            // exit code is still returned.
            try { mutex.ReleaseMutex(); } catch { }
            Environment.Exit(exitCode);
        }

        private static bool isSession0()
        {
            try
            {
                // Session 0 is where services and SYSTEM tasks run; any error counts as not
                // session 0.
                return System.Diagnostics.Process.GetCurrentProcess().SessionId == 0;
            }
            catch { return false; }
        }

        private static bool GPConflictExist(string logToFile)
        {
            // global:: makes the name resolve from the root namespace rather than inside raldaza.
            return global::nortanex.nortanex.GPBGConflictExist(logToFile);
        }

        private static bool IsWindows10_20H2OrGreater()
        {
            try
            {
                using (RegistryKey k = localMachine().OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // CurrentBuildNumber is a string such as 19045, which passes, while 19041
                    // fails. A missing key throws on k and returns false; a missing value converts
                    // to 0 and also returns false.
                    return Convert.ToInt32(k.GetValue("CurrentBuildNumber")) >= 19042;
                }
            }
            catch { return false; }
        }

        private static Version getFileVersionOfInstallUtil(string installUtilPath)
        {
            // An unreadable or missing file gives Version 0.0, which has no build or revision part
            // and sorts below every four-part version, including 0.0.0.0.
            try { return getFileVersion(installUtilPath); }
            catch { return new Version("0.0"); }
        }

        private static Version getFileVersion(string filePath)
        {
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(filePath);
            return new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
        }

        /// <summary>
        /// Copies when the destination is missing or the source's file version is greater. False
        /// when the source is missing or the copy fails.
        /// </summary>
        private static bool copyFileIfSourceVersionIsGreaterThanDestinationVersion(string sourcePath, string destinationPath)
        {
            try
            {
                if (!File.Exists(sourcePath))
                {
                    return false;
                }
                if (!File.Exists(destinationPath) || getFileVersion(sourcePath) > getFileVersion(destinationPath))
                {
                    File.Copy(sourcePath, destinationPath, true);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes this package's folder; without other packages installed, also the tasks, the
        /// service and the base folder the install created. The Add/Remove entry of each package
        /// folder it removes goes with it.
        /// </summary>
        private static void cleanUpAfterFailure(string logToFile, string wpBasefolder, string packageDestinationPath, bool hasPreInstalledPackages)
        {
            // exCode moves from 900 to 905 once shared parts are being removed, so each warning
            // shows the stage.
            int exCode = 900;
            cLogger.WriteToFileThreadSafe("Cleaning up after the failed installation. Level " + exCode.ToString() + ".", logToFile);
            List<string> removedVersions = new List<string>();
            if (!string.IsNullOrEmpty(packageDestinationPath))
            {
                delFolderContentAndFolder(packageDestinationPath);
                // The folder name is the version string, which getARPKeyPath turns into that
                // version's Add/Remove key.
                removedVersions.Add(Path.GetFileName(packageDestinationPath));
            }
            // With other packages present, only this package's folder and entry go; the tasks,
            // service and base folder stay.
            if (!hasPreInstalledPackages)
            {
                exCode = 905;
                // Processes and the service are stopped first so files under the base folder are
                // not in use when it is deleted.
                stopAllProcesses();
                if (!removeScheduledTasks())
                {
                    cLogger.WriteToFileThreadSafe("WARNING: Could not remove the EltaLor scheduled tasks. Level " + exCode.ToString() + ".", logToFile);
                }
                if (ServiceExists("eltalorcheck"))
                {
                    removeEltaLorService();
                }
                string packagesFolder = Path.Combine(wpBasefolder, "packages");
                if (Directory.Exists(packagesFolder))
                {
                    // The remaining package folder names are gathered before the base folder is
                    // deleted, since afterwards they can no longer be listed; each becomes an
                    // Add/Remove key to drop.
                    removedVersions.AddRange(Directory.GetDirectories(packagesFolder).Select(Path.GetFileName));
                }
                delFolderContentAndFolder(wpBasefolder);
            }
            foreach (string version in removedVersions)
            {
                // The false flag makes a missing key no error, so a version listed twice or never
                // registered passes quietly.
                try { localMachine().DeleteSubKeyTree(getARPKeyPath(version), false); }
                catch { cLogger.WriteToFileThreadSafe("WARNING: Could not remove the Add/Remove Programs entry of version " + version + ". Level " + exCode.ToString() + ".", logToFile); }
            }
        }

        private static bool StartService(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    sc.Start();
                    // Start on a service that is already running throws, as does a 30-second
                    // timeout; both return false even though the service may be running.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    return true;
                }
            }
            catch { return false; }
        }

        private static bool IsServiceAutomatic(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    // Only Automatic counts; Manual and Disabled services return false, as does a
                    // missing service.
                    return sc.StartType == ServiceStartMode.Automatic;
                }
            }
            catch { return false; }
        }

        private static bool checkEltaLorSourceExists(string source)
        {
            // SourceExists searches all logs and can throw when some are not readable; that is
            // reported as false.
            try { return EventLog.SourceExists(source); }
            catch { return false; }
        }

        private static bool createEltaLorSource(string source)
        {
            try
            {
                // Registers the source under the Application log; an existing source or missing
                // rights gives false.
                EventLog.CreateEventSource(source, "Application");
                return true;
            }
            catch { return false; }
        }

        /// <summary>DOMAIN\user of each session that has a user logged on.</summary>
        private static List<string> GetLoggedUsers()
        {
            List<string> users = new List<string>();
            try
            {
                // IntPtr.Zero names the local server; reserved 0 and version 1 are the values the
                // API requires.
                if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr sessions, out int count))
                {
                    int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                    for (int i = 0; i < count; i++)
                    {
                        // The records lie back to back, so entry i starts i times the struct size
                        // after the buffer start.
                        WTS_SESSION_INFO session = (WTS_SESSION_INFO)Marshal.PtrToStructure(sessions + i * size, typeof(WTS_SESSION_INFO));
                        // Info class 5 is the user name and 7 the domain in WTS_INFO_CLASS;
                        // sessions with no user, such as listener sessions, return an empty name
                        // and are skipped.
                        string user = querySessionString(session.SessionID, 5);
                        if (user != "")
                        {
                            users.Add(querySessionString(session.SessionID, 7) + "\\" + user);
                        }
                    }
                    WTSFreeMemory(sessions);
                }
            }
            catch { }
            // A user signed into two sessions appears once.
            return users.Distinct().ToList();
        }

        private static string querySessionString(int sessionId, int infoClass)
        {
            // A failed query returns an empty string, which GetLoggedUsers treats as no user.
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out IntPtr buffer, out int bytes))
            {
                return "";
            }
            string value = Marshal.PtrToStringAnsi(buffer);
            // The text is copied into a managed string before the native buffer is freed.
            WTSFreeMemory(buffer);
            return value ?? "";
        }

        /// <summary>The product code of an installed EltaLor demo package, or "".</summary>
        private static string getLegacyDemoMsiCode()
        {
            try
            {
                using (RegistryKey uninstall = localMachine().OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    foreach (string code in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey entry = uninstall.OpenSubKey(code))
                        {
                            string displayName = (entry.GetValue("DisplayName") ?? "").ToString().ToLower();
                            // Matches a DisplayName containing both "eltalor" and "demo" in any
                            // case, under a subkey named like an MSI product code in braces; the
                            // first match in enumeration order wins. A missing key or entry throws
                            // and yields an empty string.
                            if (displayName.Contains("eltalor") && displayName.Contains("demo") && code.StartsWith("{"))
                            {
                                return code;
                            }
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        private static bool legacyDemoMsiPresent()
        {
            return getLegacyDemoMsiCode() != "";
        }

        private static bool uninstallLegacyDemoMsi()
        {
            try
            {
                // The product code is looked up again here; /x removes that product and /qn runs
                // without any UI.
                using (Process p = Process.Start(new ProcessStartInfo("msiexec.exe", "/x " + getLegacyDemoMsiCode() + " /qn") { UseShellExecute = false, CreateNoWindow = true }))
                {
                    p.WaitForExit();
                }
            }
            catch { }
            // Success is judged by rescanning the Uninstall key, not by msiexec's exit code; with
            // two demo entries one call removes one and returns false.
            return !legacyDemoMsiPresent();
        }

        /// <summary>
        /// Puts the backed-up image shell verb back under its own name.
        /// </summary>
        private static void renameSetAsBGKey(string fromName, string toName)
        {
            try
            {
                using (RegistryKey shell = localMachine().OpenSubKey(SetAsBGShellKey, true))
                {
                    // The registry has no rename, so the verb is copied and only then the old key
                    // deleted; a copy that throws leaves the old key in place, and copying into an
                    // existing toName merges with what is there.
                    if (shell != null && shell.GetSubKeyNames().Contains(fromName))
                    {
                        using (RegistryKey from = shell.OpenSubKey(fromName))
                        using (RegistryKey to = shell.CreateSubKey(toName))
                        {
                            copyKey(from, to);
                        }
                        shell.DeleteSubKeyTree(fromName);
                    }
                }
            }
            catch { }
        }

        private static void copyKey(RegistryKey from, RegistryKey to)
        {
            foreach (string valueName in from.GetValueNames())
            {
                // Values keep their registry kind; the unnamed default value appears as an empty
                // name and is copied too.
                to.SetValue(valueName, from.GetValue(valueName), from.GetValueKind(valueName));
            }
            foreach (string subKeyName in from.GetSubKeyNames())
            {
                using (RegistryKey fromChild = from.OpenSubKey(subKeyName))
                using (RegistryKey toChild = to.CreateSubKey(subKeyName))
                {
                    // Recursion copies the whole subtree, disposing each child handle after use.
                    copyKey(fromChild, toChild);
                }
            }
        }

        /// <summary>
        /// Shows the image shell verb "setdesktopwallpaper" only on the extended (Shift) menu.
        /// </summary>
        private static void extendedOnlySetAsBGKey()
        {
            try
            {
                using (RegistryKey verb = localMachine().OpenSubKey(SetAsBGShellKey + @"\setdesktopwallpaper", true))
                {
                    if (verb != null)
                    {
                        // An empty string value named Extended hides the verb unless Shift is
                        // held; a missing verb key leaves nothing to do.
                        verb.SetValue("Extended", "", RegistryValueKind.String);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// One Add/Remove Programs entry per version, uninstalled through eltalor-uninstall.exe.
        /// </summary>
        private static void addARPEntry(string version, string packagePath, string baseFolder, string licenseeObjectId)
        {
            try
            {
                // For version 2.1.0 this writes key EltaLor-2.1.0 with DisplayName "EltaLor
                // Personalization Package 2.1.0" and an UninstallString passing 2.1.0 to the
                // uninstaller. CreateSubKey opens an existing key, so installing the same version
                // again overwrites its values.
                using (RegistryKey arp = localMachine().CreateSubKey(getARPKeyPath(version)))
                {
                    arp.SetValue("DisplayName", "EltaLor Personalization Package " + version, RegistryValueKind.String);
                    arp.SetValue("DisplayVersion", version, RegistryValueKind.String);
                    arp.SetValue("Publisher", "EltaLor", RegistryValueKind.String);
                    arp.SetValue("InstallLocation", packagePath, RegistryValueKind.String);
                    arp.SetValue("UninstallString", "\"" + Path.Combine(baseFolder, "eltalor-uninstall.exe") + "\" " + version, RegistryValueKind.String);
                    arp.SetValue("LicenseeObjectId", licenseeObjectId, RegistryValueKind.String);
                    // NoModify and NoRepair set to 1 remove the Change and Repair options from the
                    // entry.
                    arp.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    arp.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            catch
            {
                // A failure is only logged; the caller carries on without the entry.
                cLogger.WriteToFileThreadSafe("WARNING: Could not create the Add/Remove Programs entry.", logToFile);
            }
        }
    }
}
