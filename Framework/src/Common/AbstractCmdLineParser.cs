using System;
using System.Collections.Generic;
using System.IO;

namespace Vector.DaVinci.Framework.Common
{
    /// <summary>
    /// Receives a response file that could not be read and the reason.
    /// </summary>
    public delegate void ComandLineParserDelegate(string filename, Exception e);

    /// <summary>
    /// Base of the programs' command line parsers: turns the arguments into the token sequence that
    /// a specialization distributes to its parameters.
    /// </summary>
    public abstract class AbstractCmdLineParser
    {
        private readonly string[] m_args;

        protected AbstractCmdLineParser(string[] args)
        {
            m_args = args;
            Tokens = new List<string>();
        }

        /// <summary>
        /// Check whether we have the minimal command line input defined.
        /// </summary>
        public abstract bool Check();

        /// <summary>
        /// The tokens of the command line, in order; filled by ParseCmdLine.
        /// </summary>
        protected IEnumerable<string> Tokens { get; private set; }

        /// <summary>
        /// "--name=value" gives the tokens "--name", "=" and "value"; "@file" stands for the lines of
        /// that file, each one argument. A file that can't be read is handed to report.
        /// </summary>
        protected void ParseCmdLine(ComandLineParserDelegate report)
        {
            var tokens = new List<string>();
            foreach (string arg in m_args)
            {
                if (!arg.StartsWith("@"))
                {
                    AddTokens(tokens, arg);
                    continue;
                }

                string fileName = arg.Substring(1);
                try
                {
                    foreach (string line in File.ReadAllLines(fileName))
                    {
                        AddTokens(tokens, line);
                    }
                }
                catch (Exception e)
                {
                    report(fileName, e);
                }
            }

            Tokens = tokens;
        }

        private static void AddTokens(ICollection<string> tokens, string arg)
        {
            int equals = arg.IndexOf('=');
            if (arg.StartsWith("--") && equals > 0)
            {
                tokens.Add(arg.Substring(0, equals));
                tokens.Add("=");
                tokens.Add(arg.Substring(equals + 1));
                return;
            }

            tokens.Add(arg);
        }
    }
}
