/*
 * Static helpers for Outlook signatures, the desktop background and registry policy. One path
 * rewrites a signature's HTML: GetCloudSignatureAssetsObject pulls image sources with
 * GetImageReferencesInHTM, then GetCloudSignatureAssetsAsTuple turns each local image file into a
 * cid name and its base64 data. Other helpers delete aged signature files and transcoded
 * wallpapers, and read or write registry values. Shared state is limited to the static mutex,
 * created when the class is first used, and the MyGlobals lists. Most methods catch every
 * exception and return a fallback such as "0", an empty list, null or true.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Drawing;

namespace eltalor
{
    public sealed partial class eltalor
    {
       /// <summary>
       /// The mutex name joins the assembly path and the user name, then strips every
       /// non-alphanumeric character, so "C:\App\x.exe" for user "user1" gives "CAppxexeuser1".
       /// Each install path and user therefore gets its own name. The constructor asks for initial
       /// ownership, but whether it was granted is not checked here.
       /// </summary>
       private static Mutex mutex = new Mutex(true, Regex.Replace(Assembly.GetExecutingAssembly().Location + Environment.UserName, "[^a-zA-Z0-9]", ""));
       public static String shufflePrefix = "Ldf6kj9GWDsujMbKsAy2aXrLpVm6XxFamW3zde9xPGCuVrQkvP";

        /// <summary>
        /// Deletes files whose path contains eltalor_new or eltalor_reply and were last written
        /// more than `seconds` ago. It recurses into matching folders and removes a folder only
        /// when it is old and empty. Any error stops the whole pass silently.
        /// </summary>
        private static void DeleteOldFilesAndFoldersFromSignatureFolderInOneDrive(string SignatureRootPath, int seconds)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(SignatureRootPath);
                // This is the age cutoff. With seconds = 3600, only entries last written more than
                // an hour before this call qualify.
                DateTime deletionTime = DateTime.Now.AddSeconds(-seconds);

                foreach (FileInfo file in directoryInfo.GetFiles())
                {
                    // The test runs on the lowercased full path, not just the file name. If the
                    // root folder itself contains either token, every file in it matches.
                    if (file.FullName.ToLower().Contains("eltalor_new") || file.FullName.ToLower().Contains("eltalor_reply"))
                    {
                        if (file.LastWriteTime < deletionTime)
                        {
                            file.Delete();
                        }
                    }
                }

                foreach (DirectoryInfo subDir in directoryInfo.GetDirectories())
                {
                    if (subDir.FullName.ToLower().Contains("eltalor_new") || subDir.FullName.ToLower().Contains("eltalor_reply"))
                    {
                        // The recursive call has its own try/catch, so an error inside a subfolder
                        // ends only that subfolder's pass, and this loop goes on with the next
                        // folder.
                        DeleteOldFilesAndFoldersFromSignatureFolderInOneDrive(subDir.FullName, seconds);
                        if (subDir.LastWriteTime < deletionTime)
                        {
                            // The folder is re-listed after the recursion, so it counts as empty
                            // only if that pass removed everything it held.
                            if (subDir.GetFiles().Length == 0 && subDir.GetDirectories().Length == 0)
                            {
                                subDir.Delete();
                            }
                        }
                    }
                }
            }
            catch { }
        }

        public static class MyGlobals
        {
            /// <summary>
            /// These lists are process-wide and start empty; any caller can read or add to them.
            /// </summary>
            public static List<String> outlookAccountsName = new List<string>();
            public static List<string> outlookAccountPrincipals = new List<string>();
        }

        public enum DesktopSlideshowDirection
        {
            Forward,
            Backward,
        }

        public enum DesktopWallpaperPosition
        {
            Center,
            Tile,
            Stretch,
            Fit,
            Fill,
            Span,
        }

        /// <summary>
        /// The interface derives from IUnknown, so calls map to native slots in declaration order.
        /// Reordering, adding or removing a member would make calls land on the wrong native
        /// method.
        /// </summary>
        [ComImport]
        [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDesktopWallpaper
        {
            void SetWallpaper(
                [MarshalAs(UnmanagedType.LPWStr)]
                string monitorID,
                [MarshalAs(UnmanagedType.LPWStr)]
                string wallpaper);

            [return: MarshalAs(UnmanagedType.LPWStr)]
            string GetWallpaper(
                [MarshalAs(UnmanagedType.LPWStr)]
                string monitorID);

            [return: MarshalAs(UnmanagedType.LPWStr)]
            string GetMonitorDevicePathAt(
                uint monitorIndex);

            [return: MarshalAs(UnmanagedType.U4)]
            uint GetMonitorDevicePathCount();

            [return: MarshalAs(UnmanagedType.Struct)]
            Rect GetMonitorRECT(
                [MarshalAs(UnmanagedType.LPWStr)]
                string monitorID);

            void SetBackgroundColor(
                [MarshalAs(UnmanagedType.U4)]
                uint color);

            [return: MarshalAs(UnmanagedType.U4)]
            uint GetBackgroundColor();

            /// <summary>
            /// The position is marshalled as a 32-bit int, so the DesktopWallpaperPosition members
            /// must keep their order, Center = 0 through Span = 5.
            /// </summary>
            void SetPosition(
                [MarshalAs(UnmanagedType.I4)]
                DesktopWallpaperPosition position);

            [return: MarshalAs(UnmanagedType.I4)]
            DesktopWallpaperPosition GetPosition();

            void SetSlideshow(
                IntPtr /* IShellItemArray */ items);

            IntPtr /* IShellItemArray */ GetSlideshow();

            void SetSlideshowOptions(
                DesktopSlideshowDirection options,
                uint slideshowTick);

            void GetSlideshowOptions(
                out DesktopSlideshowDirection options,
                out uint slideshowTick);

            void AdvanceSlideshow(
                [MarshalAs(UnmanagedType.LPWStr)]
                string monitorID,
                [MarshalAs(UnmanagedType.I4)]
                DesktopSlideshowDirection direction);

            DesktopSlideshowDirection GetStatus();

            void Enable(
                [MarshalAs(UnmanagedType.Bool)]
                bool enable);
        }

        private static class NativeMethods
        {
            public const Int32 COLOR_DESKTOP = 1;
            /// <summary>
            /// These values feed SystemParametersInfo. SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE
            /// (0x03) both saves the wallpaper setting and broadcasts the change.
            /// </summary>
            public const Int32 SPI_SETDESKWALLPAPER = 0x0014;
            public const Int32 SPIF_UPDATEINIFILE = 0x01;
            public const Int32 SPIF_SENDWININICHANGE = 0x02;

            [DllImport("user32.dll")]
            public static extern bool SetSysColors(int cElements, int[] lpaElements, int[] lpaRgbValues);

            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);
        }

        /// <summary>
        /// Sequential layout with four ints matches the native RECT that GetMonitorRECT returns, so
        /// the field order must stay Left, Top, Right, Bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private static List<string> GetImageReferencesInHTM(string htmlContent)
        {
            try
            {
                // Group 1 captures the opening quote, and \1 forces the same quote to close the
                // value. For <img width=10 src="image001.png">, group 2 is image001.png.
                var regex = new Regex("<img[^>]+src\\s*=\\s*([\"'])([^\"']+)\\1[^>]*>");
                var matches = regex.Matches(htmlContent);
                var imageReferences = new List<string>();

                foreach (Match match in matches)
                {
                    var imageReference = match.Groups[2].Value;
                    imageReferences.Add(imageReference);
                }
                return imageReferences;
            }
            catch
            {
                // A null input makes Matches throw, and the caller then sees an empty list instead
                // of an exception.
                return new List<string>();
            }
        }

        private static Tuple<List<Tuple<String,String>>,String> GetCloudSignatureAssetsObject(String sigRoot,String htmlFilePath){
            
            try
            {
                var htmlContent = File.ReadAllText(htmlFilePath);
                var imgrefs = GetImageReferencesInHTM(htmlContent);
                List<Tuple<String, String>> imgdatanames = new List<Tuple<string,string>>();
                foreach (var img in imgrefs)
                {
                    // The prefix test skips both http and https references, so remote images stay
                    // in the HTML unchanged.
                    if (img.ToLower().StartsWith("http")==false)
                    {
                        // Sources are percent-decoded before the file lookup, so "My%20Logo.png"
                        // is looked for as "My Logo.png" under sigRoot.
                        var imgdata = GetCloudSignatureAssetsAsTuple(sigRoot, Uri.UnescapeDataString(img));
                        if (imgdata.Item1!=""&& imgdata.Item2 != "")
                        {
                            // String.Replace rewrites every occurrence of the reference in the
                            // HTML, not only the matched img tag.
                            htmlContent = htmlContent.Replace(img, imgdata.Item1);
                            if (imgdatanames.Contains(Tuple.Create(imgdata.Item1, imgdata.Item2))==false)
                            {
                                imgdatanames.Add(Tuple.Create(imgdata.Item1.Replace("cid:",""), imgdata.Item2));
                            }
                        }
                    }
                }
                // Tuples compare by value, so Distinct removes any repeated name/data pairs before
                // they are returned.
                imgdatanames= imgdatanames.Distinct().ToList();
                return Tuple.Create(imgdatanames, htmlContent);
            }
            catch (Exception ex)
            {
                // Any read failure, for example a missing HTML file, makes the caller receive null
                // rather than an empty result.
                return null;
            }
            
        }

        private static Tuple<string,string> GetCloudSignatureAssetsAsTuple(String sigBasePath,String imageFileName){

            try
            {
                String imagePath = Path.Combine(sigBasePath, imageFileName);
                if (File.Exists(imagePath))
                {
                    byte[] imageBytes = File.ReadAllBytes(imagePath);
                    string base64String = Convert.ToBase64String(imageBytes);
                    string extension = Path.GetExtension(imagePath).ToLower();

                    // The extension is lowercased only for this test, so "logo.PNG" is accepted.
                    if (extension == ".png" || extension == ".jpg" || extension == ".jpeg" || extension == ".bmp" || extension == ".gif")
                    {
                        // The cid name is the MD5 checksum that getChecksum returns for the file,
                        // plus the extension in its original case. Identical image bytes therefore
                        // get the same cid even when they come from different file names.
                        return Tuple.Create("cid:" + getChecksum(HashingAlgoTypes.MD5, imagePath) + Path.GetExtension(imagePath), base64String);
                    }
                }
                // An empty pair means the file was missing or its type unsupported; the caller
                // skips a reference only when both parts are empty.
                return Tuple.Create("","");
            }
            catch (Exception exe)
            {
                return Tuple.Create("","");
            }
            
        }

        // Helper function for determining if the primary monitor is in landscape mode
        private static bool IsMainMonitorLandscape()
        {
            try
            {
                foreach (var screen in Screen.AllScreens)
                {
                    if (screen.Primary)
                    {
                        // A square screen counts as landscape. If no primary screen is found, or
                        // an error occurs, the result is true.
                        return screen.Bounds.Width >= screen.Bounds.Height;
                    }
                }
                return true;
            }
            catch { return true; }
            
        }

        // Check for Valid Email Format
        private static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return true;
            }
            catch
            {
                return false;
            }
        }

        enum HashingAlgoTypes
        {
            MD5,
            SHA1,
            SHA256,
            SHA384,
            SHA512
        }

        private static string ConvertCSVRGBColorToBGRColor(string csvInput)
        {
            try
            {
                // int.Parse allows surrounding spaces, so "255, 128, 0" parses. Any non-numeric
                // part throws, and the method returns "0".
                int[] rgb = csvInput.Split(',').Select(int.Parse).ToArray();
                if (rgb.Length != 3) return "0";
                // FromArgb throws for any component outside 0–255, which also ends in "0".
                Color color = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                // The channels are written in reverse order as two-digit hex. For "255,128,0",
                // B=00, G=80 and R=FF give "0080FF".
                return $"{color.B:X2}{color.G:X2}{color.R:X2}";
            }
            catch { return "0"; }
        }

        /// <summary>
        /// Reads the bgrgbcolor policy value from HKLM\SOFTWARE\EltaLor, or "0" when it is absent
        /// or unreadable.
        /// </summary>
        private static string getDesktopBackgroundRGBColor() 
        {
            try
            {
                string rgbColorValue = "0";
                RegistryKey localKey = null;
                try
                {
                    // The 64-bit view is used when the process is 64-bit, or when
                    // PROCESSOR_ARCHITEW6432 is set because a 32-bit process runs on 64-bit
                    // Windows. Either way the native SOFTWARE key is read rather than its
                    // WOW6432Node redirect.
                    if (8 == IntPtr.Size || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    }
                }
                catch { }

                if (localKey != null)
                {
                    RegistryKey eltaLorKey = localKey.OpenSubKey(@"SOFTWARE\EltaLor", false);
                    if (eltaLorKey != null && eltaLorKey.GetValue("bgrgbcolor") != null)
                    {
                        // The value is returned through ToString, so a DWORD value comes back in
                        // decimal and a string value comes back as stored.
                        rgbColorValue = eltaLorKey.GetValue("bgrgbcolor").ToString();
                    }
                    if (eltaLorKey != null) { eltaLorKey.Close(); }
                    localKey.Close();
                }

                return rgbColorValue;
            }
            catch { return "0"; }
        }

        private static void seteltaloreofnsc()
        {
            try
            {
                RegistryKey desktopKey = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true);
                if (desktopKey != null)
                {
                    // The current local time, in the "f" (full date, short time) format, is stored
                    // as UTF-16 bytes in a binary value.
                    desktopKey.SetValue("eltaloreofnsc", Encoding.Unicode.GetBytes($"{DateTime.Now:f}"), RegistryValueKind.Binary);
                }
                // When the key is missing, desktopKey is null here, and the exception is swallowed by
                // the catch.
                desktopKey.Close();
            }
            catch { }
        }

        public static void DeleteTranscodedWPFiles() 
        {
            try
            {
                string UserProfileFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // The Themes folder path is built from the profile root plus a fixed
                // AppData\Roaming suffix, not from the ApplicationData special folder.
                String transcodedWallPapersPath = Path.Combine(UserProfileFolder, "AppData\\Roaming\\Microsoft\\Windows\\Themes");
                if (Directory.Exists(transcodedWallPapersPath))
                {
                    // Only files whose names start with "Transcoded" are removed. The first delete
                    // that throws stops the loop, and later files are left in place.
                    foreach (string file in Directory.GetFiles(transcodedWallPapersPath, "Transcoded*")) { File.Delete(file); }
                }
            }
            catch { }
            
        }

        /// <summary>
        /// The members take the values 0 through 4 in declaration order.
        /// </summary>
        public enum Style : int
        {
            Tiled,
            Centered,
            Stretched,
            Filled,
            Fitted
        }
    }
}
