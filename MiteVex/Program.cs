/*
 * Runs the desktop application: it holds a single-instance guard, shows a splash, checks the
 * license, builds the main form, warms up every type and method, runs the message loop, then
 * writes the closing log lines. Two diagnostic logs are kept as text buffers indexed by
 * STANDARD_LOG and VERBOSE_DIAG_LOG. Main must create those buffers before anything is appended
 * and must set the file paths before anything is flushed. Flushing happens on the UI thread and
 * writes to the log window and to a file for each calendar month. The remaining helpers format
 * numbers with unit prefixes, move warnings and errors onto UI threads, and guide driver
 * installation.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using NationalInstruments.DAQmx;
using System.Drawing;
using System.Runtime.CompilerServices;
using static GalmevanLibrary.Tools;
using System.Linq;
using System.Threading;
using System.Text;
using System.Diagnostics;
namespace MiteVex
{
    /// <summary>
    /// Static holder for application-wide state. Main fills most of these fields, so members used
    /// before or without Main's setup (formMain, warningBox, the log buffers) may be null.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Index into logFilePath and unWrittenDiagnosticLogText; only these two values are valid.
        /// </summary>
        public const int STANDARD_LOG = 0;
        public const int VERBOSE_DIAG_LOG = 1;

        public const bool USE_MED_PC_INTEGRATION = true;

        public static bool ShuttingDown = false;
        /// <summary>
        /// Both arrays have one slot per log constant. Main creates the buffers before the first
        /// append, so text sent before then is dropped. It sets the paths only after the first
        /// appends, so that early text waits in the buffer.
        /// </summary>
        static readonly string[] logFilePath = new string[2];
        static readonly StringBuilder[] unWrittenDiagnosticLogText = new StringBuilder[2];

        public static FormMain formMain;
        public static FormDiagnosticLog DiagnosticLogWindow;
        public static bool HaveDLL = true;
        public static bool QueryFlag = false;
        public static bool Query2Flag = false;
        public static bool CPU_lagging = false;
        private static bool Is64Bit = false;
        public static bool HaveUSB_behavioral_devices { get; set; } = true;
        static FormWarningBox warningBox;

        public static string NIDAQmx_website_64bit = @"https://www.ni.com/en-us/support/downloads/drivers/download.ni-daqmx.html";
        public static string NIDAQmx_website_32bit = @"https://www.ni.com/en-us/support/downloads/drivers/download.ni-daq-mx.html#445931"; // last (older) version that is AnyCPU compatible with 32-bit NeuroPhys
        /// <summary>
        /// Chosen from the bitness of the running process, not of the OS, so a 32-bit process on
        /// 64-bit Windows gets the 32-bit link.
        /// </summary>
        public static string NIDAQmx_website
        {
            get
            {
                if (Environment.Is64BitProcess)
                    return NIDAQmx_website_64bit;
                else
                    return NIDAQmx_website_32bit;
            }
        }
        public static LicenseChecker AWSLicenseForm;
        public static MyMessageBox splashScreen;
        public static object MsnSliceLockObject = new object();
        public static MyMessageBox pendingTTL;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        /// 
        [STAThread]
        static void Main()
        {
            // Set only when the library call succeeded, so the finally block clears the running
            // status only through a library that loaded.
            bool success = false;
            // The inner catch handles startup failures, so this outer catch mainly sees what
            // building or disposing the SingleGlobalInstance throws. It reports that as another
            // copy running.
            try
            {
                // The 1500 argument is in milliseconds. The instance lives until the message loop
                // has ended and the logs have been flushed, so it spans the whole session.
                using (SingleGlobalInstance instance = new SingleGlobalInstance(1500)) // 1000 = 1 second timeout
                {
                    try
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        // Must run before anything can call ModelessWarnings, which uses
                        // warningBox without a null check.
                        ModelessWarningInit();

                        // Created before the first AppendDiagnosticLogText below; otherwise that
                        // text would be silently dropped.
                        unWrittenDiagnosticLogText[0] = new StringBuilder(4096);
                        unWrittenDiagnosticLogText[1] = new StringBuilder(4096);

                        #region Load Library
                        // If the library cannot load, startup continues without third-party
                        // communication.
                        try { DLL.SetRunningStatus(0, true); success = true; }
                        catch (Exception)
                        {
                            MessageBox.Show("Unable to load NS_Library.dll - communication with 3rd party programs will not be available.\r\n\r\nYou might need to reinstall NeuroPhys.");
                        }
                        #endregion
                        var version = Environment.Version;
                        #region Splash Screen
                        try
                        {
                            // "splash.jpg" is resolved against the current directory. The picture
                            // box is sized to the image so the splash fits it exactly.
                            var pb = new PictureBox
                            {
                                Image = new Bitmap("splash.jpg"),
                                Padding = Padding.Empty,
                            };
                            pb.Width = pb.Image.Width;
                            pb.Height = pb.Image.Height;
                            splashScreen = new MyMessageBox(pb);
                            splashScreen.ShowSplash("Starting NeuroPhys " + GetVersion() + (Environment.Is64BitProcess ? "\r\n(64-bit)" : ""), "", "Starting NeuroPhys ...");
                        }
                        catch (Exception ex) { MessageBox.Show("Error generating splash screen. Make sure \"splash.jpg\" is in program folder.\r\n\r\n" + ex.Message); }
                        // Lets the splash paint before the blocking license check and form
                        // construction that follow.
                        Application.DoEvents();
                        #endregion

                        string exePath = Assembly.GetEntryAssembly().Location;

                        AppendDiagnosticLogText("\r\n\r\n\r\n==============================================================================\n");
                        AppendDiagnosticLogTextTimestamp("Program \"" + Path.GetFileName(exePath) + "\" has started\n");
                        AppendDiagnosticLogText("==============================================================================\n\n");
                        DateTime now = DateTime.Now;
                        // Year plus a zero-padded month gives one pair of log files per calendar
                        // month. Later runs in the same month append to the same files.
                        string logFileBase = Preferences.GetAppDataFolderFullPath() + "\\" + now.Year + "_" + now.Month.ToString("00");
                        logFilePath[STANDARD_LOG] = logFileBase + "_DiagnosticLog.txt";
                        logFilePath[VERBOSE_DIAG_LOG] = logFileBase + "_VerboseDiagLog.txt";

                        splashScreen.UpdateLabelText("Checking license ....");
                        // The splash can report that the application is exiting while this runs.
                        // Each early return still reaches the finally, which clears the running
                        // status.
                        AWSLicenseForm = new LicenseChecker(TrialCustomerName, TrialLicenseKey, 200, 100, EventAggregatorPhys.TriggerRelaunchInterface, AppendDiagnosticLogTextTimestamp);
                        if (splashScreen.ApplicationExiting)
                            return;
                        if (!CheckLicense())
                            return;
                        splashScreen.UpdateLabelText("Verified license ....");
                        if (splashScreen.ApplicationExiting)
                            return;

                        formMain = new FormMain();

                        // When the main form reports a relaunch, Main returns without running the
                        // message loop.
                        if (formMain.relaunch)
                            return;

                        #region Preload

                        // Runs every static constructor and JIT-compiles every non-abstract,
                        // non-generic declared method of each non-generic, non-interface type, so
                        // the first real call later does not pay that cost. Types named DLL or
                        // InpOut are skipped by name.
                        Assembly assembly = Assembly.GetExecutingAssembly();
                        List<Type> list = new List<Type>(assembly.GetTypes());
                        foreach (Type type in list)
                        {
                            if (!type.IsGenericTypeDefinition && !type.IsInterface && !type.Name.Equals("DLL") && !type.Name.Equals("InpOut"))
                            {
                                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                                MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                                foreach (MethodInfo method in methods)
                                {
                                    if (!method.IsAbstract && !method.IsGenericMethod)
                                    {
                                        // A method that cannot be prepared is skipped, so one
                                        // failure does not stop the rest of the warm-up.
                                        try { RuntimeHelpers.PrepareMethod(method.MethodHandle); }
                                        catch { }
                                    }
                                }
                            }
                        }
                        #endregion
                        // Blocks until the main form closes; the termination lines below are
                        // written only after that.
                        Application.Run(formMain);

                        AppendDiagnosticLogText("\n\n==============================================================================");
                        AppendDiagnosticLogTextTimestamp("Program \"" + Path.GetFileName(exePath) + "\" is terminating");
                        AppendDiagnosticLogText("==============================================================================\n\n\n");
                        // Each log is flushed separately. FlushDiagnosticLogText returns at once
                        // when DiagnosticLogWindow is null, so text reaches the files only while
                        // that window exists.
                        FlushDiagnosticLogText(false, STANDARD_LOG);
                        FlushDiagnosticLogText(false, VERBOSE_DIAG_LOG);
                    }
                    catch (Exception e) { MessageBox.Show("Error : " + e.Message); }
                }
            }
            catch
            {
                MessageBox.Show("Another copy of this program may already be running.  Will now quit.");
                return;
            }
            finally
            {
                if (success)
                {
                    DLL.SetRunningStatus(0, false);
                }
            }
        }

        /// <summary>
        /// Requires Main to have created formMain.
        /// </summary>
        public static void CloseApp() => formMain.Close();

        private const string TrialCustomerName = "Demo";
        private const string TrialLicenseKey = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX";

        public static void OpenExeFolders()
        {
            // "." is the current directory. The library folder is opened four levels up when
            // Is64Bit is set and three levels up otherwise.
            Process.Start("explorer.exe", ".");

            if (Is64Bit)
                Process.Start("explorer.exe", "..\\..\\..\\..\\_Library");
            else
                Process.Start("explorer.exe", "..\\..\\..\\_Library");
        }
        public static string GetVersion()
        {
            return typeof(FormMain).Assembly.GetName().Version.ToString();
        }

        public static void CreateTTL_InstallMessage(Form f)
        {
            // The box is shown once and hidden at once, so it exists but is not visible. Owner and
            // TopMost are set only after hiding, which leaves it to the caller to show it over f
            // later.
            pendingTTL = new MyMessageBox(null);
            pendingTTL.TopMost = false;
            pendingTTL.ShowNoButton("Please wait while USB TTL device(s) are configured...");
            pendingTTL.Hide();

            pendingTTL.Owner = f;
            pendingTTL.TopMost = true;
        }

        public static void SetupLibUsb()
        {
            string idvendorproduct;

            // The device ID and the .inf path under the start folder go to
            // Wdi.InstallSetupPackage. A false result only shows a message; nothing is thrown.
            idvendorproduct = "USB\\VID_1915&PID_007B";

            string infFileName = Preferences.GetStartFolder + "\\Nordic\\Nordic_Semiconductor_USB_RF_Adapter.inf";
            if (!Wdi.InstallSetupPackage(idvendorproduct, infFileName))
            {
                MessageBox.Show("Installation of Nordic driver failed");
            }
        }

        public static void TestNIDAQ() //Throws an exception if NIDAQ is not installed.
        {
            _ = DaqSystem.Local.Devices;
        }

        public static string GetNiDaqInstructions()
        {

            // Any exception counts as a missing or outdated driver. An empty return means the
            // driver answered, so callers can test for "".
            try
            {
                TestNIDAQ();
                return "";
            }
            catch (Exception)
            {
            }

            // The link in the text follows the process bitness; 32-bit processes also get a note
            // about the older driver version.
            string instructions =
@"NI-DAQmx drivers are not installed, or are outdated.
To use NI boards, please download drivers from NI website:

" + NIDAQmx_website +
@"

Proceed to download?";
            if (!Environment.Is64BitProcess)
                instructions += "\r\n\r\n(Note: above link points to older NI-DAQmx version 21.8, since you are using a 32-bit version of NeuroPhys, which is not compatible with newer NI-DAQmx versions.)";

            return instructions;
        }

        public static RichTextBox MakePanelWithDriverInstructions()
        {
            // RichTextBox detects URLs by default, so the link in the instructions becomes
            // clickable and raises LinkClicked, which PageLinkClicked opens.
            RichTextBox panelInstructions = new RichTextBox()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Font = new Font(FontFamily.GenericSansSerif, 10, FontStyle.Regular),
                Text = GetNiDaqInstructions()
            };
            panelInstructions.LinkClicked += PageLinkClicked;
            panelInstructions.Dock = DockStyle.Fill;
            return panelInstructions;
        }

        private static void PageLinkClicked(object sender, LinkClickedEventArgs e)
        {
            Process.Start(e.LinkText);
        }

        /// <summary>
        /// There are three outcomes. The free version shows a message and returns true. An invalid
        /// license returns false, with its message suppressed when WeirdDeadlockEncountered is set.
        /// A valid license starts the asynchronous clock check and returns true.
        /// </summary>
        private static bool CheckLicense()
        {
            AWSLicenseForm.StartupCheck(DefaultFolder: true);
            if (AWSLicenseForm.IsFreeVersion)
            {
                MessageBox.Show("Free version, fully functional FOREVER. Only 4 channels will allow recording.");
                return true;
            }
            if (!AWSLicenseForm.LicenseValid)
            {
                if (!(AWSLicenseForm as LicenseChecker).WeirdDeadlockEncountered)
                {
                    MessageBox.Show("No valid license was found. Application will now exit. However, you can restart and enter a new key, or run the FREE version which is fully functional but with a limited channel count.");
                }
                return false;
            }
            AWSLicenseForm.CheckClockManipulationAsynchronous();
            return true;
        }

        /// <summary>
        /// Scripting counts as enabled exactly when feature slot 0 is not set.
        /// </summary>
        public static bool IsBehaviorScriptingEnabled() => !AWSLicenseForm.HasFeature[0];

        /// <summary>
        /// Always local time, month/day/year, 24-hour clock, with milliseconds.
        /// </summary>
        public static string GetDateTimeString(bool showMicroseconds=true) => DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff");

        /// <summary>
        /// Picks a prefix from the magnitude of v and scales v to match. For example, 1500 with two
        /// decimals gives 1.50k, or 1.5k with truncateTrailingZeros ("0.##"). With switchAtTwo
        /// every boundary doubles, so 1500 stays 1500.00 because it is below 2000. Values under the
        /// milli range, including 0, get the µ suffix: 0.0004 gives 400.00µ and 0 gives 0.00µ.
        /// Negative values use their absolute value to choose the prefix.
        /// </summary>
        public static string FormatValue(double v, int decimals, bool truncateTrailingZeros = false, bool switchAtTwo=false)
        {
            double divisorBoundary = switchAtTwo ? 2.0 : 1.0;
            string format;
            if (truncateTrailingZeros)
                format = "0." + new string('#', decimals);
            else
                format = "F"+decimals.ToString();
            double absValue = Math.Abs(v);
            if (absValue >= 1000000.0 * divisorBoundary)
            {
                return (v / 1e6).ToString(format) + "M";
            }
            else if (absValue >= 1000.0 * divisorBoundary)
            {
                return (v / 1000).ToString(format) + "k";
            }
            else if (absValue >= 1.0 * divisorBoundary)
            {
                return v.ToString(format);
            }
            else if (absValue >= 0.001 * divisorBoundary)
            {
                return (v*1000).ToString(format) + "m";
            }
            else
            {
                return (v * 1000000).ToString(format) + "µ";
            }
        }

        public static void BrowseToLogFolder()
        {
            // Needs Main to have set the log paths; before that the path is null.
            OpenFolder(Path.GetDirectoryName(logFilePath[STANDARD_LOG]));
        }

        /// <summary>
        /// Shows a folder in the system's file browser: Explorer on Windows, elsewhere the desktop's
        /// opener (xdg-open), given the path with the system's separators.
        /// </summary>
        public static void OpenFolder(string folder)
        {
            // The quotes keep a path with spaces as one argument.
            Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT ? "explorer" : "xdg-open",
                "\"" + folder.Replace('\\', Path.DirectorySeparatorChar) + "\"");
        }

        public static void AppendDiagnosticLogTextTimestamp(string text, int logFileNum = STANDARD_LOG)
        {
            // Each timestamped entry is made to end its line, so the next entry starts on a new
            // line.
            if (!text.EndsWith("\n"))
                text = text + "\n";
            AppendDiagnosticLogText(GetDateTimeString(true) + ": " + text, logFileNum);
        }
        public static void AppendDiagnosticLogText(string text, int logFileNum = STANDARD_LOG)
        {
            // Appends lock the array object, which is shared by both logs. Flushes lock the
            // individual builder, so an append and a flush do not exclude each other except inside
            // FlushLogText's own lock on the array.
            lock (unWrittenDiagnosticLogText)
            {
                if (unWrittenDiagnosticLogText[logFileNum] == null) return;
                unWrittenDiagnosticLogText[logFileNum].Append(text);
            }
        }
        /// <summary>
        /// Writes only on the log window's UI thread. While the pause box is checked nothing is
        /// flushed and text keeps building up. With force false the flush is skipped, not delayed,
        /// if another flush holds that log's builder.
        /// </summary>
        public static void FlushDiagnosticLogText(bool force, int logFileNum = STANDARD_LOG)
        {
            if (DiagnosticLogWindow == null) return;
            if (!DiagnosticLogWindow.checkBoxPauseLog.Checked && unWrittenDiagnosticLogText[logFileNum].Length > 0)
            {
                if (DiagnosticLogWindow.richTextBoxPopupLog.InvokeRequired)
                {
                    if (!DiagnosticLogWindow.IsHandleCreated) return;
                    // Re-queues the same call on the UI thread. It is dropped when the window has
                    // no handle yet, which leaves the text buffered.
                    DiagnosticLogWindow.richTextBoxPopupLog.BeginInvoke(new Action(() => FlushDiagnosticLogText(force,logFileNum)));
                    return;
                }
                else
                {
                    if (!force)
                    {
                        if (Monitor.TryEnter(unWrittenDiagnosticLogText[logFileNum]))
                        {
                            try
                            {
                                FlushLogText(logFileNum);
                            }
                            finally
                            {
                                Monitor.Exit(unWrittenDiagnosticLogText[logFileNum]);
                            }
                        }
                    }
                    else
                    {
                        lock(unWrittenDiagnosticLogText[logFileNum])
                        {
                            FlushLogText(logFileNum);
                        }
                    }
                }
            }
        }
        private static void FlushLogText(int logFileNum = STANDARD_LOG)
        {
            if (unWrittenDiagnosticLogText[logFileNum] == null) return;
            if (unWrittenDiagnosticLogText[logFileNum].Length == 0) return;

            // Only the standard log goes to the window; the verbose log goes only to its file.
            // Before appending, the window is cut to its last 64000 characters: 70000 characters
            // lose the first 6000. The window can exceed the limit again after the new text is
            // added.
            int maxLogLength = 64000;
            if (logFileNum == STANDARD_LOG)
            {
                RichTextBox rtb = DiagnosticLogWindow.richTextBoxPopupLog;
                if (rtb.Text.Length > maxLogLength)
                    rtb.Text = rtb.Text.Remove(0, rtb.Text.Length - maxLogLength);
                lock (unWrittenDiagnosticLogText)
                {
                    // Locked so a concurrent AppendDiagnosticLogText cannot change the builder
                    // while it is read.
                    rtb.AppendText(unWrittenDiagnosticLogText[logFileNum].ToString());
                }
                rtb.ScrollToCaret();
            }
            try
            {
                using (StreamWriter logFile = File.AppendText(logFilePath[logFileNum]))
                {
                    // Bare newlines become CRLF for the file, and WriteLine adds one more line
                    // break after the block.
                    logFile.WriteLine(unWrittenDiagnosticLogText[logFileNum].ToString().Replace("\n", "\r\n"));
                }
                // Cleared only after the file write succeeds. On failure the buffer stays as it
                // is, so the same text goes out again on the next flush.
                unWrittenDiagnosticLogText[logFileNum].Clear();
            } catch {  }
        }

        public static void ModelessWarnings(string text)
        {
            // Each warning gets a timestamp header and goes to both the warning box and the
            // standard log. Showing is queued on the box's own thread so this can be called from
            // any thread.
            text = "** Warning at: " + Program.GetDateTimeString(true) + ":\r\n" + text.Replace("\n", "\r\n");
            warningBox.AddText(text + "\r\n\r\n");
            AppendDiagnosticLogText(text + "\r\n");
            warningBox.BeginInvoke(new Action(() => {
                warningBox.Show();
                warningBox.TopMost = true;
            }));
        }

        public static bool IsModelessWarningVisible() => warningBox.Visible;

        /// <summary>
        /// Show followed by Hide creates the window handle without leaving the box visible, which
        /// lets the BeginInvoke calls in ModelessWarnings work from other threads.
        /// </summary>
        public static void ModelessWarningInit()
        {
            if (warningBox == null)
            {
                warningBox = new FormWarningBox();
            }
            warningBox.TopMost = true;
            warningBox.Show();
            warningBox.Hide();
        }
        public static void ModelessError(Control c, string text)
        {
            // Once the main form exists, the box is queued on its thread with c's window as owner.
            // Before that it is shown at once and blocks the calling thread.
            if (formMain != null)
            {
                formMain.BeginInvoke(new Action(() => {
                    MessageBox.Show(Control.FromHandle(c.Handle), text, "Error");
                }));
            }
            else
            {
                MessageBox.Show(text, "Error");
            }
        }
        public static void ModelessError(string text)
        {
            // Unlike the overload above, this one drops the message entirely when there is no main
            // form.
            if (formMain == null) return;
            formMain.BeginInvoke(new Action(() => {
                MessageBox.Show(Control.FromHandle(formMain.Handle), text, "Error");
            }));
        }
        public static void SelfClosingModelessMessageBox(string text, int timeoutMilliseconds = 0)
        {
            // Requires formMain; the default timeout of 0 is passed through unchanged.
            formMain.BeginInvoke(new Action(() => {
                MyMessageBox.ModelessMessageBox(text, timeoutMilliseconds);
            }));
        }

        public static void ThreadSafeUpdateText(TextBox tb, string t)
        {
            // Invoke waits for the UI thread to apply the text, whereas ThreadSafe below uses
            // BeginInvoke and returns at once.
            if(tb.InvokeRequired)
            {
                tb.Invoke(new Action(() => tb.Text = t));
            }
            else
            {
                tb.Text = t;
            }
        }
        public static void ThreadSafe(UserControl f, Action a)
        {
            if(f.InvokeRequired)
            {
                f.BeginInvoke(a);
            }
            else
            {
                a();
            }
        }

        /// <summary>
        /// Right-anchored controls are stretched to end 5 pixels from f's right edge; with f.Width
        /// 400 and Left 20, Width becomes 375. Right-anchored text boxes that are also
        /// bottom-anchored are stretched the same way toward the bottom. The return value is the
        /// rightmost edge among the other controls, or f.Width when there are none.
        /// </summary>
        public static int AdjustHighDPI(UserControl f)
        {
            int maxRight = 0;
            foreach (Control c in f.Controls)
            {
                if (c.Anchor.HasFlag(AnchorStyles.Right))
                {
                    c.Width = f.Width - c.Left - 5;
                    if (c is TextBox && c.Anchor.HasFlag(AnchorStyles.Bottom))
                    {
                        c.Height = f.Height - c.Top - 5;
                    }
                }
                else if (c.Right > maxRight)
                    maxRight = c.Right;
            }
            if (maxRight == 0)
                maxRight = f.Width;
            return maxRight;
        }
    }
}
