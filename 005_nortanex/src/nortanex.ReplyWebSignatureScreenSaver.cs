/*
 * Runs a helper executable from versioned package folders in one of three modes (reply signature,
 * web signature, screensaver) and falls back to per-mode cleanup when no package succeeds. Each
 * method walks the caller's version list in order and maps a version to
 * "<base>\packages\<version>". It checks that the executable and its config file exist, starts the
 * helper hidden with a mode argument and blocks until it exits. The exit code decides whether to
 * record that version and stop, log and try the next version, or stop without loading. The methods
 * share no state; each keeps its own local success flag and log level and writes everything to the
 * logToFile path.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Management;
using System.Windows;
using System.DirectoryServices;
using System.Diagnostics;
using Microsoft.Win32;

namespace nortanex
{
	internal partial class nortanex
	{
		/// <summary>
		/// Tries each version in list order and runs the helper with "signature-reply". The first
		/// exit code 0 records the version through eltalorSelSIGR and ends the search. If no
		/// version loads, reply defaults are cleared through removeDefaultSignatureRegistry and
		/// deleteSigDefaultRegForProfiles, and the "eltalor_reply" data is removed.
		/// </summary>
		private static void LaunchEltaLorSIGReply
		(
			List<Version> wpFinalSelectedPackageVersionList,
			string logToFile
		)
		{
			// The outer catch logs the message of any exception, including one from the cleanup block.
			try
			{
				// procedureLevel only labels log lines. Each message prints the value set just
				// before it, so when a step moves, its assignment has to move with it or the log
				// shows the wrong level.
				int procedureLevel = 454;

				// Becomes true only on exit code 0, after eltalorSelSIGR has returned. The breaks
				// on 22569 and 10003 leave it false, so those paths still reach the cleanup block
				// below.
				bool bLoadedPackage = false;

				// List order is the order of preference, because the first success breaks out. An
				// empty list skips the loop entirely and goes straight to cleanup.
				foreach (Version v in wpFinalSelectedPackageVersionList) {

					cLogger.WriteToFileThreadSafe(
            			"The EltaLor Outlook Reply mail signature module will try and load package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
            			"Level " + procedureLevel.ToString() + ".",
            			logToFile
        			);
        
					procedureLevel = 455;
        
					// Building the specific working directory
					String SingleEltaLorWorkingDirectory = Path.Combine(
            			AppDomain.CurrentDomain.BaseDirectory,
            			"packages",                                                      // always "packages"
            			v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0')  // version sub-directory
        			);

					procedureLevel = 456;
        
					// Only the steps inside this try are handled per version: an exception logs
					// level 490 and the loop goes on to the next version. The path building above
					// sits outside it, so an exception there reaches the outer catch, ends the
					// loop and skips cleanup.
					try
					{
						// This level is overwritten before any message prints it, so it never
						// appears in the log.
						procedureLevel = 457;
        
            			// Checking if the folder exists or not
            			if (Directory.Exists(SingleEltaLorWorkingDirectory)) {

            				// The folder alone is not enough. Both eltalor.exe and
            				// eltalor.config must be present before the helper is started.
            				procedureLevel = 463;

            				// Combine the directory with file name (to get the complete path)
							string eltalorExePath = Path.Combine(SingleEltaLorWorkingDirectory, "eltalor.exe");

							// Checking if the required files exists in the working directory or not
            				if (File.Exists(eltalorExePath) && File.Exists(Path.Combine(SingleEltaLorWorkingDirectory, "eltalor.config"))) {

            					// This is the last level set before the launch. If Start throws,
            					// for example because the file cannot be executed, the catch
            					// replaces it with 490.
            					procedureLevel = 466;

	                			// A new Process is created for each version tried, and it is
	                			// closed once the exit code has been read.
	                			Process procEltaLor = new Process();

	                			// Set up the process to run silently in the working directory of the Single EltaLor binary and configuration file
	                			procEltaLor.StartInfo.FileName = eltalorExePath;
	                			// The argument selects the helper's mode. The sibling methods pass
	                			// "signature-web" and "screensaver" to the same executable name.
	                			procEltaLor.StartInfo.Arguments = "signature-reply";
	                			// With the working directory set to the package folder, any
	                			// relative path the helper opens resolves inside that version's
	                			// folder.
	                			procEltaLor.StartInfo.WorkingDirectory = SingleEltaLorWorkingDirectory;      // Package directory
	                			// CreateNoWindow takes effect only when UseShellExecute is false.
	                			// FileName is then started directly as an executable rather than
	                			// through shell associations.
	                			procEltaLor.StartInfo.UseShellExecute = false;
	                			procEltaLor.StartInfo.CreateNoWindow = true;
	                			procEltaLor.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

	                			// Start the process and wait for it to exit
				    			procEltaLor.Start();
				    			// WaitForExit has no timeout, so this thread blocks for as long as
				    			// the helper runs. ExitCode can only be read once the process has
				    			// exited.
				    			procEltaLor.WaitForExit();

				    			// Getting the exit code
								int nProcessExitCode = procEltaLor.ExitCode;

								// Close releases the process handle, and reading ExitCode after it
								// throws InvalidOperationException. The code must therefore be
								// read first, as it is above.
								procEltaLor.Close();

				    			// Perform exit code checks
	                			if (nProcessExitCode == 0) { // Successfully loaded the correct version

	                				// save entry in selected signature registry key
									eltalorSelSIGR(
										v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0')
									);

	                				// The level changes only after eltalorSelSIGR returns. If that
	                				// call throws, the inner catch logs 490, the flag stays false
	                				// and the loop tries the next version.
	                				procedureLevel = 468;

					                // Success is logged before the flag is set. The next version
					                // is never logged as attempted because of the break that
					                // follows.
					                cLogger.WriteToFileThreadSafe(
			            				"The EltaLor Outlook Reply message signature module has successfully loaded package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
			            				"Level " + procedureLevel.ToString() + ".",
			            				logToFile
			        				);

					                // Setting the flag is what skips the cleanup block after the
					                // loop.
					                bLoadedPackage = true;

									// Let's exit the loop
									break;
	                			}
	                			else if (nProcessExitCode == 22567) // Another instance already running
				                {
               						// Code 22567 does not stop the search: after the three
               						// messages the if-chain ends and the loop moves to the next
               						// version.
               						procedureLevel = 471;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Error: Another instance of EltaLor launcher is already running in the users context. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
               						cLogger.WriteToFileThreadSafe(
                    					"Continuing to the next package.." + 
                						" Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
					                // The name "eltalor-<version>.log" is built here only to point
					                // the reader at the helper's own log, for example
					                // eltalor-3.2.0015.0007.log.
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
				                }
				                else if (nProcessExitCode == 22568) // Staging location not available
				                {
               						// Code 22568 is also non-fatal; the loop goes on to the next
               						// version.
               						procedureLevel = 472;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Error: Temporary staging location is missing. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
               						cLogger.WriteToFileThreadSafe(
                    					"Continuing to the next package.." +
                						" Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
				                }
				                else if (nProcessExitCode == 22569) // Must always be launched using the launcher (no commandline params passed)
				                {
				                	// Let's exit the loop
				                    	
									procedureLevel = 474;
               
               						// Unlike 22567 and 22568, this branch writes no "Continuing"
               						// line, because it stops the search.
               						cLogger.WriteToFileThreadSafe(
                    					"Error: Incorrect launch method. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );

					                // Leaving here skips every remaining version with the flag
					                // still false, so the reply defaults and data are cleared even
					                // if a later package could have loaded.
					                break;
				                }
				                else if (nProcessExitCode == 22570) // Configuration file missing or can't be read
				                {
               						// Code 22570 is logged and the next version is tried.
               						procedureLevel = 476;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Error: Configuration file is missing or cannot be read. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
               						cLogger.WriteToFileThreadSafe(
                    					"Continuing to the next package.." +
                						" Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
				                }
				                else if (nProcessExitCode == 22571) // Required item missing or can't be read
				                {
               						// Code 22571 is logged and the next version is tried.
               						procedureLevel = 478;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Error: One or more items referenced in the package are missing. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
               						cLogger.WriteToFileThreadSafe(
                    					"Continuing to the next package.." +
                						" Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
				                }
								else if (nProcessExitCode == 10002) // No signatures in the package
				                {
				                	// Code 10002 does not break, so the next version is still
				                	// tried, although no "Continuing" line is written.
				                	procedureLevel = 480;
				                
				                	cLogger.WriteToFileThreadSafe(
				                    	"The package does not contain any Outlook Reply message Signatures. Level " + procedureLevel.ToString() + ".",
				                    	logToFile
				                );
				                cLogger.WriteToFileThreadSafe(
				                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
				                        	"Level " + procedureLevel.ToString() + ".",
				                    	logToFile
				                );
				                }
								else if (nProcessExitCode == 10003) // No Outlook accounts found
				                {
				                	// Let's exit the loop

				                	procedureLevel = 481;

									// Code 10003 ends the search like 22569, so cleanup runs after
									// the loop.
									cLogger.WriteToFileThreadSafe(
				                    	"No Outlook accounts were identified. Level " + procedureLevel.ToString() + ".",
				                    	logToFile
				                );
				                cLogger.WriteToFileThreadSafe(
				                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
				                        	"Level " + procedureLevel.ToString() + ".",
				                    	logToFile
				                );

				                	// Because of this break, any remaining package versions are
				                	// never launched.
				                	break;
				                }
								else if (nProcessExitCode == 10007) // User data for placeholders not available
				                {
				                	// Code 10007 sets the same level, 480, as code 10002. Only the
				                	// message text tells the two apart in the log, and the loop
				                	// continues.
				                	procedureLevel = 480;
				                
									cLogger.WriteToFileThreadSafe(
					                    "User data not available for Signature placeholders. Level " + procedureLevel.ToString() + ".",
					                    logToFile
					                );
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
				                }
				                else if (nProcessExitCode == 10011) // Signature processing engine failed
				                {
               						// Code 10011 is logged and the next version is tried.
               						procedureLevel = 482;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Error: The Outlook Reply message Signature processing engine failed. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
				                }
				                else
				                {
               						// Any exit code not listed above, including negative ones,
               						// lands here and the loop continues.
               						procedureLevel = 484;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Unknown error. Please review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
                    					"Level " + procedureLevel.ToString() + ".",
                   						logToFile
               						);
				                }
				            }
				            else
				            {
           						// The folder exists but the executable, the config or both are
           						// absent. No process is started and the next version is tried.
           						procedureLevel = 486;
				            
               					cLogger.WriteToFileThreadSafe(
                    				"Required binary and/or configuration files not found for package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
                					"Level " + procedureLevel.ToString() + ".",
                    				logToFile
               					);
				            }
			    		}
			    		else
			    		{
           					// The version's folder does not exist, so nothing is launched for it.
           					procedureLevel = 488;

					        cLogger.WriteToFileThreadSafe(
			            		"The EltaLor Outlook Reply message signature module could not find package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + " or the EltaLor binary. " +
			            		"Level " + procedureLevel.ToString() + ".",
			            		logToFile
			        		);
			    		}
					}
					catch (Exception ex)
					{
           				// Any exception from the checks, the launch, the exit-code handling or
           				// eltalorSelSIGR is logged here with its message, and the loop continues.
           				procedureLevel = 490;

				        cLogger.WriteToFileThreadSafe(
			            	"The EltaLor Outlook Reply message signature module failed to load package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
			            	"Level " + procedureLevel.ToString() + ".",
			            	logToFile
			        	);

			        	cLogger.WriteToFileThreadSafe(
			            	ex.Message,
			            	logToFile
			        	);
					}
    			}

    			// Reached after an empty list, after every version failed, or after a break on
    			// 22569 or 10003.
    			if (bLoadedPackage == false) {

    				// The cleanup messages share level 494 with the "exited without loading"
    				// message.
    				procedureLevel = 494;

                	cLogger.WriteToFileThreadSafe(
		                "The EltaLor Outlook Reply mail signature module exited without loading any packages. Level " + procedureLevel.ToString() + ".",
		                logToFile
		            );

		        	cLogger.WriteToFileThreadSafe(
		                "Removing EltaLor Reply mail Outlook signature files for the user. Level " + procedureLevel.ToString() + ".",
		                logToFile
		            );

		        	// Remove the sig Reply number for Outlook
                	// this is specificly for if we failed to load so we set the default sig Reply key correctly for manual integration
					removeDefaultSignatureRegistry("reply");

					// These are the per-version profile key paths passed to
					// deleteSigDefaultRegForProfiles, one for each major number from 1 to 30.
					List<string> outlook_profiles_conditions = new List<string>();

					// The loop yields 30 paths. For example, n = 16 produces the segment "16.0",
					// giving "Software\...\16.0\...\Profiles\".
					for (int n = 1; n <= 30; n++) {
						outlook_profiles_conditions.Add(@"Software\Microsoft\Office\" + n.ToString() + ".0\\Outlook\\Profiles\\");
					}

					// Each path is opened under HKEY_CURRENT_USER with the "reply" mode, so only
					// the running user's hive is touched.
					foreach (string hklm_sub_key in outlook_profiles_conditions) {

						// For the HKEY_CURRENT_USER
						deleteSigDefaultRegForProfiles(Registry.CurrentUser, hklm_sub_key, "reply");
					}

					// Remove signature data
        			removeEltaLorSignatureData(
        				"eltalor_reply"
        			);

    			}

			} catch (Exception ex) { cLogger.WriteToFileThreadSafe(ex.Message, logToFile); }
		}

		/// <summary>
		/// Follows the same search as the reply method with "signature-web", recording success
		/// through eltalorSelSIGW. It also skips a package whose executable file version is lower
		/// than 55.1.2.4. When nothing loads, only "eltalor_web" data is removed.
		/// </summary>
		private static void LaunchEltaLorSIGWeb
		(
			List<Version> wpFinalSelectedPackageVersionList,
			string logToFile
		)
		{
			// The outer catch logs the message of any exception, including one from the cleanup block.
			try
			{
				// This method reuses the level numbers 454 to 494 from the reply method, so the
				// message text, not the level, shows which mode wrote a line.
				int procedureLevel = 454;

				// Set only on exit code 0. The breaks on 22569 and 10003 leave it false, so the
				// cleanup below still runs.
				bool bLoadedPackage = false;

				// First success wins; an empty list goes straight to cleanup.
				foreach (Version v in wpFinalSelectedPackageVersionList) {

					// The padded version text, such as "3.2.0015.0007", must match the folder name
					// and the helper log name built further down.
					cLogger.WriteToFileThreadSafe(
            			"The EltaLor Outlook Web mail signature module will try and load package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
            			"Level " + procedureLevel.ToString() + ".",
            			logToFile
        			);
        
					// As in the reply method, building the path sits outside the per-version try,
					// so an exception here ends the loop through the outer catch.
					procedureLevel = 455;
        
					// Building the specific working directory
					String SingleEltaLorWorkingDirectory = Path.Combine(
            			AppDomain.CurrentDomain.BaseDirectory,
            			"packages",                                                      // always "packages"
            			v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0')  // version sub-directory
        			);

					procedureLevel = 456;
        
					// Exceptions in here are logged at level 490 and the loop moves on to the next
					// version.
					try
					{
						procedureLevel = 457;
        
            			// Checking if the folder exists or not
            			if (Directory.Exists(SingleEltaLorWorkingDirectory)) {

            				procedureLevel = 463;

            				// Combine the directory with file name (to get the complete path)
							string eltalorExePath = Path.Combine(SingleEltaLorWorkingDirectory, "eltalor.exe");

							// Checking if the required files exists in the working directory or not
            				if (File.Exists(eltalorExePath) && File.Exists(Path.Combine(SingleEltaLorWorkingDirectory, "eltalor.config"))) {

            					// Getting file version
								Version eltalor_filever = getFileVersion(
            						Path.Combine(SingleEltaLorWorkingDirectory, @"eltalor.exe")
            					);

            					// "55.1.2.4" is when Web signature was introduced
            					if (eltalor_filever >= new Version("55.1.2.4")) {

	            					procedureLevel = 466;

									// The process is set up exactly as in the reply method except
									// for the argument.
									Process procEltaLor = new Process();

									// Set up the process to run silently in the working directory of the Single EltaLor binary and configuration file
									procEltaLor.StartInfo.FileName = eltalorExePath;
									// This argument selects web signature processing in the
									// helper.
									procEltaLor.StartInfo.Arguments = "signature-web";
									procEltaLor.StartInfo.WorkingDirectory = SingleEltaLorWorkingDirectory;      // Package directory
									procEltaLor.StartInfo.UseShellExecute = false;
									procEltaLor.StartInfo.CreateNoWindow = true;
									procEltaLor.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

									// Start the process and wait for it to exit
				    				procEltaLor.Start();
				    				// Blocks without a timeout until the helper exits; ExitCode is
				    				// valid only after that.
				    				procEltaLor.WaitForExit();

				    				// Getting the exit code
									int nProcessExitCode = procEltaLor.ExitCode;

									// Close comes after ExitCode has been read, because reading it
									// afterwards throws.
									procEltaLor.Close();

				    				// Perform exit code checks
		                			if (nProcessExitCode == 0) { // Successfully loaded the correct version

		                				// save entry in selected signature registry key
										eltalorSelSIGW(
											v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0')
										);

		                				// If eltalorSelSIGW throws before this point, the flag
		                				// stays false and the next version is tried.
		                				procedureLevel = 468;

						                // Success is logged, then the flag is set and the loop
						                // ends.
						                cLogger.WriteToFileThreadSafe(
				            				"The EltaLor Outlook Web message signature module has successfully loaded package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
				            				"Level " + procedureLevel.ToString() + ".",
				            				logToFile
				        				);

						                // This flag is the only thing that prevents removal of the
						                // "eltalor_web" data.
						                bLoadedPackage = true;

										// Let's exit the loop
										break;
		                			}
		                			else if (nProcessExitCode == 22567) // Another instance already running
					                {
	               						// Code 22567 is logged and the search continues with the
	               						// next version.
	               						procedureLevel = 471;
	               
	               						cLogger.WriteToFileThreadSafe(
	                    					"Error: Another instance of EltaLor launcher is already running in the users context. Level " + procedureLevel.ToString() + ".",
	                    					logToFile
	               						);
	               
	               						cLogger.WriteToFileThreadSafe(
	                    					"Continuing to the next package.." + 
	                						" Level " + procedureLevel.ToString() + ".",
	                    					logToFile
	               						);
						                cLogger.WriteToFileThreadSafe(
						                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
						                        	"Level " + procedureLevel.ToString() + ".",
						                    	logToFile
						                );
					                }
					                else if (nProcessExitCode == 22568) // Staging location not available
					                {
	               						// Code 22568 is logged and the search continues.
	               						procedureLevel = 472;
	               
	               						cLogger.WriteToFileThreadSafe(
	                    					"Error: Temporary staging location is missing. Level " + procedureLevel.ToString() + ".",
	                    					logToFile
	               						);
	               
	               						cLogger.WriteToFileThreadSafe(
	                    					"Continuing to the next package.." +
	                						" Level " + procedureLevel.ToString() + ".",
	                    					logToFile
	               						);
	               
						                cLogger.WriteToFileThreadSafe(
						                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
						                        	"Level " + procedureLevel.ToString() + ".",
						                    	logToFile
						                );
					                }
					                else if (nProcessExitCode == 22569) // Must always be launched using the launcher (no commandline params passed)
					                {
					                	// Let's exit the loop
					                    	
										procedureLevel = 474;
	               
	               						// Code 22569 ends the whole search with no success, so
	               						// cleanup runs.
	               						cLogger.WriteToFileThreadSafe(
	                    					"Error: Incorrect launch method. Level " + procedureLevel.ToString() + ".",
	                    					logToFile
	               						);
						                cLogger.WriteToFileThreadSafe(
						                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
						                        	"Level " + procedureLevel.ToString() + ".",
						                    	logToFile
						                );

						                // Remaining versions are not tried after this break.
						                break;
					                }
					                else if (nProcessExitCode == 22570) // Configuration file missing or can't be read
					                {
	               						// Code 22570 is logged and the next version is tried.
	               						procedureLevel = 476;
	               
	               						cLogger.WriteToFileThreadSafe(
	                    					"Error: Configuration file is missing or cannot be read. Level " + procedureLevel.ToString() + ".",
	                    					logToFile
	               						);
	               
	               						cLogger.WriteToFileThreadSafe(
	                    					"Continuing to the next package.." +
	                						" Level " + procedureLevel.ToString() + ".",
	                    					logToFile
	               						);
	               
						                cLogger.WriteToFileThreadSafe(
						                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
						                        	"Level " + procedureLevel.ToString() + ".",
						                    	logToFile
						                );
					                }
					                else if (nProcessExitCode == 22571) // Required item missing or can't be read
					                {
	               						// Code 22571 is logged and the next version is tried.
	               						procedureLevel = 478;
	               
	               						cLogger.WriteToFileThreadSafe(
	                    					"Error: One or more items referenced in the package are missing. Level " + procedureLevel.ToString() + ".",
	                    					logToFile
	               						);
	               
	               						cLogger.WriteToFileThreadSafe(
	                    					"Continuing to the next package.." +
	                						" Level " + procedureLevel.ToString() + ".",
	                    					logToFile
	               						);
						                cLogger.WriteToFileThreadSafe(
						                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
						                        	"Level " + procedureLevel.ToString() + ".",
						                    	logToFile
						                );
					                }
									else if (nProcessExitCode == 10002) // No signatures in the package
					                {
					                	// Code 10002 continues the search, though no "Continuing"
					                	// line is written.
					                	procedureLevel = 480;
					                
					                	cLogger.WriteToFileThreadSafe(
					                    	"The package does not contain any Outlook Web message Signatures. Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
					                }
									else if (nProcessExitCode == 10003) // No Outlook accounts found
					                {
					                	// Let's exit the loop

					                	procedureLevel = 481;

										// Code 10003 ends the search, and the web data is removed
										// afterwards.
										cLogger.WriteToFileThreadSafe(
					                    	"No Outlook accounts were identified (User defined or Outlook Classic). Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );

					                	// This break skips the remaining versions.
					                	break;
					                }
									else if (nProcessExitCode == 10007) // User data for placeholders not available
					                {
					                	// Code 10007 shares level 480 with 10002; the loop
					                	// continues.
					                	procedureLevel = 480;
					                
										cLogger.WriteToFileThreadSafe(
						                    "User data not available for Signature placeholders. Level " + procedureLevel.ToString() + ".",
						                    logToFile
						                );
						                cLogger.WriteToFileThreadSafe(
						                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
						                        	"Level " + procedureLevel.ToString() + ".",
						                    	logToFile
						                );
					                }
					                else if (nProcessExitCode == 10011) // Signature processing engine failed
					                {
	               						// Code 10011 is logged and the next version is tried.
	               						procedureLevel = 482;
	               
	               						cLogger.WriteToFileThreadSafe(
	                    					"Error: The Outlook Web message Signature processing engine failed. Level " + procedureLevel.ToString() + ".",
	                    					logToFile
	               						);
	               
						                cLogger.WriteToFileThreadSafe(
						                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
						                        	"Level " + procedureLevel.ToString() + ".",
						                    	logToFile
						                );
					                }
					                else
					                {
	               						// Any other exit code is logged generically and the loop
	               						// continues.
	               						procedureLevel = 484;
	               
	               						cLogger.WriteToFileThreadSafe(
	                    					"Unknown error. Please review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
	                    					"Level " + procedureLevel.ToString() + ".",
	                   						logToFile
	               						);
					                }
					            } else {
					            	procedureLevel = 486;

	               					cLogger.WriteToFileThreadSafe(
	                    				"The package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + " does not support Web signatures. " +
	                					"Level " + procedureLevel.ToString() + ".",
	                    				logToFile
	               					);
					            }
				            }
				            else
				            {
           						// The executable or config is absent, so there is no version check
           						// and no launch.
           						procedureLevel = 486;
				            
               					cLogger.WriteToFileThreadSafe(
                    				"Required binary and/or configuration files not found for package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
                					"Level " + procedureLevel.ToString() + ".",
                    				logToFile
               					);
				            }
			    		}
			    		else
			    		{
           					// The version's folder does not exist.
           					procedureLevel = 488;

					        cLogger.WriteToFileThreadSafe(
			            		"The EltaLor Outlook Web message signature module could not find package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + " or the EltaLor binary. " +
			            		"Level " + procedureLevel.ToString() + ".",
			            		logToFile
			        		);
			    		}
					}
					catch (Exception ex)
					{
           				// Logs the failing version, then the exception message on its own line.
           				procedureLevel = 490;

				        cLogger.WriteToFileThreadSafe(
			            	"The EltaLor Outlook Web message signature module failed to load package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
			            	"Level " + procedureLevel.ToString() + ".",
			            	logToFile
			        	);

			        	cLogger.WriteToFileThreadSafe(
			            	ex.Message,
			            	logToFile
			        	);
					}
    			}

    			// The web cleanup only removes the "eltalor_web" data. It does not touch any
    			// registry defaults.
    			if (bLoadedPackage == false) {

    				// Reached after an empty list, after every version failed or was too old, or
    				// after a break on 22569 or 10003.
    				procedureLevel = 494;

                	cLogger.WriteToFileThreadSafe(
		                "The EltaLor Outlook Web mail signature module exited without loading any packages. Level " + procedureLevel.ToString() + ".",
		                logToFile
		            );

		        	// The removal message shares level 494 with the message before it.
		        	cLogger.WriteToFileThreadSafe(
		                "Removing EltaLor Web mail Outlook signature files for the user. Level " + procedureLevel.ToString() + ".",
		                logToFile
		            );

					// Remove signature data
        			removeEltaLorSignatureData(
        				"eltalor_web"
        			);
    			}

			} catch (Exception ex) { cLogger.WriteToFileThreadSafe(ex.Message, logToFile); }
		}

		/// <summary>
		/// Runs the helper with "screensaver" for each version until one exits with 0, recording it
		/// through eltalorSelSS. Besides the shared codes it handles 10001 and 10111, and 10111
		/// stops the search. When nothing loads it calls goBackToSSDefaults.
		/// </summary>
		private static void LaunchEltaLorSS
		(
			List<Version> wpFinalSelectedPackageVersionList,
			string logToFile
		)
		{
			// The outer catch logs the message of any exception, including one from goBackToSSDefaults.
			try
			{
				// Becomes true only after exit code 0 and a completed eltalorSelSS call. The
				// breaks on 22569 and 10111 leave it false.
				bool bLoadedPackage = false;

				// Screensaver levels run from 554 to 594, so they do not overlap the signature
				// methods' range of 454 to 494.
				int procedureLevel = 554;
				
				// Versions are tried in list order; an empty list leads straight to
				// goBackToSSDefaults.
				foreach (Version v in wpFinalSelectedPackageVersionList) {

					// The version text, for example "3.2.0015.0007", is the same string used as
					// the folder name and the helper log name.
					cLogger.WriteToFileThreadSafe(
            			"The EltaLor Screensaver module will try and load package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
            			"Level " + procedureLevel.ToString() + ".",
            			logToFile
        			);
        
					// The package path below is built outside the per-version try, so an exception
					// there ends the loop and skips the defaults reset.
					procedureLevel = 555;
        
					// Building the specific working directory
					String SingleEltaLorWorkingDirectory = Path.Combine(
            			AppDomain.CurrentDomain.BaseDirectory,
            			"packages",                                                      // always "packages"
            			v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0')  // version sub-directory
        			);

					// Overwritten at once by 557, so this value never reaches the log.
					procedureLevel = 556;
        
					// An exception inside this try is logged at level 592 and the loop continues.
					try
					{
						// Overwritten by a later level before anything is logged.
						procedureLevel = 557;
        
            			// Checking if the folder exists or not
            			if (Directory.Exists(SingleEltaLorWorkingDirectory)) {

            				// The folder alone is not enough; both files must be present before
            				// the helper starts.
            				procedureLevel = 563;

            				// Combine the directory with file name (to get the complete path)
							string eltalorExePath = Path.Combine(SingleEltaLorWorkingDirectory, "eltalor.exe");

							// Checking if the required files exists in the working directory or not
            				if (File.Exists(eltalorExePath) && File.Exists(Path.Combine(SingleEltaLorWorkingDirectory, "eltalor.config"))) {

            					// This is the last level before the launch. A failing Start shows
            					// up as 592 from the catch.
            					procedureLevel = 566;

	                			// A new Process is created per attempt and closed after its exit
	                			// code has been read.
	                			Process procEltaLor = new Process();

	                			// Set up the process to run silently in the working directory of the Single EltaLor binary and configuration file
	                			procEltaLor.StartInfo.FileName = eltalorExePath;
	                			// This argument selects screensaver processing in the helper.
	                			procEltaLor.StartInfo.Arguments = "screensaver";
	                			procEltaLor.StartInfo.WorkingDirectory = SingleEltaLorWorkingDirectory;      // Package directory
	                			// CreateNoWindow applies only when UseShellExecute is false, so
	                			// together they start the helper with no window.
	                			procEltaLor.StartInfo.UseShellExecute = false;
	                			procEltaLor.StartInfo.CreateNoWindow = true;
	                			procEltaLor.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

	                			// Start the process and wait for it to exit
				    			procEltaLor.Start();
				    			// There is no timeout, so a helper that never exits holds this
				    			// thread indefinitely.
				    			procEltaLor.WaitForExit();

				    			// Getting the exit code
								int nProcessExitCode = procEltaLor.ExitCode;

								// The exit code has already been copied, so closing here is safe;
								// reading it after Close would throw.
								procEltaLor.Close();

				    			// Perform exit code checks
	                			if (nProcessExitCode == 0) { // Successfully loaded the correct version

	                				// save entry in selected screensaver registry key
									eltalorSelSS(
										v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0')
									);

	                				// If eltalorSelSS throws before this point, the flag stays
	                				// false and the loop moves to the next version.
	                				procedureLevel = 568;

					                // After this message the flag is set and the loop ends.
					                cLogger.WriteToFileThreadSafe(
			            				"The EltaLor Screensaver module has successfully loaded package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
			            				"Level " + procedureLevel.ToString() + ".",
			            				logToFile
			        				);

					                // Keeps goBackToSSDefaults from running after the loop.
					                bLoadedPackage = true;

									// Let's exit the loop
									break;
	                			}
	                			else if (nProcessExitCode == 22567) // Another instance already running
				                {
               						// Code 22567 is logged and the next version is tried.
               						procedureLevel = 570;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Error: Another instance of EltaLor launcher is already running in the users context. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
               						cLogger.WriteToFileThreadSafe(
                    					"Continuing to the next package.." + 
                						" Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
				                }
				                else if (nProcessExitCode == 22568) // Staging location not available
				                {
               						// Code 22568 is logged and the next version is tried.
               						procedureLevel = 572;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Error: Temporary staging location is missing. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
               						cLogger.WriteToFileThreadSafe(
                    					"Continuing to the next package.." +
                						" Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
				                }
				                else if (nProcessExitCode == 22569) // Must always be launched using the launcher (no commandline params passed)
				                {
				                	// Let's exit the loop
				                    	
									procedureLevel = 574;
               
               						// Code 22569 stops the search and the defaults are restored
               						// afterwards.
               						cLogger.WriteToFileThreadSafe(
                    					"Error: Incorrect launch method. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );

					                // No later version is launched after this break.
					                break;
				                }
				                else if (nProcessExitCode == 22570) // Configuration file missing or can't be read
				                {
               						// Code 22570 is logged and the loop continues.
               						procedureLevel = 576;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Error: Configuration file is missing or cannot be read. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
               						cLogger.WriteToFileThreadSafe(
                    					"Continuing to the next package.." +
                						" Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
				                }
				                else if (nProcessExitCode == 22571) // Required item missing or can't be read
				                {
               						// Code 22571 is logged and the loop continues.
               						procedureLevel = 578;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Error: One or more items referenced in the package are missing. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
               						cLogger.WriteToFileThreadSafe(
                    					"Continuing to the next package.." +
                						" Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
				                }
				                else if (nProcessExitCode == 10001) // Screensaver file not found after copy
				                {
				                	// Code 10001 exists only in this mode. It is logged and the
				                	// next version is tried.
				                	procedureLevel = 580;

									cLogger.WriteToFileThreadSafe(
                    					"Error : Screensaver file not found after copy. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);

               						cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
					                
				                }
								else if (nProcessExitCode == 10002) // No screensaver items in the package
				                {
				                	// Code 10002 continues the search; here it means the package
				                	// had no screensaver items.
				                	procedureLevel = 582;
				                
				                	cLogger.WriteToFileThreadSafe(
				                    	"No Screensaver items were found in the Personalization package. Level " + procedureLevel.ToString() + ".",
				                    	logToFile
				                );
				                cLogger.WriteToFileThreadSafe(
				                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
				                        	"Level " + procedureLevel.ToString() + ".",
				                    	logToFile
				                );
				                }
				                else if (nProcessExitCode == 10011) // Screensaver processing engine failed
				                {
               						// Code 10011 is logged and the next version is tried.
               						procedureLevel = 584;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Error: ScreenSaver processing engine failed. Level " + procedureLevel.ToString() + ".",
                    					logToFile
               						);
               
					                cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );
				                }
				                else if (nProcessExitCode == 10111)
				                {
				                	// Code 10111 stops the search, and it reuses level 574 from
				                	// the 22569 branch. Only the message text separates the two in
				                	// the log.
				                	procedureLevel = 574;
				                	
				                	// Let's exit the loop

				                	cLogger.WriteToFileThreadSafe(
					                    "A required EltaLor application file is missing. Level " + procedureLevel.ToString() + ".",
					                    logToFile
					                );
					                
        					        cLogger.WriteToFileThreadSafe(
					                    	"Also review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
					                        	"Level " + procedureLevel.ToString() + ".",
					                    	logToFile
					                );

				                	// Exits with the flag still false, so goBackToSSDefaults runs.
				                	break;
				                }
				                else
				                {
               						// Any other code, including 10003 and 10007, which this mode
               						// does not list, lands here and the loop continues.
               						procedureLevel = 586;
               
               						cLogger.WriteToFileThreadSafe(
                    					"Unknown error. Please review \"eltalor-" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ".log\". " +
                    					"Level " + procedureLevel.ToString() + ".",
                   						logToFile
               						);
				                }
				            }
				            else
				            {
           						// The executable or config is absent in the version folder, so
           						// nothing is launched.
           						procedureLevel = 588;
				            
               					cLogger.WriteToFileThreadSafe(
                    				"Required binary and/or configuration files not found for package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
                					"Level " + procedureLevel.ToString() + ".",
                    				logToFile
               					);
				            }
			    		}
			    		else
			    		{
           					// The version's folder does not exist.
           					procedureLevel = 590;

					        cLogger.WriteToFileThreadSafe(
			            		"The EltaLor Screensaver module could not find package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + " or the EltaLor binary. " +
			            		"Level " + procedureLevel.ToString() + ".",
			            		logToFile
			        		);
			    		}
					}
					catch (Exception ex)
					{
           				// Logs the version that failed, then the exception message separately.
           				procedureLevel = 592;

				        cLogger.WriteToFileThreadSafe(
			            	"The EltaLor Screensaver module failed to load package version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString().PadLeft(4, '0') + "." + v.Revision.ToString().PadLeft(4, '0') + ". " +
			            	"Level " + procedureLevel.ToString() + ".",
			            	logToFile
			        	);

			        	cLogger.WriteToFileThreadSafe(
			            	ex.Message,
			            	logToFile
			        	);
					}
    			}

    			// Reached after an empty list, after every version failed, or after a break on
    			// 22569 or 10111.
    			if (bLoadedPackage == false) {

    				// Both messages below print level 594.
    				procedureLevel = 594;

                	cLogger.WriteToFileThreadSafe(
		                "The EltaLor Screensaver module exited without loading any packages. Level " + procedureLevel.ToString() + ".",
		                logToFile
		            );

		        	// The reset is a single call; any exception from it is logged by the outer
		        	// catch.
		        	cLogger.WriteToFileThreadSafe(
		                "Removing EltaLor Screensaver files and settings for the user. Level " + procedureLevel.ToString() + ".",
		                logToFile
		            );

					// Go back to the screensaver defaults
					goBackToSSDefaults();
    			}

			} catch (Exception ex) { cLogger.WriteToFileThreadSafe(ex.Message, logToFile); }
		}
	}
}
