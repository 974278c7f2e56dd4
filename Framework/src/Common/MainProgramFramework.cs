using System;
using System.IO;
using Vector.DaVinci.Workflow.ErrorHandling;

namespace Vector.DaVinci.Framework.Common
{
    /// <summary>
    /// Start and end of a command line program: remembers the product and its start time, and on
    /// exit writes the collected error records and returns the exit code.
    /// </summary>
    public class MainProgramFramework
    {
        private static string s_productName;
        private static string s_productVersion;
        private static DateTime s_startTime;

        /// <summary>
        /// The error records that are written on exit.
        /// </summary>
        public static ErrorRecordStore ErrorHandling { get; set; }

        /// <summary>
        /// Where the help banner and the verbose times go.
        /// </summary>
        public static TextWriter Tw
        {
            get { return Console.Out; }
        }

        public static void Start(string productName, string productVersion)
        {
            s_productName = productName;
            s_productVersion = productVersion;
            s_startTime = DateTime.Now;
        }

        public static void OutputStartTime()
        {
            Tw.WriteLine("{0} {1} started at {2}", s_productName, s_productVersion, s_startTime);
        }

        public static int ExitProgram(bool verbose)
        {
            return Exit(verbose, 0);
        }

        public static int ExitProgramWithoutSuccess(bool verbose)
        {
            return Exit(verbose, 1);
        }

        private static int Exit(bool verbose, int exitCode)
        {
            foreach (ErrorRecordItem item in ErrorHandling.Records)
            {
                Console.Error.WriteLine("[ERROR] {0}", item.Text);
            }

            if (verbose)
            {
                Tw.WriteLine("{0} {1} ended at {2}", s_productName, s_productVersion, DateTime.Now);
            }

            return exitCode;
        }
    }
}
