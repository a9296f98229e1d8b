/*
 * Runs the nortanex launcher as a separate mono process over a fake installed layout that holds
 * the real eltalor.exe in each package version folder. Tests then check its loader log, its event
 * log, and what it reset in the registry and user folders. RunLauncher builds the layout and
 * machine values and returns the log, and Tried pulls out, in order, the versions each module
 * tried to load. The last test calls gobacktodefaults in-process.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace EltaLor.Tests
{
    [Collection("environment")]
    public class NortanexTests
    {
        static readonly Type Nortanex = typeof(global::nortanex.nortanex);
        /// <summary>
        /// Deleted before each run, so the text returned is that run's alone.
        /// </summary>
        static readonly string LoaderLog = Path.Combine(Path.GetTempPath(), "eltalor-loader.log");
        static readonly string Uploads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\Backgrounds\Uploads");

        /// <summary>
        /// Lays out nortanex.exe with the real eltalor.exe in a package folder per version, sets
        /// the machine's EltaLor values, runs the launcher and returns its log.
        /// </summary>
        static string RunLauncher(string eventLog, string[] versions, params (string name, object value)[] machineValues)
        {
            string root = TestFolders.MakeInstalledLayout(versions);
            string baseFolder = Path.Combine(root, "eltalor");
            // Overwrites the layout's files with the test build of nortanex and its dependencies.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Nortanex.Assembly.Location))) { File.Copy(file, Path.Combine(baseFolder, Path.GetFileName(file)), true); }
            foreach (string version in versions)
            {
                File.Copy(typeof(global::eltalor.eltalor).Assembly.Location, Path.Combine(baseFolder, "packages", version, "eltalor.exe"), true);
            }
            // The machine key is rebuilt from nothing, so values left by earlier tests can't
            // reorder versions or switch modules off.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\EltaLor", false);
            using (var machine = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EltaLor"))
            {
                foreach (var (name, value) in machineValues) { machine.SetValue(name, value); }
                // Flush writes the values out before the launcher, a separate process, reads them.
                machine.Flush();
            }
            if (File.Exists(LoaderLog)) { File.Delete(LoaderLog); }
            // MONO_EVENTLOG_TYPE sends event log entries to files under eventLog, and
            // ProgramFiles(x86) points the launcher at the fake layout. Exit code 0 is required
            // even in the run where a version's log reports a failure.
            Assert.Equal(0, Engine.RunProgram(Path.Combine(baseFolder, "nortanex.exe"), "", baseFolder, ("MONO_EVENTLOG_TYPE", "local:" + eventLog), ("ProgramFiles(x86)", root)));
            return File.ReadAllText(LoaderLog);
        }

        /// <summary>One Outlook account, so that the signature modules have an account to run for.</summary>
        static void OutlookAccount()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\16.0\Outlook\Profiles", false);
            // Sets Account Name only. The first launcher test expects Account Suffix to be filled
            // in from the signature data.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\00000002")) { k.SetValue("Account Name", "jane.doe@contoso.example"); k.Flush(); }
        }

        /// <summary>
        /// Returns the versions named in the module's "will try and load package version X. Level"
        /// lines, in log order. A line containing "package version 59.5.0002.0003. Level" yields
        /// "59.5.0002.0003", and an empty array means no attempt was logged.
        /// </summary>
        static string[] Tried(string log, string module) =>
            log.Split('\n').Where(l => l.Contains("The EltaLor " + module + " module will try and load package version")).Select(l => l.Split(new[] { "package version " }, StringSplitOptions.None)[1].Split(new[] { ". Level" }, StringSplitOptions.None)[0]).ToArray();

        [Fact]
        public void LauncherRunsTheEngineForEachModuleThenResetsWhatFailed()
        {
            Engine.LocalStaging();
            // Leftover state that the launcher is expected to remove: a lock screen value, a
            // screensaver pointing at the eltalor .scr, and an old eltalor- upload.
            using (var desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
            {
                desktop.SetValue("eltalorlstm", new byte[] { 1 });
                desktop.SetValue("SCRNSAVE.EXE", @"C:\Program Files (x86)\eltalor\eltalorscrnsave.scr");
                desktop.Flush();
            }
            Directory.CreateDirectory(Uploads);
            File.WriteAllText(Path.Combine(Uploads, "eltalor-old.png"), "png");
            OutlookAccount();
            // A second mail account in the same profile.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\00000003")) { k.SetValue("Account Name", "max.poe@contoso.example"); k.Flush(); }
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\Outlook\eltalor\signature", false);
            // Each account's mail value is expected to end up as that account's Account Suffix.
            foreach (var (account, mail) in new[] { ("jane.doe@contoso.example", "jane@contoso.example"), ("max.poe@contoso.example", "max@contoso.example") })
            {
                using (var data = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\Outlook\eltalor\signature\" + account))
                {
                    data.SetValue("mail", mail);
                    data.SetValue("userprincipalname", mail);
                    data.Flush();
                }
            }
            string eventLog = TestFolders.NewFolder();

            string log = RunLauncher(eventLog, new[] { "55.1.0002.0004", "59.5.0002.0003" });

            foreach (string module in new[] { "Desktop background", "lock screen", "Outlook New mail signature", "Outlook Reply mail signature", "Outlook Web mail signature", "Screensaver", "Teams background" })
            {
                // With no default set, every module tries 59.5.0002.0003 before 55.1.0002.0004.
                Assert.Equal(new[] { "59.5.0002.0003", "55.1.0002.0004" }, Tried(log, module));
            }
            Assert.Contains("cannot be opened", File.ReadAllText(Path.Combine(Path.GetTempPath(), "eltalor-55.1.0002.0004.log")));
            Assert.Null(Engine.RegistryValue(Registry.CurrentUser, @"Control Panel\Desktop", "eltalorlstm"));
            Assert.Null(Engine.RegistryValue(Registry.CurrentUser, @"Control Panel\Desktop", "SCRNSAVE.EXE"));
            Assert.False(File.Exists(Path.Combine(Uploads, "eltalor-old.png")));
            Assert.Equal("jane@contoso.example", Engine.RegistryValue(Registry.CurrentUser, @"Software\Microsoft\Office\16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\00000002", "Account Suffix"));
            Assert.Equal("max@contoso.example", Engine.RegistryValue(Registry.CurrentUser, @"Software\Microsoft\Office\16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\00000003", "Account Suffix"));
            // Some file under eventLog must hold an entry with InstanceID 3562.
            Assert.Contains(Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("InstanceID: 3562"));
        }

        [Fact]
        public void VersionOrderPutsTheDefaultFirstAndThePendingRebootVersionFirstOnlyForTheScreens()
        {
            OutlookAccount();
            string log = RunLauncher(TestFolders.NewFolder(), new[] { "55.1.0002.0004", "57.0.0001.0000", "59.5.0002.0003" },
                ("eltalordefaultversion", "55.1.2.4"), ("eltalorpendingrebootdisplaypackageversion", "57.0.1.0"), ("pendingreboot", 1));

            // Screen modules try the pending-reboot version, then the default, then the rest.
            Assert.Equal(new[] { "57.0.0001.0000", "55.1.0002.0004", "59.5.0002.0003" }, Tried(log, "Desktop background"));
            // Signature modules start with the default and never try the pending-reboot version.
            Assert.Equal(new[] { "55.1.0002.0004", "59.5.0002.0003" }, Tried(log, "Outlook New mail signature"));
        }

        [Fact]
        public void SwitchedOffModulesRunNoEngineAndGoBackToTheDefaults()
        {
            Engine.LocalStaging();
            using (var desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
            {
                desktop.SetValue("eltalorlstm", new byte[] { 1 });
                desktop.SetValue("eltalorscrnsavel", new byte[] { 1 });
                desktop.Flush();
            }
            Directory.CreateDirectory(Uploads);
            // A value of 1 switches a module off, while 0 leaves the Teams background module on.
            string log = RunLauncher(TestFolders.NewFolder(), new[] { "59.5.0002.0003" },
                ("disablebackground", 1), ("disablelockscreen", 1), ("disablesignature", 1), ("disablescreensaver", 1), ("disableteamsbackground", 0));

            // Switched-off modules log no load attempt, yet their lock screen and screensaver
            // values are still cleared.
            Assert.Empty(Tried(log, "Desktop background"));
            Assert.Empty(Tried(log, "lock screen"));
            Assert.Empty(Tried(log, "Outlook New mail signature"));
            Assert.Empty(Tried(log, "Screensaver"));
            Assert.Equal(new[] { "59.5.0002.0003" }, Tried(log, "Teams background"));
            Assert.Null(Engine.RegistryValue(Registry.CurrentUser, @"Control Panel\Desktop", "eltalorlstm"));
            Assert.Null(Engine.RegistryValue(Registry.CurrentUser, @"Control Panel\Desktop", "eltalorscrnsavel"));
        }

        [Fact]
        public void DefaultsResetsRemoveOnlyWhatEltaLorSet()
        {
            using (var desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
            {
                desktop.SetValue("SCRNSAVE.EXE", @"C:\Windows\system32\Mystify.scr");
                // An eltalor value sits next to a screensaver that is not eltalor's, and only the
                // eltalor value should go.
                desktop.SetValue("eltalorscrnsavep", new byte[] { 1 });
            }
            Directory.CreateDirectory(Uploads);
            File.WriteAllText(Path.Combine(Uploads, "eltalor-backdrop.png"), "png");
            File.WriteAllText(Path.Combine(Uploads, "holiday.png"), "png");
            string signatures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");
            Directory.CreateDirectory(Path.Combine(signatures, "eltalor_new (jane@contoso.example)_files"));
            File.WriteAllText(Path.Combine(signatures, "eltalor_new (jane@contoso.example).htm"), "htm");
            File.WriteAllText(Path.Combine(signatures, "Personal.htm"), "htm");

            Engine.Call(Nortanex, "gobacktodefaults");

            Assert.Equal(@"C:\Windows\system32\Mystify.scr", Engine.RegistryValue(Registry.CurrentUser, @"Control Panel\Desktop", "SCRNSAVE.EXE"));
            Assert.Null(Engine.RegistryValue(Registry.CurrentUser, @"Control Panel\Desktop", "eltalorscrnsavep"));
            // Only eltalor- files are removed from Uploads, and only eltalor_ files and folders
            // from Signatures.
            Assert.Equal(new[] { "holiday.png" }, Directory.GetFiles(Uploads).Select(Path.GetFileName).ToArray());
            Assert.Equal(new[] { "Personal.htm" }, Directory.GetFileSystemEntries(signatures).Select(Path.GetFileName).ToArray());
        }
    }
}
