/*
 * Runs an uninstaller as a WPF application whose startup does all of the work. OnStartup arms a
 * five-minute shutdown timer and reads quiet mode and a target argument ("all" or a dotted
 * number). When launched from the install folder, it copies the uninstaller and two DLLs to a temp
 * subfolder, starts that copy with the same target and exits. Otherwise it takes a named global
 * mutex, builds a read-only log window unless quiet, and passes the target to cActionsClass.
 * Status and exit events return through handlers that move onto the UI thread, colour log lines,
 * release the mutex and shut down, while OnExit deletes the temp copies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ixbebex
{
    public partial class App : Application
    {
        /// <summary>
        /// Named machine-wide mutex that lets only one install or uninstall run at a time. It asks
        /// for initial ownership when created, so a process that creates it already holds it. A
        /// process that only opens an existing one does not, and the zero-timeout WaitOne in
        /// OnStartup then fails while another holder is active.
        /// </summary>
        private static System.Threading.Mutex mutex = new System.Threading.Mutex(true, @"Global\eltalor1A2b3C4d5E6f7G8h9I0jK1l2M3n4O5p6Q7r8S9t0U1v2W3x4Y5z6A7b8C9d0E1f2G3h4I5j6K7l8M9n0");
        /// <summary>
        /// Set in OnStartup from the arguments or a Session 0 check. When true, no window is built
        /// and rtb, paragraph and mainWindow stay null, so every UI path checks it first.
        /// </summary>
        private static bool runQuiet = false;
        /// <summary>
        /// Uses the machine-level TEMP variable rather than the user's temp path, so every user and
        /// the Session 0 run write to the same log file.
        /// </summary>
        private static string logToFile = System.IO.Path.Combine(Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine), "eltalor-uninstall.log");

        public static RichTextBox rtb;
        public static Paragraph paragraph;

        public static Window mainWindow;

        /// <summary>
        /// GWL_STYLE is the GetWindowLong/SetWindowLong index of the window style bits; the three
        /// flags below are cleared to lock the window and WS_SYSMENU is set again by
        /// EnableCloseButton.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x00080000; // Close button
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_MAXIMIZEBOX = 0x00010000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Best-effort cleanup of the temp copies made by the relocation step in OnStartup. Each
        /// delete has its own try, so one locked file does not stop the others.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                try
                {
                    if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "eltalor-uninstall.exe")))
                    {
                        System.IO.File.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "eltalor-uninstall.exe"));
                    }
                }
                catch { }
                try
                {
                    if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "Cassia.dll")))
                    {
                        System.IO.File.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "Cassia.dll"));
                    }
                }
                catch { }

                try
                {
                    if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "Microsoft.Win32.TaskScheduler.dll")))
                    {
                        System.IO.File.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "Microsoft.Win32.TaskScheduler.dll"));
                    }
                }
                catch { }
                try
                {
                    // Directory.Delete without the recursive flag removes the folder only if the
                    // three deletes above left it empty; otherwise the exception is swallowed.
                    if (System.IO.Directory.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted")))
                    {
                        System.IO.Directory.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted"));
                    }
                }
                catch { }

                base.OnExit(e);
            }
            catch { }
        }
        /// <summary>
        /// The startup order matters: the timer is armed first, then the arguments are parsed and
        /// the relocation check runs, and only after that is the mutex taken, the UI built and the
        /// actions started. Any exception that escapes is reported to the event log, and the
        /// process exits with code 1.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {

                base.OnStartup(e);
                // fLevel records how far startup got (0, 1 or 2). The timer lambda captures the
                // variable itself, so its log line shows the level reached when it fires, not the
                // level when it was created.
                int fLevel = 0;
                // DispatcherTimer ticks on the UI thread, so Shutdown can be called directly from
                // the handler. The five minutes cap the whole run, including the actions and the
                // exit countdown.
                System.Windows.Threading.DispatcherTimer shutdownTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
                shutdownTimer.Tick += (sender, argsMainTimer) =>
                {
                    shutdownTimer.Stop(); // Stop the timer
                    cLogger.WriteToFileThreadSafe("The EltaLor personalization package uninstallation process exited because it exceeded the time limit of 5 minutes. Level " + fLevel.ToString() + ".", logToFile);
                    Application.Current.Shutdown(); // Shutdown the application
                };
                shutdownTimer.Start();

                fLevel = 1;

                string argslocation = "";

                #region Arguments

                runQuiet = false;
                string[] args = e.Args;
                // Substring matching makes any argument that contains one of these tokens set
                // quiet mode. Once runQuiet is true, later arguments cannot clear it, because the
                // last branch runs only while it is false. With no arguments the loop never runs,
                // so runQuiet stays false and nothing is logged here.
                foreach (var argument in args)
                {
                    if (argument.Contains("/silent") || argument.Contains("/s") || argument.Contains("/q") || argument.Contains("/quiet") || argument.Contains("-silent") || argument.Contains("-s") || argument.Contains("-q") || argument.Contains("-quiet") || argument.Contains("silent") || argument.Contains("quiet"))
                    {
                        runQuiet = true;
                        cLogger.WriteToFileThreadSafe("The EltaLor personalization package uninstallation mode is silent. Level " + fLevel.ToString() + ".", logToFile);
                    }
                    else if (isSession0())
                    {
                        runQuiet = true;
                        cLogger.WriteToFileThreadSafe("The EltaLor personalization package uninstallation mode is silent because it is running in Session 0. Level " + fLevel.ToString() + ".", logToFile);
                    }
                    else if (!runQuiet)
                    {
                        runQuiet = false;
                        cLogger.WriteToFileThreadSafe("The EltaLor personalization package uninstallation is running in standard/visible mode. Level " + fLevel.ToString() + ".", logToFile);
                    }
                }

                // Picks the target. Any argument containing "all" wins at once and ends the loop.
                // Otherwise the last argument that passes IsVersionNumber is kept. Example: "/s
                // 2.1 3.0" gives "3.0", and "3.0 ALL" gives "all" after lowercasing.
                for (int i = 0; i < args.Length; i++)
                {
                    try
                    {
                        string arg = "";
                        try
                        {
                            arg = args[i].ToLower().Trim();
                        }
                        catch
                        {
                            arg = "";
                        }
                        if (arg != "")
                        {
                            if (arg.Contains("all")) { try { argslocation = "all"; break; } catch { } }
                            if (IsVersionNumber(arg))
                            {
                                try
                                {
                                    argslocation = arg;
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }

                //copy uninstaller to the user's own temp, which other users cannot write to, and execute from there....
                try
                {
                    // Only a launch whose executable sits in the fixed install folder under
                    // Program Files is relocated. The ToLower/Trim on both sides makes the path
                    // comparison case-insensitive. The copy started from temp fails this test, so
                    // it goes on to the mutex and the actions.
                    if (System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location).ToLower().Trim().Equals(System.IO.Path.Combine(programFilesfolder(), "eltalor").ToLower().Trim()))
                    {
                        if (!runQuiet) //cannot be used silently...
                        {
                            if (!isSession0()) //must always be running NOT as system...
                            {
                                // Only a dotted-number target is relocated. "all" fails
                                // IsVersionNumber, so an install-folder launch with "all" or no
                                // target is logged and exits at the else branch.
                                if (IsVersionNumber(argslocation))
                                {
                                    // Stale copies from an earlier run are removed first. The
                                    // three File.Copy calls below pass overwrite true, so these
                                    // deletes only clear old files before the fresh copies are
                                    // written.
                                    if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "eltalor-uninstall.exe")))
                                    {
                                        System.IO.File.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "eltalor-uninstall.exe"));
                                    }
                                    if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "Cassia.dll")))
                                    {
                                        System.IO.File.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "Cassia.dll"));
                                    }
                                    if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "Microsoft.Win32.TaskScheduler.dll")))
                                    {
                                        System.IO.File.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "Microsoft.Win32.TaskScheduler.dll"));
                                    }

                                    if (!System.IO.Directory.Exists(System.IO.Path.GetTempPath()))
                                    {
                                        System.IO.Directory.CreateDirectory(System.IO.Path.GetTempPath());
                                    }

                                    if (!System.IO.Directory.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted")))
                                    {
                                        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted"));
                                    }

                                    System.IO.File.Copy(System.IO.Path.Combine(programFilesfolder(), "eltalor", "eltalor-uninstall.exe"), System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "eltalor-uninstall.exe"), true);
                                    System.IO.File.Copy(System.IO.Path.Combine(programFilesfolder(), "eltalor", "Cassia.dll"), System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "Cassia.dll"), true);
                                    System.IO.File.Copy(System.IO.Path.Combine(programFilesfolder(), "eltalor", "Microsoft.Win32.TaskScheduler.dll"), System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "Microsoft.Win32.TaskScheduler.dll"), true);

                                    // UseShellExecute false starts the temp copy directly with the
                                    // same target argument. Environment.Exit(0) then ends this
                                    // instance at once, so it never reaches the mutex check or the
                                    // UI.
                                    var process = new Process
                                    {
                                        StartInfo =
                                        {
                                            FileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltalor-can-be-deleted", "eltalor-uninstall.exe"),
                                            Arguments = argslocation,
                                            UseShellExecute = false,
                                            WindowStyle = ProcessWindowStyle.Normal
                                        }
                                    };
                                    process.Start();

                                    Environment.Exit(0);
                                }
                                else
                                {
                                    cLogger.WriteToFileThreadSafe("Local uninstaller incorrect launch type. Exiting. Level " + fLevel.ToString() + ".", logToFile);
                                    Environment.Exit(0); //must be exited via the uninstaller below...
                                }
                            }
                            else
                            {
                                cLogger.WriteToFileThreadSafe("Session 0 cannot start the local uninstaller. Exiting. Level " + fLevel.ToString() + ".", logToFile);
                                Environment.Exit(0);
                            }
                        }
                        else
                        {
                            cLogger.WriteToFileThreadSafe("Local uninstaller cannot be run silently. Exiting. Level " + fLevel.ToString() + ".", logToFile);
                            Environment.Exit(0);
                        }
                    }
                }
                catch (Exception dex)
                {
                    cLogger.WriteToFileThreadSafe("Local uninstallation process failed. Try the uninstaller included in the installation source. Level " + fLevel.ToString() + ". Error message :" + dex.Message, logToFile);
                    Environment.Exit(0);
                }

                // Zero timeout means no waiting. If another process holds the mutex, this run logs
                // and shuts down. If this process created and already owns it, the call succeeds.
                if (!mutex.WaitOne(TimeSpan.Zero, true))
                {
                    cLogger.WriteToFileThreadSafe("Info: Another Personalization package install or uninstall process is currently running. Exiting.", logToFile);
                    Application.Current.Shutdown();
                    return;
                }

                #endregion Arguments

                // The global exception handlers and the whole window are set up only in visible
                // mode. In quiet mode execution goes straight to the business logic below.
                if (!runQuiet)
                {
                    // Attach global exception handlers
                    DispatcherUnhandledException += App_DispatcherUnhandledException;
                    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                    #region GUI
                    fLevel = 2;
                    double screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
                    double screenHeight = System.Windows.SystemParameters.PrimaryScreenHeight;
                    // The window takes 35% of the primary screen in each direction, and the font
                    // is 2% of the window width. Example: a 1920×1080 screen gives a 672×378
                    // window with a 13.44 font size.
                    double windowWidth = screenWidth * 0.35;
                    double windowHeight = screenHeight * 0.35;

                    //valid for the default font size 12....
                    double fontSizeEntire = windowWidth * 0.02;

                    // Create normal window 
                    mainWindow = new System.Windows.Window
                    {
                        Title = "EltaLor Personalization Package uninstaller",
                        Width = windowWidth,
                        Height = windowHeight,
                        Background = Brushes.Black,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };

                    // Create content
                    var grid = new Grid
                    {
                        Background = Brushes.Black
                    };
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // Read-only but still focusable and hit-testable, so the user can select and
                    // scroll the log text without editing it.
                    rtb = new RichTextBox
                    {
                        Margin = new Thickness(0, 0, 0, 0),
                        Padding = new Thickness(0, 0, 0, 0),
                        FontSize = fontSizeEntire,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                        Background = Brushes.Black,
                        BorderThickness = new Thickness(0, 0, 0, 0),
                        BorderBrush = Brushes.Black,
                        IsReadOnly = true,
                        IsHitTestVisible = true,
                        Focusable = true,
                        IsTabStop = true,
                        IsEnabled = true,
                        VerticalContentAlignment = VerticalAlignment.Stretch
                    };

                    FlowDocument doc = new FlowDocument
                    {
                        PagePadding = new Thickness(0, 0, 0, 0),  // Remove padding inside the document
                        TextAlignment = TextAlignment.Left
                    };

                    // Add a Paragraph
                    paragraph = new Paragraph
                    {
                        Margin = new Thickness(0, 0, 0, 0),  // Remove paragraph margin
                        Padding = new Thickness(0, 0, 0, 0)   // Remove paragraph padding
                    };

                    // Add the paragraph to the FlowDocument
                    doc.Blocks.Add(paragraph);

                    // Assign the FlowDocument to the RichTextBox
                    rtb.Document = doc;

                    Grid.SetRow(rtb, 0);
                    Grid.SetColumn(rtb, 0);
                    grid.Children.Add(rtb);

                    mainWindow.Content = grid;
                    mainWindow.Show();

                    // Prevent close, minimize and maximize
                    IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle;
                    int style = GetWindowLong(hwnd, GWL_STYLE);
                    SetWindowLong(hwnd, GWL_STYLE, (style & ~WS_SYSMENU & ~WS_MINIMIZEBOX & ~WS_MAXIMIZEBOX));

                    // Keeps the font at 2% of the current width on every resize, matching the
                    // startup ratio.
                    mainWindow.SizeChanged += (s, argsSizeChanged) =>
                    {
                        double newWidth = mainWindow.ActualWidth;
                        rtb.FontSize = newWidth * 0.02;
                    };
                    #endregion GUI
                }

                #region Business Logic
                // The handler is attached before runActions so no status event is missed. In quiet
                // mode it is still attached, because status 3 is the signal to shut down.
                cActionsClass actions = new cActionsClass();
                actions.evtMainProcess += InsActionsClass_evtMainProcess;
                actions.runActions(argslocation);
                #endregion Business Logic
            }
            catch (Exception fex)
            {
                //Write to eventlog only here... if under Session 0 it can be written...or under THE specific program has rights...but Event source must exist...
                try
                {
                    string source = "EltaLorUnInstaller";
                    string logName = "Application";
                    string message = "Unhandled exception in OnStartup: " + fex.Message + "\n" + fex.StackTrace;

                    // Creating an event source needs administrative rights. If that or WriteEntry
                    // fails, the inner catch still releases the mutex and exits with code 1.
                    if (!System.Diagnostics.EventLog.SourceExists(source))
                    {
                        System.Diagnostics.EventLog.CreateEventSource(source, logName);
                    }

                    System.Diagnostics.EventLog.WriteEntry(source, message, System.Diagnostics.EventLogEntryType.Error);
                    try { mutex.ReleaseMutex(); } catch { }
                    Environment.Exit(1);
                }
                catch
                {
                    try { mutex.ReleaseMutex(); } catch { }
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Status events may arrive on a worker thread. Dispatcher.Invoke re-enters this method
        /// synchronously on the UI thread, and the worker waits until it has run. Ids 0, 1 and 2
        /// pick the line colour; any other id besides 3 is ignored.
        /// </summary>
        private void InsActionsClass_evtMainProcess(int statusid, string message)
        {
            try
            {
                if (!this.Dispatcher.CheckAccess())
                {
                    // We're not on the UI thread, so we invoke this call on the UI thread
                    this.Dispatcher.Invoke(new delMainProcess(InsActionsClass_evtMainProcess), statusid, message);
                    return; // Exit early to avoid further processing on a background thread
                }

                if (!runQuiet)
                {
                    if (statusid == 0)
                    {
                        AppendLineToRtb(message, Brushes.Orange);
                    }
                    if (statusid == 1)
                    {
                        AppendLineToRtb(message, Brushes.LightGreen);
                    }
                    if (statusid == 2)
                    {
                        AppendLineToRtb(message, Brushes.OrangeRed);
                    }
                    // Status 3 starts the exit sequence on a new cActionsClass. All three exit
                    // handlers are attached before runExitInstaller, so early exit events are not
                    // lost.
                    if (statusid == 3)
                    {
                        cActionsClass exits = new cActionsClass();
                        exits.evtExiting += InsActionsClass_evtExiting;
                        exits.evtExitStarted += InsActionsClass_evtExitStarted;
                        exits.evtExitNow += InsActionsClass_evtExitNow;
                        exits.runExitInstaller();
                    }
                }
                else
                {
                    // In quiet mode only status 3 matters, and it shuts down at once; the mutex is
                    // released by the process ending.
                    if (statusid == 3)
                    {
                        //now exit as calls were made for it using evtExiting... etc...
                        Application.Current.Shutdown();
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Final step of the visible exit sequence. It shows and logs the last message, releases
        /// the mutex and shuts down. ReleaseMutex throws when this thread does not own the mutex;
        /// that is ignored so Shutdown still runs.
        /// </summary>
        private void InsActionsClass_evtExitNow(string message)
        {
            try
            {
                if (!this.Dispatcher.CheckAccess())
                {
                    // We're not on the UI thread, so we invoke this call on the UI thread
                    this.Dispatcher.Invoke(new delExitNow(InsActionsClass_evtExitNow), message);
                    return; // Exit early to avoid further processing on a background thread
                }

                if (!string.IsNullOrEmpty(message))
                {
                    AppendLineToRtb(message, Brushes.DarkOrange);
                    cLogger.WriteToFileThreadSafe(message, logToFile);
                }
                try { mutex.ReleaseMutex(); } catch { }
                Application.Current.Shutdown();
            }
            catch { try { Application.Current.Shutdown(); } catch { } }

        }
        /// <summary>
        /// Subscribed only in visible mode, so mainWindow is set here. Re-enabling the close button
        /// lets the user end the countdown early. An empty message changes nothing.
        /// </summary>
        private void InsActionsClass_evtExitStarted(string message)
        {
            try
            {
                if (!this.Dispatcher.CheckAccess())
                {
                    // We're not on the UI thread, so we invoke this call on the UI thread
                    this.Dispatcher.Invoke(new delExitStarted(InsActionsClass_evtExitStarted), message);
                    return; // Exit early to avoid further processing on a background thread
                }
                if (!string.IsNullOrEmpty(message))
                {
                    EnableCloseButton(mainWindow);
                    cLogger.WriteToFileThreadSafe("120 second countdown has started.", logToFile);
                    AppendLineToRtb(message, Brushes.DarkOrange);
                }
            }
            catch
            {
                Environment.Exit(1);
            }
        }
        /// <summary>
        /// Replaces the previous countdown line instead of stacking a new one. Removal starts at
        /// the first Run containing the countdown phrase and continues to the end of the paragraph,
        /// line breaks included. Example: [A, LB, "The uninstaller will close in 60", LB] becomes
        /// [A, LB] before the new message is appended.
        /// </summary>
        private void InsActionsClass_evtExiting(string message)
        {
            try
            {
                if (!this.Dispatcher.CheckAccess())
                {
                    // We're not on the UI thread, so we invoke the evtExiting call on the UI thread
                    this.Dispatcher.Invoke(new delExiting(InsActionsClass_evtExiting), message);
                    return; // Exit early to avoid further processing on a background thread
                }
                if (!string.IsNullOrEmpty(message) && paragraph != null && rtb != null)
                {
                    // Create a copy of the inlines to safely iterate
                    var inlines = paragraph.Inlines.ToList();
                    bool markForRemoval = false;
                    foreach (var inline in inlines)
                    {
                        if (inline is Run run && run.Text.Contains("The uninstaller will close in"))
                        {
                            markForRemoval = true;
                        }
                        if (markForRemoval)
                            paragraph.Inlines.Remove(inline);
                    }
                    AppendLineToRtb(message, Brushes.DarkOrange);
                }
            }
            catch
            {
                Environment.Exit(1);
            }
        }
        /// <summary>
        /// Each message becomes a coloured Run followed by a LineBreak. An empty message adds
        /// nothing but still scrolls to the end. The runQuiet guard keeps the null rtb and
        /// paragraph of quiet mode from being touched.
        /// </summary>
        private void AppendLineToRtb(string message, Brush brush)
        {
            try
            {
                if (!runQuiet)
                {
                    if (!string.IsNullOrEmpty(message))
                    {
                        paragraph.Inlines.Add(new Run(message) { Foreground = brush });
                        paragraph.Inlines.Add(new LineBreak());
                    }
                    rtb.ScrollToEnd();
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets only WS_SYSMENU again. Minimize and maximize stay cleared from startup.
        /// </summary>
        public static void EnableCloseButton(Window window)
        {
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                int style = GetWindowLong(hwnd, GWL_STYLE);
                SetWindowLong(hwnd, GWL_STYLE, style | WS_SYSMENU);
            }
            catch { }
        }

        /// <summary>
        /// Session 0 is where services and SYSTEM tasks run. If the session id cannot be read, the
        /// result is false and the run is treated as an interactive session.
        /// </summary>
        private static bool isSession0()
        {
            try
            {
                // Get Session ID of the current process
                int sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;

                // If Session ID is 0, this is likely Session 0 (Service or Background process)
                if (sessionId == 0)
                    return true;

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// True when every dot-separated part parses as a non-negative int. Examples: "1.2.3" and
        /// "12" pass, while "1..2" (empty part), "-1", "1.a" and "all" fail. int.TryParse also
        /// accepts surrounding spaces and a leading plus sign in a part.
        /// </summary>
        public static bool IsVersionNumber(string input)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(input))
                    return false;

                string[] parts = input.Split('.');
                foreach (string part in parts)
                {
                    if (!int.TryParse(part, out int num) || num < 0)
                        return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Marks the exception as handled and then ends the process with code 1, so an unexpected
        /// UI-thread error never leaves the locked window open.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                e.Handled = true;
                Environment.Exit(1);
            }
            catch
            {
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Only an Exception object triggers the exit; any other thrown object leaves the runtime's
        /// default handling in place.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                if (e.ExceptionObject is Exception ex)
                {
                    Environment.Exit(1);
                }
            }
            catch
            {
                Environment.Exit(1);
            }
        }

        //Function for multiple operating systems
        private static string programFilesfolder()
        {
            // A 64-bit process, or a 32-bit process on 64-bit Windows (where
            // PROCESSOR_ARCHITEW6432 is set), uses the x86 Program Files folder. A 32-bit process
            // on 32-bit Windows uses the plain one.
            if (8 == IntPtr.Size || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            else
            {
                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }
    }
}
