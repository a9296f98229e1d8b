/*
 * Gives the tests one way to reach the programs' static members by reflection, run a copied
 * program as a separate mono process, read registry values and prepare the staging folder that the
 * image jobs use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace EltaLor.Tests
{
    using Item = Tuple<string, string, string, string, string, string, Tuple<string, string>>;

    /// <summary>Calls the programs' own private members, as their Main methods do.</summary>
    public static class Engine
    {
        /// <summary>
        /// Finds a static method of any visibility by name, so an overloaded name makes GetMethod
        /// throw. The invoked method's own exception is rethrown instead of the reflection wrapper,
        /// so tests see its real type.
        /// </summary>
        public static object Call(Type type, string method, params object[] args)
        {
            try
            {
                return type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>Runs one of eltalor's LaunchEltaLor… jobs on items whose files are in baseDir.</summary>
        public static void Launch(string job, string baseDir, params Item[] items)
        {
            // Jobs take the item list, the package folder, and a log path placed inside that
            // folder.
            Call(typeof(global::eltalor.eltalor), job, new List<Item>(items), baseDir, Path.Combine(baseDir, "eltalor-test.log"));
        }

        public static Item NewItem(string width, string height, string filename, string objecttype)
        {
            // Seven parts: width, height, "100", file name, a fixed date, an id built from the
            // file name, and a pair of "md5" and the object type.
            return Tuple.Create(width, height, "100", filename, "2026-01-01", "id-" + filename, Tuple.Create("md5", objecttype));
        }

        public static int RunProgram(string exe, string arguments, string workingDirectory, params (string name, string value)[] environment)
        {
            // UseShellExecute must be false for EnvironmentVariables to apply. The given variables
            // are added on top of the inherited ones.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false };
            foreach (var (name, value) in environment) { start.EnvironmentVariables[name] = value; }
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>Reads one value; the key is closed again, so Mono rereads what other processes wrote.</summary>
        public static object RegistryValue(RegistryKey root, string key, string name)
        {
            // Returns null for a missing key as well as for a missing value.
            using (var k = root.OpenSubKey(key)) { return k?.GetValue(name); }
        }

        public static string LocalStaging()
        {
            string staging = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eltalor");
            Directory.CreateDirectory(staging);
            // Ensures Control Panel\Desktop exists, since jobs and tests read and write values
            // under it.
            Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop").Dispose();
            return staging;
        }
    }
}
