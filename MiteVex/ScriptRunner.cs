/*
 * Runs a parsed state-machine script for one box. Static tables give the script spelling of
 * keywords, operators, input types and special variables. ProgramTree holds preamble commands and
 * state sets: each StateSet holds named States, each State holds Statements, and each Statement
 * pairs inputs with Commands whose values come from Expr trees. Each Eval call evaluates every
 * state set once against the shared Env, which owns the variables, arrays, Z/K flags, display
 * slots, screen text and session files. With Env.CheckCodeFlag set, the same path visits every
 * state without side effects to collect errors.
 */
namespace MiteVex
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Text;
	using System.Threading;
    using System.Windows.Forms;

    using ClassLibraryShared;
    using MiteVex.DataStructures;
    using MiteVex.Properties;

    using Timer = System.Windows.Forms.Timer;

	/// <summary>
	/// This class is instantiated only for target boxes.  DAQbox boxes don't get instance of this class.
	/// </summary>
	internal class ScriptRunner
	{
		public LocalOrRemote ScriptTypeLocalOrRemote;

		public string ProgText;

		/// <summary>
		/// Per-box runtime state, created in the constructor; evaluation, file handling and the
		/// start/load/stop flags all go through it.
		/// </summary>
		public ScriptRunner.Env RunEnvironment;

		/// <summary>
		/// Parsed program. When it is null, Eval reports success without running anything, but
		/// StopSession dereferences it and so needs it set.
		/// </summary>
		public ScriptRunner.ProgramTree ProgramTreeRef;

		/// <summary>
		/// Raises the flag that Start inputs read with PeekSet. The set happens inside
		/// Program.MsnSliceLockObject, the same lock the LoadedAndNotStopped setter takes, so it
		/// does not interleave with other holders of that lock.
		/// </summary>
		public void SendStartSignalToScript()
		{
			lock (Program.MsnSliceLockObject)
			{
				RunEnvironment.SendStartCommandToChamber.Set();
			}
		}

		/// <summary>
		/// Only records that a load was asked for; whoever polls RequestLoadFlag with IsSet
		/// consumes the request once.
		/// </summary>
		public void RequestLoad()
		{
			lock (Program.MsnSliceLockObject)
			{
				RunEnvironment.RequestLoadFlag.Set();
			}
		}

		/// <summary>
		/// Clears the pending start and load requests and raises the stop request, all inside one
		/// lock so that a holder of the same lock sees the three changes together.
		/// </summary>
		public void RequestStop()
		{
			lock (Program.MsnSliceLockObject)
			{
				RunEnvironment.SendStartCommandToChamber.IsSet(); // doing this resets start flag
				RunEnvironment.RequestStopFlag.Set();
				// IsSet is called for its side effect: it clears a load requested before the stop,
				// so that request does not stay pending. The returned value is discarded.
				RunEnvironment.RequestLoadFlag.IsSet();
			}
		}

		/// <summary>
		/// The termination line goes into the screen and BEH buffers before CloseFilesAndResetEnv
		/// closes the BEH file, and that order is what gets the line into the file; reversed, the
		/// line would reach only the screen.
		/// </summary>
		public void StopSession()
		{
		    string s = Program.GetDateTimeString(true) + ": ====== Script terminated in box " + RunEnvironment.ThisBoxID + ", elapsed time is " + MasterClock.GetElapsedBoxTimeString(RunEnvironment.ThisBoxIndex, true) + " ======\n\n";

            RunEnvironment.SendTextToScreenAndBehFileBuffers("\n\n" + s);
			RunEnvironment.FlushScreenText();
		    Program.AppendDiagnosticLogText(s);

			// Every state set goes back to its first state, so the next run starts from the top.
			this.ProgramTreeRef.ResetExecutingStates();
			// MPC variables are appended only when the program has at least one state set, so a
			// preamble-only program writes no MPC block.
			this.RunEnvironment.CloseFilesAndResetEnv(this.ProgramTreeRef.StateSets.Count > 0);

			// Box names are reset only when Program.HaveDLL is true.
			if (Program.HaveDLL)
			{
				DLL.ResetBoxNames(RunEnvironment.ThisBoxIndex);
			}
		}

        public List<string> FileList = new List<string>();

        /// <summary>
        /// Builds a fresh Env and fills the two static reverse lookups. Those lookups are shared by
        /// every instance and filled only while empty, so only the first construction runs the
        /// loops; later ones skip them, which also avoids duplicate-key exceptions from
        /// Dictionary.Add.
        /// </summary>
        public ScriptRunner()
		{
			this.RunEnvironment = new ScriptRunner.Env();
			// The keyword name table and the description table are kept separately. A size
			// mismatch means some keyword is missing from one of them; the check only warns and
			// construction goes on.
			if (ScriptRunner.KeyNameDictionary.Count != ScriptRunner.KeyDescriptionSyntaxDictionary.Count)
			{
				System.Windows.Forms.MessageBox.Show("Warning: keyDictionary and keyDescriptionDictionary are different sizes " + ScriptRunner.KeyNameDictionary.Count + ", " + ScriptRunner.KeyDescriptionSyntaxDictionary.Count);
			}
			if (ScriptRunner.SpecialStatesReverseDictionary.Count == 0)
			{
				foreach (KeyValuePair<ScriptRunner.SpecialStates, string> current in ScriptRunner.SpecialStatesDictionary)
				{
					ScriptRunner.SpecialStatesReverseDictionary.Add(current.Value, current.Key);
				}
			}
			if (ScriptRunner.SpecialVarsReverseDictionary.Count == 0)
			{
				foreach (KeyValuePair<SpecialVars, string> current2 in ScriptRunner.SpecialVarsDictionary)
				{
					ScriptRunner.SpecialVarsReverseDictionary.Add(current2.Value, current2.Key);
				}
			}
		}
		/// <summary>
		/// Returns true when there is no program tree. Otherwise EvalProgram evaluates each state
		/// set once and fills errString on a runtime error.
		/// </summary>
		public bool Eval(ref string errString)
		{
			return this.ProgramTreeRef == null || this.ProgramTreeRef.EvalProgram(this.RunEnvironment, ref errString);
		}

		/// <summary>
		/// Replaces, rather than empties, all variable, array, alias, error, highlight and
		/// text-reference containers of the Env.
		/// </summary>
		public void ResetVars()
		{
			this.RunEnvironment.ResetVars();
		}

		/// <summary>
		/// Token that follows '#' for each input type, used by Statement.ToString. None maps to
		/// 'NONE', which is printed for statements built from a single command.
		/// </summary>
		public static Dictionary<ScriptRunner.InputType, string> InputDictionary = new Dictionary<ScriptRunner.InputType, string>
		{
			{
				ScriptRunner.InputType.None,
				"NONE"
			},
			{
				ScriptRunner.InputType.Start,
				"START"
			},
			{
				ScriptRunner.InputType.KPulse,
				"K"
			},
			{
				ScriptRunner.InputType.Response,
				"R"
			},
			{
				ScriptRunner.InputType.ResponseLevel,
				"RL"
			},
			{
				ScriptRunner.InputType.ResponseToggle,
				"RT"
			},
			{
				ScriptRunner.InputType.Ticks,
				"T"
			},
			{
				ScriptRunner.InputType.ZPulse,
				"Z"
			}
		};
		/// <summary>
		/// Script spellings and help text for the special variables. The constructor inverts the
		/// names into the case-insensitive SpecialVarsReverseDictionary, so 'box' and 'BOX' both
		/// resolve to SpecialVars.Box. Expr computes only some of these; the rest read as 0.
		/// </summary>
		protected static ScriptRunner.NameDescriptionDictionary<ScriptRunner.SpecialVars> SpecialVarsDictionary = new ScriptRunner.NameDescriptionDictionary<ScriptRunner.SpecialVars>
		{
			{
				ScriptRunner.SpecialVars.Box,
				"BOX",
				"Box number in which program is currently running"
			},
			{
				ScriptRunner.SpecialVars.Btime,
				"BTIME",
				"Time after MedPC was loaded, expressed in number of Med-PC's internal timer interrupts.  On a 10ms system, this increments 100 times per second"
			},
			{
				ScriptRunner.SpecialVars.CurrentDate,
				"CURRENTDATE",
				"Current date"
			},
			{
				ScriptRunner.SpecialVars.CurrentHours,
				"CURRENTHOURS",
				"Time of day, hours"
			},
			{
				ScriptRunner.SpecialVars.CurrentMinutes,
				"CURRENTMINUTES",
				"Time of day, minutes"
			},
			{
				ScriptRunner.SpecialVars.CurrentMonth,
				"CURRENTMONTH",
				"Current month"
			},
			{
				ScriptRunner.SpecialVars.CurrentSeconds,
				"CURRENTSECONDS",
				"Time of day, seconds"
			},
			{
				ScriptRunner.SpecialVars.CurrentYear,
				"CURRENTYEAR",
				"Current year"
			},
			{
				ScriptRunner.SpecialVars.DateToday,
				"DATETODAY",
				"A single number condensing CURRENTYEAR, CURRENTMONTH, and CURRENTDATE into a single number in format YYMMDD.  For example, Feb 1, 2016 would be represented as 160201"
			},
			{
				ScriptRunner.SpecialVars.EndDate,
				"ENDDATE",
				"Date when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0"
			},
			{
				ScriptRunner.SpecialVars.EndHours,
				"ENDHOURS",
				"Reflects when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0"
			},
			{
				ScriptRunner.SpecialVars.EndMinutes,
				"ENDMINUTES",
				"Reflects when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0"
			},
			{
				ScriptRunner.SpecialVars.EndMonth,
				"ENDMONTH",
				"Reflects when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0"
			},
			{
				ScriptRunner.SpecialVars.EndSeconds,
				"ENDSECONDS",
				"Reflects when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0"
			},
			{
				ScriptRunner.SpecialVars.EndYear,
				"ENDYEAR",
				"Reflects when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0"
			},
			{
				ScriptRunner.SpecialVars.ExpNumber,
				"EXPNUMBER",
				"Experiment number for subject in current session"
			},
			{
				ScriptRunner.SpecialVars.GroupNumber,
				"GROUPNUMBER",
				"Group number for subject in current session"
			},
			{
				ScriptRunner.SpecialVars.SecsToday,
				"SECSTODAY",
				"Cumulative number of seconds past midnight"
			},
			{
				ScriptRunner.SpecialVars.SubjectNumber,
				"SUBJECTNUMBER",
				"Subject number for current session"
			},
			{
				ScriptRunner.SpecialVars.StateSet,
				"S.S.",
				"State set special identifier."
			},
			{
				ScriptRunner.SpecialVars.StartDate,
				"STARTDATE",
				"Reflects when box was loaded (this may occur before #START command is issued)"
			},
			{
				ScriptRunner.SpecialVars.StartHours,
				"STARTHOURS",
				"Reflects when box was loaded (this may occur before #START command is issued)"
			},
			{
				ScriptRunner.SpecialVars.StartMintues,
				"STARTMINUTES",
				"Reflects when box was loaded (this may occur before #START command is issued)"
			},
			{
				ScriptRunner.SpecialVars.StartMonth,
				"STARTMONTH",
				"Reflects when box was loaded (this may occur before #START command is issued)"
			},
			{
				ScriptRunner.SpecialVars.StartSeconds,
				"STARTSECONDS",
				"Reflects when box was loaded (this may occur before #START command is issued)"
			},
			{
				ScriptRunner.SpecialVars.StartYear,
				"STARTYEAR",
				"Reflects when box was loaded (this may occur before #START command is issued)"
			}
		};
		/// <summary>
		/// Printable operator text used by Expr.ToString. Terminal nodes print their value or name
		/// instead, so the 'TERMINAL' text is not printed by that method.
		/// </summary>
		public static Dictionary<ScriptRunner.Oper, string> operDictionary = new Dictionary<ScriptRunner.Oper, string>
		{
			{
				ScriptRunner.Oper.Terminal,
				"TERMINAL"
			},
			{
				ScriptRunner.Oper.Plus,
				"+"
			},
			{
				ScriptRunner.Oper.Minus,
				"-"
			},
			{
				ScriptRunner.Oper.Times,
				"*"
			},
			{
				ScriptRunner.Oper.Divide,
				"/"
			},
			{
				ScriptRunner.Oper.Not,
				"not"
			},
			{
				ScriptRunner.Oper.And,
				"AND"
			},
			{
				ScriptRunner.Oper.Or,
				"OR"
			},
			{
				ScriptRunner.Oper.Equals,
				"="
			},
			{
				ScriptRunner.Oper.GreaterEqual,
				">="
			},
			{
				ScriptRunner.Oper.LesserEqual,
				"<="
			},
			{
				ScriptRunner.Oper.NotEqual,
				"<>"
			},
			{
				ScriptRunner.Oper.Greater,
				">"
			},
			{
				ScriptRunner.Oper.Lesser,
				"<"
			}
		};
		/// <summary>
		/// Numeric rank per operator: Not 6, Times and Divide 5, Plus and Minus 4, Or 3, And 2,
		/// every comparison 1 and Terminal 0. Operators that share a number share a rank.
		/// </summary>
		protected static Dictionary<ScriptRunner.Oper, int> OperPriorityDictionary = new Dictionary<ScriptRunner.Oper, int>
		{
			{
				ScriptRunner.Oper.Terminal,
				0
			},
			{
				ScriptRunner.Oper.Plus,
				4
			},
			{
				ScriptRunner.Oper.Minus,
				4
			},
			{
				ScriptRunner.Oper.Times,
				5
			},
			{
				ScriptRunner.Oper.Divide,
				5
			},
			{
				ScriptRunner.Oper.Not,
				6
			},
			{
				ScriptRunner.Oper.And,
				2
			},
			{
				ScriptRunner.Oper.Or,
				3
			},
			{
				ScriptRunner.Oper.Equals,
				1
			},
			{
				ScriptRunner.Oper.GreaterEqual,
				1
			},
			{
				ScriptRunner.Oper.LesserEqual,
				1
			},
			{
				ScriptRunner.Oper.Greater,
				1
			},
			{
				ScriptRunner.Oper.Lesser,
				1
			},
			{
				ScriptRunner.Oper.NotEqual,
				1
			}
		};

		/// <summary>
		/// Lower-case script spelling of each keyword, used in error text and Command.ToString.
		/// Names are not unique: ListCommand and ListPreamble both spell 'list'. This table
		/// therefore cannot be inverted into a plain dictionary the way the special-name tables
		/// are. Its Count must equal KeyDescriptionSyntaxDictionary's, or the constructor warns.
		/// </summary>
		public static Dictionary<ScriptRunner.Keyword, string> KeyNameDictionary = new Dictionary<ScriptRunner.Keyword, string>
		{
			{
				ScriptRunner.Keyword.Add,
				"add"
			},
			{
				ScriptRunner.Keyword.Alerton,
				"alerton"
			},
			{
				ScriptRunner.Keyword.Alertoff,
				"alertoff"
			},
			{
				ScriptRunner.Keyword.Arithmeticmean,
				"arithmeticmean"
			},
			{
				ScriptRunner.Keyword.Clear,
				"clear"
			},
			{
				ScriptRunner.Keyword.Date,
				"date"
			},
			{
				ScriptRunner.Keyword.DefineMacro,
				"definemacro"
			},
			{
				ScriptRunner.Keyword.Dim,
				"dim"
			},
			{
				ScriptRunner.Keyword.Diskcolumns,
				"diskcolumns"
			},
			{
				ScriptRunner.Keyword.Diskformat,
				"diskformat"
			},
			{
				ScriptRunner.Keyword.Diskoptions,
				"diskoptions"
			},
			{
				ScriptRunner.Keyword.Diskvars,
				"diskvars"
			},
			{
				ScriptRunner.Keyword.Flush,
				"flush"
			},
			{
				ScriptRunner.Keyword.Geometricmean,
				"geometricmean"
			},
			{
				ScriptRunner.Keyword.Goto,
				"--->"
			},
			{
				ScriptRunner.Keyword.Harmonicmean,
				"harmonicmean"
			},
			{
				ScriptRunner.Keyword.Initconstprobarr,
				"initconstprobarr"
			},
			{
				ScriptRunner.Keyword.If,
				"if"
			},
			{
				ScriptRunner.Keyword.Then,
				"then"
			},
			{
				ScriptRunner.Keyword.Else,
				"else"
			},
			{
				ScriptRunner.Keyword.K,
				"k"
			},
			{
				ScriptRunner.Keyword.Library,
				"library"
			},
			{
				ScriptRunner.Keyword.ListCommand,
				"list"
			},
			{
				ScriptRunner.Keyword.ListPreamble,
				"list"
			},
			{
				ScriptRunner.Keyword.Maxarray,
				"maxarray"
			},
			{
				ScriptRunner.Keyword.Maxarrayindex,
				"maxarrayindex"
			},
			{
				ScriptRunner.Keyword.Minarray,
				"minarray"
			},
			{
				ScriptRunner.Keyword.Minarrayindex,
				"minarrayindex"
			},
			{
				ScriptRunner.Keyword.Off,
				"off"
			},
			{
				ScriptRunner.Keyword.On,
				"on"
			},
			{
				ScriptRunner.Keyword.Populationvariance,
				"populationvariance"
			},
			{
				ScriptRunner.Keyword.Printcolumns,
				"printcolumns"
			},
			{
				ScriptRunner.Keyword.Printformat,
				"printformat"
			},
			{
				ScriptRunner.Keyword.Printoptions,
				"printoptions"
			},
			{
				ScriptRunner.Keyword.Printvars,
				"printvars"
			},
			{
				ScriptRunner.Keyword.Print,
				"print"
			},
			{
				ScriptRunner.Keyword.Randd,
				"randd"
			},
			{
				ScriptRunner.Keyword.Randi,
				"randi"
			},
			{
				ScriptRunner.Keyword.Samplevariance,
				"samplevariance"
			},
			{
				ScriptRunner.Keyword.Set,
				"set"
			},
			{
				ScriptRunner.Keyword.Show,
				"show"
			},
			{
				ScriptRunner.Keyword.StateSet,
				"s.s."
			},
			{
				ScriptRunner.Keyword.Sub,
				"sub"
			},
			{
				ScriptRunner.Keyword.Sumarray,
				"sumarray"
			},
			{
				ScriptRunner.Keyword.Sumsquarearray,
				"sumsquarearray"
			},
			{
				ScriptRunner.Keyword.Time,
				"time"
			},
			{
				ScriptRunner.Keyword.VarAlias,
				"var_alias"
			},
			{
				ScriptRunner.Keyword.Withpi,
				"withpi"
			},
			{
				ScriptRunner.Keyword.Zeroarray,
				"zeroarray"
			},
			{
				ScriptRunner.Keyword.Z,
				"z"
			},
			{
			    ScriptRunner.Keyword.SendEventName,
			    "sendeventname"
            },
			{
			    ScriptRunner.Keyword.SendText,
			    "sendtext"
            },
			{
			    ScriptRunner.Keyword.SendNumber,
			    "sendnumber"
            },
			{
			    ScriptRunner.Keyword.SendEvent,
			    "sendevent"
            }
        };
		/// <summary>
		/// Help text, syntax pattern and keyword class for each keyword. The Add overload picked by
		/// each initializer entry decides the fields. Two values give an empty syntax and class
		/// Command. Three give a syntax and class Command. Four set the class explicitly, as the
		/// Preamble, StateDesignation and ExtendedCommand entries do.
		/// </summary>
		protected static ScriptRunner.KeywordDictionary KeyDescriptionSyntaxDictionary = new ScriptRunner.KeywordDictionary
		{
			{
				ScriptRunner.Keyword.Add,
				"L[,L]",
				"command adds one to specified variable(s).  Multiple variables can be given, separated by commas.\r\n\r\nExamples:\r\nADD X;\r\n\r\nADD X, Y, A(5);"
			},
			{
				ScriptRunner.Keyword.Alerton,
				"turns on PC speaker.  Must use ALERTOFF to turn speaker off again."
			},
			{
				ScriptRunner.Keyword.Alertoff,
				"turns off PC speaker"
			},
			{
				ScriptRunner.Keyword.Arithmeticmean,
				"L=A,X,X",
				"calculates arithmetic mean of array elements in specified range.\r\nExample:\r\n\r\nARITHMETICMEAN X = A, 0, 9\r\n\r\nthis computes the mean of the first 10 elements of array A (i.e. elements A(0) through A(9)) and puts the result in X"
			},
			{
				ScriptRunner.Keyword.Clear,
				"removes text displayed by SHOW command.\r\n\r\nExample:\r\nCLEAR 1, 5\r\n\r\nThe above example clears all items between 1 and 5, inclusive"
			},
			{
				ScriptRunner.Keyword.Date,
				"L,L,L",
				"returns Month, Day, and Year into first three parameters.\r\n\r\nExample:\r\n\r\nDATE A, B, C"
			},
			{
				ScriptRunner.Keyword.DefineMacro,
				"T={T}",
				ScriptRunner.KeyType.Preamble,
				"allows large block of text to be replaced by a smaller identifier that can be used repeatedly.\r\n\r\nExample:\r\nDEFINEMACRO INPUTLIST = {\r\n^LeftLever = 1\r\n^RightLever = 2\r\n}"
			},
			{
				ScriptRunner.Keyword.Dim,
				"L=I",
				"allocates array variable.\r\n\r\nExample:\r\nDIM X = 100\r\n\r\nThis creates 101 variables, named X(0), X(1) ... up to X(100).\r\n\r\nAll these variables will initially have value zero."
			},
			{
				ScriptRunner.Keyword.Diskcolumns,
				"=X",
				ScriptRunner.KeyType.Preamble,
				"sets number of columns in output datafile to X.\r\n\r\nExample:\r\n\r\nDISKCOLUMNS = X"
			},
			{
				ScriptRunner.Keyword.Diskformat,
				"=P'.'P",
				ScriptRunner.KeyType.Preamble,
				"controls appearance of numbers written to data file.\r\n\r\nExample: DISKFORMAT = 8.2\r\nWhere: 8 indicates the total number of spaces to be occupied by the number including the decimal point and 2 indicates the number of spaces to be set aside for decimal portion of the number."
			},
			{
				ScriptRunner.Keyword.Diskoptions,
				"=[I,]'fullheaders|condensedheaders'",
				ScriptRunner.KeyType.Preamble,
				"controls appearance of headers in data files.  First option is either FULLHEADERS or CONDENSEDHEADERS.  Second option is either FORMFEEDS or NOFORMFEEDS.\r\n\r\nExample:\r\nDISKOPTIONS = FULLHEADERS, NOFORMFEED"
			},
			{
				ScriptRunner.Keyword.Diskvars,
				"=V[,V]",
				ScriptRunner.KeyType.Preamble,
				"specifies one or more variables to write to disk"
			},
			{
				ScriptRunner.Keyword.Flush,
				"",
				ScriptRunner.KeyType.Command,
				"writes data to disk, then continues program execution"
			},
			{
				ScriptRunner.Keyword.Geometricmean,
				"L=A,X,X",
				"calculates geometric mean of array elements in specified range.\r\nExample:\r\n\r\nGEOMETRICMEAN X = A, 0, 9\r\n\r\nthis computes the geometric mean of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X"
			},
			{
				ScriptRunner.Keyword.Goto,
				"X",
				"transition execution to new state"
			},
			{
				ScriptRunner.Keyword.Harmonicmean,
				"L=A,X,X",
				"calculates harmonic mean of array elements in specified range.\r\nExample:\r\n\r\nHARMONICMEAN X = A, 0, 9\r\n\r\nthis computes the harmonic mean of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X"
			},
			{
				ScriptRunner.Keyword.Initconstprobarr,
				"A,X",
				"Initialize values of array (defined using LIST, but not DIM) to Hoffman-Flescher progression\r\nfor use in variable interval schedules.\r\nExample:\r\n\r\nINITCONSTPROBARR X, 30\r\n\r\nCreates progression in variable X with mean value of 30."
			},
			{
				ScriptRunner.Keyword.If,
				"B'[@'T,'@'T']'",
				"begins a conditional statement.\r\nThere are 3 possible syntaxes, shown in the following examples:\r\n\r\nIF X = 5 [@True,@False]\r\n    @True: SET A = 1 ---> S2\r\n    @False: SET A = 0 ---> S3\r\n\r\nIF X = 5 [@True]\r\n    @True: SET A = 1 ---> S2\r\n\r\nIF X = 5 [SET A = 1] ---> S2\r\n\r\nIn the second and third example, if the condition is false, then there is no transition, i.e. execution remains in the same state."
			},
			{
				ScriptRunner.Keyword.Then,
				""
			},
			{
				ScriptRunner.Keyword.Else,
				""
			},
			{
				ScriptRunner.Keyword.K,
				"X",
				"issues K-pulse that communicates with other boxes"
			},
			{
				ScriptRunner.Keyword.Library,
				"T'.lib'",
				ScriptRunner.KeyType.Preamble,
				"specifies a file containing macro definitions.  Example:\r\n\r\nLIBRARY MyLibrary.lib\r\n\r\nThe file \"MyLibrary.lib\" should contain one or more DEFINEMARCO statement.  File names are not case sensitive."
			},
			{
				ScriptRunner.Keyword.ListCommand,
				"L=",
				"retrieves next item in list.\r\nExamples:\r\n\r\nS1,\r\n  0\": LIST A = X(Y)\r\n\r\nWhere A is a variable, X is an array, and Y is a variable that holds index to X, which will increment once with each call."
			},
			{
				ScriptRunner.Keyword.ListPreamble,
				"L=X[,X]",
				ScriptRunner.KeyType.Preamble,
				"defines an array with preset values.\r\nExamples:\r\n\r\nLIST X = 10, 15, 12, 8, 5"
			},
			{
				ScriptRunner.Keyword.Maxarray,
				"L=A,X,X",
				"calculates maximum of array elements in specified range.\r\nExample:\r\n\r\nMAXARRAY X = A, 0, 9\r\n\r\nthis computes the largest of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X"
			},
			{
				ScriptRunner.Keyword.Maxarrayindex,
				"L=A,X,X",
				"calculates index of maximum of array elements in specified range.\r\nExample:\r\n\r\nMAXARRAYINDEX X = A, 0, 9\r\n\r\nthis computes the index of the largest of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X"
			},
			{
				ScriptRunner.Keyword.Minarray,
				"L=A,X,X",
				"calculates minimum of array elements in specified range.\r\nExample:\r\n\r\nMINARRAY X = A, 0, 9\r\n\r\nthis computes the smallest of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X"
			},
			{
				ScriptRunner.Keyword.Minarrayindex,
				"L=A,X,X",
				"calculates index minimum of array elements in specified range.\r\nExample:\r\n\r\nMINARRAYINDEX X = A, 0, 9\r\n\r\nthis computes the index of the smallest of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X"
			},
			{
				ScriptRunner.Keyword.Off,
				"X[,X]",
				"turns off specified digital output(s).  Multiple outputs can be given, separated by commas.\r\n\r\nExamples:\r\n\r\nOFF 2;\r\nOFF 2, 4, 6, 8;\r\n\r\n^HouseLight = 6\r\nOFF 2, 4, ^HouseLight, 8"
			},
			{
				ScriptRunner.Keyword.On,
				"X[,X]",
				"turns on specified digital output(s).  Multiple outputs can be given, separated by commas. Constants and arithmetic expressions are allowed.\r\n\r\nExamples:\r\n\r\nON 2;\r\n\r\nON 2, 4, 6, 8;\r\n\r\n^HouseLight = 6\r\nON 2, 4, ^HouseLight, 8"
			},
			{
				ScriptRunner.Keyword.Populationvariance,
				"L=A,X,X",
				"calculates population variance of array elements in specified range.\r\nExample:\r\n\r\nPOPULATIONVARIANCE X = A, 0, 9\r\n\r\nthis computes the index of the smallest of the first 10 elements of array A (i.e. elements A(0) through A(9)) and puts the result in X"
			},
			{
				ScriptRunner.Keyword.Print,
				"",
				"prints data to printer"
			},
			{
				ScriptRunner.Keyword.Printcolumns,
				"=X",
				ScriptRunner.KeyType.Preamble,
				"sets number of columns in printouts.\r\n\r\nExample:\r\n\r\nPRINTCOLUMNS = X"
			},
			{
				ScriptRunner.Keyword.Printformat,
				"=P'.'P",
				ScriptRunner.KeyType.Preamble,
				"controls appearance of numbers printed to printer.\r\n\r\nExample: PRINTFORMAT = 8.2\r\nWhere: 8 indicates the total number of spaces to be occupied by the number including the decimal point and 2 indicates the number of spaces to be set aside for decimal portion of the number."
			},
			{
				ScriptRunner.Keyword.Printoptions,
				"='fullheaders|condensedheaders','formfeeds|noformfeeds'",
				ScriptRunner.KeyType.Preamble,
				"controls appearance of headers in printouts.  First option is either FULLHEADERS or CONDENSEDHEADERS.  Second option is either FORMFEEDS or NOFORMFEEDS.\r\n\r\nExample:\r\nPRINTOPTIONS FULLHEADERS, NOFORMFEED\r\n\r\nNote: old DOS version of program also accepted two other options: 80 or 132.  These are no longer used."
			},
			{
				ScriptRunner.Keyword.Printvars,
				"=V[,V]",
				ScriptRunner.KeyType.Preamble,
				"specifies one or more variables to print to printer"
			},
			{
				ScriptRunner.Keyword.Randd,
				"L=A",
				"selects value from array WITHOUT replacement, generating a pseudo-random pattern.\r\nExample:\r\n\r\nRANDD A = B\r\n\r\nWhere B must be an array.  Value of A will be chosen pseudo-randomly from array B"
			},
			{
				ScriptRunner.Keyword.Randi,
				"L=A",
				"selects value from array WITH replacement, generating a truly random (not pseudo-random) pattern.\r\nExample:\r\n\r\nRANDD A = B\r\n\r\nWhere B must be an array.  Value of A will be chosen randomly from array B"
			},
			{
				ScriptRunner.Keyword.Samplevariance,
				"L=A,X,X",
				"calculates sample variance of array elements in specified range.\r\nExample:\r\n\r\nSAMPLEVARIANCE X = A, 0, 9\r\n\r\nthis computes the index of the smallest of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X"
			},
			{
				ScriptRunner.Keyword.Set,
				"L=X[,L=X]",
				"assigns values to variables.\r\nExamples:\r\n\r\nSET A = 5, B = 3;\r\nSET C(5) = A * B + 2;\r\n\r\nThis example will set A to 5, B to 3, and C(5) to 17."
			},
			{
				ScriptRunner.Keyword.Show,
				"X,T,X",
				"displays text and variable values to specified display slot.  Example:\r\n\r\nSHOW 1, COUNT, X\r\nWhere 1 is the slot to use, COUNT is text to show, and X is a variable whose value will be displayed."
			},
			{
				ScriptRunner.Keyword.StateSet,
				"X",
				ScriptRunner.KeyType.StateDesignation,
				"designates a new state set."
			},
			{
				ScriptRunner.Keyword.Sub,
				"L[,L]",
				"subtracts one from specified variable(s).  Multiple variables can be given, separated by commas.\r\nExamples:\r\n\r\nSUB A, B;r\n\r\nSUB C(5);"
			},
			{
				ScriptRunner.Keyword.Sumarray,
				"L=A,X,X",
				"calculates sum of array elements in specified range.\r\nExample:\r\n\r\nSUMARRAY X = A, 0, 9\r\n\r\nthis computes the sum of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X"
			},
			{
				ScriptRunner.Keyword.Sumsquarearray,
				"L=A,X,X",
				"calculates sum of squares of array elements in specified range.\r\nExample:\r\n\r\nSUMSQUAREARRAY X = A, 0, 9\r\n\r\nthis computes the sum of the squares of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X"
			},
			{
				ScriptRunner.Keyword.Time,
				"L,L,L",
				"returns Hours, Minutes, and Seconds into first three parameters.\r\n\r\nExample:\r\n\r\nTIME A, B, C"
			},
			{
				ScriptRunner.Keyword.VarAlias,
				"T=L",
				ScriptRunner.KeyType.Preamble,
				"defines named variables (synonyms for variables) that can be modified easily using wizard.\r\nExample:\r\n\r\nVAR_ALIAS Leverpresses = a(5)"
			},
			{
				ScriptRunner.Keyword.Withpi,
				"B'[@'T,'@'T']'",
				"causes statements to be executed probabilistically using value in range 0-10000.\r\nExample:\r\n\r\nS1,\r\n  WITHPI 2500 [@True,@False]\r\n    @True: ---> S2\r\n    @False: ---> S3\r\n\r\nThis will jump to state S2 with probability 25%, and S3 with probability 75%"
			},
			{
				ScriptRunner.Keyword.Z,
				"X",
				"defines Z-pulse to send to other states"
			},
			{
				ScriptRunner.Keyword.Zeroarray,
				"A",
				"set all elements of an array to zero.\r\n\r\nExample:\r\n\r\nZEROARRAY A"
			},
			{
				ScriptRunner.Keyword.SendEventName,
				"X,T",
			    KeyType.ExtendedCommand,
				"send PLX event name.\r\nExample:\r\n\r\nSENDEVENTNAME 10, 'CueOnset'\r\n"
			},
			{
				ScriptRunner.Keyword.SendText,
				"T",
			    KeyType.ExtendedCommand,
				"Send text to session text file.\r\nExample:\r\n\r\nSENDTEXT Start trial"
			},
			{
				ScriptRunner.Keyword.SendNumber,
				"X",
			    KeyType.ExtendedCommand,
				"Send number to session text file.\r\nExample:\r\n\r\nSENDTEXT A + 2"
			},
			{
				ScriptRunner.Keyword.SendEvent,
				"X",
			    KeyType.ExtendedCommand,
				"Send event number to timestamp (e.g. PLX) file.\r\nExample:\r\n\r\nSENDEVENT 5"
			}
		};

		/// <summary>
		/// Holds one box's runtime state. ResetVars replaces the parsing containers (VarDict,
		/// ArrayDict, the error list and the text references). CreateDataFiles opens the session
		/// files and CloseFilesAndResetEnv closes them. Initialize supplies the hardware and screen
		/// references and must run before FlushScreenText, which dereferences the text box whenever
		/// its buffer is non-empty.
		/// </summary>
		public class Env
		{
			/// <summary>
			/// Main data file name, set by CreateDataFiles as the base name plus '.' and the
			/// extension of the chosen save format.
			/// </summary>
			public string EphysDataFilename;

			public string EphysData_raw_filename;

			public string MPCfilename;

			/// <summary>
			/// Used in file names and in MPC headers. CreateDataFiles replaces the values '0' and
			/// '-1' with 'Station &lt;box id&gt;'.
			/// </summary>
			public string SubjectName;

			public string ProgramName;

			public int SlicesSinceMedScreenUpdate;

			/// <summary>
			/// Two slots. CreateDataFiles fills one per sub-device of a board whose IsJaga() is
			/// true, and blanks both when native output is not requested.
			/// </summary>
			public string[] EphysData_native_filename = new string[2];

			/// <summary>
			/// Session text file. Everything sent through SendTextToScreenAndBehFileBuffers is
			/// written here with each \n widened to \r\n. The '.txt' extension is reused when
			/// OpenForWriting adds underscores to avoid an existing name.
			/// </summary>
			public ScriptRunner.Env.ManagedTxtFile BEHfile = new ScriptRunner.Env.ManagedTxtFile(".txt");

			/// <summary>
			/// CreateDataFiles names it '&lt;base&gt;_stimulations.txt'; CloseFilesAndResetEnv
			/// closes it.
			/// </summary>
			public ScriptRunner.Env.ManagedTxtFile TXTfile = new ScriptRunner.Env.ManagedTxtFile(".txt");

			/// <summary>
			/// Hardware I/O reference. Each use here checks it for null, so a box without it still
			/// runs scripts: outputs are skipped and inputs read as false.
			/// </summary>
			public TTL_Devices USB_ref;

			/// <summary>
			/// Save-format extension, taken from DataStructuresBase.extensionDictionary in
			/// CreateDataFiles and joined to file names with '.'.
			/// </summary>
			protected string extension = "";

			/// <summary>
			/// Event names. SENDEVENTNAME commands change entries, and CreateDataFiles writes one
			/// event header per defined event number.
			/// </summary>
			public EventNameListClass EventNames = new EventNameListClass();

			/// <summary>
			/// Zero-based box index used to index per-box arrays and hardware; only Initialize sets
			/// it.
			/// </summary>
			public int ThisBoxIndex
			{
				get;
				private set;
			}

			/// <summary>
			/// Box identifier. Several hardware calls turn it back into a zero-based index as
			/// ThisBoxID - Preferences.FirstBoxID.
			/// </summary>
			public BoxID ThisBoxID
			{
				get;
				private set;
			}

			/// <summary>
			/// Screen text waiting for FlushScreenText. Every send appends to it, and it is emptied
			/// after being shown.
			/// </summary>
			private readonly StringBuilder sb = new StringBuilder();

			/// <summary>
			/// Main data file writer. It is null until CreateDataFiles picks a format, and
			/// CloseFilesAndResetEnv does not clear it.
			/// </summary>
			private DataStructuresBase dataFileObject;
			/// <summary>
			/// Second writer for raw samples. It is non-null only when raw (not native) output was
			/// chosen, and PlxWriteEvent and the video track also write to it.
			/// </summary>
			private DataStructuresBase datafileRaw;
			/// <summary>
			/// One file per board sub-device for native output. GetPlxFileSizeString uses entry 0
			/// as the open/closed indicator for all of them.
			/// </summary>
			public FileBase[] binaryFileNative;

			/// <summary>
			/// EvalExpr sets this to true, and any read of a variable, array element or special
			/// variable sets it to false. After an evaluation it therefore says whether the value
			/// came from constants only, and check mode uses it to report only out-of-range values
			/// it can trust.
			/// </summary>
			public bool IsExprEvalReliable = true;

			/// <summary>
			/// Zero-based offsets of the video channels in the main and raw files: X is written at
			/// offset + 1 and Y at offset + 2.
			/// </summary>
			private int firstVideoTrackChannelIndex;
			private int firstVideoTrackChannelRawIndex;

			/// <summary>
			/// Start request. Start inputs read it without clearing it, and RequestStop clears it.
			/// </summary>
			public ScriptRunner.FlagThreadSafe SendStartCommandToChamber = new ScriptRunner.FlagThreadSafe();

			public ScriptRunner.FlagThreadSafe RequestLoadFlag = new ScriptRunner.FlagThreadSafe();

			public ScriptRunner.FlagThreadSafe RequestStopFlag = new ScriptRunner.FlagThreadSafe();

			/// <summary>
			/// Display slots 0–63 filled by SHOW. Each slot holds a label, a value and a changed
			/// mark for whatever redraws it.
			/// </summary>
			public string[] OutputStrings = new string[64];

			public decimal[] OutputValues = new decimal[64];

			public bool[] OutputTextChanged = new bool[64];

			/// <summary>
			/// Backing field of RecordEphys. CreateDataFiles reads this field directly after it may
			/// have cleared the property.
			/// </summary>
			private bool recordEphys;

			private bool recordVideoTracking;
			/// <summary>
			/// Maps positions in the macro-expanded script back to source files. Every AppendError
			/// overload passes it on, so errors point at source text.
			/// </summary>
			public ScriptRunner.TextReferenceList TextReferences;

			/// <summary>
			/// Errors and warnings from parsing, checking and running. EvalStatement and
			/// EvalPreamble copy the message at index 0 as their error text.
			/// </summary>
			public ParseErrorWarningList ErrorWarningList;

			public HighlightList highlightList;

			/// <summary>
			/// Scalar variables, sorted by name under GetStringCompMethod's comparer, so MPC output
			/// lists them in a fixed order. Reads through its TryGetValue are counted.
			/// </summary>
			public OrderedDictionaryWithUsageCount<decimal> VarDict;

			/// <summary>
			/// Arrays by name. Each element is a VarValueDecimal object, so an entry can be changed
			/// in place through list[i].val.
			/// </summary>
			public DictionaryWithUsageCount<string, List<ScriptRunner.VarValueDecimal>> ArrayDict;

			/// <summary>
			/// Alias name → Expr from VAR_ALIAS commands, kept in insertion order.
			/// </summary>
			public OrderedDictionary VarAlias;

			/// <summary>
			/// Set when a state set moves to a different state during a real run.
			/// </summary>
			public bool StatementChanged;

			/// <summary>
			/// Set by ADD, SUB, SET and AssignLValue whenever a value may have changed.
			/// </summary>
			public bool VarChanged;

			/// <summary>
			/// True while ProgramTree.CheckCode runs. In that mode, commands evaluate expressions
			/// and report errors but skip variable writes, hardware, beeps, file output and jumps,
			/// and every state is visited.
			/// </summary>
			public bool CheckCodeFlag;

			public bool IsParsing;

			public bool StopParseFlag;

			private bool loadedAndNotStopped;
			/// <summary>
			/// One FlagSetAndHold per pulse number, at index number - 1. Because they are structs,
			/// they must be changed through the array element, as in ZFlags[i].Set(); a copy held
			/// in a local would change only the copy.
			/// </summary>
			public ScriptRunner.FlagSetAndHold[] ZFlags;
			public ScriptRunner.FlagSetAndHold[] KFlags;
			/// <summary>
			/// Ring buffer that turns irregular position samples into fixed-rate X/Y channels. Init
			/// must run before samples are added.
			/// </summary>
			public ScriptRunner.VideoTrackData videoTrack;

			/// <summary>
			/// Slice counter that Ticks inputs compare their deadlines against. ResetTime zeroes it
			/// when the BEH file opens.
			/// </summary>
			public long ElapsedSliceTicks;

			/// <summary>
			/// ResetVars runs first so the containers exist. It reads the case-sensitivity
			/// preference, so variables follow the preference as it stood at construction or at the
			/// last ResetVars. The three display arrays replace the field-initialized ones with new
			/// 64-element arrays.
			/// </summary>
			public Env()
			{
				ResetVars();
				ResetTime();
				this.ZFlags = new ScriptRunner.FlagSetAndHold[Preferences.MAX_ZK_FLAGS];
				this.KFlags = new ScriptRunner.FlagSetAndHold[Preferences.MAX_ZK_FLAGS];
				this.videoTrack = new ScriptRunner.VideoTrackData();
				this.OutputStrings = new string[64];
				this.OutputValues = new decimal[64];
				this.OutputTextChanged = new bool[64];
			}

		    /// <summary>
		    /// Binds the hardware, box identity and text box. Until it runs, ThisBoxIndex is 0,
		    /// ThisBoxID is unset and textBoxOut is null.
		    /// </summary>
		    public void Initialize(TTL_Devices usb, int thisBoxIndex, BoxID thisBoxID, RichTextBox textOutputBox)
		    {
		        USB_ref = usb;
		        ThisBoxID = thisBoxID;
		        ThisBoxIndex = thisBoxIndex;
		        textBoxOut = textOutputBox;
		    }

            private RichTextBox textBoxOut;

			/// <summary>
			/// Ordinal when CaseSensitiveVariables is on, otherwise OrdinalIgnoreCase. It is read
			/// each time a container is built, so changing the preference affects only containers
			/// created afterwards.
			/// </summary>
			public static StringComparer GetStringCompMethod()
			{
				if (Preferences.Get(Preferences.PreferenceBoolean.CaseSensitiveVariables))
				{
					return StringComparer.Ordinal;
				}
				return StringComparer.OrdinalIgnoreCase;
			}

			/// <summary>
			/// Uses the list's LastNonErrorLocation as the start and i as one past the end.
			/// </summary>
			public void AppendError(int i, string err)
			{
				this.ErrorWarningList.AppendError(i, err, this.TextReferences);
			}

			/// <summary>
			/// Positions are in the expanded text. i2 is one past the last character, so the span
			/// length is i2 - i1.
			/// </summary>
			public void AppendError(int i1, int i2, string err)
			{
				this.ErrorWarningList.AppendError(i1, i2, err, this.TextReferences);
			}

			public void AppendWarning(int i1, int i2, string err)
			{
				this.ErrorWarningList.AppendWarning(i1, i2, err, this.TextReferences);
			}

			/// <summary>
			/// For callers that already hold a resolved location, such as commands and expressions,
			/// each of which keeps its own TextLocation.
			/// </summary>
			public void AppendError(ScriptRunner.TextLocation _textLoc, string err)
			{
				this.ErrorWarningList.AppendErrorOrWarning(_textLoc, err, this.TextReferences, ScriptRunner.ErrorType.Error);
			}

			public void AppendWarning(ScriptRunner.TextLocation _textLoc, string warning)
			{
				this.ErrorWarningList.AppendErrorOrWarning(_textLoc, warning, this.TextReferences, ScriptRunner.ErrorType.Warning);
			}

			/// <summary>
			/// Upper-cases the name so keys match Expr names, which are upper-cased as well, then
			/// adds it with value 0. Returns true only when it added the name;
			/// OrderedDictionaryWithUsageCount.Add also starts the name's read count at 0.
			/// </summary>
			public bool AddVarNameIfNotPresent(string name)
			{
				name = name.ToUpper();
				if (this.VarDict.ContainsKey(name))
				{
					return false;
				}
				this.VarDict.Add(name, 0.0m);
				return true;
			}

			/// <summary>
			/// The fresh containers discard all variables as well as earlier errors, highlights and
			/// text references.
			/// </summary>
			public void ResetVars()
			{
				this.VarDict = new ScriptRunner.OrderedDictionaryWithUsageCount<decimal>(GetStringCompMethod());
				this.ArrayDict = new ScriptRunner.DictionaryWithUsageCount<string, List<ScriptRunner.VarValueDecimal>>(GetStringCompMethod());
				this.VarAlias = new OrderedDictionary();
				this.ErrorWarningList = new ScriptRunner.ParseErrorWarningList();
				this.highlightList = new ScriptRunner.HighlightList();
				this.TextReferences = new ScriptRunner.TextReferenceList();
			}

			/// <summary>
			/// Advances every Z and K flag by one step. For example, Z 3 marks ZFlags[2] as
			/// pending; after this call ZFlags[2].IsSet() is true, and the following call clears it
			/// unless Z 3 ran again in between.
			/// </summary>
			public void UpdateOutputZKFlags()
			{
				for (int i = 0; i < Preferences.MAX_ZK_FLAGS; i++)
				{
					this.ZFlags[i].Update();
					this.KFlags[i].Update();
				}
			}

			/// <summary>
			/// Throws rather than change while a session is loaded. CreateDataFiles assigns false
			/// here in some cases, so it must run before LoadedAndNotStopped becomes true.
			/// </summary>
			public bool RecordEphys
			{
				get
				{
					return this.recordEphys;
				}
				set
				{
					if (LoadedAndNotStopped)
					{
						throw new Exception("Can't change ephys recording flag while running");
					}
					this.recordEphys = value;
				}
			}

			public bool RecordVideoTracking
			{
				get
				{
					return this.recordVideoTracking;
				}
				set
				{
					if (LoadedAndNotStopped)
					{
						throw new Exception("Can't change video track recording flag while running");
					}
					this.recordVideoTracking = value;
				}
			}

			/// <summary>
			/// The setter takes the slice lock and calls
			/// EventAggregatorPhys.OnLoadedUnloadedSession only on an actual change, so setting
			/// false twice notifies once. The getter reads without the lock.
			/// </summary>
			public bool LoadedAndNotStopped
			{
				get
				{
					return this.loadedAndNotStopped;
				}

				set
				{
					lock (Program.MsnSliceLockObject)
					{
						if (this.loadedAndNotStopped != value)
						{
							this.loadedAndNotStopped = value;
							EventAggregatorPhys.OnLoadedUnloadedSession(value, ThisBoxIndex);
						}
					}
				}
			}

			/// <summary>
			/// Writes an on or off event at the box's current tick for each toggling input line.
			/// Lines are zero-based in the event code and one-based in the toggle queries: line
			/// index 2 (input 3) toggling on writes PLX_INPUT_ON_EVENTS + 2. A line that reports
			/// both toggles writes only the on event.
			/// </summary>
			public void PlxWriteDigitalInputTransitions(int boxIndex)
			{
				if (USB_ref == null)
				{
					return;
				}
				for (int i = 0; i < USB_ref.VirtualInputsForAllBoxes.GetNumLines(boxIndex); i++)
				{
					if (USB_ref.VirtualInputsForAllBoxes.GetToggleOn(boxIndex, i+1))
					{
						PlxWriteEvent((short) (EventNameListClass.PLX_INPUT_ON_EVENTS + i), (long)MasterClock.GetBoxTicks(boxIndex));
					}
					else if (USB_ref.VirtualInputsForAllBoxes.GetToggleOff(boxIndex, i+1))
					{
						PlxWriteEvent((short)(EventNameListClass.PLX_INPUT_OFF_EVENTS + i), (long)MasterClock.GetBoxTicks(boxIndex));
					}
				}
			}

			/// <summary>
			/// Writes a tab-separated dump of all scalar variables and arrays to a new file. If
			/// anything throws, it shows a message box and returns false.
			/// </summary>
			public bool WriteMpcData(string filename, string programName)
			{
				StreamWriter writer;
				try
				{
					// Never overwrites an existing file. While the name exists, it becomes
					// '<name>_.dat', built from the name without directory or extension: 'a.dat' →
					// 'a_.dat' → 'a__.dat'. The result resolves against the current directory.
					while (File.Exists(filename))
					{
						filename = Path.GetFileNameWithoutExtension(filename) + "_.dat";
					}

					writer = new StreamWriter(File.Open(filename, FileMode.OpenOrCreate));
					DateTime m_Date = DateTime.Now;
					writer.WriteLine("Date:\t" + m_Date.Year + "/" + m_Date.Month.ToString("D2") + "/" +
					                 m_Date.Day.ToString("D2"));
					writer.WriteLine("Subject:\t" + SubjectName);
					writer.WriteLine("Box:\t" + ThisBoxID);
					writer.WriteLine("End Time:\t" + m_Date.Hour.ToString("D2") + ":" + m_Date.Minute.ToString("D2") + ":" +
					                 m_Date.Second.ToString("D2"));
					writer.WriteLine("MSN:\t" + programName);
					writer.WriteLine("");
					// VarDict is sorted, so scalars appear in comparer order.
					foreach (KeyValuePair<string, decimal> kvp in this.VarDict)
					{
						writer.Write(kvp.Key + ":\t" + kvp.Value.ToString() + "\r\n");
					}

					// Arrays print five values per row, each row starting with a tab. With 7
					// values, the first row is '\tv0\tv1\tv2\tv3\tv4', then '\tv5\tv6' followed by
					// a blank line. Output also stops after writing the first element equal to
					// -987.987.
					foreach (KeyValuePair<string, List<ScriptRunner.VarValueDecimal>> kvp in this.ArrayDict)
					{
						var arrayValues = kvp.Value;
						writer.Write(kvp.Key + ":\n");
						for (int i = 0; i < arrayValues.Count; i++)
						{
							if (i%5 == 0)
							{
								writer.Write("\t");
							}
							writer.Write(arrayValues[i].val);
							if (arrayValues[i].val == -987.987m || i == arrayValues.Count - 1)
							{
								writer.Write("\r\n\r\n");
								break;
							}
							else
							{
								if (i%5 == 4)
								{
									writer.Write("\r\n");
								}
								else
								{
									writer.Write("\t");
								}
							}
						}
					}
					writer.Write("\r\n");
					writer.Close();
				}
				catch (Exception e)
				{
					System.Windows.Forms.MessageBox.Show("Error " + e.Message + " opening or writing to file " +
					                                     filename + " for writing");
					return false;
				}


				return true;
			}

            /// <summary>
            /// Prefixes a new line and a timestamp. The text is written to the BEH file with each
            /// \n widened and queued unchanged for the screen.
            /// </summary>
            public void SendDiagnosticTextToScreenAndBehFileBuffers(string text)
            {
                text = "\r\n" + Program.GetDateTimeString(true) + ": " + text;

                // note that \r\n is required because of silly implemenation of RichTextBox don't allow just \n characters (see https://msdn.microsoft.com/en-us/library/system.windows.forms.richtextbox_methods(v=vs.110).aspx)
                this.BEHfile.Write(text.Replace("\n", "\r\n"));
                this.sb.Append(text);
            }

			/// <summary>
			/// Writes to the BEH writer at once and queues the text for the screen. flushFile
			/// forces the writer's buffer out before returning.
			/// </summary>
			public void SendTextToScreenAndBehFileBuffers(string text, bool flushFile = false)
			{
                // note that \r\n is required because of silly implemenation of RichTextBox don't allow just \n characters (see https://msdn.microsoft.com/en-us/library/system.windows.forms.richtextbox_methods(v=vs.110).aspx)
			    this.BEHfile.Write(text.Replace("\n", "\r\n"));
			    if (flushFile)
			    {
			        this.BEHfile.FlushText();
			    }
			    this.sb.Append(text);
			}

			/// <summary>
			/// Moves queued text into the text box on its UI thread. When called from another
			/// thread it posts itself with BeginInvoke and returns at once, so the buffer is
			/// emptied later, on the UI thread.
			/// </summary>
			public void FlushScreenText()
			{
				if (this.sb.Length == 0)
				{
					return;
				}

				if (this.textBoxOut.InvokeRequired)
				{
					this.textBoxOut.BeginInvoke(new MethodInvoker(delegate { FlushScreenText(); }));
					return;
				}

				// Keeps the screen text from growing indefinitely when the program runs for a long period of time.
				if (this.textBoxOut.Text.Length > 500000)
				{
					// Example: a box holding 600000 characters keeps its last 350000 and then gets
					// the new text.
					this.textBoxOut.Text = this.textBoxOut.Text.Substring(250000) + this.sb.ToString();
				}
				else
				{
					this.textBoxOut.AppendText(this.sb.ToString());
				}

				// Cleared only after the text is shown, so text queued while a posted call was
				// pending goes out together with it.
				this.sb.Clear();
				this.textBoxOut.ScrollToCaret();
				GalmevanLibrary.Tools.ScrollToBottom(this.textBoxOut);
			}
			/// <summary>
			/// Builds a size summary. Values under 1,000,000 are divided by 1000 and labelled kB;
			/// larger ones are shown in MB with one decimal, so 2,345,678 reads '2.3 MB'. Raw and
			/// native sizes are added only while those files are open. Returns '' when no data file
			/// was created.
			/// </summary>
			public string GetPlxFileSizeString()
			{
				if (dataFileObject == null)
				{
					return "";
				}
				string fileSizeString;
				if (dataFileObject.WriteFileSize < 1000000)
				{
					fileSizeString = "file size " + (dataFileObject.WriteFileSize/1000);
					fileSizeString += " kB";
				}
				else
				{
					fileSizeString = "file size " + (dataFileObject.WriteFileSize/1000000.0).ToString("F1") + " MB";
				}

				if (datafileRaw != null && datafileRaw.IsOpenForWriting())
				{
					if (datafileRaw.WriteFileSize < 1000000)
					{
						fileSizeString += ", raw file size " + (datafileRaw.WriteFileSize/1000);
						fileSizeString += " kB";
					}
					else
					{
						fileSizeString += ", raw file size " + (datafileRaw.WriteFileSize/1000000.0).ToString("F1") +
						                  " MB";
					}
				}

				// Only entry 0 is tested for being open. The sizes of all entries are then listed
				// with 1-based numbers.
				if (binaryFileNative != null && binaryFileNative[0].IsOpenForWriting())
				{
					fileSizeString += ", native file size";
					for (int i = 0; i < binaryFileNative.Length; i++)
					{
						if (binaryFileNative[i].WriteFileSize < 1000000)
						{
							fileSizeString += " (" + (i+1) + ") " + binaryFileNative[i].WriteFileSize/1000;
							fileSizeString += " kB";
						}
						else
						{
							fileSizeString += " (" + (i+1) + ") " + (binaryFileNative[i].WriteFileSize/1000000.0).ToString("F1") + " MB";
						}
					}
				}

				return fileSizeString;
			}
			public void ResetTime()
			{
				ElapsedSliceTicks = 0;
			}

			// Create binary files for recording ephys data.
			// Returns false if there was any error, in which case it is the caller's responsibility to cleanup resources and
			// prevent box from starting session.
			public bool CreateDataFiles(EphysChannelConfig config, bool recordRawOrNative, DataStructuresBase.FileFormats format, System.DateTime startTime, bool trackVideo)
		    {
		        // Flow: pick the writer, build the file names, choose the data folder and make it
		        // the current directory, write the main file's headers, open the BEH file, then
		        // optionally open raw or native files. A failure up to and including the BEH file
		        // returns false; raw or native failures only drop those outputs. The writer type
		        // comes from DaqMapObject.saveFileFormat, while the format argument goes to
		        // OpenForWriting.
		        string rawDataFolder = "";

		        // Cleared first, so after a failure below no writer from a previous session is
		        // reachable through PlxWriteEvent or GetPlxFileSizeString.
		        this.dataFileObject = null;
		        this.datafileRaw = null;
		        this.binaryFileNative = null;

		        // Only the PLX case creates a writer. NLX stops with a message, and any other
		        // format leaves the writer null, which the check below turns into a refusal.
		        switch (EventAggregatorPhys.daqManager.DaqMapObject.saveFileFormat)
		        {
		            case DataStructuresBase.FileFormats.PLX:
		                dataFileObject = new ClassLibraryShared.DataFilesPlexon();
		                break;
		            case DataStructuresBase.FileFormats.NLX:
		                System.Windows.Forms.MessageBox.Show("Saving to Neuralynx file format is not supported yet.");
		                return false;
		            default:
		                break;
		        }

		        this.extension = DataStructuresBase.extensionDictionary[EventAggregatorPhys.daqManager.DaqMapObject.saveFileFormat];

		        if (this.dataFileObject == null)
		        {
		            System.Windows.Forms.MessageBox.Show("Unable to create data files. Will not start session");
		            return false;
		        }

		        if (dataFileObject.IsOpenForWriting())
		        {
		            Program.ModelessError("Warning: PLX file from previous session is still open in " + ThisBoxID +
		                                  " will not start new session");
		            return false;
		        }

			    // Base name 'yyyy-MMdd-HHmm_' taken from startTime, with month, day, hour and
			    // minute padded to two digits. Every session file shares this base.
			    string baseFilename = startTime.Year + "-" + startTime.Month.ToString("D2") + startTime.Day.ToString("D2") + "-" + startTime.Hour.ToString("D2") + startTime.Minute.ToString("D2") + "_";
				// SubjectName itself is changed, so later MPC headers also show 'Station <id>'.
				if (this.SubjectName == "0" || this.SubjectName == "-1")
				{
					this.SubjectName = "Station " + ThisBoxID.ToString();
				}

				// Example: subject 'R12' and program 'FR5' with USVmode on give
				// '<base>R12_FR5_USV'. The '.mpc', '.txt' and '_stimulations.txt' names are built
				// from the same stem.
				string suggestedPlxFilename = baseFilename + this.SubjectName;
				if (this.ProgramName != null && this.ProgramName.Length > 0)
				{
					suggestedPlxFilename += "_" + this.ProgramName;
				}

				if (Preferences.Get(Preferences.PreferenceBoolean.USVmode))
				{
					suggestedPlxFilename += "_USV";
				}

				this.EphysDataFilename = suggestedPlxFilename + "." + this.extension;

				MPCfilename = suggestedPlxFilename + ".mpc";
				BEHfile.Filename = suggestedPlxFilename + ".txt";
				TXTfile.Filename = suggestedPlxFilename + "_stimulations.txt";

				bool recordRawFlag = false;
				bool useNativeFile = false;
				// Raw and native are exclusive: the per-box option selects native, otherwise raw.
				if (recordRawOrNative)
				{
					useNativeFile = FormMain.formRawOptions.UseNativeFormat(ThisBoxIndex);
					recordRawFlag = !useNativeFile;
				}

				if (recordRawFlag)
				{
					EphysData_raw_filename = suggestedPlxFilename + "_raw." + this.extension;
					datafileRaw = new DataFilesPlexon();
				}
				else
				{
					EphysData_raw_filename = "";
				}

				ADBoard board;
				// One '_native<n>.dat' name and one FileBase per sub-device, so with two
				// sub-devices the names end in '_native1.dat' and '_native2.dat'.
				if (useNativeFile)
				{
					board = EventAggregatorPhys.boardList[ThisBoxIndex];
					if (board.IsJaga())
					{
						binaryFileNative = new FileBase[board.NumSubDevices];
						for (int i = 0; i < board.NumSubDevices; i++)
						{
							EphysData_native_filename[i] = suggestedPlxFilename + "_native" + (i + 1) + ".dat";
							this.binaryFileNative[i] = new FileBase();
						}
					}
					else // native format is currently supported only for Jaga boards
					{
						this.EphysData_raw_filename = "";
						useNativeFile = false;
					}
				}
				else
				{
					EphysData_native_filename[0] = EphysData_native_filename[1] = "";
				}

				// Ephys sessions save under EphysDataFolder and other sessions under
				// SessionTextDataFolder. A missing folder falls back, with a warning, to the
				// folder .NET returns for SpecialFolder.Personal.
				string str = RecordEphys ?
					Preferences.Get(Preferences.PreferenceString.EphysDataFolder) :
					Preferences.Get(Preferences.PreferenceString.SessionTextDataFolder);

				// make sure data folder exists
				if (!Directory.Exists(str))
				{
					GalmevanLibrary.Tools.MessageBoxTopMost("Warning: could not find data directory:\r\n\r\n\"" + str +
					                        "\"\r\n\r\nWill save to MyDocuments, but you should fix folder settings in preferences.", "");
					str = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				}

			    try
				{
					// SetCurrentDirectory changes the current directory of the whole process.
					// Every relative file name opened afterwards resolves against it, including
					// the MPC append file in CloseFilesAndResetEnv.
					Directory.SetCurrentDirectory(str); // this could fail because directory doesn't exist
				}
				catch (Exception ex)
				{
					System.Windows.Forms.MessageBox.Show("Error \"" + ex.Message + "\" while navigating to data folder \"" + str + "\".  Make sure folder exists and that you have access to it.");
					return false;
				}

				// Without a channel config no board is used, so no ephys channel headers can be
				// written and the channel count stays 0.
				if (config == null)
				{
					board = null;
				}
				else
				{
					board = EventAggregatorPhys.boardList[ThisBoxIndex];
				}
				// Video tracking adds two continuous channels, X and Y.
				int videoTrack_channels = trackVideo ? 2 : 0;

				// True when board.IsNiDAQ() is true and DiscardTopBitsForLFP is on. It changes the
				// voltage fields written in the headers and sets the overvoltage ratio used for
				// channel gains to 1.
				bool usingTrueRawEphysData = board != null
				                         && board.IsNiDAQ()
				                         && Preferences.Get(Preferences.PreferenceBoolean.DiscardTopBitsForLFP);

				int numActivatedChannels;
				if (board != null)
				{
					numActivatedChannels = board.GetNumActivatedChannelsInStation;
				}
				else
				{
					numActivatedChannels = 0;
				}

				// Headers are written only if the file opens. Otherwise the file is deleted and
				// false returned.
				if (dataFileObject.OpenForWriting(this.EphysDataFilename, false, true, format))
				{
					int HighestDefinedEventNumber = EventNames.HighestDefinedEventNumber;

					// RecordEphys is forced off when there is no config or this box has no entry
					// in VirtualUnitInfoArray. In that case the else branch writes a header with
					// no spike or LFP channels.
					if (config == null)
					{
						RecordEphys = false;
					}
					else if (ThisBoxIndex < 0 || ThisBoxIndex >= config.VirtualUnitInfoArray.Length)
					{
						RecordEphys = false;
					}

					int numActiveChannels = 0;
					if (RecordEphys)
					{
						BufferConfig bufConfig = EventAggregatorPhys.boardList[ThisBoxIndex].bufferConfig;

						// Counts non-null unit entries among the first numActivatedChannels,
						// capped at the station array's length. For example, entries [u, null, u,
						// u] give numActiveChannels 3.
						var station = config.VirtualUnitInfoArray[ThisBoxIndex];
						if (station.Length < numActivatedChannels)
						{
							numActivatedChannels = station.Length;
						}

						for (int i = 0; i < numActivatedChannels; i++)
						{
							if (station[i] != null)
							{
								numActiveChannels++;
							}
						}

						string versionID = board.DevInfo.DeviceShortName + "\t" + startTime.ToString("yyyy-MM-dd HH:mm:ss.fff");

						// Half the digitizer range times 1000: a range of 10 gives 5000. Values at
						// or above 65535 are clamped, because the header fields are ushort.
						int theoreticalPeakVoltScaled = (int)(board.MaxDigitizationVoltageRangeAssumingUnityDaqGain[ThisBoxIndex] / 2 * 1000);
						if (theoreticalPeakVoltScaled >= ushort.MaxValue)
						{
							System.Windows.Forms.MessageBox.Show("Warning: voltage times gain exceeds 65535. Header scaling may be inaccurate:\r\n\r\n" + theoreticalPeakVoltScaled);
							theoreticalPeakVoltScaled = ushort.MaxValue;
						}

						// Continuous channel count is numActiveChannels * 2 (an LFP and a filtered
						// channel each) plus the video channels. For example, 3 active channels
						// with tracking give 8.
						DataFilesPlexon.PlxFileHeader fileHeader = new DataFilesPlexon.PlxFileHeader(
							board.VirtualAcquisitionSampleRate,
							numActiveChannels, HighestDefinedEventNumber,
							numActiveChannels * 2 + videoTrack_channels,
							bufConfig.SpikeWaveNumSamples, bufConfig.PreSpikeSamples,
							16, // 16 bit
							(ushort)(theoreticalPeakVoltScaled / board.DevInfo.SaveFileOvervoltageRatio),
							(ushort)(usingTrueRawEphysData ? theoreticalPeakVoltScaled / board.DevInfo.SaveFileOvervoltageRatio : theoreticalPeakVoltScaled),
							(ushort)board.GetPreampGain(ThisBoxIndex),
							(byte)(board.DisplayScaleFactorBits[ThisBoxIndex] - board.DevInfo.SaveFileOvervoltageBits),
							(byte)config.Trodalness[ThisBoxIndex], versionID, startTime);

						dataFileObject.WriteHeader(fileHeader, new FileBase.SelectiveSaveParameters());

						// Spike channel numbers follow the channel position (i + 1), not the
						// count, so a null entry leaves a gap. The threshold is multiplied by
						// Get16_bitQuantaPerVolts before being written.
						for (int i = 0; i < numActivatedChannels; i++)
						{
							VirtualUnitInfo v = station[i];
                            if (v != null)
                            {
                                dataFileObject.WriteSpikeChannelHeader( new DataFilesPlexon.PlxSpikeChanHeader(
                                    "Spike"+(i + 1), i + 1, 
                                    (int)v.DaqGain, 
                                    (int)(v.ThresholdVoltage * board.Get16_bitQuantaPerVolts(ThisBoxIndex)),
                                    null, 
                                    config.GetVirtualRefChannelSpike(v) + 1));  
                            }
						}
					}
					else
					{
                        // Header without spike or LFP channels: only events and, with tracking,
                        // the two video channels, at the box's target sample rate.
                        dataFileObject.WriteHeader(new DataFilesPlexon.PlxFileHeader(
                                MasterClock.GetTargetSampleRateFromBoxIndex(ThisBoxID - Preferences.FirstBoxID),
                                0, HighestDefinedEventNumber, videoTrack_channels,
                                0, 0, 0, 0, 0, 1, 0, 1, "", startTime),
                            null);
					}

					// One event header per index from 0 to HighestDefinedEventNumber - 1, named
					// from EventNameArray.
					for (int i = 0; i < HighestDefinedEventNumber; i++)
					{
						if (i < EventNames.HighestDefinedEventNumber)
						{
							dataFileObject.WriteEventHeader(new DataStructuresBase.EventHeader(EventNames.EventNameArray[i].ToString(), i));
						}
						else
						{
							dataFileObject.WriteEventHeader(new DataStructuresBase.EventHeader("UserEvent" + i, i));
						}
					}

					if (RecordEphys)
					{
						// Channel gains are multiplied by this ratio; it is 1 when true raw
						// samples are saved.
						int SaveFileOvervoltageRatio = usingTrueRawEphysData ? 1 : board.DevInfo.SaveFileOvervoltageRatio;

						// Write LFP headers before waveform channels headers because we want to change the
						// numbering and time ordering in which headers are written.  The original code (which
						// wrote headers in order of the selected column) produced headers like Ch1, Ch2, Ch3,...
						// Ch64, Ch65, Ch66.  This would be harder to debug.  Better to get LFP channels written
						// before waveform channels.
						for (int i = 0; i < numActivatedChannels; i++)
						{
							var vui = config.VirtualUnitInfoArray[ThisBoxIndex][i];
							if (vui != null)
							{
								dataFileObject.WriteContinuousChannelHeader(
                                    new DataFilesPlexon.PlxContinuousChannelHeader("LFP" + (i + 1), i + 1,
									board.LfpSampleRate,
									(int)(vui.DaqGain * SaveFileOvervoltageRatio),
									(int)board.GetPreampGain(ThisBoxIndex)));
							}
						}

						// Filtered channels are named 'USV<n>' in USVmode and 'Filtered<n>'
						// otherwise, and numbered after the LFP block: with numActivatedChannels
						// 4, Filtered1 is channel 5.
						string continuousChanName = Preferences.Get(Preferences.PreferenceBoolean.USVmode) ? "USV" : "Filtered";

						int numTurnedOn = 0;
						for (int i = 0; i < numActivatedChannels; i++)
						{
							var v = config.VirtualUnitInfoArray[ThisBoxIndex][i];
							if (v != null)
							{
								dataFileObject.WriteContinuousChannelHeader(
                                    new DataFilesPlexon.PlxContinuousChannelHeader(continuousChanName + (i + 1), numActivatedChannels + (i + 1),
									board.VirtualAcquisitionSampleRate,
									(int)(SaveFileOvervoltageRatio * v.DaqGain),
									(int)board.GetPreampGain(v.BoxIndex)));

								if (v.RecordAllFilteredSamples)
								{
									numTurnedOn++;
								}
							}
						}

						// The all-samples warning is suppressed in USVmode.
						if (numTurnedOn > 0 && !Preferences.Get(Preferences.PreferenceBoolean.USVmode))
						{
							GalmevanLibrary.Tools.ModelessMessageBox("Warning: You have enabled \"all-samples\" recording for "+numTurnedOn+" channels. This could produce very large files.");
						}
					}

					if (trackVideo)
					{
						// Video channels follow the 2 * numActiveChannels LFP and filtered
						// channels: with 4 active channels, X is channel 9 and Y is channel 10.
						firstVideoTrackChannelIndex = 2 * numActiveChannels;
						for (int t = 0; t < videoTrack_channels; t++)
						{
							dataFileObject.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("VideoTrack" + ((t == 0) ? "X" : "Y"), firstVideoTrackChannelIndex + 1 + t, videoTrack.ActualSampleRate, 1, 1));
						}
					}

					dataFileObject.SignalHeadersFinished();
				}
				else
				{
					// Handles case where we can't open Plx file because it is in use by another process.
				    dataFileObject.Delete();
					dataFileObject.CloseForWriting();
					return false;
				}

				// The BEH file opens under the name set above. Success restarts ElapsedSliceTicks,
				// so Ticks inputs count from the session start.
				if (BEHfile.OpenForWriting(""))
				{
					ResetTime();
				}
				else
				{
					// Handles case where we can't open the session text file.
					dataFileObject.Delete();
					dataFileObject.CloseForWriting();
					return false;
				}


                // Created raw files
                if (recordEphys & recordRawOrNative)
				{
					// Raw and native outputs exist only when ephys is recorded. Changing directory
					// here moves the process's current directory again, so later relative opens,
					// including the MPC append at close, land in this folder.
					rawDataFolder = Preferences.Get(Preferences.PreferenceString.RawNativeDataFolder);
					// if the raw folder is not specified, save to the data folder
					if (rawDataFolder == "")
					{
						rawDataFolder = str;
					}

					try
					{
						Directory.SetCurrentDirectory(rawDataFolder);
					}
					catch (Exception ex)
					{
						// A folder failure drops raw and native output but keeps the session,
						// since the main file is already open.
						Program.ModelessError("Error \"" + ex.Message + "\" while navigating to raw data folder \"" + rawDataFolder + "\". Make sure folder exists and that you have access to it. Will not record raw data, but standard ephys data will still be recorded.");
						recordRawOrNative = false;
						recordRawFlag = false;
						useNativeFile = false;
					}

					// The raw header has one continuous channel per active unit plus the video
					// channels. Each raw channel is named 'Raw<n>', where n is its position + 1.
					if (recordRawFlag && datafileRaw.OpenForWriting(EphysData_raw_filename, false, true, format))
					{
						int HighestDefinedEventNumber = EventNames.HighestDefinedEventNumber;

					    int numActiveChannels = 0;
						for (int i = 0; i < numActivatedChannels; i++)
						{
							if (config.VirtualUnitInfoArray[ThisBoxIndex][i] != null)
							{
								numActiveChannels++;
							}
						}

						int theoreticalPeakVoltScaled =
							(int)(board.MaxDigitizationVoltageRangeAssumingUnityDaqGain[ThisBoxIndex] / 2 * 1000);

						datafileRaw.WriteHeader(new DataFilesPlexon.PlxFileHeader(
							board.VirtualAcquisitionSampleRate,
							0, HighestDefinedEventNumber, numActiveChannels + videoTrack_channels,
							board.bufferConfig.SpikeWaveNumSamples, board.bufferConfig.PreSpikeSamples,
							16, // 16 bit
							(ushort)(theoreticalPeakVoltScaled / board.DevInfo.SaveFileOvervoltageRatio),
							(ushort)(theoreticalPeakVoltScaled / ((usingTrueRawEphysData) ? board.DevInfo.SaveFileOvervoltageRatio : 1)),
							(ushort)board.GetPreampGain(ThisBoxIndex),
							(byte)(board.DisplayScaleFactorBits[ThisBoxIndex] - board.DevInfo.SaveFileOvervoltageBits),
							(byte)config.Trodalness[ThisBoxIndex], "", startTime), saveParameters: null);

						for (int i = 0; i < HighestDefinedEventNumber; i++)
						{
							if (i < EventNames.HighestDefinedEventNumber)
							{
								datafileRaw.WriteEventHeader(new DataStructuresBase.EventHeader(EventNames.EventNameArray[i].ToString(), i));
							}
							else
							{
								datafileRaw.WriteEventHeader(new DataStructuresBase.EventHeader("UserEvent" + i, i));
							}
						}

						for (int i = 0; i < numActivatedChannels; i++)
						{
							var vui = config.VirtualUnitInfoArray[ThisBoxIndex][i];
							if (vui != null)
							{
								datafileRaw.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("Raw" + (i + 1), i + 1, board.VirtualAcquisitionSampleRate, (int)vui.DaqGain, 1));
							}
						}

						if (trackVideo)
						{
							// Raw video channels follow the raw channels: with 3 active channels,
							// X is channel 4 and Y is channel 5.
							firstVideoTrackChannelRawIndex = numActiveChannels;
							for (int t = 0; t < videoTrack_channels; t++)
							{
								datafileRaw.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("VideoTrack" + ((t == 0) ? "X" : "Y"), firstVideoTrackChannelRawIndex + 1 + t, videoTrack.ActualSampleRate, 1, 1));
							}
						}

						firstVideoTrackChannelRawIndex = numActiveChannels;

						datafileRaw.SignalHeadersFinished();
					}
					else
					{
						// If the raw file did not open, it is closed and raw output is dropped;
						// the session continues.
						if (datafileRaw != null)
						{
							datafileRaw.CloseForWriting();
						}
						recordRawFlag = false;
					}

					if (useNativeFile)
					{
						// All or nothing: if any native file fails to open, every native file is
						// closed and native output is dropped.
						bool allNativeFilesOpened = true;
						for (int n = 0; n < binaryFileNative.Length; n++)
						{
							if (!binaryFileNative[n].OpenForWriting(EphysData_native_filename[n], true, true))
							{
								allNativeFilesOpened = false;
								break;
							}
						}

						if (!allNativeFilesOpened)
						{
							foreach (FileBase f in binaryFileNative)
							{
								f.CloseForWriting();
							}
							useNativeFile = false;
						}
					}
				}

				// Summary sent to the screen/BEH buffers and the diagnostic log. The raw and
				// native lines appear only for outputs that survived the steps above.
				string infoString =
					Program.GetDateTimeString(true) + ", Started script \"" + ProgramName + "\" for station " + Preferences.GetBoxIDFromIndex(ThisBoxIndex) +
					"\n == Saving data to folder      : " + str +
					"\n == Saving screen text to file : " + BEHfile.Filename +
					"\n == Saving ephys to file       : " + EphysDataFilename +
					"\n";

				if (recordEphys)
				{
					if (recordRawFlag)
					{
						infoString += " == Saving raw data to folder  : " + rawDataFolder + "\n";
						infoString += " == Saving raw data to file    : " + EphysData_raw_filename + "\n";
					}

					if (useNativeFile)
					{
						infoString += " == Saving native data to folder : " + rawDataFolder + "\n";
						for (int n = 0; n < this.binaryFileNative.Length; n++)
						{
							infoString += " == Saving native data to file   : " + EphysData_native_filename[n] + "\n";
						}
					}
				}

				this.SendTextToScreenAndBehFileBuffers("\n\n" + infoString + "\n");
                Program.AppendDiagnosticLogText(infoString);

				return true;
			}

		    /// <summary>
		    /// Writes the event to the main file and, when present, to the raw file, so both carry
		    /// the same events. Before CreateDataFiles has run it does nothing.
		    /// </summary>
		    public void PlxWriteEvent(short eventID, long timestamp)
		    {
		        if (this.dataFileObject != null)
		            dataFileObject.WriteEvent(eventID, timestamp, null);
		        if (this.datafileRaw != null)
		            datafileRaw.WriteEvent(eventID, timestamp, null);
		    }

		    public void PlxFlush()
		    {
		        if (dataFileObject != null)
		            this.dataFileObject.Flush();
		        if (this.datafileRaw != null)
		            this.datafileRaw.Flush();
		    }

			/// <summary>
			/// Shuts a session down in this order: screen text, BEH and TXT files, data-file
			/// headers, native files, the optional MPC append, then this box's outputs, and finally
			/// the unloaded mark. Each data-file step has its own empty catch, so a failure there,
			/// including a null writer, does not stop the later steps.
			/// </summary>
			public void CloseFilesAndResetEnv(bool writeMpcVariablesToDisk)
			{
				FlushScreenText();
				BEHfile.Close(); // don't bother doing smart appending -- it doesn't take much time to just save the whole thing
				TXTfile.Close();

				try
				{
				    dataFileObject.ReWriteHeaderForCurrentlyOpenFile(true, null);
				}
				catch
				{
				}
				try
				{
					if (this.datafileRaw != null)
					{
					    this.datafileRaw.ReWriteHeaderForCurrentlyOpenFile(true, null);
					}
				}
				catch
				{
				}

				try
				{
					if (this.binaryFileNative != null)
					{
						foreach (FileBase f in this.binaryFileNative)
						{
							f.CloseForWriting();
						}
					}
				}
				catch
				{
				}

				// With extension '' and OpenAppend, the file is named '!' followed by the current
				// date as yyyy-MM-dd, in the current directory. Each session appends one block to
				// it.
				var mpcFile = new ManagedTxtFile("");

				if (writeMpcVariablesToDisk)
				{
					try
					{
						mpcFile.OpenAppend();
						mpcFile.Write("\r\n\r\n");
						mpcFile.Write("Date:\t" + DateTime.Now.ToShortDateString() + "\r\n");
						mpcFile.Write("Time:\t" + DateTime.Now.ToShortTimeString() + "\r\n");
						mpcFile.Write("Subject:\t" + SubjectName + "\r\n");
						mpcFile.Write("Chamber:\t" + ThisBoxID + "\r\n");
						
						mpcFile.Write("\r\n");

						// Same sorted scalar order as WriteMpcData.
						foreach (KeyValuePair<string, decimal> kvp in this.VarDict)
						{
							mpcFile.Write(kvp.Key + ":\t" + kvp.Value.ToString() + "\r\n");
						}
						mpcFile.Write("\r\n");

						// Arrays print five per row, each row labelled with the index of its first
						// value. The last value, and any value equal to 987.987, is written with a
						// trailing blank line and no index label; with 6 values, value 5 therefore
						// appears unlabelled. Each VarValueDecimal goes to string.Format, and the
						// {0,13:N3} item right-aligns its ToString text in 13 characters.
						foreach (KeyValuePair<string, List<ScriptRunner.VarValueDecimal>> kvp in this.ArrayDict)
						{
							mpcFile.Write(kvp.Key + ":\r\n");
							List<ScriptRunner.VarValueDecimal> arrayValues = kvp.Value;
							for (int i = 0; i < arrayValues.Count; i++)
							{
								if (i == arrayValues.Count - 1 || arrayValues[i] == new ScriptRunner.VarValueDecimal(987.987m))
								{
									mpcFile.Write(string.Format("{0,13:N3}", arrayValues[i]) + "\r\n\r\n");
								}
								else
								{
									if (i%5 == 0)
									{
										mpcFile.Write(i + ":\t");
									}
									mpcFile.Write(string.Format("{0,13:N3}", arrayValues[i]));
									if (i%5 == 4)
									{
										mpcFile.Write("\r\n");
									}
									else
									{
										mpcFile.Write("\t");
									}
								}
							}
						}
						mpcFile.Close();
					}
					catch (Exception ex)
					{
						System.Windows.Forms.MessageBox.Show("Error \"" + ex.Message + "\" while writing MPC file");
					}
				}
				// Turns off every output of this box and pushes the change to the hardware.
				if (this.USB_ref != null)
				{
					USB_ref.VirtualOutputsForAllBoxes.ClearAll(ThisBoxID - Preferences.FirstBoxID);
					USB_ref.WriteVirtualLinesToHardware();
				}
				// Set last, so the unloaded event is raised only after the files are closed.
				LoadedAndNotStopped = false;
			}

			/// <summary>
			/// Ignored unless tracking was enabled before loading. Each sample may complete
			/// buffers, and those are written from this call.
			/// </summary>
			public void WriteVideoTracking(long t, short x, short y)
			{
				if (!recordVideoTracking)
				{
					return;
				}

				this.videoTrack.AddUpsampleTrackValue(t, x, y);
				if (this.videoTrack.HaveFilledBuffer())
				{
					WriteVideoTrackingBuffer();
				}

			}

			/// <summary>
			/// Drains every completed buffer. X goes to channel firstVideoTrackChannelIndex + 1 and
			/// Y to + 2 in the main file; the same data goes to the raw offsets when a raw file
			/// exists. Always returns true.
			/// </summary>
			private bool WriteVideoTrackingBuffer()
			{
				DataStructuresBase dataFileLocal = GetDatafileObject();
				DataStructuresBase datafileRawLocal = GetDatafileRawObject();

				short[] BufferX = null;
				short[] BufferY = null;
				long timestamp = 0;
			    int bufferLength = 0;
				// Get all data from FIFO buffer
				while (videoTrack.GetBuffer(ref timestamp, ref BufferX, ref BufferY, ref bufferLength))
				{
				    dataFileLocal.WriteContinuousRawData((short)(firstVideoTrackChannelIndex + 1), timestamp, BufferX, bufferLength, 0, 512);
				    dataFileLocal.WriteContinuousRawData((short)(firstVideoTrackChannelIndex + 2), timestamp, BufferY, bufferLength, 0, 512);

					if (datafileRawLocal != null)
					{
					    datafileRawLocal.WriteContinuousRawData((short)(firstVideoTrackChannelRawIndex + 1), timestamp, BufferX, bufferLength, 0, 512);
					    datafileRawLocal.WriteContinuousRawData((short)(firstVideoTrackChannelRawIndex + 2), timestamp, BufferY, bufferLength, 0, 512);
					}
				}

				return true;
			}

			public ClassLibraryShared.DataStructuresBase GetDatafileObject()
			{
				return this.dataFileObject;
			}

			public ClassLibraryShared.DataStructuresBase GetDatafileRawObject()
			{
				return this.datafileRaw;
			}

			/// <summary>
			/// Text-file wrapper around one TextWriter. Every write does nothing while the file is
			/// closed, so callers need not test whether it is open.
			/// </summary>
			public class ManagedTxtFile
			{
				private readonly string extension;

				public string Filename;

				private TextWriter tw;

				public ManagedTxtFile(string ext)
				{
					this.extension = ext;
				}

				/// <summary>
				/// Opens for appending a file named '!' + year-MM-dd in the current directory;
				/// Filename is used only in the error message. FileShare.Read lets other readers
				/// open the file meanwhile.
				/// </summary>
				public bool OpenAppend()
				{
					DateTime now = DateTime.Now;
					string appendFilename = "!" + now.Year + "-" + now.Month.ToString("00") + "-" + now.Day.ToString("00");
					try
					{
						FileStream stream = new FileStream(appendFilename, FileMode.Append, FileAccess.Write, FileShare.Read);
						this.tw = new StreamWriter(stream);
					}
					catch (Exception ex)
					{
						System.Windows.Forms.MessageBox.Show("Error \"" + ex.Message + "\" encountered while opening/creating file " + Filename + " to append to");
						this.tw = null;
						return false;
					}
					return this.tw != null;
				}

				/// <summary>
				/// An empty argument uses Filename. Existing files are never overwritten: if
				/// 'run.txt' exists, 'run_.txt' is used, then 'run__.txt'; the new name drops any
				/// directory and takes the constructor's extension. Any open writer is closed
				/// first. On failure it shows a message and returns false with the writer null.
				/// </summary>
				public bool OpenForWriting(string suggsetedFilename)
				{
					if (suggsetedFilename == null || suggsetedFilename.Length == 0)
					{
						suggsetedFilename = Filename;
					}
					string nameWithoutExtension = Path.GetFileNameWithoutExtension(suggsetedFilename);
					while (File.Exists(suggsetedFilename))
					{
						nameWithoutExtension += "_";
						suggsetedFilename = nameWithoutExtension + this.extension;
					}
					if (this.tw != null)
					{
						this.tw.Close();
					}
					try
					{
						FileStream stream = new FileStream(suggsetedFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
						this.tw = new StreamWriter(stream);
					}
					catch (Exception ex)
					{
						System.Windows.Forms.MessageBox.Show("Error \"" + ex.Message + "\" encountered while opening file " + Filename + " for writing");
						this.tw = null;
						return false;
					}
					return this.tw != null;
				}

				public void Write(string txt)
				{
					if (this.tw != null)
					{
						this.tw.Write(txt);
					}
				}

				/// <summary>
				/// Opens lazily with Filename on first use, and starts each text on a new line.
				/// </summary>
				public void OpenAndWrite(string txt)
				{
					if (this.tw == null)
					{
						OpenForWriting("");
					}
					if (this.tw != null)
					{
						this.tw.Write("\r\n");
						this.tw.Write(txt);
					}
				}

				/// <summary>
				/// Appends values starting at firstElementToWrite, each preceded by a tab;
				/// numSamples is capped at the array length.
				/// </summary>
				public bool WriteValueList(long timestamp, double[] values, int firstElementToWrite, int numSamples)
				{
					if (this.tw == null)
					{
						return false;
					}
					if (numSamples > values.Length)
					{
						numSamples = values.Length;
					}
					for (int i = 0; i < numSamples; i++)
					{
						this.tw.Write("\t" + values[firstElementToWrite + i].ToString());
					}
					return true;
				}

				public void FlushText()
				{
					if (this.tw != null)
					{
						this.tw.Flush();
					}
				}

				/// <summary>
				/// Flushes, closes and nulls the writer, so a repeated Close or a later Write does
				/// nothing.
				/// </summary>
				public void Close()
				{
					if (this.tw != null)
					{
						this.tw.Flush();
						this.tw.Close();
						this.tw = null;
					}
				}
			}
		}

		/// <summary>
		/// One executable step of a statement or of the preamble. Arguments are held either as Expr
		/// values (exprList) or as plain strings (stringArgList). The constructor used decides
		/// which list exists, and EvalCommand reads the lists by position according to key.
		/// </summary>
		public class Command
		{
			private readonly ScriptRunner.Keyword key;

			private readonly List<ScriptRunner.Expr> exprList;

			private readonly List<string> stringArgList;

			public TextLocation textLocation;

			/// <summary>
			/// Drives one output and records it as an event; during a check neither happens.
			/// </summary>
			private void OnOff(ScriptRunner.Env e, int outputNumber, ScriptRunner.Keyword key)
			{
				if (e.USB_ref != null && !e.CheckCodeFlag) //added check code flag in here to make sure script is checked and doesn't wait 10 secs if trying to turn off at start
				{
					e.USB_ref.VirtualOutputsForAllBoxes.SetState(e.ThisBoxIndex, outputNumber, key == ScriptRunner.Keyword.On);
				}

				double curTime = MasterClock.GetBoxTicks(e.ThisBoxIndex);
                // Need casting cast "(short)" because plx channels require short.

				if (!e.CheckCodeFlag)
				{
                    // These are output event codes: On writes 50 + line index and Off writes
                    // 100 + line index, as the event names and the input codes count them (output 1
                    // is 50). The cast to short is needed because Plexon event channels are 16-bit.
                    e.PlxWriteEvent((short)(outputNumber - 1 + (key == ScriptRunner.Keyword.On ? EventNameListClass.PLX_OUTPUT_ON_EVENTS : EventNameListClass.PLX_OUTPUT_OFF_EVENTS)), (long)curTime);
				}
			}

			private void WriteLogFileText(ScriptRunner.Env e, string t)
			{
				e.SendTextToScreenAndBehFileBuffers(t);
			}

			private void WriteNumber(ScriptRunner.Env e, decimal d)
			{
				e.SendTextToScreenAndBehFileBuffers(d.ToString());
			}

			private void WriteEvent(ScriptRunner.Env e, short eventNumber)
			{
				e.PlxWriteEvent(eventNumber, (long)MasterClock.GetBoxTicks(e.ThisBoxIndex));
			}

			private void SetEventName(ScriptRunner.Env e, int eventNum, string eventName)
			{
				e.EventNames.SetEventName(eventNum, eventName);
			}

			/// <summary>
			/// Keyword-only command; both argument lists stay null.
			/// </summary>
			public Command(ScriptRunner.Keyword _key, TextLocation loc)
			{
				this.key = _key;
				this.stringArgList = null;
				this.exprList = null;
				textLocation = loc;
			}

			/// <summary>
			/// Single string argument; Goto reads its target state from stringArgList[0].
			/// </summary>
			public Command(ScriptRunner.Keyword _key, string arg1, TextLocation loc)
			{
				this.key = _key;
				this.stringArgList = new List<string>(1)
				{
					arg1
				};
				textLocation = loc;
			}

			public Command(ScriptRunner.Keyword _key, List<string> _stringArgList, List<ScriptRunner.Expr> _exprList, TextLocation loc)
			{
				this.key = _key;
				this.stringArgList = _stringArgList;
				this.exprList = _exprList;
				textLocation = loc;
			}

			public Command(ScriptRunner.Keyword _key, ScriptRunner.Expr expr, TextLocation loc)
			{
				this.key = _key;
				this.exprList = new List<ScriptRunner.Expr>
				{
					expr
				};
				textLocation = loc;
			}

			public Command(ScriptRunner.Keyword _key, List<string> strings, TextLocation loc)
			{
				this.key = _key;
				this.stringArgList = strings;
				textLocation = loc;
			}

			public Command(ScriptRunner.Keyword _key, List<ScriptRunner.Expr> _exprList, TextLocation loc)
			{
				this.key = _key;
				this.exprList = _exprList;
				textLocation = loc;
			}

			public Command(ScriptRunner.Keyword _key, string arg1, ScriptRunner.Expr expr, TextLocation loc)
			{
				this.key = _key;
				this.stringArgList = new List<string>(1);
				this.exprList = new List<ScriptRunner.Expr>();
				this.stringArgList.Add(arg1);
				this.exprList.Add(expr);
				textLocation = loc;
			}

			/// <summary>
			/// Each number becomes a constant Expr at the command's location, so these values are
			/// evaluated like any other argument.
			/// </summary>
			public Command(ScriptRunner.Keyword _key, string argString1, List<ScriptRunner.VarValueDecimal> numberList, TextLocation loc)
			{
				this.key = _key;
				this.stringArgList = new List<string>(1)
				{
					argString1
				};
				this.exprList = new List<ScriptRunner.Expr>();
				foreach (ScriptRunner.VarValueDecimal d in numberList)
				{
					this.exprList.Add(new ScriptRunner.Expr(d.val, loc));
				}
				textLocation = loc;
			}

			public bool IsVarAlias()
			{
				return this.key == ScriptRunner.Keyword.VarAlias;
			}

			public void AppendExprArg(ScriptRunner.Expr exp)
			{
				this.exprList.Add(exp);
			}

			/// <summary>
			/// Runs the command against Env and returns false after adding an error to
			/// ErrorWarningList. A jump sets newStateName; an IF can instead set newCommandNumber,
			/// the index inside the statement where execution continues. In check mode errors are
			/// collected and evaluation goes on where it can, so one pass reports several problems.
			/// Keywords without a case here do nothing and return true.
			/// </summary>
			public bool EvalCommand(ScriptRunner.Env e, out string newStateName, out int newCommandNumber)
			{
				bool isExprOK = true;
				newStateName = "";
				newCommandNumber = -1;
				switch (key)
				{
					// Only declares names with value 0; existing variables keep their values.
					case ScriptRunner.Keyword._VarList:
						{
							foreach (string current in stringArgList)
							{
								e.AddVarNameIfNotPresent(current);
							}
						}
						break;
					case ScriptRunner.Keyword.Add:
					case ScriptRunner.Keyword.Sub:
						{
							// One assignment target per expression; each is raised or lowered by
							// exactly 1.
							if (exprList.Count == 0)
							{
                                e.AppendError(textLocation, KeyNameDictionary[key] + " keyword is not followed by variable name.");
								return false;
							}
						    e.VarChanged = true;
							for (int i = 0; i < exprList.Count; i++)
							{
								string expName = "";
								int expSubscript;
								if (!exprList[i].EvalLValue(e, ref expName, out expSubscript))
								{
									isExprOK = false;
									if (e.CheckCodeFlag)
									{
										continue;
									}
									return false;
								}
								// A negative subscript means a scalar. It is created at 0 if
								// needed, so 'ADD X' on a new X yields 1.
								if (expSubscript < 0)
								{
									e.AddVarNameIfNotPresent(expName);
									if (!e.CheckCodeFlag)
									{
										if (key == Keyword.Add)
										{
											e.VarDict[expName] = e.VarDict[expName] + decimal.One;
										}
										else
										{
											e.VarDict[expName] = e.VarDict[expName] - decimal.One;
										}
									}

									continue;
								}
								if (!e.ArrayDict.ContainsKey(expName))
								{
									e.AppendError(textLocation, "Array \"" + expName +
									                                                        "\" was not defined using LIST or DIM");
									isExprOK = false;
									if (!e.CheckCodeFlag)
									{
										return false;
									}
								}
								List<ScriptRunner.VarValueDecimal> list = e.ArrayDict[expName];
								if (expSubscript >= list.Count)
								{
                                    // During a check, a subscript built from variables is not
                                    // reported, because its value is unknown before a run; a
                                    // literal subscript is reported.
                                    if (!e.CheckCodeFlag || e.IsExprEvalReliable)
                                    {
                                        e.AppendError(exprList[i].GetTextLocation(), "Subscript " + expSubscript + " for array \"" + expName.ToUpper() + "\" exceeds array maximum index " + (list.Count - 1));
                                        isExprOK = false;
									}
									if (!e.CheckCodeFlag)
									{
										return false;
									}
								}
								if (!e.CheckCodeFlag)
								{
									if (key == ScriptRunner.Keyword.Add)
									{
										list[expSubscript].val += 1.0m;
									}
									else
									{
										list[expSubscript].val -= 1.0m;
									}
								}
							}
							if (isExprOK)
							{
								break;
							}
							return false;
						}
					// Expressions come in pairs: a target at the even index and its value after
					// it. 'SET A = 5, B = 3' holds [A, 5, B, 3] and assigns A, then B.
					case ScriptRunner.Keyword.Set:
						{
							if (exprList.Count == 0)
							{
								e.AppendError(textLocation, "SET command lacks arguments");
								return false;
							}
							e.VarChanged = true;
							for (int i = 0; i < exprList.Count; i += 2)
							{
								string expName = "";
								int expSubscript;
								if (!exprList[i].EvalLValue(e, ref expName, out expSubscript))
								{
									if (!e.CheckCodeFlag)
									{
										return false;
									}
									isExprOK = false;
									continue;
								}
								// An odd count leaves the last target without a value; this
								// returns false at once, even during a check.
								if (i + 1 >= exprList.Count)
								{
									e.AppendError(textLocation, "SET variable lacks assignment");
									return false;
								}
								decimal value;
								// Evaluation errors such as division by zero are caught and
								// reported at the value's location. A check then carries on with
								// 0.
								try
								{
									value = exprList[i + 1].EvalExpr(e);
								}
								catch (Exception ex)
								{
									e.AppendError(exprList[i + 1].GetTextLocation(), ex.Message);
									isExprOK = false;
									if (!e.CheckCodeFlag)
									{
										return false;
									}
									value = 0.0m;
								}
								if (expSubscript < 0)
								{
									e.AddVarNameIfNotPresent(expName);
									if (!e.CheckCodeFlag)
									{
										e.VarDict[expName] = value;
									}
									e.VarChanged = true;
								}
								else if (!e.ArrayDict.ContainsKey(expName))
								{
									e.AppendError(textLocation, "Array " + expName + " was not defined using LIST or DIM");
									isExprOK = false;
									if (!e.CheckCodeFlag)
									{
										return false;
									}
								}
								else
								{
									List<ScriptRunner.VarValueDecimal> list = e.ArrayDict[expName];
									if (!e.CheckCodeFlag)
									{
										list[expSubscript].val = value;
										e.VarChanged = true;
									}
								}
							}
							if (isExprOK)
							{
								break;
							}
							return false;
						}
					// Beeps once at 1000 Hz for 500 ms, and not during checks. Alertoff has no
					// case here, so it does nothing.
					case ScriptRunner.Keyword.Alerton:
						{
							if (e.CheckCodeFlag)
							{
								break;
							}
							Console.Beep(1000, 500);
						}
						break;
					case ScriptRunner.Keyword.Goto:
					{
					    // Returns the target unchecked; EvalStatement validates it against the
					    // state set and the special states.
					    newStateName = stringArgList[0];
					    return true;
					}
					// The condition is exprList[1], and a value greater than zero counts as true.
					// A check evaluates the condition when it is present but always continues down
					// the true path.
					case ScriptRunner.Keyword.If:
						bool cond;
						if (e.CheckCodeFlag)
						{
							if (exprList.Count >= 2)
							{
								cond = exprList[1].EvalExpr(e) > 0.0m;
							}
							else
							{
								cond = true; // if CheckCodeFlag is true, do both possibilities out of naivety about what is really true
							}
						}
						else
						{
							cond = exprList[1].EvalExpr(e) > 0.0m;
						}
						// False during a run: with a third expression, its value becomes the
						// command index where the statement resumes, which skips the true branch.
						// Without one, the jump to 'SX' keeps the current state.
						if ((!e.CheckCodeFlag) && !cond)
						{
							if (exprList.Count >= 3)
							{
								newCommandNumber = (int) exprList[2].EvalExpr(e);
								break;
							}
							newStateName = "SX";
							return true;
						}
						break;
					case ScriptRunner.Keyword.Off:
					case ScriptRunner.Keyword.On:
						{
						    // Each argument is evaluated and cast to short, so 'ON 2, 4' drives
						    // outputs 2 and 4, and arguments may be expressions.
						    foreach (Expr exp in exprList)
						    {
						        short outputNumberArg = (short) exp.EvalExpr(e);
						        OnOff(e, outputNumberArg, key);
						    }
						}
						break;
					case ScriptRunner.Keyword.Z:
						{
						    // Accepted values run from 1 to MAX_ZK_FLAGS - 1. A pulse marks the
						    // flag at index value - 1 as pending, and #Z inputs see it after the
						    // next UpdateOutputZKFlags.
						    foreach (Expr exp in exprList)
						    {
						        int zArg = (int) exp.EvalExpr(e);
						        if ((zArg >= Preferences.MAX_ZK_FLAGS) || (zArg < 1))
						        {
						            if (!e.CheckCodeFlag || e.IsExprEvalReliable)
						            {
						                e.AppendError(
						                    textLocation,
						                        "Z pulse command has value " + zArg +
						                        " that is outside allowed range 1-" +
						                        Preferences.MAX_ZK_FLAGS);
						                isExprOK = false;
						                if (!e.CheckCodeFlag)
						                {
						                    return false;
						                }
						            }
						        }
						        if (!e.CheckCodeFlag)
						        {
						            e.ZFlags[zArg - 1].Set();
						        }
						    }
						    if (isExprOK)
						    {
						        break;
						    }
						    return false;
						}
					// Expressions pair a slot with a value; the label comes from stringArgList at
					// the pair's number. 'SHOW 1, COUNT, X' gives exprList [1, X] and label
					// 'COUNT' for slot 1. A check only evaluates, and stops at a slot without a
					// value.
					case ScriptRunner.Keyword.Show:
						{
							int num = 0;
							while (num * 2 < exprList.Count)
							{
								int slot = (int) exprList[num * 2].EvalExpr(e);
								if (e.CheckCodeFlag)
								{
									if (num * 2 + 1 >= exprList.Count)
									{
										break;
									}
									exprList[num * 2 + 1].EvalExpr(e);
								}
								else
								{
									e.OutputStrings[slot] = stringArgList[num];
									e.OutputValues[slot] = exprList[num * 2 + 1].EvalExpr(e);
									e.OutputTextChanged[slot] = true;
								}
								num++;
							}
							break;
						}
					case ScriptRunner.Keyword.VarAlias:
						// OrderedDictionary.Add throws ArgumentException when the alias name is
						// already present.
						e.VarAlias.Add(this.stringArgList[0], this.exprList[0]);
						break;

					// ExtendedCommands, i.e. those that write files to disk
					case ScriptRunner.Keyword.SendEventName:
					{
					    // Extended commands change event names or write output, so a check skips
					    // them entirely, without evaluating their arguments.
					    if (e.CheckCodeFlag)
					        break;
                        // exprList[0] is the event number and exprList[1] must be a string
                        // constant; any other expression yields ''.
                        SetEventName(e, (int)exprList[0].EvalExpr(e), exprList[1].EvalStringExpr());
					    break;
					}
					case ScriptRunner.Keyword.SendEvent:
                    {
                        if (e.CheckCodeFlag)
                            break;
					    WriteEvent(e, (short)exprList[0].EvalExpr(e));
					    break;
					}
					case ScriptRunner.Keyword.SendText:
					{
					    if (e.CheckCodeFlag)
					        break;
					    WriteLogFileText(e, exprList[0].EvalStringExpr());
					    break;
					}
					case ScriptRunner.Keyword.SendNumber:
					{
					    if (e.CheckCodeFlag)
					        break;
					    WriteNumber(e, exprList[0].EvalExpr(e));
					    break;
					    }

				}

				return true;
			}

			/// <summary>
			/// Debug text: the keyword name, then expressions in parentheses and string arguments
			/// in quotes. For example, SET with [A, 5] prints 'set(A, 5)'.
			/// </summary>
			public override string ToString()
			{
				string text = ScriptRunner.KeyNameDictionary[this.key];
				if (this.exprList != null && this.exprList.Count > 0)
				{
					text += "(";
					foreach (ScriptRunner.Expr current in this.exprList)
					{
						text += current.ToString();
						if (current != this.exprList[this.exprList.Count - 1])
						{
							text += ", ";
						}
					}
					text += ")";
				}
				if (this.stringArgList != null && this.stringArgList.Count > 0)
				{
					text += " (";
					foreach (string current2 in this.stringArgList)
					{
						text = text + "\"" + current2 + "\"";
						if (current2 != this.stringArgList[this.stringArgList.Count - 1])
						{
							text += ", ";
						}
					}
					text += ")";
				}
				return text;
			}
		}

		/// <summary>
		/// Inputs plus commands: when any input is satisfied, the commands run in order. Input
		/// evaluation keeps state between slices (tick deadlines and tallies), and SetInputTargets
		/// arms it when the owning state becomes active.
		/// </summary>
		public class Statement
		{

			private readonly List<ScriptRunner.Input> inputList;

			private List<ScriptRunner.Command> commandList;

			/// <summary>
			/// Value of ElapsedSliceTicks at which a Ticks input fires; -1 when not armed.
			/// </summary>
			private long timeTrigger;

			public TextLocation TextLocation;

			/// <summary>
			/// Toggle-on state of a one-based input number; false without hardware.
			/// </summary>
			private bool IsToggled(ScriptRunner.Env e, int inputNumberEval)
			{
				if (e.USB_ref == null)
				{
					return false;
				}
				return e.USB_ref.VirtualInputsForAllBoxes.GetToggleOn(e.ThisBoxID - Preferences.FirstBoxID, inputNumberEval);
			}

			/// <summary>
			/// Current level of a one-based input number; false without hardware.
			/// </summary>
			private bool IsOn(ScriptRunner.Env e, int inputNumberEval)
			{
				if (e.USB_ref == null)
				{
					return false;
				}
				return e.USB_ref.VirtualInputsForAllBoxes.GetState(e.ThisBoxID - Preferences.FirstBoxID, inputNumberEval);
			}
			/// <summary>
			/// Builds inputs from three parallel lists by position, and throws if the count or
			/// number list is shorter than the type list. With no type list there are no inputs,
			/// and IsInputMet never returns true for the statement.
			/// </summary>
			public Statement(List<ScriptRunner.Expr> inputCount, List<ScriptRunner.InputType> inputType, List<ScriptRunner.Expr> inputNumber, TextLocation loc)
			{
				this.inputList = new List<ScriptRunner.Input>();
				if (inputType != null)
				{
					for (int i = 0; i < inputType.Count; i++)
					{
						if (inputCount.Count <= i || inputNumber.Count <= i)
						{
							throw new Exception("Creating input statement with unequal numbers of input types, counts, and/or numbers");
						}
						this.inputList.Add(new ScriptRunner.Input(inputCount[i], inputNumber[i], inputType[i]));
					}
				}
				this.timeTrigger = -1L;
				this.setLoc(loc);
			}

			private void setLoc(TextLocation loc)
			{
				this.TextLocation = loc;
				this.commandList = new List<ScriptRunner.Command>();
			}
			/// <summary>
			/// Unconditional statement: it has one None input, so IsInputMet returns true on every
			/// evaluation.
			/// </summary>
			public Statement(ScriptRunner.Command instr, TextLocation location)
			{
				this.setLoc(location);
				this.inputList = new List<ScriptRunner.Input>
				{
					new ScriptRunner.Input(new ScriptRunner.Expr(1.0m, location), new ScriptRunner.Expr(-1.0m, location), ScriptRunner.InputType.None)
				};
				this.commandList.Add(instr);
			}

			public void AddCommand(ScriptRunner.Command cmd)
			{
				this.commandList.Add(cmd);
			}

			public int GetNumInstructions()
			{
				if (this.commandList == null)
				{
					return 0;
				}
				return this.commandList.Count;
			}

			/// <summary>
			/// Arms the inputs when the state is entered. For Ticks, deadline = ElapsedSliceTicks +
			/// (count + 0.00001 - 1), truncated, so a count of 5 at tick 100 gives 104. The 0.00001
			/// stops a count stored just below an integer from truncating one lower. Pulse and
			/// response inputs restart their tallies, and any other type clears the deadline, so
			/// the order of inputs in the list matters.
			/// </summary>
			public void SetInputTargets(ScriptRunner.Env e)
			{
				if (this.inputList == null || this.inputList.Count == 0)
				{
					return;
				}
				this.timeTrigger = -1L;
				foreach (ScriptRunner.Input current in this.inputList)
				{
					switch (current.Type)
					{
						case InputType.Ticks:
							decimal offset = current.Count.EvalExpr(e) + 0.00001m - 1.0m;
							this.timeTrigger = e.ElapsedSliceTicks + (long)offset;
							break;
						case InputType.ZPulse:
						case InputType.KPulse:
						case InputType.Response:
							current.SetMaxTallyResetCurrentTally(e);
							break;
						default:
							this.timeTrigger = -1L;
							break;
					}
				}
			}

			/// <summary>
			/// Inputs are alternatives: the first one satisfied ends the check with true. An empty
			/// list returns false.
			/// </summary>
			public bool IsInputMet(ScriptRunner.Env e)
			{
				foreach (ScriptRunner.Input current in this.inputList)
				{
					switch (current.Type)
					{
						case ScriptRunner.InputType.None:
							return true;
						// A deadline that is not armed, for example because a later input cleared
						// it in SetInputTargets, is armed here. Reaching the deadline disarms it
						// and fires.
						case ScriptRunner.InputType.Ticks:
							if (this.timeTrigger < 0L)
							{
								decimal val = (current.Count.EvalExpr(e)) + 0.00001m - 1.0m;
								this.timeTrigger = e.ElapsedSliceTicks + (long)val;
							}
							if (this.timeTrigger <= e.ElapsedSliceTicks)
							{
								this.timeTrigger = -1L;
								return true;
							}
							break;
						case ScriptRunner.InputType.Start:
							// PeekSet leaves the start flag set, so every Start input can see it.
							// With a count of 2, the input needs two evaluations that see the
							// flag.
							if (e.SendStartCommandToChamber.PeekSet() && current.AddTally())
							{
								return true;
							}
							break;
						case ScriptRunner.InputType.Response:
						case ScriptRunner.InputType.ResponseLevel:
						case ScriptRunner.InputType.ResponseToggle:
						case ScriptRunner.InputType.KPulse:
						case ScriptRunner.InputType.ZPulse:
							{
								// Re-reads the count after the previous tally completed, when
								// maxTally was reset to -1.
								current.CheckNeedInit(e);
								int num = current.GetNumber(e);
								// Line and pulse numbers must be 1 to 64. Anything else throws,
								// and EvalProgram turns that into a runtime error.
								if (num < 1 || num > 64)
								{
									throw new Exception(" Z pulse input number " + num + " is outside allowed range 0-" + Preferences.MAX_ZK_FLAGS);
								}
								bool flag = false;
								// A plain Response is resolved once into ResponseLevel or
								// ResponseToggle according to the LevelNotToggle preference, and
								// the type stays changed. The evaluation that converts it checks
								// nothing, so the input can fire only from the next evaluation on.
								if (current.Type == InputType.Response)
								{
									if (Preferences.Get(Preferences.PreferenceBoolean.LevelNotToggle)) //interpret # R as '#RL'
									{
										current.Type = InputType.ResponseLevel;
									}
									else
									{
										current.Type = InputType.ResponseToggle;
									}
								}
								else
								{
									switch (current.Type)
									{
										case InputType.ResponseToggle:
											flag = this.IsToggled(e, num);
											break;
										case InputType.ResponseLevel:
											flag = this.IsOn(e, num);
											break;
										// Z and K inputs index the flag arrays with number - 1, so
										// '1 #Z 3' reads ZFlags[2].
										case InputType.KPulse:
											flag = e.KFlags[num - 1].IsSet();
											break;
										case InputType.ZPulse:
											flag = e.ZFlags[num - 1].IsSet();
											break;
									}
									// Each evaluation that finds the input active adds one to the
									// tally, so a count of 3 fires on the third.
									if (flag && current.AddTally())
									{
										return true;
									}
								}
								break;
							}
					}
				}
				return false;
			}

			/// <summary>
			/// Runs the commands once the inputs are met, or always during a check. Returns true
			/// whenever the commands ran, even if one of them failed; the failure is passed on
			/// through runtimeErrString. newStateName ends up as a valid jump target, or '' to
			/// stay.
			/// </summary>
			public bool EvalStatement(ScriptRunner.Env e, out string newStateName, DictionaryWithUsageCount<string, State> stateList, ref string runtimeErrString)
			{
				newStateName = ""; // convention is for empty string as state name to represent self, sometimes also called SX state (not case sensitive).
				// newCommandNumber is zero-based WITHIN currently executing statement.  For example
				// S1,
				//   IF X = 5 [set A = 3; set B = C;  ---> S2]
				// Here, the JUMP to S2 can be the first (0), second (1) third (2), or fourth (3) command (JUMP and SET are commands) within the IF statement.
				int newCommandNumber = -1;
				if (!e.CheckCodeFlag && !IsInputMet(e))
				{
					return false;
				}
				int num = 0;
				bool flag = false;
				foreach (ScriptRunner.Command current in this.commandList) 
				{
					// Commands before newCommandNumber are skipped. If command 0 is an IF that
					// returns 3, commands 1 and 2 are skipped and command 3 runs. Every executed
					// command resets the number, to -1 unless it is an IF that resumes elsewhere.
					if (newCommandNumber < 0 || newCommandNumber <= num)
					{
						if (current.EvalCommand(e, out newStateName, out newCommandNumber))
						{
							if (newStateName != "")
							{
								// A check records that a jump exists, reports unknown targets and
								// clears the name, so the remaining commands are still checked.
								if (e.CheckCodeFlag)
								{
									flag = true; // at least one jump command found
									if (!stateList.ContainsKey(newStateName) && !ScriptRunner.SpecialStatesReverseDictionary.ContainsKey(newStateName))
									{
										e.AppendError(current.textLocation, "Jump to undefined state " + newStateName);
									}
									newStateName = "";
								}
								else
								{
									// During a run, an unknown target becomes '' (stay), and the
									// first jump ends the statement.
									if (!stateList.ContainsKey(newStateName) && !ScriptRunner.SpecialStatesReverseDictionary.ContainsKey(newStateName))
									{
										newStateName = "";
									}
									break;
								}
							}
						}
						else
						{
							// The message at index 0 is the first error collected, not necessarily
							// this command's. During a run it is also shown in a modeless error
							// window.
							if (e.CheckCodeFlag)
							{
								runtimeErrString = e.ErrorWarningList[0].ErrString;
							}
							else
							{
								runtimeErrString = e.ErrorWarningList[0].ErrString;
								Program.ModelessError(runtimeErrString);
							}
						}
					}
					num++;
				}
				// Check-only rule: every statement must contain a jump. The error points at the
				// statement's last command, or at the statement itself when it has no commands.
				if (e.CheckCodeFlag && !flag)
				{
					TextLocation loc;
					if (commandList.Count > 0)
					{
						loc = commandList[commandList.Count - 1].textLocation;
					}
					else
					{
						loc = this.TextLocation; // empty statement
					}
					e.AppendError(loc, "Error: statement didn't end with JUMP ---> to valid state");
				}
				return true;
			}

			/// <summary>
			/// Example output: '1 #R 2 : \tset(A, 5)' followed by a newline. A Number that prints
			/// '-1' is left out, as in the None input of an unconditional statement.
			/// </summary>
			public override string ToString()
			{
				string text = "";
				if (this.inputList != null && this.inputList.Count > 0)
				{
					foreach (ScriptRunner.Input current in this.inputList)
					{
						text = text + current.Count.ToString() + " #" + ScriptRunner.InputDictionary[current.Type];
						if (current.Number.ToString() != "-1")
						{
							text = text + " " + current.Number.ToString();
						}
					}
				}
				else
				{
					text += "No input";
				}
				text += " : ";
				foreach (ScriptRunner.Command command in this.commandList)
				{
					text = text + "\t" + command.ToString();
				}
				text += "\n";
				return text;
			}
		}

        /// <summary>
        /// A span in the macro-expanded script, together with its position in the source file it
        /// came from.
        /// </summary>
        public class TextLocation
        {
            public int ExpandedPosition;
            public int TextLength;
            public int SourceTextPosition;
            public string TextAroundSearchResult;
            public int SearchResultInLineLocation;

            /// <summary>
            /// Locates text backward in a source file from error in expanded file. 
            /// </summary>
            public TextLocation()
            {
                SourceTextFilepath = "";
            }

            /// <summary>
            /// Lengths below 1 become 1, so every location covers at least one character.
            /// </summary>
            public TextLocation(int exLoc, int len, int origLoc, string textFilepath, string baseMpcFilepath)
            {
                if (len < 1)
                {
                    len = 1;
                }

                ExpandedPosition = exLoc;
                TextLength = len;
                SourceTextPosition = origLoc;
                SourceTextFilepath = textFilepath; // can be null during code check
                BaseMpcFilepath = baseMpcFilepath;
            }

            /// <summary>
            /// Location of the span's last character, in both coordinates: position 10 with length
            /// 4 gives 13.
            /// </summary>
            public TextLocation GetEndPoint()
            {
                return new TextLocation(ExpandedPosition + TextLength - 1, 1, SourceTextPosition + TextLength - 1,
                    SourceTextFilepath, BaseMpcFilepath);
            }
            private string sourceFilePath;
            private string sourceFilePathUpperCase;

            public string BaseMpcFilepath;

            public int LineNum;
            /// <summary>
            /// This is converted to upper case in setter, so equality check is case-insenstivie.
            /// </summary>
            public string SourceTextFilepath
            {
                // The getter returns the upper-case form, so comparisons of SourceTextFilepath
                // ignore case, while SourceFilepathOriginalCase keeps the original text for
                // display. Assigning null stores ''.
                get
                {
                    return sourceFilePathUpperCase;
                }
                set
                {
                    if (value == null)
                    {
                        sourceFilePathUpperCase = "";
                        sourceFilePath = "";
                    }
                    else
                    {
                        sourceFilePath = value; // retains original case for display purposes
                        sourceFilePathUpperCase = value.ToUpper(); // used for case-insenstivie equality check.  We require an upper case version of extenstion
                    }
                }
            }

            public string SourceFilepathOriginalCase
            {
                get { return sourceFilePath; }
            }

            public string SourceFilename
            {
                get { return Path.GetFileName(sourceFilePath); }
            }
        }

        /// <summary>
        /// This object knowns its own source file, and error string, and location in its source file.  This would
        /// constitute a single entry in a list of errors or warnings corresponding to a single input file.
        /// </summary>
        public class ErrorOrWarning : TextLocation
        {
            public string ErrString;

            public ErrorType ErrType;

            /// <summary>
            /// Copies the location fields and passes the original-case path through the setter, so
            /// both forms are rebuilt. LineNum and the search-result fields keep their defaults.
            /// </summary>
            public ErrorOrWarning(TextLocation loc, string errorDescription)
            {
                ExpandedPosition = loc.ExpandedPosition;
                TextLength = loc.TextLength;
                SourceTextPosition = loc.SourceTextPosition;
                SourceTextFilepath = loc.SourceFilepathOriginalCase;
                this.ErrString = errorDescription;
                BaseMpcFilepath = loc.BaseMpcFilepath;
                ErrType = ErrorType.Error;
            }

            public ErrorOrWarning(TextLocation loc, string errorDescription, ErrorType errType)
            {
                ExpandedPosition = loc.ExpandedPosition;
                TextLength = loc.TextLength;
                SourceTextPosition = loc.SourceTextPosition;
                SourceTextFilepath = loc.SourceFilepathOriginalCase;
                this.ErrString = errorDescription;
                BaseMpcFilepath = loc.BaseMpcFilepath;
                this.ErrType = errType;
            }
        }

        /// <summary>
        /// Errors and warnings in the order found, with separate counters and Err, a text log of
        /// all entries.
        /// </summary>
        public class ParseErrorWarningList : List<ErrorOrWarning>
        {
            /// <summary>
            /// Start position used by AppendError(int, ...) when only the end is known.
            /// </summary>
            public int LastNonErrorLocation;

            public string Err = "";

            public bool NoErrorsOrWarnings = true;
            private int numErrors = 0;
            private int numWarnings = 0;

            public void AppendError(int i, string e, TextReferenceList textReferences)
            {
                AppendError(LastNonErrorLocation, i, e, textReferences);
            }

		    public void AppendError(int i1, int i2, string e, TextReferenceList textReferences)
            {
                TextLocation loc = textReferences.GetTextLocationFromEndPoints(i1, i2);
                AppendErrorOrWarning(loc, e, textReferences, ErrorType.Error);
		    }

            public void AppendWarning(int i1, int i2, string e, TextReferenceList textReferences)
            {
                TextLocation loc = textReferences.GetTextLocationFromEndPoints(i1, i2);
                AppendErrorOrWarning(loc, e, textReferences, ErrorType.Warning);
            }

            /// <summary>
            /// Newlines become spaces so each entry fits on one line of Err. Each Err line begins
            /// 'Error at' and gives a source location from textReferences, or 'unknown location'
            /// when textLoc is null, in which case an empty location is stored.
            /// </summary>
            public void AppendErrorOrWarning(TextLocation textLoc, string e, TextReferenceList textReferences, ErrorType errType)
            {
                string str2 = e.Replace('\n', ' ');

			    switch (errType)
			    {
					case ErrorType.Error:
						numErrors++;
                        break;
					case ErrorType.Warning:
					    numWarnings++;
					    break;
			    }

                if (textLoc == null)
                {
                    Err = Err + "Error at unknown location, " + str2 + "\n";
                    textLoc = new TextLocation();
                }
                else
                {
                    Err = Err + "Error at " + textReferences.GetLocationString(textLoc.ExpandedPosition) + ", " + str2 + "\n";
                }

                Add(new ErrorOrWarning(textLoc, str2, errType));

                NoErrorsOrWarnings = false;
            }
            
            /// <summary>
            /// Keeps the counters in step with the copied entries. This method hides List.AddRange,
            /// so it applies only to calls made through this type.
            /// </summary>
            public void AddRange(ParseErrorWarningList list)
			{
                numErrors += list.GetNumErrors();
                numWarnings += list.GetNumWarnings();
                base.AddRange(list);
            }

            /// <summary>
            /// n counts errors only. In [warning, error, warning, error], n = 1 returns the entry
            /// at index 3. Returns null when there are fewer errors.
            /// </summary>
            public ErrorOrWarning GetNthError(int n)
            {
                int i = 0;
                int j = 0;
                foreach (ErrorOrWarning ew in this)
                {
                    if (n == j && ew.ErrType == ErrorType.Error)
                    {
                        return this[i];
                    }
                    i++;
                    if (ew.ErrType == ErrorType.Error)
                    {
                        j++;
                    }
                }
                return null;
            }

            /// <summary>
            /// Also resets LastNonErrorLocation, Err and both counters; like AddRange, it takes
            /// effect only for calls made through this type.
            /// </summary>
            public new void Clear()
            {
                LastNonErrorLocation = 0;
                base.Clear();
                Err = "";
                numErrors = 0;
                numWarnings = 0;
            }

            /// <summary>
            /// Matches by upper-cased path and an inclusive range from SourceTextPosition to
            /// SourceTextPosition + TextLength, so position 10 with length 3 matches 10 through 13.
            /// Returns null, not an empty list, when nothing matches.
            /// </summary>
            public List<ErrorOrWarning> GetErrorWarningAtLocation(string filepath, int textIndex)
            {
                List<ScriptRunner.ErrorOrWarning> list = new List<ScriptRunner.ErrorOrWarning>();
                filepath = filepath.ToUpper();
                foreach (ScriptRunner.ErrorOrWarning current in this)
                {
                    if (!(current.SourceTextFilepath != filepath) && textIndex >= current.SourceTextPosition && textIndex <= current.SourceTextPosition + current.TextLength)
                    {
                        list.Add(current);
                    }
                }
                if (list.Count == 0)
                {
                    return null;
                }
                return list;
            }

		    public int GetNumErrors()
		    {
		        return numErrors;
		    }

            public int GetNumWarnings()
            {
                return numWarnings;
            }
        }

	    public class HighlightInfo : IComparable
	    {
		    public TextLocation TextLoc;

		    public ScriptRunner.HighlightType highlightType;

		    public string InfoString;

		    public Object ExtendedInfo;

            public HighlightInfo(TextLocation textLoc, ScriptRunner.HighlightType type, string infoText, Object extendedInfo = null)
            {
                TextLoc = textLoc;
                highlightType = type;
                InfoString = infoText;
                ExtendedInfo = extendedInfo;
            }

            /// <summary>
            /// Needed for generic IComparable interface
            /// </summary>
            /// <param name="other"></param>
            /// <returns></returns>
            public int CompareTo(Object other)
            {
                if (other is ScriptRunner.HighlightInfo)
                {
                    return this.CompareTo((ScriptRunner.HighlightInfo)other);
                }
                throw new Exception("Object is not HighlightInfo");
            }

            /// <summary>
            /// Two entries are equal only if the file is equal and text location is equal.  In other words, two statements can be identical
            /// textually if both occur in macro definition and are then expanded somewhere.
            /// </summary>
            /// <param name="other"></param>
            /// <returns></returns>
            public int CompareTo(HighlightInfo other)
            {
                // Orders by upper-case path, then by source position. Type and text play no part,
                // so two highlights at the same place compare equal.
                int ret = this.TextLoc.SourceTextFilepath.CompareTo(other.TextLoc.SourceTextFilepath);
                if (ret != 0)
                {
                    return ret;
                }
                return this.TextLoc.SourceTextPosition.CompareTo(other.TextLoc.SourceTextPosition);
            }
	        
	    }

        /// <summary>
        /// Sorted set of HighlightInfo keys, each with value 0. A second highlight at an existing
        /// file and position is ignored.
        /// </summary>
        public class HighlightList : SortedList
        {
            /// <summary>
            /// Comments are recorded in two steps: the start position here, and the end later in
            /// FinishNewComment, which turns both into a source location.
            /// </summary>
            public void StartNewComment(int i)
            {
                newCommentStartLoc = i;
            }

            public void Add(TextLocation textLoc, ScriptRunner.HighlightType type, string info)
            {
                HighlightInfo inf = new HighlightInfo(textLoc, type, info);
                if (!base.ContainsKey(inf))
                {
                    base.Add(inf, 0);
                }
            }

            public void Add(TextLocation textLoc, ScriptRunner.HighlightType type, string info, object extendedInfo)
            {
                HighlightInfo inf = new HighlightInfo(textLoc, type, info, extendedInfo);
                if (!base.ContainsKey(inf))
                {
                    base.Add(inf, 0);
                }
            }

            public void FinishNewComment(int i, TextReferenceList textRefList)
            {
                TextLocation textLoc = textRefList.GetTextLocationFromEndPoints(newCommentStartLoc, i);
                this.Add(textLoc, ScriptRunner.HighlightType.Comment, "");
            }

            private int newCommentStartLoc;

            public new void Clear()
            {
                base.Clear();
            }

            /// <summary>
            /// Scans in sorted order, so within one file positions ascend and the scan stops at the
            /// first entry past textIndex. The end of the range is inclusive, and any exception
            /// yields null.
            /// </summary>
            public HighlightInfo GetHighlightInfoFromLocation(string filepath, int textIndex)
            {
                filepath = filepath.ToUpper();
                try
                {
                    foreach (DictionaryEntry kv in this)
                    {
                        HighlightInfo hInfo = (HighlightInfo) kv.Key;
                        if (hInfo.TextLoc.SourceTextFilepath != filepath)
                        {
                            continue;
                        }

                        if (textIndex >= hInfo.TextLoc.SourceTextPosition &&
                            textIndex <= hInfo.TextLoc.SourceTextPosition + hInfo.TextLoc.TextLength)
                        {
                            return hInfo;
                        }

                        if (hInfo.TextLoc.SourceTextPosition > textIndex)
                        {
                            break;
                        }
                    }
                }
                catch
                {
                    return null;
                }

                return null;
            }

            public HighlightInfo GetKeyFromIndex(int index)
            {
                return (HighlightInfo) this.GetKey(index);
            }
        }

        /// <summary>
        /// A sequential list of name->description
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public class NameDescriptionDictionary<T> : IEnumerable
        {
            /// <summary>
            /// The indexer returns the name. GetDescription gives 'NAME: description', or '' for an
            /// unknown key. Enumeration yields KeyValuePair&lt;T, string&gt; of names, which the
            /// ScriptRunner constructor relies on.
            /// </summary>
            public string this[T k]
            {
                get
                {
                    return this.keyNameDictionary[k];
                }
            }

            private readonly Dictionary<T, string> keyNameDictionary = new Dictionary<T, string>();

            private readonly Dictionary<T, string> keyDescriptionDictionary = new Dictionary<T, string>();

            public void Add(T k, string name)
            {
                this.keyNameDictionary.Add(k, name);
                this.keyDescriptionDictionary.Add(k, "");
            }

            public void Add(T k, string name, string description)
            {
                this.keyNameDictionary.Add(k, name);
                this.keyDescriptionDictionary.Add(k, description);
            }

            public string GetDescription(T k)
            {
                if (this.keyNameDictionary.ContainsKey(k))
                {
                    return this.keyNameDictionary[k] + ": " + this.keyDescriptionDictionary[k];
                }

                return "";
            }

            public IEnumerator GetEnumerator()
            {
                return keyNameDictionary.GetEnumerator();
            }
        }

        /// <summary>
        /// Three parallel dictionaries keyed by keyword; the indexer returns the description, not
        /// the syntax. Adding a keyword twice throws, as Dictionary.Add does.
        /// </summary>
        public class KeywordDictionary : IEnumerable
        {
            public string this[ScriptRunner.Keyword k]
            {
                get
                {
                    return this.keyDescriptionDictionary[k];
                }
            }

            public int Count
            {
                get
                {
                    return this.keyDescriptionDictionary.Count;
                }
            }

            private readonly Dictionary<ScriptRunner.Keyword, string> keyDescriptionDictionary = new Dictionary<ScriptRunner.Keyword, string>();

            private readonly Dictionary<ScriptRunner.Keyword, string> keySyntaxDictionary = new Dictionary<ScriptRunner.Keyword, string>();

            private readonly Dictionary<ScriptRunner.Keyword, ScriptRunner.KeyType> keyTypeDictionary = new Dictionary<ScriptRunner.Keyword, ScriptRunner.KeyType>();

		    public string GetSyntaxString(Keyword k)
		    {
			    return this.keySyntaxDictionary[k];
		    }
		    public ScriptRunner.KeyType GetType(ScriptRunner.Keyword k)
		    {
			    return this.keyTypeDictionary[k];
		    }
		    public void Add(ScriptRunner.Keyword k, string description)
			{
				this.keyDescriptionDictionary.Add(k, description);
				this.keySyntaxDictionary.Add(k, "");
				this.keyTypeDictionary.Add(k, ScriptRunner.KeyType.Command);
            }

            public void Add(ScriptRunner.Keyword k, string syntax, string description)
            {
                this.keyDescriptionDictionary.Add(k, description);
                this.keySyntaxDictionary.Add(k, syntax);
                this.keyTypeDictionary.Add(k, ScriptRunner.KeyType.Command);
            }

            public void Add(ScriptRunner.Keyword k, string syntax, ScriptRunner.KeyType keyType, string description)
            {
                this.keyDescriptionDictionary.Add(k, description);
                this.keySyntaxDictionary.Add(k, syntax);
                this.keyTypeDictionary.Add(k, keyType);
            }

            public IEnumerator GetEnumerator()
            {
                return keyDescriptionDictionary.GetEnumerator();
            }
		}

		/// <summary>
		/// Dictionary that counts reads made through its own TryGetValue, and whose Add returns
		/// false for an existing key instead of throwing. These methods hide the base ones, so they
		/// apply only through a reference of this type; indexer writes bypass the count.
		/// </summary>
		public class DictionaryWithUsageCount<K, V> : Dictionary<K, V>
		{
            private readonly Dictionary<K, int> usageCount;

			/// <summary>
			/// Dictionary based on provided comparer method.
			/// </summary>
			/// <param name="sc"></param>
			public DictionaryWithUsageCount(IEqualityComparer<K> sc)
                : base(sc)
			{
				// Uses the same comparer as the dictionary, so counts follow the same key
				// equality.
				usageCount = new Dictionary<K, int>(sc);
			}

			public new bool TryGetValue(K key, out V val)
			{
				if (base.ContainsKey(key))//this allows clients to delete variables by setting usage to zero when they have not been READ yet
				{
					usageCount[key] = usageCount[key] + 1;
				}
				return base.TryGetValue(key, out val);
			}

			public int GetUsageCount(K key)
			{
				if (base.ContainsKey(key))
				{
					return usageCount[key];
				}
				return 0;
			}

			public new bool Add(K key, V value)
			{
				if (base.ContainsKey(key))
				{
					return false;
				}

				base.Add(key, value);
				usageCount.Add(key, 0);

				return true;
			}

			/// <summary>
			/// One 'key\tvalue' line per entry.
			/// </summary>
			public string Export()
			{
				string decLst = "";
				foreach (var kvp in this)
				{
					decLst += kvp.Key + "\t" + kvp.Value + "\n";
				}

				return decLst;
			}
		}

		/// <summary>
		/// Same as DictionaryWithUsageCount, but unconditionally sorted in order to make MPC, (or Monitor) data files
		/// predictable.  Also includes 'new', which calls base.Add, instead of overloading base.Add which has
		/// significantly different behavior and return type.
		/// </summary>
		/// <typeparam name="V"></typeparam>
		public class OrderedDictionaryWithUsageCount<V> : SortedDictionary<string, V>
		{

			private readonly Dictionary<string, int> usageCount = new Dictionary<string, int>();

			/// <summary>
			/// Sorted Dictionary based on provided comparer method.
			/// </summary>
			/// <param name="sc"></param>
			public OrderedDictionaryWithUsageCount(IComparer<string> sc) : base(sc)
			{
			}

			/// <summary>
			/// Returns the value and counts the read. A missing key gives default(V) and false,
			/// without counting.
			/// </summary>
			public new bool TryGetValue(string key, out V val)
			{
				if (this.ContainsKey(key))//this allows clients to delete variables by setting usage to zero when they have not been READ yet
				{
					usageCount[key] = usageCount[key] + 1;
					val = this[key];
					return true;
				}
				val = default(V);
				return false;
			}

			public int GetUsageCount(string key)
			{
				if (this.ContainsKey(key))
				{
					return usageCount[key];
				}
				return 0;
			}

			/// <summary>
			/// Rejects duplicates by returning false, and starts the read count at 0.
			/// </summary>
			public new bool Add(string key, V value)
			{
				if (this.ContainsKey(key))
				{
					return false;
				}

				base.Add(key, value);
				usageCount.Add(key, 0);

				return true;
			}

			public string Export()
            {
                string decLst = "";
                foreach (var kvp in this)
                {
                    decLst += kvp.Key + "\t" + kvp.Value + "\n";
                }

                return decLst;
            }
        }


        /// <summary>
        /// One-shot flag. IsSet reads and clears under a lock, so two callers of IsSet cannot both
        /// consume the same Set. PeekSet reads without clearing.
        /// </summary>
        public class FlagThreadSafe
        {
            private bool state = false;

            public void Set()
            {
                state = true;
            }

            public bool IsSet()
            {
                lock(this)
                {
                    if (this.state)
                    {
                        this.state = false;
                        return true;
                    }
                    return false;
                }
            }

            public bool PeekSet()
            {
                return this.state;
            }
        }

        /// <summary>
        /// Two-stage flag. Set marks pending, and Update copies pending into current and clears
        /// pending, so IsSet reports a Set made before the last Update. Reset clears both at once.
        /// </summary>
        public struct FlagSetAndHold
        {
            private bool current;
            private bool pending;

            public void Update()
            {
                current = pending;
                pending = false;
            }

            public bool IsSet()
            {
                return current;
            }

            public void Set()
            {
                pending = true;
            }

            public void Reset()
            {
                current = pending = false;
            }
        }

        /// <summary>
        /// Mutable box for an array element, so list[i].val = x changes the stored value in place.
        /// == and Equals compare values.
        /// </summary>
        public class VarValueDecimal
        {
            private decimal _val;
            /// <summary>
            /// Starts true, so a new element reads as changed once.
            /// </summary>
            private bool changeFlag = true;

            public VarValueDecimal()
            {
                this._val = default(decimal);
            }

            public VarValueDecimal(decimal _decimal)
            {
                this._val = _decimal;
            }

            public static bool operator ==(VarValueDecimal d1, VarValueDecimal d2)
            {
                return d1.val == d2.val;
            }

            public override bool Equals(Object obj)
            {
                if (obj == null)
                {
                    return false;
                }

                if (!this.GetType().Equals(obj.GetType()))
                {
                    return false;
                }

                VarValueDecimal comp = (VarValueDecimal)obj;

                return this._val ==  comp.val;
            }

            public static bool operator !=(VarValueDecimal d1, VarValueDecimal d2)
            {
                return d1.val != d2.val;
            }

            public decimal val
            {
                get
                {
                    return _val;
                }
                set
                {
                    this._val = value;
                    changeFlag = true;
                }
            }

            /// <summary>
            /// Reports a change once: true after a write, then false until the next write.
            /// </summary>
            public bool ReadResetChangeFlag()
            {
                if (this.changeFlag)
                {
                    this.changeFlag = false;
                    return true;
                }
                return false;
            }

            public override string ToString()
            {
                return _val.ToString();
            }

            public override int GetHashCode()
            {
                return _val.GetHashCode();
            }
        }

        /// <summary>
        /// Anchors sorted by expanded position, each mapping that position to an index in a source
        /// file. A position maps through the last anchor at or before it: original = position -
        /// anchor.expanded + anchor.original.
        /// </summary>
        public class TextReferenceList
        {
            private readonly List<TextReference> listOfTextReferences = new List<TextReference>();
            private string baseFilepath = "";

            /// <summary>
            /// An anchor at position 0 sets baseFilepath while it is still '', and every
            /// TextLocation reports that file as its base.
            /// </summary>
            public void Add(int expandedIndex, int length, string filepath)
            {
                if (expandedIndex == 0 && baseFilepath == "")
                {
                    baseFilepath = filepath;
                }

                AddMacro(expandedIndex, length, filepath, 0, 0);
            }

            /// <summary>
            /// We need to find the correct insert point since expanded macro can be inserted in bothe beginning an dmiddle of expanded file.
            /// We also need to increment all expanded text locations following this point, and restart original text location numbering
            /// to zero at beginning of new macro file.
            /// 
            /// Can assume that expanded files are ordered
            /// 
            /// Expanded file will usually indicate non-zero length for first parameter, but for statements (e.g. dim has macro), it can
            /// be zero.
            /// </summary>
            /// <param name="expandedIndex"></param>
            /// <param name="length">amount to increment subsequent text location after macro is inserted</param>
            /// <param name="macroFilepath"></param>
            public void AddMacro(int expandedIndex, int length, string macroFilepath, int originalLocation, int amountDeleted)
            {
                // Example: anchors [(0, 0, main)]. A 20-character expansion from lib at expanded
                // 10, with originalLocation 0, that replaces 5 source characters (amountDeleted 5)
                // gives [(0, 0, main), (10, 0, lib), (30, 15, main)]. Expanded 35 then maps to
                // main 20.
                int expandedIndexI = 0;

                if (listOfTextReferences.Count > 0)
                {
                    foreach (ScriptRunner.TextReference tRef in listOfTextReferences)
                    {
                        // Anchors after the insert point shift by length. expandedIndexI ends as
                        // the number of anchors at or before the insert point, which is the slot
                        // for the new anchors.
                        if (tRef.ExpandedTextIndex > expandedIndex)
                        {
                            tRef.ExpandedTextIndex += length;// length is positive if we are inserting, negative if deleting
                        }
                        else
                        {
                            expandedIndexI++;
                        }
                    }

                    // We don't need to subtract length because origianal text index of new macro starts at zero.

                    int oldOrigIndex;
                    string oldSourceFile;

                    this.GetOriginalLocation(expandedIndex, out oldOrigIndex, out oldSourceFile);
                    // Anchor where the outer file resumes after the inserted text, at its old
                    // original index plus the deleted amount. The macro anchor inserted at the
                    // same slot afterwards lands before it, which keeps the list ordered.
                    listOfTextReferences.Insert(expandedIndexI,
                        new TextReference(expandedIndex + length, oldOrigIndex + amountDeleted, oldSourceFile));
                }

                listOfTextReferences.Insert(expandedIndexI, new TextReference(expandedIndex, originalLocation, macroFilepath));
            }

            /// <summary>
            /// Returns false, with 0 and '', when no anchor is at or before the position.
            /// </summary>
            private bool GetOriginalLocation(int expandedIndex, out int originalIndex, out string sourceFile)
            {
                TextReference tRef = null;
                sourceFile = "";
                foreach (ScriptRunner.TextReference tr in listOfTextReferences)
                {
                    if (expandedIndex < tr.ExpandedTextIndex)
                    {
                        break; // we stop looking if error is before this insert point
                    }
                    tRef = tr; // keep iterating past end of list since tRef will be the last reference before expandedIndex
                }

                if (tRef == null) 
                {
                    originalIndex = 0;
                    sourceFile = "";
                    return false;
                }
                originalIndex = expandedIndex - tRef.ExpandedTextIndex + tRef.OriginalTextIndex;
                sourceFile = tRef.SourceFileName;
                return true;
            }

            public string GetLocationString(int expandedIndex)
            {
                int origIndex;
                string sourceFile;

                GetOriginalLocation(expandedIndex, out origIndex, out sourceFile);
                return "file \"" + sourceFile + ", location " + origIndex;
            }
            
            public ScriptRunner.TextLocation GetTextLocation(int expandedIndex)
            {
                return GetTextLocation(expandedIndex, 1);
            }

            public ScriptRunner.TextLocation GetTextLocation(int expandedIndex, int length)
            {
                int origIndex;
                string sourceFile;

                GetOriginalLocation(expandedIndex, out origIndex, out sourceFile);
                return new ScriptRunner.TextLocation(expandedIndex, length, origIndex, sourceFile, this.baseFilepath);
            }

            /// <summary>
            /// endLocationPlusOne is exclusive, so 10 and 14 give a 4-character location.
            /// </summary>
            public ScriptRunner.TextLocation GetTextLocationFromEndPoints(int startLocation, int endLocationPlusOne)
            {
                return GetTextLocation(startLocation, endLocationPlusOne - startLocation);
            }
        }

        /// <summary>
        /// Ring of 20 buffers of 30 X/Y samples each. The producer calls AddUpsampleTrackValue with
        /// each position sample's tick, and the latest position is repeated once every
        /// downsampleRatio ticks, giving a fixed rate. The consumer takes finished buffers with
        /// GetBuffer.
        /// </summary>
        public class VideoTrackData
        {
            int downsampleRatio;

            long LastVideoSampleTick = 0;

            short[][] X_buffer = null;
            short[][] Y_buffer = null;
            long[] BufferStartTick;
            int[] BufferLength;
            double virtualTickRate;
            public double ActualSampleRate; // should be akin to VirtualSampleRate, but integer division means video track channel can be off by up to +/- 2 Hz
            int currentWriteBuffer = 0;
            int currentReadBuffer = 0;
            int currentPointer = 0;

            private readonly int NUM_BUFS = 20;
            public int bufSize
            {
                get { return 30; }
            }

            public VideoTrackData()
            {

            }

            private void Allocate()
            {
                X_buffer = new short[NUM_BUFS][];
                Y_buffer = new short[NUM_BUFS][];
                BufferStartTick = new long[NUM_BUFS];
                BufferLength = new int[NUM_BUFS];
                for (int i = 0; i < NUM_BUFS; i++)
                {
                    X_buffer[i] = new short[bufSize];
                    Y_buffer[i] = new short[bufSize];
                }
            }

            /// <summary>
            /// Must run before any sample, because it allocates the buffers. downsampleRatio =
            /// round(tickRate / target), so 10000 / 300 rounds to 33 and ActualSampleRate is about
            /// 303.03. LastVideoSampleTick -1 marks that no sample has arrived yet.
            /// </summary>
            public void Init(double _virtualTickRate, double targetRate)
            {
                this.virtualTickRate = _virtualTickRate;
                downsampleRatio = (int) Math.Round(_virtualTickRate/targetRate); // we assume ticks are of approximately rate 10kHz, so we want to downsample by ~100x to get video at ~100 Hz
                Allocate();
                ActualSampleRate = _virtualTickRate/downsampleRatio;
                currentWriteBuffer = 0;
                currentReadBuffer = 0;
                currentPointer = 0;
                LastVideoSampleTick = -1;
            }

            public bool AddUpsampleTrackValue(long ticks, short x, short y)
            {
                // First sample: backdating the last tick by one ratio makes a sample due
                // immediately.
                if (LastVideoSampleTick < 0)
                {
                    LastVideoSampleTick = ticks - downsampleRatio;
                }
                else if (ticks < LastVideoSampleTick + downsampleRatio)
                {
                    return false; // not enough samples at 10kHz yet to create one valid 100 Hz sample
                }

                // Gap over half a second: the partial buffer is closed and the clock is moved so
                // that only the sample at ticks is added. Example with ratio 100 and tick rate
                // 10000: last 1000 and ticks 7000 give 0.6 s, so last advances to 6900 and one
                // sample, starting a new buffer at 7000, is added.
                if ((ticks - LastVideoSampleTick)/virtualTickRate > 0.5) //half a second on 'true' clock; tollerable error prior to restart.  This allows us to have slightly non-integer sample rate and not have division issues
                {
                    TruncateCurrentBuffer();
                    while (ticks >= LastVideoSampleTick + 2*downsampleRatio) // look ahead to next sample to be put into a buffer, i.e. we will be starting a new buffer, so we emulate after adding sample
                    {
                        LastVideoSampleTick += downsampleRatio;
                    }
                }

                // Example: with ratio 100, last 1000 and ticks 1250, samples for 1100 and 1200 get
                // the same x and y, and last becomes 1200.
                while (ticks >= LastVideoSampleTick + downsampleRatio) // can be many of these after division if we are jumping time significantly (e.g. MedPC switch)
                {
                    // A new buffer records its first sample's tick and a full length;
                    // TruncateCurrentBuffer shortens the length if the buffer is closed early.
                    if (currentPointer == 0)
                    {
                        BufferStartTick[currentWriteBuffer] = LastVideoSampleTick + downsampleRatio;
                        BufferLength[currentWriteBuffer] = bufSize;
                    }

                    if (!AddSingleTrackValue(x, y))
                    {
                        break; // buffer is over-filled (not all buffers written to disk).  Note that we loose timing synchin this case.
                    }
                    LastVideoSampleTick += downsampleRatio;
                }

                return true;
            }

            /// <summary>
            /// The number of samples written becomes the buffer length (0 if none), and writing
            /// moves on to the next buffer.
            /// </summary>
            private void TruncateCurrentBuffer()
            {
                BufferLength[currentWriteBuffer] = currentPointer;
                currentPointer = 0;
                IncBufferPtr(ref currentWriteBuffer);
            }

            /// <summary>
            /// Refuses when the next buffer is the reader's, so at most 19 filled buffers wait and
            /// the reader's buffer is not written.
            /// </summary>
            private bool AddSingleTrackValue(short x, short y)
            {
                if (GetNext(currentWriteBuffer) == currentReadBuffer) // we have not written this buffer to disk yet
                {
                    return false;
                }
                X_buffer[currentWriteBuffer][currentPointer] = x;
                Y_buffer[currentWriteBuffer][currentPointer] = y;
                currentPointer++;
                if (currentPointer == bufSize)
                {
                    IncBufferPtr(ref currentWriteBuffer);
                    currentPointer = 0;
                }
                return true;
            }

            /// <summary>
            /// True when at least one closed buffer is waiting for the reader.
            /// </summary>
            public bool HaveFilledBuffer()
            {
                return (currentWriteBuffer != currentReadBuffer);
            }

            // called by orthogonal writer thread (but not guaranteed to be when it has filled write buffer, due to imperfect video track downsampling)
            public bool GetBuffer(ref long bufTimestamp, ref short[] bufPtrX, ref short[] bufPtrY,
                ref int bufLength) // number or reads available in buf
            {
                if (!HaveFilledBuffer()) // read buffer has caught writer
                {
                    return false; // may have just wrapped around (e.g size == 2, and we wrote buffers 0 and 1 before reading buffer 0
                }

                // The arrays are handed out directly, not copied.
                bufTimestamp = BufferStartTick[currentReadBuffer];
                bufPtrX = X_buffer[currentReadBuffer];
                bufPtrY = Y_buffer[currentReadBuffer];
                bufLength = BufferLength[currentReadBuffer];
                IncBufferPtr(ref currentReadBuffer);

                return true;
            }

            private void IncBufferPtr(ref int ptr)
            {
                ptr = GetNext(ptr);
            }

            private int GetNext(int ptr)
            {
                return (ptr + 1)%(NUM_BUFS);
            }
        }

	    public class TextReference
		{
			public int ExpandedTextIndex;

			public int OriginalTextIndex;

			public string SourceFileName;

			public TextReference(int expandedIndex, int orignalIndex, string filename)
			{
				this.ExpandedTextIndex = expandedIndex;
				this.OriginalTextIndex = orignalIndex;
				this.SourceFileName = filename;
			}
		}

		/// <summary>
		/// Expression node. Binary operators hold two children in exprList. Terminals hold a
		/// constant, a variable name, an array name with its subscript at exprList[0], a special
		/// variable or a string constant. Every constructor except the binary one leaves op at its
		/// default, Oper.Terminal, and that is what marks a terminal.
		/// </summary>
		public class Expr
		{
            private readonly ScriptRunner.Oper op;

            private readonly ScriptRunner.VarType vt;

            /// <summary>
            /// For binary operands, index one and two relate to the operands.  For array subscript, index zero references the subscript expression.
            /// </summary>
            private readonly List<ScriptRunner.Expr> exprList;

			private readonly TextLocation textLocation;

			private readonly Decimal val;

			private readonly string varName;

			private readonly string stringConstant;

			private readonly SpecialVars specialVar;

			public bool IsArray()
			{
				return this.op == ScriptRunner.Oper.Terminal && this.vt == ScriptRunner.VarType.Array;
			}

			public bool IsVariable()
			{
				return this.op == ScriptRunner.Oper.Terminal && this.vt == ScriptRunner.VarType.Variable;
			}

			public bool IsConstant()
			{
				return this.op == ScriptRunner.Oper.Terminal && this.vt == ScriptRunner.VarType.FloatingPointConstant;
			}
			public bool IsBoolean()
			{
				// Comparison and logical operators only; Not is not included.
				return this.op == ScriptRunner.Oper.And || this.op == ScriptRunner.Oper.Or || this.op == ScriptRunner.Oper.GreaterEqual || this.op == ScriptRunner.Oper.Greater || this.op == ScriptRunner.Oper.Equals || this.op == ScriptRunner.Oper.LesserEqual || this.op == ScriptRunner.Oper.Lesser || this.op == ScriptRunner.Oper.NotEqual;
			}

			public string GetName()
			{
				return this.varName;
			}

			public Expr(int _val, TextLocation _textLoc)
			{
				this.vt = ScriptRunner.VarType.FloatingPointConstant;
				this.val = (decimal)_val;
				this.textLocation = _textLoc;
			}

			public Expr(TextLocation _textLoc, string stringConstant)
			{
				this.vt = ScriptRunner.VarType.StringConstant;
				this.stringConstant = stringConstant;
				this.textLocation = _textLoc;
			}

			public Expr(decimal _val, TextLocation _textLoc)
			{
				this.vt = ScriptRunner.VarType.FloatingPointConstant;
				this.val = _val;
				this.textLocation = _textLoc;
			}

			public Expr(double _val, TextLocation _textLoc)
			{
				this.vt = ScriptRunner.VarType.FloatingPointConstant;
				this.val = (decimal)_val;
				this.textLocation = _textLoc;
			}

			/// <summary>
			/// Names are upper-cased, as AddVarNameIfNotPresent does, so lookups agree even with
			/// case-sensitive comparers.
			/// </summary>
			public Expr(string _varName, TextLocation _textLoc)
			{
				this.vt = ScriptRunner.VarType.Variable;
				this.varName = _varName.ToUpper();
				this.textLocation = _textLoc;
			}

			public Expr(string _varName, ScriptRunner.Expr subscript, TextLocation _textLoc)
			{
				this.vt = ScriptRunner.VarType.Array;
				this.varName = _varName.ToUpper();
				this.exprList = new List<ScriptRunner.Expr>
				{
					subscript
				};
				this.textLocation = _textLoc;
			}

			/// <summary>
			/// The script spelling is kept in stringConstant. EvalStringExpr still returns '' for
			/// this node, because its type is SpecialVar.
			/// </summary>
			public Expr(SpecialVars specialVarType, string _name, TextLocation _textLoc)
			{
				this.vt = ScriptRunner.VarType.SpecialVar;
				this.specialVar = specialVarType;
				this.stringConstant = _name;
				this.textLocation = _textLoc;
			}

			public Expr(ScriptRunner.Expr e1, ScriptRunner.Expr e2, ScriptRunner.Oper _op, TextLocation textLoc)
            {
                this.exprList = new List<ScriptRunner.Expr>(2)
				{
					e1, // no other elements can exist
					e2
				};
				op = _op;
                textLocation = textLoc;			
			}

            public TextLocation GetTextLocation()
            {
                return this.textLocation;
            }

			/// <summary>
			/// Writes a value into an existing variable or array element. Returns false for a
			/// non-terminal, an unknown name or any other terminal kind, and throws when the
			/// subscript is out of range.
			/// </summary>
			public bool AssignLValue(ScriptRunner.Env e, decimal val)
			{
				if (op != ScriptRunner.Oper.Terminal)
				{
					return false;
				}
				switch (vt)
				{
					case ScriptRunner.VarType.Variable:
					{
						if (!e.VarDict.ContainsKey(varName))
						{
							return false;
						}
						e.VarDict[varName] = val;
						e.VarChanged = true;
						return true;
					}
					case ScriptRunner.VarType.Array:
					{
						if (!e.ArrayDict.ContainsKey(varName))
						{
							return false;
						}
						List<ScriptRunner.VarValueDecimal> list = e.ArrayDict[varName];
						int num = (int)exprList[0].EvalExpr(e);
						if (num < 0 || num >= list.Count)
						{
							throw new Exception("subscript value " + num + " for array \"" + this.varName +
							                    "\" is outside allowed range 0 - " + (list.Count - 1));
						}
						list[num].val = val;
						e.VarChanged = true;
						return true;
					}
					default:
						return false;
				}
			}

			/// <summary>
			/// Resolves an assignment target into a name and a subscript (-1 for scalars), adding
			/// an error and returning false when the target cannot be assigned. It never creates
			/// variables; callers do that.
			/// </summary>
			public bool EvalLValue(ScriptRunner.Env e, ref string _varName, out int subscript)
			{
				if (op != ScriptRunner.Oper.Terminal)
				{
					_varName = "";
					subscript = -1;
					return false;
				}
				switch (vt)
				{
					case ScriptRunner.VarType.Variable:
						{
						_varName = varName;
						// A bare name that is also an array is an error, so 'ADD A' for an array A
						// has to be 'ADD A(i)'.
						if (e.ArrayDict.ContainsKey(varName))
						{
							e.AppendError(textLocation, "Array variable \"" + _varName + "\" lacks a subscript.");
							subscript = 0;
							return false;
						}
						subscript = -1;
						return true;
						}
					case ScriptRunner.VarType.Array:
						{
						// The subscript is evaluated before the array is looked up, so errors
						// inside the subscript are reported first.
						subscript = (int)exprList[0].EvalExpr(e);
						if (!e.ArrayDict.ContainsKey(varName))
						{
							e.AppendError(textLocation,
							              "Array name \"" + varName + "\" has not been defined using DIM or LIST");
							subscript = 0;
							return false;
						}
						List<ScriptRunner.VarValueDecimal> list = e.ArrayDict[varName];
						_varName = this.varName;
						if (subscript < 0 || subscript >= list.Count)
						{
                                // During a check, an out-of-range subscript is reported only when
                                // IsExprEvalReliable says it came from constants.
                                if (e.CheckCodeFlag)
                                {
                                    if (e.IsExprEvalReliable)
                                    {
                                        e.AppendError(exprList[0].textLocation,
                                                  "Array subscript " + subscript +
                                                  " is outside allowable range 0 - " + (list.Count - 1));
                                        subscript = 0;
                                        return false;
                                    }
                                    subscript = 0;
                                    return false;

                                }
                                else
                                {
                                    e.AppendError(exprList[0].textLocation,
                                                  "Subscript value " + subscript + " for array \"" + _varName +
                                                  "\" is outside allowable range 0 - " + (list.Count - 1));
                                return false;
                            }


						}
						return true;
						}
					default:
						{
							_varName = "";
							subscript = -1;
							return false;
						}
				}
			}

			public string EvalStringExpr() // currently this is only used for SendText command
			{
				if (this.vt == ScriptRunner.VarType.StringConstant)
				{
					return stringConstant;
				}
				return "";
			}

			/// <summary>
			/// Entry point: resets IsExprEvalReliable, so after the call it tells whether only
			/// constants were read.
			/// </summary>
			public decimal EvalExpr(ScriptRunner.Env e)
			{
			    e.IsExprEvalReliable = true;
			    return this.EvalExprRecursive(e);
			}

            private decimal EvalExprRecursive(ScriptRunner.Env e)
			{
				switch (op)
				{
					case ScriptRunner.Oper.Plus:
						return exprList[0].EvalExprRecursive(e) + exprList[1].EvalExprRecursive(e);
					case ScriptRunner.Oper.Minus:
						return exprList[0].EvalExprRecursive(e) - exprList[1].EvalExprRecursive(e);
					case ScriptRunner.Oper.Times:
						return exprList[0].EvalExprRecursive(e) * exprList[1].EvalExprRecursive(e);
					// The divisor is evaluated once to test for zero and again to divide. A check
					// yields 0 instead of throwing, so checking can continue.
					case ScriptRunner.Oper.Divide:
						if (exprList[1].EvalExprRecursive(e) == 0.0m)
						{
							if (e.CheckCodeFlag)
							{
								return 0.0m;
							}
							throw new Exception("Divide by zero error");
						}
						return exprList[0].EvalExprRecursive(e) / exprList[1].EvalExprRecursive(e);
					// Comparisons give 1 or 0.
					case ScriptRunner.Oper.Equals:
						return exprList[0].EvalExprRecursive(e) == exprList[1].EvalExprRecursive(e) ? 1 : 0;
					case ScriptRunner.Oper.Greater:
						return exprList[0].EvalExprRecursive(e) > exprList[1].EvalExprRecursive(e) ? 1 : 0;
					case ScriptRunner.Oper.GreaterEqual:
						return exprList[0].EvalExprRecursive(e) >= exprList[1].EvalExprRecursive(e) ? 1 : 0;
					case ScriptRunner.Oper.Lesser:
						return exprList[0].EvalExprRecursive(e) < exprList[1].EvalExprRecursive(e) ? 1 : 0;
					case ScriptRunner.Oper.LesserEqual:
						return exprList[0].EvalExprRecursive(e) <= exprList[1].EvalExprRecursive(e) ? 1 : 0;
					case ScriptRunner.Oper.NotEqual:
						return exprList[0].EvalExprRecursive(e) != exprList[1].EvalExprRecursive(e) ? 1 : 0;
					// AND and OR treat only values greater than 0 as true, so -1 counts as false.
					// The second operand is skipped when the first already decides the result.
					case ScriptRunner.Oper.And:
						return exprList[0].EvalExprRecursive(e) > 0.0m && exprList[1].EvalExprRecursive(e) > 0.0m ? 1 : 0;
					case ScriptRunner.Oper.Or:
						return exprList[0].EvalExprRecursive(e) > 0.0m || exprList[1].EvalExprRecursive(e) > 0.0m ? 1 : 0;
					case ScriptRunner.Oper.Terminal:
						switch (vt)
						{
							case ScriptRunner.VarType.Variable:
								// A bare array name is an error: it throws during a run and is
								// reported during a check.
								if (e.ArrayDict.ContainsKey(varName))
								{
									if (e.CheckCodeFlag)
									{
										e.AppendError(textLocation, "Array variable \"" + varName + "\" lacks subscript");
										return 0.0m;
									}
									throw new Exception("Array variable \"" + varName + "\" lacks subscript");
								}
								else
								{
									e.IsExprEvalReliable = false;
									decimal decForVarName;
									// TryGetValue through OrderedDictionaryWithUsageCount counts
									// the read.
									if (e.VarDict.TryGetValue(varName, out decForVarName))
									{
										return decForVarName; // expression evaluates to variable.  This is the most common outcome of eval expr.
									}
									else
									{
										// An unknown variable reads as 0. A check records an error
										// entry whose text starts with 'Warning:'. A run adds the
										// variable at 0, unless AllowEnhancedCode is on, in which
										// case it throws.
										if (e.CheckCodeFlag)
										{
										    e.AppendError(textLocation, "Warning: Use of unassigned variable " + varName);
                                            return 0.0m;
										}
										if (!Preferences.Get(Preferences.PreferenceBoolean.AllowEnhancedCode))
										{
										    e.VarDict.Add(varName, 0.0m);
										}
										else
										{
											throw new Exception("Variable " + varName + " but no statement assigns a value to it");
										}
									}
									return 0.0m;
								}

							case ScriptRunner.VarType.Array:
								// The subscript's own reliability is captured, so a check reports
								// only constant subscripts that are out of range: A(200) on a
								// 101-element array is reported, A(X) is not.
								e.IsExprEvalReliable = true;
								int index = (int)exprList[0].EvalExprRecursive(e);
								bool isExprEvalReliable = e.IsExprEvalReliable;
								e.IsExprEvalReliable = false;
								List<ScriptRunner.VarValueDecimal> list;
								if (e.ArrayDict.TryGetValue(varName, out list))
								{
									if (index >= list.Count || index < 0)
									{
										if (e.CheckCodeFlag)
										{
                                            if (isExprEvalReliable)
                                            {
                                                e.AppendError(exprList[0].textLocation,
                                                          "Array subscript " + index + " is outside bounds 0 - " +
                                                          (list.Count - 1));
                                                return 0.0m;
											}
                                            return 0.0m;
										}
										throw new Exception("Array subscript " + index + " is outside bounds 0 - " + (list.Count - 1));
									}
									e.IsExprEvalReliable = false;
									return list[index].val;
								}
								e.IsExprEvalReliable = false;
								if (e.CheckCodeFlag)
								{
									e.AppendError(textLocation, "Array name \"" + varName + "\" has not been defined using DIM or LIST");
									return 0.0m;
								}
								throw new Exception("Array " + varName + " has not been defined using DIM or LIST");

                        case ScriptRunner.VarType.FloatingPointConstant:
								return val;
							case ScriptRunner.VarType.SpecialVar:
								// Values that the program does not keep (BTIME, the start, end,
								// subject, group and experiment values) read as 0.
								e.IsExprEvalReliable = false;
								DateTime now = DateTime.Now;
								switch (specialVar)
								{
									case SpecialVars.Box: return e.ThisBoxID?.Value ?? 0; // the code editor's check runs in no box
									case SpecialVars.CurrentDate: return now.Day;
									case SpecialVars.CurrentHours: return now.Hour;
									case SpecialVars.CurrentMinutes: return now.Minute;
									case SpecialVars.CurrentMonth: return now.Month;
									case SpecialVars.CurrentYear: return now.Year;
									case SpecialVars.CurrentSeconds: return now.Second;
									// Two decimal digits per field: yy * 10000 + mm * 100 + dd.
									case SpecialVars.DateToday: return now.Year % 100 * 10000 + now.Month * 100 + now.Day;
									// Whole seconds since midnight, so 01:02:03 gives 3723.
									case SpecialVars.SecsToday: return (int)now.TimeOfDay.TotalSeconds;
								}
								break;
						}
						break;
					default:
						return decimal.Zero;
				}
				return decimal.Zero;
			}

			/// <summary>
			/// Binary nodes print 'left op right ' with a trailing space; string constants and
			/// special variables print ''.
			/// </summary>
			public override string ToString()
			{
				string text = "";
				if (this.op == ScriptRunner.Oper.Terminal)
				{
					switch (vt)
					{
						case ScriptRunner.VarType.FloatingPointConstant:
							text = val.ToString();
							break;
						case ScriptRunner.VarType.Variable:
							text = varName;
							break;
						case ScriptRunner.VarType.Array:
							text = varName + "(" + exprList[0].ToString() + ")";
							break;
					}
				}
				else
				{
					text = exprList[0].ToString() + " " + ScriptRunner.operDictionary[this.op] + " " + exprList[1].ToString() + " ";
				}
				return text;
			}

		} // end class Expr

		/// <summary>
		/// One '#' trigger: Count is how many occurrences are needed, Number is which line or
		/// pulse, and Type is the kind of input.
		/// </summary>
		public class Input
		{
			public ScriptRunner.Expr Count;
			public ScriptRunner.Expr Number;
			public ScriptRunner.InputType Type;

			/// <summary>
			/// -1 until initialized and again after firing; CheckNeedInit re-reads Count whenever
			/// this is 0 or less.
			/// </summary>
			private int maxTally;

			private int currentTally;

			public Input(ScriptRunner.Expr count, ScriptRunner.Expr number, ScriptRunner.InputType type)
			{
				Count = count;
				Number = number;
				Type = type;
				maxTally = -1;
				currentTally = 0;
			}

			public bool CheckNeedInit(ScriptRunner.Env e)
			{
				if (maxTally <= 0)
				{
					SetMaxTallyResetCurrentTally(e);
					return true;
				}
				return false;
			}

			/// <summary>
			/// Counts one occurrence, and on reaching maxTally resets to uninitialized and returns
			/// true. A count of 0 or less fires on the first occurrence.
			/// </summary>
			public bool AddTally()
            {
                currentTally++;
                if (currentTally >= maxTally)
                {
                    maxTally = -1;
                    currentTally = 0;
                    return true;
                }
                return false;
            }

            public int GetNumber(ScriptRunner.Env e)
			{
				return (int)Number.EvalExpr(e);
			}

			/// <summary>
			/// Count is evaluated here, so a count taken from a variable uses that variable's value
			/// at arming time.
			/// </summary>
			public void SetMaxTallyResetCurrentTally(ScriptRunner.Env e)
			{
				maxTally = (int)Count.EvalExpr(e);
				currentTally = 0;
			}
		}

		/// <summary>
		/// Statements of one named state, evaluated in order. The first evaluation after entry
		/// re-arms every statement's inputs. Once any statement runs, the state re-arms again on
		/// its next evaluation.
		/// </summary>
		public class State
        {
            public TextLocation TextLocation = new TextLocation();
            private readonly List<ScriptRunner.Statement> statementList;
			private ScriptRunner.Statement lastAddedStatement;
			public ScriptRunner.Statement LastExecutedStatement;
			private bool isActive;

			public State(TextLocation loc)
			{
				statementList = new List<ScriptRunner.Statement>();
				lastAddedStatement = null;
				this.TextLocation = loc;
			}

			public void AddStatement(ScriptRunner.Statement newStatement)
			{
				statementList.Add(newStatement);
				lastAddedStatement = newStatement;
			}

			/// <summary>
			/// Commands attach to the most recently added statement; without one, the command is
			/// refused.
			/// </summary>
			public bool AddCommand(ScriptRunner.Command inst, ref string errString)
			{
				if (lastAddedStatement == null)
				{
					errString = "Can't add this command because no statements have been defined yet.";
					return false;
				}
				lastAddedStatement.AddCommand(inst);
				return true;
			}

			public int GetLengthOfCurrentlyParsingStatement()
			{
				return lastAddedStatement.GetNumInstructions();
			}

			/// <summary>
			/// Runs each statement in order, and a statement that runs without jumping lets later
			/// statements run in the same pass. A jump other than 'SX' ends the pass with true, and
			/// a statement error ends it with false. Otherwise newStateName is '' and the result is
			/// false.
			/// </summary>
			public bool EvalState(ScriptRunner.Env e, out string newStateName,
				DictionaryWithUsageCount<string, ScriptRunner.State> stateList, ref string runtimeErrString)
			{
				if (!isActive)
			    {
			        isActive = true;
			        foreach (ScriptRunner.Statement s in statementList)
			        {
			            s.SetInputTargets(e);
			        }
			    }

				int num = 0;
				foreach (ScriptRunner.Statement statement in this.statementList)
				{
					string text;
					if (statement.EvalStatement(e, out text, stateList, ref runtimeErrString))
					{
						LastExecutedStatement = statement;
						isActive = false;
						if (text != "" && !text.Equals(SpecialStatesDictionary[SpecialStates.X], System.StringComparison.OrdinalIgnoreCase))
						{
						    newStateName = text; // this is not guaranteed to be a valid state name!! (e.g. stateList.ContainsKey(newStateName) check was not done here)
                            return true; // We are done if we found a state with a Goto state
						}
					}
					else
					{
						if (runtimeErrString.Length > 0)
						{
						    newStateName = text;
							return false;
						}
						num++;
					}
				}
				newStateName = "";
				return false;
			}

			public override string ToString()
			{
				string text = "";
				foreach (ScriptRunner.Statement current in this.statementList)
				{
					text = text + "\t" + current.ToString() + "\n";
				}
				return text;
			}
		}

		/// <summary>
		/// Named states plus the name of the one executing. The first state added is the start
		/// state.
		/// </summary>
		public class StateSet
		{
            public TextLocation TextLocationThisState;

		    private readonly string setName;

			private readonly DictionaryWithUsageCount<string, State> stateList;

			private State lastAddedState;

			private string currentExecutingState = "";

			private string previousExecutedState = "";

			private string firstStateName = "";

			public void ResetExecutingState()
			{
				currentExecutingState = firstStateName;
			}

			public StateSet(string name, TextLocation location)
			{
				this.TextLocationThisState = location;
				this.setName = name;
				this.stateList = new DictionaryWithUsageCount<string, State>(ScriptRunner.Env.GetStringCompMethod());
			}

			/// <summary>
			/// The first state added becomes both the start and the current state. A duplicate name
			/// appends a message to errString and returns false, and the dictionary keeps the
			/// earlier state.
			/// </summary>
			public bool AddState(string stateName, TextLocation loc, ref string errString)
			{
			    State newState = new State(loc);
				if (firstStateName == "")
				{
					firstStateName = stateName;
					currentExecutingState = stateName;
				}
				if (stateList.ContainsKey(stateName))
				{
					if (errString.Length > 0)
					{
						errString += "\r\n";
					}
					errString = errString + "State " + stateName + " already exists in this state set";
					stateList.Add(stateName, newState);
					lastAddedState = newState;
					return false;
				}
				stateList.Add(stateName, newState);
				lastAddedState = newState;
				return true;
			}

			public bool AddStatement(ScriptRunner.Statement newStatement, out string errString)
			{
				if (lastAddedState == null)
				{
					errString = "Can't add this statement because current state set does not have any states defined yet.";
					return false;
				}
				errString = "";
				lastAddedState.AddStatement(newStatement);
				return true;
			}

			public bool AddCommand(ScriptRunner.Command command, ref string errString)
			{
				if (lastAddedState == null)
				{
					errString = "Can't add this command because current state set does not yet have any states defined yet.";
					return false;
				}
				return lastAddedState.AddCommand(command, ref errString);
			}

			public int GetLengthOfCurrentlyParsingStatement()
			{
				if (lastAddedState == null)
				{
					return 0;
				}
				return lastAddedState.GetLengthOfCurrentlyParsingStatement();
			}

			/// <summary>
			/// Null with errString unchanged when no state exists; null with a message when the
			/// current name is unknown.
			/// </summary>
			public State GetCurrentExecutingState(ref string errString)
			{
				if (currentExecutingState == "")
				{
					return null;
				}
				if (!stateList.ContainsKey(currentExecutingState)) // case insensitive dictionary comparison
				{
					errString = "Runtime error, attempt to execute invalid state " + currentExecutingState;
					return null;
				}
				return stateList[currentExecutingState];
			}
			public Statement GetPreviousExecutingStatement()
			{
				if (previousExecutedState == "")
				{
					return null;
				}
				return stateList[previousExecutedState].LastExecutedStatement;
			}

			/// <summary>
			/// Evaluates state s. On a jump it moves stateName, a ref that EvalStateSet passes as
			/// currentExecutingState, and records the old name. During a run, jumps to StopAbort,
			/// StopAbortFlush or StopKill (compared without case) return false so EvalProgram
			/// stops. With no jump it returns true, or false after a runtime error.
			/// </summary>
			public bool EvalState(ScriptRunner.Env e, ref string stateName, State s, ref string runtimeErrString)
			{
				string text;
				if (s.EvalState(e, out text, stateList, ref runtimeErrString))
				{
					if (text.Equals(SpecialStatesDictionary[SpecialStates.X], System.StringComparison.OrdinalIgnoreCase))
					{
						text = stateName; // state name remains same
						previousExecutedState = stateName;
					}
					else
					{
						previousExecutedState = stateName;
						stateName = text; // change state name
					}

				    if (text.Equals(SpecialStatesDictionary[SpecialStates.StopAbort], System.StringComparison.OrdinalIgnoreCase) || text.Equals(SpecialStatesDictionary[SpecialStates.StopAbortFlush], System.StringComparison.OrdinalIgnoreCase) || text.Equals(SpecialStatesDictionary[SpecialStates.StopKill], System.StringComparison.OrdinalIgnoreCase))
				    {
				        if (!e.CheckCodeFlag)
						{
						    return false;
						}
					}
					// StatementChanged marks a move to a different state, and only during a run.
					if (text != previousExecutedState && !e.CheckCodeFlag)
					{
						e.StatementChanged = true;
					}
					return true;
				}
				if (runtimeErrString.Length > 0)
				{
					return false;
				}
				return true; // statement could evaluate to false, but other statements could change state (and if CheckCodeFlag we still want to check their expressions)
			}

			/// <summary>
			/// A check evaluates every state with throwaway names, so all states are checked and
			/// none moves; a run evaluates only the current state. An unknown current name throws
			/// KeyNotFoundException, which EvalProgram turns into an error string.
			/// </summary>
			public bool EvalStateSet(ScriptRunner.Env e, ref string runtimeErrString)
			{
				if (e.CheckCodeFlag)
				{
					foreach (KeyValuePair<string, State> kvp in stateList)
					{
						string dummyStateName = kvp.Key; // state is not written in this case
					    EvalState(e, ref dummyStateName, kvp.Value, ref runtimeErrString);
					}
					return true; // otherwise we would never check all the states
				}
			    return EvalState(e, ref currentExecutingState, stateList[currentExecutingState], ref runtimeErrString);
			}

			public override string ToString()
			{
				string text = "State set: " + setName + "\n";
				foreach (KeyValuePair<string, State> kvp in this.stateList)
				{
					text = text + kvp.Key + "\n" + kvp.Value.ToString();
				}
				return text;
			}
		}

		/// <summary>
		/// Whole program: preamble commands and state sets. While parsing, it also fixes text
		/// lengths: an element's length is known only when the next one starts, so adding a state
		/// set, state, statement or command first closes the open element at that level and every
		/// level below it.
		/// </summary>
		public class ProgramTree
		{
			public List<ScriptRunner.Command> Preamble;

			public List<ScriptRunner.StateSet> StateSets;

			private ScriptRunner.StateSet lastAddedStateSet;

			// The following locations are used to compute lengths of previous text locations after new locations are inserted.  We cannot 
			// do this when state sets, states, or statements are initailly inserted because we don't know their length yet.  Instead, we
			// wait until next element is detected, and set the lenght accordingly.  For example, when a new state set is parsed, we need
			// to remember that location when we are parsing states in that state set.  At the first new state, we set the state
			// location, statement locactions, and command locations.
			private TextLocation lastStatementLocationRef;
			private TextLocation lastStateLocationRef;
			private TextLocation lastStateSetLocationRef;
			private TextLocation lastCommandLocationRef;

			public ProgramTree()
			{
				Preamble = new List<Command>();
				StateSets = new List<StateSet>();
			}

			/// <summary>
			/// Example: a state set opened at expanded position 100 and finished at 400 gets length
			/// 300, and the open state, statement and command are closed at 400 as well.
			/// </summary>
			public void FinishStateSet(TextLocation loc)
			{
				if (lastStateSetLocationRef != null)
				{
					lastStateSetLocationRef.TextLength = loc.ExpandedPosition -
					                                    lastStateSetLocationRef.ExpandedPosition;
					lastStateSetLocationRef = null;
				}
				FinishState(loc);
			}

			public void FinishState(TextLocation loc)
			{
				if (lastStateLocationRef != null)
				{
					lastStateLocationRef.TextLength = loc.ExpandedPosition - lastStateLocationRef.ExpandedPosition;
					lastStateLocationRef = null;
				}
				FinishStatement(loc);
			}

			public void FinishStatement(TextLocation loc)
			{
				if (lastStatementLocationRef != null)
				{
					lastStatementLocationRef.TextLength = loc.ExpandedPosition - lastStatementLocationRef.ExpandedPosition;
					lastStatementLocationRef = null;
				}
				FinishCommand(loc);
			}

			public void FinishCommand(TextLocation loc)
			{
				if (lastCommandLocationRef != null)
				{
					if (lastCommandLocationRef.TextLength == 0) // for states that don't have any statements
					{
						lastCommandLocationRef.TextLength =
							loc.ExpandedPosition - lastCommandLocationRef.ExpandedPosition;
					}
					lastCommandLocationRef = null;
				}
			}

		    public void AddStateSet(string setName, TextLocation prevLoc, TextLocation loc)
		    {
				FinishStateSet(prevLoc);
				lastStateSetLocationRef = loc;
				this.lastAddedStateSet = new StateSet(setName, loc);
				this.StateSets.Add(this.lastAddedStateSet);			
			}

			/// <summary>
			/// A state that comes before any state set goes into a new set named
			/// 'PlaceholderFirstStateSet', and this is reported as an error. Returns true only when
			/// errString stays empty.
			/// </summary>
			public bool AddState(string stateName, TextLocation prevLoc, TextLocation loc, out string errString)
			{
				FinishState(prevLoc);
				lastStateLocationRef = loc;

				if (this.lastAddedStateSet == null)
				{
					AddStateSet("PlaceholderFirstStateSet", prevLoc, loc);
					errString = "State \"" + stateName + "\" is added but no state sets have been defined yet";
				}
				else
				{
					errString = "";
				}
				this.lastAddedStateSet.AddState(stateName, loc, ref errString);

                return errString.Length == 0;
            }

			public void AddPreambleCommand(ScriptRunner.Command inst)
			{
                Preamble.Add(inst);
			}

			/// <summary>
			/// Needs a state set to exist; the statement goes to that set's latest state.
			/// </summary>
			public bool AddStatement(List<ScriptRunner.Expr> inputCount, List<ScriptRunner.InputType> type, List<ScriptRunner.Expr> inputNumber, TextLocation prevLoc, TextLocation loc, out string errString)
			{
				FinishStatement(prevLoc);
				lastStatementLocationRef = loc;
				return this.lastAddedStateSet.AddStatement(new ScriptRunner.Statement(inputCount, type, inputNumber, loc), out errString);
			}

			/// <summary>
			/// Same as AddCommand, but the error text is discarded.
			/// </summary>
			public bool AddCommandWithoutErrorCheck(ScriptRunner.Command command)
			{
				string dummy = "";
                FinishCommand(command.textLocation);
			    lastCommandLocationRef = command.textLocation;
				return this.lastAddedStateSet.AddCommand(command, ref dummy);
			}

			public bool AddCommand(ScriptRunner.Command command, ref string errString)
            {
				FinishCommand(command.textLocation);
				lastCommandLocationRef = command.textLocation;
				return this.lastAddedStateSet.AddCommand(command, ref errString);
			}

            public int GetLengthCurrentlyParsingStatement()
            {
                return lastAddedStateSet.GetLengthOfCurrentlyParsingStatement();
            }

		    public void ResetExecutingStates()
            {
                foreach (StateSet s in StateSets)
                {
                    s.ResetExecutingState();
                }
            }

			/// <summary>
			/// Runs preamble commands in order and stops at the first failure, returning the first
			/// collected error. hasVarAlias reports whether any VAR_ALIAS command ran before that
			/// point.
			/// </summary>
			public bool EvalPreamble(ScriptRunner.Env e, out bool hasVarAlias, ref string errString)
			{
				hasVarAlias = false;
				foreach (ScriptRunner.Command command in this.Preamble)
				{
					string dummy;
					int dummy2;
					if (!command.EvalCommand(e, out dummy, out dummy2))
					{
						errString = e.ErrorWarningList[0].ErrString;
						return false;
					}
					if (command.IsVarAlias())
					{
						hasVarAlias = true;
					}
				}
				return true;
			}

            /// <summary>
            /// EvalProgram catches every exception, so CheckCodeFlag is always restored. Success
            /// means the list has no entries at all; warnings count too.
            /// </summary>
            public bool CheckCode(ScriptRunner.Env e)
            {
                string ignore = "";
                e.CheckCodeFlag = true;
				EvalProgram(e, ref ignore);
                e.CheckCodeFlag = false;

                return (e.ErrorWarningList.Count == 0);
            }

            /// <summary>
            /// One pass over the state sets in order. During a run, a failing set raises
            /// RequestStopFlag and later sets are not evaluated in that pass; a check ignores
            /// failures so every set is visited. Exceptions become runtimeErrString and false,
            /// without setting the stop flag.
            /// </summary>
            public bool EvalProgram(ScriptRunner.Env e, ref string runtimeErrString)
			{
				try
				{
					foreach (ScriptRunner.StateSet current in StateSets)
					{
						if (!current.EvalStateSet(e, ref runtimeErrString)) 
						{
							if (!e.CheckCodeFlag) // false means we are in actual execution and should halt on errors
							{
								e.RequestStopFlag.Set();
								return false;
							}
						} 
					}
					return true;
				}
				catch (Exception ex)
				{
					runtimeErrString = ex.Message;
					return false;
				}
			}

			public override string ToString()
			{
				string text = "";
				foreach (ScriptRunner.StateSet ss in this.StateSets)
				{
					text += ss.ToString();
				}
				
				return text;
			}
		}

		public enum ErrorType
		{
			Error,
			Warning
		}

		public enum HighlightType
		{
			None, // special case used for search and replace
			RemoveBackColor, // used to indicate text marked as a search result is no longer a valid search result
			Comment,
			Constant,
			InlinePascal,
			Input,
			Keyword,
			Library,
			MacroDefinition,
			MacroReference,
			Operator,
			SearchResult,
			SpecialVar,
			StateName,
			StateSetName,
			Variable
		}

		protected enum IdentifierType
		{
			None,
			NormalAlphaNumericString,
			SpecialVars,
			StateSetName
		}

		public enum InputType
		{
			Ticks,
			Response,
			ResponseLevel,
			ResponseToggle,
			KPulse,
			ZPulse,
			Start,
			None
		}

		public enum KeyType
		{
			Preamble,
			Command,
			StateDesignation,
			SpecialState,
			ExtendedCommand
		}

		/// <summary>
		/// _ArrayList and _VarList have no script spelling in KeyNameDictionary; EvalCommand
		/// handles _VarList.
		/// </summary>
		public enum Keyword
		{
			None,
			Add,
			Alerton,
			Alertoff,
			Arithmeticmean,
			Clear,
			Date,
			DefineMacro,
			Dim,
			Diskcolumns,
			Diskformat,
			Diskoptions,
			Diskvars,
			Flush,
			Geometricmean,
			Goto,
			Harmonicmean,
			Initconstprobarr,
			If,
			Then,
			Else,
			K,
			Library,
			ListCommand,
			ListPreamble,
			Maxarray,
			Maxarrayindex,
			Minarray,
			Minarrayindex,
			On,
			Off,
			Populationvariance,
			Print,
			Printcolumns,
			Printformat,
			Printoptions,
			Printvars,
			Randd,
			Randi,
			Samplevariance,
			Set,
			Show,
			StateSet,
			Sub,
			Sumarray,
			Sumsquarearray,
			Time,
			VarAlias,
			Withpi,
			Z,
			Zeroarray,
			_ArrayList,
			_VarList,
            SendEventName,
            SendText,
            SendNumber,
            SendEvent
		}

		public enum Oper
		{
			Terminal,
			Plus,
			Minus,
			Times,
			Divide,
			Not,
			And,
			Or,
			Equals,
			Greater,
			Lesser,
			GreaterEqual,
			LesserEqual,
			NotEqual
		}

		public enum SpecialStates
		{
			X,
			StopAbort,
			StopAbortFlush,
			StopKill
		}

		/// <summary>
		/// State names that no state set defines: 'SX' keeps the current state, and the three Stop
		/// names end a run. The name comparisons here ignore case.
		/// </summary>
		protected static Dictionary<ScriptRunner.SpecialStates, string> SpecialStatesDictionary = new Dictionary<ScriptRunner.SpecialStates, string> {
			{
				ScriptRunner.SpecialStates.X,
				"SX"
			},
			{
				ScriptRunner.SpecialStates.StopAbort,
				"StopAbort"
			},
			{
				ScriptRunner.SpecialStates.StopAbortFlush,
				"StopAbortFlush"
			},
			{
				ScriptRunner.SpecialStates.StopKill,
				"StopKill"
			}
		};
		/// <summary>
		/// Filled by the constructor. It is case-insensitive, so EvalStatement accepts jump targets
		/// such as 'sx'.
		/// </summary>
		protected static Dictionary<string, ScriptRunner.SpecialStates> SpecialStatesReverseDictionary = new Dictionary<string, ScriptRunner.SpecialStates>(StringComparer.OrdinalIgnoreCase);
		protected static Dictionary<string, ScriptRunner.SpecialVars> SpecialVarsReverseDictionary = new Dictionary<string, ScriptRunner.SpecialVars>(StringComparer.OrdinalIgnoreCase);

		public enum SpecialVars
		{
			Btime, // internal timer clocks since start of MedTicker clocks; this is that value with 10 times the resolution as MedTicker clocks
			Box,

			CurrentDate, //e.g. 27 for October 27th
			CurrentHours,
			CurrentMinutes,
			CurrentMonth, // e.g. 10 for October
			CurrentYear, // e.g. 2012
			CurrentSeconds,

			DateToday, // yy mm dd concatenated, e..g. 121027

			StartDate, // these are special attributes that can be read above, but not externally set (all read only)... StartDate, StartHours, 
			StartHours,
			StartMintues,
			StartSeconds,
			StartMonth,
			StartYear,

			EndDate, // will have value zero while MED PC is still running
			EndHours,
			EndMinutes,
			EndSeconds,
			EndMonth,
			EndYear,

			SecsToday,
			StateSet,
			SubjectNumber,
			GroupNumber,
			ExpNumber
		}

		public enum VarType
		{
			FloatingPointConstant,
			Variable,
			Array, // Represents an array reference, not a declaration. To check the latter, you need to test to see if key exists in ArrayDict.
			// A variable array has a name and a member list			
			SpecialVar,  // Vars like time of day and DateToday accessible by the program
			StringConstant
		}
	}
}
