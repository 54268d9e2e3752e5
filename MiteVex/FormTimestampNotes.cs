/*
 * Sends the chosen event number or the note text to the session of the station entered by the
 * user, using the runner array given to Init. The station number is turned into an array index,
 * and a missing runner or a stopped session only shows a message. Both kinds of send read the
 * station's tick count and write while holding Program.MsnSliceLockObject. Closing by the user
 * only hides the form, so it keeps its fields and runner array and can be shown again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiteVex
{
    /// <summary>
    /// Sends a timestamped event (into the station's .plx file) or a note (into its behaviour file
    /// and screen text) to a running session.
    /// </summary>
    internal class FormTimestampNotes : Form
    {
        /// <summary>
        /// Public so the caller can set the station number before showing the form.
        /// </summary>
        public NumericUpDown numericUpDownBoxNum = new NumericUpDown { Location = new Point(100, 10), Width = 70 };
        /// <summary>
        /// Event numbers range from 0 (the default minimum) up to MAX_USER_EVENT.
        /// </summary>
        readonly NumericUpDown numericUpDownEvent = new NumericUpDown { Location = new Point(100, 40), Width = 70, Maximum = ClassLibraryShared.EventNameListClass.MAX_USER_EVENT };
        readonly TextBox textBoxNote = new TextBox { Location = new Point(100, 70), Width = 260 };
        /// <summary>
        /// Null until Init is called; Send then treats every station as having no session.
        /// </summary>
        ScriptRunner[] scripts;

        public FormTimestampNotes()
        {
            Text = "Send event or note";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(470, 104);
            var buttonEvent = new Button { Text = "Send event", Location = new Point(370, 38), Width = 90 };
            var buttonNote = new Button { Text = "Send note", Location = new Point(370, 68), Width = 90 };
            buttonEvent.Click += (s, e) => Send(true);
            buttonNote.Click += (s, e) => Send(false);
            Controls.AddRange(new Control[] {
                new Label { Text = "Station:", Location = new Point(10, 13), AutoSize = true },
                new Label { Text = "Event number:", Location = new Point(10, 43), AutoSize = true },
                new Label { Text = "Note:", Location = new Point(10, 73), AutoSize = true },
                numericUpDownBoxNum, numericUpDownEvent, textBoxNote, buttonEvent, buttonNote });
        }

        public void Init(ScriptRunner[] scripts)
        {
            this.scripts = scripts;
        }

        /// <summary>
        /// Both are stamped with the station's clock and written only while its session runs.
        /// </summary>
        void Send(bool sendEvent)
        {
            int boxIndex = Preferences.GetBoxIndexFromID((int)numericUpDownBoxNum.Value);
            // A negative index from the station lookup, or one past the array, is rejected here
            // together with a null array.
            ScriptRunner script = (scripts != null && boxIndex >= 0 && boxIndex < scripts.Length) ? scripts[boxIndex] : null;
            if (script == null || !script.RunEnvironment.LoadedAndNotStopped)
            {
                MessageBox.Show("No session is running in station " + numericUpDownBoxNum.Value + ".");
                return;
            }
            // The tick is read and the writes made inside one critical section, so no other holder
            // of this lock runs between them.
            lock (Program.MsnSliceLockObject)
            {
                long ticks = (long)MasterClock.GetBoxTicks(boxIndex);
                if (sendEvent)
                {
                    // The event goes into the .plx file with the same tick value that the echoed
                    // text line reports.
                    script.RunEnvironment.PlxWriteEvent((short)numericUpDownEvent.Value, ticks);
                    script.RunEnvironment.SendTextToScreenAndBehFileBuffers("\n" + Program.GetDateTimeString() + ": event " + numericUpDownEvent.Value + " sent at tick " + ticks + "\n");
                }
                else
                    script.RunEnvironment.SendTextToScreenAndBehFileBuffers("\n" + Program.GetDateTimeString() + ": note at tick " + ticks + ": " + textBoxNote.Text + "\n", true);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user closing is cancelled; other close reasons, such as application exit, let
            // the form close.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
