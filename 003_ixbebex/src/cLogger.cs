using System;
using System.IO;
using System.Threading;

namespace ixbebex
{
    class cLogger
    {
        private static ReaderWriterLockSlim _readWriteLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Appends one line prefixed with the local time and " --&gt; ". Every failure is
        /// swallowed, so logging never throws to the caller.
        /// </summary>
        public static void WriteToFileThreadSafe(string text, string path)
        { // Lock the thread
            try
            {
                // Blank or whitespace-only paths write nothing; a null path throws and is
                // swallowed by the outer catch.
                if (path.Trim() == "")
                {
                    return;
                }
                // The size check and rotation run under the write lock too, so only one thread
                // rotates.
                _readWriteLock.EnterWriteLock();
                try
                {
                    if (File.Exists(path) == false)
                    {
                        File.Create(path).Dispose();
                    }
                    FileInfo f = new FileInfo(path);
                    if (f.Length > 10485760 /* 10MB */)
                    { // delete file if more than 10MB
                        // Rotation target is the file name with "_" before its extension, in the
                        // same folder; File.Move fails if the target exists, so any earlier history
                        // file is deleted first. Example: "App.log" over 10 MB moves to "App_.log".
                        string history = Path.ChangeExtension(path, null) + "_" + Path.GetExtension(path);
                        File.Delete(history);
                        File.Move(path, history); // set a history file
                    }
                    using (StreamWriter sw = File.AppendText(path))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + " --> " + text);
                        sw.Close();
                    }
                }
                finally
                {
                    _readWriteLock.ExitWriteLock();
                }
            }
            catch { }
        }

        /// <summary>
        /// Same create, rotate and append rules as WriteToFileThreadSafe, but writes the text
        /// without a timestamp prefix.
        /// </summary>
        public static void WriteToFileThreadSafeNoDate(string text, string path)
        { // Lock the thread
            try
            {
                if (path.Trim() == "") {
                    return;
                }
                _readWriteLock.EnterWriteLock();
                try
                {
                    if (File.Exists(path) == false)
                    {
                        File.Create(path).Dispose();
                    }
                    FileInfo f = new FileInfo(path);
                    if (f.Length > 10485760 /* 10MB */)
                    { // delete file if more than 10MB
                        string history = Path.ChangeExtension(path, null) + "_" + Path.GetExtension(path);
                        File.Delete(history);
                        File.Move(path, history); // set a history file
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
            catch { }
        }
    }
}
