/*
 * Chooses one lock screen image from a personalization package for the primary monitor, copies it
 * to a per-run staging file, and passes a record containing the staged path to
 * WriteLockScreenTranscodePath, or ends the process with an exit code. Each list item carries
 * width and height as strings in Item1 and Item2, and a path relative to baseDir in Item4.
 * Selection runs in up to three phases: exact size, then equal aspect ratio, then equal
 * orientation. Each phase runs only when the one before it staged nothing, and the tryNextPhase
 * flag and the existence of the staging file carry that outcome forward. The exit codes are 10002
 * for an empty list, 22573 when no primary screen size is found, 10001 when no phase stages an
 * image, and 10011 for any other exception that escapes.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.XPath;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace eltalor
{
    public sealed partial class eltalor
    {

        /// <summary>
        /// Either returns after staging an image and calling WriteLockScreenTranscodePath, or ends
        /// the process through Environment.Exit. No failure path returns to the caller.
        /// </summary>
        private static void LaunchEltaLorLS(List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> lstPersonalizationItemsLSOnly, string baseDir, string logToFile)
        {
            // Progress marker written into most log lines. The outer catch logs whatever value was
            // last set, so it shows roughly where the exception was thrown. The value 2019 is
            // reused for the copy loop in all three phases, and 2028 marks two different points.
            int nFileLogLvl = 2000;

            try
            {
                try
                {
                    // Removes any eltalorlstm value left in the user's Desktop key before a new
                    // image is staged. All registry errors are swallowed so that a missing key or
                    // denied access never stops the image selection.
                    string subName = "Control Panel\\Desktop";
                    using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(subName, true))
                    {
                        if (registryKey != null)
                        {
                            // DeleteValue throws when the value is absent, so its presence is
                            // checked first. The empty catch below would also absorb that case.
                            if (registryKey.GetValue("eltalorlstm") != null)
                            {
                                registryKey.DeleteValue("eltalorlstm");
                            }
                        }
                    }
                }
                catch { }

                // A null list throws here and ends in exit 10011 through the outer handler.
                cLogger.WriteToFileThreadSafe("The Personalization package contains " + lstPersonalizationItemsLSOnly.Count.ToString() + " lock screen image item(s). Level " + nFileLogLvl.ToString() + ".", logToFile);

                if (lstPersonalizationItemsLSOnly.Count > 0)
                {
                    nFileLogLvl = 2001;
                    // The random segment gives each run its own staging file under
                    // LocalApplicationData\eltalor. The dots are stripped so the name keeps a
                    // single ".jpg" extension.
                    string strStageLSPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eltalor", "eltalor-" + Path.GetRandomFileName().Replace(".", "") + "-ls.jpg");
                    try
                    {
                        // The random name makes a clash unlikely. Clearing any leftover still
                        // matters, because each phase judges success by File.Exists on this path,
                        // not by a flag.
                        if (File.Exists(strStageLSPath)) { File.Delete(strStageLSPath); }
                    }
                    catch { }
                    // Set when a phase ends with nothing staged. It decides whether the next phase
                    // runs and, after Phase 3, whether the process exits with 10001.
                    bool tryNextPhase = false;
                    List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> SelectedItem = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                    nFileLogLvl = 2002;
                    int MainmonitorWidth = 0;
                    int MainmonitorHeight = 0;

                    var allScreens = Screen.AllScreens;
                    // If no screen reports Primary, both sizes stay 0 and the method exits with
                    // 22573 further down.
                    foreach (var screen in allScreens)
                    {
                        if (screen.Primary)
                        {
                            MainmonitorWidth = screen.Bounds.Width;
                            MainmonitorHeight = screen.Bounds.Height;
                        }
                    }

                    cLogger.WriteToFileThreadSafe("Main monitor Width = \"" + MainmonitorWidth.ToString() + "\" and the main monitor Height = \"" + MainmonitorHeight.ToString() + "\". Level " + nFileLogLvl.ToString() + ".", logToFile);

                    // Both sizes must be nonzero. Otherwise the else branch logs the error and
                    // exits with 22573.
                    if (MainmonitorWidth != 0 && MainmonitorHeight != 0)
                    {
                        nFileLogLvl = 2005;
                        //Phase1 begins
                        cLogger.WriteToFileThreadSafe("Phase 1 : Checking if there are lockscreen images that exactly match the width and height of the main screen. Level " + nFileLogLvl.ToString() + ".", logToFile);
                        foreach (Tuple<string, string, string, string, string, string, Tuple<string, string>> persItem in lstPersonalizationItemsLSOnly)
                        {
                            // Phase 1 compares text, not numbers. The screen size is formatted
                            // with ToString and must equal Item1 and Item2 exactly, so "1920"
                            // matches but "01920" or " 1920" does not.
                            if (MainmonitorWidth.ToString() == persItem.Item1 && MainmonitorHeight.ToString() == persItem.Item2)
                            {
                                // A new tuple with the same field values is added. Tuple equality
                                // is by value, so Distinct later still removes repeated entries.
                                SelectedItem.Add(Tuple.Create(persItem.Item1, persItem.Item2, persItem.Item3, persItem.Item4, persItem.Item5, persItem.Item6, Tuple.Create(persItem.Item7.Item1, persItem.Item7.Item2)));
                            }
                        }
                        nFileLogLvl = 2012;
                        List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> ULSelectedItem = SelectedItem.Distinct().ToList();

                        // Any entry at all, even a repeat, means Phase 1 has at least one
                        // candidate to try.
                        if (SelectedItem.Count < 1)
                        {
                            nFileLogLvl = 2013;
                            cLogger.WriteToFileThreadSafe("The personalization package did not contain lockscreen images for the main Screen of Width : " + MainmonitorWidth.ToString() + " and Height : " + MainmonitorHeight.ToString() + ". Level " + nFileLogLvl.ToString() + ".", logToFile);
                            cLogger.WriteToFileThreadSafe("Proceeding to Phase 2 personalization package exploration. Level " + nFileLogLvl.ToString() + ".", logToFile);
                            // Nothing is staged yet. Each phase resets tryNextPhase to false on
                            // entry, then sets it again if nothing was copied.
                            tryNextPhase = true;
                        }

                        nFileLogLvl = 2014;
                        if (!tryNextPhase)
                        {
                            nFileLogLvl = 2017;
                            List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> distinctItems = SelectedItem.Distinct().ToList();
                            // Ordering by fresh Guid values shuffles the candidates, so when
                            // several items match exactly, a different one may be picked on each
                            // run.
                            SelectedItem = distinctItems.OrderBy(a => Guid.NewGuid()).ToList();
                            foreach (Tuple<string, string, string, string, string, string, Tuple<string, string>> persItem in SelectedItem)
                            {
                                nFileLogLvl = 2019;
                                try
                                {
                                    // Overwrite is true, so the copy succeeds even if the staging
                                    // file already exists. The first item copied without an
                                    // exception ends the loop. A failed item is logged, and the
                                    // next one is tried.
                                    File.Copy(Path.Combine(baseDir, persItem.Item4), strStageLSPath, true);
                                    cLogger.WriteToFileThreadSafe("The selected image has Width : " + persItem.Item1 + " and Height : " + persItem.Item2 + ". Level " + nFileLogLvl.ToString() + ".", logToFile);
                                    break;
                                }
                                catch (Exception copyEx)
                                {
                                    cLogger.WriteToFileThreadSafe("Setting lockscreen image failed. Level " + nFileLogLvl.ToString() + ". Error message : " + copyEx.Message + ".", logToFile);
                                    cLogger.WriteToFileThreadSafe("Moving to next image in the list.", logToFile);
                                }
                            }

                            // When every copy failed, no staging file exists and Phase 2 is tried.
                            if (!File.Exists(strStageLSPath))
                            {
                                tryNextPhase = true;
                            }
                        }

                        nFileLogLvl = 2022;
                        if (tryNextPhase)
                        {
                            tryNextPhase = false;
                            cLogger.WriteToFileThreadSafe("Phase 2 : Checking if there are other images in the Personalization package with the same aspect ratio. Level " + nFileLogLvl.ToString() + ".", logToFile);
                            //Phase2 start
                            SelectedItem = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                            foreach (Tuple<string, string, string, string, string, string, Tuple<string, string>> persItem in lstPersonalizationItemsLSOnly)
                            {
                                // Ratios are compared as decimals, so only an exact match passes.
                                // For a 1920x1080 screen, 2560x1440 and 1280x720 match, while
                                // 1366x768 does not. Exact-size items also pass, so after failed
                                // copies in Phase 1 they are candidates again. A non-numeric size
                                // throws FormatException and a zero height throws
                                // DivideByZeroException, and both end in exit 10011.
                                if (Convert.ToDecimal(MainmonitorWidth) / Convert.ToDecimal(MainmonitorHeight) == Convert.ToDecimal(persItem.Item1) / Convert.ToDecimal(persItem.Item2))
                                {
                                    SelectedItem.Add(persItem);
                                }
                            }
                            nFileLogLvl = 2024;
                            List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> aspectRatioItems = SelectedItem.Distinct().ToList();
                            if (aspectRatioItems.Count < 1)
                            {
                                nFileLogLvl = 2026;
                                cLogger.WriteToFileThreadSafe("The personalization package did not contain lockscreen images of the same aspect ratio to a Screen of Width : " + MainmonitorWidth.ToString() + " and Height : " + MainmonitorHeight.ToString() + ". Level " + nFileLogLvl.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Proceeding to Phase 3 personalization package exploration. Level " + nFileLogLvl.ToString() + ".", logToFile);
                                tryNextPhase = true;
                            }
                            nFileLogLvl = 2028;
                            if (!tryNextPhase)
                            {
                                // The closest-size narrowing runs only when there are several
                                // candidates. A single candidate goes straight to the copy loop.
                                if (aspectRatioItems.Count > 1)
                                {
                                    nFileLogLvl = 2030;
                                    List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> closestSizeItems = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                    // Starting at int.MaxValue means the first candidate always
                                    // sets the baseline. Only a strictly smaller difference
                                    // replaces it, so on a tie the earlier item wins.
                                    // closestSizeItems therefore ends with exactly one entry
                                    // whenever aspectRatioItems has any.
                                    int tolerance = int.MaxValue;

                                    foreach (Tuple<string, string, string, string, string, string, Tuple<string, string>> persItem in aspectRatioItems)
                                    {
                                        // A landscape or square screen is matched by width, and a
                                        // portrait screen by height. For 1920x1080, candidates
                                        // 1280x720 (difference 640) and 3840x2160 (difference
                                        // 1920) leave only 1280x720.
                                        if (MainmonitorWidth >= MainmonitorHeight)
                                        {
                                            if (Math.Abs(Convert.ToInt32(persItem.Item1) - MainmonitorWidth) < tolerance)
                                            {
                                                nFileLogLvl = 2032;
                                                tolerance = Math.Abs(Convert.ToInt32(persItem.Item1) - MainmonitorWidth);
                                                closestSizeItems = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                closestSizeItems.Add(persItem);
                                            }
                                        }
                                        else
                                        {
                                            if (Math.Abs(Convert.ToInt32(persItem.Item2) - MainmonitorHeight) < tolerance)
                                            {
                                                nFileLogLvl = 2034;
                                                tolerance = Math.Abs(Convert.ToInt32(persItem.Item2) - MainmonitorHeight);
                                                closestSizeItems = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                closestSizeItems.Add(persItem);
                                            }
                                        }
                                    }
                                    nFileLogLvl = 2036;
                                    if (closestSizeItems.Count >= 1)
                                    {
                                        aspectRatioItems = closestSizeItems;
                                    }
                                }

                                nFileLogLvl = 2038;
                                List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> distinctItems = aspectRatioItems.Distinct().ToList();
                                // Whether or not narrowing ran, exactly one item reaches this
                                // point. Phase 2 therefore makes a single copy attempt, even when
                                // other items with the same ratio exist.
                                aspectRatioItems = distinctItems.OrderBy(a => Guid.NewGuid()).ToList();
                                foreach (Tuple<string, string, string, string, string, string, Tuple<string, string>> persItem in aspectRatioItems)
                                {
                                    nFileLogLvl = 2019;
                                    try
                                    {
                                        File.Copy(Path.Combine(baseDir, persItem.Item4), strStageLSPath, true);
                                        cLogger.WriteToFileThreadSafe("The selected image has Width : " + persItem.Item1 + " and Height : " + persItem.Item2 + ". Level " + nFileLogLvl.ToString() + ".", logToFile);
                                        break;
                                    }
                                    catch (Exception copyEx)
                                    {
                                        cLogger.WriteToFileThreadSafe("Setting lockscreen image failed. Level " + nFileLogLvl.ToString() + ". Error message : " + copyEx.Message + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Moving to next image in the list.", logToFile);
                                    }
                                }

                                // If that single copy failed, Phase 3 is tried.
                                if (!File.Exists(strStageLSPath))
                                {
                                    tryNextPhase = true;
                                }

                            }
                        }

                        nFileLogLvl = 2046;
                        if (tryNextPhase)
                        {
                            nFileLogLvl = 2048;
                            tryNextPhase = false;
                            cLogger.WriteToFileThreadSafe("Phase 3 : Checking if there are other images in the Personalization package of the same orientation. Level " + nFileLogLvl.ToString() + ".", logToFile);
                            //Phase3 start
                            // Landscape is image width >= image height
                            // Portrait is image width < image height.
                            SelectedItem = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                            foreach (Tuple<string, string, string, string, string, string, Tuple<string, string>> persItem in lstPersonalizationItemsLSOnly)
                            {
                                if (MainmonitorWidth >= MainmonitorHeight)
                                {
                                    // A square image counts as landscape, matching the >= test on
                                    // the screen. With positive sizes, every item that passed the
                                    // ratio test also passes here, so Phase 3 candidates include
                                    // earlier ones. Convert.ToInt32 throws on non-numeric sizes,
                                    // which ends in exit 10011 rather than skipping the item.
                                    if (Convert.ToInt32(persItem.Item1) >= Convert.ToInt32(persItem.Item2))
                                    {
                                        SelectedItem.Add(persItem);
                                    }
                                }
                                else
                                {
                                    if (Convert.ToInt32(persItem.Item1) < Convert.ToInt32(persItem.Item2))
                                    {
                                        SelectedItem.Add(persItem);
                                    }
                                }
                            }
                            nFileLogLvl = 2050;
                            List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> orientationItems = SelectedItem.Distinct().ToList();
                            if (orientationItems.Count < 1)
                            {
                                nFileLogLvl = 2051;
                                cLogger.WriteToFileThreadSafe("The personalization package did not contain images for the same display orientation as the Screen of Width : " + MainmonitorWidth.ToString() + " and Height : " + MainmonitorHeight.ToString() + ". Level " + nFileLogLvl.ToString() + ".", logToFile);
                                // No Phase 4 exists here. An empty orientation match ends in exit
                                // code 10001 through the tryNextPhase check below.
                                cLogger.WriteToFileThreadSafe("Proceeding to Phase 4 personalization package exploration. Level " + nFileLogLvl.ToString() + ".", logToFile);
                                tryNextPhase = true;
                            }

                            nFileLogLvl = 2052;
                            if (!tryNextPhase)
                            {
                                // As in Phase 2, narrowing by the closest width or height leaves
                                // exactly one item from the orientation set.
                                if (orientationItems.Count > 1)
                                {
                                    nFileLogLvl = 2054;
                                    List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> closestSizeItems = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                    int tolerance = int.MaxValue;

                                    foreach (Tuple<string, string, string, string, string, string, Tuple<string, string>> persItem in orientationItems)
                                    {
                                        if (MainmonitorWidth >= MainmonitorHeight)
                                        {
                                            if (Math.Abs(Convert.ToInt32(persItem.Item1) - MainmonitorWidth) < tolerance)
                                            {
                                                nFileLogLvl = 2056;
                                                tolerance = Math.Abs(Convert.ToInt32(persItem.Item1) - MainmonitorWidth);
                                                closestSizeItems = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                closestSizeItems.Add(persItem);
                                            }
                                        }
                                        else
                                        {
                                            if (Math.Abs(Convert.ToInt32(persItem.Item2) - MainmonitorHeight) < tolerance)
                                            {
                                                nFileLogLvl = 2058;
                                                tolerance = Math.Abs(Convert.ToInt32(persItem.Item2) - MainmonitorHeight);
                                                closestSizeItems = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                closestSizeItems.Add(persItem);
                                            }
                                        }
                                    }
                                    nFileLogLvl = 2060;
                                    if (closestSizeItems.Count >= 1)
                                    {
                                        orientationItems = closestSizeItems;
                                    }
                                }

                                nFileLogLvl = 2062;
                                List<Tuple<string, string, string, string, string, string, Tuple<string, string>>> distinctItems = orientationItems.Distinct().ToList();
                                // With one item left, this is again a single copy attempt.
                                orientationItems = distinctItems.OrderBy(a => Guid.NewGuid()).ToList();
                                foreach (Tuple<string, string, string, string, string, string, Tuple<string, string>> persItem in orientationItems)
                                {
                                    nFileLogLvl = 2019;
                                    try
                                    {
                                        File.Copy(Path.Combine(baseDir, persItem.Item4), strStageLSPath, true);
                                        cLogger.WriteToFileThreadSafe("The selected image has Width : " + persItem.Item1 + " and Height : " + persItem.Item2 + ". Level " + nFileLogLvl.ToString() + ".", logToFile);
                                        break;
                                    }
                                    catch (Exception copyEx)
                                    {
                                        cLogger.WriteToFileThreadSafe("Setting lockscreen image failed. Level " + nFileLogLvl.ToString() + ". Error message : " + copyEx.Message + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Moving to next image in the list.", logToFile);
                                    }
                                }

                                // A failed copy here leaves tryNextPhase set, which leads to exit
                                // 10001 below.
                                if (!File.Exists(strStageLSPath))
                                {
                                    tryNextPhase = true;
                                }

                            }
                        }

                        nFileLogLvl = 2027;
                        // tryNextPhase can be true here only when Phase 3 ran and staged nothing,
                        // either because no image matched the orientation or because its copy
                        // failed. Earlier phases reset the flag when they hand over.
                        if (tryNextPhase)
                        {
                            cLogger.WriteToFileThreadSafe("Failed to find and stage a suitable lock screen image for the main monitor. Level " + nFileLogLvl.ToString() + ".", logToFile);
                            cLogger.WriteToFileThreadSafe("Exiting the lock screen management engine. Level " + nFileLogLvl.ToString() + ".", logToFile);
                            Environment.Exit(10001);
                        }
                        else
                        {
                            nFileLogLvl = 2028;
                            // Success is judged again by the file itself rather than by the flag.
                            if (!File.Exists(strStageLSPath))
                            {
                                cLogger.WriteToFileThreadSafe("Failed to find and stage a suitable lock screen image for the main monitor. Level " + nFileLogLvl.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Exiting the lock screen management engine. Level " + nFileLogLvl.ToString() + ".", logToFile);
                                Environment.Exit(10001);
                            }
                            else
                            {
                                // Whole seconds since the Unix epoch in UTC. Convert.ToInt32
                                // throws OverflowException once that count exceeds int.MaxValue,
                                // and the outer handler then exits with 10011.
                                int nLockScreenTranscodeStartTime = Convert.ToInt32(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                                // Write the transcode path
                                WriteLockScreenTranscodePath(Shuffle(shufflePrefix + strStageLSPath + "|" + nLockScreenTranscodeStartTime.ToString() +
                                    "Lddgfd6kj9GWDbfhjMbKsAy2aXrLpVm6XxFamW3zde9xPGCuVrQkvP", 300));

                                // On this path the method returns normally instead of calling
                                // Environment.Exit.
                                cLogger.WriteToFileThreadSafe("Successfully staged lockscreen image. Path is ==> \"" + strStageLSPath + "\". Level " + nFileLogLvl.ToString() + ".", logToFile);
                                cLogger.WriteToFileThreadSafe("Exiting the lock screen management engine. Level " + nFileLogLvl.ToString() + ".", logToFile);
                            }
                        }
                    }
                    else
                    {
                        cLogger.WriteToFileThreadSafe("Error: Could not find the width or height of the main screen. Level " + nFileLogLvl.ToString() + ".", logToFile);
                        cLogger.WriteToFileThreadSafe("Exiting the lock screen management engine. Level " + nFileLogLvl.ToString() + ".", logToFile);
                        // This exit code is separate from 10001 and 10002, so a missing screen
                        // size is reported apart from selection failures.
                        Environment.Exit(22573);
                    }
                }
                else
                {
                    cLogger.WriteToFileThreadSafe("The package does not contain any lock screen images. Level " + nFileLogLvl.ToString() + ".", logToFile);
                    // An empty list exits with 10002 before any screen is read or staging path is
                    // built.
                    Environment.Exit(10002);
                }
            }
            catch (Exception exProcess)
            {
                // Catches anything thrown outside the registry and per-copy handlers, logs the
                // last nFileLogLvl with the message, and exits with 10011.
                cLogger.WriteToFileThreadSafe("Error: The lock screen image processing engine failed. Level " + nFileLogLvl.ToString() + ". Error message : " + exProcess.Message, logToFile);
                Environment.Exit(10011);
            }
        }

    }
}
