using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;


namespace MiteVex.Tests
{
    /// <summary>
    /// Answers the modal dialogs that the code under test opens on this thread: each message box
    /// is recorded and closed with its first button, and a file dialog is given FileName.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        public string FileName;
        private readonly Timer timer = new Timer { Interval = 50 };

        public Dialogs()
        {
            // Mono's file dialogs open on the desktop folder, which a new home lacks.
            System.IO.Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            timer.Tick += (s, e) => AnswerOpenDialogs();
            timer.Start();
        }

        private void AnswerOpenDialogs()
        {
            foreach (Form form in new List<Form>(Application.OpenForms.Cast()))
            {
                Type type = form.GetType();
                if (form.InvokeRequired)
                    continue; // the running program's
                if (type.Name == "MessageBoxForm")
                {
                    Messages.Add((string)Field(type, "msgbox_text").GetValue(form));
                    form.BeginInvoke(new Action(((Button[])Field(type, "buttons").GetValue(form))[0].PerformClick));
                }
                else if (type.Name == "DialogForm" && FileName != null)
                {
                    object dialog = Field(type, "owner").GetValue(form);
                    ((ComboBox)Field(typeof(FileDialog), "fileNameComboBox").GetValue(dialog)).Text = FileName;
                    // Clicked from the message queue, so that a box the click opens is answered too.
                    form.BeginInvoke(new Action(((Button)Field(typeof(FileDialog), "openSaveButton").GetValue(dialog)).PerformClick));
                }
            }
        }

        /// <summary>
        /// A text box with a window handle, so that the readers can post their output to it.
        /// </summary>
        public static RichTextBox TextBox()
        {
            var box = new RichTextBox();
            IntPtr handle = box.Handle;
            return box;
        }

        private static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        public void Dispose()
        {
            timer.Dispose();
        }

        /// <summary>
        /// Reads a .plx file with the library's reader, its message boxes answered. While the program
        /// runs, the read runs on its window thread, so that one thread pumps messages: the reader
        /// pumps them too (DoEvents), and under Mono a second thread that pumps beside the program's
        /// window thread can deadlock with it in the X11 driver.
        /// </summary>
        public static ClassLibraryShared.DataFilesPlexon ReadPlx(string path)
        {
            ClassLibraryShared.DataFilesPlexon Read()
            {
                var reader = new ClassLibraryShared.DataFilesPlexon(TextBox());
                using (new Dialogs())
                    Xunit.Assert.True(reader.ReadDisplayAllHeaders(null, new RichTextBox(), path, new ClassLibraryShared.FileBase.SelectiveLoadParameters()));
                return reader;
            }
            return Program.formMain != null && Program.formMain.IsHandleCreated ? RunningProgram.OnWindowThread(Read) : Read();
        }
    }

    internal static class FormCollectionExtensions
    {
        public static IEnumerable<Form> Cast(this FormCollection forms)
        {
            foreach (Form f in forms)
                yield return f;
        }
    }
}
