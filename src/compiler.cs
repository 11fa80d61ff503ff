using System;
using System.IO;
using System.Reflection;


namespace dgl_compiler
{
    public class compiler
    {
        static void Main (string[] args)
        {
            String sourceFile = "";
            String outputFile = "";
            String csFile = "";
            String stdoutFile = "";
            String edition = "";
            // The runtime DLL is copied by default; only an explicit -r0 turns this off.
            Boolean copyDll = true;

            // Get version
            Assembly assembly = Assembly.GetExecutingAssembly();
            Version v = assembly.GetName().Version;
            // The edition text is appended directly after the product name in the banner, so its
            // leading space separates the two.
            edition = " DEMO";
            String product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute), false)).Product;
            String copyright = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute), false)).Copyright;
            
            // About
            Console.WriteLine (String.Format ("{2}{4}. {0}.{1}.00, {3}" , v.Major, v.Minor, product, copyright, edition));

            // Proccess command line
            foreach ( String cmdline in args )
            {
                // Each argument must have at least two characters and start with '-' or '/'. For
                // example, "x" or "sfile" is reported with code 1001 and skipped, and parsing goes
                // on with the next argument.
                if ( cmdline.Length<2 || (cmdline[0]!='-' && cmdline[0]!='/') )
                {
                    DGLCompiler.WriteError("1001", "Invalid command line parameter format '{0}'", cmdline);
                    continue;
                }
                // The switch letter is the second character and is case-sensitive. Its value is
                // the rest of the argument with no separator, so "-sgame.dgl" gives the file name
                // "game.dgl".
                switch ( cmdline[1] )
                {
                    case 's' : // source
                        if ( cmdline.Length<3 ) DGLCompiler.WriteError("1002", "Invalid command line parameter 's' format: no script file provided.");
                        else 
                        {
                            sourceFile=cmdline.Substring(2);
                            // A missing source file ends the run at once, while other bad
                            // parameters are only reported and parsing continues.
                            if ( !File.Exists(sourceFile) )
                            {
                                DGLCompiler.WriteError("2000", "Script file '{0}' does not exists or inaccessible.",sourceFile);
                                return;
                            }
                        }
                        break;
                    case 'e' : // executable
                        if ( cmdline.Length<3 ) DGLCompiler.WriteError("1003", "Invalid command line parameter 'e' format: no output file name provided.");
                        else outputFile=cmdline.Substring(2);
                        break;
                    case 'c' : // csharp file name
                        if ( cmdline.Length<3 ) DGLCompiler.WriteError("1004", "Invalid command line parameter 'c' format: no C# file name provided.");
                        else csFile=cmdline.Substring(2);
                        break;
                    case 'l' : // log file name
                        if ( cmdline.Length<3 ) DGLCompiler.WriteError("1008", "Invalid command line parameter 'l' format: no log file name provided.");
                        else DGLCompiler.AssignLogFile(cmdline.Substring(2));
                        break;
                    case 'o' : // output file name
                        if ( cmdline.Length<3 ) DGLCompiler.WriteError("1009", "Invalid command line parameter 'o' format: no output file name provided.");
                        else stdoutFile=cmdline.Substring(2);
                        break;
                    case 'r' : // copy runtime
                        // The argument must be exactly three characters long. "-r1" or "-r0" sets
                        // the flag, while "-r" or "-r10" is rejected with code 1005 and the
                        // default is kept.
                        if ( cmdline.Length!=3 || (cmdline[2]!='1' && cmdline[2]!='0') )
                            DGLCompiler.WriteError("1005", "Invalid command line parameter 'r' format: -r0 or -r1 expected");
                        else copyDll = cmdline[2]=='1';
                        break;
                    // Help ends the program without compiling, and no later arguments are parsed.
                    case 'h' :
                        ShowHelp ();
                        return;
                    default:
                        DGLCompiler.WriteError("1006", "Unknown command line parameter '{0}'", cmdline);
                        break;
                }
            }
            // This counts the raw arguments after parsing. A lone valid "-sfile" still stops here,
            // even though it was accepted above.
            if ( args.Length<2 )
            {
                DGLCompiler.WriteError("1000", "Compiler expects at least two command line parameters: script file name and output file name.");
                return;
            }
            
            // Process script source
            if ( sourceFile.Length==0 || outputFile.Length==0 )
            {
                DGLCompiler.WriteError("1007", "Both source and output files must be specified.");
                return;
            }

            try
            {
                DGLCompiler c = new DGLCompiler();
                c.CopyDLL=copyDll;
                c.CsFile=csFile;
                c.OutputFile=outputFile;
                c.StdoutFile=stdoutFile;
                // Source lines are read only when Start returns true, and End runs after every
                // line has been passed to DoOneLine.
                if (c.Start())
                {
                    // scan source file
                    StreamReader f = new StreamReader(sourceFile);
                    while ( !f.EndOfStream ) c.DoOneLine(f.ReadLine());
                    f.Close();
                    c.End();
                }
            }
            catch ( IOException e )
            {
                // Any IOException raised inside the try block is reported here with the source
                // file's name, including one thrown by the compiler's own calls.
                DGLCompiler.WriteError("2001", "Error reading source script file '{0}': {1}.", sourceFile, e.Message);
            }
            catch ( Exception e )
            {
                // Other exceptions are reported with their full ToString text, which includes the
                // exception type and stack trace.
                DGLCompiler.WriteError("4001", "Unclassified script compiler error: {0}.", e.ToString());
            }
        } // Main

        /// <summary>
        /// ShowHelp only prints the switch list; Main returns right after calling it.
        /// </summary>
        private static void ShowHelp ()
        {
            Console.WriteLine("Usage :");
            Console.WriteLine("   dgl_compiler <command line parameters>");
            Console.WriteLine(" ");
            Console.WriteLine("Command line paraemeters :");
            Console.WriteLine("   -s<source script file name>");
            Console.WriteLine("   -e<output executable file name>");
            Console.WriteLine("   -c<intermediate C# file name>");
            Console.WriteLine("   -o<output file name>");
            Console.WriteLine("   -l<compiler error log file name>");
            Console.WriteLine("   -r<1|0> - copy or no runtime DLL to output");
            Console.WriteLine("   -h - this help screen");
        }
    }
}
