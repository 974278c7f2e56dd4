/*
 * Launches a versioned helper executable for a set of scripts, after checking the command line, an
 * optional user-variable XML file and command-line symbol definitions. Problems are recorded in
 * the shared ErrorRecordStore singleton rather than thrown. Main checks the store's error count at
 * fixed points and ends with a failure exit code as soon as any error exists. Each script is
 * scanned for a header comment that declares an API major.minor version, and all scripts must
 * declare the same major version. That major version selects an executable in an API-specific
 * subfolder. The executable is started with the serialized command line, and its output is relayed
 * to this console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Vector.DaVinci.Framework.Common;
using Vector.DaVinci.Workflow.ErrorHandling;


namespace Vector.DaVinci.Vase
{
    internal class Program : MainProgramFramework
    {
        /// <summary>
        /// Nonzero, so when LaunchApiSpecificApplication returns it because the target path could
        /// not be built, Main treats the run as failed.
        /// </summary>
        private const int ErrorExitCode = 1;

        /// <summary>
        /// Taken from the assembly title attribute, or an empty string when the attribute is
        /// absent. It is passed to the framework at start-up and printed in the usage line of the
        /// help banner.
        /// </summary>
        private static string ProductName
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (0 == attributes.Length) return "";
                AssemblyTitleAttribute titleAttribute = attributes[0] as AssemblyTitleAttribute;
                return null != titleAttribute ? titleAttribute.Title : "";
            }
        }


        /// <summary>
        /// Uses the file-version attribute, not the assembly version, and falls back to an empty
        /// string when that attribute is missing.
        /// </summary>
        private static string ProductVersion
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                if (0 == attributes.Length) return "";
                AssemblyFileVersionAttribute versionAttribute = attributes[0] as AssemblyFileVersionAttribute;
                return null != versionAttribute ? versionAttribute.Version : "";
            }
        }


        /// <summary>
        /// Returns the exit code produced by ExitProgram or ExitProgramWithoutSuccess. It runs
        /// these stages in order: parse, optional help, user-variable file, symbol definitions, an
        /// error check, the script scan, a second error check, then the launch.
        /// </summary>
        private static int Main(string[] args)
        {
            // Start the error record store
            MainProgramFramework.Start(ProductName, ProductVersion);
            MainProgramFramework.ErrorHandling = ErrorRecordStore.Instance;

            // Created before any parsing, so its empty UserVariables dictionary is available to
            // the duplicate check below even when no user-variable file is given.
            var userVariableXmlReader = new UserVariableXmlReader();       
            

            // Parse the command line
            var cmdLineParser = new VaseCmdLineParser(args);
            // Collects the name/value pairs from the define options, so a name given twice on the
            // command line can be detected.
            var inputVariableDefinitions = new Dictionary<string, string>();


            try
            {
                // ReportProblem is the callback for parse problems; it turns each one into an
                // error record that the first error check below will see.
                cmdLineParser.Parse(ReportProblem);


                if (cmdLineParser.VerboseDefined)
                {
                    MainProgramFramework.OutputStartTime();

                }
            }
            catch (Exception)
            {
                // A parse that throws ends the run with a failure code after showing usage;
                // verbose output is not requested because the verbose flag may not have been
                // parsed.
                ShowHelpBanner();
                return ExitProgramWithoutSuccess(false);
            }

            // Help ends the run successfully before any file is read or any script is scanned.
            if (cmdLineParser.HelpDefined)
            {
                ShowHelpBanner();
                return ExitProgram(cmdLineParser.VerboseDefined);
            }

            cmdLineParser.Check();

            // The file must be read before the symbol definitions are evaluated, because their
            // duplicate check looks up names already loaded from it.
            if (cmdLineParser.UserVarFileDefined)
            {
                userVariableXmlReader.Read(cmdLineParser.UserVarFile);
            }

            EvaluateCommandLineSymbolDefinitions(cmdLineParser, userVariableXmlReader, inputVariableDefinitions);

            // First error check, covering parse problems, user-variable file problems and bad
            // symbol definitions; no script is opened if any exist.
            if (ErrorRecordStore.Instance.NumberOfErrors > 0)
            {
                return ExitProgramWithoutSuccess(cmdLineParser.VerboseDefined);
            }

            // Null means no script has set a version yet; the first script's token, even an empty
            // one, becomes the reference for all later scripts.
            string majorApiVersion = null;


            // Blank entries in the script list are skipped and do not take part in the version
            // comparison.
            foreach (string script in cmdLineParser.ScriptFiles())
            {
                if (string.IsNullOrEmpty(script)) continue;

                try
                {
                    // Path problems thrown here (bad characters, unsupported format, an overlong
                    // path, missing permission) go to the outer handlers. PathTooLongException is
                    // caught before the general IOException handler, so it gets its own error id.
                    string fullScriptPath = Path.GetFullPath(script);

                    try
                    {
                        // Missing folders, missing files and denied access on opening are mapped
                        // by the inner handlers; other I/O failures fall through to the outer
                        // IOException handler.
                        using (FileStream fs = File.OpenRead(fullScriptPath))
                        {
                            using (var fileReader = new StreamReader(fs))
                            {

                                try
                                {
                                    //search for API-token
                                    string currentToken = string.Empty;
                                    // Reads one line before testing EndOfStream. For an empty
                                    // file, ReadLine yields null, nothing matches, and the loop
                                    // ends with an empty token.
                                    do
                                    {
                                        string line = fileReader.ReadLine();
                                        if (!string.IsNullOrEmpty(line))
                                        {
                                            // Lines are trimmed, so an indented marker comment is
                                            // still found and the full-match check in
                                            // AnalyzeApiToken sees no surrounding whitespace.
                                            line = line.Trim();
                                            //token found
                                            if (line.StartsWith("#") && Regex.Match(line, @"#\s*%\s*VASE").Success )
                                            {
                                                // A well-formed marker ends the scan. A malformed
                                                // one has already recorded an error, and the
                                                // continue jumps to the end-of-stream test, so later
                                                // lines are still searched.
                                                if (AnalyzeApiToken(line, out currentToken))
                                                {
                                                    break;
                                                }
                                                continue;
                                            }
                                        }
                                    } while (!fileReader.EndOfStream);

                                    // A script without a token yields an empty token, which
                                    // another script's token then has to match.
                                    if (majorApiVersion == null)
                                    {
                                        //never touched
                                        majorApiVersion = currentToken;
                                    }
                                    else if (currentToken != majorApiVersion)
                                    {
                                        //inconsistent API definitions in different script files
                                        ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.InvalidArgument, null, script, currentToken, majorApiVersion));
                                    }
                                }
                                catch (OutOfMemoryException outOfMemoryException)
                                {
                                    // Can be raised by ReadLine on an extremely long line; it is
                                    // recorded for this script and the loop moves to the next
                                    // script.
                                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.ScriptOutOfMemory, null, outOfMemoryException.Message));
                                }
                                catch (IOException ioException)
                                {
                                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.ScriptReadError, null, ioException.Message));
                                }
                            }
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // The error names the full path rather than the path as given, so the
                        // message shows the location that was actually tried.
                        ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.FileIO, null, fullScriptPath));
                    }
                    catch (UnauthorizedAccessException)
                    {
                        ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.FileAccess, null, fullScriptPath));
                    }
                    catch (FileNotFoundException)
                    {
                        ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.FileNotFound, null, fullScriptPath));
                    }
                }
                catch (ArgumentException argumentException)
                {
                    // Errors from path resolution carry the exception message, while the later
                    // handlers report the script name as given.
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.InvalidFileName, null, argumentException.Message));
                }
                catch (System.Security.SecurityException securityException)
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.FilePermission, null, securityException.Message));
                }
                catch (NotSupportedException)
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.NotSupportedFile, null, script));
                }
                catch (PathTooLongException)
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.PathTooLong, null, script));
                }
                catch (IOException ioException)
                {
                    // Catches I/O failures on opening that the inner handlers do not map, and also
                    // those not handled inside the reading block.
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.ScriptReadError, null, ioException.Message));
                }
            }

            // Second error check. Any malformed marker, version mismatch or unreadable script
            // stops the run before anything is launched.
            if (ErrorRecordStore.Instance.NumberOfErrors > 0)
            {
                return ExitProgramWithoutSuccess(cmdLineParser.VerboseDefined);
            }

            // majorApiVersion stays null when no non-blank script was listed, and
            // ExecuteSecondaryExecutable treats that like version 1.
            int execResult = ExecuteSecondaryExecutable(majorApiVersion, cmdLineParser);
            
            // Success needs both an empty error store and a zero child exit code. A launch failure
            // that only recorded an error still fails, even though its returned code is 0.
            return ((ErrorRecordStore.Instance.NumberOfErrors <= 0) && (execResult == 0))
                ? ExitProgram(cmdLineParser.VerboseDefined)
                : ExitProgramWithoutSuccess(cmdLineParser.VerboseDefined);
        }




        /// <summary>
        /// Maps the declared major version to a launch. Null, empty or "1" launch API 1, and "2"
        /// launches API 2. Any other value records an unsupported-version error and returns -42,
        /// which Main treats as failure. The comparison is on strings, so a declared "02" is not
        /// treated as "2" and is reported as unsupported.
        /// </summary>
        private static int ExecuteSecondaryExecutable(string majorVersion, VaseCmdLineParser cmdLineParser)
        {
            if (string.IsNullOrEmpty(majorVersion) || "1" == majorVersion)
            {
                return LaunchApiSpecificApplication("1", cmdLineParser);
            }



            if ("2" == majorVersion)
            {
                return LaunchApiSpecificApplication(majorVersion, cmdLineParser);
            }


            // majorVersion is passed as the argument of the error record, so the message names the
            // unsupported version.
            ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.ApiVersionMissingSupport, null, majorVersion)); 
            return -42;
        }


        /// <summary>
        /// Builds the path of the helper executable from this assembly's folder and the API
        /// version. The version is used twice, as a subfolder name and as a suffix in the
        /// executable name, so version "2" under C:\tools resolves to C:\tools\API2\ with an
        /// executable whose name ends in API2.exe. It then runs that executable with the serialized
        /// command line and returns its exit code.
        /// </summary>
        private static int LaunchApiSpecificApplication(string apiVersion, VaseCmdLineParser cmdLineParser)
        {
            string programPath;

            try
            {
                // Any failure to find this assembly's folder is recorded and ends the launch with
                // ErrorExitCode, before any process is created.
                programPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch (Exception exception)
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.ProgramPathError, null, exception.Message));
                return ErrorExitCode;
            }

            string appName;

            try
            {
                // {1} is the program folder and {0} the version; GetFullPath normalizes the
                // combined path and may throw for an invalid one.
                appName = Path.GetFullPath(string.Format("{1}\\API{0}\\Vector.DaVinci.Vase.API{0}.exe", apiVersion, programPath));
            }
            catch (System.Security.SecurityException securityException)
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.ApplicationPathSecurity, null, securityException.Message));    
                return ErrorExitCode;
            }
            catch (Exception exception)
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.ApplicationPathError, null, exception.Message));
                return ErrorExitCode;
            }

            
            // Prepare the process to run. Specifying the file to start and the desired command-line arguments.
            // Set UseShellExecute to false for redirection.
            // Redirect standard outputs to call the event handlers.
            var p = new Process
            {
                StartInfo =
                {
                    RedirectStandardError = true, 
                    RedirectStandardOutput = true, 
                    UseShellExecute = false, 
                    FileName = appName, 
                    Arguments = cmdLineParser.Serialize()
                }
            };


            // Stays 0 if starting the process throws; Main still fails in that case because the
            // catch records an error.
            var exitCode = 0;
            // Start-up the process
            try
            {
                // Set our event handler to asynchronously read the std output of the runnable.
                p.OutputDataReceived += OutputHandler;
                // Both handlers are attached before Start, so no line written by the child is
                // missed.
                p.ErrorDataReceived += ErrorHandler;

                p.Start();
                // Start the asynchronous read of the std output stream.
                p.BeginOutputReadLine();
                // Asynchronous reads can only begin after Start; reading both streams this way
                // keeps a full pipe buffer from blocking the child.
                p.BeginErrorReadLine();
                // The parameterless overload also waits until the redirected streams reach end of
                // file, so all relayed lines are written before the exit code is read.
                p.WaitForExit();
                
                // Store exit code
                exitCode = p.ExitCode;
                
                // close the process to release all allocated resources    
                p.Close();
            }
            catch (Exception exception)    
            {
                // Covers a missing or unstartable executable as well as wait failures; the message
                // is recorded and the exit code keeps its current value.
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.ProcessingError, null, exception.Message));
            }
            return exitCode;
        }

		
        /// <summary>
        /// Runs on a background thread for each line of the child's standard output. Null data
        /// marks end of stream, and empty lines are skipped too, so blank lines from the child are
        /// not relayed.
        /// </summary>
        private static void OutputHandler(Object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (!string.IsNullOrEmpty(outLine.Data))
            {
                Console.Out.WriteLine(outLine.Data);
            }
        }


        /// <summary>
        /// Same relay as OutputHandler, but it writes to this process's standard error, so the
        /// child's error stream stays separate.
        /// </summary>
        private static void ErrorHandler(Object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (!string.IsNullOrEmpty(outLine.Data))
            {
                Console.Error.WriteLine(outLine.Data);
            }
        }






        /// <summary>
        /// Parses a marker line and returns the major version through the out parameter. It returns
        /// true only when the whole line matches the expected form. For a marker declaring 2.1,
        /// group 1 holds "2" and group 2 holds "1". Only the major part leaves this method, so
        /// scripts declaring 2.1 and 2.5 count as consistent.
        /// </summary>
        private static bool AnalyzeApiToken(string token, out string majorVersion)
        {
            majorVersion = string.Empty;
            if (string.IsNullOrEmpty(token))
            {
                // empty string is not allowed
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.ApiVersionMissing, new object[] { null }));
                return false;
            }

            // A line without a leading '#' is rejected without recording an error.
            if (!token.StartsWith("#"))
            {
                return false;                
            }

            // Allows whitespace around '%', '=' and the dot-separated numbers, and requires at
            // least one digit on each side of the dot.
            var m = Regex.Match(token, @"#\s*%\s*VASE-API\s*=\s*([0-9]+)\.([0-9]+)\s*%\s*");
            if (!m.Success)
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.InvalidApiFormat, null, token));
                return false;
            } 

            // Groups.Count includes the whole match as group 0, so the two captured numbers give a
            // count of 3.
            if (3 != m.Groups.Count)
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.InvalidApiNodeCount, null, token));
                return false;
            }


            // Ensure everything was consumed by regard to the minor digit
            if (m.Groups[0].ToString() != token)
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.InvalidApiTokenConsumption, null, token));
                return false;
            }

            // Assigned before the remaining checks, so the out value is the major digits from here
            // on even if a later check fails.
            majorVersion = m.Groups[1].ToString();
            if(string.IsNullOrEmpty(majorVersion))
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.InvalidApiMajorMissing, null, token));
                return false;
            }


            if(string.IsNullOrEmpty(m.Groups[2].ToString()))
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.InvalidApiMinorVersionMissing, null, token));
                return false;
            }

            return true;
        }










        /// <summary>
        /// Splits each define value on '#' into a name and a value. "speed#10" yields the pair
        /// speed/10. "a#b#c" or a value with no '#' is reported and skipped. "#10" and "speed#" are
        /// reported for a missing name or value but are still stored.
        /// </summary>
        private static void EvaluateCommandLineSymbolDefinitions(VaseCmdLineParser cmdLineParser, UserVariableXmlReader userVariableXmlReader, IDictionary<string, string> commandLineSymbolDefinitions)
        {
            foreach (string symbolDefinition in cmdLineParser.Define)
            {
                if (string.IsNullOrEmpty(symbolDefinition))
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.MissingCommandlineSymbolDefinition, new object[] { null }));
                    continue;
                }
            
                // Only the '#' character separates name and value, so neither part can contain it.
                string[] nameValuePair = symbolDefinition.Split(new[] { '#' });
                if (2 != nameValuePair.Length)
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.InvalidCommandlineSymbolDefinition, null, symbolDefinition));
                    continue;
                }

                if (string.IsNullOrEmpty(nameValuePair[0]))
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.CommandlineSymbolDefinitionWithoutName, null, symbolDefinition));
                }

                if (string.IsNullOrEmpty(nameValuePair[1]))
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.CommandlineSymbolDefinitionWithoutValue, null, symbolDefinition));
                }
                // A name already loaded from the user-variable file or given by an earlier -d is
                // reported here, yet the definition is still stored below.
                if (userVariableXmlReader.UserVariables.ContainsKey(nameValuePair[0]) || commandLineSymbolDefinitions.ContainsKey(nameValuePair[0]))
                {
                    // The dictionary indexer is used to store the pair, so a repeated name
                    // overwrites the earlier value rather than throwing.
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.DuplicateCommandlineSymbolDefinition, null, nameValuePair[0]));
                }

                // An empty name or value is reported but still stored.
                commandLineSymbolDefinitions[nameValuePair[0]] = nameValuePair[1];
            }
        }







        /// <summary>
        /// Passed to the parser as its problem callback; it records the file name and the exception
        /// message as a command-line parser error.
        /// </summary>
        private static void ReportProblem(string filename, Exception e)
        {
            ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.CommandLineParser, null, filename, e.Message));
        }

        /// <summary>
        /// Writes the usage text. The program name in the first line comes from ProductName and is
        /// empty when the assembly has no title attribute.
        /// </summary>
        private static void ShowHelpBanner()
        {
            MainProgramFramework.Tw.WriteLine("Usage: {0} <options>", ProductName);
            MainProgramFramework.Tw.WriteLine();
            MainProgramFramework.Tw.WriteLine("Options:");
            MainProgramFramework.Tw.WriteLine("  -a <filename>,     --arxml=<filename>      [0..*]: AUTOSAR model files to Load");
            MainProgramFramework.Tw.WriteLine("  -u <filename>,     --uservar=<filename>    [0..1]: Definition of user-defined variables");
            MainProgramFramework.Tw.WriteLine("  -s <filename>,     --searchpath=<pathame>  [0..*]: Additional user-defined search path entries");
            MainProgramFramework.Tw.WriteLine("  -p <postfix>,      --postfix=<postfix>     [0..1]: Postfix to add to the output file");
            MainProgramFramework.Tw.WriteLine("  -y <filename>,     --python=<filename>     [0..1]: Script");
            MainProgramFramework.Tw.WriteLine("  -l <int>,          --logverbosity=<int>    [0..1]: Threshold level for log output");
            MainProgramFramework.Tw.WriteLine("  -d <name>#<value>, --define=<name>#<value> [0..*]: user-defined variable with name and value");
            MainProgramFramework.Tw.WriteLine("  -h,                --help                  [0..1]: Display this help text");
            MainProgramFramework.Tw.WriteLine("  -v,                --verbose               [0..1]: Output verbose information");
        }
    }
}
