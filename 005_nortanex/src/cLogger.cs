/*
 * Appends timestamped or raw lines to a log file, rotating it once it passes about 2 MB, and
 * checks a registry switch before each write. Both write methods take the same path: check the
 * switch, skip a blank path, take the one static write lock, create the file if needed, rotate,
 * append, then release. The lock is shared by both methods, so their writes never interleave
 * within one process, but it has no effect across processes. Every error is swallowed, so a failed
 * write just loses that line.
 */
using System;
using System.IO;
using System.Threading;

namespace nortanex
{
    class cLogger
    {

        #region WriteToFileThreadSafe...

        /// <summary>
        /// Static, so one lock guards every path for both write methods, and writes to different
        /// files still wait on each other. Only the write side of the lock is ever used.
        /// </summary>
        private static readonly ReaderWriterLockSlim _readWriteLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Writes one line made of the current local time in the current culture's default format,
        /// then " --&gt; ", then the text. With a null path, Trim throws and the outer catch drops
        /// the line.
        /// </summary>
        public static void WriteToFileThreadSafe(string text, string path)
        {
            try
            {
                // The registry is read before the lock is taken and on every call, so a change to
                // the switch applies from the next write.
                if (isLoggingEnabled())
                {
                    if (path.Trim() == "")
                    {
                        return;
                    }

                    // The create, the rotation and the append are all locked.
                    _readWriteLock.EnterWriteLock();

                    try
                    {
                        // Creating and disposing the file right away lets FileInfo below report a
                        // length of 0; reading Length on a missing file would throw instead.
                        if (!File.Exists(path))
                        {
                            // Create a file to write to. 
                            File.Create(path).Dispose();
                        }

                        FileInfo fi = new FileInfo(path);

                        // Past 2,000,000 bytes the file is renamed to its "_" name beside it, for
                        // example "App.log" becomes "App_.log". The next append then starts a new
                        // file.
                        if (fi.Length > 2000000L)
                        {
                            // Path.ChangeExtension with null strips the extension. A path with no
                            // extension just gets "_" appended, so "app" becomes "app_".
                            string history = Path.ChangeExtension(path, null) + "_" + Path.GetExtension(path);
                            // Only one old file is kept. The previous history file is removed
                            // first because File.Move fails when the target exists, and
                            // File.Delete on a missing file does not throw.
                            File.Delete(history);
                            File.Move(path, history);
                        }

                        using (StreamWriter sw = File.AppendText(path))
                        {
                            sw.WriteLine(DateTime.Now + " --> " + text);
                            sw.Close();
                        }
                    }
                    finally
                    {
                        // Released in finally so an IO error inside cannot leave the lock held and
                        // block every later write.
                        _readWriteLock.ExitWriteLock();
                    }
                }
            }
            catch
            {
            }
        }

        // Function : WriteToFileThreadSafeNoDate

        public static void WriteToFileThreadSafeNoDate(string text, string path)
        {
            // Same steps as WriteToFileThreadSafe, but the text is written exactly as given, with
            // no timestamp prefix.
            try
            {

                if (isLoggingEnabled())
                {
                    if (path.Trim() == "")
                    {
                        return;
                    }

                    _readWriteLock.EnterWriteLock();

                    try
                    {
                        if (!File.Exists(path))
                        {
                            // Create a file to write to. 
                            File.Create(path).Dispose();
                        }

                        FileInfo fi = new FileInfo(path);

                        // Rotates at the same 2,000,000-byte threshold and to the same "_" file as
                        // the timestamped writer, so both can safely target one log path.
                        if (fi.Length > 2000000L)
                        {
                            string history = Path.ChangeExtension(path, null) + "_" + Path.GetExtension(path);
                            File.Delete(history);
                            File.Move(path, history);
                        }

                        using (StreamWriter sw = File.AppendText(path))
                        {
                            sw.WriteLine(text);
                            sw.Close();
                        }
                    }
                    finally
                    {
                        _readWriteLock.ExitWriteLock();
                    }
                }
            }
            catch
            {
            }
        }

        #endregion

        #region isLoggingEnabled...
        /// <summary>
        /// Returns false only when HKLM\SOFTWARE\EltaLor has a "loggingenabled" value that
        /// converts to 0. A missing key or value, an unreadable registry, or a value that fails to
        /// convert all leave logging on. The registry is read on every write.
        /// </summary>
        public static bool isLoggingEnabled()
        {
            try
            {
                Microsoft.Win32.RegistryKey reg = null;

                try
                {
                    // A 64-bit process has 8-byte pointers, and a 32-bit process on 64-bit Windows
                    // sees PROCESSOR_ARCHITEW6432 set. Both cases open the 64-bit view, so the key
                    // is read without WOW6432Node redirection.
                    if (8 == IntPtr.Size || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
                    {
                        // 64-bit platform.
                        reg = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                    }
                    else
                    {
                        // 32-bit platform
                        reg = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);
                    }
                }
                catch
                {
                }

                if (reg != null)
                {
                    try
                    {

                        // Starts at 1 so that a missing key or value leaves logging on.
                        int loggingEnabled = 1;

                        Microsoft.Win32.RegistryKey eltaLorKey = reg.OpenSubKey("SOFTWARE\\EltaLor", false);

                        if (eltaLorKey != null)
                        {
                            try
                            {
                                if (eltaLorKey.GetValue("loggingenabled") != null)
                                {
                                    // Any nonzero number, such as 2 or -1, also counts as enabled;
                                    // only exactly 0 turns logging off.
                                    loggingEnabled = Convert.ToInt32(eltaLorKey.GetValue("loggingenabled"));
                                }
                            }
                            catch
                            {
                                loggingEnabled = 1;
                            }
                            eltaLorKey.Close();
                        }

                        if (loggingEnabled == 0)
                        {
                            return false;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return true;
        }
        #endregion
    }
}
