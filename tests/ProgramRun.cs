using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Vector.DaVinci.Vase.Tests
{
    /// <summary>
    /// Runs a built program from bin/ under mono, as a user would, and keeps what it wrote.
    /// </summary>
    internal sealed class ProgramRun
    {
        public static readonly string BinDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));

        public int ExitCode { get; private set; }

        public string Out { get; private set; }

        public string Err { get; private set; }

        public static ProgramRun Launcher(string workDir, params string[] args)
        {
            return Mono(workDir, null, new[] { Path.Combine(BinDir, "Vector.DaVinci.Vase.exe") }.Concat(args));
        }

        /// <summary>
        /// Runs a checker with the strict loader, as .NET Framework binds; monoPath stands for an
        /// installed IronPython.
        /// </summary>
        public static ProgramRun Checker(string checker, string monoPath, params string[] args)
        {
            return Mono(Path.GetTempPath(), monoPath, new[] { "--assembly-loader=strict", checker }.Concat(args));
        }

        private static ProgramRun Mono(string workDir, string monoPath, IEnumerable<string> args)
        {
            var startInfo = new ProcessStartInfo("mono", string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables.Remove("MONO_PATH");
            if (monoPath != null)
            {
                startInfo.EnvironmentVariables["MONO_PATH"] = monoPath;
            }

            using (Process process = Process.Start(startInfo))
            {
                var err = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new ProgramRun { ExitCode = process.ExitCode, Out = output, Err = err.Result };
            }
        }

        /// <summary>
        /// A new folder holding the given files, each given as name and content.
        /// </summary>
        public static string Folder(params string[] namesAndContents)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            for (int i = 0; i + 1 < namesAndContents.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(dir, namesAndContents[i]), namesAndContents[i + 1]);
            }

            return dir;
        }
    }
}
