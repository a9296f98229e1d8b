/*
 * Runs the eltalor.exe from each chosen package folder in Teams backdrop mode and records in the
 * user's registry the first version that succeeds. It also lists healthy and incomplete package
 * folders, reads a file's product version, removes eltalor-set default email signatures from the
 * registry, and empties a folder. Package folders live under "packages" in the application base
 * directory and are named by version, for example "59.5.0012.0003". LaunchEltaLorTBG rebuilds that
 * name from a Version by padding Build and Revision to four digits. The same string is used in its
 * log lines and in the registry value it writes. Every method swallows its own exceptions, so none
 * of them report failure to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.DirectoryServices;
using System.IO;
using System.Text;

namespace nortanex
{
    internal partial class nortanex
    {

        /// <summary>
        /// Tries each package version in list order and stops at the first whose eltalor.exe exits
        /// with 0. Only that version is recorded in the registry. If no version succeeds, or the
        /// loop stops early on exit code 22569, the Teams background images are removed. Any
        /// exception outside the per-version try is swallowed, so the caller gets no failure
        /// signal.
        /// </summary>
        static void LaunchEltaLorTBG(List<Version> wpFinalSelectedPackageVersionList, string logToFile)
        {
            // A null list throws at the foreach and lands in the empty catch at the end. That
            // happens before any process starts and before the images are removed. A failure to
            // create the directories below also ends the method here.
            try
            {
                // The number is appended to each log line as "Level N". It is reassigned before
                // each step so that a log line shows which step wrote it.
                int intNortaNexTrace = 654;

                // Builds the chain LocalCache\Microsoft\MSTeams\Backgrounds\Uploads under the
                // user's local application data folder. Each level is kept in its own variable so
                // the checks below can walk down it one level at a time.
                string strLocalTeamsBackgroundImageDirectoryLevel1 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Packages\MSTeams_8wekyb3d8bbwe", @"LocalCache");
                string strLocalTeamsBackgroundImageDirectoryLevel2 = System.IO.Path.Combine(strLocalTeamsBackgroundImageDirectoryLevel1, @"Microsoft");
                string strLocalTeamsBackgroundImageDirectoryLevel3 = System.IO.Path.Combine(strLocalTeamsBackgroundImageDirectoryLevel2, @"MSTeams");
                string strLocalTeamsBackgroundImageDirectoryLevel4 = System.IO.Path.Combine(strLocalTeamsBackgroundImageDirectoryLevel3, @"Backgrounds");
                string strLocalTeamsBackgroundImageDirectoryUploadLevel = System.IO.Path.Combine(strLocalTeamsBackgroundImageDirectoryLevel4, @"Uploads");

                // The levels are checked parent first, so that when the loop reaches Uploads the
                // whole chain exists before any eltalor.exe runs. A level that already exists is
                // left as it is.
                if (!System.IO.Directory.Exists(strLocalTeamsBackgroundImageDirectoryLevel1))
                {
                    System.IO.Directory.CreateDirectory(strLocalTeamsBackgroundImageDirectoryLevel1);
                }
                if (!System.IO.Directory.Exists(strLocalTeamsBackgroundImageDirectoryLevel2))
                {
                    System.IO.Directory.CreateDirectory(strLocalTeamsBackgroundImageDirectoryLevel2);
                }
                if (!System.IO.Directory.Exists(strLocalTeamsBackgroundImageDirectoryLevel3))
                {
                    System.IO.Directory.CreateDirectory(strLocalTeamsBackgroundImageDirectoryLevel3);
                }
                if (!System.IO.Directory.Exists(strLocalTeamsBackgroundImageDirectoryLevel4))
                {
                    System.IO.Directory.CreateDirectory(strLocalTeamsBackgroundImageDirectoryLevel4);
                }
                if (!System.IO.Directory.Exists(strLocalTeamsBackgroundImageDirectoryUploadLevel))
                {
                    System.IO.Directory.CreateDirectory(strLocalTeamsBackgroundImageDirectoryUploadLevel);
                }

                // Set to true only in the exit-code-0 branch. It stays false when the list is
                // empty, when every version fails, or when exit code 22569 breaks the loop.
                bool boolEltaLorProcessSuccess = false;

                // The list order is the priority order. The first version that exits with 0 wins,
                // and later entries are never tried.
                foreach (System.Version wpVersion in wpFinalSelectedPackageVersionList)
                {
                    cLogger.WriteToFileThreadSafe("The EltaLor Teams background module will try and load package version " + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                    intNortaNexTrace = 655;
                    // The folder name must use the same padding as the log lines and the registry
                    // value. Otherwise a package found by getEltaLorversion would be reported as
                    // missing here.
                    string strEltaLorSelectedDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"packages", wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0'));
                    intNortaNexTrace = 656;
                    try
                    {
                        intNortaNexTrace = 657;
                        if (System.IO.Directory.Exists(strEltaLorSelectedDirectory))
                        {
                            intNortaNexTrace = 660;
                            // Both files must be present. A folder holding only one of them is
                            // logged as incomplete and skipped without starting a process.
                            if (System.IO.File.Exists(System.IO.Path.Combine(strEltaLorSelectedDirectory, "eltalor.exe")) && System.IO.File.Exists(System.IO.Path.Combine(strEltaLorSelectedDirectory, "eltalor.config")))
                            {
                                if (getFileVersion(System.IO.Path.Combine(strEltaLorSelectedDirectory, "eltalor.exe")) >= Version.Parse("59.5.2.3"))
                                {
                                    intNortaNexTrace = 664;
                                    // UseShellExecute false together with CreateNoWindow true
                                    // starts the child with no console window. The working
                                    // directory is the package folder, so the child can resolve
                                    // files relative to that folder.
                                    System.Diagnostics.Process tbgProcess = new System.Diagnostics.Process
                                    {
                                        StartInfo =
                                        {
                                            FileName = System.IO.Path.Combine(strEltaLorSelectedDirectory, "eltalor.exe"),
                                            Arguments = "teams-backdrop",
                                            WorkingDirectory = strEltaLorSelectedDirectory,
                                            UseShellExecute = false,
                                            WindowStyle = ProcessWindowStyle.Hidden,
                                            CreateNoWindow = true
                                        }
                                    };
                                    tbgProcess.Start();
                                    // Waits with no time limit, so the loop does not move on until
                                    // eltalor.exe ends.
                                    tbgProcess.WaitForExit();
                                    // The exit code is copied before Close, because Close releases
                                    // the process handle and ExitCode can no longer be read after
                                    // that.
                                    int tbgExitCode = tbgProcess.ExitCode;
                                    tbgProcess.Close();

                                    if (tbgExitCode == 0)
                                    {
                                        // The registry value is written before the flag is set.
                                        // eltalorSelTBG swallows its own errors, so the run still
                                        // counts as a success even if the write fails.
                                        eltalorSelTBG(wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0'));
                                        intNortaNexTrace = 668;
                                        cLogger.WriteToFileThreadSafe("The EltaLor Teams background module has successfully loaded package version " + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        boolEltaLorProcessSuccess = true;
                                        // Leaves the loop at once, so no later package can replace
                                        // the recorded version.
                                        break;
                                    }
                                    else if (tbgExitCode == 22567) // Another instance of EltaLor launcher is already running in the users context
                                    {
                                        // This code and the two configuration or item codes below
                                        // move on to the next package, so an older or different
                                        // package can still succeed after this one fails.
                                        intNortaNexTrace = 671;
                                        cLogger.WriteToFileThreadSafe("Error: Another instance of EltaLor launcher is already running in the users context. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        continue;
                                    }
                                    else if (tbgExitCode == 22568) // Temporary staging location is missing
                                    {
                                        intNortaNexTrace = 672;
                                        cLogger.WriteToFileThreadSafe("Error: Temporary staging location is missing. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        continue;
                                    }
                                    else if (tbgExitCode == 22569) // incorrect launch method
                                    {
                                        // Unlike the other failure codes, this one breaks out of
                                        // the loop. The remaining versions are never tried, and
                                        // with the flag still false the background images are
                                        // removed.
                                        intNortaNexTrace = 674;
                                        cLogger.WriteToFileThreadSafe("Error: Incorrect launch method. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        break;
                                    }
                                    else if (tbgExitCode == 22570) // configuration file is missing or cannot be read
                                    {
                                        intNortaNexTrace = 676;
                                        cLogger.WriteToFileThreadSafe("Error: Configuration file is missing or cannot be read. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        continue;
                                    }
                                    else if (tbgExitCode == 22571) // One or more items referenced in the package are missing
                                    {
                                        intNortaNexTrace = 677;
                                        cLogger.WriteToFileThreadSafe("Error: One or more items referenced in the package are missing. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        continue;
                                    }
                                    else if (tbgExitCode == 10002) // Checks for package items -> No Teams background images found in the package
                                    {
                                        // An empty package counts as a failure. If every listed
                                        // package returns this code, the flag stays false and the
                                        // images are removed after the loop.
                                        intNortaNexTrace = 679;
                                        cLogger.WriteToFileThreadSafe("The package does not contain any Teams background images. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        continue;
                                    }
                                    else if (tbgExitCode == 10011) // Failure in the Teams background processing engine
                                    {
                                        // An engine failure in one package still lets the next
                                        // package in the list be tried.
                                        intNortaNexTrace = 682;
                                        cLogger.WriteToFileThreadSafe("Error: The Teams background processing engine failed. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        continue;
                                    }
                                    else // Unknown error
                                    {
                                        // Any other nonzero exit code, including negative ones,
                                        // goes to the next package.
                                        intNortaNexTrace = 684;
                                        cLogger.WriteToFileThreadSafe("Unknown error. Please review \"eltalor-" + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                        continue;
                                    }
                                }
                                else
                                {
                                    intNortaNexTrace = 686;
                                    cLogger.WriteToFileThreadSafe("The package version " + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + " does not support Teams backdrops. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                    continue;
                                }
                            }
                            else
                            {
                                // Reached when the version folder exists but lacks eltalor.exe,
                                // eltalor.config or both.
                                intNortaNexTrace = 687;
                                cLogger.WriteToFileThreadSafe("Required binary and/or configuration files not found for package version " + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                                continue;
                            }
                        }
                        else
                        {
                            intNortaNexTrace = 688;
                            cLogger.WriteToFileThreadSafe("The EltaLor Teams background module could not find package version " + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + " or the EltaLor binary. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Covers failures inside one iteration, such as Process.Start failing. The
                        // error is logged with its message and the loop goes on to the next
                        // version.
                        intNortaNexTrace = 690;
                        cLogger.WriteToFileThreadSafe("The EltaLor Teams background module failed to load package version " + wpVersion.Major.ToString() + "." + wpVersion.Minor.ToString() + "." + wpVersion.Build.ToString().PadLeft(4, '0') + "." + wpVersion.Revision.ToString().PadLeft(4, '0') + ". Level " + intNortaNexTrace.ToString() + ".", logToFile);
                        cLogger.WriteToFileThreadSafe(ex.Message, logToFile);
                    }
                }

                // Runs after the loop, whether the loop ran to the end or left through the 22569
                // break.
                if (boolEltaLorProcessSuccess == false)
                {
                    intNortaNexTrace = 694;
                    cLogger.WriteToFileThreadSafe("The EltaLor Teams background module exited without loading any packages. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                    cLogger.WriteToFileThreadSafe("Removing Teams background images. Level " + intNortaNexTrace.ToString() + ".", logToFile);
                    // Runs only when no package exited with 0. By this point the Uploads folder
                    // chain created above exists.
                    removeTeamsBackgroundFiles();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The eltalorSel* methods below each store the package version string as UTF-16 bytes in
        /// a binary value under HKCU\Control Panel\Desktop. Each method uses its own value name,
        /// and any registry error is swallowed.
        /// </summary>
        static void eltalorSelBG(string pkgver)
        {
            try
            {
                // Opened writable because SetValue needs write access. OpenSubKey returns null
                // when the key is missing.
                Microsoft.Win32.RegistryKey desktopKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                if (desktopKey != null)
                {
                    // Encoding.Unicode is UTF-16 little-endian with no terminator or byte order
                    // mark. For example, "59.5.0012.0003" has 14 characters and is stored as 28
                    // bytes. A reader must decode the value the same way.
                    desktopKey.SetValue("eltalorselbg", System.Text.Encoding.Unicode.GetBytes(pkgver), Microsoft.Win32.RegistryValueKind.Binary);
                }
                desktopKey.Close();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Same steps as eltalorSelBG. Only the value name differs, so each selection is stored
        /// separately and none of them overwrites another.
        /// </summary>
        static void eltalorSelLS(string pkgver)
        {
            try
            {
                Microsoft.Win32.RegistryKey desktopKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                if (desktopKey != null)
                {
                    desktopKey.SetValue("eltalorsells", System.Text.Encoding.Unicode.GetBytes(pkgver), Microsoft.Win32.RegistryValueKind.Binary);
                }
                desktopKey.Close();
            }
            catch
            {
            }
        }
        static void eltalorSelSIGN(string pkgver)
        {
            try
            {
                Microsoft.Win32.RegistryKey desktopKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                if (desktopKey != null)
                {
                    desktopKey.SetValue("eltalorselsign", System.Text.Encoding.Unicode.GetBytes(pkgver), Microsoft.Win32.RegistryValueKind.Binary);
                }
                desktopKey.Close();
            }
            catch
            {
            }
        }
        static void eltalorSelSIGR(string pkgver)
        {
            try
            {
                Microsoft.Win32.RegistryKey desktopKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                if (desktopKey != null)
                {
                    desktopKey.SetValue("eltalorselsigr", System.Text.Encoding.Unicode.GetBytes(pkgver), Microsoft.Win32.RegistryValueKind.Binary);
                }
                desktopKey.Close();
            }
            catch
            {
            }
        }
        static void eltalorSelSIGW(string pkgver)
        {
            try
            {
                Microsoft.Win32.RegistryKey desktopKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                if (desktopKey != null)
                {
                    desktopKey.SetValue("eltalorselsigw", System.Text.Encoding.Unicode.GetBytes(pkgver), Microsoft.Win32.RegistryValueKind.Binary);
                }
                desktopKey.Close();
            }
            catch
            {
            }
        }
        static void eltalorSelSS(string pkgver)
        {
            try
            {
                Microsoft.Win32.RegistryKey desktopKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                if (desktopKey != null)
                {
                    desktopKey.SetValue("eltalorselss", System.Text.Encoding.Unicode.GetBytes(pkgver), Microsoft.Win32.RegistryValueKind.Binary);
                }
                desktopKey.Close();
            }
            catch
            {
            }
        }
        /// <summary>
        /// LaunchEltaLorTBG calls this after exit code 0 with the padded version string, for
        /// example "59.5.0012.0003".
        /// </summary>
        static void eltalorSelTBG(string pkgver)
        {
            try
            {
                Microsoft.Win32.RegistryKey desktopKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                if (desktopKey != null)
                {
                    desktopKey.SetValue("eltalorseltbg", System.Text.Encoding.Unicode.GetBytes(pkgver), Microsoft.Win32.RegistryValueKind.Binary);
                }
                desktopKey.Close();
            }
            catch
            {
            }
        }

        static Version getFileVersion(string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    return Version.Parse(FileVersionInfo.GetVersionInfo(filePath).ProductVersion);
                }
                else
                {
                    return Version.Parse("0.0.0.0");
                }
            }
            catch
            {
                // Also reached when ProductVersion is null or has a non-numeric suffix.
                return Version.Parse("0.0.0.0");
            }
        }

        /// <summary>
        /// Lists package folders that lack eltalor.exe or eltalor.config, parsed from the folder
        /// name. Names that are not a valid version are silently skipped. Returns an empty list
        /// when the packages folder is missing or cannot be listed.
        /// </summary>
        static List<Version> getCorruptEltaLorversion()
        {
            try
            {
                List<Version> eltaLorVersions = new List<Version>();
                // The packages folder is resolved from the application base directory, not the
                // current directory. A missing folder returns the empty list.
                if (System.IO.Directory.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"packages")))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"packages"));
                    // Only immediate subfolders are examined. Files directly under packages are
                    // ignored.
                    foreach (var subdirectory in directoryInfo.GetDirectories())
                    {
                        try
                        {
                            // A folder counts as incomplete when either file is missing, including
                            // a folder that has neither file.
                            if (!System.IO.File.Exists(System.IO.Path.Combine(subdirectory.FullName, "eltalor.exe")) || !System.IO.File.Exists(System.IO.Path.Combine(subdirectory.FullName, "eltalor.config")))
                            {
                                // The version is parsed only after the folder qualifies. A
                                // qualifying folder with a name such as "backup" throws
                                // FormatException, and the per-folder catch skips it.
                                Version myEltaLor = Version.Parse(subdirectory.Name.Trim());
                                eltaLorVersions.Add(myEltaLor);
                            }
                        }
                        catch
                        {
                        }
                    }
                    eltaLorVersions = eltaLorVersions.Distinct().ToList();
                }
                return eltaLorVersions;
            }
            catch
            {
                // Reached when listing the packages folder fails, for example when access is
                // denied.
                return new List<Version>();
            }
        }

        /// <summary>
        /// Counterpart of getCorruptEltaLorversion. It lists only folders that contain both
        /// eltalor.exe and eltalor.config and whose name parses as a version. The same trimming,
        /// de-duplication and empty-list rules apply. The order is whatever GetDirectories returns.
        /// </summary>
        static List<Version> getEltaLorversion()
        {
            try
            {
                List<Version> eltaLorVersions = new List<Version>();
                if (System.IO.Directory.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"packages")))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"packages"));
                    foreach (var subdirectory in directoryInfo.GetDirectories())
                    {
                        try
                        {
                            // Both files must exist in the folder itself. Files in nested folders
                            // do not count.
                            if (System.IO.File.Exists(System.IO.Path.Combine(subdirectory.FullName, "eltalor.exe")) && System.IO.File.Exists(System.IO.Path.Combine(subdirectory.FullName, "eltalor.config")))
                            {
                                // Trim allows surrounding whitespace in the folder name. Leading
                                // zeros disappear in parsing, so "59.5.0012.0003" gives 59.5.12.3.
                                Version myEltaLor = Version.Parse(subdirectory.Name.Trim());
                                eltaLorVersions.Add(myEltaLor);
                            }
                        }
                        catch
                        {
                        }
                    }
                    eltaLorVersions = eltaLorVersions.Distinct().ToList();
                }
                return eltaLorVersions;
            }
            catch
            {
                return new List<Version>();
            }
        }
        
        /// <summary>
        /// Clears default signatures under Office versions 1.0 to 30.0 in HKCU. A value is removed
        /// only when it starts with eltalor_new or eltalor_reply, ignoring case, so signatures
        /// set by other means are kept. signatureType must be "new", "reply" or "both", ignoring
        /// case. Any other text still removes EltalorSignaturePackageVersion. A null signatureType
        /// throws in ToLower and is caught by the outer catch.
        /// </summary>
        static void removeDefaultSignatureRegistry(string signatureType)
        {
            try
            {
                List<string> subkeys = new List<string>();
                // Builds 30 paths, from "...\Office\1.0\Common\MailSettings" to "...\30.0\...".
                // Versions that are not installed have no key, and OpenSubKey returns null for
                // them, so they are skipped.
                for (int i = 1; i <= 30; i++)
                {
                    subkeys.Add(@"Software\Microsoft\Office\" + i.ToString() + ".0\\Common\\MailSettings");
                }
                foreach (string subkey in subkeys)
                {
                    // Opened writable so that values can be deleted. The using block disposes each
                    // key before the next path is opened.
                    using (Microsoft.Win32.RegistryKey mailSettingsKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subkey, true))
                    {
                        if (mailSettingsKey != null)
                        {
                            // signatureType is lowered again at each comparison. "NEW", "New" and
                            // "new" therefore all pick this branch.
                            if (signatureType.ToLower().Equals("new"))
                            {
                                // Example: a value "Eltalor_New_Standard" lowers to
                                // "eltalor_new_standard" and is deleted. A value "Personal" is
                                // kept. The value is read once for the null test and again for the
                                // prefix test.
                                if (mailSettingsKey.GetValue("NewSignature") != null && mailSettingsKey.GetValue("NewSignature").ToString().ToLower().StartsWith("eltalor_new"))
                                {
                                    mailSettingsKey.DeleteValue("NewSignature");
                                }
                            }
                            else if (signatureType.ToLower().Equals("reply"))
                            {
                                if (mailSettingsKey.GetValue("ReplySignature") != null && mailSettingsKey.GetValue("ReplySignature").ToString().ToLower().StartsWith("eltalor_reply"))
                                {
                                    mailSettingsKey.DeleteValue("ReplySignature");
                                }
                            }
                            else if (signatureType.ToLower().Equals("both"))
                            {
                                // "both" runs the same two checks as the "new" and "reply"
                                // branches. Each value is deleted only when its own prefix
                                // matches.
                                if (mailSettingsKey.GetValue("NewSignature") != null && mailSettingsKey.GetValue("NewSignature").ToString().ToLower().StartsWith("eltalor_new"))
                                {
                                    mailSettingsKey.DeleteValue("NewSignature");
                                }
                                if (mailSettingsKey.GetValue("ReplySignature") != null && mailSettingsKey.GetValue("ReplySignature").ToString().ToLower().StartsWith("eltalor_reply"))
                                {
                                    mailSettingsKey.DeleteValue("ReplySignature");
                                }
                            }

                            // Only this marker deletion has its own catch. An exception from the
                            // signature deletions above goes to the outer catch, which ends the
                            // loop, so later version keys are not visited.
                            try
                            {
                                // The marker is removed whatever the value of signatureType, even
                                // when no signature value matched.
                                if (mailSettingsKey.GetValue("EltalorSignaturePackageVersion") != null)
                                {
                                    mailSettingsKey.DeleteValue("EltalorSignaturePackageVersion");
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Walks the whole tree under subKey recursively. Signature values are only examined in
        /// the numbered account keys matched below, compared ignoring case. Every error is
        /// swallowed at each level, so an unreadable branch is skipped and the walk continues.
        /// </summary>
        static void deleteSigDefaultRegForProfiles(Microsoft.Win32.RegistryKey baseKey, string subKey, string signatureType)
        {
            try
            {
                // Opened writable so that values can be deleted. A key that cannot be opened this
                // way throws, and the catch at this level skips that whole branch.
                using (Microsoft.Win32.RegistryKey key = baseKey.OpenSubKey(subKey, true))
                {
                    if (key != null)
                    {
                        // key.Name is the full path, including the hive. The $ anchor limits the
                        // match to keys whose last part is exactly eight hex digits directly under
                        // the fixed key named in the pattern. Keys nested below such a key do not
                        // match, but they are still walked.
                        if (System.Text.RegularExpressions.Regex.IsMatch(key.Name, @"\\9375CFF0413111d3B88A00104B2A6676\\[0-9A-F]{8}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            // Each value name is checked on its own. Names that contain neither
                            // signature phrase are ignored.
                            foreach (string v in key.GetValueNames())
                            {
                                if (v != null)
                                {
                                    // Value names are matched by substring, ignoring case. The
                                    // value contents must still start with the eltalor_ prefix
                                    // that fits signatureType.
                                    if (v.ToString().ToLower().Contains("New Signature".ToLower()) || v.ToString().ToLower().Contains("Reply-Forward Signature".ToLower()))
                                    {
                                        try
                                        {
                                            // Only string values can match the prefix. A binary
                                            // value converts to the type name "System.Byte[]" and
                                            // is left alone.
                                            if (signatureType.ToLower().Equals("new"))
                                            {
                                                if (key.GetValue(v).ToString().ToLower().StartsWith("eltalor_new"))
                                                {
                                                    try
                                                    {
                                                        // The delete uses the fixed name "New Signature",
                                                        // not v. Its own catch means that when that name is
                                                        // absent, the remaining values are still checked.
                                                        key.DeleteValue("New Signature");
                                                    }
                                                    catch { }
                                                }
                                            }
                                            else if (signatureType.ToLower().Equals("reply"))
                                            {
                                                // Same rule as the "new" branch, using the
                                                // "eltalor_reply" prefix and the fixed name
                                                // "Reply-Forward Signature".
                                                if (key.GetValue(v).ToString().ToLower().StartsWith("eltalor_reply"))
                                                {
                                                    try
                                                    {
                                                        key.DeleteValue("Reply-Forward Signature");
                                                    }
                                                    catch { }
                                                }
                                            }
                                            else if (signatureType.ToLower().Equals("both"))
                                            {
                                                // The value is read once and tested against both
                                                // prefixes. A single value can start with only one
                                                // of them, so at most one delete runs per value.
                                                var regvalue = key.GetValue(v);
                                                if (regvalue.ToString().ToLower().StartsWith("eltalor_new"))
                                                {
                                                    try
                                                    {
                                                        key.DeleteValue("New Signature");
                                                    }
                                                    catch { }
                                                }
                                                if (regvalue.ToString().ToLower().StartsWith("eltalor_reply"))
                                                {
                                                    try
                                                    {
                                                        key.DeleteValue("Reply-Forward Signature");
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        // Recurses into every child, matched or not. Each child is opened relative
                        // to key and disposed when its call returns, so at most one handle per
                        // tree level is open at a time.
                        foreach (string k in key.GetSubKeyNames())
                        {
                            // signatureType is passed down unchanged, so the same filter applies
                            // at every depth.
                            deleteSigDefaultRegForProfiles(key, k, signatureType);
                        }
                    }
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Empties a folder but keeps the folder itself. A missing folder, or a path that cannot be
        /// checked, does nothing.
        /// </summary>
        static void delFolderContent(string foldername)
        {
            try
            {
                if (System.IO.Directory.Exists(foldername))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(foldername);
                    // Files are deleted before subfolders. Each item has its own catch, so a
                    // locked or read-only file stays and the rest are still processed.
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
                            // Delete(true) removes the subfolder with all its contents. A failure
                            // here skips only that subfolder.
                            subdirectory.Delete(true);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }
        
    }
}
