/*
 * Picks the package that supplies the desktop background, the lock screen or the new Outlook
 * signature by running each package's eltalor.exe helper in the matching mode and reading its exit
 * code. All three methods walk the caller's version list in order, look in packages\<version>
 * under the application folder, start the helper hidden and wait for it. Exit code 0 records that
 * version through eltalorSelBG, eltalorSelLS or eltalorSelSIGN and ends the search, while other
 * codes either try the next version or stop it. When nothing loads, background and lock screen
 * revert to Windows defaults, while signature settings and data are removed.
 */
using System;
using System.IO;
using System.Management;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;
using System.Threading;
using System.Drawing.Imaging;
using Brushes = System.Drawing.Brushes;
using Screen = System.Windows.Forms.Screen;
using System.Windows;
using System.Security.Cryptography;
using System.Windows.Interop;
using Image = System.Drawing.Image;
using Color = System.Drawing.Color;

namespace nortanex
{
	partial class nortanex

	{

		#region InfoLauncher

		/// <summary>
		/// Tries each package version in list order and keeps the first one whose helper exits with
		/// 0, so the list order is the priority order. Only one package is ever applied. An empty
		/// list skips the loop and goes straight to the Windows default background.
		/// </summary>
		static void LaunchEltaLorBG(List<System.Version> wpFinalSelectedPackageVersionList, String logToFile)

