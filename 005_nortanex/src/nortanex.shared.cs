// The launcher's checks that setup (002) and the uninstaller (003) run too; linked into those projects.
using System;
using System.IO;

namespace nortanex
{
    partial class nortanex
    {
        /// <summary>
        /// Returns true when any of eight registry values that set or block the desktop wallpaper
        /// by policy is present, and logs the key holding each one and what to remove. Each check
        /// has its own try, so a missing key or an unreadable value skips only that check and the
        /// rest still run. Every conflict is logged, not just the first. An exception outside those
        /// tries returns false.
        /// </summary>
        internal static bool GPBGConflictExist(string logToFile)
        {
            try
            {
                // The number written as Level in each log line. It is set before each check, so a
                // log line tells which check produced it.
                int eltalorbgUpdateTrace = 23456;
                // Stays null if opening the base key fails; each HKLM check below then throws
                // inside its own try and is skipped, leaving only the current-user checks.
                Microsoft.Win32.RegistryKey localMachineRoot = null;
                try
                {
                    // In a 64-bit process or under WOW64 the 64-bit view is opened, so HKLM
                    // policies are read from the native registry rather than the redirected 32-bit
                    // copy.
                    if (IntPtr.Size == 8 || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
                    {
                        localMachineRoot = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                    }
                    else
                    {
                        localMachineRoot = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);
                    }
                }
                catch
                {
                }

                eltalorbgUpdateTrace = 23459;
                // Set by any conflicting value and never reset; it becomes the return value.
                bool boolFlagSig = false;

                try
                {
                    // Opened read-only; a missing key gives null and the check is skipped.
                    Microsoft.Win32.RegistryKey regCUDelAct = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\ActiveDesktop", false);
                    if (regCUDelAct != null)
                    {
                        try
                        {
                            // Only a value that converts to exactly 1 counts. 0 does not, and a
                            // value Convert cannot read throws into the inner catch and is
                            // ignored.
                            if (regCUDelAct.GetValue("NoChangingWallPaper") != null && Convert.ToInt32(regCUDelAct.GetValue("NoChangingWallPaper")) == 1)
                            {
                                boolFlagSig = true;
                                // The key's ToString gives its full path starting with
                                // HKEY_CURRENT_USER, so the log names where the policy sits.
                                cLogger.WriteToFileThreadSafe("Policy corresponding to the registry \"" + regCUDelAct?.ToString() + "\" is blocking the EltaLor desktop background engine. Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Remove the policy that sets the value of \"NoChangingWallPaper\" to 1. Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                eltalorbgUpdateTrace = 23464;
                // Gets if registry where policy has been applied
                try
                {
                    // The user's System policies key; here the presence of Wallpaper alone counts,
                    // and its content is not read.
                    Microsoft.Win32.RegistryKey regCUDelEx = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", false);
                    if (regCUDelEx != null)
                    {
                        try
                        {
                            if (regCUDelEx.GetValue("Wallpaper") != null)
                            {
                                boolFlagSig = true;
                                cLogger.WriteToFileThreadSafe("Policy corresponding to the registry \"" + regCUDelEx?.ToString() + "\" is blocking the EltaLor desktop background engine. Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Remove the policy that sets the value of \"Wallpaper\". Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                eltalorbgUpdateTrace = 23474;
                try
                {
                    // The same Wallpaper check, but in HKLM, where a machine-wide policy would put
                    // it.
                    Microsoft.Win32.RegistryKey registryLMSCUDelEx = localMachineRoot.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", false);
                    if (registryLMSCUDelEx != null)
                    {
                        try
                        {
                            if (registryLMSCUDelEx.GetValue("Wallpaper") != null)
                            {
                                boolFlagSig = true;
                                cLogger.WriteToFileThreadSafe("Policy corresponding to the registry \"" + registryLMSCUDelEx?.ToString() + "\" is blocking the EltaLor desktop background engine. Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Remove the policy that sets the value of \"Wallpaper\". Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                eltalorbgUpdateTrace = 23484;
                try
                {
                    // Opens the user's System key again, this time for WallpaperStyle.
                    Microsoft.Win32.RegistryKey regCUDelEx = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", false);
                    if (regCUDelEx != null)
                    {
                        try
                        {
                            // WallpaperStyle counts only when it converts to something other than
                            // 3: a value of 2 is flagged, while 3 or an absent value passes.
                            if (regCUDelEx.GetValue("WallpaperStyle") != null && Convert.ToInt32(regCUDelEx.GetValue("WallpaperStyle")) != 3)
                            {
                                boolFlagSig = true;
                                cLogger.WriteToFileThreadSafe("Policy corresponding to the registry \"" + regCUDelEx?.ToString() + "\" is blocking the EltaLor desktop background engine. Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Remove the policy that sets the value of \"WallpaperStyle\". . Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                eltalorbgUpdateTrace = 23487;
                try
                {
                    // The HKLM counterpart of the WallpaperStyle check, with the same rule for 3.
                    Microsoft.Win32.RegistryKey registryLMSCUDelEx = localMachineRoot.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", false);
                    if (registryLMSCUDelEx != null)
                    {
                        try
                        {
                            if (registryLMSCUDelEx.GetValue("WallpaperStyle") != null && Convert.ToInt32(registryLMSCUDelEx.GetValue("WallpaperStyle")) != 3)
                            {
                                boolFlagSig = true;
                                cLogger.WriteToFileThreadSafe("Policy corresponding to the registry \"" + registryLMSCUDelEx?.ToString() + "\" is blocking the EltaLor desktop background engine. Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Remove the policy that sets the value of \"WallpaperStyle\". . Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                eltalorbgUpdateTrace = 23489;
                try
                {
                    // The HKLM counterpart of the first check, with the same exactly-1 rule.
                    Microsoft.Win32.RegistryKey registryLMSCUDelAct = localMachineRoot.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\ActiveDesktop", false);
                    if (registryLMSCUDelAct != null)
                    {
                        try
                        {
                            if (registryLMSCUDelAct.GetValue("NoChangingWallPaper") != null && Convert.ToInt32(registryLMSCUDelAct.GetValue("NoChangingWallPaper")) == 1)
                            {
                                boolFlagSig = true;
                                cLogger.WriteToFileThreadSafe("Policy corresponding to the registry \"" + registryLMSCUDelAct?.ToString() + "\" is blocking the EltaLor desktop background engine. Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Remove the policy that sets the value of \"NoChangingWallPaper\" to 1. Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                eltalorbgUpdateTrace = 23490;
                try
                {
                    // Either DesktopImagePath or DesktopImageUrl here counts. Each has its own
                    // try, so both are logged when both exist.
                    Microsoft.Win32.RegistryKey registryLMSCUPCSP = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP", false);
                    if (registryLMSCUPCSP != null)
                    {
                        try
                        {
                            if (registryLMSCUPCSP.GetValue("DesktopImagePath") != null)
                            {
                                boolFlagSig = true;
                                cLogger.WriteToFileThreadSafe("Policy corresponding to the registry \"" + registryLMSCUPCSP?.ToString() + "\" is blocking the EltaLor desktop background engine. Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Remove the registry key \"DesktopImagePath\". Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            // Set before the DesktopImageUrl check so its log lines carry their
                            // own number.
                            eltalorbgUpdateTrace = 23492;
                            if (registryLMSCUPCSP.GetValue("DesktopImageUrl") != null)
                            {
                                boolFlagSig = true;
                                cLogger.WriteToFileThreadSafe("Policy corresponding to the registry \"" + registryLMSCUPCSP?.ToString() + "\" is blocking the EltaLor desktop background engine. Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Remove the registry key \"DesktopImageUrl\". Level " + eltalorbgUpdateTrace.ToString() + ".", logToFile);
                            }
                        }
                        catch
                        {
                        }
                    }
                    eltalorbgUpdateTrace = 23493;
                }
                catch
                {
                }

                // Reached only after every check has run, so the log lists all conflicts before
                // the answer.
                if (boolFlagSig)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // An unexpected failure reads as no conflict.
                return false;
            }
        }

        /// <summary>
        /// Deletes a folder and everything in it and never throws; a missing folder does nothing.
        /// Top-level files and subfolders are deleted one by one with failures ignored, so one
        /// locked item does not stop the rest. A final recursive delete then removes the folder
        /// itself. If that throws, the error is swallowed and the folder stays, which is why the
        /// uninstaller checks Directory.Exists afterwards.
        /// </summary>
        internal static void delFolderContentAndFolder(string foldername)
        {
            try
            {
                if (System.IO.Directory.Exists(foldername))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(foldername);
                    foreach (FileInfo file in directoryInfo.GetFiles())
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch
                        {
                        }
                    }
                    foreach (var subdirectory in directoryInfo.GetDirectories())
                    {
                        try
                        {
                            // Recursive, so each subfolder goes with all its contents.
                            subdirectory.Delete(true);
                        }
                        catch
                        {
                        }
                    }
                    // Recursive, so any item the loops left behind is tried once more; if it still
                    // fails, the outer catch leaves the folder in place.
                    System.IO.Directory.Delete(foldername, true);
                }
            }
            catch
            {
            }
        }
    }
}
