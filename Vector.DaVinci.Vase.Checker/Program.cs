using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Diagnostics;

using Vector.DaVinci.Framework.Common;

namespace Vector.DaVinci.Vase.Checker
{
  class Program
  {
    private static Boolean Verbose { get; set; }

    ////-100 = invalid commandline arguments
    ////-11 = improper installation of API1
    ////-12 = improper installation of API2
    ////-1 = Unexpected version of IronPython
    ////-2 = No installation of IronPython found

    private static int Main(string[] args)
    {
      // Exit code returned on success.
      const int cMinimalRequired = 0;

      var parser = new CheckerCmdLineParser(args);
      try
      {
        parser.Parse(ReportProblem);

        // Fails when --verbose was given more than once; any exception thrown while parsing maps
        // to the same code.
        if (!parser.Check())
        {
          return -100;
        }
      }
      catch (Exception)
      {
        return -100;
      }

      Verbose = parser.VerboseDefined;

      var cAcceptedSet = new HashSet<string>();
      cAcceptedSet.Add("2.7.4.0");
      cAcceptedSet.Add("2.7.5.0");
      cAcceptedSet.Add("2.7.6.1");
      cAcceptedSet.Add("2.7.6.2");
      cAcceptedSet.Add("2.7.6.3");
      cAcceptedSet.Add("2.7.7.0");
      cAcceptedSet.Add("2.7.8.0");
      cAcceptedSet.Add("2.7.9.0");

      // Each version is tried as a full strong name; the loop only moves on past versions that
      // cannot be loaded.
      foreach (string cVersion in cAcceptedSet)
      {
        AssemblyName cAssemblyName = new AssemblyName(String.Format("IronPython, Version={0}, Culture=neutral, PublicKeyToken=7f709c5b713576e1", cVersion));
        try
        {
          Assembly.Load(cAssemblyName);

          if ("2.7.5.0" == cVersion)
          {
            /////////////////////////////////////////////////////////////////////////////
            // Test properties of released VASE
            if (!LaunchApiSpecificApplication("1"))
            {
              if (Verbose)
              {
                Error("Internal error: improper installation of API1");
              }

              return -11;
            }

            if (!LaunchApiSpecificApplication("2"))
            {
              if (Verbose)
              {
                Error("Internal error: improper installation of API2");
              }

              return -12;
            }

            if (Verbose)
            {
              Information("Expected version of IronPython found on this machine");
            }

            return cMinimalRequired;
          }
          else
          {
            if (Verbose)
            {
              Error(String.Format("Expected: {0}, found version {1}", "2.7.5.0", cVersion));
            }
            return -1;
          }
        }
        catch (System.IO.FileNotFoundException e)
        {
          // A missing assembly is the normal reason to try the next version, so it is reported
          // only in verbose mode.
          if (Verbose)
          {
            Information(e.Message);
          }
        }
        catch (Exception e)
        {
          // Any other load failure is printed even without verbose, and the loop goes on to the
          // next version.
          Error(e.Message);
        }
      }

      if (Verbose)
      {
        Error("No installation of IronPython found on this machine");
      }

      return -2;
    }

    /// <summary>
    /// Errors go to standard error with an [ERROR] prefix, and Information writes to standard
    /// output with an [INFO] prefix.
    /// </summary>
    private static void Error(string text)
    {
      Console.Error.WriteLine("[ERROR] {0}", text);
    }

    private static void Information(string text)
    {
      Console.Out.WriteLine("[INFO] {0}", text);
    }

    private static bool LaunchApiSpecificApplication(string apiVersion)
    {
      string path;
      try
      {
        string myLocation = Assembly.GetExecutingAssembly().Location;
        path = Path.GetDirectoryName(myLocation);
      }
      catch (Exception)
      {
        return false;
      }

      string stubLauncher;
      try
      {
        // For apiVersion "1" this yields <directory of this
        // executable>\API1\Vector.DaVinci.Vase.API1.exe.
        stubLauncher = Path.GetFullPath(String.Format(@"{1}\API{0}\Vector.DaVinci.Vase.API{0}.exe", apiVersion, path));
      }
      catch (Exception)
      {
        return false;
      }

      // Redirecting both streams requires UseShellExecute to be false.
      Process process = new Process
      {
        StartInfo =
        {
          RedirectStandardError = true,
          RedirectStandardOutput = true,
          UseShellExecute = false,
          FileName = stubLauncher,
          Arguments = "-h"
        }
      };


      try
      {
        // Subscribed before Start so that no error line is missed.
        process.ErrorDataReceived += ErrorHandler;

        process.Start();
        // Standard output is read asynchronously with no handler attached, so its lines are
        // discarded while the pipe keeps draining.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Success means the child exited within one second of being started with -h; its exit code
        // is not checked. A child still running then is killed.
        var hasExited = process.WaitForExit(1000);
        if (!hasExited)
        {
          process.Kill();
        }
        // Close frees the Process object's resources; it does not end the child.
        process.Close();

        return hasExited;
      }
      catch (Exception)
      {
        return false;
      }
    }

    private static void ErrorHandler(object sendingProcess, DataReceivedEventArgs outLine)
    {
      // Null arrives when the stream ends, so both null and empty lines are dropped.
      if (!String.IsNullOrEmpty(outLine.Data))
      {
        if (Verbose)
        {
          Error(outLine.Data);
        }
      }
    }

    /// <summary>
    /// Called through the parser's delegate; the filename argument is not used in the message.
    /// </summary>
    private static void ReportProblem(string filename, Exception e)
    {
      if (Verbose)
      {
        Error(String.Format("Internal error: {0}", e.Message));
      }
    }
  }
}
