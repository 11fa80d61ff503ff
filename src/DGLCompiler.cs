/*
 * Turns a line-based project script into C# source that builds a project object, then compiles
 * that source to an executable with the C# code provider. A caller sets the public fields and
 * calls Start, which writes the program header. It then calls DoOneLine for each script line and
 * finally End, which closes the generated Main, copies runtime files when needed and compiles.
 * DoOneLine tokenizes a line, and CompileLine, a section-based state machine, appends the matching
 * statements. Rule settings are held in fields until the next "rule" or End closes the rule.
 * Errors go through the static WriteError, whose log writer and line counter every instance
 * shares.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.VisualBasic.ApplicationServices;
using System.Reflection;
using System.CodeDom.Compiler;              // for CompilerParameters
using Microsoft.CSharp;                     // for CSharpCodeProvider


namespace dgl_compiler
{
    /// <summary>
    /// Holds per-compilation state in instance fields, while the error log writer and the line
    /// counter are static and shared by every instance.
    /// </summary>
    public class DGLCompiler
    {
        /// <summary>
        /// Path of the intermediate C# file. When left empty, Start picks a temporary name and End
        /// deletes that file after compiling.
        /// </summary>
        public string CsFile = "";
        /// <summary>
        /// Path of the executable to produce. End also compares its folder with the compiler's
        /// folder to decide whether runtime files are copied.
        /// </summary>
        public string OutputFile = "";
        /// <summary>
        /// When not empty, the generated program writes its progress messages to this file instead
        /// of the console. The path is embedded in a verbatim string literal of the generated code,
        /// so backslashes in it need no escaping.
        /// </summary>
        public string StdoutFile = "";
        /// <summary>
        /// When true, End copies the runtime DLLs and the library file next to the output
        /// executable, unless the output is in the compiler's own folder.
        /// </summary>
        public bool CopyDLL = true;


        // # constructor
        public DGLCompiler()
        {
        }

        
        /// <summary>
        /// Whitespace trimmed from both ends of each script line. The tokenizer itself splits
        /// tokens only on space, tab and '='.
        /// </summary>
        static char[] seps = { ' ', '\t', '\r', '\n' };


        // # WriteError

        static StreamWriter fsOut;
        /// <summary>
        /// Name given to AssignLogFile, kept for its error message.
        /// </summary>
        static string LogFileName= "";
        /// <summary>
        /// Script line number shown in errors whose code starts with '3'. Start sets it to 1 and
        /// DoOneLine increments it after each line, so errors raised while compiling a line report
        /// that line's number.
        /// </summary>
        static int CurLine = 0;

        public static void WriteError(string no, string text, params string[] list)
        {
            string msg = "ERR" + no + ": ";
            // The length test lets an empty code skip the line-number prefix instead of indexing
            // an empty string.
            if (no.Length > 0 && no[0] == '3')
            {
                msg += string.Format("Line #{0}: ",CurLine);
            }
            // Text is passed through string.Format only when arguments are given, so a message
            // without arguments keeps any braces exactly as written.
            if (list.Length > 0)
            {
                msg += string.Format(text, list);
            }
            else
            {
                msg += text;
            }
            if (fsOut == null)
                Console.WriteLine(msg);
            else
                fsOut.WriteLine(msg);
        }


        /// <summary>
        /// Opens the custom log with AutoFlush, so each error reaches the disk at once. If the
        /// writer cannot be created, fsOut keeps its earlier value, so the 2003 error itself goes
        /// to the console or to a log opened before.
        /// </summary>
        public static void AssignLogFile(string LogFile)
        {
            LogFileName = LogFile;
            try
            {
                fsOut = new StreamWriter(LogFileName);
                fsOut.AutoFlush = true;
            }
            catch (Exception ex)
            {
                WriteError("2003", "Could not switch to custom error log '{0}': {1}.", LogFileName, ex.Message);
            }
        }


        // # Start()

        enum STATE {PROJECT, CONNECTION, RULE, FIELDS, ONE_FIELD, NAMED_GENERATORS, VARIABLES};

        /// <summary>
        /// Section of the script the parser is in. It decides which commands CompileLine accepts; a
        /// command outside its section is reported through WrongState.
        /// </summary>
        STATE curState;

        /// <summary>
        /// The script words DATA, FILE, CLEAR, TABLE and OBJECT map to these values, and
        /// CompleteRule turns them into the rule's Type string.
        /// </summary>
        enum RULE_TYPE {DATA, FILE, CLEAR, TABLES, OBJECTS};

        /// <summary>
        /// Type of the rule being built. It stays set after the rule is closed and is replaced by
        /// the next "rule" command with a known type.
        /// </summary>
        RULE_TYPE curRule;

        /// <summary>
        /// Table name of the current data or file rule, held until CompleteRule emits it and resets
        /// it to null.
        /// </summary>
        string curTable;

        bool ruleOpen; // a rule has been started and not yet added to proj.tabs


        /// <summary>
        /// Writer for the intermediate C# file: opened in Start, written through WriteToScript and
        /// closed in End.
        /// </summary>
        StreamWriter scrOut;
        bool TempCs; // if true, delete CS file


        /// <summary>
        /// Writes the fixed start of the generated program: the using lines, the DGLScriptExecutor
        /// class, its ShowGUI callback, and the opening of Main with the locals pField, proj and
        /// pRule that all later emitted statements use. It returns false if the C# file cannot be
        /// written; DoOneLine and End both need scrOut.
        /// </summary>
        public bool Start()
        {
            // A script begins in the project section, so project properties are accepted before
            // any section keyword.
            curState = STATE.PROJECT;

            if (CsFile.Length == 0)
            {
                // GetTempFileName creates an empty ".tmp" file on disk. Only the name is changed
                // to ".cs", so the ".tmp" file is deleted here, and the ".cs" file is removed in
                // End() through TempCs.
                string tmpFile = Path.GetTempFileName();
                CsFile = tmpFile.Replace(".tmp",".cs");
                File.Delete(tmpFile);
                TempCs = true;
            }

            try
            {
                scrOut = new StreamWriter(CsFile);

                WriteToScript("using System;");
                WriteToScript("using System.Collections.Generic;");
                WriteToScript("using System.IO;");
                WriteToScript("using dgl_runtime;");
                WriteToScript(" ");
                WriteToScript("public class DGLScriptExecutor");
                WriteToScript("{");

                // With a StdoutFile, the generated class gets a static writer, and ShowGUI writes
                // the messages passed to it there; without one, they go to the console.
                if (StdoutFile.Length > 0)
                {
                    WriteToScript(" static public StreamWriter fsOut;");
                }


                WriteToScript(" static public void ShowGUI(string state,int pos)");
                if (StdoutFile.Length > 0)
                {
                    WriteToScript(" { fsOut.WriteLine(state); }");
                }
                else
                {
                    WriteToScript(" { Console.WriteLine(state); }");
                }

                WriteToScript(" ");
                WriteToScript(" static void Main(string[] args)");
                WriteToScript(" {");
                WriteToScript("   ONE_FIELD pField;");
                WriteToScript("   DG_PROJECT proj = new DG_PROJECT();");
                WriteToScript("   proj.db.cinfo = new ConnInfo();");
                WriteToScript("   ONE_RULE pRule;");

                if (StdoutFile.Length > 0)
                {
                    // The generated Main opens its log file first and returns at once if that
                    // fails, so the project is not run without its log.
                    WriteToScript("   try");
                    WriteToScript("    { fsOut = new StreamWriter(@\"" + StdoutFile + "\"); }");
                    WriteToScript("   catch(Exception ex)");
                    WriteToScript("    { Console.WriteLine(\"Could not create custom log file: \"+ex.Message); return; }");
                }
            }
            catch (Exception ex)
            {
                WriteError("2002", "Error writing C# file '{0}': {1}.", CsFile, ex.Message);
                return false;
            }

            // Line numbering for errors starts with the first line given to DoOneLine.
            CurLine = 1;

            return true;
        }


        // # WriteToScript()

        private void WriteToScript(string line, params string[] list)
        {
            // Lines with arguments go through string.Format. Lines without arguments are written
            // as they are, so the bare "{" and "}" of the generated class, and the "{0}" in End's
            // connection-error statement, stay literal in the output.
            if (list.Length > 0)
            {
                scrOut.WriteLine(string.Format(line, list));
            }
            else
            {
                scrOut.WriteLine(line);
            }
        }


        // # CompileLine()

        private void CompileLine(List<string> items, string line)
        {
            // An empty token list comes from a blank line or one trimmed to nothing; DoOneLine
            // still counts it in CurLine.
            if (items.Count == 0)
                return;

            // Only the command keyword is lowercased. Values keep their case and are copied into
            // the generated code as typed.
            string cmd = items[0].ToLower();

            switch (cmd)
            {
                case "connection":
                    // Opens the connection section. The type, dsn, user, owner, password and
                    // database lines that follow are accepted only there.
                    curState = STATE.CONNECTION;
                    break;



                case "rule":
                    // A new "rule" closes the previous one, so its Type is emitted and it is added
                    // to proj.tabs, whatever section came after it.
                    if (ruleOpen)
                    {
                        CompleteRule();
                    }
                    curState = STATE.RULE;

                    // Expects exactly "rule type X", three tokens. For example, "Rule Type = Data"
                    // tokenizes to ["Rule","Type","Data"], because '=' separates tokens and the
                    // type word is compared ignoring case.
                    if (items.Count != 3 || string.Compare(items[1], "type", true) != 0)
                    {
                        WriteError("3000", "Incorrect 'rule' command [{0}].", line);
                        break;
                    }

                    // The new ONE_RULE is created in the generated code before its type is
                    // checked. ruleOpen then makes the next "rule" or End emit the Type statement
                    // and add the rule to proj.tabs.
                    WriteToScript("\r\n   pRule = new ONE_RULE();");
                    ruleOpen = true;

                    // The type is compared in upper case, so "data", "Data" and "DATA" all select
                    // the same rule type.
                    switch (items[2].ToUpper())
                    {
                        case "DATA":
                            curRule = RULE_TYPE.DATA;
                            break;
                        case "FILE":
                            curRule = RULE_TYPE.FILE;
                            break;
                        case "CLEAR":
                            curRule = RULE_TYPE.CLEAR;
                            break;
                        case "TABLE":
                            curRule = RULE_TYPE.TABLES;
                            break;
                        case "OBJECT":
                            curRule = RULE_TYPE.OBJECTS;
                            break;
                        default:
                            WriteError("3001", "Unknown rule type '{0}' [{1}].", items[2], line);
                            break;
                    }

                    break;

                case "fields":
                    // Clears any fields the rule may already hold in the generated code, then
                    // opens the section where "field" commands are accepted.
                    WriteToScript("   pRule.flds.Clear();");
                    curState = STATE.FIELDS;
                    break;

                case "namedgenerators":
                    curState = STATE.NAMED_GENERATORS;
                    break;

                case "variables":
                    curState = STATE.VARIABLES;
                    break;

                case "name":
                    // The meaning of "name" depends on the section: a named generator, a variable,
                    // or the table name of a table or object rule.
                    switch (curState)
                    {
                        case STATE.NAMED_GENERATORS:
                            // Expects "name N pattern P", four tokens. The pattern goes into a
                            // verbatim literal, so backslashes reach the runtime as typed.
                            if (items.Count != 4 || string.Compare(items[2], "pattern", true) != 0)
                            {
                                WriteError("3020", "Incorrect named generator definition [{0}].", line);
                                break;
                            }
                            WriteToScript("   proj.ngens.Add(new NamedGen(\"{0}\",@\"{1}\"));", items[1], items[3]);
                            break;

                        case STATE.VARIABLES:
                            // Needs exactly six tokens, "name N key value key value", with the
                            // keys at positions 2 and 4.
                            if (items.Count != 6)
                            {
                                WriteError("3021", "Incorrect variable definition [{0}].", line);
                                break;
                            }
                            // Both the "type" and "def" keys may come in either order at positions
                            // 2 and 4. Their values are at the next position, 3 or 5. For example,
                            // "name v def 5 type int" gives typePos=5 and defPos=3.
                            int typePos = -1;
                            int defPos = -1;
                            if (string.Compare(items[2], "type", true) == 0)
                            {
                                typePos = 3;
                            }
                            else if (string.Compare(items[4], "type", true) == 0)
                            {
                                typePos = 5;
                            }
                            if (string.Compare(items[2], "def", true) == 0)
                            {
                                defPos = 3;
                            }
                            else if (string.Compare(items[4], "def", true) == 0)
                            {
                                defPos = 5;
                            }
                            if (typePos < 0 || defPos < 0)
                            {
                                WriteError("3022", "Incorrect or incomplete variable definition [{0}].", line);
                                break;
                            }
                            // Both the type and the default are passed to DGVariable as strings;
                            // the default is placed in a verbatim literal.
                            WriteToScript("   proj.vars.Add(new DGVariable(\"{0}\",\"{1}\",@\"{2}\"));", items[1], items[typePos], items[defPos]);
                            break;

                        case STATE.RULE:
                            if (curRule != RULE_TYPE.TABLES && curRule != RULE_TYPE.OBJECTS)
                            {
                                WriteError("3023", "'Name' command is suitable for 'Object' and 'Table' rules only.");
                                break;
                            }
                            // Accepts only "name X"; the table name of a table or object rule is
                            // emitted at once, not held in curTable.
                            if (items.Count != 2)
                            {
                                WriteError("3024", "Incorrect or incomplete 'Name' command for 'Object' and 'Table' rule [{0}].", line);
                                break;
                            }
                            WriteToScript("   pRule.tabName = \"{0}\";", items[1]);
                            break;

                        default:
                            WrongState(cmd, line);
                            break;
                    }
                    break;

                case "field":

                    // A "field" line opens the field that the following datatype and pattern lines
                    // change, so it is accepted right after "fields" or after another field.
                    if (curState != STATE.FIELDS && curState != STATE.ONE_FIELD)
                    {
                        WrongState(cmd, line);
                        break;
                    }
                    curState = STATE.ONE_FIELD;
                    // Expects three tokens and takes the field name from the third; the second
                    // token is not checked, so "field name ID" adds a field called ID.
                    if (items.Count != 3)
                    {
                        WriteError("3002", "Wrong 'Field' command [{0}].", line);
                        break;
                    }
                    // The generated code keeps the new field in pField, so the datatype and
                    // pattern lines that follow set members of this field.
                    WriteToScript("   pRule.flds.Add(pField = new ONE_FIELD(\"{0}\"));", items[2]);
                    break;

                case "datatype":

                    if (curState != STATE.ONE_FIELD)
                    {
                        WrongState(cmd, line);
                        break;
                    }
                    // For example, "datatype code 5 length 10" gives the tokens
                    // ["datatype","code","5","length","10"]. This sets codePos to 2 and lengthPos
                    // to 4, while namePos stays -1, so only TypeCode and length are emitted.
                    int codePos = -1;
                    int namePos = -1;
                    int lengthPos = -1;
                    // Looks for the keys code, name and length at positions 1, 3 or 5 in any
                    // order. The value is the next token; a key without one is skipped.
                    if (items.Count > 2 && string.Compare(items[1], "code", true) == 0)
                    {
                        codePos = 2;
                    }
                    else if (items.Count > 4 && string.Compare(items[3], "code", true) == 0)
                    {
                        codePos = 4;
                    }
                    else if (items.Count > 6 && string.Compare(items[5], "code", true) == 0)
                    {
                        codePos = 6;
                    }
                    if (codePos > 0)
                    {
                        // The code value is written without quotes, so it must be valid C# for
                        // TypeCode. The name and length below are written as string literals.
                        WriteToScript("   pField.TypeCode = {0};", items[codePos]);
                    }

                    if (items.Count > 2 && string.Compare(items[1], "name", true) == 0)
                    {
                        namePos = 2;
                    }
                    else if (items.Count > 4 && string.Compare(items[3], "name", true) == 0)
                    {
                        namePos = 4;
                    }
                    else if (items.Count > 6 && string.Compare(items[5], "name", true) == 0)
                    {
                        namePos = 6;
                    }
                    if (namePos > 0)
                    {
                        WriteToScript("   pField.type = \"{0}\";", items[namePos]);
                    }

                    if (items.Count > 2 && string.Compare(items[1], "length", true) == 0)
                    {
                        lengthPos = 2;
                    }
                    else if (items.Count > 4 && string.Compare(items[3], "length", true) == 0)
                    {
                        lengthPos = 4;
                    }
                    else if (items.Count > 6 && string.Compare(items[5], "length", true) == 0)
                    {
                        lengthPos = 6;
                    }
                    if (lengthPos > 0)
                    {
                        WriteToScript("   pField.length = \"{0}\";", items[lengthPos]);
                    }
                    break;


                case "pattern":
                    if (curState != STATE.ONE_FIELD)
                    {
                        WrongState(cmd, line);
                        break;
                    }
                    if (items.Count != 2)
                    {
                        WriteError("3003", "Wrong 'Pattern' command for 'Field' [{0}].", line);
                        break;
                    }
                    // The pattern goes into a verbatim string literal, so backslashes in it reach
                    // the runtime unchanged.
                    WriteToScript("   pField.pattern = @\"{0}\";", items[1]);
                    break;


                // The section is checked before the token count, so a connection key outside the
                // connection section is always reported as out of context.
                case "type": case "dsn": case "password": case "user": case "owner": case "database":
                    if (curState != STATE.CONNECTION)
                    {
                        WrongState(cmd, line);
                        break;
                    }
                    // Each connection property needs exactly one value after the keyword.
                    if (items.Count != 2)
                    {
                        WriteError("3004", "Connection property without value '{0}' [{1}].", cmd, line);
                        break;
                    }
                    WriteConnectionProperty(cmd, items[1]);
                    break;

                case "project":
                    curState = STATE.PROJECT;
                    break;


                case "noexec": case "tofile": case "totxtfile": case "toxmlfile": 
                case "truncatesql": case "stmtdelimiter": case "txtdelimiter": 
                case "txtheader": case "txtquotealways": case "note": case "author":
                    // Any of these project properties returns the parser to the project section.
                    // Rule, field or connection commands after it are then out of context until a
                    // new section keyword.
                    curState = STATE.PROJECT;
                    if (items.Count == 2)
                    {
                        WriteProjectProperty(cmd, items[1]);
                    }
                    else
                    {
                        WriteError("3005", "Project property without value '{0}' [{1}].", cmd, line);
                    }
                    break;

                case "sqlbefore": case "sqlafter":

                    // The same keyword writes to the project or to the current rule, depending on
                    // curState.
                    if (curState == STATE.PROJECT)
                    {
                        // Here any tokens after the first value are ignored, unlike the project
                        // properties above, which need exactly two tokens.
                        if (items.Count < 2) WriteError("3005", "Project property without value '{0}' [{1}].", cmd, line);
                        else WriteProjectProperty(cmd, items[1]);
                    }
                    else if (curState == STATE.RULE)
                    {
                        if (items.Count < 2) WriteError("3007", "Rule property without value '{0}' [{1}].", cmd, line);
                        else WriteRuleProperty(cmd, items[1]);
                    }
                    else
                    {
                        WrongState(cmd, line);
                    }
                    break;


                // Row-count settings apply to the current rule only. Each variant sets rc_mode
                // plus its own members, so with several rowcount lines the emitted statements run
                // in order and the last mode set wins.
                case "rowcount":
                    if (curState != STATE.RULE)
                    {
                        WrongState(cmd, line);
                    }
                    else
                    {
                        if (items.Count < 2)
                        {
                            WriteError("3005", "Wrong 'rowcount' command [{0}].", line);
                        }
                        else
                        {
                            // The variant word is lowercased, so "Records" and "records" both
                            // match.
                            switch (items[1].ToLower())
                            {
                                case "records":
                                    if (items.Count != 3)
                                    {
                                        WriteError("3006", "Wrong 'rowcount:records' command [{0}].", line);
                                        break;
                                    }
                                    int v = 0;
                                    // The value must parse as an int above zero, but the original
                                    // text, not the parsed number, is written into the code. For
                                    // example, "rowcount records 100" emits pRule.Records = 100
                                    // with the default mode.
                                    if (int.TryParse(items[2], out v) && v > 0)
                                    {
                                        WriteToScript("   pRule.Records = {0};", items[2]);
                                        WriteToScript("   pRule.rc_mode = ONE_RULE.ROW_COUNT_MODE.RCN_DEFAULT;");
                                    }
                                    else
                                    {
                                        WriteError("3030", "The rowcount:records property is not positive integer [{0}].", items[2]);
                                    }
                                    break;

                                case "random":
                                    if (items.Count != 3)
                                    {
                                        WriteError("3016", "Wrong 'rowcount:random' command [{0}].", line);
                                        break;
                                    }
                                    // The range has the form "from:to", so "5:20" splits into 5
                                    // and 20. Only the number of parts and that each part parses
                                    // as an int are checked.
                                    string[] range = items[2].Split(':');
                                    if (range.Length != 2 || !int.TryParse(range[0], out _) || !int.TryParse(range[1], out _))
                                    {
                                        WriteError("3018", "Wrong 'rowcount:random' range '{0}' provided.", items[2]);
                                        break;
                                    }
                                    WriteToScript("   pRule.RecordsFrom = {0};", range[0]);
                                    WriteToScript("   pRule.RecordsTo = {0};", range[1]);
                                    WriteToScript("   pRule.rc_mode = ONE_RULE.ROW_COUNT_MODE.RCN_RANDOM;");
                                    break;

                                case "table":
                                    // Expects "rowcount table T column C", with the table at
                                    // position 2 and the column at position 4.
                                    if (items.Count != 5 || items[3].ToLower() != "column")
                                    {
                                        WriteError("3014", "Wrong 'rowcount:table' command [{0}].", line);
                                        break;
                                    }
                                    WriteToScript("   pRule.rc_mode = ONE_RULE.ROW_COUNT_MODE.RCN_TABLE;");
                                    WriteToScript("   pRule.sCountTable = @\"{0}\";",items[2]);
                                    WriteToScript("   pRule.sCountColumn = @\"{0}\";",items[4]);
                                    break;

                                case "sql":
                                    if (items.Count != 3)
                                    {
                                        WriteError("3015", "Wrong 'rowcount:sql' command [{0}].", line);
                                        break;
                                    }
                                    WriteToScript("   pRule.rc_mode = ONE_RULE.ROW_COUNT_MODE.RCN_SQL;");
                                    WriteToScript("   pRule.sCountSQL = @\"{0}\";", items[2]);
                                    break;

                                case "driven":
                                    // Expects seven tokens, "rowcount driven T column C random
                                    // a:b", with the table at 2, the column at 4 and the range at
                                    // 6.
                                    if (items.Count != 7 || items[3].ToLower() != "column" || items[5].ToLower() != "random")
                                    {
                                        WriteError("3017", "Wrong 'rowcount:driven' command [{0}].", line);
                                        break;
                                    }
                                    string[] drivenRange = items[6].Split(':');
                                    if (drivenRange.Length != 2 || !int.TryParse(drivenRange[0], out _) || !int.TryParse(drivenRange[1], out _))
                                    {
                                        WriteError("3019", "Wrong 'rowcount:driven' range '{0}' provided.", items[6]);
                                        break;
                                    }
                                    WriteToScript("   pRule.rc_mode = ONE_RULE.ROW_COUNT_MODE.RCN_DRIVEN;");
                                    WriteToScript("   pRule.sCountTable = @\"{0}\";", items[2]);
                                    WriteToScript("   pRule.sCountColumn = @\"{0}\";", items[4]);
                                    WriteToScript("   pRule.RecordsFrom = {0};", drivenRange[0]);
                                    WriteToScript("   pRule.RecordsTo = {0};", drivenRange[1]);
                                    break;

                                default:
                                    WriteError("3005", "Wrong 'rowcount' command [{0}].", line);
                                    break;
                            }
                        }
                    }
                    break;

                case "ruletofile": case "ruletotxtfile": case "ruletoxmlfile": case "insmode": case "transactionsize": case "objectsn":
                    // These settings are only for data, file and clear rules. Inside table or
                    // object rules, or outside a rule, they are reported as out of context.
                    if ((curState != STATE.RULE) || curRule == RULE_TYPE.TABLES || curRule == RULE_TYPE.OBJECTS)
                    {
                        WrongState(cmd, line);
                    }
                    else if (items.Count != 2)
                    {
                        WriteError("3007", "Rule property without value '{0}' [{1}].", cmd, line);
                    }
                    else
                    {
                        WriteRuleProperty(cmd, items[1]);
                    }
                    break;


                case "table":
                    if (curState != STATE.RULE)
                    {
                        WrongState(cmd, line);
                        break;
                    }
                    // Expects "table key X" and takes the name from the third token; the second
                    // token is not checked.
                    if (items.Count != 3)
                    {
                        WriteError("3008", "Incorrect 'Table' command [{0}].", line);
                        break;
                    }
                    switch (curRule)
                    {
                        case RULE_TYPE.CLEAR:
                            // Each table line of a clear rule adds one more table to clear, so a
                            // clear rule can list several.
                            WriteToScript("   pRule.clTabs.Add(\"{0}\");", items[2]);
                            break;
                        case RULE_TYPE.DATA:
                        case RULE_TYPE.FILE:
                            // For data and file rules the table name is kept and emitted only in
                            // CompleteRule, which then clears it for the next rule.
                            curTable = items[2];
                            break;
                    }
                    break;


                case "object":

                    // Valid only inside an object rule, with five tokens: "object type T text X"
                    // or "object text X type T".
                    if (curState != STATE.RULE || curRule != RULE_TYPE.OBJECTS)
                    {
                        WrongState(cmd, line);
                        break;
                    }
                    if( items.Count != 5 )
                    {
                        WriteError("3025", "Incorrect or incomplete 'Object' command: [{0}].", line);
                        break;
                    }
                    if (string.Compare(items[1], "type", true) == 0)
                    {
                        // OType is written without quotes as a C# expression, while OText goes
                        // into a verbatim string literal.
                        WriteToScript("   pRule.OType={0};", items[2]);

                        if (string.Compare(items[3], "text", true) == 0)
                        {
                            WriteToScript("   pRule.OText=@\"{0}\";", items[4]);
                        }
                        else
                        {
                            WriteError("3028", "'Object' command without 'Text' property: [{0}].", line);
                        }
                    }
                    else if (string.Compare(items[1], "text", true) == 0)
                    {
                        WriteToScript("   pRule.OText=@\"{0}\";", items[2]);

                        if (string.Compare(items[3], "type", true) == 0)
                        {
                            WriteToScript("   pRule.OType={0};", items[4]);
                        }
                        else
                        {
                            WriteError("3029", "'Object' command without 'Type' property: [{0}].", line);
                        }
                    }
                    break;


                // DoOneLine turns a leading '#' into its own "#" token. "//" matches only when it
                // stands alone as the first token, followed by a separator.
                case "#": case "//":
                    // intentionally left blank for comment lines
                    break;


                default:
                    // Any other first token is reported together with the whole line, and nothing
                    // is written to the script.
                    WriteError("3009", "Unrecognized command '{0}' [{1}].", cmd, line);
                    break;
            }
        }


        // # WriteConnectionProperty()

        private void WriteConnectionProperty(string prop, string value)
        {
            // CompileLine routes only the six connection keys here. The "type" key ignores its
            // value and always sets ODBC; the other keys copy their value into verbatim string
            // literals of proj.db.cinfo.
            switch (prop)
            {
                case "type":
                    WriteToScript ("   proj.db.cinfo.dbType = ConnInfo.DBType.ODBC;");
                    break;
                case "dsn":
                    WriteToScript("   proj.db.cinfo.sServer = @\"{0}\";", value);
                    break;
                case "user":
                    WriteToScript("   proj.db.cinfo.sUser = @\"{0}\";", value);
                    break;
                case "owner":
                    WriteToScript("   proj.db.cinfo.sOwner = @\"{0}\";", value);
                    break;
                case "password":
                    WriteToScript("   proj.db.cinfo.sPassword = @\"{0}\";", value);
                    break;
                case "database":
                    WriteToScript("   proj.db.cinfo.sDatabase = @\"{0}\";", value);
                    break;
                default:
                    WriteError("3013", "Connection property '{0}' is not recognized.", prop);
                    break;
            }
        }


        // # WriteProjectProperty()

        private void WriteProjectProperty(string prop, string value)
        {
            // Boolean properties are true only for the exact value "1": "noexec 1" emits true,
            // while "noexec true" or "noexec yes" emits false. Text values go into verbatim
            // literals, so paths and SQL keep their backslashes.
            switch (prop)
            {
                case "sqlbefore":
                    WriteToScript("   proj.sqlBefore = @\"{0}\";", value);
                    break;
                case "sqlafter":
                    WriteToScript("   proj.sqlAfter = @\"{0}\";", value);
                    break;
                case "noexec":
                    WriteToScript("   proj.NoExec = {0};", value == "1" ? "true" : "false");
                    break;
                case "tofile":
                    WriteToScript("   proj.SQLFile = @\"{0}\";", value);
                    break;
                case "totxtfile":
                    WriteToScript("   proj.TXTFile = @\"{0}\";", value);
                    break;
                case "toxmlfile":
                    WriteToScript("   proj.XMLFile = @\"{0}\";", value);
                    break;
                case "truncatesql":
                    WriteToScript("   proj.TruncateSQL = {0};", value == "1" ? "true" : "false");
                    break;
                case "stmtdelimiter":
                    WriteToScript("   proj.StmtDelimiter = @\"{0}\";", value);
                    break;
                case "txtdelimiter":
                    WriteToScript("   proj.TxtDelimiter = @\"{0}\";", value);
                    break;
                case "txtheader":
                    WriteToScript("   proj.TxtOutColumnNames = {0};", value == "1" ? "true" : "false");
                    break;
                case "txtquotealways":
                    WriteToScript("   proj.TxtQuoteAlways = {0};", value == "1" ? "true" : "false" );
                    break;
                case "note":
                    WriteToScript("   proj.Description = @\"{0}\";", value);
                    break;
                case "author":
                    WriteToScript("   proj.Author = @\"{0}\";", value);
                    break;
                default:
                    WriteError("3012", "Project property '{0}' is not recognized.", prop);
                    break;
            }
        }

        // # WriteRuleProperty ()


        private void WriteRuleProperty(string prop, string value)
        {
            // val holds the parsed number only for the checks below; the original text of value is
            // what gets emitted.
            int val = 0;

            switch (prop)
            {
                case "sqlbefore":
                    WriteToScript("   pRule.sqlBefore = @\"{0}\";", value);
                    break;
                case "sqlafter":
                    WriteToScript("   pRule.sqlAfter = @\"{0}\";", value);
                    break;
                case "ruletofile":
                    WriteToScript("   pRule.sOutFileSQL = @\"{0}\";", value);
                    break;
                case "ruletotxtfile":
                    WriteToScript("   pRule.sOutFileTXT = @\"{0}\";", value);
                    break;
                case "ruletoxmlfile":
                    WriteToScript("   pRule.sOutFileXML = @\"{0}\";", value );
                    break;
                case "insmode":
                    // InsMode is written into a regular string literal, unlike the verbatim
                    // literals of the other rule properties, so backslash sequences in it are read
                    // as C# escapes.
                    WriteToScript("   pRule.InsMode = \"{0}\";", value);
                    break;
                case "transactionsize":
                    // A transaction size must be an int above zero. Values such as "0", "-5" or
                    // "abc" raise error 3026 and emit nothing.
                    if( int.TryParse(value,out val) && val>0 )
                    {
                        WriteToScript("   pRule.PerTrans = {0};", value);
                    }
                    else
                    {
                        WriteError("3026", "Transaction size is not positive integer value.",value);
                    }
                    break;
                case "objectsn":
                    if (int.TryParse(value, out val) && val > 0)
                    {
                        WriteToScript("   pRule.nTables = {0};", value);
                    }
                    else
                    {
                        WriteError("3027", "'ObjectsN' counter is not positive integer value.", value);
                    }
                    break;
                default:
                    WriteError("3011", "Rule property '{0}' is not recognized.", prop);
                    break;
            }
        }


        // # CompleteRule 

        private void CompleteRule()
        {
            // Emits the closing statements of the current rule: its Type string, the held table
            // name for data and file rules, and the add to proj.tabs. File rules are emitted with
            // Type "data", the same as data rules.
            switch (curRule)
            {
                case RULE_TYPE.TABLES:
                    WriteToScript("   pRule.Type = \"table\";");
                    break;
                case RULE_TYPE.OBJECTS:
                    WriteToScript("   pRule.Type = \"object\";");
                    break;
                case RULE_TYPE.CLEAR:
                    WriteToScript("   pRule.Type = \"clear\";");
                    break;
                case RULE_TYPE.DATA:
                case RULE_TYPE.FILE:
                    WriteToScript("   pRule.Type = \"data\";");
                    if (!string.IsNullOrEmpty(curTable))
                    {
                        WriteToScript("   pRule.tabName = \"{0}\";", curTable);    
                    }
                    break;
            }
            WriteToScript("   proj.tabs.Add(pRule);");
            // Resetting both fields keeps End from adding the rule a second time and keeps the
            // next rule from inheriting this rule's table name.
            ruleOpen = false;
            curTable = null;
        }


        // # WrongState()

        private void WrongState(string cmd, string line)
        {
            // The message names the section by the enum's text. For example, "pattern x" inside a
            // rule gives "Command 'pattern' is not suitable for this context 'RULE' [pattern x].".
            WriteError("3010", "Command '{0}' is not suitable for this context '{1}' [{2}].", cmd, curState.ToString(),line);
        }


        // # DoOneLine()

        public void DoOneLine(string line)
        {
            // Splits a line into tokens on spaces, tabs and '=' outside quotes, and a run of
            // separators counts once. Quoted text becomes one token with its separators and any
            // '#' kept, joined to any unquoted text right before it. For example, Name = "my
            // table" gives ["Name","my table"], and a"b c" gives ["ab c"].
            line = line.Trim(seps);              // whitespaces removed from both ends
            List<string> items = new List<string>();
            StringBuilder item = new StringBuilder();
            bool seenws = false;
            bool inquote = false;

            foreach(char ch in line)
            {
                // seenws makes a run such as " = " close the current token only once. A token is
                // added only when it has text.
                if((ch==' '||ch=='\t'||ch=='=') && !inquote)
                {
                    if(!seenws)
                    {
                        if (item.Length > 0)
                        {
                            items.Add(item.ToString());
                        }
                        item.Length = 0;
                        seenws = true;
                    }
                }
                else if( ch=='"' )
                {
                    if (!inquote)
                    {
                        inquote = true;
                    }
                    else
                    {
                        // The closing quote adds the token even when it is empty, so "" yields an
                        // empty value token rather than none.
                        items.Add(item.ToString());
                        item.Length = 0;
                        inquote = false;
                    }
                }
                else if (ch=='#' && !inquote)
                {
                    // A '#' at the start makes the line a comment; after a command it starts an
                    // inline comment, and the rest of the line is dropped.
                    if (items.Count == 0 && item.Length == 0) items.Add("#");
                    break;
                }
                else
                {
                    item.Append(ch);
                    seenws = false;
                }
            }
            // Text after the last separator, or after an unclosed quote, becomes the final token.
            if (item.Length > 0)
                items.Add(item.ToString());
            // CompileLine also gets the trimmed line, which it quotes in its error messages.
            CompileLine(items, line);
            CurLine++;
        }


        // # End ()

        public void End()
        {
            // A rule still open at the end of the script is completed here, so it is added to
            // proj.tabs before the project runs.
            if (ruleOpen)
            {
                CompleteRule();
            }

            // The generated Main builds the connection string and connects. On success it prepares
            // and runs the generator with ShowGUI as its progress callback, then disconnects; on
            // failure it reports the connection error through ShowGUI.
            WriteToScript("   proj.db.cinfo.MakeConString();");
            WriteToScript("   if(proj.db.Connect(proj.db.cinfo))");
            WriteToScript("   {");
            WriteToScript("      DGenerator gen = new DGenerator();");
            WriteToScript("      gen.PrepareRun(proj, proj.tabs, ShowGUI);");
            WriteToScript("      gen.DoRun();");
            WriteToScript("      proj.db.Disconnect();");
            WriteToScript("   }");
            WriteToScript("   else ShowGUI(String.Format(\"Connection error: {0}\",proj.db.lastEx.Message),0);");

            if (StdoutFile.Length > 0)
            {
                WriteToScript("   if(fsOut!=null) fsOut.Close();");
            }

            WriteToScript(" }"); // Main
            WriteToScript("}"); // DGLScriptExecutor class
            // The file must be closed before the compiler reads it below.
            scrOut.Close();
            scrOut = null;

            // copy runtimes to the newly created EXE, unless it is made in the compiler's own
            // folder, where they already are
            AssemblyInfo ainfo = new AssemblyInfo(Assembly.GetEntryAssembly());
            // The output folder is compared as a full path with the entry assembly's folder. An
            // OutputFile of "out\gen.exe" therefore gets the copies even when the current
            // directory is the compiler's folder, because its full folder ends in "out".
            if (CopyDLL && Path.GetDirectoryName(Path.GetFullPath(OutputFile)) != ainfo.DirectoryPath)
            {
                try
                {
                    // target is the folder part of OutputFile as given. For a bare file name it is
                    // empty, and the files are copied into the current directory.
                    string target = Path.GetDirectoryName(OutputFile);
                    string targetFN = Path.Combine(target, "GenTmpl.dll");
                    string sourceFN = Path.Combine(ainfo.DirectoryPath, "GenTmpl.dll");
                    // Existing files in the target are overwritten. All copies share one try
                    // block, so the first failure skips the files after it, while compilation
                    // still goes on.
                    File.Copy(sourceFN, targetFN, true);

                    targetFN = Path.Combine(target, "dgl_runtime.dll");
                    sourceFN = Path.Combine(ainfo.DirectoryPath, "dgl_runtime.dll");
                    File.Copy(sourceFN, targetFN, true);

                    targetFN = Path.Combine(target, "libaccess.dll");
                    sourceFN = Path.Combine(ainfo.DirectoryPath, "libaccess.dll");
                    File.Copy(sourceFN, targetFN, true);

                    targetFN = Path.Combine(target, "common3base.dll");
                    sourceFN = Path.Combine(ainfo.DirectoryPath, "common3base.dll");
                    File.Copy(sourceFN, targetFN, true);

                    targetFN = Path.Combine(target, "library.mdb");
                    sourceFN = Path.Combine(ainfo.DirectoryPath, "library.mdb");
                    File.Copy(sourceFN, targetFN, true);
                }
                catch (Exception ex)
                {
                    WriteError("2004", "Could not copy supplemental objects to target directory: '{0}'", ex.Message);
                }
            }

            // Compile the intermediate C# code to EXE
            CSharpCodeProvider provider = new CSharpCodeProvider();
            CompilerParameters cp = new CompilerParameters();
            // GenerateExecutable makes the provider write an EXE to OutputFile, using the static
            // Main of the generated class as its entry point.
            cp.GenerateExecutable = true;
            cp.OutputAssembly = OutputFile;

            // The references are the runtime DLLs in the compiler's own folder, whatever the
            // working directory. /platform:x86 forces a 32-bit process.
            cp.CompilerOptions = string.Format("/r:\"{0}\" /r:\"{1}\" /platform:x86", Path.Combine(ainfo.DirectoryPath, "dgl_runtime.dll"), Path.Combine(ainfo.DirectoryPath, "GenTmpl.dll"));

            // Compiles the file named by CsFile, which still exists here because a temporary one
            // is deleted only afterwards.
            CompilerResults cr = provider.CompileAssemblyFromFile(cp, CsFile);

            string errmsg = "";
            // Only real errors are reported; warnings are left out.
            if (cr.Errors.HasErrors)
            {
                foreach (CompilerError err in cr.Errors)
                {
                    // All error messages are joined, one per line, into a single 4000 error. End
                    // reports it but returns no result to the caller.
                    if (!err.IsWarning) errmsg += err.ToString()+"\n";
                }
                WriteError("4000", "C# compiler error '{0}'.",errmsg);
            }

            // Only a C# file named by Start itself is removed; a CsFile given by the caller is
            // kept.
            if (TempCs)
            {
                File.Delete(CsFile);
            }

            // Closes the shared static log opened by AssignLogFile.
            if (fsOut != null)
            {
                fsOut.Close();
            }
        }
    }
}
