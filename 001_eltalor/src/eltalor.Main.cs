/*
 * Runs one personalization verb for the signed-in user. Main checks the verb against its engine
 * table, takes the single-instance mutex and confirms the staging folder. It then reads the
 * package items from eltalor.config beside the executable, checks that each item's file exists,
 * and hands only the items whose Item7.Item2 equals the verb to that engine. Each failed check
 * logs its stage number to a per-package file in the temp folder and ends the process with its own
 * exit code, so the caller can tell where it stopped. The rest holds the Teams backdrop engine, a
 * seeded character shuffle, COM release for the wallpaper object, and registry routines that read
 * synced signature data and set or clear Outlook default signatures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace eltalor
{
    public sealed partial class eltalor
    {
        /// <summary>
        /// Action codes for SystemParametersInfo that get and set the screen saver timeout, whether
        /// the screen saver is active, and whether it locks the session on resume; each Get/Set
        /// pair sits one apart.
        /// </summary>
        public const Int32 SPI_GETSCREENSAVETIMEOUT = 0x000E;
        public const Int32 SPI_SETSCREENSAVETIMEOUT = 0x000F;
        public const Int32 SPI_GETSCREENSAVEACTIVE = 0x0010;
        public const Int32 SPI_SETSCREENSAVEACTIVE = 0x0011;
        public const Int32 SPI_GETSCREENSAVESECURE = 0x0076;
        public const Int32 SPI_SETSCREENSAVESECURE = 0x0077;

        /// <summary>
        /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error after
        /// a failed call; lpvParam is passed by reference so the GET actions can write their result
        /// into it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SystemParametersInfo(int uAction, int uParam, ref int lpvParam, int fuWinIni);

        /// <summary>
        /// The launcher runs "eltalor.exe &lt;verb&gt;" in the package folder. Each verb hands the
        /// package items of its objecttype to its engine; the exit code tells the launcher how it went.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // fLevel only numbers the stage reached; every log line carries it, so an entry shows
            // which check failed alongside the distinct exit code.
            int fLevel = 1;
            string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The log name follows the folder that holds the executable, so each package folder
            // logs separately: for a folder named 2.1.0 the file is eltalor-2.1.0.log in the
            // user's temp folder.
            string logToFile = Path.Combine(Path.GetTempPath(), "eltalor-" + Path.GetFileName(baseDir) + ".log");
            // No argument gives an empty verb, which is not a key below and exits with 22569; "
            // Background " becomes "background" and matches.
            string verb = args.Length > 0 ? args[0].ToLower().Trim() : "";
            // Each engine gets its filtered item list, the package folder and the log path; these
            // keys are the only verbs accepted.
            var engines = new Dictionary<string, Action<List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>, string, string>>
            {
                { "background", LaunchEltaLorBG }, { "lockscreen", LaunchEltaLorLS }, { "signature-new", LaunchEltaLorNewSIG }, { "signature-reply", LaunchEltaLorReplySIG },
                { "signature-web", LaunchEltaLorWebSIG }, { "screensaver", LaunchEltaLorSS }, { "teams-backdrop", LaunchEltaLorTBG }
            };
            if (!engines.ContainsKey(verb))
            {
                cLogger.WriteToFileThreadSafe("Error: Incorrect launch method \"" + verb + "\". Level " + fLevel.ToString() + ".", logToFile);
                Environment.Exit(22569);
            }
            fLevel = 2;
            // A zero timeout makes this a try, not a wait: when the mutex is held elsewhere the
            // call returns false at once and this instance exits with 22567.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                cLogger.WriteToFileThreadSafe("Error: Another instance of EltaLor is already running in the users context. Level " + fLevel.ToString() + ".", logToFile);
                Environment.Exit(22567);
            }
            fLevel = 3;
            if (!Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eltalor")))
            {
                cLogger.WriteToFileThreadSafe("Error: The EltaLor staging folder is missing. Level " + fLevel.ToString() + ".", logToFile);
                Environment.Exit(22568);
            }
            fLevel = 4;
            List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> items = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
            // Any exception from unsealing or parsing is caught and logged and leaves items empty,
            // so the check below reports it as 22570 instead of the process failing unhandled.
            try { items = new loadXML().getPersonalizationItems(Decrypt256Packager(Path.Combine(baseDir, "eltalor.config"))); }
            catch (Exception ex) { cLogger.WriteToFileThreadSafe("Error: " + ex.Message + " Level " + fLevel.ToString() + ".", logToFile); }
            if (items.Count == 0)
            {
                cLogger.WriteToFileThreadSafe("Error: The Personalization package configuration could not be read. Level " + fLevel.ToString() + ".", logToFile);
                Environment.Exit(22570);
            }
            fLevel = 5;
            // Every item is checked, not only those for this verb, so one missing file stops all
            // verbs; Item4 is a path relative to the package folder.
            foreach (var item in items)
            {
                if (!File.Exists(Path.Combine(baseDir, item.Item4)))
                {
                    cLogger.WriteToFileThreadSafe("Error: The Personalization package file \"" + item.Item4 + "\" is missing. Level " + fLevel.ToString() + ".", logToFile);
                    Environment.Exit(22571);
                }
            }
            fLevel = 6;
            cLogger.WriteToFileThreadSafe("Starting the EltaLor " + verb + " engine. Level " + fLevel.ToString() + ".", logToFile);
            // Both sides are lowercase, so an item typed "Teams-Backdrop" reaches the
            // teams-backdrop engine; an engine may end the process with its own code before the
            // exit 0 below runs.
            engines[verb](items.Where(i => i.Item7.Item2.ToLower() == verb).ToList(), baseDir, logToFile);
            Environment.Exit(0);
        }

        /// <summary>
        /// Copies the package's Teams backdrop images into the new Teams client's Uploads folder,
        /// under "eltalor-" names that the launcher's removeTeamsBackgroundFiles removes again.
        /// </summary>
        static void LaunchEltaLorTBG(List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> lstPersonalizationItemsTeamsBackdropOnly, string baseDir, string logToFile)
        {
            // intTrackStatus steps through 900, 910, 920 and 930 so the catch below logs how far
            // the copying got.
            int intTrackStatus = 900;
            try
            {
                cLogger.WriteToFileThreadSafe("The Personalization package contains " + lstPersonalizationItemsTeamsBackdropOnly.Count.ToString() + " Teams backdrop image(s). Level " + intTrackStatus.ToString() + ".", logToFile);
                // An empty list is logged and ends the process with 10002 rather than returning,
                // so Main's exit 0 is not reached.
                if (lstPersonalizationItemsTeamsBackdropOnly.Count >= 1)
                {
                    intTrackStatus = 910;
                    string strUploadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\Backgrounds\Uploads");
                    // CreateDirectory does nothing when the folder exists and creates missing
                    // parents, so this works before the Teams client has made the folder.
                    Directory.CreateDirectory(strUploadsPath);
                    foreach (var itemTeamsBackdrop in lstPersonalizationItemsTeamsBackdropOnly)
                    {
                        intTrackStatus = 920;
                        // Only the file name is kept: an Item4 of images\office.png lands as
                        // eltalor-office.png, so two items with the same file name in different
                        // subfolders end on one target, the later copy winning.
                        string strTargetPath = Path.Combine(strUploadsPath, "eltalor-" + Path.GetFileName(itemTeamsBackdrop.Item4));
                        cLogger.WriteToFileThreadSafe("Staging Teams backdrop image to \"" + strTargetPath + "\". Level " + intTrackStatus.ToString() + ".", logToFile);
                        // Overwrite is true, so running the verb again replaces earlier copies
                        // instead of failing on existing files.
                        File.Copy(Path.Combine(baseDir, itemTeamsBackdrop.Item4), strTargetPath, true);
                    }
                    intTrackStatus = 930;
                    cLogger.WriteToFileThreadSafe("Exiting the Teams backdrop management engine. Level " + intTrackStatus.ToString() + ".", logToFile);
                }
                else
                {
                    cLogger.WriteToFileThreadSafe("No Teams backdrop items were found in the Personalization package. Level " + intTrackStatus.ToString() + ".", logToFile);
                    Environment.Exit(10002);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a copy error halfway through the list, ends the process
                // with 10011; files copied before it stay in the Uploads folder.
                cLogger.WriteToFileThreadSafe("Error: The Teams backdrop processing engine failed. Level " + intTrackStatus.ToString() + ". Error message : " + ex.Message, logToFile);
                Environment.Exit(10011);
            }
        }

        /// <summary>
        /// The seeded swap shuffle of the staged paths that the screensaver and lock screen read:
        /// the swaps of GetShuffleExchanges applied from the last position down.
        /// </summary>
        public static string Shuffle(string toShuffle, int key)
        {
            int size = toShuffle.Length;
            char[] chars = toShuffle.ToArray();
            int[] exchanges = GetShuffleExchanges(size, key);
            // exchanges[0] serves position size-1, exchanges[1] position size-2 and so on, size-1
            // entries in all, each used as an index. With "abcd" and exchanges {1,0,0}: position 3
            // swaps with 1 giving "adcb", position 2 with 0 giving "cdab", position 1 with 0
            // giving "dcab". Strings of length 0 or 1 come back unchanged because the loop does
            // not run.
            for (int i = size - 1; i > 0; i--)
            {
                int n = exchanges[size - 1 - i];
                char tmp = chars[i];
                chars[i] = chars[n];
                chars[n] = tmp;
            }
            return new string(chars);
        }

        /// <summary>
        /// Releases the runtime wrapper of the wallpaper COM object; null and non-COM arguments are
        /// skipped and any release error is ignored.
        /// </summary>
        private static void IDesktopWallpaperCOMRelease(IDesktopWallpaper desktopWallpaper)
        {
            try
            {
                if (desktopWallpaper != null && Marshal.IsComObject(desktopWallpaper)) { Marshal.ReleaseComObject(desktopWallpaper); }
            }
            catch { }
        }

        /// <summary>
        /// Reads the name/value pairs stored for one account under the eltalor signature store in
        /// HKCU; a missing key gives an empty list, and so does any exception.
        /// </summary>
        private static List<Tuple<string, string>> getSignatureDataFromRegistry(string account)
        {
            try
            {
                List<Tuple<string, string>> sigData = new List<Tuple<string, string>>();
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\Outlook\\eltalor\\signature\\" + account))
                {
                    if (k != null)
                    {
                        string[] valueNames = k.GetValueNames();
                        // A key with more than 50 values is rejected as a whole and yields an
                        // empty list, not the first 50.
                        if (valueNames.Count() > 50)
                        {
                            return new List<Tuple<string, string>>();
                        }
                        foreach (string vName in valueNames)
                        {
                            if (k.GetValue(vName) != null)
                            {
                                // Names are trimmed and values turned into strings; values that
                                // read as null are skipped.
                                sigData.Add(Tuple.Create(vName.Trim(), k.GetValue(vName).ToString()));
                            }
                        }
                    }
                }
                // Tuples compare by their items, so pairs that became equal after trimming, such
                // as "Title" and "Title " both holding "Manager", collapse into one.
                sigData = sigData.Distinct().ToList();
                return sigData;
            }
            catch
            {
                return new List<Tuple<string, string>>();
            }
        }

        /// <summary>
        /// The accounts the user synced signature data for: the subkeys of the store that
        /// getSignatureDataFromRegistry reads whose names are valid e-mail addresses.
        /// </summary>
        private static List<string> getUserDefineEmailAddresses()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\Outlook\\eltalor\\signature"))
                {
                    if (k != null)
                    {
                        // Only subkey names passing IsValidEmail are kept; a missing store key
                        // falls through to the empty list, as does any registry error.
                        return k.GetSubKeyNames().Where(IsValidEmail).Distinct().ToList();
                    }
                }
            }
            catch { }
            return new List<string>();
        }

        /// <summary>
        /// Makes "eltalor_new (account)" or "eltalor_reply (account)" the default New or
        /// Reply-Forward signature of the profile account whose "Account Suffix" is that account.
        /// </summary>
        static void replaceSigDefaultRegForProfiles(RegistryKey baseKey, string subKey, string signatureType, string account)
        {
            // The true flag makes the shared walk write the value on each matching key.
            walkSigDefaultRegForProfiles(baseKey, subKey, signatureType, account, true);
        }

        /// <summary>
        /// Removes that account's own eltalor default New or Reply-Forward signature from the
        /// profile account whose "Account Suffix" is that account; other values stay.
        /// </summary>
        static void deleteSigDefaultRegForProfiles(RegistryKey baseKey, string subKey, string signatureType, string account)
        {
            // The false flag makes the walk delete the value only where it holds this account's
            // eltalor name.
            walkSigDefaultRegForProfiles(baseKey, subKey, signatureType, account, false);
        }

        /// <summary>
        /// Walks depth first from baseKey\subKey and recurses into every child whether or not the
        /// current key matched. A key qualifies when its full path ends in the
        /// 9375CFF0413111d3B88A00104B2A6676 segment followed by an eight-hex-digit name and its
        /// trimmed Account Suffix equals the trimmed account, both compared ignoring case.
        /// </summary>
        static void walkSigDefaultRegForProfiles(RegistryKey baseKey, string subKey, string signatureType, string account, bool setDefault)
        {
            // The try sits inside each call, so a child that cannot be opened for writing ends
            // only its own branch while the parent's loop still walks its siblings.
            try
            {
                using (RegistryKey key = baseKey.OpenSubKey(subKey, true))
                {
                    if (key != null)
                    {
                        if (System.Text.RegularExpressions.Regex.IsMatch(key.Name, @"\\9375CFF0413111d3B88A00104B2A6676\\[0-9A-F]{8}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase) && key.GetValue("Account Suffix") != null && key.GetValue("Account Suffix").ToString().ToLower().Trim() == account.ToLower().Trim())
                        {
                            string valueName = signatureType.ToLower().Equals("new") ? "New Signature" : "Reply-Forward Signature";
                            string signatureName = "eltalor_" + signatureType.ToLower() + " (" + account + ")";
                            if (setDefault)
                            {
                                key.SetValue(valueName, signatureName, RegistryValueKind.String);
                            }
                            else if (key.GetValue(valueName) != null && key.GetValue(valueName).ToString().ToLower() == signatureName.ToLower())
                            {
                                // Deletion happens only when the stored value is this account's
                                // eltalor name, ignoring case, so a signature the user picked is
                                // kept.
                                key.DeleteValue(valueName);
                            }
                        }
                        foreach (string k in key.GetSubKeyNames())
                        {
                            walkSigDefaultRegForProfiles(key, k, signatureType, account, setDefault);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears the Office MailSettings default New or Reply signature (versions 1.0 to 30.0)
        /// where it is that account's own "eltalor_new (account)" or "eltalor_reply (account)".
        /// </summary>
        static void removeDefaultSignatureRegistry(string signatureType, string account)
        {
            // MailSettings uses NewSignature and ReplySignature without spaces, unlike the profile
            // account keys; versions 1.0 to 30.0 are tried in turn and missing keys are skipped.
            // One try wraps the loop, so an exception at one version ends the versions after it.
            try
            {
                string valueName = signatureType.ToLower().Equals("new") ? "NewSignature" : "ReplySignature";
                string signatureName = "eltalor_" + signatureType.ToLower() + " (" + account + ")";
                for (int i = 1; i <= 30; i++)
                {
                    using (RegistryKey mailSettingsKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + i.ToString() + ".0\\Common\\MailSettings", true))
                    {
                        // Only a value equal to this account's eltalor name, ignoring case, is
                        // removed; any other default signature remains.
                        if (mailSettingsKey != null && mailSettingsKey.GetValue(valueName) != null && mailSettingsKey.GetValue(valueName).ToString().ToLower() == signatureName.ToLower())
                        {
                            mailSettingsKey.DeleteValue(valueName);
                        }
                    }
                }
            }
            catch { }
        }

        //Function for multiple operating systems
        private static string programFilesfolder()
        {
            // IntPtr.Size 8 means a 64-bit process, and PROCESSOR_ARCHITEW6432 is set for a 32-bit
            // process on 64-bit Windows; both get the x86 Program Files folder, and only a 32-bit
            // process on 32-bit Windows gets ProgramFiles.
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
}
