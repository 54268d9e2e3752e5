/*
 * Hosts one script file in a numbered rich-text editor. It tracks unsaved edits, watches the file
 * on disk for outside changes, and paints syntax colours, error underlines, search hits and a
 * single temporary back-coloured range. Parse results (highlight list and error list) are read
 * from the ScriptParseAndRun of SourceCodeObject: the control itself when its path ends in "MPC",
 * otherwise the editor assigned as its source. Static fields are shared by every instance: the
 * font set with the one remembered back-coloured range, the last mouse position, the editor that
 * saw the latest mouse activity, and the tooltip countdown that an outside timer advances through
 * ToolTipHandler. User edits reach the owner through the reparse delegate, while every
 * programmatic change sets avoidReparsing around itself so that it does not count as an edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Linq;
using MiteVex.Code_Editor.NumberedTextBoxLib;
using static MiteVex.ScriptRunner;

namespace MiteVex.Code_Editor
{
    internal class ControlCodeEditor : System.Windows.Forms.UserControl
    {
        #region private and public members and properties

        /// <summary>
        /// Backing field for Filepath; writes should go through the property so the script object
        /// and the file watcher follow the same path.
        /// </summary>
        private string filepath;

        /// <summary>
        /// Parser for this file; its RunEnvironment holds highlightList and ErrorWarningList. It
        /// must exist before Filepath is first assigned, because the setter writes
        /// scriptObject.Filepath.
        /// </summary>
        public ScriptParseAndRun scriptObject;
        public int LastHighlightIndexPlusOne = 0;
        public Task t;
        /// <summary>
        /// Tab that holds this editor, passed back to the reparse delegate so the owner can retitle
        /// or raise it.
        /// </summary>
        private readonly TabPage parentTab;

        /// <summary>
        /// Watches a single file: Path is set to its directory and Filter to its file name by the
        /// Filepath setter.
        /// </summary>
        private FileSystemWatcher fsw = new FileSystemWatcher();
        /// <summary>
        /// Shared by all editors and created by the first one from its box's font, so every editor
        /// uses the same three Font objects and a single remembered back-colour range.
        /// </summary>
        private static FontList fontList;

        /// <summary>
        /// Snapshot of the text, refreshed only by the Text setter and CacheText; typing in the box
        /// does not update it.
        /// </summary>
        readonly StringBuilder cachedText = new StringBuilder();
        /// <summary>
        /// Called with the tab and two flags when the text changes or is reloaded from disk.
        /// </summary>
        private OnTextChangedUpdateTabReparse onTextChangedUpdateTabReparseMethod;
        private RichTextBoxX.FindReplaceDelegate findReplaceMethod;

        /// <summary>
        /// Setting a path that exists points the watcher at it; setting one that does not exist
        /// (such as an untitled buffer) blanks the watcher's path and filter.
        /// </summary>
        public string Filepath
        {
            get => filepath;
            set
            {
                filepath = value;
                scriptObject.Filepath = value;
                if (File.Exists(value))
                {
                    try
                    {
                        fsw.Path = Path.GetDirectoryName(value);
                        fsw.Filter = Path.GetFileName(value);
                    }
                    catch
                    {
                        MessageBox.Show("Error getting directory name for file \"" + value + "\".  Did some other program move or delete this file?");
                    }
                }
                else
                {
                    fsw.Path = "";
                    fsw.Filter = "";
                }
            }
        }

        /// <summary>
        /// Locations back-coloured by the last search, kept so RemoveSearchResultsBackHighlighting
        /// can undo exactly those ranges.
        /// </summary>
        private List<TextLocation> cachedSearchResultsReference;

        /// <summary>
        /// For a non-MPC file, the editor of the main file whose parse results cover this file as
        /// well.
        /// </summary>
        private ControlCodeEditor sourceObject;

        public bool IsTextChanged { get; private set; }

        public bool IsCursorInWindow
        {
            get
            {
                return isCursorInWindow;
            }
        }
        public string CachedText => cachedText.ToString();

        /// <summary>
        /// Example: a path ending in "prog.mpc" returns this editor, while "util.lib" returns
        /// sourceObject, which may still be null. Callers that dereference the result need it
        /// non-null.
        /// </summary>
        public ControlCodeEditor SourceCodeObject
        {
            get
            {
                if (Filepath.EndsWith("MPC", StringComparison.OrdinalIgnoreCase))
                    return this;
                else
                    return sourceObject;
            }
            set => sourceObject = value;
        }

        #endregion

        #region Mouse location/position

        static int lastMouseX;
        static int lastMouseY;

        /// <summary>
        /// Character range of the item whose tooltip is shown; editBox_MouseMove keeps the tooltip
        /// while the pointer stays inside it.
        /// </summary>
        static int toolTipStartIndex = 0;
        static int toolTipEndIndex = 0;
        /// <summary>
        /// A single tooltip shared by all editors and shown against whichever box the mouse last
        /// moved over.
        /// </summary>
        public static ToolTip toolTip = new System.Windows.Forms.ToolTip();

        private readonly ContextMenuStrip contextMenu;
        private readonly ToolStripMenuItem menuItemGoToReference;
        /// <summary>
        /// Filled on each right-click before the context menu opens, so the menu's handlers can
        /// read what was under the pointer.
        /// </summary>
        public HighlightInfo InfoAboutCurrentLocation = null;

        /// <summary>
        /// Idle countdown in milliseconds. 0 or more means counting toward showing a tooltip, and
        /// -1 means one was shown or suppressed and counting waits for the next mouse move.
        /// </summary>
        static int millisecondsSinceLastMouseMove = 0;
        /// <summary>
        /// Editor the pointer last moved inside; set to null when a move reports X or Y of 0.
        /// </summary>
        public static ControlCodeEditor CceMostRecentMouseActivity = null;
        static bool alreadyShownInstructions = true;

        #endregion

        #region classes and enums

        public delegate void OnMouseMoveEx(ControlCodeEditor cce, MouseEventArgs e);

        /// <summary>
        /// appendAsteriskToTitle is true only for the first edit after a save or load, and
        /// bringTabToFront is true only on a reload from disk.
        /// </summary>
        public delegate void OnTextChangedUpdateTabReparse(ControlCodeEditor cce, TabPage parentTab, bool appendAsteriskToTitle, bool bringTabToFront);

        private enum changeType
        {
            None = 0,
            ProgrammaticFormatChange = 1,
            ProgrammaticTextChange = 2,
        }

        /// <summary>
        /// Three variants of one base font, plus a record of the one range that
        /// AddBackColorAndScroll painted. Because the instance is static, at most one such
        /// temporary back colour exists across all editors.
        /// </summary>
        public class FontList
        {
            public Font UnderlineFont;
            public Font BoldFont;
            public Font StandardFont;

            /// <summary>
            /// -1 means nothing is recorded; RestorePreviousSelectionBackColor returns early on it.
            /// The four fields are set together and cleared together.
            /// </summary>
            public int PrevSelection = -1;
            public int PrevSelectionLength = -1;
            public Color PrevBackColor = Color.Transparent;
            public ControlCodeEditor PrevSelectionControl = null;

            public FontList(Font standardFont)
            {
                StandardFont = standardFont;
                UnderlineFont = new Font(standardFont, FontStyle.Underline);
                BoldFont = new Font(standardFont, FontStyle.Bold);
            }

            public void ClearPreviousSelection()
            {
                PrevSelection = -1;
                PrevSelectionLength = -1;
                PrevBackColor = Color.Transparent;
                PrevSelectionControl = null;
            }
        }

        #endregion

        /// <summary>
        /// Order matters: InitializeComponent creates the box that the event hooks and fontList
        /// need, and scriptObject must exist before Filepath is assigned.
        /// </summary>
        public ControlCodeEditor(
            TabPage _parentTab,
            OnTextChangedUpdateTabReparse _updateTabAndReparse,
            RichTextBoxX.StopParsingDelegate _stopParsing,
            RichTextBoxX.FindReplaceDelegate _findReplace,
            ContextMenuStrip _contextMenu,
            ToolStripMenuItem _goToDefinitionMenuItem,
            string _filepath)
        {
            InitializeComponent();

            // Only the first editor built sets the shared fonts; later editors reuse them whatever
            // their own font.
            if (fontList == null)
                fontList = new FontList(this.numberedTextBoxProgram.Font);

            numberedTextBoxProgram.RealEditBox.TextChanged += new EventHandler(editBox_TextChanged);
            numberedTextBoxProgram.RealEditBox.MouseMove += new MouseEventHandler(editBox_MouseMove);
            numberedTextBoxProgram.RealEditBox.MouseDown += new MouseEventHandler(editBox_MouseDown);
            numberedTextBoxProgram.RealEditBox.MouseDoubleClick += new MouseEventHandler(editBox_MouseDoubleClick);
            numberedTextBoxProgram.RealEditBox.VScroll += new EventHandler(vScrollHandler);
            numberedTextBoxProgram.RealEditBox.MouseLeave += new EventHandler(editBox_MouseLeave);
            numberedTextBoxProgram.RealEditBox.MouseEnter += new EventHandler(editBox_MouseEnter);
            contextMenu = _contextMenu;
            menuItemGoToReference = _goToDefinitionMenuItem;

            // Hands the stop-parsing and find/replace delegates to the edit box itself.
            numberedTextBoxProgram.RealEditBox.Init(_stopParsing, _findReplace);

            numberedTextBoxProgram.RealEditBox.MouseUp += RealEditBox_MouseUp;

            Dock = DockStyle.Fill;
            onTextChangedUpdateTabReparseMethod = _updateTabAndReparse;
            findReplaceMethod = _findReplace;
            parentTab = _parentTab;

            toolTip.Active = true;

            scriptObject = new ScriptParseAndRun();

            // Through the property, so this also configures the watcher when the file exists.
            Filepath = _filepath;

            // Changes are handled on this control's thread: Mono does not serve message boxes
            // opened on the watcher's threads.
            fsw.SynchronizingObject = this;
            fsw.Changed += new FileSystemEventHandler(FswChanged);
            // Paths starting with "untitled" are not watched until a later Save re-enables events.
            if (!_filepath.StartsWith("untitled"))
                EnableFilesystemWatcherEvents(true);
        }

        private void editBox_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // A left double-click invokes the find/replace delegate with the flags false,
                // true.
                findReplaceMethod(false, true);
            }
        }

        private void editBox_MouseEnter(object sender, EventArgs e)
        {
            isCursorInWindow = true;
            cancelToolTipMethod(sender, e);
        }

        private void editBox_MouseLeave(object sender, EventArgs e)
        {
            isCursorInWindow = false;
            cancelToolTipMethod(sender, e);
        }

        /// <summary>
        /// A left press first clears search back colours and the temporary back colour, then puts a
        /// zero-length caret at the position last recorded by editBox_MouseMove rather than at the
        /// event's own coordinates.
        /// </summary>
        private void editBox_MouseDown(object sender, MouseEventArgs e)
        {
            switch (e.Button)
            {
                case MouseButtons.Left:
                    RemoveSearchResultsBackHighlighting();

                    RestorePreviousSelectionBackColor();
                    SelectAtCurrentMouseLocation();
                    break;
            }
        }

        /// <summary>
        /// On right release, the item under the pointer decides the context menu: "go to" is
        /// enabled only for a MacroReference. When no source editor is known,
        /// GetInfoAtCurrentMouseLocation shows a message and returns null, so the item is disabled.
        /// </summary>
        private void RealEditBox_MouseUp(object sender, MouseEventArgs mevent)
        {
            if (mevent.Button == MouseButtons.Right)
            {
                //find keyword matches
                Point point = new Point(mevent.X, mevent.Y);

                HighlightInfo infoAboutCurrentLocation = GetInfoAtCurrentMouseLocation();
                InfoAboutCurrentLocation = infoAboutCurrentLocation;
                if (contextMenu != null)
                {
                    if (infoAboutCurrentLocation == null)
                    {
                        menuItemGoToReference.Enabled = false;
                    }
                    else
                    {
                        if (infoAboutCurrentLocation.highlightType == HighlightType.MacroReference)
                            menuItemGoToReference.Enabled = true;
                        else
                            menuItemGoToReference.Enabled = false;
                    }

                    contextMenu.Show(this, point);
                }
            }
            // Raises this control's own MouseUp with the edit box's event arguments, so the
            // coordinates are relative to the box.
            base.OnMouseUp(mevent);
        }

        /// <summary>
        /// Any exception from the watcher, for example when its path is blank, is swallowed, and
        /// the watcher keeps its previous state.
        /// </summary>
        public void EnableFilesystemWatcherEvents(bool enabled)
        {
            try
            {
                fsw.EnableRaisingEvents = enabled;
            }
            catch
            {
            }
        }

        private bool isCursorInWindow = true;

        /// <summary>
        /// Also forgets the shared back-colour record when this editor owns it, so later restores
        /// do not call into a closed editor.
        /// </summary>
        public void ShutDownControl()
        {
            EnableFilesystemWatcherEvents(false);
            if (fontList.PrevSelectionControl == this)
                fontList.ClearPreviousSelection();
        }

        public string SaveErrorMessage { get; private set; }
        /// <summary>
        /// Returns true on success. On failure it returns false with the message in
        /// SaveErrorMessage, leaving IsTextChanged and Filepath untouched. The watcher is off
        /// during the write so the editor's own write does not trigger the reload prompt, and the
        /// finally block turns it back on on both paths.
        /// </summary>
        public bool Save(string filepath)
        {
            bool otherFileUpdatedForServerLogic = false;

            try
            {
                EnableFilesystemWatcherEvents(false);

                File.WriteAllText(filepath, Text);

                // IsTextChanged is tested before it is reset below, so the .lib notice appears
                // only when this save carries edits.
                if (IsTextChanged && filepath.EndsWith(".lib", StringComparison.OrdinalIgnoreCase))
                {
                    // only complain if we're updating a library file

                    if (sourceObject == null)
                        MessageBox.Show("Warning: You have updated a .LIB file. Make sure to recompile any .MPC file that uses it. You may need to use \"BUILD\" rather than \"MAKE\" to ensure recompilation.");
                    else
                    {
                        // Marks that the main file's watcher was switched off, so the finally
                        // block switches it back on.
                        otherFileUpdatedForServerLogic = true;
                        sourceObject.EnableFilesystemWatcherEvents(false);
                        // Stamping the main file as newer makes a dependency-based build recompile
                        // it. Its watcher is off first so this touch does not prompt that editor
                        // to reload.
                        File.SetLastWriteTime(sourceObject.filepath, DateTime.Now);
                        MessageBox.Show("Just updated file modified time for " + sourceObject.filepath + " so that TRANS will MAKE this properly");
                    }
                }

                // Re-pointing the path makes a save under a new name move the watcher to the new
                // file.
                Filepath = filepath;
                IsTextChanged = false;
                return true;
            }
            catch (Exception e)
            {
                SaveErrorMessage = e.Message;
                return false;
            }
            finally
            {
                EnableFilesystemWatcherEvents(true);

                if (otherFileUpdatedForServerLogic)
                    sourceObject.EnableFilesystemWatcherEvents(true);
            }
        }

        /// <summary>
        /// Last-write time of the most recent change event that was handled; starts at MinValue so
        /// the first event always passes.
        /// </summary>
        DateTime lastRead = DateTime.MinValue;
        /// <summary>
        /// True while the reload dialog is open, so events arriving during the modal loop return
        /// immediately.
        /// </summary>
        bool warningShown = false;

        /// <summary>
        /// Runs on the UI thread through SynchronizingObject. One save can raise several Changed
        /// events, so events whose last-write time is under 0.5 s after the last handled one are
        /// dropped. Example: one handled at time T and one at T+0.3 s is ignored, while one at
        /// T+0.8 s prompts again.
        /// </summary>
        private void FswChanged(object sender, FileSystemEventArgs e)
        {
            if (warningShown)
                return;

            FileSystemWatcher fsw = (FileSystemWatcher)sender;

            // The watcher's directory and filter rebuild the full path of the single watched file.
            string path = Path.Combine(fsw.Path, fsw.Filter);
            DateTime lastWriteTime = File.GetLastWriteTime(path);
            if (lastWriteTime.Subtract(lastRead) < TimeSpan.FromSeconds(.5))
                return;
            lastRead = lastWriteTime;
            try
            {
                string s = "File \"" + path;
                switch (e.ChangeType)
                {
                    case WatcherChangeTypes.Deleted:
                    case WatcherChangeTypes.Renamed:
                        s += "\" has been deleted or renamed, and no longer exists on disk.  Recommend saving file to avoid losing your work.";
                        MessageBox.Show(s, "Warning");
                        return;
                    default:
                        break;
                }

                s += "\" has changed on disk.  Reload from disk?";
                if (IsTextChanged)
                    s += "  (You appear to have unsaved changes that will be lost if you click YES).";
                else
                    s += "  (Recommended)";
                // The flag is set just before the modal dialog and cleared right after it, so only
                // the outer event's prompt is shown.
                warningShown = true;
                DialogResult dr = MessageBox.Show(s, "MedEdit Warning", MessageBoxButtons.YesNo);
                warningShown = false;
                if (dr == DialogResult.No)
                {
                    MessageBox.Show("Warning: You have chosen not to reload file from disk.  The contents of this editor window may no longer reflect what is stored on disk.", "Editor warning");
                    return;
                }
                // The file can disappear while the dialog is open, so existence is checked again
                // before reading.
                if (!File.Exists(path))
                {
                    s = "File \"" + path + "\" has been deleted or renamed, and no longer exists on disk.  Recommend saving file to avoid losing your work.";
                    MessageBox.Show(s, "Warning");
                    return;
                }
                string filetext = File.ReadAllText(path);
                // The file is read here, and the control update is posted to run after this
                // handler.
                BeginInvoke(new Action(() =>
                {
                    // CRLF pairs become single "\n", the line ends the box uses. The Text setter
                    // suppresses the edit callback and clears undo, so the callback is called
                    // explicitly here, with no asterisk and the tab brought to the front.
                    Text = filetext.Replace("\r\n", "\n");
                    IsTextChanged = false;
                    onTextChangedUpdateTabReparseMethod(this, parentTab, false, true);
                }));
            }
            catch (Exception x)
            {
                MessageBox.Show("Error \"" + x.Message + "\" while reloading file \"" + path, "Editor error");
            }
        }

        /// <summary>
        /// The timer supplies the milliseconds since its last tick. Once more than 300 ms have
        /// passed without mouse movement, the pointer is inside an editor and the caller allows it,
        /// the text under the pointer is looked up once. Example: ticks of 100 ms show the tooltip
        /// on the fourth tick (400 &gt; 300). Errors take precedence over highlight info, and the
        /// tooltip appears 15 px below the pointer for 15000 ms.
        /// </summary>
        public static void ToolTipHandler(int millisecondsGap, bool isEligible, ParseErrorWarningList allErrorsWarnings)
        {
            if (millisecondsSinceLastMouseMove >= 0)
            {
                millisecondsSinceLastMouseMove += millisecondsGap;

                if (millisecondsSinceLastMouseMove > 300 && CceMostRecentMouseActivity != null && CceMostRecentMouseActivity.IsCursorInWindow && isEligible)
                {
                    int textIndex = CceMostRecentMouseActivity.GetTextIndexFromMouseXY(lastMouseX, lastMouseY);
                    ControlCodeEditor sourceControl = CceMostRecentMouseActivity.SourceCodeObject;
                    string infoString;

                    if (CceMostRecentMouseActivity.GetInfoStringFromTextIndex(
                        out infoString,
                        allErrorsWarnings,
                        sourceControl == null ? null : sourceControl.ScriptObject.RunEnvironment.highlightList,
                        textIndex,
                        out toolTipStartIndex,
                        out toolTipEndIndex
                        ))
                    {
                        toolTip.Show(infoString, CceMostRecentMouseActivity.numberedTextBoxProgram.RealEditBox, lastMouseX, lastMouseY + 15, 15000);
                    }
                    else if (!alreadyShownInstructions)
                    {
                        toolTip.Show("Hover over keywords/constants to get information.  Right click to find all instances of a word.", CceMostRecentMouseActivity.numberedTextBoxProgram.RealEditBox, lastMouseX, lastMouseY + 15, 15000);
                        alreadyShownInstructions = true;
                        toolTipStartIndex = toolTipEndIndex = -1;
                    }

                    // Set even when nothing was shown, so the lookup runs once per pause rather
                    // than on every tick.
                    millisecondsSinceLastMouseMove = -1;
                }
            }
        }

        private void vScrollHandler(object sender, EventArgs e)
        {
            cancelToolTipMethod(sender, e);
        }

        /// <summary>
        /// Hides the tooltip and restarts the idle count. Scrolling, entering and leaving all call
        /// this because the pointer's text position has changed.
        /// </summary>
        private void cancelToolTipMethod(object sender, EventArgs e)
        {
            RichTextBox rtb = (RichTextBox)sender;

            toolTip.Hide(rtb);
            millisecondsSinceLastMouseMove = 0;
        }

        private void editBox_MouseMove(object sender, MouseEventArgs e)
        {
            // Toolip IsActive setting is inconsistent, so we'll do our own thing with timer-checked variables
            if (e.Y == 0 || e.X == 0)
            {
                CceMostRecentMouseActivity = null;
                millisecondsSinceLastMouseMove = -1;
                return;
            }

            CceMostRecentMouseActivity = this;

            lastMouseX = e.X;
            lastMouseY = e.Y;
            if (millisecondsSinceLastMouseMove < 0)
            {
                // The following code suppresses the tooltip information until the mouse has moved out of the current highlighted section at least once.

                int index = numberedTextBoxProgram.RealEditBox.GetCharIndexFromPosition(new Point(lastMouseX, lastMouseY));
                // The end index is inclusive. Example: with a shown range of 10 to 15, index 15
                // keeps the tooltip and index 16 hides it and restarts the count. When the
                // instruction text was shown, the range is -1 and this test never passes.
                if (toolTipStartIndex >= 0 && toolTipEndIndex >= 0 && (index < toolTipStartIndex || index > toolTipEndIndex))
                {
                    toolTip.Hide(numberedTextBoxProgram.RealEditBox);
                    millisecondsSinceLastMouseMove = 0;
                }
            }
            else
                millisecondsSinceLastMouseMove = 0;
        }

        private void editBox_TextChanged(object sender, EventArgs e)
        {
            // Programmatic formatting and text loads set this flag; they must not mark the file as
            // edited or trigger a reparse.
            if (numberedTextBoxProgram.RealEditBox.avoidReparsing)
                return;
            // Only the first edit since the last save or load asks the owner to add the asterisk.
            bool appendAsterisk = !IsTextChanged;
            IsTextChanged = true;
            onTextChangedUpdateTabReparseMethod(this, parentTab, appendAsterisk, false);
        }

        /// <summary>
        /// unlike RichTextbox.ScrollToCaret() which scrolls to the end of "caret" text, this scrolls
        /// to the beginning and colors the entire caret
        /// </summary>
        /// <param name="start"></param>
        /// <param name="length"></param>
        public void AddBackColorAndScroll(int start, int length, Color color)
        {
            // First restores any earlier temporary back colour, in this or another editor, so only
            // one exists. It records the range and its current back colour in the shared FontList
            // so it can be restored later. A zero or negative length is widened to 1.
            RichTextBoxX realEditBox = numberedTextBoxProgram.RealEditBox;
            FontList fl = fontList;

            RestorePreviousSelectionBackColor();

            lock (FormCodeEditor.TextUpdateLockObject)
            {
                realEditBox.SelectionStart = start;
                if (length <= 0) length = 1;
                realEditBox.SelectionLength = length;

                fl.PrevSelection = start;
                fl.PrevSelectionLength = length;
                fl.PrevBackColor = realEditBox.SelectionBackColor;
                fl.PrevSelectionControl = this;
                realEditBox.avoidReparsing = true;
                realEditBox.SelectionBackColor = color;
                realEditBox.avoidReparsing = false;
            }

            // handles text scrolling
            int upperLeftPosition = realEditBox.GetCharIndexFromPosition(new Point(1, 1));
            int lowerRightPosition = realEditBox.GetCharIndexFromPosition(new Point(realEditBox.Width - 1, realEditBox.Height - 1));
            if (start < upperLeftPosition || start + length > lowerRightPosition)
                realEditBox.ScrollToCaret();

            // Re-selects the painted range once scrolling is done.
            realEditBox.SelectionLength = length;
        }

        public void SelectAtCurrentMouseLocation()
        {
            RichTextBoxX richTextBox = numberedTextBoxProgram.RealEditBox;
            // Uses the position recorded by the last mouse move.
            int currentSelectionStart = richTextBox.GetCharIndexFromPosition(new Point(lastMouseX, lastMouseY));
            richTextBox.SelectionStart = currentSelectionStart;
            richTextBox.SelectionLength = 0;
        }

        public void ScrollToLocation(int location)
        {
            RichTextBoxX richTextBox = numberedTextBoxProgram.RealEditBox;
            richTextBox.SelectionStart = location;
            richTextBox.SelectionLength = 0;

            // handles text scrolling
            int upperLeftPosition = richTextBox.GetCharIndexFromPosition(new Point(1, 1));
            int lowerRightPosition = richTextBox.GetCharIndexFromPosition(new Point(richTextBox.Width - 1, richTextBox.Height - 1));
            // Moves the caret there and scrolls only when the location is outside the visible
            // characters, which are found by probing the box's corners.
            if (location < upperLeftPosition || location >= lowerRightPosition)
                richTextBox.ScrollToCaret();
        }

        /// <summary>
        /// Lets callers snapshot the current text, since typing does not refresh cachedText.
        /// </summary>
        public void CacheText()
        {
            cachedText.Clear();
            cachedText.Append(this.Text);
        }

        #region public and private methods

        /// <summary>
        /// The getter reads the live box. The setter loads text without raising the edit callback,
        /// leaves IsTextChanged unchanged, refreshes cachedText and clears undo/redo, so undo
        /// cannot go back past a load.
        /// </summary>
        public string Text
        {
            get
            {
                return numberedTextBoxProgram.RealEditBox.Text;
            }

            set
            {
                numberedTextBoxProgram.RealEditBox.avoidReparsing = true;

                numberedTextBoxProgram.RealEditBox.Text = value;
                numberedTextBoxProgram.RealEditBox.avoidReparsing = false;

                cachedText.Clear();
                cachedText.Append(value);
                numberedTextBoxProgram.RealEditBox.ClearUndoRedoBuffers();
            }
        }

        public ScriptParseAndRun ScriptObject => scriptObject;
        public FontList FontListObject => fontList;

        public int GetTextIndexFromMouseXY(int lastMouseX, int lastMouseY)
        {
            return numberedTextBoxProgram.RealEditBox.GetCharIndexFromPosition(new Point(lastMouseX, lastMouseY));
        }

        /// <summary>
        /// '^' counts as part of a word, both for picking the word under the caret and for
        /// whole-word search.
        /// </summary>
        bool IsWordChar(char ch)
        {
            return Char.IsLetterOrDigit(ch) || ch == '_' || ch == '^';
        }

        /// <summary>
        /// A non-empty selection wins. Otherwise, a parsed token at the caret is returned trimmed,
        /// unless it is a comment or inline Pascal. Otherwise a word is scanned around the caret.
        /// With no source editor, the scan is always used.
        /// </summary>
        public string GetSelectedTextOrWordAtCurrentIndex()
        {
            if (numberedTextBoxProgram.RealEditBox.SelectionLength > 0)
                return numberedTextBoxProgram.RealEditBox.SelectedText;

            int pos = numberedTextBoxProgram.RealEditBox.SelectionStart;
            if (pos < 0)
                return "";

            HighlightInfo highlightInfo = null;
            ControlCodeEditor sourceControl = SourceCodeObject;
            if (sourceControl != null)
                GetHighlightInfoFromTextIndex(out highlightInfo, sourceControl.scriptObject.RunEnvironment.highlightList, pos);

            if (highlightInfo == null || (highlightInfo.highlightType == HighlightType.Comment || highlightInfo.highlightType == HighlightType.InlinePascal))
            {
                int end;
                // The forward scan stops at anything other than a letter, digit or '_', so it does
                // not extend across a '^'.
                for (end = pos; end < numberedTextBoxProgram.RealEditBox.TextLength; end++)
                {
                    char ch = numberedTextBoxProgram.RealEditBox.Text[end];
                    if (!Char.IsLetterOrDigit(ch) && ch != '_')
                        break;
                }

                int start;
                // The backward scan takes word characters and includes a '^' as its first
                // character, then stops. Example: in "a ^foo bar" with the caret at index 4, end
                // stops at 6 and start walks 3, then 2 on the '^', giving "^foo". With empty text
                // the result is "".
                for (start = pos; start > 0; start--)
                {
                    char ch = numberedTextBoxProgram.RealEditBox.Text[start - 1];
                    if (!IsWordChar(ch))
                        break;

                    if (ch == '^')
                    {
                        start--;
                        break;
                    }
                }

                return numberedTextBoxProgram.RealEditBox.Text.Substring(start, end - start);
            }
            else
                return numberedTextBoxProgram.RealEditBox.Text.Substring(highlightInfo.TextLoc.SourceTextPosition, highlightInfo.TextLoc.TextLength).Trim();
        }

        /// <summary>
        /// Errors and warnings at the index are checked first. All of them are joined with CRLF,
        /// warnings are prefixed, and the out range spans them all. Example: entries at 10 (length
        /// 3) and 12 (length 5) give 10 to 17. Otherwise the highlight entry at the index supplies
        /// the text and range.
        /// </summary>
        public bool GetInfoStringFromTextIndex(out string info, ParseErrorWarningList _errorsAndWarnings, HighlightList highlightList, int textIndex, out int startObjectIndex, out int endObjectIndex)
        {
            try
            {
                info = "";
                startObjectIndex = int.MaxValue;
                endObjectIndex = int.MinValue;
                if (_errorsAndWarnings != null)
                {
                    List<ErrorOrWarning> errWarn = _errorsAndWarnings.GetErrorWarningAtLocation(scriptObject.Filepath, textIndex);
                    if (errWarn != null)
                    {
                        foreach (ErrorOrWarning ew in errWarn)
                        {
                            if (info.Length > 0)
                                info += "\r\n";
                            if (ew.ErrType == ErrorType.Warning)
                                info += "Warning: ";
                            info += ew.ErrString;

                            startObjectIndex = Math.Min(ew.SourceTextPosition, startObjectIndex);
                            endObjectIndex = Math.Max(ew.SourceTextPosition + ew.TextLength, endObjectIndex);
                        }
                        return true;
                    }
                }

                if (highlightList != null)
                {
                    HighlightInfo matchingInfo = highlightList.GetHighlightInfoFromLocation(scriptObject.Filepath, textIndex);
                    if (matchingInfo != null)
                    {
                        info = matchingInfo.InfoString;
                        startObjectIndex = matchingInfo.TextLoc.SourceTextPosition;
                        endObjectIndex = matchingInfo.TextLoc.SourceTextPosition + matchingInfo.TextLoc.TextLength;
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Reached when nothing matched or a lookup threw; the range is then 0 to 0.
            startObjectIndex = endObjectIndex = 0;
            info = "";
            return false;
        }

        /// <summary>
        /// Works from the last recorded mouse position. Lookups use this editor's own path in the
        /// source editor's highlight list, because one list can cover several files.
        /// </summary>
        public HighlightInfo GetInfoAtCurrentMouseLocation()
        {
            int textIndex = GetTextIndexFromMouseXY(lastMouseX, lastMouseY);
            ControlCodeEditor sourceControl = SourceCodeObject;

            if (sourceControl == null)
            {
                MessageBox.Show("Could not determine main source file for library file. Please contact developer.");
                return null;
            }

            return sourceControl.scriptObject.RunEnvironment.highlightList.GetHighlightInfoFromLocation(scriptObject.Filepath, textIndex);
        }

        /// <summary>
        /// Returns false with info null when the list is null, nothing matches, or the lookup
        /// throws.
        /// </summary>
        public bool GetHighlightInfoFromTextIndex(out HighlightInfo info, HighlightList highlightList, int textIndex)
        {
            try
            {
                if (highlightList != null)
                {
                    HighlightInfo matchingInfo = highlightList.GetHighlightInfoFromLocation(
                        scriptObject.Filepath, textIndex);
                    if (matchingInfo != null)
                    {
                        info = matchingInfo;
                        return true;
                    }
                }
            }
            catch
            {
            }

            info = null;
            return false;
        }
        /// <summary>
        /// Lets Highlight call itself on the box's UI thread when reached from another thread.
        /// </summary>
        delegate int hdelegate(int start, int length, ScriptRunner.HighlightType type, bool useBackbuffer);

        /// <summary>
        /// Applies the colour and font for the type to a range and returns the line of start. It
        /// returns -1 when start is at or past the end, or when a None highlight has no length. The
        /// back-buffer box is left with its selection on the range, while the visible box gets the
        /// user's selection back.
        /// </summary>
        public int Highlight(int start, int length, ScriptRunner.HighlightType type, bool useBackBuffer)
        {
            RichTextBoxX richTextBox = useBackBuffer ? numberedTextBoxProgram.DoubleBufferEditBox : numberedTextBoxProgram.RealEditBox;
            // Marshals synchronously to the box's thread and returns that call's line number.
            if (richTextBox.InvokeRequired)
                return (int)richTextBox.Invoke(new hdelegate(Highlight), new object[] { start, length, type, useBackBuffer });

            if (start >= richTextBox.TextLength)
                return -1;
            if (length <= 0 && type == ScriptRunner.HighlightType.None)
                return -1;

            // The sum is widened to long so a huge length cannot overflow int. Example: TextLength
            // 100, start 95, length 10 clamps to 5.
            if ((long)start + length > richTextBox.TextLength)
                length = richTextBox.TextLength - start;

            int previousSelectionStart = richTextBox.SelectionStart;
            int previousSelectionLength = richTextBox.SelectionLength;

            richTextBox.SelectionStart = start;
            if (length <= 0) length = 1; // highlighting zero-length text causes no highlighting
            richTextBox.SelectionLength = length;
            richTextBox.avoidReparsing = true;
            // Mono's RichTextBox throws when a selection of line ends only is formatted; such a
            // selection shows nothing anyway.
            if (richTextBox.SelectedText.Trim('\n').Length > 0)
            switch (type)
            {
                case HighlightType.RemoveBackColor: richTextBox.SelectionBackColor = richTextBox.BackColor; break;
                case HighlightType.Comment: richTextBox.SelectionColor = Color.SlateGray; richTextBox.SelectionFont = fontList.StandardFont; break;
                case HighlightType.Constant: richTextBox.SelectionColor = Color.Purple; richTextBox.SelectionFont = fontList.StandardFont; break;
                case HighlightType.InlinePascal: richTextBox.SelectionFont = fontList.BoldFont; richTextBox.SelectionColor = Color.Black; break;
                case HighlightType.Input: richTextBox.SelectionColor = Color.DarkRed; richTextBox.SelectionFont = fontList.StandardFont; break;
                case HighlightType.Keyword: richTextBox.SelectionColor = Color.Blue; richTextBox.SelectionFont = fontList.StandardFont; break;
                case HighlightType.Library:
                case HighlightType.MacroDefinition:
                case HighlightType.MacroReference: richTextBox.SelectionColor = Color.OrangeRed; richTextBox.SelectionFont = fontList.BoldFont; break;
                case HighlightType.SearchResult: richTextBox.SelectionBackColor = Color.LightGray; break;
                case HighlightType.SpecialVar: richTextBox.SelectionColor = Color.DarkOrange; richTextBox.SelectionFont = fontList.StandardFont; break;
                case HighlightType.StateName: richTextBox.SelectionColor = Color.DarkCyan; richTextBox.SelectionFont = fontList.StandardFont; break;
                case HighlightType.StateSetName: richTextBox.SelectionColor = Color.DarkBlue; richTextBox.SelectionFont = fontList.StandardFont; break;
                case HighlightType.None:
                default: richTextBox.SelectionColor = richTextBox.ForeColor; richTextBox.SelectionFont = fontList.StandardFont; break;
            }
            richTextBox.avoidReparsing = false;

            if (!useBackBuffer)
            {
                richTextBox.SelectionStart = previousSelectionStart;
                richTextBox.SelectionLength = previousSelectionLength;
            }

            return richTextBox.GetLineFromCharIndex(start);
        }

        /// <summary>
        /// Needs a non-null SourceCodeObject, since its lists are dereferenced. All formatting is
        /// reset, then every highlight for this file is painted. Errors, and warnings when
        /// showWarnings is true, are underlined afterwards, so the underline font and error red
        /// replace the syntax formatting there. The line number of each underlined item is stored
        /// back into it.
        /// </summary>
        public void HighlightSyntaxAndErrors(bool showWarnings)
        {
            ControlCodeEditor sourceControl = SourceCodeObject;

            ParseErrorWarningList errList = sourceControl.scriptObject.RunEnvironment.ErrorWarningList;
            HighlightList highlightList = sourceControl.scriptObject.RunEnvironment.highlightList;

            RemoveAllTextFormatting();

            RichTextBoxX richTextBox = numberedTextBoxProgram.RealEditBox;
            richTextBox.SuspendPainting(false);

            // The highlight list enumerates as DictionaryEntry pairs with the HighlightInfo as the
            // key.
            foreach (DictionaryEntry de in highlightList)
            {
                HighlightInfo info = (HighlightInfo)de.Key;
                // Entries store file paths upper-cased, so this editor's path is upper-cased
                // before comparing; entries for other files are skipped.
                if (info.TextLoc.SourceTextFilepath != scriptObject.Filepath.ToUpper())
                    continue;
                Highlight(info.TextLoc.SourceTextPosition, info.TextLoc.TextLength, info.highlightType, false);
            }

            foreach (ErrorOrWarning ew in errList)
            {
                if (ew.SourceTextFilepath != scriptObject.Filepath.ToUpper())
                    continue;
                if (ew.ErrType == ErrorType.Error || ((ew.ErrType == ErrorType.Warning) && showWarnings))
                {
                    ew.LineNum = UnderlineLocation(ew.SourceTextPosition, ew.TextLength, ew.ErrType, false);
                }
            }
            richTextBox.ResumePainting(false);
        }

        /// <summary>
        /// Parses the file on disk at filepath, not the text currently in the box.
        /// </summary>
        public void ParseProgramFile(out ParseErrorWarningList errList, FormCodeEditor fce)
        {
            scriptObject.ParseProgramFile(filepath, fce);
            errList = scriptObject.RunEnvironment.ErrorWarningList;
        }

        /// <summary>
        /// This function ONLY resets back color, text color and font in preparation of a new parse
        /// </summary>
        public void RemoveAllTextFormatting()
        {
            // Clears the shared back-colour record as well, because the reset has already
            // overwritten whatever colour it remembered.
            RichTextBoxX richTextBox = numberedTextBoxProgram.RealEditBox;
            lock (FormCodeEditor.TextUpdateLockObject)
            {
                richTextBox.SuspendPainting(false);
                richTextBox.SelectionStart = 0;
                richTextBox.SelectionLength = richTextBox.TextLength;

                richTextBox.avoidReparsing = true;
                richTextBox.SelectionBackColor = richTextBox.BackColor;
                richTextBox.SelectionFont = fontList.StandardFont;
                richTextBox.SelectionColor = richTextBox.ForeColor;
                richTextBox.avoidReparsing = false;
                fontList.ClearPreviousSelection();
                richTextBox.ResumePainting(false);
            }
        }

        /// <summary>
        /// Indices in the shared record belong to the editor that painted them, so when another
        /// editor owns the record, the call is passed to that editor. PrevSelection of 0 or more
        /// implies an owner, since AddBackColorAndScroll sets them together.
        /// </summary>
        public void RestorePreviousSelectionBackColor()
        {
            RichTextBoxX richTextBox = numberedTextBoxProgram.RealEditBox;
            FontList fl = fontList;

            if (fl.PrevSelection < 0) //nothing to do
                return;

            if (fl.PrevSelectionControl == this)
            {
                richTextBox.SuspendPainting(false);

                lock (FormCodeEditor.TextUpdateLockObject)
                {
                    richTextBox.avoidReparsing = true;
                    richTextBox.SelectionStart = fl.PrevSelection;
                    richTextBox.SelectionLength = fl.PrevSelectionLength;
                    richTextBox.SelectionBackColor = fl.PrevBackColor;
                    richTextBox.avoidReparsing = false;

                    fl.ClearPreviousSelection();
                }

                richTextBox.ResumePainting(false);
            }
            else
                fl.PrevSelectionControl.RestorePreviousSelectionBackColor();
        }

        /// <summary>
        /// The shared record is cleared first because search results and the temporary back colour
        /// share one back-colour layer, and the removal below resets both to the box colour.
        /// </summary>
        public void RemoveSearchResultsBackHighlighting()
        {
            if (cachedSearchResultsReference == null || cachedSearchResultsReference.Count == 0)
                return;

            fontList.ClearPreviousSelection();
            numberedTextBoxProgram.RealEditBox.SuspendPainting(false);

            foreach (TextLocation tl in cachedSearchResultsReference)
            {
                Highlight(tl.SourceTextPosition, tl.TextLength, HighlightType.RemoveBackColor, false);
            }
            numberedTextBoxProgram.RealEditBox.ResumePainting(false);

            cachedSearchResultsReference = null;
        }

        /// <summary>
        /// Back-colours every match in this editor and appends a TextLocation for each to the
        /// caller's list. The search continues after each match, so matches do not overlap: "aa" in
        /// "aaa" is found once. Whole-word mode rejects a match followed by a word character, or
        /// preceded by one unless the match begins with '^'. Example: "count" inside "counter" is
        /// skipped.
        /// </summary>
        public void SearchTextAndHighlightFindings(string searchString, bool matchCase, bool matchWholeWord, ref List<TextLocation> searchResultList)
        {
            RichTextBoxX richTextBox = numberedTextBoxProgram.RealEditBox;

            int index = 0;
            int searchLength = searchString.Length;
            StringComparison sc = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            // Starts a new cache, so a later left click removes only this search's colours.
            RestorePreviousSelectionBackColor();
            cachedSearchResultsReference = new List<TextLocation>();

            richTextBox.SuspendPainting(false);
            while ((index = Text.IndexOf(searchString, index, sc)) != -1)
            {
                if (matchWholeWord)
                {
                    if (index + searchLength < Text.Length && IsWordChar(Text[index + searchLength]))
                    {
                        index += searchLength;
                        continue;
                    }

                    if (index > 0 && (IsWordChar(Text[index - 1]) && Text[index] != '^'))
                    {
                        index += searchLength;
                        continue;
                    }
                }

                TextLocation updatedTl = new TextLocation(index, searchLength, index, filepath, filepath);
                cachedSearchResultsReference.Add(updatedTl);
                updatedTl.LineNum = Highlight(index, searchLength, HighlightType.SearchResult, false);

                // The snippet keeps at most 30 characters on each side of the match and marks cuts
                // with "...". Example: a 200-character line starting at 100, with a 5-character
                // match at 150, gives lineStart 120 and adjustedIndex 150-120+3 = 33. lineEnd is
                // cut to 185, so the snippet is 65 characters plus the ellipses.
                int lineStart = richTextBox.GetFirstCharIndexFromLine(updatedTl.LineNum);
                int lineEnd = richTextBox.Lines[updatedTl.LineNum].Length + lineStart;
                int adjustedIndex = index - lineStart;
                string prefixEllipsis = "";
                string suffixEllipsis = "";
                if (lineStart < index - 30)
                {
                    prefixEllipsis = "...";
                    lineStart = index - 30;
                    adjustedIndex = index - lineStart + prefixEllipsis.Length;
                }
                if (lineEnd > index + searchString.Length + 30)
                {
                    suffixEllipsis = "...";
                    lineEnd = index + searchString.Length + 30;
                }
                string lineFromIndex = richTextBox.Text.Substring(lineStart, lineEnd - lineStart);
                int backupTL = lineFromIndex.Length;
                lineFromIndex = lineFromIndex.TrimStart();
                // Leading whitespace is trimmed, so the offset of the match inside the snippet
                // moves left by the same amount.
                if (lineFromIndex.Length < backupTL)
                    adjustedIndex -= backupTL - lineFromIndex.Length;

                updatedTl.TextAroundSearchResult = prefixEllipsis + lineFromIndex.TrimEnd() + suffixEllipsis;
                updatedTl.SearchResultInLineLocation = adjustedIndex;

                index += searchLength;
            }

            foreach (TextLocation tl in cachedSearchResultsReference)
            {
                searchResultList.Add(tl);
            }

            richTextBox.ResumePainting(false);
        }

        /// <summary>
        /// Parses the supplied text instead of reading the file from disk.
        /// </summary>
        public void parseExistingText(string text, out ParseErrorWarningList errList, FormCodeEditor fce)
        {
            scriptObject.ParseProgramText(text, fce);
            errList = scriptObject.RunEnvironment.ErrorWarningList;
        }

        delegate int udelegate(int start, int length, ScriptRunner.ErrorType type, bool useBackbuffer);

        /// <summary>
        /// Underlines the given text range, coloring errors red
        /// </summary>
        /// <param name="start"></param>
        /// <param name="length"></param>
        public int UnderlineLocation(int start, int length, ScriptRunner.ErrorType errType, bool useBackBuffer)
        {
            // Underlines the range; only errors are also turned red, and warnings keep their
            // colour. It returns the line of start. start is used as given, without the bounds
            // check and clamping Highlight does. Marshalling uses this control's Invoke, which
            // runs on the thread that owns the control.
            RichTextBoxX richTextBox = useBackBuffer ? numberedTextBoxProgram.DoubleBufferEditBox : numberedTextBoxProgram.RealEditBox;
            int previousSelectionStart = richTextBox.SelectionStart;
            int previousSelectionLength = richTextBox.SelectionLength;

            if (richTextBox.InvokeRequired)
                return (int)this.Invoke(new udelegate(UnderlineLocation), new object[] { start, length, errType, useBackBuffer });

            richTextBox.SelectionStart = start;
            if (length <= 0) length = 1; // highlighting zero-length text causes no highlighting
            richTextBox.SelectionLength = length;
            richTextBox.avoidReparsing = true;
            if (richTextBox.SelectedText.Trim('\n').Length > 0) // line ends only: see Highlight
            {
                richTextBox.SelectionFont = fontList.UnderlineFont;
                if (errType == ScriptRunner.ErrorType.Error)
                    richTextBox.SelectionColor = Color.Red;
            }
            if (!useBackBuffer)
            {
                richTextBox.SelectionStart = previousSelectionStart;
                richTextBox.SelectionLength = previousSelectionLength;
            }
            richTextBox.avoidReparsing = false;
            return richTextBox.GetLineFromCharIndex(start);
        }
        #endregion

        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Composite editor exposing RealEditBox, the visible box, and DoubleBufferEditBox, which
        /// formatting calls use when useBackBuffer is true.
        /// </summary>
        public NumberedTextBoxLib.NumberedTextBox numberedTextBoxProgram;
        /// <summary>
        /// Fills the control with the numbered box in Courier New 9.75 pt. That font seeds the
        /// shared FontList when the first editor is built.
        /// </summary>
        private void InitializeComponent()
        {
            numberedTextBoxProgram = new MiteVex.Code_Editor.NumberedTextBoxLib.NumberedTextBox();
            this.SuspendLayout();
            // 
            // numberedTextBoxProgram
            // 
            numberedTextBoxProgram.BackColor = System.Drawing.SystemColors.Control;
            numberedTextBoxProgram.Dock = System.Windows.Forms.DockStyle.Fill;
            numberedTextBoxProgram.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            numberedTextBoxProgram.ForeColor = System.Drawing.SystemColors.ControlText;
            numberedTextBoxProgram.Location = new System.Drawing.Point(0, 0);
            numberedTextBoxProgram.Name = "numberedTextBoxProgram";
            numberedTextBoxProgram.Size = new System.Drawing.Size(430, 339);
            numberedTextBoxProgram.TabIndex = 0;
            // 
            // ControlCodeEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(numberedTextBoxProgram);
            this.Name = "ControlCodeEditor";
            this.Size = new System.Drawing.Size(430, 339);
            this.ResumeLayout(false);

        }
    }


}
