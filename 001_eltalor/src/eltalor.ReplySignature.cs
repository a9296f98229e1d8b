/*
 * Installs Outlook reply-message signatures from zip packages into the current user's Signatures
 * folder, once for each account returned by GetOutlookAccountPrincipals. For each package, the
 * archive is extracted once to count {{...}} placeholders in its HTM. For each account, the
 * archive is extracted again and its HTM, TXT and RTF templates are filled with that account's
 * pairs from getSignatureDataFromRegistry. The results are saved under names of the form
 * "eltalor_reply (account)". The SHA256 of the account's HTM before and after the rewrite,
 * together with the old file's age, decides whether the outputs are copied to a cloud folder and
 * whether cloud-sync registry keys are cleared. Reply-signature defaults in the registry are set
 * when a filled HTM exists and removed otherwise. The process ends with exit code 10002 when there
 * are no packages, 10003 when there are no accounts, and 10011 on any exception that reaches the
 * outer catch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace eltalor
{
    public sealed partial class eltalor
    {
        /// <summary>
        /// Only Item4 of each tuple is read; it is combined with baseDir to give the path of a zip
        /// archive. logToFile is passed unchanged to every cLogger call. The method returns
        /// normally only after the package loop finishes; the no-package, no-account and exception
        /// paths end the process with Environment.Exit instead.
        /// </summary>
        private static void LaunchEltaLorReplySIG(List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> lstPersonalizationItemsOutlookReplySignatureOnly, string baseDir, String logToFile)
        {
            // procedureLevel holds the last step reached. It appears as "Level" in every log line,
            // so a failure can be traced to the step that threw.
            int procedureLevel = 450;
            // Environment.Exit inside this try does not return, so the catch below never sees
            // those paths. It handles only exceptions thrown by the file, zip, regex or helper
            // calls that are not wrapped in their own try.
            try
            {
                // Declared outside both loops and reset for each account, so only an account
                // whose HTM hash differs goes through the sync branch.
                bool bReplySigChanged = false;
                procedureLevel = 465;
                // A null list throws here. The outer catch turns that into exit code 10011.
                cLogger.WriteToFileThreadSafe("The Personalization package contains " + lstPersonalizationItemsOutlookReplySignatureOnly.Count + " Outlook Reply message signature(s). Level " + procedureLevel + ".", logToFile);
                // An empty list takes the else branch and exits with 10002. One or more packages
                // enter the loop.
                if (lstPersonalizationItemsOutlookReplySignatureOnly.Count >= 1)
                {
                    procedureLevel = 485;
                    // Matches a placeholder such as {{Name}} in HTM and TXT text. The lazy .*?
                    // stops at the first closing pair, so "{{A}} and {{B}}" gives two matches, not
                    // one. Because "." does not match a newline, a placeholder split across lines
                    // is not matched.
                    String signatureTagRegEx = @"\{\{.*?\}\}";
                    // In this verbatim string each \\ is a regex escape for one literal backslash,
                    // so the pattern matches text of the form \{\{Name\}\}, where every brace is
                    // preceded by a backslash as RTF writes literal braces.
                    String xmlSignatureTagRegEx = @"\\{\\{.*?\\}\\}";
                    // Set from the age of the account's HTM and reset for each account. An
                    // account whose HTM is older than 8 hours is synced even when unchanged.
                    bool forceSignatureSync = false;
                    // Resolves to %APPDATA%\Microsoft\Signatures for the current user. All
                    // extracted package files and per-account outputs live directly in this one
                    // folder.
                    String signatureRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");
                    cLogger.WriteToFileThreadSafe("Signature ROOT is set to \"" + signatureRoot + "\". Level " + procedureLevel + ".", logToFile);
                    //Iterate through each signature package
                    foreach (var signaturePackageItem in lstPersonalizationItemsOutlookReplySignatureOnly)
                    {
                        procedureLevel = 486;
                        List<Tuple<string, string>> lstAllSignatureAttributes = new List<Tuple<string, string>>();
                        String finalTXTSigLocationRG = "";
                        String finalHTMSigLocationRG = "";
                        String finalRTFSigLocationRG = "";
                        String finalExtractedSignatureFilesRG = "";
                        // Reset to 0 for each package, so one package's placeholder count never
                        // decides the skips for another package.
                        int placeholderCount = 0;
                        // The four extraction targets have fixed names, so every package extracts
                        // to the same paths and writes the same per-account output names. A later
                        // package therefore overwrites the per-account files an earlier one wrote.
                        finalTXTSigLocationRG = System.IO.Path.Combine(signatureRoot, "eltalor_reply.txt");
                        finalHTMSigLocationRG = System.IO.Path.Combine(signatureRoot, "eltalor_reply.htm");
                        finalRTFSigLocationRG = System.IO.Path.Combine(signatureRoot, "eltalor_reply.rtf");
                        finalExtractedSignatureFilesRG = System.IO.Path.Combine(signatureRoot, "eltalor_reply_files");
                        procedureLevel = 487;
                        cLogger.WriteToFileThreadSafe("Verifying signature placeholders and placeholder data requirements", logToFile);
                        // Leftovers from an earlier run or package are removed before the first
                        // extraction below, because ExtractToDirectory throws an IOException when
                        // a file it writes already exists. The recursive delete (true) also
                        // removes the contents of the images folder.
                        if (System.IO.File.Exists(finalRTFSigLocationRG))
                        {
                            System.IO.File.Delete(finalRTFSigLocationRG);
                        }
                        if (System.IO.File.Exists(finalTXTSigLocationRG))
                        {
                            System.IO.File.Delete(finalTXTSigLocationRG);
                        }
                        if (System.IO.File.Exists(finalHTMSigLocationRG))
                        {
                            System.IO.File.Delete(finalHTMSigLocationRG);
                        }
                        if (System.IO.Directory.Exists(finalExtractedSignatureFilesRG))
                        {
                            System.IO.Directory.Delete(finalExtractedSignatureFilesRG, true);
                        }
                        procedureLevel = 488;
                        // Each package re-reads the account list, so the account counter starts
                        // at zero for every package.
                        List<String> lstOutlookAccountPrincipals = GetOutlookAccountPrincipals();
                        int iOutlookAccountCounter = 0;
                        cLogger.WriteToFileThreadSafe(lstOutlookAccountPrincipals.Count + " Outlook Account Principals were identified. Level " + procedureLevel + ".", logToFile);
                        procedureLevel = 491;
                        // With no accounts the process exits with 10003. Packages after the
                        // current one are never processed.
                        if (lstOutlookAccountPrincipals.Count > 0)
                        {
                            // This first extraction only serves to count placeholders in the HTM.
                            // The files are deleted again before each account's own
                            // extraction.
                            System.IO.Compression.ZipFile.ExtractToDirectory(System.IO.Path.Combine(baseDir, signaturePackageItem.Item4), signatureRoot);
                            procedureLevel = 492;
                            // A package without eltalor_reply.htm counts no placeholders; its TXT
                            // and RTF versions are still processed for each account.
                            string placeHolderFinder = System.IO.File.Exists(finalHTMSigLocationRG) ? System.IO.File.ReadAllText(finalHTMSigLocationRG) : "";
                            procedureLevel = 493;
                            // Example: an HTM containing "Dear {{FirstName}}, {{Title}}" gives
                            // placeholderCount 2. The count is taken once per package and only
                            // decides, at the check below, whether an account without data is
                            // skipped; it does not limit how many attributes are substituted.
                            placeholderCount = System.Text.RegularExpressions.Regex.Matches(placeHolderFinder, signatureTagRegEx).Count;
                            foreach (String outlookAccountItem in lstOutlookAccountPrincipals)
                            {
                                procedureLevel = 500;
                                bReplySigChanged = false;
                                forceSignatureSync = false;
                                String finalHTMLSigLocation = "";
                                String calculatedChecksum = "";
                                // Clears the previous extraction so the per-account
                                // ExtractToDirectory does not throw on existing files.
                                if (System.IO.File.Exists(finalRTFSigLocationRG))
                                {
                                    System.IO.File.Delete(finalRTFSigLocationRG);
                                }
                                if (System.IO.File.Exists(finalTXTSigLocationRG))
                                {
                                    System.IO.File.Delete(finalTXTSigLocationRG);
                                }
                                if (System.IO.File.Exists(finalHTMSigLocationRG))
                                {
                                    System.IO.File.Delete(finalHTMSigLocationRG);
                                }
                                if (System.IO.Directory.Exists(finalExtractedSignatureFilesRG))
                                {
                                    System.IO.Directory.Delete(finalExtractedSignatureFilesRG, true);
                                }
                                procedureLevel = 502;
                                // Each pair is read in the loops below as Item1 = placeholder name
                                // and Item2 = replacement value.
                                lstAllSignatureAttributes = getSignatureDataFromRegistry(outlookAccountItem);
                                // Distinct on Tuple compares both items, so only exact duplicate
                                // pairs are removed. Two pairs with the same name but different
                                // values both stay; the first one substituted replaces every
                                // match, leaving nothing for the second to replace.
                                lstAllSignatureAttributes = lstAllSignatureAttributes.Distinct().ToList();
                                cLogger.WriteToFileThreadSafe(lstAllSignatureAttributes.Count + " Outlook signature placeholder data is available. Level " + procedureLevel + ".", logToFile);
                                // An account is skipped only when it has no data and the template
                                // has placeholders. With zero placeholders, an account without
                                // data still gets the signature installed. With some data but
                                // fewer values than placeholders, the unfilled placeholders are
                                // stripped later.
                                if (lstAllSignatureAttributes.Count <= 0 && placeholderCount > 0)
                                {
                                    cLogger.WriteToFileThreadSafe("User data not available for Signature placeholders. Outlook signature will not be set for account: " + outlookAccountItem + ". Level " + procedureLevel + ".", logToFile);
                                    cLogger.WriteToFileThreadSafe("Outlook signature engine requires user data for at least 1 or more placeholders. Level " + procedureLevel + ".", logToFile);
                                    cLogger.WriteToFileThreadSafe("Available signature user data: " + lstAllSignatureAttributes.Count + ". Total number of placeholders: " + placeholderCount + ".Level " + procedureLevel + ".", logToFile);
                                    cLogger.WriteToFileThreadSafe("Moving to the next account. Level " + procedureLevel + ".", logToFile);
                                    // The counter grows only on this skip branch. It therefore
                                    // reaches the account count only when every account of this
                                    // package was skipped, and the message below is written at
                                    // most once per package, at the last account.
                                    iOutlookAccountCounter++;
                                    if (iOutlookAccountCounter >= lstOutlookAccountPrincipals.Count)
                                    {
                                        cLogger.WriteToFileThreadSafe("None of the Outlook accounts have signature placeholder data. Level " + procedureLevel + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Please run the <EltaLor Signature Data Sync Process>.", logToFile);
                                    }
                                }
                                else
                                {
                                    // These paths start empty for each account. The steps below
                                    // set only those whose format exists in the package, and the
                                    // final cleanup passes over the empty ones without effect.
                                    procedureLevel = 503;
                                    String signatureRootHTM = "";
                                    String signatureRootRTF = "";
                                    String disAccountHTM = "";
                                    String rawTXTSigLocation = "";
                                    String personalizedTXTSigLocation = "";
                                    string disAccountHTM_files = "";
                                    String existingHTMSigLocation = "";
                                    cLogger.WriteToFileThreadSafe("Extracting raw Outlook signature file. Account: " + outlookAccountItem + ". Level " + procedureLevel + ".", logToFile);
                                    // Writes the same fixed names again, now for this account;
                                    // this works only because the block above removed them.
                                    System.IO.Compression.ZipFile.ExtractToDirectory(System.IO.Path.Combine(baseDir, signaturePackageItem.Item4), signatureRoot);
                                    procedureLevel = 507;
                                    if (System.IO.File.Exists(finalHTMSigLocationRG))
                                    {
                                        cLogger.WriteToFileThreadSafe("Processing HTM signature for account \"" + outlookAccountItem + "\". Level " + procedureLevel + ".", logToFile);
                                        procedureLevel = 508;
                                        cLogger.WriteToFileThreadSafe("Processing placeholder data for Outlook reply-message HTM signature. Level " + procedureLevel + ".", logToFile);
                                        // eltalor_reply_raw.htm holds the moved template while it
                                        // is read, "eltalor_reply (account).htm" receives the
                                        // filled result and "eltalor_reply (account)_files"
                                        // receives the images folder. disAccountHTM and
                                        // existingHTMSigLocation hold the same path.
                                        signatureRootHTM = System.IO.Path.Combine(signatureRoot, "eltalor_reply_raw.htm");
                                        disAccountHTM = System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ").htm");
                                        existingHTMSigLocation = System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ").htm");
                                        disAccountHTM_files = System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ")_files");
                                        // If getChecksum throws, calculatedChecksum stays empty
                                        // and the new file's hash will differ from it. If only the
                                        // age check throws, forceSignatureSync stays false.
                                        try
                                        {
                                            // The hash of the currently installed HTM is taken
                                            // before it is deleted. It is compared with the new
                                            // file once that is written. If no file existed, calculatedChecksum
                                            // stays empty, so any new file counts as changed.
                                            if (System.IO.File.Exists(existingHTMSigLocation))
                                            {
                                                calculatedChecksum = getChecksum(HashingAlgoTypes.SHA256, existingHTMSigLocation).ToUpper();
                                                // The age check runs only when an old HTM exists. A
                                                // first install never sets forceSignatureSync; its
                                                // sync comes from the hash difference instead.
                                                if (IsFileModifiedWithinLast8Hours(existingHTMSigLocation) == false)
                                                {
                                                    forceSignatureSync = true;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                        // Called with the account's base name "eltalor_reply
                                        // (account)" in the same Signatures folder, after the old
                                        // HTM's hash and age were read.
                                        DeleteSignatureFoldersAndFilesForAccount(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures"), "eltalor_reply (" + outlookAccountItem + ")");
                                        procedureLevel = 510;
                                        // File.Move throws when the destination exists, so a raw
                                        // HTM left by an earlier failed run is removed first.
                                        if (System.IO.File.Exists(signatureRootHTM))
                                        {
                                            System.IO.File.Delete(signatureRootHTM);
                                        }
                                        procedureLevel = 512;
                                        // Renames the package's image folder to the account's own
                                        // folder. Directory.Move throws if that destination
                                        // already exists.
                                        if (System.IO.Directory.Exists(finalExtractedSignatureFilesRG))
                                        {
                                            System.IO.Directory.Move(finalExtractedSignatureFilesRG, disAccountHTM_files);
                                        }
                                        procedureLevel = 520;
                                        // Moving rather than copying leaves finalHTMSigLocationRG
                                        // absent afterwards, so the next account's extraction can
                                        // write it again.
                                        System.IO.File.Move(finalHTMSigLocationRG, signatureRootHTM);
                                        procedureLevel = 530;
                                        if (System.IO.File.Exists(signatureRootHTM))
                                        {
                                            //make sure the signature is not a blank file!!!!
                                            procedureLevel = 540;
                                            string signatureContent = System.IO.File.ReadAllText(signatureRootHTM);
                                            // An empty template is not installed. continue skips
                                            // the TXT, RTF, registry and sync steps for this
                                            // account. The TXT and RTF files stay extracted until
                                            // the next account's cleanup.
                                            if (signatureContent == "")
                                            {
                                                cLogger.WriteToFileThreadSafe("HTM signature content injection failed. Level " + procedureLevel + ".", logToFile);
                                                continue;
                                            }
                                            procedureLevel = 546;
                                            // Points image links at the renamed folder. Example:
                                            // for account "acct",
                                            // src="eltalor_reply_files/image001.png" becomes
                                            // src="eltalor_reply (acct)_files/image001.png". Every
                                            // occurrence is replaced, in any letter case.
                                            signatureContent = System.Text.RegularExpressions.Regex.Replace(signatureContent, @"eltalor_reply_files", "eltalor_reply (" + outlookAccountItem + ")_files", RegexOptions.IgnoreCase);
                                            // With no attributes, the loop is skipped and only the
                                            // strip below runs, so every placeholder is removed
                                            // from the text.
                                            if (lstAllSignatureAttributes.Count >= 1)
                                            {
                                                foreach (Tuple<string, string> att in lstAllSignatureAttributes)
                                                {
                                                    // Example: the pair ("Price", "$0") becomes the
                                                    // replacement "$$0", which Regex.Replace writes as
                                                    // "$0". Undoubled, "$0" would insert the matched
                                                    // "{{Price}}" text itself.
                                                    procedureLevel = 560;
                                                    // The name is escaped in the pattern and the "$" in
                                                    // Item2 doubled, so both are taken literally.
                                                    // Matching ignores case, so {{NAME}} and
                                                    // {{name}} are both filled.
                                                    signatureContent = System.Text.RegularExpressions.Regex.Replace(signatureContent, @"{{" + System.Text.RegularExpressions.Regex.Escape(att.Item1) + "}}", att.Item2.Replace("$", "$$"), RegexOptions.IgnoreCase);
                                                    cLogger.WriteToFileThreadSafe("Processed placeholder data for attribute \"" + att.Item1 + "\". Level " + procedureLevel + ".", logToFile);
                                                }
                                            }
                                            else
                                            {
                                                cLogger.WriteToFileThreadSafe("No Outlook signature placeholder data is available for account \"" + outlookAccountItem + "\". Level " + procedureLevel + ".", logToFile);
                                            }
                                            procedureLevel = 570;
                                            try
                                            {
                                                // Removes any placeholder that had no data, e.g.
                                                // "{{Fax}}" when no Fax pair exists, so the
                                                // installed HTM shows no braces. If Replace throws,
                                                // the empty catch keeps the unstripped text, and
                                                // that text is still written.
                                                signatureContent = System.Text.RegularExpressions.Regex.Replace(signatureContent, signatureTagRegEx, string.Empty, RegexOptions.IgnoreCase);
                                            }
                                            catch { }
                                            // WriteAllText without an encoding argument writes
                                            // UTF-8 without a byte order mark and replaces any
                                            // existing file of that name.
                                            System.IO.File.WriteAllText(disAccountHTM, signatureContent);
                                            procedureLevel = 580;
                                            // Used below to decide whether the install succeeded.
                                            // It stays empty when the HTM step did not run, and
                                            // File.Exists("") is false.
                                            finalHTMLSigLocation = disAccountHTM; //pass the HTM
                                            procedureLevel = 581;
                                            // The raw template is removed once the filled file has
                                            // been written.
                                            if (System.IO.File.Exists(signatureRootHTM))
                                            {
                                                System.IO.File.Delete(signatureRootHTM);
                                            }
                                            procedureLevel = 582;
                                            cLogger.WriteToFileThreadSafe("Finished processing placeholder data for HTM Signature. Account \"" + outlookAccountItem + "\". Level " + procedureLevel + ".", logToFile);
                                        }
                                    }
                                    else
                                    {
                                        cLogger.WriteToFileThreadSafe("Package does not contain HTM signature. Possible package issue identified. Level " + procedureLevel + ".", logToFile);
                                    }

                                    procedureLevel = 600;
                                    // This step also runs when the package has no HTM. Its result
                                    // does not affect whether the signature counts as installed.
                                    if (System.IO.File.Exists(finalTXTSigLocationRG))
                                    {
                                        cLogger.WriteToFileThreadSafe("Processing TXT signature for account \"" + outlookAccountItem + "\". Level " + procedureLevel + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Processing placeholder data for Outlook reply-message plain text signature. Level " + procedureLevel + ".", logToFile);
                                        rawTXTSigLocation = System.IO.Path.Combine(signatureRoot, "eltalor_reply_raw.txt");
                                        personalizedTXTSigLocation = System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ").txt");
                                        procedureLevel = 602;
                                        if (System.IO.File.Exists(rawTXTSigLocation))
                                        {
                                            System.IO.File.Delete(rawTXTSigLocation);
                                        }
                                        procedureLevel = 603;
                                        // Uses the same move-then-read pattern as the HTM, so
                                        // finalTXTSigLocationRG is gone afterwards.
                                        System.IO.File.Move(finalTXTSigLocationRG, rawTXTSigLocation);
                                        procedureLevel = 604;
                                        if (System.IO.File.Exists(rawTXTSigLocation))
                                        {
                                            procedureLevel = 606;
                                            // The whole plain-text file is read, filled and
                                            // written back in one piece.
                                            String emailBody = System.IO.File.ReadAllText(rawTXTSigLocation);
                                            procedureLevel = 607;
                                            if (lstAllSignatureAttributes.Count >= 1)
                                            {
                                                foreach (Tuple<string, string> att in lstAllSignatureAttributes)
                                                {
                                                    procedureLevel = 609;
                                                    // Same substitution rules as the HTM version.
                                                    emailBody = System.Text.RegularExpressions.Regex.Replace(emailBody, @"{{" + System.Text.RegularExpressions.Regex.Escape(att.Item1) + "}}", att.Item2.Replace("$", "$$"), RegexOptions.IgnoreCase);
                                                    cLogger.WriteToFileThreadSafe("Processed placeholder data for attribute \"" + att.Item1 + "\". Level " + procedureLevel + ".", logToFile);
                                                }
                                            }
                                            else
                                            {
                                                cLogger.WriteToFileThreadSafe("No Outlook signature placeholder data is available. Level " + procedureLevel + ".", logToFile);
                                            }
                                            procedureLevel = 612;
                                            try
                                            {
                                                // The TXT uses the unescaped pattern, so a
                                                // plain-text "{{Fax}}" left without data is removed.
                                                emailBody = System.Text.RegularExpressions.Regex.Replace(emailBody, signatureTagRegEx, string.Empty, RegexOptions.IgnoreCase);
                                            }
                                            catch { }
                                            procedureLevel = 614;
                                            // Written as "eltalor_reply (<account>).txt", the
                                            // name that the OneDrive sync looks for.
                                            System.IO.File.WriteAllText(personalizedTXTSigLocation, emailBody);
                                            procedureLevel = 616;
                                            if (System.IO.File.Exists(rawTXTSigLocation))
                                            {
                                                System.IO.File.Delete(rawTXTSigLocation);
                                            }
                                            procedureLevel = 617;
                                            cLogger.WriteToFileThreadSafe("Finished processing placeholder data TXT signature. Level " + procedureLevel + ".", logToFile);
                                        }
                                    }
                                    else
                                    {
                                        cLogger.WriteToFileThreadSafe("Package does not contain TXT signature. Level " + procedureLevel + ".", logToFile);
                                    }

                                    procedureLevel = 625;
                                    // This step also runs without an HTM, but an RTF written on
                                    // its own does not set bSignatureHTMExists.
                                    if (System.IO.File.Exists(finalRTFSigLocationRG))
                                    {
                                        cLogger.WriteToFileThreadSafe("Processing placeholder data for Outlook reply-message RTF signature. Level " + procedureLevel + ".", logToFile);
                                        signatureRootRTF = System.IO.Path.Combine(signatureRoot, "eltalor_reply_raw.rtf");
                                        // disAccountHTM now holds the RTF path.
                                        // finalHTMLSigLocation was already captured, so the hash
                                        // check still uses the HTM file.
                                        disAccountHTM = System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ").rtf");
                                        procedureLevel = 627;
                                        if (System.IO.File.Exists(signatureRootRTF))
                                        {
                                            System.IO.File.Delete(signatureRootRTF);
                                        }
                                        procedureLevel = 628;
                                        // File.Move would throw on an existing destination, which
                                        // is why any earlier raw RTF was deleted just above.
                                        System.IO.File.Move(finalRTFSigLocationRG, signatureRootRTF);
                                        procedureLevel = 629;
                                        if (System.IO.File.Exists(signatureRootRTF))
                                        {
                                            procedureLevel = 631;
                                            String signatureContent = System.IO.File.ReadAllText(signatureRootRTF);
                                            procedureLevel = 633;
                                            if (lstAllSignatureAttributes.Count >= 1)
                                            {
                                                foreach (Tuple<string, string> att in lstAllSignatureAttributes)
                                                {
                                                    procedureLevel = 635;
                                                    // The pattern is built from escaped braces, so it
                                                    // aims at the RTF-escaped placeholder form matched
                                                    // by xmlSignatureTagRegEx.
                                                    signatureContent = System.Text.RegularExpressions.Regex.Replace(signatureContent, @"\\{\\{" + System.Text.RegularExpressions.Regex.Escape(att.Item1) + "\\\\}\\\\}", att.Item2.Replace("$", "$$"), RegexOptions.IgnoreCase);
                                                    cLogger.WriteToFileThreadSafe("Processed placeholder data for attribute \"" + att.Item1 + "\". Level " + procedureLevel + ".", logToFile);
                                                }
                                            }
                                            else
                                            {
                                                cLogger.WriteToFileThreadSafe("No Outlook signature placeholder data is available. Level " + procedureLevel + ".", logToFile);
                                            }
                                            procedureLevel = 637;
                                            try
                                            {
                                                // Uses the escaped-brace pattern, because
                                                // RTF placeholders appear as \{\{...\}\}.
                                                signatureContent = System.Text.RegularExpressions.Regex.Replace(signatureContent, xmlSignatureTagRegEx, string.Empty, RegexOptions.IgnoreCase);
                                            }
                                            catch { }
                                            procedureLevel = 640;
                                            // Writes the filled RTF as "eltalor_reply
                                            // (account).rtf", replacing any earlier one.
                                            System.IO.File.WriteAllText(disAccountHTM, signatureContent);
                                            procedureLevel = 645;
                                            if (System.IO.File.Exists(signatureRootRTF))
                                            {
                                                System.IO.File.Delete(signatureRootRTF);
                                            }
                                            procedureLevel = 646;
                                            cLogger.WriteToFileThreadSafe("Finished processing placeholder data for RTF signature. Level " + procedureLevel + ".", logToFile);
                                        }
                                    }
                                    else
                                    {
                                        cLogger.WriteToFileThreadSafe("Package does not contain RTF signature. Level " + procedureLevel + ".", logToFile);
                                    }
                                    // Chooses the registry branch below: true sets the reply
                                    // default, false removes it.
                                    var bSignatureHTMExists = false;
                                    procedureLevel = 650;
                                    // Only a present filled HTM makes the signature count as
                                    // installed. A missing HTM clears the defaults.
                                    if (System.IO.File.Exists(finalHTMLSigLocation))
                                    {
                                        procedureLevel = 652;
                                        cLogger.WriteToFileThreadSafe("Outlook reply-message signature was updated. Level " + procedureLevel + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Path : " + finalHTMLSigLocation + ".", logToFile);
                                        bSignatureHTMExists = true;
                                        try
                                        {
                                            procedureLevel = 654;
                                            // Both sides are uppercased, so letter case in
                                            // getChecksum's hex output cannot count as a change.
                                            // Example: an old hash read as "ab12..." is stored as
                                            // "AB12..."; an identical new file gives the same
                                            // string, so bReplySigChanged stays false. A throw
                                            // here is swallowed and also leaves it false.
                                            if (getChecksum(HashingAlgoTypes.SHA256, finalHTMLSigLocation).ToUpper() != calculatedChecksum.ToUpper())
                                            {
                                                bReplySigChanged = true;
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    else
                                    {
                                        cLogger.WriteToFileThreadSafe("Outlook reply-message signature not exists. Level " + procedureLevel + ".", logToFile);
                                    }
                                    procedureLevel = 665;
                                    // Each raw file is deleted in its own try, so one failed
                                    // delete does not stop the others or reach the outer catch.
                                    try
                                    {
                                        if (System.IO.File.Exists(rawTXTSigLocation))
                                        {
                                            System.IO.File.Delete(rawTXTSigLocation);
                                        }
                                    }
                                    catch { }
                                    procedureLevel = 667;
                                    try
                                    {
                                        if (System.IO.File.Exists(signatureRootHTM))
                                        {
                                            System.IO.File.Delete(signatureRootHTM);
                                        }
                                    }
                                    catch { }

                                    try
                                    {
                                        if (System.IO.File.Exists(signatureRootRTF))
                                        {
                                            System.IO.File.Delete(signatureRootRTF);
                                        }
                                    }
                                    catch { }

                                    procedureLevel = 705;
                                    cLogger.WriteToFileThreadSafe("Setting up default Reply message signature for Outlook account \"" + outlookAccountItem + "\". Level " + procedureLevel + ".", logToFile);
                                    var lstOfficeProfileKeys = new List<string>();
                                    // Builds one key for each Office version number from 1 to 30,
                                    // e.g. counter 5 gives
                                    // "Software\Microsoft\Office\5.0\Outlook\Profiles\"; 30 keys
                                    // in all, each passed to the registry helpers below.
                                    for (int counter_ = 1; counter_ <= 30; counter_++)
                                    {
                                        lstOfficeProfileKeys.Add(@"Software\Microsoft\Office\" + counter_ + ".0\\Outlook\\Profiles\\");
                                    }
                                    if (bSignatureHTMExists == true)
                                    {
                                        procedureLevel = 720;
                                        cLogger.WriteToFileThreadSafe("Marking Outlook Reply message signature as default. Level " + procedureLevel + ".", logToFile);
                                        foreach (String keyItem in lstOfficeProfileKeys)
                                        {
                                            // Called once for each version key under
                                            // HKEY_CURRENT_USER, with the "reply" kind and this
                                            // account.
                                            replaceSigDefaultRegForProfiles(Microsoft.Win32.Registry.CurrentUser, keyItem, "reply", outlookAccountItem);
                                        }
                                    }
                                    else
                                    {
                                        procedureLevel = 740;
                                        cLogger.WriteToFileThreadSafe("Default Reply message signature entries deleted. Level " + procedureLevel + ".", logToFile);
                                        // removeDefaultSignatureRegistry runs once for the
                                        // account, then deleteSigDefaultRegForProfiles runs for
                                        // each of the 30 version keys.
                                        removeDefaultSignatureRegistry("reply", outlookAccountItem);
                                        foreach (String keyItem in lstOfficeProfileKeys)
                                        {
                                            deleteSigDefaultRegForProfiles(Microsoft.Win32.Registry.CurrentUser, keyItem, "reply", outlookAccountItem);
                                        }
                                    }
                                    procedureLevel = 741;
                                    // Sync runs when this account's hash changed or when the old
                                    // file was stale.
                                    if (bReplySigChanged == true || forceSignatureSync == true)
                                    {
                                        if (bReplySigChanged == true)
                                        {
                                            cLogger.WriteToFileThreadSafe("Reply message Signature hash values have changed. Level " + procedureLevel + ".", logToFile);
                                        }
                                        if (forceSignatureSync == true)
                                        {
                                            cLogger.WriteToFileThreadSafe("Outlook Signature update happened more than 8 hours ago. Sync overdue. Level " + procedureLevel + ".", logToFile);
                                        }
                                        //Sync to OneDrive
                                        if (copysignaturetoonedrive() == 1)
                                        {
                                            String syncOneDriveFolder = createSubFolderUnderOneDriveIfExist();
                                            // Runs on the returned path before the existence check
                                            // below.
                                            DeleteOldFilesAndFoldersFromSignatureFolderInOneDrive(syncOneDriveFolder, 2592000);
                                            // Without an existing folder, all three copy blocks
                                            // are skipped.
                                            if (System.IO.Directory.Exists(syncOneDriveFolder))
                                            {
                                                try
                                                {
                                                    // The cloud HTM outputs are built only from the
                                                    // local filled HTM. Without it, this account's three
                                                    // cloud HTM files are left as they are.
                                                    if (System.IO.File.Exists(System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ").htm")))
                                                    {
                                                        // The three cloud outputs for this account are
                                                        // removed first, so a failure in a later write leaves
                                                        // no mix of old and new files.
                                                        if (System.IO.File.Exists(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").htm")))
                                                        {
                                                            System.IO.File.Delete(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").htm"));
                                                        }
                                                        if (System.IO.File.Exists(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").eb1.htm")))
                                                        {
                                                            System.IO.File.Delete(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").eb1.htm"));
                                                        }
                                                        if (System.IO.File.Exists(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").eb1.json")))
                                                        {
                                                            System.IO.File.Delete(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").eb1.json"));
                                                        }

                                                        // The eb1 pair has its own try, so a failure there
                                                        // does not stop the base64 HTM write below. Any
                                                        // other failure leaves the outer try silently.
                                                        try
                                                        {
                                                            // A null result skips the eb1 files, but the base64
                                                            // HTM is still attempted.
                                                            Tuple<List<Tuple<string, string>>, string> t_ = GetCloudSignatureAssetsObject(signatureRoot, System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ").htm"));
                                                            if (t_ != null)
                                                            {
                                                                // The calls run inside out: RemoveWhitespace first,
                                                                // then RemoveHtmlComments and
                                                                // RemoveVShapesAttribute, and ReplaceVmlTags last.
                                                                // Each works on the text the previous one returned,
                                                                // so reordering them can change the output.
                                                                System.IO.File.WriteAllText(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").eb1.htm"), ReplaceVmlTags(RemoveVShapesAttribute(RemoveHtmlComments(RemoveWhitespace(t_.Item2)))));
                                                                // Json.NET writes each Tuple as an object with Item1
                                                                // and Item2 properties. Formatting.Indented puts
                                                                // each property on its own line.
                                                                var json_ = JsonConvert.SerializeObject(t_.Item1, Newtonsoft.Json.Formatting.Indented);
                                                                System.IO.File.WriteAllText(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").eb1.json"), json_);
                                                            }
                                                        }
                                                        catch
                                                        {
                                                        }

                                                        // Given the Signatures folder and the filled HTM. A
                                                        // non-null result passes through the same four text
                                                        // calls and is saved under the plain account HTM
                                                        // name in the cloud folder.
                                                        String output_ = ConvertImagesToBase64(signatureRoot, System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ").htm"));
                                                        if (output_ != null)
                                                        {
                                                            System.IO.File.WriteAllText(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").htm"), ReplaceVmlTags(RemoveVShapesAttribute(RemoveHtmlComments(RemoveWhitespace(output_)))));
                                                        }

                                                        output_ = null;
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                                try
                                                {
                                                    // The TXT and RTF copies each have their own try, so
                                                    // they still run when the HTM part above failed.
                                                    // Each runs only if its local file exists.
                                                    if (System.IO.File.Exists(System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ").txt")))
                                                    {
                                                        if (System.IO.File.Exists(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").txt")))
                                                        {
                                                            System.IO.File.Delete(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").txt"));
                                                        }
                                                        // Copy does not overwrite by default, so the
                                                        // existing cloud copy is deleted first.
                                                        System.IO.File.Copy(System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ").txt"), System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").txt"));

                                                    }
                                                }
                                                catch { }
                                                // Same delete-then-copy order as the TXT, because
                                                // File.Copy without the overwrite argument throws on
                                                // an existing destination.
                                                try
                                                {
                                                    if (System.IO.File.Exists(System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ").rtf")))
                                                    {
                                                        if (System.IO.File.Exists(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").rtf")))
                                                        {
                                                            System.IO.File.Delete(System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").rtf"));
                                                        }
                                                        System.IO.File.Copy(System.IO.Path.Combine(signatureRoot, "eltalor_reply (" + outlookAccountItem + ").rtf"), System.IO.Path.Combine(syncOneDriveFolder, "eltalor_reply (" + outlookAccountItem + ").rtf"));
                                                    }
                                                }
                                                catch { }
                                            }
                                        }
                                        // Depends only on forceoutlooksignaturesynctocloud
                                        // returning 1, and runs even when the folder copy was
                                        // skipped or failed. An exception here is not caught
                                        // locally, so it reaches the outer catch and exits with
                                        // 10011.
                                        if (forceoutlooksignaturesynctocloud() == 1)
                                        {
                                            delCloudSyncRegKeys(outlookAccountItem);
                                        }
                                    }
                                    else
                                    {
                                        // Reached when the hash matched and the old file was not
                                        // stale. Nothing is copied, and the cloud-sync keys are
                                        // left in place.
                                        cLogger.WriteToFileThreadSafe("Reply message Signature hash values have not changed. Level " + procedureLevel + ".", logToFile);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Reached when GetOutlookAccountPrincipals returns an empty list.
                            procedureLevel = 742;
                            cLogger.WriteToFileThreadSafe("No Outlook Classic accounts were identified. Level " + procedureLevel + ".", logToFile);
                            cLogger.WriteToFileThreadSafe("Exiting the Outlook Reply message Signature management engine. Level " + procedureLevel + ".", logToFile);
                            // Environment.Exit does not return, so the log line after the package
                            // loop is not written and 10003 becomes the process exit code.
                            Environment.Exit(10003);
                        }
                    }
                    // Logged once after all packages, with procedureLevel holding the last step
                    // reached.
                    cLogger.WriteToFileThreadSafe("Exiting the Outlook Reply message Signature management engine. Level " + procedureLevel + ".", logToFile);
                }
                else
                {
                    procedureLevel = 744;
                    cLogger.WriteToFileThreadSafe("The package does not contain any Outlook Reply message Signatures. Level " + procedureLevel + ".", logToFile);
                    cLogger.WriteToFileThreadSafe("Exiting the Outlook Reply message Signature management engine. Level " + procedureLevel + ".", logToFile);
                    // An empty package list ends the process with 10002 after the log lines.
                    Environment.Exit(10002);
                }
            }
            catch (Exception ex_)
            {
                // The log shows the last procedureLevel, which locates the failing step.
                cLogger.WriteToFileThreadSafe("Error: The Outlook Reply message Signature processing engine failed. Level " + procedureLevel + ". Error message : " + ex_.Message, logToFile);
                // Ends the process after the log line. The remaining accounts and packages are not
                // processed.
                Environment.Exit(10011);
            }
        }
    }
}
