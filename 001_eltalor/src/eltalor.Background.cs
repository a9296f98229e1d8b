/*
 * Assigns a desktop wallpaper to each monitor reported by the Windows IDesktopWallpaper COM
 * object, choosing from a list of package images. LaunchEltaLorBG creates that object with
 * retries, sets one background colour and the Fit position, then walks each monitor device path
 * and reads its rectangle. It searches the list in up to four widening phases: exact size, same
 * aspect ratio, same orientation, and finally any image. Each phase copies its chosen image from
 * baseDir to a per-monitor file, hands that path to SetWallpaper, and moves to the next monitor
 * once SetWallpaper succeeds. A list of images used in phase 1 keeps equal-size monitors apart,
 * and a flag that lives across all monitors decides whether the run ends with exit code 10003.
 * Each failure path logs through cLogger and ends the process with Environment.Exit.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace eltalor
{
    public sealed partial class eltalor
    {
        //Start up actions for background (BG) only processing - no Start Menu Layout is applied or desired.
        //GET A LIST OF THE SCREENS/MONITORS CONNECTED AND THEN PROCESS THE FILELIST TO ASSIGN BG BASED ON DISPLAY SIZE, ASPECT RATIO OR ORIENTATION
        private static void LaunchEltaLorBG(List<Tuple<String, String, String, String, String, String, Tuple<String, String>>> lstPersonalizationItemsBGOnly, String baseDir, String logToFile)
        {
            // procedureLevel is only a progress marker. It is reassigned before each step and
            // written into every log line and into the final error message, so a log entry shows
            // how far the method got. Nothing else reads it.
            int procedureLevel = 97;
            // Any exception that no inner handler catches lands in the catch at the end, which
            // logs it and exits with 10011. That includes a null input list, a width or height
            // field that does not parse as a number in phases 2 to 4, a height of zero in the
            // aspect-ratio test, and a GetWallpaper call that throws.
            try
            {
                // An empty list means there is nothing to assign. The else branch then logs and
                // exits with 10002 before any COM object is created or any file is deleted or
                // copied.
                if (lstPersonalizationItemsBGOnly.Count > 0)
                {
                    //Delete transcoded files BEFORE processing the personalization.json
                    DeleteTranscodedWPFiles();

                    // A failed CreateInstance leaves this null. The loop condition and the null
                    // test after the loop both rely on that.
                    IDesktopWallpaper actualDesktopWallpaper = null;
                    int COM_RunApplicationCounter = 0;
                    procedureLevel = 98;
                    // Retry loop: at most 12 creation attempts, with a 2 second pause after each
                    // failure. The counter is checked before it is incremented, so attempt 1 sees
                    // 0 and attempt 12 sees 11, which is above 10 and breaks. That gives 11
                    // pauses, about 22 seconds, before giving up.
                    do
                    {
                        try
                        {
                            // Creates the shell DesktopWallpaper COM class through its type. The
                            // cast to IDesktopWallpaper exposes the per-monitor calls used below:
                            // device path count and lookup, rectangle, set and get wallpaper,
                            // colour and position.
                            actualDesktopWallpaper = (IDesktopWallpaper)Activator.CreateInstance(typeof(DesktopWallpaper));

                        }
                        catch (Exception comEx)
                        {
                            // Each failed attempt writes two log lines, so a total failure leaves
                            // up to 24 warning lines before the final error.
                            cLogger.WriteToFileThreadSafe(comEx.Message, logToFile);
                            cLogger.WriteToFileThreadSafe("Warning: The Component Object Model (COM) failed to initialize. A subsequent attempt will be made. Level " + procedureLevel.ToString() + ".", logToFile);
                        }
                        // Leaves the loop with a live object or after the attempt limit. The while
                        // condition on its own would keep retrying for as long as creation fails.
                        if ((actualDesktopWallpaper != null) || (COM_RunApplicationCounter > 10))
                        {
                            break;
                        }

                        COM_RunApplicationCounter++;
                        //wait for 2 seconds before attempting to reinitialize the com object
                        System.Threading.Thread.Sleep(2000);
                    }
                    while (actualDesktopWallpaper == null);

                    // Null here means every attempt failed. The else branch logs two errors and
                    // exits with 10001 without touching any monitor.
                    if (actualDesktopWallpaper != null)
                    {
                        procedureLevel = 107;

                        // The loop below asks for device paths at indexes 0 to this count minus
                        // one. Entries that later report no usable size are skipped inside the
                        // loop rather than filtered out here.
                        uint numberOfMonitors = actualDesktopWallpaper.GetMonitorDevicePathCount();

                        // The colour and the Fit position are set once, for the whole desktop,
                        // before any monitor is examined. A failure to pick an image later does
                        // not undo them.
                        procedureLevel = 117;
                        //set desktop background color
                        String str_defaultBackgroundColor = ConvertCSVRGBColorToBGRColor(getDesktopBackgroundRGBColor());
                        // The colour string is parsed as hexadecimal. If the string is malformed
                        // or out of range, the catch sets the colour to 0 instead, so a bad colour
                        // value does not stop wallpaper processing.
                        try
                        {
                            actualDesktopWallpaper.SetBackgroundColor(Convert.ToUInt32(str_defaultBackgroundColor, 16));
                        }
                        catch
                        {
                            actualDesktopWallpaper.SetBackgroundColor(0);
                        }

                        // With Fit, each image set later is scaled to fit its monitor whatever its
                        // own pixel size. This is why phases 2 to 4 can offer images whose size
                        // differs from the screen.
                        procedureLevel = 120;
                        //set image display position
                        actualDesktopWallpaper.SetPosition(DesktopWallpaperPosition.Fit);

                        procedureLevel = 125;
                        // The Before flag belongs to the current monitor. It is cleared when a
                        // monitor starts and again when each fallback phase starts, and true means
                        // the current phase produced no wallpaper. The After flag is shared by all
                        // monitors, is only ever set from phase 4, never goes back to false, and
                        // is the only trigger for exit 10003.
                        bool isAnySetWallpaperAttemptFailureBeforeEntireSuccess = false;
                        bool isAnySetWallpaperAttemptFailureAfterEntireSuccess = false;
                        // Holds the images placed on earlier monitors during phase 1. Phase 1 adds
                        // an image after its copy succeeds, removes it again when the set or
                        // read-back fails, and uses the list to avoid repeats. Phases 2 to 4
                        // neither read it nor add to it.
                        List<Tuple<String, String, String, String, String, String, Tuple<String, String>>> lstSelectedPersonalizationItemsBG = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                        // Candidate list for the current monitor and phase. Each phase rebuilds it
                        // from the full input list rather than narrowing the previous phase's
                        // result.
                        List<Tuple<String, String, String, String, String, String, Tuple<String, String>>> lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();

                        //Investigate the properties of the Screens attached to the computer
                        for (uint x = 0; x < numberOfMonitors; x++)
                        {
                            //reset local vars for looping
                            lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                            // Cleared for every monitor, so a failure on one monitor cannot push
                            // the next monitor straight into phase 2.
                            isAnySetWallpaperAttemptFailureBeforeEntireSuccess = false;
                            procedureLevel = 127;
                            // A tuple of empty strings until a copy succeeds. Phase 1 removes
                            // whatever this holds from the used-image list when setting or
                            // confirming the wallpaper fails.
                            var selectedPersonalizationItem = new Tuple<String, String, String, String, String, String, Tuple<String, String>>("", "", "", "", "", "", new Tuple<String, String>("", ""));
                            // Every monitor gets its own randomly named file under
                            // LocalApplicationData\eltalor. Reusing one file for several monitors
                            // would let a later copy overwrite an image that an earlier monitor is
                            // already using. The date and time are appended with slashes, colons,
                            // spaces and hyphens removed.
                            String str_imageFilePath_inTempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eltalor", Path.GetRandomFileName().Replace(".", "") + DateTime.Now.ToString().Replace("/", "").Replace(":", "").Replace(" ", "").Replace("-", "") + Path.GetRandomFileName().Replace(".", "") + "-bg.jpg");
                            cLogger.WriteToFileThreadSafe("Probing monitor ID ==> " + x.ToString() + ". Level " + procedureLevel.ToString() + ".", logToFile);
                            // The device path is the key passed to GetMonitorRECT, SetWallpaper
                            // and GetWallpaper for this monitor. It stays empty if the lookup
                            // throws.
                            String monitorPathX = "";
                            eltalor.Rect rectX = new Rect();
                            // If reading the path or rectangle throws, the empty catch lets the
                            // size test below decide what happens, instead of abandoning the whole
                            // run.
                            try
                            {
                                monitorPathX = actualDesktopWallpaper.GetMonitorDevicePathAt(x);
                                rectX = actualDesktopWallpaper.GetMonitorRECT(monitorPathX);
                            }
                            catch { }

                            // Width and height are taken from the rectangle's edges, and Math.Abs
                            // keeps them positive whichever edge is larger. For example, Left
                            // -1080 and Right 0 give a width of 1080 for a monitor placed to the
                            // left of the main one.
                            int width = 0;
                            int height = 0;
                            procedureLevel = 135;
                            try
                            {
                                width = Math.Abs(rectX.Left - rectX.Right);
                            }
                            catch { }
                            try
                            {
                                height = Math.Abs(rectX.Top - rectX.Bottom);
                            }
                            catch { }

                            cLogger.WriteToFileThreadSafe("Monitor Width = \"" + width.ToString() + "\" and the monitor Height = \"" + height.ToString() + "\". Level " + procedureLevel.ToString() + ".", logToFile);

                            //If invalid Width and Height is returned by the device path - skip processing of this monitor
                            if ((width <= 0) || (height <= 0))
                            {
                                // A monitor skipped here gets no wallpaper but does not set the
                                // shared After flag, so on its own it never causes exit 10003.
                                procedureLevel = 139;
                                cLogger.WriteToFileThreadSafe("Invalid or unresponsive monitor entry found. Skipping entry. Level " + procedureLevel.ToString() + ".", logToFile);
                                continue;
                            }
                            else //Monitor might be OK - go ahead and assign images.
                            {
                                procedureLevel = 142;
                                // Phase 1 compares sizes as text, so an item matches only when
                                // Item1 and Item2 are written exactly as int.ToString prints the
                                // monitor size. For a 1920x1080 screen, "1920" and "1080" match,
                                // but "01920" or "1920 " would not.
                                cLogger.WriteToFileThreadSafe("Phase 1 : Checking if there are images in the Personalization package with the same Width and Height as the Screen. Level " + procedureLevel.ToString() + ".", logToFile);
                                foreach (var item in lstPersonalizationItemsBGOnly)
                                {
                                    if ((width.ToString() == item.Item1) && (height.ToString() == item.Item2))
                                    {
                                        // Adds a new tuple with the same values. Tuple compares by
                                        // value, so Distinct and Except below still treat it as
                                        // equal to the original entry.
                                        lstPersonalizationItemsBGOnly_filtered.Add(new Tuple<string, string, string, string, string, string, Tuple<string, string>>(item.Item1, item.Item2, item.Item3, item.Item4, item.Item5, item.Item6, new Tuple<string, string>(item.Item7.Item1, item.Item7.Item2)));
                                    }
                                }
                                procedureLevel = 146;
                                // Distinct drops entries whose fields are all equal, so an image
                                // listed twice counts once when candidates are shuffled and
                                // excluded.
                                lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.Distinct().ToList();
                                if (lstPersonalizationItemsBGOnly_filtered.Count < 1)
                                {
                                    procedureLevel = 148;
                                    cLogger.WriteToFileThreadSafe("The personalization package did not contain images for a Screen of Width : " + width.ToString() + " and Height : " + height.ToString() + ". Level " + procedureLevel.ToString() + ".", logToFile);
                                    cLogger.WriteToFileThreadSafe("Proceeding to Phase 2 personalization package exploration. Level " + procedureLevel.ToString() + ".", logToFile);
                                    // With no exact-size image, the flag skips the copy-and-set
                                    // block below and sends this monitor straight to phase 2.
                                    isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                }

                                procedureLevel = 153;
                                if (isAnySetWallpaperAttemptFailureBeforeEntireSuccess == false)
                                {
                                    procedureLevel = 155;
                                    // Reuse is avoided only when more than one exact-size image
                                    // exists. A single matching image is used even if an earlier
                                    // monitor already shows it.
                                    if (lstPersonalizationItemsBGOnly_filtered.Count > 1)
                                    {
                                        procedureLevel = 157;
                                        //Remove used packages from the list
                                        // Excludes images already assigned to earlier monitors.
                                        // For example, two 1920x1080 screens and three 1920x1080
                                        // images give each screen a different image.
                                        List<Tuple<String, String, String, String, String, String, Tuple<String, String>>> differenceList = lstPersonalizationItemsBGOnly_filtered.Except(lstSelectedPersonalizationItemsBG).ToList();
                                        // If every candidate is already in use, Except returns
                                        // nothing and the full list is kept, so monitors then
                                        // share images. Example: with three 1920x1080 screens and
                                        // two matching images, the third screen gets one of the
                                        // two already used.
                                        if (differenceList.Count >= 1)
                                        {
                                            lstPersonalizationItemsBGOnly_filtered = differenceList;
                                        }
                                    }
                                    //if there is more than one Personalization item for this particular Screen - sort the items randomly and attempt to use them, one after the other
                                    procedureLevel = 161;
                                    lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.Distinct().ToList();
                                    // OrderBy with a fresh Guid per element shuffles the
                                    // candidates, so which image a monitor gets can change from
                                    // run to run. The loop below tries them in that order.
                                    lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.OrderBy(a => Guid.NewGuid()).ToList();

                                    // Tries candidates in shuffled order until one copy succeeds.
                                    // File.Copy with overwrite set to true replaces any file
                                    // already at the per-monitor path. The SetWallpaper call after
                                    // the loop runs whether or not any copy succeeded.
                                    foreach (var item in lstPersonalizationItemsBGOnly_filtered)
                                    {
                                        try
                                        {
                                            // Item4 is joined to baseDir to locate the source
                                            // image. If Item4 were an absolute path, Path.Combine
                                            // would return it and ignore baseDir.
                                            File.Copy(Path.Combine(baseDir, item.Item4), str_imageFilePath_inTempDir, true);
                                            // An image is marked as used only after its copy
                                            // succeeds, so a missing or locked source file does
                                            // not exclude that image for later monitors.
                                            lstSelectedPersonalizationItemsBG.Add(item);

                                            selectedPersonalizationItem = item;

                                            cLogger.WriteToFileThreadSafe("The selected image has Width : " + item.Item1 + " and Height : " + item.Item2 + ". Level " + procedureLevel.ToString() + ".", logToFile);
                                            break;
                                        }
                                        catch (Exception Ex)
                                        {
                                            cLogger.WriteToFileThreadSafe("Setting image as desktop background failed. Level " + procedureLevel.ToString() + ". Error message : " + Ex.Message + ".", logToFile);
                                            lstSelectedPersonalizationItemsBG.Remove(selectedPersonalizationItem);
                                            // The flag stays true even if a later candidate copies
                                            // fine. This only matters if SetWallpaper also fails,
                                            // because success there continues straight to the next
                                            // monitor.
                                            isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                        }
                                    }

                                    //Remove duplicates if any
                                    lstSelectedPersonalizationItemsBG = lstSelectedPersonalizationItemsBG.Distinct().ToList();

                                    // End image processing
                                    procedureLevel = 163;
                                    try
                                    {
                                        // SetWallpaper is given the per-monitor copy, not the
                                        // package file. On success, continue ends work on this
                                        // monitor, so the read-back check and all later phases run
                                        // only when SetWallpaper threw.
                                        actualDesktopWallpaper.SetWallpaper(monitorPathX, str_imageFilePath_inTempDir);
                                        cLogger.WriteToFileThreadSafe("Successfully assigned a desktop background image. Path is ==> \"" + str_imageFilePath_inTempDir + "\". Level " + procedureLevel.ToString() + ".", logToFile);

                                        continue;

                                    }
                                    catch (Exception exBG)
                                    {
                                        cLogger.WriteToFileThreadSafe("Setting image as desktop background failed. Level " + procedureLevel.ToString() + ". Error message : " + exBG.Message + ".", logToFile);
                                        // Returns the image to the pool so that a later monitor's
                                        // Except does not exclude an image that was never shown.
                                        lstSelectedPersonalizationItemsBG.Remove(selectedPersonalizationItem);
                                        isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                    }

                                    // GetWallpaper is called outside any try, so if it throws, the
                                    // outer catch ends the process with 10011. Both strings are
                                    // lower-cased before comparing, so only letter case is
                                    // ignored.
                                    procedureLevel = 166;
                                    //Confirm assigned background image - note: the image is possibly copied to a system temp folder and locked before processing - hence the obfuscated name - Check if paths are equal. This is a protective measure. The path might not always be identical, because some background image services for Active Desktop may return a URI value or an ITEMIDLIST hexadecimal value. In these cases the test will always fail.
                                    if (str_imageFilePath_inTempDir.ToLower().Equals(actualDesktopWallpaper.GetWallpaper(monitorPathX).ToLower()) == false)
                                    {
                                        cLogger.WriteToFileThreadSafe("Error applying desktop background image. Check if your organization uses an Active Directory Group Policy or another overriding policy to prevent changing the desktop background in the user's context. Level " + procedureLevel.ToString() + "..", logToFile);
                                        // Same return to the pool as above, applied when the path
                                        // read back from the monitor differs from the copied file.
                                        lstSelectedPersonalizationItemsBG.Remove(selectedPersonalizationItem);
                                        isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                    }
                                }

                                //try to find alternative image to use as desktop background
                                if (isAnySetWallpaperAttemptFailureBeforeEntireSuccess == true)
                                {
                                    // Phase 2 starts with the flag cleared, so it judges only its
                                    // own attempt. The same per-monitor file path is reused and
                                    // will be overwritten by the next copy.
                                    procedureLevel = 169;
                                    isAnySetWallpaperAttemptFailureBeforeEntireSuccess = false;
                                    cLogger.WriteToFileThreadSafe("Phase 2 : Checking if there are other images in the Personalization package with the same aspect ratio. Level " + procedureLevel.ToString() + ".", logToFile);
                                    //find all images with the same aspect ratio
                                    lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                    foreach (var item in lstPersonalizationItemsBGOnly)
                                    {
                                        // Aspect ratios are compared as exact decimal quotients.
                                        // For example, 1920/1080 and 2560/1440 give the same
                                        // quotient and match, while 1920/1200 gives 1.6 and does
                                        // not. Images of exactly the monitor size also pass, so an
                                        // exact-size image whose set failed in phase 1 can be
                                        // tried again here.
                                        if ((Convert.ToDecimal(width) / Convert.ToDecimal(height)) == (Convert.ToDecimal(item.Item1) / Convert.ToDecimal(item.Item2)))
                                        {
                                            lstPersonalizationItemsBGOnly_filtered.Add(item);
                                        }
                                    }
                                    procedureLevel = 172;
                                    lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.Distinct().ToList();

                                    // No image with this ratio sends the monitor on to phase 3
                                    // without any copy or set attempt in this phase.
                                    if (lstPersonalizationItemsBGOnly_filtered.Count < 1)
                                    {
                                        procedureLevel = 176;
                                        cLogger.WriteToFileThreadSafe("The personalization package did not contain images of the same aspect ratio to a Screen of Width : " + width.ToString() + " and Height : " + height.ToString() + ". Level " + procedureLevel.ToString() + ".", logToFile);
                                        cLogger.WriteToFileThreadSafe("Proceeding to Phase 3 personalization package exploration. Level " + procedureLevel.ToString() + ".", logToFile);
                                        isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;

                                    }

                                    procedureLevel = 183;
                                    if (isAnySetWallpaperAttemptFailureBeforeEntireSuccess == false)
                                    {

                                        // When several candidates exist, only the one closest in
                                        // width (for a landscape or square screen) or closest in
                                        // height (for a portrait screen) is kept. The strict
                                        // less-than keeps the first one found on a tie. Example: a
                                        // 1920x1080 screen with 3840x2160 (difference 1920) and
                                        // 1280x720 (difference 640) keeps 1280x720.
                                        if (lstPersonalizationItemsBGOnly_filtered.Count > 1)
                                        {
                                            procedureLevel = 185;

                                            //try find best fit within the list according to Width and Height Difference
                                            List<Tuple<String, String, String, String, String, String, Tuple<String, String>>> fit_lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                            int tolerance = int.MaxValue;
                                            foreach (var item in lstPersonalizationItemsBGOnly_filtered)
                                            {
                                                if (width >= height)
                                                {
                                                    if (Math.Abs(Convert.ToInt32(item.Item1) - width) < tolerance)
                                                    {
                                                        procedureLevel = 187;
                                                        tolerance = Math.Abs(Convert.ToInt32(item.Item1) - width);
                                                        // Each closer match replaces the whole list, so the
                                                        // list ends holding a single item. The shuffle and
                                                        // copy loop that follow then have one candidate to
                                                        // work with.
                                                        fit_lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                        fit_lstPersonalizationItemsBGOnly_filtered.Add(item);
                                                    }
                                                }
                                                else
                                                {
                                                    if (Math.Abs(Convert.ToInt32(item.Item2) - height) < tolerance)
                                                    {
                                                        procedureLevel = 189;
                                                        tolerance = Math.Abs(Convert.ToInt32(item.Item2) - height);
                                                        fit_lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                        fit_lstPersonalizationItemsBGOnly_filtered.Add(item);
                                                    }
                                                }
                                            }
                                            procedureLevel = 193;
                                            // The narrowed list is used only if some item was
                                            // recorded. Otherwise the candidates found by the
                                            // ratio test stay in place.
                                            if (fit_lstPersonalizationItemsBGOnly_filtered.Count >= 1)
                                            {
                                                lstPersonalizationItemsBGOnly_filtered = fit_lstPersonalizationItemsBGOnly_filtered;
                                            }
                                        }
                                        procedureLevel = 197;
                                        lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.Distinct().ToList();
                                        //if there is more than one Personalization item for this particular Screen - sort the items randomly and attempt to use them, one after the other
                                        lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.OrderBy(a => Guid.NewGuid()).ToList();
                                        // Same copy loop as phase 1, except that the chosen image
                                        // is not added to the used-image list. Several monitors
                                        // can therefore end up with the same image from this phase
                                        // on.
                                        foreach (var item in lstPersonalizationItemsBGOnly_filtered)
                                        {
                                            try
                                            {
                                                procedureLevel = 201;
                                                File.Copy(Path.Combine(baseDir, item.Item4), str_imageFilePath_inTempDir, true);
                                                selectedPersonalizationItem = item;
                                                cLogger.WriteToFileThreadSafe("The selected image has Width : " + item.Item1 + " and Height : " + item.Item2 + ". Level " + procedureLevel.ToString() + ".", logToFile);
                                                break;
                                            }
                                            catch (Exception Ex)
                                            {
                                                procedureLevel = 203;
                                                cLogger.WriteToFileThreadSafe("Setting image as desktop background failed. Level " + procedureLevel.ToString() + ". Error message : " + Ex.Message + ".", logToFile);
                                                isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                            }
                                        }

                                        // End image processing
                                        procedureLevel = 205;
                                        try
                                        {

                                            // As in phase 1, success continues to the next
                                            // monitor. Only a SetWallpaper that throws reaches the
                                            // read-back check and then phase 3.
                                            actualDesktopWallpaper.SetWallpaper(monitorPathX, str_imageFilePath_inTempDir);
                                            cLogger.WriteToFileThreadSafe("Successfully assigned a desktop background image. Path is ==> \"" + str_imageFilePath_inTempDir + "\". Level " + procedureLevel.ToString() + ".", logToFile);

                                            continue;
                                        }
                                        catch (Exception exBG)
                                        {
                                            cLogger.WriteToFileThreadSafe("Setting image as desktop background failed. Level " + procedureLevel.ToString() + ". Error message : " + exBG.Message + ".", logToFile);
                                            isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                        }

                                        // Same read-back check as phase 1, again outside a try, so
                                        // an exception from GetWallpaper ends the run with 10011.
                                        procedureLevel = 208;
                                        //Confirm assigned background image - note: the image is possibly copied to a system temp folder and locked before processing - hence the obfuscated name - Check if paths are equal. This is a protective measure. The path might not always be identical, because some background image services for Active Desktop may return a URI value or an ITEMIDLIST hexadecimal value. In these cases the test will always fail.
                                        if (str_imageFilePath_inTempDir.ToLower().Equals(actualDesktopWallpaper.GetWallpaper(monitorPathX).ToLower()) == false)
                                        { cLogger.WriteToFileThreadSafe("Error applying desktop background image. Check if your organization uses an Active Directory Group Policy or another overriding policy to prevent changing the desktop background in the user's context. Level " + procedureLevel.ToString() + "..", logToFile); isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true; }
                                    }

                                    //try to find alternative image to use as desktop background
                                    if (isAnySetWallpaperAttemptFailureBeforeEntireSuccess == true)
                                    {
                                        procedureLevel = 251;
                                        isAnySetWallpaperAttemptFailureBeforeEntireSuccess = false;
                                        cLogger.WriteToFileThreadSafe("Phase 3 : Checking if there are other images in the Personalization package of the same orientation. Level " + procedureLevel.ToString() + ".", logToFile);
                                        //find all images of the same orientation as the Screen
                                        lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                        // A screen counts as landscape when its width is at least
                                        // its height, and it then accepts images whose Item1 is at
                                        // least their Item2. So square screens and square images
                                        // both fall on the landscape side. A portrait screen
                                        // accepts only images strictly taller than wide; for
                                        // example, a 1080x1920 screen takes 1200x1600 but not
                                        // 1000x1000.
                                        if (width >= height)
                                        {
                                            foreach (var item in lstPersonalizationItemsBGOnly)
                                            {
                                                if (Convert.ToInt32(item.Item1) >= Convert.ToInt32(item.Item2))
                                                {
                                                    lstPersonalizationItemsBGOnly_filtered.Add(item);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            foreach (var item in lstPersonalizationItemsBGOnly)
                                            {
                                                if (Convert.ToInt32(item.Item1) < Convert.ToInt32(item.Item2))
                                                {
                                                    lstPersonalizationItemsBGOnly_filtered.Add(item);
                                                }
                                            }
                                        }
                                        procedureLevel = 255;
                                        lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.Distinct().ToList();
                                        // No image in this orientation moves the monitor on to
                                        // phase 4.
                                        if (lstPersonalizationItemsBGOnly_filtered.Count < 1)
                                        {
                                            procedureLevel = 257;
                                            cLogger.WriteToFileThreadSafe("The personalization package did not contain images for the same display orientation as the Screen of Width : " + width.ToString() + " and Height : " + height.ToString() + ". Level " + procedureLevel.ToString() + ".", logToFile);
                                            cLogger.WriteToFileThreadSafe("Proceeding to Phase 4 personalization package exploration. Level " + procedureLevel.ToString() + ".", logToFile);
                                            isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                        }

                                        procedureLevel = 265;
                                        if (isAnySetWallpaperAttemptFailureBeforeEntireSuccess == false)
                                        {
                                            // Same closest-width or closest-height choice as in
                                            // phase 2, applied to the orientation matches.
                                            // Example: a 2560x1080 screen offered 1920x1080 and
                                            // 3440x1440 sees differences of 640 and 880, so
                                            // 1920x1080 is kept.
                                            if (lstPersonalizationItemsBGOnly_filtered.Count > 1)
                                            {
                                                procedureLevel = 269;
                                                //try find best fit within the list according to Width and Height Difference
                                                List<Tuple<String, String, String, String, String, String, Tuple<String, String>>> fit_lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                int tolerance = int.MaxValue;
                                                foreach (var item in lstPersonalizationItemsBGOnly_filtered)
                                                {
                                                    if (width >= height)
                                                    {
                                                        if (Math.Abs(Convert.ToInt32(item.Item1) - width) < tolerance)
                                                        {
                                                            procedureLevel = 274;
                                                            tolerance = Math.Abs(Convert.ToInt32(item.Item1) - width);
                                                            fit_lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                            fit_lstPersonalizationItemsBGOnly_filtered.Add(item);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (Math.Abs(Convert.ToInt32(item.Item2) - height) < tolerance)
                                                        {
                                                            procedureLevel = 277;
                                                            tolerance = Math.Abs(Convert.ToInt32(item.Item2) - height);
                                                            fit_lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                            fit_lstPersonalizationItemsBGOnly_filtered.Add(item);
                                                        }
                                                    }
                                                }
                                                procedureLevel = 284;
                                                if (fit_lstPersonalizationItemsBGOnly_filtered.Count >= 1)
                                                {
                                                    lstPersonalizationItemsBGOnly_filtered = fit_lstPersonalizationItemsBGOnly_filtered;
                                                }
                                            }
                                            procedureLevel = 287;
                                            lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.Distinct().ToList();
                                            //if there is more than one Personalization item for this particular Screen - sort the items randomly and attempt to use them, one after the other
                                            lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.OrderBy(a => Guid.NewGuid()).ToList();
                                            // The copy, set and read-back steps follow phases 1
                                            // and 2. Success continues to the next monitor, and
                                            // failure leaves the flag set for phase 4.
                                            foreach (var item in lstPersonalizationItemsBGOnly_filtered)
                                            {
                                                try
                                                {
                                                    procedureLevel = 291;
                                                    File.Copy(Path.Combine(baseDir, item.Item4), str_imageFilePath_inTempDir, true);
                                                    selectedPersonalizationItem = item;
                                                    cLogger.WriteToFileThreadSafe("The selected image has Width : " + item.Item1 + " and Height : " + item.Item2 + ". Level " + procedureLevel.ToString() + ".", logToFile);
                                                    break;
                                                }
                                                catch (Exception Ex)
                                                {
                                                    procedureLevel = 293;
                                                    cLogger.WriteToFileThreadSafe("Setting image as desktop background failed. Level " + procedureLevel.ToString() + ". Error message : " + Ex.Message + ".", logToFile);
                                                    isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                                }
                                            }

                                            // End image processing
                                            procedureLevel = 295;
                                            try
                                            {
                                                actualDesktopWallpaper.SetWallpaper(monitorPathX, str_imageFilePath_inTempDir);
                                                cLogger.WriteToFileThreadSafe("Successfully assigned a desktop background image. Path is ==> \"" + str_imageFilePath_inTempDir + "\". Level " + procedureLevel.ToString() + ".", logToFile);

                                                continue;
                                            }
                                            catch (Exception exBG)
                                            {
                                                cLogger.WriteToFileThreadSafe("Setting image as desktop background failed. Level " + procedureLevel.ToString() + ". Error message : " + exBG.Message + ".", logToFile);
                                                isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                            }

                                            procedureLevel = 297;
                                            //Confirm assigned background image - note: the image is possibly copied to a system temp folder and locked before processing - hence the obfuscated name - Check if paths are equal. This is a protective measure. The path might not always be identical, because some background image services for Active Desktop may return a URI value or an ITEMIDLIST hexadecimal value. In these cases the test will always fail.
                                            if (str_imageFilePath_inTempDir.ToLower().Equals(actualDesktopWallpaper.GetWallpaper(monitorPathX).ToLower()) == false)
                                            {
                                                cLogger.WriteToFileThreadSafe("Error applying desktop background image. Check if your organization uses an Active Directory Group Policy or another overriding policy to prevent changing the desktop background in the user's context. Level " + procedureLevel.ToString() + "..", logToFile);
                                                isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                            }
                                        }

                                        //try to find alternative image to use as desktop background
                                        if (isAnySetWallpaperAttemptFailureBeforeEntireSuccess == true)
                                        {
                                            // Phase 4 is the last chance for this monitor. Its
                                            // outcome, unlike the earlier phases, feeds the shared
                                            // After flag.
                                            procedureLevel = 351;
                                            isAnySetWallpaperAttemptFailureBeforeEntireSuccess = false;
                                            cLogger.WriteToFileThreadSafe("Phase 4 : Checking if a alternative image with the closest aspect ratio exist. Level " + procedureLevel.ToString() + ".", logToFile);
                                            //take all images of the package
                                            lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                            // Every image in the package becomes a candidate,
                                            // whatever its size, ratio or orientation.
                                            foreach (var item in lstPersonalizationItemsBGOnly)
                                            {
                                                lstPersonalizationItemsBGOnly_filtered.Add(item);
                                            }
                                            procedureLevel = 355;
                                            lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.Distinct().ToList();
                                            // The input list was checked to be non-empty at the
                                            // start, and Distinct keeps at least one entry of a
                                            // non-empty list. So this candidate list has at least
                                            // one item whenever phase 4 runs.
                                            if (lstPersonalizationItemsBGOnly_filtered.Count < 1)
                                            {
                                                procedureLevel = 357;
                                                cLogger.WriteToFileThreadSafe("The personalization package did not contain images for the Screen of Width : " + width.ToString() + " and Height : " + height.ToString() + ". Level " + procedureLevel.ToString() + ".", logToFile);
                                                cLogger.WriteToFileThreadSafe("Windows default Background image will be used for all Screens. Level " + procedureLevel.ToString() + ".", logToFile);
                                                isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                            }

                                            procedureLevel = 365;
                                            if (isAnySetWallpaperAttemptFailureBeforeEntireSuccess == false)
                                            {
                                                // The choice is again by closest width for landscape
                                                // or square screens and closest height for portrait
                                                // ones; no ratio is computed here. Example: a
                                                // 1366x768 screen offered 1920x1200 (difference 554)
                                                // and 1024x1024 (difference 342) picks 1024x1024.
                                                if (lstPersonalizationItemsBGOnly_filtered.Count > 1)
                                                {
                                                    procedureLevel = 369;
                                                    //try find best fit within the list according to Width and Height Difference
                                                    List<Tuple<String, String, String, String, String, String, Tuple<String, String>>> fit_lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                    int tolerance = int.MaxValue;
                                                    foreach (var item in lstPersonalizationItemsBGOnly_filtered)
                                                    {
                                                        if (width >= height)
                                                        {
                                                            if (Math.Abs(Convert.ToInt32(item.Item1) - width) < tolerance)
                                                            {
                                                                procedureLevel = 374;
                                                                tolerance = Math.Abs(Convert.ToInt32(item.Item1) - width);
                                                                fit_lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                                fit_lstPersonalizationItemsBGOnly_filtered.Add(item);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (Math.Abs(Convert.ToInt32(item.Item2) - height) < tolerance)
                                                            {
                                                                procedureLevel = 377;
                                                                tolerance = Math.Abs(Convert.ToInt32(item.Item2) - height);
                                                                fit_lstPersonalizationItemsBGOnly_filtered = new List<Tuple<string, string, string, string, string, string, Tuple<string, string>>>();
                                                                fit_lstPersonalizationItemsBGOnly_filtered.Add(item);
                                                            }
                                                        }
                                                    }
                                                    procedureLevel = 384;
                                                    if (fit_lstPersonalizationItemsBGOnly_filtered.Count >= 1)
                                                    {
                                                        lstPersonalizationItemsBGOnly_filtered = fit_lstPersonalizationItemsBGOnly_filtered;
                                                    }
                                                }
                                                procedureLevel = 387;
                                                lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.Distinct().ToList();
                                                //if there is more than one Personalization item for this particular Screen - sort the items randomly and attempt to use them, one after the other
                                                lstPersonalizationItemsBGOnly_filtered = lstPersonalizationItemsBGOnly_filtered.OrderBy(a => Guid.NewGuid()).ToList();
                                                // Final copy attempt for this monitor. No later
                                                // phase follows if every candidate fails to copy.
                                                foreach (var item in lstPersonalizationItemsBGOnly_filtered)
                                                {
                                                    try
                                                    {
                                                        procedureLevel = 391;
                                                        File.Copy(Path.Combine(baseDir, item.Item4), str_imageFilePath_inTempDir, true);
                                                        selectedPersonalizationItem = item;
                                                        cLogger.WriteToFileThreadSafe("The selected image has Width : " + item.Item1 + " and Height : " + item.Item2 + ". Level " + procedureLevel.ToString() + ".", logToFile);
                                                        break;
                                                    }
                                                    catch (Exception Ex)
                                                    {
                                                        procedureLevel = 393;
                                                        cLogger.WriteToFileThreadSafe("Setting image as desktop background failed. Level " + procedureLevel.ToString() + ". Error message : " + Ex.Message + ".", logToFile);
                                                        isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                                    }
                                                }
                                                // End image processing
                                                procedureLevel = 395;
                                                // Success continues to the next monitor, so the
                                                // After flag update below is reached only when phase
                                                // 4 found no candidate or SetWallpaper threw.
                                                try
                                                {
                                                    actualDesktopWallpaper.SetWallpaper(monitorPathX, str_imageFilePath_inTempDir);
                                                    cLogger.WriteToFileThreadSafe("Successfully assigned a desktop background image. Path is ==> \"" + str_imageFilePath_inTempDir + "\". Level " + procedureLevel.ToString() + ".", logToFile);
                                                    continue;
                                                }
                                                catch (Exception exBG)
                                                {
                                                    cLogger.WriteToFileThreadSafe("Setting image as desktop background failed. Level " + procedureLevel.ToString() + ". Error message : " + exBG.Message + ".", logToFile);
                                                    isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;
                                                }
                                                procedureLevel = 397;
                                                //Confirm assigned background image - note: the image is possibly copied to a system temp folder and locked before processing - hence the obfuscated name - Check if paths are equal. This is a protective measure. The path might not always be identical, because some background image services for Active Desktop may return a URI value or an ITEMIDLIST hexadecimal value. In these cases the test will always fail.
                                                if (str_imageFilePath_inTempDir.ToLower().Equals(actualDesktopWallpaper.GetWallpaper(monitorPathX).ToLower()) == false)
                                                {
                                                    cLogger.WriteToFileThreadSafe("Error applying desktop background image. Check if your organization uses an Active Directory Group Policy or another overriding policy to prevent changing the desktop background in the user's context. Level " + procedureLevel.ToString() + "..", logToFile);
                                                    isAnySetWallpaperAttemptFailureBeforeEntireSuccess = true;

                                                }
                                            }
                                            // Copies the phase 4 result into the shared flag only
                                            // while that flag is still false, so one monitor's
                                            // failure is kept even when later monitors succeed.
                                            // Example: monitor 0 fails all four phases and monitor
                                            // 1 succeeds; the flag stays true and the run exits
                                            // with 10003.
                                            if (isAnySetWallpaperAttemptFailureAfterEntireSuccess == false)
                                            {
                                                isAnySetWallpaperAttemptFailureAfterEntireSuccess = isAnySetWallpaperAttemptFailureBeforeEntireSuccess;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Any monitor that left phase 4 without a wallpaper ends the run with
                        // 10003 after the COM object is released, even if other monitors got an
                        // image. Monitors skipped for a bad size do not count.
                        if (isAnySetWallpaperAttemptFailureAfterEntireSuccess == true)
                        {
                            procedureLevel = 399;
                            cLogger.WriteToFileThreadSafe("Error: Could not find a desktop background image for one or more Screens. Level " + procedureLevel.ToString() + ".", logToFile);
                            IDesktopWallpaperCOMRelease(actualDesktopWallpaper);

                            Environment.Exit(10003);
                        }

                        // Normal path: the COM object is released and the method returns to its
                        // caller without calling Environment.Exit.
                        cLogger.WriteToFileThreadSafe("Exiting the desktop background management engine. Level " + procedureLevel.ToString() + ".", logToFile);

                        IDesktopWallpaperCOMRelease(actualDesktopWallpaper);
                    }
                    else
                    {
                        // Reached only after the creation loop has used up its attempt limit with
                        // no object.
                        cLogger.WriteToFileThreadSafe("Error: The initialization of the Component Object Model (COM) failed multiple times. Level " + procedureLevel.ToString() + ".", logToFile);
                        cLogger.WriteToFileThreadSafe("Error: This situation typically arises when there’s an issue with the display driver, which leads to failures in the initialization of the Component Object Model (COM). Level " + procedureLevel.ToString() + ".", logToFile);
                        Environment.Exit(10001);
                    }
                }
                else
                {
                    cLogger.WriteToFileThreadSafe("The package does not contain any desktop background images. Level " + procedureLevel.ToString() + ".", logToFile);
                    Environment.Exit(10002);
                }
            }
            catch (Exception ex)
            {
                // Ends the process with 10011. The procedureLevel in the message is the last one
                // assigned before the exception, which narrows down which step threw.
                cLogger.WriteToFileThreadSafe("Error: The desktop background processing engine failed. Level " + procedureLevel.ToString() + ". Error message : " + ex.Message, logToFile);
                Environment.Exit(10011);
            }
        }

    }

}
