/*
 * Helpers used by the rest of the eltalor class for wallpaper history, screen saver settings and
 * Outlook signature handling. Nearly every method catches all exceptions and falls back to a
 * default value, an empty result or no action, so callers never see errors. Policy switches are
 * read from HKLM\SOFTWARE\EltaLor, using the 64-bit registry view where the OS has one. Per-user
 * state, such as signature hashes and screen saver values, lives under HKCU. The Outlook account
 * scans fill the shared lists MyGlobals.outlookAccountsName and
 * MyGlobals.outlookAccountPrincipals. The HTML helpers strip office markup and inline local images
 * as base64 data URLs.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Runtime.Remoting.Messaging;
using System.Net;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace eltalor
{
    public sealed partial class eltalor
    {

        /// <summary>
        /// Records one use per day of a wallpaper/screen combination under
        /// HKLM\SOFTWARE\EltaLor\history. It only writes when the version is non-blank,
        /// SOFTWARE\EltaLor has enablehistory = 1, and the history key already exists. It never
        /// creates the history key itself, and any registry failure is swallowed so callers are not
        /// interrupted.
        /// </summary>
        private static void recordhistory(string eltalorversion,int wpwidth,int wpheight,int screenwidth,int screenheight, string wpidentifier,string campaignID,string groupID)
        {
            // The whole body sits in one try. A missing key, a non-numeric enablehistory or
            // dailyuseincrement value, or denied write access to HKLM ends the call with nothing
            // written past that point and no error for the caller.
            try
            {
                // A blank version skips recording entirely. A null version throws here, and the
                // catch swallows it.
                if (eltalorversion.Trim() != "")
                {

                    RegistryKey localKey;

                    // Use the 64-bit registry view when this process is 64-bit, or when it is
                    // 32-bit on a 64-bit OS (PROCESSOR_ARCHITEW6432 is set then). This makes a
                    // 32-bit build read the same EltaLor key as a 64-bit one instead of the
                    // WOW6432Node copy.
                    if (8 == IntPtr.Size
                       || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        // On a 32-bit OS there is no separate 64-bit view, so the default view
                        // reads the one EltaLor key.
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }

                    // The key is opened writable although it is only read here. If
                    // SOFTWARE\EltaLor is absent the key is null and nothing is recorded.
                    using (Microsoft.Win32.RegistryKey key = localKey.OpenSubKey(@"SOFTWARE\EltaLor", true))
                    {
                        if (key != null)
                        {
                            int enableHistory = 0;

                            // A missing enablehistory value leaves the switch at 0, so history
                            // stays off unless the value is exactly 1.
                            if (key.GetValue("enablehistory") != null)
                            {
                                enableHistory = Convert.ToInt32(key.GetValue("enablehistory"));
                            }

                            if (enableHistory == 1)
                            {
                                // The history parent must already exist. This method only creates
                                // the per-combination subkey below it, so a machine without
                                // SOFTWARE\EltaLor\history gets no records.
                                using (Microsoft.Win32.RegistryKey historyKey = localKey.OpenSubKey(@"SOFTWARE\EltaLor\history", true))
                                {
                                    if (historyKey != null)
                                    {

                                        // The subkey name joins these parts with dots: campaign,
                                        // group, wallpaper width and height, screen width and
                                        // height, upper-cased identifier, user name and
                                        // upper-cased version. For example, campaign C1, group G2,
                                        // a 1920x1080 wallpaper on a 1920x1080 screen, identifier
                                        // abc and version 1.2 give C1.G2.1920.1080.1920.1080.ABC,
                                        // then the user name, then 1.2. A change in any one part
                                        // starts a separate counter.
                                        using (Microsoft.Win32.RegistryKey key2 = localKey.OpenSubKey(@"SOFTWARE\EltaLor\history\" + campaignID + "." + groupID + "." + wpwidth.ToString() + "." + wpheight.ToString() + "." + screenwidth.ToString() + "." + screenheight.ToString() + "." + wpidentifier.ToUpper() + "." + System.Environment.UserName + "." + eltalorversion.ToUpper(), true))
                                        {

                                            if (key2 == null)
                                            {
                                                // The subkey is created only when absent and
                                                // disposed at once. It is then reopened writable
                                                // below, so new and existing keys share one path.
                                                localKey.CreateSubKey(@"SOFTWARE\EltaLor\history\" + campaignID + "." + groupID + "." + wpwidth.ToString() + "." + wpheight.ToString() + "." + screenwidth.ToString() + "." + screenheight.ToString() + "." + wpidentifier.ToUpper() + "." + System.Environment.UserName + "." + eltalorversion.ToUpper()).Dispose();
                                            }

                                            using (Microsoft.Win32.RegistryKey key3 = localKey.OpenSubKey(@"SOFTWARE\EltaLor\history\" + campaignID + "." + groupID + "." + wpwidth.ToString() + "." + wpheight.ToString() + "." + screenwidth.ToString() + "." + screenheight.ToString() + "." + wpidentifier.ToUpper() + "." + System.Environment.UserName + "." + eltalorversion.ToUpper(), true))
                                            {

                                                // A null key here means the create or the reopen did
                                                // not take effect, and the day is not counted.
                                                if (key3 != null)
                                                {

                                                    // The placeholder never equals a formatted date, so
                                                    // a freshly created key always takes the update
                                                    // branch on its first use.
                                                    string regValueEntryDate = "novalue";
                                                    if (key3.GetValue("entrydate") != null)
                                                    {
                                                        regValueEntryDate = key3.GetValue("entrydate").ToString();
                                                    }

                                                    // The stored date is compared with today's long date
                                                    // string, trimmed and case-insensitively, so each
                                                    // key is written at most once per calendar day. The
                                                    // string follows the current culture's long date
                                                    // pattern, so a culture change also makes the dates
                                                    // differ and counts one more day.
                                                    if (regValueEntryDate.Trim().ToLower() != System.DateTime.Now.ToLongDateString().ToLower().Trim())
                                                    {

                                                        int dailyValue = 0;
                                                        if (key3.GetValue("dailyuseincrement") != null)
                                                        {
                                                            dailyValue = Convert.ToInt32(key3.GetValue("dailyuseincrement"));
                                                        }

                                                        // dailyuseincrement counts distinct days of use, not
                                                        // runs. Three runs on Monday and one on Tuesday
                                                        // leave it at 2.
                                                        dailyValue = dailyValue + 1;
                                                        // The descriptive values are rewritten with the
                                                        // counter on each counted day.
                                                        key3.SetValue("wpidentifier", wpidentifier.ToUpper(), RegistryValueKind.String);
                                                        key3.SetValue("eltalorversion", eltalorversion.ToUpper(), RegistryValueKind.String);
                                                        key3.SetValue("wpwidth", wpwidth, RegistryValueKind.DWord);
                                                        key3.SetValue("wpheight", wpheight, RegistryValueKind.DWord);
                                                        key3.SetValue("screenwidth", screenwidth, RegistryValueKind.DWord);
                                                        key3.SetValue("screenheight", screenheight, RegistryValueKind.DWord);
                                                        key3.SetValue("dailyuseincrement", dailyValue, RegistryValueKind.DWord);
                                                        // Setting entrydate to today makes further runs on
                                                        // the same day skip this whole block.
                                                        key3.SetValue("entrydate", System.DateTime.Now.ToLongDateString(), RegistryValueKind.String);
                                                        key3.SetValue("userid", System.Environment.UserName, RegistryValueKind.String);

                                                        key3.SetValue("campaignid", campaignID, RegistryValueKind.String);
                                                        key3.SetValue("campaigngroupid", groupID, RegistryValueKind.String);
                                                    }

                                                }

                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Closes the HKLM base key that was opened for the chosen view.
                    localKey.Close();
                }
            }
            catch
            {

            }

        }

        /// <summary>
        /// Stores the value as UTF-16 bytes in a binary value named "eltalorscrnsave" followed by
        /// the orientation suffix, under the user's Control Panel\Desktop key. Errors are
        /// swallowed.
        /// </summary>
        private static void WriteScrnSaveTranscodePath(string scrOrien, string value)
        {

            try
            {

                // Encoding.Unicode gives little-endian UTF-16 with no byte order mark and no
                // terminating zero. For example, "ab" becomes the four bytes 61 00 62 00.
                byte[] bdata = Encoding.Unicode.GetBytes(value);

                // Writing under HKCU needs no elevation. When the Desktop key is missing nothing
                // is written.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);

                if (key != null)
                {
                    // The value name is eltalorscrnsave with scrOrien appended as given, so each
                    // orientation string keeps its own value.
                    key.SetValue("eltalorscrnsave" + scrOrien, bdata, RegistryValueKind.Binary);
                }

                key.Close();

            }
            catch
            {

            }

        }

        /// <summary>
        /// Stores the lock screen value as UTF-16 bytes in the binary value "eltalorlstm" under
        /// the user's Control Panel\Desktop key. Errors are swallowed.
        /// </summary>
        private static void WriteLockScreenTranscodePath(string value)
        {

            try
            {

                // Same encoding as the screen saver variant: UTF-16 without a byte order mark or
                // terminator.
                byte[] bdata = Encoding.Unicode.GetBytes(value);

                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);

                if (key != null)
                {
                    // Unlike the screen saver variant, there is a single value name, so each call
                    // replaces the previous lock screen entry.
                    key.SetValue("eltalorlstm", bdata, RegistryValueKind.Binary);
                }
                
                key.Close();
            }
            catch
            {

            }

        }

        /// <summary>
        /// Produces the swap targets of a Fisher-Yates shuffle from a seeded Random. For each
        /// position i from size-1 down to 1, it draws n in 0..i and stores it at index size-1-i.
        /// For size 4 the array has three entries, drawn from 0..3, 0..2 and 0..1 in that order.
        /// The same size and key give the same array on the same runtime, so the permutation can be
        /// rebuilt from the key alone. Size 1 gives an empty array.
        /// </summary>
        private static int[] GetShuffleExchanges(int size, int key)
        {
            int[] exchanges = new int[size - 1];
            Random rand = new Random(key);

            for (int i = size-1; i > 0; i--)
            {
               int n = rand.Next(i+1);
                // Indexing by size-1-i puts the first draw, which has the widest range, at index
                // 0.
                exchanges[size-1-i] = n;
            }

            return exchanges;
        }

        /// <summary>
        /// Reads allowsignaturechange from HKLM\SOFTWARE\EltaLor. It returns 1 when the value, the
        /// key or the registry view is missing, or when reading fails, so a missing policy permits
        /// changes.
        /// </summary>
        public static int allowsignaturechange()
        {

            try
            {
                // This default of 1 holds unless the registry value overrides it.
                int allowSigChange = 1;

                RegistryKey localKey = null;

                // The inner try stops a failure to open the base key from reaching the outer
                // catch. localKey then stays null, the lookup is skipped and the default is
                // returned.
                try
                {
                    if (8 == IntPtr.Size
               || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }
                }
                catch
                {

                }

                if (localKey != null)
                {
                    using Microsoft.Win32.RegistryKey key = localKey.OpenSubKey(@"SOFTWARE\EltaLor", false);

                    if (key != null)
                    {
                        if (key.GetValue("allowsignaturechange") != null)
                        {
                            // Convert.ToInt32 accepts a DWORD or numeric text. Any other content
                            // throws, and the outer catch returns 1.
                            allowSigChange = Convert.ToInt32(key.GetValue("allowsignaturechange"));
                        }
                    }
                    // Closes the base key. The using declaration disposes the subkey when the
                    // method returns.
                    localKey.Close();

                }

                return allowSigChange;

            }
            catch
            {
                return 1;
            }

        }

        /// <summary>
        /// Hashes the file with the algorithm whose name is the enum member's text passed to
        /// HashAlgorithm.Create, so a member named SHA256 selects SHA-256. The digest comes back as
        /// upper-case hex without separators; a SHA-256 digest is 64 characters. A missing file, an
        /// unrecognised algorithm name and a read error all return an empty string, so callers
        /// cannot tell these cases apart.
        /// </summary>
        static string getChecksum(HashingAlgoTypes hashingAlgoType, string filename)
        {
            try
            {
                
                if (File.Exists(filename))
                {
                    using (HashAlgorithm hashAlgo = HashAlgorithm.Create(hashingAlgoType.ToString()))
                    using (var stream = File.OpenRead(filename))
                        return BitConverter.ToString(hashAlgo.ComputeHash(stream)).Replace("-", string.Empty);
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        //Screensaver

        /// <summary>
        /// Get the secure screen saver status
        /// </summary>
        /// <returns>
        /// Returns true if secure, false otherwise
        /// </returns>
        public static bool GetScreenSaverSecureState()
        {
            // result stays 0 when the query fails, so a failed call reads as not secure.
            int result = 0;

            SystemParametersInfo(SPI_GETSCREENSAVESECURE, 0, ref result, 0);

            return (result != 0);
        }

        /// <summary>
        /// Set the secure screensaver status
        /// </summary>
        /// <param name="enableSecure">
        /// True to enable the secure screen saver, false otherwise
        /// </param>
        /// <param name="permanentChange">
        /// Specifies this change should be permanent
        /// </param>
        /// <returns>
        /// Returns true if successful, false otherwise
        /// </returns>
        public static bool SetScreenSaverSecureState(bool enableSecure, bool permanentChange = false)
        {

            // The new state goes in uiParam as 1 or 0. The ref result only fills the pointer
            // argument of the native call.
            int value = (enableSecure ? 1 : 0);

            int result = 0;
            int fWinIni = 0;

            // Without permanentChange, fWinIni stays 0.
            if (permanentChange)
            {
                // These flags ask SystemParametersInfo to write the change to the user profile
                // and to broadcast the settings change. Without these flags the change only lasts
                // for the session.
                fWinIni = NativeMethods.SPIF_UPDATEINIFILE | NativeMethods.SPIF_SENDWININICHANGE;
            }

            // A nonzero return from SystemParametersInfo means the change was accepted.
            return (SystemParametersInfo(SPI_SETSCREENSAVESECURE, value, ref result, fWinIni) != 0);
        }

        /// <summary>
        /// Get the screen saver active state
        /// </summary>
        /// <returns>
        /// Returns true if enabled, false otherwise
        /// </returns>
        public static bool GetScreenSaverState()
        {
            // As with the secure state, a failed query leaves 0, which reads as inactive.
            int result = 0;

            SystemParametersInfo(SPI_GETSCREENSAVEACTIVE, 0, ref result, 0);

            return (result != 0);
        }

        /// <summary>
        /// Set the screen saver activity
        /// </summary>
        /// <param name="enabled">
        /// True to enable the screen saver, false otherwise
        /// </param>
        /// <param name="permanentChange">
        /// Specifies this change should be permanent
        /// </param>
        /// <returns></returns>
        public static bool SetScreenSaverState(bool enabled, bool permanentChange = false)
        {

            // The active flag is passed in uiParam as 1 or 0, the same way as for the secure
            // state.
            int value = (enabled ? 1 : 0);
            int result = 0;
            int fWinIni = 0;

            if (permanentChange)
            {
                fWinIni = NativeMethods.SPIF_UPDATEINIFILE | NativeMethods.SPIF_SENDWININICHANGE;
            }

            return (SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, value, ref result, fWinIni) != 0);
        }

        /// <summary>
        /// Get the screen saver timeout value
        /// </summary>
        /// <returns>
        /// Returns the timeout until the screen saver is activated (in seconds)
        /// </returns>
        public static int GetScreenSaverTimeout()
        {
            // The timeout is in seconds. It stays 0 when the query fails, so 0 also covers
            // failure.
            int result = 0;

            SystemParametersInfo(SPI_GETSCREENSAVETIMEOUT, 0, ref result, 0);

            return result;
        }

        /// <summary>
        /// Set the screen saver timeout
        /// </summary>
        /// <param name="timeoutSeconds">
        /// Timeout in seconds until the screen saver is activated
        /// </param>
        /// <param name="permanentChange">
        /// Specifies this change should be permanent
        /// </param>
        /// <returns>Returns true if successful, false otherwise</returns>
        public static bool SetScreenSaverTimeout(int timeoutSeconds, bool permanentChange = false)
        {

            // timeoutSeconds is passed through in uiParam without any range check.
            int result = 0;
            int fWinIni = 0;

            if (permanentChange)
            {
                fWinIni = NativeMethods.SPIF_UPDATEINIFILE | NativeMethods.SPIF_SENDWININICHANGE;
            }

            return (SystemParametersInfo(SPI_SETSCREENSAVETIMEOUT, timeoutSeconds, ref result, fWinIni) != 0);
        }

        /// <summary>
        /// Writes the value straight into HKCU Control Panel\Desktop as decimal text, the form
        /// those Desktop values use. It does not call SystemParametersInfo, so only the stored
        /// setting changes and no change notice is broadcast.
        /// </summary>
        private static void setUserSettingScreenSaveTimeOut(int value)
        {

            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);

                if (key != null)
                {
                    key.SetValue("ScreenSaveTimeOut", value.ToString(), RegistryValueKind.String);
                }
                key.Close();
            }
            catch
            {

            }

        }
        /// <summary>
        /// Same approach as the timeout writer, but for ScreenSaverIsSecure. Any integer is written
        /// as its decimal text.
        /// </summary>
        private static void setUserSettingScreenSaverIsSecure(int value)
        {

            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);

                if (key != null)
                {
                    key.SetValue("ScreenSaverIsSecure", value.ToString(), RegistryValueKind.String);
                }
                key.Close();
            }
            catch
            {

            }

        }

        /// <summary>
        /// Reads ScreenSaveTimeOut as stored text and parses it after trimming, so " 600 " gives
        /// 600. A missing key or value, or text that is not a whole number, gives 0, so 0 also
        /// covers an unset value.
        /// </summary>
        private static int getUserSettingScreenSaveTimeOut()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");

                if (key.GetValue("ScreenSaveTimeOut") != null)
                {
                    return Convert.ToInt32(key.GetValue("ScreenSaveTimeOut").ToString().Trim());
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return 0;

            }

        }

        /// <summary>
        /// Parsed the same way as the timeout reader. Absent or non-numeric data gives 0, the same
        /// result as a stored 0.
        /// </summary>
        private static int getUserSettingScreenSaverIsSecure()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");

                if (key.GetValue("ScreenSaverIsSecure") != null)
                {
                    return Convert.ToInt32(key.GetValue("ScreenSaverIsSecure").ToString().Trim());
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return 0;

            }

        }

        /// <summary>
        /// Reads the per-user policy copy under Software\Policies instead of the user setting. An
        /// absent policy key or value gives 0, which the caller cannot tell from a policy of 0.
        /// </summary>
        private static int getPolicyScreenSaveTimeOut()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Policies\Microsoft\Windows\Control Panel\Desktop");

                if (key.GetValue("ScreenSaveTimeOut") != null)
                {
                    return Convert.ToInt32(key.GetValue("ScreenSaveTimeOut").ToString().Trim());
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return 0;

            }

        }

        /// <summary>
        /// Policy counterpart of getUserSettingScreenSaverIsSecure, with the same 0 result for
        /// absent, unreadable or non-numeric data.
        /// </summary>
        private static int getPolicyScreenSaverIsSecure()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Policies\Microsoft\Windows\Control Panel\Desktop");

                if (key.GetValue("ScreenSaverIsSecure") != null)
                {
                    return Convert.ToInt32(key.GetValue("ScreenSaverIsSecure").ToString().Trim());
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return 0;

            }

        }

        // Screensaver

        /// <summary>
        /// Gets the list of email address assigned to an outlook accounts.
        /// </summary>
        /// <returns>
        /// Returns list of email addresses.
        /// </returns>
        private static List<string> GetOutlookAccountsNamesThatIsAValidEmailAddress()
        {
            try
            {
                List<string> softwareMsOfficeOutlookProfiles = new List<string>();

                // Probes Office major versions 1.0 through 30.0 under HKCU, so a profile tree in
                // that range is scanned. Versions that are not present simply open no key.
                for (int i = 1; i <= 30; i++)
                {
                    softwareMsOfficeOutlookProfiles.Add(@"Software\Microsoft\Office\" + i + ".0" + @"\Outlook\Profiles\");
                }

                softwareMsOfficeOutlookProfiles = softwareMsOfficeOutlookProfiles.Distinct().ToList();

                foreach (string softwareMsOfficeOutlookProfile in softwareMsOfficeOutlookProfiles)
                {
                    // Results go into the shared MyGlobals.outlookAccountsName list, which this
                    // method does not clear first. Entries from earlier calls stay, and the
                    // Distinct below merges repeats.
                    GetSingleOutlookAccountsName(Registry.CurrentUser, softwareMsOfficeOutlookProfile);
                }

                MyGlobals.outlookAccountsName = MyGlobals.outlookAccountsName.Distinct().ToList();

                // Returns the shared list itself, so a caller that changes it also changes
                // MyGlobals.outlookAccountsName.
                return MyGlobals.outlookAccountsName;
            }
            catch
            {
                // On failure a new empty list is returned, while anything already added to the
                // shared list stays there.
                return new List<string>();
            }
        }

        /// <summary>
        /// Gets single account name from registry for SMTP outlook accounts only.
        /// </summary>
        /// <param name="baseKey"></param>
        /// <param name="subKey"></param>
        static void GetSingleOutlookAccountsName(RegistryKey baseKey, string subKey)
        {
            try
            {

                // The key is opened read-only. A null key means the path is absent, and this
                // branch of the recursion stops.
                using (RegistryKey key = baseKey.OpenSubKey(subKey, false))
                {

                    if (key != null)
                    {
                        // Only the numbered account subkeys of this key are read, one per mail
                        // account. The comparison is case-insensitive because registry names are.
                        // The search still descends below matching keys.
                        if (System.Text.RegularExpressions.Regex.IsMatch(key.Name, @"\\9375CFF0413111d3B88A00104B2A6676\\[0-9A-F]{8}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            try
                            {
                                // A missing Account Name makes ToString throw. The inner catch
                                // absorbs it, so the subkeys below are still searched.
                                string accountname = key.GetValue("Account Name").ToString();

                                // Only names that pass IsValidEmail are kept.
                                if (accountname != "" && IsValidEmail(accountname))
                                {
                                    MyGlobals.outlookAccountsName.Add(accountname);
                                }
                            }
                            catch
                            {
                            }

                        }

                        // Each child is opened relative to this key, so the child's key.Name is
                        // the full path that the pattern above is tested against.
                        string[] subKeyNames = key.GetSubKeyNames();
                        foreach (string subkeyName in subKeyNames)
                        {
                            GetSingleOutlookAccountsName(key, subkeyName);
                        }

                    }
                    else
                    {
                    }

                }

            }

            catch
            {

            }

        }

        private static List<string> GetOutlookAccountPrincipals()
        {

            try
            {
                // Mirrors the account-name scan: the same Office versions 1.0 through 30.0 under
                // HKCU.
                List<string> softwareMsOfficeOutlookProfiles = new List<string>();

                for (int i = 1; i <= 30; i++)
                {
                    softwareMsOfficeOutlookProfiles.Add(@"Software\Microsoft\Office\" + i + ".0" + @"\Outlook\Profiles\");
                }

                softwareMsOfficeOutlookProfiles = softwareMsOfficeOutlookProfiles.Distinct().ToList();

                foreach (string softwareMsOfficeOutlookProfile in softwareMsOfficeOutlookProfiles)
                {
                    // Suffixes collect in MyGlobals.outlookAccountPrincipals, which is not cleared
                    // here. Earlier entries stay and are merged by the Distinct below.
                    GetSingleOutlookAccountPrincipals(Registry.CurrentUser, softwareMsOfficeOutlookProfile);
                }

                MyGlobals.outlookAccountPrincipals = MyGlobals.outlookAccountPrincipals.Distinct().ToList();

                // Returns the shared list itself rather than a copy.
                return MyGlobals.outlookAccountPrincipals;

            }
            catch
            {
                return new List<string>();
            }

        }

        /// <summary>
        /// Gets single account suffix from registry for SMTP outlook accounts only.
        /// </summary>
        /// <param name="baseKey"></param>
        /// <param name="subKey"></param>
        static void GetSingleOutlookAccountPrincipals(RegistryKey baseKey, string subKey)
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
                                // Unlike the name scan, a missing suffix is checked for explicitly
                                // and no e-mail check is applied, so any non-empty suffix is kept.
                                if (key.GetValue("Account Suffix") != null)
                                {
                                    string accountprincipal = key.GetValue("Account Suffix").ToString();

                                    if (accountprincipal != "")
                                    {
                                        MyGlobals.outlookAccountPrincipals.Add(accountprincipal);
                                    }
                                }
                            }
                            catch
                            {
                            }

                        }

                        // Every subkey is searched whether or not this key matched, so the whole
                        // profile tree is walked.
                        string[] subKeyNames = key.GetSubKeyNames();
                        foreach (string subkeyName in subKeyNames)
                        {
                            GetSingleOutlookAccountPrincipals(key, subkeyName);
                        }
                    }
                    else
                    {
                    }
                }

            }

            catch
            {
            }

        }

        /// <summary>
        /// Copies this level's files first, then recurses into subdirectories, overwriting existing
        /// files. Each level has its own catch, so a failure aborts the rest of that level only.
        /// The parent level carries on with its next subdirectory. An empty source leaves just the
        /// destination folder, created if it was missing.
        /// </summary>
        static void CopyDirectory(string sourceDirPath, string destDirPath)
        {
            try
            {
                DirectoryInfo sourceDir = new DirectoryInfo(sourceDirPath);
                DirectoryInfo destDir = new DirectoryInfo(destDirPath);

                // Create the destination directory if it doesn't exist
                if (!destDir.Exists)
                {
                    destDir.Create();
                }

                // Copy all files from the source directory to the destination directory
                foreach (FileInfo file in sourceDir.GetFiles())
                {
                    string destFilePath = Path.Combine(destDir.FullName, file.Name);
                    file.CopyTo(destFilePath, true); // Overwrite if destination file already exists
                }

                // Recursively copy subdirectories and their contents
                foreach (DirectoryInfo subDir in sourceDir.GetDirectories())
                {
                    string destSubDirPath = Path.Combine(destDir.FullName, subDir.Name);
                    // Each subdirectory keeps its name under the destination, so the tree shape is
                    // reproduced.
                    CopyDirectory(subDir.FullName, destSubDirPath);
                }

            }
            catch
            {

            }
        }

        /// <summary>
        /// Deletes everything below rootDirectory whose name starts with accountspecificstring,
        /// directories first, then files. For the value Sales, a folder Sales_files and files
        /// Sales.htm and Sales.txt are removed. Any failure ends the whole sweep silently, so later
        /// matches may remain.
        /// </summary>
        private static void DeleteSignatureFoldersAndFilesForAccount(string rootDirectory, string accountspecificstring)
        {
            try
            {
                DirectoryInfo rootDir = new DirectoryInfo(rootDirectory);

                // AllDirectories makes the prefix match apply at every depth, not only directly
                // under the root.
                DirectoryInfo[] subDirs = rootDir.GetDirectories((accountspecificstring + "*"), SearchOption.AllDirectories);

                foreach (DirectoryInfo subDir in subDirs)
                {
                    // Files are deleted one by one before the recursive directory delete.
                    FileInfo[] removeFile = subDir.GetFiles();
                    foreach (FileInfo fileInfo in removeFile)
                    {
                        fileInfo.Delete();
                    }

                    subDir.Delete(true);

                }

                // Delete all matching files under the root directory

                string[] fileList = Directory.GetFiles(rootDirectory, (accountspecificstring + "*.*"), SearchOption.AllDirectories);

                // Files inside the removed folders are already gone by now, so this pass only
                // reaches matching files elsewhere in the tree.
                foreach (string file in fileList)
                {
                    System.IO.File.Delete(file);

                }
            }
            catch
            {
            }
        }

        // Method to get the email associated with the most recently modified .ost file
        private static string GetEmailFromRecentlyModifiedOSTFile()
        {
            // Looks only in the Outlook folder under local application data, not in its
            // subfolders.
            try
            {
                // Get the path to the Outlook OST folder
                string outlookFolderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook");

                // Get the list of .ost files in the folder
                DirectoryInfo outlookFolder = new DirectoryInfo(outlookFolderPath);

                // Picks the .ost file with the newest UTC write time. A missing folder makes
                // GetFiles throw, and the catch returns null, the same as when no .ost file
                // exists.
                FileInfo recentlyModifiedFile = outlookFolder.GetFiles("*.ost")
                                                            .OrderByDescending(file => file.LastWriteTimeUtc)
                                                            .FirstOrDefault();

                // Check if any .ost file was found
                if (recentlyModifiedFile != null)
                {
                    return System.Text.RegularExpressions.Regex.Replace(recentlyModifiedFile.Name.Split(' ')[0], @"\.ost$", "", RegexOptions.IgnoreCase);
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes the four per-account signature roaming values named with the account prefix. It
        /// then removes the global resync values: the unsuffixed name and V2 through V12. Each
        /// deletion has its own try, so one failure does not stop the rest. A missing Settings\Data
        /// key means nothing is done.
        /// </summary>
        private static void delCloudSyncRegKeys(string account)
        {

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\Settings\Data\", true))
                {

                    if (key != null)
                    {

                        try
                        {
                            // Checking with GetValue first avoids DeleteValue, which throws when
                            // the name is missing.
                            if (key.GetValue(account + "_AccountSignaturesMigrated") != null)
                            {
                                key.DeleteValue(account + "_AccountSignaturesMigrated");
                            }
                        }
                        catch { }
                        // Check if the registry key exists
                        try
                        {
                            if (key.GetValue(account + "_Roaming_New_Signature") != null)
                            {
                                key.DeleteValue(account + "_Roaming_New_Signature");
                            }

                        }
                        catch { }

                        try
                        {
                            if (key.GetValue(account + "_Roaming_Reply_Signature") != null)
                            {
                                key.DeleteValue(account + "_Roaming_Reply_Signature");
                            }

                        }
                        catch { }

                        try
                        {
                            if (key.GetValue(account + "_roaming_signature_list") != null)
                            {
                                key.DeleteValue(account + "_roaming_signature_list");
                            }
                        }
                        catch { }

                        try
                        {
                            // The global values are cleared on every call, whatever the account.
                            // Calling this once per account makes later calls find them already
                            // gone.
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnership") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnership");

                            }

                        }
                        catch { }

                        try
                        {
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnershipV2") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnershipV2");
                            }
                        }
                        catch { }

                        try
                        {
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnershipV3") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnershipV3");
                            }
                        }
                        catch { }

                        try
                        {
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnershipV4") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnershipV4");
                            }
                        }
                        catch { }

                        try
                        {
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnershipV5") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnershipV5");
                            }
                        }
                        catch { }

                        try
                        {
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnershipV6") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnershipV6");
                            }
                        }
                        catch { }

                        try
                        {
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnershipV7") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnershipV7");
                            }
                        }
                        catch { }

                        try
                        {
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnershipV8") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnershipV8");
                            }
                        }
                        catch { }

                        try
                        {
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnershipV9") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnershipV9");
                            }
                        }
                        catch { }

                        try
                        {
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnershipV10") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnershipV10");
                            }
                        }
                        catch { }

                        try
                        {
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnershipV11") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnershipV11");
                            }
                        }
                        catch { }

                        try
                        {
                            if (key.GetValue("global_AccountsNeedResyncingWithOwnershipV12") != null)
                            {
                                key.DeleteValue("global_AccountsNeedResyncingWithOwnershipV12");
                            }
                        }
                        catch { }

                    }

                }

            }
            catch
            {

            }

        }

        /// <summary>
        /// Reads autowebsignaturesync from HKLM\SOFTWARE\EltaLor. Unlike allowsignaturechange, a
        /// missing value or a failure means 0, which is off.
        /// </summary>
        public static int syncSignatureToExchangeOnline()

        {
            try
            {
                // Unlike allowsignaturechange, the default here is 0, so the feature stays off
                // unless the value is set.
                int returnValue = 0;

                RegistryKey localKey = null;

                try
                {
                    if (8 == IntPtr.Size
               || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }
                }
                catch{}

                if (localKey != null)
                {
                    using Microsoft.Win32.RegistryKey key = localKey.OpenSubKey(@"SOFTWARE\EltaLor", false);

                    if (key != null)
                    {
                        if (key.GetValue("autowebsignaturesync") != null)
                        {
                            // Non-numeric content throws, and the outer catch returns 0.
                            returnValue = Convert.ToInt32(key.GetValue("autowebsignaturesync"));
                        }
                    }

                }

                // localKey is null when the base key could not be opened. Close then throws, and
                // this try absorbs it.
                try
                {
                    localKey.Close();
                }
                catch
                {

                }

                return returnValue;

            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads copysignaturetoonedrive from HKLM\SOFTWARE\EltaLor, choosing the registry view the
        /// same way as the other switches. A missing view, key or value, or any failure, gives 0.
        /// </summary>
        public static int copysignaturetoonedrive()
        {
            try
            {
                int returnValue = 0;

                RegistryKey localKey = null;

                try
                {
                    if (8 == IntPtr.Size
               || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }
                }
                catch
                {

                }

                if (localKey != null)
                {
                    using Microsoft.Win32.RegistryKey key = localKey.OpenSubKey(@"SOFTWARE\EltaLor", false);

                    if (key != null)
                    {
                        if (key.GetValue("copysignaturetoonedrive") != null)
                        {
                            // A stored value is returned as is, so a caller sees exactly the
                            // configured number, not only 0 or 1.
                            returnValue = Convert.ToInt32(key.GetValue("copysignaturetoonedrive"));
                        }
                    }
                    localKey.Close();
                }

                return returnValue;
            }
            catch
            {
                return 0;

            }
        }

        public static int forceoutlooksignaturesynctocloud()
        {
            try
            {
                // Reads forceoutlooksignaturesynctocloud with a default of 1. An absent view, key
                // or value, or any failure, returns 1, so the caller sees 1 unless the value is
                // set.
                int forceSync = 1;

                RegistryKey localKey = null;

                try
                {
                    if (8 == IntPtr.Size
               || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }
                }
                catch
                {

                }

                if (localKey != null)
                {
                    using Microsoft.Win32.RegistryKey key = localKey.OpenSubKey(@"SOFTWARE\EltaLor", false);

                    if (key != null)
                    {
                        if (key.GetValue("forceoutlooksignaturesynctocloud") != null)
                        {
                            forceSync = Convert.ToInt32(key.GetValue("forceoutlooksignaturesynctocloud"));
                        }
                    }
                    localKey.Close();

                }

                return forceSync;

            }
            catch
            {
                return 1;
            }

        }

        private static string getPreviousHashFromReg(string sigtype)
        { 

            // Returns the stored hash for the new-message signature when sigtype is new, in any
            // letter case. Every other sigtype reads the reply hash. A missing value or any
            // failure gives an empty string.
            try
            {
                Microsoft.Win32.RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\eltalor\signature", true);

                try
                {
                    if (key == null)
                    {
                        // The key is created on first read, so even a read leaves the
                        // eltalor\signature key in HKCU.
                        key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\Outlook\eltalor\signature");
                    }
                }
                catch
                {
                }

                // Disposes whichever key was opened or created. If both attempts failed, key is
                // null, GetValue throws, and the outer catch returns an empty string.
                using (key)
                {
                    if (sigtype.ToLower().Equals("new"))
                    {
                        if (key.GetValue("eltalor_new_hash") != null)
                        {
                            return key.GetValue("eltalor_new_hash").ToString();
                        }
                    }
                    else
                    {
                        if (key.GetValue("eltalor_reply_hash") != null)
                        {
                            return key.GetValue("eltalor_reply_hash").ToString();
                        }
                    }
                }

                return "";

            }
            catch
            {
                return "";
            }

        }

        private static void SetCurrentHashToReg(string sigtype, string hash)
        {

            // Writes the hash as a string value under the key that getPreviousHashFromReg reads,
            // with the same new-or-other split, so a hash saved with sigtype New is read back with
            // sigtype new.
            try
            {
                Microsoft.Win32.RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\eltalor\signature", true);

                try
                {
                    if (key == null)
                    {
                        key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\Outlook\eltalor\signature");
                    }
                }
                catch
                {
                }

                if (sigtype.ToLower().Equals("new"))
                {
                    key.SetValue("eltalor_new_hash", hash);
                }
                else
                {
                    key.SetValue("eltalor_reply_hash", hash);
                }
                // The key is closed only after a successful write. Earlier failures fall into the
                // catch.
                key.Close();

            }
            catch
            {
            }

        }

        public static string ReplaceVmlTags(string html)
        {
            try
            {
                // Removes the downlevel conditional markers but keeps the content between them.
                // Each o:p element is then dropped together with its content.
                string patternVmlStart = @"<!\[if !vml\]>";
                string patternVmlEnd = @"<!\[endif\]>";
                string patternOpTags = @"<o:p>.*?</o:p>";

                html = Regex.Replace(html, patternVmlStart, string.Empty);
                html = Regex.Replace(html, patternVmlEnd, string.Empty);
                // Matching is case-sensitive and does not use Singleline, so an o:p element that
                // spans a line break is left. For example, <p>Hi<o:p>&nbsp;</o:p></p> becomes
                // <p>Hi</p>.
                return Regex.Replace(html, patternOpTags, string.Empty);
            }
            catch
            {
                // On failure the input comes back unchanged.
                return html;
            }
        }

        public static string RemoveVShapesAttribute(string html)
        {
            try
            {
                // Removes v:shapes="..." only inside img tags, using a variable-length lookbehind,
                // which .NET supports. The space before the attribute stays, so <img v:shapes="x"
                // src="a.png"> becomes <img  src="a.png">. Only double-quoted values match.
                string pattern = @"(?<=<img[^>]*\b)v:shapes\s*=\s*""[^""]*""";
                return Regex.Replace(html, pattern, string.Empty, RegexOptions.IgnoreCase);
            }
            catch
            {
                return html;
            }
        }

        // Remove HTML comments
        private static string RemoveHtmlComments(string input)
        {
            try
            {
                // The non-greedy match removes two comments with text between them separately and
                // keeps that text. Without Singleline, a comment containing a line break is not
                // matched.
                string pattern = @"<!--.*?-->";
                return Regex.Replace(input, pattern, string.Empty);
            }
            catch
            {
                return input;
            }
        }

        // Remove excessive spaces or tabs
        public static string RemoveWhitespace(string html)
        {

            // Every run of whitespace, including line breaks, becomes one space, and both ends are
            // trimmed, so "a \r\n\t b " becomes "a b". This also changes text inside pre blocks
            // and inside attribute values.
            try
            {
                // Replace multiple spaces and tabs with a single space
                return Regex.Replace(html, @"\s+", " ").Trim();
            }
            catch
            {
                return html;
            }

        }

        private static List<(string Url, string MimeType)> GetImageReferences(string htmlContent)
        {
            try
            {
                // Group 1 captures the opening quote and \1 requires the same closing quote. Group
                // 2, the URL, cannot contain either quote character. The match is case-sensitive,
                // so an upper-case IMG tag or an unquoted src is skipped.
                Regex regex = new Regex(@"<img[^>]+src\s*=\s*([""'])([^""']+)\1[^>]*>");
                MatchCollection matches = regex.Matches(htmlContent);

                List<(string Url, string MimeType)> imageReferences = new List<(string, string)>();
                foreach (Match match in matches)
                {
                    // Each tag adds one entry, so a repeated image appears once per tag. For
                    // example, <img src='logo.png'> yields logo.png with image/png.
                    string imageUrl = match.Groups[2].Value;
                    imageReferences.Add((imageUrl, GetMimeType(imageUrl)));
                }
                return imageReferences;
            }
            catch
            {
                return new List<(string, string)>();
            }
        }

        /// <summary>
        /// Chooses the type by file extension, ignoring case.
        /// </summary>
        private static string GetMimeType(string imageUrl)
        {
            try
            {
                if (imageUrl.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    return "image/png";
                }
                else if (imageUrl.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || imageUrl.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    return "image/jpeg";
                }
                else if (imageUrl.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                {
                    return "image/gif";
                }
                else if (imageUrl.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
                {
                    return "image/bmp";
                }

                // Any other ending falls back to image/png, including a URL with a query string
                // after the extension.
                return "image/png";
            }
            catch
            {
                return "image/png";
            }
        }

        private static string ConvertImagesToBase64(string sigRoot, string htmlFilePath)
        {
            // Inlines local images. Each src that does not start with http (which also covers
            // https) is unescaped, read relative to sigRoot and replaced by a data URL. A failure
            // reading the HTML returns null, not the original text.
            try
            {
                string htmlContent = System.IO.File.ReadAllText(htmlFilePath);

                List<(string, string)> imageReferences = GetImageReferences(htmlContent);

                foreach (var (imageUrl, mimetype) in imageReferences)
                {
                    if (!imageUrl.ToLower().StartsWith("http"))
                    {
                        // Unescaping maps My%20Sig_files/image001.png to the file My
                        // Sig_files/image001.png on disk. The Replace below still searches for the
                        // escaped form found in the HTML.
                        string base64Image = GetImageAsBase64Url(sigRoot, Uri.UnescapeDataString(imageUrl));
                        // String.Replace swaps every occurrence of the src text in the whole
                        // document, not just the attribute. A later duplicate entry then finds
                        // nothing left to replace. An unreadable image leaves an empty src.
                        htmlContent = htmlContent.Replace(imageUrl, base64Image);
                    }
                }

                return htmlContent;
            }
            catch
            {
                return null;
            }
        }

        private static string GetImageAsBase64Url(string sigBasePath, string imageFileName)
        {
            try
            {
                // Path.Combine returns imageFileName unchanged when it is already absolute, so
                // sigBasePath only applies to relative names. The result is data:, the MIME type,
                // ;base64, and then the encoded bytes, for example data:image/png;base64, followed
                // by the encoding.
                string imagefilename = Path.Combine(sigBasePath, imageFileName);
                // Read the image file
                byte[] imageBytes = System.IO.File.ReadAllBytes(imagefilename);

                // Convert to Base64 string
                // Return Base64 encoded image URL
                return "data:" + GetMimeType(imagefilename) + ";base64," + Convert.ToBase64String(imageBytes);
            }
            catch
            {
                // On failure an empty string is returned, and it replaces the src in the caller.
                return "";
            }
        }

        // Method to create a subfolder under OneDrive if OneDriveCommercial folder exists
        private static string createSubFolderUnderOneDriveIfExist()
        {
            // Reads the OneDriveCommercial environment variable. When it names an existing folder,
            // a .eltalor subfolder is made sure to exist and its path is returned. An empty
            // variable, a missing folder and any failure each return a different fixed string
            // instead of a path.
            try
            {
                // Get the OneDriveCommercial folder path
                string oneDriveCommercialPath = System.Environment.GetEnvironmentVariable("OneDriveCommercial");

                // Check if OneDriveCommercial folder exists
                if (!string.IsNullOrEmpty(oneDriveCommercialPath))
                {
                    if (Directory.Exists(oneDriveCommercialPath))
                    {
                        // The subfolder is created only when it is absent, and an existing one is
                        // kept with its contents.
                        if (!Directory.Exists(Path.Combine(oneDriveCommercialPath, ".eltalor")))
                        {
                            Directory.CreateDirectory(Path.Combine(oneDriveCommercialPath, ".eltalor"));
                        }
                    }
                    else
                    {
                        return "fasfas";
                    }
                }
                else
                {
                    return "safsaf";
                    // OneDriveCommercial folder does not exist
                }
                return Path.Combine(oneDriveCommercialPath, ".eltalor");
            }
            catch
            {
                return "sfsafas";
            }
        }

        // Method to check if a file has been modified within the last 8 hours
        private static bool IsFileModifiedWithinLast8Hours(string filePath)
        {
            try
            {
                // GetLastWriteTime and DateTime.Now are both local times, so the difference does
                // not depend on the time zone offset.
                DateTime lastModifiedTime = System.IO.File.GetLastWriteTime(filePath);
                // A missing file reports a very old write time, so it gives false. A write time in
                // the future gives a negative span and so true. For example, a file written 7.5
                // hours ago gives true, and one written exactly 8 hours ago gives false.
                TimeSpan timeDifference = DateTime.Now - lastModifiedTime;

                // Check if the file has been modified within the last 8 hours
                return timeDifference.TotalHours < 8;
            }
            catch
            {
                return false;
            }
        }

    }
}
