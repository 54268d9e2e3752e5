/*
 * Provides a tabbed editor for .mpc program files and .lib library files. Each tab holds one
 * ControlCodeEditor, and the tab's Name is the file path used to find it again. Editors report
 * keystrokes through a delegate to UpdateTabLabelAndQueueReparseThread, which marks the editor as
 * pending and restarts a keystroke clock. TimerSlice is called periodically from outside the form;
 * once the clock passes the delay, it starts a background task that parses the program, applies
 * highlighting and refreshes the error pane. Background work polls the static KeyEventOccurred
 * flag and abandons itself when it is set. StopParsing sets that flag, raises each editor's stop
 * flag and waits for running tasks. Parse results collect in allErrorsWarnings, and clicking a row
 * in the error or search pane maps back to a position in a source tab.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using static MiteVex.ScriptRunner;
using GalmevanLibrary;


namespace MiteVex.Code_Editor
{
	internal class FormCodeEditor : Form
	{
		/// <summary>
		/// Shared by every editor and background task. StopParsing sets it to true, HighlightItems
		/// clears it at its start, and ParseAndUpdateHighlighting clears it when it finishes. The
		/// loops in HighlightItems and ShowErrorsThreaded poll it and stop early once it becomes
		/// true.
		/// </summary>
		public static bool KeyEventOccurred = false;

		// Primarily used when a human is pounding away on the keyboard
		private readonly FlagThreadSafe completedFullParse = new FlagThreadSafe();

		// This is used to figure out when the user has stopped typing
		private int millisecondsSinceLastKeystroke = -1;

		/// <summary>
		/// The quiet period, in milliseconds, that TimerSlice waits after the last keystroke before
		/// parsing. millisecondsSinceLastKeystroke is -1 when nothing is pending and restarts at 0
		/// on each edit. With a 20 ms timer gap it reads 20, 40, then 60, and 60 &gt; 50 starts the
		/// parse.
		/// </summary>
		private static readonly int keyboardRepeatDelayMilliseconds = 50;
		/// <summary>
		/// This class only reads this field. It must be assigned before the Configure menu item is
		/// clicked.
		/// </summary>
		public FormPreferences? FormPreferencesReference = null;
		/// <summary>
		/// The monitor used by TryEnter. HighlightItems runs only if it can take this lock without
		/// waiting.
		/// </summary>
		public static object TextUpdateLockObject = new object();

		// Keep up with all errors and warnings found 
		private readonly ParseErrorWarningList allErrorsWarnings = new ParseErrorWarningList();
		/// <summary>
		/// Static, so one About box is shared by every instance of this form.
		/// </summary>
		private static readonly About aboutBox = new About();
		/// <summary>
		/// Kept for the life of the form, so the dialog's search string and check boxes carry over
		/// between searches.
		/// </summary>
		private readonly FormSearchReplace formSearchReplace = new FormSearchReplace();
		/// <summary>
		/// Rebuilt by each non-empty search. Entry i matches line i of richTextBoxSearchResults,
		/// which is how highlightSelectedSearchResult maps a click to a hit.
		/// </summary>
		private List<ScriptRunner.TextLocation>? searchResultList = null;
		/// <summary>
		/// One save dialog is reused by every Save call.
		/// </summary>
		private readonly SaveFileDialog sfd = new SaveFileDialog();
		/// <summary>
		/// Created once per process, from the search-results font. It supplies the bold font used
		/// to mark hits.
		/// </summary>
		private static ControlCodeEditor.FontList? fontListObject = null;
		/// <summary>
		/// Filled on a background thread by ShowErrorsThreaded, then read and cleared inside the
		/// UI-thread callback.
		/// </summary>
		private readonly System.Text.StringBuilder warningErrorStringBuilder = new System.Text.StringBuilder();
		/// <summary>
		/// The editor waiting to be reparsed. UpdateTabLabelAndQueueReparseThread sets it,
		/// TimerSlice consumes it, and CloseTab clears it. When a .lib was edited, it holds the
		/// owning .mpc editor instead.
		/// </summary>
		private ControlCodeEditor? cceUpdatedTextToParse = null;
		/// <summary>
		/// Limits the library warning raised while typing in an unowned .lib to once. OpenFiles
		/// shows the warning regardless of this flag.
		/// </summary>
		private bool shownLibEditWarning = false;

		// Initial text for a new, untitled program
		private const string templateMpc = "\\\\ Blank template MPC file.\\\\\n\\\\ Enter program description here.\n\n\\ Constant Definitions here:\r\n^Example = 1\n\n\\ DIM and LIST definitions\n\n\\ VAR_ALIAS statements\n\n\\\n\\ First state set\n\\S.S.1,\n\nS1,\n\n";

		/// <summary>
		/// Sets up the designer controls, then wires the print events, which InitializeComponent
		/// does not wire.
		/// </summary>
		public FormCodeEditor()
		{
			InitializeComponent();
			// Lets each tab show its ToolTipText, which CreateTab sets to the full file path.
			tabControlCodeEditor.ShowToolTips = true;

			// Set up our tab stop in pixels for the error list box
			richTextBoxAllErrorsWarnings.SelectionTabs = new int[] { 0, 400 };

			// Only the first instance builds the font list, because the field is static.
			if (fontListObject == null) { fontListObject = new ControlCodeEditor.FontList(richTextBoxSearchResults.Font); }

			// The diagnostic box is placed by the designer but hidden at runtime.
			textBoxCodeDiagnostic.Visible = false;
			printDocument1.BeginPrint += printDocument1_BeginPrint;
			printDocument1.PrintPage += printDocument1_PrintPage;
		}




		private void PreInit()
		{
		}

		/// <summary>
		/// Asks about each unsaved tab in turn. Cancel, or a save that fails, stops the whole
		/// close. Otherwise the form is hidden rather than closed.
		/// </summary>
		private void FormCodeEditor_FormClosing(object sender, FormClosingEventArgs e)
		{
			// If the application, Windows or Task Manager is shutting it down, allow it the close down immediately
			if (e.CloseReason == CloseReason.ApplicationExitCall
				|| e.CloseReason == CloseReason.WindowsShutDown
				|| e.CloseReason == CloseReason.TaskManagerClosing)
			{
				// Returning without setting e.Cancel lets a system or application shutdown close
				// the form without prompting.
				return;
			}

			// If there is unsaved data, give them the option of saving before closing
			foreach (TabPage tp in tabControlCodeEditor.TabPages)
			{
				// Checks every tab, not only the selected one.
				if (GetCodeEditorObjectFromTab(tp).IsTextChanged)
				{
					DialogResult result = MessageBox.Show("There are unsaved changes in file: \"" + Path.GetFileName(tp.Name) + "\"\r\n\r\nSave now?", "Warning", MessageBoxButtons.YesNoCancel);
					if (result == DialogResult.Cancel)
					{
						// Cancel on any one file aborts the close for all of them.
						e.Cancel = true; return;
					}
					if (result == DialogResult.Yes)
					{
						// Save returns false both when the user cancels the dialog and when
						// writing fails.
						if (!Save(tp))
						{
							MessageBox.Show("Could not save file, will not close tab");
							e.Cancel = true;
							return;
						}
					}
				}
			}

			// We will never actually close in this program - we will just hide the form.  This allows us to use it in the future without
			// having to recreate it again, i.e. it will be much faster to bring it back up 
			e.Cancel = true;
			// e.Cancel was set just above, so only Hide takes effect, and all tabs and their state
			// survive for the next Show.
			this.Hide();
		}


		/// <summary>
		/// Brings the preferences form forward if it is already visible, and shows it otherwise.
		/// </summary>
		private void configureToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (FormPreferencesReference.Visible)
			{
				FormPreferencesReference.BringToFront();
			}
			else
			{
				FormPreferencesReference.Show();
			}
		}
		/// <summary>
		/// Lets the user pick one or more files and opens each one in its own tab. Only .mpc files
		/// are parsed and highlighted. Errors from all the parsed files are combined into one list,
		/// which is shown at the end.
		/// </summary>
		private void OpenFiles()
		{
			OpenFileDialog ofd = new OpenFileDialog();

			// An empty script folder falls back to the root of the drive holding the system
			// directory. Appending the separator gives GetPathRoot a full path; for example,
			// "C:\Windows\System32\" yields "C:\".
			string initialFolder = Preferences.ScriptFolder;
			if (initialFolder == "")
			{
				initialFolder = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar);
			}
			// A configured folder that no longer exists gets a warning, then falls back to the
			// same drive root.
			if (!Directory.Exists(initialFolder))
			{
				MessageBox.Show("Warning: default script folder \"" + Preferences.ScriptFolder + "\" does not exist. Please choose a valid default script folder in program Preferences");
				initialFolder = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar);
			}

			// Sets the process's current directory to the active file's folder when the active tab
			// has a real path, and to initialFolder otherwise. Any exception aborts the open with
			// a message.
			try
			{
				if (tabControlCodeEditor.SelectedTab is not null)
				{
					ControlCodeEditor cceCurrent = GetCodeEditorObjectFromCurrentTab();
					if (!cceCurrent.Filepath.StartsWith("untitled"))
					{
						try
						{
							Directory.SetCurrentDirectory(Path.GetDirectoryName(cceCurrent.Filepath));
						}
						catch
						{
							Directory.SetCurrentDirectory(initialFolder);
						}
					}
					else
					{
						Directory.SetCurrentDirectory(initialFolder);
					}
				}
				else
				{
					Directory.SetCurrentDirectory(initialFolder);
				}

			}
			catch (Exception oops)
			{

				MessageBox.Show("Error: \"" + oops.Message + "\" encountered while looking for script folder \"" + Preferences.ScriptFolder + "\".  Please choose a valid script folder in program Preferences");
				return;
			}

			// Cleared before the dialog is shown, so the list ends up holding only errors from the
			// files opened now.
			allErrorsWarnings.Clear();
			ofd.Multiselect = true;
			ofd.InitialDirectory = initialFolder;
			ofd.Filter = "Med State files (*.mpc, *.lib)|*.mpc;*.lib|All files(*.*)|*.*";
			if (ofd.ShowDialog() != DialogResult.OK)
			{
				return;
			}

			// Handles each selected file independently. One bad file shows a message and moves on
			// to the next.
			foreach (string filepath in ofd.FileNames)
			{
				TabPage? tp = GetTabPageFromFilepath(filepath);
				// If the file is already open, just bring it to the front and return
				if (tp is not null)
				{
					// The "already open" message appears only for a single selection; in a
					// multi-select, duplicates are skipped silently.
					if (ofd.FileNames.Length == 1)
					{
						MessageBox.Show("File is already open: " + filepath);
						tabControlCodeEditor.SelectedTab = tp;
					}
					continue;
				}

				// If we get here, the file was not already open, so open it
				tp = FindCreateTab(filepath, true, out string errString);
				// CreateTab adds the tab before reading the file, so a read error still leaves an
				// empty tab open.
				if (errString.Length > 0)
				{
					MessageBox.Show("Error " + errString + " while reading file \"" + filepath + "\"");
					continue;
				}


				ControlCodeEditor cce = GetCodeEditorObjectFromTab(tp);

				// Open a library file
				if (filepath.EndsWith(".lib", StringComparison.OrdinalIgnoreCase))
				{
					// A .lib is not parsed on its own. The warning is shown only when exactly one
					// file was chosen.
					if (ofd.FileNames.Length == 1)
					{
						ShowLibEditWarning();
					}
					continue;
				}

				// Open a MPC file, parse it, and get ready to highlight
				if (filepath.EndsWith(".mpc", StringComparison.OrdinalIgnoreCase))
				{
					// Parses synchronously on the UI thread, then hands off to
					// startThreadedHighlight for the background highlighting pass.
					cce.ParseProgramFile(out ParseErrorWarningList? errorWarningList, this);
					if (errorWarningList is not null)
					{
						allErrorsWarnings.AddRange(errorWarningList);
					}

					startThreadedHighlight(cce);
				}

			}

			ControlCodeEditor? cce1 = GetCodeEditorObjectFromCurrentTab();
			// Forces a repaint of the selected tab's edit box once all files are loaded.
			if (cce1 is not null) { cce1.numberedTextBoxProgram.RealEditBox.Invalidate(); }

			// Fills the error pane from the combined list built in the loop above.
			ShowErrorList();

		}
		/// <summary>
		/// Saves the tab to its current path, prompting only when the tab is untitled.
		/// </summary>
		private bool Save(TabPage tp)
		{
			return (Save(tp, ""));
		}
		/// <summary>
		/// Applies to the selected tab. Null means "Save As" (always prompt), an empty string means
		/// "save in place", and any other value is the target path.
		/// </summary>
		private bool Save(string filepath)
		{
			return (Save(tabControlCodeEditor.SelectedTab, filepath));
		}
		/// <summary>
		/// Works out a target path, then keeps trying until the save succeeds or the user cancels.
		/// On success, the tab's Name, label and tooltip all follow the new path.
		/// </summary>
		private bool Save(TabPage tp, string _filepath)
		{
			ControlCodeEditor cce = GetCodeEditorObjectFromTab(tp);
			if (tp is null) { return false; }
			string? filepath;

			// A null path or an untitled tab gives an empty path, which forces the dialog. An
			// empty _filepath reuses tp.Name. For example, a tab named "untitled (2).mpc" always
			// prompts, even when called with "".
			if (_filepath is null || tp.Name.StartsWith("untitled"))
			{
				filepath = "";
			}
			else if (_filepath == "")
			{
				filepath = tp.Name;
			}
			else
			{
				filepath = _filepath;
			}


			// After a failed write, the user may retry; the path is reset to empty at the end of
			// the loop, so each retry reopens the dialog.
			while (true)
			{
				if (filepath == "")
				{
					sfd.InitialDirectory = Preferences.ScriptFolder;
					sfd.OverwritePrompt = true;
					sfd.Filter = "MPC files (*.mpc)|*.mpc|LIB files (*.lib)|*.lib|All files (*.*)|*.*";
					// Suggests the current file name, so Save As starts from the existing name.
					sfd.FileName = Path.GetFileName(tp.Name);
					if (sfd.ShowDialog() == DialogResult.Cancel) { return false; }
					filepath = sfd.FileName;
				}

				if (cce.Save(filepath))
				{
					// Updating Name matters, because GetTabPageFromFilepath and the
					// TabPages[string] lookups find tabs by this key.
					tp.Name = filepath;
					tp.Text = Path.GetFileName(filepath);
					RefreshTabLabel(tp);
					return true;
				}

				// Returns false only if the user declines to retry.
				if (MessageBox.Show("Error: " + cce.SaveErrorMessage + " while trying to save file \"" + filepath + "\".  Retry?", "Retry?", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
				{
					return false;
				}

				filepath = "";

			}
		}


		/// <summary>
		/// Saves every tab in order and ignores the results; an untitled tab whose dialog is
		/// cancelled is simply left unsaved.
		/// </summary>
		private void SaveAll()
		{
			foreach (TabPage tp in tabControlCodeEditor.TabPages)
			{
				Save(tp);
			}
		}
		/// <summary>
		/// Returns true as soon as any tab's editor reports changed text.
		/// </summary>
		public bool AnyUnsaved()
		{
			foreach (TabPage tp in tabControlCodeEditor.TabPages)
			{
				if (GetCodeEditorObjectFromTab(tp).IsTextChanged) return (true);
			}
			return (false);
		}

		/// <summary>
		/// Runs work only if TextUpdateLockObject can be taken without blocking, and always
		/// releases it. Returns false, without running work, when another thread holds the lock.
		/// </summary>
		public bool TryEnter(Action work)
		{
			object lockme = TextUpdateLockObject;

			if (Monitor.TryEnter(lockme))
			{
				try { work(); }
				finally { Monitor.Exit(lockme); }
				return true;
			}
			return false;
		}

		/// <summary>
		/// Change highlighting based on ScriptRunner.RunEnvironments.HighlightList.  This list is usually populated during parsing.
		/// </summary>
		private void HighlightItems(ControlCodeEditor cceMpcFile)
		{
			if (cceMpcFile is null) { return; }

			string currentFilepathBeingWorkedOn = "";
			ControlCodeEditor? currentCCE = null;

			// The lock is held just long enough to clear KeyEventOccurred; the highlighting loops
			// below run without it. If the lock is busy, this whole pass is skipped.
			if (!TryEnter(() => KeyEventOccurred = false)) { return; }

			// Walks the highlight entries in list order. Whenever the source file changes, the
			// previous file's trailing text is un-highlighted and committed, and a fresh back
			// buffer is opened for the next file.
			for (int i = 0; i < cceMpcFile.ScriptObject.RunEnvironment.highlightList.Count; i++)
			{
				if (KeyEventOccurred) { break; }

				// Each entry clears the gap since the previous highlight and then paints the word.
				// For example, with LastHighlightIndexPlusOne = 10 and a word at 15 of length 4,
				// characters 10–14 are cleared, 15–18 are highlighted, and the marker becomes 19.
				HighlightInfo hi = cceMpcFile.ScriptObject.RunEnvironment.highlightList.GetKeyFromIndex(i);
				if (hi.TextLoc.SourceTextFilepath != currentFilepathBeingWorkedOn)
				{
					if (currentFilepathBeingWorkedOn != "")
					{
						// A length of Int32.MaxValue clears everything from the last highlight to
						// the end of that file.
						currentCCE.Highlight(currentCCE.LastHighlightIndexPlusOne, Int32.MaxValue, HighlightType.None, true);
						currentCCE.numberedTextBoxProgram.CommitChanges();
						if (KeyEventOccurred) { return; }
					}
					currentCCE = GetCodeEditorObjectFromFilepath(hi.TextLoc.SourceTextFilepath);
					currentFilepathBeingWorkedOn = hi.TextLoc.SourceTextFilepath;
					if (currentCCE is null) { break; }
					// Highlighting in a newly entered file starts from the beginning of its text.
					currentCCE.LastHighlightIndexPlusOne = 0;
					if (!currentCCE.numberedTextBoxProgram.CreateBackBuffer()) { break; }	// We'll get 'em next time...
				}

				// Unhighlight anything between the end of the last highlight word and the start of this highlight word
				// We'll take this opportunity to dehighlight the space between the last highlight and the point we start highlighting
				// This routine is called dozens of times a second while the user is typing, and it generally takes LONGER to set up calling it
				// than it does to do the highlighting itself, so anything we can do to shorten the length of highlighting calls will help.
				currentCCE.Highlight(currentCCE.LastHighlightIndexPlusOne, hi.TextLoc.SourceTextPosition - currentCCE.LastHighlightIndexPlusOne, HighlightType.None, true);

				// Update LastHighlightWord
				currentCCE.LastHighlightIndexPlusOne = hi.TextLoc.SourceTextPosition + hi.TextLoc.TextLength;

				// Highlight the word
				currentCCE.Highlight(hi.TextLoc.SourceTextPosition, hi.TextLoc.TextLength, hi.highlightType, true);

				// Perform a final un-highlight on any remaining letters, if we're at the end...
				if (i == cceMpcFile.ScriptObject.RunEnvironment.highlightList.Count - 1)
				{
					// After the last entry, the rest of the current file is cleared. The commit
					// for that file happens in the error pass below.
					currentCCE.Highlight(currentCCE.LastHighlightIndexPlusOne, Int32.MaxValue, HighlightType.None, true);
				}
			}

			// No editor was found, so there is nothing to underline or commit.
			if (currentCCE is null) { return; }

			// The second pass underlines errors and warnings, using the same file-switch pattern.
			// It starts from the file the highlight pass ended on, so that file's pending changes
			// are committed when the first switch happens.
			for (int i = 0; i < cceMpcFile.ScriptObject.RunEnvironment.ErrorWarningList.Count; i++)
			{
				if (KeyEventOccurred) { break; }
				ErrorOrWarning error = cceMpcFile.ScriptObject.RunEnvironment.ErrorWarningList[i];
				if (error.SourceTextFilepath != currentFilepathBeingWorkedOn)
				{
					if (currentFilepathBeingWorkedOn != "")
					{
						if (!KeyEventOccurred)
						{
							currentCCE.numberedTextBoxProgram.CommitChanges();
						}
						if (KeyEventOccurred) { break; }
					}
					currentCCE = GetCodeEditorObjectFromFilepath(error.SourceTextFilepath);
					currentFilepathBeingWorkedOn = error.SourceTextFilepath;
					if (currentCCE is null || !currentCCE.numberedTextBoxProgram.CreateBackBuffer()) { break; }  // We'll get 'em next time...

				}
				// Errors are always underlined; warnings only when the Show Warnings box is
				// checked.
				if ((error.ErrType == ScriptRunner.ErrorType.Error) || (error.ErrType == ScriptRunner.ErrorType.Warning && checkBoxShowWarnings.Checked))
				{
					// UnderlineLocation returns a line number, which is stored back on the entry
					// for display in the error pane.
					error.LineNum = currentCCE.UnderlineLocation(error.SourceTextPosition, error.TextLength, error.ErrType, true);
				}

			}
			// Commits the last file touched, unless a keystroke interrupted the pass.
			if (currentCCE is not null && !KeyEventOccurred)
			{
				currentCCE.numberedTextBoxProgram.CommitChanges();
			}

			currentCCE = null;

		}

		/// <summary>
		/// Offers to save unsaved changes first; Cancel or a failed save keeps the tab open.
		/// Otherwise the editor is shut down and the tab removed.
		/// </summary>
		private void CloseTab(TabPage tp)
		{
			ControlCodeEditor cce = GetCodeEditorObjectFromTab(tp);
			if (cce is null) { return; }

			// Check for unsaved changes
			if (cce.IsTextChanged)
			{
				DialogResult result = MessageBox.Show("There are unsaved changes to file " + Path.GetFileName(tp.Name) + ", save them before closing?", "Warning", MessageBoxButtons.YesNoCancel);
				if (result == DialogResult.Cancel)
				{
					return;
				}

				if (result == DialogResult.Yes)
				{
					if (!Save(tp))
					{
						MessageBox.Show("Could not save file, will not close tab");
						return;
					}
				}
			}


			// Drops the static and pending references to this editor, so mouse handling and
			// TimerSlice do not reach a control that has been shut down.
			if (cce is ControlCodeEditor && cce == ControlCodeEditor.CceMostRecentMouseActivity)
			{
				ControlCodeEditor.CceMostRecentMouseActivity = null;
			}

			if (cce == cceUpdatedTextToParse)
			{
				cceUpdatedTextToParse = null;
			}

			// Both bottom panes may point into the closing tab, so they are emptied.
			richTextBoxAllErrorsWarnings.Clear();
			richTextBoxSearchResults.Clear();
			// The editor is shut down before it is detached and its tab removed.
			cce.ShutDownControl();
			tp.Controls.Clear();
			tabControlCodeEditor.TabPages.Remove(tp);

		}


		#region KEYBOARD_SHORTCUTS
		/// <summary>
		/// Handles Ctrl+F at form level, whichever control has focus, and returns true so the key
		/// goes no further.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Call the FindReplace Method
			if (keyData == (Keys.Control | Keys.F)) { findReplace(true, false); return true; }
			return base.ProcessCmdKey(ref msg, keyData);
		}
		#endregion


		/// <summary>
		/// Disposes the designer's component container before the base form is disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}





		//*****************************************************************************************
		// Create a new tab while attempting to open a file
		// Params:
		//   string filepath, as the name implies, the name of the file to create and read into the control
		//   Boolean selectIt - tell whether to pull the new tab to the foreground immediately.
		//******************************************************************************************
		private TabPage CreateTab(string filepath, bool selectIt, out string errString)
		{
			// if it was an "untitled" file, find the first one that's available for reuse
			if (filepath.StartsWith("untitled"))
			{
				// Looks for the first free numbered name. For example, if "untitled" and "untitled
				// (1)" are taken, the tab becomes "untitled (2)". Matching is case-insensitive.
				if (GetTabPageFromFilepath(filepath) is not null)
				{

					int xx = 0;
					do
					{
						xx++;
						filepath = "untitled (" + xx.ToString() + ")";
					} while (GetTabPageFromFilepath(filepath) is not null);
				}
			}

			// Name holds the full path and acts as the lookup key for the tab; Text shows only the
			// file name.
			TabPage tp = new TabPage(filepath) { Name = filepath, ToolTipText = filepath, Text = Path.GetFileName(filepath) };
			// The editor gets callbacks for text changes (queue a reparse), stop-parsing and find,
			// plus the shared context menu.
			ControlCodeEditor cce = new ControlCodeEditor(tp, new ControlCodeEditor.OnTextChangedUpdateTabReparse(UpdateTabLabelAndQueueReparseThread), new RichTextBoxX.StopParsingDelegate(StopParsing), new RichTextBoxX.FindReplaceDelegate(findReplace), contextMenuStripEditor, goToDefinitionToolStripMenuItem, filepath);
			tp.Controls.Add(cce);

			// The tab is added, and optionally selected, before its text is loaded, so a read
			// failure below still leaves it in place.
			tabControlCodeEditor.TabPages.Add(tp);
			if (selectIt) { tabControlCodeEditor.SelectedTab = tp; }

			// A new file gets the template text. ReparseTab parses it only if its name ends in
			// .mpc.
			if (filepath.StartsWith("untitled"))
			{
				errString = "";
				cce.Text = templateMpc;
				tp.Text = filepath;
				ReparseTab(tp);
				return tp;	// nothing else to do, this is a new file
			}
			else
			{
				try
				{
					// Line endings are normalised to a single \n before the text goes into the
					// editor.
					cce.Text = File.ReadAllText(filepath).Replace("\r\n", "\n");
					errString = "";
					// Get the file name as it's treated by the operating system
					string fileNameProper = GalmevanLibrary.Tools.GetProperFilePathCapitalization(filepath);
					tp.Text = Path.GetFileName(fileNameProper);
					tp.ToolTipText = fileNameProper;
				}
				catch (Exception oops)
				{
					// On failure the editor is left empty, and the message is returned for the
					// caller to report.
					cce.Text = "";
					errString = oops.Message;
				}


				return tp;
			}
		}

		//*****************************************************************************************
		// Create a new tab with an "untitled" name.  The tab name will automatically be set to
		// the next one that's available...
		//******************************************************************************************
		private TabPage CreateUntitledTab(bool selectIt, out string errString)
		{
			// Names run "untitled.mpc", "untitled (1).mpc" and so on, taking the first free one.
			// Because each ends in .mpc, ReparseTab parses the template at once.
			string filepath = "untitled.mpc";
			if (GetTabPageFromFilepath(filepath) is not null)
			{
				int xx = 0;
				do
				{
					xx++;
					filepath = "untitled (" + xx.ToString() + ").mpc";
				} while (GetTabPageFromFilepath(filepath) is not null);
			}


			TabPage tp = new TabPage(filepath) { Name = filepath, ToolTipText = filepath, Text = Path.GetFileName(filepath) };
			ControlCodeEditor cce = new ControlCodeEditor(tp, new ControlCodeEditor.OnTextChangedUpdateTabReparse(UpdateTabLabelAndQueueReparseThread), new RichTextBoxX.StopParsingDelegate(StopParsing), new RichTextBoxX.FindReplaceDelegate(findReplace), contextMenuStripEditor, goToDefinitionToolStripMenuItem, filepath);
			tp.Controls.Add(cce);

			tabControlCodeEditor.TabPages.Add(tp);
			if (selectIt) { tabControlCodeEditor.SelectedTab = tp; }

			errString = "";
			cce.Text = templateMpc;
			tp.Text = filepath;
			ReparseTab(tp);
			return tp;	// nothing else to do, this is a new file
		}

		//*****************************************************************************************
		// Find the tab for a file, or create it if it isn't open yet
		//******************************************************************************************
		private TabPage FindCreateTab(string filepath, bool selectIt, out string errString)
		{
			// Reuses an existing tab when one matches the path, ignoring case; otherwise it
			// creates a new tab.
			string err;
			TabPage? tp = GetTabPageFromFilepath(filepath);
			if (tp is not null)
			{
				if (selectIt) { tabControlCodeEditor.SelectedTab = tp; }
				errString = "";
				return tp;
			}


			// If we're being asked from another thread, need to make sure this is run on the same thread as the UI
			if (InvokeRequired)
			{
				err = "";
				Invoke(new Action(() =>
				{
					tp = CreateTab(filepath, selectIt, out err);
				}));
				errString = err;
			}
			else
			{
				tp = CreateTab(filepath, selectIt, out errString);
			}
			if (selectIt) { tabControlCodeEditor.SelectedTab = tp; }
			return tp;
		}



		//*****************************************************************************************
		// Search a particular control and implement the changes that the user specified, be it a search, a find, or a find and replace...
		//******************************************************************************************
		private void findReplace(bool useDialog, bool searchLibraryFiles)
		{
			// find the original
			ControlCodeEditor cce1 = GetCodeEditorObjectFromCurrentTab();
			// With no tab selected there is nothing to search.
			if (cce1 is null) return;

			ControlCodeEditor? cceToSearch;
			// For a library tab, the search starts from its owning .mpc editor, so every file of
			// that program can be searched.
			if (searchLibraryFiles)
			{
				cceToSearch = cce1.SourceCodeObject;
				if (cceToSearch is null)
				{
					cceToSearch = cce1;
				}
			}
			else
			{
				cceToSearch = cce1;
			}

			// The default search text is the selection, or the word at the caret.
			string findWhat = cce1.GetSelectedTextOrWordAtCurrentIndex();

			bool matchCase = false;
			// Without the dialog, the search is case-insensitive and matches whole words only.
			bool matchWholeWord = true;
			if (useDialog)
			{


				// The dialog is seeded only when empty, so a previous search string is kept.
				if (formSearchReplace.SearchString == "") formSearchReplace.SearchString = findWhat;

				if (formSearchReplace.ShowDialog() == DialogResult.Cancel)
				{
					return;
				}

				findWhat = formSearchReplace.SearchString;
				matchCase = formSearchReplace.checkBoxMatchCase.Checked;
				matchWholeWord = formSearchReplace.checkBoxMatchWholeWord.Checked;
			}

			// If the user clicks the find all button or OK, start by removing all previous search highlighting
			cceToSearch.RemoveSearchResultsBackHighlighting();
			// Old search highlighting and the previous selection colour are cleared before any new
			// search.
			cceToSearch.RestorePreviousSelectionBackColor();
			// An empty search string only clears the results pane.
			if (findWhat.Length > 0)
			{
				// Results from every searched file are appended to this one list, in search order.
				searchResultList = new List<ScriptRunner.TextLocation>();
				cceToSearch.SearchTextAndHighlightFindings(findWhat, matchCase, matchWholeWord, ref searchResultList);

				// If needed, search for the same text in each library file
				if (searchLibraryFiles && cceToSearch.ScriptObject.FileList.Count > 1)
				{
					// Each other file the program uses is opened in the background if needed,
					// without being selected.
					foreach (string libFile in cceToSearch.ScriptObject.FileList)
					{
						if (libFile == cceToSearch.ScriptObject.Filepath) continue;
						TabPage libraryTabPage = FindCreateTab(libFile, false, out string err);
						if (err.Length > 0)
						{
							MessageBox.Show("Error " + err + " encountered reading file " + libFile);
							continue;
						}
						ControlCodeEditor cce2 = GetCodeEditorObjectFromTab(libraryTabPage);
						cce2.SearchTextAndHighlightFindings(findWhat, matchCase, matchWholeWord, ref searchResultList);
					}
				}

				// The user might have been holding down Ctrl-F between searches...
				richTextBoxSearchResults.Clear();
				// The tab header reports the total hit count across all searched files.
				tabPageSearchResults.Text = "Found " + searchResultList.Count.ToString() + " occurrences of \"" + findWhat + "\"";

				foreach (ScriptRunner.TextLocation tl in searchResultList)
				{
					// The file name is prefixed only for hits outside the current tab.
					if (tl.SourceFilepathOriginalCase != cce1.Filepath)
					{
						richTextBoxSearchResults.AppendText("File \"" + tl.SourceFilename + "\" \t");
					}
					// LineNum is zero-based, so one is added for display.
					richTextBoxSearchResults.AppendText("Line " + (tl.LineNum + 1).ToString() + "\t");
					// After AppendText, the caret sits at the end, so SelectionStart marks where
					// the context text begins. The hit is then made bold and blue at that offset
					// plus SearchResultInLineLocation; for example, with the hit at 6 and "Foo"
					// searched, characters start+6 to start+8 are marked.
					int firstCharIndex = richTextBoxSearchResults.SelectionStart;
					richTextBoxSearchResults.AppendText(tl.TextAroundSearchResult + "\n");
					richTextBoxSearchResults.SelectionStart = firstCharIndex + tl.SearchResultInLineLocation;
					richTextBoxSearchResults.SelectionLength = findWhat.Length;
					richTextBoxSearchResults.SelectionFont = fontListObject.BoldFont;
					richTextBoxSearchResults.SelectionColor = Color.Blue;
				}

				// Show the search results
				tabControlBottomWindows.SelectedTab = tabPageSearchResults;
			}
			else
			{
				// Search for 0 length strings is not supported...
				richTextBoxSearchResults.Clear();
				tabPageSearchResults.Text = "Search Results";
			}
		}


		//*****************************************************************************************
		// Get Tab Page / Open Documents
		// Find the tab page that has the filepath you entered
		//******************************************************************************************
		private TabPage? GetTabPageFromFilepath(string filepath)
		{
			// Compares the upper-cased strings, so "C:\a\Prog.mpc" matches a tab named
			// "c:\A\prog.MPC".
			for (int i = 0; i < tabControlCodeEditor.TabCount; i++)
			{
				TabPage tp = tabControlCodeEditor.TabPages[i];
				if (tp.Name.ToUpper() == filepath.ToUpper()) return (tp);
			}
			return null;
		}

		/// <summary>
		/// Like the two lookups below it, this assumes the tab's first control is its editor, as
		/// CreateTab and CreateUntitledTab arrange.
		/// </summary>
		private ControlCodeEditor? GetCodeEditorObjectFromFilepath(string filepath)
		{
			if (filepath is null) return null;
			TabPage? tp = GetTabPageFromFilepath(filepath);
			if (tp is null) return null;
			return ((ControlCodeEditor)tp.Controls[0]);
		}

		private ControlCodeEditor? GetCodeEditorObjectFromCurrentTab()
		{
			if (tabControlCodeEditor == null || tabControlCodeEditor.SelectedTab == null) { return null; }
			return ((ControlCodeEditor)tabControlCodeEditor.SelectedTab.Controls[0]);
		}

		private ControlCodeEditor? GetCodeEditorObjectFromTab(TabPage tp)
		{
			if (tp is null) return null;
			return ((ControlCodeEditor)tp.Controls[0]);
		}

		/// <summary>
		/// The file must exist on disk even if a tab for it is already open. Opens the file in an
		/// unselected tab if needed, and returns the editor's CachedText rather than its live Text.
		/// </summary>
		public string GetEditorTextFromFilepath(string filepath, out string fileErrorString )
		{
			if (!File.Exists(filepath))
			{
				fileErrorString = "File \"" + filepath + "\" does not exist";
				return "";
			}
			TabPage tp = FindCreateTab(filepath, false, out fileErrorString);
			if (fileErrorString != "") return ("");
			return GetCodeEditorObjectFromTab(tp).CachedText;

		}


		//*****************************************************************************************
		// Cause the editor to highlight the appropriate error in the program text
		//*****************************************************************************************
		private void HighlightSelectedError(int position)
		{
			// For example, a click on the third row of the pane (index 2) gives lineNum 1, which
			// is the second entry.
			int lineNum = richTextBoxAllErrorsWarnings.GetLineFromCharIndex(position) - 1;	// Why the -1?  Because the first line is not an error...
			if (lineNum >= allErrorsWarnings.Count || lineNum < 0)
			{
				return;
			}

			ErrorOrWarning? eow;

			// With warnings hidden, the pane lists errors only, so row n maps to the nth error;
			// otherwise it maps straight to the list index.
			if (checkBoxShowWarnings.Checked == false)
			{
				eow = allErrorsWarnings.GetNthError(lineNum);
			}
			else
			{
				eow = allErrorsWarnings[lineNum];
			}
			if (eow == null) { return; }
			string filepath = eow.SourceTextFilepath;
			// The TabPages string indexer looks the tab up by its Name, which is the file path.
			TabPage tabPage = tabControlCodeEditor.TabPages[filepath];
			if (tabPage is null)
			{
				MessageBox.Show("Can't find tab page named " + filepath);
				return;
			}
			tabControlCodeEditor.SelectedTab = tabPage;
			ControlCodeEditor cce = GetCodeEditorObjectFromTab(tabPage);
			// Clicks are ignored while that editor's background task is still running.
			if (cce.t is not null && cce.t.Status == TaskStatus.Running) return;
			cce.AddBackColorAndScroll(eow.SourceTextPosition, eow.TextLength, Color.LightBlue);
		}

		//*****************************************************************************************
		// Used to handle if a user clicks a highlighted answer in the search results
		//*****************************************************************************************
		private void highlightSelectedSearchResult(int position)
		{
			if (searchResultList is null) return;

			// The search pane has no header row, so row n maps directly to entry n.
			int lineNum = richTextBoxSearchResults.GetLineFromCharIndex(position);
			if (lineNum >= searchResultList.Count)
			{
				return;
			}
			string filepath = searchResultList[lineNum].SourceFilepathOriginalCase;

			TabPage tabPage = tabControlCodeEditor.TabPages[filepath];
			if (tabPage is null)
			{
				MessageBox.Show("Can't find tab page named " + filepath);
				return;
			}
			tabControlCodeEditor.SelectedTab = tabPage;
			ControlCodeEditor codeEditor = (ControlCodeEditor)tabPage.Controls[0];
			// Ignored while the tab's background task runs; otherwise the old selection colour is
			// restored, then the hit is marked and scrolled into view.
			if (codeEditor.t is not null && codeEditor.t.Status == TaskStatus.Running) return;
			codeEditor.RestorePreviousSelectionBackColor();
			codeEditor.AddBackColorAndScroll(searchResultList[lineNum].ExpandedPosition, searchResultList[lineNum].TextLength, Color.LightBlue);

		}

		//*****************************************************************
		// Go through the error warning list and fill in the "lineNumberizer"
		//*****************************************************************
		private void calculateErrorWarningLineNumbers(ControlCodeEditor cceMpcFile)
		{
			// Runs on the UI thread before the highlight task starts, so each entry has a LineNum.
			// It calls UnderlineLocation with false, where HighlightItems passes true, and looks
			// up an editor only when the file changes.
			string oldFilepath = "";
			ControlCodeEditor? cce = null;
			for (int i = 0; i < cceMpcFile.ScriptObject.RunEnvironment.ErrorWarningList.Count; i++)
			{
				ErrorOrWarning error = cceMpcFile.ScriptObject.RunEnvironment.ErrorWarningList[i];
				if (error.SourceTextFilepath != oldFilepath)
				{
					cce = GetCodeEditorObjectFromFilepath(error.SourceTextFilepath);
					oldFilepath = error.SourceTextFilepath;
				}

				error.LineNum = cce.UnderlineLocation(error.SourceTextPosition, error.TextLength, error.ErrType, false);
			}
		}


		/// <summary>
		/// Recomputes every tab's label.
		/// </summary>
		private void RefreshTabLabel()
		{
			foreach (TabPage tp in tabControlCodeEditor.TabPages)
			{
				RefreshTabLabel(tp);
			}

		}
		/// <summary>
		/// The label comes from the parsed program's file name, falling back to the editor's own
		/// path; " *" marks unsaved changes.
		/// </summary>
		private void RefreshTabLabel(TabPage tp)
		{
			ControlCodeEditor cce = GetCodeEditorObjectFromTab(tp);
			string? fileName = Path.GetFileName(cce.ScriptObject.Filepath);

			if (fileName is null)
				fileName = Path.GetFileName(cce.Filepath);

			if (cce.IsTextChanged)
				tp.Text = fileName + " *";
			else
				tp.Text = fileName;
		}

		//*************************************************************************************
		// Reread a single tab page, used after its contents have been either saved to disk or abandoned
		//*************************************************************************************
		private bool ReparseTab(TabPage tp)
		{

			// Only tabs whose name ends in .mpc, ignoring case, are parsed. Errors are appended
			// rather than replaced, so callers clear the list first. Returns true if a parse was
			// started.
			if (tp is not null && tp.Name.EndsWith(".mpc", StringComparison.OrdinalIgnoreCase))
			{
				ControlCodeEditor cce = GetCodeEditorObjectFromTab(tp);
				cce.ScriptObject.ParseProgramText(cce.Text, this);
				allErrorsWarnings.AddRange(cce.ScriptObject.RunEnvironment.ErrorWarningList);
				startThreadedHighlight(cce);

				return true;
			}
			return false;

		}

		//*************************************************************************************
		// Take the error string and show it in a errors/warning window
		//************************************************************************************
		private void ShowErrorList()
		{
			// Writes a header line, then one line per entry shown. HighlightSelectedError relies
			// on this layout when it subtracts one row for the header.
			string tabHeaderText = "Found " + allErrorsWarnings.GetNumErrors().ToString() + " error(s)";
			if (checkBoxShowWarnings.Checked)
			{
				tabHeaderText += " and " + allErrorsWarnings.GetNumWarnings().ToString() + " warning(s)";
			}
			richTextBoxAllErrorsWarnings.Text = tabHeaderText + "\n";

			foreach (ErrorOrWarning eow in allErrorsWarnings)
			{

				if (eow.ErrType == ErrorType.Warning)
				{
					if (!checkBoxShowWarnings.Checked) continue;
					richTextBoxAllErrorsWarnings.AppendText("Warning in");
				}
				else
				{
					richTextBoxAllErrorsWarnings.AppendText("Error in");
				}

				richTextBoxAllErrorsWarnings.AppendText(" file: \"" + eow.SourceFilename);
				// A file name is added as "referenced by" only when the base .mpc differs from the
				// source file, ignoring case.
				if (eow.BaseMpcFilepath is not null && eow.BaseMpcFilepath.ToUpper() != eow.SourceTextFilepath.ToUpper())
				{
					richTextBoxAllErrorsWarnings.AppendText("\", referenced by \"" + Path.GetFileName(eow.BaseMpcFilepath));
				}
				// Tabs separate the columns. LineNum is zero-based, so one is added for display.
				richTextBoxAllErrorsWarnings.AppendText("\"\tLine: " + (eow.LineNum + 1).ToString() + "\t" + eow.ErrString + "\n");

			}
			tabPageErrorList.Text = tabHeaderText;
		}

		/// <summary>
		/// Query our global error list, and then directly populate our 
		/// controls without using a template control
		/// </summary>
		private void ShowErrorsThreaded()
		{
			// Runs on a background task. It builds the pane text off the UI thread, and unlike
			// ShowErrorList it leaves out the "referenced by" part. It stops as soon as a
			// keystroke is flagged.
			string tabHeaderText = "Found " + allErrorsWarnings.GetNumErrors().ToString() + " error(s)";
			if (checkBoxShowWarnings.Checked)
			{
				tabHeaderText = tabHeaderText + " and " + allErrorsWarnings.GetNumWarnings().ToString() + " warning(s)";
			}

			warningErrorStringBuilder.Clear();
			warningErrorStringBuilder.Append(tabHeaderText + "\n");
			for (int i = 0; i < allErrorsWarnings.Count; i++)
			{
				if (KeyEventOccurred) { return; }
				ErrorOrWarning eow = allErrorsWarnings[i];

				if (eow.ErrType == ErrorType.Warning)
				{
					if (!checkBoxShowWarnings.Checked) continue;
					warningErrorStringBuilder.Append("Warning in");
				}
				else
				{
					warningErrorStringBuilder.Append("Error in");
				}

				warningErrorStringBuilder.Append(" file: \"" + eow.SourceFilename + "\"\tLine: " + (eow.LineNum + 1).ToString() + "\t" + eow.ErrString + "\n");
			}

			// Queues the update on the UI thread. The callback skips the update if a keystroke
			// arrived in the meantime, but always clears the builder.
			IAsyncResult IaR_Invoke = this.BeginInvoke(new Action(() =>
			{
				if (!KeyEventOccurred)
				{
					tabPageErrorList.Text = tabHeaderText;
					richTextBoxAllErrorsWarnings.Text = warningErrorStringBuilder.ToString();

				}
				warningErrorStringBuilder.Clear();
			}));

			// Polls every millisecond until the UI update completes, returning early on a
			// keystroke. StopParsing sets the flag before it waits on tasks, so this loop lets the
			// task end instead of waiting on a UI thread that is itself blocked.
			while (!IaR_Invoke.IsCompleted)
			{
				if (KeyEventOccurred) { return; }
				Thread.Sleep(1);
			}
		}

		//*****************************************************************
		// Tell the user when a library file opens that it might not be synched up with the base file
		//*****************************************************************
		private void ShowLibEditWarning()
		{
			// Also sets shownLibEditWarning, which suppresses the same warning raised by typing.
			MessageBox.Show("Warning: you are loading/editing a LIB file. Syntax highlighting may not show until you load the main MPC file.");
			shownLibEditWarning = true;
		}

		//*****************************************************************
		// Go through the lists of files worked with by ScriptObject and make sure that all the open library files
		// are related to the proper calling MPC file
		//*****************************************************************
		private void UpdateLibraryFiles(ControlCodeEditor cceMpcFile)
		{
			// A FileList longer than one means the program pulls in other files. Each one is
			// opened if needed and linked back to this .mpc editor through SourceCodeObject, which
			// library edits and library searches use.
			if (cceMpcFile.ScriptObject.FileList.Count > 1)
			{
				// Restored after the loop, so opening library tabs does not change which tab is
				// selected.
				TabPage originalSelection = tabControlCodeEditor.SelectedTab;
				foreach (string libFile in cceMpcFile.ScriptObject.FileList)
				{
					if (libFile == cceMpcFile.ScriptObject.Filepath) continue;
					TabPage libraryTabPage = FindCreateTab(libFile, false, out string err);
					if (err.Length > 0)
					{
						MessageBox.Show("Error " + err + " encountered reading file " + libFile);
						continue;
					}
					ControlCodeEditor cceLibrary = GetCodeEditorObjectFromTab(libraryTabPage);
					cceLibrary.SourceCodeObject = cceMpcFile;

				}
				tabControlCodeEditor.SelectedTab = originalSelection;
			}
		}

		//****************************************************************
		// Go through all existing tabs, visible or not, and stop any threads that might be there
		//****************************************************************
		private void StopParsing()
		{
			// stop the running ones
			foreach (TabPage tabPage in tabControlCodeEditor.TabPages)
			{
				// The first pass raises the stop flag only on editors whose tasks are running.
				ControlCodeEditor cce = GetCodeEditorObjectFromTab(tabPage);
				if (cce.t is not null && cce.t.Status == TaskStatus.Running)
				{
					cce.ScriptObject.RunEnvironment.StopParseFlag = true;
				}
			}


			// IMPORTANT - This triggers all stuff visible to watch for this event to not .Invalidate, or in other words stop what it's doing;
			KeyEventOccurred = true;

			// The second pass waits on the UI thread for each running task, then lowers the flag
			// so the next parse is not stopped at once.
			foreach (TabPage tabPage in tabControlCodeEditor.TabPages)
			{
				ControlCodeEditor cce = GetCodeEditorObjectFromTab(tabPage);
				cce.ScriptObject.RunEnvironment.StopParseFlag = true;

				if (cce.t is not null && cce.t.Status == TaskStatus.Running)
				{
					cce.t.Wait();
				}
				cce.ScriptObject.RunEnvironment.StopParseFlag = false;

			}
		}

		//*********************************************************************
		// Parse and update highlighting
		//********************************************************************

		private void ParseAndUpdateHighlighting(string text, ControlCodeEditor cce)
		{
			// Runs on the task started by TimerSlice, and reparses using the text captured there.
			cce.parseExistingText(text, out ParseErrorWarningList? parseErrors, this);

			// If StopParsing interrupted the parse, highlighting and error display are skipped.
			if (cce.scriptObject.RunEnvironment.StopParseFlag == false)
			{
				HighlightItems(cce);

				if (parseErrors != null)
				{
					// Entries are added under a lock on the shared list.
					lock (allErrorsWarnings)
					{
						allErrorsWarnings.AddRange(parseErrors);
					}
				}

				ShowErrorsThreaded();
			}
			// Clears the interrupt flag, and clears t so that checks on this editor see no running
			// task.
			FormCodeEditor.KeyEventOccurred = false;
			cce.t = null;

		}

		//*********************************************************************
		// Hook up the routines to setup the up the current code editor object ,
		// then spawn an async thread to run it, as we want it to run in the background
		//********************************************************************
		private void startThreadedHighlight(ControlCodeEditor cceMpcFile)
		{
			// The order matters: first link library tabs, which may create tabs on this thread,
			// then fill line numbers, and only then start the highlight task.
			if (cceMpcFile == null) return;
			if (cceMpcFile.ScriptObject == null) return;

			UpdateLibraryFiles(cceMpcFile);


			calculateErrorWarningLineNumbers(cceMpcFile);
			// The task is stored on the editor, where StopParsing, TimerSlice and the click
			// handlers check its status.
			cceMpcFile.t = Task.Factory.StartNew(() => HighlightItems(cceMpcFile));

		}




		//*************************************************************************
		// Called periodically with timer information from the main program
		//*************************************************************************
		public void TimerSlice(int millisecondsGap)
		{

			// A value of -1 means no edit is pending. Each call adds the elapsed gap, and once the
			// delay passes with an editor queued, a parse starts.
			if (millisecondsSinceLastKeystroke >= 0)
			{
				millisecondsSinceLastKeystroke += millisecondsGap;
				if (millisecondsSinceLastKeystroke > keyboardRepeatDelayMilliseconds && cceUpdatedTextToParse is not null)
				{
					allErrorsWarnings.Clear();

					cceUpdatedTextToParse.ScriptObject.RunEnvironment.StopParseFlag = false;
					// Text and editor are copied into locals on this thread, because the field is
					// cleared right after the task is started.
					string parseText = cceUpdatedTextToParse.Text;
					ControlCodeEditor localCCE = cceUpdatedTextToParse;

					cceUpdatedTextToParse.t = Task.Factory.StartNew(() => ParseAndUpdateHighlighting(parseText, localCCE));

					cceUpdatedTextToParse = null;
					millisecondsSinceLastKeystroke = -1;
					// Tooltip handling is skipped on the tick that starts a parse.
					return;
				}
			}

			bool taskInProgress;
			// Popup tips are turned off while the selected tab's background task is running.
			if (tabControlCodeEditor.TabCount > 0 && tabControlCodeEditor.SelectedTab is not null)
			{
				ControlCodeEditor cceTabCurrent = GetCodeEditorObjectFromCurrentTab();

				taskInProgress = ((cceTabCurrent.t is not null && cceTabCurrent.t.Status == TaskStatus.Running));
			}
			else
			{
				taskInProgress = false;
			}

			ControlCodeEditor.ToolTipHandler(millisecondsGap, (!taskInProgress && checkBoxEnableTooltips.Checked), allErrorsWarnings);
		}

		//******************************************************************************************
		// After the user has paused with the keyboard for a short time, update the tab label and queue
		// a call to reparse the program...
		//******************************************************************************************
		private void UpdateTabLabelAndQueueReparseThread(ControlCodeEditor cce, TabPage? parentTab, bool appendAsteriskToTabName, bool bringTabToFront)
		{
			// Called through the editor's text-changed delegate and by several menu handlers.
			if (cce == null) return;

			// Each call restarts the clock, so continuous typing keeps pushing the parse back.
			millisecondsSinceLastKeystroke = 0;
			if (appendAsteriskToTabName && parentTab is not null)
			{
				RefreshTabLabel(parentTab);
			}

			if (bringTabToFront && parentTab is not null)
			{
				tabControlCodeEditor.SelectedTab = parentTab;
			}

			// An edited library caches its text, and its owning .mpc is queued instead; for an
			// unowned library this leaves nothing queued.
			if (cce.Filepath.EndsWith(".lib", StringComparison.OrdinalIgnoreCase))
			{
				cce.CacheText();
				cce = cce.SourceCodeObject;
				// This might happen if the user loads a library file directly with the editor without any program loaded, or with the program closed after the library was left open
				if (cce is null && !shownLibEditWarning)
				{
					ShowLibEditWarning();
				}
			}

			// A null value here makes TimerSlice skip the parse.
			cceUpdatedTextToParse = cce;
		}

		private void RefreshCurrentTab(object sender, EventArgs e)
		{
			// Clears both the list and the pane, then parses the selected tab synchronously and
			// shows the result.
			richTextBoxAllErrorsWarnings.Clear();
			allErrorsWarnings.Clear();
			ReparseTab(tabControlCodeEditor.SelectedTab);
			ShowErrorList();
		}
		private void refreshAllTabsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			richTextBoxAllErrorsWarnings.Clear();
			allErrorsWarnings.Clear();
			// Parses every other tab first and the selected tab last, then restores the selection.
			TabPage originalSelection = tabControlCodeEditor.SelectedTab;
			foreach (TabPage tp in tabControlCodeEditor.TabPages)
			{
				if (tp != originalSelection) ReparseTab(tp);
			}
			ReparseTab(originalSelection);
			ShowErrorList();
			tabControlCodeEditor.SelectedTab = originalSelection;
		}
		private void richTextBoxAllErrors_KeyUp(object sender, KeyEventArgs e)
		{
			// Called on key up, so the row under the caret after arrow or page movement is the one
			// acted on.
			HighlightSelectedError(richTextBoxAllErrorsWarnings.SelectionStart);
			richTextBoxAllErrorsWarnings.Focus();
		}

		private void richTextBoxSearchResults_KeyUp(object sender, KeyEventArgs e)
		{
			highlightSelectedSearchResult(richTextBoxSearchResults.SelectionStart);
			richTextBoxSearchResults.Focus();
		}

		private void richTextBoxAllErrors_MouseDown(object sender, MouseEventArgs e)
		{
			// Converts the click point to a character index in the pane.
			HighlightSelectedError(richTextBoxAllErrorsWarnings.GetCharIndexFromPosition(e.Location));
		}

		private void richTextBoxSearchResults_MouseDown(object sender, MouseEventArgs e)
		{
			highlightSelectedSearchResult(richTextBoxSearchResults.GetCharIndexFromPosition(e.Location));
		}

		/// <summary>
		/// Together with the KeyPress handler, this makes both panes read-only while still allowing
		/// caret navigation.
		/// </summary>
		private void richTextBox_KeyDown_AcceptOnlyCursorKeys(object sender, KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.PageUp:
				case Keys.PageDown:
				case Keys.End:
				case Keys.Home:
				case Keys.Left:
				case Keys.Up:
				case Keys.Right:
				case Keys.Down:
					break;
				default:
					e.Handled = true;
					break;
			}
		}

		private void richTextBox_KeyPress_RejectAllCharacterKeys(object sender, KeyPressEventArgs e)
		{
			e.Handled = true;
		}

		private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			aboutBox.Show();
		}

		/// <summary>
		/// Closes each tab, each with its own unsaved-changes prompt.
		/// </summary>
		private void closeAllTabsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			foreach (TabPage tp in tabControlCodeEditor.TabPages)
			{
				CloseTab(tp);
			}
			richTextBoxAllErrorsWarnings.Clear();
		}
		private void closeCurrentTabToolStripMenuItem_Click(object sender, EventArgs e)
		{
			TabPage tp = tabControlCodeEditor.SelectedTab;
			if (tp is not null) CloseTab(tp);
		}
		private void closeEditorToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void findCtrlFToolStripMenuItem_Click(object sender, EventArgs e)
		{
			findReplace(true, false);
		}
		private void openToolStripMenuItem_Click(object sender, EventArgs e)
		{
			OpenFiles();
		}

		private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Save((string)null); // you want it to explicitly offer to save, null is a special case for it
		}
		private void saveAllToolStripMenuItem_Click(object sender, EventArgs e)
		{
			SaveAll();
		}
		private void saveToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// An empty path saves to the tab's current file, prompting only for an untitled tab.
			Save("");
		}
		private void toolStripButtonCloseTab_Click(object sender, EventArgs e)
		{
			TabPage tp = tabControlCodeEditor.SelectedTab;
			if (tp is not null) CloseTab(tp);
			richTextBoxAllErrorsWarnings.Clear();
		}
		private void toolStripButtonLoadFile_Click(object sender, EventArgs e)
		{
			OpenFiles();
		}

		private void toolStripButtonSave_Click(object sender, EventArgs e)
		{
			Save(""); // save the current one
		}

		private void toolStripButtonNewDocument_Click(object sender, EventArgs e)
		{
			// New tabs are always selected; the error string is always empty for a new file.
			TabPage tp = CreateUntitledTab(true, out string errString);
			tabControlCodeEditor.SelectedTab = tp;
		}

		private void FormCodeEditor_VisibleChanged(object sender, EventArgs e)
		{
			// Asks for a script folder when the form is shown and none is set.
			if (this.Visible && Preferences.ScriptFolder == "")
			{
				Preferences.ChooseScriptFolder(false);
			}
		}

		private void checkBoxShowWarnings_CheckedChanged(object sender, EventArgs e)
		{
			UpdateTabLabelAndQueueReparseThread(GetCodeEditorObjectFromCurrentTab(), tabControlCodeEditor.SelectedTab, false, false);
			// 50 + 250 = 300 is already past the delay, so the next TimerSlice call starts the
			// reparse without waiting for a keystroke.
			millisecondsSinceLastKeystroke = keyboardRepeatDelayMilliseconds + 250; // make sure the keyboard delay expires!!!!!

		}
		private void findAllInstancesOfWordToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Searches without the dialog, across the program's library files.
			findReplace(false, true);
		}

		private void contextMenuStripEditor_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			ContextMenuStrip cms = (ContextMenuStrip)sender;
			ControlCodeEditor? cce = GetCodeEditorObjectFromCurrentTab();
			if (cce is null) return;
			string keyWord = cce.GetSelectedTextOrWordAtCurrentIndex();
			// Items[0] is the "find all instances" entry; its label is updated to the word under
			// the caret.
			contextMenuStripEditor.Items[0].Text = "Find all instances of " + keyWord;
		}

		private void clearAllHighlightingToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ControlCodeEditor? cce = GetCodeEditorObjectFromCurrentTab();
			if (cce is null) return;
			cce.RemoveSearchResultsBackHighlighting();
			cce.RestorePreviousSelectionBackColor();
		}

		private void toolStripMenuItemClearHighlighting_Click(object sender, EventArgs e)
		{
			// Stops all parsing first, so no background pass repaints while formatting is being
			// removed.
			ControlCodeEditor? cce = GetCodeEditorObjectFromCurrentTab();
			if (cce is null) return;
			StopParsing();
			allErrorsWarnings.Clear();
			richTextBoxAllErrorsWarnings.Clear();
			richTextBoxSearchResults.Clear();
			cce.RemoveAllTextFormatting();
		}

		private void refreshHighlightingForThisTabOnlyToolStripMenuItem_Click(object sender, EventArgs e)
		{
			richTextBoxAllErrorsWarnings.Clear();
			allErrorsWarnings.Clear();
			TabPage? tp = tabControlCodeEditor.SelectedTab;
			if (tp is null) return;
			ControlCodeEditor cce = GetCodeEditorObjectFromTab(tp);
			// This check is case-sensitive. A non-.mpc tab is handled through its owning program.
			if (!(tp.Name.EndsWith(".mpc")))
			{
				cce = cce.SourceCodeObject;
				if (cce is null)
				{
					MessageBox.Show("This file is not a .MPC file, nor does an appropriate .MPC file appear to be open in the editor currently.  No highlighting will be shown.");
					return;
				}
			}
			// Only queues the reparse. The pane shows the just-cleared list until the background
			// update arrives.
			UpdateTabLabelAndQueueReparseThread(cce, null, false, false);
			ShowErrorList();

		}

		private void btnPageSetup_Click(object sender, EventArgs e)
		{
			// The dialog edits the document's own default page settings.
			pageSetupDialog1.PageSettings = printDocument1.DefaultPageSettings;
			pageSetupDialog1.ShowDialog();

		}

		private void btnPrintPreview_Click(object sender, EventArgs e)
		{
			printPreviewDialog1.Document = printDocument1;
			printPreviewDialog1.ShowDialog();
		}



		private void btnPrint_Click(object sender, EventArgs e)
		{
			if (printDialog1.ShowDialog() == DialogResult.OK)
			{
				printDocument1.Print();
			}
		}


		/// <summary>
		/// The character index where the next page starts printing; BeginPrint resets it to 0.
		/// </summary>
		private int checkPrint = 0;
		private void printDocument1_BeginPrint(object sender, System.Drawing.Printing.PrintEventArgs e)
		{
			checkPrint = 0;

		}

		/// <summary>
		/// Prints the selected tab page by page. For example, with 5000 characters, if page one
		/// ends at 2300, HasMorePages is set and page two resumes at 2300.
		/// </summary>
		private void printDocument1_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
		{
			ControlCodeEditor? cce = GetCodeEditorObjectFromCurrentTab();
			if (cce is null) return;
			RichTextBoxX rtb = cce.numberedTextBoxProgram.RealEditBox;

			//  Remember the last character printed.  
			checkPrint = rtb.Print(checkPrint, rtb.TextLength, e);


			// Check for more pages
			if (checkPrint < rtb.TextLength)
			{
				e.HasMorePages = true;
			}
			else
			{
				e.HasMorePages = false;
			}
		}

		private void toolStripButton1_Click(object sender, EventArgs e)
		{
			// Saves every tab in order, ignoring the results.
			TabPage tp;
			for (int i = 0; i < tabControlCodeEditor.TabPages.Count; i++)
			{

				tp = tabControlCodeEditor.TabPages[i];
				Save(tp);
			}
		}
		private void goToDefinitionToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ControlCodeEditor? cce = GetCodeEditorObjectFromCurrentTab();
			if (cce is null) return;
			HighlightInfo hi = cce.InfoAboutCurrentLocation;
			// Only macro references are followed; ExtendedInfo then holds the Macro. Its file is
			// opened and selected if needed, then scrolled to the definition.
			if (hi.highlightType == HighlightType.MacroReference)
			{
				ScriptParseAndRun.Macro currentMacro = (ScriptParseAndRun.Macro)hi.ExtendedInfo;
				TabPage tp = FindCreateTab(currentMacro.Filename, true, out string err);
				cce = GetCodeEditorObjectFromTab(tp);
				cce.ScrollToLocation(currentMacro.Location);
				return;

			}

			return;
		}

		/// <summary>
		/// Builds the form's layout and wires most event handlers; the print events are wired in
		/// the constructor instead.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormCodeEditor));
			toolStripCommonItems = new ToolStrip();
			toolStripButtonNewDocument = new ToolStripButton();
			toolStripButtonLoadFile = new ToolStripButton();
			toolStripSeparator1 = new ToolStripSeparator();
			toolStripButtonSave = new ToolStripButton();
			toolStripButtonCloseTab = new ToolStripButton();
			richTextBoxAllErrorsWarnings = new RichTextBox();
			tabControlCodeEditor = new TabControl();
			splitContainer1 = new SplitContainer();
			tabControlBottomWindows = new TabControl();
			tabPageErrorList = new TabPage();
			tabPageSearchResults = new TabPage();
			richTextBoxSearchResults = new RichTextBox();
			menuStripMain = new MenuStrip();
			fileToolStripMenuItem = new ToolStripMenuItem();
			openToolStripMenuItem = new ToolStripMenuItem();
			saveToolStripMenuItem = new ToolStripMenuItem();
			saveAsToolStripMenuItem = new ToolStripMenuItem();
			saveAllToolStripMenuItem = new ToolStripMenuItem();
			toolStripSeparator2 = new ToolStripSeparator();
			closeCurrentTabToolStripMenuItem = new ToolStripMenuItem();
			closeAllTabsToolStripMenuItem = new ToolStripMenuItem();
			toolStripSeparator3 = new ToolStripSeparator();
			closeEditorToolStripMenuItem = new ToolStripMenuItem();
			toolStripSeparator4 = new ToolStripSeparator();
			printSetupToolStripMenuItem = new ToolStripMenuItem();
			printPreviewToolStripMenuItem = new ToolStripMenuItem();
			printToolStripMenuItem = new ToolStripMenuItem();
			editToolStripMenuItem = new ToolStripMenuItem();
			refreshCurrentTabToolStripMenuItem = new ToolStripMenuItem();
			refreshAllTabsToolStripMenuItem = new ToolStripMenuItem();
			findCtrlFToolStripMenuItem = new ToolStripMenuItem();
			configureToolStripMenuItem = new ToolStripMenuItem();
			aboutToolStripMenuItem = new ToolStripMenuItem();
			checkBoxEnableTooltips = new CheckBox();
			textBoxCodeDiagnostic = new TextBox();
			checkBoxShowWarnings = new CheckBox();
			contextMenuStripEditor = new ContextMenuStrip(components);
			findAllInstancesOfWordToolStripMenuItem = new ToolStripMenuItem();
			toolStripMenuItemClearHighlighting = new ToolStripMenuItem();
			refreshHighlightingToolStripMenuItem1 = new ToolStripMenuItem();
			refreshHighlightingForThisTabOnlyToolStripMenuItem = new ToolStripMenuItem();
			goToDefinitionToolStripMenuItem = new ToolStripMenuItem();
			printPreviewDialog1 = new PrintPreviewDialog();
			pageSetupDialog1 = new PageSetupDialog();
			printDialog1 = new PrintDialog();
			printDocument1 = new System.Drawing.Printing.PrintDocument();
			toolStripCommonItems.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)splitContainer1).BeginInit();
			splitContainer1.Panel1.SuspendLayout();
			splitContainer1.Panel2.SuspendLayout();
			splitContainer1.SuspendLayout();
			tabControlBottomWindows.SuspendLayout();
			tabPageErrorList.SuspendLayout();
			tabPageSearchResults.SuspendLayout();
			menuStripMain.SuspendLayout();
			contextMenuStripEditor.SuspendLayout();
			SuspendLayout();
			// 
			// toolStripCommonItems
			// 
			toolStripCommonItems.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			toolStripCommonItems.Dock = DockStyle.None;
			toolStripCommonItems.ImageScalingSize = new System.Drawing.Size(48, 48);
			toolStripCommonItems.Items.AddRange(new ToolStripItem[] { toolStripButtonNewDocument, toolStripButtonLoadFile, toolStripSeparator1, toolStripButtonSave, toolStripButtonCloseTab });
			toolStripCommonItems.Location = new System.Drawing.Point(0, 24);
			toolStripCommonItems.Name = "toolStripCommonItems";
			toolStripCommonItems.Size = new System.Drawing.Size(226, 55);
			toolStripCommonItems.TabIndex = 0;
			toolStripCommonItems.Text = "toolStrip1";
			// 
			// toolStripButtonNewDocument
			// 
			toolStripButtonNewDocument.DisplayStyle = ToolStripItemDisplayStyle.Image;
			toolStripButtonNewDocument.Image = (System.Drawing.Image)resources.GetObject("toolStripButtonNewDocument.Image");
			toolStripButtonNewDocument.ImageTransparentColor = System.Drawing.Color.Magenta;
			toolStripButtonNewDocument.Name = "toolStripButtonNewDocument";
			toolStripButtonNewDocument.Size = new System.Drawing.Size(52, 52);
			toolStripButtonNewDocument.Text = "New document";
			toolStripButtonNewDocument.Click += toolStripButtonNewDocument_Click;
			// 
			// toolStripButtonLoadFile
			// 
			toolStripButtonLoadFile.DisplayStyle = ToolStripItemDisplayStyle.Image;
			toolStripButtonLoadFile.Image = (System.Drawing.Image)resources.GetObject("toolStripButtonLoadFile.Image");
			toolStripButtonLoadFile.ImageTransparentColor = System.Drawing.Color.Magenta;
			toolStripButtonLoadFile.Name = "toolStripButtonLoadFile";
			toolStripButtonLoadFile.Size = new System.Drawing.Size(52, 52);
			toolStripButtonLoadFile.Text = "Load file";
			toolStripButtonLoadFile.Click += toolStripButtonLoadFile_Click;
			// 
			// toolStripSeparator1
			// 
			toolStripSeparator1.Name = "toolStripSeparator1";
			toolStripSeparator1.Size = new System.Drawing.Size(6, 55);
			// 
			// toolStripButtonSave
			// 
			toolStripButtonSave.DisplayStyle = ToolStripItemDisplayStyle.Image;
			toolStripButtonSave.Image = (System.Drawing.Image)resources.GetObject("toolStripButtonSave.Image");
			toolStripButtonSave.ImageTransparentColor = System.Drawing.Color.Magenta;
			toolStripButtonSave.Name = "toolStripButtonSave";
			toolStripButtonSave.Size = new System.Drawing.Size(52, 52);
			toolStripButtonSave.Text = "Save current tab";
			toolStripButtonSave.Click += toolStripButtonSave_Click;
			// 
			// toolStripButtonCloseTab
			// 
			toolStripButtonCloseTab.DisplayStyle = ToolStripItemDisplayStyle.Image;
			toolStripButtonCloseTab.Image = (System.Drawing.Image)resources.GetObject("toolStripButtonCloseTab.Image");
			toolStripButtonCloseTab.ImageTransparentColor = System.Drawing.Color.Magenta;
			toolStripButtonCloseTab.Name = "toolStripButtonCloseTab";
			toolStripButtonCloseTab.Size = new System.Drawing.Size(52, 52);
			toolStripButtonCloseTab.Text = "CloseTab";
			toolStripButtonCloseTab.ToolTipText = "Close current tab";
			toolStripButtonCloseTab.Click += toolStripButtonCloseTab_Click;
			// 
			// richTextBoxAllErrorsWarnings
			// 
			richTextBoxAllErrorsWarnings.BackColor = SystemColors.Window;
			richTextBoxAllErrorsWarnings.Dock = DockStyle.Fill;
			richTextBoxAllErrorsWarnings.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			richTextBoxAllErrorsWarnings.Location = new System.Drawing.Point(3, 3);
			richTextBoxAllErrorsWarnings.Name = "richTextBoxAllErrorsWarnings";
			richTextBoxAllErrorsWarnings.Size = new System.Drawing.Size(767, 85);
			richTextBoxAllErrorsWarnings.TabIndex = 0;
			richTextBoxAllErrorsWarnings.Text = "";
			richTextBoxAllErrorsWarnings.WordWrap = false;
			richTextBoxAllErrorsWarnings.KeyDown += richTextBox_KeyDown_AcceptOnlyCursorKeys;
			richTextBoxAllErrorsWarnings.KeyPress += richTextBox_KeyPress_RejectAllCharacterKeys;
			richTextBoxAllErrorsWarnings.KeyUp += richTextBoxAllErrors_KeyUp;
			richTextBoxAllErrorsWarnings.MouseDown += richTextBoxAllErrors_MouseDown;
			// 
			// tabControlCodeEditor
			// 
			tabControlCodeEditor.Dock = DockStyle.Fill;
			tabControlCodeEditor.Location = new System.Drawing.Point(0, 0);
			tabControlCodeEditor.Name = "tabControlCodeEditor";
			tabControlCodeEditor.SelectedIndex = 0;
			tabControlCodeEditor.Size = new System.Drawing.Size(781, 359);
			tabControlCodeEditor.TabIndex = 2;
			// 
			// splitContainer1
			// 
			splitContainer1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			splitContainer1.Location = new System.Drawing.Point(0, 82);
			splitContainer1.Name = "splitContainer1";
			splitContainer1.Orientation = Orientation.Horizontal;
			// 
			// splitContainer1.Panel1
			// 
			splitContainer1.Panel1.Controls.Add(tabControlCodeEditor);
			// 
			// splitContainer1.Panel2
			// 
			splitContainer1.Panel2.Controls.Add(tabControlBottomWindows);
			splitContainer1.Size = new System.Drawing.Size(781, 480);
			splitContainer1.SplitterDistance = 359;
			splitContainer1.TabIndex = 3;
			// 
			// tabControlBottomWindows
			// 
			tabControlBottomWindows.Alignment = TabAlignment.Bottom;
			tabControlBottomWindows.Controls.Add(tabPageErrorList);
			tabControlBottomWindows.Controls.Add(tabPageSearchResults);
			tabControlBottomWindows.Dock = DockStyle.Fill;
			tabControlBottomWindows.Location = new System.Drawing.Point(0, 0);
			tabControlBottomWindows.Name = "tabControlBottomWindows";
			tabControlBottomWindows.SelectedIndex = 0;
			tabControlBottomWindows.Size = new System.Drawing.Size(781, 117);
			tabControlBottomWindows.TabIndex = 1;
			// 
			// tabPageErrorList
			// 
			tabPageErrorList.Controls.Add(richTextBoxAllErrorsWarnings);
			tabPageErrorList.Location = new System.Drawing.Point(4, 4);
			tabPageErrorList.Name = "tabPageErrorList";
			tabPageErrorList.Padding = new Padding(3);
			tabPageErrorList.Size = new System.Drawing.Size(773, 91);
			tabPageErrorList.TabIndex = 0;
			tabPageErrorList.Text = "Error List";
			tabPageErrorList.UseVisualStyleBackColor = true;
			// 
			// tabPageSearchResults
			// 
			tabPageSearchResults.Controls.Add(richTextBoxSearchResults);
			tabPageSearchResults.Location = new System.Drawing.Point(4, 4);
			tabPageSearchResults.Name = "tabPageSearchResults";
			tabPageSearchResults.Padding = new Padding(3);
			tabPageSearchResults.Size = new System.Drawing.Size(773, 91);
			tabPageSearchResults.TabIndex = 1;
			tabPageSearchResults.Text = "Search results";
			tabPageSearchResults.UseVisualStyleBackColor = true;
			// 
			// richTextBoxSearchResults
			// 
			richTextBoxSearchResults.Dock = DockStyle.Fill;
			richTextBoxSearchResults.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			richTextBoxSearchResults.Location = new System.Drawing.Point(3, 3);
			richTextBoxSearchResults.Name = "richTextBoxSearchResults";
			richTextBoxSearchResults.Size = new System.Drawing.Size(767, 85);
			richTextBoxSearchResults.TabIndex = 0;
			richTextBoxSearchResults.Text = "";
			richTextBoxSearchResults.KeyDown += richTextBox_KeyDown_AcceptOnlyCursorKeys;
			richTextBoxSearchResults.KeyPress += richTextBox_KeyPress_RejectAllCharacterKeys;
			richTextBoxSearchResults.KeyUp += richTextBoxSearchResults_KeyUp;
			richTextBoxSearchResults.MouseDown += richTextBoxSearchResults_MouseDown;
			// 
			// menuStripMain
			// 
			menuStripMain.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, editToolStripMenuItem, configureToolStripMenuItem, aboutToolStripMenuItem });
			menuStripMain.Location = new System.Drawing.Point(0, 0);
			menuStripMain.Name = "menuStripMain";
			menuStripMain.Size = new System.Drawing.Size(784, 24);
			menuStripMain.TabIndex = 4;
			menuStripMain.Text = "menuStrip1";
			// 
			// fileToolStripMenuItem
			// 
			fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { openToolStripMenuItem, saveToolStripMenuItem, saveAsToolStripMenuItem, saveAllToolStripMenuItem, toolStripSeparator2, closeCurrentTabToolStripMenuItem, closeAllTabsToolStripMenuItem, toolStripSeparator3, closeEditorToolStripMenuItem, toolStripSeparator4, printSetupToolStripMenuItem, printPreviewToolStripMenuItem, printToolStripMenuItem });
			fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
			fileToolStripMenuItem.Text = "File";
			// 
			// openToolStripMenuItem
			// 
			openToolStripMenuItem.Name = "openToolStripMenuItem";
			openToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
			openToolStripMenuItem.Text = "Open";
			openToolStripMenuItem.Click += openToolStripMenuItem_Click;
			// 
			// saveToolStripMenuItem
			// 
			saveToolStripMenuItem.Name = "saveToolStripMenuItem";
			saveToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
			saveToolStripMenuItem.Text = "Save";
			saveToolStripMenuItem.Click += saveToolStripMenuItem_Click;
			// 
			// saveAsToolStripMenuItem
			// 
			saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
			saveAsToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
			saveAsToolStripMenuItem.Text = "Save As";
			saveAsToolStripMenuItem.Click += saveAsToolStripMenuItem_Click;
			// 
			// saveAllToolStripMenuItem
			// 
			saveAllToolStripMenuItem.Name = "saveAllToolStripMenuItem";
			saveAllToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
			saveAllToolStripMenuItem.Text = "Save All";
			saveAllToolStripMenuItem.Click += saveAllToolStripMenuItem_Click;
			// 
			// toolStripSeparator2
			// 
			toolStripSeparator2.Name = "toolStripSeparator2";
			toolStripSeparator2.Size = new System.Drawing.Size(161, 6);
			// 
			// closeCurrentTabToolStripMenuItem
			// 
			closeCurrentTabToolStripMenuItem.Name = "closeCurrentTabToolStripMenuItem";
			closeCurrentTabToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
			closeCurrentTabToolStripMenuItem.Text = "Close current tab";
			closeCurrentTabToolStripMenuItem.Click += closeCurrentTabToolStripMenuItem_Click;
			// 
			// closeAllTabsToolStripMenuItem
			// 
			closeAllTabsToolStripMenuItem.Name = "closeAllTabsToolStripMenuItem";
			closeAllTabsToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
			closeAllTabsToolStripMenuItem.Text = "Close All tabs";
			closeAllTabsToolStripMenuItem.Click += closeAllTabsToolStripMenuItem_Click;
			// 
			// toolStripSeparator3
			// 
			toolStripSeparator3.Name = "toolStripSeparator3";
			toolStripSeparator3.Size = new System.Drawing.Size(161, 6);
			// 
			// closeEditorToolStripMenuItem
			// 
			closeEditorToolStripMenuItem.Name = "closeEditorToolStripMenuItem";
			closeEditorToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
			closeEditorToolStripMenuItem.Text = "Close editor";
			closeEditorToolStripMenuItem.Click += closeEditorToolStripMenuItem_Click;
			// 
			// toolStripSeparator4
			// 
			toolStripSeparator4.Name = "toolStripSeparator4";
			toolStripSeparator4.Size = new System.Drawing.Size(161, 6);
			// 
			// printSetupToolStripMenuItem
			// 
			printSetupToolStripMenuItem.Name = "printSetupToolStripMenuItem";
			printSetupToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
			printSetupToolStripMenuItem.Text = "Print Setup";
			printSetupToolStripMenuItem.Click += btnPageSetup_Click;
			// 
			// printPreviewToolStripMenuItem
			// 
			printPreviewToolStripMenuItem.Name = "printPreviewToolStripMenuItem";
			printPreviewToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
			printPreviewToolStripMenuItem.Text = "Print Preview";
			printPreviewToolStripMenuItem.Click += btnPrintPreview_Click;
			// 
			// printToolStripMenuItem
			// 
			printToolStripMenuItem.Name = "printToolStripMenuItem";
			printToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
			printToolStripMenuItem.Text = "Print";
			printToolStripMenuItem.Click += btnPrint_Click;
			// 
			// editToolStripMenuItem
			// 
			editToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { refreshCurrentTabToolStripMenuItem, refreshAllTabsToolStripMenuItem, findCtrlFToolStripMenuItem });
			editToolStripMenuItem.Name = "editToolStripMenuItem";
			editToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
			editToolStripMenuItem.Text = "Edit";
			// 
			// refreshCurrentTabToolStripMenuItem
			// 
			refreshCurrentTabToolStripMenuItem.Name = "refreshCurrentTabToolStripMenuItem";
			refreshCurrentTabToolStripMenuItem.Size = new System.Drawing.Size(236, 22);
			refreshCurrentTabToolStripMenuItem.Text = "Refresh current  tab";
			refreshCurrentTabToolStripMenuItem.Click += RefreshCurrentTab;
			// 
			// refreshAllTabsToolStripMenuItem
			// 
			refreshAllTabsToolStripMenuItem.Name = "refreshAllTabsToolStripMenuItem";
			refreshAllTabsToolStripMenuItem.Size = new System.Drawing.Size(236, 22);
			refreshAllTabsToolStripMenuItem.Text = "Refresh all tabs";
			refreshAllTabsToolStripMenuItem.Click += refreshAllTabsToolStripMenuItem_Click;
			// 
			// findCtrlFToolStripMenuItem
			// 
			findCtrlFToolStripMenuItem.Name = "findCtrlFToolStripMenuItem";
			findCtrlFToolStripMenuItem.Size = new System.Drawing.Size(236, 22);
			findCtrlFToolStripMenuItem.Text = "Find in current tab      (Ctrl + F)";
			findCtrlFToolStripMenuItem.Click += findCtrlFToolStripMenuItem_Click;
			// 
			// configureToolStripMenuItem
			// 
			configureToolStripMenuItem.Name = "configureToolStripMenuItem";
			configureToolStripMenuItem.Size = new System.Drawing.Size(72, 20);
			configureToolStripMenuItem.Text = "Configure";
			configureToolStripMenuItem.Click += configureToolStripMenuItem_Click;
			// 
			// aboutToolStripMenuItem
			// 
			aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
			aboutToolStripMenuItem.Size = new System.Drawing.Size(52, 20);
			aboutToolStripMenuItem.Text = "About";
			aboutToolStripMenuItem.Click += aboutToolStripMenuItem_Click;
			// 
			// checkBoxEnableTooltips
			// 
			checkBoxEnableTooltips.AutoSize = true;
			checkBoxEnableTooltips.Checked = true;
			checkBoxEnableTooltips.CheckState = CheckState.Checked;
			checkBoxEnableTooltips.Location = new System.Drawing.Point(378, 28);
			checkBoxEnableTooltips.Name = "checkBoxEnableTooltips";
			checkBoxEnableTooltips.Size = new System.Drawing.Size(286, 17);
			checkBoxEnableTooltips.TabIndex = 5;
			checkBoxEnableTooltips.Text = "Allow popup tips when mouse hovers over program text";
			checkBoxEnableTooltips.UseVisualStyleBackColor = true;
			checkBoxEnableTooltips.Visible = false;
			// 
			// textBoxCodeDiagnostic
			// 
			textBoxCodeDiagnostic.Location = new System.Drawing.Point(684, 25);
			textBoxCodeDiagnostic.Name = "textBoxCodeDiagnostic";
			textBoxCodeDiagnostic.Size = new System.Drawing.Size(100, 20);
			textBoxCodeDiagnostic.TabIndex = 6;
			// 
			// checkBoxShowWarnings
			// 
			checkBoxShowWarnings.AutoSize = true;
			checkBoxShowWarnings.Location = new System.Drawing.Point(378, 51);
			checkBoxShowWarnings.Name = "checkBoxShowWarnings";
			checkBoxShowWarnings.Size = new System.Drawing.Size(182, 17);
			checkBoxShowWarnings.TabIndex = 7;
			checkBoxShowWarnings.Text = "Show warnings (as well as errors)";
			checkBoxShowWarnings.UseVisualStyleBackColor = true;
			checkBoxShowWarnings.CheckedChanged += checkBoxShowWarnings_CheckedChanged;
			// 
			// contextMenuStripEditor
			// 
			contextMenuStripEditor.Items.AddRange(new ToolStripItem[] { findAllInstancesOfWordToolStripMenuItem, toolStripMenuItemClearHighlighting, refreshHighlightingToolStripMenuItem1, refreshHighlightingForThisTabOnlyToolStripMenuItem, goToDefinitionToolStripMenuItem });
			contextMenuStripEditor.Name = "contextMenuStripEditor";
			contextMenuStripEditor.Size = new System.Drawing.Size(268, 114);
			contextMenuStripEditor.Opening += contextMenuStripEditor_Opening;
			// 
			// findAllInstancesOfWordToolStripMenuItem
			// 
			findAllInstancesOfWordToolStripMenuItem.Name = "findAllInstancesOfWordToolStripMenuItem";
			findAllInstancesOfWordToolStripMenuItem.Size = new System.Drawing.Size(267, 22);
			findAllInstancesOfWordToolStripMenuItem.Text = "Find all instances of word";
			findAllInstancesOfWordToolStripMenuItem.Click += findAllInstancesOfWordToolStripMenuItem_Click;
			// 
			// toolStripMenuItemClearHighlighting
			// 
			toolStripMenuItemClearHighlighting.Name = "toolStripMenuItemClearHighlighting";
			toolStripMenuItemClearHighlighting.Size = new System.Drawing.Size(267, 22);
			toolStripMenuItemClearHighlighting.Text = "Clear highlighting";
			toolStripMenuItemClearHighlighting.Click += toolStripMenuItemClearHighlighting_Click;
			// 
			// refreshHighlightingToolStripMenuItem1
			// 
			refreshHighlightingToolStripMenuItem1.Name = "refreshHighlightingToolStripMenuItem1";
			refreshHighlightingToolStripMenuItem1.Size = new System.Drawing.Size(267, 22);
			refreshHighlightingToolStripMenuItem1.Text = "Refresh highlighting for all tabs";
			refreshHighlightingToolStripMenuItem1.Click += refreshAllTabsToolStripMenuItem_Click;
			// 
			// refreshHighlightingForThisTabOnlyToolStripMenuItem
			// 
			refreshHighlightingForThisTabOnlyToolStripMenuItem.Name = "refreshHighlightingForThisTabOnlyToolStripMenuItem";
			refreshHighlightingForThisTabOnlyToolStripMenuItem.Size = new System.Drawing.Size(267, 22);
			refreshHighlightingForThisTabOnlyToolStripMenuItem.Text = "Refresh highlighting for this tab only";
			refreshHighlightingForThisTabOnlyToolStripMenuItem.Click += refreshHighlightingForThisTabOnlyToolStripMenuItem_Click;
			// 
			// goToDefinitionToolStripMenuItem
			// 
			goToDefinitionToolStripMenuItem.Name = "goToDefinitionToolStripMenuItem";
			goToDefinitionToolStripMenuItem.Size = new System.Drawing.Size(267, 22);
			goToDefinitionToolStripMenuItem.Text = "Go to definition";
			goToDefinitionToolStripMenuItem.Click += goToDefinitionToolStripMenuItem_Click;
			// 
			// printPreviewDialog1
			// 
			printPreviewDialog1.AutoScrollMargin = new System.Drawing.Size(0, 0);
			printPreviewDialog1.AutoScrollMinSize = new System.Drawing.Size(0, 0);
			printPreviewDialog1.ClientSize = new System.Drawing.Size(400, 300);
			printPreviewDialog1.Enabled = true;
			printPreviewDialog1.Icon = (System.Drawing.Icon)resources.GetObject("printPreviewDialog1.Icon");
			printPreviewDialog1.Name = "printPreviewDialog1";
			printPreviewDialog1.Visible = false;
			// 
			// printDialog1
			// 
			printDialog1.UseEXDialog = true;
			// 
			// FormCodeEditor
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = SystemColors.Control;
			ClientSize = new System.Drawing.Size(784, 562);
			Controls.Add(checkBoxShowWarnings);
			Controls.Add(textBoxCodeDiagnostic);
			Controls.Add(checkBoxEnableTooltips);
			Controls.Add(splitContainer1);
			Controls.Add(menuStripMain);
			Controls.Add(toolStripCommonItems);
			MainMenuStrip = menuStripMain;
			Name = "FormCodeEditor";
			Text = "Med-Edit";
			FormClosing += FormCodeEditor_FormClosing;
			VisibleChanged += FormCodeEditor_VisibleChanged;
			toolStripCommonItems.ResumeLayout(false);
			toolStripCommonItems.PerformLayout();
			splitContainer1.Panel1.ResumeLayout(false);
			splitContainer1.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)splitContainer1).EndInit();
			splitContainer1.ResumeLayout(false);
			tabControlBottomWindows.ResumeLayout(false);
			tabPageErrorList.ResumeLayout(false);
			tabPageSearchResults.ResumeLayout(false);
			menuStripMain.ResumeLayout(false);
			menuStripMain.PerformLayout();
			contextMenuStripEditor.ResumeLayout(false);
			ResumeLayout(false);
			PerformLayout();
		}

		/// <summary>
		/// Holds the designer components that Dispose releases.
		/// </summary>
		private System.ComponentModel.IContainer? components;
		private ToolStrip toolStripCommonItems;
		private ToolStripButton toolStripButtonLoadFile;
		private ToolStripSeparator toolStripSeparator1;
		private RichTextBox richTextBoxAllErrorsWarnings;
		private TabControl tabControlCodeEditor;
		private SplitContainer splitContainer1;
		private TabControl tabControlBottomWindows;
		private TabPage tabPageErrorList;
		private TabPage tabPageSearchResults;
		private ToolStripButton toolStripButtonSave;
		private MenuStrip menuStripMain;
		private ToolStripMenuItem fileToolStripMenuItem;
		private ToolStripMenuItem openToolStripMenuItem;
		private ToolStripMenuItem saveToolStripMenuItem;
		private ToolStripMenuItem saveAsToolStripMenuItem;
		private ToolStripMenuItem saveAllToolStripMenuItem;
		private ToolStripSeparator toolStripSeparator2;
		private ToolStripMenuItem closeCurrentTabToolStripMenuItem;
		private ToolStripMenuItem closeAllTabsToolStripMenuItem;
		private ToolStripButton toolStripButtonCloseTab;
		private ToolStripButton toolStripButtonNewDocument;
		private CheckBox checkBoxEnableTooltips;
		private TextBox textBoxCodeDiagnostic;
		private RichTextBox richTextBoxSearchResults;
		private ToolStripMenuItem editToolStripMenuItem;
		private ToolStripMenuItem refreshCurrentTabToolStripMenuItem;
		private ToolStripSeparator toolStripSeparator3;
		private ToolStripMenuItem closeEditorToolStripMenuItem;
		private ToolStripMenuItem configureToolStripMenuItem;
		private ToolStripMenuItem findCtrlFToolStripMenuItem;
		private ToolStripMenuItem aboutToolStripMenuItem;
		private CheckBox checkBoxShowWarnings;
		private ContextMenuStrip contextMenuStripEditor;
		private ToolStripMenuItem findAllInstancesOfWordToolStripMenuItem;
		private ToolStripMenuItem toolStripMenuItemClearHighlighting;
		private ToolStripMenuItem refreshHighlightingToolStripMenuItem1;
		private ToolStripMenuItem refreshHighlightingForThisTabOnlyToolStripMenuItem;
		private ToolStripSeparator toolStripSeparator4;
		private ToolStripMenuItem printSetupToolStripMenuItem;
		private ToolStripMenuItem printPreviewToolStripMenuItem;
		private ToolStripMenuItem printToolStripMenuItem;
		private PrintPreviewDialog printPreviewDialog1;
		private PageSetupDialog pageSetupDialog1;
		private PrintDialog printDialog1;
		private System.Drawing.Printing.PrintDocument printDocument1;
		private ToolStripMenuItem goToDefinitionToolStripMenuItem;
		private ToolStripMenuItem refreshAllTabsToolStripMenuItem;
	}
}