		{

			// Anything thrown outside the per-package try ends the method here with nothing
			// logged. That includes a null list, a null version entry or a failure while restoring
			// defaults.
			try

			{

				#region eltalor get and launch binaries for BG

				// Stays false unless a helper run returns 0 and eltalorSelBG completes without
				// throwing. Any other outcome, including every break below, ends with the defaults
				// restored.
				bool BGloaded = false;

				// The Level numbers written to the log trace how far each attempt got. This module
				// uses the 3xx range, the lock screen module the 63xx range and the signature
				// module the 4xx range, so a Level value in the log identifies both module and
				// step.
				int wperrorlvl = 355;

				// A null list makes foreach throw before any log line, and the outer catch then
				// returns without restoring defaults. Duplicate versions are not removed, so the
				// same package folder can be tried and its helper run more than once.
				foreach (System.Version wpfinalver in wpFinalSelectedPackageVersionList)

				{

					cLogger.WriteToFileThreadSafe("The EltaLor Desktop background module will try and load package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

					// The folder name must be built exactly as in the log lines, with padded Build
					// and Revision, for example packages\2.1.0005.0012 under the application
					// folder. Changing the format here without changing the others breaks the
					// lookup.
					String launchDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"packages", wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0'));

					// This line and the two before it run outside the inner try. A null version
					// entry therefore throws before any per-package handling and abandons the
					// whole list without the default fallback.
					wperrorlvl = 356;

					// The inner try isolates one package. An exception inside it is logged and the
					// loop moves on, so a broken package does not stop lower-priority versions
					// from being tried.
					try

					{

						// Every branch and the catch assign their own Level before logging.
						// Because of this, the step values 356, 357, 363, 366 and 368 are never
						// written to the log by this method. They only matter while the code runs.
						wperrorlvl = 357;

						// A missing folder, or missing exe or config, only logs and then falls
						// through to the next version. It is not treated as a stopping error.
						if (Directory.Exists(launchDir) == true)

						{

							// File.Exists returns false rather than throwing when the path cannot
							// be accessed. An access problem here therefore shows up as the 395
							// message, not as an exception.
							wperrorlvl = 363;

							// Both the helper and its config must exist before anything is
							// started. The helper itself also reports an unreadable config as
							// 22570.
							if (File.Exists(Path.Combine(launchDir, "eltalor.exe")) == true && File.Exists(Path.Combine(launchDir, "eltalor.config")) == true)

							{

								wperrorlvl = 366;

								// UseShellExecute must be false for CreateNoWindow to take effect.
								// The working directory is the package folder, so relative paths
								// used by the helper resolve inside that package. The "background"
								// argument selects the desktop background mode.
								Process wpsecproc = new Process {   StartInfo = { FileName = Path.Combine(launchDir, "eltalor.exe"), Arguments = "background", WorkingDirectory = launchDir, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true   }}  ;

								// Start throws if the file cannot be started, for example when it
								// is not a valid executable. The inner catch turns that into a
								// Level 398 entry, and the next version is tried.
								wpsecproc.Start();

								// WaitForExit has no timeout, so a helper that never exits blocks
								// this thread, and every later package, for good. It must come
								// before ExitCode, which throws while the process is still
								// running.
								wpsecproc.WaitForExit();

								// ExitCode is read before Close because Close releases the
								// process handle, after which ExitCode can no longer be read.
								int ec = wpsecproc.ExitCode;

								wpsecproc.Close();

								wperrorlvl = 368;

								// Only 0 counts as success. Each non-zero code either moves on to
								// the next package (continue) or gives up on all remaining
								// packages (break).
								if (ec == 0)

								{

									// This runs before BGloaded is set. If it throws, the inner
									// catch logs the failure, the flag stays false and the next
									// package version is tried.
									eltalorSelBG(wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0'));

									// Level 372 is reached only after eltalorSelBG returned
									// normally. The success message therefore means the selection
									// was recorded as well as the helper exiting with 0.
									wperrorlvl = 372;

									cLogger.WriteToFileThreadSafe("The EltaLor Desktop background module has successfully loaded package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

									BGloaded = true;

									// Leaving the loop here skips every lower-priority version;
									// they are neither run nor logged.
									break;

								}

								else if (ec == 10003)

								{

									// In this module 10003 is a per-package problem and the search
									// goes on. In the signature module the same code ends the
									// search.
									wperrorlvl = 378;

									cLogger.WriteToFileThreadSafe("Error: Could not find a desktop background image for one or more Screens. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									// Here continue has the same effect as reaching the end of the
									// loop body, because nothing follows the if chain. Only the
									// break branches change which packages run.
									continue;

								}

								else if (ec == 22567)

								{

									// The next version's helper is started at once, with no delay
									// and no retry of this one.
									wperrorlvl = 380;

									cLogger.WriteToFileThreadSafe("Error: Another instance of EltaLor launcher is already running in the users context. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 22568)

								{

									wperrorlvl = 382;

									cLogger.WriteToFileThreadSafe("Error: Temporary staging location is missing. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 22569)

								{

									// A launch-method error stops the search at once. The
									// remaining versions are not tried, and the code goes straight
									// to the Windows default background.
									wperrorlvl = 384;

									cLogger.WriteToFileThreadSafe("Error: Incorrect launch method. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									break;

								}

								else if (ec == 22570)

								{

									wperrorlvl = 386;

									cLogger.WriteToFileThreadSafe("Error: Configuration file is missing or cannot be read. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 22571)

								{

									// This code means items the package refers to are missing. A
									// later version is then given its turn.
									wperrorlvl = 388;

									cLogger.WriteToFileThreadSafe("Error: One or more items referenced in the package are missing. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 10002)

								{

									// A package without background images is skipped, so a later
									// version that has images can apply.
									wperrorlvl = 389;

									cLogger.WriteToFileThreadSafe("The package does not contain any desktop background images. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 10001)

								{

									// Here 10001 breaks out of the loop, so no later version is
									// tried. In the lock screen module the same code moves on to
									// the next package instead.
									wperrorlvl = 390;

									cLogger.WriteToFileThreadSafe("Error: The initialization of the Component Object Model (COM) failed multiple times. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Error: This situation typically arises when there’s an issue with the display driver, which leads to failures in the initialization of the Component Object Model (COM). Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									break;

								}

								else if (ec == 10011)

								{

									// An engine exception is treated as specific to this package,
									// and the next version is tried.
									wperrorlvl = 392;

									cLogger.WriteToFileThreadSafe("Error: The desktop background processing engine failed with an exception. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else

								{

									// Any other code lands here, including negative or unlisted
									// values, and the next version is tried. A new helper code
									// needs its own branch if it must stop the search.
									wperrorlvl = 393;

									cLogger.WriteToFileThreadSafe("Unknown error. Please review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

							}

							else

							{

								// A missing exe and a missing config both give this one message.
								// The log does not say which of the two was absent.
								wperrorlvl = 395;

								cLogger.WriteToFileThreadSafe("Required binary and/or configuration files not found for package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

							}

						}

						else

						{

							// Reached when the folder for this version does not exist under
							// packages.
							wperrorlvl = 396;

							cLogger.WriteToFileThreadSafe("The EltaLor Desktop background module could not find package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + " or the EltaLor binary. Level " + wperrorlvl.ToString() + ".", logToFile);

						}

					}

					catch (Exception ex)

					{

						// Any exception while checking or running one package is logged with its
						// message, and the loop then goes on to the next version.
						wperrorlvl = 398;

						// The Level in this entry is always 398, because it is set just before
						// logging no matter which step threw.
						cLogger.WriteToFileThreadSafe("The EltaLor Desktop background module failed to load package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

						// Only the exception message is written, on its own line and without a
						// Level; the stack trace is not logged. This message is the only clue to
						// which step failed.
						cLogger.WriteToFileThreadSafe(ex.Message, logToFile);

					}

				}

				// Reached after the list is exhausted or after a break on a stopping error. Both
				// lead to the Windows default background.
				if (BGloaded == false)

				{

					// This branch also covers an empty list, where the loop body never ran. In
					// that case the 399 entries are the only log lines the method writes.
					wperrorlvl = 399;

					cLogger.WriteToFileThreadSafe("The EltaLor Desktop background module exited without loading any packages. Level " + wperrorlvl.ToString() + ".", logToFile);

					cLogger.WriteToFileThreadSafe("Loading Windows default background. Level " + wperrorlvl.ToString() + ".", logToFile);

					// An exception from goBackToBGDefaults is outside the inner try. It is dropped
					// by the outer catch without a log entry.
					goBackToBGDefaults();

				}

				#endregion

			}

			catch

			{

				//Do nothing

			}

		}

		/// <summary>
		/// Same flow as the background module but for the lock screen. It runs the helper with
		/// "lockscreen" and uses the 63xx Level range. Codes shared with the background module keep
		/// the same meaning, but 10001 here means no image fits the main monitor's orientation and
		/// the next package is tried.
		/// </summary>
		static void LaunchEltaLorLS(List<System.Version> wpFinalSelectedPackageVersionList, String logToFile)

		{

			// As in the background module, errors outside the per-package try end the method here
			// silently. Examples are a null list or a null entry, and no default lock screen is
			// restored.
			try

			{

				#region eltalor get and launch binaries for Lock Screen

				// Set only when exit code 0 is followed by a normal return from eltalorSelLS. It
				// decides whether the default lock screen is restored.
				bool LSloaded = false;

				// Most 63xx values repeat the background module's 3xx step with a 6 in front, for
				// example 355 and 6355. Matching steps can therefore be compared across the two
				// modules' log lines.
				int wperrorlvl = 6355;

				// Each module searches on its own. The version chosen here can differ from the one
				// chosen for the background, because each loop stops at its own first success.
				foreach (System.Version wpfinalver in wpFinalSelectedPackageVersionList)

				{

					// The first entry shows Level 6355. Later entries show the Level left by the
					// previous attempt, such as 6388 after a 10001.
					cLogger.WriteToFileThreadSafe("The EltaLor lock screen module will try and load package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

					// Built with the same padded format as the background module, so both modules
					// look in the same packages folder for a given version.
					String launchDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"packages", wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0'));

					wperrorlvl = 6356;

					try

					{

						wperrorlvl = 6357;

						if (Directory.Exists(launchDir) == true)

						{

							wperrorlvl = 6363;

							if (File.Exists(Path.Combine(launchDir, "eltalor.exe")) == true && File.Exists(Path.Combine(launchDir, "eltalor.config")) == true)

							{

								wperrorlvl = 6366;

								// The "lockscreen" argument selects the lock screen mode of the
								// same helper binary found in each package.
								Process wpsecproc = new Process { StartInfo = { FileName = Path.Combine(launchDir, "eltalor.exe"), Arguments = "lockscreen", WorkingDirectory = launchDir, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true } };

								wpsecproc.Start();

								// Blocks without a timeout until the helper exits. ExitCode is
								// valid only after this call.
								wpsecproc.WaitForExit();

								int ec = wpsecproc.ExitCode;

								wpsecproc.Close();

								wperrorlvl = 6368;

								if (ec == 0)

								{

									// Runs before LSloaded is set. An exception here leaves the
									// flag false and moves on to the next version.
									eltalorSelLS(wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0'));

									wperrorlvl = 6372;

									cLogger.WriteToFileThreadSafe("The EltaLor lock screen module has successfully loaded package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

									LSloaded = true;

									break;

								}

								else if (ec == 22567)

								{

									wperrorlvl = 6380;

									cLogger.WriteToFileThreadSafe("Error: Another instance of EltaLor launcher is already running in the users context. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 22568)

								{

									wperrorlvl = 6382;

									cLogger.WriteToFileThreadSafe("Error: Temporary staging location is missing. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 22569)

								{

									// As in the background module, an incorrect launch method ends
									// the search and leads to the default lock screen.
									wperrorlvl = 6384;

									cLogger.WriteToFileThreadSafe("Error: Incorrect launch method. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									break;

								}

								else if (ec == 22570)

								{

									wperrorlvl = 6386;

									cLogger.WriteToFileThreadSafe("Error: Configuration file is missing or cannot be read. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 22571)

								{

									wperrorlvl = 6387;

									cLogger.WriteToFileThreadSafe("Error: One or more items referenced in the package are missing. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 22573)

								{

									// This branch logs Level 6384, the same value as the 22569
									// branch, so only the message text tells the two apart. Like
									// 22569, it ends the search.
									wperrorlvl = 6384;

									cLogger.WriteToFileThreadSafe("Error: Could not find the width or height of the main screen. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									break;

								}

								else if (ec == 10001)

								{

									wperrorlvl = 6388;

									cLogger.WriteToFileThreadSafe("Unable to locate a suitable lock screen image for the main monitor’s screen orientation. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 10002)

								{

									wperrorlvl = 6389;

									cLogger.WriteToFileThreadSafe("The package does not contain any lock screen images. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 10011)

								{

									wperrorlvl = 6392;

									cLogger.WriteToFileThreadSafe("Error: The lock screen processing engine failed with an exception. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else

								{

									// The helper's 10003 code has no branch in this module. It
									// lands here with Level 6393, and the next version is tried.
									wperrorlvl = 6393;

									cLogger.WriteToFileThreadSafe("Unknown error. Please review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

							}

							else

							{

								wperrorlvl = 6395;

								cLogger.WriteToFileThreadSafe("Required binary and/or configuration files not found for package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

							}

						}

						else

						{

							wperrorlvl = 6396;

							cLogger.WriteToFileThreadSafe("The EltaLor lock screen processing module could not find package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + " or the EltaLor binary. Level " + wperrorlvl.ToString() + ".", logToFile);

						}

					}

					catch (Exception ex)

					{

						wperrorlvl = 6398;

						cLogger.WriteToFileThreadSafe("The EltaLor lock screen module failed to load package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

						cLogger.WriteToFileThreadSafe(ex.Message, logToFile);

					}

				}

				// Reached when every package failed or a stopping code broke the loop. The Windows
				// default lock screen is then restored.
				if (LSloaded == false)

				{

					wperrorlvl = 6399;

					cLogger.WriteToFileThreadSafe("The EltaLor lock screen module exited without loading any packages. Level " + wperrorlvl.ToString() + ".", logToFile);

					cLogger.WriteToFileThreadSafe("Loading Windows default lock screen. Level " + wperrorlvl.ToString() + ".", logToFile);

					// Runs after every version was tried or a stopping code was seen. An exception
					// from it is dropped by the outer catch with no log entry.
					goBackToLSDefaults();

				}

				#endregion

			}

			catch

			{

				//Do nothing

			}

		}

		/// <summary>
		/// Signature module for the new Outlook, using the "signature-new" helper mode and the 4xx
		/// Level range. In this module 10002 (no signatures in the package) still tries the next
		/// package, while 10003 (no Outlook accounts) stops the search, since no package can help
		/// without accounts.
		/// </summary>
		static void LaunchEltaLorSIGNew(List<System.Version> wpFinalSelectedPackageVersionList, String logToFile)

		{

			try

			{

				#region eltalor get and launch binaries for Signatures, for new Outlook version

				// The first "will try" entry shows 454. Each later entry shows the Level left by
				// the previous attempt, because 455 and 456 are set only after that log line.
				int wperrorlvl = 454;

				bool Signloaded = false;

				foreach (System.Version wpfinalver in wpFinalSelectedPackageVersionList)

				{

					cLogger.WriteToFileThreadSafe("The EltaLor Outlook New mail signature module will try and load package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

					wperrorlvl = 455;

					String launchDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"packages", wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0'));

					wperrorlvl = 456;

					try

					{

						wperrorlvl = 457;

						if (Directory.Exists(launchDir) == true)

						{

							wperrorlvl = 463;

							// Only the presence of both files is checked here; reading the config
							// is left to the helper.
							if (File.Exists(Path.Combine(launchDir, "eltalor.exe")) == true && File.Exists(Path.Combine(launchDir, "eltalor.config")) == true)

							{

								wperrorlvl = 466;

								// The "signature-new" argument selects the new Outlook signature
								// mode of the helper.
								Process wpsecproc = new Process { StartInfo = { FileName = Path.Combine(launchDir, "eltalor.exe"), Arguments = "signature-new", WorkingDirectory = launchDir, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true } };

								wpsecproc.Start();

								wpsecproc.WaitForExit();

								int ec = wpsecproc.ExitCode;

								wpsecproc.Close();

								if (ec == 0)

								{

									// The selection is recorded before Signloaded is set. A throw
									// here leaves the flag false and moves on to the next package.
									eltalorSelSIGN(wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0'));

									wperrorlvl = 468;

									cLogger.WriteToFileThreadSafe("The EltaLor Outlook New mail signature module has successfully loaded package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

									Signloaded = true;

									break;

								}

								else if (ec == 22567)

								{

									wperrorlvl = 471;

									cLogger.WriteToFileThreadSafe("Error: Another instance of EltaLor launcher is already running in the users context. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 22568)

								{

									wperrorlvl = 472;

									cLogger.WriteToFileThreadSafe("Error: Temporary staging location is missing. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 22569)

								{

									// A launch-method error stops the search, and the removal
									// steps after the loop then run.
									wperrorlvl = 474;

									cLogger.WriteToFileThreadSafe("Error: Incorrect launch method. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									break;

								}

								else if (ec == 22570)

								{

									wperrorlvl = 476;

									cLogger.WriteToFileThreadSafe("Error: Configuration file is missing or cannot be read. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 22571)

								{

									wperrorlvl = 478;

									cLogger.WriteToFileThreadSafe("Error: One or more items referenced in the package are missing. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Continuing to the next package.. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 10002)

								{

									// In this module the no-signatures code logs no "Continuing"
									// line, yet it still moves on to the next version.
									wperrorlvl = 480;

									cLogger.WriteToFileThreadSafe("The package does not contain any Outlook New mail Signatures. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 10003)

								{

									// Stopping here skips every remaining version and leads
									// straight to the signature cleanup after the loop.
									wperrorlvl = 481;

									cLogger.WriteToFileThreadSafe("No Outlook accounts were identified. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									break;

								}

								else if (ec == 10007)

								{

									// This branch logs Level 480, the same value as the 10002
									// branch, so the message text tells them apart. The next
									// version is then tried.
									wperrorlvl = 480;

									cLogger.WriteToFileThreadSafe("User data not available for Signature placeholders. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else if (ec == 10011)

								{

									wperrorlvl = 482;

									cLogger.WriteToFileThreadSafe("Error: The Outlook New mail Signature processing engine failed. Level " + wperrorlvl.ToString() + ".", logToFile);

									cLogger.WriteToFileThreadSafe("Also review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

								else

								{

									// Unlisted codes continue with Level 484. This includes 10001,
									// which has no branch in this module.
									wperrorlvl = 484;

									cLogger.WriteToFileThreadSafe("Unknown error. Please review \"eltalor-" + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ".log\". Level " + wperrorlvl.ToString() + ".", logToFile);

									continue;

								}

							}

							else

							{

								wperrorlvl = 486;

								cLogger.WriteToFileThreadSafe("Required binary and/or configuration files not found for package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

							}

						}

						else

						{

							wperrorlvl = 488;

							cLogger.WriteToFileThreadSafe("The EltaLor Outlook New mail signature module could not find package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + " or the EltaLor binary. Level " + wperrorlvl.ToString() + ".", logToFile);

						}

					}

					catch (Exception ex)

					{

						// As in the other modules, the Level is set to 490 whichever step threw.
						wperrorlvl = 490;

						cLogger.WriteToFileThreadSafe("The EltaLor Outlook New mail signature module failed to load package version " + wpfinalver.Major.ToString() + "." + wpfinalver.Minor.ToString() + "." + wpfinalver.Build.ToString().PadLeft(4, '0') + "." + wpfinalver.Revision.ToString().PadLeft(4, '0') + ". Level " + wperrorlvl.ToString() + ".", logToFile);

						cLogger.WriteToFileThreadSafe(ex.Message, logToFile);

					}

				}

				// On failure the signature settings are removed instead of defaults being
				// restored. The order is: default signature registry values, then per-profile
				// values, then the signature data files.
				if (Signloaded == false)

				{

					wperrorlvl = 494;

					cLogger.WriteToFileThreadSafe("The EltaLor Outlook New mail signature module exited without loading any packages. Level " + wperrorlvl.ToString() + ".", logToFile);

					cLogger.WriteToFileThreadSafe("Removing EltaLor Outlook New mail signature files for the user. Level " + wperrorlvl.ToString() + ".", logToFile);

					// The "new" tag is passed to both registry removal calls, matching the
					// signature-new helper mode.
					removeDefaultSignatureRegistry("new");

					List<String> nProfileList = new List<String>();

					// Builds one Profiles path for each Office major version from 1.0 to 30.0, for
					// example Software\Microsoft\Office\16.0\Outlook\Profiles\, so per-profile
					// signature values are cleared under whichever versions are present for the
					// current user.
					for (int i = 1; i <= 30; i++)

					{

						// The major versions are generated, not read from the registry. The list
						// therefore always holds 30 paths whether or not Office is installed, from
						// Software\Microsoft\Office\1.0\Outlook\Profiles\ up to 30.0.
						nProfileList.Add(@"Software\Microsoft\Office\" + i.ToString() + ".0\\Outlook\\Profiles\\");

					}

					foreach (String nPath in nProfileList)

					{

						// Every path is passed under HKEY_CURRENT_USER with no existence check in
						// this loop, so only the current user's registry hive is touched.
						deleteSigDefaultRegForProfiles(Registry.CurrentUser, nPath, "new");

					}

					// Removes the signature data stored under the "eltalor_new" name, after the
					// registry references to it have been cleared.
					removeEltaLorSignatureData("eltalor_new");

				}

				#endregion eltalor get and launch binaries for Signatures, for new Outlook version

			}

			catch

			{

				//Do nothing

			}

		}

		#endregion
	}
}
