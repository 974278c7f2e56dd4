using System.Collections.Generic;
using System.Linq;

namespace Vector.DaVinci.Workflow.ErrorHandling
{
    /// <summary>
    /// One error record: the text made of its id's name and its arguments.
    /// </summary>
    public sealed class ErrorRecordItem
    {
        public ErrorRecordItem(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    /// <summary>
    /// Makes error records; the text is the id's name followed by the non-null arguments, e.g.
    /// "FileNotFound: /tmp/a.py".
    /// </summary>
    public static class ErrorRecordItemFactory
    {
        public static ErrorRecordItem Error(ErrorId id, params object[] args)
        {
            var values = args.Where(arg => arg != null).ToList();
            string text = values.Any() ? string.Format("{0}: {1}", id, string.Join(", ", values)) : id.ToString();
            return new ErrorRecordItem(text);
        }

        /// <summary>
        /// A record for an error that ends the program; it has the same form as any other.
        /// </summary>
        public static ErrorRecordItem Fatal(ErrorId id, params object[] args)
        {
            return Error(id, args);
        }
    }

    /// <summary>
    /// The error records of this process.
    /// </summary>
    public sealed class ErrorRecordStore
    {
        private static readonly ErrorRecordStore s_instance = new ErrorRecordStore();

        private readonly List<ErrorRecordItem> m_records = new List<ErrorRecordItem>();

        private ErrorRecordStore()
        {
        }

        public static ErrorRecordStore Instance
        {
            get { return s_instance; }
        }

        public IEnumerable<ErrorRecordItem> Records
        {
            get { return m_records; }
        }

        public int NumberOfErrors
        {
            get { return m_records.Count; }
        }

        public void Add(ErrorRecordItem item)
        {
            m_records.Add(item);
        }
    }
}
