/*
 * Gives each test a fresh temporary folder and can fill one with the files setup installs, for the
 * setup and uninstaller tests to act on. MakeInstalledLayout points both ProgramFiles variables at
 * that folder; the change holds for the whole process until the next call, which is why tests
 * using it join the non-parallel collection defined here.
 */
using System;
using System.IO;
using Xunit;

namespace EltaLor.Tests
{
    /// <summary>Tests that set process-wide environment variables run one at a time.</summary>
    [CollectionDefinition("environment", DisableParallelization = true)]
    public class EnvironmentCollection { }

    public static class TestFolders
    {
        public static string NewFolder()
        {
            // The GUID in N form (32 hex digits, no dashes) keeps folders of separate tests and
            // runs apart; nothing here deletes them afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "eltalor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A Program Files folder holding what setup installs, with ProgramFiles(x86) pointed at it.
        /// </summary>
        public static string MakeInstalledLayout(params string[] versions)
        {
            string root = NewFolder();
            string baseFolder = Path.Combine(root, "eltalor");
            Directory.CreateDirectory(baseFolder);
            foreach (string program in new[] { "nortanex.exe", "eltalor-set.exe", "eltalorbr.exe", "eltalorgi.exe", "eltalorscrnsave.scr", "eltalor-uninstall.exe" })
            {
                // Each file only holds its own name as text; it is not a runnable program.
                File.WriteAllText(Path.Combine(baseFolder, program), program);
            }
            foreach (string version in versions)
            {
                string package = Path.Combine(baseFolder, "packages", version);
                Directory.CreateDirectory(package);
                // Each package folder gets both the engine and the config, the pair setup needs to
                // count it as installed.
                File.WriteAllText(Path.Combine(package, "eltalor.exe"), "exe");
                File.WriteAllText(Path.Combine(package, "eltalor.config"), "sealed");
            }
            // Both variables point at the same root, so either lookup reaches this layout.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", root);
            Environment.SetEnvironmentVariable("ProgramFiles", root);
            return root;
        }
    }
}
