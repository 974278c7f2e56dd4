using Xunit;

namespace Vector.DaVinci.Vase.Tests
{
    public class LauncherTests
    {
        [Theory]
        [InlineData("-h")]
        [InlineData("--help")]
        public void HelpPrintsTheUsage(string help)
        {
            ProgramRun run = ProgramRun.Launcher(ProgramRun.Folder(), help);

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Usage: Vector.DaVinci.Vase <options>", run.Out);
        }

        [Fact]
        public void LongFormsAndResponseFilesReachTheEngine()
        {
            string dir = ProgramRun.Folder("a.py", "print 1\n", "args.txt", "--arxml=m.arxml\n-s\nlib\n");

            ProgramRun run = ProgramRun.Launcher(dir, "--python=a.py", "@args.txt");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Vector.DaVinci.Vase.API1 -a m.arxml -s lib -y a.py", run.Out);
        }

        [Fact]
        public void AnUnreadableResponseFileFailsTheRun()
        {
            ProgramRun run = ProgramRun.Launcher(ProgramRun.Folder("a.py", ""), "-y", "a.py", "@missing.txt");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[ERROR] CommandLineParser: missing.txt", run.Err);
            Assert.DoesNotContain("API1", run.Out);
        }
    }
}
