/*
 * Parses the checker's command line, whose only option is a verbose flag given as -v or --verbose
 * in any letter case. After the base ParseCmdLine has run with the report delegate, Parse walks
 * the inherited Tokens and records each match on that parameter's instance. Check and
 * FindFailedMultiplicities then compare the recorded counts with each parameter's allowed
 * occurrences, and VerboseDefined reads the outcome. Parse must run before these queries, since
 * they only read what it recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Vector.DaVinci.Framework.Common;

namespace Vector.DaVinci.Vase.Checker
{
  internal sealed class CheckerCmdLineParser : AbstractCmdLineParser
  {
    private enum CommandLineParameterEnum
    {
      eVerbose,
    }

    public bool VerboseDefined
    {
      get
      {
        return ParameterDefined(CommandLineParameterEnum.eVerbose);
      }
    }

    private readonly Dictionary<CommandLineParameterEnum, CommandLineParameterInstance> m_cmdParams;

    public CheckerCmdLineParser(string[] args)
      : base(args)
    {
      // Verbose is optional; Check fails only when -v or --verbose is given more than once.
      m_cmdParams = new Dictionary<CommandLineParameterEnum, CommandLineParameterInstance >()
      {
        {
          CommandLineParameterEnum.eVerbose, 
         new CommandLineParameterInstance("-v", "--verbose", CommandLineParameterOccurrenceType.ZeroToOne, false) 
        },
      };
    }

    public void Parse(ComandLineParserDelegate report)
    {
      ParseCmdLine(report);

      // Holds the short and long names of every parameter, compared ignoring case, so that an
      // unrecognized token can be reported.
      var knownTokens = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
      foreach (var paramInstance in m_cmdParams.Values)
      {
        knownTokens.Add(paramInstance.Id.ShortName);
        knownTokens.Add(paramInstance.Id.LongName);
      }

      var myEnumerator = Tokens.GetEnumerator();
      while (myEnumerator.MoveNext())
      {
        // Steps over one empty or "=" token so that a form like "-v = x" lands on the next real
        // token; only a single such token is skipped.
        IgnoreRubbish(myEnumerator);

        // An unknown token is only reported on standard error; parsing goes on, and Check is not
        // affected by it.
        if (!knownTokens.Contains(myEnumerator.Current))
        {
          Console.Error.WriteLine("Internal error while parsing command line: {0}", myEnumerator.Current);
        }

        foreach (CommandLineParameterInstance paramInstance in m_cmdParams.Values)
        {
          if (Match(myEnumerator, paramInstance.Id))
          {
            // A flag that takes no value records its own token, so Values.Count equals the number
            // of times it appeared; an option that takes a value advances and records the token
            // that follows.
            if (!paramInstance.Id.ExpectsValue || myEnumerator.MoveNext())
            {
              IgnoreRubbish(myEnumerator);
              paramInstance.Add(myEnumerator.Current);
            }
          }
        }
      }
    }

    /// <summary>
    /// Advances the enumerator at most once, and leaves a null current token alone.
    /// </summary>
    private static void IgnoreRubbish(IEnumerator<string> myEnumerator)
    {
      if (myEnumerator.Current != null)
      {
        if (myEnumerator.Current.Equals("") || myEnumerator.Current.Equals("="))
        {
          myEnumerator.MoveNext();
        }
      }
    }

    /// <summary>
    /// True when the current token equals the short or long name ignoring case, so "-V" and
    /// "--VERBOSE" both match; a null token never matches.
    /// </summary>
    private static bool Match(IEnumerator<string> myEnumerator, CommandLineParameterId id)
    {
      return myEnumerator.Current != null &&
        ((myEnumerator.Current.Equals(id.ShortName, StringComparison.InvariantCultureIgnoreCase))
      || (myEnumerator.Current.Equals(id.LongName, StringComparison.InvariantCultureIgnoreCase)));
    }

    public override bool Check()
    {
      return m_cmdParams.Values.All(param => param.MatchesMultiplicity);
    }

    /// <summary>
    /// Returns the long names of parameters whose recorded count breaks their multiplicity, e.g.
    /// ["--verbose"] after "-v -v"; the list is empty exactly when Check returns true.
    /// </summary>
    public IEnumerable<string> FindFailedMultiplicities()
    {
      return m_cmdParams.Values.Where(paramInstance => !paramInstance.MatchesMultiplicity).Select(paramInstance => paramInstance.Id.LongName).ToList();
    }

    /// <summary>
    /// Returns an empty set when any parameter fails its multiplicity or the key is absent, and
    /// otherwise the instance's collected strings.
    /// </summary>
    private IEnumerable<string> ZeroToStarValue(CommandLineParameterEnum what)
    {
      CommandLineParameterInstance instance;
      if ((!FindFailedMultiplicities().Any()) && m_cmdParams.TryGetValue(what, out instance))
      {
        if (FindFailedMultiplicities().Any())
        {
          return new HashSet<string>();
        }

        return instance.StringCollection();
      }

      return new HashSet<string>();
    }

    /// <summary>
    /// Yields the first recorded value only when all multiplicities hold and the caller says the
    /// parameter was given; every other case gives an empty string.
    /// </summary>
    private string ZeroToOneValue(CommandLineParameterEnum what, bool paramDefined)
    {
      CommandLineParameterInstance instance;

      if ((!FindFailedMultiplicities().Any()) && m_cmdParams.TryGetValue(what, out instance))
      {
        if (!paramDefined)
        {
          return "";
        }

        return instance.Values[0];
      }

      return "";
    }

    /// <summary>
    /// Defined means exactly one recorded value, so a flag given twice reads as not defined.
    /// </summary>
    private bool ParameterDefined(CommandLineParameterEnum what)
    {
      CommandLineParameterInstance instance;
      return (m_cmdParams.TryGetValue(what, out instance) && instance.Values.Count == 1);
    }
  }
}
