using System.Collections.Generic;
using System.Linq;
using Vector.DaVinci.Framework.Common;
using Vector.DaVinci.Workflow.ErrorHandling;

namespace Vector.DaVinci.Vase
{
    /// <summary>
    /// Internal command line parser implementation for Vase. Uses the existing basic parser's
    /// services and first collects the general command line parameters in a basic flat table. Later
    /// the properties in the command line parser specialization translate them into semantic pieces
    /// of information. It then fills the specialized command line parameter structure with the params
    /// it extracted.
    /// This is the only place, where the command-line structure is known. If this structure changes 
    /// (be it by adding, removing or changing parameters) - this is the only place at least in Vase.exe 
    /// that would have to be changed. 
    /// The main executable needs all infos it can get out of the command line and 
    /// it gets it from this parser. 
    /// </summary>
    internal sealed class VaseCmdLineParser : AbstractCmdLineParser
    {
        /// <summary>
        /// Command line parameters enumeration
        /// </summary>
        private enum CommandLineParameterEnum
        {
            eInFile,
            ePostfix,
            eScriptFile,
            eUserVar,
            eHelp,
            eVerbose,
            eLogVerbosity,
            eSearchPath,
            eDefine,
            eScriptFile1,
            eScriptFile2,
            eScriptFile3,
            eScriptFile4,
            eScriptFile5,
            eScriptFile6,
            eScriptFile7,
            eScriptFile8,
            eScriptFile9,
        }

        /// <summary>
        /// The base table of parameters. Specializations expose this table in a specialized way (conveniently, too)
        /// </summary>
        private readonly Dictionary<CommandLineParameterEnum, CommandLineParameterInstance> m_cmdParams;

        #region Exposed Command Line Fields

        /// <summary>
        /// Cache the ArXML files present in the command line.
        /// </summary>
        public IEnumerable<string> InFile
        {
            get { return ZeroToStarValue(CommandLineParameterEnum.eInFile); }
        }

        /// <summary>
        /// Cache the SearchPath files present in the command line.
        /// </summary>
        public IEnumerable<string> SearchPath
        {
            get { return ZeroToStarValue(CommandLineParameterEnum.eSearchPath); }
        }

        /// <summary>
        /// Preprocessor defines in the form of Key=Value pairs
        /// </summary>
        public IEnumerable<string> Define
        {
            get { return ZeroToStarValue(CommandLineParameterEnum.eDefine); }
        }

        /// <summary>
        /// Test, whether the post-fix argument was set
        /// </summary>
        public bool PostfixDefined
        {
            get { return ParameterDefined(CommandLineParameterEnum.ePostfix); }
        }

