/*
 * Runs the built checker under mono and checks its exit codes and messages for a found or missing
 * IronPython and for missing engines. Each run goes through ProgramRun.Checker, which uses the
 * strict assembly loader and sets MONO_PATH only when a folder is given. A negative status shows
 * as its low 8 bits, so -2 reads as 254.
 */
using System.IO;
using Xunit;

namespace Vector.DaVinci.Vase.Tests
{
    public class CheckerTests
    {
        private static readonly string Checker = Path.Combine(ProgramRun.BinDir, "Vector.DaVinci.Vase.Checker.exe");

        /// <summary>
        /// This folder is set as MONO_PATH for the checker; passing null instead removes MONO_PATH,
        /// which the checker reports as no IronPython installed.
        /// </summary>
        private static readonly string IronPython = Path.Combine(ProgramRun.BinDir, "stubs");

        [Fact]
        public void IronPython275AndBothEnginesPass()
        {
            ProgramRun run = ProgramRun.Checker(Checker, IronPython, "-v");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("[INFO] Expected version of IronPython found on this machine", run.Out);

            run = ProgramRun.Checker(Checker, IronPython);
            Assert.Equal(0, run.ExitCode);
            // Without -v, a successful check writes nothing to either stream.
            Assert.Equal("", run.Out + run.Err);
        }

        [Fact]
        public void NoIronPythonGivesMinus2()
        {
            ProgramRun run = ProgramRun.Checker(Checker, null, "-v");

            Assert.Equal(254, run.ExitCode);
            Assert.Contains("[ERROR] No installation of IronPython found on this machine", run.Err);
        }

        [Theory]
        [InlineData(false, 245, "API1")]
        [InlineData(true, 244, "API2")]
        public void AMissingEngineIsReported(bool withApi1, int status, string engine)
        {
            string dir = ProgramRun.Folder();
            // Only the checker and the framework library go into a fresh folder, so the engines
            // are absent there. With API1 copied, API2 is the missing one, giving -12 as 244;
            // otherwise API1 is missing, giving -11 as 245.
            File.Copy(Checker, Path.Combine(dir, Path.GetFileName(Checker)));
            File.Copy(Path.Combine(ProgramRun.BinDir, "Vector.DaVinci.Framework.dll"), Path.Combine(dir, "Vector.DaVinci.Framework.dll"));
            if (withApi1)
            {
                Directory.CreateDirectory(Path.Combine(dir, "API1"));
                File.Copy(Path.Combine(ProgramRun.BinDir, "API1", "Vector.DaVinci.Vase.API1.exe"), Path.Combine(dir, "API1", "Vector.DaVinci.Vase.API1.exe"));
            }

            ProgramRun run = ProgramRun.Checker(Path.Combine(dir, Path.GetFileName(Checker)), IronPython, "-v");

            Assert.Equal(status, run.ExitCode);
            Assert.Contains("[ERROR] Internal error: improper installation of " + engine, run.Err);
        }

        [Fact]
        public void ARepeatedVerboseGivesMinus100()
        {
            // Giving -v twice yields -100, read as 256 - 100 = 156.
            Assert.Equal(156, ProgramRun.Checker(Checker, IronPython, "-v", "-v").ExitCode);
        }

        [Fact]
        public void AnUnknownSwitchIsOnlyNamed()
        {
            // The unknown switch is named on stderr, but the check still ends with 0.
            ProgramRun run = ProgramRun.Checker(Checker, IronPython, "-x", "-v");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Internal error while parsing command line: -x", run.Err);
        }
    }
}
