/*
 * Applies personalization package items for the current Windows user: Outlook web-message
 * signature templates and screensaver videos. LaunchEltaLorWebSIG unpacks each signature archive
 * from baseDir into %APPDATA%\Microsoft\Signatures and fills {{name}} placeholders for each
 * account with values from getSignatureDataFromRegistry. It writes per-account HTM and TXT files
 * and, when the HTM changed or is older than eight hours, copies them to a OneDrive folder and, if
 * syncSignatureToExchangeOnline returns 1, calls seteltaloreofnsc. LaunchEltaLorSS copies
 * landscape and portrait videos to randomly named files under %LOCALAPPDATA%\eltalor, stores their
 * encoded paths, and registers the screensaver with timeout, password and power settings. Both
 * methods update an intTrackStatus marker step by step, write it into every log line, and end the
 * process through Environment.Exit with distinct codes in fatal cases.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO;
using System.Drawing.Imaging;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq.Expressions;
using System.Windows;
using Newtonsoft.Json.Converters;

namespace eltalor
{
    public sealed partial class eltalor
    {
		/// <summary>
		/// Item4 of each signature item is the archive file name relative to baseDir. The process
		/// exits with 10002 when the list is empty, 10003 when no account is found and 10011 on any
		/// exception not caught inside, so in those cases the caller never gets control back.
		/// </summary>
		static void LaunchEltaLorWebSIG(List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> lstPersonalizationItemsOutlookWebSignatureOnly, string baseDir, string logToFile)
        {
            // Progress marker: each step stores its own number so that log lines and the final
            // catch show how far processing got. The values only label steps and are never
            // compared.
            int intTrackStatus = 450;
            try
            {
				// Set for an account when the newly written HTM hash differs from the hash read
				// before the old file was replaced.
				bool boolOutlookClassicRequiresSignatureRefresh = false;
				intTrackStatus = 465;
				cLogger.WriteToFileThreadSafe("The Personalization package contains " + lstPersonalizationItemsOutlookWebSignatureOnly.Count.ToString() + " Outlook New message signature(s). Level " + intTrackStatus.ToString() + ".", logToFile);
				
				if(lstPersonalizationItemsOutlookWebSignatureOnly.Count >= 1)
				{
                        intTrackStatus = 485;
						// Matches lazily, so "{{A}} x {{B}}" gives two matches rather than one
						// spanning both; '.' does not cross line breaks, so a token split over two
						// lines is not matched.
						string PlaceHolderRegEx = @"\{\{.*?\}\}";
						// Set when the account's previous HTM exists and was not modified within
						// eight hours; this forces the OneDrive copy even when the content is
						// unchanged.
						bool boolFileNotUpdatedinLast8Hours = false;
						string tOutputDirectory = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");
						
						cLogger.WriteToFileThreadSafe("Signature ROOT is set to \"" + tOutputDirectory + "\". Level " + intTrackStatus.ToString() + ".", logToFile);
						
						foreach (var itemOutlookWebSignature in lstPersonalizationItemsOutlookWebSignatureOnly)
						{
							intTrackStatus = 486;
								
							List<Tuple<string, string>> lstSignatureData = new List<Tuple<string, string>>();
							string SigFile_txt = "";
							string SigFile_htm = "";
							int intNoOfHTMPlaceholdersInSignature = 0;
							// Fixed names the archive is read by after extraction: eltalor_web.htm
							// and eltalor_web.txt, plus an eltalor_web_files folder and
							// eltalor_web.rtf, all directly in the signatures folder.
							SigFile_txt = System.IO.Path.Combine(tOutputDirectory, "eltalor_web.txt");
							SigFile_htm = System.IO.Path.Combine(tOutputDirectory, "eltalor_web.htm");
							
							intTrackStatus = 487;
							cLogger.WriteToFileThreadSafe("Verifying signature placeholders and placeholder data requirements", logToFile);
							//--------------------------------------------
							if(System.IO.File.Exists(SigFile_txt))
							{
								// Leftovers from an earlier run are removed first because the
								// two-argument ZipFile.ExtractToDirectory throws an IOException
								// when a file it would write already exists.
								System.IO.File.Delete(SigFile_txt);
							}
							
							if(System.IO.File.Exists(SigFile_htm))
							{
								System.IO.File.Delete(SigFile_htm);
							}
							if(System.IO.Directory.Exists(System.IO.Path.Combine(tOutputDirectory, "eltalor_web_files")))
							{
								System.IO.Directory.Delete(System.IO.Path.Combine(tOutputDirectory, "eltalor_web_files"), true);
							}
							if(System.IO.File.Exists(System.IO.Path.Combine(tOutputDirectory, "eltalor_web.rtf")))
							{
								System.IO.File.Delete(System.IO.Path.Combine(tOutputDirectory, "eltalor_web.rtf"));
							}
							//--------------------------------------------
							intTrackStatus = 488;
							List<string> lstTotalAccountPrincipals = GetOutlookAccountPrincipals(); //this is all the Outlook Account Principals
							
							// Counts only the accounts skipped for lack of data. It reaches the
							// list size only when every account was skipped, and that triggers the
							// summary log in the skip branch.
							int accountindex = 0;
							cLogger.WriteToFileThreadSafe(lstTotalAccountPrincipals.Count.ToString() + " Outlook Classic Account Principals were identified. Level " + intTrackStatus.ToString() + ".", logToFile);
							
							List<string> lst_user_defined_accounts = getUserDefineEmailAddresses();
							cLogger.WriteToFileThreadSafe("Total number of accounts that were defined by the User using the EltaLor Signature Data Sync process==> " + lst_user_defined_accounts.Count.ToString() + ".", logToFile);

							List<string> lstMergedOutlookAccounts = lstTotalAccountPrincipals.Concat(lst_user_defined_accounts).ToList();
							lstMergedOutlookAccounts = lstMergedOutlookAccounts.Distinct().ToList();
							
							intTrackStatus = 491;
							
							if(lstMergedOutlookAccounts.Count > 0)
							{
								//--------------------------------------------
								System.IO.Compression.ZipFile.ExtractToDirectory(System.IO.Path.Combine(baseDir, itemOutlookWebSignature.Item4), tOutputDirectory);
								//--------------------------------------------	
								intTrackStatus = 492;
								// This first extraction is used only to count the template's
								// placeholders. The files it leaves are deleted at the top of each
								// account iteration before the archive is extracted again. A
								// missing HTM counts as zero placeholders.
								string fileContent = System.IO.File.Exists(SigFile_htm) ? System.IO.File.ReadAllText(SigFile_htm) : "";
								
								intTrackStatus = 493;
								// A template with zero placeholders is still processed for an
								// account that has no data; only the case of no data plus at least
								// one placeholder is skipped.
								intNoOfHTMPlaceholdersInSignature = Regex.Matches(fileContent, PlaceHolderRegEx).Count;
								//--------------------------------------------
								foreach (string emailIdentifier in lstMergedOutlookAccounts)
								{
										intTrackStatus = 500;
										// Both flags are reset for each account, so one account's
										// result never triggers another account's OneDrive copy or
										// sync.
										boolOutlookClassicRequiresSignatureRefresh = false;
										boolFileNotUpdatedinLast8Hours = false;
										string signaturefilePath = "";
										string signaturechecksum = "";
										
										// Each account starts from a clean folder so the
										// extraction below can succeed and no template from an
										// earlier account is reused.
										if(System.IO.File.Exists(SigFile_txt))
										{
											System.IO.File.Delete(SigFile_txt);
										}
										
										if(System.IO.File.Exists(SigFile_htm))
										{
											System.IO.File.Delete(SigFile_htm);
										}
										if(System.IO.Directory.Exists(System.IO.Path.Combine(tOutputDirectory, "eltalor_web_files")))
										{
											System.IO.Directory.Delete(System.IO.Path.Combine(tOutputDirectory, "eltalor_web_files"), true);
										}
										if(System.IO.File.Exists(System.IO.Path.Combine(tOutputDirectory, "eltalor_web.rtf")))
										{
											System.IO.File.Delete(System.IO.Path.Combine(tOutputDirectory, "eltalor_web.rtf"));
										}
										
										intTrackStatus = 502;
										// Returns (placeholder name, value) pairs for this
										// account. Distinct drops only pairs equal in both parts.
										// Two pairs with the same name but different values both
										// remain, and the first one in the list replaces the
										// token, because the second then finds nothing left to
										// replace.
										lstSignatureData = getSignatureDataFromRegistry(emailIdentifier);
										lstSignatureData = lstSignatureData.Distinct().ToList();
										
										cLogger.WriteToFileThreadSafe(lstSignatureData.Count.ToString() + " Outlook signature placeholder data is available. Level " + intTrackStatus.ToString() + ".", logToFile);
										
										//if signature placeholders data is not available for the Outlook account
										if(lstSignatureData.Count <= 0 && intNoOfHTMPlaceholdersInSignature > 0)
										{
											// Skip path: no data and at least one placeholder.
											// Nothing is extracted or written for this account,
											// and the loop moves on.
											cLogger.WriteToFileThreadSafe("User data not available for Signature placeholders. Outlook signature will not be set for account: " + emailIdentifier + ". Level " + intTrackStatus.ToString() + ".", logToFile);
											cLogger.WriteToFileThreadSafe("Outlook signature engine requires user data for at least 1 or more placeholders. Level " + intTrackStatus.ToString() + ".", logToFile);
											cLogger.WriteToFileThreadSafe("Available signature user data: " + lstSignatureData.Count.ToString() + ". Total number of placeholders: " + intNoOfHTMPlaceholdersInSignature.ToString() + ".Level " + intTrackStatus.ToString() + ".", logToFile);
											cLogger.WriteToFileThreadSafe("Moving to the next account. Level " + intTrackStatus.ToString() + ".", logToFile);
											
											accountindex = accountindex + 1;
											
											if(accountindex >= lstMergedOutlookAccounts.Count)
											{
												cLogger.WriteToFileThreadSafe("None of the Outlook accounts have signature placeholder data. Level " + intTrackStatus.ToString() + ".", logToFile);
												cLogger.WriteToFileThreadSafe("Please run the <EltaLor Signature Data Sync Process>.", logToFile);
											}
										}
										//if signature placeholders data is available for the Outlook account
										else
										{
										intTrackStatus = 503;
										string SigFileRawhtm = "";
										string SigFileOutput_htm = "";
										string SigFileOutput_File_old_htm = "";
										string SigFileRawtxt = "";
										string SigFileOutput_txt = "";

										// Data exists, or the template needs none. In both cases
										// the archive is unpacked again so this account gets a
										// fresh copy of the template.
										cLogger.WriteToFileThreadSafe("Extracting raw Outlook signature file. Account: " + emailIdentifier + ". Level " + intTrackStatus.ToString() + ".", logToFile);
										//--------------------------------------------
										System.IO.Compression.ZipFile.ExtractToDirectory(System.IO.Path.Combine(baseDir, itemOutlookWebSignature.Item4), tOutputDirectory);
										//--------------------------------------------
										
										//Handling HTM Signature (raw files)
										intTrackStatus = 507;
										if(System.IO.File.Exists(SigFile_htm))
										{
											cLogger.WriteToFileThreadSafe("Processing HTM signature for account \"" + emailIdentifier + "\". Level " + intTrackStatus.ToString() + ".", logToFile);
										
											intTrackStatus = 508;
											cLogger.WriteToFileThreadSafe("Processing placeholder data for Outlook web-message HTM signature. Level " + intTrackStatus.ToString() + ".", logToFile);
											
											SigFileRawhtm = System.IO.Path.Combine(tOutputDirectory, "eltalor_web_raw.htm");
											SigFileOutput_htm = System.IO.Path.Combine(tOutputDirectory, "eltalor_web (" + emailIdentifier + ").htm");
											SigFileOutput_File_old_htm = System.IO.Path.Combine(tOutputDirectory, "eltalor_web (" + emailIdentifier + ").htm");

											try
											{
											// The hash and age of the previous output must be
											// captured before
											// DeleteSignatureFoldersAndFilesForAccount runs,
											// because the comparison after writing needs the old
											// value. Any failure leaves the checksum empty and the
											// age flag false.
											if(System.IO.File.Exists(SigFileOutput_File_old_htm))
											{
												signaturechecksum =  getChecksum(HashingAlgoTypes.SHA256, SigFileOutput_File_old_htm).ToUpper();
												//  if signature file not updated within last 8 hours
												if(IsFileModifiedWithinLast8Hours(SigFileOutput_File_old_htm) == false)
												{
													boolFileNotUpdatedinLast8Hours = true;
												}
											}
											}
											catch{}
											//--------------------------------------------
											DeleteSignatureFoldersAndFilesForAccount(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures"), "eltalor_web (" + emailIdentifier + ")");
											//--------------------------------------------
                                        
                                            intTrackStatus = 510;
											
											// A raw file left from an earlier account is deleted
											// first because File.Move fails when its target
											// exists.
											if(System.IO.File.Exists(SigFileRawhtm))
											{
											  System.IO.File.Delete(SigFileRawhtm);
											}
											intTrackStatus = 520;
											System.IO.File.Move(SigFile_htm,SigFileRawhtm);
											intTrackStatus = 530;
											//--------------------------------------------
											if(System.IO.File.Exists(SigFileRawhtm))
											{
												intTrackStatus = 540;
												//replace the {{xxxx}}
												//Read file content into a string
												string htmlContent = System.IO.File.ReadAllText(SigFileRawhtm);
																								
												// An empty template skips the rest of this account,
												// including the TXT signature, the OneDrive copy and
												// the sync step; the raw file is not removed on this
												// path.
												if(htmlContent == "")
												{
													cLogger.WriteToFileThreadSafe("HTM signature content injection failed. Level " + intTrackStatus.ToString() + ".", logToFile);
													continue;
												}
												intTrackStatus = 546;
												
												if(lstSignatureData.Count >= 1)
												{
													for (int i = 0; i < lstSignatureData.Count; i++)
													{
														intTrackStatus = 560;
														
														// Builds a literal pattern "{{name}}": Regex.Escape
														// protects special characters in the name, and .NET
														// reads '{' that forms no quantifier as plain text.
														// '$' in the value is doubled so it is inserted as
														// text rather than as a group reference. For
														// example, name "Phone" and value "$10" turn
														// "{{PHONE}}" into "$10", because matching ignores
														// case.
														htmlContent = Regex.Replace(htmlContent, @"{{" + Regex.Escape(lstSignatureData[i].Item1) + @"}}", lstSignatureData[i].Item2.Replace("$", "$$"), RegexOptions.IgnoreCase);
														
														cLogger.WriteToFileThreadSafe("Processed placeholder data for attribute \"" + lstSignatureData[i].Item1 + "\". Level " + intTrackStatus.ToString() + ".", logToFile);
													}
												}
												else
												{
													cLogger.WriteToFileThreadSafe("No Outlook signature placeholder data is available for account \"" + emailIdentifier  + "\". Level " + intTrackStatus.ToString() + ".", logToFile);
												}
												intTrackStatus = 570;
												
												try
												{
													// Tokens left without data are stripped, so "Tel
													// {{Mobile}}" becomes "Tel " when no Mobile value
													// exists. If Regex.Replace throws, the catch keeps
													// the text unstripped.
													htmlContent = Regex.Replace(htmlContent, PlaceHolderRegEx, string.Empty, RegexOptions.IgnoreCase);
												}
												catch{}
												//--------------------------------------------		
												System.IO.File.WriteAllText(SigFileOutput_htm, htmlContent);
												//--------------------------------------------
												intTrackStatus = 580;
												// Only the HTM output path is recorded, so whether
												// anything changed is judged from this file alone
												// and never from the TXT.
												signaturefilePath = SigFileOutput_htm;
												
												intTrackStatus = 581;
												if(System.IO.File.Exists(SigFileRawhtm))
												{
													System.IO.File.Delete(SigFileRawhtm);
												}
												intTrackStatus = 582;
												cLogger.WriteToFileThreadSafe("Finished processing placeholder data for HTM Signature. Account \"" + emailIdentifier  + "\". Level " + intTrackStatus.ToString() + ".", logToFile);
											}
										}
										else
										{
											cLogger.WriteToFileThreadSafe("Package does not contain HTM signature. Possible package issue identified. Level " + intTrackStatus.ToString()  + ".", logToFile);
										}
										
										intTrackStatus = 600;
										//  Handling TXT Signature (raw files)
										if(System.IO.File.Exists(SigFile_txt))
										{
											// The TXT template goes through the same rename,
											// replace, strip and write steps as the HTM. An empty
											// text file is still written rather than skipped.
											cLogger.WriteToFileThreadSafe("Processing TXT signature for account \"" + emailIdentifier  + "\". Level " + intTrackStatus.ToString() + ".", logToFile);
											
											cLogger.WriteToFileThreadSafe("Processing placeholder data for Outlook web-message plain text signature. Level " + intTrackStatus.ToString() + ".", logToFile);
											
											SigFileRawtxt = System.IO.Path.Combine(tOutputDirectory, "eltalor_web_raw.txt");
											SigFileOutput_txt = System.IO.Path.Combine(tOutputDirectory, "eltalor_web (" + emailIdentifier + ").txt");
											
											//delete temp files
											intTrackStatus = 602;
											
											// The delete is needed because the File.Move just
											// below fails if the raw name already exists.
											if(System.IO.File.Exists(SigFileRawtxt))
											{
											  System.IO.File.Delete(SigFileRawtxt);
											}
											intTrackStatus = 603;
											System.IO.File.Move(SigFile_txt,SigFileRawtxt);
											intTrackStatus = 604;
											if(System.IO.File.Exists(SigFileRawtxt))
											{
												intTrackStatus = 606;
												
												//replace the {{xxxx}}
												//Read file content into a string
												string textContent = System.IO.File.ReadAllText(SigFileRawtxt);
												
												intTrackStatus = 607;
												if(lstSignatureData.Count >= 1)
												{
													for (int i = 0; i < lstSignatureData.Count; i++)
													{
														intTrackStatus = 609;
														textContent = Regex.Replace(textContent, @"{{" + Regex.Escape(lstSignatureData[i].Item1) + @"}}", lstSignatureData[i].Item2.Replace("$", "$$"), RegexOptions.IgnoreCase);
														
														cLogger.WriteToFileThreadSafe("Processed placeholder data for attribute \"" + lstSignatureData[i].Item1 + "\". Level " + intTrackStatus.ToString() + ".", logToFile);
													}
												}
												else
												{
													cLogger.WriteToFileThreadSafe("No Outlook signature placeholder data is available. Level " + intTrackStatus.ToString() + ".", logToFile);
												}
												intTrackStatus = 612;
												
												try
												{
													textContent = Regex.Replace(textContent, PlaceHolderRegEx, string.Empty, RegexOptions.IgnoreCase);
												}
												catch{}
												
												intTrackStatus = 614;
												System.IO.File.WriteAllText(SigFileOutput_txt, textContent);

												intTrackStatus = 616;
												if(System.IO.File.Exists(SigFileRawtxt))
												{
													System.IO.File.Delete(SigFileRawtxt);
												}
												intTrackStatus = 617;
												cLogger.WriteToFileThreadSafe("Finished processing placeholder data TXT signature. Level " + intTrackStatus.ToString() + ".", logToFile);
											}
										}
										else
										{
											cLogger.WriteToFileThreadSafe("Package does not contain TXT signature. Level " + intTrackStatus.ToString() + ".", logToFile);
										}
										
										intTrackStatus = 620;										
										// end of Handling TXT Signature (raw files)
										//----------------------------------------
										//set signature
										intTrackStatus = 650;
										//-----------------------------------------------
										if(System.IO.File.Exists(signaturefilePath))
										{
											intTrackStatus = 652;
											cLogger.WriteToFileThreadSafe("Outlook web-message signature was updated. Level " + intTrackStatus.ToString() + ".", logToFile);
											cLogger.WriteToFileThreadSafe("Path : " + signaturefilePath + ".", logToFile);
											
											try
											{
												// With no earlier file the stored checksum is empty,
												// so any readable new file counts as changed. A new
												// file with identical bytes leaves the flag false. A
												// hash error is swallowed and also leaves it false.
												intTrackStatus = 654;
												
												//signaturechecksum is the old checksum from file system
												if(getChecksum(HashingAlgoTypes.SHA256, signaturefilePath).ToUpper() != signaturechecksum.ToUpper())
												{
													boolOutlookClassicRequiresSignatureRefresh = true;
												}
											}
											catch{}
										}
										else
										{
											// Reached when no HTM output exists for this account,
											// so the hash comparison cannot set the refresh flag.
											cLogger.WriteToFileThreadSafe("Outlook web-message signature not exists. Level " + intTrackStatus.ToString() + ".", logToFile);
										}
										//clean-up
										intTrackStatus = 665;
										try
										{
											// Each raw file is removed in its own try block, so a
											// failure on one does not stop removal of the other.
											if(System.IO.File.Exists(SigFileRawtxt))
											{
												System.IO.File.Delete(SigFileRawtxt);
											}
										}
										catch{}
										
										intTrackStatus = 667;
										try
										{
											if(System.IO.File.Exists(SigFileRawhtm))
											{
												System.IO.File.Delete(SigFileRawhtm);
											}
										}
										catch{}										
										
										intTrackStatus = 741;
										// Example: an unchanged file written two hours ago logs
										// that the hashes have not changed and does nothing more.
										// A changed file, or one older than eight hours, goes on
										// to the OneDrive copy when that is enabled, and to the
										// sync check.
										if(boolOutlookClassicRequiresSignatureRefresh || boolFileNotUpdatedinLast8Hours)
										{
											if(boolOutlookClassicRequiresSignatureRefresh)
											{
												cLogger.WriteToFileThreadSafe("Web message Signature hash values have changed. Level " + intTrackStatus.ToString() + ".", logToFile);
											}
											
											if(boolFileNotUpdatedinLast8Hours)
											{
												cLogger.WriteToFileThreadSafe("Outlook Signature update happened more than 8 hours ago. Sync overdue. Level " + intTrackStatus.ToString() + ".", logToFile);
											}
											
											//copy the signature to the users OneDrive and clean up old web message signature replicas
											if(copysignaturetoonedrive() == 1)
											{
												
												// The returned folder receives the copies only if it
												// exists as a directory. The age-based cleanup with
												// 2592000 runs before that existence check.
												string pathSignatureDefaultOneDrive_All =  createSubFolderUnderOneDriveIfExist();
												DeleteOldFilesAndFoldersFromSignatureFolderInOneDrive(pathSignatureDefaultOneDrive_All, 2592000);
												if(Directory.Exists(pathSignatureDefaultOneDrive_All))
												{
													try
													{
													// An existing OneDrive HTM for the account is
													// deleted first. If a later step fails, the folder
													// holds no HTM for that account. The HTM and TXT
													// blocks have separate catches, so a failure in one
													// still lets the other run.
													if(File.Exists(Path.Combine(tOutputDirectory, "eltalor_web (" + emailIdentifier + ").htm")))
													{
														if(File.Exists(Path.Combine(pathSignatureDefaultOneDrive_All, "eltalor_web (" + emailIdentifier + ").htm")))
														{
															File.Delete(Path.Combine(pathSignatureDefaultOneDrive_All, "eltalor_web (" + emailIdentifier + ").htm"));
														}
														
														try
														{
										
												//
												//Use this method to export contain of the HTM file into EB1 file format
												//
												Tuple<List<Tuple<string, string>>, string> t = GetCloudSignatureAssetsObject(tOutputDirectory, Path.Combine(tOutputDirectory, "eltalor_web (" + emailIdentifier + ").htm"));
												
												//
												//Writing EB1 and associated VML Asset in to JSON.
												//

												if(t != null)
												{
													//Remove whitespace etc. Before writing asset contents into a file. (December 2025)

													File.WriteAllText(Path.Combine(pathSignatureDefaultOneDrive_All, "eltalor_web (" + emailIdentifier + ").eb1.htm"), ReplaceVmlTags(RemoveVShapesAttribute(RemoveHtmlComments(RemoveWhitespace(t.Item2)))));
													// Item1, a list of string pairs, is saved as
													// indented JSON beside the .eb1.htm written from
													// Item2. Item2 is cleaned first by RemoveWhitespace,
													// then RemoveHtmlComments, RemoveVShapesAttribute
													// and ReplaceVmlTags, innermost call first. A null
													// result writes neither file, and the surrounding
													// catch covers only this export.
													string json = JsonConvert.SerializeObject(t.Item1, Newtonsoft.Json.Formatting.Indented);
													File.WriteAllText(Path.Combine(pathSignatureDefaultOneDrive_All, "eltalor_web (" + emailIdentifier + ").eb1.json"), json);
												}

												}
														catch{}

														// Converts the local per-account HTM written above,
														// with tOutputDirectory as base, and writes the
														// result after the same four-step clean-up. A null
														// result leaves no OneDrive HTM for the account,
														// because the old copy was already deleted.
														string htmContentHere = ConvertImagesToBase64(tOutputDirectory, System.IO.Path.Combine(tOutputDirectory, "eltalor_web (" + emailIdentifier + ").htm"));
														
														if(htmContentHere != null)
														{
                                                            //Remove whitespace etc. Before writing asset contents into a file. (December 2025)
															System.IO.File.WriteAllText((Path.Combine(pathSignatureDefaultOneDrive_All, "eltalor_web (" + emailIdentifier + ").htm")), ReplaceVmlTags(RemoveVShapesAttribute(RemoveHtmlComments(RemoveWhitespace(htmContentHere)))));
														}
														htmContentHere = null;
													}
												}
												catch{}
												
												try
												{
													if(File.Exists(Path.Combine(tOutputDirectory, "eltalor_web (" + emailIdentifier + ").txt")))
													{
														if(File.Exists(Path.Combine(pathSignatureDefaultOneDrive_All, "eltalor_web (" + emailIdentifier + ").txt")))
														{
															File.Delete(Path.Combine(pathSignatureDefaultOneDrive_All, "eltalor_web (" + emailIdentifier + ").txt"));
														}
														// File.Copy without overwrite throws if the target
														// exists, which is why the OneDrive TXT is deleted
														// first.
														File.Copy(Path.Combine(tOutputDirectory, "eltalor_web (" + emailIdentifier + ").txt"), Path.Combine(pathSignatureDefaultOneDrive_All, "eltalor_web (" + emailIdentifier + ").txt"));
													}
												}
												catch{}
											}
										}
										
										// The sync is requested only inside the changed-or-overdue
										// branch, once for each qualifying account. The log states
										// that the sync itself is started by a separate loader.
										if(syncSignatureToExchangeOnline() == 1)
										{
											cLogger.WriteToFileThreadSafe("Exchange Online Signature Sync is enabled. Level " + intTrackStatus.ToString() + ".", logToFile);
											
											seteltaloreofnsc();
											
											cLogger.WriteToFileThreadSafe("Exchange Online Signature Sync will be initiated by the EltaLor Loader. Level " + intTrackStatus.ToString() + ".", logToFile);
										}
										else
										{
											cLogger.WriteToFileThreadSafe("Exchange Online Signature Sync has been disabled. Level " + intTrackStatus.ToString() + ".", logToFile);
										}
										}
										else
										{
											cLogger.WriteToFileThreadSafe("Web message Signature hash values have not changed. Level " + intTrackStatus.ToString() + ".", logToFile);
										}
										}
								}
							}
							else
							{
								intTrackStatus = 742;
								cLogger.WriteToFileThreadSafe("No Outlook accounts were identified (User defined or Outlook Classic). Level " + intTrackStatus.ToString() + ".", logToFile);
								// Ends the whole process, not just this item, so no later item in
								// the package is reached.
								System.Environment.Exit(10003);
							}
							continue;
						}
					
						// Every item reuses the same fixed names and per-account output names, so
						// a later item's template overwrites an earlier item's files, and its old
						// checksum is taken from the earlier item's output.
						cLogger.WriteToFileThreadSafe("Exiting the Outlook Web message Signature management engine. Level " + intTrackStatus.ToString() + ".", logToFile);
						
				}
				else
				{
					intTrackStatus = 744;
					cLogger.WriteToFileThreadSafe("The package does not contain any Outlook Web message Signatures. Level " + intTrackStatus.ToString() + ".", logToFile);
					cLogger.WriteToFileThreadSafe("Exiting the Outlook Web message Signature management engine. Level " + intTrackStatus.ToString() + ".", logToFile);
					// Exit code 10002 marks an empty signature list.
					System.Environment.Exit(10002);	
				}
				
			}
            catch (Exception ex)
            {
					// Catches any exception not swallowed by an inner catch. The marker shows the
					// last step reached; for example, 520 means the template rename failed.
					cLogger.WriteToFileThreadSafe("Error: The Outlook Web message Signature processing engine failed. Level " + intTrackStatus.ToString() + ". Error message : " + ex.Message, logToFile);
                    System.Environment.Exit(10011);	
            }
        }
		//-------------
		static void LaunchEltaLorSS(List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> lstPersonalizationItemsScreenSaverOnly, string baseDir, string logToFile)
        {
            int intTrackStatus = 800;
            try
            {
				if(System.IO.File.Exists(System.IO.Path.Combine(programFilesfolder(), "eltalor", "eltalorscrnsave.scr")))
				{
						intTrackStatus = 805;
						cLogger.WriteToFileThreadSafe("The Personalization package contains " + lstPersonalizationItemsScreenSaverOnly.Count.ToString() + " screensaver video file. Level " + intTrackStatus.ToString() + ".", logToFile);
						
						if(lstPersonalizationItemsScreenSaverOnly.Count >= 1)
						{
						//starting clean-up
						intTrackStatus = 810;
						//cleanup settings
						try
						{
							// Previously stored video values are removed before new ones are
							// staged. Their names end in l and p, the same letters passed to
							// WriteScrnSaveTranscodePath below. Errors are ignored so the cleanup
							// cannot stop installation.
							string registrySubkey = "Control Panel\\Desktop";
							using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(registrySubkey, true))
							{
								if (rk != null)
								{
									if(rk.GetValue("eltalorscrnsavel") != null)
									{
										rk.DeleteValue("eltalorscrnsavel");
									}
									
									if(rk.GetValue("eltalorscrnsavep") != null)
									{
										rk.DeleteValue("eltalorscrnsavep");
									}
								}
							}
						}
						catch{}
						intTrackStatus = 815;
						//end cleanup
						//create random file names for screensaver items
						string myLandscapeTargetPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "eltalor", "eltalor-" + System.IO.Path.GetRandomFileName().Replace(@".", "") + @".mp4");
											
						// Each run builds fresh names, e.g. "eltalor-" plus the 11 characters of
						// GetRandomFileName's 8.3 result with its dot removed, then ".mp4".
						string myPortraitTargetPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "eltalor", "eltalor-" + System.IO.Path.GetRandomFileName().Replace(@".", "") + @".mp4");
						
						bool boolLandscapeItemSet = false;
						bool boolPortraitItemSet = false;
						foreach (var itemScreenSaver in lstPersonalizationItemsScreenSaverOnly)
						{
							intTrackStatus = 820; 
							int widthmedia = 0;
							int heightmedia = 0;
							try
							{
								 // A value that fails to convert leaves its variable at 0. Width
								 // converts first, so a bad width leaves both at 0, and either
								 // zero skips the item.
								 widthmedia = Convert.ToInt32(itemScreenSaver.Item1);
								 heightmedia = Convert.ToInt32(itemScreenSaver.Item2);
							}
							catch{}
							
							intTrackStatus = 821;
							if(widthmedia != 0 && heightmedia != 0)
							{
								intTrackStatus = 822;
								// Square media counts as landscape: 1080x1080 goes to the
								// landscape path and 1080x1920 to portrait. Several items of the
								// same orientation copy onto one target with overwrite, so the
								// last successful copy wins.
								if(widthmedia >= heightmedia)
								{
									intTrackStatus = 823;
									cLogger.WriteToFileThreadSafe("Staging screensaver video with landscape orientation to \"" + myLandscapeTargetPath + "\". Level " + intTrackStatus.ToString() + ".", logToFile);
									try
									{
										intTrackStatus = 824;
										System.IO.File.Copy(System.IO.Path.Combine(baseDir, itemScreenSaver.Item4), myLandscapeTargetPath , true);
										boolLandscapeItemSet = true;
										continue;
									}
									catch{
											// A failed copy only logs, and the flag keeps the
											// value set by any earlier success.
											cLogger.WriteToFileThreadSafe("Error : Could not copy the Screensaver video with landscape orientation. Level " + intTrackStatus.ToString() + ".", logToFile);
										}
								}
								else
								{
									intTrackStatus = 825;
									cLogger.WriteToFileThreadSafe("Staging screensaver video with portrait orientation to \"" + myPortraitTargetPath + "\". Level " + intTrackStatus.ToString() + ".", logToFile);
									try
									{
										intTrackStatus = 826;
										System.IO.File.Copy(System.IO.Path.Combine(baseDir, itemScreenSaver.Item4), myPortraitTargetPath , true);
										boolPortraitItemSet = true;
									}
									catch{
											cLogger.WriteToFileThreadSafe("Error : Could not copy the Screensaver video with portrait orientation. Level " + intTrackStatus.ToString() + ".", logToFile);
										}
								}
							}
						}
						//---------------------------------------
						//EltaLor Shuffle security
						//---------------------------------------
						//Set configuration			
						intTrackStatus = 830;
						//Check requirements - landscape
						if(boolLandscapeItemSet == true)
						{
							intTrackStatus = 832;
							// A flagged copy that is now missing ends the process with 10001
							// before any registry change.
							if (!System.IO.File.Exists(myLandscapeTargetPath))
							{
								cLogger.WriteToFileThreadSafe("Error : Screensaver video for landscape screen not found after copy. Level " + intTrackStatus.ToString() + ".", logToFile);
								cLogger.WriteToFileThreadSafe("Exiting the screensaver management engine. Level " + intTrackStatus.ToString() + ".", logToFile);
								System.Environment.Exit(10001);
							}
							else
							{
								// The stored value is not the plain path: shufflePrefix, the path
								// and a fixed suffix are joined, passed to Shuffle with 300, and
								// saved under "l"; the portrait branch does the same under "p".
								WriteScrnSaveTranscodePath("l", Shuffle(shufflePrefix + myLandscapeTargetPath + "Lddgfd6kj9GWDbfhjMbKsAy2aXrLpVm6XxFamW3zde9xPGCuVrQkvP",300));
							}
						}
						
						//Check requirements - Portrait
						if(boolPortraitItemSet == true)
						{
							intTrackStatus = 832;
							if (!System.IO.File.Exists(myPortraitTargetPath))
							{
								cLogger.WriteToFileThreadSafe("Error : Screensaver video for portrait screen not found after copy. Level " + intTrackStatus.ToString() + ".", logToFile);
								cLogger.WriteToFileThreadSafe("Exiting the screensaver management engine. Level " + intTrackStatus.ToString() + ".", logToFile);
								System.Environment.Exit(10001);
							}
							else
							{
								WriteScrnSaveTranscodePath("p", Shuffle(shufflePrefix + myPortraitTargetPath + "Lddgfd6kj9GWDbfhjMbKsAy2aXrLpVm6XxFamW3zde9xPGCuVrQkvP",300));
							}
						}
						//---------------------------------------
						// Only if either or both boolLandscapeItemSet and boolPortraitItemSet is true
						if(boolLandscapeItemSet == true || boolPortraitItemSet == true)
						{
							intTrackStatus = 840; //since we have confirmed that a new screensaver video file has been copied we can safely proceed to creating the registry keys
							//------------
							cLogger.WriteToFileThreadSafe("Creating screensaver registry entries. Level " + intTrackStatus.ToString() + ".", logToFile);
							//------------
							string registrySubkey = "Control Panel\\Desktop";
							// If Control Panel\Desktop cannot be opened, no screensaver value is
							// set, but the method still logs a normal exit.
							using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(registrySubkey, true))
							{
								if (rk != null)
								{
									intTrackStatus = 850;
									// SCRNSAVE.EXE is the Windows desktop value that names the
									// screensaver; it receives the full path of the installed
									// .scr.
									rk.SetValue("SCRNSAVE.EXE", System.IO.Path.GetFullPath(System.IO.Path.Combine(programFilesfolder(), "eltalor", "eltalorscrnsave.scr")), RegistryValueKind.String);
									//enforce default respect..
									intTrackStatus = 860;
									try
									{
										//enforce policy default (priority 1)
										//double enforcement (registry and function)
										if(getPolicyScreenSaveTimeOut() > 0)
										{
											try
											{
												setUserSettingScreenSaveTimeOut(getPolicyScreenSaveTimeOut());
											}
											catch{}
											
											try
											{
												SetScreenSaverTimeout(getPolicyScreenSaveTimeOut(), true);
											}
											catch{}
										}
										if(getPolicyScreenSaverIsSecure() > 0)
										{
											try
											{
												setUserSettingScreenSaverIsSecure(getPolicyScreenSaverIsSecure());
											}
											catch{}
											
											try
											{
												SetScreenSaverSecureState(true, true);
											}
											catch{}
										}
										
										//respect policy default (priority 2)
										//double enforcement (registry and function)
										if(getUserSettingScreenSaveTimeOut() <= 0)
										{
											// Fallbacks apply only when the setting is still not
											// positive after the policy step. For example, with no
											// policy and a user timeout of 0 the timeout becomes
											// 600 seconds, while a policy of 900 has already made
											// it positive and is kept.
											try
											{
												setUserSettingScreenSaveTimeOut(600);//use default 600 seconds
											}
											catch{}
																			
											try
											{
												SetScreenSaverTimeout(600, true); //use default 600 seconds
											}
											catch{}
										}
										// The same rule turns on password protection when neither
										// the policy nor the user has enabled it.
										if(getUserSettingScreenSaverIsSecure() <= 0)
										{
											try
											{
												setUserSettingScreenSaverIsSecure(1); // 0 off (not password protected) 1 on (password protected)
											}
											catch{}
																				
											try
											{
												SetScreenSaverSecureState(true, true);//require password on resume
											}
											catch{}
										}
										
										//EltaLor workaround for the screensaver blackscreen issue - Mar 2025
										//reference https://superuser.com/questions/1840002/black-screen-instead-of-showing-screen-saver-when-idle-for-a-while               
										
										//for grid (recommended ScreenSaveTimeOut + 120)
										//This would apply to all virtual desktop/AVD/onpremise - because they do not have UPS resources. (Mar03.2025)
										try
										{
											// Sets the AC lock-screen display-off timeout
											// (VIDEOCONLOCK) of the current scheme to the
											// screensaver timeout plus 120 seconds, so 600 becomes
											// 720. Close releases the process handle without
											// waiting for powercfg to finish.
											if(getUserSettingScreenSaveTimeOut() > 0) 
											{
										Process powercfg = new Process() { StartInfo = { FileName = "powercfg.exe"}  };
										powercfg.StartInfo.Arguments = "/SETACVALUEINDEX SCHEME_CURRENT SUB_VIDEO VIDEOCONLOCK " + (getUserSettingScreenSaveTimeOut() + 120).ToString();
										powercfg.StartInfo.UseShellExecute = false;
										powercfg.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
										powercfg.StartInfo.CreateNoWindow = true;
										powercfg.Start();
										powercfg.Close();
											}	
										}
										catch{}

										//end of EltaLor workaround
										
										rk.SetValue("ScreenSaveActive", "1", RegistryValueKind.String);
										
										try
										{  
											SetScreenSaverState(true, true);
										}
										catch {}
									}
									catch{}
								}
							}					
							// Logged after the registry block even if the key was null or a step
							// failed, since those paths log nothing.
							cLogger.WriteToFileThreadSafe("Exiting the screensaver management engine. Level " + intTrackStatus.ToString() + ".", logToFile);
						
						}
						else
						{
							// Items existed but none were staged, for example because every item
							// had zero or unparsable dimensions or every copy failed.
							cLogger.WriteToFileThreadSafe("Screensaver items were found but none were set. Level " + intTrackStatus.ToString() + ".", logToFile);
							cLogger.WriteToFileThreadSafe("Exiting the screensaver management engine. Level " + intTrackStatus.ToString() + ".", logToFile);
							System.Environment.Exit(10002);
						}
						//------------
					}
					else
					{
					// The empty-list case and the nothing-staged case share exit code 10002.
					cLogger.WriteToFileThreadSafe("No Screensaver items were found in the Personalization package. Level " + intTrackStatus.ToString() + ".", logToFile);
					cLogger.WriteToFileThreadSafe("Exiting the screensaver management engine. Level " + intTrackStatus.ToString() + ".", logToFile);
					System.Environment.Exit(10002);
					}
				}
				else
				{
					// Without the .scr under programFilesfolder(), no video is copied and no
					// registry value is touched.
					cLogger.WriteToFileThreadSafe("A required EltaLor application file is missing. Level " + intTrackStatus.ToString() + ".", logToFile);
					cLogger.WriteToFileThreadSafe("Exiting the screensaver management engine. Level " + intTrackStatus.ToString() + ".", logToFile);
					System.Environment.Exit(10111);	
				}
			}
            catch (Exception ex)
            {
				// Copy errors are caught locally, so the marker here points at other steps, e.g.
				// 850 when SCRNSAVE.EXE could not be written.
				cLogger.WriteToFileThreadSafe("Error: ScreenSaver processing engine failed. Level " + intTrackStatus.ToString() + ". Error message : " + ex.Message, logToFile);
                System.Environment.Exit(10011);	
            }
        }
		//-------------
    }
}
