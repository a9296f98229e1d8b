/*
 * Drives the eltalor program's jobs in-process through Engine. Each test builds a package folder,
 * launches one job on items that name its files, then reads back the registry values, staged
 * copies and signature files the job leaves behind. Package files contain "image <name>", so the
 * text of a result file shows which input was picked. Registry values stored scrambled are checked
 * against the program's own Shuffle of the expected text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EltaLor.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, and these all rewrite the same
    /// registry keys, environment variables and user folders.
    /// </summary>
    [Collection("environment")]
    public class EltalorTests
    {
        static readonly Type Eltalor = typeof(global::eltalor.eltalor);
        /// <summary>
        /// Account gets signature data from OutlookAccounts, Other is the account of a second
        /// profile, and Second is a further account of the first profile.
        /// </summary>
        const string Account = "jane.doe@contoso.example";
        const string Other = "john.roe@contoso.example";
        const string Second = "max.poe@contoso.example";
        /// <summary>
        /// Account subkeys of the profile named Outlook. Tests append a number such as 00000002,
        /// and replacing \Outlook\9375 with \Other\9375 addresses a second profile.
        /// </summary>
        const string ProfileKey = @"Software\Microsoft\Office\16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\";
        /// <summary>
        /// Wrapped around a staged path to rebuild the exact text whose Shuffle result the job
        /// stores.
        /// </summary>
        const string Prefix = "Ldf6kj9GWDsujMbKsAy2aXrLpVm6XxFamW3zde9xPGCuVrQkvP";
        const string Suffix = "Lddgfd6kj9GWDbfhjMbKsAy2aXrLpVm6XxFamW3zde9xPGCuVrQkvP";
        static readonly string Signatures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");

        /// <summary>
        /// Each file holds "image " plus its name, so a job's output shows which source file it
        /// came from.
        /// </summary>
        static string Package(params string[] files)
        {
            string package = TestFolders.NewFolder();
            foreach (string file in files) { File.WriteAllText(Path.Combine(package, file), "image " + file); }
            return package;
        }

        /// <summary>
        /// Calls the program's private Shuffle with 300 as its second argument to produce the
        /// expected stored values.
        /// </summary>
        static string Shuffle(string value) => (string)Engine.Call(Eltalor, "Shuffle", value, 300);

        static object DesktopValue(string name) => Engine.RegistryValue(Registry.CurrentUser, @"Control Panel\Desktop", name);

        /// <summary>
        /// Runs the background job on one item per (width, height, file), then follows the
        /// WallPaper value to the picked file and returns its text, such as "image exact.jpg".
        /// </summary>
        static string Wallpaper(string package, params (int width, int height, string file)[] images)
        {
            Engine.LocalStaging();
            Engine.Launch("LaunchEltaLorBG", package, images.Select(i => Engine.NewItem(i.width.ToString(), i.height.ToString(), i.file, "background")).ToArray());
            return File.ReadAllText((string)DesktopValue("WallPaper"));
        }

        /// <summary>Two Outlook profile accounts, and the signature data synced for the first.</summary>
        static void OutlookAccounts()
        {
            // Clearing every profile keeps accounts left by other tests out, and false suppresses
            // the error when the tree is missing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\16.0\Outlook\Profiles", false);
            using (var k = Registry.CurrentUser.CreateSubKey(ProfileKey + "00000002")) { k.SetValue("Account Suffix", Account); }
            using (var k = Registry.CurrentUser.CreateSubKey(ProfileKey.Replace(@"\Outlook\9375", @"\Other\9375") + "00000002")) { k.SetValue("Account Suffix", Other); }
            // Signature data is keyed by address. Only Account gets an entry, with a firstname and
            // no lastname.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\Outlook\eltalor\signature", false);
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\Outlook\eltalor\signature\" + Account)) { k.SetValue("firstname", "Jane"); }
            if (Directory.Exists(Signatures)) { Directory.Delete(Signatures, true); }
            Directory.CreateDirectory(Signatures);
        }

        /// <summary>
        /// Zips one template eltalor_&lt;type&gt;.&lt;ext&gt; per extension, plus an image under
        /// eltalor_&lt;type&gt;_files, into &lt;type&gt;.zip. The templates use {{firstname}} and
        /// {{lastname}} and reference the image URL-encoded, with %20 for the space.
        /// </summary>
        static string SignaturePackage(string type, params string[] extensions)
        {
            string package = TestFolders.NewFolder();
            using (var zip = ZipFile.Open(Path.Combine(package, type + ".zip"), ZipArchiveMode.Create))
            {
                foreach (string ext in extensions)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry("eltalor_" + type + "." + ext).Open()))
                    {
                        writer.Write("<p>Regards, {{firstname}} {{lastname}} <img src=\"eltalor_" + type + "_files/my%20logo.png\"></p>");
                    }
                }
                using (var writer = new StreamWriter(zip.CreateEntry("eltalor_" + type + "_files/my logo.png").Open())) { writer.Write("png"); }
            }
            return package;
        }

        [Fact]
        public void StartExitsWithTheLaunchersCodes()
        {
            string exe = Eltalor.Assembly.Location;
            string package = Path.Combine(TestFolders.NewFolder(), "59.5.0002.0003");
            Directory.CreateDirectory(package);
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(exe))) { File.Copy(file, Path.Combine(package, Path.GetFileName(file))); }
            File.WriteAllText(Path.Combine(package, "eltalor.config"), "sealed");
            string dataHome = TestFolders.NewFolder();
            string packageExe = Path.Combine(package, "eltalor.exe");

            // On Unix an exit status keeps only its low byte, so the expected codes are masked:
            // 22569 & 0xFF is 41, 22568 gives 40 and 22570 gives 42. The background code changes
            // from 40 to 42 only once the data home holds an eltalor folder.
            Assert.Equal(22569 & 0xFF, Engine.RunProgram(packageExe, "wallpaper", package, ("XDG_DATA_HOME", dataHome)));
            Assert.Equal(22568 & 0xFF, Engine.RunProgram(packageExe, "background", package, ("XDG_DATA_HOME", dataHome)));
            Directory.CreateDirectory(Path.Combine(dataHome, "eltalor"));
            Assert.Equal(22570 & 0xFF, Engine.RunProgram(packageExe, "background", package, ("XDG_DATA_HOME", dataHome)));
            Assert.Contains("cannot be opened", File.ReadAllText(Path.Combine(Path.GetTempPath(), "eltalor-59.5.0002.0003.log")));
        }

        [Fact]
        public void BackgroundPicksTheScreensSizeThenItsAspectRatioThenItsOrientation()
        {
            // Sizes come from the primary screen, so the test holds at any resolution. On
            // 1920x1080, double is 3840x2160, wide is 5760x1080 and tall is 1080x5760.
            var screen = Screen.PrimaryScreen.Bounds;
            int w = screen.Width, h = screen.Height;
            string package = Package("exact.jpg", "double.jpg", "wide.jpg", "tall.jpg");

            // Preference is checked by removing the winner each time: exact size beats the same
            // ratio, the same ratio beats a wider image, and a landscape image beats a portrait
            // one.
            Assert.Equal("image exact.jpg", Wallpaper(package, (w * 2, h * 2, "double.jpg"), (w, h, "exact.jpg"), (h, w * 3, "tall.jpg")));
            Assert.Equal("image double.jpg", Wallpaper(package, (w * 2, h * 2, "double.jpg"), (w * 3, h, "wide.jpg"), (h, w * 3, "tall.jpg")));
            Assert.Equal("image wide.jpg", Wallpaper(package, (w * 3, h, "wide.jpg"), (h, w * 3, "tall.jpg")));
        }

        [Fact]
        public void LockScreenStagesTheImageAndWritesItsShuffledPath()
        {
            string staging = Engine.LocalStaging();
            var screen = Screen.PrimaryScreen.Bounds;
            // The stored value embeds a Unix time in seconds, so the launch is bracketed by two
            // clock readings.
            long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Engine.Launch("LaunchEltaLorLS", Package("ls.jpg"), Engine.NewItem(screen.Width.ToString(), screen.Height.ToString(), "ls.jpg", "lockscreen"));
            long after = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            string staged = new DirectoryInfo(staging).GetFiles("eltalor-*-ls.jpg").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
            Assert.Equal("image ls.jpg", File.ReadAllText(staged));
            string written = Encoding.Unicode.GetString((byte[])DesktopValue("eltalorlstm"));
            // Each second from before to after is tried. With before 1000 and after 1001, the
            // candidates are Shuffle(Prefix + path + "|1000" + Suffix) and the same text with
            // 1001.
            Assert.Contains(written, Enumerable.Range(0, (int)(after - before) + 1).Select(s => Shuffle(Prefix + staged + "|" + (before + s) + Suffix)));
        }

        [Fact]
        public void NewSignatureFillsThePlaceholdersAndBecomesTheAccountsDefault()
        {
            OutlookAccounts();
            // A second mail account in the same profile, and a copy to OneDrive that embeds the images.
            using (var k = Registry.CurrentUser.CreateSubKey(ProfileKey + "00000003")) { k.SetValue("Account Suffix", Second); }
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\Outlook\eltalor\signature\" + Second)) { k.SetValue("firstname", "Max"); }
            // This switch and the OneDriveCommercial variable make the job also copy signatures
            // into that folder. Both are reset in finally so later tests don't see them.
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EltaLor")) { k.SetValue("copysignaturetoonedrive", 1); }
            string oneDrive = TestFolders.NewFolder();
            Environment.SetEnvironmentVariable("OneDriveCommercial", oneDrive);
            try
            {
                Engine.Launch("LaunchEltaLorNewSIG", SignaturePackage("new", "htm", "txt", "rtf"), Engine.NewItem("1", "1", "new.zip", "signature-new"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("OneDriveCommercial", null);
                using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EltaLor")) { k.DeleteValue("copysignaturetoonedrive"); }
            }

            // {{lastname}} has no data and becomes empty, leaving a trailing space after the first
            // name.
            string htm = File.ReadAllText(Path.Combine(Signatures, "eltalor_new (" + Account + ").htm"));
            Assert.Contains("Regards, Jane ", htm);
            Assert.DoesNotContain("{{", htm);
            // The image reference now names the account's signature folder and keeps its %20.
            Assert.Contains("eltalor_new (" + Account + ")_files/my%20logo.png", htm);
            Assert.Equal("eltalor_new (" + Account + ")", Engine.RegistryValue(Registry.CurrentUser, ProfileKey + "00000002", "New Signature"));
            Assert.Contains("Regards, Max ", File.ReadAllText(Path.Combine(Signatures, "eltalor_new (" + Second + ").htm")));
            Assert.Equal("eltalor_new (" + Second + ")", Engine.RegistryValue(Registry.CurrentUser, ProfileKey + "00000003", "New Signature"));
            // The copy in the OneDriveCommercial folder embeds the image as base64 data, while its
            // .eb1.htm variant refers to the image by content id.
            Assert.Contains("src=\"data:image/png;base64,", File.ReadAllText(Path.Combine(oneDrive, ".eltalor", "eltalor_new (" + Account + ").htm")));
            Assert.Contains("src=\"cid:", File.ReadAllText(Path.Combine(oneDrive, ".eltalor", "eltalor_new (" + Account + ").eb1.htm")));
        }

        [Fact]
        public void ReplySignatureFillsThePlaceholdersAndBecomesTheAccountsDefault()
        {
            OutlookAccounts();
            Engine.Launch("LaunchEltaLorReplySIG", SignaturePackage("reply", "htm", "txt", "rtf"), Engine.NewItem("1", "1", "reply.zip", "signature-reply"));

            Assert.Contains("Regards, Jane ", File.ReadAllText(Path.Combine(Signatures, "eltalor_reply (" + Account + ").htm")));
            // Reply jobs set Reply-Forward Signature rather than New Signature.
            Assert.Equal("eltalor_reply (" + Account + ")", Engine.RegistryValue(Registry.CurrentUser, ProfileKey + "00000002", "Reply-Forward Signature"));
        }

        [Fact]
        public void DefaultSignatureRegistryIsSetAndRemovedForThatAccountOnly()
        {
            OutlookAccounts();
            string otherKey = ProfileKey.Replace(@"\Outlook\9375", @"\Other\9375") + "00000002";
            // A default that is not an eltalor name, in the other profile, which must outlast
            // every call below.
            using (var k = Registry.CurrentUser.OpenSubKey(otherKey, true)) { k.SetValue("New Signature", "company signature"); }
            using (var mailSettings = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Common\MailSettings"))
            {
                mailSettings.SetValue("NewSignature", "eltalor_new (" + Other + ")");
            }

            // Only a key whose Account Suffix matches the given account may change.
            Engine.Call(Eltalor, "replaceSigDefaultRegForProfiles", Registry.CurrentUser, @"Software\Microsoft\Office\16.0\Outlook\Profiles\", "new", Account);
            Assert.Equal("eltalor_new (" + Account + ")", Engine.RegistryValue(Registry.CurrentUser, ProfileKey + "00000002", "New Signature"));
            Assert.Equal("company signature", Engine.RegistryValue(Registry.CurrentUser, otherKey, "New Signature"));

            Engine.Call(Eltalor, "removeDefaultSignatureRegistry", "new", Account);
            Engine.Call(Eltalor, "deleteSigDefaultRegForProfiles", Registry.CurrentUser, @"Software\Microsoft\Office\16.0\Outlook\Profiles\", "new", Account);
            Engine.Call(Eltalor, "deleteSigDefaultRegForProfiles", Registry.CurrentUser, @"Software\Microsoft\Office\16.0\Outlook\Profiles\", "new", Other);
            // Only Account's value goes. The other profile's value survives a delete for its own
            // account, and the MailSettings default is untouched by the removals done for Account.
            Assert.Null(Engine.RegistryValue(Registry.CurrentUser, ProfileKey + "00000002", "New Signature"));
            Assert.Equal("company signature", Engine.RegistryValue(Registry.CurrentUser, otherKey, "New Signature"));
            Assert.Equal("eltalor_new (" + Other + ")", Engine.RegistryValue(Registry.CurrentUser, @"Software\Microsoft\Office\16.0\Common\MailSettings", "NewSignature"));
        }

        [Fact]
        public void WebSignatureRunsAgainOverItsOwnFiles()
        {
            OutlookAccounts();
            string package = SignaturePackage("web", "htm", "txt", "rtf");
            Engine.Launch("LaunchEltaLorWebSIG", package, Engine.NewItem("1", "1", "web.zip", "signature-web"));
            // The second run has to write over the files and folders the first run left in
            // Signatures.
            Engine.Launch("LaunchEltaLorWebSIG", package, Engine.NewItem("1", "1", "web.zip", "signature-web"));

            Assert.Contains("Regards, Jane ", File.ReadAllText(Path.Combine(Signatures, "eltalor_web (" + Account + ").htm")));
        }

        [Fact]
        public void ScreensaverStagesTheVideoAndPointsWindowsAtTheEltaLorScreensaver()
        {
            string staging = Engine.LocalStaging();
            string programFiles = TestFolders.MakeInstalledLayout();
            Engine.Launch("LaunchEltaLorSS", Package("ss.mp4"), Engine.NewItem("1920", "1080", "ss.mp4", "screensaver"));

            string staged = new DirectoryInfo(staging).GetFiles("eltalor-*.mp4").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
            Assert.Equal("image ss.mp4", File.ReadAllText(staged));
            // Unlike the lock screen value there is no time part, so a single Shuffle gives the
            // exact expected bytes.
            Assert.Equal(Shuffle(Prefix + staged + Suffix), Encoding.Unicode.GetString((byte[])DesktopValue("eltalorscrnsavel")));
            Assert.Equal(Path.Combine(programFiles, "eltalor", "eltalorscrnsave.scr"), DesktopValue("SCRNSAVE.EXE"));
        }

        [Fact]
        public void TeamsBackdropCopiesTheImagesUnderEltaLorNames()
        {
            Engine.Launch("LaunchEltaLorTBG", Package("backdrop.png"), Engine.NewItem("1920", "1080", "backdrop.png", "teams-backdrop"));

            string uploads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\Backgrounds\Uploads");
            // The copy keeps the file name with an eltalor- prefix added.
            Assert.Equal("image backdrop.png", File.ReadAllText(Path.Combine(uploads, "eltalor-backdrop.png")));
        }
    }
}
