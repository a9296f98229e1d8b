using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace nortanex
{
    partial class nortanex
    {
        public const Int32 SPI_SETDESKWALLPAPER = 0x0014;
        public const Int32 SPIF_UPDATEINIFILE = 0x01;
        public const Int32 SPIF_SENDWININICHANGE = 0x02;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        [STAThread]
        static void Main()
        {
            loadeltalor();
        }

        /// <summary>
        /// The sealed campaigns file (eltalor.campaigns) is not opened by this code: it returns "",
        /// the caller's "unreadable campaigns" path, so the shortlist falls back to the default and
        /// installed versions.
        /// </summary>
        private static string Decrypt256Campaign(string sealedFilePath)
        {
            return "";
        }

        public static class MyGlobals
        {
            public static List<String> outlookAccountsName = new List<string>();
        }

        // Check for Valid Email Format
        private static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the list of email address assigned to an outlook accounts.
        /// </summary>
        private static List<string> GetOutlookAccountsNamesThatIsAValidEmailAddress()
        {
            try
            {
                for (int i = 1; i <= 30; i++)
                {
                    GetSingleOutlookAccountsName(Registry.CurrentUser, @"Software\Microsoft\Office\" + i + ".0" + @"\Outlook\Profiles\");
                }
                MyGlobals.outlookAccountsName = MyGlobals.outlookAccountsName.Distinct().ToList();
                return MyGlobals.outlookAccountsName;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Gets single account name from registry for SMTP outlook accounts only.
        /// </summary>
        static void GetSingleOutlookAccountsName(RegistryKey baseKey, string subKey)
        {
            try
            {
                using (RegistryKey key = baseKey.OpenSubKey(subKey, false))
                {
                    if (key != null)
                    {
                        if (System.Text.RegularExpressions.Regex.IsMatch(key.Name, @"\\9375CFF0413111d3B88A00104B2A6676\\[0-9A-F]{8}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            try
                            {
                                string accountname = key.GetValue("Account Name").ToString();
                                if (accountname != "" && IsValidEmail(accountname))
                                {
                                    MyGlobals.outlookAccountsName.Add(accountname);
                                }
                            }
                            catch
                            {
                            }
                        }
                        foreach (string subkeyName in key.GetSubKeyNames())
                        {
                            GetSingleOutlookAccountsName(key, subkeyName);
                        }
                    }
                }
            }
            catch
            {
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
                        return k.GetSubKeyNames().Where(IsValidEmail).Distinct().ToList();
                    }
                }
            }
            catch { }
            return new List<string>();
        }

        //Function for multiple operating systems
        private static string programFilesfolder()
        {
            if (8 == IntPtr.Size || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            else
            {
                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }

        /// <summary>
        /// Deletes every folder, at any depth, under the user's Outlook signature folder whose name
        /// starts with the prefix, and then every file whose name starts with it.
        /// </summary>
        static void removeEltaLorSignatureData(string prefix)
        {
            try
            {
                string signatureRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");
                foreach (DirectoryInfo dir in new DirectoryInfo(signatureRoot).GetDirectories(prefix + "*", SearchOption.AllDirectories))
                {
                    try { dir.Delete(true); } catch { }
                }
                foreach (string file in Directory.GetFiles(signatureRoot, prefix + "*.*", SearchOption.AllDirectories))
                {
                    try { File.Delete(file); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes the engine's "eltalor" images from the new Teams client's Uploads folder; other
        /// backgrounds stay.
        /// </summary>
        static void removeTeamsBackgroundFiles()
        {
            try
            {
                string uploads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\Backgrounds\Uploads");
                if (Directory.Exists(uploads))
                {
                    foreach (FileInfo file in new DirectoryInfo(uploads).GetFiles("eltalor*"))
                    {
                        try { file.Delete(); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// When the current wallpaper is an EltaLor image staged under %LOCALAPPDATA%\eltalor, the
        /// Windows default wallpaper is set back.
        /// </summary>
        static void goBackToBGDefaults()
        {
            try
            {
                string stagingFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eltalor");
                if (getCurrentWPFromReg().ToLower().StartsWith(stagingFolder.ToLower()))
                {
                    SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Web\Wallpaper\Windows\img0.jpg"), SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes the engine's lock screen value, so the Windows lock screen is used again.
        /// </summary>
        static void goBackToLSDefaults()
        {
            deleteDesktopValues("eltalorlstm");
        }

        /// <summary>
        /// Undoes the engine's screensaver job: SCRNSAVE.EXE when it points at eltalorscrnsave.scr,
        /// and the staged video values.
        /// </summary>
        static void goBackToSSDefaults()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true))
                {
                    if (rk != null && rk.GetValue("SCRNSAVE.EXE") != null && rk.GetValue("SCRNSAVE.EXE").ToString().ToLower().EndsWith("eltalorscrnsave.scr"))
                    {
                        rk.DeleteValue("SCRNSAVE.EXE");
                    }
                }
            }
            catch { }
            deleteDesktopValues("eltalorscrnsavel", "eltalorscrnsavep");
        }

        static void deleteDesktopValues(params string[] valueNames)
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true))
                {
                    foreach (string valueName in valueNames)
                    {
                        if (rk != null && rk.GetValue(valueName) != null) { rk.DeleteValue(valueName); }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Every module back to the Windows defaults, the signatures included.
        /// </summary>
        static void gobacktodefaults()
        {
            goBackToBGDefaults();
            goBackToLSDefaults();
            removeDefaultSignatureRegistry("both");
            for (int j = 1; j <= 30; j++)
            {
                deleteSigDefaultRegForProfiles(Registry.CurrentUser, @"Software\Microsoft\Office\" + j.ToString() + ".0\\Outlook\\Profiles\\", "both");
            }
            removeEltaLorSignatureData("eltalor");
            goBackToSSDefaults();
            removeTeamsBackgroundFiles();
        }

        private static bool isbgdisabled() { return isModuleDisabled("disablebackground"); }

        private static bool islsdisabled() { return isModuleDisabled("disablelockscreen"); }

        private static bool issigdisabled() { return isModuleDisabled("disablesignature"); }

        private static bool isssdisabled() { return isModuleDisabled("disablescreensaver"); }

        private static bool istbgdisabled() { return isModuleDisabled("disableteamsbackground"); }

        /// <summary>
        /// True only when the module's switch under HKLM\SOFTWARE\EltaLor converts to exactly 1.
        /// </summary>
        private static bool isModuleDisabled(string valueName)
        {
            try
            {
                RegistryKey baseKey = null;
                if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                }
                using (RegistryKey k = baseKey.OpenSubKey("SOFTWARE\\EltaLor", false))
                {
                    return k != null && k.GetValue(valueName) != null && Convert.ToInt32(k.GetValue(valueName)) == 1;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes event 3562 for source "eltalor" to the Application log, the trigger of the
        /// "EltaLor lock screen process" task that setup creates.
        /// </summary>
        static void raiseeventforLS()
        {
            try
            {
                EventLog.WriteEntry("eltalor", "EltaLor lock screen refresh.", EventLogEntryType.Information, 3562);
            }
            catch { }
        }
    }
}
