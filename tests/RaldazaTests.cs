/*
 * Checks the setup program's raldaza class through its non-public members: its hash constants
 * against the built programs, its version-aware copy rule, which package folders count as
 * installed, the configuration XML parser, Add/Remove entries, failure clean-up and the image
 * shell verb. Each test first builds its own temporary folders or registry keys, then calls into
 * the class and inspects files, hashes or registry values. The class joins the environment
 * collection because these tests share process-wide variables and machine registry keys with the
 * uninstaller tests.
 */
extern alias setup;
extern alias uninstaller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;

namespace EltaLor.Tests
{
    [Collection("environment")]
    public class RaldazaTests
    {
        static readonly Type Raldaza = typeof(setup::raldaza.raldaza);
        const string Shell = @"SOFTWARE\Classes\SystemFileAssociations\image\shell";

        /// <summary>
        /// The digest is uppercase hex with the dashes stripped, so bytes 0xAB, 0x01 give "AB01",
        /// the form the tests compare the constants against.
        /// </summary>
        static string Sha256(string path)
        {
            using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""); }
        }

        /// <summary>
        /// Reads a private static string field by reflection; GetField returns null for an unknown
        /// name, so a renamed constant fails with a NullReferenceException rather than an
        /// assertion.
        /// </summary>
        static string Const(string name) => (string)Raldaza.GetField(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);

        [Fact]
        public void HashConstantsAreTheBuiltProgramsAndEmptyForThoseNotBuiltHere()
        {
            Assert.Equal(Sha256(typeof(global::eltalor.eltalor).Assembly.Location), Const("ELTALOR_EXE_FILE_HASH"));
            Assert.Equal(Sha256(typeof(global::nortanex.nortanex).Assembly.Location), Const("NORTANEX_EXE_FILE_HASH"));
            Assert.Equal(Sha256(typeof(global::eltalorcheck.eltalorcheck).Assembly.Location), Const("ELTALORCHECK_EXE_FILE_HASH"));
            Assert.Equal(Sha256(typeof(uninstaller::ixbebex.cActionsClass).Assembly.Location), Const("ELTALOR_UNINSTALL_EXE_FILE_HASH"));
            // The set program is not built alongside these tests, so its constant is expected to
            // be empty.
            Assert.Equal("", Const("ELTALOR_SET_EXE_FILE_HASH"));
        }

        [Fact]
        public void CopyRuleCopiesOnlyOverAMissingOrOlderFile()
        {
            string folder = TestFolders.NewFolder();
            string newer = typeof(global::eltalor.eltalor).Assembly.Location;   // 59.5.2.3
            string older = typeof(global::nortanex.nortanex).Assembly.Location; // 1.0.0.0
            string target = Path.Combine(folder, "target.exe");
            // Every call copies into the same target, so each step below starts from whatever the
            // previous step left there.
            Func<string, bool> copy = source => (bool)Engine.Call(Raldaza, "copyFileIfSourceVersionIsGreaterThanDestinationVersion", source, target);

            // A source that does not exist returns false and creates nothing.
            Assert.False(copy(Path.Combine(folder, "missing.exe")));
            Assert.True(copy(older));
            Assert.Equal(Sha256(older), Sha256(target));
            Assert.True(copy(newer));
            Assert.Equal(Sha256(newer), Sha256(target));
            // Still returns true, but the older source is not copied over the newer target, as the
            // unchanged hash shows.
            Assert.True(copy(older));
            Assert.Equal(Sha256(newer), Sha256(target));
        }

        [Fact]
        public void OnlyVersionFoldersWithEngineAndConfigCountAsInstalledPackages()
        {
            // Three folders are laid out; the non-version name is expected to be skipped, and
            // deleting the config from 56.0.0000.0001 leaves only one folder with both files.
            string root = TestFolders.MakeInstalledLayout("55.1.0002.0004", "56.0.0000.0001", "notaversion");
            File.Delete(Path.Combine(root, "eltalor", "packages", "56.0.0000.0001", "eltalor.config"));

            // Leading zeros in the folder name parse away: 55.1.0002.0004 becomes Version(55, 1,
            // 2, 4).
            Assert.Equal(new[] { new Version(55, 1, 2, 4) }, (List<Version>)Engine.Call(Raldaza, "getEltaLorversions"));
        }

        [Fact]
        public void ConfigurationParsingKeepsCompleteItemsOnce()
        {
            // The same complete item appears twice and a third item lacks objecttype, so exactly
            // one entry is expected back: duplicates collapse and incomplete items are dropped.
            const string item = "<swp width=\"1920\" height=\"1080\" size=\"10\" filename=\"a.jpg\" creationtime=\"t\" wpidentifier=\"A\" md5checksum=\"X\" objecttype=\"background\" />";
            string xml = "<root><reqswpsigneds packageversion=\" 55.1.2.4 \" licenseeobjectid=\"L-1\">" + item + item +
                "<swp width=\"1\" height=\"1\" size=\"1\" filename=\"b.jpg\" creationtime=\"t\" wpidentifier=\"B\" md5checksum=\"Y\" /></reqswpsigneds></root>";
            var parser = new global::ixbebex.loadXML();

            var items = parser.getPersonalizationItems(xml);
            Assert.Equal("a.jpg", Assert.Single(items).Item4);
            Assert.Equal("background", items[0].Item7.Item2);
            // The packageversion attribute comes back with its surrounding spaces trimmed.
            Assert.Equal("55.1.2.4", parser.getTopLevelAttribs(xml));
            Assert.Equal("L-1", parser.getlicenseeobjectid(xml));
            // Without the attribute the parser returns the text "No Data".
            Assert.Equal("No Data", parser.getlicenseeobjectid(xml.Replace(" licenseeobjectid=\"L-1\"", "")));
        }

        [Fact]
        public void AddRemoveEntryNamesTheUninstallerWithItsVersion()
        {
            Engine.Call(Raldaza, "addARPEntry", "55.1.0002.0004", @"C:\pf\eltalor\packages\55.1.0002.0004", @"C:\pf\eltalor", "L-1");

            string key = (string)Engine.Call(Raldaza, "getARPKeyPath", "55.1.0002.0004");
            // The uninstaller path from the base folder is quoted and followed by the version, the
            // same argument the uninstaller tests pass to choose one package.
            Assert.Equal("\"" + Path.Combine(@"C:\pf\eltalor", "eltalor-uninstall.exe") + "\" 55.1.0002.0004", Engine.RegistryValue(Registry.LocalMachine, key, "UninstallString"));
            Assert.Equal("L-1", Engine.RegistryValue(Registry.LocalMachine, key, "LicenseeObjectId"));
        }

        [Fact]
        public void CleanUpAfterAFailureRemovesTheAddRemoveEntryOfEachPackageItRemoves()
        {
            string baseFolder = Path.Combine(UninstallerTests.Installed("55.1.0002.0004", "59.5.0002.0003"), "eltalor");
            string failed = Path.Combine(baseFolder, "packages", "59.5.0002.0003");
            string log = Path.Combine(TestFolders.NewFolder(), "install.log");

            // With true, only the failed package folder and its entry are removed; the other
            // version keeps its entry.
            Engine.Call(Raldaza, "cleanUpAfterFailure", log, baseFolder, failed, true);
            Assert.False(Directory.Exists(failed));
            Assert.False(UninstallerTests.ARPEntryExists("59.5.0002.0003"));
            Assert.True(UninstallerTests.ARPEntryExists("55.1.0002.0004"));

            // With false, the whole base folder goes, together with the entry of the package still
            // registered.
            Engine.Call(Raldaza, "cleanUpAfterFailure", log, baseFolder, failed, false);
            Assert.False(Directory.Exists(baseFolder));
            Assert.False(UninstallerTests.ARPEntryExists("55.1.0002.0004"));
        }

        [Fact]
        public void ShellVerbIsRestoredFromItsBackupAndShownOnlyOnTheExtendedMenu()
        {
            // Starts from a shell key holding only the backup verb, whatever earlier tests left
            // there.
            Registry.LocalMachine.DeleteSubKeyTree(Shell, false);
            using (var command = Registry.LocalMachine.CreateSubKey(Shell + @"\setdesktopwallpaper.eltalor.bk\command"))
            {
                command.SetValue("DelegateExecute", "{ff609cc7-d34d-4049-a1aa-2293517ffcc6}");
            }

            Engine.Call(Raldaza, "renameSetAsBGKey", "setdesktopwallpaper.eltalor.bk", "setdesktopwallpaper");
            // An empty Extended value makes Explorer show the verb only on the Shift-right-click
            // menu.
            Engine.Call(Raldaza, "extendedOnlySetAsBGKey");

            Assert.Equal("{ff609cc7-d34d-4049-a1aa-2293517ffcc6}", Engine.RegistryValue(Registry.LocalMachine, Shell + @"\setdesktopwallpaper\command", "DelegateExecute"));
            Assert.Equal("", Engine.RegistryValue(Registry.LocalMachine, Shell + @"\setdesktopwallpaper", "Extended"));
            // The backup key is gone afterwards, so the restore is a rename and not a copy.
            using (var shell = Registry.LocalMachine.OpenSubKey(Shell)) { Assert.DoesNotContain("setdesktopwallpaper.eltalor.bk", shell.GetSubKeyNames()); }
        }
    }
}
