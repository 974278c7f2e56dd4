using System.Collections.Generic;
using System.Linq;

namespace Vector.DaVinci.Framework.Common
{
    /// <summary>
    /// How often a command line parameter may be given; MustBePresent means exactly once.
    /// </summary>
    public enum CommandLineParameterOccurrenceType
    {
        MustBePresent,
        ZeroToOne,
        ZeroToMany,
    }

    /// <summary>
    /// The names of a command line parameter and whether a value follows it.
    /// </summary>
    public sealed class CommandLineParameterId
    {
        public CommandLineParameterId(string shortName, string longName, bool expectsValue)
        {
            ShortName = shortName;
            LongName = longName;
            ExpectsValue = expectsValue;
        }

        public string ShortName { get; private set; }

        public string LongName { get; private set; }

        public bool ExpectsValue { get; private set; }
    }

    /// <summary>
    /// A command line parameter with the values collected for it.
    /// </summary>
    public sealed class CommandLineParameterInstance
    {
        private readonly CommandLineParameterOccurrenceType m_occurrence;

        public CommandLineParameterInstance(string shortName, string longName, CommandLineParameterOccurrenceType occurrence, bool expectsValue = true)
        {
            Id = new CommandLineParameterId(shortName, longName, expectsValue);
            m_occurrence = occurrence;
            Values = new List<string>();
        }

        public CommandLineParameterId Id { get; private set; }

        public List<string> Values { get; private set; }

        public void Add(string value)
        {
            Values.Add(value);
        }

        public IEnumerable<string> StringCollection()
        {
            return Values.ToList();
        }

        /// <summary>
        /// Whether the number of values fits the occurrence type.
        /// </summary>
        public bool MatchesMultiplicity
        {
            get
            {
                switch (m_occurrence)
                {
                    case CommandLineParameterOccurrenceType.MustBePresent:
                        return Values.Count == 1;
                    case CommandLineParameterOccurrenceType.ZeroToOne:
                        return Values.Count <= 1;
                    default:
                        return true;
                }
            }
        }
    }
}
