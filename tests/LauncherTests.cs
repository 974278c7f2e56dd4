/*
 * Runs the built launcher under mono in a shared folder of scripts, response files and variable
 * files, and checks which engine it starts and with which arguments, or which error record stops
 * it. The engine prints its assembly name and its arguments on one line, so Out shows whether it
 * ran. A refusal is exit 1, an "[ERROR]" record on stderr and no engine line.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Vector.DaVinci.Vase.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// The folder is made once for the class and used as the launcher's working directory, so
        /// the relative names in the tests resolve here. A "#%VASE-API=major.minor%" line picks the
        /// engine, even as the second line, and a script without one goes to API1.
        /// </summary>
        private static readonly string Dir = ProgramRun.Folder(
            "api1.py", "#%VASE-API=1.0%\nprint 1\n",
            "api2.py", "# first line\n#%VASE-API=2.1%\n",
            "plain.py", "print 1\n",
            "api3.py", "#%VASE-API=3.0%\n",
            "trailing.py", "#%VASE-API=2.1% x\n",
            "args.txt", "--arxml=m.arxml\n-s\nlib\n",
            "vars.xml", "<variables>\n  <variable name=\"a\" value=\"1\"/>\n  <variable name=\"b\" value=\"2\"/>\n</variables>\n",
            "novalue.xml", "<variables><variable name=\"a\"/></variables>",
            "twice.xml", "<variables><variable name=\"a\" value=\"1\"/><variable name=\"a\" value=\"2\"/></variables>");

        [Theory]
        [InlineData("-h")]
        [InlineData("--help")]
        public void HelpPrintsTheUsage(string help)
        {
            ProgramRun run = ProgramRun.Launcher(Dir, help);

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Usage: Vector.DaVinci.Vase <options>", run.Out);
        }

        [Theory]
        [InlineData("API2", "api2.py")]
        [InlineData("API1", "api1.py")]
        [InlineData("API1", "plain.py")]
        public void AVerboseRunHandsTheCommandLineToTheEngineOfTheToken(string engine, string script)
        {
            ProgramRun run = ProgramRun.Launcher(Dir, "-y", script, "-a", "m.arxml", "-a", "n.arxml", "-s", "lib", "-d", "n#v", "-p", "post", "-l", "3", "-u", "vars.xml", "-v");

            Assert.Equal(0, run.ExitCode);
            string[] lines = run.Out.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            Assert.Equal(3, lines.Length);
            Assert.Contains("started at", lines[0]);
            // The engine receives the options in a fixed order (-a, -s, -d, -p, -y, -u, -l, -v),
            // not in the order they were given.
            Assert.Equal("Vector.DaVinci.Vase." + engine + " -a m.arxml -a n.arxml -s lib -d n#v -p post -y " + script + " -u vars.xml -l 3 -v", lines[1]);
            Assert.Contains("ended at", lines[2]);
        }

        [Fact]
        public void LongFormsAndResponseFilesReachTheEngine()
        {
            // --Python=plain.py and the response-file line --arxml=m.arxml are split at '=' and
            // reach the engine in their short forms.
            ProgramRun run = ProgramRun.Launcher(Dir, "--Python=plain.py", "@args.txt");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Vector.DaVinci.Vase.API1 -a m.arxml -s lib -y plain.py", run.Out);
        }

        [Fact]
        public void SeveralScriptsMustShareTheMajorVersion()
        {
            ProgramRun run = ProgramRun.Launcher(Dir, "-y1", "api2.py", "-y2", "api2.py");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Vector.DaVinci.Vase.API2 -y1 api2.py -y2 api2.py", run.Out);
            // api1.py and plain.py both select API1, so pairing either with api2.py mixes majors,
            // and the second script is named.
            AssertRefused("InvalidArgument: api2.py", "-y1", "api1.py", "-y2", "api2.py");
            AssertRefused("InvalidArgument: api2.py", "-y1", "plain.py", "-y2", "api2.py");
        }

        [Theory]
        [InlineData("ApiVersionMissingSupport: 3", "-y", "api3.py")]
        [InlineData("InvalidApiTokenConsumption", "-y", "trailing.py")]
        public void ARefusedTokenStopsTheRun(string record, params string[] args)
        {
            AssertRefused(record, args);
        }

        [Theory]
        [InlineData("miOneScriptFileNeeded")]
        [InlineData("miToMuchScriptFileNeeded", "-y", "api1.py", "-y3", "api1.py")]
        [InlineData("miCmdLineConstraintsViolateMultiplicity: --postfix", "-y", "api1.py", "-p", "a", "-p", "b")]
        [InlineData("CommandLineParser: missing.txt", "-y", "api1.py", "@missing.txt")]
        [InlineData("miNotAValidCmdLineArgument: -x", "-y", "api1.py", "-x")]
        [InlineData("DuplicateCommandlineSymbolDefinition: a", "-y", "api1.py", "-d", "a#1", "-d", "a#2")]
        public void CommandLineErrorsStopTheRun(string record, params string[] args)
        {
            AssertRefused(record, args);
        }

        [Theory]
        [InlineData("InvalidCommandlineSymbolDefinition: name", "name")]
        [InlineData("InvalidCommandlineSymbolDefinition: a#b#c", "a#b#c")]
        [InlineData("CommandlineSymbolDefinitionWithoutName: #v", "#v")]
        [InlineData("CommandlineSymbolDefinitionWithoutValue: n#", "n#")]
        public void ABadDefinitionStopsTheRun(string record, string definition)
        {
            AssertRefused(record, "-y", "api1.py", "-d", definition);
        }

        [Theory]
        [InlineData("UserVariableXmlFileNotFound: missing.xml", "-u", "missing.xml")]
        [InlineData("XmlSchemaError", "-u", "novalue.xml")]
        [InlineData("UserVariableNameAlreadyUsed: a", "-u", "twice.xml")]
        [InlineData("DuplicateCommandlineSymbolDefinition: a", "-u", "vars.xml", "-d", "a#5")]
        public void ABadUserVariableFileStopsTheRun(string record, params string[] args)
        {
            AssertRefused(record, new[] { "-y", "api1.py" }.Concat(args).ToArray());
        }

        [Fact]
        public void AScriptThatCannotBeOpenedIsReported()
        {
            // The missing script is named by its full path under Dir.
            AssertRefused("FileNotFound: " + Path.Combine(Dir, "nope.py"), "-y", "nope.py");

            // A link to itself: opening it fails with a plain IOException.
            Process.Start("ln", "-sf loop.py " + Path.Combine(Dir, "loop.py")).WaitForExit();
            AssertRefused("ScriptReadError", "-y", "loop.py");
        }

        private static void AssertRefused(string record, params string[] args)
        {
            ProgramRun run = ProgramRun.Launcher(Dir, args);

            // Exit 1 together with no engine line shows that the launcher stopped before starting
            // any engine.
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[ERROR] " + record, run.Err);
            Assert.DoesNotContain("Vector.DaVinci.Vase.API", run.Out);
        }
    }
}
