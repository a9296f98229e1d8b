/*
 * Removes installed EltaLor personalization packages and, once none are left, the shared pieces
 * that setup added, reporting progress to a UI and to a temp log. runActions starts removePackages
 * on a background thread. Each removal goes through step, which turns a thrown exception or a
 * false result into an error report. report writes the log line before raising evtMainProcess. A
 * failed step never stops the steps after it. runExitInstaller is a separate countdown that the
 * caller starts when it chooses, and all events are raised from these worker threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using static raldaza.raldaza;

namespace ixbebex
{
    /// <summary>
    /// The uninstaller's work: the reverse of setup, through setup's own helpers. It runs on a
    /// background thread and reports each step through evtMainProcess: 0 information, 1 success,
    /// 2 error, and 3 when it has finished.
    /// </summary>
    class cActionsClass
    {
        public event delMainProcess evtMainProcess;
        public event delExitStarted evtExitStarted;
        public event delExiting evtExiting;
        public event delExitNow evtExitNow;

        /// <summary>
        /// Seconds counted by runExitInstaller: with 120 it raises evtExiting 120 times, from 120
        /// down to 1, about two minutes; zero or less goes straight to evtExitNow.
        /// </summary>
        internal int exitCountdownSeconds = 120;
        /// <summary>
        /// Static, so every instance and both worker threads write to the one file, which is why
        /// report goes through WriteToFileThreadSafe.
        /// </summary>
        private static string logToFile = Path.Combine(Path.GetTempPath(), "eltalor-uninstall.log");

        public void runActions(string target)
        {
            // A background thread does not keep the process alive when the window closes;
            // runActions returns at once.
            new Thread(() => removePackages(target)) { IsBackground = true }.Start();
        }

        private void report(int statusid, string message, int fLevel)
        {
            // Only status 2 lines get the ERROR: prefix; fLevel goes to the log only and is never
            // passed to the event.
            cLogger.WriteToFileThreadSafe((statusid == 2 ? "ERROR: " : "") + message + " Level " + fLevel.ToString() + ".", logToFile);
            evtMainProcess?.Invoke(statusid, message);
        }

        private void step(string done, string failed, int fLevel, Func<bool> action)
        {
            bool ok = false;
            // An exception counts as a failure just like a false return, so each step ends in
            // exactly one report of 1 or 2.
            try { ok = action(); } catch { }
            report(ok ? 1 : 2, ok ? done : failed, fLevel);
        }

        private void removePackages(string target)
        {
            int fLevel = 1;
            try
            {
                report(0, "The EltaLor personalization package uninstallation process has started.", fLevel);
                List<string> installed = getEltaLorversions().Select(v => v.Major + "." + v.Minor + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0')).ToList();
                // For "all", toRemove is the very same list as installed.
                List<string> toRemove = installed;
                if (target != "all")
                {
                    toRemove = installed.Where(v => Version.TryParse(target, out Version wanted) && Version.Parse(v) == wanted).ToList();
                    if (toRemove.Count == 0)
                    {
                        report(2, "The EltaLor personalization package version \"" + target + "\" is not installed.", fLevel);
                        // Returning here still runs the finally block, so status 3 is still
                        // reported.
                        return;
                    }
                }
                fLevel = 2;
                // An exception while stopping processes falls to the outer catch and skips every
                // removal below.
                stopAllProcesses();
                report(1, "Stopped the running EltaLor processes.", fLevel);
                foreach (string version in toRemove)
                {
                    fLevel = 3;
                    string packagePath = Path.Combine(programFilesfolder(), EventLogSource, "packages", version);
                    step("Removed the personalization package version " + version + ".", "Could not remove the personalization package version " + version + ".", fLevel, () =>
                    {
                        global::nortanex.nortanex.delFolderContentAndFolder(packagePath);
                        // Success is judged by the folder being gone, because
                        // delFolderContentAndFolder swallows its own errors.
                        return !Directory.Exists(packagePath);
                    });
                    step("Removed the Add/Remove Programs entry of version " + version + ".", "Could not remove the Add/Remove Programs entry of version " + version + ".", fLevel, () =>
                    {
                        // With false, a missing key raises nothing, so an entry that is already
                        // gone counts as success.
                        localMachine().DeleteSubKeyTree(getARPKeyPath(version), false);
                        return true;
                    });
                }
                // The version list is read again after the removals. Shared pieces go only with
                // "all" or when that list is empty; removing one of two installed versions leaves
                // them in place.
                if (target == "all" || getEltaLorversions().Count == 0)
                {
                    fLevel = 4;
                    step("Removed the EltaLor scheduled tasks.", "Could not remove the EltaLor scheduled tasks.", fLevel, removeScheduledTasks);
                    step("Removed the EltaLor service.", "Could not remove the EltaLor service.", fLevel, () =>
                    {
                        // No service means nothing to remove, which counts as success.
                        if (!ServiceExists("eltalorcheck")) { return true; }
                        StopService("eltalorcheck");
                        return removeEltaLorService();
                    });
                    step("Removed the EltaLor event source.", "Could not remove the EltaLor event source.", fLevel, () =>
                    {
                        if (EventLog.SourceExists(EventLogSource)) { EventLog.DeleteEventSource(EventLogSource); }
                        return !EventLog.SourceExists(EventLogSource);
                    });
                    step("Restored the Set as desktop background menu entry.", "Could not restore the Set as desktop background menu entry.", fLevel, () =>
                    {
                        using (RegistryKey verb = localMachine().OpenSubKey(SetAsBGShellKey + @"\setdesktopwallpaper", true))
                        {
                            // Deleting Extended shows the menu entry again; a missing key or value
                            // is left alone.
                            if (verb != null && verb.GetValue("Extended") != null) { verb.DeleteValue("Extended"); }
                        }
                        return true;
                    });
                    // Removed last, after the package folders that sit inside it.
                    string wpBasefolder = Path.Combine(programFilesfolder(), EventLogSource);
                    step("Removed the EltaLor program folder.", "Could not remove the EltaLor program folder.", fLevel, () =>
                    {
                        global::nortanex.nortanex.delFolderContentAndFolder(wpBasefolder);
                        return !Directory.Exists(wpBasefolder);
                    });
                }
            }
            catch (Exception ex)
            {
                // fLevel shows in the log which phase was running when the exception came.
                report(2, "The EltaLor personalization package uninstallation failed: " + ex.Message, fLevel);
            }
            finally
            {
                // Runs on every path, the early return included, so the UI always receives the
                // finished status.
                report(3, "The EltaLor personalization package uninstallation process has finished.", 5);
            }
        }

        /// <summary>
        /// Counts down to the close of the visible uninstaller: evtExitStarted, one evtExiting a
        /// second, then evtExitNow.
        /// </summary>
        public void runExitInstaller()
        {
            // The whole countdown runs on its own background thread: this method returns at once
            // and the events come from that thread.
            new Thread(() =>
            {
                evtExitStarted?.Invoke("The uninstallation is complete. You can close this window now.");
                for (int seconds = exitCountdownSeconds; seconds > 0; seconds--)
                {
                    evtExiting?.Invoke("The uninstaller will close in " + seconds.ToString() + " seconds.");
                    Thread.Sleep(1000);
                }
                evtExitNow?.Invoke("The uninstaller is closing.");
            }) { IsBackground = true }.Start();
        }
    }
}
