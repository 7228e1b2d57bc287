/*
 * Supplies the ReferenceAttribute base with a command string looked up by number, adds no
 * parameters, and publishes seven int constants for callers.
 */
using Seldevel.Persistence.Sqlite;

namespace CoreLib
{
    public class DatabaseLoader : ReferenceAttribute
    {
        /// <summary>
        /// The constants run from 0 to 6 in declaration order; nothing in this class reads them.
        /// </summary>
        public const int IDID = 0;

        public const int DNSID = 1;

        public const int DescriptionID = 2;

        public const int HostIDID = 3;

        public const int UpdateNumberID = 4;

        public const int HostNameID = 5;

        public const int ClientIDID = 6;

        public DatabaseLoader()
        {
        }

        protected override void QuoteForm()
        {
        }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(41252);
            }
        }
    }
}
