/*
 * Compiles and runs a small line-based script that reads and rewrites the fields of one event
 * message. PreProcessMain must run first: it pads the script text, then preProcess1 turns each
 * line into a ParsingCommandsObject in CommandsArray with its brace depth, and preProcess2 stores
 * the jump targets of each if and else. Process then recreates the local variable tables, walks
 * CommandsArray from index 0 along those jumps and hands each command to mainCommandSwitcher.
 * Commands read values through anaylseValueAndReturnItAsString and write through
 * moveValueToVariable, which targets either msg, marking changed fields in its bit mask, or the
 * local variables; errors are written to the Windows event log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Messages;

namespace FilterLanguage
{
    /// <summary>
    /// One instance holds both the parsed program and the state of a run. The caller sets
    /// programCode and msg, calls PreProcessMain and, if it returns true, calls Process, which
    /// returns the value of the exit the script reaches. All methods share the instance fields and
    /// nothing in the class locks them, so two calls on the same instance at the same time would
    /// work on the same arrays.
    /// </summary>
    public class FilterLanguage
    {
        /// <summary>
        /// The parsed program: one entry per significant source line, in source order, with unused
        /// slots left at LineNr 0, which preProcess2, findClosingBracket and Process all treat as
        /// the end of the program. The slot count of 2048 is the largest number of commands a
        /// script can hold.
        /// </summary>
        internal ParsingCommandsObject[] CommandsArray
        {
            get
            {
                // First read creates an array of 2048 null references through the setter;
                // preProcess1 puts an object into every slot before any of them is read.
                if (_CommandsArray == null)
                {
                    CommandsArray = new ParsingCommandsObject[2048];
                }
                return _CommandsArray;
            }
            set { _CommandsArray = value; }
        }

        /// <summary>
        /// Script source as set by the caller. Lines end at '\n' and a '\r' before it is trimmed
        /// per line. PreProcessMain appends a newline and an exit line when they are missing, so
        /// after preprocessing this text can be longer than what the caller set.
        /// </summary>
        public string programCode;
        /// <summary>
        /// Backing store for CommandsArray; it stays null until the property is first read.
        /// </summary>
        private ParsingCommandsObject[] _CommandsArray;

        /// <summary>
        /// The event being filtered. Lowercase field names such as hostname, message or fwsourceip
        /// in a script read from and write to this object, and writes through moveValueToVariable
        /// call setBit to mark the changed field in its EventManipulationBits.
        /// </summary>
        public DefinitionEventMessageList.EventMessageObject msg = new DefinitionEventMessageList.EventMessageObject();
        /// <summary>
        /// Local variable names keyed by their creation order 0, 1, 2 and so on. Because the keys
        /// are consecutive integers added in ascending order, IndexOfValue(name) returns the same
        /// number as the key, and that number is the slot in varValue and varType. Names are
        /// compared by string equality, so they are case-sensitive.
        /// </summary>
        public SortedList varIndex = new SortedList();
        /// <summary>
        /// Current value of each local variable as text, indexed like varIndex; numbers and dates
        /// are kept in the normalized text form produced by moveValueToVariable.
        /// </summary>
        public string[] varValue = new string[256];
        /// <summary>
        /// Lowercased type name of each local variable as accepted by var (char, string, int8,
        /// int16, int32, int64, float, datetime); moveValueToVariable picks its conversion from
        /// this entry.
        /// </summary>
        public string[] varType = new string[256];

        //preprocessor
        public bool PreProcessMain()
        {
            // Reading the property here makes sure the command array exists; preProcess1 fills its
            // slots with fresh objects.
            CommandsArray.Initialize();

            // A line is only parsed once its '\n' is found, so a script whose last two characters
            // hold no newline gets "\r\n" appended; otherwise its last line would never be read.
            // Example: text ending in "e)" gains "\r\n". Since && binds tighter than ||, an empty
            // or one-character script takes the first branch of the test and is padded the same
            // way without reaching Substring.
            if (programCode.Length <= 1 || programCode.Length > 1 && programCode.Substring(programCode.Length - 2).IndexOf('\n') == -1)
            {
                programCode = programCode + "\r\n";
            }

            // Thirteen is the length of "exit(false)\r\n", so a script whose tail already contains
            // "exit" (case-sensitive) is left alone and any other script gets exit(true) as its
            // last line. That gives the program a final command at the outer level, which the
            // brace-balance check at the end of preProcess1 depends on, and makes a run that
            // reaches the end stop with true. Example: a script ending in "move(x, y)\r\n" gains
            // "exit(true)\r\n".
            if (programCode.Length <= 12 || programCode.Length > 12 && programCode.Substring(programCode.Length - 13).IndexOf("exit") == -1)
            {
                programCode = programCode + "exit(true)\r\n";
            }

            // preProcess2 reads the entries, levels and command names that preProcess1 stored, so
            // the two passes must run in this order. On false, CommandsArray holds only what was
            // parsed or linked before the failing step, and both failures are logged here once
            // more on top of the detailed message.
            if (this.preProcess1())
            {
                if (preProcess2())
                {
                    return true;
                }
                else
                {
                    loggingToEventlog("PreProcess 2 error!");
                    return false;
                }
            }
            else
            {
                loggingToEventlog("PreProcess 1 error!");
                return false;
            }
        }

        //preprocess1
        private bool preProcess1()
        {
            // Turns each non-blank line that does not start with '*' into one CommandsArray entry
            // holding its source line number, brace depth and command. Level starts at 1; '{'
            // raises it before it is stored and '}' lowers it after, so a matching pair carries
            // the same level and the lines between carry one more. Example: if(...) at level 1,
            // '{' at 2, body lines at 2, '}' at 2, the next line at 1. The first syntax error is
            // logged and ends the parse with false.
            int NewLinePos = 0;
            // Index of the first character of the line being read; it moves to just past each
            // '\n'.
            int CommandStart = 0;
            int codeLevel = 1;
            // Next free slot in CommandsArray, which is also the count of commands stored so far;
            // the balance check at the end reads the slot before it.
            int CommandPos = 0;
            // Counts every source line, blank and '*' lines included, so the line numbers in log
            // messages match the script text.
            int CodeLineNr = 0;

            //create command items
            for (int cntCommand = 0; cntCommand < 2048; cntCommand++)
            {
                // Every slot gets a fresh default object, so entries from an earlier parse on the
                // same instance are wiped and the first unused slot keeps LineNr 0, the end marker
                // the later passes stop at.
                CommandsArray[cntCommand] = new ParsingCommandsObject();
            }

            // Runs once per '\n'; any text after the last newline is never read, which is why
            // PreProcessMain makes sure the script ends with one.
            while (programCode.IndexOf('\n', CommandStart) != -1)
            {
                //next code line
                CodeLineNr = CodeLineNr + 1;
                // NewLinePos is the '\n' that ends this line; a '\r' before it is part of the
                // slice and is removed by the trim below.
                NewLinePos = programCode.IndexOf('\n', CommandStart);

                string sCommand = programCode.Substring(CommandStart, NewLinePos - CommandStart);
                // Only spaces, CR and LF are trimmed; a tab-indented line keeps its tabs, so a
                // tabbed "{" does not match the fixed forms below and falls into the default
                // branch, which then finds no brackets.
                string sTrimmedCommand = sCommand.Trim(new char[] { ' ', '\r', '\n' });
                // Blank lines and lines starting with '*' produce no entry but have already been
                // counted in CodeLineNr.
                if (sTrimmedCommand.Length > 0 && !sTrimmedCommand.StartsWith("*"))
                {
                    //split out code blocks and instructions 
                    switch (sTrimmedCommand)
                    {
                        case "{":
                            {
                                // Raising the level first means this '{' records the inner depth,
                                // the same value its closing '}' will store, which is what
                                // findClosingBracket matches on.
                                codeLevel = codeLevel + 1;
                                CommandsArray[CommandPos].LineNr = CodeLineNr;
                                CommandsArray[CommandPos].Level = codeLevel;
                                CommandsArray[CommandPos].Command = "{";
                                // CommandPos only advances when an entry is stored, so skipped
                                // lines leave no gaps in CommandsArray and neighbouring entries
                                // are neighbouring commands.
                                CommandPos = CommandPos + 1;
                                break;
                            }
                        case "}":
                            {
                                CommandsArray[CommandPos].LineNr = CodeLineNr;
                                // The '}' stores the current depth before the decrement, so it
                                // keeps the level of the block it closes; lines after it get the
                                // outer level.
                                CommandsArray[CommandPos].Level = codeLevel;
                                codeLevel = codeLevel - 1;
                                CommandsArray[CommandPos].Command = "}";
                                CommandPos = CommandPos + 1;
                                break;
                            }
                        case "else":
                            {
                                // else gets the depth outside the block it introduces;
                                // anaylseIfConstruction later links it to the '{' that must follow
                                // it.
                                CommandsArray[CommandPos].LineNr = CodeLineNr;
                                CommandsArray[CommandPos].Level = codeLevel;
                                CommandsArray[CommandPos].Command = "else";
                                CommandPos = CommandPos + 1;
                                break;
                            }
                        case "exit(true)":
                            {
                                // exit is stored as Command "exit" with Para1 "true" or "false";
                                // Process stops on it and returns that value.
                                CommandsArray[CommandPos].LineNr = CodeLineNr;
                                CommandsArray[CommandPos].Level = codeLevel;
                                CommandsArray[CommandPos].Command = "exit";
                                CommandsArray[CommandPos].Para1 = "true";
                                CommandPos = CommandPos + 1;
                                break;
                            }
                        case "exit(false)":
                            {
                                CommandsArray[CommandPos].LineNr = CodeLineNr;
                                CommandsArray[CommandPos].Level = codeLevel;
                                CommandsArray[CommandPos].Command = "exit";
                                CommandsArray[CommandPos].Para1 = "false";
                                CommandPos = CommandPos + 1;
                                break;
                            }
                        default:
                            {
                                //split out brackets and command
                                int bracketPosOpen = sTrimmedCommand.IndexOf('(');
                                int bracketPosClose = sTrimmedCommand.IndexOf(')');

                                if (bracketPosOpen > -1 && bracketPosClose > -1)
                                {
                                    // The name is everything before '(' lowercased but not
                                    // trimmed, so "Move(" becomes "move" while "move (" keeps a
                                    // trailing space and is later reported by mainCommandSwitcher
                                    // as an unknown command.
                                    string extractedCommand = sTrimmedCommand.Substring(0, bracketPosOpen).ToLower();

                                    if (extractedCommand.Length > 0)
                                    {
                                        // The text between the brackets is split at every comma
                                        // with no regard to quotes, so a quoted literal cannot
                                        // contain a comma: move(x, "a,b") yields the three
                                        // parameters x, "a and b".
                                        string[] parameters = getParameters(sTrimmedCommand.Substring(bracketPosOpen + 1, bracketPosClose - bracketPosOpen - 1));

                                        CommandsArray[CommandPos].LineNr = CodeLineNr;
                                        CommandsArray[CommandPos].Level = codeLevel;
                                        CommandsArray[CommandPos].Command = extractedCommand;

                                        // String.Split returns at least one element, so "name()"
                                        // passes with one empty parameter, whose empty Para1 then
                                        // fails the length checks in mainCommandSwitcher. Seven or
                                        // more parameters end the parse here.
                                        if (parameters.GetLength(0) >= 1 && parameters.GetLength(0) <= 6)
                                        {
                                            // Parameters not given keep the "" set by the
                                            // constructor, which the Length checks in
                                            // mainCommandSwitcher treat as missing.
                                            if (parameters.GetLength(0) >= 1) { CommandsArray[CommandPos].Para1 = parameters[0]; }
                                            if (parameters.GetLength(0) >= 2) { CommandsArray[CommandPos].Para2 = parameters[1]; }
                                            if (parameters.GetLength(0) >= 3) { CommandsArray[CommandPos].Para3 = parameters[2]; }
                                            if (parameters.GetLength(0) >= 4) { CommandsArray[CommandPos].Para4 = parameters[3]; }
                                            if (parameters.GetLength(0) >= 5) { CommandsArray[CommandPos].Para5 = parameters[4]; }
                                            if (parameters.GetLength(0) == 6) { CommandsArray[CommandPos].Para6 = parameters[5]; }

                                            CommandPos = CommandPos + 1;
                                        }
                                        else
                                        {
                                            // The whole parse stops at the first bad line, so
                                            // later lines are neither stored nor checked.
                                            loggingToEventlog("Syntax error in line " + CodeLineNr.ToString() + ". To less or to much parameters (1..6)");
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        loggingToEventlog("Syntax error in line " + CodeLineNr.ToString() + ". Command not found!");
                                        return false;
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CodeLineNr.ToString() + ". Parser did not find '(' or ')'!");
                                    return false;
                                }
                                break;
                            }
                    }
                }

                //start position next line
                CommandStart = NewLinePos + 1;
                if (CommandStart >= programCode.Length) NewLinePos = -1;
            }

            //test end of allocation level check
            if (CommandsArray[CommandPos - 1].Level == 1)
            {
                // The last stored command is the final exit line, so its level is the depth at the
                // end of the script: 1 when the braces balance, 2 after one unclosed '{', 0 after
                // an extra '}'. Only the balance at the end is checked here; the pairing of
                // individual blocks is checked by preProcess2.
                return true;
            }
            else
            {
                loggingToEventlog("Syntax error in line " + CodeLineNr.ToString() + ". Every opening { needs a closing }!");
                return false;
            }
        }

        /// <summary>
        /// Second pass over the parsed entries: links each if to its block and optional else
        /// through anaylseIfConstruction, then flags any '{' or else that no if has claimed.
        /// Because an if comes before its braces, their JumpTrue is already set when the loop
        /// reaches them, and a value of 0 means no if linked them. The loop stops at the first
        /// problem or at the first slot with LineNr 0.
        /// </summary>
        private bool preProcess2()
        {
            bool someProblemsFound = false;
            int iCommand = 0;

            // An exception while walking, such as an index past the last slot, ends the loop
            // without a message; the result then reflects only the problems found before it.
            try
            {
                while (someProblemsFound == false && CommandsArray[iCommand].LineNr > 0)
                {
                    // anaylseIfConstruction writes the jump fields of this if and of the braces
                    // and else after it, which the check in the next branch relies on when the
                    // loop gets there.
                    if (CommandsArray[iCommand].Command == "if")
                    {
                        someProblemsFound = !anaylseIfConstruction(iCommand);
                    }
                    else if ((CommandsArray[iCommand].Command == "{" || CommandsArray[iCommand].Command == "else") && CommandsArray[iCommand].JumpTrue == 0)
                    {
                        loggingToEventlog("Syntax error in line " + CommandsArray[iCommand].LineNr.ToString() + ". Missing if before { or else!");
                        someProblemsFound = true;
                    }
                    iCommand = iCommand + 1;
                }
            }
            catch { }

            if (!someProblemsFound)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //extract from preprocess1
        private string[] getParameters(string param)
        {
            // Splits the bracket contents at each comma and trims only spaces from each part,
            // keeping quotes and tabs; for example ' x , "a b" ' gives x and "a b".
            string[] output = param.Split(new char[] { ',' });

            for (int cnt = 0; cnt < output.GetLength(0); cnt++)
            {
                output[cnt] = output[cnt].Trim(new char[] { ' ' });
            }

            return output;
        }

        /// <summary>
        /// Fills the jump fields for the if at IfPos: its JumpTrue enters the true block, its
        /// JumpFalse goes to the else or past the block, and each brace or else points to what runs
        /// next. Example with entries 0 if, 1 {, 2 move, 3 }, 4 else, 5 {, 6 move, 7 }, 8 exit: if
        /// jumps to 1 or 4, {1 to 2, }3 to 8, else to 5, {5 to 6, }7 to 8, so true runs 0,1,2,3,8
        /// and false runs 0,4,5,6,7,8.
        /// </summary>
        private bool anaylseIfConstruction(int IfPos)
        {
            //check opening bracket
            int BracketPos = IfPos + 1;
            // The '{' must be the very next entry; blank or '*' lines between the if and the brace
            // are allowed because they make no entry.
            if (CommandsArray[BracketPos].Command == "{")
            {
                CommandsArray[IfPos].JumpTrue = BracketPos;
                CommandsArray[BracketPos].JumpTrue = BracketPos + 1;

                //find closing bracket
                int BracketPosClose = findClosingBracket(BracketPos, CommandsArray[BracketPos].Level);
                // findClosingBracket returns -1 when there is no match; a real '}' always lies
                // after the '{' and so has an index of at least 2 here.
                if (BracketPosClose > 0)
                {
                    //check else case
                    if (CommandsArray[BracketPosClose + 1].Command == "else" && CommandsArray[BracketPosClose + 2].Command == "{")
                    {
                        // A false condition lands on the else entry, whose JumpTrue then leads
                        // into the else block.
                        CommandsArray[IfPos].JumpFalse = BracketPosClose + 1;
                        CommandsArray[BracketPosClose + 1].JumpTrue = BracketPosClose + 2;
                        CommandsArray[BracketPosClose + 2].JumpTrue = BracketPosClose + 3;

                        //find closing bracket
                        int BracketPosClose2 = findClosingBracket(BracketPosClose + 2, CommandsArray[BracketPosClose + 2].Level);
                        if (BracketPosClose2 > 0)
                        {
                            // The true block's '}' jumps past the whole else block, so finishing
                            // the true branch skips the else branch.
                            CommandsArray[BracketPosClose].JumpTrue = BracketPosClose2 + 1;
                            // The else block's '}' simply continues with the entry after itself.
                            CommandsArray[BracketPosClose2].JumpTrue = BracketPosClose2 + 1;

                            return true;
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[IfPos].LineNr.ToString() + ". Can not find } for else case!");
                            return false;
                        }
                    }
                    else
                    {
                        // Without else, a false condition skips straight past the '}', and the '}'
                        // reached at the end of the true path continues after itself.
                        CommandsArray[IfPos].JumpFalse = BracketPosClose + 1;
                        CommandsArray[BracketPosClose].JumpTrue = BracketPosClose + 1;
                        return true;
                    }
                }
                else
                {
                    loggingToEventlog("Syntax error in line " + CommandsArray[IfPos].LineNr.ToString() + ". Can not find } for if true case!");
                    return false;
                }
            }
            else
            {
                loggingToEventlog("Syntax error in line " + CommandsArray[IfPos].LineNr.ToString() + ". Missing { after if command!");
                return false;
            }
        }

        //extract2 from preprocess1
        private int findClosingBracket(int bracketOpenPos, int bracketLevel)
        {
            // Returns the index of the first '}' after bracketOpenPos whose level equals
            // bracketLevel, or -1. Entries of nested blocks carry a higher level and are passed;
            // reaching an entry with a lower level, or the LineNr 0 end marker, means the block
            // was left without a matching brace.
            bracketOpenPos = bracketOpenPos + 1;
            while (CommandsArray[bracketOpenPos].LineNr > 0)
            {
                if (CommandsArray[bracketOpenPos].Level >= bracketLevel)
                {
                    if (CommandsArray[bracketOpenPos].Command == "}" && CommandsArray[bracketOpenPos].Level == bracketLevel)
                    {
                        return bracketOpenPos;
                    }
                }
                else
                {
                    return -1;
                }

                bracketOpenPos = bracketOpenPos + 1;
            }

            return -1;
        }

        //processor
        public bool Process()
        {
            //setup function
            varIndex = new SortedList();
            // Runs the preprocessed program once against msg and returns the value of the exit it
            // reaches. The local variable tables are recreated at the start of each call, so no
            // variable survives between runs and var lines run again on every call.
            varIndex.Clear();

            // varValue and varType become fresh 256-slot arrays of nulls; var fills a slot before
            // any command reads it.
            varValue = new string[256];
            varValue.Initialize();

            varType = new string[256];
            varType.Initialize();
            //setup function end

            int codeElementToProcess = 0;
            int nextCommandPos = 0;
            // Starts true, so a run that ends any way other than exit(false), including a failing
            // command or an exception, reports true.
            bool resultOfUpdate = true;
            bool RunningProgram = true;

            try
            {
                // Walks until an exit clears RunningProgram or the LineNr 0 end marker is reached;
                // the current index moves only by one or through the jump fields set by
                // anaylseIfConstruction.
                while (RunningProgram && CommandsArray[codeElementToProcess].LineNr > 0)
                {
                    switch (CommandsArray[codeElementToProcess].Command)
                    {
                        // Braces and else do no work of their own: their JumpTrue says where
                        // execution continues, and continue skips mainCommandSwitcher for them.
                        case "{":
                            nextCommandPos = CommandsArray[codeElementToProcess].JumpTrue;
                            codeElementToProcess = nextCommandPos;
                            continue;
                        case "}":
                            nextCommandPos = CommandsArray[codeElementToProcess].JumpTrue;
                            codeElementToProcess = nextCommandPos;
                            continue;
                        case "else":
                            nextCommandPos = CommandsArray[codeElementToProcess].JumpTrue;
                            codeElementToProcess = nextCommandPos;
                            continue;
                        case "exit":
                            // Para1 was set to "true" or "false" by preProcess1; the result is
                            // taken from it and the loop ends on its next test.
                            if (CommandsArray[codeElementToProcess].Para1 == "true")
                            {
                                RunningProgram = false;
                                resultOfUpdate = true;
                                continue;
                            }
                            else if (CommandsArray[codeElementToProcess].Para1 == "false")
                            {
                                RunningProgram = false;
                                resultOfUpdate = false;
                                continue;
                            }
                            else
                            {
                                // An exit entry whose Para1 is neither true nor false falls
                                // through to mainCommandSwitcher, which has no exit case, logs
                                // "Command not found" and returns -1.
                                break;
                            }
                    }

                    // mainCommandSwitcher returns only -1, 0, 3 or 4; 3 and 4 come from if and
                    // select its JumpTrue or JumpFalse.
                    switch (mainCommandSwitcher(codeElementToProcess))
                    {
                        // A failing command ends the run, and the result is set to true just as
                        // with exit(true); the details are only in the event log.
                        case -1:
                            RunningProgram = false;
                            resultOfUpdate = true;
                            break;
                        case 0:
                            // 0 means the command ran; execution moves on to the next entry.
                            codeElementToProcess = codeElementToProcess + 1;
                            break;
                        case 3:
                            // For an if, JumpTrue is its '{', whose own JumpTrue then enters the
                            // block.
                            nextCommandPos = CommandsArray[codeElementToProcess].JumpTrue;
                            codeElementToProcess = nextCommandPos;
                            break;
                        case 4:
                            // JumpFalse is either the else entry or the first entry after the true
                            // block.
                            nextCommandPos = CommandsArray[codeElementToProcess].JumpFalse;
                            codeElementToProcess = nextCommandPos;
                            break;
                    }
                }
            }
            catch { }

            // Any exception thrown by a command is swallowed by the catch above and leaves the
            // result at its last value, which is true unless exit(false) ran.
            return resultOfUpdate;
        }

        /*
         * return: -1=error
         *          0=OK
         *          3=if true
         *          4=if false
         */
        private int mainCommandSwitcher(int arrayPos)
        {
            // Runs one command entry, dispatching on its lowercased name. Each branch checks its
            // parameters first: an empty ParaN counts as missing, and a parameter that is written
            // to may not contain a quote, since a quoted value is a literal and cannot be
            // assigned. Problems are logged with the source line and the case returns -1, which
            // ends the run in Process.
            switch (CommandsArray[arrayPos].Command)
            {
                case "var": //create new variable see VAR
                    {
                        // var(type, name) declares a local variable when the line runs, not at
                        // parse time, so a var inside a skipped if block defines nothing for that
                        // run. A name equal to a message field such as hostname is stored but can
                        // never be read or written, because both anaylseValueAndReturnItAsString
                        // and moveValueToVariable match field names first.
                        int varFoundPos;
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            // A quote in the type or name is refused, which keeps variable names
                            // apart from literals.
                            if ((CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) && (CommandsArray[arrayPos].Para2.IndexOf('\"') == -1))
                            {
                                // Count > 255 rejects the 257th variable, matching the 256 slots
                                // of varValue and varType.
                                if (!(varIndex.Count > 255))
                                {
                                    // The name must not exist yet; redeclaring an existing name
                                    // fails and ends the run.
                                    varFoundPos = varIndex.IndexOfValue(CommandsArray[arrayPos].Para2);
                                    if (varFoundPos == -1)
                                    {
                                        switch (CommandsArray[arrayPos].Para1.ToLower())
                                        {
                                            case "char":
                                                // The key is the current Count, so keys stay 0, 1, 2
                                                // and so on, and the IndexOfValue call right after
                                                // returns that same number as the variable's slot.
                                                varIndex.Add(varIndex.Count, CommandsArray[arrayPos].Para2);
                                                varFoundPos = varIndex.IndexOfValue(CommandsArray[arrayPos].Para2);
                                                varType[varFoundPos] = CommandsArray[arrayPos].Para1.ToLower();
                                                // A new char starts as one space, since
                                                // moveValueToVariable keeps char values at exactly
                                                // one character.
                                                varValue[varFoundPos] = " ";
                                                return 0; //ok
                                            case "string":
                                                varIndex.Add(varIndex.Count, CommandsArray[arrayPos].Para2);
                                                varFoundPos = varIndex.IndexOfValue(CommandsArray[arrayPos].Para2);
                                                varType[varFoundPos] = CommandsArray[arrayPos].Para1.ToLower();
                                                // A new string starts empty.
                                                varValue[varFoundPos] = "";
                                                return 0; //ok
                                            case "int8":
                                                varIndex.Add(varIndex.Count, CommandsArray[arrayPos].Para2);
                                                varFoundPos = varIndex.IndexOfValue(CommandsArray[arrayPos].Para2);
                                                varType[varFoundPos] = CommandsArray[arrayPos].Para1.ToLower();
                                                // Integer and float variables start at "0".
                                                varValue[varFoundPos] = "0";
                                                return 0; //ok
                                            case "int16":
                                                varIndex.Add(varIndex.Count, CommandsArray[arrayPos].Para2);
                                                varFoundPos = varIndex.IndexOfValue(CommandsArray[arrayPos].Para2);
                                                varType[varFoundPos] = CommandsArray[arrayPos].Para1.ToLower();
                                                varValue[varFoundPos] = "0";
                                                return 0; //ok
                                            case "int32":
                                                varIndex.Add(varIndex.Count, CommandsArray[arrayPos].Para2);
                                                varFoundPos = varIndex.IndexOfValue(CommandsArray[arrayPos].Para2);
                                                varType[varFoundPos] = CommandsArray[arrayPos].Para1.ToLower();
                                                varValue[varFoundPos] = "0";
                                                return 0; //ok
                                            case "int64":
                                                varIndex.Add(varIndex.Count, CommandsArray[arrayPos].Para2);
                                                varFoundPos = varIndex.IndexOfValue(CommandsArray[arrayPos].Para2);
                                                varType[varFoundPos] = CommandsArray[arrayPos].Para1.ToLower();
                                                varValue[varFoundPos] = "0";
                                                return 0; //ok
                                            case "float":
                                                varIndex.Add(varIndex.Count, CommandsArray[arrayPos].Para2);
                                                varFoundPos = varIndex.IndexOfValue(CommandsArray[arrayPos].Para2);
                                                varType[varFoundPos] = CommandsArray[arrayPos].Para1.ToLower();
                                                varValue[varFoundPos] = "0";
                                                return 0; //ok
                                            case "datetime":
                                                varIndex.Add(varIndex.Count, CommandsArray[arrayPos].Para2);
                                                varFoundPos = varIndex.IndexOfValue(CommandsArray[arrayPos].Para2);
                                                varType[varFoundPos] = CommandsArray[arrayPos].Para1.ToLower();
                                                // Date variables start at a fixed default written
                                                // without milliseconds; the first assignment stores
                                                // the yyyy-MM-dd HH:mm:ss.fff form instead.
                                                varValue[varFoundPos] = "2000-01-01 00:00:00";
                                                return 0; //ok
                                            default:
                                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type not known!");
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Variable name already defined!");
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("You reached the 256 variables limit in line " + CommandsArray[arrayPos].LineNr.ToString() + ".");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "move": //move value to variable
                    {
                        // move(target, source): the source is a quoted literal, a message field or
                        // a local, and the target may be a field or a local, converted to its type
                        // by moveValueToVariable.
                        string sValue;
                        int ireturn;

                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                sValue = "";
                                ireturn = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref sValue);

                                // An empty value is refused, so move(x, "") reports "Parameter 2
                                // not defined" instead of clearing x; a source name that resolves
                                // to nothing lands here too.
                                if (sValue.Length > 0 && ireturn != -1)
                                {
                                    // moveValueToVariable answers 0 for success, 1 when no field
                                    // or local of that name exists and 2 when the value does not
                                    // convert or fit; each failure is logged and the case falls
                                    // through to return -1. All later commands read these codes
                                    // the same way.
                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para1, sValue))
                                    {
                                        case 0: //OK
                                            return 0;
                                        case 1: //not defined variable
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                            break;
                                        case 2: //moveValueToVariable error type conversion or out of range
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                            break;
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "upper": //convert string to uppercase
                    {
                        // upper(name) reads the value named by Para1, uppercases it with the
                        // current culture and writes it back to the same field or local; a string
                        // local holding "abc" becomes "ABC".
                        string sValue;
                        int ireturn;

                        if (CommandsArray[arrayPos].Para1.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                sValue = "";
                                ireturn = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para1, ref sValue);
                                sValue = sValue.ToUpper();

                                // An empty value, or a name that resolves to nothing, fails this
                                // check and nothing is written.
                                if (sValue.Length > 0 && ireturn != -1)
                                {
                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para1, sValue))
                                    {
                                        case 0: //OK
                                            return 0;
                                        case 1: //not defined variable
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                            break;
                                        case 2: //moveValueToVariable error type conversion or out of range
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                            break;
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "lower": //convert string to lowercase
                    {
                        // lower(name) works like upper and writes the lowercased value back to the
                        // field or local named by Para1; a string local holding "ABC" becomes
                        // "abc".
                        string sValue;
                        int ireturn;

                        if (CommandsArray[arrayPos].Para1.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                sValue = "";
                                ireturn = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para1, ref sValue);
                                sValue = sValue.ToLower();

                                if (sValue.Length > 0 && ireturn != -1)
                                {
                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para1, sValue))
                                    {
                                        case 0: //OK
                                            return 0;
                                        case 1: //not defined variable
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                            break;
                                        case 2: //moveValueToVariable error type conversion or out of range
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                            break;
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "trim": //trim chars (left and right) (char,string)
                    {
                        string sValue;
                        int ireturn;

                        // trim(name, "c") strips one character from both ends of the value named
                        // by Para1 and writes the result back. Para2 must be quoted, and only its
                        // character at index 1, the first one after the opening quote, is used.
                        // Example: with x holding "--ab-", trim(x, "-") stores "ab".
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                sValue = "";
                                ireturn = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para1, ref sValue);

                                if (CommandsArray[arrayPos].Para2.StartsWith("\"") && CommandsArray[arrayPos].Para2.EndsWith("\""))
                                {
                                    // With the empty literal "" the character at index 1 is the
                                    // closing quote itself, so quote characters are trimmed.
                                    char toTrim = CommandsArray[arrayPos].Para2[1];

                                    // Only the one character is removed, repeatedly at both ends;
                                    // occurrences inside the text stay.
                                    string resultString = sValue.Trim(new char[] { toTrim });

                                    // Unlike move, an empty result is accepted here, so trimming
                                    // "---" with "-" stores an empty string.
                                    if (ireturn != -1)
                                    {
                                        switch (moveValueToVariable(CommandsArray[arrayPos].Para1, resultString))
                                        {
                                            case 0: //OK
                                                return 0;
                                            case 1: //not defined variable
                                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                                break;
                                            case 2: //moveValueToVariable error type conversion or out of range
                                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 needs to be a string value (first character counts only)!");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "splitstring": //spit string into parts
                    {
                        // splitstring(source, separator, index, target): Para1 names the text to
                        // split, Para2 gives the separator, Para3 the zero-based part number and
                        // Para4 the receiving field or local. Example: source "a;b;c", separator
                        // ";" and index 1 store "b".
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0 && CommandsArray[arrayPos].Para3.Length > 0 && CommandsArray[arrayPos].Para4.Length > 0)
                        {
                            if ((CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) && (CommandsArray[arrayPos].Para4.IndexOf('\"') == -1))
                            {
                                try
                                {
                                    string sValue = "";
                                    anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para1, ref sValue);

                                    // Seeded with one space; when Para2 resolves to nothing,
                                    // anaylseValueAndReturnItAsString leaves it unchanged, so the
                                    // text is split at spaces.
                                    string[] customSep = { " " };
                                    anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref customSep[0]);

                                    string svPartToExtract = "";
                                    anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para3, ref svPartToExtract);
                                    // Convert.ToInt32 throws on a non-numeric part number, which
                                    // the catch below turns into an empty target value.
                                    int iPartToExtract = Convert.ToInt32(svPartToExtract);

                                    string ResultValue = "";
                                    // Only confirms that Para4 names something readable, i.e. that
                                    // the target exists; its current value is not used.
                                    int ireturn = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para4, ref ResultValue);

                                    if (ireturn != -1)
                                    {
                                        // StringSplitOptions.None keeps empty parts, so "a;;b"
                                        // split at ";" has b at index 2.
                                        string[] splitParts = sValue.Split(customSep, StringSplitOptions.None);

                                        // A part number outside the parts, for example 3 or -1 for
                                        // "a;b;c", throws IndexOutOfRangeException and is handled
                                        // by the same catch.
                                        switch (moveValueToVariable(CommandsArray[arrayPos].Para4, splitParts[iPartToExtract]))
                                        {
                                            case 0: //OK
                                                return 0;
                                            case 1: //not defined variable
                                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                                break;
                                            case 2: //moveValueToVariable error type conversion or out of range
                                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 4 not defined!");
                                    }
                                }
                                catch
                                {
                                    // Any exception in the block writes an empty string to the
                                    // target instead; for a numeric local that write fails its
                                    // conversion, returns 2 and is logged.
                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para4, "")) //reset values to null when error occurs
                                    {
                                        case 0: //OK
                                            return 0;
                                        case 1: //not defined variable
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                            break;
                                        case 2: //moveValueToVariable error type conversion or out of range
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1 or 4!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "substring": //extract sub string from string
                    {
                        // substring(source, start, length, target) with a zero-based start. When
                        // start + length runs past the end, the text from start to the end is
                        // taken instead: "abcdef" with 2 and 10 gives "cdef". A non-numeric start
                        // or length, or a start beyond the text, throws and is logged together
                        // with the exception text.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0 && CommandsArray[arrayPos].Para3.Length > 0 && CommandsArray[arrayPos].Para4.Length > 0)
                        {
                            if ((CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) && (CommandsArray[arrayPos].Para4.IndexOf('\"') == -1))
                            {
                                try
                                {
                                    string svValue = "";
                                    anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para1, ref svValue);

                                    string svStart = "";
                                    anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref svStart);
                                    // Start and length must be whole numbers in Int32 form;
                                    // Convert.ToInt32 throws otherwise and the catch below reports
                                    // it.
                                    int iStart = Convert.ToInt32(svStart);

                                    string svLength = "";
                                    anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para3, ref svLength);
                                    int iLength = Convert.ToInt32(svLength);

                                    string ResultValue = "";
                                    // Only confirms that the target in Para4 exists; its old value
                                    // is discarded.
                                    int ireturn = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para4, ref ResultValue);

                                    if (ireturn != -1)
                                    {
                                        string resultString = "";

                                        if (iStart + iLength <= svValue.Length)
                                        {
                                            resultString = svValue.Substring(iStart, iLength);
                                        }
                                        else
                                        {
                                            resultString = svValue.Substring(iStart);
                                        }

                                        switch (moveValueToVariable(CommandsArray[arrayPos].Para4, resultString))
                                        {
                                            case 0: //OK
                                                return 0;
                                            case 1: //not defined variable
                                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                                break;
                                            case 2: //moveValueToVariable error type conversion or out of range
                                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 4 not defined!");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 and 3 needs to be numbers! " + ex.ToString());
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1 or 4!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "now": //put current time in string (string)
                    {
                        // now(target, flag): a flag of true stores local time, false stores UTC,
                        // both formatted yyyy-MM-dd HH:mm:ss. The flag is used as written, trimmed
                        // of spaces and case-sensitive, so "True" or a quoted "true" is refused.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                // ireturn starts at 1, so an invalid flag is logged twice, once by
                                // the default case and once as case 1 below, and the command
                                // returns -1.
                                int ireturn = 1;
                                string sValue = CommandsArray[arrayPos].Para2.Trim(new char[] { ' ' });
                                switch (sValue)
                                {
                                    case "true":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                        break;
                                    case "false":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                                        break;
                                    default:
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 needs to be true or false!");
                                        break;
                                }
                                switch (ireturn)
                                {
                                    case 0: //OK
                                        return 0;
                                    case 1: //not defined variable
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                        break;
                                    case 2: //moveValueToVariable error type conversion or out of range
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                        break;
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "date": //put current time in string (string)
                    {
                        // date(target, flag) follows the same scheme as now but stores only
                        // yyyy-MM-dd, local for true and UTC for false.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                int ireturn = 1;
                                string sValue = CommandsArray[arrayPos].Para2.Trim(new char[] { ' ' });
                                switch (sValue)
                                {
                                    case "true":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.Now.ToString("yyyy-MM-dd"));
                                        break;
                                    case "false":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.UtcNow.ToString("yyyy-MM-dd"));
                                        break;
                                    default:
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 needs to be true or false!");
                                        break;
                                }
                                switch (ireturn)
                                {
                                    case 0: //OK
                                        return 0;
                                    case 1: //not defined variable
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                        break;
                                    case 2: //moveValueToVariable error type conversion or out of range
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                        break;
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "time": //put current time in string (string)
                    {
                        // time(target, flag) stores the 24-hour clock time as HH:mm:ss, local for
                        // true and UTC for false.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                int ireturn = 1;
                                string sValue = CommandsArray[arrayPos].Para2.Trim(new char[] { ' ' });
                                switch (sValue)
                                {
                                    case "true":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.Now.ToString("HH:mm:ss"));
                                        break;
                                    case "false":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.UtcNow.ToString("HH:mm:ss"));
                                        break;
                                    default:
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 needs to be true or false!");
                                        break;
                                }
                                switch (ireturn)
                                {
                                    case 0: //OK
                                        return 0;
                                    case 1: //not defined variable
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                        break;
                                    case 2: //moveValueToVariable error type conversion or out of range
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                        break;
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "year": //put current year in string (string)
                    {
                        // year(target, flag) stores the year as a plain number; like the other
                        // single date parts below it suits both string and integer targets.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                int ireturn = 1;
                                string sValue = CommandsArray[arrayPos].Para2.Trim(new char[] { ' ' });
                                switch (sValue)
                                {
                                    case "true":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.Now.Year.ToString());
                                        break;
                                    case "false":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.UtcNow.Year.ToString());
                                        break;
                                    default:
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 needs to be true or false!");
                                        break;
                                }
                                switch (ireturn)
                                {
                                    case 0: //OK
                                        return 0;
                                    case 1: //not defined variable
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                        break;
                                    case 2: //moveValueToVariable error type conversion or out of range
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                        break;
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "month": //put current month in string (string)
                    {
                        // month(target, flag) stores the month without padding, so March gives
                        // "3", not "03"; the day, hour, minute and second commands below do the
                        // same.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                int ireturn = 1;
                                string sValue = CommandsArray[arrayPos].Para2.Trim(new char[] { ' ' });
                                switch (sValue)
                                {
                                    case "true":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.Now.Month.ToString());
                                        break;
                                    case "false":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.UtcNow.Month.ToString());
                                        break;
                                    default:
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 needs to be true or false!");
                                        break;
                                }
                                switch (ireturn)
                                {
                                    case 0: //OK
                                        return 0;
                                    case 1: //not defined variable
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                        break;
                                    case 2: //moveValueToVariable error type conversion or out of range
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                        break;
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "day": //put current day in string (string)
                    {
                        // day(target, flag) stores the day of the month, 1 to 31, without a
                        // leading zero.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                int ireturn = 1;
                                string sValue = CommandsArray[arrayPos].Para2.Trim(new char[] { ' ' });
                                switch (sValue)
                                {
                                    case "true":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.Now.Day.ToString());
                                        break;
                                    case "false":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.UtcNow.Day.ToString());
                                        break;
                                    default:
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 needs to be true or false!");
                                        break;
                                }
                                switch (ireturn)
                                {
                                    case 0: //OK
                                        return 0;
                                    case 1: //not defined variable
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                        break;
                                    case 2: //moveValueToVariable error type conversion or out of range
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                        break;
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "hour": //put current hour in string (string)
                    {
                        // hour(target, flag) stores the hour of the 24-hour clock, 0 to 23,
                        // without padding.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                int ireturn = 1;
                                string sValue = CommandsArray[arrayPos].Para2.Trim(new char[] { ' ' });
                                switch (sValue)
                                {
                                    case "true":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.Now.Hour.ToString());
                                        break;
                                    case "false":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.UtcNow.Hour.ToString());
                                        break;
                                    default:
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 needs to be true or false!");
                                        break;
                                }
                                switch (ireturn)
                                {
                                    case 0: //OK
                                        return 0;
                                    case 1: //not defined variable
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                        break;
                                    case 2: //moveValueToVariable error type conversion or out of range
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                        break;
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "minute": //put current minute in string (string)
                    {
                        // minute(target, flag) stores the minute, 0 to 59, without padding.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                int ireturn = 1;
                                string sValue = CommandsArray[arrayPos].Para2.Trim(new char[] { ' ' });
                                switch (sValue)
                                {
                                    case "true":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.Now.Minute.ToString());
                                        break;
                                    case "false":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.UtcNow.Minute.ToString());
                                        break;
                                    default:
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 needs to be true or false!");
                                        break;
                                }
                                switch (ireturn)
                                {
                                    case 0: //OK
                                        return 0;
                                    case 1: //not defined variable
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                        break;
                                    case 2: //moveValueToVariable error type conversion or out of range
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                        break;
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "second": //put current second in string (string)
                    {
                        // second(target, flag) stores the second, 0 to 59, without padding.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                int ireturn = 1;
                                string sValue = CommandsArray[arrayPos].Para2.Trim(new char[] { ' ' });
                                switch (sValue)
                                {
                                    case "true":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.Now.Second.ToString());
                                        break;
                                    case "false":
                                        ireturn = moveValueToVariable(CommandsArray[arrayPos].Para1, DateTime.UtcNow.Second.ToString());
                                        break;
                                    default:
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 needs to be true or false!");
                                        break;
                                }
                                switch (ireturn)
                                {
                                    case 0: //OK
                                        return 0;
                                    case 1: //not defined variable
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                        break;
                                    case 2: //moveValueToVariable error type conversion or out of range
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                        break;
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "findipstring": //findIPString(String,string, pos) searches for an IP adresse after the string searchTerm and returns it in a string
                    {
                        // findipstring(source, searchText, target) looks right after the first
                        // occurrence of the search text, keeps the first run of digits and dots
                        // found there and stores it as text. The result is not checked to be an
                        // address, so a target like fwsourceip may still refuse it with code 2
                        // while a string local takes any run.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0 && CommandsArray[arrayPos].Para3.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                string source = "";
                                // Para2 may be a literal or a name; Para3 is not checked for
                                // quotes here, and a quoted Para3 fails in moveValueToVariable
                                // with code 1.
                                anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para1, ref source);

                                string findString = "";
                                anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref findString);

                                // An empty source or search text, including a name that resolves
                                // to nothing, is refused.
                                if (source.Length > 0 && findString.Length > 0)
                                {
                                    if (source.Contains(findString))
                                    {
                                        // Only the first occurrence of the search text is used;
                                        // FoundAfterPosition is the index just past it.
                                        int FoundAfterPosition = source.IndexOf(findString) + findString.Length;

                                        // Search text at the very end leaves nothing to read, so
                                        // the all-zero address text is stored.
                                        if (FoundAfterPosition >= source.Length)
                                        {
                                            switch (moveValueToVariable(CommandsArray[arrayPos].Para3, "0.0.0.0"))
                                            {
                                                case 0: //OK
                                                    return 0;
                                                case 1: //not defined variable
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 3 not defined!");
                                                    break;
                                                case 2: //moveValueToVariable error type conversion or out of range
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            // Fifteen characters is the length of the longest
                                            // dotted address with four three-digit octets;
                                            // PadRight with spaces makes the window exist even
                                            // when fewer characters remain.
                                            string textAfterFind = source.PadRight(FoundAfterPosition + 15).Substring(FoundAfterPosition, 15);
                                            string ipString = "";

                                            // Each character that is not a digit or '.' becomes a
                                            // space, so the value is the first run of digits and
                                            // dots in the window.
                                            for (int pos = 0; pos < 15; pos++)
                                            { 
                                                switch (textAfterFind[pos])
                                                {
                                                    case '0' :
                                                        ipString = ipString + "0";
                                                        break;
                                                    case '1':
                                                        ipString = ipString + "1";
                                                        break;
                                                    case '2':
                                                        ipString = ipString + "2";
                                                        break;
                                                    case '3':
                                                        ipString = ipString + "3";
                                                        break;
                                                    case '4':
                                                        ipString = ipString + "4";
                                                        break;
                                                    case '5':
                                                        ipString = ipString + "5";
                                                        break;
                                                    case '6':
                                                        ipString = ipString + "6";
                                                        break;
                                                    case '7':
                                                        ipString = ipString + "7";
                                                        break;
                                                    case '8':
                                                        ipString = ipString + "8";
                                                        break;
                                                    case '9':
                                                        ipString = ipString + "9";
                                                        break;
                                                    case '.':
                                                        ipString = ipString + ".";
                                                        break;
                                                    default:
                                                        ipString = ipString + " ";
                                                        break;
                                                }                                                
                                            }

                                            // Leading spaces are dropped and the rest is cut at
                                            // the next space. Example: after the search text, "
                                            // 12.3 kb" maps to " 12.3    " and yields "12.3". When
                                            // no digit or dot follows within the window, an empty
                                            // string is stored.
                                            ipString = ipString.TrimStart(new char[] { ' ' });

                                            if (ipString.IndexOf(' ') != -1)
                                            {
                                                ipString = ipString.Substring(0, ipString.IndexOf(' '));
                                            }

                                            switch (moveValueToVariable(CommandsArray[arrayPos].Para3, ipString))
                                            {
                                                case 0: //OK
                                                    return 0;
                                                case 1: //not defined variable
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 3 not defined!");
                                                    break;
                                                case 2: //moveValueToVariable error type conversion or out of range
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                    break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". String in parameter 2 not found in string parameter 1");
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 and/or 2 has zero lenght!");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }
                        return -1;
                    }

                case "findipport": //findIPPort(string, count, variable 3, variable 4) searches for the n-th IP address, returns it numeric in variable 3 and a following port (IP:port or IP/port) in variable 4
                    {
                        // findipport(source, n, ipTarget, portTarget) finds the n-th address in
                        // the text, stores it as a number in Para3, and stores a port written
                        // directly after it as :port or /port in Para4. Example: address text with
                        // octets 10, 0, 0, 1 followed by ":8080", with n 1, stores 167772161 and
                        // 8080.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0 && CommandsArray[arrayPos].Para3.Length > 0 && CommandsArray[arrayPos].Para4.Length > 0)
                        {
                            // The source and both targets are names; only the count may be a
                            // literal.
                            if ((CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) && (CommandsArray[arrayPos].Para3.IndexOf('\"') == -1) && (CommandsArray[arrayPos].Para4.IndexOf('\"') == -1))
                            {
                                string source = "";
                                anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para1, ref source);

                                string sCount = "";
                                anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref sCount);

                                int iFindCount = 1;
                                try
                                {
                                    // A non-numeric count keeps the default 1; a count of zero or
                                    // below is refused by the next check.
                                    iFindCount = Convert.ToInt32(sCount);
                                }
                                catch { }

                                if (source.Length > 0 && sCount.Length > 0 && iFindCount >= 1)
                                {
                                    int foundCount = 0;
                                    int searchPos = 0;

                                    // Each '.' in the text is a candidate: the digits just before
                                    // it mark where an address may start, and
                                    // getIPFromBeginOfString tries to read a full address from
                                    // there. The loop ends when no dot is left or a dot sits at
                                    // index 0; if the n-th address is never found, the command
                                    // reaches the final return -1 without a message of its own.
                                    while (true)
                                    {
                                        int dotPos = source.IndexOf('.', searchPos);
                                        if (dotPos <= 0)
                                        {
                                            break;
                                        }

                                        int digitsBeforeDot = 0;
                                        // At most three characters before the dot are examined,
                                        // the width of one octet; for a dot at index 1 to 3 all
                                        // text before it is used.
                                        if (dotPos < 4)
                                        {
                                            digitsBeforeDot = countTrailingDigits(source.Substring(0, dotPos));
                                        }
                                        else
                                        {
                                            digitsBeforeDot = countTrailingDigits(source.Substring(dotPos - 3, 3));
                                        }

                                        if (digitsBeforeDot > 0)
                                        {
                                            // ipStart is the first digit of the candidate: in "to
                                            // 10.", the dot is at 5 and two digits precede it, so
                                            // ipStart is 3.
                                            int ipStart = dotPos - digitsBeforeDot;
                                            long longIP = 0;
                                            int digitsIP = 0;

                                            // The read is limited to 15 characters, enough for the
                                            // longest dotted address; near the end of the text the
                                            // rest is used.
                                            if (ipStart + 15 <= source.Length)
                                            {
                                                longIP = getIPFromBeginOfString(source.Substring(ipStart, 15), ref digitsIP);
                                            }
                                            else
                                            {
                                                longIP = getIPFromBeginOfString(source.Substring(ipStart), ref digitsIP);
                                            }

                                            // digitsIP stays 0 when the text at ipStart does not
                                            // parse as four dotted parts, so that candidate is not
                                            // counted. Inner dots of an address already counted
                                            // are tried too, so counting follows successful parses
                                            // in dot order.
                                            if (digitsIP != 0)
                                            {
                                                foundCount = foundCount + 1;

                                                // An address whose value is 0 is counted but not
                                                // stored, and since foundCount has passed n, no
                                                // later address is stored either.
                                                if (foundCount == iFindCount && longIP > 0)
                                                {
                                                    // The address is stored as its decimal number, not
                                                    // as dotted text, so a string target holds for
                                                    // example "167772161".
                                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para3, longIP.ToString()))
                                                    {
                                                        case 0: //OK
                                                            // digitsIP is the length of the address text, so
                                                            // portPos is the character right after it; for
                                                            // octets 10, 0, 0, 1 that is 2+1+1+1 digits plus 3
                                                            // dots, 8 characters after ipStart.
                                                            int portPos = ipStart + digitsIP;

                                                            // Only a ':' or '/' immediately after the address
                                                            // introduces a port.
                                                            if (source.Length > portPos && (source[portPos] == ':' || source[portPos] == '/'))
                                                            {
                                                                int portDigits = 0;
                                                                // Up to five digits are read after the separator,
                                                                // the width of the largest port number; the value
                                                                // itself is not checked against a range.
                                                                if (source.Length >= portPos + 6)
                                                                {
                                                                    portDigits = countLeadingDigits(source.Substring(portPos + 1, 5));
                                                                }
                                                                else
                                                                {
                                                                    portDigits = countLeadingDigits(source.Substring(portPos + 1));
                                                                }

                                                                if (portDigits > 0)
                                                                {
                                                                    // portDigits is at most 5, so the value fits in
                                                                    // Int32.
                                                                    int port = Convert.ToInt32(source.Substring(portPos + 1, portDigits));

                                                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para4, port.ToString()))
                                                                    {
                                                                        case 0: //OK
                                                                            return 0;
                                                                        case 1: //not defined variable
                                                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 4 not defined!");
                                                                            break;
                                                                        case 2: //moveValueToVariable error type conversion or out of range
                                                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type A converting or out of range error!");
                                                                            break;
                                                                    }
                                                                }
                                                                // Reached when a separator follows but no port
                                                                // digits were found or storing the port failed: this
                                                                // break leaves the outer switch, the scan continues
                                                                // without storing anything more, and the command
                                                                // ends with -1.
                                                                break;
                                                            }
                                                            // No ':' or '/' follows the address: the stored
                                                            // address alone counts as success and Para4 keeps
                                                            // its old value.
                                                            return 0;
                                                        case 1: //not defined variable
                                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 3 not defined!");
                                                            break;
                                                        case 2: //moveValueToVariable error type conversion or out of range
                                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type B converting or out of range error!");
                                                            break;
                                                    }
                                                }
                                            }
                                        }

                                        // The next search starts just after this dot, so every dot
                                        // in the text is visited once.
                                        searchPos = dotPos + 1;
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 and/or 2 has zero lenght!");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1, 3 or 4!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }
                        return -1;
                    }

                case "findport": //findPort(string,string, return) searches for a port number after the string searchTerm and returns it in a string
                    {
                        // findport(source, searchText, target) works like findipstring with a
                        // five-character window that keeps digits only. Example: "dpt=443 len"
                        // with "dpt=" reads "443 l", maps it to "443  " and stores "443"; search
                        // text at the very end stores "0".
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0 && CommandsArray[arrayPos].Para3.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                string source = "";
                                anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para1, ref source);

                                string findString = "";
                                anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref findString);

                                if (source.Length > 0 && findString.Length > 0)
                                {
                                    if (source.Contains(findString))
                                    {
                                        // Only the first occurrence of the search text is used.
                                        int FoundAfterPosition = source.IndexOf(findString) + findString.Length;

                                        if (FoundAfterPosition >= source.Length)
                                        {
                                            switch (moveValueToVariable(CommandsArray[arrayPos].Para3, "0"))
                                            {
                                                case 0: //OK
                                                    return 0;
                                                case 1: //not defined variable
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 3 not defined!");
                                                    break;
                                                case 2: //moveValueToVariable error type conversion or out of range
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            // Five characters cover the longest port number; the
                                            // window is padded with spaces when fewer characters
                                            // remain.
                                            string textAfterFind = source.PadRight(FoundAfterPosition + 5).Substring(FoundAfterPosition, 5);
                                            string portString = "";

                                            for (int pos = 0; pos < 5; pos++)
                                            {
                                                switch (textAfterFind[pos])
                                                {
                                                    case '0':
                                                        portString = portString + "0";
                                                        break;
                                                    case '1':
                                                        portString = portString + "1";
                                                        break;
                                                    case '2':
                                                        portString = portString + "2";
                                                        break;
                                                    case '3':
                                                        portString = portString + "3";
                                                        break;
                                                    case '4':
                                                        portString = portString + "4";
                                                        break;
                                                    case '5':
                                                        portString = portString + "5";
                                                        break;
                                                    case '6':
                                                        portString = portString + "6";
                                                        break;
                                                    case '7':
                                                        portString = portString + "7";
                                                        break;
                                                    case '8':
                                                        portString = portString + "8";
                                                        break;
                                                    case '9':
                                                        portString = portString + "9";
                                                        break;
                                                    default:
                                                        portString = portString + " ";
                                                        break;
                                                }
                                            }

                                            // Leading spaces are dropped and the value ends at the
                                            // first remaining space; when no digit follows within
                                            // the window an empty string is stored, which a
                                            // numeric target refuses with code 2.
                                            portString = portString.TrimStart(new char[] { ' ' });

                                            if (portString.IndexOf(' ') != -1)
                                            {
                                                portString = portString.Substring(0, portString.IndexOf(' '));
                                            }

                                            switch (moveValueToVariable(CommandsArray[arrayPos].Para3, portString))
                                            {
                                                case 0: //OK
                                                    return 0;
                                                case 1: //not defined variable
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 3 not defined!");
                                                    break;
                                                case 2: //moveValueToVariable error type conversion or out of range
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                    break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". String in parameter 2 not found in string parameter 1");
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 and/or 2 has zero lenght!");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }
                        return -1;
                    }

                case "findprotocol": //findprotocol(string1,string2, variable) search for protocols (no case sensitive)
                    {
                        // findprotocol(source, separator, target) splits the text at the
                        // separator, strips punctuation from both ends of each word and stores the
                        // number of the first word for which NameConverter.protocolNameToNumber
                        // does not answer -1.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0 && CommandsArray[arrayPos].Para3.Length > 0)
                        {
                            if ((CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) && (CommandsArray[arrayPos].Para3.IndexOf('\"') == -1))
                            {
                                string source = "";
                                int ireturnS = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para1, ref source);

                                string[] customSep = { " " };
                                // Seeded with a space like in splitstring, so a separator name
                                // that resolves to nothing leaves a split at spaces; the -1 it
                                // returns is still checked below.
                                int ireturnST = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref customSep[0]);

                                if (ireturnS != -1 && ireturnST != -1)
                                {
                                    // RemoveEmptyEntries drops the empty words produced by
                                    // repeated separators.
                                    string[] split = source.Split(customSep, StringSplitOptions.RemoveEmptyEntries);

                                    foreach (string s in split)
                                    {
                                        // Only the ends of each word are stripped: "(tcp),"
                                        // becomes "tcp" while "t-cp" stays as it is.
                                        string cleanedString = s.Trim(new char[] { ' ', '\"', '§', '$', '%', '&', '/', '(', ')', '=', '?', '*', '+', '#', ',', ';', '.', ':', '<', '>', '|', '-', '_', '{', '[', ']', '}', '\\', '~' });
                                        int protocolNumber = NameConverter.protocolNameToNumber(cleanedString);

                                        // The loop returns on the first match; when no word
                                        // matches, execution reaches the final return -1 without a
                                        // log entry.
                                        if (protocolNumber != -1)
                                        {
                                            switch (moveValueToVariable(CommandsArray[arrayPos].Para3, Convert.ToString(protocolNumber)))
                                            {
                                                case 0: //OK
                                                    return 0;
                                                case 1: //not defined variable
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 3 not defined!");
                                                    return -1;
                                                case 2: //moveValueToVariable error type conversion or out of range
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                    return -1;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 4 not defined!");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1 or 4!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }
                        return -1;
                    }

                case "findpos": //findPos(string1, string2, int 3, variable 4) search for position of string2 ordered by position 3
                    {

                        // findpos(source, find, n, target) stores the zero-based index of the n-th
                        // occurrence of find, counting occurrences that do not overlap, or "-1"
                        // when there are fewer. Example: "a-b-c" with "-" and 2 stores 3.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0 && CommandsArray[arrayPos].Para3.Length > 0 && CommandsArray[arrayPos].Para4.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1)
                            {
                                string sValue = "";
                                // Para1 must be a name; Para2 and Para3 may be literals or names,
                                // and Para4 is the target.
                                anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para1, ref sValue);

                                string sFind = "";
                                anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref sFind);

                                string sCount = "";
                                anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para3, ref sCount);

                                // An empty source, search text or count, including a name that
                                // resolves to nothing, is refused.
                                if (sValue.Length > 0 && sFind.Length > 0 && sCount.Length > 0)
                                {
                                    try
                                    {
                                        // Spaces around the count are trimmed; a non-numeric count
                                        // throws and is logged by the catch below with the
                                        // exception text.
                                        int iFindCount = Convert.ToInt32(sCount.Trim(new char[] { ' ' }));
                                        int iPos = findStringIn(sValue, sFind, iFindCount);

                                        if (iPos > 0)
                                        {
                                            switch (moveValueToVariable(CommandsArray[arrayPos].Para4, Convert.ToString(iPos)))
                                            {
                                                case 0: //OK
                                                    return 0;
                                                case 1: //not defined variable
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 3 not defined!");
                                                    break;
                                                case 2: //moveValueToVariable error type conversion or out of range
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            // Fewer occurrences than requested store "-1" and
                                            // still count as success.
                                            switch (moveValueToVariable(CommandsArray[arrayPos].Para4, "-1"))
                                            {
                                                case 0: //OK
                                                    return 0;
                                                case 1: //not defined variable
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 3 not defined!");
                                                    break;
                                                case 2: //moveValueToVariable error type conversion or out of range
                                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                    break;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Value in parameter 3 is not a number! " + ex.ToString());
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1, 2 and/or 3 has zero lenght!");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }
                        return -1;
                    }

                case "stringtoip": //convert string to numeric representation
                    {

                        // stringtoip(target, text) converts dotted address text to its 32-bit
                        // value as a decimal string; octets 10, 0, 0, 1 give 167772161, and text
                        // that IPStringToLong cannot parse gives "0".
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                string sValue = "";
                                int ireturn = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref sValue);
                                string sResult = IPStringToLong(sValue).ToString();

                                // Success needs a readable, non-empty Para2; text that is not an
                                // address is still stored, as "0".
                                if (sValue.Length > 0 && ireturn != -1)
                                {
                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para1, sResult))
                                    {
                                        case 0: //OK
                                            return 0;
                                        case 1: //not defined variable
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                            break;
                                        case 2: //moveValueToVariable error type conversion or out of range
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                            break;
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "iptostring": //convert numerical IP to string representation
                    {
                        // iptostring(target, number) is the reverse of stringtoip: 167772161
                        // becomes the dotted text of octets 10, 0, 0, 1, and only the low 32 bits
                        // of the number are used.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                string sValue = "";
                                int ireturn = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref sValue);
                                // A non-numeric value makes Convert.ToInt64 throw; the exception
                                // reaches the catch in Process, which ends the run.
                                string sResult = IPToString(Convert.ToInt64(sValue));

                                if (sResult.Length > 0 && ireturn != -1)
                                {
                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para1, sResult))
                                    {
                                        case 0: //OK
                                            return 0;
                                        case 1: //not defined variable
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                            break;
                                        case 2: //moveValueToVariable error type conversion or out of range
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                            break;
                                    }
                                }
                                else
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 not defined!");
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "protocoltono": //convert protocol value to protocol number
                    {
                        // protocoltono(target, name) stores the number
                        // NameConverter.protocolNameToNumber gives for the name, or "-1" when that
                        // number is not above zero or Para2 could not be read.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                string sValue = "";
                                int ireturn = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref sValue);
                                Int16 toReturn = NameConverter.protocolNameToNumber(sValue);

                                if (toReturn > 0 && ireturn != -1)
                                {
                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para1, toReturn.ToString()))
                                    {
                                        case 0: //OK
                                            return 0;
                                        case 1: //not defined variable
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                            break;
                                        case 2: //moveValueToVariable error type conversion or out of range
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                            break;
                                    }
                                }
                                else
                                {
                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para1, "-1"))
                                    {
                                        case 0: //OK
                                            return 0;
                                        case 1: //not defined variable
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                            break;
                                        case 2: //moveValueToVariable error type conversion or out of range
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "protocoltostring": //convert protocol value to string
                    {
                        // protocoltostring(target, number) stores the name
                        // NameConverter.protocolNoToString gives for the number. A value that does
                        // not convert to Int16, an exception from the lookup, an empty name or an
                        // unreadable Para2 all store "-" instead.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                string sValue = "";
                                int ireturn = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref sValue);

                                string toReturn = "";

                                try
                                {
                                    toReturn = NameConverter.protocolNoToString(Convert.ToInt16(sValue));
                                }
                                catch { }

                                if (toReturn.Length > 0 && ireturn != -1)
                                {
                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para1, toReturn))
                                    {
                                        case 0: //OK
                                            return 0;
                                        case 1: //not defined variable
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                            break;
                                        case 2: //moveValueToVariable error type conversion or out of range
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                            break;
                                    }
                                }
                                else
                                {
                                    switch (moveValueToVariable(CommandsArray[arrayPos].Para1, "-"))
                                    {
                                        case 0: //OK
                                            return 0;
                                        case 1: //not defined variable
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                            break;
                                        case 2: //moveValueToVariable error type conversion or out of range
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "add": //(variable 1,string or variable 2, string or variable 3) add parameter 2 and 3 and put the result in parameter 1
                    {
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0 && CommandsArray[arrayPos].Para3.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                try
                                {
                                    string strParameter2 = "";
                                    int ireturnS = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref strParameter2);

                                    string strParameter3 = "";
                                    int ireturnST = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para3, ref strParameter3);

                                    double dblParameter2;
                                    double dblParameter3;
                                    double resultValue;

                                    // The return codes are -1 when an operand names no field or
                                    // local; a literal that is not a number throws instead and is
                                    // logged by the catch below.
                                    if (ireturnS != -1 && ireturnST != -1)
                                    {
                                        dblParameter2 = Convert.ToDouble(strParameter2);
                                        dblParameter3 = Convert.ToDouble(strParameter3);
                                        resultValue = dblParameter2 + dblParameter3;

                                        // A whole-number double formats without a fraction, so 2 +
                                        // 3 gives "5", which an int32 target accepts.
                                        switch (moveValueToVariable(CommandsArray[arrayPos].Para1, resultValue.ToString()))
                                        {
                                            case 0: //OK
                                                return 0;
                                            case 1: //not defined variable
                                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                                break;
                                            case 2: //moveValueToVariable error type conversion or out of range
                                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Variable in parameter 2 or 3 not found ");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 and 3 needs to be numbers! " + ex.ToString());
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "minus": //(variable 1,string or variable 2, string or variable 3) subtract parameter 2 and 3 and put the result in parameter 1
                    {
                        // minus(target, a, b) stores a minus b exactly like add, so minus(x, "10",
                        // "4") stores 6 and the target's type decides whether a fractional result
                        // is accepted.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0 && CommandsArray[arrayPos].Para3.Length > 0)
                        {
                            if (CommandsArray[arrayPos].Para1.IndexOf('\"') == -1) //no start value an start of expression
                            {
                                try
                                {
                                    string strParameter2 = "";
                                    int ireturnS = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para2, ref strParameter2);

                                    string strParameter3 = "";
                                    int ireturnST = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para3, ref strParameter3);

                                    double dblParameter2;
                                    double dblParameter3;
                                    double resultValue;

                                    if (ireturnS != -1 && ireturnST != -1)
                                    {
                                        dblParameter2 = Convert.ToDouble(strParameter2);
                                        dblParameter3 = Convert.ToDouble(strParameter3);
                                        resultValue = dblParameter2 - dblParameter3;

                                        switch (moveValueToVariable(CommandsArray[arrayPos].Para1, resultValue.ToString()))
                                        {
                                            case 0: //OK
                                                return 0;
                                            case 1: //not defined variable
                                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 1 not defined!");
                                                break;
                                            case 2: //moveValueToVariable error type conversion or out of range
                                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Type converting or out of range error!");
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Variable in parameter 2 or 3 not found ");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Parameter 2 and 3 needs to be numbers! " + ex.ToString());
                                }
                            }
                            else
                            {
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". No values allowed in parameter 1!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }

                case "if":
                    {
                        // if(a, op, b) returns 3 to enter the true block or 4 to take JumpFalse. a
                        // and b are resolved as values, so a number must be quoted, as in "4", or
                        // come from a field or local, while op is used as written and unquoted.
                        // Example: if(level, <, "4") with level holding 3 returns 3.
                        if (CommandsArray[arrayPos].Para1.Length > 0 && CommandsArray[arrayPos].Para2.Length > 0 && CommandsArray[arrayPos].Para3.Length > 0)
                        {
                            string strParameter1 = "";
                            int ireturnS = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para1, ref strParameter1);

                            string strParameter3 = "";
                            int ireturnST = anaylseValueAndReturnItAsString(CommandsArray[arrayPos].Para3, ref strParameter3);

                            // The operator is only trimmed of spaces and never resolved as a
                            // value.
                            string strCompareSign = CommandsArray[arrayPos].Para2.Trim(new char[] { ' ' });

                            // Both operands must resolve; 0 means a literal, a field or a local
                            // was found.
                            if (ireturnS == 0 && ireturnST == 0)
                            {
                                try
                                {
                                    // Numeric operands are trimmed of spaces before conversion, so
                                    // " 5" and "5.0" compare as equal here.
                                    double dblParameter1 = Convert.ToDouble(strParameter1.Trim(new char[] { ' ' }));
                                    double dblParameter3 = Convert.ToDouble(strParameter3.Trim(new char[] { ' ' }));

                                    switch (strCompareSign)
                                    {
                                        case "<":
                                            //jump true + 1
                                            return (dblParameter1 < dblParameter3) ? 3 : 4;
                                        case ">":
                                            //jump true + 1
                                            return (dblParameter1 > dblParameter3) ? 3 : 4;
                                        case "=":
                                            //jump true + 1
                                            return (dblParameter1 == dblParameter3) ? 3 : 4;
                                        case "!=":
                                            //jump true + 1
                                            return (dblParameter1 != dblParameter3) ? 3 : 4;
                                        case ">=":
                                            //jump true + 1
                                            return (dblParameter1 >= dblParameter3) ? 3 : 4;
                                        case "<=":
                                            //jump true + 1
                                            return (dblParameter1 <= dblParameter3) ? 3 : 4;
                                        default:
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong compare sign!");
                                            break;
                                    }
                                }
                                catch
                                {
                                    //other view point
                                    switch (strCompareSign)
                                    {
                                        // The text comparison is exact, case-sensitive and on the
                                        // untrimmed values; only =, != and in are known. in is
                                        // handled only on this path, so it needs at least one side
                                        // that is not a number: if(x, in, "a;b") tests x against
                                        // the list with isStringInList.
                                        case "=":
                                            //jump true + 1
                                            return (strParameter1 == strParameter3) ? 3 : 4;
                                        case "!=":
                                            //jump true + 1
                                            return (strParameter1 != strParameter3) ? 3 : 4;
                                        case "in":
                                            //jump true + 1
                                            return (isStringInList(strParameter1, strParameter3)) ? 3 : 4;
                                        default:
                                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong compare sign for strings!");
                                            break;
                                    }
                                }

                                return 0;
                            }
                            else
                            {
                                // An operand that names no field or local ends the run with -1.
                                loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Error in parameter or variable not found!");
                            }
                        }
                        else
                        {
                            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Wrong number of parameters!");
                        }

                        return -1;
                    }
            }

            // Any name not handled above ends here, including a name left with a trailing space by
            // preProcess1.
            loggingToEventlog("Syntax error in line " + CommandsArray[arrayPos].LineNr.ToString() + ". Command not found!");
            return -1;
        }

        //multiuse function (internal also used)
        private int anaylseValueAndReturnItAsString(string param, ref string value)
        {
            // Resolves a parameter to text in value and returns 0, or returns -1 and leaves value
            // unchanged, which callers use by pre-seeding it. The order is quoted literal, then
            // message field name, then local variable; field names must match exactly in
            // lowercase, and a local variable named like a field is never reached.
            if (param.StartsWith("\"") && param.EndsWith("\"")) //string
            {
                // Trim removes every leading and trailing quote, so a parameter wrapped in two
                // quotes on each side still gives the bare text; quotes inside the text stay.
                value = param.Trim(new char[] { '\"' });
                return 0;
            }
            else
            {
                //move out and move in function
                switch (param)
                {
                    case "datetime":
                        {
                            // Dates are given with milliseconds, yyyy-MM-dd HH:mm:ss.fff, the same
                            // format datetime locals use after assignment.
                            value = msg.EventDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
                            return 0;
                        }
                    case "facility":
                        {
                            value = msg.EventFacility.ToString();
                            return 0;
                        }
                    case "level":
                        {
                            value = msg.EventLevel.ToString();
                            return 0;
                        }
                    case "hostname":
                        {
                            value = msg.EventHostName;
                            return 0;
                        }
                    case "appname":
                        {
                            value = msg.EventAppName;
                            return 0;
                        }
                    case "progid":
                        {
                            value = msg.EventProgID;
                            return 0;
                        }
                    case "msgid":
                        {
                            value = msg.EventMsgID;
                            return 0;
                        }
                    case "user":
                        {
                            value = msg.EventUser;
                            return 0;
                        }
                    case "message":
                        {
                            value = msg.EventMessage;
                            return 0;
                        }
                    case "sdtime":
                        {
                            value = msg.EventSDtimeQuality;
                            return 0;
                        }
                    case "sdorigin":
                        {
                            value = msg.EventSDorigin;
                            return 0;
                        }
                    case "sdmeta":
                        {
                            value = msg.EventSDmeta;
                            return 0;
                        }
                    case "sdother":
                        {
                            value = msg.EventSDother;
                            return 0;
                        }
                    case "url":
                        {
                            value = msg.EventURL;
                            return 0;
                        }
                    case "fwevent":
                        {
                            value = msg.FWEvent;
                            return 0;
                        }
                    case "fwsourceip":
                        {
                            // Addresses are stored as numbers; reading gives dotted text through
                            // IPToString, and moveValueToVariable accepts dotted text back, so
                            // move(fwsourceip, fwdestinationip) copies the address.
                            value = IPToString(msg.FWSourceIP);
                            return 0;
                        }
                    case "fwsourceport":
                        {
                            value = msg.FWSourcePort.ToString();
                            return 0;
                        }
                    case "fwprotocol":
                        {
                            value = msg.FWProtocol.ToString();
                            return 0;
                        }
                    case "fwdestinationip":
                        {
                            value = IPToString(msg.FWDestinationIP);
                            return 0;
                        }
                    case "fwdestinationport":
                        {
                            value = msg.FWDestinationPort.ToString();
                            return 0;
                        }
                    case "eventdeletiondate":
                        {
                            value = msg.EventDeletionDate.ToString("yyyy-MM-dd HH:mm:ss.fff");
                            return 0;
                        }

                    default:
                        //lokale variablen
                        int varFoundPos = varIndex.IndexOfValue(param);
                        if (varFoundPos >= 0)
                        {
                            value = varValue[varFoundPos];
                            return 0;
                        }
                        break;
                }

                // Unknown names, including unquoted numbers such as 4, give -1.
                return -1;
            }
        }

        /// <summary>
        /// Writes value to the message field or local named by param and returns 0 on success, 1
        /// when no field or local of that name exists, and 2 when the value does not convert or
        /// fit. Field writes call setBit to mark the field in msg.EventManipulationBits; text
        /// fields are cut to a maximum length instead of failing. Locals are converted to their
        /// declared type and stored in normalized text form.
        /// </summary>
        private int moveValueToVariable(string param, string value)
        {
            switch (param)
            {
                case "datetime":
                    {
                        // The bit is set before parsing, so a failed date still marks the field,
                        // which then holds a fixed default date.
                        setBit(0);
                        int ireturn;

                        try
                        {
                            // Convert.ToDateTime accepts any text the current culture can parse as
                            // a date and time.
                            msg.EventDateTime = Convert.ToDateTime(value.Trim(new char[] { ' ' }));
                            ireturn = 0;
                        }
                        catch
                        {
                            msg.EventDateTime = DateTime.Parse("2000-01-01 00:00:00.000");
                            ireturn = 2;
                        }

                        return ireturn;
                    }
                case "facility":
                    {
                        try
                        {
                            // Convert.ToByte limits the facility to 0 to 255; "300" overflows and
                            // returns 2 with the field and its bit unchanged.
                            msg.EventFacility = Convert.ToByte(value.Trim(new char[] { ' ' }));
                            setBit(1);
                            return 0;
                        }
                        catch
                        {
                            return 2;
                        }
                    }
                case "level":
                    {
                        try
                        {
                            // Level has the same 0 to 255 range; the bit is set only after a
                            // successful conversion.
                            msg.EventLevel = Convert.ToByte(value.Trim(new char[] { ' ' }));
                            setBit(2);
                            return 0;
                        }
                        catch
                        {
                            return 2;
                        }
                    }
                case "hostname":
                    {
                        setBit(3);

                        // Longer host names are cut to 255 characters instead of failing; the text
                        // fields below follow the same rule with their own limits.
                        if (value.Length <= 255)
                        {
                            msg.EventHostName = value;
                        }
                        else
                        {
                            msg.EventHostName = value.Substring(0, 255);
                        }

                        return 0;
                    }
                case "appname":
                    {
                        setBit(4);

                        // A 60-character application name keeps its first 48 characters.
                        if (value.Length <= 48)
                        {
                            msg.EventAppName = value;
                        }
                        else
                        {
                            msg.EventAppName = value.Substring(0, 48);
                        }

                        return 0;
                    }
                case "progid":
                    {
                        setBit(5);

                        if (value.Length <= 128)
                        {
                            msg.EventProgID = value;
                        }
                        else
                        {
                            msg.EventProgID = value.Substring(0, 128);
                        }

                        return 0;
                    }
                case "msgid":
                    {
                        setBit(6);

                        if (value.Length <= 32)
                        {
                            msg.EventMsgID = value;
                        }
                        else
                        {
                            msg.EventMsgID = value.Substring(0, 32);
                        }

                        return 0;
                    }
                case "user":
                    {
                        setBit(7);

                        if (value.Length <= 64)
                        {
                            msg.EventUser = value;
                        }
                        else
                        {
                            msg.EventUser = value.Substring(0, 64);
                        }

                        return 0;
                    }
                case "message":
                    {
                        setBit(8);

                        // The message text is limited to 4000 characters.
                        if (value.Length <= 4000)
                        {
                            msg.EventMessage = value;
                        }
                        else
                        {
                            msg.EventMessage = value.Substring(0, 4000);
                        }

                        return 0;
                    }
                case "sdtime":
                    {
                        setBit(9);

                        if (value.Length <= 128)
                        {
                            msg.EventSDtimeQuality = value;
                        }
                        else
                        {
                            msg.EventSDtimeQuality = value.Substring(0, 128);
                        }

                        return 0;
                    }
                case "sdorigin":
                    {
                        setBit(10);

                        if (value.Length <= 128)
                        {
                            msg.EventSDorigin = value;
                        }
                        else
                        {
                            msg.EventSDorigin = value.Substring(0, 128);
                        }

                        return 0;
                    }
                case "sdmeta":
                    {
                        setBit(11);

                        if (value.Length <= 128)
                        {
                            msg.EventSDmeta = value;
                        }
                        else
                        {
                            msg.EventSDmeta = value.Substring(0, 128);
                        }

                        return 0;
                    }
                case "sdother":
                    {
                        setBit(13);

                        if (value.Length <= 128)
                        {
                            msg.EventSDother = value;
                        }
                        else
                        {
                            msg.EventSDother = value.Substring(0, 128);
                        }

                        return 0;
                    }
                case "url":
                    {
                        setBit(14);

                        if (value.Length <= 128)
                        {
                            msg.EventURL = value;
                        }
                        else
                        {
                            msg.EventURL = value.Substring(0, 128);
                        }

                        return 0;
                    }
                case "fwevent":
                    {
                        setBit(15);

                        if (value.Length <= 64)
                        {
                            msg.FWEvent = value;
                        }
                        else
                        {
                            msg.FWEvent = value.Substring(0, 64);
                        }

                        return 0;
                    }
                case "fwsourceip":
                    {
                        // IPStringToLong returns 0 for text it cannot parse, so 0 serves as the
                        // failure value and the all-zero address cannot be stored.
                        long ipTOset = IPStringToLong(value.Trim(new char[] { ' ' }));

                        if (ipTOset != 0)
                        {
                            msg.FWSourceIP = ipTOset;
                            setBit(16);
                            return 0;
                        }
                        else
                        {
                            return 2;
                        }
                    }
                case "fwsourceport":
                    {
                        int iTOset = 0;
                        try
                        {
                            iTOset = Convert.ToInt32(value.Trim(new char[] { ' ' }));
                        }
                        catch
                        {
                            return 2;
                        }

                        // A port of 0 or below is accepted with 0 but leaves the field and its bit
                        // untouched; no upper limit is applied.
                        if (iTOset > 0)
                        {
                            msg.FWSourcePort = iTOset;
                            setBit(17);
                        }

                        return 0;
                    }
                case "fwprotocol":
                    {
                        byte iTOset = 0;
                        try
                        {
                            // Byte conversion limits protocol numbers to 0 to 255; 0 is accepted
                            // without changing the field or setting the bit.
                            iTOset = Convert.ToByte(value.Trim(new char[] { ' ' }));
                        }
                        catch
                        {
                            return 2;
                        }

                        if (iTOset > 0)
                        {
                            msg.FWProtocol = iTOset;
                            setBit(18);
                        }

                        return 0;
                    }
                case "fwdestinationip":
                    {
                        long ipTOset = IPStringToLong(value.Trim(new char[] { ' ' }));

                        if (ipTOset != 0)
                        {
                            msg.FWDestinationIP = ipTOset;
                            setBit(19);
                            return 0;
                        }
                        else
                        {
                            return 2;
                        }
                    }
                case "fwdestinationport":
                    {
                        int iTOset = 0;
                        try
                        {
                            iTOset = Convert.ToInt32(value.Trim(new char[] { ' ' }));
                        }
                        catch
                        {
                            return 2;
                        }

                        if (iTOset > 0)
                        {
                            msg.FWDestinationPort = iTOset;
                            setBit(20);
                        }

                        return 0;
                    }
                case "eventdeletiondate":
                    {
                        // As with datetime, the bit is set first and a failed parse leaves the
                        // fixed default date with code 2.
                        setBit(21);
                        int ireturn;

                        try
                        {
                            msg.EventDeletionDate = Convert.ToDateTime(value.Trim(new char[] { ' ' }));
                            ireturn = 0;
                        }
                        catch
                        {
                            msg.EventDeletionDate = DateTime.Parse("2000-01-01 00:00:00");
                            ireturn = 2;
                        }

                        return ireturn;
                    }

                default:
                    //lokale variablen
                    int varFoundPos = varIndex.IndexOfValue(param);
                    if (varFoundPos >= 0)
                    {
                        // Each type's conversion both checks and normalizes the text: an int32
                        // local given " 007" stores "7".
                        switch (varType[varFoundPos])
                        {
                            case "char":
                                {
                                    // A char must be exactly one character; anything else resets
                                    // it to one space and returns 2.
                                    if (value.Length == 1)
                                    {
                                        varValue[varFoundPos] = value;
                                    }
                                    else
                                    {
                                        varValue[varFoundPos] = " ";
                                        return 2;
                                    }
                                    break;
                                }
                            case "string":
                                {
                                    // A string local takes any text, empty included.
                                    varValue[varFoundPos] = value;
                                    break;
                                }
                            case "int8":
                                {
                                    int ireturn;
                                    try
                                    {
                                        // int8 uses Convert.ToByte, so it holds 0 to 255; "-1"
                                        // fails and the value is reset to "0" with code 2.
                                        varValue[varFoundPos] = Convert.ToString(Convert.ToByte(value.Trim(new char[] { ' ' })));
                                        ireturn = 0;
                                    }
                                    catch
                                    {
                                        varValue[varFoundPos] = "0";
                                        ireturn = 2;
                                    }

                                    return ireturn;
                                }
                            case "int16":
                                {
                                    int ireturn;
                                    try
                                    {
                                        // int16 accepts -32768 to 32767; other values reset to "0"
                                        // with code 2.
                                        varValue[varFoundPos] = Convert.ToString(Convert.ToInt16(value.Trim(new char[] { ' ' })));
                                        ireturn = 0;
                                    }
                                    catch
                                    {
                                        varValue[varFoundPos] = "0";
                                        ireturn = 2;
                                    }

                                    return ireturn;
                                }
                            case "int32":
                                {
                                    int ireturn;
                                    try
                                    {
                                        // int32 rejects fractional text such as "5.5" as well as
                                        // out-of-range numbers.
                                        varValue[varFoundPos] = Convert.ToString(Convert.ToInt32(value.Trim(new char[] { ' ' })));
                                        ireturn = 0;
                                    }
                                    catch
                                    {
                                        varValue[varFoundPos] = "0";
                                        ireturn = 2;
                                    }

                                    return ireturn;
                                }
                            case "int64":
                                {
                                    int ireturn;
                                    try
                                    {
                                        // int64 covers the full 64-bit range, so it holds the
                                        // numbers produced by stringtoip and findipport.
                                        varValue[varFoundPos] = Convert.ToString(Convert.ToInt64(value.Trim(new char[] { ' ' })));
                                        ireturn = 0;
                                    }
                                    catch
                                    {
                                        varValue[varFoundPos] = "0";
                                        ireturn = 2;
                                    }

                                    return ireturn;
                                }
                            case "float":
                                {
                                    int ireturn;
                                    try
                                    {
                                        varValue[varFoundPos] = Convert.ToString(Convert.ToDouble(value.Trim(new char[] { ' ' })));
                                        ireturn = 0;
                                    }
                                    catch
                                    {
                                        varValue[varFoundPos] = "0";
                                        ireturn = 2;
                                    }

                                    return ireturn;
                                }
                            case "datetime":
                                {
                                    int ireturn;
                                    try
                                    {
                                        // Any text DateTime.Parse accepts is reformatted to
                                        // yyyy-MM-dd HH:mm:ss.fff; unparsable text leaves a fixed
                                        // default date and code 2.
                                        varValue[varFoundPos] = DateTime.Parse(value.Trim(new char[] { ' ' })).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                        ireturn = 0;
                                    }
                                    catch
                                    {
                                        varValue[varFoundPos] = "2000-01-01 00:00:00.000";
                                        ireturn = 2;
                                    }

                                    return ireturn;
                                }
                            default:
                                // Only reachable for a type that var does not create; reported as
                                // 1, like an unknown name.
                                return 1;
                        }
                        // char and string reach this point after their break and report success.
                        return 0;
                    }
                    else
                    {
                        // No field or local of that name: 1, which callers log as "not defined".
                        return 1;
                    }
            }
        }

        /// <summary>
        /// Formats the low 32 bits as four dotted octets, highest byte first: 167772161 is
        /// 0x0A000001 and gives octets 10, 0, 0 and 1. Bits above 32 are masked away, and each
        /// octet is masked to 0 to 255 even for a negative number.
        /// </summary>
        public string IPToString(long ipaddr)
        {
            return string.Format(
                "{0}.{1}.{2}.{3}",
                (ipaddr >> 24) & 0xFF,
                (ipaddr >> 16) & 0xFF,
                (ipaddr >> 8) & 0xFF,
                (ipaddr & 0xFF));
        }

        /// <summary>
        /// Parses with System.Net.IPAddress.TryParse and packs the first four address bytes
        /// big-endian into a long: octets 1, 2, 3, 4 give 16777216 + 131072 + 768 + 4 = 16909060.
        /// Text that does not parse gives 0, which callers treat as failure.
        /// </summary>
        public long IPStringToLong(string ipAddress)
        {
            ipAddress = ipAddress.Trim(new char[] { ' ' });

            System.Net.IPAddress address;
            if (System.Net.IPAddress.TryParse(ipAddress, out address))
            {
                return ((long)address.GetAddressBytes()[0] << 24) +
                                ((long)address.GetAddressBytes()[1] << 16) +
                                (address.GetAddressBytes()[2] << 8) +
                                address.GetAddressBytes()[3];
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the index of the count-th non-overlapping occurrence of tofind, each search
        /// starting just past the previous hit, or -1 when fewer exist. Example: "x-y-z" with "-"
        /// and 2 finds 1, then searches from 2 and returns 3. With count 0 or less the loop does
        /// not run and 0 is returned, which findpos treats as not found.
        /// </summary>
        private int findStringIn(string source, string tofind, int count)
        {
            int iFindpos = 0;
            int ipos = 0;

            for (int findcount = 1; findcount <= count; findcount++)
            {
                ipos = source.IndexOf(tofind, iFindpos);
                if (ipos > 0)
                {
                    iFindpos = ipos + tofind.Length;
                }
                else
                {
                    return -1;
                }
            }

            return ipos;
        }

        //multiuse sub
        private void setBit(byte bitNo)
        {
            // 7,6,5,4,3,2,1,0  --> 128,64,32,16,8,4,2,1
            switch (bitNo)
            {
                // ORs 2 to the power bitNo into msg.EventManipulationBits for bitNo 0 to 21, so
                // bitNo 3 adds 8; any other number does nothing. This class only sets bits and
                // clears none, so the mask collects every marked field write for as long as msg is
                // kept.
                case 0:
                    msg.EventManipulationBits = msg.EventManipulationBits | 1;
                    break;
                case 1:
                    msg.EventManipulationBits = msg.EventManipulationBits | 2;
                    break;
                case 2:
                    msg.EventManipulationBits = msg.EventManipulationBits | 4;
                    break;
                case 3:
                    msg.EventManipulationBits = msg.EventManipulationBits | 8;
                    break;
                case 4:
                    msg.EventManipulationBits = msg.EventManipulationBits | 16;
                    break;
                case 5:
                    msg.EventManipulationBits = msg.EventManipulationBits | 32;
                    break;
                case 6:
                    msg.EventManipulationBits = msg.EventManipulationBits | 64;
                    break;
                case 7:
                    msg.EventManipulationBits = msg.EventManipulationBits | 128;
                    break;
                case 8:
                    msg.EventManipulationBits = msg.EventManipulationBits | 256;
                    break;
                case 9:
                    msg.EventManipulationBits = msg.EventManipulationBits | 512;
                    break;
                case 10:
                    msg.EventManipulationBits = msg.EventManipulationBits | 1024;
                    break;
                case 11:
                    msg.EventManipulationBits = msg.EventManipulationBits | 2048;
                    break;
                case 12:
                    msg.EventManipulationBits = msg.EventManipulationBits | 4096;
                    break;
                case 13:
                    msg.EventManipulationBits = msg.EventManipulationBits | 8192;
                    break;
                case 14:
                    msg.EventManipulationBits = msg.EventManipulationBits | 16384;
                    break;
                case 15:
                    msg.EventManipulationBits = msg.EventManipulationBits | 32768;
                    break;
                case 16:
                    msg.EventManipulationBits = msg.EventManipulationBits | 65536;
                    break;
                case 17:
                    msg.EventManipulationBits = msg.EventManipulationBits | 131072;
                    break;
                case 18:
                    msg.EventManipulationBits = msg.EventManipulationBits | 262144;
                    break;
                case 19:
                    msg.EventManipulationBits = msg.EventManipulationBits | 524288;
                    break;
                case 20:
                    msg.EventManipulationBits = msg.EventManipulationBits | 1048576;
                    break;
                case 21:
                    msg.EventManipulationBits = msg.EventManipulationBits | 2097152;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Splits sList at ';' and compares each item with s, both trimmed of spaces, exactly and
        /// case-sensitively: "b" is found in "a; b ;c" but "B" is not. An empty item, as in "a;;b",
        /// matches an s that is empty or only spaces.
        /// </summary>
        private bool isStringInList(string s, string sList)
        {
            string[] listItems = sList.Split(new char[] { ';' });

            foreach (string listItem in listItems)
            {
                if (s.Trim(new char[] { ' ' }) == listItem.Trim(new char[] { ' ' }))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts ASCII digits from the start up to the first other character: "8080/x" gives 4 and
        /// "" gives 0.
        /// </summary>
        private int countLeadingDigits(string s)
        {
            int retValue;
            int pos;

            retValue = 0;
            for (pos = 0; pos < s.Length; pos++)
            {
                if (s[pos] >= '0' && s[pos] <= '9')
                {
                    retValue++;
                }
                else
                {
                    break;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Counts ASCII digits backwards from the end up to the first other character: "ip 10"
        /// gives 2 and "a." gives 0. findipport uses it on the up to three characters before a dot.
        /// </summary>
        private int countTrailingDigits(string s)
        {
            int retValue;
            int pos;

            retValue = 0;
            for (pos = s.Length; pos > 0; pos--)
            {
                if (s[pos - 1] >= '0' && s[pos - 1] <= '9')
                {
                    retValue++;
                }
                else
                {
                    break;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Reads a dotted address at the start of s, returns it as a number and sets digitsIP to
        /// the length of the address text. The first three parts between dots must each convert to
        /// a byte; the fourth only needs up to three leading digits, so following text such as
        /// ":8080" is allowed. For octets 10, 0, 0, 1 followed by ":8080" it returns 167772161 and
        /// digitsIP 8. On any failure it returns 0 and leaves digitsIP unchanged.
        /// </summary>
        private long getIPFromBeginOfString(string s, ref int digitsIP)
        {
            string[] ipParts;
            byte b1;
            byte b2;
            byte b3;
            byte b4;
            byte b4Length;
            int pos;
            char ch;
            long longIP;

            longIP = 0;

            try
            {
                // A port separator and any text after it end up in the fourth part and are cut off
                // below.
                ipParts = s.Split(new char[] { '.' });

                // Fewer than three dots means there is no address; the result stays 0.
                if (ipParts.Length >= 4)
                {
                    b1 = Convert.ToByte(ipParts[0]);
                    b2 = Convert.ToByte(ipParts[1]);
                    b3 = Convert.ToByte(ipParts[2]);
                    // Three spaces are appended so indexes 0 to 2 exist even when the fourth part
                    // is short or empty.
                    ipParts[3] = ipParts[3] + "   ";

                    b4 = 0;
                    b4Length = 0;

                    // At most three digits form the last octet, so a fourth part starting with
                    // 4567 reads 456, which then fails the byte conversion.
                    for (pos = 0; pos < 3; pos++)
                    {
                        ch = ipParts[3][pos];

                        if (ch >= '0' && ch <= '9')
                        {
                            b4Length++;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // With no digits after the third dot, the last octet stays 0 but digitsIP is
                    // still set, so "1.2.3.x" reads as octets 1, 2, 3 and 0.
                    if (b4Length > 0)
                    {
                        // A three-digit value above 255, such as 300, overflows Convert.ToByte and
                        // the catch leaves the result at 0.
                        b4 = Convert.ToByte(ipParts[3].Substring(0, b4Length));
                    }

                    // Three dots plus the characters of the three leading parts and the digits of
                    // the last octet make up the address text.
                    digitsIP = ipParts[0].Length + ipParts[1].Length + ipParts[2].Length + b4Length + 3;

                    // b1 is widened to long before shifting so the top octet cannot make the value
                    // negative: a first octet of 200 with 0, 0, 1 gives 3355443201; b2 and b3
                    // shifted as int stay below 2^24.
                    longIP = (((long)b1) << 24) + (b2 << 16) + (b3 << 8) + b4;
                }
            }
            catch { }

            return longIP;
        }

        /// <summary>
        /// Writes one Error entry to the Windows event log under a fixed source, prefixed with the
        /// module name; any exception while writing is swallowed, so a failed write leaves no trace
        /// and does not affect the caller.
        /// </summary>
        private void loggingToEventlog(string messageString)
        {
            try
            {
                System.Diagnostics.EventLog.WriteEntry("DalleTra FilterLanguage", "Error in module FilterLanguage: " + messageString, System.Diagnostics.EventLogEntryType.Error);
            }
            catch { }
        }

        /// <summary>
        /// One parsed script line, stored in CommandsArray. Command holds the lowercased command
        /// name or "{", "}", "else" or "exit", Para1 to Para6 hold the parameters as written, and
        /// JumpTrue and JumpFalse hold the indexes Process continues at.
        /// </summary>
        [Serializable]
        public class ParsingCommandsObject
        {
            /// <summary>
            /// 1-based source line, counting blank and '*' lines; 0 marks an unused slot and stops
            /// every walk over the array.
            /// </summary>
            private int _LineNr;
            /// <summary>
            /// Brace depth, 1 outside any block; a '{' and its matching '}' carry the same value.
            /// </summary>
            private int _Level;
            private string _Command;
            /// <summary>
            /// Parameters keep their quotes and are trimmed of spaces only; an unused parameter is
            /// "".
            /// </summary>
            private string _Para1;
            private string _Para2;
            private string _Para3;
            private string _Para4;
            private string _Para5;
            private string _Para6;
            /// <summary>
            /// Index Process continues at: for '{', '}' and else the next entry to run, for if the
            /// '{' of its true block; 0 means not linked yet.
            /// </summary>
            private int _JumpTrue;
            /// <summary>
            /// Only used for if: the else entry, or the first entry past the true block when there
            /// is no else.
            /// </summary>
            private int _JumpFalse;

            /// <summary>
            /// Defaults give LineNr 0, the end marker, Level 1, empty strings so the Length checks
            /// in mainCommandSwitcher never meet null, and jumps of 0, which preProcess2 reads as
            /// not yet linked.
            /// </summary>
            public ParsingCommandsObject()
            {
                _LineNr = 0;
                _Level = 1;
                _Command = "";
                _Para1 = "";
                _Para2 = "";
                _Para3 = "";
                _Para4 = "";
                _Para5 = "";
                _Para6 = "";
                _JumpTrue = 0;
                _JumpFalse = 0;
            }

            /// <summary>
            /// Copies each argument into its field as given, with none of the defaults of the
            /// parameterless constructor.
            /// </summary>
            public ParsingCommandsObject(
                    int LineNr,
                    int Level,
                    string Command,
                    string Para1,
                    string Para2,
                    string Para3,
                    string Para4,
                    string Para5,
                    string Para6,
                    int JumpTrue,
                    int JumpFalse
                )
            {
                _LineNr = LineNr;
                _Level = Level;
                _Command = Command;
                _Para1 = Para1;
                _Para2 = Para2;
                _Para3 = Para3;
                _Para4 = Para4;
                _Para5 = Para5;
                _Para6 = Para6;
                _JumpTrue = JumpTrue;
                _JumpFalse = JumpFalse;
            }

            public int LineNr
            {
                get { return _LineNr; }
                set { _LineNr = value; }
            }

            public int Level
            {
                get { return _Level; }
                set { _Level = value; }
            }

            public string Command
            {
                get { return _Command; }
                set { _Command = value; }
            }

            public string Para1
            {
                get { return _Para1; }
                set { _Para1 = value; }
            }

            public string Para2
            {
                get { return _Para2; }
                set { _Para2 = value; }
            }

            public string Para3
            {
                get { return _Para3; }
                set { _Para3 = value; }
            }

            public string Para4
            {
                get { return _Para4; }
                set { _Para4 = value; }
            }

            public string Para5
            {
                get { return _Para5; }
                set { _Para5 = value; }
            }

            public string Para6
            {
                get { return _Para6; }
                set { _Para6 = value; }
            }

            public int JumpTrue
            {
                get { return _JumpTrue; }
                set { _JumpTrue = value; }
            }

            public int JumpFalse
            {
                get { return _JumpFalse; }
                set { _JumpFalse = value; }
            }
        }
    }
}
