// Stand-in for the script engines Vector.DaVinci.Vase.API1.exe and Vector.DaVinci.Vase.API2.exe,
// which are separate programs and not part of this code. It prints its own assembly name and the
// arguments it received on one line and exits 0, so that the launcher and the checker can run.
using System;
using System.Reflection;

namespace Vector.DaVinci.Vase.StandIn
{
    internal static class ApiEngineStandIn
    {
        private static int Main(string[] args)
        {
            Console.Out.WriteLine("{0} {1}", Assembly.GetExecutingAssembly().GetName().Name, string.Join(" ", args));
            return 0;
        }
    }
}
