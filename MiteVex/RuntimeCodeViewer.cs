/*
 * Shows, for each box, a running script's text, its parse errors and its variables, with one tab
 * page per box built by the constructor. ShowTextAndErrors loads the text and lists its errors,
 * underlining each error's span; clicking a line in the error list highlights the matching span.
 * HighlightStatement marks the current state of each state set in light green while keeping the
 * view anchored, and UpdateVarDisplay fills the variable grid. Highlight calls record the last
 * span in fields shared across boxes, which UnhighlightPreviousSelection uses to reset it. With a
 * null tab nothing is built, and ShowTextAndErrors returns at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

namespace MiteVex
{
    /// <summary>
    /// This class presents the script code for a state machine while it runs
    /// - shows the script code
    /// - animates line execution
    /// - displays state machine variables
    /// </summary>
    internal class RuntimeCodeViewer
    {
        /// <summary>
        /// Indexed by box. Each box has one program view, one error view and one variable grid, at
        /// the same index as its tab page.
        /// </summary>
        private readonly RichTextBox[] rtbPrograms = new RichTextBox[Preferences.NumBoxes];
        private readonly RichTextBox[] rtbErrors = new RichTextBox[Preferences.NumBoxes];
        private readonly DataGridView[] dgvVars = new DataGridView[Preferences.NumBoxes];
        /// <summary>
        /// Holds the errors from the latest ShowTextAndErrors call, for whichever box it was.
        /// rtb_MouseDown maps a clicked line of the error box to the entry at that index.
        /// </summary>
        private ScriptRunner.ParseErrorWarningList cachedErrors = null;
        /// <summary>
        /// The start and length of the last span passed to HighlightLocation, shared by all boxes.
        /// The start is -1 until the first highlight.
        /// </summary>
        private int prevSelection = -1;
        private int prevSelectionLength = -1;
        /// <summary>
        /// The number of scalar rows written by the previous UpdateVarDisplay, per box. A larger
        /// variable count makes that method clear the grid and rebuild it.
        /// </summary>
        private readonly int[] prevNumVariables = new int[Preferences.NumBoxes];
        private readonly Font textFont;
        private readonly Font underlineFont;

        private readonly TabControl parentTab;

        /// <summary>
        /// Replaces any existing tab pages with one per box. Each page is split vertically, with
        /// the program and errors on the left and the variables on the right, and the left side is
        /// split again with the program above the errors.
        /// </summary>
        public RuntimeCodeViewer(TabControl parentTab)
        {
            this.parentTab = parentTab;
            if (parentTab == null)
            {
                // If there is no tab passed in, there is nothing to display
                return;
            }
            textFont = new Font("Courier New", 8, System.Drawing.FontStyle.Regular);
            underlineFont = new Font("Courier New", 8, System.Drawing.FontStyle.Underline);
            parentTab.TabPages.Clear();

            for (int i = 0; i < Preferences.NumBoxes; i++)
            {
                parentTab.TabPages.Add("Station  " + Preferences.FirstBoxID.AddOffset(i).ToString());
                TabPage tabForBox = parentTab.TabPages[i];
                SplitContainer vertSpC = new SplitContainer
                {
                    Orientation = Orientation.Vertical,
                    Dock = DockStyle.Fill,
                };
                // Both splitter distances are set before the container is added to a page, so they
                // are computed from the container's size at that moment.
                vertSpC.SplitterDistance = vertSpC.Width * 3 / 4;

                SplitContainer horizSpC = new SplitContainer
                {
                    Orientation = Orientation.Horizontal,
                    Dock = DockStyle.Fill,
                };
                horizSpC.SplitterDistance = horizSpC.Height * 2 / 3;

                RichTextBox rtbP = new RichTextBox
                {
                    Font = textFont,
                    DetectUrls = false,
                    Dock = DockStyle.Fill,
                    WordWrap = false,
                    ScrollBars = RichTextBoxScrollBars.Both,
                };
                horizSpC.Panel1.Controls.Add(rtbP);
                rtbPrograms[i] = rtbP;

                RichTextBox rtbE = new RichTextBox
                {
                    Font = textFont,
                    DetectUrls = false,
                    Dock = DockStyle.Fill,
                    WordWrap = false,
                    ScrollBars = RichTextBoxScrollBars.Both,
                };
                // Only the error box reacts to mouse clicks.
                rtbE.MouseDown += new MouseEventHandler(this.rtb_MouseDown);
                horizSpC.Panel2.Controls.Add(rtbE);
                rtbErrors[i] = rtbE;

                vertSpC.Panel1.Controls.Add(horizSpC);

                dgvVars[i] = new DataGridView() { AllowUserToAddRows = false, AllowUserToDeleteRows = false, Dock = DockStyle.Fill, };
                dgvVars[i].Columns.Add("var", "Var");
                dgvVars[i].Columns.Add("val", "Val");
                dgvVars[i].AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                dgvVars[i].RowHeadersVisible = false;
                vertSpC.Panel2.Controls.Add(dgvVars[i]);

                tabForBox.Controls.Add(vertSpC);
            }
        }

        /// <summary>
        /// Replaces the program text and lists each parse error, underlining its span in the
        /// program text. The error text box is cleared first, so each call shows only its own
        /// messages.
        /// </summary>
        public void ShowTextAndErrors(int boxIndex, string text, ScriptRunner.ParseErrorWarningList parseErrors)
        {
            if (parentTab == null)
            {
                // If there is no tab passed in, there is nothing to display
                return;
            }

            // Before the new text is shown, this box's variable rows, previous row count and error
            // messages are reset.
            dgvVars[boxIndex].Rows.Clear();
            prevNumVariables[boxIndex] = 0;
            rtbErrors[boxIndex].Clear();

            rtbPrograms[boxIndex].Text = text;
            // Null text leaves the view empty and keeps the earlier cached errors.
            if (text == null)
            {
                return;
            }

            // cachedErrors is a single list, set here for whichever box was loaded last.
            cachedErrors = parseErrors;

            foreach (ScriptRunner.ErrorOrWarning eow in parseErrors)
            {
                // UnderlineLocation formats the span and also returns its zero-based line, which
                // is shown below as one-based.
                int lineNum = UnderlineLocation(boxIndex, eow.ExpandedPosition, eow.TextLength); // coloring the text while calculating line number might be bad coupling
                switch (eow.ErrType)
                {
                    case ScriptRunner.ErrorType.Error:
                        rtbErrors[boxIndex].AppendText("Error:   ");
                        break;
                    case ScriptRunner.ErrorType.Warning:
                        rtbErrors[boxIndex].AppendText("Warning: ");
                        break;
                }



                rtbErrors[boxIndex].AppendText("File: " + eow.SourceTextFilepath + "\tLine: " + (lineNum + 1).ToString() + "\t" + eow.ErrString + "\n");
            }
            #region Highlight differences for diagnotics
            Int32 count = 0;
            string richTextBoxText = rtbPrograms[boxIndex].Text;
            // When the text box holds a different length than the given text, up to 21 differing
            // positions are listed with both character codes and highlighted in blue.
            if (text.Length != rtbPrograms[boxIndex].Text.Length)
            {
                rtbErrors[boxIndex].AppendText("\nExpanded text length " + text.Length.ToString() + "\nRichTextBox Length " + rtbPrograms[boxIndex].Text.Length.ToString());
                int compareLength = Math.Min(text.Length, richTextBoxText.Length);
                for (int i = 0; i < compareLength; i++)
                {
                    if (text[i] != richTextBoxText[i])
                    {
                        int t = text[i];
                        int r = richTextBoxText[i];
                        rtbErrors[boxIndex].AppendText("Strings differ, location " + i.ToString() + ", original char " + t + ", " + r + "\n");
                        HighlightLocation(boxIndex, i, 1, Color.Blue);
                        if (++count > 20) break;
                    }
                }
            }
            #endregion // Highlight differences for diagnotics
        }

        public void SetTabTextToShowRunState(int boxIndex, bool IsRunning)
        {
            // An index outside the tab pages shows a warning box instead of throwing.
            if (boxIndex >= parentTab.TabPages.Count || boxIndex < 0)
            {
                MessageBox.Show("Warning: program is trying to set tab text for nonexistent box " + Preferences.FirstBoxID.AddOffset(boxIndex));
                return;
            }
            parentTab.TabPages[boxIndex].Text = "Station  " + Preferences.FirstBoxID.AddOffset(boxIndex) + (IsRunning ? " - Running" : "");
        }

        public void UnhighlightPreviousSelection(int boxIndex)
        {
            // Before any highlight there is no span to restore, so nothing happens.
            if (prevSelection < 0)
            {
                return;
            }
            RichTextBox rtb = rtbPrograms[boxIndex];
            rtb.SelectionStart = prevSelection;
            rtb.SelectionLength = prevSelectionLength;
            rtb.SelectionBackColor = rtb.BackColor;
        }

        [DllImport("user32.dll", EntryPoint = "LockWindowUpdate", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LockWindowUpdate(IntPtr Handle);

        /// <summary>
        /// Locks redraw on Windows only; Mono has no LockWindowUpdate, so there nothing is locked.
        /// </summary>
        private static void LockWindow(IntPtr handle)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) LockWindowUpdate(handle);
        }

        /// <summary>
        /// Invoke runs the selection change on the text box's thread and waits for it. The span is
        /// then recorded for UnhighlightPreviousSelection.
        /// </summary>
        public void HighlightLocation(int boxIndex, int start, int length, Color color)
        {
            // these need to be .Invoked because they might be done from a different thread
            RichTextBox rtb = rtbPrograms[boxIndex];
            rtb.Invoke((Action)(() =>
            {
                rtb.SelectionStart = start;
                rtb.SelectionLength = length;
                rtb.SelectionBackColor = color;

            }));
            prevSelection = start;
            prevSelectionLength = length;
        }

        /// <summary>
        /// Leaves the span selected and returns the line that contains start.
        /// </summary>
        public int UnderlineLocation(int boxIndex, int start, int length)
        {
            RichTextBox rtb = rtbPrograms[boxIndex];
            rtb.SelectionStart = start;
            rtb.SelectionLength = length;
            // Mono's RichTextBox throws when line ends alone are formatted; they show nothing.
            if (rtb.SelectedText.Trim('\n').Length > 0)
            {
                rtb.SelectionFont = underlineFont;
                rtb.SelectionColor = Color.Red;
            }
            return rtb.GetLineFromCharIndex(start);
        }

        /// <summary>
        /// Resets the back colour, text colour and font over the whole text, which undoes both
        /// highlights and error underlines.
        /// </summary>
        public void ClearAllHighlights(int boxIndex)
        {

            RichTextBox rtb = rtbPrograms[boxIndex];
            rtb.Invoke((Action)(() =>
            {
                rtb.SelectAll();
                rtb.SelectionBackColor = rtb.BackColor;
                rtb.SelectionColor = rtb.ForeColor;
                rtb.SelectionFont = textFont;
            }));
        }

        public void UpdateVarDisplay(int boxIndex, ScriptRunner.Env e)
        {
            int row = 0;
            DataGridView dgv = dgvVars[boxIndex];

            // Scalars come first, one row each, in dictionary order. If the count grew, the grid
            // is cleared and rebuilt. Existing rows are reused: names are written only when a row
            // is added, and values on every call.
            if (e.VarDict.Count > prevNumVariables[boxIndex])
            {
                dgv.Rows.Clear();
            }
            foreach (KeyValuePair<string, decimal> item in e.VarDict)
            {
                if (row >= dgv.Rows.Count)
                {
                    dgv.Rows.Add();
                    dgv.Rows[row].Cells[0].Value = item.Key;
                }
                dgv.Rows[row].Cells[1].Value = item.Value;
                row++;
            }
            prevNumVariables[boxIndex] = row;

            // Array elements follow the scalars, named key(index). A row is added when needed, and
            // an existing row's value is rewritten only when the element's change flag was set.
            foreach (KeyValuePair<string, List<ScriptRunner.VarValueDecimal>> item in e.ArrayDict)
            {
                List<ScriptRunner.VarValueDecimal> array = item.Value;
                for (int i = 0; i < array.Count; i++)
                {
                    if (row >= dgv.Rows.Count)
                    {
                        // Unlike the scalar rows, these rows are added through Invoke on the
                        // grid's thread.
                        dgv.Invoke((Action)(() =>
                        {
                            dgv.Rows.Add();
                            dgv.Rows[row].Cells[0].Value = item.Key + "(" + i + ")";
                            dgv.Rows[row].Cells[1].Value = array[i].val;
                        }));
                    }

                    if (array[i].ReadResetChangeFlag())
                    {
                        dgv.Rows[row].Cells[1].Value = array[i].val;
                    }

                    // An element equal to this value ends the listing of its array without
                    // advancing row, so the next array starts on that element's row.
                    if (array[i].val == -987.987m){
                        break;
                    }

                    row++;
                }
            }
        }

        /// <summary>
        /// Locks redraw and remembers the character at the top-left corner. It then clears
        /// highlights and marks each state set's current state, and finally selects the remembered
        /// character again before unlocking.
        /// </summary>
        public void HighlightStatement(int boxIndex, ScriptRunner.ProgramTree tree, bool scrollToFirstState)
        {
            string stateName = "";
            LockWindow(rtbPrograms[boxIndex].Handle);
            int anchoredChar = rtbPrograms[boxIndex].GetCharIndexFromPosition(new Point(0, 0));

            ClearAllHighlights(boxIndex);

            bool needsScroll = true;

            foreach (var stateSet in tree.StateSets)
            {
                ScriptRunner.State state = stateSet.GetCurrentExecutingState(ref stateName);
                // A state set with no current state stops the loop, so later sets are not marked.
                if (state == null)
                {
                    break;
                }

                if (state.LastExecutedStatement != null)
                {
                    ScriptRunner.TextLocation tl = state.LastExecutedStatement.TextLocation;
                }

                ScriptRunner.TextLocation teStart = state.TextLocation;

                HighlightLocation(boxIndex, teStart.ExpandedPosition, teStart.TextLength, Color.LightGreen);
                // Mono's RichTextBox keeps a back colour but does not paint it, so there the
                // state's text is coloured instead.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    rtbPrograms[boxIndex].SelectionColor = Color.Green;

                // Only the first state's highlight can be scrolled into view, and only when
                // scrollToFirstState is set.
                if (needsScroll)
                {
                    if (scrollToFirstState)
                    {
                        rtbPrograms[boxIndex].ScrollToCaret();
                    }
                    needsScroll = false;
                }
            }
            rtbPrograms[boxIndex].SelectionStart = anchoredChar;
            rtbPrograms[boxIndex].SelectionLength = 1;
            LockWindow(IntPtr.Zero);
        }

        private void rtb_MouseDown(object sender, MouseEventArgs e)
        {
            #region If the click happened in an error message location
            // The selected tab decides the box. A click past the last cached error only clears the
            // previous highlight.
            int box = parentTab.SelectedIndex;
            int index = rtbErrors[box].GetCharIndexFromPosition(e.Location);
            int line = rtbErrors[box].GetLineFromCharIndex(index);
            // We clicked on a new line index, unhighlight previous location in the text
            UnhighlightPreviousSelection(box);
            ScriptRunner.ErrorOrWarning selectedItem = (cachedErrors != null && line < cachedErrors.Count) ? cachedErrors[line] : null;
            if (selectedItem != null)
            {
                HighlightLocation(box, selectedItem.ExpandedPosition, selectedItem.TextLength, Color.LightBlue);
                rtbPrograms[box].ScrollToCaret();
            }
            #endregion // If the click happened in an error message location
        }

    }
}
