/*
 * Extends the rich text box with its own undo and redo history, indentation on new lines and on
 * one typed character, a mouse-driven selection mode, and printing of a character range. Key
 * handlers record each edit as an UndoInfo on undoStack before the edit is applied, and clear
 * redoStack on each new edit. Undo and redo replay an entry by setting the selection and assigning
 * SelectedText. SuspendPainting and the two resume methods wrap redraw-free updates, saving and
 * restoring the selection and scroll position; most key handlers resume painting first so they act
 * on the saved selection. Init must supply the delegates before input arrives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MiteVex.Code_Editor
{
    internal class RichTextBoxX : RichTextBox
    {
        /// <summary>
        /// Invoked without a null check before text-changing keys, so Init must set it before the
        /// user types.
        /// </summary>
        public delegate void StopParsingDelegate();
        private StopParsingDelegate stopParsingSyntaxDelegate;

        /// <summary>
        /// Invoked as (true, false) from one typed character and as (false, true) on a double-click
        /// in user-mouse mode.
        /// </summary>
        public delegate void FindReplaceDelegate(bool useDialog, bool searchAllFiles);
        private FindReplaceDelegate findReplaceDelegate;

        /// <summary>
        /// Set by SetUserMouse. When true, the mouse handlers compute the selection themselves and
        /// a double-click runs find/replace instead of the base behaviour.
        /// </summary>
        private bool userMouse = false;

        /// <summary>
        /// Tells undo whether to remove TextChanged (Insert) or put it back (Delete); redo does the
        /// opposite.
        /// </summary>
        private enum ChangeType
        {
            Insert = 0,
            Delete = 1
        }

        /// <summary>
        /// One undoable step: the selection when it was recorded, the index where the change
        /// begins, and the text inserted or removed there.
        /// </summary>
        private class UndoInfo
        {
            public readonly int SelectionStart;
            public readonly int SelectionLength;
            public readonly int StartChangedRegion;
            public readonly string TextChanged;
            public readonly ChangeType changeType;

            /// <summary>
            /// Undo and redo use the normalized text length as a selection length, so a CRLF left
            /// in would select one character too many per line break.
            /// </summary>
            public UndoInfo(int currentSelectionStart, int currentSelectionLength,
                            int startChangedRegion, string textChanged, ChangeType _changeType)
            {
                // The RichTextBox changes Environment.NewLine to \n
                textChanged = textChanged.Replace("\r\n", "\n");

                SelectionStart = currentSelectionStart;
                SelectionLength = currentSelectionLength;
                StartChangedRegion = startChangedRegion;
                TextChanged = textChanged;
                changeType = _changeType;
            }
        }

        /// <summary>
        /// The newest entry is on top and the capacity is only a starting size. undoStack grows
        /// with every recorded edit and is emptied only by ClearUndoRedoBuffers; redoStack is also
        /// cleared by each new edit and refilled by undo.
        /// </summary>
        private Stack<UndoInfo> undoStack = new Stack<UndoInfo>(100); // Set initial stack capacity
        private Stack<UndoInfo> redoStack = new Stack<UndoInfo>(100); // Set initial stack capacity

        /// <summary>
        /// cpMin and cpMax receive charFrom and charTo from Print.
        /// </summary>
        private struct CHARRANGE
        {
            public int cpMin;
            public int cpMax;
        }

        /// <summary>
        /// Field order matters: StructureToPtr lays fields out in declaration order, and that is
        /// the layout EM_FORMATRANGE reads.
        /// </summary>
        private struct FORMATRANGE
        {
            public IntPtr hdc;
            public IntPtr hdcTarget;
            public RECT rc;
            public RECT rcPage;
            public CHARRANGE chrg;
        }

        /// <summary>
        /// Four ints in left, top, right, bottom order, matching the native rectangle embedded
        /// twice in FORMATRANGE.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Factor applied to the PrintPageEventArgs bounds before they go into the FORMATRANGE
        /// rectangles.
        /// </summary>
        private const double anInch = 14.4;

        private const int WM_USER = 0x0400;
        private const int EM_FORMATRANGE = WM_USER + 57;

        /// <summary>
        /// Set true while painting is suspended and back to false by either resume method.
        /// </summary>
        public bool avoidReparsing = false;
        public int lineIndex = 0;

        public double LineOffset = 0.0;


        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);

        /// <summary>
        /// Prints characters from charFrom up to charTo inside the page margins and returns the
        /// index where the next page should begin. A PrintPage handler can call it repeatedly,
        /// feeding each result back in as charFrom, until that result reaches charTo. The
        /// plain-text path below needs 0 &lt;= charFrom &lt;= charTo &lt;= Text.Length, or
        /// Substring throws.
        /// </summary>
        public int Print(int charFrom, int charTo, PrintPageEventArgs e)
        {
            //Calculate the area to render and print
            RECT rectToPrint;
            // Both rectangles are scaled by anInch and truncated to int; for example, a margin top
            // of 100 becomes 1440.
            rectToPrint.Top = (int)(e.MarginBounds.Top * anInch);
            rectToPrint.Bottom = (int)(e.MarginBounds.Bottom * anInch);
            rectToPrint.Left = (int)(e.MarginBounds.Left * anInch);
            rectToPrint.Right = (int)(e.MarginBounds.Right * anInch);

            //Calculate the size of the page
            RECT rectPage;
            rectPage.Top = (int)(e.PageBounds.Top * anInch);
            rectPage.Bottom = (int)(e.PageBounds.Bottom * anInch);
            rectPage.Left = (int)(e.PageBounds.Left * anInch);
            rectPage.Right = (int)(e.PageBounds.Right * anInch);

            // While the HDC is held, e.Graphics must not draw. It is therefore released before the
            // plain-text path below calls MeasureString and DrawString.
            IntPtr hdc = e.Graphics.GetHdc();

            FORMATRANGE fmtRange = new FORMATRANGE();
            fmtRange.chrg.cpMax = charTo; //Indicate character from to character to 
            fmtRange.chrg.cpMin = charFrom;
            fmtRange.hdc = hdc; //Use the same DC for measuring and rendering
            fmtRange.hdcTarget = hdc; //Point at printer hDC
            fmtRange.rc = rectToPrint; //Indicate the area on page to print
            fmtRange.rcPage = rectPage; //Indicate size of page

            IntPtr res = IntPtr.Zero;

            IntPtr wparam = IntPtr.Zero;
            // A nonzero wParam makes EM_FORMATRANGE render the range, not just measure it.
            wparam = new IntPtr(1);

            //Get the pointer to the FORMATRANGE structure in memory
            IntPtr lparam = IntPtr.Zero;
            // The structure is copied into unmanaged memory because the message takes a pointer.
            // The block is freed as soon as the synchronous SendMessage returns.
            lparam = Marshal.AllocCoTaskMem(Marshal.SizeOf(fmtRange));
            Marshal.StructureToPtr(fmtRange, lparam, false);

            res = SendMessage(Handle, EM_FORMATRANGE, wparam, lparam);

            //Release the memory allocated
            Marshal.FreeCoTaskMem(lparam);

            //Release the device context handle obtained by a previous call
            e.Graphics.ReleaseHdc(hdc);

            // Where EM_FORMATRANGE renders nothing (Mono returns 0), the page is drawn as plain text.
            if (res == IntPtr.Zero && charFrom < charTo)
            {
                // Draws as much of the remaining range as MeasureString says fits in the margin
                // box, in the control's Font and in black, so rich formatting is not kept on this
                // path.
                string rest = Text.Substring(charFrom, charTo - charFrom);
                e.Graphics.MeasureString(rest, Font, e.MarginBounds.Size, StringFormat.GenericDefault, out int fitted, out _);
                e.Graphics.DrawString(rest.Substring(0, fitted), Font, Brushes.Black, e.MarginBounds, StringFormat.GenericDefault);
                // Math.Max keeps the caller's loop moving even when nothing fits. With charFrom
                // 100, charTo 500 and 250 characters fitted it returns 350; with 0 fitted it
                // returns 101.
                return charFrom + Math.Max(fitted, 1);
            }

            //Returns the number of characters printer thus far
            return res.ToInt32();
        }

        public RichTextBoxX()
        {
            // With automatic word selection off, mouse selections extend by single characters.
            AutoWordSelection = false;
        }

        /// <summary>
        /// Stores the callbacks that the key and mouse handlers invoke; call it before the control
        /// receives input.
        /// </summary>
        public void Init(StopParsingDelegate _stopParse, FindReplaceDelegate _findReplace)
        {
            stopParsingSyntaxDelegate = _stopParse;
            findReplaceDelegate = _findReplace;
        }

        /// <summary>
        /// Drops all undo and redo history.
        /// </summary>
        public void ClearUndoRedoBuffers()
        {
            undoStack.Clear();
            redoStack.Clear();
        }

        /// <summary>
        /// Records an undo entry for each key that changes text, then lets the base control apply
        /// the edit; Return is applied here directly. Characters typed by other keys are recorded
        /// later, in OnKeyPress.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The whole handler runs under the shared text lock, so an undo record and the edit it
            // describes happen without another holder of the lock changing the text in between.
            lock (FormCodeEditor.TextUpdateLockObject)
            {
                // Shift alone changes nothing, so parsing is not stopped and no entry is recorded.
                if (e.KeyCode == Keys.ShiftKey)
                {
                    ResumePainting();
                    base.OnKeyDown(e);
                    return;
                }

                // The entry is pushed before base.OnKeyDown deletes, while SelectedText and Text
                // still hold the characters that are about to go.
                if (e.KeyCode == Keys.Back)
                {
                    ResumePainting();
                    stopParsingSyntaxDelegate();

                    if (SelectionLength > 0)
                    {
                        // With a selection, the whole selected text is recorded as deleted at its
                        // start.
                        undoStack.Push(new UndoInfo(SelectionStart, SelectionLength, SelectionStart, SelectedText, ChangeType.Delete));
                    }
                    else
                    {
                        if (SelectionStart > 0)
                        {
                            // With no selection, only the character left of the caret is recorded,
                            // at SelectionStart - 1. At the start of the text nothing is deleted
                            // and nothing is pushed.
                            undoStack.Push(new UndoInfo(SelectionStart, 0, SelectionStart - 1, Text[SelectionStart - 1].ToString(), ChangeType.Delete));
                        }
                    }

                    // Any new edit makes the redo history invalid.
                    redoStack.Clear();
                    base.OnKeyDown(e);
                    return;
                }

                if (e.KeyCode == Keys.Delete)
                {
                    ResumePainting();
                    stopParsingSyntaxDelegate();

                    if (SelectionLength > 0)
                    {
                        undoStack.Push(new UndoInfo(SelectionStart, SelectionLength, SelectionStart, SelectedText, ChangeType.Delete));
                    }
                    else
                    {
                        // Without a selection, the character right of the caret is recorded; at
                        // the end of the text nothing is pushed.
                        if (SelectionStart < Text.Length)
                        {
                            undoStack.Push(new UndoInfo(SelectionStart, 0, SelectionStart, Text[SelectionStart].ToString(), ChangeType.Delete));
                        }
                    }

                    redoStack.Clear();
                    base.OnKeyDown(e);
                    return;
                }
                else if (e.KeyCode == Keys.Return)
                {
                    // Return is applied here rather than by the base control, so the new line can
                    // copy the current line's indentation.
                    ResumePainting();
                    stopParsingSyntaxDelegate();

                    if (SelectionLength > 0)
                    {
                        // Replacing a selection is recorded as a Delete followed by the Insert
                        // entries below, so undo restores it in separate steps.
                        undoStack.Push(new UndoInfo(SelectionStart, SelectionLength, SelectionStart, SelectedText, ChangeType.Delete));
                    }

                    undoStack.Push(new UndoInfo(SelectionStart, 0, SelectionStart, "\n", ChangeType.Insert));

                    int currentLine = GetLineFromCharIndex(SelectionStart);
                    // Counts leading whitespace from the start of the caret's line up to the
                    // caret. For the line '    foo' with the caret at its end this gives 4; with
                    // the caret inside the leading blanks it gives 0.
                    int numLeadingSpaces = NumberOfLeadingSpaces(GetFirstCharIndexFromLine(currentLine), SelectionStart);
                    if (numLeadingSpaces > 0)
                    {
                        // The spaces get their own Insert entry, so undoing this Return takes two
                        // steps.
                        undoStack.Push(new UndoInfo(SelectionStart, 0, SelectionStart, new string(' ', numLeadingSpaces), ChangeType.Insert));

                        // Assigning SelectedText replaces any selection, whose Delete entry was
                        // pushed above.
                        SelectedText = "\n" + new string(' ', numLeadingSpaces);

                        redoStack.Clear();
                        // Handled keeps the base control from adding a second line break.
                        e.Handled = true;
                        return;
                    }

                    // Mono's box inserts the line end only on the key press, which OnKeyPress
                    // drops, so it is inserted here as well.
                    SelectedText = "\n";
                    redoStack.Clear();
                    e.Handled = true;
                    return;
                }
                else if (e.KeyCode == Keys.X && e.Control == true)
                {
                    // While painting is suspended, the cut is recorded from the selection saved by
                    // SuspendPainting, because the live selection need not match it.
                    // ResumePainting puts that saved selection back, so the base cut removes the
                    // same text that was recorded.
                    int selStart;
                    int selLength;
                    string selText;

                    if (suspended)
                    {
                        ResumePainting();
                        selStart = _SuspendIndex;
                        selLength = _SuspendLength;
                        selText = Text.Substring(selStart, selLength);
                    }
                    else
                    {
                        selStart = SelectionStart;
                        selLength = SelectionLength;
                        selText = SelectedText;
                    }

                    if (selLength > 0)
                    {
                        stopParsingSyntaxDelegate();

                        undoStack.Push(new UndoInfo(selStart, selLength, selStart,
                                                    selText, ChangeType.Delete));
                        redoStack.Clear();
                        base.OnKeyDown(e);
                    }
                    else
                    {
                        // An empty selection cuts nothing, so the key is consumed without an
                        // entry.
                        e.Handled = true;
                    }
                    return;
                }
                else if (e.Control == true && (e.KeyCode == Keys.Y || e.KeyCode == Keys.Z))
                {
                    // The control's own handling of these keys is suppressed; history is replayed
                    // from this class's stacks in OnKeyPress.
                    e.Handled = true;
                    return;
                }
                else if (e.KeyCode == Keys.V && e.Control == true)
                {
                    ResumePainting();
                    stopParsingSyntaxDelegate();

                    // Records removal of any selection and insertion of the clipboard text before
                    // the base control pastes. An empty clipboard text adds only the Delete, if
                    // there is one.
                    PushInsertion(Clipboard.GetText());

                    redoStack.Clear();
                    base.OnKeyDown(e);
                }
                else if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right ||
                        e.KeyCode == Keys.Up || e.KeyCode == Keys.Down ||
                        e.KeyCode == Keys.PageDown || e.KeyCode == Keys.PageUp ||
                        e.KeyCode == Keys.Home || e.KeyCode == Keys.End)
                {
                    // Moving the caret changes no text, so parsing continues and nothing is
                    // recorded.
                    ResumePainting();
                    base.OnKeyDown(e);
                }
                else
                {
                    // Other keys stop parsing; any character they type is recorded in OnKeyPress.
                    ResumePainting();
                    stopParsingSyntaxDelegate();
                    base.OnKeyDown(e);
                }
            }
        }

        /// <summary>
        /// Handles typed characters: it replays undo and redo, opens find/replace, inserts
        /// indentation spaces, and records other characters before the base control inserts them.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // These three characters are dropped before the lock is taken, so they reach neither
            // the undo stacks nor the base control.
            if (e.KeyChar == 22 || e.KeyChar == 13 || e.KeyChar == 8)
            {
                e.Handled = true;
                return;
            }

            lock (FormCodeEditor.TextUpdateLockObject)
            {
                // Restores the saved selection first, so the character acts where the user left
                // the caret.
                if (suspended)
                {
                    ResumePainting();
                }
                stopParsingSyntaxDelegate();

                // Character 26 undoes the top undo entry and moves it onto the redo stack.
                if (e.KeyChar == 26)
                {
                    if (undoStack.Count > 0)
                    {
                        UndoInfo change = undoStack.Pop();
                        switch (change.changeType)
                        {
                            case ChangeType.Insert:
                                // Undoing an Insert selects TextChanged.Length characters at the
                                // change start and removes them. For example, an entry for 'ab' at
                                // 10 removes characters 10 and 11 and leaves the caret at 10.
                                SelectionStart = change.StartChangedRegion;
                                SelectionLength = change.TextChanged.Length;
                                SelectedText = String.Empty;

                                SelectionLength = 0;
                                break;
                            case ChangeType.Delete:
                                // Undoing a Delete puts the text back at the change start, then
                                // reselects whatever was selected when the entry was made.
                                SelectionStart = change.StartChangedRegion;
                                SelectionLength = 0;
                                SelectedText = change.TextChanged;

                                SelectionStart = change.SelectionStart;
                                SelectionLength = change.SelectionLength;
                                break;
                        }
                        redoStack.Push(change);
                    }
                    else
                    {
                        MessageBox.Show("No more events to UNDO");
                    }
                    e.Handled = true;
                    return;

                }
                else if (e.KeyChar == 25)
                {
                    // Character 25 reapplies the top redo entry and returns it to the undo stack;
                    // with an empty redo stack the character is simply consumed.
                    if (redoStack.Count > 0)
                    {
                        UndoInfo change = redoStack.Pop();
                        switch (change.changeType)
                        {
                            case ChangeType.Insert:
                                SelectionStart = change.StartChangedRegion;
                                SelectionLength = 0;
                                SelectedText = change.TextChanged;

                                // After a one-character insert, SelectionStart is moved on by one
                                // from where the insertion left it. Longer inserts restore the
                                // selection recorded with the entry.
                                if (change.TextChanged.Length == 1)
                                {
                                    ++SelectionStart;
                                    SelectionLength = 0;
                                }
                                else
                                {
                                    SelectionStart = change.SelectionStart;
                                    SelectionLength = change.SelectionLength;
                                }
                                break;
                            case ChangeType.Delete:
                                // Redoing a Delete removes TextChanged.Length characters at the
                                // change start.
                                SelectionStart = change.StartChangedRegion;
                                SelectionLength = change.TextChanged.Length;
                                SelectedText = String.Empty;

                                SelectionLength = 0;
                                break;
                        }
                        undoStack.Push(change);
                    }
                    e.Handled = true;
                    return;
                }
                else if (e.KeyChar == 6)
                {
                    // Character 6 opens find/replace with the first flag set and the second clear.
                    findReplaceDelegate(true, false);
                    e.Handled = true;
                    return;
                }
                else if (e.KeyChar == 9)
                {
                    // The Return key will use the indentation of the preceding line.
                    // If this line is empty, the indent after backspacing back through
                    // the tabs might not be what we want.
                    int preferedIndent = 0;
                    // Sets the indent width. At the start of any line after the first it is the
                    // previous line's leading-whitespace count; otherwise, or when that count is
                    // 0, it is 6. For example, a previous line '  x' gives 2, while a
                    // whitespace-only previous line gives 6.
                    int lineNumber = GetLineFromCharIndex(SelectionStart);

                    int currentLineStart = GetFirstCharIndexOfCurrentLine();

                    if (lineNumber > 0 && SelectionStart == currentLineStart)
                    {
                        int previousLineStartIndex = GetFirstCharIndexFromLine(lineNumber - 1);
                        preferedIndent = NumberOfLeadingSpaces(previousLineStartIndex, currentLineStart);
                    }

                    if (preferedIndent == 0)
                    {
                        preferedIndent = 6;
                    }

                    // The entry's selection length is the indent width, so redoing a multi-space
                    // insert leaves those spaces selected.
                    undoStack.Push(new UndoInfo(SelectionStart, preferedIndent, SelectionStart, new string(' ', preferedIndent), ChangeType.Insert));
                    // Collapsing the selection makes the spaces go in at the caret instead of
                    // replacing selected text, which matches the single Insert entry just pushed.
                    SelectionLength = 0;

                    SelectedText = new string(' ', preferedIndent);

                    redoStack.Clear();
                    e.Handled = true;
                    return;
                }
                else if (e.KeyChar > 26)
                {
                    // Characters above 26 are recorded, together with removal of any selection
                    // they replace, and then inserted by the base control.
                    PushInsertion(e.KeyChar.ToString());
                    redoStack.Clear();
                }
                else
                {
                    // Any remaining character up to 26 is swallowed.
                    e.Handled = true;
                    return;
                }

                // Typed text is given black, whatever colour the caret position had.
                SelectionColor = Color.Black;

                base.OnKeyPress(e);
            }
        }

        /// <summary>
        /// Counts whitespace characters from startIndex toward endIndexPlusOne (exclusive),
        /// stopping at the first non-whitespace one. If the whole range is whitespace or empty it
        /// returns 0, so a whitespace-only span yields no indent. Tabs and line breaks count as
        /// well as spaces. For example, over '   x' it returns 3, and over '   ' it returns 0.
        /// </summary>
        private int NumberOfLeadingSpaces(int startIndex, int endIndexPlusOne)
        {
            int numLeadingSpaces = 0;

            for (; startIndex < endIndexPlusOne && Char.IsWhiteSpace(Text[startIndex]); ++startIndex)
            {
                numLeadingSpaces++;
            }

            if (startIndex < endIndexPlusOne)
            {
                return numLeadingSpaces;
            }
            return 0;
        }

        /// <summary>
        /// True between a mouse down on this control and the next mouse up; left-button drags seen
        /// without it are ignored.
        /// </summary>
        private bool haveMouse;
        /// <summary>
        /// Anchor of the mouse selection, set by a plain click; shift-clicks and drags extend from
        /// it.
        /// </summary>
        private int mouseDownTextIndex;
        /// <summary>
        /// Index last selected to, so moves that stay on the same character do no work.
        /// </summary>
        private int mostRecentMouseIndex;

        /// <summary>
        /// In user-mouse mode, a plain click places the caret and sets the anchor. A click with
        /// only Shift held extends from the previous anchor without calling the base handler.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            haveMouse = true;

            if (userMouse)
            {
                Point p = new Point(e.X, e.Y);
                int characterIndex = GetCharIndexFromPosition(p);

                if (ModifierKeys == Keys.Shift && SelectionStart >= 0)
                {
                    SelectTo(characterIndex);
                    mostRecentMouseIndex = characterIndex;
                }
                else
                {
                    SelectionLength = 0;
                    mouseDownTextIndex = SelectionStart = characterIndex;
                    mostRecentMouseIndex = characterIndex;
                    base.OnMouseDown(e);
                }
            }
            else
            {
                base.OnMouseDown(e);
            }
        }

        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            haveMouse = false;
            base.OnMouseUp(mevent);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (userMouse)
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (haveMouse == false)
                    {
                        return;
                    }

                    Point p = new Point(e.X, e.Y);
                    int characterIndex = GetCharIndexFromPosition(p);

                    // Skips the selection update while the pointer stays over the same character
                    // index.
                    if (characterIndex == mostRecentMouseIndex)
                    {
                        return;
                    }

                    SelectTo(characterIndex);
                    mostRecentMouseIndex = characterIndex;
                }
                base.OnMouseMove(e);
            }
            else
            {
                base.OnMouseMove(e);
            }
        }

        /// <summary>
        /// In user-mouse mode, a double-click runs find/replace with the second flag set instead of
        /// the base behaviour.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (userMouse)
            {
                findReplaceDelegate(false, true);
            }
            else
            {
                base.OnMouseDoubleClick(e);
            }
        }

        /// <summary>
        /// Pushes a Delete for the current selection, if any, then an Insert of newText at the
        /// selection start, where the removed text began. An empty newText pushes no Insert.
        /// </summary>
        private void PushInsertion(string newText)
        {
            if (SelectedText.Length > 0)
            {
                undoStack.Push(new UndoInfo(SelectionStart, SelectionLength, SelectionStart, SelectedText, ChangeType.Delete));
            }
            if (newText.Length > 0)
            {
                undoStack.Push(new UndoInfo(SelectionStart, 0, SelectionStart, newText, ChangeType.Insert));
            }
        }

        /// <summary>
        /// Selects from the anchor to pos in either direction. With anchor 10 and pos 4, the length
        /// -6 is flipped to 6 starting at 4.
        /// </summary>
        private void SelectTo(int pos)
        {
            int selLength = pos - mouseDownTextIndex;
            // The resume below must not restore the selection saved here, since that is the one
            // being replaced. If painting was already suspended, that earlier suspension ends here
            // as well.
            SuspendPainting();
            if (selLength < 0)
            {
                selLength = -selLength;
                SelectionStart = mouseDownTextIndex - selLength;
            }
            else
            {
                SelectionStart = mouseDownTextIndex;
            }
            SelectionLength = selLength;

            ResumePaintingWithoutRestoringSelection();
        }

        private IntPtr _EventMask;
        private object dummy = new object();

        /// <summary>
        /// Switches user-mouse mode. The EM_SETOPTIONS call ANDs the control's options with a fixed
        /// mask on every call, whatever val is, before the UserMouse style and the flag are set.
        /// </summary>
        public void SetUserMouse(bool val)
        {
            IntPtr noEvents = new IntPtr(0x1FFFFFE);
            SendMessage(Handle, EM_SETOPTIONS, ECOOP_AND, noEvents);
            SetStyle(ControlStyles.UserMouse, val);
            userMouse = val;
        }

        private const int WM_SETREDRAW = 11;
        private const int EM_GETEVENTMASK = (WM_USER + 59);
        private const int EM_SETEVENTMASK = (WM_USER + 69);
        private const int EM_GETSCROLLPOS = WM_USER + 221;
        private const int EM_SETSCROLLPOS = WM_USER + 222;

        /// <summary>
        /// Named event-mask bits for EM_GETEVENTMASK and EM_SETEVENTMASK.
        /// </summary>
        private const int ENM_NONE = 0x00000000;
        private const int ENM_CHANGE = 0x00000001;
        private const int ENM_UPDATE = 0x00000002;
        private const int ENM_SCROLL = 0x00000004;
        private const int ENM_SCROLLEVENTS = 0x00000008;
        private const int ENM_DRAGDROPDONE = 0x00000010;
        private const int ENM_PARAGRAPHEXPANDED = 0x00000020;
        private const int ENM_PAGECHANGE = 0x00000040;
        private const int ENM_KEYEVENTS = 0x00010000;
        private const int ENM_MOUSEEVENTS = 0x00020000;
        private const int ENM_REQUESTRESIZE = 0x00040000;
        private const int ENM_SELCHANGE = 0x00080000;
        private const int ENM_DROPFILES = 0x00100000;
        private const int ENM_PROTECTED = 0x00200000;
        private const int ENM_CORRECTTEXT = 0x00400000;
        private const int ENM_IMECHANGE = 0x00800000;
        private const int ENM_LANGCHANGE = 0x01000000;
        private const int ENM_OBJECTPOSITIONS = 0x02000000;
        private const int ENM_LINK = 0x04000000;
        private const int ENM_LOWFIRTF = 0x08000000;

        /// <summary>
        /// Named option bits for EM_SETOPTIONS and EM_GETOPTIONS.
        /// </summary>
        private const int ECO_AUTOWORDSELECTION = 1;
        private const int ECO_AUTOVSCROLL = 64;
        private const int ECO_AUTOHSCROLL = 128;
        private const int ECO_NOHIDESEL = 256;
        private const int ECO_READONLY = 2048;
        private const int ECO_WANTRETURN = 4096;
        private const int ECO_SAVESEL = 32768;
        private const int ECO_SELECTIONBAR = 16777216;
        private const int ECO_VERTICAL = 4194304;

        /// <summary>
        /// Choose how EM_SETOPTIONS combines its bits with the current options.
        /// </summary>
        private const int ECOOP_SET = 1;
        private const int ECOOP_OR = 2;
        private const int ECOOP_AND = 3;
        private const int ECOOP_XOR = 4;

        private const int EM_SETOPTIONS = WM_USER + 77;
        private const int EM_GETOPTIONS = WM_USER + 78;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int wMsg, int wParam, ref Point lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int wMsg, int wParam, IntPtr lParam);

        /// <summary>
        /// Scroll position saved by SuspendPainting and restored by both resume methods.
        /// </summary>
        private Point _ScrollPoint;
        /// <summary>
        /// Selection saved by SuspendPainting. ResumePainting reselects it, and the cut key reads
        /// it while painting is suspended.
        /// </summary>
        private int _SuspendIndex = 0;
        private int _SuspendLength = 0;

        /// <summary>
        /// True between SuspendPainting and a resume. Both sides check it, so a nested suspend does
        /// nothing and keeps the first saved selection and scroll position.
        /// </summary>
        public bool suspended = false;
        /// <summary>
        /// When set, SuspendPainting saves the event mask and the resume methods write it back.
        /// </summary>
        public bool disableEventsDuringReparse = false;

        /// <summary>
        /// Turns redraw off and records the selection, scroll position and, optionally, the event
        /// mask, so a later resume can put them back. With skipLockAcquisition set it locks the
        /// private dummy object instead of the shared text lock.
        /// </summary>
        public void SuspendPainting(bool skipLockAcquisition = false)
        {
            lock (skipLockAcquisition ? dummy : FormCodeEditor.TextUpdateLockObject)
            {
                if (suspended == false)
                {
                    suspended = true;
                    avoidReparsing = true;

                    _SuspendIndex = SelectionStart;
                    _SuspendLength = SelectionLength;
                    // The scroll point is read by reference into _ScrollPoint through the Point
                    // overload of SendMessage.
                    SendMessage(Handle, EM_GETSCROLLPOS, 0, ref _ScrollPoint);
                    SendMessage(Handle, WM_SETREDRAW, 0, IntPtr.Zero);
                    if (disableEventsDuringReparse)
                    {
                        _EventMask = SendMessage(Handle, EM_GETEVENTMASK, 0, IntPtr.Zero);
                    }

                    Cursor = Cursors.IBeam;
                }
            }
        }
        /// <summary>
        /// Ends a suspension like ResumePainting but keeps the current selection, as SelectTo
        /// needs. It always takes the shared lock.
        /// </summary>
        public void ResumePaintingWithoutRestoringSelection()
        {
            lock (FormCodeEditor.TextUpdateLockObject)
            {
                if (suspended == true)
                {
                    SendMessage(Handle, EM_SETSCROLLPOS, 0, ref _ScrollPoint);
                    if (disableEventsDuringReparse)
                    {
                        SendMessage(Handle, EM_SETEVENTMASK, 0, _EventMask);
                    }
                    SendMessage(Handle, WM_SETREDRAW, 1, IntPtr.Zero);
                    avoidReparsing = false;
                    suspended = false;
                    // Repaints what changed while redraw was off.
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Ends a suspension: reselects the saved selection, restores the scroll position,
        /// re-enables redraw and repaints. It does nothing if painting is not suspended.
        /// </summary>
        public void ResumePainting(bool skipLockAcquisition = false)
        {
            lock (skipLockAcquisition ? dummy : FormCodeEditor.TextUpdateLockObject)
            {
                if (suspended == true)
                {
                    Select(_SuspendIndex, _SuspendLength);
                    // The scroll restore follows Select, so the saved view is the last one set.
                    SendMessage(Handle, EM_SETSCROLLPOS, 0, ref _ScrollPoint);
                    if (disableEventsDuringReparse)
                    {
                        SendMessage(Handle, EM_SETEVENTMASK, 0, _EventMask);
                    }
                    SendMessage(Handle, WM_SETREDRAW, 1, IntPtr.Zero);
                    avoidReparsing = false;
                    suspended = false;
                    Invalidate();
                }
            }


        }
    }
}
