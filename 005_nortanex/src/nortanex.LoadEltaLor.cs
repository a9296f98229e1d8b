/*
 * Runs one pass of the EltaLor personalization loader for the current user and writes each step to
 * a log file in the temp folder. It first empties the per-user eltalor cache folder and, under
 * three conditions, starts eltalor-set.exe to sync signature placeholders from Active Directory.
 * It then lists the installed package versions and decrypts a per-run copy of the campaigns file.
 * Those campaigns are narrowed by installed version, date window and the user's campaign group
 * into an ordered shortlist, and the default version and the installed versions that no dropped
 * campaign names are added to it. The desktop background, lock screen, Outlook signature,
 * screensaver and Teams background modules each get their own copy of the shortlist, adjusted for
 * the pending reboot version, and each runs on a thread that is joined before the next starts.
 * Finally it may start eltalor-set.exe again to send a beacon and to sync signatures to Exchange
 * Online.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using System.Management;
using System.DirectoryServices;
using System.Windows.Interop;

namespace nortanex
{
    partial class nortanex
    {
        /// <summary>
        /// Takes no input and returns nothing; every result is a side effect on files, the registry
        /// or started processes. It can end the whole process through Environment.Exit when the
        /// cache folder cannot be made. Otherwise it swallows failures, logging most of them
        /// together with the current value of i.
        /// </summary>
        private static void loadeltalor()
        {
            // i is a progress marker, not a counter. Each stage sets it to a fixed number, which
            // is appended to every log line as "Level", passed to Environment.Exit as the exit
            // code and reported by the final catch. The last value set shows where a failure
            // happened. The values do not rise in order through the method: 203 is followed by 37
            // and later by 205.
            int i = 201;   
            
            // The log path is fixed under the temp folder, so every run passes the same file to
            // cLogger.WriteToFileThreadSafe.
            string logToFile = Path.Combine(Path.GetTempPath(), "eltalor-loader.log");
            
            // cacheDir is the per-user eltalor folder under local application data. It is emptied
            // at level 37, created at level 239 when missing, and holds the campaigns copy only
            // between the copy and its decryption.
            string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eltalor");
            // The name joins two random file names with their dots removed around the current
            // local time, from which '/', ':', spaces and '-' are stripped. This makes two runs
            // unlikely to share a name. For example a random name "abcd1234.xyz" becomes
            // "abcd1234xyz". DateTime.ToString follows the current culture, so other separator
            // characters may remain in the middle part.
            string cacheFile = Path.GetRandomFileName().Replace(".", "") + DateTime.Now.ToString().Replace("/", "").Replace(":", "").Replace(" ", "").Replace("-", "") + Path.GetRandomFileName().Replace(".", "") + ".campaigns";
            var cacheFileFullPath = Path.Combine(cacheDir, cacheFile);
            // The source campaigns file is read from the folder the executable runs from, not from
            // the user's profile.
            var campaignfile = AppDomain.CurrentDomain.BaseDirectory;
            i = 203;
            var campaignfileFullPath = Path.Combine(campaignfile, "eltalor.campaigns");

            i = 37;
            // Every file and folder under the per-user eltalor directory is deleted first. This
            // also removes cached copies left by earlier runs that failed before their own
            // cleanup.
            cLogger.WriteToFileThreadSafe("Emptying the EltaLor Appdata directory. Level " + i.ToString() + ".", logToFile);
            //lets delete all existing eltalor pkgs
            try
            {
                // This is the same folder as cacheDir. If it does not exist, GetFiles throws and
                // the empty catch below skips the whole cleanup, since there is nothing to delete.
                var di = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eltalor"));
                foreach (var file in di.GetFiles())
                {
                    cLogger.WriteToFileThreadSafe("Deleting file ==> " + file.FullName + ". Level " + i.ToString() + ".", logToFile);
                    // A file that cannot be deleted, for example one that is still open, is logged
                    // and skipped, so the remaining files are still tried.
                    try { file.Delete(); } catch { cLogger.WriteToFileThreadSafe("Failed to delete file ==> " + file.FullName + ". Level " + i.ToString() + ".", logToFile); }
                }
                foreach (var dir in di.GetDirectories())
                {
                    // Subfolders are deleted recursively with all their contents. Only a failure
                    // is logged for them, whereas files are also logged before their deletion.
                    try { dir.Delete(true); } catch { cLogger.WriteToFileThreadSafe("Failed to delete directory ==> " + dir.FullName + ". Level " + i.ToString() + ".", logToFile); }
                }
            }
            catch { }

            // get the signatures propagated from Active Directory
            if (!issigdisabled())
            {
                // The Active Directory sync is attempted only when the signature module is
                // enabled, the device is domain joined and the AD download setting does not return
                // 1. Each failed test writes its own reason to the log instead.
                if (IsActiveDirectoryDomainJoined())
                {
                    // Only the value 1 disables the download; any other value the call returns, 0
                    // included, lets the sync go ahead.
                    if (isAutoSigPlaceholderDownloadDisabledFromAD() != 1)
                    {
                        cLogger.WriteToFileThreadSafe("Email Signature placeholders will be synched from Active Directory. Level " + i.ToString() + ".", logToFile);
                        try
                        {
                            // eltalor-set.exe must sit next to this executable. If it is absent,
                            // nothing is started and nothing is logged.
                            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eltalor-set.exe")))
                            {
                                Process p = new Process();
                                p.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eltalor-set.exe");
                                p.StartInfo.Arguments = "-source ad";
                                p.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                                p.StartInfo.UseShellExecute = false;
                                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                p.StartInfo.CreateNoWindow = true;
                                // Close follows Start directly and releases the Process object
                                // without waiting. The sync therefore runs alongside the rest of
                                // this method and its exit code is never checked. UseShellExecute
                                // false together with the hidden and no-window settings keeps a
                                // console window from appearing.
                                p.Start();
                                p.Close();
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        cLogger.WriteToFileThreadSafe("Email Signature placeholders will not be synched from Active Directory because the setting is disabled. Level " + i.ToString() + ".", logToFile);
                    }
                }
                else
                {
                    cLogger.WriteToFileThreadSafe("Email Signature placeholders will not be synched from Active Directory because the device is not domain joined. Level " + i.ToString() + ".", logToFile);
                }
            }
            else
            {
                cLogger.WriteToFileThreadSafe("Email Signature placeholders will not be synched from Active Directory because the EltaLor Signature module is disabled. Level " + i.ToString() + ".", logToFile);
            }

            // The outer try catches only what escapes the inner catch, such as a failure while
            // writing the error line itself, and discards it.
            try
            {
            try
            {
                i = 205;
                cLogger.WriteToFileThreadSafe("Secure Personalization package loader has been initiated. Level " + i.ToString() + ".", logToFile);
                List<Version> installedEltaLorVersion = new List<Version>();

                //get all versions of the eltalor installs
                i = 210;
                // The list is de-duplicated so the Contains tests and the count logged at level
                // 225 see each version once. Version compares by major, minor, build and revision,
                // so 10.0 sorts above 9.5 in this newest-first order.
                installedEltaLorVersion = getEltaLorversion();
                installedEltaLorVersion = installedEltaLorVersion.Distinct().ToList();
                installedEltaLorVersion = installedEltaLorVersion.OrderByDescending(x => x).ToList();

                //get all versions of corrupted eltalor installs
                i = 215;
                // Corrupt versions are only counted and logged. pkgversioncount is reused below
                // for the functional count, and this list plays no other part in selection.
                int pkgversioncount = getCorruptEltaLorversion().Distinct().ToList().Count;
                cLogger.WriteToFileThreadSafe(pkgversioncount + " Corrupted Personalization packages were identified. Level " + i.ToString() + ".", logToFile);

                //lets continue to process if we find some pkgs
                i = 225;
                // With no installed package, the campaign selection and every module after it are
                // skipped, including the signature file cleanup, the beacon and the Exchange sync.
                // Only the level 720 message is written.
                if (installedEltaLorVersion.Count >= 1)
                {
                    
                    pkgversioncount = installedEltaLorVersion.Count;
                    cLogger.WriteToFileThreadSafe(pkgversioncount + " functional Personalization packages are installed on this device. Level " + i.ToString() + ".", logToFile);
                    //Before we start lets check the folder if it is exists or not
                    i = 235;
                    // The folder may be missing because the cleanup above does not create it, and
                    // the campaigns copy at level 251 needs it to exist.
                    if (!Directory.Exists(cacheDir))
                    {
                        i = 237;
                        cLogger.WriteToFileThreadSafe("EltaLor LOCAL APPDATA folder does not exist. Level " + i.ToString() + ".", logToFile);
                        try
                        {
                            i = 239;
                            cLogger.WriteToFileThreadSafe("Creating new directory in LOCAL APPDATA folder. Level " + i.ToString() + ".", logToFile);
                            Directory.CreateDirectory(cacheDir);        //we will later copy the campaigns file into this new eltalor directory
                        }
                        catch
                        {
                            i = 243;
                            cLogger.WriteToFileThreadSafe("Failed to create EltaLor directory in LOCAL APPDATA folder. Level " + i.ToString() + ".", logToFile);
                            // The defaults are restored first and the process then exits with code
                            // 243. Environment.Exit ends the process, so no surrounding catch
                            // block and no later step runs.
                            gobacktodefaults();
                            Environment.Exit(i);
                        }
                    }

                    i = 247;
                    // The folder is tested again after the optional creation. If it is still
                    // absent, the defaults are restored and the process exits with code 263.
                    if (Directory.Exists(cacheDir))
                    {
                        i = 248;
                        // Without a campaigns file in the program folder, the run goes on but has
                        // no campaign selection.
                        if (File.Exists(campaignfileFullPath))
                        {
                            i = 249;
                            cLogger.WriteToFileThreadSafe("EltaLor campaigns file available. Starting the process to read the file. Level " + i.ToString() + ".", logToFile);
                            //To make sure that an existing campaigns file does not exist in the local appdata eltalor folder
                            try
                            {
                                // cacheFileFullPath contains random parts, so a leftover file with
                                // the same name is unlikely. A failed delete is ignored because
                                // the copy below is called with overwrite set to true anyway.
                                if (File.Exists(cacheFileFullPath))
                                {
                                    File.Delete(cacheFileFullPath);
                                }
                            }
                            catch { }

                            i = 251;
                            try
                            {
                                // The copy, not the program-folder file, is what gets decrypted,
                                // so the decryption reads a per-run file in the user's own folder.
                                File.Copy(campaignfileFullPath, cacheFileFullPath, true);
                            }
                            catch
                            {
                                // A failed copy is only a warning. Without the copy, the
                                // File.Exists test at level 267 fails and no campaigns are read.
                                // Selection then continues with the default and fallback versions,
                                // and every installed version counts as a fallback.
                                i = 253;
                                //not a big deal any way. Need to check if have enough rights to create a file
                                cLogger.WriteToFileThreadSafe("Warning. Could not copy the Campaigns file to the EltaLor LOCAL APPDATA folder. Level " + i.ToString() + ".", logToFile);
                            }
                        }
                        else
                        {
                            // With no campaigns file the copy is never made. This leads to the
                            // level 403 message below and the same selection from fallbacks only.
                            i = 256;
                            cLogger.WriteToFileThreadSafe("Could not find the Campaigns file on this device. Level " + i.ToString() + ".", logToFile);

                        }
                    }
                    else
                    {
                        i = 263;
                        cLogger.WriteToFileThreadSafe("Failed to create EltaLor directory in LOCAL APPDATA folder. Level " + i.ToString() + ".", logToFile);
                        gobacktodefaults();
                        Environment.Exit(i); //no need to continue do shortlist 
                    }
                    
                    //Lets get campaigns if any
                    var eltalorCampaigns = new List<Tuple<Version, string, string, int, int, string, int>>();    //Item1=pkgversion, Item2=CampaignStartTime, Item3=CampaignEndTime, Item4=CampaignPriority, Item5=CampaignGroupID, Item6=CampaignGroupName, Item7=CampaignNumber
                    // These are the stages of the campaign filter. installedCampaigns holds
                    // campaigns whose package is installed. scheduledCampaigns keeps those in their
                    // date window. groupCampaigns keeps those in the user's group. sortedCampaigns
                    // is groupCampaigns sorted.
                    var installedCampaigns = new List<Tuple<Version, string, string, int, int, string, int>>();
                    var scheduledCampaigns = new List<Tuple<Version, string, string, int, int, string, int>>();
                    var groupCampaigns = new List<Tuple<Version, string, string, int, int, string, int>>();
                    // unscheduledCampaignVersions and otherGroupCampaignVersions collect the
                    // versions of installed campaigns that the date test and the group test
                    // dropped. Their union is removed from the fallback list at level 350.
                    var unscheduledCampaignVersions = new List<Version>();
                    var sortedCampaigns = new List<Tuple<Version, string, string, int, int, string, int>>();
                    var otherGroupCampaignVersions = new List<Version>();
                    // shortlistedCampaigns holds the final ordered campaign tuples, and
                    // shortlistedVersions holds their versions plus the default version.
                    // fallbackVersions holds installed versions that no filtered-out campaign
                    // names.
                    var shortlistedCampaigns = new List<Tuple<Version, string, string, int, int, string, int>>();
                    var shortlistedVersions = new List<Version>();
                    var fallbackVersions = new List<Version>();
                    // deCampText stays empty when no copy exists, which is why the decryption and
                    // all parsing sit inside the File.Exists test.
                    string deCampText = "";
                    //get EltaLor Campaigns
                    i = 267;
                    if (File.Exists(cacheFileFullPath))
                    {
                        i = 275;
                        // Once Decrypt256Campaign returns, the copy is deleted straight away, so
                        // the encrypted data lies in the cache folder only between the copy and
                        // this call. A failed delete is ignored. If the decryption itself throws,
                        // control jumps to the final catch instead.
                        deCampText = Decrypt256Campaign(cacheFileFullPath);
                        try { File.Delete(cacheFileFullPath); } catch { }
                        // Text that is empty or only whitespace counts as unreadable. It skips all
                        // campaign filtering and ends with the level 398 message.
                        if (deCampText.Trim() != "")
                        {
                            i = 277;
                            //lets determine if the user has a eltalor campaign group set
                            int AssignedCampaignGroup = 0;
                            try
                            {
                                i = 279;
                                // The group ID is read from HKCU Control Panel\Desktop. A missing
                                // key makes key1 null and the GetValue call throw. A missing value
                                // leaves the group at 0. A non-numeric value makes Convert.ToInt32
                                // throw. Each throw is caught and sets the group to 0.
                                Microsoft.Win32.RegistryKey key1 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
                                if (key1.GetValue("eltalorcampaigngroupid") != null)
                                {
                                    i = 280;
                                    // Whitespace around the value is trimmed before conversion, so
                                    // " 12 " reads as group 12.
                                    AssignedCampaignGroup = Convert.ToInt32(key1.GetValue("eltalorcampaigngroupid").ToString().Trim());
                                }
                                key1.Close();
                            }
                            catch { AssignedCampaignGroup = 0; }

                            i = 281;
                            // Group 0 stands for no assigned group, but it still takes part in the
                            // group test at level 321. Campaigns whose group ID is 0 therefore
                            // match a user without a group.
                            if (AssignedCampaignGroup == 0)
                            {
                                cLogger.WriteToFileThreadSafe("The user has no assigned EltaLor campaign group. Level " + i.ToString() + ".", logToFile);
                            }
                            else
                            {
                                cLogger.WriteToFileThreadSafe("The user is assigned a EltaLor campaign group " + AssignedCampaignGroup + ". Level " + i.ToString() + ".", logToFile);
                            }

                            i = 282;

                            //process the campaigns
                            var loadXMLInstance = new loadXML();
                            // The version attribute is read from the trimmed text and is only
                            // logged. An empty result produces a warning and does not stop
                            // campaign parsing.
                            var campaignFileVersion = loadXMLInstance.getTopLevelCampaignAttribs(deCampText.Trim());
                            if (!campaignFileVersion.Equals(""))
                            {
                                cLogger.WriteToFileThreadSafe("The Campaign file has its version number set as \"" + campaignFileVersion + "\". Level " + i.ToString() + ".", logToFile);
                            }
                            else
                            {
                                cLogger.WriteToFileThreadSafe("Warning. Could not read the Campaign file's version number. Level " + i.ToString() + ".", logToFile);
                            }

                            i = 294;
                            // Distinct on these tuples compares all seven items. Only campaigns
                            // identical in every field collapse, so two campaigns that share a
                            // package version but differ in number or dates both remain.
                            eltalorCampaigns = loadXMLInstance.getCampaigns(deCampText);

                            // we need to check the duplications in the eltalorCampaigns list
                            eltalorCampaigns = eltalorCampaigns.Distinct().ToList();

                            i = 297;   
                            cLogger.WriteToFileThreadSafe("Starting to read from the Campaigns file. Level " + i.ToString() + ".", logToFile);
                            // An empty parse result skips all three filtering stages and leaves
                            // sortedCampaigns empty; only the level 393 message is written.
                            if (eltalorCampaigns.Count > 0)
                            {
                                i = 298;
                                cLogger.WriteToFileThreadSafe(eltalorCampaigns.Count + " Campaigns were read from the Campaigns file. Level " + i.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("The following packages were referenced in the campaign file. Level " + i.ToString() + ".", logToFile);
                                foreach (var campaign in eltalorCampaigns)
                                {
                                    cLogger.WriteToFileThreadSafe(campaign.Item1 + " | " + campaign.Item2 + " | " + campaign.Item3 + " | " + campaign.Item4 + " | " + campaign.Item5 + " | " + campaign.Item6 + " | " + campaign.Item7 + "|", logToFile);
                                }

                                cLogger.WriteToFileThreadSafe("Shortlisting process 1 just started. Level " + i.ToString() + ".", logToFile);
                                i = 301;
                                // Process 1 keeps campaigns whose package version is installed.
                                // Campaigns for packages that are not installed are dropped
                                // without being added to either exclusion list, so they never
                                // affect the fallback versions.
                                foreach (var campaignEnLst in eltalorCampaigns)
                                {
                                    // Version uses value equality, so a campaign naming 2.0
                                    // matches an installed 2.0. However, 2.0 and 2.0.0 are
                                    // different versions, because an unset build number is not
                                    // equal to 0.
                                    if (installedEltaLorVersion.Contains(campaignEnLst.Item1))
                                    {
                                        cLogger.WriteToFileThreadSafe("EltaLor Personalization package version " + campaignEnLst.Item1 + " associated with Campaign number " + campaignEnLst.Item7 + " is installed locally on this device. Level " + i.ToString() + ".", logToFile);
                                        installedCampaigns.Add(campaignEnLst);
                                    }
                                    else
                                    {
                                        cLogger.WriteToFileThreadSafe("EltaLor Personalization package version " + campaignEnLst.Item1 + " associated with Campaign number " + campaignEnLst.Item7 + " is not installed locally on this device. Level " + i.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("The above campaign will be ignored. Level " + i.ToString() + ".", logToFile);
                                    }
                                }

                                i = 302;
                                installedCampaigns = installedCampaigns.Distinct().ToList();
                                
                                i = 310;
                                // With no installed campaign, the date and group stages are
                                // skipped and groupCampaigns stays empty.
                                if (installedCampaigns.Count > 0)
                                {
                                    cLogger.WriteToFileThreadSafe("The following packages were shortlisted (Process 1). Level " + i.ToString() + ".", logToFile);
                                    foreach (var campaignEnLst in installedCampaigns)
                                    {
                                        cLogger.WriteToFileThreadSafe(campaignEnLst.Item1 + " | " + campaignEnLst.Item2 + " | " + campaignEnLst.Item3 + " | " + campaignEnLst.Item4 + " | " + campaignEnLst.Item5 + " | " + campaignEnLst.Item6 + " | " + campaignEnLst.Item7 + "|", logToFile);
                                    }

                                    cLogger.WriteToFileThreadSafe("Shortlisting process 2 just started. Level " + i.ToString() + ".", logToFile);
                                    foreach (var campaignEnLst in installedCampaigns)
                                    {
                                        i = 312;
                                        // Process 2 keeps a campaign while the current local time
                                        // is at or after its start and before the day after its
                                        // end. DateTime.Parse of a bare date gives midnight, so
                                        // adding one day makes the end date inclusive: a campaign
                                        // ending on a given day stays active until midnight at the
                                        // end of that day. Parsing follows the current culture. A
                                        // value that cannot be parsed throws into the final catch,
                                        // which stops every module for this run.
                                        if (DateTime.Now >= DateTime.Parse(campaignEnLst.Item2) && DateTime.Now < DateTime.Parse(campaignEnLst.Item3).AddDays(1))
                                        {
                                            i = 313;
                                            cLogger.WriteToFileThreadSafe("EltaLor Personalization package version " + campaignEnLst.Item1 + " associated with Campaign number " + campaignEnLst.Item7 + " has a campaign schedule. Start date : " + campaignEnLst.Item2 + ", End date : " + campaignEnLst.Item3 + ". Level " + i.ToString() + ".", logToFile);
                                            // A campaign inside its window moves on to the group
                                            // test, and its version is not put on any exclusion
                                            // list.
                                            scheduledCampaigns.Add(campaignEnLst);
                                        }
                                        else
                                        {
                                            // A version recorded here is kept out of the fallback
                                            // list. It can still be shortlisted through another
                                            // campaign for the same version that is inside its
                                            // window, or as the default version.
                                            unscheduledCampaignVersions.Add(campaignEnLst.Item1);  //we are adding this version to the non campaign version list
                                            cLogger.WriteToFileThreadSafe("EltaLor Personalization package version " + campaignEnLst.Item1 + " associated with Campaign number " + campaignEnLst.Item7 + " has no campaign schedule. Level " + i.ToString() + ".", logToFile);
                                        }
                                    }

                                    // we need to check the duplications in the  unscheduledCampaignVersions list
                                    unscheduledCampaignVersions = unscheduledCampaignVersions.Distinct().ToList();

                                    // we need to check the duplications in the scheduledCampaigns list
                                    scheduledCampaigns = scheduledCampaigns.Distinct().ToList();

                                    i = 320;
                                    // With no campaign inside its window, the group stage is
                                    // skipped.
                                    if (scheduledCampaigns.Count > 0)
                                    {
                                        cLogger.WriteToFileThreadSafe("The following packages were shortlisted (Process 2). Level " + i.ToString() + ".", logToFile);
                                        foreach (var campaignEnLst in scheduledCampaigns)
                                        {
                                            cLogger.WriteToFileThreadSafe(campaignEnLst.Item1 + " | " + campaignEnLst.Item2 + " | " + campaignEnLst.Item3 + " | " + campaignEnLst.Item4 + " | " + campaignEnLst.Item5 + " | " + campaignEnLst.Item6 + " | " + campaignEnLst.Item7 + "|", logToFile);
                                        }

                                        cLogger.WriteToFileThreadSafe("Shortlisting process 3 just started. Level " + i.ToString() + ".", logToFile);
                                        foreach (var campaignEnLst in scheduledCampaigns)
                                        {
                                            i = 321;
                                            // Process 3 keeps campaigns whose group ID equals the
                                            // user's group exactly; this test has no wildcard
                                            // group.
                                            if (AssignedCampaignGroup == campaignEnLst.Item5)
                                            {
                                                //this campaign applies to this campaign group
                                                i = 322;
                                                cLogger.WriteToFileThreadSafe("EltaLor Personalization package version " + campaignEnLst.Item1 + " associated with Campaign number " + campaignEnLst.Item7 + " has the current users campaign group " + campaignEnLst.Item5 + " associated with it. Level " + i.ToString() + ".", logToFile);
                                                groupCampaigns.Add(campaignEnLst);
                                            }
                                            else
                                            {
                                                // Versions of campaigns aimed at other groups are
                                                // excluded from the fallback list in the same way as
                                                // versions outside their window.
                                                otherGroupCampaignVersions.Add(campaignEnLst.Item1);    //We are adding this version to the campaign version not applicable to the current users
                                                cLogger.WriteToFileThreadSafe("EltaLor Personalization package version " + campaignEnLst.Item1 + " associated with Campaign number " + campaignEnLst.Item7 + " does not have the current users campaign group " + campaignEnLst.Item5 + " associated with it. Level " + i.ToString() + ".", logToFile);
                                            }
                                        }

                                        // we need to check the duplications in the  otherGroupCampaignVersions list
                                        otherGroupCampaignVersions = otherGroupCampaignVersions.Distinct().ToList();

                                        // we need to check the duplications in the groupCampaigns list
                                        groupCampaigns = groupCampaigns.Distinct().ToList();
                                    }
                                    else
                                    {
                                        // Reaching this point leaves groupCampaigns empty, so only
                                        // the default and fallback versions can be shortlisted.
                                        cLogger.WriteToFileThreadSafe("No EltaLor Personalization package versions have an active campaign associated with it. Level " + i.ToString() + ".", logToFile);
                                    }
                                }
                                else
                                {
                                    cLogger.WriteToFileThreadSafe("EltaLor Personalization package versions listed in the Campaigns file are not installed locally on this computer. Level " + i.ToString() + ".", logToFile);
                                }

                                //we need to go for the priority issue now but it needs to be done in the shortlisted ones only
                                i = 333;
                                // Sorting runs only on campaigns that passed all three stages;
                                // otherwise sortedCampaigns keeps its empty initial list.
                                if (groupCampaigns.Count > 0)
                                {
                                    cLogger.WriteToFileThreadSafe("The following packages were shortlisted (Process 3). Level " + i.ToString() + ".", logToFile);
                                    foreach (var campaignEnLst in groupCampaigns)
                                    {
                                        cLogger.WriteToFileThreadSafe(campaignEnLst.Item1 + " | " + campaignEnLst.Item2 + " | " + campaignEnLst.Item3 + " | " + campaignEnLst.Item4 + " | " + campaignEnLst.Item5 + " | " + campaignEnLst.Item6 + " | " + campaignEnLst.Item7 + "|", logToFile);
                                    }
                                    i = 335;
                                    cLogger.WriteToFileThreadSafe(groupCampaigns.Count + " campaign(s) have been shortlisted. Campaign will be sorted based on Priority and they by Package Version. Level " + i.ToString() + ".", logToFile);
                                    // Campaigns are ordered by priority ascending, so a lower
                                    // number comes first, and within equal priority by version,
                                    // newest first. For example (2.0, priority 1), (3.0, priority
                                    // 2) and (1.5, priority 1) give the order 2.0, 1.5, 3.0.
                                    sortedCampaigns = groupCampaigns.OrderBy(o => o.Item4).ThenByDescending(o => o.Item1).ToList();
                                }
                                
                                i = 345;
                                cLogger.WriteToFileThreadSafe("The following packages were shortlisted (Process 4). Level " + i.ToString() + ".", logToFile);
                                // shortlistedCampaigns becomes an item-by-item copy of
                                // sortedCampaigns in the same order; when nothing was sorted, it
                                // stays empty.
                                foreach (var campaignEnLst in sortedCampaigns)
                                {
                                    i = 346;
                                    cLogger.WriteToFileThreadSafe("Package version " + campaignEnLst.Item1 + ". Level " + i.ToString() + ".", logToFile);
                                    shortlistedCampaigns.Add(campaignEnLst); //here we are adding to the bg shortlisted item
                                }

                            }
                            else
                            {
                                cLogger.WriteToFileThreadSafe("No campaigns were found in the Campaigns file. Level " + i.ToString() + ".", logToFile);
                            }
                        }
                        else
                        {
                            cLogger.WriteToFileThreadSafe("Could not be read the Campaigns file. Level " + i.ToString() + ".", logToFile);
                        }
                    }
                    else
                    {
                        cLogger.WriteToFileThreadSafe("Campaigns file not found in the EltaLor directory in the LOCAL APPDATA folder. Level " + i.ToString() + ".", logToFile);
                    }

                    //We are now going to check if pkg was set and if we should select the pkgversion for a default
                    i = 347;
                    // When no campaign was shortlisted, shortlistedVersions stays empty here, and only the
                    // default and fallback versions can fill it.
                    if (sortedCampaigns.Count > 0)
                    {
                        // Only the versions are kept. Two campaigns for the same version put that
                        // version in twice here; the Union at level 350 later removes the repeat
                        // and keeps its first position.
                        shortlistedVersions = shortlistedCampaigns.Select(x => x.Item1).ToList();
                    }

                    //Now let's check if we have a version without campaign but asked to update everyone
                    cLogger.WriteToFileThreadSafe("Checking if default package version is set. Level " + i.ToString() + ".", logToFile);
                    // A result equal to 0.0 is treated as "not set". Version overloads != to
                    // compare values, so the test against a fresh Version object works.
                    Version pkgdefaultversion = defaultPKGVersion();
                    i = 348;
                    if (pkgdefaultversion != new Version("0.0"))
                    {
                        cLogger.WriteToFileThreadSafe("Default package version is set as \"" + pkgdefaultversion + "\". Level " + i.ToString() + ".", logToFile);
                        // A default version that is not installed is ignored rather than
                        // shortlisted.
                        if (installedEltaLorVersion.Contains(pkgdefaultversion))
                        {
                            cLogger.WriteToFileThreadSafe("EltaLor default package version available locally. Level " + i.ToString() + ".", logToFile);
                            // The default goes after the campaign versions, so a campaign choice
                            // stays ahead of it. It is not added again if a campaign already chose
                            // it.
                            if (!shortlistedVersions.Contains(pkgdefaultversion))
                            {
                                shortlistedVersions.Add(pkgdefaultversion);
                                cLogger.WriteToFileThreadSafe("EltaLor default package version has been added to the shortlist. Level " + i.ToString() + ".", logToFile);
                            }
                            else
                            {
                                cLogger.WriteToFileThreadSafe("EltaLor default package version already found in shortlist. Level " + i.ToString() + ".", logToFile);
                            }

                        }
                        else
                        {
                            cLogger.WriteToFileThreadSafe("EltaLor default package version is not intalled locally. Default package version will be ignored. Level " + i.ToString() + ".", logToFile);
                        }
                    }
                    else
                    {
                        cLogger.WriteToFileThreadSafe("Default package version is not set. Level " + i.ToString() + ".", logToFile);
                    }

                    //Let's display all the versions we have picked up so far
                    i = 349;
                    cLogger.WriteToFileThreadSafe("The following package versions have been shortlisted ==> Campaign selection (if any) + Default version (if any) . Level " + i.ToString() + ".", logToFile);
                    foreach (var pkg in shortlistedVersions)
                    {
                        cLogger.WriteToFileThreadSafe("Package version " + pkg + ". Level " + i.ToString() + ".", logToFile);
                    }

                    i = 350;
                    // The excluded versions are those of installed campaigns dropped by the date
                    // or group test. This exclusion applies only to the fallback list, so an
                    // excluded version that a campaign or the default already shortlisted stays
                    // shortlisted.
                    var excludedVersions = unscheduledCampaignVersions.Union(otherGroupCampaignVersions).ToList();
                    // fallbackVersions keeps the installed versions that no dropped campaign names
                    // and is then sorted newest first. The Union below appends those not yet
                    // shortlisted and keeps first occurrences, so the final order is campaign
                    // versions by priority, then the default, then the remaining fallbacks. For
                    // example, with 3.0, 2.0 and 1.0 installed, a matching campaign for 3.0 and an
                    // expired one for 2.0, the excluded list is {2.0}, the fallback list is [3.0,
                    // 1.0] and the shortlist becomes [3.0, 1.0].
                    fallbackVersions = installedEltaLorVersion.Except(excludedVersions).ToList();
                    //Now we need to order descending
                    fallbackVersions = fallbackVersions.OrderByDescending(x => x).ToList();

                    //Now lets add this to the shortlistedVersions
                    shortlistedVersions = shortlistedVersions.Union(fallbackVersions).ToList();
                    // The shortlist is empty only when every installed version was excluded and
                    // neither a campaign nor the default added one. In that case every module
                    // below is skipped, including the signature file cleanup, the beacon and the
                    // Exchange sync, and only the level 700 message is written.
                    if (shortlistedVersions.Count >= 1)
                    {
                        i = 351;
                        cLogger.WriteToFileThreadSafe("The following package versions have been shortlisted ==> Campaign selection (if any) + Default version (if any)  + Locally installed pakage versions (without campaign inclusions, campaign exclusions and default package). Level " + i.ToString() + ".", logToFile);
                        foreach (var pkg in shortlistedVersions)
                        {
                            cLogger.WriteToFileThreadSafe("Package version " + pkg + " has been shortlisted. Level " + i.ToString() + ".", logToFile);
                        }

                        //we can shimmy with our window wallpaper and lock screen wallpaper
                        if (!isbgdisabled())
                        {

                            // EltaLor Background Service

                            //eltalor background
                            //Lets trigger
                            cLogger.WriteToFileThreadSafe("EltaLor Desktop background module has been initialized. Level " + i.ToString() + ".", logToFile);
                            // When the check reports a policy that could block a wallpaper change,
                            // the loader does not set its own wallpaper and restores the default
                            // background instead.
                            if (!GPBGConflictExist(logToFile))
                            {
                                //Setting requirement to pull the non compressed BMP file
                                try
                                {
                                    // OpenSubKey returns null when the key does not exist, and
                                    // that skips both settings. Any other failure while opening or
                                    // writing is swallowed.
                                    RegistryKey Key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                                    if (Key != null)
                                    {
                                        // JPEGImportQuality 100 has Windows import a JPEG
                                        // wallpaper at full quality instead of recompressing it.
                                        // AutoColorization 0 stops Windows from deriving the
                                        // accent colour from the wallpaper. Both are written as
                                        // DWORDs.
                                        Key.SetValue("JPEGImportQuality", 100, RegistryValueKind.DWord);
                                        Key.SetValue("AutoColorization", 0, RegistryValueKind.DWord);
                                        Key.Close();
                                    }
                                }
                                catch { }

                                // Each module works on its own copy of the shortlist. Moving the
                                // pending reboot version here does not change the order that the
                                // lock screen, signature, screensaver or Teams modules see.
                                var BGOnlyPkgVersionList = shortlistedVersions.ToList();

                                // we need to check if the pending reboot property is set
                                i = 352;
                                cLogger.WriteToFileThreadSafe("Checking if pending reboot messaging package version is set and installed. Level " + i.ToString() + ".", logToFile);
                                // A result equal to 0.0 means no pending reboot package is set,
                                // the same convention as for the default version.
                                Version pendingRebootVersion = pendingRebootPKGVersion(); //pending reboot package version
                                if (pendingRebootVersion != new Version("0.0"))
                                {
                                    i = 353;
                                    cLogger.WriteToFileThreadSafe("Pending reboot messaging package version is set as \"" + pendingRebootVersion + "\". Level " + i.ToString() + ".", logToFile);
                                    //bring it to first in the array if it is in the shortlisted list
                                    if (BGOnlyPkgVersionList.Contains(pendingRebootVersion))
                                    {
                                        // The pending reboot package is always taken out, and it
                                        // returns at index 0 only while a reboot is pending. For
                                        // example, [3.0, 2.0, 1.0] with 2.0 as the reboot version
                                        // becomes [3.0, 1.0] normally and [2.0, 3.0, 1.0] while a
                                        // reboot is pending. A version that was not shortlisted is
                                        // never added.
                                        BGOnlyPkgVersionList.Remove(pendingRebootVersion);
                                        cLogger.WriteToFileThreadSafe("Pending reboot messaging package version removed from shortlist. Level " + i.ToString() + ".", logToFile);
                                        // isPendingReboot is called only when the reboot version
                                        // is on the shortlist.
                                        if (isPendingReboot())
                                        {
                                            cLogger.WriteToFileThreadSafe("Pending reboot flag is set. Level " + i.ToString() + ".", logToFile);
                                            BGOnlyPkgVersionList.Insert(0, pendingRebootVersion);
                                            cLogger.WriteToFileThreadSafe("Pending reboot messaging package version reinserted at the top of the shortlist. Level " + i.ToString() + ".", logToFile);
                                        }
                                    }
                                    else
                                    {
                                        cLogger.WriteToFileThreadSafe("Pending reboot messaging package version \"" + pendingRebootVersion + "\" not found in the shortlist. Level " + i.ToString() + ".", logToFile);
                                        //means it is not in the shortlisted package to select from for backgrounds
                                    }
                                }
                                else
                                {
                                    cLogger.WriteToFileThreadSafe("Pending reboot messaging package version is not set. Level " + i.ToString() + ".", logToFile);
                                }

                                //random bg will be selected
                                /******************************
                                 * 
                                 * BG ENGINE WILL START HERE
                                 * 
                                 ******************************/
                                Thread wpbg = new Thread(() => LaunchEltaLorBG(BGOnlyPkgVersionList, logToFile ));
                                // The module runs on a new thread, and Join blocks until it ends,
                                // so the modules still run one after another. The lambda captures
                                // BGOnlyPkgVersionList, so that list must not be changed while the
                                // thread runs. An exception thrown inside the thread is not caught
                                // by this method's try blocks.
                                wpbg.Start();
                                wpbg.Join(); //wait until the thread has finished before continuing to launch the next job

                            }
                            else
                            {
                                // The default background is restored here only when a conflicting
                                // policy was reported; the disabled-module branch below restores
                                // it as well.
                                cLogger.WriteToFileThreadSafe("One or more Group Policies or Intune Policies exist that might prevent the change of the desktop background. Level " + i.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Loading Windows default background if EltaLor background is currently set. Level " + i.ToString() + ".", logToFile);
                                //lets reset windows defaults
                                goBackToBGDefaults();
                            }
                        }
                        else
                        {
                            cLogger.WriteToFileThreadSafe("EltaLor Desktop background module is disabled. Level " + i.ToString() + ".", logToFile);
                            cLogger.WriteToFileThreadSafe("Loading Windows default background if EltaLor background is currently set. Level " + i.ToString() + ".", logToFile);
                            //lets reset windows defaults
                            goBackToBGDefaults();
                        }

                        i = 360;
                        //lock screen eltalor background
                        if (!islsdisabled())
                        {
                            //Lets trigger
                            
                            cLogger.WriteToFileThreadSafe("EltaLor Lock Screen module has been initialized. Level " + i.ToString() + ".", logToFile);

                            // The lock screen gets its own copy and the same pending reboot
                            // handling as the desktop background, so its order is independent of
                            // the background's.
                            var LSOnlyPkgVersionList = shortlistedVersions.ToList();

                            // we need to check if the pending reboot property is set
                            i = 362;
                            cLogger.WriteToFileThreadSafe("Checking if pending reboot messaging package version is set and installed. Level " + i.ToString() + ".", logToFile);
                            // pendingRebootPKGVersion is called again for each module rather than
                            // reused from the background step.
                            Version pendingRebootVersion = pendingRebootPKGVersion(); //pending reboot package version
                            if (pendingRebootVersion != new Version("0.0"))
                            {
                                i = 363;
                                cLogger.WriteToFileThreadSafe("Pending reboot messaging package version is set as \"" + pendingRebootVersion + "\". Level " + i.ToString() + ".", logToFile);
                                //bring it to first in the array if it is in the shortlisted list
                                if (LSOnlyPkgVersionList.Contains(pendingRebootVersion))
                                {
                                    LSOnlyPkgVersionList.Remove(pendingRebootVersion);
                                    cLogger.WriteToFileThreadSafe("Pending reboot messaging package version removed from shortlist. Level " + i.ToString() + ".", logToFile);
                                    if (isPendingReboot())
                                    {
                                        cLogger.WriteToFileThreadSafe("Pending reboot flag is set. Level " + i.ToString() + ".", logToFile);
                                        LSOnlyPkgVersionList.Insert(0, pendingRebootVersion);       // Putting the version back to the top of the list.
                                        cLogger.WriteToFileThreadSafe("Pending reboot messaging package version reinserted at the top of the shortlist. Level " + i.ToString() + ".", logToFile);
                                    }
                                }
                                else
                                {
                                    cLogger.WriteToFileThreadSafe("Pending reboot messaging package version \"" + pendingRebootVersion + "\" not found in the shortlist. Level " + i.ToString() + ".", logToFile);
                                    //means it is not in the shortlisted package to select from for backgrounds
                                }
                            }
                            else
                            {
                                cLogger.WriteToFileThreadSafe("Pending reboot messaging package version is not set. Level " + i.ToString() + ".", logToFile);
                            }

                            //random ls will be selected
                            /*******************************
                             * 
                             * LS ENGINE WILL START HERE
                             * 
                             ******************************/
                            Thread wpls = new Thread(() => LaunchEltaLorLS(LSOnlyPkgVersionList, logToFile));
                            // This starts only after the background thread has been joined, so the
                            // background and lock screen work never overlap.
                            wpls.Start();
                            wpls.Join(); //wait until the thread has finished before continuing to launch the next job

                        }
                        else
                        {
                            cLogger.WriteToFileThreadSafe("EltaLor lock screen module is disabled. Level " + i.ToString() + ".", logToFile);
                            // With the module disabled, goBackToLSDefaults is called on every run.
                            goBackToLSDefaults();
                        }

                        // Files in the user's Outlook Signatures folder older than 30 days are
                        // removed; 30 * 24 * 60 * 60 is 2,592,000, the number of seconds in 30
                        // days. This runs whether or not the signature module is enabled.
                        i = 445;
                        //lets make sure we clear all signature log files older than 30 days
                        DeleteOldFilesAndFoldersFromSignatureFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures"), 30 * 24 * 60 * 60);

                        // This call runs before the signature modules. doesExisteltaloreofnsc is
                        // tested after them, at the Exchange Online step, and the same call is
                        // repeated there once that sync has been started.
                        deleltaloreofnsc();       //delete this for the user to renew

                        // noSignatureApplied is set when the module is disabled or no account is
                        // found. It drives the removal of leftover signature registry entries and
                        // data after this block.
                        bool noSignatureApplied = false;
                        i = 447;
                        if (!issigdisabled())
                        {
                            //Lets trigger
                            i = 449;
                            cLogger.WriteToFileThreadSafe("EltaLor Outlook Signature module has been initialized. Level " + i.ToString() + ".", logToFile);

                            // Unlike the background, lock screen and screensaver lists, the
                            // signature list drops the pending reboot version and never puts it
                            // back, even while a reboot is pending.
                            var SIGOnlyPkgVersionList = shortlistedVersions.ToList();

                            // we need to check if the pending reboot property is set
                            i = 6340;
                            cLogger.WriteToFileThreadSafe("A pending reboot package does not apply to the Outlook Signature module but if set it will be excluded. Level " + i.ToString() + ".", logToFile);
                            cLogger.WriteToFileThreadSafe("Checking if pending reboot messaging package version is set and installed. Level " + i.ToString() + ".", logToFile);
                            Version pendingRebootVersion = pendingRebootPKGVersion(); //pending reboot package version
                            if (pendingRebootVersion != new Version("0.0"))
                            {
                                i = 6342;
                                cLogger.WriteToFileThreadSafe("Pending reboot messaging package version is set as \"" + pendingRebootVersion + "\". Level " + i.ToString() + ".", logToFile);
                                //remove it from the array
                                if (SIGOnlyPkgVersionList.Contains(pendingRebootVersion))
                                {
                                    // Remove takes out only the first match, but the shortlist is
                                    // already distinct after the Union, so one call is enough.
                                    SIGOnlyPkgVersionList.Remove(pendingRebootVersion);
                                    cLogger.WriteToFileThreadSafe("Pending reboot messaging package version removed from shortlist. Level " + i.ToString() + ".", logToFile);
                                }
                                else
                                {
                                    cLogger.WriteToFileThreadSafe("Pending reboot messaging package version \"" + pendingRebootVersion + "\" not found in the shortlist. Level " + i.ToString() + ".", logToFile);
                                }
                            }
                            else
                            {
                                cLogger.WriteToFileThreadSafe("Pending reboot messaging package version is not set. Level " + i.ToString() + ".", logToFile);
                            }

                            //lets check how many accounts we have in outlook
                            cLogger.WriteToFileThreadSafe("Preparing Outlook account/profile list.", logToFile);
                            // sigOutlookAccountsCount is the de-duplicated number of Outlook
                            // accounts whose names are valid email addresses, and it is passed
                            // unchanged to every mapping call below.
                            List<string> sigOutlookAccounts = GetOutlookAccountsNamesThatIsAValidEmailAddress();
                            sigOutlookAccounts = sigOutlookAccounts.Distinct().ToList();    //this wil be useful just incase we miss a duplication
                            var sigOutlookAccountsCount = sigOutlookAccounts.Count;        //get a count
                            //now the outlook user defined
                            List<string> sigOutlookUserDefine = getUserDefineEmailAddresses();
                            // Let's write the details to the log
                            cLogger.WriteToFileThreadSafe("Total number of Outlook Classic accounts under the users profile ==> " + sigOutlookAccountsCount + ".", logToFile);
                            // The module goes on when the two lists together hold at least one
                            // distinct entry, so user-defined addresses alone are enough. In this
                            // method they are used only for this test and for this log count; only
                            // the Outlook accounts are mapped.
                            cLogger.WriteToFileThreadSafe("Total number of accounts that were defined by the User using the EltaLor Signature Data Sync process==> " + sigOutlookUserDefine.Count + ".", logToFile);
                            // Let's check if there are Outlook accounts

                            if (sigOutlookAccounts.Concat(sigOutlookUserDefine).Distinct().Count() > 0)
                            {

                                //insert the registry entries so we can check the signature names
                                foreach (string account in sigOutlookAccounts)
                                {
                                    i = 450;
                                    cLogger.WriteToFileThreadSafe("Associating Outlook account name ==> " + account + " with either UPN or Email.", logToFile);
                                    var sigOutlookVersion = new List<string>();
                                    // Thirty profile paths, Office 1.0 through 30.0 under HKCU,
                                    // are built again for each account, and the mapping is tried
                                    // under every one of them.
                                    for (int j = 1; j <= 30; j++)
                                    {
                                        sigOutlookVersion.Add(@"Software\Microsoft\Office\" + j.ToString() + ".0\\Outlook\\Profiles\\");
                                    }
                                    foreach (string softwareversion in sigOutlookVersion)
                                    {
                                        insertMappingEmailOrUPNDetailsIntoSigDefaultRegForProfiles(Registry.CurrentUser, softwareversion, account, sigOutlookAccountsCount, logToFile);
                                    }
                                }

                                //here we need first set the global defaults to new
                                setGlobalDefaultSignature("new", logToFile);        //this is riskier tho if we have a gone thru process

                                i = 451;
                                cLogger.WriteToFileThreadSafe("Starting New-Signature implementation process.", logToFile);
                                // The global default is set to "new" before this thread and to
                                // "reply" before the next one, so these calls must stay in this
                                // order. The web-signature thread is started after "reply" was the
                                // last value passed.
                                Thread wpsigNew = new Thread(() => LaunchEltaLorSIGNew(SIGOnlyPkgVersionList, logToFile));
                                wpsigNew.Start();
                                wpsigNew.Join(); //wait until the thread has finished before continuing to launch the next job

                                //outlook reply signature
                                //here we need first set the global defaults to reply
                                setGlobalDefaultSignature("reply", logToFile);

                                i = 452;
                                cLogger.WriteToFileThreadSafe("Starting Reply-Signature implementation process.", logToFile);
                                // The reply thread starts only after the new-signature thread has
                                // been joined, and it gets the same list copy.
                                Thread wpsigReply = new Thread(() => LaunchEltaLorSIGReply(SIGOnlyPkgVersionList, logToFile));
                                wpsigReply.Start();
                                wpsigReply.Join(); //wait until the thread has finished before continuing to launch the next job

                                //outlook web signature
                                    
                                i = 453;
                                cLogger.WriteToFileThreadSafe("Starting Web-Signature implementation process.", logToFile);
                                // The web-signature thread starts after the reply thread has
                                // finished and also uses SIGOnlyPkgVersionList.
                                Thread wpsigWeb = new Thread(() => LaunchEltaLorSIGWeb(SIGOnlyPkgVersionList, logToFile));
                                wpsigWeb.Start();
                                wpsigWeb.Join(); //wait until the thread has finished before continuing to launch the next job
                            }
                            else
                            {
                                // With no signature applied, leftover signature registry
                                // entries and data are removed.
                                noSignatureApplied = true;
                                cLogger.WriteToFileThreadSafe("No Outlook accounts were identified. Level " + i.ToString() + ".", logToFile);

                            }
                        }
                        else
                        {
                            noSignatureApplied = true;
                            cLogger.WriteToFileThreadSafe("EltaLor Outlook signature module is disabled. Level " + i.ToString() + ".", logToFile);
                        }

                        //we need to remove eltalor signature leftovers because the corresponding account is not found in Outlook
                        if (noSignatureApplied)
                        {
                            //currently we remove for default and new signature only
                            removeDefaultSignatureRegistry("both");

                            // The cleanup spans the same Office 1.0 through 30.0 profile paths
                            // that the mapping uses, and passes "both" to the two registry
                            // removals. removeEltaLorSignatureData is called after them.
                            var sigOutlookProfileHasThisRegistration = new List<string>();
                            for (int j = 1; j <= 30; j++)
                            {
                                sigOutlookProfileHasThisRegistration.Add(@"Software\Microsoft\Office\" + j.ToString() + ".0\\Outlook\\Profiles\\");
                            }
                            foreach (string softwareversion in sigOutlookProfileHasThisRegistration)
                            {
                                deleteSigDefaultRegForProfiles(Registry.CurrentUser, softwareversion, "both");
                            }
                            removeEltaLorSignatureData("eltalor");

                        }

                        //screen saver eltalor
                        i = 538;
                        // The screensaver gets the same per-module copy and pending reboot
                        // handling as the background and lock screen, including the move to the
                        // top while a reboot is pending.
                        if (!isssdisabled())
                        {
                            //Lets trigger
                            //Screensaver
                            cLogger.WriteToFileThreadSafe("EltaLor video Screensaver module has been initialized. Level " + i.ToString() + ".", logToFile);

                            var SSOnlyPkgVersionList = shortlistedVersions.ToList();

                            // we need to check if the pending reboot property is set
                            i = 540;
                            cLogger.WriteToFileThreadSafe("Checking if pending reboot messaging package version is set and installed. Level " + i.ToString() + ".", logToFile);
                            Version pendingRebootVersion = pendingRebootPKGVersion(); //pending reboot package version
                            if (pendingRebootVersion != new Version("0.0"))
                            {
                                i = 542;
                                cLogger.WriteToFileThreadSafe("Pending reboot messaging package version is set as \"" + pendingRebootVersion + "\". Level " + i.ToString() + ".", logToFile);
                                //bring it to first in the array if it is in the shortlisted list
                                if (SSOnlyPkgVersionList.Contains(pendingRebootVersion))
                                {
                                    SSOnlyPkgVersionList.Remove(pendingRebootVersion);
                                    cLogger.WriteToFileThreadSafe("Pending reboot messaging package version removed from shortlist. Level " + i.ToString() + ".", logToFile);
                                    if (isPendingReboot())
                                    {
                                        cLogger.WriteToFileThreadSafe("Pending reboot flag is set. Level " + i.ToString() + ".", logToFile);
                                        SSOnlyPkgVersionList.Insert(0, pendingRebootVersion);  //put it at the top of the list
                                        cLogger.WriteToFileThreadSafe("Pending reboot messaging package version reinserted at the top of the shortlist. Level " + i.ToString() + ".", logToFile);
                                    }
                                }
                                else
                                {
                                    cLogger.WriteToFileThreadSafe("Pending reboot messaging package version \"" + pendingRebootVersion + "\" not found in the shortlist. Level " + i.ToString() + ".", logToFile);
                                    //means it is not in the shortlisted package to select from for backgrounds
                                }
                            }
                            else
                            {
                                cLogger.WriteToFileThreadSafe("Pending reboot messaging package version is not set. Level " + i.ToString() + ".", logToFile);
                            }

                            //next is the Screensaver module.
                            /******************************
                             * 
                             * SCREENSAVER ENGINE WILL START HERE
                             * 
                             ******************************/
                            Thread wpss = new Thread(() => LaunchEltaLorSS(SSOnlyPkgVersionList, logToFile));
                            // Joined before the Teams step begins.
                            wpss.Start();
                            wpss.Join(); //wait until the thread has finished before continuing to launch the next job

                        }
                        else
                        {
                            cLogger.WriteToFileThreadSafe("EltaLor video Screensaver module is disabled. Level " + i.ToString() + ".", logToFile);
                            goBackToSSDefaults();
                        }

                        i = 7339;
                        //next is the Teams Background module.
                        cLogger.WriteToFileThreadSafe("EltaLor Teams background module has been initialized. Level " + i.ToString() + ".", logToFile);
                        // The Teams step runs only when the MSTeams package folder exists under
                        // the user's local Packages folder. Without that folder, even the removal
                        // of background files is skipped.
                        if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "MSTeams_8wekyb3d8bbwe")))
                        {
                            // removeTeamsBackgroundFiles is called both before a new launch and
                            // when the module is disabled, so the removal happens whether the
                            // module is on or off.
                            if (!istbgdisabled())
                            {
                                //here we need to remove non tenant eltalor files
                                removeTeamsBackgroundFiles();

                                // Like the signature list, the Teams list drops the pending reboot
                                // version and never puts it back.
                                var TBGOnlyPkgVersionList = shortlistedVersions.ToList();

                                // we need to check if the pending reboot property is set
                                i = 7340;
                                cLogger.WriteToFileThreadSafe("A pending reboot package does not apply to the Teams background module but if set it will be excluded. Level " + i.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Checking if pending reboot messaging package version is set and installed. Level " + i.ToString() + ".", logToFile);
                                Version pendingRebootVersion = pendingRebootPKGVersion(); //pending reboot package version
                                if (pendingRebootVersion != new Version("0.0"))
                                {
                                    i = 7342;
                                    cLogger.WriteToFileThreadSafe("Pending reboot messaging package version is set as \"" + pendingRebootVersion + "\". Level " + i.ToString() + ".", logToFile);
                                    //remove it from the array
                                    if (TBGOnlyPkgVersionList.Contains(pendingRebootVersion))
                                    {
                                        TBGOnlyPkgVersionList.Remove(pendingRebootVersion);
                                        cLogger.WriteToFileThreadSafe("Pending reboot messaging package version removed from shortlist. Level " + i.ToString() + ".", logToFile);
                                    }
                                    else
                                    {
                                        cLogger.WriteToFileThreadSafe("Pending reboot messaging package version \"" + pendingRebootVersion + "\" not found in the shortlist. Level " + i.ToString() + ".", logToFile);
                                    }
                                }
                                else
                                {
                                    cLogger.WriteToFileThreadSafe("Pending reboot messaging package version is not set. Level " + i.ToString() + ".", logToFile);
                                }

                                // Joined before the event, beacon and Exchange steps.
                                Thread wptbg = new Thread(() => LaunchEltaLorTBG(TBGOnlyPkgVersionList, logToFile));
                                wptbg.Start();
                                wptbg.Join(); //wait until the thread has finished before continuing to launch the next job

                            }
                            else
                            {
                                cLogger.WriteToFileThreadSafe("EltaLor Teams background module is disabled. Level " + i.ToString() + ".", logToFile);
                                removeTeamsBackgroundFiles();
                            }

                        }
                        else
                        {
                            cLogger.WriteToFileThreadSafe("Microsoft Teams package directory not found. Teams background engine will now exit. Level " + i.ToString() + ".", logToFile);
                        }

                        //create an event so the signoff script can remove our entry
                        raiseeventforLS();

                        //Lets send beacon if it is enabled
                        if (isbeaconenabled())
                        {
                            cLogger.WriteToFileThreadSafe("EltaLor Beacon is enabled. Level " + i.ToString() + ".", logToFile);
                            // When itsTimeForBeacon returns false, only a log line is written and
                            // no process is started.
                            if (itsTimeForBeacon(logToFile))        //have to check this so we optimize the beacons sent
                            {
                                cLogger.WriteToFileThreadSafe("EltaLor beacon will be sent because the last beacon was sent more than the preset duration. Level " + i.ToString() + ".", logToFile);
                                try
                                {
                                    // The beacon uses the same eltalor-set.exe next to this
                                    // executable, started hidden and not awaited. A missing file
                                    // or a failed start is silently ignored.
                                    if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eltalor-set.exe")))
                                    {
                                        Process p = new Process();
                                        p.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eltalor-set.exe");
                                        p.StartInfo.Arguments = "-runbeacon";
                                        p.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                                        p.StartInfo.UseShellExecute = false;
                                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                        p.StartInfo.CreateNoWindow = true;
                                        p.Start();
                                        p.Close();
                                    }
                                }
                                catch { }
                            }
                            else
                            {
                                cLogger.WriteToFileThreadSafe("EltaLor beacon will not be sent because the last beacon was sent less than preset duration. Level " + i.ToString() + ".", logToFile);
                            }
                        }
                        else
                        {
                            cLogger.WriteToFileThreadSafe("EltaLor Beacon is disabled. Level " + i.ToString() + ".", logToFile);
                        }

                        //Lets check if we need to update the Exchange Online settings with the signatures
                        if (syncSignatureToExchangeOnline() == 1)
                        {
                            // The Exchange Online step needs the setting to equal 1 and
                            // doesExisteltaloreofnsc to return true.
                            cLogger.WriteToFileThreadSafe("Exchange Online Signature Sync is enabled. Level " + i.ToString() + ".", logToFile);
                            //trigger signature sync
                            
                            if (doesExisteltaloreofnsc())
                            {
                                cLogger.WriteToFileThreadSafe("Exchange Online Signature Sync directive has been received. Level " + i.ToString() + ".", logToFile);
                                try
                                {
                                    // Unlike the two other launches, this one runs eltalor-set.exe
                                    // from an eltalor folder under programFilesfolder().
                                    if (File.Exists(Path.Combine(programFilesfolder(), "eltalor", "eltalor-set.exe")))
                                    {
                                        Process p = new Process();
                                        p.StartInfo.FileName = Path.Combine(programFilesfolder(), "eltalor", "eltalor-set.exe");
                                        p.StartInfo.Arguments = "-runawsu";
                                        // The working directory is programFilesfolder() itself,
                                        // one level above the folder that holds the executable.
                                        p.StartInfo.WorkingDirectory = programFilesfolder();
                                        p.StartInfo.UseShellExecute = false;
                                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                        p.StartInfo.CreateNoWindow = true;
                                        p.Start();
                                        p.Close();
                                    }

                                    // This call runs even when the executable is missing, because
                                    // it follows the if. It is skipped when Start throws, since
                                    // control then goes straight to the catch.
                                    deleltaloreofnsc();       //delete this for the user to renew

                                }
                                catch { cLogger.WriteToFileThreadSafe("Exchange Online Signature Sync failed. Level " + i.ToString() + ".", logToFile); }
                            }
                            else
                            {
                                cLogger.WriteToFileThreadSafe("Exchange Online Signature Sync directive was not received. Level " + i.ToString() + ".", logToFile);
                            }
                        }
                        else
                        {
                            cLogger.WriteToFileThreadSafe("Exchange Online Signature Sync is disabled. Level " + i.ToString() + ".", logToFile);
                        }
                    }
                    else
                    {
                        i = 700;
                        cLogger.WriteToFileThreadSafe("No specific package versions were selected. Although EltaLor packages have been installed on the local system, the evaluation of the campaign file indicates that certain packages fall outside the scheduled scope or are not relevant to the users’ Campaign Group. Level " + i.ToString() + ".", logToFile);
                    }
                }
                else
                {
                    i = 720;
                    cLogger.WriteToFileThreadSafe("EltaLor Personalization loader could not find any personalization packages to load. Level " + i.ToString() + ".", logToFile);
                }
            }
            catch (Exception ex)
            {
                
                // Any exception not handled inside a step, such as an unparseable campaign date,
                // ends the loader here. Modules not yet run are skipped for this run, and the
                // logged i value shows how far the run got.
                cLogger.WriteToFileThreadSafe("EltaLor Personalization loader process failed with an unknown error. Level " + i.ToString() + ". Error message : " + ex.Message + ".", logToFile);
                
            }
            }
            catch { }

        }

    }
}
