/*
 * Reads and writes per-user and machine-wide registry settings that control Outlook signature
 * selection, plus helpers for scheduled housekeeping and policy lookups. The main path starts in
 * insertMappingEmailOrUPNDetailsIntoSigDefaultRegForProfiles. It walks an Outlook profile key tree
 * and, for the account matching a given address, picks an account suffix through up to nine
 * fallback phases. Those phases draw on synced signature data, the suffix-type policy number, and
 * addresses pulled from existing signature names by the two regex helpers.
 * setGlobalDefaultSignature combines getDefaultEmailAccount with the same synced data to force or
 * clear default signatures. The remaining methods each read one value under a key in HKLM\SOFTWARE
 * or HKCU Control Panel\Desktop, and each wraps its work in a catch-all that returns a fixed
 * fallback instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Diagnostics.Eventing.Reader;

namespace nortanex
{
    partial class nortanex
    {
       
        /// <summary>
        /// Recursive walk: opens subKey under baseKey, handles it when its path ends in the
        /// account-settings key followed by eight hex digits, then recurses into every child with
        /// the same arguments. Each call has its own catch-all, so a child that cannot be opened or
        /// that throws is skipped without stopping its siblings or the parent. The only write is
        /// the Account Suffix string value. It happens only on a key whose Account Name equals the
        /// target address after trimming and lowercasing.
        /// </summary>
        private static void insertMappingEmailOrUPNDetailsIntoSigDefaultRegForProfiles(RegistryKey baseKey, string subKey, string outlookAccountNameThatIsAValidEmailAddress, int countOfAccounts, string logToFile)
        {
            try
            {
                // Opened writable because a matching key receives the Account Suffix value. A
                // missing subkey yields null, and the call then does nothing at all, including no
                // recursion.
                using (RegistryKey profileKey = baseKey.OpenSubKey(subKey, true))
                {
                    if (profileKey != null)
                    {
                        // Only the numbered subkeys of this account-settings key are treated as
                        // accounts. The match ignores case, so differently cased key names still
                        // qualify.
                        if (System.Text.RegularExpressions.Regex.IsMatch(profileKey.Name, @"\\9375CFF0413111d3B88A00104B2A6676\\[0-9A-F]{8}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            // Keys without an Account Name are not treated as accounts and get no
                            // suffix, but their children are still walked by the loop at the end.
                            if (profileKey.GetValue("Account Name") != null)
                            {
                                string DisplayName = profileKey.GetValue("Account Name").ToString();
                                // Read once per matched account. In phase 5, 2 selects the UPN
                                // entry and 1 selects the mail entry. The fallback 99, or any
                                // other number, makes phase 5 pick nothing.
                                int outlookSignatureSuffixType = getOutlookSignatureSuffixType();
                                if (DisplayName.ToLower().Trim().Equals(outlookAccountNameThatIsAValidEmailAddress.ToLower().Trim()))
                                {
                                    // The logged path has the account-settings segment removed
                                    // only where it is followed by exactly 00000002; for any other
                                    // child number the full key name appears in the log.
                                    cLogger.WriteToFileThreadSafe("Entering account path ==> " + profileKey.Name.Replace("\\9375CFF0413111d3B88A00104B2A6676\\00000002", "") + ".", logToFile);

                                    // Holds (value name, value data) pairs synced for this
                                    // address. The list is empty when nothing was synced, when the
                                    // key holds more than 50 values, or when reading fails.
                                    List<Tuple<string, string>> SignatureData = getSignatureDataFromRegistry(outlookAccountNameThatIsAValidEmailAddress);
                                    SignatureData = SignatureData.Distinct().ToList();
                                    cLogger.WriteToFileThreadSafe(SignatureData.Count + " SYNC'ed Outlook signature data items found.", logToFile);
                                    string accountSuffix2Add = "";
                                    // The suffix already stored, or empty. Phases 6 and 7 reject a
                                    // candidate equal to it, and phase 8 reuses it when it differs
                                    // from the account address.
                                    string existingaccountSuffix = "";
                                    if (profileKey.GetValue("Account Suffix") != null)
                                    {
                                        existingaccountSuffix = profileKey.GetValue("Account Suffix").ToString();
                                    }
                                    // Phase 1: when Outlook's roaming-signature temporary toggle
                                    // is a DWORD equal to 1, the account address itself becomes
                                    // the suffix and every later phase is skipped.
                                    if (roamingSignaturesTemporaryToggleDisabled())
                                    {
                                        cLogger.WriteToFileThreadSafe("Signature suffix discovery phase 1.", logToFile);
                                        accountSuffix2Add = outlookAccountNameThatIsAValidEmailAddress;
                                    }
                                    // Each later phase runs only while the suffix is still empty,
                                    // and the nested else branches log which phase supplied it.
                                    // Earlier phases take priority, so reordering these blocks
                                    // changes which source wins.
                                    if (accountSuffix2Add.Equals(""))
                                    {
                                        cLogger.WriteToFileThreadSafe("Signature suffix not identified. Moving to discovery phase 2.", logToFile);
                                        if (SignatureData.Count > 0)
                                        {
                                            string syncedUPN = "";
                                            string syncedMail = "";
                                            // Phase 2 scans synced entries for the
                                            // userprincipalname and mail names. The test ignores
                                            // case and strips any az_ or ad_ text, so AD_Mail and
                                            // az_mail both count as mail. Blank values are
                                            // skipped, and a later entry overwrites an earlier
                                            // one.
                                            foreach (Tuple<string, string> SigData in SignatureData)
                                            {
                                                if (SigData.Item1.ToLower().Replace("az_", "").Replace("ad_", "").Equals("userprincipalname") && !SigData.Item2.ToLower().Trim().Equals(""))
                                                {
                                                    syncedUPN = SigData.Item2;
                                                }
                                                if (SigData.Item1.ToLower().Replace("az_", "").Replace("ad_", "").Equals("mail") && !SigData.Item2.ToLower().Trim().Equals(""))
                                                {
                                                    syncedMail = SigData.Item2;
                                                }
                                            }
                                            if (!String.IsNullOrEmpty(syncedUPN) && !String.IsNullOrEmpty(syncedMail) && syncedUPN.ToLower().Equals(syncedMail.ToLower()))
                                            {
                                                accountSuffix2Add = syncedMail;
                                            }
                                        }
                                        if (accountSuffix2Add.Equals(""))
                                        {
                                            cLogger.WriteToFileThreadSafe("Signature suffix not identified. Moving to discovery phase 3.", logToFile);
                                            // Phase 3 reads the account's New Signature name and
                                            // tries to recover an address from it.
                                            if (profileKey.GetValue("New Signature") != null)
                                            {
                                                string identifiedMAIL4NewSignature = "";
                                                string currentNewSignature = profileKey.GetValue("New Signature").ToString();
                                                if (currentNewSignature.Trim() != "" && countTotalEmailAddressesInString(currentNewSignature) > 1)
                                                {
                                                    identifiedMAIL4NewSignature = getLastEmailInString(currentNewSignature);
                                                    if (identifiedMAIL4NewSignature.Trim() != "")
                                                    {
                                                        accountSuffix2Add = identifiedMAIL4NewSignature;
                                                    }
                                                }
                                            }
                                            if (accountSuffix2Add.Equals(""))
                                            {
                                                cLogger.WriteToFileThreadSafe("Signature suffix not identified. Moving to discovery phase 4.", logToFile);
                                                // Phase 4 repeats the phase 3 rule on the
                                                // Reply-Forward Signature name, again requiring at
                                                // least two addresses before the last one is taken.
                                                if (profileKey.GetValue("Reply-Forward Signature") != null)
                                                {
                                                    string identifiedMAIL4ReplySignature = "";
                                                    string currentReplySignature = profileKey.GetValue("Reply-Forward Signature").ToString();
                                                    if (currentReplySignature.Trim() != "" && countTotalEmailAddressesInString(currentReplySignature) > 1)
                                                    {
                                                        identifiedMAIL4ReplySignature = getLastEmailInString(currentReplySignature);
                                                        if (identifiedMAIL4ReplySignature.Trim() != "")
                                                        {
                                                            accountSuffix2Add = identifiedMAIL4ReplySignature;
                                                        }
                                                    }
                                                }
                                                if (accountSuffix2Add.Equals(""))
                                                {
                                                    cLogger.WriteToFileThreadSafe("Signature suffix not identified. Moving to discovery phase 5.", logToFile);
                                                    if (SignatureData.Count > 0)
                                                    {
                                                        // Phase 5 takes the UPN or the mail entry according
                                                        // to the suffix type read earlier. Because the loop
                                                        // does not stop at a hit, the last non-blank
                                                        // matching entry wins.
                                                        foreach (Tuple<string, string> SigData in SignatureData)
                                                        {
                                                            if (outlookSignatureSuffixType == 2)
                                                            {
                                                                if (SigData.Item1.ToLower().Replace("az_", "").Replace("ad_", "").Equals("userprincipalname") && !SigData.Item2.ToLower().Trim().Equals(""))
                                                                {
                                                                    accountSuffix2Add = SigData.Item2;
                                                                }
                                                            }
                                                            else if (outlookSignatureSuffixType == 1)
                                                            {
                                                                if (SigData.Item1.ToLower().Replace("az_", "").Replace("ad_", "").Equals("mail") && !SigData.Item2.ToLower().Trim().Equals(""))
                                                                {
                                                                    accountSuffix2Add = SigData.Item2;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    if (accountSuffix2Add.Equals(""))
                                                    {
                                                        cLogger.WriteToFileThreadSafe("Signature suffix not identified. Moving to discovery phase 6.", logToFile);
                                                        // Phase 6 relaxes phase 3 so that a single address
                                                        // in the New Signature name is enough. The address
                                                        // must differ from the stored suffix, so finding the
                                                        // current value again does not count as identified.
                                                        if (profileKey.GetValue("New Signature") != null)
                                                        {
                                                            string identifiedMAIL4NewSignature = "";
                                                            string currentNewSignature = profileKey.GetValue("New Signature").ToString();
                                                            if (currentNewSignature.Trim() != "")
                                                            {
                                                                identifiedMAIL4NewSignature = getLastEmailInString(currentNewSignature);
                                                                if (identifiedMAIL4NewSignature.Trim() != "" && identifiedMAIL4NewSignature.Trim().ToLower() != existingaccountSuffix.ToLower().Trim())
                                                                {
                                                                    accountSuffix2Add = identifiedMAIL4NewSignature;
                                                                }
                                                            }
                                                        }
                                                        if (accountSuffix2Add.Equals(""))
                                                        {
                                                            cLogger.WriteToFileThreadSafe("Signature suffix not identified. Moving to discovery phase 7.", logToFile);
                                                            // Phase 7 applies the phase 6 rule to the
                                                            // Reply-Forward Signature name, with the same
                                                            // exclusion of the stored suffix.
                                                            if (profileKey.GetValue("Reply-Forward Signature") != null)
                                                            {
                                                                string identifiedMAIL4ReplySignature = "";
                                                                string currentReplySignature = profileKey.GetValue("Reply-Forward Signature").ToString();
                                                                if (currentReplySignature.Trim() != "")
                                                                {
                                                                    identifiedMAIL4ReplySignature = getLastEmailInString(currentReplySignature);
                                                                    if (identifiedMAIL4ReplySignature.Trim() != "" && identifiedMAIL4ReplySignature.Trim().ToLower() != existingaccountSuffix.ToLower().Trim())
                                                                    {
                                                                        accountSuffix2Add = identifiedMAIL4ReplySignature;
                                                                    }
                                                                }
                                                            }
                                                            if (accountSuffix2Add.Equals(""))
                                                            {
                                                                cLogger.WriteToFileThreadSafe("Signature suffix not identified. Moving to discovery phase 8.", logToFile);
                                                                if (existingaccountSuffix.Trim() != "" && existingaccountSuffix.ToLower().Trim() != outlookAccountNameThatIsAValidEmailAddress.ToLower().Trim())
                                                                {
                                                                    accountSuffix2Add = existingaccountSuffix;
                                                                }
                                                                if (accountSuffix2Add.Equals(""))
                                                                {
                                                                    cLogger.WriteToFileThreadSafe("Signature suffix not identified. Moving to discovery phase 9 (Final).", logToFile);
                                                                    // Phase 9 falls back to the account address, so
                                                                    // every path that reaches the write below has a
                                                                    // candidate value.
                                                                    accountSuffix2Add = outlookAccountNameThatIsAValidEmailAddress;
                                                                }
                                                                else
                                                                {
                                                                    cLogger.WriteToFileThreadSafe("Signature suffix identified in phase 8 ==> " + accountSuffix2Add + ".", logToFile);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                cLogger.WriteToFileThreadSafe("Signature suffix identified in phase 7 ==> " + accountSuffix2Add + ".", logToFile);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            cLogger.WriteToFileThreadSafe("Signature suffix identified in phase 6 ==> " + accountSuffix2Add + ".", logToFile);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        cLogger.WriteToFileThreadSafe("Signature suffix identified in phase 5 ==> " + accountSuffix2Add + ".", logToFile);
                                                    }
                                                }
                                                else
                                                {
                                                    cLogger.WriteToFileThreadSafe("Signature suffix identified in phase 4 ==> " + accountSuffix2Add + ".", logToFile);
                                                }
                                            }
                                            else
                                            {
                                                cLogger.WriteToFileThreadSafe("Signature suffix identified in phase 3 ==> " + accountSuffix2Add + ".", logToFile);
                                            }
                                        }
                                        else
                                        {
                                            cLogger.WriteToFileThreadSafe("Signature suffix identified in phase 2 ==> " + accountSuffix2Add + ".", logToFile);
                                        }
                                    }
                                    else
                                    {
                                        cLogger.WriteToFileThreadSafe("Signature suffix identified in phase 1 ==> " + accountSuffix2Add + ".", logToFile);
                                    }
                                    cLogger.WriteToFileThreadSafe("Signature suffix was identified as ==> " + accountSuffix2Add + ".", logToFile);
                                    cLogger.WriteToFileThreadSafe("If this is incorrect, please run the <EltaLor Signature Data Sync Process>.", logToFile);
                                    // The Account Suffix string is overwritten on every matched
                                    // pass, even when the chosen value equals the one already
                                    // stored.
                                    profileKey.SetValue("Account Suffix", accountSuffix2Add, RegistryValueKind.String);
                                }
                            }
                        }
                        
                        // Recursion runs for every subkey whether or not this key matched, so the
                        // entire tree under subKey is searched. Each level opens its child
                        // writable before testing it.
                        foreach (string keyName in profileKey.GetSubKeyNames())
                        {
                            insertMappingEmailOrUPNDetailsIntoSigDefaultRegForProfiles(profileKey, keyName, outlookAccountNameThatIsAValidEmailAddress, countOfAccounts, logToFile);
                        }

                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the "osaeu" value from HKLM\SOFTWARE\EltaLor. It returns 99 when the hive or
        /// value is missing, or when the value cannot be converted to an int.
        /// </summary>
        private static int getOutlookSignatureSuffixType()
        {
            try
            {
                RegistryKey hklmBaseKey = null;
                try
                {
                    // A 64-bit process, or a 32-bit process under WOW64 (which sets
                    // PROCESSOR_ARCHITEW6432), opens the 64-bit view. This makes the read reach
                    // the native HKLM\SOFTWARE rather than the redirected 32-bit copy. Only a
                    // 32-bit process on a 32-bit system uses the default view. The other HKLM
                    // readers below repeat this choice.
                    if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                    {
                        hklmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        hklmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }
                }
                catch
                {
                }
                // When opening the hive failed, the inner catch left the key null and the method
                // falls through to 99.
                if (hklmBaseKey != null)
                {
                    int suffixType = 99;
                    RegistryKey rk = hklmBaseKey.OpenSubKey("SOFTWARE\\EltaLor", false);
                    if (rk != null)
                    {
                        if (rk.GetValue("osaeu") != null)
                        {
                            // Convert.ToInt32 accepts a DWORD or numeric text such as "2". Text
                            // like "two" throws, and the outer catch returns 99.
                            suffixType = Convert.ToInt32(rk.GetValue("osaeu"));
                        }
                        rk.Close();
                    }
                    try { hklmBaseKey.Close(); } catch { }
                    return suffixType;
                }
                return 99;
            }
            catch
            {
                return 99;
            }
        }

        /// <summary>
        /// Reads every value under the per-address signature key in HKCU as (trimmed name, data as
        /// text) pairs. A missing key, a failure, or more than 50 values all yield an empty list.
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
                        // An oversized key returns nothing rather than a partial list, so callers
                        // treat it exactly like an absent key.
                        if (valueNames.Count() > 50)
                        {
                            return new List<Tuple<string, string>>();
                        }
                        foreach (string vName in valueNames)
                        {
                            if (k.GetValue(vName) != null)
                            {
                                // Data of any kind is turned into text with ToString. A binary
                                // value therefore becomes its type name, System.Byte[], rather
                                // than its contents.
                                sigData.Add(Tuple.Create(vName.Trim(), k.GetValue(vName).ToString()));
                            }
                        }
                    }
                }
                // Tuples compare by their items, so two values with the same trimmed name and the
                // same data collapse into one entry.
                sigData = sigData.Distinct().ToList();
                return sigData;
            }
            catch
            {
                return new List<Tuple<string, string>>();
            }
        }

        /// <summary>
        /// Returns true only when DisableRoamingSignaturesTemporaryToggle under the Office 16.0
        /// Outlook Setup key is a DWORD equal to 1. A missing key or value gives false. A value of
        /// another type makes the int cast throw, and the catch also returns false.
        /// </summary>
        private static bool roamingSignaturesTemporaryToggleDisabled()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\16.0\\Outlook\\Setup"))
                {
                    if (k != null)
                    {
                        Object toggleState = k.GetValue("DisableRoamingSignaturesTemporaryToggle");
                        if(toggleState != null)
                        {
                            if ((int)toggleState == 1)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static int countTotalEmailAddressesInString(string inputString)
        {
            try
            {
                // The domain stops at the first character outside letters, digits and hyphens, and
                // a dot must be followed by a label. A trailing ")", "," or "." is therefore left
                // out of the match.
                string mailPattern = @"[\w.!#$%&'*+/=?^_`{|}~-]+@[a-zA-Z0-9-]+(?:\.[a-zA-Z0-9-]+)*";
                MatchCollection matches = Regex.Matches(inputString, mailPattern);
                return matches.Count;
            }
            catch
            {
                return 1;
            }
        }

        private static string getLastEmailInString(string inputString)
        {
            try
            {
                string mailPattern = @"[\w.!#$%&'*+/=?^_`{|}~-]+@[a-zA-Z0-9-]+(?:\.[a-zA-Z0-9-]+)*";
                MatchCollection matches = Regex.Matches(inputString, mailPattern);
                if (matches.Count > 0)
                {
                    // Matches come back in input order, so the last index is the rightmost address
                    // in the string.
                    return matches[matches.Count - 1].Value;
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Deletes files and folders older than the given number of seconds under the signature
        /// folder, limited to names containing eltalor_new, eltalor_reply or eltalor_web. For
        /// example, seconds = 3600 removes items last written more than an hour ago.
        /// </summary>
        private static void DeleteOldFilesAndFoldersFromSignatureFolder(string SignatureRootPath, int seconds)
        {
            try
            {
                DateTime dtNow = System.DateTime.Now;
                // The cutoff is now minus the given seconds. Both it and LastWriteTime are local
                // time, so the comparison is consistent. A negative argument puts the cutoff in
                // the future and makes every marked item old enough.
                DateTime LastOnDate = dtNow.AddSeconds(seconds * -1);
                DirectoryInfo di = new DirectoryInfo(SignatureRootPath);
                foreach (var fi in di.GetFiles())
                {
                    // The marker test runs on the full path, not just the file name. Once the
                    // recursion enters a folder whose name contains a marker, every file under it
                    // qualifies regardless of its own name.
                    if (fi.FullName.ToLower().Contains(@"eltalor_new") || fi.FullName.ToLower().Contains(@"eltalor_reply") || fi.FullName.ToLower().Contains(@"eltalor_web"))
                    {
                        if (fi.LastWriteTime < LastOnDate)
                        {
                            fi.Delete();
                        }
                    }
                }
                // Only subfolders whose path contains a marker are visited. Unmarked folders under
                // the root are left alone together with their contents.
                foreach (var dr in di.GetDirectories())
                {
                    if (dr.FullName.ToLower().Contains(@"eltalor_new") || dr.FullName.ToLower().Contains(@"eltalor_reply") || dr.FullName.ToLower().Contains(@"eltalor_web"))
                    {
                        // Children are cleaned first, so the folder can already be empty by the
                        // time its own age and contents are checked.
                        DeleteOldFilesAndFoldersFromSignatureFolder(dr.FullName, seconds);
                        if (dr.LastWriteTime < LastOnDate)
                        {
                            // A folder is removed only when it is older than the cutoff and has
                            // neither files nor subfolders left. A non-recursive Delete would
                            // throw on a non-empty folder.
                            if (dr.GetFiles().Length == 0)
                            {
                                if (dr.GetDirectories().Length == 0)
                                {
                                    dr.Delete();
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                /*
                 * We have to ignore errors as even with only one instance running we are getting Directory not found type errors.
                 */
            }

        }

        private static string getDefaultEmailAccount(string logToFile)
        {
            try
            {
                //Lets try outlooks settings data to identify the primary account holder.  
                List<string> outLookNAMEEntries = new List<string>();
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\Outlook\\Settings\\Data"))
                {
                    if (k != null)
                    {
                        foreach (string valueName in k.GetValueNames())
                        {
                            // Only the value names are searched for addresses; the value data is
                            // never read.
                            string eMail = getLastEmailInString(valueName);
                            if (IsValidEmail(eMail))
                            {
                                outLookNAMEEntries.Add(eMail);
                            }
                        }
                    }
                }
                string grabPrimaryAccountEmailAddress = "";
                if (outLookNAMEEntries.Count > 0)
                {
                    // First is safe here because the list was checked to be non-empty just above.
                    grabPrimaryAccountEmailAddress = outLookNAMEEntries
                      .GroupBy(i => i)
                      .OrderByDescending(grp => grp.Count())
                      .Select(grp => grp.Key).First();
                }
                if (String.IsNullOrEmpty(grabPrimaryAccountEmailAddress))
                {
                    // Fallback used only when Settings\Data is missing or none of its value names
                    // yields an accepted address.
                    grabPrimaryAccountEmailAddress = GetLocalUserUPN();
                    cLogger.WriteToFileThreadSafe("Primary account holder identified through default Windows users UPN.", logToFile);
                    cLogger.WriteToFileThreadSafe("This might be an issue if the default Windows users UPN does not match the Users email address.", logToFile);
                }
                else
                {
                    cLogger.WriteToFileThreadSafe("Primary account holder identified through Outlook settings data.", logToFile);
                }
                if (!String.IsNullOrEmpty(grabPrimaryAccountEmailAddress))
                {
                    return grabPrimaryAccountEmailAddress;
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs whoami.exe /upn with redirected output and returns the trimmed standard output when
        /// IsValidEmail accepts it. If the output fails that check, or the process cannot be
        /// started, it returns empty.
        /// </summary>
        private static string GetLocalUserUPN()
        {
            try
            {
                Process proc = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "whoami.exe",
                        Arguments = "/upn",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };

                proc.Start();

                // Standard output is read to the end before WaitForExit, so this call blocks until
                // whoami closes its output.
                string stdout = proc.StandardOutput.ReadToEnd().Trim();
                string stderr = proc.StandardError.ReadToEnd().Trim();

                proc.WaitForExit();
                proc.Dispose();
                if (IsValidEmail(stdout))
                {
                    return stdout;
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// When signature changes are not allowed, sets the default new or reply signature for
        /// every Office version from 1.0 to 30.0 to the primary account's EltaLor signature. When
        /// changes are allowed, removes those defaults instead. Any signatureType other than "new"
        /// or "reply" does nothing.
        /// </summary>
        private static void setGlobalDefaultSignature(string signatureType, string logToFile)
        {
            try
            {
                // Only an explicit 0 for allowsignaturechange leads into this branch and forces
                // defaults. Every other outcome of the policy check takes the removal branch.
                if (!isSignatureChangeEnabled())
                {

                    cLogger.WriteToFileThreadSafe("Outlook Signature change will be disabled. Request submitted by the 'eltalor-set.exe command.", logToFile);
                    cLogger.WriteToFileThreadSafe("Default signature will be set to the Signature assigned to the primary Outlook account holder.", logToFile);
                    bool enabledSigChange = false;
                    string signatureForPrimaryAccount = "";
                    List<Tuple<string, string>> SignatureData = new List<Tuple<string, string>>();
                    // The primary address comes from Outlook settings data or, failing that, the
                    // Windows UPN. An empty result fails the IsValidEmail test and is only logged.
                    string grabPrimaryAccountEmailAddress = getDefaultEmailAccount(logToFile);
                    cLogger.WriteToFileThreadSafe("Primary account holder : " + grabPrimaryAccountEmailAddress, logToFile);
                    if (IsValidEmail(grabPrimaryAccountEmailAddress))
                    {
                        SignatureData = getSignatureDataFromRegistry(grabPrimaryAccountEmailAddress);
                        SignatureData = SignatureData.Distinct().ToList();
                        string syncedUPN = "";
                        string syncedMail = "";
                        // Uses the same UPN and mail scan as phase 2 of the suffix search,
                        // including the az_ and ad_ stripping and last-non-blank-wins rule.
                        foreach (Tuple<string, string> SigData in SignatureData)
                        {
                            if (SigData.Item1.ToLower().Replace("az_", "").Replace("ad_", "").Equals("userprincipalname") && !SigData.Item2.ToLower().Trim().Equals(""))
                            {
                                syncedUPN = SigData.Item2;
                            }
                            if (SigData.Item1.ToLower().Replace("az_", "").Replace("ad_", "").Equals("mail") && !SigData.Item2.ToLower().Trim().Equals(""))
                            {
                                syncedMail = SigData.Item2;
                            }
                        }
                        // Defaults are written only when the synced UPN and mail are both set and
                        // equal ignoring case. Otherwise nothing is written and nothing more is
                        // logged, and any existing default values stay as they were.
                        if (!String.IsNullOrEmpty(syncedUPN) && !String.IsNullOrEmpty(syncedMail) && syncedUPN.ToLower().Equals(syncedMail.ToLower()))
                        {
                            signatureForPrimaryAccount = syncedMail;
                            enabledSigChange = true;
                        }
                        if (enabledSigChange)
                        {
                            List<string> officeVersionsInUse = new List<string>();
                            // Builds MailSettings paths for 1.0 through 30.0. OpenSubKey returns
                            // null for keys that do not exist, so only existing version keys are
                            // written.
                            for (int i = 1; i <= 30; i++)
                            {
                                officeVersionsInUse.Add("Software\\Microsoft\\Office\\" + i.ToString() + ".0\\Common\\MailSettings");
                            }
                            foreach (string officeVersion in officeVersionsInUse)
                            {
                                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(officeVersion, true))
                                {
                                    if (k != null)
                                    {
                                        // The type test ignores case, so "New" and "NEW" behave
                                        // like "new". Any other type leaves the open key
                                        // untouched.
                                        if (signatureType.ToLower().Equals("new"))
                                        {
                                            // The name has the form "eltalor_new (address)",
                                            // which lets the last-email lookup in the suffix
                                            // phases recover the address later.
                                            k.SetValue("NewSignature", "eltalor_new (" + signatureForPrimaryAccount + ")");
                                        }
                                        else if (signatureType.ToLower().Equals("reply"))
                                        {
                                            k.SetValue("ReplySignature", "eltalor_reply (" + signatureForPrimaryAccount + ")");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        cLogger.WriteToFileThreadSafe("Primary account holders email address is in an incorrect format.", logToFile);
                    }
                }
                else
                {
                    cLogger.WriteToFileThreadSafe("Users will be able to change their Outlook Signature.", logToFile);
                    // The allowed branch passes the matching type on for removal of the default
                    // values. Other type strings are ignored here too.
                    if (signatureType.ToLower().Equals("new"))
                    {
                        removeDefaultSignatureRegistry("new");
                    }
                    else if (signatureType.ToLower().Equals("reply"))
                    {
                        removeDefaultSignatureRegistry("reply");
                    }
                }

            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns false only when allowsignaturechange converts to exactly 0. A missing key or
        /// value, an unopenable hive, non-numeric text, or any other number such as 2 all yield
        /// true.
        /// </summary>
        public static bool isSignatureChangeEnabled()
        {
            try
            {
                RegistryKey hklmBaseKey = null;
                try
                {
                    if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                    {
                        hklmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        hklmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }
                }
                catch
                {
                }
                if (hklmBaseKey != null)
                {
                    // Starts at 1 so that every path that does not read a clean 0 leaves signature
                    // changes enabled.
                    int allowSignatureChange = 1;
                    RegistryKey rk = hklmBaseKey.OpenSubKey("SOFTWARE\\EltaLor", false);
                    if (rk != null)
                    {
                        try
                        {
                            if (rk.GetValue("allowsignaturechange") != null)
                            {
                                allowSignatureChange = Convert.ToInt32(rk.GetValue("allowsignaturechange"));
                            }
                        }
                        catch
                        {
                            allowSignatureChange = 1;
                        }
                        rk.Close();
                    }
                    // The hive key is closed on both the 0 path and the fall-through path before
                    // returning.
                    if (allowSignatureChange == 0)
                    {
                        hklmBaseKey.Close();
                        return false;
                    }
                    hklmBaseKey.Close();
                }
                return true;
            }
            catch
            {
                return true;
            }

        }

        /// <summary>
        /// Returns the default package version stored under the HKLM key. When the value is absent
        /// or does not parse, the result is 0.0. Version.Parse needs at least major and minor, so
        /// "5" becomes 0.0 while "5.1.2" parses.
        /// </summary>
        private static Version defaultPKGVersion()
        {
            try
            {
                RegistryKey hklmBaseKey = null;
                Version packageInRegv = new Version("0.0");
                // The view selection has no inner catch here, so a failure opening the hive
                // reaches the outer catch, which gives the same 0.0 result.
                if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    hklmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    hklmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                }
                RegistryKey rk = hklmBaseKey.OpenSubKey("SOFTWARE\\EltaLor", false);
                if (rk != null)
                {
                    try
                    {
                        if (rk.GetValue("eltalordefaultversion") != null)
                        {
                            packageInRegv = Version.Parse(rk.GetValue("eltalordefaultversion").ToString());
                        }
                    }
                    catch
                    {
                        packageInRegv = new Version("0.0");
                    }
                    rk.Close();
                }
                return packageInRegv;
            }
            catch
            {
                return new Version("0.0");
            }
        }
        /// <summary>
        /// Works like defaultPKGVersion but reads the pending-reboot package version value. Both
        /// return 0.0 as "nothing recorded", which is never higher than any parsed version, since
        /// parsed parts are non-negative.
        /// </summary>
        private static Version pendingRebootPKGVersion()
        {
            try
            {
                RegistryKey hklmBaseKey = null;
                Version packageInRegv = new Version("0.0");
                if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    hklmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    hklmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                }
                RegistryKey rk = hklmBaseKey.OpenSubKey("SOFTWARE\\EltaLor", false);
                if (rk != null)
                {
                    try
                    {
                        if (rk.GetValue("eltalorpendingrebootdisplaypackageversion") != null)
                        {
                            packageInRegv = Version.Parse(rk.GetValue("eltalorpendingrebootdisplaypackageversion").ToString());
                        }
                    }
                    catch
                    {
                        packageInRegv = new Version("0.0");
                    }
                    rk.Close();
                }
                return packageInRegv;
            }
            catch
            {
                return new Version("0.0");
            }
        }

        /// <summary>
        /// Returns true only when the pendingreboot value converts to exactly 1. The values 0 or 2,
        /// a missing value, unreadable text or an unopenable hive all give false.
        /// </summary>
        public static bool isPendingReboot()
        {
            try
            {
                RegistryKey hklmBaseKey = null;
                try
                {
                    if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                    {
                        hklmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        hklmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }
                }
                catch
                {
                }
                if (hklmBaseKey != null)
                {
                    int isPendingReboot = 0;
                    RegistryKey rk = hklmBaseKey.OpenSubKey("SOFTWARE\\EltaLor", false);
                    if (rk != null)
                    {
                        try
                        {
                            if (rk.GetValue("pendingreboot") != null)
                            {
                                isPendingReboot = Convert.ToInt32(rk.GetValue("pendingreboot"));
                            }
                        }
                        catch
                        {
                            isPendingReboot = 0;
                        }
                        rk.Close();
                    }
                    if (isPendingReboot == 1)
                    {
                        hklmBaseKey.Close();
                        return true;
                    }
                    hklmBaseKey.Close();
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Domain.GetComputerDomain throws ActiveDirectoryObjectNotFoundException when the machine
        /// is not joined to a domain. That case and any other exception both return false, so false
        /// means "not joined or could not tell".
        /// </summary>
        public static bool IsActiveDirectoryDomainJoined()
        {
            try
            {
                // The Name is discarded; the call is made only to see whether it throws.
                _ = Domain.GetComputerDomain().Name;
                return true;
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the WallPaper string from HKCU Control Panel\Desktop. A missing value or a read
        /// failure gives empty.
        /// </summary>
        private static string getCurrentWPFromReg()
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", false);
                if (rk != null)
                {
                    if (rk.GetValue("WallPaper") != null)
                    {
                        return rk.GetValue("WallPaper").ToString();                        
                    }
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// True only when enablebeacon converts to exactly 1. Missing, other numbers, non-numeric
        /// text or any failure give false.
        /// </summary>
        private static bool isbeaconenabled()
        {
            try
            {
                int isBeaconEnabled = 0;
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
                    if (k != null && k.GetValue("enablebeacon") != null)
                    {
                        isBeaconEnabled = Convert.ToInt32(k.GetValue("enablebeacon"));
                    }
                }
                if (isBeaconEnabled == 1)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the beacon interval in hours and keeps only 2, 4, 6 and 8. Any other number, such
        /// as 3, is logged and replaced by 0. A missing value returns 0 without a log line, so
        /// callers see 0 for every unusable case.
        /// </summary>
        private static int beaconFrequency(string logToFile)
        {
            try
            {
                int beaconFrequency = 0;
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
                    if (k != null && k.GetValue("beaconfrequency") != null)
                    {
                        beaconFrequency = Convert.ToInt32(k.GetValue("beaconfrequency"));
                        // The listed cases fall out of the switch with the value unchanged; only
                        // the default branch rewrites it.
                        switch (beaconFrequency)
                        {
                            case 2:
                                break;
                            case 4:
                                break;
                            case 6:
                                break;
                            case 8:
                                break;
                            default:
                                cLogger.WriteToFileThreadSafe("Beacon frequency preset is incorrect. Value is not 2,4,6, or 8. Value will now be set to 0 (denoting error).", logToFile);
                                beaconFrequency = 0;
                                break;
                        }
                    }
                }
                return beaconFrequency;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the disableautoadsphd number as stored, with no range check, so values other
        /// than 0 and 1 pass through unchanged. A missing value or any failure gives 0.
        /// </summary>
        private static int isAutoSigPlaceholderDownloadDisabledFromAD()
        {
            try
            {
                int isAutoSigPHDDisabled = 0;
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
                    if (k != null && k.GetValue("disableautoadsphd") != null)
                    {
                        isAutoSigPHDDisabled = Convert.ToInt32(k.GetValue("disableautoadsphd"));
                    }
                }
                return isAutoSigPHDDisabled;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Decides whether a beacon is due by comparing the stored last-run time under HKCU Desktop
        /// with the configured interval in hours. With interval 4 and a last run at 08:00, a check
        /// at 12:30 gives 4.5 hours and returns true, while a check at 11:59 returns false. A
        /// missing stamp counts as a first run and returns true. The method only reads the stamp
        /// and never writes it.
        /// </summary>
        private static bool itsTimeForBeacon(string logToFile)
        {
            try
            {
                // Zero covers missing, invalid and failed frequency reads alike, and all of them
                // suppress the beacon.
                double beaconFrequency = nortanex.beaconFrequency(logToFile);
                if (beaconFrequency <= 0)
                {
                    cLogger.WriteToFileThreadSafe("Beacon frequency is 0. Could be error, no-value, or incorrect value.", logToFile);
                    return false;
                }
                else
                {
                    cLogger.WriteToFileThreadSafe("Beacon frequency preset is " + beaconFrequency.ToString() + ".", logToFile);
                }
                RegistryKey rk = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", false);
                if (rk != null)
                {
                    if (rk.GetValue("eltalorblat") != null)
                    {
                        // The value is binary data holding UTF-16 text of a date, parsed with the
                        // current culture. A non-binary value or unparseable text throws, and the
                        // catch returns false, so a corrupt stamp blocks beacons rather than
                        // forcing one.
                        Byte[] lastBeaconDT = (Byte[])rk.GetValue("eltalorblat");
                        DateTime dt = Convert.ToDateTime(Encoding.Unicode.GetString(lastBeaconDT));
                        cLogger.WriteToFileThreadSafe("Last beacon run date/time " + dt.ToString() + ".", logToFile);
                        // Now is formatted with the "f" pattern (long date, short time) and parsed
                        // back, which drops its seconds before subtracting the stored time.
                        TimeSpan ts = Convert.ToDateTime(string.Format("{0:f}", System.DateTime.Now)) - dt;
                        // The comparison is inclusive: exactly 4.0 hours on a 4-hour interval
                        // already counts as due.
                        if (ts.TotalHours >= beaconFrequency)
                        {
                            cLogger.WriteToFileThreadSafe("Time (hours) since last beacon " + ts.TotalHours.ToString() + ".", logToFile);
                            rk.Close();
                            return true;
                        }
                    }
                    else
                    {
                        cLogger.WriteToFileThreadSafe("First beacon run. History not found.", logToFile);
                        rk.Close();
                        return true;
                    }
                }
                rk.Close();
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the Desktop value that doesExisteltaloreofnsc tests for. A missing key or value
        /// leaves nothing to do, and any error is swallowed.
        /// </summary>
        private static void deleltaloreofnsc()
        {
            try
            {
                string registryPath = @"Control Panel\Desktop";
                // Opened writable because DeleteValue needs write access. The presence check first
                // avoids the exception DeleteValue throws for a missing value.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(registryPath, true))
                {
                    if (rk != null && rk.GetValue("eltaloreofnsc") != null)
                    {
                        rk.DeleteValue("eltaloreofnsc");
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the autowebsignaturesync number as stored, with no range check. The result is 0
        /// when the key or value is absent, the hive cannot be opened, or conversion fails.
        /// </summary>
        public static int syncSignatureToExchangeOnline()
        {
            try
            {
                int syncSignaturesToEO = 0;
                RegistryKey baseKey = null;
                try
                {
                    if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                    {
                        baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }
                }
                catch
                {
                }

                if (baseKey != null)
                {
                    RegistryKey rk = baseKey.OpenSubKey("SOFTWARE\\EltaLor", false);
                    if (rk != null && rk.GetValue("autowebsignaturesync") != null)
                    {
                        syncSignaturesToEO = Convert.ToInt32(rk.GetValue("autowebsignaturesync"));
                    }
                    if (rk != null) { rk.Close(); }
                }
                // Close has its own catch because baseKey is still null when opening the hive
                // failed.
                try { baseKey.Close(); } catch { }

                return syncSignaturesToEO;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reports whether the value removed by deleltaloreofnsc exists under HKCU Control
        /// Panel\Desktop. A missing key, a missing value or a read failure all give false.
        /// </summary>
        private static bool doesExisteltaloreofnsc()
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", false);
                if (rk != null)
                {
                    if (rk.GetValue("eltaloreofnsc") != null)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
