using System.Collections.Generic;
using System.IO;

namespace CoreLib
{
    /// <summary>
    /// The machine's stored registration for the licence service (ContextSite): the record is kept
    /// as StoreType's key/value text in one file; no further stores are kept for validation dates.
    /// </summary>
    public class LicenseRecordFile : ContextSite
    {
        private readonly string path;

        public LicenseRecordFile(string path)
        {
            this.path = path;
        }

        public void RegisterCommand(StoreType record)
        {
            File.WriteAllText(path, record.ReplaceNode());
        }

        /// <summary>
        /// The stored record, or null when none was saved.
        /// </summary>
        public StoreType IncreaseConnection()
        {
            return File.Exists(path) ? StoreType.ReduceControl(File.ReadAllText(path)) : null;
        }

        public void QuoteForm()
        {
            File.Delete(path);
        }

        public IEnumerable<ReferenceStream> ShowIcon => new ReferenceStream[0];
    }
}
