/*
 * Personalizes packaged Outlook new-message signatures for each mail account on the machine, then
 * keeps Outlook's defaults and an optional cloud copy in step with the result. An outer loop walks
 * the package entries and an inner loop walks the accounts. For every account the archive is
 * unpacked again into the Signatures folder. The fixed-named HTM, TXT and RTF are moved aside,
 * filled with that account's data and written under per-account names. A SHA-256 of the account's
 * previous HTM, taken before the old files are removed, is compared with the new one, and that
 * result together with the old file's age decides whether the export and cloud-sync steps run. One
 * trace number records progress, and the outer catch writes it to the log before ending the
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace eltalor
{
    public sealed partial class eltalor
    {
        /// <summary>
        /// Deploys the new-message signature templates for every mail account found. For each
        /// template it unpacks the package into the Signatures folder, fills the placeholders per
        /// account and writes "eltalor_new (&lt;account&gt;)" .htm, .txt and .rtf files. It then
        /// marks them as the default or clears the default, and may copy them to the cloud-synced
        /// folder. The process ends with exit code 10002 when the list is empty, 10003 when no
        /// accounts are found and 10011 on any unhandled exception.
        /// </summary>
        private static void LaunchEltaLorNewSIG(List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> lstPersonalizationItemsOutlookNewSignatureOnly, string baseDir, string logToFile)
        {
            // Trace number set before each risky step. It never changes the flow and only appears
            // in log lines, so the catch at the bottom can report how far the method got. Keep
            // each assignment ahead of the call it labels when moving code.
            int int_log_UniqueTraceID = 450;
            try
            {
                // Declared outside both loops and reset at the start of each account, so only an
                // account whose output differs from its previous file takes the export branch.
                bool boolFileHashCodeChanged = false;
                int_log_UniqueTraceID = 465;
                // Count is read before anything else. A null list therefore throws here and ends
                // in the catch with exit code 10011 and trace 465.
                cLogger.WriteToFileThreadSafe(
                    "The Personalization package contains " +
                    lstPersonalizationItemsOutlookNewSignatureOnly.Count.ToString() +
                    " Outlook New message signature(s). Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                // Only this outer check stops the run for an empty package, and in that case
                // nothing in the Signatures folder is touched.
                if (lstPersonalizationItemsOutlookNewSignatureOnly.Count >= 1)
                {
                    int_log_UniqueTraceID = 485;
                    // Matches a placeholder such as "{{FirstName}}": two literal braces, the
                    // shortest run of characters other than a line break, then "}}". Because it is
                    // lazy, "{{a}} and {{b}}" gives two matches rather than one spanning both. It
                    // is used to count placeholders in the raw HTM and to strip unfilled ones from
                    // the HTM and TXT output.
                    string inputHtmlRegEx = @"\{\{.*?\}\}";
                    // This is a verbatim string, so the regex sees "\\{" and matches a backslash
                    // followed by a brace. It finds RTF-escaped placeholders written as
                    // \{\{Name\}\} and is used only for the RTF output.
                    string inputHtmlRegExPlainText = @"\\{\\{.*?\\}\\}";
                    // Also declared outside the loops and reset for each account. A stale file
                    // forces the export for its own account only.
                    bool boolFileNotUpdatedinLast8Hours = false;
                    // Outlook's per-user signature folder under roaming application data. Every
                    // unpacked, temporary and personalized file of this method lives directly in
                    // it.
                    string envAppDataRoamingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");
                    cLogger.WriteToFileThreadSafe("Signature ROOT is set to \"" + envAppDataRoamingPath + "\". Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);

                    // Only Item4 of each entry is read here, as a path relative to baseDir to the
                    // zip archive. Every entry writes the same fixed and per-account names, so a
                    // later entry overwrites what an earlier one produced for the same account.
                    foreach (Tuple<string, string, string, string, string, string, Tuple<string, string>> tpl in lstPersonalizationItemsOutlookNewSignatureOnly)
                    {
                        int_log_UniqueTraceID = 486;
                        // Starting value only; the list is reloaded from the registry data for
                        // each account inside the inner loop.
                        List<Tuple<string, string>> lstPersonalizationDataItemsBE = new List<Tuple<string, string>>();
                        // Set only after a personalized HTM has been written. The default-marking
                        // decision at the end of each account checks whether this file exists. It
                        // is declared once per entry, not once per account.
                        string outSigPathContentByAccount = "";
                        string outSigFileNameHTM = "";
                        string outSigFileNameTXT = "";
                        string outSigFileNameRTF = "";
                        int totPlaceHoldersCountInHTMSig = 0;
                        // Names the archive is expected to unpack to. Each account moves these
                        // files away, so they act as a scratch area that must be empty before
                        // every extraction.
                        outSigFileNameTXT = Path.Combine(envAppDataRoamingPath, @"eltalor_new.txt");
                        outSigFileNameHTM = Path.Combine(envAppDataRoamingPath, @"eltalor_new.htm");
                        outSigFileNameRTF = Path.Combine(envAppDataRoamingPath, @"eltalor_new.rtf");
                        string outSigInlineFilesPathHTM = Path.Combine(envAppDataRoamingPath, @"eltalor_new_files");
                        int_log_UniqueTraceID = 487;
                        cLogger.WriteToFileThreadSafe("Verifying signature placeholders and placeholder data requirements", logToFile);
                        // The two-argument ZipFile.ExtractToDirectory throws an IOException when
                        // an entry would overwrite an existing file. Leftovers from an earlier run
                        // or entry are therefore removed first; any failure in the extraction
                        // lands in the outer catch.
                        if (File.Exists(outSigFileNameRTF)) { File.Delete(outSigFileNameRTF); }
                        if (File.Exists(outSigFileNameTXT)) { File.Delete(outSigFileNameTXT); }
                        if (File.Exists(outSigFileNameHTM)) { File.Delete(outSigFileNameHTM); }
                        if (Directory.Exists(outSigInlineFilesPathHTM)) { Directory.Delete(outSigInlineFilesPathHTM, true); }
                        int_log_UniqueTraceID = 488;
                        // Accounts are looked up again for each package entry. Their names go
                        // straight into file names, profile registry calls and cloud paths below.
                        List<string> lstOutlookAccountPrincipals = GetOutlookAccountPrincipals();
                        // Counts only accounts skipped for lack of data, because it is incremented
                        // nowhere else. Reaching the list size therefore means every account was
                        // skipped.
                        int iterOutlookAccountPrincipalIndex = 0;
                        cLogger.WriteToFileThreadSafe(lstOutlookAccountPrincipals.Count.ToString() + " Outlook Account Principals were identified. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                        int_log_UniqueTraceID = 491;
                        // With no accounts the process ends with 10003 below, before any later
                        // package entry is handled.
                        if (lstOutlookAccountPrincipals.Count > 0)
                        {
                            // This first extraction serves only to count placeholders in the raw
                            // HTM. The files it creates are deleted again at the top of each
                            // account, before the extraction that is actually personalized.
                            System.IO.Compression.ZipFile.ExtractToDirectory(Path.Combine(baseDir, tpl.Item4), envAppDataRoamingPath);
                            int_log_UniqueTraceID = 492;
                            // A package without "eltalor_new.htm" counts no placeholders; the
                            // branch at 507 then reports it and the TXT and RTF are still processed.
                            string strHTMLSigData = File.Exists(outSigFileNameHTM) ? File.ReadAllText(outSigFileNameHTM) : "";
                            int_log_UniqueTraceID = 493;
                            // The count is taken once per entry and reused for every account.
                            // Example: a body with "{{Name}}" and "{{Title}}" gives 2, so an
                            // account with no data is skipped. A body with no placeholders gives
                            // 0, and such an account still gets its signature.
                            totPlaceHoldersCountInHTMSig = System.Text.RegularExpressions.Regex.Matches(strHTMLSigData, inputHtmlRegEx).Count;
                            foreach (string strOutlookAccountPrincipal in lstOutlookAccountPrincipals)
                            {
                                int_log_UniqueTraceID = 500;
                                // Both flags are cleared for each account, so the export decision
                                // at the end reflects only this account's old and new file.
                                boolFileHashCodeChanged = false;
                                boolFileNotUpdatedinLast8Hours = false;
                                string strOutSigSaveAsNameBase = "";
                                string strOSHashData = "";
                                // Clears the files left by the counting extraction or by the
                                // previous account, so the extraction for this account does not
                                // throw on existing names.
                                if (File.Exists(outSigFileNameRTF)) { File.Delete(outSigFileNameRTF); }
                                if (File.Exists(outSigFileNameTXT)) { File.Delete(outSigFileNameTXT); }
                                if (File.Exists(outSigFileNameHTM)) { File.Delete(outSigFileNameHTM); }
                                if (Directory.Exists(outSigInlineFilesPathHTM)) { Directory.Delete(outSigInlineFilesPathHTM, true); }

                                int_log_UniqueTraceID = 502;
                                // Distinct on Tuple compares both items by value, so only exact
                                // duplicate name and value pairs collapse. Two different values
                                // for the same name both remain; the first one replaces every
                                // occurrence, so the later one finds nothing left to fill in the
                                // HTM and TXT.
                                lstPersonalizationDataItemsBE = getSignatureDataFromRegistry(strOutlookAccountPrincipal);
                                lstPersonalizationDataItemsBE = lstPersonalizationDataItemsBE.Distinct().ToList();
                                cLogger.WriteToFileThreadSafe(lstPersonalizationDataItemsBE.Count.ToString() + " Outlook signature placeholder data is available. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                // An account is skipped only when it has no data and the HTM has
                                // at least one placeholder. A skipped account gets no new files
                                // and no registry changes, and the files of its earlier signature
                                // stay as they were.
                                if (lstPersonalizationDataItemsBE.Count <= 0 && totPlaceHoldersCountInHTMSig > 0)
                                {
                                    cLogger.WriteToFileThreadSafe("User data not available for Signature placeholders. Outlook signature will not be set for account: " + strOutlookAccountPrincipal + ". Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                    cLogger.WriteToFileThreadSafe("Outlook signature engine requires user data for at least 1 or more placeholders. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                    cLogger.WriteToFileThreadSafe("Available signature user data: " + lstPersonalizationDataItemsBE.Count.ToString() + ". Total number of placeholders: " + totPlaceHoldersCountInHTMSig.ToString() + ".Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                    cLogger.WriteToFileThreadSafe("Moving to the next account. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                    iterOutlookAccountPrincipalIndex++;
                                    // Logged once, after the last account, and only when every
                                    // account in the list has been skipped.
                                    if (iterOutlookAccountPrincipalIndex >= lstOutlookAccountPrincipals.Count)
                                    {
                                        cLogger.WriteToFileThreadSafe("None of the Outlook accounts have signature placeholder data. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Please run the <EltaLor Signature Data Sync Process>.", logToFile);
                                    }
                                }
                                else
                                {
                                    int_log_UniqueTraceID = 503;
                                    string tempOutSigFileNameHTM = "";
                                    string tempOutSigFileNameTXT = "";
                                    string tempOutSigFileNameRTF = "";
                                    string personalizedOutSigFileNameTXT = "";
                                    string personalizedOutSigFileNameRTF = "";
                                    string personalizedOutSigFileNameHTM = "";
                                    string personalizedOutSigInlineFilesPathHTM = "";

                                    cLogger.WriteToFileThreadSafe("Extracting raw Outlook signature file. Account: " + strOutlookAccountPrincipal + ". Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                    // Each account extracts afresh because the previous account
                                    // moved the fixed-named files away. The raw files therefore
                                    // always come from the archive, never from another account's
                                    // output.
                                    System.IO.Compression.ZipFile.ExtractToDirectory(Path.Combine(baseDir, tpl.Item4), envAppDataRoamingPath);
                                    int_log_UniqueTraceID = 507;
                                    if (File.Exists(outSigFileNameHTM))
                                    {
                                        cLogger.WriteToFileThreadSafe("Processing HTM signature for account \"" + strOutlookAccountPrincipal + "\". Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        int_log_UniqueTraceID = 508;
                                        cLogger.WriteToFileThreadSafe("Processing placeholder data for Outlook new-message HTM signature. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        tempOutSigFileNameHTM = Path.Combine(envAppDataRoamingPath, @"eltalor_new_raw.htm");
                                        personalizedOutSigFileNameHTM = Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ").htm");
                                        string personalizedOutSigFileNameHTMX = Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ").htm");
                                        personalizedOutSigInlineFilesPathHTM = Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ")_files");
                                        // Any error while reading the old file is swallowed.
                                        // strOSHashData then keeps its starting value, so there is
                                        // no previous hash for the new file to match.
                                        try
                                        {
                                            // The hash of the previous personalized HTM must be
                                            // read before it is deleted below. Later it is
                                            // compared with the newly written file to detect a
                                            // change.
                                            if (File.Exists(personalizedOutSigFileNameHTMX))
                                            {
                                                strOSHashData = getChecksum(HashingAlgoTypes.SHA256, personalizedOutSigFileNameHTMX).ToUpper();
                                                // If the old file is found but the age check returns
                                                // false, the account is marked overdue, and that
                                                // alone is enough to run the export later. A missing
                                                // file leaves the flag false.
                                                if (!IsFileModifiedWithinLast8Hours(personalizedOutSigFileNameHTMX))
                                                {
                                                    boolFileNotUpdatedinLast8Hours = true;
                                                }
                                            }
                                        }
                                        catch { }
                                        // Called with the Signatures root and the account's base
                                        // name. It must stay after the hash and age reads above,
                                        // which need the previous HTM.
                                        DeleteSignatureFoldersAndFilesForAccount(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures"), "eltalor_new (" + strOutlookAccountPrincipal + ")");
                                        int_log_UniqueTraceID = 510;
                                        // File.Move below throws when its destination exists, so a
                                        // leftover raw copy is deleted first.
                                        if (File.Exists(tempOutSigFileNameHTM)) { File.Delete(tempOutSigFileNameHTM); }
                                        int_log_UniqueTraceID = 512;
                                        // The inline-image folder is renamed per account. The HTM
                                        // references are pointed at the new name below, so the
                                        // images still resolve.
                                        if (Directory.Exists(outSigInlineFilesPathHTM))
                                        {
                                            // Directory.Move throws if the target exists. It
                                            // relies on DeleteSignatureFoldersAndFilesForAccount
                                            // having removed the account's old folder.
                                            Directory.Move(outSigInlineFilesPathHTM, personalizedOutSigInlineFilesPathHTM);
                                        }
                                        int_log_UniqueTraceID = 520;
                                        // Moving the raw HTM frees the fixed name, leaving only
                                        // the temporary copy to read; the existence check after it
                                        // guards that read.
                                        File.Move(outSigFileNameHTM, tempOutSigFileNameHTM);
                                        int_log_UniqueTraceID = 530;
                                        if (File.Exists(tempOutSigFileNameHTM))
                                        {
                                            int_log_UniqueTraceID = 540;
                                            string strHTMLOutSigText = File.ReadAllText(tempOutSigFileNameHTM);
                                            // An empty raw HTM ends this account at once. The
                                            // continue skips TXT and RTF processing, the registry
                                            // defaults and the export, and the inner loop goes on
                                            // with the next account. The fixed TXT and RTF left
                                            // behind are removed at the start of any following
                                            // account or entry.
                                            if (strHTMLOutSigText == "")
                                            {
                                                cLogger.WriteToFileThreadSafe("HTM signature content injection failed. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                                continue;
                                            }

                                            int_log_UniqueTraceID = 546;
                                            strHTMLOutSigText = System.Text.RegularExpressions.Regex.Replace(strHTMLOutSigText, "eltalor_new_files", "eltalor_new (" + strOutlookAccountPrincipal + ")_files", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                            // The list can be empty here only when the HTM has no
                                            // placeholders, because the skip branch above catches
                                            // empty data whenever placeholders exist.
                                            if (lstPersonalizationDataItemsBE.Count >= 1)
                                            {
                                                // Items are applied in list order, each as a full
                                                // replace over the whole text. A value that itself
                                                // contains "{{Name}}" can therefore be replaced by a
                                                // later item.
                                                foreach (Tuple<string, string> iTuple in lstPersonalizationDataItemsBE)
                                                {
                                                    int_log_UniqueTraceID = 560;
                                                    // Item1 is escaped inside the regex pattern and the
                                                    // "$" in Item2 doubled, so both are taken literally.
                                                    // Example: name "Phone" replaces "{{phone}}" with
                                                    // "+1 555", ignoring case.
                                                    strHTMLOutSigText = System.Text.RegularExpressions.Regex.Replace(strHTMLOutSigText, "{{" + System.Text.RegularExpressions.Regex.Escape(iTuple.Item1) + "}}", iTuple.Item2.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                                    cLogger.WriteToFileThreadSafe("Processed placeholder data for attribute \"" + iTuple.Item1 + "\". Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                                }
                                            }
                                            else
                                            {
                                                cLogger.WriteToFileThreadSafe("No Outlook signature placeholder data is available for account \"" + strOutlookAccountPrincipal + "\". Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                            }

                                            //attività per strip other placeholders
                                            int_log_UniqueTraceID = 570;
                                            try
                                            {
                                                // Any placeholder without data is removed after the
                                                // fills; for example, "Mobile: {{Mobile}}" becomes
                                                // "Mobile: ". If this step fails, the error is
                                                // ignored and the text is written with the
                                                // placeholders still in it.
                                                strHTMLOutSigText = System.Text.RegularExpressions.Regex.Replace(strHTMLOutSigText, inputHtmlRegEx, string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                            }
                                            catch { }

                                            // Overwrites any personalized HTM of the same name.
                                            // This is the file that the hash comparison and the
                                            // cloud export read.
                                            File.WriteAllText(personalizedOutSigFileNameHTM, strHTMLOutSigText);
                                            int_log_UniqueTraceID = 580;
                                            // This is the only place the path is set, so the
                                            // default is marked only when an HTM was written for
                                            // this entry.
                                            outSigPathContentByAccount = personalizedOutSigFileNameHTM;
                                            int_log_UniqueTraceID = 581;
                                            if (File.Exists(tempOutSigFileNameHTM)) { File.Delete(tempOutSigFileNameHTM); }
                                            int_log_UniqueTraceID = 582;
                                            cLogger.WriteToFileThreadSafe("Finished processing placeholder data for HTM Signature. Account \"" + strOutlookAccountPrincipal + "\". Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        }
                                    }
                                    else
                                    {
                                        // Without an HTM, no hash is compared and the account's
                                        // registry defaults are cleared below, though TXT and RTF
                                        // files may still be written.
                                        cLogger.WriteToFileThreadSafe("Package does not contain HTM signature. Possible package issue identified. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                    }
                                    int_log_UniqueTraceID = 600;
                                    // The TXT is handled whether or not the HTM was present. It
                                    // uses the same fill order and the HTML-style placeholder
                                    // pattern, since plain text keeps its braces unescaped.
                                    if (File.Exists(outSigFileNameTXT))
                                    {
                                        cLogger.WriteToFileThreadSafe("Processing TXT signature for account \"" + strOutlookAccountPrincipal + "\". Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Processing placeholder data for Outlook new-message plain text signature. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        tempOutSigFileNameTXT = Path.Combine(envAppDataRoamingPath, @"eltalor_new_raw.txt");
                                        personalizedOutSigFileNameTXT = Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ").txt");
                                        int_log_UniqueTraceID = 602;
                                        if (File.Exists(tempOutSigFileNameTXT)) { File.Delete(tempOutSigFileNameTXT); }
                                        int_log_UniqueTraceID = 603;
                                        // Same move-aside step as for the HTM; the temporary name
                                        // was cleared just before because of the same File.Move
                                        // rule.
                                        File.Move(outSigFileNameTXT, tempOutSigFileNameTXT);
                                        int_log_UniqueTraceID = 604;
                                        if (File.Exists(tempOutSigFileNameTXT))
                                        {
                                            int_log_UniqueTraceID = 606;
                                            string strTXTOutSigText = File.ReadAllText(tempOutSigFileNameTXT);
                                            int_log_UniqueTraceID = 607;
                                            if (lstPersonalizationDataItemsBE.Count >= 1)
                                            {
                                                foreach (Tuple<string, string> iTuple in lstPersonalizationDataItemsBE)
                                                {
                                                    int_log_UniqueTraceID = 609;
                                                    strTXTOutSigText = System.Text.RegularExpressions.Regex.Replace(strTXTOutSigText, "{{" + System.Text.RegularExpressions.Regex.Escape(iTuple.Item1) + "}}", iTuple.Item2.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                                    cLogger.WriteToFileThreadSafe("Processed placeholder data for attribute \"" + iTuple.Item1 + "\". Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                                }
                                            }
                                            else
                                            {
                                                // Reached only when there is no data at all. Unlike
                                                // the HTM branch, this log line does not name the
                                                // account.
                                                cLogger.WriteToFileThreadSafe("No Outlook signature placeholder data is available. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                            }

                                            //attività per strip other placeholders
                                            int_log_UniqueTraceID = 612;
                                            try
                                            {
                                                strTXTOutSigText = System.Text.RegularExpressions.Regex.Replace(strTXTOutSigText, inputHtmlRegEx, string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                            }
                                            catch { }

                                            int_log_UniqueTraceID = 614;
                                            // Written under the account's TXT name, overwriting
                                            // any file of that name that is still present.
                                            File.WriteAllText(personalizedOutSigFileNameTXT, strTXTOutSigText);
                                            int_log_UniqueTraceID = 616;
                                            if (File.Exists(tempOutSigFileNameTXT)) { File.Delete(tempOutSigFileNameTXT); }
                                            int_log_UniqueTraceID = 617;
                                            cLogger.WriteToFileThreadSafe("Finished processing placeholder data TXT signature. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        }
                                    }
                                    else
                                    {
                                        cLogger.WriteToFileThreadSafe("Package does not contain TXT signature. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                    }
                                    int_log_UniqueTraceID = 625;
                                    // The RTF has its own patterns because RTF escapes literal
                                    // braces with a backslash.
                                    if (File.Exists(outSigFileNameRTF))
                                    {
                                        cLogger.WriteToFileThreadSafe("Processing placeholder data for Outlook new-message RTF signature. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        tempOutSigFileNameRTF = Path.Combine(envAppDataRoamingPath, @"eltalor_new_raw.rtf");
                                        personalizedOutSigFileNameRTF = Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ").rtf");
                                        int_log_UniqueTraceID = 627;
                                        if (File.Exists(tempOutSigFileNameRTF)) { File.Delete(tempOutSigFileNameRTF); }
                                        int_log_UniqueTraceID = 628;
                                        File.Move(outSigFileNameRTF, tempOutSigFileNameRTF);
                                        int_log_UniqueTraceID = 629;
                                        if (File.Exists(tempOutSigFileNameRTF))
                                        {
                                            int_log_UniqueTraceID = 631;
                                            string strRTFOutSigText = File.ReadAllText(tempOutSigFileNameRTF);
                                            int_log_UniqueTraceID = 633;
                                            if (lstPersonalizationDataItemsBE.Count >= 1)
                                            {
                                                foreach (Tuple<string, string> iTuple in lstPersonalizationDataItemsBE)
                                                {
                                                    int_log_UniqueTraceID = 635;
                                                    // The C# string "\\\\{" becomes the regex \\{, which
                                                    // matches a backslash followed by a brace. With name
                                                    // "Phone", the text \{\{Phone\}\} is replaced by the
                                                    // value, ignoring case. Item1 and Item2 are escaped
                                                    // the same way as in the HTM branch.
                                                    strRTFOutSigText = System.Text.RegularExpressions.Regex.Replace(strRTFOutSigText, "\\\\{\\\\{" + System.Text.RegularExpressions.Regex.Escape(iTuple.Item1) + "\\\\}\\\\}", iTuple.Item2.Replace("$", "$$"),
                                                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                                    cLogger.WriteToFileThreadSafe("Processed placeholder data for attribute \"" + iTuple.Item1 + "\". Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                                }
                                            }
                                            else
                                            {
                                                cLogger.WriteToFileThreadSafe("No Outlook signature placeholder data is available. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                            }

                                            //attività per strip other placeholders
                                            int_log_UniqueTraceID = 637;
                                            try
                                            {
                                                // The escaped pattern inputHtmlRegExPlainText is needed,
                                                // because the plain "{{...}}" pattern would not
                                                // match RTF-escaped braces.
                                                strRTFOutSigText = System.Text.RegularExpressions.Regex.Replace(strRTFOutSigText, inputHtmlRegExPlainText, string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                            }
                                            catch { }
                                            int_log_UniqueTraceID = 640;
                                            // The filled RTF overwrites the account's previous
                                            // RTF. Its content is never hashed, so a change that
                                            // affects only the RTF does not by itself trigger the
                                            // export.
                                            File.WriteAllText(personalizedOutSigFileNameRTF, strRTFOutSigText);
                                            int_log_UniqueTraceID = 645;
                                            if (File.Exists(tempOutSigFileNameRTF)) { File.Delete(tempOutSigFileNameRTF); }
                                            int_log_UniqueTraceID = 646;
                                            cLogger.WriteToFileThreadSafe("Finished processing placeholder data for RTF signature. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        }
                                    }
                                    else
                                    {
                                        cLogger.WriteToFileThreadSafe("Package does not contain RTF signature. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                    }

                                    // True only when the personalized HTM exists; it chooses
                                    // between marking the default and clearing it below.
                                    bool boolISNEWSIGSet = false;
                                    int_log_UniqueTraceID = 650;
                                    if (System.IO.File.Exists(outSigPathContentByAccount))
                                    {
                                        int_log_UniqueTraceID = 652;
                                        cLogger.WriteToFileThreadSafe("Outlook new-message signature was updated. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Path : " + outSigPathContentByAccount + ".", logToFile);
                                        boolISNEWSIGSet = true;
                                        try
                                        {
                                            int_log_UniqueTraceID = 654;
                                            // Example: with no previous HTM there is no stored
                                            // hash to match, so the flag is set. With an identical
                                            // rewrite, both uppercase strings match, and only the
                                            // age flag can still start the export. A checksum
                                            // error leaves the flag false.
                                            if (getChecksum(HashingAlgoTypes.SHA256, outSigPathContentByAccount).ToUpper() != strOSHashData.ToUpper())
                                            { boolFileHashCodeChanged = true; }
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        cLogger.WriteToFileThreadSafe("Outlook new-message signature not exists. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                    }

                                    int_log_UniqueTraceID = 665;
                                    try
                                    {
                                        // These temporary files are normally deleted right after
                                        // each write. Each extra attempt has its own try, so a
                                        // failed delete cannot reach the outer catch and stop all
                                        // accounts.
                                        if (File.Exists(tempOutSigFileNameTXT)) { File.Delete(tempOutSigFileNameTXT); }
                                    }
                                    catch { }
                                    int_log_UniqueTraceID = 667;
                                    try
                                    {
                                        if (File.Exists(tempOutSigFileNameHTM)) { File.Delete(tempOutSigFileNameHTM); }
                                    }
                                    catch { }
                                    try
                                    {
                                        if (File.Exists(tempOutSigFileNameRTF)) { File.Delete(tempOutSigFileNameRTF); }
                                    }
                                    catch { }

                                    int_log_UniqueTraceID = 705;
                                    cLogger.WriteToFileThreadSafe("Setting up default New message signature for Outlook account \"" + strOutlookAccountPrincipal + "\". Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                    List<string> lstProfileKeys = new List<string>();
                                    // Builds thirty paths,
                                    // "Software\Microsoft\Office\1.0\Outlook\Profiles\" through
                                    // the "30.0" variant. Every Office version number in that
                                    // range is covered without detecting which one is installed.
                                    for (int i = 1; i <= 30; i++)
                                    {
                                        lstProfileKeys.Add(@"Software\Microsoft\Office\" + i.ToString() + @".0\Outlook\Profiles\");
                                    }
                                    if (boolISNEWSIGSet)
                                    {
                                        int_log_UniqueTraceID = 720;
                                        cLogger.WriteToFileThreadSafe("Marking Outlook New message signature as default. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        foreach (string iProfileKey in lstProfileKeys)
                                        {
                                            // Each path is passed with HKEY_CURRENT_USER, the
                                            // "new" kind and the account. The call is made for all
                                            // thirty paths, whether or not a version has such a
                                            // key.
                                            replaceSigDefaultRegForProfiles(Microsoft.Win32.Registry.CurrentUser, iProfileKey, "new", strOutlookAccountPrincipal);
                                        }
                                    }
                                    else
                                    {
                                        int_log_UniqueTraceID = 740;
                                        cLogger.WriteToFileThreadSafe("Default New message signature entries deleted. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        // With no HTM, the default is removed both through
                                        // removeDefaultSignatureRegistry and through each profile
                                        // path, for the same account.
                                        removeDefaultSignatureRegistry("new", strOutlookAccountPrincipal);
                                        foreach (string iProfileKey in lstProfileKeys)
                                        {
                                            deleteSigDefaultRegForProfiles(Microsoft.Win32.Registry.CurrentUser, iProfileKey, "new", strOutlookAccountPrincipal);
                                        }
                                    }
                                    int_log_UniqueTraceID = 741;
                                    // The export and cloud-sync reset run when the HTM hash
                                    // changed or the old file failed the age check. A recent HTM
                                    // with an unchanged hash skips both and only writes the log
                                    // line below.
                                    if (boolFileHashCodeChanged || boolFileNotUpdatedinLast8Hours)
                                    {
                                        if (boolFileHashCodeChanged)
                                        {
                                            cLogger.WriteToFileThreadSafe("New message Signature hash values have changed. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        }
                                        if (boolFileNotUpdatedinLast8Hours)
                                        {
                                            cLogger.WriteToFileThreadSafe("Outlook Signature update happened more than 8 hours ago. Sync overdue. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                        }
                                        // OneDrive Signature Export Starts Here
                                        if (copysignaturetoonedrive() == 1)
                                        {
                                            // Reached only when copysignaturetoonedrive returns 1.
                                            // The folder path comes from
                                            // createSubFolderUnderOneDriveIfExist, and old entries
                                            // are then pruned with the age value given. The
                                            // existence check below guards every copy.
                                            string strWPSOneDriveForBusinessSIGLOC = createSubFolderUnderOneDriveIfExist();
                                            // Delete old files from OneDrive directory
                                            DeleteOldFilesAndFoldersFromSignatureFolderInOneDrive(strWPSOneDriveForBusinessSIGLOC, 2592000);
                                            if (System.IO.Directory.Exists(strWPSOneDriveForBusinessSIGLOC))
                                            {
                                                try
                                                {
                                                    // Each format is exported in its own try, so a
                                                    // failure on one, such as a denied folder, still
                                                    // lets the others run. The HTM step runs only when
                                                    // the local personalized HTM exists.
                                                    if (System.IO.File.Exists(Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ").htm")))
                                                    {
                                                        // HTML signature for desktop app and cache for eb1
                                                        if (System.IO.File.Exists(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").htm")))
                                                        {
                                                            // The old cloud HTM, eb1.htm and eb1.json are all
                                                            // removed first. If building the new assets fails,
                                                            // none of the previous copies for this account
                                                            // remain.
                                                            System.IO.File.Delete(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").htm"));
                                                        }
                                                        // cache file for new outlook outlook
                                                        if (System.IO.File.Exists(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").eb1.htm")))
                                                        {
                                                            System.IO.File.Delete(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").eb1.htm"));
                                                        }
                                                        // cache file object for new outlook (child uuid etc)
                                                        if (System.IO.File.Exists(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").eb1.json")))
                                                        {
                                                            System.IO.File.Delete(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").eb1.json"));
                                                        }

                                                        // Create child remote signature assets (eb1 - outlook new)
                                                        string htmlDataToContinue;
                                                        try
                                                        {
                                                            // The returned pair supplies the HTML body as Item2
                                                            // and a list of string pairs as Item1. A null result
                                                            // writes neither eb1 file.
                                                            Tuple<List<Tuple<string, string>>, string> sigAssetObject = GetCloudSignatureAssetsObject(envAppDataRoamingPath, Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ").htm"));
                                                            if (sigAssetObject != null)
                                                            {
                                                                // The cleanup runs inside out: RemoveWhitespace
                                                                // first, then RemoveHtmlComments,
                                                                // RemoveVShapesAttribute and finally ReplaceVmlTags.
                                                                // The same chain is applied to the desktop HTM
                                                                // below.
                                                                System.IO.File.WriteAllText(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").eb1.htm"), ReplaceVmlTags(RemoveVShapesAttribute(RemoveHtmlComments(RemoveWhitespace(sigAssetObject.Item2)))));
                                                                // Newtonsoft serializes each Tuple as an object with
                                                                // Item1 and Item2 properties; the indented result
                                                                // becomes the eb1.json content.
                                                                string sigFileObject = Newtonsoft.Json.JsonConvert.SerializeObject(sigAssetObject.Item1, Newtonsoft.Json.Formatting.Indented);
                                                                System.IO.File.WriteAllText(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").eb1.json"), sigFileObject);
                                                            }
                                                        }
                                                        catch
                                                        {
                                                            // exit silently
                                                        }

                                                        // Actual HTML signature for desktop app
                                                        htmlDataToContinue = ConvertImagesToBase64(envAppDataRoamingPath, Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ").htm"));
                                                        // If the base64 conversion returns null, no HTM is
                                                        // written to the cloud folder, and the copy deleted
                                                        // above stays gone.
                                                        if (htmlDataToContinue != null)
                                                        {
                                                            // Writes the ConvertImagesToBase64 output, built
                                                            // from the local personalized HTM and the Signatures
                                                            // root, through the same cleanup chain.
                                                            System.IO.File.WriteAllText(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").htm"), ReplaceVmlTags(RemoveVShapesAttribute(RemoveHtmlComments(RemoveWhitespace(htmlDataToContinue)))));
                                                        }
                                                        htmlDataToContinue = null;
                                                    }
                                                }
                                                catch
                                                {
                                                    // folder access permission denied
                                                }
                                                // text data
                                                try
                                                {
                                                    // The TXT and RTF are copied as they are, with no
                                                    // cleanup. The target is deleted first because
                                                    // File.Copy without the overwrite flag throws when
                                                    // the target exists.
                                                    if (System.IO.File.Exists(Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ").txt")))
                                                    {
                                                        if (System.IO.File.Exists(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").txt")))
                                                        {
                                                            System.IO.File.Delete(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").txt"));
                                                        }
                                                        System.IO.File.Copy(Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ").txt"), Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").txt"));
                                                    }
                                                }
                                                catch
                                                {
                                                    // folder access permission denied
                                                }
                                                // RTF data
                                                try
                                                {
                                                    if (System.IO.File.Exists(Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ").rtf")))
                                                    {
                                                        if (System.IO.File.Exists(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").rtf")))
                                                        {
                                                            System.IO.File.Delete(Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").rtf"));
                                                        }
                                                        System.IO.File.Copy(Path.Combine(envAppDataRoamingPath, @"eltalor_new (" + strOutlookAccountPrincipal + ").rtf"), Path.Combine(strWPSOneDriveForBusinessSIGLOC, @"eltalor_new (" + strOutlookAccountPrincipal + ").rtf"));
                                                    }
                                                }
                                                catch
                                                {
                                                    // folder access permission denied
                                                }
                                            }
                                        }
                                        // OneDrive Signature Export Ends Here
                                        if (forceoutlooksignaturesynctocloud() == 1)
                                        {
                                            // Runs for this account only, whenever the hash
                                            // changed or the file is overdue, whether or not the
                                            // cloud folder export above was enabled or succeeded.
                                            delCloudSyncRegKeys(strOutlookAccountPrincipal);
                                        }
                                    }
                                    else
                                    {
                                        // Logged when the hash matched and the age check passed;
                                        // nothing is exported or reset for this account.
                                        cLogger.WriteToFileThreadSafe("New message Signature hash values have not changed. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                                    }
                                }
                            }
                        }
                        else
                        {
                            int_log_UniqueTraceID = 742;
                            // The exit happens inside the entry loop, so package entries after
                            // this one are not processed either.
                            cLogger.WriteToFileThreadSafe("No Outlook Classic accounts were identified. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                            cLogger.WriteToFileThreadSafe("Exiting the Outlook New message Signature management engine. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                            Environment.Exit(10003);
                        }
                    }
                    // Reached after every entry has been handled for every account. The trace
                    // number logged is the last one set.
                    cLogger.WriteToFileThreadSafe("Exiting the Outlook New message Signature management engine. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                }
                else
                {
                    int_log_UniqueTraceID = 744;
                    cLogger.WriteToFileThreadSafe("The package does not contain any Outlook New message Signatures. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                    cLogger.WriteToFileThreadSafe("Exiting the Outlook New message Signature management engine. Level " + int_log_UniqueTraceID.ToString() + ".", logToFile);
                    // Environment.Exit ends the whole process, not only this method, so nothing
                    // after the call returns to its caller.
                    Environment.Exit(10002);
                }
            }
            catch (Exception exLaunchEltaLorNewSIG)
            {
                // Any exception not caught locally ends here, for all remaining accounts and
                // entries. The logged trace number shows the last checkpoint: for example, 520
                // means the move of the raw HTM to its temporary name failed.
                cLogger.WriteToFileThreadSafe("Error: The Outlook New message Signature processing engine failed. Level " + int_log_UniqueTraceID.ToString() + ". Error message : " + exLaunchEltaLorNewSIG.Message, logToFile);
                Environment.Exit(10011);
            }
        }
    }
}
