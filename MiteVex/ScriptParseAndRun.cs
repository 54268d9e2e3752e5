/*
 * Turns the text of a state-machine script into a ProgramTree held in ProgramTreeRef, and reports
 * errors, warnings and hover highlights to RunEnvironment as it goes. ParseProgramFile or
 * ParseProgramText loads ProgText and calls Parse. Parse first runs ExpandLibraryMacros to splice
 * library files and macro bodies into ProgText, then ParsePreamble for constants, arrays, lists,
 * aliases and other setup keywords, then loops over state sets, states, input statements and their
 * output commands, and finally hands the tree to CheckCode. The parsing helpers share the cursor i
 * into ProgText, together with LineNum and iFirstNonSpaceCharInLine: they advance i when they
 * match and mostly restore it when they fail. Arithmetic and boolean expressions are built by
 * CompileUnaryExpression together with precedence climbing in CompileWithPrecedence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MiteVex {
	/// <summary>
	/// Recursive-descent parser whose cursor and parse state all live in fields, so one parse must
	/// finish before another starts on the same instance. Nested calls, such as
	/// ParseStatementOutputCommands recursing for IF branches, all move the same cursor.
	/// </summary>
	class ScriptParseAndRun : ScriptRunner {

		/// <summary>
		/// Folder used to resolve LIBRARY file names. ParseProgramFile sets it from the script
		/// path, or from Preferences.ScriptFolder when the path is a bare file name.
		/// ParseProgramText derives it from Filepath when that is non-empty.
		/// </summary>
		string scriptFolder = "";
		/// <summary>
		/// Scratch buffer shared by ParseString and ParseQuotedString; each clears it on entry, so
		/// its content only holds until the next call to either.
		/// </summary>
		StringBuilder tmpStr = new StringBuilder();
		/// <summary>
		/// Shared by every Skip, Match and Parse helper: they read ProgText at this position and
		/// advance past what they accept, so callers save it before a trial parse they may need to
		/// undo.
		/// </summary>
		public int i;  //index within Prog_Text at current character
		/// <summary>
		/// Advanced by the skip helpers each time they pass a newline. Parse sets it to zero after
		/// macro expansion, and the transition code compares it before and after skipping to detect
		/// a statement starting on the same line.
		/// </summary>
		public int LineNum; //current line index

		/// <summary>
		/// Full path of the main script. It becomes FileList entry zero and names the whole-text
		/// span registered with TextReferences. It is kept between calls, so ParseProgramText
		/// reuses the folder of the last loaded file.
		/// </summary>
		public string Filepath;
		/// <summary>
		/// Holds a macro body together with the file and position where the body began, taken from
		/// TextReferences when the macro is defined, so that inserted copies can be mapped back to
		/// their source.
		/// </summary>
		public class Macro { public string Macrotext; public string Filename; public int Location; //location where macrotext was found
			public Macro( string text, string file, int loc ) { Macrotext = text;  Filename = file; Location = loc; } }
		/// <summary>
		/// Macro bodies by name, filled and read only during ExpandLibraryMacros. It uses the
		/// default comparer, but definition names and reference names both pass through
		/// upper-casing unless CaseSensitiveVariables is on, so the two still match.
		/// </summary>
		Dictionary<string, Macro> macroList;

		/// <summary>
		/// Usage-counting dictionary that also remembers where each key was defined, so Parse can
		/// point an unused-constant warning at the definition.
		/// </summary>
		class DictionaryWithTextReferences<K, V> : DictionaryWithUsageCount<K, V> {
			Dictionary<K,TextLocation> textLocDictionary = new Dictionary<K, TextLocation>();
			public DictionaryWithTextReferences( IEqualityComparer<K> sc ) : base( sc ) { }
			/// <summary>
			/// A key already present in the location table is refused: it returns false and changes
			/// neither table, so a duplicate keeps the first value and location. Otherwise the
			/// location is stored first and the base Add decides the result.
			/// </summary>
			public bool Add( K key, V value, TextLocation texloc ) { if (textLocDictionary.ContainsKey( key )) { return false; }  textLocDictionary.Add( key, texloc );  return Add( key, value ); }
			/// <summary>
			/// Returns null for a key the base dictionary does not hold, instead of throwing.
			/// </summary>
			public TextLocation GetDefinitionLocation( K key ) { if (ContainsKey( key )) { return textLocDictionary[key]; } else { return null; } }
		}
		/// <summary>
		/// Constants written as ^NAME = number in the preamble. CompileUnaryExpression substitutes
		/// their values, and Parse warns about any constant whose usage count is zero at the end.
		/// </summary>
		DictionaryWithTextReferences<string, decimal> constList;

		/// <summary>
		/// Resets per-parse state. Both entry points call it before Parse, because the preamble and
		/// expression code add to these collections and would otherwise keep definitions from an
		/// earlier parse.
		/// </summary>
		void InitVars() {
			ProgramTreeRef = new ProgramTree();
			constList = new DictionaryWithTextReferences<string, decimal>( Env.GetStringCompMethod() );
			macroList = new Dictionary<string, Macro>();
			iFirstNonSpaceCharInLine = 0;
			RunEnvironment.ResetVars();
		}

		/// <summary>
		/// Reused buffer for the hover text of an input designation; it is cleared before each '#'
		/// input is described.
		/// </summary>
		StringBuilder highlightDescription = new StringBuilder();
		/// <summary>
		/// startHighlightLocation marks where the current construct began and is the start of most
		/// error ranges. endLastCommand marks where the previous command ended and is passed to
		/// ProgramTreeRef as the start of the next state, state set or statement.
		/// </summary>
		int startHighlightLocation, endLastCommand;
		/// <summary>
		/// Index of the first non-blank character of the line the cursor most recently entered,
		/// kept up to date by SkipSpacesCommentsAndNewLines. The state and state set checks compare
		/// it with a header's position to tell whether the header stands alone on its line.
		/// </summary>
		int iFirstNonSpaceCharInLine;

		void AppendError( string err ) { RunEnvironment.AppendError( i, err ); }
		void AppendError( int i1, int i2, string err ) { RunEnvironment.AppendError( i1, i2, err ); }

		/// <summary>
		/// Resolves the path, reads the file, registers it and parses it. A path or read failure
		/// shows a message box, records an error at position zero and returns false without
		/// parsing.
		/// </summary>
		public bool ParseProgramFile( string filepath, MiteVex.Code_Editor.FormCodeEditor fce ) {
			try {
				scriptFolder = Path.GetDirectoryName( filepath );
				// For example, "task.mpc" has an empty directory part, so it is looked up as
				// Preferences.ScriptFolder combined with "task.mpc"; a path that includes a folder
				// is used as given.
				if (scriptFolder == "") { scriptFolder = Preferences.ScriptFolder;   Filepath = Path.Combine( scriptFolder, filepath ); } else { Filepath = filepath; }
			} catch (Exception e) {
				string msg = "Error: \"" + e.Message + "\" parsing file path \"" + Filepath + "\"";
				MessageBox.Show( msg, "Error" );
				RunEnvironment.AppendError( 0, msg );
				return false;
			}
			InitVars();
			try {
				// Changes the current directory of the whole process, not just of this parse.
				Directory.SetCurrentDirectory( scriptFolder ); //don't ask me why this is necessary for reading file with directory
				// Line ends are normalized to '\n' because SkipToNextLine, SeekNextInstruction and
				// ParseUntil look only for '\n'; a lone '\r' is still skipped as blank.
				ProgText = File.ReadAllText( Filepath ).Replace( "\r\n", "\n" );
				// FileList restarts with the main file at index zero; ExpandLibraryMacros keeps
				// that entry and drops the rest before adding library files.
				FileList.Clear();
				FileList.Add( Filepath );
			} catch (Exception e) {
				string msg = "Error: \"" + e.Message + "\" encountered while attempting to reading script file \"" + Filepath + "\"";
				MessageBox.Show( msg, "Error" );
				RunEnvironment.AppendError( 0, msg );
				return false;
			}
			// Maps every character of the loaded text to Filepath. ExpandLibraryMacros adds
			// further spans for inserted text, so error positions can be turned back into file
			// locations.
			RunEnvironment.TextReferences.Add( 0, ProgText.Length, Filepath );
			return Parse( fce );
		}


		/// <summary>
		/// Parses text supplied by the caller instead of reading a file, with IsParsing set for the
		/// duration. The finally block clears the flag even when Parse throws.
		/// </summary>
		public bool ParseProgramText( string text, MiteVex.Code_Editor.FormCodeEditor fce ) {
			InitVars();
			// Library names resolve relative to the folder of Filepath as last set; with an empty
			// Filepath the previous scriptFolder stays in use.
			if (Filepath != "") { scriptFolder = Path.GetDirectoryName( Filepath ); }
			ProgText = text;
			RunEnvironment.TextReferences.Add( 0, ProgText.Length, Filepath );
			try {
				RunEnvironment.IsParsing = true;
				return Parse( fce );
			} finally {
				RunEnvironment.IsParsing = false;
			}
		}

		/// <summary>
		/// Parses the statements before the first state set keyword, one per iteration, and adds
		/// preamble commands to ProgramTreeRef. Each error is reported and the rest of its line
		/// skipped, so one bad line does not end the preamble. Returns false only when the stop
		/// flag is raised, and true at end of text or after rewinding to the state set keyword.
		/// </summary>
		public bool ParsePreamble() {
			while (true) {
				if (RunEnvironment.StopParseFlag) { return false; }
				// Lets the UI process messages, which is how a stop request can set StopParseFlag
				// while a long parse runs.
				Application.DoEvents();
				endLastCommand = i;
				SkipSpacesCommentsAndNewLines();
				if (i >= ProgText.Length) { return true; }
				char c = ProgText[i];
				Keyword keyword = Keyword.None;
				startHighlightLocation = i;
				RunEnvironment.ErrorWarningList.LastNonErrorLocation = i;
				// A constant definition: '^', a name, '=', and a number with an optional time
				// suffix.
				if (c == '^') {
					i++;
					decimal constValue;
					// The name may contain spaces, which are dropped with a warning; e.g. "^MAX
					// RATE = 5" defines MAXRATE.
					if (ParseIdentifierLongWithSpaces( out string constName ) == false) { AppendError( startHighlightLocation, i, "'^' must be followed by constant name" ); SkipToNextLine(); continue; }
					if (Preferences.Get( Preferences.PreferenceBoolean.CaseSensitiveVariables ) == false) { constName = constName.ToUpper(); }
					int iend = i;
					TextLocation constLoc = RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startHighlightLocation, iend );
					// A two-character range around the end of the name, where a missing '=' or
					// value is reported.
					TextLocation errLoc = RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iend - 1, iend + 1 );
					if (MatchSkipSpaces( "=" ) == false) {
						RunEnvironment.AppendError( errLoc, "Constant \"^" + constName + "\" not followed by '='." );
						// Even an invalid definition is highlighted, so hovering over the name
						// explains that it has no value.
						RunEnvironment.highlightList.Add( constLoc, HighlightType.Constant, "\"" + constName + "\" is a constant with unknown value" );
						SkipToNextLine(); continue;
					}
					// ParseNumber also applies a time suffix, so "^WAIT = 2\"" stores two seconds
					// converted to ticks.
					if (ParseNumber( out constValue ) == false) {
						RunEnvironment.AppendError( errLoc, "Constant \"^" + constName + "\" lacks valid number to assign to it." );
						RunEnvironment.highlightList.Add( constLoc, HighlightType.Constant, "\"" + constName + "\" is a constant with unknown value" );
						SkipToNextLine(); continue;
					}
					RunEnvironment.highlightList.Add( constLoc, HighlightType.Constant, "\"" + constName + "\" is a constant, value = " + constValue.ToString() );
					// On a duplicate the highlight is still added, but constList keeps the first
					// value.
					if (constList.Add( constName, constValue, constLoc ) == false) { RunEnvironment.AppendError( constLoc, "Constant \"^" + constName + "\" was already defined earlier in program." ); }
				} else if (c == '%') {
					i++;
					// The reference text stays in ProgText, and ExpandLibraryMacros placed its
					// expansion right after it. Here the cursor only moves past the closing '%',
					// and the inserted text is parsed next.
					ParseUntil( '%', out string macroRef, true );
				} else if (MatchAny( KeyNameDictionary, out keyword )) {
					// The state set keyword is highlighted later, when Parse reads it again, so it
					// is left out here to avoid a second highlight.
					if (keyword != Keyword.StateSet) {
						// LIST in the preamble gets the preamble description and is handled in the
						// same case as ListPreamble.
						if (keyword == Keyword.ListCommand) { keyword = Keyword.ListPreamble; }
						RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startHighlightLocation, i ), HighlightType.Keyword, KeyNameDictionary[keyword].ToUpper() + " " + KeyDescriptionSyntaxDictionary[keyword] );
					}
					List<Expr> expList = new List<Expr>();
					switch (keyword) {
						case Keyword.StateSet:
							break;

						case Keyword.DefineMacro:
							// The definition was already recorded by ExpandLibraryMacros, so the
							// body is only passed over up to its closing brace.
							ParseUntil( '}', out string macroDef, true );
							break;

						case Keyword.Diskcolumns:
							// DISKCOLUMNS = n is stored as a Dim-keyword preamble command with the
							// single numeric argument n.
							if (MatchSkipSpaces( "=" ) == false || ParsePositiveInt( out int diskColumns, false ) == false) { AppendError( startHighlightLocation, i, "syntax error in DISKCOLUMNS statement" ); SkipToNextLine(); continue; }
							ProgramTreeRef.AddPreambleCommand( new Command( Keyword.Dim, new Expr( (decimal)diskColumns, null ), RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startHighlightLocation, i ) ) );
							break;

						case Keyword.Library:
							SkipSpacesCommentsAndNewLines();
							// The library text was already inserted right after its name by
							// ExpandLibraryMacros, so only the name is consumed here and the
							// following iterations parse the inserted text.
							ParseLibraryName( out string libName );
							break;

						// DIM NAME = n creates an array of n + 1 zeros, indices 0 to n; e.g. DIM A
						// = 5 gives six elements.
						case Keyword.Dim:
							SkipSpacesCommentsAndNewLines();
							int dimStart = i;
							if (ParseIdentifier( out string arrName ) == false) { AppendError( startHighlightLocation, i, "failed to find identifier in DIM statement" ); SkipToNextLine(); continue; }
							if (MatchSkipSpaces( "=" ) == false) { AppendError( dimStart, i, "DIM statement requires \"=\" symbol after array name" ); SkipToNextLine(); continue; }
							if (ParsePositiveInt( out int arrSize, false ) == false) { AppendError( dimStart, i, "DIM statement requires positive integer size parameter" ); SkipToNextLine(); continue; }
							arrSize++;
							// The list is first sized with null entries, then each slot gets its
							// own VarValueDecimal, so no two elements share an object.
							List<VarValueDecimal> arrValues = new List<VarValueDecimal>( new VarValueDecimal[arrSize] );
							for (int r = 0; r < arrValues.Count; r++) { arrValues[r] = new VarValueDecimal( 0.0M ); }
							// Array names are upper-cased whatever the CaseSensitiveVariables
							// setting.
							arrName = arrName.ToUpper();
							// A duplicate name is reported, but the command is still added below.
							if (RunEnvironment.ArrayDict.Add( arrName, arrValues ) == false) { AppendError( dimStart, i, "Array \"" + arrName + "\" was already defined earlier" ); }
							expList.Add( new Expr( arrName, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( dimStart, i ) ) );
							expList.Add( new Expr( arrSize, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( dimStart, i ) ) );
							ProgramTreeRef.AddPreambleCommand( new Command( Keyword.Dim, expList, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startHighlightLocation, i ) ) );
							break;

						// LIST NAME = v1, v2, ... needs at least one value. A comma with no number
						// after it records 0 and an error, so "LIST B = 1, , 3" gives B = [1, 0,
						// 3] with one error.
						case Keyword.ListCommand:
						case Keyword.ListPreamble:
							List<VarValueDecimal> listValues = new List<VarValueDecimal>();
							SkipSpacesCommentsAndNewLines();
							int listStart = i;
							if (ParseIdentifier( out string listName ) == false || MatchSkipSpaces( "=" ) == false) { AppendError( startHighlightLocation, i, "LIST keyword must be followed by identifier and =" ); SkipToNextLine(); continue; }
							int listValuesStart = i;
							if (ParseNumber( out decimal listVal ) == false) { AppendError( listStart, i, "LIST statement must have at least one value assigned" ); SkipToNextLine(); continue; }
							listValues.Add( new VarValueDecimal( listVal ) );
							while (true) {
								int commaStart = i;
								if (MatchSkipSpaces( "," ) == false) { break; }
								if (ParseNumber( out listVal ) == false) {
									AppendError( commaStart, i, "LIST statement comma is not followed by value" );
									listValues.Add( new VarValueDecimal( 0.0M ) );
								} else {
									listValues.Add( new VarValueDecimal( listVal ) );
								}
							}
							listName = listName.ToUpper();
							// As with DIM, a duplicate is reported but the command still carries
							// all parsed values.
							if (RunEnvironment.ArrayDict.Add( listName, listValues ) == false) { AppendError( listStart, listValuesStart, "List \"" + listName + "\" was already defined earlier" ); }
							ProgramTreeRef.AddPreambleCommand( new Command( Keyword.ListPreamble, listName, listValues, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startHighlightLocation, i ) ) );
							break;

						case Keyword.VarAlias:
							int aliasStart = i;
							// The alias text is everything before '=' on the same line,
							// upper-cased unless CaseSensitiveVariables is on. Without an '=' on
							// that line the statement is abandoned.
							if (ParseUntil( '=', out string aliasText, false ) == false) {
								SkipToNextLine();
								AppendError( startHighlightLocation, i, "VAR_ALIAS statement is lacking assignment operator \"=\"" );
								continue;
							}
							// Commas and apostrophes in alias text are reported only when
							// AllowEnhancedCode is off; the alias is recorded either way.
							if (aliasText.Contains( "," ) && Preferences.Get( Preferences.PreferenceBoolean.AllowEnhancedCode ) == false) { AppendError( startHighlightLocation, i, "VAR_ALIAS text contains a comma. TRANS does not allow this." ); }
							if (aliasText.Contains( "'" ) && Preferences.Get( Preferences.PreferenceBoolean.AllowEnhancedCode ) == false) { AppendError( startHighlightLocation, i, "VAR_ALIAS text contains an apostrophe. TRANS does not allow this." ); }
							int aliasVarStart = i;
							if (CompileLValue( out Expr aliasVar ) == false) {
								// The cursor goes back to just after the keyword before the line
								// is skipped, so the rest of the line is discarded from there.
								i = aliasStart;
								AppendError( aliasStart, aliasVarStart, "VAR_ALIAS statement lacks valid variable after =. Perhaps variable name is missing, or is an array that has not yet been defined using DIM or LIST." );
								SkipToNextLine();
								continue;
							}
							// An alias for an array element is evaluated once with CheckCodeFlag
							// set, so problems with its subscript are reported now. Any exception
							// message becomes an error instead of stopping the parse.
							if (aliasVar.IsArray()) {
								try {
									RunEnvironment.CheckCodeFlag = true;
									aliasVar.EvalExpr( RunEnvironment );
									RunEnvironment.CheckCodeFlag = false;
								} catch (Exception e) {
									RunEnvironment.AppendError( startHighlightLocation, i, e.Message );
								}
							}
							ProgramTreeRef.AddPreambleCommand( new Command( keyword, aliasText, aliasVar, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startHighlightLocation, i ) ) );
							break;

						default:
							// Remaining keywords are sorted by type. Preamble keywords are parsed
							// against their syntax string, and command keywords are reported as
							// out of place; other types are consumed with no action.
							KeyType keyType = KeyDescriptionSyntaxDictionary.GetType( keyword );
							switch (keyType) {
								case KeyType.Preamble:
									if (ParseExpressionList( KeyNameDictionary[keyword], KeyDescriptionSyntaxDictionary.GetSyntaxString( keyword ), ref expList )) {
										ProgramTreeRef.AddPreambleCommand( new Command( keyword, expList, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startHighlightLocation, i ) ) );
									}
									break;
								case KeyType.Command:
								case KeyType.ExtendedCommand:
									AppendError( startHighlightLocation, i, "Keyword \"" + KeyNameDictionary[keyword] + "\" is not allowed in preamble statements." );
									break;
							}
							break;
					}
				} else {
					// Recovery: SeekNextInstruction consumes text up to the next newline, ':' or
					// ';'. It returns the skipped text for the message, which shows newlines as
					// spaces.
					SeekNextInstruction( out string unrecognized );
					unrecognized = unrecognized.Replace( '\n', ' ' );
					AppendError( startHighlightLocation, i, "Unrecognized code in preamble: \"" + unrecognized + "\"" );
				}
				// The state set keyword ends the preamble.
				if (keyword == Keyword.StateSet) { break; }
			}
			// Rewinds to the start of the state set keyword, so Parse's main loop reads it again
			// and records the state set.
			i = startHighlightLocation;
			return true;
		}

		/// <summary>
		/// Lookahead for a state header, used to detect an empty state. Returns "S" plus a positive
		/// number, or "_" plus a name when AllowEnhancedCode is on. Otherwise it returns null with
		/// the cursor back on the character it tried; blanks and comments before that character
		/// stay consumed.
		/// </summary>
		string ParseStateName() {
			if (MatchSkipSpaces( "s" )) {
				int iold = i - 1;
				int stateIndx;
				if (ParseInt( out stateIndx )) {
					if (stateIndx <= 0) { i = iold; return null; }										//cannot have S0 or S-1 name, these are reserved
					return "S" + stateIndx.ToString();
				} else {
					i = iold;
					return null;
				}
			} else if (Preferences.Get( Preferences.PreferenceBoolean.AllowEnhancedCode ) && MatchSkipSpaces( "_" )) {
				int iold = i - 1;
				string stateName;
				if (ParseIdentifierLong( out stateName )) {
					return "_" + stateName;
				} else {
					i = iold;
					return null;
				}
			} else { return null; }
		}

		/// <summary>
		/// Runs a full parse: macro expansion, the preamble, then one input statement per loop
		/// iteration, each possibly preceded by state set and state headers, and finally the
		/// end-of-text checks. Returns true only when the error text is empty, so warnings alone do
		/// not fail it.
		/// </summary>
		bool Parse( MiteVex.Code_Editor.FormCodeEditor fce ) {
			string err;
			i = 0;
			endLastCommand = 0;
			startHighlightLocation = 0;
			LineNum = 1;
			// Expansion rewrites ProgText, so the cursor and line count are reset afterwards, and
			// all later parsing runs on the expanded text.
			ExpandLibraryMacros( fce );
			i = 0;
			LineNum = 0;
			if (ParsePreamble() == false) { return false; }
			RunEnvironment.ErrorWarningList.LastNonErrorLocation = i;

			// Counts state set headers, starting at 1, and supplies the name for a header without
			// a number; if the first header lacks one, it is named "unknown 2".
			int reservedTimeSetNum = 1;

			endLastCommand = i;
			// Each iteration parses, in order, an optional state set header, an optional state
			// header, one input statement with its inputs, the colon, and the output commands up
			// to the transition.
			while (i < ProgText.Length) {
				if (RunEnvironment.StopParseFlag) { return false; }
				Application.DoEvents();
				// Also passes over %NAME% references, whose expanded text follows them.
				SkipSpacesCommentsNewLinesAndMacroNames();
				startHighlightLocation = i;

				// The highlight runs from the end of the last command, so it covers any blank
				// lines and comments before the header.
				if (MatchSkipSpaces( KeyNameDictionary[Keyword.StateSet] )) {
					int startOfStateHeader = iFirstNonSpaceCharInLine;
					RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( endLastCommand, i ), HighlightType.StateSetName, "State set definition" );
					reservedTimeSetNum += 1;  int stateSetIndx;
					if (ParseInt( out stateSetIndx )) {
						ProgramTreeRef.AddStateSet( stateSetIndx.ToString(), RunEnvironment.TextReferences.GetTextLocation( endLastCommand ), RunEnvironment.TextReferences.GetTextLocation( i - KeyNameDictionary[Keyword.StateSet].Length ) );
						// The header must start at the first non-blank character of its line.
						if (startHighlightLocation != iFirstNonSpaceCharInLine) { RunEnvironment.AppendError( startHighlightLocation, i, "STATE SET declaration S.S." + stateSetIndx.ToString() + " is not on a line by itself. Although MedEdit can interpret this, TRANS may give a cryptic error." ); }
						if (MatchSkipSpaces( "," ) == false) { RunEnvironment.AppendError( startHighlightLocation, i, "Need comma after state set declaration" ); }
						SkipSpacesCommentsAndNewLines();
						// If the first non-blank position is unchanged after skipping, the next
						// token is still on the header's line, which is reported the same way.
						if (iFirstNonSpaceCharInLine == startOfStateHeader) { RunEnvironment.AppendError( startHighlightLocation, i, "STATE SET declaration S.S." + stateSetIndx.ToString() + " is not on a line by itself. Although MedEdit can interpret this, TRANS may give a cryptic error." ); }
					} else {
						AppendError( endLastCommand, i, "S.S. should be followed by state set number." );
						ProgramTreeRef.AddStateSet( "unknown " + reservedTimeSetNum.ToString(), RunEnvironment.TextReferences.GetTextLocation( endLastCommand ), RunEnvironment.TextReferences.GetTextLocation( i - KeyNameDictionary[Keyword.StateSet].Length ) );
					}
					SkipSpacesCommentsNewLinesAndMacroNames();
				}

				startHighlightLocation = i;
				// A state header is 'S' and a number followed by a comma. iold is the position of
				// the 'S', because MatchSkipSpaces consumed exactly one character.
				if (MatchSkipSpaces( "s" )) {
					int iold = i - 1;
					RunEnvironment.ErrorWarningList.LastNonErrorLocation = iold;
					int stateIndx;
					if (ParseInt( out stateIndx )) {
						int iOld2 = i, startOfStateHeader = iFirstNonSpaceCharInLine;
						if ((MatchSkipSpaces( "," ) == false)) { RunEnvironment.AppendError( iold, iOld2, "Need comma after state name" ); }
						// A number out of range is reported, but the state is still added below
						// under that number.
						if (stateIndx <= 0) { AppendError( iold, iOld2, "State number cannot be zero or negative" ); }
						if (iold != iFirstNonSpaceCharInLine) { RunEnvironment.AppendError( iold, i, "STATE declaration S" + stateIndx.ToString() + " is not on a line by itself. Although MedEdit can interpret this, TRANS may give a cryptic error." ); }
						// The highlight stops one character before the cursor, which leaves out
						// the comma when one was matched.
						RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startHighlightLocation, i - 1 ), HighlightType.StateName, "Beginning of state S" + stateIndx.ToString() );
						// When AddState rejects the state, it returns its own message in err.
						if (ProgramTreeRef.AddState( "S" + stateIndx.ToString(), RunEnvironment.TextReferences.GetTextLocation( endLastCommand ), RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iold, i ), out err ) == false) { AppendError( startHighlightLocation, i, err ); }
						SkipSpacesCommentsAndNewLines();
						if (iFirstNonSpaceCharInLine == startOfStateHeader) { RunEnvironment.AppendError( startHighlightLocation, i, "STATE declaration S" + stateIndx.ToString() + " is not on a line by itself. Although MedEdit can interpret this, TRANS may give a cryptic error." ); }
						SkipSpacesCommentsNewLinesAndMacroNames();
					} else {
						// No number follows the 'S', so the cursor goes back to it and the text is
						// parsed as the start of an input expression.
						i = iold;
					}
				} else if (Preferences.Get( Preferences.PreferenceBoolean.AllowEnhancedCode ) && MatchSkipSpaces( "_" )) {
					int iold = i - 1;
					if (ParseIdentifierLong( out string stateName )) {
						RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startHighlightLocation, i ), HighlightType.StateName, "Beginning of state _" + stateName );
						if (ProgramTreeRef.AddState( stateName, RunEnvironment.TextReferences.GetTextLocation( endLastCommand ), RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iold, i ), out err ) == false) { AppendError( startHighlightLocation, i, err ); }
						SkipSpacesCommentsNewLinesAndMacroNames();
					} else {
						i = iold;
					}
				}

				// Start of the input part, used to rewind on an empty state and to locate the
				// statement.
				int iold3 = i;
				int sinIndex = 0;
				List<Expr> outCommands = new List<Expr>();
				List<InputType> sinput = new List<InputType>();
				List<Expr> sinDat = new List<Expr>();

				// A second state header right here means the previous state had no statements. The
				// loop restarts at that header, so it is parsed as a new state.
				if (ParseStateName() != null) {
					AppendError( iold3, i, "Previous state appears to be empty." ); i = iold3; continue;
				}

				// Parses inputs of the form "count #X" joined by '!'. Each input adds its count,
				// kind and argument to three lists that stay index-aligned.
				do {

					Expr ct;
					if (RunEnvironment.StopParseFlag) { return false; }
					bool dummyExpr = false;
					if (MatchSkipSpaces( "%" )) { i++; ParseUntil( "%", out string dummy ); }
					// On a bad count, a placeholder of 10 keeps parsing going. dummyExpr then
					// stops the shorthand below from treating a following ':' as a time input.
					if (CompileArithmeticExpression( out ct, out err, true ) == false) { ct = new Expr( 10M, null ); dummyExpr = true; }
					SkipSpacesCommentsAndNewLines();
					InputType intype = InputType.None;
					startHighlightLocation = i;
					if (MatchSkipSpaces( "#" )) {
						// A '#' at the very end of the text ends the input loop.
						if (i >= ProgText.Length) { break; }
						char inputChar = ProgText[i]; i++;
						inputChar = char.ToUpper( inputChar );
						sinIndex += 1;
						highlightDescription.Clear();
						switch (inputChar) {
							case 'T': intype = InputType.Ticks; highlightDescription.Append( "Respond after specified time in ticks" ); break;
							case 'R': intype = InputType.Response; highlightDescription.Append( "Respond to a hardware input" ); break;
							case 'Z': intype = InputType.ZPulse; highlightDescription.Append( "Respond to Z pulse" ); break;
							case 'K': intype = InputType.KPulse; highlightDescription.Append( "Respond to K pulse" ); break;
							// Backs up onto the 'S' so the whole word START is matched,
							// case-insensitively; e.g. "#start" is accepted and "#SX" is reported.
							case 'S':
								i--;
								if (MatchWithoutSpaces( "START" )) { intype = InputType.Start; highlightDescription.Append( "Input condition that is met when START command is issued" ); } else { AppendError( startHighlightLocation, i, "Unrecognized input type" ); }
								break;
							default:
								intype = InputType.None; AppendError( startHighlightLocation, i, "Unrecognized input type" ); break;
						}
						if (intype != InputType.None) { RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startHighlightLocation, i ), HighlightType.Input, highlightDescription.ToString() ); }
					} else {
						SkipSpacesCommentsAndNewLines();
						//for people who cant get used to transform.exe's rigid syntax rules, and want to be intuitive, let's support missing #T.  But mainly for support of renamed inputs
						if (dummyExpr == false && (MatchWithoutSpacesWithoutConsume( ":" ) || MatchWithoutSpacesWithoutConsume( "!" ))) {
							sinIndex += 1;
							intype = InputType.Ticks;
							goto MatchSomething;
						}
						// With no '#' and the text exhausted, the loop stops without an error.
						if (i >= ProgText.Length) { break; }
						intype = InputType.None;
						AppendError( startHighlightLocation, i, "Expected an input designation here (e.g. #R, #Z, #K, or time designation) followed by a colon.  Are you missing a pound \"#\" symbol?  This error may also indicate that previous line is malformed." );
					}

				MatchSomething:
					if (intype != InputType.None) {
						RunEnvironment.ErrorWarningList.LastNonErrorLocation = i;
						Expr ctt = null;
						// Response, Z and K inputs take a numeric argument, such as the input
						// number after #R; time and START inputs get -1 in that slot.
						if ((intype == InputType.Response || intype == InputType.ZPulse || intype == InputType.KPulse)) {
							if (CompileArithmeticExpression( out ctt, out err, true ) == false) { AppendError( startHighlightLocation, i, "Input statement " + InputDictionary[intype] + " lacks numerical argument: " + err ); }
						}
						if (ctt == null) { ctt = new Expr( -1.0, null ); }
						// Only recognized inputs are added, so a bad '#' designation leaves no
						// entry in the lists.
						sinput.Add( intype );
						sinDat.Add( ct );
						outCommands.Add( ctt );
					}
					SkipSpacesCommentsAndNewLines();
				} while (MatchWithoutSpaces( "!" ));

				// With at least one input the statement is added. With none, an error is reported
				// and an empty statement is still added, so the output commands that follow have a
				// statement to belong to.
				if (sinput.Count > 0) { if (ProgramTreeRef.AddStatement( sinDat, sinput, outCommands, RunEnvironment.TextReferences.GetTextLocation( endLastCommand ), RunEnvironment.TextReferences.GetTextLocation( iold3 ), out err ) == false) { AppendError( endLastCommand, i, err ); } } else {
					// At end of text the error range is pulled back onto the last character.
					int j = i; if (i == ProgText.Length) { j--; }
					if (j >= 0) {
						AppendError( iold3, j, "Input statement(s) expected, e.g. #K, #R, #T, #Z, but none were found.  Either you omitted an input, or previous line ended unintentionally with --->" );
						if (ProgramTreeRef.AddStatement( null, null, null, RunEnvironment.TextReferences.GetTextLocation( endLastCommand ), RunEnvironment.TextReferences.GetTextLocation( iold3 ), out err ) == false) { AppendError( endLastCommand, i, err ); }
					}
				}
				if (i >= ProgText.Length) { endLastCommand = i; break; }

				RunEnvironment.ErrorWarningList.LastNonErrorLocation = i;
				// The colon is required only when inputs were found.
				if ((sinput.Count > 0) && (MatchSkipSpaces( ":" ) == false)) { AppendError( RunEnvironment.ErrorWarningList.LastNonErrorLocation, i, "Missing colon after input and before statements" ); }
				if (i >= ProgText.Length) { endLastCommand = i; break; }
				endLastCommand = i;
				RunEnvironment.ErrorWarningList.LastNonErrorLocation = i;
				// On failure, recovery skips to the next instruction boundary.
				if (ParseStatementOutputCommands( 0, false ) == false) { SeekNextInstruction( out string dummy ); }
				// Refreshed here as well, so the next state or statement is located from the end
				// of these output commands.
				endLastCommand = i; //must be outside of ParseStatement, which is sometimes called recursively
			}
			// After the last statement: close the state set, record the variable names, run
			// CheckCode, and warn about unused constants.
			ProgramTreeRef.FinishStateSet( RunEnvironment.TextReferences.GetTextLocation( i ) );
			List<string> varList = new List<string>();
			// The names in VarDict are stored as a _VarList preamble command at position zero.
			foreach (KeyValuePair<string, decimal> kvp in RunEnvironment.VarDict) {
				if (RunEnvironment.StopParseFlag) { return false; }
				varList.Add( kvp.Key );
			}
			ProgramTreeRef.AddPreambleCommand( new Command( Keyword._VarList, varList, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( 0, 0 ) ) );
			ProgramTreeRef.CheckCode( RunEnvironment );
			// A constant whose usage count is zero gets a warning placed at its definition.
			foreach (KeyValuePair<string, decimal> kvp in constList) { if (constList.GetUsageCount( kvp.Key ) == 0) { RunEnvironment.AppendWarning( constList.GetDefinitionLocation( kvp.Key ), "Constant ^" + kvp.Key + " is defined but never used" ); } }
			// Success depends only on the error text; warnings do not affect it.
			return (RunEnvironment.ErrorWarningList.Err.Length == 0);
		}

		/// <summary>
		/// Consumes text through the next '\n', counts the line and returns true. At end of text
		/// without a newline, it leaves the cursor at the end and returns false without counting.
		/// </summary>
		bool SkipToNextLine() { while (true) { if (i >= ProgText.Length) { return false; } if (ProgText[i] == '\n') { break; } i++; } i++; LineNum++; RunEnvironment.ErrorWarningList.LastNonErrorLocation = i; return true; }
		/// <summary>
		/// Same as the cursor version, but works on a caller-supplied index and line counter, so
		/// comment skipping can run on any position variable.
		/// </summary>
		bool SkipToNextLine( ref int index, ref int lineNum ) { while (true) { if (index >= ProgText.Length) { return false; }  if (ProgText[index] == '\n') { break; } index++; } index++; lineNum++; RunEnvironment.ErrorWarningList.LastNonErrorLocation = index;  return true; }
		/// <summary>
		/// Skips only spaces and tabs and counts them. It leaves LastNonErrorLocation untouched, so
		/// an error range can still start before the spaces. Returns false at end of text.
		/// </summary>
		bool SkipSpacesWithoutResettingErrorLocation( out int spacesFound ) {
			spacesFound = 0;
			while (true) {
				if (i >= ProgText.Length) { return false; }
				switch (ProgText[i]) {
					case '\t': i++; spacesFound++; break;
					case ' ': i++; spacesFound++; break;
					default: return true;
				}
			}
		}

		/// <summary>
		/// Skips blanks, comments and whole %NAME% references in a loop until something else is
		/// reached. A reference's text stays in ProgText ahead of its expansion, so skipping it
		/// puts the cursor on the inserted text. With no closing '%', the cursor returns to just
		/// after the opening '%'.
		/// </summary>
		bool SkipSpacesCommentsNewLinesAndMacroNames() {
			bool spacesSkipped = true;
			while (spacesSkipped) {
				spacesSkipped = SkipSpacesCommentsAndNewLines();
				if (MatchSkipSpaces( "%" )) {
					int istart = i; i++;
					if (ParseUntil( "%", out string ident ) == false) { i = istart; return spacesSkipped; }
					continue;
				}
				break;
			}
			return spacesSkipped;
		}
		bool SkipSpacesCommentsAndNewLines() { return SkipSpacesCommentsAndNewLines( true ); }
		/// <summary>
		/// Searches to the end of the text on the shared cursor and line count.
		/// </summary>
		bool SkipSpacesCommentsAndNewLines( bool appendCommentsToSyntaxHighlightList ) { return SkipSpacesCommentsAndNewLines( ref i, ref LineNum, ProgText.Length, appendCommentsToSyntaxHighlightList ); }
		/// <summary>
		/// Skips spaces, tabs, carriage returns, newlines and '\' comments running to the end of
		/// the line, optionally recording each comment as a highlight span. Returns true when it
		/// stops on another character, and false when it reaches lastIndexToSearch or starts at or
		/// past the end of the text.
		/// </summary>
		bool SkipSpacesCommentsAndNewLines( ref int indexCurrent, ref int lineNum, int lastIndexToSearch, bool appendCommentsToSyntaxHighlightList ) {
			bool anyFound = true;
			bool lineStart = false;
			if (indexCurrent >= ProgText.Length) { return false; }
			// Position zero counts as the start of a line.
			if (indexCurrent == 0) { lineStart = true; }
			while (true) {
				// While lineStart holds, each position passed is recorded, so when the loop stops
				// this holds the first non-blank character of the line; spaces do not clear the
				// flag.
				if (lineStart) { iFirstNonSpaceCharInLine = indexCurrent; }
				if (indexCurrent >= lastIndexToSearch) { anyFound = false; break; }
				char c = ProgText[indexCurrent];
				switch (c) {
					case ' ': indexCurrent++; break;
					case '\n': indexCurrent++; lineNum++; lineStart = true; break;
					case '\\':
						if (appendCommentsToSyntaxHighlightList) { RunEnvironment.highlightList.StartNewComment( indexCurrent ); }
						// A comment ends its line, so the next line counts as a fresh line start;
						// a comment at end of text clears the flag instead.
						lineStart = SkipToNextLine( ref indexCurrent, ref lineNum );
						if (appendCommentsToSyntaxHighlightList) { RunEnvironment.highlightList.FinishNewComment( indexCurrent, RunEnvironment.TextReferences ); }
						break;
					case '\r': indexCurrent++; break;
					case '\t': indexCurrent++; break;
					default: goto EndIt;
				}
			}
		EndIt:
			RunEnvironment.ErrorWarningList.LastNonErrorLocation = indexCurrent;
			return anyFound;
		}
		/// <summary>
		/// Skips only spaces and tabs from the given index; returns false if it reaches the end of
		/// the text.
		/// </summary>
		bool SkipSpaces( ref int indexToStart ) {
			int lastIndexToSearch = ProgText.Length;
			bool anyFound = true;
			while (true) {
				if (indexToStart >= lastIndexToSearch) { anyFound = false; break; }
				char c = ProgText[indexToStart];
				switch (c) {
					case '\t': indexToStart++; break;
					case ' ': indexToStart++; break;
					default: goto EndIt;
				}
			}
		EndIt:
			RunEnvironment.ErrorWarningList.LastNonErrorLocation = indexToStart;
			return anyFound;
		}

		/// <summary>
		/// Error recovery: moves the cursor to the first character that is in searchChars, and
		/// consumes it if asked. When no such character follows, the cursor stays where it started.
		/// E.g. with '[' and '\n' in the set, "A ? [" stops at the '['.
		/// </summary>
		bool FindAny( char[] searchChars, bool consumeFoundChar ) {
			int iold = i;
			while (i < ProgText.Length) {
				for (int k = 0; k < searchChars.Length; k++) { if (ProgText[i] == searchChars[k]) { if (consumeFoundChar) { i++; } return true; } }
				i++;
			}
			i = iold; return false;
		}

		/// <summary>
		/// Reads an unsigned run of digits after skipping blanks; zero is accepted. On a '.', it
		/// either stops before it (ignorePeriods) or fails and restores the cursor: "12.5" gives 12
		/// with the cursor on the '.', or fails. A first character that is not a digit also fails.
		/// </summary>
		bool ParsePositiveInt( out int n, bool ignorePeriods ) {
			SkipSpacesCommentsAndNewLines();
			if (i >= ProgText.Length) { n = 0; return false; }
			int iold = i;
			// n starts at 1, so the multiplication below yields the first digit.
			n = 1;
			if (char.IsDigit( ProgText[i] ) == false) { i = iold; return false; }
			n = n * (ProgText[i] - '0');
			while (true) {
				i++; if (i >= ProgText.Length) { return true; }
				if (ProgText[i] == '.') { if (ignorePeriods) { return true; } else { i = iold; return false; } }
				if (char.IsDigit( ProgText[i] ) == false) { return true; }
				n = n * 10;
				n = n + (ProgText[i] - '0');
			}
		}
		/// <summary>
		/// Like ParsePositiveInt, but accepts a leading '-' and always fails on a '.', restoring
		/// the cursor; e.g. "7.5" fails with the cursor back on the 7.
		/// </summary>
		bool ParseInt( out int n ) {
			SkipSpacesCommentsAndNewLines();
			if (i >= ProgText.Length) { n = 0; return false; }
			int iold = i;
			if (ProgText[i] == '-') { n = -1; i++; if (i >= ProgText.Length) { i = iold; return false; } } else { n = 1; }
			if (char.IsDigit( ProgText[i] ) == false) { i = iold; return false; }
			n = n * (ProgText[i] - '0');
			while (true) {
				i++; if (i >= ProgText.Length) { return true; }
				if (ProgText[i] == '.') { i = iold; return false; }
				if (char.IsDigit( ProgText[i] ) == false) { return true; }
				n = n * 10;
				n = n + (ProgText[i] - '0');
			}
		}

		/// <summary>
		/// Reads a plain number and converts a time suffix to ticks: '"' means seconds and an
		/// apostrophe means minutes. With a tick period of 10 ms, 2" becomes 2 × 1000 / 10 = 200,
		/// and 1' becomes 60000 / 10 = 6000. The suffix must follow the digits directly.
		/// </summary>
		bool ParseNumber( out decimal n ) {
			if(ParsePlainNumber( out n ) == false) { return false; }
			if(MatchWithoutSpaces("\"")) { n = n * 1000.0M / (decimal)Preferences.TTL_TickPeriodMilliseconds; } else if(MatchWithoutSpaces("'")) { n = n * 60000.0M / (decimal)Preferences.TTL_TickPeriodMilliseconds; }
			return true;
		}

		/// <summary>
		/// Reads digits with an optional fraction, and a number may begin with '.', as in ".5". For
		/// "3.25", the integer loop builds 3, then the fraction loop adds 2 × 0.1 and 5 × 0.01. A
		/// first character that is neither a digit nor '.' fails with the cursor restored.
		/// </summary>
		bool ParsePlainNumber( out decimal n ) {
			n = 0.0M;
			SkipSpacesCommentsAndNewLines();
			if (i >= ProgText.Length) { return false; }
			int iold = i;
			int sign;
			if (ProgText[i] == '-') { sign = -1; i++; if (i >= ProgText.Length) { i = iold; return false; } } else { sign = +1; }
			char c = ProgText[i];
			if ((char.IsDigit( c ) == false) && c != '.') { i = iold; return false; }
			if (c != '.') { n = c - '0'; } else { goto DecimalFound; }
			while (true) {
				i++; if (i >= ProgText.Length) { return true; }
				c = ProgText[i];
				if (c == '.') { break; }
				if (char.IsDigit( c ) == false) { return true; }
				n = n * 10.0M;  n = n + (c - '0');
			}
		DecimalFound:
			decimal divisor = 0.1M;
			while (true) {
				i++; if (i >= ProgText.Length) { goto EndDecimal; }
				c = ProgText[i];
				if (char.IsDigit( c ) == false) { goto EndDecimal; }
				n = n + ((c - '0') * divisor);
				divisor /= 10.0M;
			}
		EndDecimal:
			n = sign * n;
			return true;
		}
		/// <summary>
		/// Reads an identifier followed by ".lib" matched case-insensitively, with blanks allowed
		/// before the extension; e.g. "Base .LIB" gives "Base.LIB". On failure the cursor returns
		/// to the start.
		/// </summary>
		bool ParseLibraryName( out string libName ) {
			int iold = i;
			if (ParseIdentifierLong( out libName )) {
				int nameEnd = i;
				if (MatchSkipSpaces( ".lib" )) {
					// The file name keeps its case as written, for case-sensitive file systems.
					libName = ProgText.Substring( iold, nameEnd - iold ) + ProgText.Substring( i - 4, 4 );
					return true;
				} else { i = iold; return false; }
			} else { i = iold; return false; }
		}

		//special function, can return empty identifier
		bool ParseString( out string ident ) {
			// Reads bare text up to ',', ';', '=', a line end or the end of the text, without
			// consuming the stop character. In enhanced mode a leading double quote switches to
			// ParseQuotedString. Returns false when nothing was read, as for the empty text in
			// "SHOW 1, , X".
			tmpStr.Clear();
			if (i >= ProgText.Length) { ident = ""; return false; }
			SkipSpacesCommentsAndNewLines(); if (i >= ProgText.Length) { ident = ""; return false; }
			if (Preferences.Get( Preferences.PreferenceBoolean.AllowEnhancedCode ) && ProgText[i] == '"') { return ParseQuotedString( out ident ); }
			while (true) {
				if (i >= ProgText.Length) { ident = tmpStr.ToString(); return ident.Length > 0; }
				char c = ProgText[i];
				switch (c) {
					case ',': case ';': case '=': case '\r': case '\n': ident = tmpStr.ToString(); return ident.Length > 0;
					default: break;
				}
				tmpStr.Append( c ); i++;
			}
		}
		/// <summary>
		/// After the closing delimiter, the escapes \n, \t, \r and \' are replaced, so 'A\tB'
		/// yields A, a tab, then B. Text that runs to the end of ProgText without a closing
		/// delimiter is returned as collected, with no replacement. Empty quotes return false.
		/// </summary>
		bool ParseQuotedString( out string ident ) {
			tmpStr.Clear();
			if (i >= ProgText.Length) { ident = ""; return false; }
			SkipSpacesCommentsAndNewLines(); if (i >= ProgText.Length) { ident = ""; return false; }
			// Quoted strings use an apostrophe or a double quote as the delimiter, and end at the
			// same character that opened them.
			char quote = ProgText[i];
			if (quote == '\'' || quote == '"') { i++; } else { ident = ""; return false; }
			while (true) {
				if (i >= ProgText.Length) { ident = tmpStr.ToString(); return ident.Length > 0; }
				char c = ProgText[i];
				if (c == quote) { i++;
						tmpStr.Replace( "\\n", Environment.NewLine ); tmpStr.Replace( "\\t", "\t" ); tmpStr.Replace( "\\r", "\r" ); tmpStr.Replace( "\\'", "'" ); ident = tmpStr.ToString(); return ident.Length > 0;
				}
				tmpStr.Append( c ); i++;
			}
		}
		/// <summary>
		/// Reads a letter followed by letters, digits and underscores, without skipping blanks
		/// first, and upper-cases it unless CaseSensitiveVariables is on. A first character that is
		/// not a letter fails with the cursor unmoved.
		/// </summary>
		bool ParseIdentifierLong( out string ident ) {
			ident = "";
			if (i >= ProgText.Length) { return false; }
			if (char.IsLetter( ProgText[i] ) == false) { return false; }
			ident = ident + ProgText[i].ToString(); i++;
			while (true) { if (i >= ProgText.Length) { break; } char c = ProgText[i]; if ((char.IsLetterOrDigit( c ) == false) && (c != '_')) { break; } ident = ident + c.ToString(); i++; }
			if (Preferences.Get( Preferences.PreferenceBoolean.CaseSensitiveVariables ) == false) { ident = ident.ToUpper(); }
			return true;
		}
		/// <summary>
		/// Like ParseIdentifierLong, but allows spaces and tabs before and between the characters.
		/// They are dropped from the name and trigger a warning over the whole spelled range; e.g.
		/// "^MAX RATE" gives MAXRATE with one space counted. Blanks after the last character are
		/// consumed but not counted.
		/// </summary>
		bool ParseIdentifierLongWithSpaces( out string ident ) {
			int iold = i;
			int spaceCt = 0;
			ident = "";
			if (i >= ProgText.Length) { return false; }
			if (SkipSpacesWithoutResettingErrorLocation( out int addedSpaceCt ) == false) { return false; }
			if (char.IsLetter( ProgText[i] ) == false) { return false; }
			ident = ident + ProgText[i].ToString(); i++; spaceCt += addedSpaceCt;
			while (true) { if (i >= ProgText.Length) { break; }  if (SkipSpacesWithoutResettingErrorLocation( out addedSpaceCt ) == false) { break; } char c = ProgText[i]; if ((char.IsLetterOrDigit( c ) == false) && (c != '_')) { break; } ident = ident + c.ToString(); i++; spaceCt += addedSpaceCt; }
			if (Preferences.Get( Preferences.PreferenceBoolean.CaseSensitiveVariables ) == false) { ident = ident.ToUpper(); }
			if (spaceCt > 0) { RunEnvironment.AppendWarning( iold, iold + spaceCt + ident.Length, "Constant \"^" + ident + "\" appears to have been spelled with extraneous spaces.  Although allowable (indeed spaces are ignored when code is run), search/replace might not work correctly in editor." ); }
			return true;
		}
		/// <summary>
		/// Accepts any identifier kind except state set names.
		/// </summary>
		protected bool ParseIdentifier( out string ident ) { return ParseIdentifier( out ident, false ) != IdentifierType.None; }
		/// <summary>
		/// Reads an identifier, classifies it and adds a highlight. Keyword texts longer than one
		/// letter are rejected, special variable names return SpecialVars, "S.S." with a number
		/// returns StateSetName when allowStateSetName is set, and anything else is a normal name.
		/// Without AllowEnhancedCode, a name longer than one letter is reported but still returned.
		/// </summary>
		IdentifierType ParseIdentifier( out string ident, bool allowStateSetName ) {
			int initialIndx = i;
			if (ParseIdentifierLong( out ident ) == false) { return IdentifierType.None; }
			int startIndx = i - ident.Length;
			// Compares the lower-cased name with the keyword texts in KeyNameDictionary;
			// one-letter names skip this check.
			if (ident.Length > 1 && KeyNameDictionary.ContainsValue( ident.ToLower() )) { AppendError( startIndx, i, "Command keyword \"" + ident + "\" was found in a location where a variable was expected" ); return IdentifierType.None; }
			if (SpecialVarsReverseDictionary.ContainsKey( ident )) {
				RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startIndx, i ), HighlightType.SpecialVar, SpecialVarsDictionary.GetDescription( SpecialVarsReverseDictionary[ident] ) );
				return IdentifierType.SpecialVars;
			}
			if (ident.Length == 1 && char.ToUpper( ident[0] ) == 'S') {
				int specialStateSetIndx;
				// Right after a lone S, ".S." must follow with no blanks, as in "S.S.2". When
				// state set names are not allowed here, this returns None.
				if (MatchWithoutSpaces( ".S." )) {
					specialStateSetIndx = -1;
					int jstart = i;
					if (allowStateSetName == false) { return IdentifierType.None; }
					if (ParseInt( out specialStateSetIndx )) {
						if (specialStateSetIndx < 0) { AppendError( jstart, i, "State set number can't be negative" ); return IdentifierType.None; }
						ident = "S.S." + specialStateSetIndx.ToString();
						RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startIndx, i ), HighlightType.Variable, "Variable \"" + ident.ToUpper() + "\"" );
						return IdentifierType.StateSetName;
					} else { AppendError( startIndx, i, "State set special identifier must be followed by a state set number" ); return IdentifierType.None; }
				}
				if (int.TryParse( ident.Substring( 1 ), out _ )) {
					AppendError( startIndx, i, "Arithmetic expression cannot be a state name" );
					i = initialIndx;
					return IdentifierType.None;
				}
			}
			if (Preferences.Get( Preferences.PreferenceBoolean.AllowEnhancedCode ) == false && ident.Length > 1) { AppendError( startIndx, i, "Unrecognized text \"" + ident + "\".  A variable name A-Z was expected here." ); }
			RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startIndx, i ), HighlightType.Variable, "Variable \"" + ident.ToUpper() + "\"" );
			return IdentifierType.NormalAlphaNumericString;
		}
		/// <summary>
		/// Compares s with the text at the cursor case-insensitively, without skipping blanks or
		/// moving the cursor; e.g. "start" matches "START". If the text runs out first, it is no
		/// match.
		/// </summary>
		bool MatchWithoutSpacesWithoutConsume( string s ) {
			int localStartI = i;
			int sind = 0;
			if (s.Length == 0) { return false; }  //empty string does not match
			while (sind < s.Length) {
				if (localStartI >= ProgText.Length) { return false; }
				if (char.ToUpper( ProgText[localStartI] ) != char.ToUpper( s[sind] )) { return false; } else { sind++; }
				localStartI++;
			}
			return true;
		}
		/// <summary>
		/// Consumes exactly s.Length characters on a match.
		/// </summary>
		bool MatchWithoutSpaces( string s ) { if (MatchWithoutSpacesWithoutConsume( s )) { i = i + s.Length; return true; } else { return false; } }
		/// <summary>
		/// Skips blanks and comments first, then matches at the new position; the skip stays even
		/// when the match fails.
		/// </summary>
		bool MatchSkipSpaces( string s ) { SkipSpacesCommentsAndNewLines(); if (i >= ProgText.Length) { return false; } return MatchWithoutSpaces( s ); }

		/// <summary>
		/// Pre-pass over the whole text before parsing. After each LIBRARY NAME.lib, the library
		/// text is inserted right after the name; each DEFINEMACRO body is recorded; and each
		/// reference to a defined %NAME% gets its body inserted after the closing '%'. Insertion
		/// happens ahead of the cursor, so the scan continues into the inserted text, and libraries
		/// can define and reference macros themselves. Returns false when a LIBRARY or DEFINEMACRO
		/// error was recorded.
		/// </summary>
		bool ExpandLibraryMacros( MiteVex.Code_Editor.FormCodeEditor fce ) {
			bool found = false;
			i = 0; RunEnvironment.ErrorWarningList.LastNonErrorLocation = i; LineNum = 0;
			macroList.Clear();
			// Keeps the main file at index zero and drops library entries left from an earlier
			// run.
			if (FileList.Count > 1) { FileList.RemoveRange( 1, FileList.Count - 1 ); }
			while (i < ProgText.Length) {
				if (RunEnvironment.StopParseFlag) { return false; }
				Application.DoEvents();
				SkipSpacesCommentsAndNewLines( false );
				int istart = i;
				// Matched case-insensitively and only where the skip stopped, so LIBRARY must
				// start a token.
				if (MatchWithoutSpaces( "library" )) {
					SkipSpacesCommentsAndNewLines( false ); int j = i;
					string libfilepath;
					if (ParseLibraryName( out libfilepath ) == false) {
						// Reports a range of at least one character, even when no name text was
						// read.
						int len = Math.Max( libfilepath.Length, 1 ); RunEnvironment.AppendError( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( j, i + len ), "LIBRARY keyword must be followed by library filename ending in \".LIB\"" ); found = true;
					} else {
						string libtext = "";
						try {
							libfilepath = Path.Combine( scriptFolder, libfilepath );
							// With an editor form, the library text is taken from it, and a
							// reported error skips the insertion. Otherwise the file is read from
							// disk, wrapped in newlines so it starts and ends on lines of its own,
							// and its CRLF pairs are turned into '\n'.
							if (fce != null) {
								string errString = "";
								libtext = fce.GetEditorTextFromFilepath( libfilepath, out errString );
								if ( errString.Length > 0) {
									RunEnvironment.AppendError( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( j, i ), "Error: \"" + errString + "\" while attempting to read library file \"" + libfilepath + "\"" ); found = true;  goto ContinueLoop;
								}
								FileList.Add( libfilepath );
							} else {
								libtext = "\n" + File.ReadAllText( libfilepath ) + "\n";
								libtext = libtext.Replace( "\r\n", "\n" );
								if (FileList.Contains( libfilepath ) == false) { FileList.Add( libfilepath ); }
							}
							// Inserting at the cursor places the library directly after its name.
							// The new span is registered so that errors inside it map to the
							// library file.
							ProgText = ProgText.Insert( i, libtext );
							RunEnvironment.TextReferences.Add( i, libtext.Length, libfilepath );
							TextLocation textLoc = RunEnvironment.TextReferences.GetTextLocationFromEndPoints( istart, i );
							RunEnvironment.highlightList.Add( textLoc, HighlightType.Library, "Specifies file containing macro definitions" );
						} catch (Exception e) { RunEnvironment.AppendError( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( j, i ), "Error: \"" + e.Message + "\" while attempting to read library file \"" + libfilepath + "\"" ); found = true; }
					}
				} else if (MatchSkipSpaces( "DefineMacro" )) {
					SkipSpacesCommentsAndNewLines( false ); int j = i;
					if (ParseIdentifierLong( out string macroName ) == false) {
						RunEnvironment.AppendError( istart, i, "DEFINEMACRO keyword must be followed by identifier." ); found = true;
					} else {
						int jend = i;
						if (MatchSkipSpaces( "=" ) == false) {
							RunEnvironment.AppendError( istart, i, "DEFINEMACRO identifier must be followed by \"=\" sign." ); found = true;
						} else if (MatchSkipSpaces( "{" ) == false) {
							RunEnvironment.AppendError( istart, i, "DEFINEMACRO identifier must be followd by definition within curly braces: { and }" ); found = true;
						} else {
							// The body cannot contain '}'. ParseUntil upper-cases it unless
							// CaseSensitiveVariables is on, so the inserted copies are upper-cased
							// too.
							int j2 = i; if (ParseUntil( '}', out string macrotext ) == false) { RunEnvironment.AppendError( istart, i, "DEFINEMACRO identifier must be followd by definition within curly braces: { and }" ); found = true; } else {
								// A repeated name is reported and the first definition kept.
								if (macroList.ContainsKey( macroName )) { RunEnvironment.AppendError( istart, i, "Macro name \"" + macroName + "\" already exists" ); found = true; } else {
									// The body's origin is taken at its first character, so
									// expanded copies map back to the definition.
									TextLocation loc = RunEnvironment.TextReferences.GetTextLocation( j2 );
									macroList.Add( macroName, new Macro( macrotext, loc.SourceTextFilepath, loc.SourceTextPosition ) );
									TextLocation textLoc = RunEnvironment.TextReferences.GetTextLocationFromEndPoints( j, jend );
									RunEnvironment.highlightList.Add( textLoc, HighlightType.MacroDefinition, "Macro name \"" + macroName + "\"" );
								}
							}
						}
					}
				} else if (MatchSkipSpaces( "%" )) { //macro expansion
					// Points at the opening '%' that MatchSkipSpaces just consumed.
					istart = i - 1;
					// An unclosed reference also falls through to the undefined-name error below,
					// with an empty name.
					if (ParseUntil( '%', out string macroName ) == false) { RunEnvironment.AppendError( istart, i, "% must be followed by macro name and closing %" ); }
					if (macroList.ContainsKey( macroName ) == false) {
						RunEnvironment.ErrorWarningList.LastNonErrorLocation = istart;
						RunEnvironment.AppendError( istart, i, "Macro \"" + macroName + "\" was not previously defined.  It must be defined using DEFINEMACRO." );
					} else {
						Macro macroText = macroList[macroName];
						// The body goes in right after the closing '%', and AddMacro registers
						// where it came from, so errors in the copy refer to the definition.
						ProgText = ProgText.Insert( i, macroText.Macrotext );
						RunEnvironment.TextReferences.AddMacro( i, macroText.Macrotext.Length, macroText.Filename, macroText.Location, 0 );
						TextLocation textLoc = RunEnvironment.TextReferences.GetTextLocationFromEndPoints( istart, i );
						RunEnvironment.highlightList.Add( textLoc, HighlightType.MacroReference, "Macro - this text will be replaced by macro definition from file \"" + macroText.Filename + "\"", macroText );
					}
				} else {
					// Other text is skipped up to a later reference to a defined macro, a comment or
					// the end of the line, so a '%' in other text stays text. Library and macro
					// definitions are recognized only at the start of a line.
					while (i < ProgText.Length && ProgText[i] != '\n' && ProgText[i] != '\\' && !AtMacroReference()) { i++; }
					// A stop on '%' means a macro reference is next, and the following iteration
					// handles it; a stop on a newline or comment skips the rest of that line.
					if (i < ProgText.Length && ProgText[i] != '%') { SkipToNextLine(); }
				}

			ContinueLoop:
				if (i >= ProgText.Length) { break; }

			}
			return found == false;
		}

		/// <summary>
		/// Lookahead that tells whether the cursor sits on %NAME%, with the closing '%' on the same
		/// line and NAME already defined; the cursor is always restored.
		/// </summary>
		bool AtMacroReference() { int iold = i++; bool found = ProgText[iold] == '%' && ParseUntil( '%', out string name, false ) && macroList.ContainsKey( name ); i = iold; return found; }
		/// <summary>
		/// Finds target at or after the cursor, returns the text before it unchanged and moves past
		/// target. If target is absent, the cursor stays put and s is empty.
		/// </summary>
		bool ParseUntil( string target, out string s ) {
			if (i >= ProgText.Length) { s = ""; return false; }
			int istart = ProgText.IndexOf( target, i );
			if (istart < 0) { s = ""; return false; }
			s = ProgText.Substring( i, istart - i );
			i = istart + target.Length;
			return true;
		}
		/// <summary>
		/// Like the string version, but for one character. With multiline false and a newline after
		/// the cursor, only the rest of the current line is searched. The returned text is
		/// upper-cased unless CaseSensitiveVariables is on; e.g. "abc%x" with '%' gives "ABC" and
		/// leaves the cursor on x.
		/// </summary>
		bool ParseUntil( char c, out string s, bool multiline = true ) {
			int istart;
			if (multiline) {
				istart = ProgText.IndexOf( c, i ); //search all remaining text for char
			} else {
				int newlineIndex = ProgText.IndexOf( '\n', i );
				if (newlineIndex > i) { //don't search past a newline
					istart = ProgText.IndexOf( c, i, newlineIndex - i );
				} else {
					istart = ProgText.IndexOf( c, i ); //if no newline, search all remaining text for char
				}
			}
			if (istart < 0) { s = ""; return false; }
			s = ProgText.Substring( i, istart - i );
			i = istart + 1;
			if (Preferences.Get( Preferences.PreferenceBoolean.CaseSensitiveVariables ) == false) { s = s.ToUpper(); }
			return true;
		}
		/// <summary>
		/// Error recovery that moves to the next instruction boundary. A newline, ':' or ';' is
		/// consumed, while a '\' comment or "---&gt;" is left in place for normal parsing; s
		/// receives the skipped text without the boundary. At end of text the cursor moves to the
		/// end and s is empty; it returns true in every case.
		/// </summary>
		bool SeekNextInstruction( out string s ) {
			int newi = i;
			while (newi < ProgText.Length) {
				int istart = newi; char c = ProgText[newi++];
				switch (c) {
					case '\n': case ':': case ';': s = ProgText.Substring( i, istart - i ); i = newi; return true;
					case '\\': s = ProgText.Substring( i, istart - i ); i = istart; return true;
					case '-': if (ProgText.Substring( istart ).StartsWith( "--->" )) { s = ProgText.Substring( i, istart - i ); i = istart; return true; } break;
				}
			}
			if (newi == ProgText.Length) { i = newi; }
			s = ""; return true;
		}

		/// <summary>
		/// Checks a transition target. Special state names pass. Otherwise, without
		/// AllowEnhancedCode, the name must be 'S' followed only by digits, so S12 passes and S1A
		/// or T3 fail; with AllowEnhancedCode it need only begin with '_' or 'S'. Failures are
		/// reported at textLoc.
		/// </summary>
		public bool CheckValidStateName( string stateName, TextLocation textLoc ) {
			if (SpecialStatesReverseDictionary.ContainsKey( stateName ) == false) {
				if (Preferences.Get( Preferences.PreferenceBoolean.AllowEnhancedCode ) == false) {
					if (char.ToUpper( stateName[0] ) != 'S') { RunEnvironment.AppendError( textLoc, "State name must start with letter 'S'" ); return false; }
					if (stateName.Length <= 1) { RunEnvironment.AppendError( textLoc, "State name is missing number after 'S'" ); return false; }
					for (int h = 1; h < stateName.Length; h++) {
						if (char.IsDigit( stateName[h] ) == false) { RunEnvironment.AppendError( textLoc, "State name must be letter 'S' + number, or special state such as StopAbort, or StopAbortFlush" ); return false; }
					}
				} else {
					char firstChar = stateName[0];
					if (firstChar != '_' && char.ToUpper( firstChar ) != 'S') { RunEnvironment.AppendError( textLoc, "State name must either begin with underscore, or consist of letter S followed by state number" ); return false; }
				}
			}
			return true;
		}

		/// <summary>
		/// Parses the output commands of one statement and adds each to ProgramTreeRef. It returns
		/// true once a ---&gt; transition is parsed or the text ends. IF and WITHPI call it
		/// recursively for each branch with ifNestDepth + 1, and usingIfSyntaxC makes a ']' end the
		/// branch. Returns false on a stop request, on an IF without its transition, or in bracket
		/// mode when a command is followed by neither ';' nor ']'.
		/// </summary>
		public bool ParseStatementOutputCommands( int ifNestDepth, bool usingIfSyntaxC ) {
			string errString = "";
			while (i < ProgText.Length) {
				if (RunEnvironment.StopParseFlag) { return false; }
				SkipSpacesCommentsAndNewLines();
				int iinitial = i; int numParsed = 0;
				// Reset before each command and read after it, to choose between the separator
				// check and skipping to the next instruction.
				RunEnvironment.ErrorWarningList.NoErrorsOrWarnings = true;
				if (MatchAny( KeyNameDictionary, out Keyword keyword )) {
					string name = KeyNameDictionary[keyword].ToUpper();
					RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iinitial, i ), HighlightType.Keyword, name.ToUpper() + " " + KeyDescriptionSyntaxDictionary[keyword] );
					TextLocation textLoc = RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iinitial, i );
					List<Expr> expList = new List<Expr>();
					switch (keyword) {
						case Keyword.Alerton:
						case Keyword.Alertoff:
							// Takes no arguments; the location covers just the keyword.
							ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( keyword, RunEnvironment.TextReferences.GetTextLocation( iinitial, name.Length ) ) );
							break;

						case Keyword.Add:
						case Keyword.Sub:
							// One or more comma-separated variables or array elements. After an
							// error, nothing is added unless at least one was parsed.
							do {
								if (CompileLValue( out Expr subj ) == false) { if (numParsed == 0) { RunEnvironment.AppendError( textLoc, name + " command must have at least one argument" ); } else { RunEnvironment.AppendError( textLoc, name + " command is missing argument after comma" ); } break; }
								expList.Add( subj ); numParsed += 1;
							} while (MatchSkipSpaces( "," ));
							if (numParsed > 0) {
								TextLocation textLoc2 = RunEnvironment.TextReferences.GetTextLocation( iinitial, i - iinitial );
								ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( keyword, expList, textLoc2 ) );
							}
							break;

						case Keyword.Clear:
							// CLEAR takes two arithmetic expressions separated by a comma.
							if (CompileArithmeticExpression( out Expr arg, out errString, true ) == false) { RunEnvironment.AppendError( iinitial, i, "Error parsing first argument of CLEAR command: " + errString ); break; }
							if (MatchSkipSpaces( "," ) == false) { RunEnvironment.AppendError( iinitial, i, "CLEAR command lacks comma after first argument" ); break; }
							if (CompileArithmeticExpression( out Expr arg2, out errString, true ) == false) { RunEnvironment.AppendError( iinitial, i, "Error parsing second argument of CLEAR command" + errString ); break; }
							expList.Add( arg ); expList.Add( arg2 );
							TextLocation textLoc3 = RunEnvironment.TextReferences.GetTextLocation( iinitial, i - iinitial );
							ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( keyword, textLoc3 ) );
							break;

						// The transition target is read after the switch; in bracket mode the
						// arrow is only allowed after the closing ']'.
						case Keyword.Goto:
							if (usingIfSyntaxC) { AppendError( iinitial, i, "---> command for IF syntax \"C\" must occur after closing bracket" ); }
							break;

						// Two IF forms exist: "IF cond [@a, @b] @a: commands ---> ... @b: commands
						// --->", and the bracket form "IF cond [ commands ] ---> target". The IF
						// command carries the nesting depth and the condition, and Then and Else
						// markers with the same depth mark where each branch begins.
						case Keyword.If:
							// A bad condition is reported, and the cursor moves to the next '[',
							// '@' or line end so the branches can still be parsed.
							if (CompileBooleanExpression( out Expr boolExp, ref errString, true ) == false) { AppendError( iinitial, i, "Missing or mal-formed boolean expression after IF keyword: " + errString ); FindAny( new char[] { '[', '@', '\r', '\n' }, false ); }
							expList.Add( new Expr( ifNestDepth, RunEnvironment.TextReferences.GetTextLocation( i ) ) ); if (boolExp != null) { expList.Add( boolExp ); }
							Command ifCommand = new Command( keyword, expList, RunEnvironment.TextReferences.GetTextLocation( iinitial, i - iinitial ) );
							ProgramTreeRef.AddCommandWithoutErrorCheck( ifCommand );
							// A '[' starts either the label list or, when no '@' follows, the
							// bracket form.
							if (MatchSkipSpaces( "[" )) {
								// "[@a, @b]" only lists the labels, so it is skipped up to ']' and
								// the labelled branches are parsed below.
								if (MatchSkipSpaces( "@" )) { ParseUntil( ']', out string dummy ); goto NullPlaceHolderForSyntaxA; }
								int istart = i;
								ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( Keyword.Then, new Expr( ifNestDepth, RunEnvironment.TextReferences.GetTextLocation( i ) ), RunEnvironment.TextReferences.GetTextLocationFromEndPoints( istart, i ) ) );
								if (ParseStatementOutputCommands( ifNestDepth + 1, true ) == false) { AppendError( istart, i, "IF statement's OUTPUT section doesn't exist, or doesn't end with required closing bracket ']'" ); }
								SkipSpacesCommentsAndNewLines();
								int iold3 = i;
								// A ---> must follow the bracketed commands. Its keyword is
								// consumed here, and keyword becomes Goto, so the target is parsed
								// after the switch.
								if (MatchSkipSpaces( KeyNameDictionary[Keyword.Goto] ) == false) { AppendError( iold3, i, "IF statement lacks ---> transition statement" ); return false; }
								else { keyword = Keyword.Goto; }
								break;
							} else {
								// Without AllowEnhancedCode the label list is required; in
								// enhanced mode the labelled branches may follow directly.
								if (Preferences.Get( Preferences.PreferenceBoolean.AllowEnhancedCode ) == false) { AppendError( i, i, "IF statements needs [@label1, @label2] here.  Clause is either missing or misplaced." ); }
							}

						NullPlaceHolderForSyntaxA:
							{
								// Each branch starts with "@label:", and the label text is
								// skipped.
								if (MatchSkipSpaces( "@" ) == false) { AppendError( i, i, "IF command needs OUTPUT section here starting with @label:" ); break; }
								ParseUntil( ":", out string dummyStr );
								int iold2 = i;
								ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( Keyword.Then, new Expr( ifNestDepth, RunEnvironment.TextReferences.GetTextLocation( i ) ), RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iold2, i ) ) );
								if (ParseStatementOutputCommands( ifNestDepth + 1, false ) == false) { AppendError( iold2, i, "IF statement's OUTPUT section doesn't exist, or doesn't end with required --->" ); }
								//support missing ELSE clause for legacy Transform.exe programs
								if (MatchSkipSpaces( "@" ) == false) { return true; }
								ParseUntil( ":", out dummyStr );
								// Before the Else marker is added, the IF command gets the current
								// length of the statement being parsed as an extra argument.
								ifCommand.AppendExprArg( new Expr( (decimal)ProgramTreeRef.GetLengthCurrentlyParsingStatement(), null ) );
								int iold3 = i;
								ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( Keyword.Else, new Expr( ifNestDepth, null ), RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iold3, i ) ) );
								if (ParseStatementOutputCommands( ifNestDepth + 1, false ) == false) { AppendError( iold3, i, "IF statement needs second OUTPUT section here, which must end with '--->' command" ); }
								return true;
							}

						// Forms: "X = array" for LIST, "X = NAME" for RANDD and RANDI. With no
						// target, a placeholder variable dummyVar is used after skipping to the
						// next separator, so the rest still parses.
						case Keyword.ListCommand:
						case Keyword.ListPreamble:
						case Keyword.Randd:
						case Keyword.Randi:
							if (CompileLValue( out Expr lval ) == false) { RunEnvironment.AppendError( textLoc, name + " command must be followed by variable to assign result to" ); FindAny( new char[] { '=', ',', ';', '\r', '\n' }, false ); lval = new Expr( "dummyVar", RunEnvironment.TextReferences.GetTextLocation( i ) ); }
							expList.Add( lval );
							if (MatchSkipSpaces( "=" ) == false) { AppendError( name + " expected equals sign after variable name here" ); }
							// A LIST inside statements is treated as the command form.
							if (keyword == Keyword.ListPreamble) { keyword = Keyword.ListCommand; }
							if (keyword == Keyword.ListCommand) {
								if (CompileLValue( out Expr arrSubj ) == false) { AppendError( name + " command requires array variable here" ); break; }
								// LIST needs an array on the right; RANDD and RANDI below need a
								// plain name without a subscript.
								if (arrSubj.IsArray() == false) { AppendError( name + " command requires array variable here" ); }
								expList.Add( arrSubj );
								ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( keyword, expList, RunEnvironment.TextReferences.GetTextLocation( i ) ) );
							} else {
								if (CompileLValue( out Expr helperLval ) == false) { AppendError( name + " expected array variable name here" ); break; }
								if (helperLval.IsVariable() == false) { AppendError( "Array name \"" + helperLval.GetName() + "\" used in " + name + " command must not contain subscript" ); }
								expList.Add( helperLval );
								ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( keyword, expList, RunEnvironment.TextReferences.GetTextLocation( i ) ) );
							}
							break;

						// WITHPI = expr is followed by "@label:" then-branch and else-branch
						// parts, parsed recursively like the labelled IF. ON and OFF take a
						// comma-separated list of output numbers.
						case Keyword.Withpi: case Keyword.On: case Keyword.Off:
							if (keyword == Keyword.Withpi) {
								if (MatchSkipSpaces( "=" ) == false) { AppendError( "WITHPI must be followed by '='" ); }
								if (CompileArithmeticExpression( out Expr teststate, out errString, true ) == false) { AppendError( "\"WITHPI =\" must be followed by an arithmetic expression evaluating to 0-10000" ); FindAny( new char[] { '[', '@', '\r', '\n' }, false ); }
								if (teststate != null) { expList.Add( teststate ); }
								ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( keyword, expList, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iinitial, i ) ) );
								if (MatchSkipSpaces( "[@" ) == true) { ParseUntil( ']', out string dummy, true ); }
								int istart = i;
								if (MatchSkipSpaces( "@" ) == false) { AppendError( "expected THEN clause for WITHPI statement" ); break; }
								ParseUntil( ":", out string dummyString );
								ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( Keyword.Then, new Expr( ifNestDepth, null ), RunEnvironment.TextReferences.GetTextLocationFromEndPoints( istart, i ) ) );
								if (ParseStatementOutputCommands( ifNestDepth + 1, false ) == false) { AppendError( "WITHPI statement's THEN clause doesn't exist, or doesn't end with required --->" ); }
								int iold2 = i;
								// A missing else branch is reported, and the statement ends there.
								if (MatchSkipSpaces( "@" ) == false) { AppendError( "WITHPI statement lacks ELSE clause" ); return true; }
								ParseUntil( ":", out string dummy2 );
								ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( Keyword.Else, new Expr( ifNestDepth, null ), RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iold2, i ) ) );
								if (ParseStatementOutputCommands( ifNestDepth + 1, false ) == false) { AppendError( "WITHPI statement's ELSE clause doesn't exist, or doesn't end with required --->" ); }
								return true;
							} else {
								while (true) {
									if (RunEnvironment.StopParseFlag) { break; }
									if (CompileArithmeticExpression( out Expr arg3, out errString, true ) == false) { break; }
									expList.Add( arg3 );
									if (MatchSkipSpaces( "," ) == false) { break; }
								}
								if (expList.Count == 0) { AppendError( KeyNameDictionary[keyword].ToUpper() + " command not followed by output numbers" ); break; }
								ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( keyword, expList, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iinitial, i ) ) );
								break;
							}

						// Pairs "lhs = rhs" separated by commas are stored flat, so "SET A = 1, B
						// = A + 2" gives [A, 1, B, A + 2].
						case Keyword.Set:
							while (true) {
								if (CompileLValue( out Expr lhs ) == false) { break; }
								if (MatchSkipSpaces( "=" ) == false) { AppendError( "SET statement, variable " + lhs.ToString() + " needs to be followed by '='" ); }
								if (CompileArithmeticExpression( out Expr rhs, out errString, true ) == false) { AppendError( "SET statement, variable " + lhs.ToString() + " is lacking valid assignment expression: " + errString ); break; }
								expList.Add( lhs ); expList.Add( rhs );
								if (MatchSkipSpaces( "," ) == false) { break; }
							}
							if (expList.Count == 0) { RunEnvironment.AppendError( textLoc, "SET statement was not followed by any variable assignments" ); }
							else { ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( keyword, expList, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iinitial, i ) ) ); }
							break;

						// Repeats of location, text and value separated by commas. The texts go
						// into strliteral, and the location and value expressions alternate in
						// expList, so "SHOW 1, Count, C" gives expList [1, C] and strliteral
						// ["Count"]. The text stops at a comma unless it is quoted in enhanced
						// mode.
						case Keyword.Show:
							List<string> strliteral = new List<string>();
							while (true) {
								if (CompileArithmeticExpression( out Expr loc, out errString, true ) == false) { if (numParsed == 0) { AppendError( "Expected location expression for SHOW command: " + errString ); break; } else { break; } }
								expList.Add( loc ); if (MatchSkipSpaces( "," ) == false) { AppendError( "SHOW statement: expected comma after location expression and before text display string" ); break; }
								SkipSpacesCommentsAndNewLines();
								if (ParseString( out string text ) == false) { AppendError( "SHOW statement lacks text string to display" ); break; }
								strliteral.Add( text );
								if (MatchSkipSpaces( "," ) == false) { AppendError( "SHOW statement lacks comma after text display string and before numeric display value" ); break; }
								SkipSpacesCommentsAndNewLines();
								if (CompileArithmeticExpression( out Expr val, out errString, true ) == false) { AppendError( "SHOW statement lacks valid display value: " + errString ); break; }
								expList.Add( val );
								if (MatchSkipSpaces( "," ) == false) { break; }
							}
							ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( Keyword.Show, strliteral, expList, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iinitial, i ) ) );
							break;

						case Keyword.K:
						case Keyword.Z:
							// K and Z take one arithmetic expression.
							if (CompileArithmeticExpression( out Expr comm, out errString, true ) == true) { ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( keyword, comm, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iinitial, i ) ) ); break; }
							AppendError( KeyNameDictionary[keyword] + " lack valid numerical expression: " + errString ); break;

						default:
							KeyType keyType = KeyDescriptionSyntaxDictionary.GetType( keyword );
							// These cases continue the loop directly, so the separator check after
							// the switch does not run for them.
							if (keyType == KeyType.Preamble) { AppendError( KeyNameDictionary[keyword] + " is only allowed during preamble, not as regular command." ); continue; }
							if (keyType == KeyType.ExtendedCommand && Preferences.Get( Preferences.PreferenceBoolean.AllowEnhancedCode ) == false) { AppendError( KeyNameDictionary[keyword] + " is an extended command - these have not been enabled in program options." ); continue; }
							string st = KeyDescriptionSyntaxDictionary.GetSyntaxString( keyword );
							// The keyword's syntax string drives ParseExpressionList; on failure
							// nothing is added.
							if (ParseExpressionList( name, st, ref expList ) == false) { continue; }
							ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( keyword, expList, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iinitial, i ) ) );
							continue;
					}

					// Reads the transition target after "--->", and the statement ends here. The
					// line count is saved first, so a token that follows on the same line can be
					// reported.
					if (keyword == Keyword.Goto) {
						SkipSpaces( ref i );
						int iold5 = i;
						SkipSpacesCommentsAndNewLines();
						int iold4 = i; int newlineOldNum = LineNum;
						if (ParseIdentifierLong( out string gotoLabel )) {
							// An invalid target is reported by CheckValidStateName, and the
							// statement still ends.
							if (CheckValidStateName( gotoLabel, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iold4, i ) ) == false) { return true; }
							// Special states such as StopAbort get a hover text describing their
							// effect; other targets get "Jump to state".
							if (SpecialStatesReverseDictionary.ContainsKey( gotoLabel )) {
								string commentString = "";
								switch (SpecialStatesReverseDictionary[gotoLabel]) {
									case SpecialStates.StopAbort: commentString = "Stop program, data remains in memory"; break;
									case SpecialStates.StopAbortFlush: commentString = "Stop program, save data"; break;
									case SpecialStates.StopKill: commentString = "Stop program, wipe memory clean (all data will be lost)"; break;
									case SpecialStates.X: commentString = "Remain in the current state"; break;
								}
								RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iold4, i ), HighlightType.StateName, commentString );
							} else {
								RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iold4, i ), HighlightType.StateName, "Jump to state " + gotoLabel );
							}
							ProgramTreeRef.AddCommandWithoutErrorCheck( new Command( keyword, gotoLabel, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iinitial, i ) ) );
						} else { AppendError( iinitial, iold5, "---> must be followed by statement name" ); }
						SkipSpacesCommentsAndNewLines();
						//this gives people who have professors who write code with --->label1 --->label2 on same line a chance to maintain their sanity
						if (LineNum == newlineOldNum && i < ProgText.Length) { AppendError( i, i + 1, "TRANS will complain if new statements begin on same line as previous. Adding a newline here will probably prevent TRANS from complaining." ); }
						// A stray ';' after the transition is consumed and reported.
						if (i < ProgText.Length && ProgText[i] == ';') { i++; AppendError( iinitial, i, "Semicolon after ---> is not necessary" ); }
						return true;
					}
				}
				else if (MatchSkipSpaces( "~" )) { if (ParseInlinePascal() == false) { ParseUntil( "~", out string unused ); RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iinitial, i ), HighlightType.InlinePascal, "" ); } }
				else if (MatchSkipSpaces( "%" )) { ProgramTreeRef.FinishStateSet( RunEnvironment.TextReferences.GetTextLocation( i ) ); ParseUntil( "%", out string s ); continue; }
				else if (MatchSkipSpaces( ";" )) { continue; }
				else if (usingIfSyntaxC && MatchSkipSpaces( "]" )) { return true; }
				else {
					// Anything else calls FinishStateSet, skips to the next boundary, and shows
					// the skipped text in an error.
					ProgramTreeRef.FinishStateSet( RunEnvironment.TextReferences.GetTextLocation( i ) );
					SeekNextInstruction( out string seekString );
					AppendError( "Unrecognized instruction \"" + seekString + "\"" );
					continue;
				}

				// Reached after a command handled in the switch. A command that reported nothing
				// needs ';' or a following ---> (checked without consuming it); after an error,
				// the text is skipped to the next instruction.
				RunEnvironment.ErrorWarningList.LastNonErrorLocation = i;
				if (RunEnvironment.ErrorWarningList.NoErrorsOrWarnings) {
					if (MatchSkipSpaces( ";" ) == false) {
						SkipSpacesCommentsAndNewLines();
						// In bracket mode, a command without ';' must be followed by ']';
						// returning false lets the IF caller report the missing bracket.
						if (usingIfSyntaxC) { if (MatchSkipSpaces( "]" )) { return true; } else { return false; } }
						if (MatchWithoutSpacesWithoutConsume( "--->" ) == false) { AppendError( "Expected ; or ---> after instruction." ); }
					}
				} else {
					SeekNextInstruction( out string seekString );
				}
			}
			return true;
		}

		bool ParseExpressionList( string keyString, string syntaxString, ref List<Expr> expList ) { return ParseExpressionList( keyString, 0, false, syntaxString, ref expList ); }
		bool ParseExpressionList( string keyString, int nestingDepth, bool isOptional, string syntaxString, ref List<Expr> expList ) {
			bool err = false;
			if (syntaxString.Length == 0) { return true; }
			// An empty syntax succeeds; at end of text an optional part succeeds and a required
			// one fails.
			SkipSpacesCommentsAndNewLines(); if (i >= ProgText.Length) { if (isOptional) { return true; } else { return false; } }
			char syntaxTerm = syntaxString[0];
			syntaxString = syntaxString.Substring( 1, syntaxString.Length - 1 );
			switch (syntaxTerm) {
				case 'A':
					if (CompileLValue( out Expr arraysubj )) {
						// A subscripted or undefined array is reported but still added, and the
						// final result becomes false.
						if (arraysubj.IsVariable() == false) {
							if (isOptional == false) { AppendError( "Array name \"" + arraysubj.GetName() + "\" here must not contain subscript" ); } err = true;
						}
						if (RunEnvironment.ArrayDict.ContainsKey( arraysubj.GetName() ) == false) {
							if (isOptional == false) { AppendError( "Array \"" + arraysubj.GetName() + "\" was not defined using DIM or LIST" ); }
							err = true;
						}
						expList.Add( arraysubj );
					} else { if (isOptional == false) { AppendError( "Expected array variable name here" ); } return false; }
					break;

				case 'I': if (ParseInt( out int num ) == false) { if (isOptional == false) { AppendError( "Expected integer here" ); } return false; } expList.Add( new Expr( num, RunEnvironment.TextReferences.GetTextLocation( i ) ) ); break;
				case 'L':
					if (CompileLValue( out Expr subj )) { expList.Add( subj ); } else { if (isOptional == false) { AppendError( "Expected variable or array element here" ); } return false; }
					break;

				case 'P': if (ParsePositiveInt( out int num2, true ) == false) { if (isOptional == false) { AppendError( "Expected positive integer here" ); } return false; } expList.Add( new Expr( num2, RunEnvironment.TextReferences.GetTextLocation( i ) ) ); break;
				// A missing quoted text adds nothing, and this term does not fail on its own.
				case 'T': if (ParseQuotedString( out string text ) == false) { break; }  expList.Add( new Expr( RunEnvironment.TextReferences.GetTextLocation( i ), text ) ); break;
				case 'V':
					if (CompileLValue( out Expr varsubj )) {
						if (varsubj.IsVariable() == false) {
							if (isOptional == false) { AppendError( "Array name \"" + varsubj.GetName() + "\" here must not contain subscript" ); } err = true;
						}
						expList.Add( varsubj );
					} else { if (isOptional == false) { AppendError( "Expected variable or array name here" ); } return false; }
					break;
				case 'X':
					if (CompileArithmeticExpression( out Expr arith, out string warning, true )) {
						expList.Add( arith );
					} else {
						// A failed expression is reported but not returned as failure here;
						// parsing continues with the rest of the syntax.
						if (isOptional == false) { AppendError( "Expected arithmetic expression here" + ((warning.Length > 0) ? (": " + warning) : "") ); } break;
					}
					break;
				case '[':
					// Parses the group repeatedly in optional mode and keeps the cursor after the
					// last complete repeat. It then drops the group from the syntax by counting
					// brackets to its matching ']'. For "X[,X]" and "1,2,3;", X reads 1, the group
					// matches ",2" and ",3", and a fourth try fails on ';' and restores the cursor
					// to just after 3.
					int iold = i; while (ParseExpressionList( keyString, nestingDepth + 1, true, syntaxString, ref expList )) { iold = i; } i = iold;
					int depth = nestingDepth + 1;
					while (depth > nestingDepth && syntaxString.Length > 0) {
						switch (syntaxString[0]) {
							case '[': depth++; break;
							case ']': depth--; break;
						}
						syntaxString = syntaxString.Substring( 1, syntaxString.Length - 1 );
					}
					break;
				// A ']' at the outer level means the syntax string itself is malformed, which is
				// shown in a message box; inside a group it ends that repeat successfully.
				case ']': if (nestingDepth == 0) { MessageBox.Show( "Parsing string for keyword \"" + keyString + "\" has unexpected close bracket" ); return false; } else { return true; }
				case '(': case ')': case ',': case '=': case '{': case '}':
					// Compared exactly with the character at the cursor after blanks are skipped,
					// then consumed.
					if (syntaxTerm != ProgText[i]) { if (isOptional == false) { AppendError( "Expected \"" + syntaxTerm.ToString() + "\" character here" ); } return false; }
					i++;
					break;
				case '\'':
					// The alternatives are tried from the same start, case-insensitively, and the
					// cursor stays after the first full match. For "'ON|OFF'", a failure reports
					// "Expected one of ON or OFF here"; three choices read "A, B or C".
					int iclose = syntaxString.IndexOf( '\'' ); string chars = syntaxString.Substring( 0, iclose ); syntaxString = syntaxString.Substring( iclose + 1 );
					string[] charList = chars.ToUpper().Split( '|' );
					int iold2 = i; bool foundOne = false;
					foreach (string s in charList) {
						i = iold2;
						int k = 0; while (k < s.Length) { if (i >= ProgText.Length || char.ToUpper( ProgText[i++] ) != s[k++]) { break; } if (k == s.Length) { foundOne = true; } }
						if (foundOne) { break; }
					}
					if (foundOne == false) {
						string s = "Expected "; if (charList.Length > 1) { s = s + "one of "; }
						for (int n = 0; n < charList.Length; n++) {
							if (n <= charList.Length - 3) { s = s + charList[n] + ", "; }
							else { if (n == charList.Length - 2) { s = s + charList[n] + " or "; } else { s += charList[n]; } }
						}
						s += " here";
						AppendError( s ); return false;
					}
					break;
			}
			// Continues with the rest of the syntax at the same depth; a failure there, or an
			// earlier err, makes the whole result false.
			if (ParseExpressionList( keyString, nestingDepth, false, syntaxString, ref expList ) == false) { err = true; }
			return (err == false);
		}

		bool ParseInlinePascal() {
			return false;
		}
		/// <summary>
		/// Skips blanks and comments, which stay consumed, then finds the first entry, in the
		/// dictionary's enumeration order, whose text matches at the cursor, without consuming it.
		/// Empty texts never match.
		/// </summary>
		public bool MatchAnyWithoutConsumption<K>( Dictionary<K, string> stringList, out K key ) {
			SkipSpacesCommentsAndNewLines();
			foreach (var k in stringList) { if (k.Value != "" && MatchWithoutSpacesWithoutConsume( k.Value )) { key = k.Key; return true; } }
			key = default( K );
			return false;
		}
		/// <summary>
		/// Same search as MatchAnyWithoutConsumption, but the matched text is consumed. When one
		/// entry is a prefix of another, enumeration order decides which one is found.
		/// </summary>
		public bool MatchAny<K>( Dictionary<K, string> keyDict, out K key ) {
			SkipSpacesCommentsAndNewLines();
			foreach (KeyValuePair<K, string> k in keyDict) { if (k.Value != "" && MatchWithoutSpaces( k.Value )) { key = k.Key; return true; } }
			key = default( K );
			return false;
		}
		public bool MatchAny2<K>( Dictionary<string, K> stringList, out K key ) {
			key = default( K );
			return false;
		}

		/// <summary>
		/// Reads a variable reference: NAME(subscript) for an array element, a special variable, a
		/// state set name when exprStatus allows it, or a plain variable. A plain variable is also
		/// registered with RunEnvironment, so it appears in the variable list Parse records.
		/// Returns false when no identifier is accepted.
		/// </summary>
		public bool CompileLValue( out Expr expr, ExpressionStatus exprStatus = null ) {
			string errString = "";
			expr = null;
			SkipSpacesCommentsAndNewLines();
			int startIndx = i;
			IdentifierType identType = ParseIdentifier( out string identifier, exprStatus != null ? exprStatus.AllowStateSetName : false );
			if (identType != IdentifierType.None) {
				int endIndx = i;
				TextLocation textLoc = RunEnvironment.TextReferences.GetTextLocationFromEndPoints( startIndx, endIndx );
				if (MatchSkipSpaces( "(" )) {
					// The subscript is compiled without the stray-')' check, so the closing
					// parenthesis is left for the next step.
					if (CompileArithmeticExpression( out Expr sub, out errString, false ) == false) { AppendError( "Expected subscript for array here: " + errString ); return false; }
					if (MatchSkipSpaces( ")" ) == false) { AppendError( "Expected closing parentheses for array subscript here" ); return false; }
					expr = new Expr( identifier, sub, textLoc );
				} else if (identType == IdentifierType.SpecialVars) {
					SpecialVars specVarKey = SpecialVarsReverseDictionary[identifier];
					expr = new Expr( specVarKey, identifier, textLoc );
				} else if (identType == IdentifierType.StateSetName) {
					// exprStatus is not null here, because ParseIdentifier returns StateSetName
					// only when its flag came from a non-null status.
					if (exprStatus.AllowStateSetName) { expr = new Expr( SpecialVars.StateSet, identifier, textLoc ); }
					else { AppendError( "State set name not allowed here." ); return false; }
				} else {
					expr = new Expr( identifier, textLoc ); RunEnvironment.AddVarNameIfNotPresent( identifier );
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// Compiles one operand: a number, a ^constant, a variable reference, a parenthesized
		/// expression or a unary minus. Returns null when none fits.
		/// </summary>
		Expr CompileUnaryExpression( ref ExpressionStatus exprStatus ) {
			Expr expr = null;
			SkipSpacesCommentsAndNewLines();
			int istart = i;
			if (ParseNumber( out decimal val )) {
				expr = new Expr( val, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( istart, i ) ); ;
			} else if (MatchSkipSpaces( "^" )) {
				if (ParseIdentifierLongWithSpaces( out string constName )) {
					if (Preferences.Get( Preferences.PreferenceBoolean.CaseSensitiveVariables ) == false) { constName = constName.ToUpper(); }
					// An undefined constant is reported and replaced by 0, so the expression stays
					// usable.
					if (constList.TryGetValue( constName, out decimal constValue )) { expr = new Expr( constValue, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( istart, i ) ); } else { AppendError( "Constant '^" + constName + "' not previously defined" ); expr = new Expr( 0, RunEnvironment.TextReferences.GetTextLocation( i ) ); }
					RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( istart, i ), HighlightType.Constant, "Constant '^" + constName + "' = " + constValue.ToString() );
				} else { AppendError( "Carent symbol '^' not followed by constant name" ); return null; }
			} else if (CompileLValue( out expr, exprStatus ) == false) {
				if (MatchSkipSpaces( "(" )) {
					// The parentheses use the same exprStatus, so whether booleans are allowed
					// inside follows the outer expression.
					if (CompileGenericExpression( out expr, ref exprStatus ) == false) { AppendError( "Parentheses is not followed by valid arithmetic expression" ); return null; }
					if (MatchSkipSpaces( ")" ) == false) { AppendError( "Missing closing parentheses" ); return null; }
				} else if (MatchSkipSpaces( "-" )) {
					Expr unaryExpr = CompileUnaryExpression( ref exprStatus );
					if (unaryExpr == null) { return null; }
					// Unary minus is built as 0 minus the operand; e.g. "-(A+1)" becomes 0 − (A +
					// 1).
					expr = new Expr( new Expr( 0.0, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( istart, i ) ), unaryExpr, Oper.Minus, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( istart, i ) );
				} else {
					return null;
				}
			}
			return expr;
		}

		/// <summary>
		/// Precedence climbing: operators at or above minPrecedence are folded into lhs from left
		/// to right, and a following operator that binds tighter is first applied to the right
		/// operand by a recursive call. For "1 + 2 * 3", rhs 2 is extended to 2 * 3 before 1 + (2 *
		/// 3) is built; "8 - 3 - 1" has equal priorities and gives (8 - 3) - 1.
		/// </summary>
		Expr CompileWithPrecedence( Expr lhs, int minPrecedence, ref ExpressionStatus exprStatus ) {
			if (lhs == null) { return null; }
			// The combined expression's location starts where the left operand began.
			int iStartOfLHS = lhs.GetTextLocation().ExpandedPosition;
			while (true) {
				if (RunEnvironment.StopParseFlag) { return lhs; }
				SkipSpacesCommentsAndNewLines();
				// Stops before a transition arrow, so its '-' is not read as minus.
				if (MatchWithoutSpacesWithoutConsume( "--->" )) { break; }
				int iopstart = i;
				if (MatchAny( operDictionary, out Oper op ) == false) { break; }
				RunEnvironment.highlightList.Add( RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iopstart, i ), HighlightType.Operator, "Arithmetic or boolean operator \"" + operDictionary[op] + "\"" );
				// MatchAny has already consumed the operator before this check. An operator that
				// binds too weakly is put back, so the caller at the lower level reads it from
				// that position.
				if (OperPriorityDictionary[op] < minPrecedence) { i = iopstart; break; }
				Expr rhs = CompileUnaryExpression( ref exprStatus );
				// The error text goes into exprStatus, which CompileArithmeticExpression returns
				// as errString.
				if (rhs == null) { exprStatus.AddError( "Operator '" + operDictionary[op] + "' was not followed by expression" ); return null; }
				while (true) {
					if (RunEnvironment.StopParseFlag) { return lhs; }
					SkipSpacesCommentsAndNewLines();
					if (MatchWithoutSpacesWithoutConsume( "--->" )) { break; }
					if (MatchAnyWithoutConsumption( operDictionary, out Oper nextop ) == false) { break; }
					// Only a strictly higher priority is folded into rhs, which keeps equal
					// priorities left-associative.
					if (OperPriorityDictionary[nextop] <= OperPriorityDictionary[op]) { break; }
					rhs = CompileWithPrecedence( rhs, OperPriorityDictionary[nextop], ref exprStatus );
					if (rhs == null) { return null; }
				}
				lhs = new Expr( lhs, rhs, op, RunEnvironment.TextReferences.GetTextLocationFromEndPoints( iStartOfLHS, i ) );
			}
			return lhs;
		}
		public bool CompileGenericExpression( out Expr expr, ref ExpressionStatus exprStatus ) {
			Expr ct = CompileUnaryExpression( ref exprStatus );
			expr = CompileWithPrecedence( ct, 0, ref exprStatus );
			return (expr != null);
		}
		/// <summary>
		/// Compiles an expression that must not be boolean. With checkMismatchedParentheses, each
		/// stray ')' after it is consumed and reported. errString carries the texts collected in
		/// exprStatus.
		/// </summary>
		public bool CompileArithmeticExpression( out Expr expr, out string errString, bool checkMismatchedParentheses ) {
			ExpressionStatus exprStatus = new ExpressionStatus( false, false );
			Expr ct = CompileUnaryExpression( ref exprStatus );
			expr = CompileWithPrecedence( ct, 0, ref exprStatus );
			while (checkMismatchedParentheses && MatchSkipSpaces( ")" )) { AppendError( "Mismatched parentheses here" ); }
			errString = exprStatus.ErrString;
			return (expr != null && expr.IsBoolean() == false);
		}
		/// <summary>
		/// Compiles an expression that must be boolean; allowSpecialStates decides whether state
		/// set names may appear as operands. Stray ')' characters are always consumed and reported.
		/// </summary>
		public bool CompileBooleanExpression( out Expr expr, ref string errString, bool allowSpecialStates ) {
			ExpressionStatus exprStatus = new ExpressionStatus( allowSpecialStates, true );
			Expr ct = CompileUnaryExpression( ref exprStatus );
			expr = CompileWithPrecedence( ct, 0, ref exprStatus );
			while (MatchSkipSpaces( ")" )) { AppendError( "Mismatched parentheses here" ); }
			return (expr != null && expr.IsBoolean());
		}

		/// <summary>
		/// Simple name and value pair. The copy constructor copies both fields, so for a reference
		/// type T the value object is shared.
		/// </summary>
		public class VarDef<T> {
			public string Name; public T Val;
			public VarDef( VarDef<T> v ) { Name = v.Name; Val = v.Val; }
			public VarDef( string name ) { Name = name; Val = default( T ); }
			public VarDef( string name, T val ) { Name = name; Val = val; }
		}

		/// <summary>
		/// Per-expression options and collected error text. It is passed by reference down the
		/// compile methods, so nested operands share one instance; AddError appends texts without a
		/// separator.
		/// </summary>
		public class ExpressionStatus {
			public string ErrString;
			public bool AllowStateSetName;
			public bool AllowBooleanExpressions;
			public ExpressionStatus( bool allowSpecialStates, bool allowBooleanExpressions ) { ErrString = ""; AllowStateSetName = allowSpecialStates; AllowBooleanExpressions = allowBooleanExpressions; }
			public void AddError( string text ) { ErrString += text; }
		}

	}
}