        /// <summary>
        /// Cache the treated Postfix files present in the command line.
        /// </summary>
        public string Postfix
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.ePostfix, PostfixDefined); }
        }

        #region Python Scripting Integration
        /// <summary>
        /// Flags whether Python script was set
        /// </summary>
        private bool ScriptFileDefined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eScriptFile); }
        }

        /// <summary>
        /// Cache the data in the command line
        /// </summary>
        private string ScriptFile
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile, ScriptFileDefined); }
        }
        /// <summary>
        /// Flags whether Python script was set
        /// </summary>
        private bool ScriptFile1Defined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eScriptFile1); }
        }

        /// <summary>
        /// Cache the data in the command line
        /// </summary>
        private string ScriptFile1
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile1, ScriptFile1Defined); }
        }
        /// <summary>
        /// Flags whether Python script was set
        /// </summary>
        private bool ScriptFile2Defined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eScriptFile2); }
        }

        /// <summary>
        /// Cache the data in the command line
        /// </summary>
        private string ScriptFile2
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile2, ScriptFile2Defined); }
        }
        /// <summary>
        /// Flags whether Python script was set
        /// </summary>
        private bool ScriptFile3Defined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eScriptFile3); }
        }

        /// <summary>
        /// Cache the data in the command line
        /// </summary>
        private string ScriptFile3
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile3, ScriptFile3Defined); }
        }
        /// <summary>
        /// Flags whether Python script was set
        /// </summary>
        private bool ScriptFile4Defined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eScriptFile4); }
        }

        /// <summary>
        /// Cache the data in the command line
        /// </summary>
        private string ScriptFile4
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile4, ScriptFile4Defined); }
        }
        /// <summary>
        /// Flags whether Python script was set
        /// </summary>
        private bool ScriptFile5Defined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eScriptFile5); }
        }

        /// <summary>
        /// Cache the data in the command line
        /// </summary>
        private string ScriptFile5
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile5, ScriptFile5Defined); }
        }
        /// <summary>
        /// Flags whether Python script was set
        /// </summary>
        private bool ScriptFile6Defined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eScriptFile6); }
        }

        /// <summary>
        /// Cache the data in the command line
        /// </summary>
        private string ScriptFile6
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile6, ScriptFile6Defined); }
        }
        /// <summary>
        /// Flags whether Python script was set
        /// </summary>
        private bool ScriptFile7Defined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eScriptFile7); }
        }

        /// <summary>
        /// Cache the data in the command line
        /// </summary>
        private string ScriptFile7
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile7, ScriptFile7Defined); }
        }
        /// <summary>
        /// Flags whether Python script was set
        /// </summary>
        private bool ScriptFile8Defined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eScriptFile8); }
        }

        /// <summary>
        /// Cache the data in the command line
        /// </summary>
        private string ScriptFile8
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile8, ScriptFile8Defined); }
        }
        /// <summary>
        /// Flags whether Python script was set
        /// </summary>
        private bool ScriptFile9Defined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eScriptFile9); }
        }

        /// <summary>
        /// Cache the data in the command line
        /// </summary>
        private string ScriptFile9
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile9, ScriptFile9Defined); }
        }
        #endregion

        /// <summary>
        /// Test, whether the user variables het a file
        /// </summary>
        public bool UserVarFileDefined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eUserVar); }
        }

        /// <summary>
        /// Cache the user variables file in the command line.
        /// </summary>
        public string UserVarFile
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eUserVar, UserVarFileDefined); }
        }

        /// <summary>
        /// Test, whether the log verbosity was set
        /// </summary>
        public bool LogVerbosityDefined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eLogVerbosity); }
        }

        /// <summary>
        /// The cfg&db&var Vase stack log data verbosity.
        /// </summary>
        public string LogVerbosity
        {
            get { return ZeroToOneValue(CommandLineParameterEnum.eLogVerbosity, LogVerbosityDefined); }
        }

        /// <summary>
        /// Cache the need for help
        /// </summary>
        public bool HelpDefined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eHelp); }
        }

        /// <summary>
        /// Cache the need for high verbose output
        /// </summary>
        public bool VerboseDefined
        {
            get { return ParameterDefined(CommandLineParameterEnum.eVerbose); }
        }

        #endregion

        /// <summary>
        /// Constructor for VaseCmdLineParser.
        /// </summary>
        public VaseCmdLineParser(string[] args) : base(args)
        {
            // Every switch the parser recognises must have an entry here. Parse builds its set of
            // valid argument strings from these short and long names, and Check validates
            // multiplicity over these values only. A switch missing from this table is therefore
            // reported as not a valid argument. The optional false on help and verbose marks them
            // as bare flags, so Parse consumes no following value token for them.
            m_cmdParams = new Dictionary<CommandLineParameterEnum, CommandLineParameterInstance>
            {
                // 0..*
                { CommandLineParameterEnum.eInFile,          new CommandLineParameterInstance("-a", "--arxml",           CommandLineParameterOccurrenceType.ZeroToMany)},
                // 0..1
                { CommandLineParameterEnum.ePostfix,         new CommandLineParameterInstance("-p", "--postfix",         CommandLineParameterOccurrenceType.ZeroToOne )},

                #region Python Scripting Integration
                // 0..1
                { CommandLineParameterEnum.eScriptFile,      new CommandLineParameterInstance("-y", "--python",          CommandLineParameterOccurrenceType.ZeroToOne )},
                #endregion
                // 0..1
                { CommandLineParameterEnum.eHelp,            new CommandLineParameterInstance("-h", "--help",            CommandLineParameterOccurrenceType.ZeroToOne, false)},
                // 0..1
                { CommandLineParameterEnum.eVerbose,         new CommandLineParameterInstance("-v", "--verbose",         CommandLineParameterOccurrenceType.ZeroToOne, false)},
                // 0..1
                { CommandLineParameterEnum.eUserVar,         new CommandLineParameterInstance("-u", "--uservar",         CommandLineParameterOccurrenceType.ZeroToOne )},
                // 0..1
                { CommandLineParameterEnum.eLogVerbosity,    new CommandLineParameterInstance("-l", "--logverbosity",    CommandLineParameterOccurrenceType.ZeroToOne )},
                // 0..*
                { CommandLineParameterEnum.eSearchPath,      new CommandLineParameterInstance("-s", "--searchpath",      CommandLineParameterOccurrenceType.ZeroToMany)},
                // 0..*
                { CommandLineParameterEnum.eDefine,          new CommandLineParameterInstance("-d", "--define",          CommandLineParameterOccurrenceType.ZeroToMany)},
                
                #region multiple python script integration
                // 0..1
                { CommandLineParameterEnum.eScriptFile1,      new CommandLineParameterInstance("-y1", "--python1",          CommandLineParameterOccurrenceType.ZeroToOne )},
                // 0..1
                { CommandLineParameterEnum.eScriptFile2,      new CommandLineParameterInstance("-y2", "--python2",          CommandLineParameterOccurrenceType.ZeroToOne )},
                // 0..1
                { CommandLineParameterEnum.eScriptFile3,      new CommandLineParameterInstance("-y3", "--python3",          CommandLineParameterOccurrenceType.ZeroToOne )},
                // 0..1
                { CommandLineParameterEnum.eScriptFile4,      new CommandLineParameterInstance("-y4", "--python4",          CommandLineParameterOccurrenceType.ZeroToOne )},
                // 0..1
                { CommandLineParameterEnum.eScriptFile5,      new CommandLineParameterInstance("-y5", "--python5",          CommandLineParameterOccurrenceType.ZeroToOne )},
                // 0..1
                { CommandLineParameterEnum.eScriptFile6,      new CommandLineParameterInstance("-y6", "--python6",          CommandLineParameterOccurrenceType.ZeroToOne )},
                // 0..1
                { CommandLineParameterEnum.eScriptFile7,      new CommandLineParameterInstance("-y7", "--python7",          CommandLineParameterOccurrenceType.ZeroToOne )},
                // 0..1
                { CommandLineParameterEnum.eScriptFile8,      new CommandLineParameterInstance("-y8", "--python8",          CommandLineParameterOccurrenceType.ZeroToOne )},
                // 0..1
                { CommandLineParameterEnum.eScriptFile9,      new CommandLineParameterInstance("-y9", "--python9",          CommandLineParameterOccurrenceType.ZeroToOne )},
                #endregion
            };
        }



        /// <summary>
        /// Check whether we have the minimal command line input defined. 
        /// </summary>
        public override bool Check()
        {
            // At least one script is required, given either with -y or with one of -y1 to -y9. If
            // none is present, an error record is added, but the method still goes on to the
            // remaining checks.
            if (!ScriptFileDefined && !ScriptFile1Defined && !ScriptFile2Defined && !ScriptFile3Defined &&
                !ScriptFile4Defined && !ScriptFile5Defined && !ScriptFile6Defined && !ScriptFile7Defined
                && !ScriptFile8Defined && !ScriptFile9Defined)
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.miOneScriptFileNeeded, (object)null));
            }

            // The single -y form excludes the numbered forms. For example, "-y a.py -y3 b.py"
            // records an error, while "-y1 a.py -y3 b.py" is accepted.
            if (ScriptFileDefined)
            {
                if (ScriptFile1Defined || ScriptFile2Defined || ScriptFile3Defined ||
                   ScriptFile4Defined || ScriptFile5Defined || ScriptFile6Defined || ScriptFile7Defined
                   || ScriptFile8Defined || ScriptFile9Defined)
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.miToMuchScriptFileNeeded, (object)null));
                }
            }


            // ReSharper disable once SimplifyLinqExpression
            if (!m_cmdParams.Values.All(param => param.MatchesMultiplicity))
            {
                // The long names of every parameter whose count breaks its multiplicity are joined
                // into the message. For example, two --postfix values give "--postfix".
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.miCmdLineConstraintsViolateMultiplicity, null, string.Join(", ", FindFailedMultiplicities())));
            }

            // The method returns true even when errors were recorded above, so callers have to
            // check the error store rather than this result.
            return true;
        }

        /// <summary>
        /// Parse the command line for parameters and distribute the tokens
        /// to the command line parameters.
        /// </summary>
        /// <param name="report"></param>
        public void Parse(ComandLineParserDelegate report)
        {
            // step 1: get the tokens from command line
            ParseCmdLine(report);

            // All valid argument strings
            var validArgs = new HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);

            // Preset flat hash for O(1) complexity
            foreach (var param in m_cmdParams.Values)
            {
                // Both the short and the long name are stored so that either spelling is
                // recognised. Like Match below, the HashSet ignores letter case.
                validArgs.Add(param.Id.ShortName);
                validArgs.Add(param.Id.LongName);
            }

            // Run through the token collection.
            var myEnumerator = Tokens.GetEnumerator();
            // for all tokens...
            while (myEnumerator.MoveNext())
            {
                // ... ignore rubbish, if any. This catches < -a "path/path/File.arxml> == <-a ""path/path/File.arxml">
                // and other cases.
                IgnoreRubbish(myEnumerator);
                // An unknown token adds a fatal record to the store, which stops the run. The loop
                // then continues, and the token matches no parameter.
                if (!validArgs.Contains(myEnumerator.Current))
                {
                    // The record is built with the offending token as its argument, so the message
                    // can name the exact string the user typed.
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Fatal(ErrorId.miNotAValidCmdLineArgument, null, myEnumerator.Current));
                }

                // step 2: distribute the tokens to the command line parameters 
                // collection. Matching is case insensitive!
                // for all params in the command line parameter collection...
                foreach (var cmdLineParm in m_cmdParams.Values)
                {
                    // ... if we found one containing the current token as short or long form
                    // and we thook the next token from the enumerator, we know that we
                    // have found a token matching a command line parameter with value matchin a flag.
                    // because the above match tests short and long forms...
                    if (!Match(myEnumerator, cmdLineParm.Id))
                    {
                        // More than one parameter can match the same token. Each match consumes
                        // the next value token, so the names in the table must be unique.
                        continue;
                    }

                    // cmd parm expects a value, but we run out of tokens -> no possible match. Test for validity later!
                    if (cmdLineParm.Id.ExpectsValue && !myEnumerator.MoveNext())
                    {
                        // If a value-taking switch is the last token, nothing is added for it. The
                        // parameter then has zero values and is treated as not defined.
                        continue;
                    }

                    // assumption: the command line parameters have ID entries with a CmdLineParameterID
                    // instance and all entries there have different keys..
                    IgnoreRubbish(myEnumerator);
                    // The value is added without checking whether it is itself a switch. In "-p
                    // -v", "-v" becomes the postfix and is not seen as the verbose flag.
                    cmdLineParm.Add(myEnumerator.Current);
                }
            }
        }

        /// <summary>
        /// Ignore empty equals form of tokens
        /// </summary>
        private static void IgnoreRubbish(IEnumerator<string> myEnumerator)
        {
            // Only one empty or "=" token is skipped. A second consecutive one is taken as the
            // value or the next switch.
            if (myEnumerator.Current != null && (myEnumerator.Current.Equals("") || myEnumerator.Current.Equals("=")))
            {
                // The return value of MoveNext is ignored. If the skipped token was the last one,
                // Current is read past the end of the sequence.
                myEnumerator.MoveNext();
            }
        }

        /// <summary>
        /// Match a token against a command line parameter ID
        /// </summary>
        /// <returns>
        /// <c>true</c> if the token was non-null and a pattern matches
        /// </returns>
        private static bool Match(IEnumerator<string> myEnumerator, CommandLineParameterId id)
        {
            // A null Current never matches, which protects the Equals calls from null.
            var current = myEnumerator.Current;

            // We have a match if the token is non-null and equals either of the short or long form,
            // while we ignore the letter case (because of Windows)
            return current != null
                && (current.Equals(id.ShortName, System.StringComparison.InvariantCultureIgnoreCase)
                || current.Equals(id.LongName, System.StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Determine the names of the parameters that have bad multiplicities.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> FindFailedMultiplicities()
        {
            // The result is materialised with ToList, so callers can enumerate it or call Any on
            // it repeatedly without running the query again. Each call still scans the whole
            // table, however.
            return m_cmdParams.Values
                // Take all that fail multiplicity check
                .Where(paramInstance => !paramInstance.MatchesMultiplicity)
                // take the names 
                .Select(paramInstance => paramInstance.Id.LongName)
                .ToList();
        }

        /// <summary>
        /// Cache the element in the command line.
        /// </summary>
        private IEnumerable<string> ZeroToStarValue(CommandLineParameterEnum what)
        {
            CommandLineParameterInstance cmdParam;
            // If any parameter breaks its multiplicity, every list property returns an empty set,
            // not just the one that failed. A parameter missing from the table also gives an empty
            // set.
            if (FindFailedMultiplicities().Any() || !m_cmdParams.TryGetValue(what, out cmdParam))
            {
                return new HashSet<string>();
            }

            // This second multiplicity test repeats the one above, so at this point it always
            // yields the parameter's collection.
            return FindFailedMultiplicities().Any() ? new HashSet<string>() : cmdParam.StringCollection();
        }

        /// <summary>
        /// Cache the element in the command line.
        /// </summary>
        private string ZeroToOneValue(CommandLineParameterEnum what, bool paramDefined)
        {
            CommandLineParameterInstance cmdParam;

            // As with the list values, any multiplicity failure anywhere makes every single-value
            // property return an empty string.
            if (FindFailedMultiplicities().Any() || !m_cmdParams.TryGetValue(what, out cmdParam))
            {
                return "";
            }

            // The caller passes in the defined test because Values[0] exists only when exactly one
            // value was given. Otherwise an empty string is returned.
            return paramDefined ? cmdParam.Values[0] : "";
        }

        /// <summary>
        /// Check whether a given parameter was defined
        /// </summary>
        private bool ParameterDefined(CommandLineParameterEnum what)
        {
            CommandLineParameterInstance cmdParam;

            if (!m_cmdParams.TryGetValue(what, out cmdParam))
            {
                return false;
            }

            // A parameter counts as defined only when it has exactly one value. Two occurrences
            // make it undefined here, although the multiplicity check still reports the duplicate.
            return cmdParam.Values.Count == 1;
        }

        #region Python Integration

        /// <summary>
        /// Returns all Python scripts
        /// </summary>
        /// <returns></returns>
        public IList<string> ScriptFiles()
        {
            // When -y is present, only that script is returned. This matches the rule in Check
            // that -y excludes the numbered forms.
            if (ScriptFileDefined)
            {
                return new List<string> { ScriptFile };
            }
            // The list always has nine entries, in numbered order. A numbered slot that was not
            // given is an empty string, so callers must skip empty entries.
            return new List<string> { ScriptFile1, ScriptFile2, ScriptFile3, ScriptFile4,
                ScriptFile5, ScriptFile6, ScriptFile7, ScriptFile8, ScriptFile9 };
        }
        #endregion

        /// <summary>
        /// Serializes the contents of the command line parser to a string.
        /// </summary>
        public string Serialize()
        {
            // Each argument is written with a leading space. A non-empty result therefore starts
            // with a space, and an empty command line gives an empty string.
            var args = new System.Text.StringBuilder();
            foreach (var file in InFile)
            {
                args.AppendFormat(" -a \"{0}\"", file);
            }

            foreach (var searchPath in SearchPath)
            {
                args.AppendFormat(" -s \"{0}\"", searchPath);
            }

            foreach (var define in Define)
            {
                args.AppendFormat(" -d \"{0}\"", define);
            }

            if (PostfixDefined)
            {
                // The postfix is written without quotes, unlike the file arguments, so a value
                // containing spaces splits into several tokens when parsed again.
                args.AppendFormat(" -p {0}", Postfix);
            }

            if (ScriptFileDefined)
            {
                args.AppendFormat(" -y \"{0}\"", ScriptFile);
            }
            if (ScriptFile1Defined)
            {
                args.AppendFormat(" -y1 \"{0}\"", ScriptFile1);
            }
            if (ScriptFile2Defined)
            {
                args.AppendFormat(" -y2 \"{0}\"", ScriptFile2);
            }
            if (ScriptFile3Defined)
            {
                args.AppendFormat(" -y3 \"{0}\"", ScriptFile3);
            }
            if (ScriptFile4Defined)
            {
                args.AppendFormat(" -y4 \"{0}\"", ScriptFile4);
            }
            if (ScriptFile5Defined)
            {
                args.AppendFormat(" -y5 \"{0}\"", ScriptFile5);
            }
            if (ScriptFile6Defined)
            {
                args.AppendFormat(" -y6 \"{0}\"", ScriptFile6);
            }
            if (ScriptFile7Defined)
            {
                args.AppendFormat(" -y7 \"{0}\"", ScriptFile7);
            }
            if (ScriptFile8Defined)
            {
                args.AppendFormat(" -y8 \"{0}\"", ScriptFile8);
            }
            if (ScriptFile9Defined)
            {
                args.AppendFormat(" -y9 \"{0}\"", ScriptFile9);
            }

            if (UserVarFileDefined)
            {
                args.AppendFormat(" -u \"{0}\"", UserVarFile);
            }

            if (LogVerbosityDefined)
            {
                // The log verbosity is also written without quotes.
                args.AppendFormat(" -l {0}", LogVerbosity);
            }

            if (VerboseDefined)
            {
                // Help is never written back, so a serialized command line never asks for help
                // again.
                args.AppendFormat(" -v");
            }

            return args.ToString();
        }

    }
}
