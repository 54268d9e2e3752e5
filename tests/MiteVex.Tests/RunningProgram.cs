using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MiteVex.Tests
{
    /// <summary>
    /// The tests that need the running program share one: Program.Main runs once per process.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<RunningProgram> { }

    /// <summary>
    /// The program started as Program.Main starts it, on a thread of its own, from a first start
    /// (the tests' home is emptied): a robot answers the first start's dialogs as a user would,
    /// choosing the free version, the simulated device and the TTL box's assignment. At the end
    /// it is closed as the user closes it, and Program.Main must return without an exception.
    /// </summary>
    public sealed class RunningProgram : IDisposable
    {
        public readonly DialogRobot Robot = new DialogRobot();
        private readonly Thread thread;
        private Exception mainException;
        private static bool windowThreadStuck;

        public RunningProgram()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            foreach (string folder in new[] { ".config", ".mono", "Documents" })
                if (Directory.Exists(Path.Combine(home, folder)))
                    Directory.Delete(Path.Combine(home, folder), true);
            Directory.CreateDirectory(Path.Combine(home, "Desktop")); // where Mono's file dialogs open

            Robot.Answer("Register", form => Robot.Click(form, "Run FREE version"));
            Robot.Answer("Basic setup", form => Robot.Click(form, "OK"));
            Robot.Answer("FormUsbDeviceGrid", form => Robot.Click(form, "Save changes"));
            thread = new Thread(() =>
            {
                try { typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null); }
                catch (Exception e) { mainException = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true; // a program that does not end does not keep the test run alive
            thread.Start();
            Wait(() => Program.formMain != null && Program.formMain.IsHandleCreated && Program.formMain.Visible, 180);
        }

        internal FormMain Main => Program.formMain;

        /// <summary>
        /// Runs f on the program's window thread. A window thread that does not answer within two
        /// minutes fails the test, and every later call at once, instead of holding up the run.
        /// </summary>
        public T Run<T>(Func<T> f) => OnWindowThread(f);

        /// <summary>Run, for callers without the fixture at hand.</summary>
        internal static T OnWindowThread<T>(Func<T> f)
        {
            Assert.False(windowThreadStuck, "the program's window thread stopped answering in an earlier call");
            IAsyncResult call = Program.formMain.BeginInvoke(f);
            windowThreadStuck = !call.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(2));
            Assert.False(windowThreadStuck, "the program's window thread did not answer");
            return (T)Program.formMain.EndInvoke(call);
        }

        public void Run(Action a) => Run(() => { a(); return true; });

        /// <summary>
        /// Chooses the station's device in Tools > Basic setup and waits for the relaunched interface.
        /// </summary>
        public void UseDevice(string name)
        {
            if (EventAggregatorPhys.boardList[0].DevInfo.DeviceShortNameWithSubType.StartsWith(name))
                return;
            // The robot's answer: its first-start answer would otherwise press OK first.
            Robot.Answer("Basic setup", form =>
            {
                ListBox list = DialogRobot.All(form).OfType<ListBox>().Single();
                list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(s => s.StartsWith(name));
                Robot.Click(form, "OK");
            });
            Main.BeginInvoke((MethodInvoker)(() => Main.Get<ToolStripMenuItem>("basicSetupToolStripMenuItem1").PerformClick()));
            Wait(() => Run(() => Main.Visible && EventAggregatorPhys.boardList[0] != null
                && EventAggregatorPhys.boardList[0].DevInfo.DeviceShortNameWithSubType.StartsWith(name)), 120);
        }

        /// <summary>Waits until condition holds (checked on the test's thread), failing after timeoutSeconds.</summary>
        public static void Wait(Func<bool> condition, double timeoutSeconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(timeoutSeconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("condition not met in " + timeoutSeconds + " s");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Closes the main window as the user does (the exit question answered OK) and waits for
        /// Program.Main to return; returns what it threw, if anything.
        /// </summary>
        private Exception Exit()
        {
            Robot.Answer("Really exit?", form => Robot.Click(form, "OK"));
            Main.BeginInvoke((MethodInvoker)(() => Main.Close()));
            Assert.True(thread.Join(60000), "the program did not end");
            Robot.Dispose();
            return mainException;
        }

        public void Dispose()
        {
            Exception e = thread.IsAlive ? Exit() : mainException;
            if (e != null)
                throw new Exception("Program.Main ended with an exception", e);
        }
    }

    /// <summary>
    /// Watches the program's open windows from a timer thread and answers them on their own
    /// thread: a window whose title, type or message contains a key gets that key's answer;
    /// other message boxes are recorded and closed with their first button.
    /// </summary>
    public sealed class DialogRobot : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        private readonly List<KeyValuePair<string, Action<Form>>> answers = new List<KeyValuePair<string, Action<Form>>>();
        private readonly HashSet<Form> answered = new HashSet<Form>();
        private readonly System.Threading.Timer timer;

        public DialogRobot()
        {
            timer = new System.Threading.Timer(_ => Look(), null, 200, 200);
        }

        /// <summary>The newest answer for a key wins.</summary>
        public void Answer(string key, Action<Form> answer)
        {
            lock (answers)
                answers.Insert(0, new KeyValuePair<string, Action<Form>>(key, answer));
        }

        public void Click(Form form, string buttonText)
        {
            Button button = All(form).OfType<Button>().First(b => b.Text == buttonText && b.Visible);
            button.PerformClick();
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in All(c))
                    yield return child;
            }
        }

        private static string MessageOf(Form form)
        {
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return text == null ? "" : (string)text.GetValue(form);
        }

        private void Look()
        {
            Form[] forms;
            try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { return; }
            // The program reuses its dialogs: a hidden one is answered again when it comes back.
            answered.RemoveWhere(f => !forms.Contains(f) || !f.Visible);
            foreach (Form form in forms)
            {
                if (answered.Contains(form) || !form.Visible || !form.IsHandleCreated)
                    continue;
                string message = MessageOf(form);
                string who = form.Text + " " + form.GetType().Name + " " + message;
                Action<Form> answer = null;
                lock (answers)
                    foreach (var a in answers)
                        if (who.Contains(a.Key))
                        {
                            answer = a.Value;
                            break;
                        }
                if (answer == null && form.GetType().Name != "MessageBoxForm")
                    continue;
                answered.Add(form);
                if (form.GetType().Name == "MessageBoxForm")
                    lock (Messages)
                        Messages.Add(message);
                form.BeginInvoke((MethodInvoker)(() =>
                {
                    if (!form.Visible)
                        return;
                    if (answer != null)
                        answer(form);
                    else
                        ((Button[])form.GetType().GetField("buttons", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form))[0].PerformClick();
                }));
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
