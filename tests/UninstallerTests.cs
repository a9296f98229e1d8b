/*
 * Drives the uninstaller's cActionsClass against layouts registered with the setup class's own
 * addARPEntry, then checks which package folders, Add/Remove entries, registry values and event
 * source remain. Uninstall collects every report raised through evtMainProcess and returns once
 * one arrives with status 3, which the tests treat as the end of a run; status 2 reports an error.
 * Installed and ARPEntryExists are shared with the setup tests, so both classes build and inspect
 * the same layout. The last test checks the timed exit events separately.
 */
extern alias setup;
extern alias uninstaller;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace EltaLor.Tests
{
    [Collection("environment")]
    public class UninstallerTests
    {
        static readonly Type Raldaza = typeof(setup::raldaza.raldaza);
        const string Verb = @"SOFTWARE\Classes\SystemFileAssociations\image\shell\setdesktopwallpaper";

        /// <summary>An installed layout as setup leaves it, with its Add/Remove entries.</summary>
        internal static string Installed(params string[] versions)
        {
            string root = TestFolders.MakeInstalledLayout(versions);
            foreach (string version in versions)
            {
                // Each version gets its entry through the same call setup makes, with "No Data" as
                // the licensee.
                Engine.Call(Raldaza, "addARPEntry", version, Path.Combine(root, "eltalor", "packages", version), Path.Combine(root, "eltalor"), "No Data");
            }
            return root;
        }

        static List<(int status, string message)> Uninstall(string target)
        {
            var reports = new List<(int, string)>();
            var finished = new ManualResetEventSlim();
            var actions = new uninstaller::ixbebex.cActionsClass();
            // The handler locks the list and sets the event, so reports raised off the test thread
            // are all in the list before Wait returns.
            actions.evtMainProcess += (status, message) => { lock (reports) { reports.Add((status, message)); } if (status == 3) { finished.Set(); } };
            actions.runActions(target);
            // The test fails if no status 3 report arrives within 60 seconds.
            Assert.True(finished.Wait(TimeSpan.FromSeconds(60)));
            return reports;
        }

        /// <summary>
        /// An entry counts as present when its UninstallString value exists.
        /// </summary>
        internal static bool ARPEntryExists(string version) => Engine.RegistryValue(Registry.LocalMachine, (string)Engine.Call(Raldaza, "getARPKeyPath", version), "UninstallString") != null;

        [Fact]
        public void OneVersionIsRemovedAndTheOtherKept()
        {
            string root = Installed("55.1.0002.0004", "59.5.0002.0003");

            var reports = Uninstall("55.1.0002.0004");

            Assert.False(Directory.Exists(Path.Combine(root, "eltalor", "packages", "55.1.0002.0004")));
            Assert.False(ARPEntryExists("55.1.0002.0004"));
            Assert.True(File.Exists(Path.Combine(root, "eltalor", "packages", "59.5.0002.0003", "eltalor.exe")));
            Assert.True(ARPEntryExists("59.5.0002.0003"));
            // Removing one version of two is expected to raise no error report.
            Assert.DoesNotContain(reports, r => r.status == 2);
            Assert.Equal(3, reports.Last().status);
        }

        [Fact]
        public void AllRemovesEverySetupPieceItReachesAndReportsThoseItCannot()
        {
            string root = Installed("55.1.0002.0004", "59.5.0002.0003");
            // Creates the Extended value that a full uninstall is expected to remove.
            using (var verb = Registry.LocalMachine.CreateSubKey(Verb)) { verb.SetValue("Extended", ""); }
            // The local: prefix points Mono's event log at a temporary folder, so creating and
            // removing the source below does not touch the machine's log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + TestFolders.NewFolder());
            EventLog.CreateEventSource("eltalor", "Application");

            var reports = Uninstall("all");

            Assert.False(Directory.Exists(Path.Combine(root, "eltalor")));
            Assert.False(ARPEntryExists("55.1.0002.0004") || ARPEntryExists("59.5.0002.0003"));
            Assert.Null(Engine.RegistryValue(Registry.LocalMachine, Verb, "Extended"));
            Assert.False(EventLog.SourceExists("eltalor"));
            // One step reports an error, yet the run still removes the rest and finishes with
            // status 3.
            Assert.Contains(reports, r => r.status == 2 && r.message.Contains("scheduled tasks"));
            Assert.Contains(reports, r => r.status == 1 && r.message.Contains("program folder"));
            Assert.Equal(3, reports.Last().status);
        }

        [Fact]
        public void AVersionThatIsNotInstalledIsReportedAsAnError()
        {
            string root = Installed("59.5.0002.0003");

            var reports = Uninstall("60.0.0000.0001");

            // An unknown version gives exactly three reports, 0, 2 and 3, and leaves the installed
            // package in place.
            Assert.Equal(new[] { 0, 2, 3 }, reports.Select(r => r.status).ToArray());
            Assert.True(Directory.Exists(Path.Combine(root, "eltalor", "packages", "59.5.0002.0003")));
        }

        [Fact]
        public void ExitCountdownRaisesItsEventsInOrder()
        {
            var events = new List<string>();
            var done = new ManualResetEventSlim();
            // A two-second countdown yields one message per second, 2 then 1, between the start
            // and exit events.
            var exits = new uninstaller::ixbebex.cActionsClass { exitCountdownSeconds = 2 };
            exits.evtExitStarted += m => events.Add("started");
            exits.evtExiting += m => events.Add(m);
            exits.evtExitNow += m => { events.Add("now"); done.Set(); };

            exits.runExitInstaller();

            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { "started", "The uninstaller will close in 2 seconds.", "The uninstaller will close in 1 seconds.", "now" }, events);
        }
    }
}
